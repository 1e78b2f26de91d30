/*
 * Forms the shared base for simulated devices on the communication server. It owns a simulation
 * connection, a port object, the port settings and a list of components that incoming messages are
 * offered to. Subclasses decide how a received message is decoded and dispatched. StartSimulation
 * connects first the simulation object and then the port. StopSimulation and Dispose disconnect
 * both and release their COM references.
 */
using System;
using System.Collections;
using System.Xml;
using System.Collections.Generic;
using System.Text;
using CZCANSRVLib;
using System.Runtime.InteropServices;
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.Simulation
{
	#region MTBSimBase

	public abstract partial class MTBSimBase : IMTBSimDevice, IMTBSimComponent
	{
		#region Protected Members

		public PortClass SimPort;
		protected SimulationClass m_SimClass;
		protected CZCom_PortType m_PortType;
		protected int m_PortNumber;
		protected int m_Baudrate;
		protected bool m_bHandshake;
		protected string m_IPAddr_USB;
		/// <summary>
		/// Components in the order they were added. The subclass dispatchers offer each message to
		/// them in this order.
		/// </summary>
		protected ArrayList m_Components;
		/// <summary>
		/// Process ID used for every connect, disconnect and send on the port, and released when
		/// the simulation stops.
		/// </summary>
		protected short m_CanProcID;

        protected int m_RS232DataBits;
        protected int m_RS232Parity;
        protected int m_RS232StopBits;

		#endregion

		#region Static Members

		/// <summary>
		/// A single list for all instances. Dispose removes the instance only if the list exists.
		/// </summary>
		private static List<IMTBSimDevice> m_Devices;

		#endregion

		#region Abstract Methods

		/// <summary>
		/// Each subclass filters by message type and address and decodes the payload.
		/// </summary>
		protected abstract void OnReceivedMsg(CZCom_MessageType type, short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID, object data);

		#endregion

		#region Public Methods

		public ArrayList Components
		{
			get
			{
				return m_Components;
			}
		}

		public List<IMTBSimDevice> AllSimDevices
		{
			get
			{
				return m_Devices;
			}
		}

		#endregion

		#region IMTBSimDevice Members

		/// <summary>
		/// The simulation object is connected and switched to message-buffer mode before the port
		/// is connected.
		/// </summary>
		public virtual void StartSimulation()
		{
			m_SimClass.Connect(m_PortType,m_PortNumber,m_IPAddr_USB);
			m_SimClass.SimulationMode = CZCom_SimulationMode.UsingMsgBuf;
			
			// Only a serial port takes handshake, framing and baud rate. USB and every other port
			// type connect with the address string instead.
			if(m_PortType == CZCom_PortType.SerialRealTimePort)
			{
				SimPort.bHandshake = m_bHandshake;
                SimPort.DataBits = (short)m_RS232DataBits;
                SimPort.Parity = (sbyte)m_RS232Parity;
                SimPort.StopBits = (short)m_RS232StopBits;
				SimPort.ConnectSync(m_CanProcID,m_PortType,m_PortNumber,m_Baudrate);
			}
			else if(m_PortType == CZCom_PortType.USBPortConnection)
			{
				SimPort.ConnectSync(m_CanProcID,m_PortType,m_PortNumber,m_IPAddr_USB);
			}
			else
            {
				SimPort.ConnectSync(m_CanProcID,m_PortType,m_PortNumber,m_IPAddr_USB);
			}
		}

		/// <summary>
		/// Each object is released until its COM reference count reaches zero and is then set to
		/// null, so a second call does nothing.
		/// </summary>
		public virtual void StopSimulation()
		{
			if(m_SimClass != null && m_SimClass.IsConnected)
			{
				m_SimClass.Disconnect();
	
				while (Marshal.IsComObject(m_SimClass) && Marshal.ReleaseComObject(m_SimClass)  > 0 );
				m_SimClass = null;
			}
			if(SimPort != null)
			{
				if (SimPort.IsConnected)
				{
					SimPort.Disconnect(m_CanProcID);
				}
				// The process ID is released even when the port was already disconnected.
				SimPort.ReleaseProcID(m_CanProcID);
				while (Marshal.IsComObject(SimPort) && Marshal.ReleaseComObject(SimPort)  > 0 );
				SimPort = null;
			}
		}

		public void AddComponent(Object simComponent)
		{
			m_Components.Add(simComponent);
		}

		#endregion

		#region IDisposable Members

		/// <summary>
		/// Components are disposed first, then the device leaves the shared list, and then the
		/// connections are stopped.
		/// </summary>
		public virtual void Dispose()
		{
			if (m_Components != null && m_Components.Count > 0)
			{
				foreach (IMTBSimComponent simComponent in m_Components)
				{
					simComponent.Dispose();
				}
			}
			if (m_Devices != null)
			{
				m_Devices.Remove(this);
			}
			StopSimulation();
			SimPort = null;
		}

		#endregion

		#region protected methodes

        /// <summary>
        /// Each element of the array is cast to a byte and taken as a character code, so {72, 105}
        /// becomes "Hi".
        /// </summary>
        protected string ConvertVariantToString(object data)
        {
            char sign;
            byte data2;
            
            Array safearr = (Array)data;
            StringBuilder str = new StringBuilder();
            for (int i = 0; i < safearr.Length; i++)
            {
                data2 = 0;
                // An element that cannot be cast to a byte adds character 0 instead of ending the
                // conversion.
                try
                {
                    data2 = (byte)safearr.GetValue(i);
                }
                catch (System.Exception)
                {
                }
                sign = Convert.ToChar(data2);
                str.Append(sign);
            }
            return str.ToString();
        }

		#endregion

		#region methods de MTBSimComponentBase

        /// <summary>
        /// Does nothing by default. Subclasses read their settings from the node.
        /// </summary>
        public virtual void InitFromXML(XmlNode node)
        {
        }

    	#endregion

	}

	#endregion
}
