using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using CZCANSRVLib;
using ZENLELIO.MTB.Simulation;

namespace SimHost
{
	/// <summary>
	/// The host's part of a simulation: creates the devices a config names, opens one client port
	/// on each port, sends the messages read from standard input and prints every message a
	/// client receives.
	/// </summary>
	public static class Program
	{
		private static readonly object s_Output = new object();
		private static DateTime s_LastTraffic = DateTime.Now;

		public static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.Error.WriteLine("usage: SimHost CONFIG.xml");
				return 2;
			}
			XmlDocument config = new XmlDocument();
			config.Load(args[0]);

			List<IMTBSimDevice> devices = new List<IMTBSimDevice>();
			Dictionary<int, PortClass> clients = new Dictionary<int, PortClass>();
			foreach (XmlElement node in config.DocumentElement.SelectNodes("Device"))
			{
				int port = int.Parse(node.GetAttribute("Port"), CultureInfo.InvariantCulture);
				devices.Add(CreateDevice(node.GetAttribute("Type"), port, node));
				if (!clients.ContainsKey(port))
				{
					clients[port] = OpenClient(port);
				}
			}

			string line;
			while ((line = Console.ReadLine()) != null)
			{
				line = line.Trim();
				if (line.Length == 0 || line.StartsWith("#"))
				{
					continue;
				}
				try
				{
					string[] words = line.Split(new char[] { ' ', '\t' }, 8, StringSplitOptions.RemoveEmptyEntries);
					if (words[0] == "wait")
					{
						Thread.Sleep(ParseNumber(words[1]));
						continue;
					}
					int port = ParseNumber(words[0]);
					CZCom_MessageType type = (CZCom_MessageType)Enum.Parse(typeof(CZCom_MessageType), words[1]);
					clients[port].SendMessage(type, (short)ParseNumber(words[2]), 0x10, (short)ParseNumber(words[3]),
						(short)ParseNumber(words[4]), (short)ParseNumber(words[5]), 0, ParseData(DataPart(line)));
					lock (s_Output)
					{
						s_LastTraffic = DateTime.Now;
					}
				}
				catch (Exception ex)
				{
					Console.Error.WriteLine("bad line '" + line + "': " + ex.Message);
				}
			}

			// pending answers: wait until a second has passed since the last line sent or message received,
			// ten seconds at most
			DateTime end = DateTime.Now.AddSeconds(10);
			while (DateTime.Now < end && DateTime.Now - s_LastTraffic < TimeSpan.FromSeconds(1))
			{
				Thread.Sleep(50);
			}
			foreach (PortClass client in clients.Values)
			{
				client.Disconnect(0);
			}
			// a move that still runs ends on the disposed device's port: the host ends all the same
			AppDomain.CurrentDomain.UnhandledException += (sender, e) => Environment.Exit(0);
			foreach (IMTBSimDevice device in devices)
			{
				device.Dispose();
			}
			// without waiting for the threads of moves that still run
			Environment.Exit(0);
			return 0;
		}

		/// <summary>
		/// Creates a device of the simulation by its class name, internal classes too, on the serial
		/// port portNumber (9600 baud, no handshake, 8 data bits, no parity, 1 stop bit).
		/// </summary>
		public static IMTBSimDevice CreateDevice(string typeName, int portNumber, XmlNode node)
		{
			Type type = typeof(MTBSimBase).Assembly.GetType("ZENLELIO.MTB.Simulation." + typeName, true);
			IMTBSimDevice device = (IMTBSimDevice)Activator.CreateInstance(type,
				BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
				new object[] { CZCom_PortType.SerialRealTimePort, portNumber, 9600, false, "", 8, 0, 1 }, null);
			foreach (XmlElement element in node.SelectNodes("Component"))
			{
				IMTBSimComponent component = CreateComponent(device, element);
				component.InitFromXML(element);
				device.AddComponent(component);
			}
			((IMTBSimComponent)device).InitFromXML(node);
			device.StartSimulation();
			return device;
		}

		/// <summary>
		/// A component that a Component element names: the device is the first constructor argument,
		/// each other one the element's attribute of the parameter's name.
		/// </summary>
		private static IMTBSimComponent CreateComponent(IMTBSimDevice device, XmlElement element)
		{
			Type type = typeof(MTBSimBase).Assembly.GetType("ZENLELIO.MTB.Simulation." + element.GetAttribute("Type"), true);
			ConstructorInfo constructor = type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)[0];
			ParameterInfo[] parameters = constructor.GetParameters();
			object[] arguments = new object[parameters.Length];
			arguments[0] = device;
			for (int i = 1; i < parameters.Length; i++)
			{
				arguments[i] = Convert.ChangeType(element.GetAttribute(parameters[i].Name), parameters[i].ParameterType, CultureInfo.InvariantCulture);
			}
			return (IMTBSimComponent)constructor.Invoke(arguments);
		}

		private static PortClass OpenClient(int portNumber)
		{
			PortClass client = new PortClass();
			client.SimAddress = 0;
			client.ReceivedMsg += (type, dest, src, cmdClass, cmdNr, subNr, procID, data) =>
			{
				byte[] bytes = (byte[])data;
				lock (s_Output)
				{
					s_LastTraffic = DateTime.Now;
					Console.WriteLine("{0} {1} src={2} dest={3} class={4} nr={5} sub={6} data={7} \"{8}\"", portNumber, type, src, dest,
						cmdClass, cmdNr, subNr, BitConverter.ToString(bytes).Replace('-', ' ').ToLowerInvariant(), Escape(bytes));
				}
			};
			client.ConnectSync(client.GetProcID(), CZCom_PortType.SerialRealTimePort, portNumber, 9600);
			return client;
		}

		private static int ParseNumber(string text)
		{
			return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
				? int.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
				: int.Parse(text, CultureInfo.InvariantCulture);
		}

		// what follows the sixth word of a message line
		private static string DataPart(string line)
		{
			int pos = 0;
			for (int word = 0; word < 6; word++)
			{
				while (pos < line.Length && char.IsWhiteSpace(line[pos])) pos++;
				while (pos < line.Length && !char.IsWhiteSpace(line[pos])) pos++;
			}
			return line.Substring(pos).Trim();
		}

		/// <summary>
		/// Hex bytes ("01 0a"), or a quoted text with \r \n \xNN escapes.
		/// </summary>
		public static byte[] ParseData(string text)
		{
			List<byte> bytes = new List<byte>();
			if (text.StartsWith("\""))
			{
				for (int i = 1; i < text.Length && text[i] != '"'; i++)
				{
					char c = text[i];
					if (c == '\\' && i + 1 < text.Length)
					{
						c = text[++i];
						if (c == 'r') c = '\r';
						else if (c == 'n') c = '\n';
						else if (c == 'x')
						{
							c = (char)int.Parse(text.Substring(i + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
							i += 2;
						}
					}
					bytes.Add((byte)c);
				}
			}
			else
			{
				foreach (string hex in text.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
				{
					bytes.Add(byte.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture));
				}
			}
			return bytes.ToArray();
		}

		private static string Escape(byte[] bytes)
		{
			StringBuilder text = new StringBuilder();
			foreach (byte b in bytes)
			{
				if (b == '\r') text.Append("\\r");
				else if (b == '\n') text.Append("\\n");
				else if (b == '"' || b == '\\') text.Append('\\').Append((char)b);
				else if (b < 0x20 || b > 0x7e) text.AppendFormat("\\x{0:x2}", b);
				else text.Append((char)b);
			}
			return text.ToString();
		}
	}
}
