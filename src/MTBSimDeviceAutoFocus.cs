using System;
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation {
    /// <summary>
    /// Simulated autofocus unit on bus address 96, built from a BIOS, a basic command set and a
    /// root descriptor.
    /// </summary>
    public class MTBSimDeviceAutoFocus : MTBSimBaseCan29 {
        protected MTBSimCan29BIOS m_Bios;
        protected MTBSimDeviceAutoFocusCommands m_AutoFocusCommands;
        protected MTBSimCan29DescriptorCommands m_MainDescriptor;

        #region construction and destruction

        /// <summary>
        /// Constructor of the class MTBSimDeviceAutoFocus.
        /// </summary>
        /// <param name="portType">One of the <see cref="CZCom_PortType"/> enum values.</param>
        /// <param name="portNumber">Port number 0..127</param>
        /// <param name="baudRate">Baud rate</param>
        /// <param name="handShake">True, if the port is running with handshake.</param>
        /// <param name="IPAddr_USB">String contains the IP-Address of the USB-Gateway.</param>
        /// <param name="RS232DataBits">Number of data bits.</param>
        /// <param name="RS232Parity">Number of parity bits.</param>
        /// <param name="RS232StopBits">Number of stop bits.</param>
        public MTBSimDeviceAutoFocus(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits) :
            base(96, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits) {
            // Add a BIOS component with Sim informations
            m_Bios = new MTBSimCan29BIOS(this, "X86-Esther", "01.007", "09/18/2007", "Bootloader Sim", "01.012", "03/14/2012", "AutoFocus Sim");
            // The BIOS is registered before the command and descriptor components, so firmware
            // details are available from the start.
            AddComponent(m_Bios);
            // A unit needs some basic commands so we have to implement this.
            m_AutoFocusCommands = new MTBSimDeviceAutoFocusCommands(this);
            AddComponent(m_AutoFocusCommands);
            // Create the descriptor component
            // Create device descriptor object and entries
            MTBSimCan29DescriptorEntry[] entries = new MTBSimCan29DescriptorEntry[1];
            // The single descriptor entry has id 0x17, is read as Float and starts at 0.
            entries[0] = new MTBSimCan29DescriptorEntry(0x17, MTBSimCan29DescriptorEntryDataFormat.Float, 0);
            // The root descriptor "ROOT" at 0x2000 has an empty child array, so the descriptor
            // tree is one level deep.
            MTBSimCan29Descriptor deviceDescriptor = new MTBSimCan29Descriptor("ROOT", 0x2000, 0, 0, 0, entries,
                                                                               new MTBSimCan29Descriptor[0]);
            // The commands object for the main descriptor
            m_MainDescriptor = new MTBSimCan29DescriptorCommands(this, deviceDescriptor);
            // Every component must be passed to AddComponent to become part of the device;
            // creating it alone does not register it.
            AddComponent(m_MainDescriptor);
        }
        #endregion
    }
}
