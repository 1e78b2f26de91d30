/*
 * Assembles a simulated device on MTBSimBaseCan11 with 8 as the first base argument, forwarding
 * the port settings unchanged. It registers, in this order, a BIOS component, the Sb and Cc
 * status-byte components, the MTBSimPlanVertLamp lamp controller and a parameter component. Its
 * single parameter block starts at 0x40 and passes true in its one entry, unlike the blocks in the
 * sibling devices.
 */
using CZCANSRVLib;
using ZENLELIO.MTB.Simulation;

namespace ZENLELIO.MTB.Simulation
{
  public class MTBSimDeviceAxiovert200 : MTBSimBaseCan11
  {
    // Komponenten
    protected MTBSimCan11BIOS m_Bios;
    protected MTBSimCan11SbStatusBytes m_Sb;
    protected MTBSimCan11CcStatusBytes m_Cc;
    protected MTBSimCan11Parameter m_Par;
    protected MTBSimPlanVertLamp m_LampController;

    public MTBSimDeviceAxiovert200(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
      : base(8, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
    {
      m_Bios = new MTBSimCan11BIOS(this, "AV_S1_17", "28/04/05", "BS_S4.08", "28/04/05", "517", "8252");
      AddComponent(m_Bios);

      m_Sb = new MTBSimCan11SbStatusBytes(this);
      AddComponent(m_Sb);

      m_Cc = new MTBSimCan11CcStatusBytes(this); 
      AddComponent(m_Cc);

      m_LampController = new MTBSimPlanVertLamp(this);
      AddComponent(m_LampController);

      Can11FWParameterBlock x = new Can11FWParameterBlock(0x40, 55, new Can11FWParameter(30, 0, true, 1));
      Can11FWParameters p = new Can11FWParameters(new Can11FWParameterBlock[] { x });
      m_Par = new MTBSimCan11Parameter(this, p);
      AddComponent(m_Par);
    }
  }
}
