/*
 * Abstract base for main control simulators. The constructor calls the CAN29 base with 25, then
 * registers three components in order: a BIOS reporting the caller's application name, a system,
 * and a descriptor command component over a fixed descriptor tree. Subclasses only choose the
 * application name. The tree has a root with one text entry and two children, one with four byte
 * entries and one with twenty-one long entries.
 */
using CZCANSRVLib;


namespace ZENLELIO.MTB.Simulation
{
    public abstract class MTBSimDeviceScopeLab_MainBase : MTBSimBaseCan29
    {
        #region Member
        protected MTBSimCan29BIOS m_Bios;
        protected MTBSimAxioImagerD1System m_System = null;
        protected MTBSimCan29DescriptorCommands m_MainDescriptor = null;
        #endregion

        public MTBSimDeviceScopeLab_MainBase(string applicationName, CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(25, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            // applicationName goes in as the last BIOS string; the other strings are the same for
            // every subclass.
            m_Bios = new MTBSimCan29BIOS(this,"ARM7_LPC2368", "00.910", "07/16/2010", "LPC2368_Bios", "01.000", "01/05/2017",applicationName);
            AddComponent(m_Bios);

            //Hier muss das System angelegt werden
            m_System = new MTBSimAxioImagerD1System(this, "0", "0");
            AddComponent(m_System);


            // Root entry list: a single text entry with id 33.
            MTBSimCan29DescriptorEntry[] phxEntries = new MTBSimCan29DescriptorEntry[] {
                new MTBSimCan29DescriptorEntry(33, MTBSimCan29DescriptorEntryDataFormat.Text, "BioMed") };

            //UserDescriptors
            MTBSimCan29DescriptorEntry[] userEntries = new MTBSimCan29DescriptorEntry[] {
                new MTBSimCan29DescriptorEntry(171, MTBSimCan29DescriptorEntryDataFormat.UByte, 1),
                new MTBSimCan29DescriptorEntry(172, MTBSimCan29DescriptorEntryDataFormat.UByte, 0),
                new MTBSimCan29DescriptorEntry(173, MTBSimCan29DescriptorEntryDataFormat.UByte, 0),
                new MTBSimCan29DescriptorEntry(174, MTBSimCan29DescriptorEntryDataFormat.UByte, 1)
            };

            // Every id is cast to byte, and all of them fit, the highest being 167. The entries
            // form three groups of seven. Ids 65-71 hold multiples of 256, for example 768 = 3×256
            // and -2560 = -10×256. Ids 145-151 and 161-167 both hold the same sequence: 4096, 8192
            // and 12288, then their negatives, then 0.
            MTBSimCan29DescriptorEntry[] focusEntries = new MTBSimCan29DescriptorEntry[] {
                new MTBSimCan29DescriptorEntry((byte)65, MTBSimCan29DescriptorEntryDataFormat.Long, 0),
                new MTBSimCan29DescriptorEntry((byte)66, MTBSimCan29DescriptorEntryDataFormat.Long, 768),
                new MTBSimCan29DescriptorEntry((byte)67, MTBSimCan29DescriptorEntryDataFormat.Long, 1536),
                new MTBSimCan29DescriptorEntry((byte)68, MTBSimCan29DescriptorEntryDataFormat.Long, -1280),
                new MTBSimCan29DescriptorEntry((byte)69, MTBSimCan29DescriptorEntryDataFormat.Long, -2560),
                new MTBSimCan29DescriptorEntry((byte)70, MTBSimCan29DescriptorEntryDataFormat.Long, 256),
                new MTBSimCan29DescriptorEntry((byte)71, MTBSimCan29DescriptorEntryDataFormat.Long, 0),
                new MTBSimCan29DescriptorEntry((byte)145, MTBSimCan29DescriptorEntryDataFormat.Long, 4096),
                new MTBSimCan29DescriptorEntry((byte)146, MTBSimCan29DescriptorEntryDataFormat.Long, 8192),
                new MTBSimCan29DescriptorEntry((byte)147, MTBSimCan29DescriptorEntryDataFormat.Long, 12288),
                new MTBSimCan29DescriptorEntry((byte)148, MTBSimCan29DescriptorEntryDataFormat.Long, -4096),
                new MTBSimCan29DescriptorEntry((byte)149, MTBSimCan29DescriptorEntryDataFormat.Long, -8192),
                new MTBSimCan29DescriptorEntry((byte)150, MTBSimCan29DescriptorEntryDataFormat.Long, -12288),
                new MTBSimCan29DescriptorEntry((byte)151, MTBSimCan29DescriptorEntryDataFormat.Long, 0),
                new MTBSimCan29DescriptorEntry((byte)161, MTBSimCan29DescriptorEntryDataFormat.Long, 4096),
                new MTBSimCan29DescriptorEntry((byte)162, MTBSimCan29DescriptorEntryDataFormat.Long, 8192),
                new MTBSimCan29DescriptorEntry((byte)163, MTBSimCan29DescriptorEntryDataFormat.Long, 12288),
                new MTBSimCan29DescriptorEntry((byte)164, MTBSimCan29DescriptorEntryDataFormat.Long, -4096),
                new MTBSimCan29DescriptorEntry((byte)165, MTBSimCan29DescriptorEntryDataFormat.Long, -8192),
                new MTBSimCan29DescriptorEntry((byte)166, MTBSimCan29DescriptorEntryDataFormat.Long, -12288), 
                new MTBSimCan29DescriptorEntry((byte)167, MTBSimCan29DescriptorEntryDataFormat.Long, 0)		
                };

            // Each child repeats the root's 0x1000 in its fifth argument, where the root itself
            // has 0, so changing one value without the other would break that match. Both children
            // get empty child arrays, so the tree stops at two levels.
            MTBSimCan29Descriptor DescriptorDB = new MTBSimCan29Descriptor("PHX_ROOT", 0x1000, 0, 0, 0, phxEntries, new MTBSimCan29Descriptor[] {
                new MTBSimCan29Descriptor("USER", 0x1300, 0, 0, 0x1000, userEntries, new MTBSimCan29Descriptor[0]),
                new MTBSimCan29Descriptor("Focus", 0x1100, 0,0x00,0x1000, focusEntries, new MTBSimCan29Descriptor[0])
            });

            // The descriptor component wraps the whole tree. The changed-event command number is
            // set before AddComponent, so the component is fully configured when it is registered.
            m_MainDescriptor = new MTBSimCan29DescriptorCommands(this, DescriptorDB);
            m_MainDescriptor.CmdNrForChangedEvent = 160;
            AddComponent(m_MainDescriptor);

        }
    }
}
