/*
 * Assembles a simulated device on MTBSimBaseCan11 with 8 as the first base argument and forwards
 * the port settings unchanged. It registers a BIOS component plus the two status-byte components,
 * Sb and Cc, and has no parameter component.
 */
using CZCANSRVLib;
using ZENLELIO.MTB.Simulation;

namespace ZENLELIO.MTB.Simulation
{
  public class MTBSimDeviceAxioskop2 : MTBSimBaseCan11
  {
    // Komponenten
    protected MTBSimCan11BIOS m_Bios;
    protected MTBSimCan11SbStatusBytes m_Sb;
    protected MTBSimCan11CcStatusBytes m_Cc;

    public MTBSimDeviceAxioskop2(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
      : base(8, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
    {
      m_Bios = new MTBSimCan11BIOS(this, "AX_S1_06", "26/03/03", "BS_S3_01", "25/03/03", "517", "8252");
      AddComponent(m_Bios);

      m_Sb = new MTBSimCan11SbStatusBytes(this);
      AddComponent(m_Sb);

      m_Cc = new MTBSimCan11CcStatusBytes(this);
      AddComponent(m_Cc);
    }
  }
}
