/*
 * Simulates a CAN29 device created with the byte 0x60 and the given port settings. The constructor
 * builds and registers two components in order: a BIOS with fixed identity strings, then a command
 * set that receives this device as its base.
 */
using ZENLELIO.MTB.MicControl;
using CZCANSRVLib;
using ZENLELIO.MTB.MicControl.DeviceSimulation;

namespace ZENLELIO.MTB.Simulation
{
    public class MTBSimDeviceCastorDefiniteFocus : MTBSimBaseCan29
    {
        protected MTBSimCan29BIOS m_Bios;
        /// <summary>
        /// Both component fields are protected, unlike the private BIOS fields of the sibling
        /// devices here, so derived classes can reach them.
        /// </summary>
        protected MTBSimDeviceCastorDefiniteFocusCommands m_AutoFocusCommands;

        public MTBSimDeviceCastorDefiniteFocus(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
			: base((byte)0x60, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            m_Bios = new MTBSimCan29BIOS(this, "X86-Esther", "01.007", "09/18/2007", "Bootloader Sim", "01.000", "12/11/2013", "CAS_DefiniteFocus Sim");
            AddComponent(m_Bios);

            m_AutoFocusCommands = new MTBSimDeviceCastorDefiniteFocusCommands(this);
            AddComponent(m_AutoFocusCommands);
        }
    }
}
