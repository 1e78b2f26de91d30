/*
 * Simulates a CAN29 device that passes the byte 0x01 and the port settings to its base, then
 * registers one BIOS component built from fixed identity strings with this device as its base.
 */
using ZENLELIO.MTB.MicControl;
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
	public class MTBSimDeviceReflectorCastor: MTBSimBaseCan29
	{
		private MTBSimCan29BIOS m_Bios;

		public MTBSimDeviceReflectorCastor(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
			: base((byte)0x01,portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
		{
			m_Bios = new MTBSimCan29BIOS(this, "AT90CAN128", "01.002", "05/03/2011", "ZGN_BIOS", "01.000", "05/03/2011", "CAS_Reflector_Sim");
			AddComponent(m_Bios);
		}
	}
}
