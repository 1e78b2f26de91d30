using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Xml;
using CZCANSRVLib;
using ZENLELIO.MTB.MicControl;
using ZENLELIO.MTB.Simulation;

namespace Tests
{
	/// <summary>
	/// The client side of a test: a device created the way the host example creates it, on a port
	/// of the test's own, and a client port that sends requests and collects what comes back.
	/// </summary>
	public sealed class SimClient : IDisposable
	{
		public class Message
		{
			public CZCom_MessageType Type;
			public short Dest, Src, Class, Nr, Sub, ProcID;
			public byte[] Data;

			public string Text
			{
				get { return Encoding.GetEncoding(28591).GetString(Data); }
			}
		}

		private static int s_NextPort = 1000;

		public readonly int Port = Interlocked.Increment(ref s_NextPort);
		public readonly BlockingCollection<Message> Received = new BlockingCollection<Message>();
		private readonly PortClass m_Client = new PortClass();
		private readonly List<IMTBSimDevice> m_Devices = new List<IMTBSimDevice>();
		public IMTBSimDevice Device;

		/// <summary>
		/// xml is the Device element's content, or null for none.
		/// </summary>
		public SimClient(string deviceType, string xml = null)
		{
			m_Client.ReceivedMsg += (type, dest, src, cmdClass, cmdNr, subNr, procID, data) =>
				Received.Add(new Message { Type = type, Dest = dest, Src = src, Class = cmdClass, Nr = cmdNr, Sub = subNr, ProcID = procID, Data = (byte[])data });
			m_Client.ConnectSync(m_Client.GetProcID(), CZCom_PortType.SerialRealTimePort, Port, 9600);
			if (deviceType != null)
			{
				Device = AddDevice(deviceType, xml);
			}
		}

		/// <summary>
		/// Another device on the same port, as the config puts devices that talk to each other.
		/// </summary>
		public IMTBSimDevice AddDevice(string deviceType, string xml = null)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<Device Type=\"" + deviceType + "\">" + xml + "</Device>");
			IMTBSimDevice device = SimHost.Program.CreateDevice(deviceType, Port, doc.DocumentElement);
			m_Devices.Add(device);
			return device;
		}

		/// <summary>
		/// CAN29 data as the devices pack it.
		/// </summary>
		public static byte[] Bytes(params object[] values)
		{
			return MTBTool.ConvertCan29Data(values);
		}

		public void Send(CZCom_MessageType type, int dest, int cmdClass, int cmdNr, int subNr, params byte[] data)
		{
			m_Client.SendMessage(type, (short)dest, 0x10, (short)cmdClass, (short)cmdNr, (short)subNr, 0, data);
		}

		public void Send(CZCom_MessageType type, int dest, string text)
		{
			Send(type, dest, 0, 0, 0, Encoding.GetEncoding(28591).GetBytes(text));
		}

		/// <summary>
		/// The next message, or null when none comes within the time-out.
		/// </summary>
		public Message Next(int timeoutMs = 5000)
		{
			Message msg;
			return Received.TryTake(out msg, timeoutMs) ? msg : null;
		}

		/// <summary>
		/// The next message that fits; fails when none comes within the time-out.
		/// </summary>
		public Message Expect(Func<Message, bool> fits, int timeoutMs = 5000)
		{
			DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
			Message msg;
			while (Received.TryTake(out msg, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
			{
				if (fits(msg))
				{
					return msg;
				}
			}
			throw new TimeoutException("no fitting message within " + timeoutMs + " ms");
		}

		public void Dispose()
		{
			m_Client.Disconnect(0);
			foreach (IMTBSimDevice device in m_Devices)
			{
				device.Dispose();
			}
		}
	}
}
