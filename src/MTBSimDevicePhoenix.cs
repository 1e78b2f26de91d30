/*
 * Simulates a CAN29 device built around a descriptor tree. The constructor registers a BIOS, an
 * MTBSimPhxMain component and an MTBSimCan29DescriptorCommands component that serves the tree
 * defined inline. It also builds a second MTBSimBaseCan29 with the same port settings and its own
 * BIOS. That device is kept out of the component list, so the Dispose, StartSimulation and
 * StopSimulation overrides forward to it, with Stop running in the reverse order of Start.
 */
namespace ZENLELIO.MTB.Simulation
{
    #region MTBSimDevicePhoenix : MTBSimBaseCan29
    public class MTBSimDevicePhoenix : MTBSimBaseCan29
    {
        protected MTBSimCan29BIOS m_Bios;

        /// <summary>
        /// Second simulated device that carries only a BIOS; its lifetime follows this device
        /// through the overrides below.
        /// </summary>
        protected MTBSimBaseCan29 m_BiosDevice;

        //descriptor commands
        protected MTBSimPhxMain m_Main;
        /// <summary>
        /// Serves the descriptor tree built in the constructor.
        /// </summary>
        protected MTBSimCan29DescriptorCommands m_MainDescriptor;

        public MTBSimDevicePhoenix(CZCANSRVLib.CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(25, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            m_Bios = new MTBSimCan29BIOS(this, "ARMV4I", "01.000", "01/21/2004", "Sim BSP PMC", "01.107", "01/21/2004", "PHX_MasterSim");
            AddComponent(m_Bios);

            // Created with 21 instead of this device's 25 but with the same connection settings;
            // it is never passed to AddComponent.
            m_BiosDevice = new MTBSimBaseCan29(21, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits);
            MTBSimCan29BIOS biosDeviceBios = new MTBSimCan29BIOS(m_BiosDevice, "ARMV4I", "01.000", "01/21/2004", "Sim BSP PMC", "01.000", "01/21/2004", "PHX_MasterSim");
            m_BiosDevice.AddComponent(biosDeviceBios);
            
            
            m_Main = new MTBSimPhxMain(this);
            AddComponent(m_Main);
            // The root PHX_ROOT is numbered 0x1000 and holds one text entry. Each child passes
            // 0x1000 as its fifth argument and an empty child array, so the tree is two levels
            // deep. The focus child 0x1100 holds 23 entries in three groups: 0x31 and 0x40 to
            // 0x47, 0x91 to 0x97, and 0xa1 to 0xa7. The light-manager child 0x1200 holds five byte
            // entries. The button child 0x1320 holds 16 text entries keyed 0x10 to 0x1f.
            MTBSimCan29Descriptor mainDesc = new MTBSimCan29Descriptor(
                "PHX_ROOT",
                0x1000,
                0,
                0,
                0,
                new MTBSimCan29DescriptorEntry[]{new MTBSimCan29DescriptorEntry(0x21,MTBSimCan29DescriptorEntryDataFormat.Text,"BioMed")},
                new MTBSimCan29Descriptor[]{
                    new MTBSimCan29Descriptor(                      //Focus
                        "PHX_FOCUS",
                        0x1100,
                        0,
                        0,
                        0x1000,
                        new MTBSimCan29DescriptorEntry[]{
                            new MTBSimCan29DescriptorEntry(0x31, MTBSimCan29DescriptorEntryDataFormat.UByte , 0),            //DataFocus
                            new MTBSimCan29DescriptorEntry(0x40, MTBSimCan29DescriptorEntryDataFormat.UByte , 1),
                            new MTBSimCan29DescriptorEntry(0x41, MTBSimCan29DescriptorEntryDataFormat.Long , 0),                    //0x41 position
                            new MTBSimCan29DescriptorEntry(0x42, MTBSimCan29DescriptorEntryDataFormat.Long , 0x300),                //0x42 Maxpos
                            new MTBSimCan29DescriptorEntry(0x43, MTBSimCan29DescriptorEntryDataFormat.Long , 0x600),                //0x43 Upper limit
                            new MTBSimCan29DescriptorEntry(0x44, MTBSimCan29DescriptorEntryDataFormat.Long , -0x500),        //0x44 Lower limit
                            new MTBSimCan29DescriptorEntry(0x45, MTBSimCan29DescriptorEntryDataFormat.Long , -0xa00),        //0x45 Min Neg. pos
                            new MTBSimCan29DescriptorEntry(0x46, MTBSimCan29DescriptorEntryDataFormat.Long , 0x100),               //0x46 Min Pos. pos
                            new MTBSimCan29DescriptorEntry(0x47, MTBSimCan29DescriptorEntryDataFormat.Long , 0x0),                 //0x47 zero_correction
                            new MTBSimCan29DescriptorEntry(0x91, MTBSimCan29DescriptorEntryDataFormat.Long , 0x1000),            //0x91 position
                            new MTBSimCan29DescriptorEntry(0x92, MTBSimCan29DescriptorEntryDataFormat.Long , 0x2000),            //0x92 Maxpos
                            new MTBSimCan29DescriptorEntry(0x93, MTBSimCan29DescriptorEntryDataFormat.Long , 0x3000),            //0x93 Upper limit
                            new MTBSimCan29DescriptorEntry(0x94, MTBSimCan29DescriptorEntryDataFormat.Long , -0x1000),    //0x94 Lower limit
                            new MTBSimCan29DescriptorEntry(0x95, MTBSimCan29DescriptorEntryDataFormat.Long , -0x2000),    //0x95 Min Neg. pos
                            new MTBSimCan29DescriptorEntry(0x96, MTBSimCan29DescriptorEntryDataFormat.Long , -0x3000),    //0x96 Max Neg. pos
                            new MTBSimCan29DescriptorEntry(0x97, MTBSimCan29DescriptorEntryDataFormat.Long , 0x0),               //0x97 zero_correction
                            new MTBSimCan29DescriptorEntry(0xa1, MTBSimCan29DescriptorEntryDataFormat.Long , 0x1000),            //0xa1 position
                            new MTBSimCan29DescriptorEntry(0xa2, MTBSimCan29DescriptorEntryDataFormat.Long , 0x2000),            //0xa2 Maxpos
                            new MTBSimCan29DescriptorEntry(0xa3, MTBSimCan29DescriptorEntryDataFormat.Long , 0x3000),            //0xa3 Upper limit
                            new MTBSimCan29DescriptorEntry(0xa4, MTBSimCan29DescriptorEntryDataFormat.Long , -0x1000),    //0xa4 Lower limit
                            new MTBSimCan29DescriptorEntry(0xa5, MTBSimCan29DescriptorEntryDataFormat.Long , -0x2000),    //0xa5 Min Neg. pos
                            new MTBSimCan29DescriptorEntry(0xa6, MTBSimCan29DescriptorEntryDataFormat.Long , -0x3000),    //0xa6 Max Neg. pos
                            new MTBSimCan29DescriptorEntry(0xa7, MTBSimCan29DescriptorEntryDataFormat.Long , 0x0),               //0xa7 zero_correction
                        },
                        new MTBSimCan29Descriptor[0]
                    ),
                    new MTBSimCan29Descriptor(                      //Lightmanager
                        "PHX_LIGHTMANAGER",
                        0x1200,
                        0,
                        0,
                        0x1000,
                        new MTBSimCan29DescriptorEntry[]{
                            new MTBSimCan29DescriptorEntry(0x11, MTBSimCan29DescriptorEntryDataFormat.UByte, 0),           //TL state
                            new MTBSimCan29DescriptorEntry(0x12, MTBSimCan29DescriptorEntryDataFormat.UByte, 0),           //RL state
                            new MTBSimCan29DescriptorEntry(0x13, MTBSimCan29DescriptorEntryDataFormat.UByte, 0),           //Spec illu mode
                            new MTBSimCan29DescriptorEntry(0x20, MTBSimCan29DescriptorEntryDataFormat.UByte, 0),           //Spec Illu Mode    (0 highend, 1 sdk)
                            new MTBSimCan29DescriptorEntry(0x21, MTBSimCan29DescriptorEntryDataFormat.UByte, 1),           //Spec illu dimming (0 highend, 1 sdk)
                        },
                        new MTBSimCan29Descriptor[0]
                    ),
                    new MTBSimCan29Descriptor(                      //PHX_USER1_BUTTONS
                        "PHX_USER1_BUTTONS",
                        0x1320,
                        0,
                        0,
                        0x1000,
                        new MTBSimCan29DescriptorEntry[]{
                            new MTBSimCan29DescriptorEntry(0x10, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 0"),
                            new MTBSimCan29DescriptorEntry(0x11, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 1"),
                            new MTBSimCan29DescriptorEntry(0x12, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 2"),
                            new MTBSimCan29DescriptorEntry(0x13, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 3"),
                            new MTBSimCan29DescriptorEntry(0x14, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 4"),
                            new MTBSimCan29DescriptorEntry(0x15, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 5"),
                            new MTBSimCan29DescriptorEntry(0x16, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 6"),
                            new MTBSimCan29DescriptorEntry(0x17, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 7"),
                            new MTBSimCan29DescriptorEntry(0x18, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 8"),
                            new MTBSimCan29DescriptorEntry(0x19, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 9"),
                            new MTBSimCan29DescriptorEntry(0x1a, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 10"),
                            new MTBSimCan29DescriptorEntry(0x1b, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 11"),
                            new MTBSimCan29DescriptorEntry(0x1c, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 12"),
                            new MTBSimCan29DescriptorEntry(0x1d, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 13"),
                            new MTBSimCan29DescriptorEntry(0x1e, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 14"),
                            new MTBSimCan29DescriptorEntry(0x1f, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 15"),
                        },
                        new MTBSimCan29Descriptor[0]
                    )
                }
            );

            m_MainDescriptor = new MTBSimCan29DescriptorCommands(this, mainDesc);
            // Configures the command number for the descriptor component's changed events after
            // construction and before registration.
            m_MainDescriptor.CmdNrForChangedEvent = 0xa0;
            AddComponent(m_MainDescriptor);
            
        }
        /// <summary>
        /// Disposes this device through the base first, then the separate BIOS device.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            m_BiosDevice.Dispose();
        }
        /// <summary>
        /// Starts this device first, then the BIOS device.
        /// </summary>
        public override void StartSimulation()
        {
            base.StartSimulation();
            m_BiosDevice.StartSimulation();
        }
        /// <summary>
        /// Stops the BIOS device before this one, the reverse of the order in StartSimulation.
        /// </summary>
        public override void StopSimulation()
        {
            m_BiosDevice.StopSimulation();
            base.StopSimulation();
        }

    }
    #endregion
}
