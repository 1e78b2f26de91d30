/*
 * Simulates a device at address 10 on an MTBSimBaseString port. Its single component is an
 * MTBSimStageSCD5 stage, which handles the string commands.
 */
namespace ZENLELIO.MTB.Simulation
{
  public class MTBSimDeviceSCD5 : MTBSimBaseString
  {
    private MTBSimStageSCD5 stage = null;
    public MTBSimDeviceSCD5(CZCANSRVLib.CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
           : base(10, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
    {
      // The stage keeps this device, so it can send its answers through StringAnswer.
      stage = new MTBSimStageSCD5(this);
      AddComponent(stage);
    }
  }
}
