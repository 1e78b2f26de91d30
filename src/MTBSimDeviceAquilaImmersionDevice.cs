/*
 * Simulates a device built with 0x54 as the base class's first argument that carries one
 * component, its BIOS. It has no lifecycle overrides of its own.
 */
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
    public class MTBSimDeviceAquilaImmersionDevice : MTBSimBaseCan29
    {

        private MTBSimCan29BIOS m_Bios;

        public MTBSimDeviceAquilaImmersionDevice(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(0x54, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            // The first five BIOS strings match those of the two wheel classes. Only the last two
            // differ.
            this.m_Bios = new MTBSimCan29BIOS(this, "AT90CAN128", "01.002", "05/03/2011", "ZGN_BIOS", "01.000", "11/03/2014", "AOPP_Immersion_Sim");
            this.AddComponent(m_Bios);
        }
    }
}
