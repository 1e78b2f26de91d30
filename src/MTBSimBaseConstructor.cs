using System.Collections;
using System.Collections.Generic;
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
	public abstract partial class MTBSimBase
	{
		#region Constructors

		/// <summary>
		/// Creates the port with its format filter and takes a procID for it; the device joins
		/// the list that AllSimDevices shares.
		/// </summary>
		protected MTBSimBase(
			CZCom_PortType		portType,
			int					portNumber,
			int					baudRate,
			bool				handShake,
			CZCom_FormatFilter	formatFilter,
			string				IPAddr_USB,
			int					RS232DataBits,
			int					RS232Parity,
			int					RS232StopBits)
		{
			m_PortType = portType;
			m_PortNumber = portNumber;
			m_Baudrate = baudRate;
			m_bHandshake = handShake;
			m_IPAddr_USB = IPAddr_USB;
			m_RS232DataBits = RS232DataBits;
			m_RS232Parity = RS232Parity;
			m_RS232StopBits = RS232StopBits;
			m_Components = new ArrayList();

			m_SimClass = new SimulationClass();
			SimPort = new PortClass();
			SimPort.FormatFilter = formatFilter;
			m_CanProcID = SimPort.GetProcID();
			SimPort.ReceivedMsg += new ReceivedMsgEventHandler(OnReceivedMsg);

			if (m_Devices == null)
			{
				m_Devices = new List<IMTBSimDevice>();
			}
			m_Devices.Add(this);
		}

		#endregion
	}
}
