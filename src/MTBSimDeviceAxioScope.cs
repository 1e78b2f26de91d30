/*
 * Simulates a node at base address 15 with two components, a BIOS answerer and one
 * MTBSimITKStageAxis. Both are bound to this node and registered in that order.
 */
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
    public class MTBSimDeviceAxioScope : MTBSimBaseCan29
    {
        /// <summary>
        /// Holds the BIOS Commands of the focus device
        /// </summary>
        protected MTBSimCan29BIOS m_Bios;
        /// <summary>
        /// Single stage axis component; its constructor receives the strings "0" and "2" and four
        /// numbers, passed as they stand.
        /// </summary>
        protected MTBSimITKStageAxis m_Focus;

        public MTBSimDeviceAxioScope(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB,
                                     int RS232DataBits, int RS232Parity, int RS232StopBits) :
                                     base(15, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            m_Bios = new MTBSimCan29BIOS(this, "AVR AT90CAN128", "01.003", "03/15/2006", "PHX_Focus_CZ29,TMC", "03.022", "08/07/2008", "PHX_Focus Sim");
            AddComponent(m_Bios);
            m_Focus = new MTBSimITKStageAxis(this, "0", "2", -40000000, 10000000, 0, 0);
            AddComponent(m_Focus);
        }
    }
}
