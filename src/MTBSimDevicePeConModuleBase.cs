using System;

using CZCANSRVLib; 
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.Simulation
{
	/// <summary>
    /// PeCon device simulation pecon module base.
	/// </summary>
	public class MTBSimDevicePeConModuleBase : MTBSimBaseCan29, IMTBSimPeConModuleBase
	{
		#region Member
		/// <summary>
		///   the device bios simulation
		/// </summary>
		protected MTBSimCan29BIOS m_Bios;
		/// <summary>
		///   the device parameter setting simulation
		/// </summary>
		public MTBSimDevicePeConModuleBaseCommands m_PeConModuleBaseCommands;
		#endregion

		/// <summary>
		/// Create the simulation for the PeCon device.
		/// </summary>
		/// <param name="portType">Type of port for communication (RS232 or USB).</param>
		/// <param name="portNumber">Port number for RS232 connections.</param>
		/// <param name="baudRate">Baud rate for access.</param>
		/// <param name="handShake">Use handshaking for RS232 connections.</param>
		/// <param name="IPAddr_USB">IP address or device number in case of USB connections.</param>
		/// <param name="CanAddress"></param>
		/// <param name="ApplName"></param>
		/// <param name="RS232DataBits">Communication data bits</param>
		/// <param name="RS232Parity">Communication parity</param>
		/// <param name="RS232StopBits">Communication stopbits</param>
		public MTBSimDevicePeConModuleBase(CZCom_PortType portType, int portNumber, int baudRate,
			bool handShake, string IPAddr_USB, Int16 CanAddress, string ApplName, int RS232DataBits, int RS232Parity, int RS232StopBits)
			: base(CanAddress, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
		{
			// The BIOS component is added first, so it sees each request before the module
			// commands.
			this.m_Bios = new MTBSimCan29BIOS(this, "T89C51CC01", "02.001", "07/17/2003", "CZ-CAN, 8Bit",
								"01.004", "02/13/2006", ApplName);
			this.AddComponent(this.m_Bios);
			// The module commands must exist before any channel reads LockMask or MonitoringNodes,
			// as both go through this field.
			m_PeConModuleBaseCommands = new MTBSimDevicePeConModuleBaseCommands(this);
			AddComponent(m_PeConModuleBaseCommands);
		}
		#region IMTBSimPeConModuleBase Member
		/// <summary>
		/// get lock mask.
		/// </summary>
		public byte LockMask
		{
			get
			{
				// This returns the live mask, so lock and release take effect on the next channel
				// request.
				return this.m_PeConModuleBaseCommands.m_LockMask;
			}
		}

		/// <summary>
		/// get monitoring nodes mask.
		/// </summary>
		public byte[] MonitoringNodes
		{
			get
			{
				// This returns the array itself, not a copy. Channels read the counters as they
				// are at that moment.
				return this.m_PeConModuleBaseCommands.m_MonitoringNodes;
			}
		}

		#endregion
    }
}
