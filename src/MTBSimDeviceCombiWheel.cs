/*
 * Simulates a device built with 0x52 as the base class's first argument. Its single component is
 * its BIOS, added in the constructor, and it has no lifecycle overrides.
 */
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
    public class MTBSimDeviceCombiWheel : MTBSimBaseCan29
    {

        private MTBSimCan29BIOS m_Bios;


        /// <summary>
        /// The BIOS arguments are identical to those of the excitation wheel class. Only the value
        /// given to the base constructor differs.
        /// </summary>
        public MTBSimDeviceCombiWheel(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(0x52, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            // Bios
            this.m_Bios = new MTBSimCan29BIOS(this, "AT90CAN128", "01.002", "05/03/2011", "ZGN_BIOS", "01.000", "10/23/2014", "AOPP_FastRevCtrl_Sim");
            // Bios starten wir immer
            this.AddComponent(this.m_Bios);
        }
    }
}
