/*
 * Simulated focus stabilizer device on CAN29 address 96. The constructor creates two components
 * with this device as their owner and registers both through AddComponent: a BIOS component that
 * carries fixed identification strings, and an MTBSimDeviceFocusStabilizerCommands component.
 */
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// Simulation of the focus stabilizer
    /// </summary>
    public class MTBSimDeviceFocusStabilizer : MTBSimBaseCan29
    {
        protected MTBSimCan29BIOS m_Bios;
        protected MTBSimDeviceFocusStabilizerCommands m_FocusStabilizerCommands;

        /// <summary>
        /// Create a new focus stabilizer simulation
        /// </summary>
        public MTBSimDeviceFocusStabilizer(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(96, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            // Bios
            m_Bios = new MTBSimCan29BIOS(this, "X86-Esther", "01.007", "09/18/2007", "PLX_Bootloader Sim", "01.007", "06/21/2007", "PLX_FocusStabilizer Sim");
            AddComponent(m_Bios);
            // Commands
            m_FocusStabilizerCommands = new MTBSimDeviceFocusStabilizerCommands(this);
            // Registered after the BIOS, so both components are in place once the constructor
            // returns.
            AddComponent(m_FocusStabilizerCommands);
        }
    }
}
