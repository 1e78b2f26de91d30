using System;
using ZENLELIO.MTB.MTBApi29;
using ZENLELIO.MTB.MicControl;
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// Sim-Device for WGA-System control
    /// </summary>
    public class MTBSimDeviceWegaMain : MTBSimBaseCan29
    {

        /// <summary>
        /// The 'BIOS' of WGA main sim device
        /// </summary>
        protected MTBSimCan29BIOS m_Bios;
        /// <summary>
        /// The BIOS part of main controller
        /// </summary>
        protected MTBSimBaseCan29 m_BiosDevice;
        /// <summary>
        /// The main part of WGA-System control
        /// </summary>
        protected MTBSimWegaMain m_Main;
        /// <summary>
        /// The descriptor of main device
        /// </summary>
        protected MTBSimCan29DescriptorCommands m_MainDescriptor;


        /// <summary>
        /// Initializes a new instance of the <see cref="MTBSimDeviceWegaMain"/> class.
        /// </summary>
        /// <param name="portType">    Type of the port.</param>
        /// <param name="portNumber">  The port number.</param>
        /// <param name="baudRate">    The baud rate.</param>
        /// <param name="handShake">   if set to <c>true</c> [hand shake].</param>
        /// <param name="IPAddr_USB">  The IP addr_ usb.</param>
        /// <param name="RS232DataBits">The r s232 data bits.</param>
        /// <param name="RS232Parity"> The r s232 parity.</param>
        /// <param name="RS232StopBits">The r s232 stop bits.</param>
        public MTBSimDeviceWegaMain(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(MTBTool.DeviceMainCAN, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            //first the BIOS (PMCBIOS, ID=25)
            m_Bios = new MTBSimCan29BIOS(this, "???", "05.005", "09/08/2010", "PMC CAN BIOS", "01.101", "09/28/2012", "WGA_MasterControl Sim");
            // The main controller's own BIOS component answers on this device's address.
            AddComponent(m_Bios);

            //the second BIOS (MTBBIOS, ID=21)
            m_BiosDevice = new MTBSimBaseCan29(MTBTool.DeviceBIOS, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits);
            // This BIOS copy belongs to a separate device object with its own address, so it is
            // not added to this device's components; its lifetime is handled by Dispose,
            // StartSimulation and StopSimulation below.
            MTBSimCan29BIOS bios2 = new MTBSimCan29BIOS(m_BiosDevice, "???", "05.005", "09/08/2010", "PMC CAN BIOS", "01.101", "09/28/2012", "WGA_MasterControl Sim");
            m_BiosDevice.AddComponent(bios2);

            //main WGA-System Control part
            m_Main = new MTBSimWegaMain(this);
            AddComponent(m_Main);

            // The root descriptor holds one text entry and one child descriptor with three byte
            // entries, all starting at 0.
            MTBSimCan29Descriptor rootDesc =
                  new MTBSimCan29Descriptor("Main-Root", MTBTool.BITMASK_DESCRIPTOR | (MTBTool.MOTNR_INTERNAL << MTBTool.MOTNR_MASK_SHIFT), 0, 0, 0, //must be fix on object 4096
                                            new MTBSimCan29DescriptorEntry[] {
                                                    new MTBSimCan29DescriptorEntry(80,MTBSimCan29DescriptorEntryDataFormat.Text, "10x/23Br foc")
                                            },
                                            new MTBSimCan29Descriptor[] {
                                                    new MTBSimCan29Descriptor("ActualUser", MTBTool.BITMASK_DESCRIPTOR | (MTBTool.MOTNR_INTERNAL << MTBTool.MOTNR_MASK_SHIFT) | 0x100, 0,0,4096, 
                                                                                new MTBSimCan29DescriptorEntry[] {
                                                                                                                    new MTBSimCan29DescriptorEntry(64, MTBSimCan29DescriptorEntryDataFormat.UByte, 0),
                                                                                                                    new MTBSimCan29DescriptorEntry(67, MTBSimCan29DescriptorEntryDataFormat.UByte, 0),
                                                                                                                    new MTBSimCan29DescriptorEntry(68, MTBSimCan29DescriptorEntryDataFormat.UByte, 0)
                                                                                                                 },
                                                                                new MTBSimCan29Descriptor[] {
                                                 
                                                                                                            }
                                                                             )
                                            }
                  );

            // The descriptor commands are answered under the internal motor number taken from the
            // root descriptor id.
            m_MainDescriptor = new MTBSimCan29DescriptorCommands(this, rootDesc, (byte)MTBTool.MOTNR_INTERNAL); //the descriptor device
            AddComponent(m_MainDescriptor);
        }
        
        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        public override void Dispose()
        {
            // The separate BIOS device is not among this device's components, so it has to be
            // disposed here.
            base.Dispose();
            m_BiosDevice.Dispose();
        }

        /// <summary>
        /// starts the simulation
        /// </summary>
        public override void StartSimulation()
        {
            base.StartSimulation();
            // The second BIOS device is started after this one, so both addresses answer once
            // simulation runs.
            m_BiosDevice.StartSimulation();
        }

        /// <summary>
        /// stops the simulation
        /// </summary>
        public override void StopSimulation()
        {
            // Stop runs in reverse order of start: the separate BIOS device stops first, then this
            // device.
            m_BiosDevice.StopSimulation();
            base.StopSimulation();
        }




    }
}
