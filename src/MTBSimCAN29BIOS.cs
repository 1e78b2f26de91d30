/*
 * Simulates the identity and error-mode part of a CAN29 device by answering requests through the
 * shared base device. ProcessCommand looks at CmdNr first and then at cmdSubNr. Command 2 returns
 * one of the stored identity strings. Command 15, sub 10, reads or writes a 16-bit error monitor
 * mode. Every reply goes through CSBase.Can29Answer, echoing the request's CmdNr, cmdSubNr and
 * procID with error code 0. The method returns false only for unknown CmdNr values or unknown
 * string sub-numbers. The identity strings come only from the constructor, apart from
 * ApplicationName, which can be overwritten later.
 */
using System;
using System.Net.Sockets;
using System.Xml;
using System.Diagnostics.CodeAnalysis;
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.Simulation {
    public class MTBSimCan29BIOS : IMTBSimCan29Component {
        /// <summary>
        /// Base device that every reply is sent through; it is set once in the constructor.
        /// </summary>
        private readonly MTBSimBaseCan29 CSBase;          // Referenz zum Base-Device (Komunikationsschnittstelle)
        protected string CPUType;
        protected string BIOSVersion;
        protected string BIOSDate;
        protected string BIOSName;
        protected string ApplVersion;
        protected string ApplDate;
        protected string ApplName;
        protected string SerialNumber;

        /// <summary>
        /// Error monitor mode word, written by command 15/10 with class 25 or 27 and read back with
        /// class 24; it starts at 0.
        /// </summary>
        protected ushort m_errorMonitormode;

        #region Constructors
        public MTBSimCan29BIOS(MTBSimBaseCan29 CSBase, string CPUType, string BIOSVersion, string BIOSDate, string BIOSName, string ApplVersion, string ApplDate, string ApplName) {
            this.CSBase = CSBase;
            this.CPUType = CPUType;
            this.BIOSVersion = BIOSVersion;
            this.BIOSDate = BIOSDate;
            this.BIOSName = BIOSName;
            this.ApplVersion = ApplVersion;
            this.ApplDate = ApplDate;
            this.ApplName = ApplName;
            m_errorMonitormode = 0;
            // The seed is the current millisecond (0–999), so instances created in the same
            // millisecond get the same serial number.
            Random rand = new Random(DateTime.UtcNow.Millisecond);
            // Random.Next() yields a non-negative int, so the serial is a decimal digit string
            // with no sign.
            SerialNumber = rand.Next().ToString();

        }
        #endregion Constructors
        #region IMTBSimCan29Component Member

        /// <summary>
        /// Nothing to release; the body is empty.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly"), SuppressMessage("Microsoft.Design", "CA1801:ReviewUnusedParameters", MessageId = "disposing")]
        public void Dispose() {
        }
        public string ApplicationName {
            get { return ApplName; }
            set { ApplName = value; }
        }

        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "long"), SuppressMessage("Microsoft.Design", "CA1801:ReviewUnusedParameters", MessageId = "param"), SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters")]
        public bool ProcessCommand(short DestAddr,
                                   short SourceAddr,
                                   short CmdClass,
                                   short CmdNr,
                                   short cmdSubNr,
                                   short procID,
                                   byte[] data) {
            // Stays true unless a default branch marks the command as not handled.
            bool retVal = true;
            // Never changed below, so every reply carries error code 0.
            short errorCode = 0;

            switch (CmdNr) {
                case 2: // Strings
                    switch (cmdSubNr) {
                        case 4: // CPU Type
                            // All string replies use answer type 8 and carry exactly one string
                            // object.
                            this.CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, new Object[] { CPUType });
                            break;
                        case 5: // BIOS Version
                            this.CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, new Object[] { BIOSVersion });
                            break;
                        case 6: // BIOS Datum
                            this.CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, new Object[] { BIOSDate });
                            break;
                        case 10: // BIOS Name
                            this.CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, new Object[] { BIOSName });
                            break;
                        case 7: // Application Version
                            this.CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, new Object[] { ApplVersion });
                            break;
                        case 8: // Application Datum
                            this.CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, new Object[] { ApplDate });
                            break;
                        case 9: // Application Name
                            this.CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, new Object[] { ApplName });
                            break;
                        case 15: // SID/Seriennummer
                            this.CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, new Object[] { SerialNumber });
                            break;
                        // Unknown string sub-numbers return false without sending a reply.
                        default:
                            retVal = false;
                            break;
                    }
                    break;
                // The command class decides the direction: 25 and 27 write the mode, 24 reads it,
                // and any other class does nothing yet still returns true.
                case 15: // Fehlermode
                    switch (cmdSubNr) {
                        case 10:
                            if (CmdClass == 25 || CmdClass == 27) {
                                // The new mode is decoded from the request payload starting at
                                // offset 0.
                                m_errorMonitormode = MTBTool.ConvertCan29UShort(data, 0);
                                // Only class 25 is acknowledged; class 27 stores the value
                                // silently. The acknowledgement is type 9 and carries the new mode
                                // followed by a short zero.
                                if (CmdClass == 25) {
                                    this.CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, new Object[] { m_errorMonitormode, (short)0 });
                                }
                            } else if (CmdClass == 24) {
                                // A read replies with type 8 and the stored mode.
                                this.CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, new Object[] { m_errorMonitormode });
                            }
                            // Other sub-numbers of command 15 fall through without a reply, and
                            // retVal stays true.
                            break;
                    }
                    break;
                default:
                    retVal = false;
                    break;
            }
            return retVal;
        }
        #endregion IMTBSimCan29Component Member
        /// <summary>
        /// The remaining interface members are empty: lock changes, simulation start and XML setup
        /// have no effect on this component.
        /// </summary>
        public void LocksChanged(object locks) {
        }

        public void StartSimulation() { }
        public void InitFromXML(XmlNode node) { }
    }
}
