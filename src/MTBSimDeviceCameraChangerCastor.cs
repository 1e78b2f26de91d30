/*
 * Simulates a CAN29 device that passes the byte 84 and all port settings to the CAN29 base. Its
 * constructor builds one BIOS component from fixed identity strings and registers it with the
 * device.
 */
using ZENLELIO.MTB.MicControl;
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
	public class MTBSimDeviceCameraChangerCastor: MTBSimBaseCan29
	{
		private MTBSimCan29BIOS m_Bios;

		public MTBSimDeviceCameraChangerCastor(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
			: base((byte)84,portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
		{
			// All identity values are literals, so every instance of this device gets identical
			// BIOS data.
			m_Bios = new MTBSimCan29BIOS(this, "AT90CAN128", "01.002", "05/03/2011", "ZGN_BIOS", "01.000", "05/03/2011","CAS_CamSelect_Sim");
			AddComponent(m_Bios);
		}
	}
}
