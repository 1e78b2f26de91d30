/*
 * Builds a simulated Definite Focus 2 device on the CAN29 base by passing its fixed address value
 * and port settings to the base, then attaching a BIOS component that answers identification
 * queries and a command component that handles the focus commands.
 */
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
    //////////////////////////////////////////////////////////////////////
    /// This class implements the Definite Focus 2 device.
    //////////////////////////////////////////////////////////////////////
    public class MTBSimDeviceDefiniteFocus2 : MTBSimBaseCan29
    {
        /// <summary>
        /// BIOS component created in the constructor; it is handed this device as owner and
        /// registered with AddComponent.
        /// </summary>
        protected MTBSimCan29BIOS m_Bios;
        /// <summary>
        /// Component for the focus-specific commands, created and registered after the BIOS.
        /// </summary>
        protected MTBSimDeviceDefiniteFocus2Commands m_AutoFocusCommands;

        //////////////////////////////////////////////////////////////////
        /// Constructor
        //////////////////////////////////////////////////////////////////
        public MTBSimDeviceDefiniteFocus2(CZCom_PortType portType,
                                        int portNumber,
                                        int baudRate,
                                        bool handShake,
                                        string IPAddr_USB,
                                        int RS232DataBits,
                                        int RS232Parity,
										int RS232StopBits)
            : base(96, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            // The fixed strings are what the simulated firmware, bootloader and device name
            // queries report.
            m_Bios = new MTBSimCan29BIOS(this,
                "X86-Esther", "01.007", "09/18/2007",
                "Bootloader Sim", "01.000", "10/20/2014",
                "DF2 Sim");
            AddComponent(m_Bios);

            // Registered second, so the BIOS component is already in place when this one is added.
            m_AutoFocusCommands = new MTBSimDeviceDefiniteFocus2Commands(this);
            AddComponent(m_AutoFocusCommands);
        }
    }
}
