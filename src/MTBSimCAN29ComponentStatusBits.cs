/*
 * Keeps the 16-bit status flag word of one simulated CAN29 component and reports changes in two
 * ways. Set, Clear and Modify compute the new word from the old one. When the bits selected by the
 * DoMonitoring mask differ before and after, an unsolicited type-7 answer is sent with the CanID
 * and the full status. Any change at all raises the Changed event after that message. DoMonitoring
 * starts at 0, so no bus messages are sent until a mask is assigned.
 */
using System;

namespace ZENLELIO.MTB.Simulation {
    #region Zustände
    /// <summary>
    /// Handlers receive the complete new status word, not only the bits that changed.
    /// </summary>
    public delegate void MTBSimCan29ComponentStatusBitsChangedEventHandler(MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus status);
    public class MTBSimCAN29ComponentStatusBits {

        /// <summary>
        /// Raised from StatusChanged whenever the status value actually changes.
        /// </summary>
        public event MTBSimCan29ComponentStatusBitsChangedEventHandler Changed;
        public MTBSimCAN29ComponentStatusBits(MTBSimBaseCan29 CSBase, byte CanID, MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus status, short CmdNr) {
            m_CSBase = CSBase;
            m_CanID = CanID;
            m_status = status;
            m_DoMonitoring = 0;
            m_CmdNr = CmdNr;
        }

        /// <summary>
        /// Does nothing when no handler is attached.
        /// </summary>
        protected virtual void StatusChanged() {
            if (Changed != null) {
                Changed(m_status);
            }
        }

        public UInt16 GetStatus() {
            return (ushort)m_status;
        }

        /// <summary>
        /// Mask of status bits whose changes are reported on the bus.
        /// </summary>
        public MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus DoMonitoring {
            get { return m_DoMonitoring; }
            set { m_DoMonitoring = value; }
        }

        public void Set(CAN29ServoChangerStatus status) {
            CAN29ServoChangerStatus oldStatus = m_status;
            m_status = m_status | status;
            // Example: with mask IsRunning (0x0400) and status 0x0201, Set(IsRunning) changes the
            // masked part from 0 to 0x0400, so 0x0601 is sent. Set(IsPresent) with the same mask
            // would send nothing.
            if ((((UInt16)oldStatus) & ((UInt16)m_DoMonitoring)) != (((UInt16)m_status) & ((UInt16)m_DoMonitoring))) {
                // Sent with sub-number 1 and procID 0, and it carries the whole status, not just
                // the masked bits.
                m_CSBase.Can29Answer(7, m_CmdNr, 1, 0, 0, new object[] { m_CanID, (UInt16)m_status });
            }
            // The event fires for any change, even one outside the monitoring mask.
            if (oldStatus != m_status) {
                StatusChanged();
            }
        }
        public void Clear(CAN29ServoChangerStatus status) {
            CAN29ServoChangerStatus oldStatus = m_status;
            // Removes the given bits by ANDing with their complement inside ushort.
            m_status = (CAN29ServoChangerStatus)((UInt16)m_status & ~(UInt16)status);
            if ((((UInt16)oldStatus) & ((UInt16)m_DoMonitoring)) != (((UInt16)m_status) & ((UInt16)m_DoMonitoring))) {
                m_CSBase.Can29Answer(7, m_CmdNr, 1, 0, 0, new object[] { m_CanID, (UInt16)m_status });
            }
            if (oldStatus != m_status) {
                StatusChanged();
            }
        }
        public void Modify(CAN29ServoChangerStatus setBits, CAN29ServoChangerStatus clearBits) {
            CAN29ServoChangerStatus oldStatus = m_status;
            m_status = m_status | setBits;
            // The clear is applied after the set, so a bit named in both arguments ends up
            // cleared.
            m_status = (CAN29ServoChangerStatus)((UInt16)m_status & ~(UInt16)clearBits);
            if ((((UInt16)oldStatus) & ((UInt16)m_DoMonitoring)) != (((UInt16)m_status) & ((UInt16)m_DoMonitoring))) {
                m_CSBase.Can29Answer(7, m_CmdNr, 1, 0, 0, new object[] { m_CanID, (UInt16)m_status });
            }
            if (oldStatus != m_status) {
                StatusChanged();
            }
        }


        public Boolean IsSet(CAN29ServoChangerStatus status) {
            // True only if every requested bit is set, so IsSet with no bits returns true.
            return (status & m_status) == status;
        }

        private MTBSimBaseCan29 m_CSBase;      // Referenz zum Base-Device (Komunikationsschnittstelle)
        private Byte m_CanID;
        /// <summary>
        /// The current flag word; with no modifier it is private, and it changes only through Set,
        /// Clear and Modify.
        /// </summary>
        CAN29ServoChangerStatus m_status;
        private CAN29ServoChangerStatus m_DoMonitoring;
        private short m_CmdNr;
        #region ServoChangerStatus
        /// <summary>
        /// Flags allows the values below to be combined with | into one word.
        /// </summary>
        [Flags] 
        public enum CAN29ServoChangerStatus : ushort
        { /* Bitmaske */
            IsPresent = 0x0001,               /* Modul vorhanden                 */
            IsCoded = 0x0002,                 /* Anzahl Spuren > 0               */
            IsMotorized = 0x0004,             /* Modul ist motorisiert           */
            CanConvertValues = 0x0008,        /* Umrechnung Integer <-> Floaten  */
            HasKeys = 0x0010,                 /* Modul hat die Eigenschaft KEYS  */
            HasOpticalReferenceSensor = 0x0020, /* Modul hat optischen Referenzsensor */
            HasColorReferenceSensor = 0x0040,   /* Modul hat Farbreferenzsensor */
            res7 = 0x0080,
            IsDriverEnabled = 0x0100,         /* Motortreiber ist eingeschaltet  */
            IsInitialized  = 0x0200,        /* Initialisierung wurde ausgeführt (oder nicht benötigt) */
            IsRunning = 0x0400, //400       /* Bewegungskommando ist aktiv     */
            IsInValidPosition = 0x0800, //800 /* es wurde eine gültige Position angefahren */
            HasTrigger = 0x1000,              /* Modul hat eine Triggerleitung */
            /// <summary>
            /// res12 has the same value as HasTrigger, so both names address the same bit.
            /// </summary>
            res12 = 0x1000, //1000      
            res13 = 0x2000, //2000           
            res14 = 0x4000, //4000	
            res15 = 0x8000

        }
        #endregion ServoChangerStatus
    }
    #endregion Zustände

}
