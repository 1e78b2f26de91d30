using ZENLELIO.MTB.MicControl;
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// Simulates a stage axis on the ITK stage axis base with the byte 39 and the same fixed name
    /// and version strings as the focus and X axes.
    /// </summary>
    public class MTBSimDeviceStageYCastor : MTBSimDeviceITKStageAxis
    {
        public MTBSimDeviceStageYCastor(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
			: base((byte)39, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits, "CAS_XYZ-Scan Sim", "07.006")
        { }
    }
}
