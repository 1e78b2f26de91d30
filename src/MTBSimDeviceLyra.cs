using System;
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation {
    /// <summary>
    /// Simulated adjustment unit on bus address 56, with four stage axes and two changers, each
    /// reachable as its own component of this device.
    /// </summary>
    public class MTBSimDeviceLyra : MTBSimBaseCan29 {
        protected MTBSimCan29BIOS m_Bios;
        protected MTBSimITKStageAxis m_zAdjust;
        protected MTBSimITKStageAxis m_xAdjust;
        protected MTBSimITKStageAxis m_yAdjust;
        protected MTBSimITKStageAxis m_phiAdjust;
        protected MTBSimCAN29Changer m_BeamsplitterChanger;
        protected MTBSimCAN29Changer m_CalibrationTargetChanger;

        #region construction and destruction

        /// <summary>
        /// Constructor of the class MTBSimDeviceLyra.
        /// </summary>
        /// <param name="portType">One of the <see cref="CZCom_PortType"/> enum values.</param>
        /// <param name="portNumber">Port number 0..127</param>
        /// <param name="baudRate">Baud rate</param>
        /// <param name="handShake">True, if the port is running with handshake.</param>
        /// <param name="IPAddr_USB">String contains the IP-Address of the USB-Gateway.</param>
        /// <param name="RS232DataBits">Number of data bits.</param>
        /// <param name="RS232Parity">Number of parity bits.</param>
        /// <param name="RS232StopBits">Number of stop bits.</param>
        public MTBSimDeviceLyra(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits) :
            base(56, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits) {
            // The BIOS component is added first so that it is registered on the device before the
            // axis and changer components.
            m_Bios = new MTBSimCan29BIOS(this, "AVR AT90CAN128", "01.000", "07/19/2012", "LyraBios", "01.000", "07/19/2012", "LyraControl Sim");
            AddComponent(m_Bios);
            // Axis "1" covers -19000000 to 19000000, a span of 38000000 units; the other axes use
            // narrower symmetric ranges and the same trailing values 2000 and 4000.
            m_zAdjust = new MTBSimITKStageAxis(this, "1", "2", -19000000, 19000000, 2000, 4000);
            AddComponent(m_zAdjust);
            // Axes "2" and "3" share the range -4000000 to 4000000, so both span 8000000 units.
            m_xAdjust = new MTBSimITKStageAxis(this, "2", "2", -4000000, 4000000, 2000, 4000);
            AddComponent(m_xAdjust);
            m_yAdjust = new MTBSimITKStageAxis(this, "3", "2", -4000000, 4000000, 2000, 4000);
            AddComponent(m_yAdjust);
            // Axis "4" spans -6000000 to 6000000, wider than axes "2" and "3" but narrower than
            // axis "1".
            m_phiAdjust = new MTBSimITKStageAxis(this, "4", "2", -6000000, 6000000, 2000, 4000);
            AddComponent(m_phiAdjust);
            // Both changers are created with 2 positions, matching the two-position changers of
            // the adjustment unit.
            m_BeamsplitterChanger = new MTBSimCAN29Changer(this, "5", "2", 2);
            AddComponent(m_BeamsplitterChanger);
            m_CalibrationTargetChanger = new MTBSimCAN29Changer(this, "6", "2", 2);
            AddComponent(m_CalibrationTargetChanger);
        }
        #endregion
    }
}
