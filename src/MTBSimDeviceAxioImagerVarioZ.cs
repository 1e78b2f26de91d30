/*
 * Simulates a stand node at base address 25 with three components: a BIOS answerer, MTBSimPhxMain
 * and a descriptor command set over a fixed descriptor tree. It also owns a second MTBSimBaseCan29
 * node at address 21 that carries only a BIOS component with the same identity strings. That
 * second node is never added as a component, so this class drives its lifetime by hand. Dispose,
 * StartSimulation and StopSimulation each forward to it. Start runs this node before the second
 * one, and Stop runs in reverse.
 */
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// All behaviour beyond the base comes from the components registered in the constructor and
    /// from the extra node held in m_BiosDevice.
    /// </summary>
    public class MTBSimDeviceAxioImagerVarioZ : MTBSimBaseCan29
    {
        /// <summary>
        /// Holds the BIOS Commands of the stand
        /// </summary>
        protected MTBSimCan29BIOS m_Bios;
        /// <summary>
        /// Separate simulated node, not a component of this one; it is created, started, stopped
        /// and disposed only through this class.
        /// </summary>
        protected MTBSimBaseCan29 m_BiosDevice;
        /// <summary>
        /// Main command set of the stand, bound to this node so that its answers leave through this
        /// node's port settings.
        /// </summary>
        protected MTBSimPhxMain m_Main;
        /// <summary>
        /// Serves the descriptor tree built in the constructor and is set to raise changed events
        /// with command number 160.
        /// </summary>
        protected MTBSimCan29DescriptorCommands m_MainDescriptor;

        /// <summary>
        /// The first base argument, 25, is the same position that MTBSimDeviceREOCLX000DeviceBase
        /// fills with its CANAdr parameter; every port argument is passed on unchanged to both
        /// nodes.
        /// </summary>
        public MTBSimDeviceAxioImagerVarioZ(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB,
                                     int RS232DataBits, int RS232Parity, int RS232StopBits) :
                                     base(25, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            // BIOS
            m_Bios = new MTBSimCan29BIOS(this, "ARMV4I", "01.000", "01/21/2004", "Sim BSP PMC", "05.529", "01/06/2010", "IVZ_MasterSim");
            // The BIOS component is bound to this node, so its replies carry this node's address.
            AddComponent(m_Bios);
            // The second node is built from exactly the same port type, number, baud rate,
            // handshake, address string and RS232 framing as this one, differing only in the first
            // argument, 21.
            m_BiosDevice = new MTBSimBaseCan29(21, portType, portNumber, baudRate, handShake, IPAddr_USB,
                                     RS232DataBits, RS232Parity, RS232StopBits);
            // This BIOS instance is given m_BiosDevice, not this, as its owner, so its answers go
            // out through the second node.
            m_BiosDevice.AddComponent(new MTBSimCan29BIOS(m_BiosDevice, "ARMV4I", "01.000", "01/21/2004", "Sim BSP PMC", "05.529", "01/06/2010", "IVZ_MasterSim"));            
            // Main commands are registered after the BIOS and before the descriptor commands.
            m_Main = new MTBSimPhxMain(this);
            AddComponent(m_Main);
            // descriptors
            MTBSimCan29Descriptor mainDescriptor = new MTBSimCan29Descriptor("PHX_ROOT", 0x1000, 0x0000, 0x0000, 0x0000,
                new MTBSimCan29DescriptorEntry[]{
                    new MTBSimCan29DescriptorEntry(33, MTBSimCan29DescriptorEntryDataFormat.Text, "BioMed")
                },
                new MTBSimCan29Descriptor[]{
                    new MTBSimCan29Descriptor("USER", 0x130C, 0x0000, 0x0000, 0x1000,
                        new MTBSimCan29DescriptorEntry[]{
                            new MTBSimCan29DescriptorEntry(171, MTBSimCan29DescriptorEntryDataFormat.UByte, 1),
                            new MTBSimCan29DescriptorEntry(172, MTBSimCan29DescriptorEntryDataFormat.UByte, 0),
                            new MTBSimCan29DescriptorEntry(173, MTBSimCan29DescriptorEntryDataFormat.UByte, 0),
                            new MTBSimCan29DescriptorEntry(174, MTBSimCan29DescriptorEntryDataFormat.UByte, 1),
                            new MTBSimCan29DescriptorEntry(130, MTBSimCan29DescriptorEntryDataFormat.UByte, 0),
                            new MTBSimCan29DescriptorEntry(134, MTBSimCan29DescriptorEntryDataFormat.UByte, 0),
                            new MTBSimCan29DescriptorEntry(135, MTBSimCan29DescriptorEntryDataFormat.UByte, 0),
                            new MTBSimCan29DescriptorEntry(133, MTBSimCan29DescriptorEntryDataFormat.UByte, 0),
                            new MTBSimCan29DescriptorEntry(139, MTBSimCan29DescriptorEntryDataFormat.UByte, 0),
                            new MTBSimCan29DescriptorEntry(140, MTBSimCan29DescriptorEntryDataFormat.UByte, 1)
                        },
                        new MTBSimCan29Descriptor[0] // sub descriptors
                    ),
                    new MTBSimCan29Descriptor("Focus", 0x1100, 0x0000, 0x0000, 0x1000,
                        new MTBSimCan29DescriptorEntry[]{
                            new MTBSimCan29DescriptorEntry(65, MTBSimCan29DescriptorEntryDataFormat.Long, 0),
                            new MTBSimCan29DescriptorEntry(66, MTBSimCan29DescriptorEntryDataFormat.Long, 768),
                            new MTBSimCan29DescriptorEntry(67, MTBSimCan29DescriptorEntryDataFormat.Long, 1536),
                            new MTBSimCan29DescriptorEntry(68, MTBSimCan29DescriptorEntryDataFormat.Long, -1280),
                            new MTBSimCan29DescriptorEntry(69, MTBSimCan29DescriptorEntryDataFormat.Long, -2560),
                            new MTBSimCan29DescriptorEntry(70, MTBSimCan29DescriptorEntryDataFormat.Long, 256),
                            new MTBSimCan29DescriptorEntry(71, MTBSimCan29DescriptorEntryDataFormat.Long, 0),
                            new MTBSimCan29DescriptorEntry(145, MTBSimCan29DescriptorEntryDataFormat.Long, 4096),
                            new MTBSimCan29DescriptorEntry(146, MTBSimCan29DescriptorEntryDataFormat.Long, 8192),
                            new MTBSimCan29DescriptorEntry(147, MTBSimCan29DescriptorEntryDataFormat.Long, 12288),
                            new MTBSimCan29DescriptorEntry(148, MTBSimCan29DescriptorEntryDataFormat.Long, -4096),
                            new MTBSimCan29DescriptorEntry(149, MTBSimCan29DescriptorEntryDataFormat.Long, -8192),
                            new MTBSimCan29DescriptorEntry(150, MTBSimCan29DescriptorEntryDataFormat.Long, -12288),
                            new MTBSimCan29DescriptorEntry(151, MTBSimCan29DescriptorEntryDataFormat.Long, 0),
                            new MTBSimCan29DescriptorEntry(161, MTBSimCan29DescriptorEntryDataFormat.Long, 4096),
                            new MTBSimCan29DescriptorEntry(162, MTBSimCan29DescriptorEntryDataFormat.Long, 8192),
                            new MTBSimCan29DescriptorEntry(163, MTBSimCan29DescriptorEntryDataFormat.Long, 12288),
                            new MTBSimCan29DescriptorEntry(164, MTBSimCan29DescriptorEntryDataFormat.Long, -4096),
                            new MTBSimCan29DescriptorEntry(165, MTBSimCan29DescriptorEntryDataFormat.Long, -8192),
                            new MTBSimCan29DescriptorEntry(166, MTBSimCan29DescriptorEntryDataFormat.Long, -12288),
                            new MTBSimCan29DescriptorEntry(167, MTBSimCan29DescriptorEntryDataFormat.Long, 0),
                        },
                        new MTBSimCan29Descriptor[0] // sub descriptors
                    ),
                    new MTBSimCan29Descriptor("PHX_USER1_BUTTONS", 0x1320, 0x0000, 0x0000, 0x1000,
                        new MTBSimCan29DescriptorEntry[]{
                            new MTBSimCan29DescriptorEntry(16, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 0"),
                            new MTBSimCan29DescriptorEntry(17, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 1"),
                            new MTBSimCan29DescriptorEntry(18, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 2"),
                            new MTBSimCan29DescriptorEntry(19, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 3"),
                            new MTBSimCan29DescriptorEntry(20, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 4"),
                            new MTBSimCan29DescriptorEntry(21, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 5"),
                            new MTBSimCan29DescriptorEntry(22, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 6"),
                            new MTBSimCan29DescriptorEntry(23, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 7"),
                            new MTBSimCan29DescriptorEntry(24, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 8"),
                            new MTBSimCan29DescriptorEntry(25, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 9"),
                            new MTBSimCan29DescriptorEntry(26, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 10"),
                            new MTBSimCan29DescriptorEntry(27, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 11"),
                            new MTBSimCan29DescriptorEntry(28, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 12"),
                            new MTBSimCan29DescriptorEntry(29, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 13"),
                            new MTBSimCan29DescriptorEntry(30, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 14"),
                            new MTBSimCan29DescriptorEntry(31, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 15")
                        }, 
                        new MTBSimCan29Descriptor[0] // sub descriptors
                    )
                });
            // The tree built above has root PHX_ROOT (0x1000) with text entry 33 and three
            // children. USER (0x130C) has ten UByte entries, Focus (0x1100) has twenty-one Long
            // entries in three groups of seven, and PHX_USER1_BUTTONS (0x1320) has sixteen Text
            // entries numbered 16 to 31. Each child passes 0x1000, the root's first number, as its
            // last number.
            m_MainDescriptor = new MTBSimCan29DescriptorCommands(this, mainDescriptor);
            // Set before AddComponent, so the value is already in place when the component joins
            // this node.
            m_MainDescriptor.CmdNrForChangedEvent = 160;
            AddComponent(m_MainDescriptor);
        }

        /// <summary>
        /// The base is disposed first, then the second node, which no base-class component list
        /// holds.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            m_BiosDevice.Dispose();
        }

        /// <summary>
        /// This node starts before the second node, so the second one only starts once the base
        /// start has returned.
        /// </summary>
        public override void StartSimulation()
        {
            base.StartSimulation();
            m_BiosDevice.StartSimulation();
        }
        
        /// <summary>
        /// Stopping runs in reverse order of starting: the second node stops first, then this node.
        /// </summary>
        public override void StopSimulation()
        {
            m_BiosDevice.StopSimulation();
            base.StopSimulation();
        }
    }
}
