using System;

using System.Threading;

using System.Xml;
using System.Timers;

using CZCANSRVLib;


using ZENLELIO.MTB.MicControl;



namespace ZENLELIO.MTB.Simulation
{
	public class MTBSimDeviceDefiniteFocus2Commands : IMTBSimCan29Component
	{
		#region consts

		private const short ERR_DEVICE_LOCKED					= 19476;
		private const short ERR_DEVICE_NOT_LOCKED				= 19491;
		private const short ERR_DEVICE_NO_STABILIZER_DATA		= 96;

		#endregion consts	

        #region enums

        [Flags]
		private enum AutoFocusStatus : ushort
		{
			IsInitialized				= 0x0001,	// Flag: The AutoFocus is initialized
			HasStabilizerData			= 0x0008,	// Flag: Valid stabilizer data are available
			IsStabilizing				= 0x0010,	// Flag: Stabilization of the focus is in progress
			InitPosition				= 0x0020    // Flag: The focus locked at the initial position
		}

		#endregion enums
		//
		// the component data object
		//
		private MTBSimBaseCan29			m_CSBase				= null;
		private byte					m_CanID					= 0;
		private short					m_CmdNr					= 0;
		private byte					m_LockState				= 0;
		private byte[]					m_MonitoringNodes		= null;
		/// <summary>
		/// Status is a bit set that starts as initialized with valid stabilizer data. It is
		/// reported as a ushort in status messages of sub-command 16.
		/// </summary>
		private AutoFocusStatus			m_status				= AutoFocusStatus.IsInitialized | AutoFocusStatus.HasStabilizerData;
		private byte					m_ControlOnOff			= 0;			// On/Off
		private byte					m_TubelensMode			= 1;			// Focus, Tube lens, Both
		private byte					m_ReferenceMode			= 1;			// Live, Reference, Both
		private byte					m_FocusToUse			= 0;			// Focus axis, Piezo axis
		private byte					m_LocateOnOff			= 0;
		private uint					m_Period				= 0;
		private ushort					m_ErrorStatus			= 0;
		private byte					m_FocusExclusiveMode	= 0;			// exlusive usage of the focus
		private byte					m_SignalQuality			= 0;
		private byte					m_OperationMode			= 0;			// chaunching
		private int						m_focusDeltaCounter		= 0;

		/// <summary>
		/// These are the correction deltas handed out in a cycle by GetDelta. The order wraps
		/// around, and the first value used is at index 1, not 0.
		/// </summary>
		private int[]					m_focusDeltas			= new int[] {100, 0, -50, -100, 20, 130, 0, -40, -60};
		private System.Timers.Timer		m_timer					= null;


		private ManualResetEvent		m_AutofocusCycleFinished = new ManualResetEvent (true);

		//
		// the constructor
		//
		public MTBSimDeviceDefiniteFocus2Commands (MTBSimBaseCan29 CSBase)
		{
			//
			// save the super class
			//
			m_CSBase			= CSBase;
			//

			//
			// init some members for this new instance.
			//
			m_CanID				= 0;
			m_CmdNr				= 179;
			m_LockState			= 0;

			m_MonitoringNodes	= new byte [256]; 
			// Each entry counts how many times the node with that CAN id has registered, up to
			// 254. Any nonzero count at index 16 or 17 enables the unsolicited status messages of
			// class 7.
			for (int i = 0;  i < m_MonitoringNodes.Length; i++ )
			{ 
				m_MonitoringNodes [i] = 0;
			}
			m_status			= AutoFocusStatus.IsInitialized | AutoFocusStatus.HasStabilizerData;

			m_ControlOnOff		= 0;
			m_LocateOnOff		= 0;
			m_Period			= 0;
			m_TubelensMode		= 1;           
			m_ReferenceMode		= 1;
			m_FocusToUse		= 0;
			m_timer				= new System.Timers.Timer();

			m_timer.Elapsed		+= new ElapsedEventHandler(m_timer_Elapsed);
			// With no period set, cycles run every 2000 ms. SetPeriod and the locate commands
			// change this interval.
			m_timer.Interval	= 2000;



			m_FocusMoves		= 0;
			m_FocusExclusiveMode = 0;
			m_SignalQuality		= 0;
			m_OperationMode		= 0;

			m_UserPositionOffset = 0;
			m_UserPositionOffsetDelta = 0;
			m_Stop				= false;
			m_PiezoFocus		= null;
			m_Focus				= null;
		}

		public virtual void LocksChanged (object locks)
		{
		}

		public virtual void Dispose () 
		{
			m_timer.Close();
		}

		//
		// initialize the component from an XML node
		//
		public virtual void InitFromXML (XmlNode node)
		{
		}

		/// <summary>
		/// Finds the focus axis (CanID 15 on address 25) and the piezo axis (on address 95). If a
		/// device is missing, its field stays null and its position reads as 0.
		/// </summary>
		public virtual void StartSimulation ()
		{
			foreach (IMTBSimDevice deviceInQuestion in m_CSBase.AllSimDevices) 
			{
				if (deviceInQuestion is MTBSimBaseCan29) 
				{
					if (((MTBSimBaseCan29)deviceInQuestion).SimPort.SimAddress == 25) 
					{
						foreach (object componentInQuestion in deviceInQuestion.Components) 
						{
							if (componentInQuestion is MTBSimPhxAxis && ((MTBSimPhxAxis)componentInQuestion).CanID == DF_CAN_ID) 
							{
								m_Focus = (MTBSimPhxAxis)componentInQuestion;
							}
						}
					}
					else if (((MTBSimBaseCan29)deviceInQuestion).SimPort.SimAddress == PIEZO_CAN_ADDRESS) 
					{
						foreach (object componentInQuestion in deviceInQuestion.Components) 
						{
							if (componentInQuestion is MTBSimITKStageAxis)
							{
								m_PiezoFocus = (MTBSimITKStageAxis)componentInQuestion;
							}
						}
					}
				}
			}
		}
		//
		// Command processing
		// This method will be called for all incoming Can29 messages except the login messages.
		//
		public virtual bool ProcessCommand (short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID, byte [] dataBytes)
		{
			// Set this when the message has been recognized (to avoid mutliple messages for overlapping CanIDs, e.g. Focus module/Definite Focus)
			byte CanID = (dataBytes != null && dataBytes.Length > 0) ? dataBytes [0] : (byte) 0;
			short resultCode = 0;

			// Definite Focus 2
			if (CmdNr == m_CmdNr)
			{
				switch(cmdSubNr)
				{
					case 1:
	
						// Class 0x1B is a set without a reply and 0x19 is a set with a reply.
						// Sub-numbers 128 above an unlocked command are the same command, which is
						// accepted only while the device is locked.
						if (CmdClass == 0x1B || CmdClass == 0x19) // SetStabilizerOnOff
						{

							if (m_LockState > 0)
							{
								resultCode = ERR_DEVICE_LOCKED;
							}
							else
							{
								// The period is included only when the message carries 6 or more
								// bytes, at offset 2.
								if (dataBytes.Length >= 6)
								{
									uint period			= MTBTool.ConvertCan29ULong (dataBytes, 2);
									SetPeriod(period, procID);
								}

								// Listeners are told even when the state is unchanged, as long as
								// a switch reason is pending. That lets them see a switch-off
								// being acknowledged.
								if (m_ControlOnOff != dataBytes [1] || m_SwitchReason > 0)
								{
									if (m_MonitoringNodes [16] > 0 || m_MonitoringNodes [17] > 0)
									{
										m_CSBase.Can29Answer (7, CmdNr, 0x01, procID, resultCode, m_CanID, dataBytes [1], (byte) 0);
									}
								}
								m_SwitchReason		= 0;

								if (m_ControlOnOff != dataBytes [1])
								{
									
									m_ControlOnOff = dataBytes [1];

									if (m_ControlOnOff > 0)
									{

										// Reset the position counter, the counter should be about zero

										m_CSBase.Can29Send (0x19, 0x1B, 0xA3, 0xE0, procID, 0, (byte) 0x0F, (byte) 0); //zero position counter FocusPositionDefiniteFocus2


										// Stabilize with offset zero
										resultCode = Stabilize (0, (byte) procID, false);
									
										m_status |= AutoFocusStatus.HasStabilizerData;

										if (m_MonitoringNodes [16] > 0 || m_MonitoringNodes [17] > 0)
										{
											m_CSBase.Can29Answer (7, m_CmdNr, 16, procID, 0, (byte)0, (ushort)m_status, m_ErrorStatus);
										}
									}
									// The timer runs only while stabilization is on. Switching off
									// stops the periodic cycles.
									m_timer.Enabled		= m_ControlOnOff > 0;
								}
							}

							if (CmdClass == 0x19)
							{
								m_CSBase.Can29Answer (9, CmdNr, cmdSubNr, procID, resultCode, m_CanID, m_ControlOnOff, m_Period);
							}
							return true;
						}

						// Only in the case of DefiniteFocus1 here
						else if (CmdClass == 0x18)
						{
							m_CSBase.Can29Answer (8, CmdNr, cmdSubNr, procID, resultCode, m_CanID, m_ControlOnOff, m_SwitchReason);
							return true;
						}

						break;

					case 129:

						if (CmdClass == 0x1B || CmdClass == 0x19) // SetStabilizerOnOff while locked
						{
							if (m_LockState == 0)
							{
								resultCode = ERR_DEVICE_NOT_LOCKED;
							}
							else
							{
								if (dataBytes.Length >= 6)
								{
									uint period			= MTBTool.ConvertCan29ULong (dataBytes, 2);
									SetPeriod(period, procID);
								}

								if (m_ControlOnOff != dataBytes [1] || m_SwitchReason > 0)
								{
									if (m_MonitoringNodes [16] > 0 || m_MonitoringNodes [17] > 0)
									{
										m_CSBase.Can29Answer (7, CmdNr, 0x01, procID, resultCode, m_CanID, dataBytes [1], (byte) 0);
									}
								}
								m_SwitchReason		= 0;

								if (m_ControlOnOff != dataBytes [1])
								{
									m_ControlOnOff = dataBytes [1];

									if (m_ControlOnOff > 0)
									{
										// Reset the position counter, the counter should be about zero
										m_CSBase.Can29Send (0x19, 0x1B, 0xA3, 0xE0, procID, 0, (byte) 0x0F, (byte) 0);

										// Stabilize with offset zero
										resultCode = Stabilize (0, (byte) procID, false);

										m_status |= AutoFocusStatus.HasStabilizerData;

										if (m_MonitoringNodes [16] > 0 || m_MonitoringNodes [17] > 0)
										{
											m_CSBase.Can29Answer (7, m_CmdNr, 16, procID, 0, (byte)0, (ushort)m_status, m_ErrorStatus);
										}
									}
									m_timer.Enabled		= m_ControlOnOff > 0;
								}
							}

							if (CmdClass == 0x19)
							{
								m_CSBase.Can29Answer (9, CmdNr, cmdSubNr, procID, resultCode, m_CanID, m_ControlOnOff, m_Period);
							}
							return true;
						}
						break;

					case 2:

						if (CmdClass == 0x1B || CmdClass == 0x19) // SetPositionOffset
						{
							if (m_LockState > 0)
							{
								resultCode = ERR_DEVICE_LOCKED;
							}
							else
							{
								if (dataBytes.Length >= 18)
								{
									// With 18 or more bytes, the value at offset 14 is applied
									// right away as a correction and is also added to the stored
									// offset. Only the offset difference is left pending for the
									// next move.
									int charge = MTBTool.ConvertCan29Long (dataBytes, 14);
									int offset = (MTBTool.ConvertCan29Long (dataBytes, 2));
									m_UserPositionOffsetDelta	= offset - m_UserPositionOffset;
									m_UserPositionOffset		= offset + charge;
									resultCode					= Stabilize (charge, (byte) procID, false);
								}
								else if (dataBytes.Length >= 14)
								{
									int offset = (MTBTool.ConvertCan29Long (dataBytes, 2));
									m_UserPositionOffsetDelta	= offset - m_UserPositionOffset;
									m_UserPositionOffset		= offset;
								}
								else
								{
									 // With a short message, a random change between -3000 and
									 // 2999 is used and applied right away.
									 m_UserPositionOffsetDelta	= m_rnd.Next (6000) - 3000;	// Random function
									 m_UserPositionOffset		+= m_UserPositionOffsetDelta;
									 resultCode					= Stabilize (0, (byte) procID, false);
								}

								// Respond only on status messages
								if (m_MonitoringNodes [16] > 0 || m_MonitoringNodes [17] > 0)
								{
									m_CSBase.Can29Answer (7, CmdNr, cmdSubNr, procID, resultCode, m_CanID, (byte) 0x0D, m_UserPositionOffset, m_UserPositionOffset, m_UserPositionOffset);
								}
								// Clear unexpected switchoff
								m_SwitchReason		= 0;
							}
							if (CmdClass == 0x19)
							{
								m_CSBase.Can29Answer (9, CmdNr, cmdSubNr, procID, 0, m_CanID, (byte) 0x0D, m_UserPositionOffset, m_UserPositionOffset, m_UserPositionOffset, resultCode);
							}

							return true;
						}
						else if (CmdClass == 0x18)
						{

							//Send response: true value is the offset
							m_CSBase.Can29Answer (8, CmdNr, cmdSubNr, procID, resultCode, m_CanID, (byte) 0x0D, m_UserPositionOffset, m_UserPositionOffset, m_UserPositionOffset);
							return true;
						}
						break;

					case 130:

						if (CmdClass == 0x1B || CmdClass == 0x19) // SetPositionOffset while locked
						{
							if (m_LockState == 0)
							{
								resultCode = ERR_DEVICE_NOT_LOCKED;
							}
							else
							{
								if (dataBytes.Length >= 18)
								{
									int charge = MTBTool.ConvertCan29Long (dataBytes, 14);
									int offset = (MTBTool.ConvertCan29Long (dataBytes, 2));
									m_UserPositionOffsetDelta	= offset - m_UserPositionOffset;
									m_UserPositionOffset		= offset + charge;
									resultCode					= Stabilize (charge, (byte) procID, false);
								}
								else if (dataBytes.Length >= 14)
								{
									int offset = (MTBTool.ConvertCan29Long (dataBytes, 2));
									m_UserPositionOffsetDelta	= offset - m_UserPositionOffset;
									m_UserPositionOffset		= offset;
								}
								else
								{
									m_UserPositionOffsetDelta	= m_rnd.Next (6000) - 3000;	// Random function
									m_UserPositionOffset		+= m_UserPositionOffsetDelta;
									resultCode					= Stabilize (0, (byte) procID, false);
								}

								// Respond only on status messages
								if (m_MonitoringNodes [16] > 0 || m_MonitoringNodes [17] > 0)
								{
									m_CSBase.Can29Answer (7, CmdNr, 0x02, procID, resultCode, m_CanID, (byte) 0x0D, m_UserPositionOffset, m_UserPositionOffset, m_UserPositionOffset);
								}
								// Clear unexpected switchoff
								m_SwitchReason		= 0;
							}
							if (CmdClass == 0x19)
							{
								m_CSBase.Can29Answer (9, CmdNr, cmdSubNr, procID, 0, m_CanID, (byte) 0x0D, m_UserPositionOffset, m_UserPositionOffset, m_UserPositionOffset, resultCode);
							}

							return true;
						}
						break;

					case 3:

						if (CmdClass == 0x1B || CmdClass == 0x19) // Stabilize
						{
							if (m_LockState > 0)
							{
								resultCode = ERR_DEVICE_LOCKED;
							}
							else
							{
								resultCode = Stabilize (GetDelta(), (byte) procID, false);
							}
							if (CmdClass == 0x19)
							{
								m_CSBase.Can29Answer (9, CmdNr, cmdSubNr, procID, resultCode, m_CanID);
							}
							return true;
						}

						break;

					case 131:

						if (CmdClass == 0x1B || CmdClass == 0x19) // Stabilize while locked
						{
							if (m_LockState == 0)
							{
								resultCode = ERR_DEVICE_NOT_LOCKED;
							}
							else
							{
								resultCode = Stabilize (GetDelta(), (byte) procID, false);
							}
							if (CmdClass == 0x19)
							{
								m_CSBase.Can29Answer (9, CmdNr, cmdSubNr, procID, resultCode, m_CanID);
							}
							return true;
						}

						break;

					case 4:
						if (CmdClass == 0x1B || CmdClass == 0x19) // SetStabilizerTimeConstant
						{
							// Focus locked?
							if (m_LockState > 0)
							{
								resultCode = ERR_DEVICE_LOCKED;
							}
							else
							{
								// The period is read from offset 1 with no length check. SetPeriod
								// sends a notice only when the value changes.
								uint period			= MTBTool.ConvertCan29ULong (dataBytes, 1);
								SetPeriod(period, procID);
							}

							if (CmdClass == 0x19)
							{
								m_CSBase.Can29Answer (9, CmdNr, cmdSubNr, procID, resultCode, m_CanID, m_Period);
							}
							return true;		
						}
						else if (CmdClass == 0x18)
						{
							m_CSBase.Can29Answer (8, CmdNr, cmdSubNr, procID, resultCode, m_CanID, m_Period);
							return true;		
						}
						break;

					case 132:
						if (CmdClass == 0x1B || CmdClass == 0x19) // SetStabilizerTimeConstant while locked
						{
							if (m_LockState == 0)
							{
								resultCode = ERR_DEVICE_NOT_LOCKED;
							}
							else
							{
								uint period			= MTBTool.ConvertCan29ULong (dataBytes, 1);
								SetPeriod(period, procID);
							}

							if (CmdClass == 0x19)
							{
								m_CSBase.Can29Answer (9, CmdNr, cmdSubNr, procID, resultCode, m_CanID, m_Period);
							}
							return true;
						}
						break;

					case 5:
						if (CmdClass == 0x1B || CmdClass == 0x19) // SC
						{
							byte canId = dataBytes [1];
  							// Registrations are counted rather than flagged, so a node that
  							// registers twice has to deregister twice. The count stops at 254.
  							if (m_MonitoringNodes [canId] < 254) // There is no check whether this module is already registered.
							{
								m_MonitoringNodes[canId]++;
							}
							if (CmdClass == 0x19)
							{
								m_CSBase.Can29Answer (9, CmdNr, cmdSubNr, procID, resultCode, CanID, canId);
							}
							return true;		

						}
						else if (CmdClass == 0x15) //SGS get register modules.
						{
							int sum = 0;
							foreach (byte entry in m_MonitoringNodes)
							{
								if (entry > 0)
								{
									sum++;
								}															
							}

							if (sum == 0)
							{
								m_CSBase.Can29Answer (9, CmdNr, cmdSubNr, procID, resultCode, CanID, (byte) 0);
							}
							else 
							{
								// Every registered node is answered on its own. All but the last
								// answer use class 5, and the last one uses class 9. Index 255 is
								// never reported.
								for (byte i = 0; i < 255; i++)
								{
									if (m_MonitoringNodes [i] > 0 )
									{
										m_CSBase.Can29Answer ((short) ((sum >1) ? 5:9), CmdNr, cmdSubNr, procID, resultCode, CanID, i);
										sum--;
									}
								}
							}
						}
						
						break;
					case 6:
						if (CmdClass == 0x1B || CmdClass == 0x19) //SD
						{
							byte canId = dataBytes [1];
							if (m_MonitoringNodes [canId] > 0)
							{
	  							m_MonitoringNodes[canId]--;
							}
							if (CmdClass == 0x19)
							{
							m_CSBase.Can29Answer (9, CmdNr, cmdSubNr, procID, resultCode, CanID, canId);
							}
							return true;		
						}
						break;
					case 7:
						if (CmdClass == 0x18) //GST getStabilizerState
						{
							if ((m_status & AutoFocusStatus.HasStabilizerData) == 0)
							{
								resultCode = ERR_DEVICE_NO_STABILIZER_DATA;
							}
							m_CSBase.Can29Answer (8, CmdNr, cmdSubNr, procID, resultCode, CanID, m_SignalQuality);
							return true;		
						}
						break;
					case 9:
						if (CmdClass == 0x18) //GST getStabilizerState
						{
							
							float i = 456.7F;
							m_CSBase.Can29Answer (8, CmdNr, cmdSubNr, procID, resultCode, CanID, i);
							return true;		
						}
						break;

					case 10:

						if (CmdClass == 0x1B || CmdClass == 0x19) // STP
						{

							if (m_LockState > 0)
							{
								resultCode = ERR_DEVICE_LOCKED;
							}
							else
							{
								m_Stop = true;
								if (m_ControlOnOff != 0 || m_LocateOnOff != 0)
								{
									m_ControlOnOff		= 0;
									m_LocateOnOff		= 0;
									m_timer.Enabled		= false;
									if (m_MonitoringNodes [16] > 0 || m_MonitoringNodes [17] > 0)
									{
										m_CSBase.Can29Answer (7, CmdNr, 0x01, procID, resultCode, m_CanID, m_ControlOnOff, (byte) 0);
									}
								}
								// Waits up to 2000 ms for a running cycle to end. The cycle sees
								// m_Stop and skips its remaining moves and sleeps.
								m_AutofocusCycleFinished.WaitOne (2000/* msec */, false);
								m_Stop = false;
							}

							if (CmdClass == 0x19)
							{
								m_CSBase.Can29Answer (9, CmdNr, cmdSubNr, procID, resultCode, m_CanID, m_FocusExclusiveMode);
							}
							return true;
						}
						break;

					case 138:

						if (CmdClass == 0x1B || CmdClass == 0x19) // STP while locked
						{
							if (m_LockState == 0)
							{
								resultCode = ERR_DEVICE_NOT_LOCKED;
							}
							else
							{
								m_Stop = true;
								if (m_ControlOnOff != 0 || m_LocateOnOff != 0)
								{
									m_ControlOnOff		= 0;
									m_LocateOnOff		= 0;
									m_timer.Enabled		= false;
									if (m_MonitoringNodes [16] > 0 || m_MonitoringNodes [17] > 0)
									{
										m_CSBase.Can29Answer (7, CmdNr, 0x01, procID, resultCode, m_CanID, m_ControlOnOff, (byte) 0);
									}
								}
								m_AutofocusCycleFinished.WaitOne (2000/* msec */, false);
								m_Stop = false;
							}

							if (CmdClass == 0x19)
							{
								m_CSBase.Can29Answer (9, CmdNr, cmdSubNr, procID, resultCode, m_CanID, m_FocusExclusiveMode);
							}
							return true;
						}
						break;

					case 15:

						if (CmdClass == 0x1B || CmdClass == 0x19) // SggP : Stabilize Delta and get stabilizer position 
						{
							if (m_LockState > 0)
							{
								resultCode = ERR_DEVICE_LOCKED;
							}
							else
							{
								resultCode = Stabilize (0, (byte) procID, true);
							
								// Clear unexpected switchoff
								m_SwitchReason		= 0;

							}

							if (CmdClass == 0x19)
							{
								m_CSBase.Can29Answer (9, CmdNr, cmdSubNr, procID, resultCode, m_CanID, FocusActualPosition, PiezoFocusActualPosition, m_SignalQuality);
							}
							return true;
						}
						break;

					case 143:

						if (CmdClass == 0x1B || CmdClass == 0x19) // SggP while locked
						{
							if (m_LockState == 0)
							{
								resultCode = ERR_DEVICE_NOT_LOCKED;
							}
							else
							{
								resultCode = Stabilize (0, (byte) procID, true);

								// Clear unexpected switchoff
								m_SwitchReason		= 0;
							}

							if (CmdClass == 0x19)
							{
								m_CSBase.Can29Answer (9, CmdNr, cmdSubNr, procID, resultCode, m_CanID, FocusActualPosition, PiezoFocusActualPosition, m_SignalQuality);
							}
							return true;
						}
						break;

					
					case 16:
						if (CmdClass == 0x18)
						{
							m_CSBase.Can29Answer (8, CmdNr, cmdSubNr, procID, resultCode, CanID, (ushort) m_status, m_ErrorStatus);
							return true;
						}
						break;

					case 17:
						if (CmdClass == 0x1B || CmdClass == 0x19) // SetAirLock
						{
							if (m_LockState != dataBytes [1])
							{
								m_LockState = dataBytes [1];
								if (m_MonitoringNodes [16] > 0 || m_MonitoringNodes [17] > 0)
								{
									m_CSBase.Can29Answer (7, CmdNr, cmdSubNr, procID, resultCode, m_CanID, m_LockState);
								}
							}
							if (CmdClass == 0x19)
							{
								m_CSBase.Can29Answer (9, CmdNr, cmdSubNr, procID, resultCode, m_CanID, m_LockState);
							}
							return true;
						}
						else if (CmdClass == 0x18)
						{
							m_CSBase.Can29Answer (8, CmdNr, cmdSubNr, procID, resultCode, m_CanID, m_LockState);
							return true;
						}
						break;
						
					case 19:

						if (CmdClass== 0x18) // GetStabDesAmp
						{
							m_CSBase.Can29Answer (8, CmdNr, cmdSubNr, procID, resultCode, CanID, (byte) 11, (ushort) 2222);
							return true;
						}
						break;

					case 22:

						if (CmdClass == 0x1B || CmdClass == 0x19)	// SetOperationMode
						{
							byte operationMode = dataBytes [1];

							if (operationMode != m_OperationMode)
							{
								m_OperationMode	= operationMode;
								if (m_MonitoringNodes [16] > 0 || m_MonitoringNodes [17] > 0)
								{
									m_CSBase.Can29Answer (7, CmdNr, cmdSubNr, procID, resultCode, m_CanID, m_OperationMode);
								}
							}
							if (CmdClass == 0x19)
							{
								m_CSBase.Can29Answer (9, CmdNr, cmdSubNr, procID, resultCode, m_CanID, m_OperationMode);
							}
							return true;
						}
						else if (CmdClass == 0x18) // GetOperationMode
						{
							m_CSBase.Can29Answer (8, CmdNr, cmdSubNr, procID, resultCode, m_CanID, m_OperationMode);
							return true;
						}
						break;

					case 23:

						if (CmdClass== 0x18) // GetStabIlluminationIntensity
						{
							m_CSBase.Can29Answer (8, CmdNr, cmdSubNr, procID, resultCode, CanID, (short) 200, (short) 800, (byte) 60);
							return true;
						}
						break;

					case 32:

						if (CmdClass == 0x1B || CmdClass== 0x19)	// SetTubeLensMode
						{
							byte tubelensMode = dataBytes [1];

							if (tubelensMode != m_TubelensMode)
							{
								m_TubelensMode	= tubelensMode;

								if (m_MonitoringNodes [16] > 0 || m_MonitoringNodes [17] > 0)
								{
									m_CSBase.Can29Answer (7, CmdNr, cmdSubNr, procID, resultCode, m_CanID, m_TubelensMode);
								}
							}

							if (CmdClass == 0x19)
							{
									m_CSBase.Can29Answer (9, CmdNr, cmdSubNr, procID, resultCode, m_CanID, m_TubelensMode);
							}
							return true;
						}
						else if (CmdClass == 0x18) // GetTubeLensMode
						{
							m_CSBase.Can29Answer (8, CmdNr, cmdSubNr, procID, resultCode, m_CanID, m_TubelensMode);
							return true;
						}
						break;

					case 33:

						if (CmdClass == 0x1B || CmdClass== 0x19)	// SetStabilizerTubeLensSwitchOn
						{
							byte referenceMode = dataBytes [1];

							if (referenceMode != m_ReferenceMode)
							{
								m_ReferenceMode	= referenceMode;

								if (m_MonitoringNodes [16] > 0 || m_MonitoringNodes [17] > 0)
								{
									m_CSBase.Can29Answer (7, CmdNr, cmdSubNr, procID, resultCode, m_CanID, m_ReferenceMode);
								}
							}

							if (CmdClass == 0x19)
							{
								m_CSBase.Can29Answer (9, CmdNr, cmdSubNr, procID, resultCode, m_CanID, m_ReferenceMode);
							}
							return true;
						}
						else if (CmdClass == 0x18) // GetStabilizerTubeLensSwitchOn
						{
							m_CSBase.Can29Answer (8, CmdNr, cmdSubNr, procID, resultCode, m_CanID, m_ReferenceMode);
							return true;
						}
						break;

					case 34:

						if (CmdClass == 0x1B || CmdClass == 0x19)	// SetDefaultFocus
						{
							byte focus = dataBytes [1];

							if (focus != m_FocusToUse)
							{
								if (focus == 1 && m_PiezoFocus == null)
								{
									// The piezo can be chosen only if one was found at start.
									// Otherwise the command returns 112 and the setting is
									// unchanged.
									resultCode = 112;
								}
								else
								{
									m_FocusToUse	= focus;

									if (m_MonitoringNodes [16] > 0 || m_MonitoringNodes [17] > 0)
									{
										m_CSBase.Can29Answer (7, CmdNr, cmdSubNr, procID, resultCode, m_CanID, m_FocusToUse);
									}
								}
							}

							if (CmdClass == 0x19)
							{
								m_CSBase.Can29Answer (9, CmdNr, cmdSubNr, procID, resultCode, m_CanID, m_FocusToUse);
							}
							return true;
						}
						else if (CmdClass == 0x18) // GetDefaultFocus
						{
							m_CSBase.Can29Answer (8, CmdNr, cmdSubNr, procID, resultCode, m_CanID, m_FocusToUse);
							return true;
						}
						break;

					case 35:

						if (CmdClass== 0x18) // GetStabilizerBoardState
						{
							string id = MTBTool.ConvertCan29String(dataBytes, (short) 1);

							// DF
							if (id == "442040-9901-000")
							{
								m_CSBase.Can29Answer (8, CmdNr, cmdSubNr, procID, resultCode, m_CanID, (byte) 0x02);
							}
							// DF Stabilizer
							else if (id == "000000-0000-000")
							{
								m_CSBase.Can29Answer (8, CmdNr, cmdSubNr, procID, resultCode, m_CanID, (byte) 0x01);
							}
							else
							{
								m_CSBase.Can29Answer (8, CmdNr, cmdSubNr, procID, resultCode, m_CanID, (byte) 0x00);
							}
							return true;
						}
						break;

					case 48:

						if (CmdClass == 0x1B || CmdClass == 0x19)	// SetFocusAndTubelensStabilizerEx
						{
							if (m_LockState > 0)
							{
								resultCode = ERR_DEVICE_LOCKED;
							}
							else
							{
								if (m_LocateOnOff != dataBytes [1] || m_SwitchReason > 0)
								{
									if (m_MonitoringNodes [16] > 0 || m_MonitoringNodes [17] > 0)
									{
										m_CSBase.Can29Answer (7, CmdNr, cmdSubNr, procID, resultCode, m_CanID, dataBytes [1], (byte) 0);
									}
								}
								m_SwitchReason		= 0;
								if (m_LocateOnOff != dataBytes [1])
								{
									m_LocateOnOff = dataBytes [1];
									if (m_LocateOnOff > 0)
									{
										m_CSBase.Can29Send (0x19, 0x1B, 0xA3, 0xE0, procID, 0, (byte) 0x0F, (byte) 0);
										// While locate mode is on, cycles run every 2000 ms. After
										// it is switched off, the interval falls back to the
										// period rule used in SetPeriod.
										m_timer.Interval = 2000;
										resultCode = Stabilize (0, (byte) procID, false);
									}
									else if (m_Period > 20)
									{
										m_timer.Interval = m_Period*100;
									}
										else
									{
										m_timer.Interval = 2000;
									}
									m_timer.Enabled		= m_LocateOnOff > 0;
								}
							}

							if (CmdClass == 0x19)
							{
								m_CSBase.Can29Answer (9, CmdNr, cmdSubNr, procID, resultCode, m_CanID, m_LocateOnOff);
							}
							return true;
						}
						else if (CmdClass == 0x18) // GetFocusAndTubelensStabilizerEx
						{
							m_CSBase.Can29Answer (8, CmdNr, cmdSubNr, procID, resultCode, m_CanID, m_LocateOnOff, m_SwitchReason);
							return true;
						}
						break;

					case 176:

						if (CmdClass == 0x1B || CmdClass == 0x19)	// SetFocusAndTubelensStabilizerOnOffReason
						{
							if (m_LockState == 0)
							{
								resultCode = ERR_DEVICE_NOT_LOCKED;
							}
							else
							{
								if (m_LocateOnOff != dataBytes [1] || m_SwitchReason > 0)
								{
									if (m_MonitoringNodes [16] > 0 || m_MonitoringNodes [17] > 0)
									{
										m_CSBase.Can29Answer (7, CmdNr, 48, procID, resultCode, m_CanID, dataBytes [1], (byte) 0);
									}
								}
								m_SwitchReason		= 0;
								if (m_LocateOnOff != dataBytes [1])
								{
									m_LocateOnOff = dataBytes [1];
									if (m_LocateOnOff > 0)
									{
										m_CSBase.Can29Send (0x19, 0x1B, 0xA3, 0xE0, procID, 0, (byte) 0x0F, (byte) 0);
										m_timer.Interval = 2000;
										resultCode = Stabilize (0, (byte) procID, false);
									}
									else if (m_Period > 20)
									{
										m_timer.Interval = (double)(m_Period*100);
									}
										else
									{
										m_timer.Interval = 2000;
									}
									m_timer.Enabled		= m_LocateOnOff > 0;
								}
							}

							if (CmdClass == 0x19)
							{
								m_CSBase.Can29Answer (9, CmdNr, cmdSubNr, procID, resultCode, m_CanID, m_LocateOnOff, m_Period);
							}
							return true;
						}
						break;

					case 224:
							
							if (CmdClass == 0x07 )
							{
								// Counts focus movements seen on the bus since the last correction
								// move.
								m_FocusMoves++;

								if (m_ControlOnOff > 0 || m_LocateOnOff > 0)
								{
									// Switch off on unexpected focus movements
									if (m_FocusMoves > 1 && m_SwitchReason == 0)
									{
										short cmd = (short) (m_ControlOnOff > 0 ? 1 : 48);
										m_ControlOnOff		= 0;
										m_LocateOnOff		= 0;
										m_timer.Enabled		= false;
										m_SwitchReason		= 0x02;		// Unexpected focus movements
										if (m_MonitoringNodes [16] > 0 || m_MonitoringNodes [17] > 0)
										{
											m_CSBase.Can29Answer (7, m_CmdNr, cmd, procID, resultCode, m_CanID, m_ControlOnOff, m_SwitchReason);
										}
									}
								}
								else
								{
									// Once both modes are off, a following movement clears the
									// pending switch-off reason and reports it as cleared.
									if (m_ControlOnOff == 0 && m_LocateOnOff == 0 && m_SwitchReason == 0x02)
									{
										m_SwitchReason		= 0;		// Unexpected focus movements
										if (m_MonitoringNodes [16] > 0 || m_MonitoringNodes [17] > 0)
										{
											m_CSBase.Can29Answer (7, m_CmdNr, 0x01, procID, resultCode, m_CanID, m_ControlOnOff, m_SwitchReason);
										}
									}
								}
								return true;
							}

							break;
				}
			}

			return false;

		}

		/// <summary>
		/// Advances before reading, wrapping at the table length. For example, after index 8 comes
		/// index 0.
		/// </summary>
		private int GetDelta ()
		{
			m_focusDeltaCounter		++;
			m_focusDeltaCounter		%= m_focusDeltas.Length;
			return m_focusDeltas [m_focusDeltaCounter];
		}

		private void m_timer_Elapsed(object sender, ElapsedEventArgs e)
		{
			// Timer cycles use 99 as the procID, so their messages can be told apart from
			// command-driven ones.
			Stabilize (GetDelta(), 99, false);
		}

		// Random function
		private Random m_rnd			= new Random ();

		// Signal Quality
		private const int	SIGNAL_QUALITY_MIN	= 40;
		private const int	SIGNAL_QUALITY_MAX	= 90;
		private const int	DF_CAN_ID			= 15;
		private const int	PIEZO_CAN_ADDRESS	= 95;

		private uint				m_FocusMoves		= 0;
		private byte				m_SwitchReason		= 0;
		private int					m_UserPositionOffset= 0;
		private int					m_UserPositionOffsetDelta= 0;
		private bool				m_Stop				= false;
		private MTBSimPhxAxis		m_Focus				= null;
		private MTBSimITKStageAxis	m_PiezoFocus		= null;


		private short Stabilize (int focusDelta, byte procID, bool init)
		{
			m_AutofocusCycleFinished.Reset();
			
			byte [] resultParms;


			// A correction cycle only goes ahead if the focus answers the first read within 1000
			// ms and with a reply of at most 9 bytes. A missing or longer reply counts as a
			// failure. In that case the cycle skips every move and returns 98.
			bool err = !m_CSBase.Can29SendRead (out resultParms, 1000, 0x19, 0x19, 0xA0, 0xE2, procID, 0, (byte) 0, (int) 0, (int) 0x8000) || resultParms.Length > 9;

			if (!err && m_FocusToUse == 1)
			{
				// send the moving command to piezo
				err = !m_CSBase.Can29SendRead (out resultParms, 1000, PIEZO_CAN_ADDRESS, 0x19, 0x5F, 0x61, procID, 0, (byte) 0, (byte) 1) || resultParms.Length > 2 && resultParms [2] != 0;
			}

			if (err)
			{
				m_ErrorStatus = 98;	//	Substage went in error
				if (m_MonitoringNodes [16] > 0 || m_MonitoringNodes [17] > 0)
				{
					m_CSBase.Can29Answer (7, m_CmdNr, 16, procID, 0, (byte)0, (ushort)m_status, m_ErrorStatus);
					m_CSBase.Can29Answer (7, m_CmdNr, 3, procID, (short)m_ErrorStatus, (byte)0, (byte)0x01, m_SignalQuality, FocusActualPosition, PiezoFocusActualPosition);
				}
				// On this path m_AutofocusCycleFinished stays reset, because Set is only reached
				// at the end. A following stop command therefore waits its full 2000 ms timeout.
				return (short)m_ErrorStatus;	//	Substage went in error
			}

			m_ErrorStatus = 0;

			// Each step tests m_Stop on its own. A stop that arrives during a sleep skips the
			// steps still ahead of it, but the closing reads and status messages are still sent.
			if (!m_Stop)
			{
				m_status |= AutoFocusStatus.IsStabilizing;

				if (init)
					m_status |= AutoFocusStatus.InitPosition;
			}

			if (!m_Stop)
			{
				if (m_MonitoringNodes [16] > 0 || m_MonitoringNodes [17] > 0)
				{
					// send the stab state
					m_CSBase.Can29Answer (7, m_CmdNr, 16, procID, 0, (byte)0, (ushort)m_status, m_ErrorStatus);
				}
			}
			if (!m_Stop)
			{

				// stabilizing time
				System.Threading.Thread.Sleep (600);
			}
			if (!m_Stop)
			{
				if (m_FocusToUse == 1)
				{

				// The move is the cycle's delta plus any offset change still pending. For example,
				// a delta of 20 with a pending change of 500 moves the axis by 520. The pending
				// change is then cleared, so it is applied only once.
				m_CSBase.Can29Send (PIEZO_CAN_ADDRESS, 0x1B, 0x5F, 0x13, procID, 0, (byte) 0, (byte) 0, focusDelta + m_UserPositionOffsetDelta);
				}
				else
				{
				m_CSBase.Can29Send (0x19, 0x1B, 0xA3, 0x12, procID, 0, (byte) 0x0F, (byte) 0, focusDelta + m_UserPositionOffsetDelta);
				}
				m_UserPositionOffsetDelta = 0;
				// Resetting the move counter here means the bus echo of this cycle's own move
				// counts as the first movement, which case 224 tolerates. Only a second movement
				// switches stabilization off.
				m_FocusMoves		= 0;
			}
			if (!m_Stop)
			{
				// reaction and settling time
				System.Threading.Thread.Sleep (200);
			}

			m_CSBase.Can29SendRead (out resultParms, 1000, 0x19, 0x19, 0xA0, 0xE3, procID, 0, (byte) 0, (int) 0, (int) 0x8000);
			if (m_FocusToUse == 1)
			{

			m_CSBase.Can29SendRead (out resultParms, 1000, PIEZO_CAN_ADDRESS, 0x19, 0x5F, 0x61, procID, 0, (byte) 0, (byte) 0);
			}
			// quality
			if (!m_Stop)
			{
				// This gives a value from 40 up to just under 90. For example, NextDouble 0.5
				// gives 40 + 25 = 65.
				m_SignalQuality = (byte) (SIGNAL_QUALITY_MIN + m_rnd.NextDouble () * (SIGNAL_QUALITY_MAX - SIGNAL_QUALITY_MIN));
				if (m_MonitoringNodes [16] > 0 || m_MonitoringNodes [17] > 0)
				{
					// send focus position
					m_CSBase.Can29Answer (7, m_CmdNr, 3, procID, 0, (byte)0, (byte)0, m_SignalQuality, FocusActualPosition, PiezoFocusActualPosition);
				}
			}
			// stop
			else if (m_MonitoringNodes [16] > 0 || m_MonitoringNodes [17] > 0)
			{
					// LocateOnOff = 0

					m_CSBase.Can29Answer (7, m_CmdNr, 3, procID, 0, (byte)0, (byte)0x04, m_SignalQuality, FocusActualPosition, PiezoFocusActualPosition);
			}


			// Both transient flags are cleared bitwise. IsInitialized and HasStabilizerData are
			// left as they were.
			m_status			&= (AutoFocusStatus)((ushort)0xFFFF-(ushort)AutoFocusStatus.IsStabilizing);
			m_status			&= (AutoFocusStatus)((ushort)0xFFFF-(ushort)AutoFocusStatus.InitPosition);
		  	if (m_MonitoringNodes [16] > 0 || m_MonitoringNodes [17] > 0)
			{
				m_CSBase.Can29Answer (7, m_CmdNr, 16, procID, 0, (byte)0, (ushort)m_status, m_ErrorStatus);
			}


			m_AutofocusCycleFinished.Set();

			return 0;
		}

		private int FocusActualPosition
		{
			get 
			{
				if (m_Focus != null)
				{
					return m_Focus.ActualPosition;
				}
				return 0;
			}
		}
			private int PiezoFocusActualPosition
		{
			get 
			{
				if (m_PiezoFocus != null)
				{
					return m_PiezoFocus.ActualPosition;
				}
				return 0;
			}
		}

		/// <summary>
		/// A period above 20 sets the timer to period × 100 ms, so 30 gives 3000 ms. A period of 20
		/// or less gives the fixed 2000 ms.
		/// </summary>
		private void SetPeriod(uint period, short procID)
		{
			if( period != m_Period)
			{
				m_Period = period;

				if (m_MonitoringNodes [16] > 0 || m_MonitoringNodes [17] > 0)
				{
					m_CSBase.Can29Answer (7, m_CmdNr, 4, procID, 0, m_CanID, m_Period);
				}
				if (m_Period > 20)
					{
						m_timer.Interval = m_Period*100;
					}
					else
					{
						m_timer.Interval = 2000;
					}					

			}
		}
	}
}
