using System;

namespace ZENLELIO.MTB.Simulation
{
	/// <summary>
	/// A CAN-Simulation of the IVa main controller
	/// </summary>
	public class MTBSimDeviceAxioImagerVarioA : MTBSimBaseCan29
	{
		protected MTBSimCan29BIOS m_Bios;
		protected MTBSimAxioImagerD1System m_System;

		/// <summary>
		/// Come simply on and create myself
		/// </summary>
		/// <param name="portType">PortType to create on :)</param>
		/// <param name="portNumber">PortNumber</param>
		/// <param name="baudRate">BaudRate</param>
		/// <param name="handShake">Turn On-Off RS-Send</param>
		/// <param name="IPAddr_USB">USB ID-String</param>
		/// <param name="RS232DataBits">number of Bits</param>
		/// <param name="RS232Parity">Parity</param>
		/// <param name="RS232StopBits">Stop-Bit</param>
		public MTBSimDeviceAxioImagerVarioA(CZCANSRVLib.CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
			: base(0x19, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
		{
			m_Bios = new MTBSimCan29BIOS(this, "T89C51CC01", "02.001", "07/17/2003", "Sim CZ-CAN29, 8Bit", "00.991", "01/06/2010", "IVA_MasterControl Sim");
			AddComponent(m_Bios);

			// The main controller reuses the AxioImager D1 system component.
			m_System = new MTBSimAxioImagerD1System(this, "0", "0");
			AddComponent(m_System);
		}

		/// <summary>
		/// The overrides only call the base implementations.
		/// </summary>
		public override void StartSimulation()
		{
			base.StartSimulation();
		}

		public override void StopSimulation()
		{
			base.StopSimulation();
      		}
   	}
}
