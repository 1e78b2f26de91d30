/*
 * Simulates a node at base address 109 whose only component answers BIOS commands.
 */
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
    public class MTBSimDeviceREOCMD : MTBSimBaseCan29
    {
        /// <summary>
        /// Holds the BIOS Commands of the device
        /// </summary>
        protected MTBSimCan29BIOS m_Bios;

        public MTBSimDeviceREOCMD(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB,
                                        int RS232DataBits, int RS232Parity, int RS232StopBits) :
                                        base(109, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            // This BIOS component is the sole registered component, bound to this node for its
            // answers.
            m_Bios = new MTBSimCan29BIOS(this, "ARM7_LPC23xx", "00.410", "03/10/2009", "LPC23xx_Bios", "00.300", "03/05/2009", "CMD_UsbCanIF Sim");
            AddComponent(m_Bios);
        }
    }
}
