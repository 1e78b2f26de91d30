/*
 * Simulates a device that shows up as two bus participants sharing one set of port settings:
 * itself, constructed with 0x19 as the base class's first argument, and a second MTBSimBaseCan29
 * constructed with 0x15. Three components are registered on this device: a BIOS, a main component,
 * and a descriptor command component serving a fixed descriptor tree. The second instance carries
 * only its own BIOS. It is held in a field rather than added as a component, so the Dispose,
 * StartSimulation and StopSimulation overrides pass each call to it alongside the base call. All
 * wiring happens in the constructor, and this class changes nothing afterwards.
 */
using System;
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// Apart from the constructor, this class only forwards lifecycle calls to the one object it
    /// owns that is not among its components.
    /// </summary>
    public class MTBSimDeviceAquila : MTBSimBaseCan29
    {
        /// <summary>
        /// The BIOS component of this device itself. It is created with this as owner and, within
        /// this class, assigned only in the constructor.
        /// </summary>
        protected MTBSimCan29BIOS m_Bios;

        /// <summary>
        /// A separate simulated device built with 0x15 and the same eight port parameters as this
        /// one. It is never passed to AddComponent, so this class starts, stops and disposes it
        /// explicitly in its overrides.
        /// </summary>
        protected MTBSimBaseCan29 m_BiosDevice;

        /// <summary>
        /// The main component, created with this device as owner and registered second, after the
        /// BIOS.
        /// </summary>
        protected MTBSimPhxMain m_Main;
        /// <summary>
        /// The descriptor command component that serves the tree built in the constructor. It is
        /// configured with a changed-event command number before it is registered.
        /// </summary>
        protected MTBSimCan29DescriptorCommands m_MainDescriptor;

        /// <summary>
        /// Every port parameter is passed unchanged twice: to the base constructor together with
        /// 0x19, and to the second device together with 0x15. Steps run in this order: this
        /// device's BIOS, then the second device and its BIOS, then the main component, then the
        /// descriptor tree and its command component.
        /// </summary>
        public MTBSimDeviceAquila(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(0x19, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            //Master BIOS:
            m_Bios = new MTBSimCan29BIOS(this, "ARMV4I", "01.000", "01/21/2004", "Sim BSP PMC", "02.166", "11/11/2014", "AQU_MasterSim");
            // First of three registrations on this device. The resulting component order is BIOS,
            // main, descriptor commands.
            this.AddComponent(m_Bios);

            // Bios unter 0x15
            m_BiosDevice = new MTBSimBaseCan29(0x15, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits);
            // This BIOS is owned by m_BiosDevice, not by this device. Its strings match m_Bios
            // except the third. It is kept only in a local variable, so afterwards it can be
            // reached only through the second device's components.
            MTBSimCan29BIOS biosOfBiosDevice = new MTBSimCan29BIOS(m_BiosDevice, "ARMV4I", "01.000", "11/28/2004", "Sim BSP PMC", "02.166", "11/11/2014", "AQU_MasterSim"); // This is an own bios for the BIOS Device
            // Added to the second device, not to this one, so it runs with m_BiosDevice's start
            // and stop rather than with this device's components.
            this.m_BiosDevice.AddComponent(biosOfBiosDevice);

            //Main:
            m_Main = new MTBSimPhxMain(this);
            // Registered after the BIOS and before the descriptor commands.
            this.AddComponent(m_Main);

            // Builds a two-level tree. The root, created with information 0x1000 and one Text
            // entry at key 0x21, has four children with information 0x1100, 0x1200, 0x1320 and
            // 0x1510. Each child is created with fifth argument 0x1000 and an empty child array,
            // so the tree has no deeper levels. The focus child holds UByte and Long entries. Its
            // Long values are written as multiples of 0x100, for example 3 * 0x100 = 768 and -48 *
            // 0x100 = -12288, and keys 0x91–0x96 carry the same values as keys 0xA1–0xA6. The
            // buttons child has sixteen Text entries at keys 0x10–0x1F.
            MTBSimCan29Descriptor DummyRootDescriptorData = new MTBSimCan29Descriptor(
                "AQU_ROOT",                     // Description Object identifier
                0x1000,                         // Description Object information = ROOT object
                0x0,                            // SubInfoLow
                0x0,                            // SubInfoHigh 
                0x0,                            // Count (NOT SUPPORTED YET!!!)
                new[] { 
                     new MTBSimCan29DescriptorEntry(0x21, MTBSimCan29DescriptorEntryDataFormat.Text, "BioMed")    // Product Name
                  },
                  new[] {

                        // PHX_FOCUS
                        new MTBSimCan29Descriptor(
                            "PHX_FOCUS",                    // Description Object identifier
                            0x1100,                         // Description Object information
                            0x0,                            // SubInfoLow
                            0x0,                            // SubInfoHigh 
                            0x1000,                         // Device ID
                            new[] {
                                new MTBSimCan29DescriptorEntry(0x31, MTBSimCan29DescriptorEntryDataFormat.UByte, (byte)0x00),

                                new MTBSimCan29DescriptorEntry(0x34, MTBSimCan29DescriptorEntryDataFormat.UByte, (byte)0x00),
                                
                                new MTBSimCan29DescriptorEntry(0x3F, MTBSimCan29DescriptorEntryDataFormat.UByte, (byte)0x00),
                                new MTBSimCan29DescriptorEntry(0x40, MTBSimCan29DescriptorEntryDataFormat.UByte, (byte)0x01),

                                new MTBSimCan29DescriptorEntry(0x41, MTBSimCan29DescriptorEntryDataFormat.Long, (long)0),
                                new MTBSimCan29DescriptorEntry(0x42, MTBSimCan29DescriptorEntryDataFormat.Long, (long)(3 * 0x100)),        // TURRET_POS1     
                                new MTBSimCan29DescriptorEntry(0x43, MTBSimCan29DescriptorEntryDataFormat.Long, (long)(6 * 0x100)),        // TURRET_POS2     
                                new MTBSimCan29DescriptorEntry(0x44, MTBSimCan29DescriptorEntryDataFormat.Long, (long)(-5 * 0x100)),       // TURRET_POSR3    
                                new MTBSimCan29DescriptorEntry(0x45, MTBSimCan29DescriptorEntryDataFormat.Long, (long)(-10 * 0x100)),      // TURRET_POS4     
                                new MTBSimCan29DescriptorEntry(0x46, MTBSimCan29DescriptorEntryDataFormat.Long, (long)(1 * 0x100)),        // HOUSING_POS1    

                                new MTBSimCan29DescriptorEntry(0x47, MTBSimCan29DescriptorEntryDataFormat.Long, (long)0),
                                
                                new MTBSimCan29DescriptorEntry(0x8F, MTBSimCan29DescriptorEntryDataFormat.UByte, (byte)1),
                                new MTBSimCan29DescriptorEntry(0x90, MTBSimCan29DescriptorEntryDataFormat.UByte, (byte)1),

                                new MTBSimCan29DescriptorEntry(0x91, MTBSimCan29DescriptorEntryDataFormat.Long, (long)(16 * 0x100)),        // TURRET_POS1     
                                new MTBSimCan29DescriptorEntry(0x92, MTBSimCan29DescriptorEntryDataFormat.Long, (long)(32 * 0x100)),        // TURRET_POS2     
                                new MTBSimCan29DescriptorEntry(0x93, MTBSimCan29DescriptorEntryDataFormat.Long, (long)(48 * 0x100)),        // TURRET_POS3    
                                new MTBSimCan29DescriptorEntry(0x94, MTBSimCan29DescriptorEntryDataFormat.Long, (long)(-16 * 0x100)),       // TURRET_POS4     
                                new MTBSimCan29DescriptorEntry(0x95, MTBSimCan29DescriptorEntryDataFormat.Long, (long)(-32 * 0x100)),       // TURRET_POS5     
                                new MTBSimCan29DescriptorEntry(0x96, MTBSimCan29DescriptorEntryDataFormat.Long, (long)(-48 * 0x100)),       // TURRET_POS6    
                                new MTBSimCan29DescriptorEntry(0x97, MTBSimCan29DescriptorEntryDataFormat.Long, (long)(0)),         // HOUSING_POS1    

                                new MTBSimCan29DescriptorEntry(0xA1, MTBSimCan29DescriptorEntryDataFormat.Long, (long)(16*0x100)),        // TURRET_POS1     
                                new MTBSimCan29DescriptorEntry(0xA2, MTBSimCan29DescriptorEntryDataFormat.Long, (long)(32*0x100)),        // TURRET_POS2     
                                new MTBSimCan29DescriptorEntry(0xA3, MTBSimCan29DescriptorEntryDataFormat.Long, (long)(48*0x100)),        // TURRET_POS3    
                                new MTBSimCan29DescriptorEntry(0xA4, MTBSimCan29DescriptorEntryDataFormat.Long, (long)(-16*0x100)),       // TURRET_POS4     
                                new MTBSimCan29DescriptorEntry(0xA5, MTBSimCan29DescriptorEntryDataFormat.Long, (long)(-32*0x100)),       // TURRET_POS5     
                                new MTBSimCan29DescriptorEntry(0xA6, MTBSimCan29DescriptorEntryDataFormat.Long, (long)(-48*0x100)),       // TURRET_POS6    
                                new MTBSimCan29DescriptorEntry(0xA7, MTBSimCan29DescriptorEntryDataFormat.Long, (long)0)         // HOUSING_POS1  

                            },

                            new MTBSimCan29Descriptor[]{}
                        ),

                        // PHX_LIGHTMANAGER
                        new MTBSimCan29Descriptor(
                            "PHX_LIGHTMANAGER",        // Description Object identifier
                            0x1200,                         // Description Object information
                            0x0,                            // SubInfoLow
                            0x0,                            // SubInfoHigh 
                            0x1000,                         // Device ID
                            new[] {
                                new MTBSimCan29DescriptorEntry(0x11, MTBSimCan29DescriptorEntryDataFormat.UByte, (byte)0x00),      // LM_LIGHTPATH_POS

                                new MTBSimCan29DescriptorEntry(0x12, MTBSimCan29DescriptorEntryDataFormat.UByte, (byte)0x00),      // LM_ILLUMINATION_SHUTTER_POS

                                new MTBSimCan29DescriptorEntry(0x13, MTBSimCan29DescriptorEntryDataFormat.UByte, (byte)0x00),      // LM_DIL_LAMPHOUSE_SHUTTER_POS

                                new MTBSimCan29DescriptorEntry(0x20, MTBSimCan29DescriptorEntryDataFormat.UByte, (byte)0x00),      // LM_LIGHTPATH_HAS_CHANGED

                                new MTBSimCan29DescriptorEntry(0x21, MTBSimCan29DescriptorEntryDataFormat.UByte, (byte)0x01)      // signal changes                                                                
                            },

                            new MTBSimCan29Descriptor[]{}
                        ),

                        // PHX_USER1
                        new MTBSimCan29Descriptor(
                            "PHX_USER1_BUTTONS",            // Description Object identifier
                            0x1320,                         // Description Object information
                            0x0,                            // SubInfoLow
                            0x0,                            // SubInfoHigh 
                            0x1000,                         // Device ID
                            new[] { 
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
                                new MTBSimCan29DescriptorEntry(0x1A, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 10"),
                                new MTBSimCan29DescriptorEntry(0x1B, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 11"),
                                new MTBSimCan29DescriptorEntry(0x1C, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 12"),
                                new MTBSimCan29DescriptorEntry(0x1D, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 13"),
                                new MTBSimCan29DescriptorEntry(0x1E, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 14"),
                                new MTBSimCan29DescriptorEntry(0x1F, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 15")
                            },

                            new MTBSimCan29Descriptor[]{}
                        ),

                        // PHX_VIRTUAL_FILTER
                        new MTBSimCan29Descriptor(
                            "VirtualFilter",
                            0x1510,
                            0x0,
                            0x0,
                            0x1000,
                            new[] {
                                new MTBSimCan29DescriptorEntry(0x10, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x11, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x12, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x13, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x14, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x15, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x16, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x17, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x18, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x19, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),   
                                new MTBSimCan29DescriptorEntry(0x1A, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),   
                                new MTBSimCan29DescriptorEntry(0x1B, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),   
                                new MTBSimCan29DescriptorEntry(0x1C, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),   
                            
                                new MTBSimCan29DescriptorEntry(0x20, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x21, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x22, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x23, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x24, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x25, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x26, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x27, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x28, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x29, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),   
                                new MTBSimCan29DescriptorEntry(0x2A, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),   
                                new MTBSimCan29DescriptorEntry(0x2B, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),   
                                new MTBSimCan29DescriptorEntry(0x2C, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),   
                                
                                new MTBSimCan29DescriptorEntry(0x30, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x31, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x32, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x33, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x34, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x35, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x36, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x37, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x38, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x39, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),   
                                new MTBSimCan29DescriptorEntry(0x3A, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),   
                                new MTBSimCan29DescriptorEntry(0x3B, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),   
                                new MTBSimCan29DescriptorEntry(0x3C, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),   
                                
                                new MTBSimCan29DescriptorEntry(0x40, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x41, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x42, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x43, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x44, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x45, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x46, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x47, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x48, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x49, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),   
                                new MTBSimCan29DescriptorEntry(0x4A, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),   
                                new MTBSimCan29DescriptorEntry(0x4B, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),   
                                new MTBSimCan29DescriptorEntry(0x4C, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),   
                                
                                new MTBSimCan29DescriptorEntry(0x50, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x51, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x52, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x53, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x54, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x55, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x56, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x57, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x58, MTBSimCan29DescriptorEntryDataFormat.Text, ""),    
                                new MTBSimCan29DescriptorEntry(0x59, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),   
                                new MTBSimCan29DescriptorEntry(0x5A, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),   
                                new MTBSimCan29DescriptorEntry(0x5B, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),   
                                new MTBSimCan29DescriptorEntry(0x5C, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),   
                                
                                new MTBSimCan29DescriptorEntry(0x60, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0x61, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0x62, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0x63, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0x64, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0x65, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0x66, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0x67, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0x68, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0x69, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),  
                                new MTBSimCan29DescriptorEntry(0x6A, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),  
                                new MTBSimCan29DescriptorEntry(0x6B, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),  
                                new MTBSimCan29DescriptorEntry(0x6C, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),  
                                
                                new MTBSimCan29DescriptorEntry(0x70, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0x71, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0x72, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0x73, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0x74, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0x75, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0x76, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0x77, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0x78, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0x79, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),  
                                new MTBSimCan29DescriptorEntry(0x7A, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),  
                                new MTBSimCan29DescriptorEntry(0x7B, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),  
                                new MTBSimCan29DescriptorEntry(0x7C, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),  
                                
                                new MTBSimCan29DescriptorEntry(0x80, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0x81, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0x82, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0x83, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0x84, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0x85, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0x86, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0x87, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0x88, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0x89, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),  
                                new MTBSimCan29DescriptorEntry(0x8A, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),  
                                new MTBSimCan29DescriptorEntry(0x8B, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),  
                                new MTBSimCan29DescriptorEntry(0x8C, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),  
                                
                                new MTBSimCan29DescriptorEntry(0x90, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0x91, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0x92, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0x93, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0x94, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0x95, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0x96, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0x97, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0x98, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0x99, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),  
                                new MTBSimCan29DescriptorEntry(0x9A, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),  
                                new MTBSimCan29DescriptorEntry(0x9B, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),  
                                new MTBSimCan29DescriptorEntry(0x9C, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),  
                                
                                new MTBSimCan29DescriptorEntry(0xA0, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0xA1, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0xA2, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0xA3, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0xA4, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0xA5, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0xA6, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0xA7, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0xA8, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0xA9, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),  
                                new MTBSimCan29DescriptorEntry(0xAA, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),  
                                new MTBSimCan29DescriptorEntry(0xAB, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),  
                                new MTBSimCan29DescriptorEntry(0xAC, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),  
                                
                                new MTBSimCan29DescriptorEntry(0xB0, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0xB1, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0xB2, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0xB3, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0xB4, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0xB5, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0xB6, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0xB7, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0xB8, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0xB9, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),  
                                new MTBSimCan29DescriptorEntry(0xBA, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),  
                                new MTBSimCan29DescriptorEntry(0xBB, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),  
                                new MTBSimCan29DescriptorEntry(0xBC, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),  
                                
                                new MTBSimCan29DescriptorEntry(0xC0, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0xC1, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0xC2, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0xC3, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0xC4, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0xC5, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0xC6, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0xC7, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0xC8, MTBSimCan29DescriptorEntryDataFormat.Text, ""),   
                                new MTBSimCan29DescriptorEntry(0xC9, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),  
                                new MTBSimCan29DescriptorEntry(0xCA, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),  
                                new MTBSimCan29DescriptorEntry(0xCB, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),  
                                new MTBSimCan29DescriptorEntry(0xCC, MTBSimCan29DescriptorEntryDataFormat.UByte, "0"),
                            },

                            new MTBSimCan29Descriptor[]{}
                        )
                    }

                );

            // Wraps the tree in the command component, owned by this device. Within the tree, the
            // light-manager child has five UByte entries at 0x11, 0x12, 0x13, 0x20 and 0x21. The
            // VirtualFilter child repeats one layout in twelve groups whose keys start at 0x10,
            // 0x20 and so on up to 0xC0. In each group, offsets 0 to 8 are Text entries and
            // offsets 9 to 0xC are UByte entries given the string "0". That makes 13 entries per
            // group and 156 in all, with no keys at offsets 0xD to 0xF.
            m_MainDescriptor = new MTBSimCan29DescriptorCommands(this, DummyRootDescriptorData);
            // changed method aplies for all, but maybe differs per deviceid
            m_MainDescriptor.CmdNrForChangedEvent = 0xA0;

            // Registered last, after its changed-event command number is set, so the component is
            // fully configured when it is added. This completes the three components of this
            // device.
            this.AddComponent(m_MainDescriptor);

        }

        #region MTBSimDevice

        /// <summary>
        /// Releases this device through the base and then the second device. Because the second
        /// device is not among this device's components, this override is the only place in this
        /// class that disposes it.
        /// </summary>
        public override void Dispose()
        {
            // This runs first. If it throws, the next line is never reached and the second device
            // stays undisposed.
            base.Dispose();
            // Disposes the separate device created in the constructor, including the BIOS
            // component that was added to it there.
            m_BiosDevice.Dispose();
        }

        /// <summary>
        /// Starts this device and then the second one, so the second device only runs once this
        /// device has started. StopSimulation undoes these steps in reverse order.
        /// </summary>
        public override void StartSimulation()
        {
            // Starts this device and its registered components. If this throws, the second device
            // is not started.
            base.StartSimulation();
            // Starts the separate device, which is not reached by this device's own start because
            // it was never added as a component.
            m_BiosDevice.StartSimulation();
        }

        /// <summary>
        /// Reverses the start order: the second device stops first, so its running period lies
        /// entirely inside this device's.
        /// </summary>
        public override void StopSimulation()
        {
            // Stopped before this device. If this throws, base.StopSimulation on the next line is
            // skipped.
            m_BiosDevice.StopSimulation();
            // Stops this device and its registered components last, mirroring the first call in
            // StartSimulation.
            base.StopSimulation();
        }

        #endregion
        
        
    }
}
