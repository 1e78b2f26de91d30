/*
 * Builds a simulated device on a CAN29 base: the port, baud-rate and RS-232 settings go unchanged
 * to MTBSimBaseCan29, then a BIOS component holding fixed identification strings and a command
 * component are created and registered with AddComponent, BIOS first. The derived class only fixes
 * the simulation address at 0x50 and passes every other setting through.
 */
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
  public class MTBSimDeviceAlbireoBase : MTBSimBaseCan29
  {
    protected MTBSimCan29BIOS m_Bios;
    /// <summary>
    /// Public field, set once in the constructor after the BIOS component has been registered.
    /// </summary>
    public MTBSimDeviceAlbireoCommands m_Commands;

    public MTBSimDeviceAlbireoBase(short simAddress,
                                  CZCom_PortType portType,
                                  int portNumber,
                                  int baudRate,
                                  bool handShake,
                                  string IPAddr_USB,
                                  int RS232DataBits,
                                  int RS232Parity,
                                  int RS232StopBits) : 
      base(simAddress, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
    {
      m_Bios = new MTBSimCan29BIOS(this, "T89C51CC01", "01.000", "06/20/2006", "CZ-CAN, 8Bit", "01.000", "10/14/2015", "ALB_Control Sim");
      AddComponent(m_Bios);

      m_Commands = new MTBSimDeviceAlbireoCommands(this);
      AddComponent(m_Commands);
    }
  }
  
  public class MTBSimDeviceAlbireo : MTBSimDeviceAlbireoBase
  {
    /// <summary>
    /// Callers give only port settings; every instance built through this constructor uses
    /// simulation address 0x50.
    /// </summary>
    public MTBSimDeviceAlbireo(CZCom_PortType portType,
                                  int portNumber,
                                  int baudRate,
                                  bool handShake,
                                  string IPAddr_USB,
                                  int RS232DataBits,
                                  int RS232Parity,
                                  int RS232StopBits) : 
      base(0x50, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
    {
    }
  }
}
