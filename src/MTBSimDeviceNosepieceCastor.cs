/*
 * Simulates a CAN29 device that passes the byte 0x02 and the port settings to its base, then
 * registers one BIOS component whose identity strings are fixed literals.
 */
using ZENLELIO.MTB.MicControl;
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
	public class MTBSimDeviceNosepieceCastor: MTBSimBaseCan29
	{
		private MTBSimCan29BIOS m_Bios;

		public MTBSimDeviceNosepieceCastor(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
			: base((byte)0x02, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
		{
			m_Bios = new MTBSimCan29BIOS(this, "AT90CAN128", "01.002", "05/03/2011", "ZGN_BIOS", "01.000", "05/07/2013", "CAS_NTRevCtrl_Sim");
			AddComponent(m_Bios);
		}
	}
}
