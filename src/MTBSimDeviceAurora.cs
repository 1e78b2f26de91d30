/*
 * Builds a simulated device at address 25 out of components: a BIOS module, an MTBSimPhxMain
 * module and a descriptor command handler that serves a fixed tree of descriptors. A second
 * MTBSimBaseCan29 at address 21 carries only its own BIOS module. It is not one of this device's
 * components, so the Dispose, StartSimulation and StopSimulation overrides forward each call to it
 * by hand. Start runs this device first and the second one after it; stop runs in the reverse
 * order.
 */
namespace ZENLELIO.MTB.Simulation
{
  /// <summary>
  /// Every component added in the constructor is registered with this object at address 25; only
  /// the second device's BIOS lives elsewhere.
  /// </summary>
  public class MTBSimDeviceAurora: MTBSimBaseCan29
  {
    // to recognize a device we need at least the Bios module on CAN address zero
    protected MTBSimCan29BIOS m_Bios = null;

    // this is a pseudo module that simulates another CAN ID
    protected MTBSimBaseCan29 m_BiosDevice = null;

    // simulate one Module with its Descriptor
    protected MTBSimPhxMain m_Main = null;
    /// <summary>
    /// Answers descriptor commands from the tree built in the constructor.
    /// </summary>
    protected MTBSimCan29DescriptorCommands m_MainDescriptor = null;

    /// <summary>
    /// Components are created and registered in this order: BIOS, second device, main module,
    /// descriptor handler. The second device gets the same port arguments as this one.
    /// </summary>
    public MTBSimDeviceAurora(CZCANSRVLib.CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
           : base(25, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
    {
      // These identification strings are passed straight to MTBSimCan29BIOS, and the same set is
      // repeated for address 21 below.
      m_Bios = new MTBSimCan29BIOS(this, "ARMV4I", "01.000", "01/21/2004", "Sim BSP PMC", "03.030", "06/05/2007", "AUR_MasterSim");
      AddComponent(m_Bios);

      // create the BIOS module for the other "device" on CAN address 21
      m_BiosDevice = new MTBSimBaseCan29(21, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits);
      // The owner here is m_BiosDevice, not this, and the module is added to m_BiosDevice, so it
      // belongs to the address-21 device and not to this one.
      MTBSimCan29BIOS biosModule = new MTBSimCan29BIOS(m_BiosDevice, "ARMV4I", "01.000", "01/21/2004", "Sim BSP PMC", "03.030", "06/05/2007", "AUR_MasterSim");
      m_BiosDevice.AddComponent(biosModule);

      // The main module takes this device as its host, like the other components registered on
      // address 25.
      m_Main = new MTBSimPhxMain(this);
      AddComponent(m_Main);

      // The root has one text entry and three children, and each child passes an empty array
      // because it has no sub-descriptors. Each child passes 0x1000, the root's own number, in the
      // position where the root passes 0. Numeric entries take int values and Text entries take
      // strings, and all of them are literals fixed at construction.
      MTBSimCan29Descriptor descriptor = new MTBSimCan29Descriptor(
        "AUR_ROOT", 0x1000, 0, 0, 0,
        new MTBSimCan29DescriptorEntry[] {
          new MTBSimCan29DescriptorEntry(33, MTBSimCan29DescriptorEntryDataFormat.Text, "BioMed"),
        },
        new MTBSimCan29Descriptor[]{
          new MTBSimCan29Descriptor(
            "PHX_FOCUS", 0x1100, 0, 0, 0x1000,
            new MTBSimCan29DescriptorEntry[] {
              new MTBSimCan29DescriptorEntry(52, MTBSimCan29DescriptorEntryDataFormat.UByte, (int)(0)),
              new MTBSimCan29DescriptorEntry(64, MTBSimCan29DescriptorEntryDataFormat.UByte, (int)(1)),
              new MTBSimCan29DescriptorEntry(65, MTBSimCan29DescriptorEntryDataFormat.Long, (int)(0)),
              new MTBSimCan29DescriptorEntry(66, MTBSimCan29DescriptorEntryDataFormat.Long, (int)(768)),
              new MTBSimCan29DescriptorEntry(67, MTBSimCan29DescriptorEntryDataFormat.Long, (int)(1536)),
              new MTBSimCan29DescriptorEntry(68, MTBSimCan29DescriptorEntryDataFormat.Long, (int)(-1280)),
              new MTBSimCan29DescriptorEntry(69, MTBSimCan29DescriptorEntryDataFormat.Long, (int)(-2560)),
              new MTBSimCan29DescriptorEntry(70, MTBSimCan29DescriptorEntryDataFormat.Long, (int)(256)),
              new MTBSimCan29DescriptorEntry(71, MTBSimCan29DescriptorEntryDataFormat.Long, (int)(0)),
              new MTBSimCan29DescriptorEntry(145, MTBSimCan29DescriptorEntryDataFormat.Long, (int)(4096)),
              new MTBSimCan29DescriptorEntry(146, MTBSimCan29DescriptorEntryDataFormat.Long, (int)(8192)),
              new MTBSimCan29DescriptorEntry(147, MTBSimCan29DescriptorEntryDataFormat.Long, (int)(12288)),
              new MTBSimCan29DescriptorEntry(148, MTBSimCan29DescriptorEntryDataFormat.Long, (int)(-4096)),
              new MTBSimCan29DescriptorEntry(149, MTBSimCan29DescriptorEntryDataFormat.Long, (int)(-8192)),
              new MTBSimCan29DescriptorEntry(150, MTBSimCan29DescriptorEntryDataFormat.Long, (int)(-12288)),
              new MTBSimCan29DescriptorEntry(151, MTBSimCan29DescriptorEntryDataFormat.Long, (int)(0)),
              new MTBSimCan29DescriptorEntry(161, MTBSimCan29DescriptorEntryDataFormat.Long, (int)(4096)),
              new MTBSimCan29DescriptorEntry(162, MTBSimCan29DescriptorEntryDataFormat.Long, (int)(8192)),
              new MTBSimCan29DescriptorEntry(163, MTBSimCan29DescriptorEntryDataFormat.Long, (int)(12288)),
              new MTBSimCan29DescriptorEntry(164, MTBSimCan29DescriptorEntryDataFormat.Long, (int)(-4096)),
              new MTBSimCan29DescriptorEntry(165, MTBSimCan29DescriptorEntryDataFormat.Long, (int)(-8192)),
              new MTBSimCan29DescriptorEntry(166, MTBSimCan29DescriptorEntryDataFormat.Long, (int)(-12288)),
              new MTBSimCan29DescriptorEntry(167, MTBSimCan29DescriptorEntryDataFormat.Long, (int)(0)),
            },
            new MTBSimCan29Descriptor[]{}),
           new MTBSimCan29Descriptor(
            "PHX_LIGHTMANAGER", 0x1200, 0, 0, 0x1000,
            new MTBSimCan29DescriptorEntry[] {
              new MTBSimCan29DescriptorEntry(17, MTBSimCan29DescriptorEntryDataFormat.UByte, (int)(0)),
              new MTBSimCan29DescriptorEntry(18, MTBSimCan29DescriptorEntryDataFormat.UByte, (int)(0)),
              new MTBSimCan29DescriptorEntry(19, MTBSimCan29DescriptorEntryDataFormat.UByte, (int)(0)),
              new MTBSimCan29DescriptorEntry(32, MTBSimCan29DescriptorEntryDataFormat.UByte, (int)(0)),
              new MTBSimCan29DescriptorEntry(33, MTBSimCan29DescriptorEntryDataFormat.UByte, (int)(1)),
            },
            new MTBSimCan29Descriptor[]{}),
           new MTBSimCan29Descriptor(
            "PHX_USER1_BUTTONS", 0x1320, 0, 0, 0x1000,
            new MTBSimCan29DescriptorEntry[] {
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
              new MTBSimCan29DescriptorEntry(31, MTBSimCan29DescriptorEntryDataFormat.Text, "Pc Keyfunction 15"),
            },
            new MTBSimCan29Descriptor[]{})});
      // Wraps the finished tree, so the tree has to be complete before this point.
      m_MainDescriptor = new MTBSimCan29DescriptorCommands(this, descriptor);
      // Set before the component is registered, so it is already configured when AddComponent
      // runs.
      m_MainDescriptor.CmdNrForChangedEvent = 0xA0;
      AddComponent(m_MainDescriptor);
    }

    /// <summary>
    /// The address-21 device is not among this object's components, so it is disposed explicitly
    /// after the base has disposed its own.
    /// </summary>
    public override void Dispose()
    {
      base.Dispose();
      m_BiosDevice.Dispose();
    }

    /// <summary>
    /// start the running thread of the simulation
    /// overwrite if there are additional actions needed on start
    /// </summary>
    public override void StartSimulation()
    {
      // The main device starts first, so address 25 is running before the second device starts.
      base.StartSimulation();
      // Without this call the address-21 device and its BIOS would never run.
      m_BiosDevice.StartSimulation();
    }

    /// <summary>
    /// stop the running thread of the simulation
    /// overwrite if you have a different stop behavior
    /// </summary>
    public override void StopSimulation()
    {
      // Stopping mirrors start: the second device stops before the main device.
      m_BiosDevice.StopSimulation();
      base.StopSimulation();
    }
  }
}
