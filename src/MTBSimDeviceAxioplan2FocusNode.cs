/*
 * Builds the node on MTBSimBaseCan11 with 6 as the first base argument, instead of the 8 used by
 * MTBSimDeviceAxioplan2, and forwards all port settings unchanged. Creating the focus component
 * also starts its background mover thread, so the drive can move as soon as construction ends. Its
 * single parameter block holds one entry.
 */
using CZCANSRVLib;
using ZENLELIO.MTB.Simulation;

namespace ZENLELIO.MTB.Simulation
{
  /// <summary>
  /// Simulated focus board: it registers a BIOS component, a parameter component and its focus drive.
  /// </summary>
  public class MTBSimDeviceAxioplan2FocusNode : MTBSimBaseCan11
  {
    protected MTBSimCan11BIOS m_Bios;
    protected MTBSimCan11Parameter m_Par;
    protected MTBSimAxioplan2Focus m_Focus;

    public MTBSimDeviceAxioplan2FocusNode(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
      : base(6, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
    {
      m_Bios = new MTBSimCan11BIOS(this, "MF_S1.19", "23/09/03", "BS_S1_05", "25/03/03", "517", "");
      AddComponent(m_Bios);

      Can11FWParameterBlock x = new Can11FWParameterBlock(0, 40, new Can11FWParameter(15, 255, false, 1));
      Can11FWParameters p = new Can11FWParameters(new Can11FWParameterBlock[] { x });
      m_Par = new MTBSimCan11Parameter(this, p); 
      AddComponent(m_Par);

      m_Focus = new MTBSimAxioplan2Focus(this);
      AddComponent(m_Focus);
    }
  }
}
