/*
 * Assembles a simulated device on MTBSimBaseCan11 with 19 as the first base argument, forwarding
 * the port settings unchanged. It registers only a BIOS component and the Sb status-byte
 * component, with no parameter block.
 */
namespace ZENLELIO.MTB.Simulation
{
  using CZCANSRVLib;

  public class MTBSimDeviceExtCanShutter : MTBSimBaseCan11
  {
    protected MTBSimCan11BIOS m_Bios;
    protected MTBSimCan11SbStatusBytes m_Sb;

    public MTBSimDeviceExtCanShutter(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
      : base(19, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
    {
      m_Bios = new MTBSimCan11BIOS(this, "ES_S1_04", "24/05/05", "BL_S1.01", "24/05/05", "517", "8252");
      AddComponent(m_Bios);

      m_Sb = new MTBSimCan11SbStatusBytes(this);
      AddComponent(m_Sb);
    }
  }
}
