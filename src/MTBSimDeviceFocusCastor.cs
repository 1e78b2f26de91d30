/*
 * Simulates one stage axis on the ITK stage axis base with the byte 15, a fixed name string and a
 * fixed version string.
 */
using ZENLELIO.MTB.MicControl;
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
	public class MTBSimDeviceFocusCastor : MTBSimDeviceITKStageAxis
	{
		public MTBSimDeviceFocusCastor(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
			: base((byte)15, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits, "CAS_XYZ-Scan Sim", "07.006")
		{ }
	}
}
