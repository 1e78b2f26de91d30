using System;
using System.Xml;

using CZCANSRVLib;
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.Simulation
{
	/// <summary>
	/// PeCon Channel
	/// </summary>
	public class MTBSimPeConChannel : IMTBSimCan29Component
	{
		#region Error defines
		/// <summary>
		///   Device is locked
		/// </summary>
		protected const short ERR_DEVICE_LOCKED = 20;
		/// <summary>
		///   Device is not locked
		/// </summary>
		protected const short ERR_DEVICE_NOT_LOCKED = 35;
		#endregion

		#region Member
		/// <summary>
		///   Connection to the Base of the simulation.
		/// </summary>
		protected IMTBSimPeConModuleBase m_CSBase;
		/// <summary>
		///   CAN address of the object.
		/// </summary>
		protected byte m_CanID;

		/// <summary>
		///   Can29 command subcode.
		/// </summary>
		protected short m_CmdNr;

		/// <summary>
		///   Actual value in 1/10°C.
		/// </summary>
		private short m_ActValue;

		/// <summary>
		///   Set value in 1/10 °C.
		/// </summary>
		private short m_SetPoint;

		/// <summary>
		///  maximum set value  in x 1/10 °C.
		/// </summary>
		private short m_MaxSetPoint;

		/// <summary>
		///   x 1/10 % PWM duty cycle.
		/// </summary>
		private short m_ActuatingVariable;

		/// <summary>
		///   Actual control state     1/0.
		/// </summary>
		private byte m_ControlOn;

		/// <summary>
		///   Name of channel.
		/// </summary>
		private string m_Name;

		/// <summary>
		///   Number parameter set.
		/// </summary>
		private byte m_ParameterSet;

		/// <summary>
		///   Control sensor used.
		/// </summary>
		private byte m_UsedControlSensor;

		/// <summary>
		///   Power level for the thermostat pump.
		/// </summary>
		private byte m_PumpLevel;

		/// <summary>
		///   Status string from the thermostat.
		/// </summary>
		private string m_ThermostatStatus;

		/// <summary>
		///   Error string from the thermostat.
		/// </summary>
		private string m_ThermostatError;

		/// <summary>
		///   The Moving Timer.
		/// </summary>
		private System.Threading.Timer m_MoveTimer;
		#endregion

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="CSBase"></param>
		/// <param name="CanID"></param>
		/// <param name="MaxSetPoint"></param>
		/// <param name="Name"></param>
		/// <param name="ParameterSet"></param>
		public MTBSimPeConChannel(IMTBSimPeConModuleBase CSBase, string CanID, short MaxSetPoint, string Name, byte ParameterSet)
		{
			// The channel only reads the lock mask and monitoring counters through the base; it
			// holds no state of its own for them.
			this.m_CSBase = CSBase;
			// Byte.Parse throws on text that is not a number from 0 to 255. The value must match
			// data byte 0 of a request for the channel to answer.
			this.m_CanID = Byte.Parse(CanID);
			this.m_CmdNr = 0xB1;
			// Temperatures are in tenths of a degree, so 200 is 20.0 °C. The set point starts
			// equal to it, so nothing moves until a new set point arrives.
			this.m_ActValue = 200;
			this.m_SetPoint = m_ActValue;
			this.m_MaxSetPoint = MaxSetPoint;
			this.m_ActuatingVariable = 0;
			this.m_ControlOn = 0;
			this.m_Name = Name;
			this.m_ParameterSet = ParameterSet;
			this.m_UsedControlSensor = 0;
			this.m_PumpLevel = 1;
			this.m_ThermostatStatus = "---";
			this.m_ThermostatError = "---";
			// The first tick comes after 800 ms, then one every 200 ms. At one tenth of a degree
			// per tick, a 5.0 °C step (50 units) takes about 10 s.
			this.m_MoveTimer = new System.Threading.Timer(Move, null, 800, 200);
		}

		#region IMTBSimCan29Component Member
		/// <summary>
		///   Tells the components if the locks have changed.
		/// </summary>
		/// <param name="locks">Actual locks.</param>
		public virtual void LocksChanged(object locks)
		{
		}
		/// <summary>
		///   Dispose the simulation component.
		/// </summary>
		public virtual void Dispose()
		{
			// This stops further Move callbacks. A tick already running may still finish after
			// Dispose returns.
			this.m_MoveTimer.Dispose();
		}
		/// <summary>
		///   Initialize component from XML node.
		/// </summary>
		/// <param name="node"></param>
		public virtual void InitFromXML(XmlNode node)
		{
		}
		/// <summary>
		///   Start the simulation.
		/// </summary>
		public virtual void StartSimulation()
		{
		}
		/// <summary>
		///   Process a received CAN command.
		/// </summary>
		/// <param name="DestAddr">destination address of the request.</param>
		/// <param name="SourceAddr">source address of the request.</param>
		/// <param name="CmdClass">class of the request.</param>
		/// <param name="CmdNr">main command number of the request.</param>
		/// <param name="cmdSubNr">sub command number of the request.</param>
		/// <param name="procID"> Process identifier of the request.</param>
		/// <param name="dataBytes">Datapart of the request.</param>
		/// <returns>true = the command has been processed. false = not for this object.</returns>
		public virtual bool ProcessCommand(short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID, byte[] dataBytes)
		{
			// An empty request cannot carry the channel address in byte 0, so it is left for other
			// components.
			if ((dataBytes == null) || (dataBytes.Length == 0))
				return false;

			// All four channels share main command 0xB1. Byte 0 picks the channel, so a mismatch
			// returns false and the next component may take the request.
			if (dataBytes[0] != this.m_CanID)
				return false;

			short errorCode = 0;

			if (CmdNr == this.m_CmdNr)
			{
				switch (cmdSubNr)
				{
					case 1:		// Act Value
						// Class 24 is handled as a read and answered with class 8. The class 27/25
						// branches are writes, and only class 25 gets a class 9 reply.
						if (CmdClass == 24)
						{
							((MTBSimBaseCan29)this.m_CSBase).Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, new object[] { this.m_CanID, this.m_ActValue });
							return true;
						}
						break;

					case 2:		// Set Value
						if ((CmdClass == 27) || (CmdClass == 25))
						{
							// Lock bit n-1 belongs to channel n, so channel 1 tests bit 0. A CanID
							// of 0 gives a shift of -1, which C# masks to 31, so that bit never
							// lies within the byte mask.
							if ((this.m_CSBase.LockMask & (1 << (this.m_CanID - 1))) > 0)
								errorCode = ERR_DEVICE_LOCKED;
							else
							{
								// Bytes 1 and up hold the new value. A request of one byte would
								// fail here and never reach the assignment.
								short nValue = MTBTool.ConvertCan29Short(dataBytes, 1);
								if (nValue != this.m_SetPoint)
								{
									// Change events go out only while node 16 or 17 is subscribed.
									// They go out before the field changes and carry the new
									// value.
									if ((m_CSBase.MonitoringNodes[16] > 0) || (m_CSBase.MonitoringNodes[17] > 0))
										((MTBSimBaseCan29)this.m_CSBase).Can29Answer(7, CmdNr, 0x2, procID, errorCode, new object[] { this.m_CanID, nValue });
								}
								this.m_SetPoint = nValue;
							}
							// A write refused for the lock still answers class 25, returning error
							// 20 and the unchanged set point.
							if (CmdClass == 25)
								((MTBSimBaseCan29)this.m_CSBase).Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, new object[] { this.m_CanID, this.m_SetPoint });
							return true;
						}
						if (CmdClass == 24)
						{
							((MTBSimBaseCan29)this.m_CSBase).Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, new object[] { this.m_CanID, this.m_SetPoint });
							return true;
						}
						break;

					// This is the locked-only twin of sub-command 2. It is refused unless the
					// channel's lock bit is set, and the event it sends reuses sub-command 2.
					case 0x82:
						if ((CmdClass == 27) || (CmdClass == 25))
						{
							if ((this.m_CSBase.LockMask & (1 << (this.m_CanID - 1))) == 0)
								errorCode = ERR_DEVICE_NOT_LOCKED;
							else
							{
								// Just as in sub-command 2, no range check is made against
								// m_MaxSetPoint, so any short is taken as the new set point.
								short nValue = MTBTool.ConvertCan29Short(dataBytes, 1);
								if (nValue != this.m_SetPoint)
								{
									if ((m_CSBase.MonitoringNodes[16] > 0) || (m_CSBase.MonitoringNodes[17] > 0))
										((MTBSimBaseCan29)this.m_CSBase).Can29Answer(7, CmdNr, 0x2, procID, errorCode, new object[] { this.m_CanID, nValue });
								}
								this.m_SetPoint = nValue;
							}
							if (CmdClass == 25)
								((MTBSimBaseCan29)this.m_CSBase).Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, new object[] { this.m_CanID, this.m_SetPoint });
							return true;
						}
						break;

					case 3:		// On/Off
						if ((CmdClass == 27) || (CmdClass == 25))
						{
							if ((this.m_CSBase.LockMask & (1 << (this.m_CanID - 1))) > 0)
								errorCode = ERR_DEVICE_LOCKED;
							else
							{
								// Any nonzero byte counts as on for Move, and the raw byte is
								// stored and reported back as it was sent.
								byte bOn = dataBytes[1];
								if (bOn != this.m_ControlOn)
								{
									if ((m_CSBase.MonitoringNodes[16] > 0) || (m_CSBase.MonitoringNodes[17] > 0))
										((MTBSimBaseCan29)this.m_CSBase).Can29Answer(7, CmdNr, 3, procID, errorCode, new object[] { this.m_CanID, bOn });
								}
								this.m_ControlOn = bOn;
							}
							if (CmdClass == 25)
								((MTBSimBaseCan29)this.m_CSBase).Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, new object[] { this.m_CanID, this.m_ControlOn });
							return true;
						}
						if (CmdClass == 24)
						{
							((MTBSimBaseCan29)this.m_CSBase).Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, new object[] { this.m_CanID, this.m_ControlOn });
							return true;
						}
						break;

					// This is the locked-only twin of sub-command 3. It needs the lock bit set,
					// and its change event is sent as sub-command 3.
					case 0x83:
						if ((CmdClass == 27) || (CmdClass == 25))
						{
							if ((this.m_CSBase.LockMask & (1 << (this.m_CanID - 1))) == 0)
								errorCode = ERR_DEVICE_NOT_LOCKED;
							else
							{
								byte bOn = dataBytes[1];
								if (bOn != this.m_ControlOn)
								{
									if ((m_CSBase.MonitoringNodes[16] > 0) || (m_CSBase.MonitoringNodes[17] > 0))
										((MTBSimBaseCan29)this.m_CSBase).Can29Answer(7, CmdNr, 3, procID, errorCode, new object[] { this.m_CanID, bOn });
								}
								this.m_ControlOn = bOn;
							}
							if (CmdClass == 25)
								((MTBSimBaseCan29)this.m_CSBase).Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, new object[] { this.m_CanID, this.m_ControlOn });
							return true;
						}
						break;

					case 4:		// Actuating variable
						if (CmdClass == 24)
						{
							((MTBSimBaseCan29)this.m_CSBase).Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, new object[] { this.m_CanID, this.m_ActuatingVariable });
							return true;
						}
						break;

					case 5:
						if ((CmdClass == 27) || (CmdClass == 25))
						{
							// Name, parameter set, pump level and sensor writes ignore the lock
							// mask, unlike set point and on/off.
							string strName = MTBTool.ConvertCan29String(dataBytes, 1);
							if (strName != this.m_Name)
							{
								if ((m_CSBase.MonitoringNodes[16] > 0) || (m_CSBase.MonitoringNodes[17] > 0))
									((MTBSimBaseCan29)this.m_CSBase).Can29Answer(7, CmdNr, 5, procID, errorCode, new object[] { this.m_CanID, strName });
							}
							this.m_Name = strName;
							if (CmdClass == 25)
								((MTBSimBaseCan29)this.m_CSBase).Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, new object[] { this.m_CanID, this.m_Name });
							return true;
						}
						if (CmdClass == 24)
						{
							((MTBSimBaseCan29)this.m_CSBase).Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, new object[] { this.m_CanID, this.m_Name });
							return true;
						}
						break;

					case 6:		// Parameter Set
						if ((CmdClass == 27) || (CmdClass == 25))
						{
							byte nValue = dataBytes[1];
							if (nValue != this.m_ParameterSet)
							{
								if ((m_CSBase.MonitoringNodes[16] > 0) || (m_CSBase.MonitoringNodes[17] > 0))
									((MTBSimBaseCan29)this.m_CSBase).Can29Answer(7, CmdNr, 6, procID, errorCode, new object[] { this.m_CanID, nValue });
							}
							this.m_ParameterSet = nValue;
							if (CmdClass == 25)
								((MTBSimBaseCan29)this.m_CSBase).Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, new object[] { this.m_CanID, this.m_ParameterSet });
							return true;
						}
						if (CmdClass == 24)
						{
							((MTBSimBaseCan29)this.m_CSBase).Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, new object[] { this.m_CanID, this.m_ParameterSet });
							return true;
						}
						break;

					case 7:		// Maximum set point
						if (CmdClass == 24)
						{
							((MTBSimBaseCan29)this.m_CSBase).Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, new object[] { this.m_CanID, this.m_MaxSetPoint });
							return true;
						}
						break;

					case 8:		// Pump power level
						if ((CmdClass == 27) || (CmdClass == 25))
						{
							byte nValue = dataBytes[1];
							if (nValue != this.m_PumpLevel)
							{
								if ((m_CSBase.MonitoringNodes[16] > 0) || (m_CSBase.MonitoringNodes[17] > 0))
									((MTBSimBaseCan29)this.m_CSBase).Can29Answer(7, CmdNr, 8, procID, errorCode, new object[] { this.m_CanID, nValue });
							}
							this.m_PumpLevel = nValue;
							if (CmdClass == 25)
								((MTBSimBaseCan29)this.m_CSBase).Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, new object[] { this.m_CanID, this.m_PumpLevel });
							return true;
						}
						if (CmdClass == 24)
						{
							((MTBSimBaseCan29)this.m_CSBase).Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, new object[] { this.m_CanID, this.m_PumpLevel });
							return true;
						}
						break;

					case 9:		// used Control Sensor
						if ((CmdClass == 27) || (CmdClass == 25))
						{
							byte nValue = dataBytes[1];
							if (nValue != this.m_UsedControlSensor)
							{
								if ((m_CSBase.MonitoringNodes[16] > 0) || (m_CSBase.MonitoringNodes[17] > 0))
									((MTBSimBaseCan29)this.m_CSBase).Can29Answer(7, CmdNr, 9, procID, errorCode, new object[] { this.m_CanID, nValue });
							}
							this.m_UsedControlSensor = nValue;
							if (CmdClass == 25)
								((MTBSimBaseCan29)this.m_CSBase).Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, new object[] { this.m_CanID, this.m_UsedControlSensor });
							return true;
						}
						if (CmdClass == 24)
						{
							((MTBSimBaseCan29)this.m_CSBase).Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, new object[] { this.m_CanID, this.m_UsedControlSensor });
							return true;
						}
						break;

					case 10:	// Status string
						if (CmdClass == 24)
						{
							((MTBSimBaseCan29)this.m_CSBase).Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, new object[] { this.m_CanID, this.m_ThermostatStatus });
							return true;
						}
						break;

					case 11:	// Error string
						if (CmdClass == 24)
						{
							((MTBSimBaseCan29)this.m_CSBase).Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, new object[] { this.m_CanID, this.m_ThermostatError });
							return true;
						}
						break;
				}
			}
			// An unknown sub-command, or a known one in a class it does not handle, falls through
			// so another component may take it.
			return false;
		}
		#endregion

		#region move timer method
		/// <summary>
		///   Move the actual value.
		/// </summary>
		/// <param name="stateInfo"></param>
		private void Move(object stateInfo)
		{
			// This runs on a thread-pool thread with no locking against ProcessCommand. When the
			// control is off, the actual value stays where it is.
			if ((this.m_ControlOn > 0) && (this.m_SetPoint != this.m_ActValue))
			{
				// It moves one tenth of a degree per tick. Since every step is ±1 with an equality
				// test, it cannot overshoot the set point.
				if (this.m_SetPoint > this.m_ActValue)
					this.m_ActValue++;
				else
					this.m_ActValue--;
				// Each step is sent as an unsolicited sub-command 1 event with process id 0x99,
				// since there is no request to echo.
				if ((m_CSBase.MonitoringNodes[16] > 0) || (m_CSBase.MonitoringNodes[17] > 0))
					((MTBSimBaseCan29)this.m_CSBase).Can29Answer(7, m_CmdNr, 0x1, 0x99, 0, new object[] { this.m_CanID, this.m_ActValue });
			}
		}
		#endregion
	}
}
