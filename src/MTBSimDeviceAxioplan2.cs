/*
 * Assembles a simulated device on MTBSimBaseCan11, passing 8 as the first base argument and the
 * port settings unchanged. It registers a BIOS component, a status-byte component and a parameter
 * component. The parameter component is built from a single block holding two parameter entries.
 */
using CZCANSRVLib;
using ZENLELIO.MTB.Simulation;

namespace ZENLELIO.MTB.Simulation
{
  public class MTBSimDeviceAxioplan2 : MTBSimBaseCan11
  {
    protected MTBSimCan11BIOS m_Bios;
    protected MTBSimCan11SbStatusBytes m_Sb;
    protected MTBSimCan11Parameter m_Par;

    public MTBSimDeviceAxioplan2(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
      : base(8, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
    {
      m_Bios = new MTBSimCan11BIOS(this, "SF_S1_14", "25/08/03", "BS_S1_05", "25/03/03", "517", "");
      AddComponent(m_Bios);

      m_Sb = new MTBSimCan11SbStatusBytes(this);
      AddComponent(m_Sb);

      Can11FWParameterBlock x = new Can11FWParameterBlock(0, 60, new Can11FWParameter(6, 255, false, 1), new Can11FWParameter(31, 0, false, 1));
      Can11FWParameters p = new Can11FWParameters(new Can11FWParameterBlock[] { x });
      m_Par = new MTBSimCan11Parameter(this, p); 
      AddComponent(m_Par);
    }
  }
}
