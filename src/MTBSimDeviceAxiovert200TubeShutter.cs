/*
 * Assembles a minimal simulated device on MTBSimBaseCan11 with 26 as the first base argument. Its
 * only component is the BIOS, and the port settings go to the base unchanged.
 */
using CZCANSRVLib;
namespace ZENLELIO.MTB.Simulation
{
  public class MTBSimDeviceAxiovert200TubeShutter : MTBSimBaseCan11
  {
    protected MTBSimCan11BIOS m_Bios;

    public MTBSimDeviceAxiovert200TubeShutter(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
      : base(26, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
    {
      m_Bios = new MTBSimCan11BIOS(this, "VS_S1_00", "24/05/05", "BL_S1.01", "24/05/05", "517", "8252");
      AddComponent(m_Bios);
    }
  }
}
