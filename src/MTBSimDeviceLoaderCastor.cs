/*
 * Simulated loader bus device built on MTBSimBaseCan29, passing 106 and the given port settings to
 * the base. Its constructor registers a BIOS component with fixed identification strings and a
 * loader command component, both bound to this device.
 */
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
    public class MTBSimDeviceLoaderCastor: MTBSimBaseCan29
    {
        protected MTBSimCan29BIOS m_Bios;
        protected MTBSimDeviceCastorLoaderCommands m_Commands;

        //--------------------------------------------
        // construktor
        //--------------------------------------------
        public MTBSimDeviceLoaderCastor(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(106, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            // add bios device
            m_Bios = new MTBSimCan29BIOS(this, "X86-Esther", "01.000", "07/21/2015", "Bootloader Sim", "00.007", "07/21/2015", "CASTORLOADER_XG Sim");
            AddComponent(m_Bios);

            // add loader command device
            m_Commands = new MTBSimDeviceCastorLoaderCommands(this);
            // Both components receive this device as owner, so their answers go through it.
            AddComponent(m_Commands);
        }

    }
}
