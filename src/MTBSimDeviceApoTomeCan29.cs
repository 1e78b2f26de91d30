using System;
using System.Xml;
using System.Threading;
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.Simulation
{
	/// <summary>
	/// An can simulation of the ApoTome
	/// </summary>
	public class MTBSimDeviceApoTomeCan29 : MTBSimBaseCan29
	{
		// Components that contribute to the device
		protected MTBSimCan29BIOS m_Bios;
		protected MTBSimDeviceApoTomeCan29Commands m_ApoTomeCan29Commands;
		protected MTBSimCAN29Changer m_GridChanger;
		protected MTBSimCAN29Servo m_Focus;
		protected MTBSimCAN29Servo m_Phase;
		protected MTBSimCan29DescriptorCommands m_Descriptor;


		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="portType">PortType to create on :)</param>
		/// <param name="portNumber">PortNumber</param>
		/// <param name="baudRate">BaudRate</param>
		/// <param name="handShake">Turn On-Off RS-Send</param>
		/// <param name="IPAddr_USB">USB ID-String</param>
		/// <param name="RS232DataBits">number of Bits</param>
		/// <param name="RS232Parity">Parity</param>
		/// <param name="RS232StopBits">Stop-Bit</param>
		public MTBSimDeviceApoTomeCan29(CZCANSRVLib.CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
			: base(0x3a, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
		{
			m_Bios = new MTBSimCan29BIOS(this, "X86-Esther", "01.000", "02/16/2010", "AT2_BIOS Sim", "01.001", "02/16/2010", "AT2_ApoTome Sim");
			AddComponent(m_Bios);

			// Grid changer gets the HasTrigger and res14 status bits set before it is registered.
			m_GridChanger = new MTBSimCAN29Changer(this, "1", "2", (short)3); //ESTHER
			m_GridChanger.m_status.Set(MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.HasTrigger | 
				MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.res14);
			AddComponent(m_GridChanger);

			m_Focus = new MTBSimCAN29Servo(this, "2", "2", (short)1, 256, 0, 0);
			AddComponent(m_Focus);

			m_Phase = new MTBSimCAN29Servo(this, "3", "2", (short)1, 4096, 0, 0); //ESTHER
			// The command component is registered before the phase servo it drives, and is given
			// the servo directly so the wobble thread can move it.
			m_ApoTomeCan29Commands = new MTBSimDeviceApoTomeCan29Commands(this, m_Phase);
			AddComponent(m_ApoTomeCan29Commands);
			AddComponent(m_Phase);

			MTBSimCan29DescriptorEntry[] entries = new MTBSimCan29DescriptorEntry[] {
				new MTBSimCan29DescriptorEntry(0x10, MTBSimCan29DescriptorEntryDataFormat.Double, 10),
				new MTBSimCan29DescriptorEntry(0x11, MTBSimCan29DescriptorEntryDataFormat.Double, 17.5),
				new MTBSimCan29DescriptorEntry(0x12, MTBSimCan29DescriptorEntryDataFormat.Double, 35)
			};

			// The descriptor carries the three Double entries 0x10 = 10, 0x11 = 17.5 and 0x12 = 35
			// and no child descriptors.
			MTBSimCan29Descriptor Descriptor = new MTBSimCan29Descriptor("ApoTome", 0x2000, 0, 0, 0, entries, new MTBSimCan29Descriptor[] {});

			m_Descriptor = new MTBSimCan29DescriptorCommands(this, Descriptor);
			AddComponent(m_Descriptor);

		}

		/// <summary>
		/// Initializes the Device from the application configuration file (XML).
		/// Called by the Factory after Creating.
		/// </summary>
		/// <param name="node">The node in the config file specific for this device</param>
		public override void InitFromXML(XmlNode node)
		{
			base.InitFromXML(node);
			// node["Focus"] may be null when the element is absent; the servo's InitFromXML
			// receives that null as is.
			m_Focus.InitFromXML(node["Focus"]);
			m_Phase.InitFromXML(node["Phase"]);
		}
	}





	/// <summary>
	/// Class represents the CAN29 Controller of the ApoTome
	/// </summary>
	public class MTBSimDeviceApoTomeCan29Commands : IMTBSimCan29Component
	{
		//Members
		private MTBSimBaseCan29 m_CSBase;
		private MTBSimCAN29Servo m_Phase;

		private byte m_CanID;
		private ushort m_WobbleMin;
		private ushort m_WobbleMax;
		private ushort m_WobbleFrequency;
		private Thread m_WobbleThread;

		protected const short ERR_DEVICE_LOCKED = 20;
		protected const short ERR_DEVICE_NOT_LOCKED = 35;

		public MTBSimDeviceApoTomeCan29Commands(MTBSimBaseCan29 CSBase, MTBSimCAN29Servo phase)
		{
			this.m_CSBase = CSBase;
			this.m_Phase = phase;
			m_CanID = 0;
			m_WobbleMin = 1; 
			m_WobbleMax = 1; 
			m_WobbleFrequency = 0;
			// The wobble thread starts with the component and runs for its whole life; as a
			// background thread it does not keep the process alive.
			m_WobbleThread = new Thread(this.WobbleFunction);
			m_WobbleThread.IsBackground = true;
			m_WobbleThread.Name = "MTBSimApoTomeCan29:WobbleThread";
			m_WobbleThread.Start();
		}

		public void Dispose ()
		{
			m_WobbleThread.Abort();
		}
		
		public virtual void LocksChanged (object locks)
		{
		}
		
		public virtual void InitFromXML (XmlNode node)
		{
		}
		
		public virtual void StartSimulation ()
		{
		}

		/// <summary>
		/// Processes the command. Returns true if the command is processed and answered,
		/// false if the component don't recognize the command at all.
		/// </summary>
		/// <param name="DestAddr">Address of the device responds to</param>
		/// <param name="SourceAddr">Address to send response to</param>
		/// <param name="CmdClass">The commands class</param>
		/// <param name="CmdNr">The command number</param>
		/// <param name="cmdSubNr">The command subnumber</param>
		/// <param name="procID">the processid used to identify the answering device</param>
		/// <param name="dataBytes">
		/// All command bytes after: DestSubAddr SourceSubAddr DataCountLO DataCountHI
		/// will not contain CRC</param>
		/// <returns> returns true if the command is processed anyway, false if unknown</returns>
		public virtual bool ProcessCommand(
			short DestAddr, short SourceAddr, short CmdClass, 
			short CmdNr, short cmdSubNr, short procID, byte[] dataBytes)
		{
			// Byte 0 is the target CanID, and wobble commands read three ushorts from offsets 1, 3
			// and 5, so those need at least 7 bytes.
			if (dataBytes == null || dataBytes.Length == 0)
				return false;

			// First byte in all command is CanID of device to respond
			byte IDReceived = dataBytes[0];
			short ReturnCode = 0;

			//check the commands
			if(CmdNr == 0x51)
			{
				//for all possible sub commands
				switch(cmdSubNr)
				{
					case 0x02: // Init Device
					case 0x03: // Identify Device
					case 0x04: // Stop Moving
					case 0x0C: // Status Enquiry
					case 0x0D: // Voltage Enquiry
					case 0x0E: // Identify Pos
						{
							// Motion commands addressed to CanID 3 with class 0x1b or 0x19 stop
							// wobbling by zeroing the frequency, yet still return false so other
							// components also handle them.
							if(IDReceived == 0x03)
							{
								if(CmdClass == (byte)0x1b || CmdClass == (byte)0x19)
								{
									//to position command was send to device matching receivers CANID
									//(i am addressed)
									m_WobbleFrequency = 0;
									m_WobbleMin = 1;
									m_WobbleMax = 1;
								}
								else
								{
									return false;
								}
							}
							else
							{
								return false;
							}
							break;
						}

					case 0x80: // Enquire Wobble
						{
							if(CmdClass == (byte)0x1b || CmdClass == (byte)0x19)
							{
								// Setting wobble parameters via 0x80 is refused while the phase
								// servo is locked; only class 0x19 gets the error reply.
								if (m_Phase.m_LockState != 0)
								{
									// device locked
									if (CmdClass == ((short)0x19))
									{
										m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ERR_DEVICE_LOCKED, new object[] { m_CanID, m_WobbleFrequency, m_WobbleMin, m_WobbleMax });
									}
									return true;
								}
								m_WobbleFrequency = MTBTool.ConvertCan29UShort(dataBytes, 1);
								m_WobbleMin = MTBTool.ConvertCan29UShort(dataBytes, 3);
								m_WobbleMax = MTBTool.ConvertCan29UShort(dataBytes, 5);

								if (CmdClass == ((short)0x19))
								{
									//this is an ack to controller
									m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ReturnCode, new object[] { m_CanID, m_WobbleFrequency, m_WobbleMin, m_WobbleMax });
								}
							}
							else if(CmdClass == (byte)0x18)
							{
								//there was a poll
								m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, ReturnCode, new object[] { m_CanID, m_WobbleFrequency, m_WobbleMin, m_WobbleMax });
							}
							else
							{
								return false;
							}
							return true;
						}

					case 0x90: // Start Wobble
						{
							if (!(CmdClass == (byte)0x1b || CmdClass == (byte)0x19))
							{
								return false;
							}

							// Starting a wobble requires the phase servo to be locked, the
							// opposite of the 0x80 check.
							if (m_Phase.m_LockState == 0)
							{
								// device not locked
								if (CmdClass == (byte)0x19)
								{
									m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ERR_DEVICE_NOT_LOCKED, new object[] { m_CanID, m_WobbleFrequency, m_WobbleMin, m_WobbleMax });
								}
								return true;
							}

							m_WobbleFrequency = MTBTool.ConvertCan29UShort(dataBytes, 1);
							m_WobbleMin = MTBTool.ConvertCan29UShort(dataBytes, 3);
							m_WobbleMax = MTBTool.ConvertCan29UShort(dataBytes, 5);

							if (CmdClass == ((byte)0x19))
							{
								//this is an ack to controller
								m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ReturnCode, new object[] { m_CanID, m_WobbleFrequency, m_WobbleMin, m_WobbleMax });
							}
							return true;

						}
				}
			}
			else
			{
				return false;
			}

			return false;
		}


		/// <summary>
		/// Every 100 ms, steps the phase by frequency * 100 between WobbleMin and WobbleMax,
		/// reversing at each end; e.g. frequency 2, min 100, max 900 goes 100, 300, 500, 700, 900,
		/// 700, ...
		/// </summary>
		private void WobbleFunction()
		{
			int nextStep = -1;
			int sign = 1;

			while (true)
			{
				if (m_WobbleFrequency == 0)
				{
					// Resetting nextStep makes the next wobble restart from the servo's actual
					// position, clamped into the new range.
					nextStep = -1;
					Thread.Sleep(100);
				}
				else
				{
					if (nextStep < 0)
					{
						nextStep = m_Phase.m_ActPos;
						if (nextStep > m_WobbleMax) { nextStep = m_WobbleMax; }
						if (nextStep < m_WobbleMin) { nextStep = m_WobbleMin; }
					}
					m_Phase.MoveAbs((short)nextStep, 0x1b, 0x02, 0x09, null);
					nextStep += (sign * m_WobbleFrequency * 100);
					if (nextStep > m_WobbleMax) { nextStep = m_WobbleMax; sign = -1; }
					if (nextStep < m_WobbleMin) { nextStep = m_WobbleMin; sign = 1; }
					Thread.Sleep(100);
				}
			}
		}
	}
}
