/*
 * Assembles a simulated device on MTBSimBaseCan11 with 1 as the first base argument and forwards
 * the port settings unchanged. Besides the BIOS, it registers MTBSimFluoArc, which handles the
 * intensity, display and status commands.
 */
namespace ZENLELIO.MTB.Simulation
{
  using CZCANSRVLib;

  public class MTBSimDeviceFluoArc : MTBSimBaseCan11
  {
    protected MTBSimCan11BIOS m_Bios;
    protected MTBSimFluoArc m_Cmd;

    public MTBSimDeviceFluoArc(CZCom_PortType portType, int portNumber, int baudRate, 
      bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
      : base(1, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
    {
      m_Bios = new MTBSimCan11BIOS(this, "FA_S1_10", "11/05/04", "BS_S1_05", "11/05/04", "CC01", ""); 
      AddComponent(m_Bios);
      m_Cmd = new MTBSimFluoArc(this);
      AddComponent(m_Cmd);
    }
  }
}
