using System;

using CZCANSRVLib;
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.Simulation
{
	/// <summary>
    /// PeCon device simulation PeCon temperature module.
	/// </summary>
	public class MTBSimDevicePeConTemperatureModule : MTBSimDevicePeConModuleBase
	{
		#region Member
		/// <summary>
		///   the device channel 1 simulation
		/// </summary>
		private MTBSimPeConChannel m_Dev1;
		/// <summary>
		///   the device channel 2 simulation
		/// </summary>
		private MTBSimPeConChannel m_Dev2;
		/// <summary>
		///   the device channel 3 simulation
		/// </summary>
		private MTBSimPeConChannel m_Dev3;
		/// <summary>
		///   the device channel 4 simulation
		/// </summary>
		private MTBSimPeConChannel m_Dev4;
		/// <summary>
		///   the device PeCon temperature module commands simulation
		/// </summary>
		private MTBSimPeConTempModuleCommands m_cmd;
        #endregion

		/// <summary>
        /// Create the simulation for the PeCon device temperatrue module.
		/// </summary>
		/// <param name="portType">Type of port for communication (RS232 or USB).</param>
		/// <param name="portNumber">Port number for RS232 connections.</param>
		/// <param name="baudRate">Baud rate for access.</param>
		/// <param name="handShake">Use handshaking for RS232 connections.</param>
		/// <param name="IPAddr_USB">IP address or device number in case of USB connections.</param>
		/// <param name="RS232DataBits">Communication data bits</param>
		/// <param name="RS232Parity">Communication parity</param>
		/// <param name="RS232StopBits">Communication stopbits</param>
		public MTBSimDevicePeConTemperatureModule(CZCom_PortType portType, int portNumber, int baudRate,
			bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
			: base(portType, portNumber, baudRate, handShake, IPAddr_USB, 73, "PeCon_DevHeater Sim", RS232DataBits, RS232Parity, RS232StopBits)
		{
			//	Create simulation objects.
			this.m_Dev1 = new MTBSimPeConChannel(this, "1", 900, "Channel 1", 1);
			// Each channel is a separate component sharing command 0xB1. Data byte 0 (1 to 4)
			// picks the channel, and that number is also its lock bit.
			AddComponent(this.m_Dev1);
			this.m_Dev2 = new MTBSimPeConChannel(this, "2", 900, "Channel 2", 2);
			AddComponent(this.m_Dev2);
			// Channel 3 starts on parameter set 1, the same as channel 1. These are starting
			// values only, and writes can change them.
			this.m_Dev3 = new MTBSimPeConChannel(this, "3", 900, "Channel 3", 1);
			AddComponent(this.m_Dev3);
			this.m_Dev4 = new MTBSimPeConChannel(this, "4", 900, "Channel 4", 4);
			AddComponent(this.m_Dev4);

			// This is added after the channels. It handles the module-wide 0xB0 sub-commands 32 to
			// 34.
			this.m_cmd = new MTBSimPeConTempModuleCommands(this);
			AddComponent(this.m_cmd);
		}
	}
}
