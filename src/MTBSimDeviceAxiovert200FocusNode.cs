/*
 * Builds the node on MTBSimBaseCan11 with 6 as the first base argument and forwards the port
 * settings unchanged. It has the same layout as MTBSimDeviceAxioplan2FocusNode, but its drive is
 * MTBSimAxiovert200Focus and its BIOS strings differ. The parameter entry written as 0xff is the
 * same 255 used there.
 */
using CZCANSRVLib;
using ZENLELIO.MTB.Simulation;

namespace ZENLELIO.MTB.Simulation
{
  /// <summary>
  /// Simulated focus board with a BIOS component, one parameter block and its focus drive.
  /// </summary>
  public class MTBSimDeviceAxiovert200FocusNode : MTBSimBaseCan11
  {
    protected MTBSimCan11BIOS m_Bios;
    protected MTBSimCan11Parameter m_Par;
    protected MTBSimAxiovert200Focus m_Focus;

    public MTBSimDeviceAxiovert200FocusNode(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
      : base(6, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
    {
      m_Bios = new MTBSimCan11BIOS(this, "ZM_S2.04", "28/04/05", "BS_S4.08", "28/04/05", "517", "8252");
      AddComponent(m_Bios);

      Can11FWParameterBlock block = new Can11FWParameterBlock(0, 40, new Can11FWParameter(15, 0xff, false, 1));
      Can11FWParameters p = new Can11FWParameters(new Can11FWParameterBlock[] { block });
      m_Par = new MTBSimCan11Parameter(this, p);
      AddComponent(m_Par);

      m_Focus = new MTBSimAxiovert200Focus(this);
      AddComponent(m_Focus);
    }
  }
}
