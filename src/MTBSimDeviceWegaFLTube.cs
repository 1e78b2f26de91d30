/*
 * Simulates a node at base address 102 whose only component answers BIOS commands.
 */
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
    public class MTBSimDeviceWegaFLTube : MTBSimBaseCan29
    {
        /// <summary>
        /// Holds the BIOS Commands of the device
        /// </summary>
        protected MTBSimCan29BIOS m_Bios;

        public MTBSimDeviceWegaFLTube(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB,
                                        int RS232DataBits, int RS232Parity, int RS232StopBits) :
                                        base(102, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            // The only registered component; its answers are sent through this node.
            m_Bios = new MTBSimCan29BIOS(this, "ARM7_LPC2368", "00.921", "09/27/2010", "LPC2368_BIOS", "01.000", "11/23/2010", "AZO_FLIntTube Sim");
            AddComponent(m_Bios);
        }
    }
}
