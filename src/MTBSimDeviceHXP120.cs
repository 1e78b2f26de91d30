/*
 * Simulates a node at base address 54 whose only behaviour is answering BIOS commands through one
 * MTBSimCan29BIOS component.
 */
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
    public class MTBSimDeviceHXP120 : MTBSimBaseCan29
    {
        /// <summary>
        /// Holds the BIOS Commands of the device
        /// </summary>
        private MTBSimCan29BIOS m_Bios;

        public MTBSimDeviceHXP120(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB,
                                     int RS232DataBits, int RS232Parity, int RS232StopBits) :
                                     base(54, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            // The BIOS is the only registered component, so any other command is left to the base.
            m_Bios = new MTBSimCan29BIOS(this, "AT90CAN128", "01.002", "04/03/2008", "ZGN_BIOS", "01.008", "07/20/2008", "LEJ_MotorstSim");
            AddComponent(m_Bios);
        }
    }
}
