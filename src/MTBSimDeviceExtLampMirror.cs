using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// Simulation of the external lamp mirror
    /// </summary>
    public class MTBSimDeviceExtLampMirror: MTBSimBaseCan29
    {
        /// <summary>
        /// Holds the BIOS identity block this device reports.
        /// </summary>
        private MTBSimCan29BIOS m_Bios;

        /// <summary>
        /// Create a new external lamp mirror simulation
        /// </summary>
        public MTBSimDeviceExtLampMirror(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(50, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            // Bios
            m_Bios = new MTBSimCan29BIOS( this, "T89C51CC01", "01.000", "06/20/2006", "CZ-CAN, 8Bit", "01.001", "02/26/2008", "UNI_Ext_LampMirrorSim" );
            // Bus address 50. Only the BIOS component is registered, so no device-specific
            // commands are answered.
            AddComponent( m_Bios );
        }
    }
}
