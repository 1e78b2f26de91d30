// Stand-in for the CAN server's COM library (CZCANSRVLib), which is not available here.
// It is a plain in-process bus: ports that connect to the same port type and number share one
// bus, and each receiving port gets its messages in order on a thread of its own. Only the
// members that the simulation calls exist.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace CZCANSRVLib
{
	public enum CZCom_PortType
	{
		SerialRealTimePort,
		USBPortConnection,
	}

	public enum CZCom_FormatFilter
	{
		FormatFilter_CAN29,
		FormatFilter_CAN11,
		FormatFilter_ASCII,
		RAW,
		CzFiltMac,
		CZCom_OnlyHID,
		czcom_FormatFilterString,
	}

	public enum CZCom_MessageType
	{
		CAN29,
		CAN11,
		String_OK,
		RAW,
		CzMsgMacHighLevel,
		CzMsgMacLowLevel,
		CzMsgMacReq,
		czComType_MAC6000_Command,
		CZCom_MessageType_MicCanFormat,
		czcom_MsgStringRequest,
	}

	public enum CZCom_SimulationMode
	{
		UsingMsgBuf,
	}

	public delegate void ReceivedMsgEventHandler(CZCom_MessageType type, short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID, object data);

	/// <summary>
	/// The simulation switch of the CAN server; it only keeps its state.
	/// </summary>
	public class SimulationClass
	{
		public CZCom_SimulationMode SimulationMode { get; set; }
		public bool IsConnected { get; private set; }

		public void Connect(CZCom_PortType portType, int portNumber, string IPAddr_USB)
		{
			IsConnected = true;
		}

		public void Disconnect()
		{
			IsConnected = false;
		}
	}

	/// <summary>
	/// One port of the CAN server. A port with SimAddress 0 is a client and sees all traffic of
	/// its bus.
	/// </summary>
	public class PortClass
	{
		private class Message
		{
			public CZCom_MessageType Type;
			public short DestAddr, SourceAddr, CmdClass, CmdNr, CmdSubNr, ProcID;
			public byte[] Data;
			public bool TypedByReceiver;

			public Message Copy()
			{
				return (Message)MemberwiseClone();
			}
		}

		private class PendingRead
		{
			public short FromAddr;
			public byte[] Answer;
			public readonly ManualResetEvent Done = new ManualResetEvent(false);
		}

		private static readonly Dictionary<string, List<PortClass>> s_Buses = new Dictionary<string, List<PortClass>>();
		private static int s_NextProcID;

		private List<PortClass> m_Bus;
		private BlockingCollection<Message> m_Queue;
		private PendingRead m_Pending;

		public event ReceivedMsgEventHandler ReceivedMsg;

		public short SimAddress { get; set; }
		public CZCom_FormatFilter? FormatFilter { get; set; }
		public sbyte TerminationChar { get; set; }
		public bool bHandshake { get; set; }
		public short DataBits { get; set; }
		public sbyte Parity { get; set; }
		public short StopBits { get; set; }

		public bool IsConnected
		{
			get { return m_Bus != null; }
		}

		public short GetProcID()
		{
			return (short)Interlocked.Increment(ref s_NextProcID);
		}

		public void ReleaseProcID(short procID)
		{
		}

		/// <summary>
		/// portParameter is the baud rate of a serial port or the address string of any other port.
		/// </summary>
		public void ConnectSync(short procID, CZCom_PortType portType, int portNumber, object portParameter)
		{
			if (IsConnected)
			{
				return;
			}
			BlockingCollection<Message> queue = new BlockingCollection<Message>();
			m_Queue = queue;
			Thread thread = new Thread(() => Deliver(queue));
			thread.IsBackground = true;
			thread.Start();
			lock (s_Buses)
			{
				string key = portType + ":" + portNumber;
				if (!s_Buses.TryGetValue(key, out m_Bus))
				{
					m_Bus = new List<PortClass>();
					s_Buses[key] = m_Bus;
				}
				m_Bus.Add(this);
			}
		}

		public void Disconnect(short procID)
		{
			lock (s_Buses)
			{
				if (m_Bus != null)
				{
					m_Bus.Remove(this);
					m_Bus = null;
					m_Queue.CompleteAdding();
				}
			}
		}

		public void SendMessage(CZCom_MessageType type, short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID, object data)
		{
			Dispatch(new Message { Type = type, DestAddr = DestAddr, SourceAddr = SourceAddr, CmdClass = CmdClass, CmdNr = CmdNr, CmdSubNr = cmdSubNr, ProcID = procID, Data = ToBytes(data) }, true);
		}

		/// <summary>
		/// Sends a CAN29 message and waits for the first CAN29 message from DestAddr, whatever its
		/// destination; false when none comes within timeout milliseconds.
		/// </summary>
		public bool SendReadCan29Msg(short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, object data, out object resultData, short procID, int timeout)
		{
			PendingRead pending = new PendingRead { FromAddr = DestAddr };
			lock (s_Buses)
			{
				m_Pending = pending;
			}
			SendMessage(CZCom_MessageType.CAN29, DestAddr, SourceAddr, CmdClass, CmdNr, cmdSubNr, procID, data);
			bool answered = pending.Done.WaitOne(timeout);
			lock (s_Buses)
			{
				m_Pending = null;
			}
			resultData = pending.Answer;
			return answered;
		}

		public void Send(object data, short procID)
		{
			Dispatch(new Message { TypedByReceiver = true, ProcID = procID, SourceAddr = SimAddress, Data = ToBytes(data) }, false);
		}

		public void SendRaw(byte[] data)
		{
			Dispatch(new Message { Type = CZCom_MessageType.RAW, SourceAddr = SimAddress, Data = data }, false);
		}

		public void SendMacHighLevel(string data, short procID)
		{
			Dispatch(new Message { Type = CZCom_MessageType.CzMsgMacHighLevel, SourceAddr = SimAddress, ProcID = procID, Data = ToBytes(data) }, false);
		}

		public void SendMacLowLevel(byte[] data, short procID)
		{
			Dispatch(new Message { Type = CZCom_MessageType.CzMsgMacLowLevel, SourceAddr = SimAddress, ProcID = procID, Data = data }, false);
		}

		public void SendMac6000(short DevAddr, short CmdNbr, short sIndex, byte[] data, short procID)
		{
			Dispatch(new Message { Type = CZCom_MessageType.czComType_MAC6000_Command, SourceAddr = SimAddress, CmdClass = DevAddr, CmdNr = CmdNbr, CmdSubNr = sIndex, ProcID = procID, Data = data }, false);
		}

		private static byte[] ToBytes(object data)
		{
			string text = data as string;
			if (text != null)
			{
				byte[] bytes = new byte[text.Length];
				for (int i = 0; i < text.Length; i++)
				{
					bytes[i] = (byte)text[i];
				}
				return bytes;
			}
			return (byte[])data ?? new byte[0];
		}

		/// <summary>
		/// The message type that a port of this filter speaks; Send takes the receiver's, or the
		/// sender's when the receiver is a client.
		/// </summary>
		private static CZCom_MessageType TypeOf(CZCom_FormatFilter? filter)
		{
			switch (filter)
			{
				case CZCom_FormatFilter.FormatFilter_CAN29: return CZCom_MessageType.CAN29;
				case CZCom_FormatFilter.FormatFilter_CAN11: return CZCom_MessageType.CAN11;
				case CZCom_FormatFilter.RAW: return CZCom_MessageType.RAW;
				case CZCom_FormatFilter.CzFiltMac: return CZCom_MessageType.CzMsgMacHighLevel;
				case CZCom_FormatFilter.CZCom_OnlyHID: return CZCom_MessageType.CZCom_MessageType_MicCanFormat;
				case CZCom_FormatFilter.czcom_FormatFilterString: return CZCom_MessageType.czcom_MsgStringRequest;
				default: return CZCom_MessageType.String_OK;
			}
		}

		private void Dispatch(Message msg, bool addressed)
		{
			List<PortClass> receivers = new List<PortClass>();
			lock (s_Buses)
			{
				if (m_Bus == null)
				{
					return;
				}
				foreach (PortClass port in m_Bus)
				{
					if (port == this)
					{
						continue;
					}
					PendingRead pending = port.m_Pending;
					if (msg.Type == CZCom_MessageType.CAN29 && pending != null && pending.FromAddr == msg.SourceAddr && pending.Answer == null)
					{
						pending.Answer = msg.Data;
						pending.Done.Set();
					}
					else if (!addressed || port.SimAddress == 0 || port.SimAddress == msg.DestAddr)
					{
						receivers.Add(port);
					}
				}
			}
			foreach (PortClass port in receivers)
			{
				Message copy = msg.Copy();
				if (msg.TypedByReceiver)
				{
					copy.Type = TypeOf(port.SimAddress != 0 ? port.FormatFilter : FormatFilter);
				}
				try
				{
					port.m_Queue.Add(copy);
				}
				catch (InvalidOperationException)
				{
					// the port disconnected meanwhile
				}
			}
		}

		private void Deliver(BlockingCollection<Message> queue)
		{
			foreach (Message msg in queue.GetConsumingEnumerable())
			{
				ReceivedMsgEventHandler handler = ReceivedMsg;
				if (handler == null)
				{
					continue;
				}
				try
				{
					handler(msg.Type, msg.DestAddr, msg.SourceAddr, msg.CmdClass, msg.CmdNr, msg.CmdSubNr, msg.ProcID, msg.Data);
				}
				catch (Exception ex)
				{
					Console.Error.WriteLine("CZCANSRVLib: a message handler threw: " + ex);
				}
			}
		}
	}
}
