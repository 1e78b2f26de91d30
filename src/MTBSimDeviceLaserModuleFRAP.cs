using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// Simulation of the FRAP laser module
    /// </summary>
    public class MTBSimDeviceLaserModuleFRAP : MTBSimBaseCan29
    {
        /// <summary>
        /// Holds the BIOS identity block this device reports.
        /// </summary>
        private MTBSimCan29BIOS m_Bios;

        /// <summary>
        /// Create a new FRAP laser module simulation
        /// </summary>
        public MTBSimDeviceLaserModuleFRAP(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(53, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            // Bios
            m_Bios = new MTBSimCan29BIOS( this, "T89C51CC01", "01.000", "06/20/2006", "CZ-CAN, 8Bit", "01.001", "02/07/2008", "MC-1-2-SM" );
            // Bus address 53. The BIOS component is the only command handler added here, so the
            // device answers only BIOS queries.
            AddComponent( m_Bios );
        }
    }
}
