/*
 * Simulates a device built with 0x53 as the base class's first argument, whose only component is a
 * BIOS registered in the constructor. Start, stop and dispose come unchanged from the base class.
 */
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
    public class MTBSimDeviceAquilaExtExcitationWheel : MTBSimBaseCan29
    {

        private MTBSimCan29BIOS m_Bios;
        

        /// <summary>
        /// Matches the combi wheel class argument for argument, except that it passes 0x53 where
        /// that class passes 0x52.
        /// </summary>
        public MTBSimDeviceAquilaExtExcitationWheel(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(0x53, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            // Bios
            this.m_Bios = new MTBSimCan29BIOS(this, "AT90CAN128", "01.002", "05/03/2011", "ZGN_BIOS", "01.000", "10/23/2014", "AOPP_FastRevCtrl_Sim");
            // Bios starten wir immer
            this.AddComponent(this.m_Bios);
        }
    }
}
