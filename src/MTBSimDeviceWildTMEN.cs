/*
 * Builds a simulated device on MTBSimBaseString, passing 13 and the port settings to the base. It
 * then creates a stage that holds a reference back to this device and registers it with
 * AddComponent.
 */
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.Simulation
{
	//-------------------------------------------------
	// MTBSimDeviceWildTMEN
	//-------------------------------------------------
	public class MTBSimDeviceWildTMEN : MTBSimBaseString
	{
		private MTBSimStageWildTMEN	stage;

		public MTBSimDeviceWildTMEN(CZCANSRVLib.CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
			: base(13, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
		{
			stage = new MTBSimStageWildTMEN(this);
			AddComponent(stage);
		}
	}
}
