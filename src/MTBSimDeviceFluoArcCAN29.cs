/*
 * Assembles a simulated device on MTBSimBaseCan29 rather than MTBSimBaseCan11, with 40 as the
 * first base argument and the port settings forwarded unchanged. It registers an MTBSimCan29BIOS,
 * whose constructor takes eight strings, and a command component created with "0" and
 * CAN29CmdNr.Servo.
 */
namespace ZENLELIO.MTB.Simulation
{
  using CZCANSRVLib;

  public class MTBSimDeviceFluoArcCAN29 : MTBSimBaseCan29
  {
    // Komponenten

    protected MTBSimCan29BIOS m_Bios;
    protected MTBSimDeviceFluoArcCAN29Commands m_FluoArcCommands;

    /// <summary>
    /// Konstruktor
    /// </summary>

    public MTBSimDeviceFluoArcCAN29(CZCom_PortType portType, int portNumber, int baudRate,
      bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
      : base(40, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
    {
      m_Bios = new MTBSimCan29BIOS(this, "T89C51CC01", "02.001", "07/17/2003", 
        "CZ-CAN, 8Bit", "01.004", "02/13/2006", "PHX_FluoArc2 Sim");
      AddComponent(m_Bios);
      m_FluoArcCommands = new MTBSimDeviceFluoArcCAN29Commands(this, "0", CAN29CmdNr.Servo);
      AddComponent(m_FluoArcCommands);
    }
  }
}
