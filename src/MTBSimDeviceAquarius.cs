namespace ZENLELIO.MTB.Simulation
{
  /// <summary>
  /// generic class for Aquarius simulations that contains all the default CAN layout of an Aquarius
  /// </summary>
  public class MTBSimDeviceAquariusBase: MTBSimBaseCan29
  {
    protected MTBSimCan29BIOS m_Bios = null;
    public MTBSimDeviceAquariusCommands m_Commands = null;
    /// <summary>
    /// Every Aquarius variant shares this layout: a BIOS module and the command module on the given
    /// address. Variants differ only in address and BIOS application name.
    /// </summary>
    public MTBSimDeviceAquariusBase(short simAddress, CZCANSRVLib.CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
           : base(simAddress, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
    {
      // create the module that handles BIOS data
      m_Bios = new MTBSimCan29BIOS(this, "T89C51CC01", "01.000", "06/20/2006", "CZ-CAN, 8Bit", "01.000", "06/20/2006", "FLLED");
      AddComponent(m_Bios);

      // create the module that handles the Aquarius commands specific to Aquarius
      m_Commands = new MTBSimDeviceAquariusCommands(this);
      AddComponent(m_Commands);
    }
  }

  /// <summary>
  /// simulate an Aquarius device with default CAN addresses
  /// the module BIOS has the application name "FLLED"
  /// -> to create an attenuator device, only change the application name of the BIOS
  /// </summary>
  public class MTBSimDeviceAquarius : MTBSimDeviceAquariusBase
  {
    /// <summary>
    /// the Aquarius device on CAN address 0x50
    /// </summary>
    public MTBSimDeviceAquarius(CZCANSRVLib.CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
           : base(0x50, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
    {
    }
  }

  /// <summary>
  /// simulate an Aquarius device with default CAN addresses with BIOS that returns the Pollux Applictaion instead of FLLED
  /// </summary>
  public class MTBSimDeviceAquariusPollux : MTBSimDeviceAquarius
  {
    /// <summary>
    /// the Pollux device
    /// </summary>
    public MTBSimDeviceAquariusPollux(CZCANSRVLib.CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
           : base(portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
    {
      // This variant keeps address 0x50 from the base class and only replaces the application name
      // that its BIOS reports.
      m_Bios.ApplicationName = "AMP_Colibri";
    }
  }

  /// <summary>
  /// simulate an Aquarius device on CAN address 0x51 with BIOS that returns the Castor Applictaion instead of FLLED
  /// </summary>
  public class MTBSimDeviceAquariusCastor : MTBSimDeviceAquariusBase
  {
    /// <summary>
    /// the Castor device
    /// </summary>
    public MTBSimDeviceAquariusCastor(CZCANSRVLib.CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
           : base(0x51, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
    {
      // Same layout as the base device, but on address 0x51 so it can run next to a device on
      // 0x50.
      m_Bios.ApplicationName = "CAS_Colibri";
    }
  }
  /// <summary>
  /// simulate an Aquarius device on CAN address 0x57 with BIOS that returns the Castor Applictaion instead of FLLED
  /// </summary>
  public class MTBSimDeviceAquarius2Castor : MTBSimDeviceAquariusBase
  {
    /// <summary>
    /// the Castor device
    /// </summary>
    public MTBSimDeviceAquarius2Castor(CZCANSRVLib.CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
           : base(0x57, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
    {
      // Same BIOS name as the variant on 0x51; only the address 0x57 tells the two apart.
      m_Bios.ApplicationName = "CAS_Colibri";
    }
  }
}
