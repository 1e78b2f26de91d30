/*
 * Simulates CAN29 bus components and one device built from them. MTBSimREOZoom answers command
 * 0xa0 sub-commands for a zoom, a light zoom and an aperture. It runs moves on one background
 * thread, which StartMove feeds through shared fields and two AutoResetEvents, and StopMove aborts
 * that thread or waits for it. The zoom and the nosepiece both look up the optic module component
 * in StartSimulation and set bits in its node state; the zoom's StartSimulation must run before
 * its ProcessCommand, which reads and writes the module's running state. MTBSimDeviceREOSyCop
 * registers a BIOS and an MTBSimREOSyCop, which keeps node, init and monitoring bytes.
 */
using System;
using System.Threading;
using ZENLELIO.MTB.MicControl;
using System.Xml;

namespace ZENLELIO.MTB.Simulation
{
	//-------------------------------------------------
	// MTBSimREOZoom
	//-------------------------------------------------
	public class MTBSimREOZoom: IMTBSimCan29Component
	{
		/// <summary>
		/// The mode sets the running state that MoveAxis reports; ZoomCoupling also makes a move
		/// drive only the light-zoom position.
		/// </summary>
		public enum MoveMode { AbsMove, VelocityMove, ZoomCoupling};
		protected MTBSimBaseCan29	m_CSBase;
		/// <summary>
		/// Carried in every answer; it stays 0 except inside aperture sub-command 0x20, which sets
		/// it and then resets it.
		/// </summary>
		protected short errorCode;
		/// <summary>
		/// Found in StartSimulation; its m_RunningState serves as a busy flag, and position
		/// commands are refused while it is nonzero.
		/// </summary>
		protected	MTBSimREOOpticModuleBase	m_MTBSimREOOpticModuleBase;

		protected const short m_CmdNr = 0xa0;
		protected bool m_hasLightZoom;
		/// <summary>
		/// Monitoring flags, each gating type 7 pushes: 0x02 for positions and aperture position,
		/// 0x04 for numerical aperture and for aperture position on a mode change, 0x20 for running
		/// state, 0x40 for zoom selection, and 0x80 for speed profile.
		/// </summary>
		protected byte	m_MonState;
		/// <summary>
		/// Also paces moves: MoveAxis sleeps 100 ms times this value per step, and each step covers
		/// this value times the velocity.
		/// </summary>
		protected byte	m_MonTIntervall;
		protected byte	m_MonAdr;
		protected byte	m_MonProcID;
		protected byte	m_MaxSpeed;
		protected byte	m_SpeedProfile;

		/// <summary>
		/// Absolute positions kept between m_MinPos and m_MaxPos; both start at m_MinPos.
		/// </summary>
		protected UInt16 m_ActPosZoom, m_ActPosLZoom;
		protected UInt16 m_MinPos;
		protected UInt16 m_MaxPos;
		protected UInt16 m_MagnLensx100, m_MagnEyepiecex10, m_FieldEyepiecex10;
		
		protected byte		m_AperturePos;
		protected UInt16	m_NumericalAperture;
		protected byte		m_ApertureMode;

		/// <summary>
		/// Created on the first StartMove and never replaced; it runs MoveAxis in an endless loop.
		/// </summary>
		protected Thread				m_MoveThread;
		/// <summary>
		/// StartMove signals this event to release MoveAxis for one move.
		/// </summary>
		protected AutoResetEvent		m_MoveStart;
		/// <summary>
		/// Created signalled, reset while a move is active, and set again at the end of MoveAxis's
		/// finally block; StopMove waits on it.
		/// </summary>
		protected AutoResetEvent		m_MoveStopped;
		/// <summary>
		/// True only inside MoveAxis's try block, so StopMove aborts the thread only while a move
		/// is stepping.
		/// </summary>
		protected bool					MoveThreadIsMoving;
		/// <summary>
		/// True from StartMove until MoveAxis's finally block finishes; StopMove loops until it
		/// clears.
		/// </summary>
		protected bool					MoveThreadIsActive;
		/// <summary>
		/// StartMove hands the target over in this field, and MoveAxis copies it into m_TgtPos when
		/// the move begins.
		/// </summary>
		protected UInt16				m_NewPos;
		protected UInt16				m_TgtPos;
		protected UInt16				m_CurrentMoveVelocity;
		/// <summary>
		/// Sent once, from MoveAxis's finally block, when the move ends, whether it ended normally
		/// or by abort.
		/// </summary>
		protected CompletionAnswer		m_MoveThreadCompletion;
		protected MoveMode				m_MoveThreadMode;
		/// <summary>
		/// Only the low two bits are used: bit 0x01 lets a move update the zoom, bit 0x02 the light
		/// zoom, and 3 updates both.
		/// </summary>
		protected byte					m_ZoomSelection;

		protected const byte OK = (byte) 0;

		public MTBSimREOZoom(MTBSimBaseCan29 CSBase, UInt16 MinPos, UInt16 MaxPos)
		{
			m_CSBase = CSBase;
			m_hasLightZoom = false;
			m_MinPos = MinPos;
			m_MaxPos = MaxPos;
			m_MonState = (byte) 0;
			m_MonTIntervall = (byte) 0;
			m_MonAdr = (byte) 16;
			m_MonProcID = (byte) 0;
			m_MaxSpeed = (byte) 100;
			m_ActPosZoom = m_MinPos;
			m_ActPosLZoom = m_MinPos;
			m_SpeedProfile = (byte) 1;
			m_ZoomSelection = (byte) 3;
			m_MagnLensx100 = (UInt16) 100;
			m_MagnEyepiecex10 = (UInt16) 100;
			m_FieldEyepiecex10 = (UInt16) 220;
			m_AperturePos = 100;
			m_NumericalAperture = 250;
			m_ApertureMode = 1;

			m_MoveStart = new AutoResetEvent(false);
			m_MoveStopped = new AutoResetEvent(true);
			MoveThreadIsMoving = false;
			MoveThreadIsActive = false;
			m_MoveThread = null;
		}

		#region IMTBSimCan29Component Members

		public void LocksChanged(object locks)
		{			
		}

		public void Dispose()
		{
		}

		/// <summary>
		/// The IlluminationZoom child element must exist; only the exact, case-sensitive text
		/// "true" turns the light zoom on.
		/// </summary>
		public void InitFromXML(XmlNode node)
		{
			string illuminationZoom = node["IlluminationZoom"].InnerXml;
			m_hasLightZoom = (illuminationZoom == "true") ? true : false;
		}
		public void StartSimulation()
		{
			m_MTBSimREOOpticModuleBase = null;
			// The type comparison is exact, so a subclass of MTBSimREOOpticModuleBase does not
			// match; the first exact match wins.
			foreach (IMTBSimCan29Component comp in m_CSBase.Components)
			{
				if (comp.GetType() == typeof(MTBSimREOOpticModuleBase))
				{
					m_MTBSimREOOpticModuleBase = (MTBSimREOOpticModuleBase) comp;
					break;
				}
			}
			// Bit 0x04 is always set, bit 0x08 only when the light zoom is enabled, and then bit
			// 0x20.
			m_MTBSimREOOpticModuleBase.m_NodeState = (byte) (m_MTBSimREOOpticModuleBase.m_NodeState | 0x04);
			if (m_hasLightZoom)
			{
				m_MTBSimREOOpticModuleBase.m_NodeState = (byte) (m_MTBSimREOOpticModuleBase.m_NodeState | 0x08);
			}
			m_MTBSimREOOpticModuleBase.m_NodeState =  (byte) (m_MTBSimREOOpticModuleBase.m_NodeState | 0x20);
		}
		/// <summary>
		/// Returns true when it handled the command, and false for another command number or for a
		/// sub-command and class pair it does not match.
		/// </summary>
		public bool ProcessCommand(short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID, byte[] dataBytes)
		{	
			if (CmdNr == MTBSimREOZoom.m_CmdNr)
			{
				switch(cmdSubNr)
				{
					case 2 : {
						if ((CmdClass == 0x19) || (CmdClass == 0x1b))
						{
							// While the module is busy, the selection is left unchanged; only
							// class 0x19 gets a reply, and that reply has no data byte.
							if (m_MTBSimREOOpticModuleBase.m_RunningState != 0) {
								if (CmdClass == 0x19) {
									m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode);
								}
								return true;
							}
							byte zoomSelectionOld = m_ZoomSelection;
							// Only the low two bits are kept, so data 0x07 stores 0x03.
							m_ZoomSelection = (byte) (dataBytes[0] & 0x03);
							// A switch into selection 3 from any other selection starts a coupling
							// move that brings the light zoom to the current zoom position. The
							// reply then comes from the completion when the move ends.
							if (((zoomSelectionOld & 0x03) != 0x03) && ((m_ZoomSelection & 0x03) == 0x03)) {
								CompletionAnswer answer;
								if (CmdClass == 0x19) {
									answer = new CompletionAnswer(m_CSBase, CmdNr, (byte) DestAddr, 0x09, cmdSubNr, procID);
								}
								else {
									// Class 0x1b requests get a default-constructed completion,
									// with no request details attached.
									answer = new CompletionAnswer();
								}
									StartMove(answer, m_ActPosZoom, m_MaxSpeed, MoveMode.ZoomCoupling);
							}
							else {
								if (CmdClass == 0x19) {
									m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, (byte) 0x00);
								}
								// The monitoring push under sub-command 0x03 fires only when the
								// selection really changed and bit 0x40 is on.
								if ((zoomSelectionOld != m_ZoomSelection) && ((m_MonState & 0x40) == 0x40))
								{
									m_CSBase.Can29Answer(7, MTBSimREOZoom.m_CmdNr, 0x03, m_MonProcID, errorCode, m_ZoomSelection);
								}
							}
							return true;
						}
						break;
					}
					case 3 : {
						if (CmdClass == 0x18) {
							m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_ZoomSelection);
							return true;
						}
						break;
					}
					case 4 : {
						if (CmdClass == 0x19) {
							byte shortTermMaxSpeed = (byte) dataBytes[0];
							// A speed above 100, or a busy module, gets the short reply, and
							// m_MaxSpeed is left as it was.
							if (shortTermMaxSpeed > 100) {
								m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode);
							}
							else if (m_MTBSimREOOpticModuleBase.m_RunningState != (byte) 0) {
								m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode);
							}
							else {
								m_MaxSpeed = shortTermMaxSpeed;
								m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, (byte) 0x00);
							}
							return true;
						}
						break;
					}
					case 5 : {
						if (CmdClass == 0x18) {
							m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, (byte) m_MaxSpeed);
							return true;
						}
						break;
					}
					case 6 : {
						if (CmdClass == 0x18) {
							m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_ActPosZoom, m_ActPosLZoom);
							return true;
						}
						break;
					}
					case 7 : {
						if (CmdClass == 0x18) {
							// Positions are reported relative to m_MinPos: with m_MinPos 100 and
							// m_ActPosZoom 350, the answer carries 250.
							UInt16 posZoom = (UInt16) (m_ActPosZoom - m_MinPos);
							UInt16 posLZoom = (UInt16) (m_ActPosLZoom - m_MinPos);
							m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, posZoom, posLZoom);
							return true;
						}
						break;
					}
					case 8 : {
						if (CmdClass == 0x19) {
							UInt16 target = MTBTool.ConvertCan29UShort(dataBytes, 0);
							// The same checks and the same completion-based reply are used by
							// sub-commands 8, 9 and 10; the reply comes when the move finishes.
							if (m_MTBSimREOOpticModuleBase.m_RunningState != 0) {
								m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode);
							}
							else if ((target < m_MinPos) || (target > m_MaxPos)) {
								m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode);
							}
							else {
								CompletionAnswer answer = new CompletionAnswer(m_CSBase, CmdNr, (byte) DestAddr, 0x09, cmdSubNr, procID);
								StartMove(answer, target, m_MaxSpeed, MoveMode.AbsMove);
							}
							return true;
						}
						break;
					}
					case 9 : {
						if (CmdClass == 0x19) {
							// This is the relative form of sub-command 8: data 150 with m_MinPos
							// 100 gives target 250. The UInt16 sum wraps, so raw 65500 plus 100
							// gives 64, which the range check then rejects.
							UInt16 target = (UInt16) (MTBTool.ConvertCan29UShort(dataBytes, 0) + m_MinPos);
							if (m_MTBSimREOOpticModuleBase.m_RunningState != (byte) 0) {
								m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode);
							}
							else if ((target < m_MinPos) || (target > m_MaxPos)) {
								m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode);
							}
							else {
								CompletionAnswer answer = new CompletionAnswer(m_CSBase, CmdNr, (byte) DestAddr, 0x09, cmdSubNr, procID);
								StartMove(answer, target, m_MaxSpeed, MoveMode.AbsMove);
							}
							return true;
						}
						break;
					}
					case 10 : {
						if (CmdClass == 0x19) {
							Int16 inc = (Int16) MTBTool.ConvertCan29Short(dataBytes, 0);
							// The UInt16 cast wraps below zero: position 5 with increment -10
							// becomes 65531, which the range check rejects unless m_MaxPos reaches
							// it.
							UInt16 target = (UInt16) (m_ActPosZoom + inc);
							if (m_MTBSimREOOpticModuleBase.m_RunningState != (byte) 0) {
								m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode);
							}
							else if ((target < m_MinPos) || (target > m_MaxPos)) {
								m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode);
							}
							else {
								CompletionAnswer answer = new CompletionAnswer(m_CSBase, CmdNr, (byte) DestAddr, 0x09, cmdSubNr, procID);
								StartMove(answer, target, m_MaxSpeed, MoveMode.AbsMove);
							}
							return true;
						}
						break;
					}
					case 11 : {
						if (CmdClass == 0x19) {
							// The byte is read as signed, so 0xFF means -1.
							sbyte velocity = (sbyte) dataBytes[0];
							if ((velocity < -100) || (velocity > 100)) {
								m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode);
							}
							else if (velocity == 0) {
								CompletionAnswer answer = new CompletionAnswer(m_CSBase, CmdNr, (byte) DestAddr, 0x09, cmdSubNr, procID);
								StopMove(answer);
							}
							else {
								if (velocity > 0) {
									StartMove(new CompletionAnswer(), m_MaxPos, (UInt16) velocity, MoveMode.VelocityMove);
								}
								else {
									StartMove(new CompletionAnswer(), m_MinPos, (UInt16) (-velocity), MoveMode.VelocityMove);
								}
								m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, (byte) 0x00);
							}
							return true;
						}
						break;
					}		
					case 12 : {
						if (CmdClass == 0x19) {
							CompletionAnswer answer = new CompletionAnswer(m_CSBase, CmdNr, (byte) DestAddr, 0x09, cmdSubNr, procID);
							StopMove(answer);
							return true;
						}
						break;
					}	
					case 13 : {
						if (CmdClass == 0x1b) {
							// Three UInt16 values are read from byte offsets 0, 2 and 4 and stored
							// without checks; no answer is sent.
							m_MagnLensx100 = MTBTool.ConvertCan29UShort(dataBytes, 0);
							m_MagnEyepiecex10 = MTBTool.ConvertCan29UShort(dataBytes, 2);
							m_FieldEyepiecex10 = MTBTool.ConvertCan29UShort(dataBytes, 4);
							return true;
						}
						break;
					}		
					case 14 : {
						if (CmdClass == 0x18) {
							m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_MagnLensx100, m_MagnEyepiecex10, m_FieldEyepiecex10);
							return true;
						}		
						break;
					}
					case 15 : {
						if (CmdClass == 0x18) {
							m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_MinPos, m_MaxPos);
							return true;
						}		
						break;
					}
					case 16 : {
						if (CmdClass == 0x1b) {
							// Four bytes are read in order: state, interval, address and process
							// ID. No answer is sent, and m_MonProcID then tags later type 7
							// pushes.
							m_MonState = dataBytes[0];
							m_MonTIntervall = dataBytes[1];				
							m_MonAdr = dataBytes[2];
							m_MonProcID = dataBytes[3];
							return true;
						}	
						break;
					}
					case 17 : {
						if (CmdClass == 0x18) {
							m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, new object[] {m_MonState, m_MonTIntervall, m_MonAdr, m_MonProcID});
							return true;
						}
						else if (CmdClass == 0x15) {
							// Class 0x15 gets the same four bytes, but as a type 9 answer.
							m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, new object[] {m_MonState, m_MonTIntervall, m_MonAdr, m_MonProcID});
							return true;
						}
						break;
					}		
					case 18 : {
						if (CmdClass == 0x1b) {
							byte speedProfileNew = (byte) dataBytes[0];
							// Profiles 0 to 2 are accepted and larger values are ignored, but the
							// push still fires and reports the unchanged profile.
							if (speedProfileNew < 3) {
								m_SpeedProfile = speedProfileNew;
							}
							if ((m_MonState & 0x80) == 0x80) {
								m_CSBase.Can29Answer(7, CmdNr, cmdSubNr, m_MonProcID, errorCode, m_SpeedProfile);
							}
							return true;
						}
						break;
					}
					case 19: {
						if (CmdClass == 0x18) {
							m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_SpeedProfile);
							return true;
						}
						break;
					}	


					
					case 0x20 : {
						if ((CmdClass == 0x19) || (CmdClass == 0x1b)) {
							byte apPos = (byte) dataBytes[0];
							// Position 0 and anything above 100 fall to the else branch.
							if ((apPos > 0) && (apPos <= 100)) {
								m_MTBSimREOOpticModuleBase.m_RunningState = 0x20;
								m_AperturePos = apPos;
								// Running state 0x20 is set only during this sleep, which holds
								// the calling thread for 100 ms.
								Thread.Sleep(100); // simulate physical rotation of keyhole wheel												
								// Integer arithmetic maps 1..100 onto 22..250. For example, 50
								// gives 20 + 11500/100 = 135, 100 gives 250, and 1 gives 20 + 2 =
								// 22.
								m_NumericalAperture = (UInt16) (20 + 230 * m_AperturePos / 100);
								m_MTBSimREOOpticModuleBase.m_RunningState = 0x00;
								if ((m_MonState & 0x04) > 0) {
									// These pushes carry the request's procID, not m_MonProcID.
									m_CSBase.Can29Answer(7, CmdNr, 0x24, procID, errorCode, m_NumericalAperture); 
								}
								if ((m_MonState & 0x02) > 0) {
									m_CSBase.Can29Answer(7, CmdNr, 0x21, procID, errorCode, m_AperturePos); 
								}
							}
							else {
								// Out-of-range positions (0 or above 100) leave the aperture
								// unchanged and answer error 0x10, for this answer only.
								errorCode = (byte) 0x10; 
							}
							if (CmdClass == 0x19) {
								m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, m_AperturePos);
							}
							errorCode = 0;
							return true;
						}
						break;
					}
					case 0x21 : {
						if (CmdClass == 0x18) {
							m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_AperturePos); 
							return true;
						}
						break;
					}
					case 0x22 : {
						if ((CmdClass == 0x19) || (CmdClass == 0x1b)) {
							byte apMode = (byte) dataBytes[0];
							// Modes 1 to 3 are accepted. An accepted mode gets reply byte 0 and
							// any other mode gets 0xff; only class 0x19 is answered.
							if ((apMode > 0) && (apMode <= 3)) {
								if (m_ApertureMode != apMode) {
									m_ApertureMode = apMode;
									if ((m_MonState & 0x04) > 0) {
										// A mode change pushes the aperture position under
										// sub-command 0x21, gated by bit 0x04 rather than bit
										// 0x02.
										m_CSBase.Can29Answer(7, CmdNr, 0x21, procID, errorCode, m_AperturePos);
									}
								}
								if (CmdClass == 0x19) {
									m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, (byte) 0);
								}
							}
							else {
								if (CmdClass == 0x19) {
									m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, (byte) 0xff);
								}
							}
							return true;
						}
						break;
					}
					case 0x23 : {
						if (CmdClass == 0x18) {
							m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_ApertureMode);
							return true;
						}
						break;
					}
					case 0x24 : {
						if (CmdClass == 0x18) {
							m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_NumericalAperture);
							return true;
						}
						break;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Hands one move to the move thread: it ends any current move, fills the shared fields,
		/// then wakes MoveAxis through m_MoveStart.
		/// </summary>
		protected void StartMove(CompletionAnswer moveCompletion, UInt16 pos, UInt16 velocity, MoveMode mode)
		{
			if (m_MoveThread == null)
			{
				// A stop's abort that reaches the thread in its finally block is raised after it;
				// catching it here keeps the thread for later moves.
				m_MoveThread = new Thread(() => { while (true) { try { MoveAxis(); } catch (ThreadAbortException) { Thread.ResetAbort(); } } });
				m_MoveThread.IsBackground = true;
				m_MoveThread.Name = "MTBSimREOZoom: Move Thread";
				m_MoveThread.Start();
			}
			// This waits until any running move is over. That move's own completion is still sent
			// from MoveAxis's finally block; the default completion passed here absorbs the stop
			// reply.
			StopMove(new CompletionAnswer());
			// Active from here on, so a stop or move that comes before the thread wakes waits for
			// this move's completion instead of overwriting it.
			m_MoveStopped.Reset();
			MoveThreadIsActive = true;
			m_MoveThreadCompletion = moveCompletion;
			m_MoveThreadMode = mode;
			m_NewPos = pos;
			m_CurrentMoveVelocity = velocity;
			// The event is set last, so MoveAxis reads fields that are already filled in.
			m_MoveStart.Set();
		}

		/// <summary>
		/// Aborts the thread only while it is stepping; a move that has not yet entered its try
		/// block runs to its end. After that, stopCompletion gets data byte 0.
		/// </summary>
		protected void StopMove(CompletionAnswer stopCompletion)
		{
			if (MoveThreadIsMoving) {
				m_MoveThread.Abort();
			}
			// The flag is rechecked after each wake-up because m_MoveStopped starts signalled and
			// may still be set from an earlier move.
			while (MoveThreadIsActive) {
				m_MoveStopped.WaitOne();
			}
			stopCompletion.SendWithoutCanId(0, (byte) 0x00);
		}

		/// <summary>
		/// Runs forever on the move thread, one move per m_MoveStart signal. Its finally block
		/// always clears the running state, sends the move's completion, clears MoveThreadIsActive
		/// and sets m_MoveStopped.
		/// </summary>
		private void MoveAxis()
		{
			while(true) {
				m_MoveStart.WaitOne();
				m_MoveStopped.Reset();
				MoveThreadIsActive = true;
				short err = (short) 0;
				try {
					// set first thing in the try, so a stop's abort lands in it
					MoveThreadIsMoving = true;
					m_TgtPos = m_NewPos;
					// Each mode sets its own running state (0x09, 0x0a or 0x0c). A change is
					// pushed as the running state plus m_InitState when bit 0x20 is on.
					byte oldRunningState = m_MTBSimREOOpticModuleBase.m_RunningState;
					if (m_MoveThreadMode == MoveMode.AbsMove) {
						m_MTBSimREOOpticModuleBase.m_RunningState = 0x09;
					}
					else if (m_MoveThreadMode == MoveMode.VelocityMove) {
						m_MTBSimREOOpticModuleBase.m_RunningState = 0x0a;
					}
					else if (m_MoveThreadMode == MoveMode.ZoomCoupling) {
						m_MTBSimREOOpticModuleBase.m_RunningState = 0x0c;
					}
					if ((m_MTBSimREOOpticModuleBase.m_RunningState != oldRunningState) && ((m_MonState & 0x20) == 32)) {
						m_CSBase.Can29Answer(7, m_CmdNr, 0x01, m_MonProcID, 0x00, (byte) (m_MTBSimREOOpticModuleBase.m_RunningState + m_MTBSimREOOpticModuleBase.m_InitState));
					}
					bool bEnd = false;
					// Stepping starts from the light-zoom position for selection 2 or a coupling
					// move, and from the zoom position otherwise; selection 3 then writes the
					// stepped value into both.
					UInt16 pos = (m_ZoomSelection == 0x02 || m_MoveThreadMode == MoveMode.ZoomCoupling) ? m_ActPosLZoom : m_ActPosZoom;
					while((pos != m_TgtPos) && (!bEnd)) {
						Thread.Sleep(100 * m_MonTIntervall);

						// Each step covers the interval times the velocity, at least 1. Interval 2
						// and velocity 50 mean 200 ms sleeps and steps of 100, so 100 to 250 goes
						// via 200 to 250. Interval 0 means no sleep and steps of 1.
						UInt16 currentMove = (UInt16) (((double) m_MonTIntervall) * m_CurrentMoveVelocity);
						if (currentMove < 1) {
							currentMove = (UInt16) 1;
						}
						int newPos = (int) pos;
						if (pos < m_TgtPos) {
							newPos = newPos + currentMove;
							// The step is clamped to the target first; bEnd trips only when the
							// target itself lies beyond a limit, and the move then stops at the
							// limit.
							if (newPos > (int) m_TgtPos) {
								newPos = (int) m_TgtPos;
							}
							if (newPos > (int) m_MaxPos) {
								newPos = (int) m_MaxPos;
								bEnd = true;
							}
						}
						else {
							newPos = newPos - currentMove;
							if (newPos < (int) m_TgtPos) {
								newPos = (int) m_TgtPos;
							}
							if (newPos < (int) m_MinPos) {
								newPos = (int) m_MinPos;
								bEnd = true;
							}
						}
						pos = (UInt16) newPos;
						// A coupling move writes only the light zoom, leaving the zoom position as
						// the fixed reference.
						if (m_MoveThreadMode == MoveMode.ZoomCoupling) {
							m_ActPosLZoom = pos;						
						}
						else {
							if ((m_ZoomSelection & 0x01) == 0x01) {
								m_ActPosZoom = pos;
							}
							if ((m_ZoomSelection & 0x02) == 0x02) {
								m_ActPosLZoom = pos;
							}
						}
						if ((m_MonState & 0x02) == 0x02) {
							m_CSBase.Can29Answer(7, m_CmdNr, 0x06, m_MonProcID, 0x00, m_ActPosZoom ,m_ActPosLZoom);
						}
					}
					MoveThreadIsMoving = false;
				}
				catch(ThreadAbortException) {
					MoveThreadIsMoving = false;
					// ResetAbort cancels the abort that StopMove raised, so the loop survives and
					// the finally block still reports.
					Thread.ResetAbort();
				}
				finally {
					// Every move, stopped or finished, pauses 30 ms here before its state change
					// and completion are sent.
					Thread.Sleep(30);
					byte oldRunningState = m_MTBSimREOOpticModuleBase.m_RunningState;
					m_MTBSimREOOpticModuleBase.m_RunningState = 0x00;
					if ((m_MTBSimREOOpticModuleBase.m_RunningState != oldRunningState) && ((m_MonState & 0x20) == 32)) {
						m_CSBase.Can29Answer(7, m_CmdNr, 0x01, m_MonProcID, 0x00, (byte) (m_MTBSimREOOpticModuleBase.m_RunningState + m_MTBSimREOOpticModuleBase.m_InitState));
					}
					// err is 0 in every path, so the completion always carries 0.
					m_MoveThreadCompletion.SendWithoutCanId(err, (byte) 0x00);
					if ((m_MoveThreadMode == MoveMode.ZoomCoupling) && ((m_MonState & 0x40) == 64)) {
						m_CSBase.Can29Answer(7, m_CmdNr, 0x03, m_MonProcID, err, m_ZoomSelection);
					}
					// The flag is cleared before the event is set, so StopMove sees false when it
					// wakes.
					MoveThreadIsActive = false;
					m_MoveStopped.Set();
				}
			}
		}

		#endregion

	}

	
	//-------------------------------------------------
	// MTBSimWegaNosepiece
	//-------------------------------------------------
	public class MTBSimWegaNosepiece: IMTBSimCan29Component
	{
		protected	MTBSimBaseCan29	m_CSBase;
		protected const short errorCode = (short) 0;
		protected	MTBSimREOOpticModuleBase	m_MTBSimREOOpticModuleBase;

		public MTBSimWegaNosepiece(MTBSimBaseCan29 CSBase, string CanID, string Motorization, short MaxPos)
		{
			m_CSBase = CSBase;
		}

		#region IMTBSimCan29Component Members

		public void LocksChanged(object locks)
		{			
		}

		public void Dispose()
		{
		}

		public void InitFromXML(XmlNode node)
		{
		}
		public void StartSimulation()
		{
			m_MTBSimREOOpticModuleBase = null;
			foreach (IMTBSimCan29Component comp in m_CSBase.Components)
			{
				// Exact type match, first hit; the nosepiece only marks bit 0x40 in the module's
				// node state.
				if (comp.GetType() == typeof(MTBSimREOOpticModuleBase))
				{
					m_MTBSimREOOpticModuleBase = (MTBSimREOOpticModuleBase) comp;
					break;
				}
			}
			m_MTBSimREOOpticModuleBase.m_NodeState = (byte) (m_MTBSimREOOpticModuleBase.m_NodeState | 0x40);
		}
		/// <summary>
		/// Handles only class 0x18 requests for sub-commands 1 and 6 of command 224, and answers
		/// each with the fixed byte 0x01.
		/// </summary>
		public bool ProcessCommand(short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID, byte[] dataBytes)
		{
			if (CmdNr == 224)
			{
				switch(cmdSubNr)
				{
					case 1 : {
						if (CmdClass == 0x18) {
							m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, (byte) 0x01);
							return true;
						}
						break;
					}
					case 6 : {
						if (CmdClass == 0x18) {
							m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, (byte) 0x01);
							return true;
						}
						break;
					}
				}
			}
			return false;
		}

		#endregion
	}
	
	//-------------------------------------------------
	// MTBSimREOSyCop
	//-------------------------------------------------
	public class MTBSimDeviceREOSyCop : MTBSimBaseCan29
	{
		protected	MTBSimCan29BIOS		m_Bios;
		protected	MTBSimREOSyCop		m_SyCop;

		/// <summary>
		/// Passes 0x2c and the port settings to the CAN29 base, then registers a BIOS component
		/// with fixed identity strings, followed by the SyCop component.
		/// </summary>
		public MTBSimDeviceREOSyCop(CZCANSRVLib.CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
			: base(0x2c, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
		{
			m_Bios = new MTBSimCan29BIOS(this, "T89C51CC01", "02.003", "03/08/2004", "CZ-CAN29, 8Bit", "03.400", "09/23/2008", "Sycop Sim");
			AddComponent(m_Bios);
			m_SyCop = new MTBSimREOSyCop(this);
			AddComponent(m_SyCop);
		}
	}

	public class MTBSimREOSyCop: IMTBSimCan29Component
	{
		protected	MTBSimBaseCan29	m_CSBase;
		protected const short errorCode = (short) 0;
		protected	byte	m_NodeState;
		protected	byte	m_InitState;
		protected	byte	m_MonState;
		protected	byte	m_MonTIntervall;
		protected	byte	m_MonAdr;
		protected	byte	m_MonProcID;
		protected	byte	m_SnapAvailable;

		public MTBSimREOSyCop(MTBSimBaseCan29 CSBase)
		{
			m_CSBase = CSBase;
			// Initial node state 0x81 and init state 0x80; the low init-state bits are toggled by
			// sub-commands 0x40 to 0x4a.
			m_NodeState = (byte) 0x81;
			m_InitState = (byte) 0x80;
			m_MonState = (byte) 0;
			m_MonTIntervall = (byte) 0;
			m_MonAdr = (byte) 0x10;
			m_MonProcID = (byte) 0;
			m_SnapAvailable = (byte) 0;
		}

		#region IMTBSimCan29Component Members

		public void LocksChanged(object locks)
		{			
		}

		public void Dispose()
		{
		}

		public void InitFromXML(XmlNode node)
		{
		}
		public void StartSimulation()
		{
		}
		public bool ProcessCommand(short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID, byte[] dataBytes)
		{

			// The node-state query is matched outside the 0xd0 switch.
			if ((CmdNr == 0x60) && (cmdSubNr == 0x01) && (CmdClass == 0x18)) {
				m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_NodeState);
				return true;
			}
			if (CmdNr == 0xd0) {
				switch(cmdSubNr) {
					case 0x01 : {
						if (CmdClass == 0x18) {
							m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_InitState);
							return true;
						}
						break;
					}
					case 0x10 : {
						if (CmdClass == 0x1b) {
							m_MonState = dataBytes[0];
							m_MonTIntervall = dataBytes[1];
							m_MonAdr = dataBytes[2];
							m_MonProcID = dataBytes[3];
							return true;
						}
						break;
					}
					case 0x11 : {
						if (CmdClass == 0x18) {
							m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_MonState, m_MonTIntervall, m_MonAdr, m_MonProcID);
							return true;
						}
						break;
					}
					case 0x35 : {
						if (CmdClass == 0x18) {
							// Echoes the requested byte back, followed by 0xff.
							byte analyzer = (byte) dataBytes[0];
							m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, analyzer, (byte) 0xff);
							return true;
						}
						break;
					}
					case 0x3c : {
						if (CmdClass == 0x18) {
							m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_SnapAvailable);
							return true;
						}
						else if (CmdClass == 0x19) {
							// The stored value is inverted: any nonzero data byte stores 0, and
							// zero stores 1.
							m_SnapAvailable = (dataBytes[0] > 0) ? (byte) 0 : (byte) 1;
							m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode);
							return true;
						}
						break;
					}
					case 0x40 : {
						if (CmdClass == 0x18) {
							// Sub-commands 0x40, 0x41, 0x42 and 0x4a each own one init-state bit
							// (0x01, 0x02, 0x04, 0x08). Class 0x18 reads that bit as 0xff or 0x00,
							// and class 0x19 sets it for nonzero data and clears it for zero; from
							// 0x80, setting through 0x41 gives 0x82.
							byte outVal = (byte) ((m_InitState & 0x01) == 0x01 ? 0xff : 0x00);
							m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, outVal);
							return true;
						}
						else if (CmdClass == 0x19) {
							byte initStateOld = m_InitState;
							if (dataBytes[0] > 0) {
								m_InitState = (byte) (m_InitState | 0x01);
							}
							else {
								m_InitState = (byte) (m_InitState & 0xfe);
							}
							// The whole init state is pushed under sub-command 0x01 only when the
							// bit actually changed and monitoring bit 0x01 is on; the plain type 9
							// reply follows either way.
							if ((initStateOld != m_InitState) && ((m_MonState & 0x01) == 0x01)) {
								m_CSBase.Can29Answer(7, CmdNr, 0x01, m_MonProcID, errorCode, m_InitState);
							}
							m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode);
							return true;
						}
						break;
					}
					case 0x41 : {
						if (CmdClass == 0x18) {
							byte outVal = (byte) ((m_InitState & 0x02) == 0x02 ? 0xff : 0x00);
							m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, outVal);
							return true;
						}
						else if (CmdClass == 0x19) {
							byte initStateOld = m_InitState;
							if (dataBytes[0] > 0) {
								m_InitState = (byte) (m_InitState | 0x02);
							}
							else {
								m_InitState = (byte) (m_InitState & 0xfd);
							}
							if ((initStateOld != m_InitState) && ((m_MonState & 0x01) == 0x01)) {
								m_CSBase.Can29Answer(7, CmdNr, 0x01, m_MonProcID, errorCode, m_InitState);
							}
							m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode);
							return true;
						}
						break;
					}
					case 0x42 : {
						if (CmdClass == 0x18) {
							byte outVal = (byte) ((m_InitState & 0x04) == 0x04 ? 0xff : 0x00);
							m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, outVal);
							return true;
						}
						else if (CmdClass == 0x19) {
							byte initStateOld = m_InitState;
							if (dataBytes[0] > 0) {
								m_InitState = (byte) (m_InitState | 0x04);
							}
							else {
								m_InitState = (byte) (m_InitState & 0xfb);
							}
							if ((initStateOld != m_InitState) && ((m_MonState & 0x01) == 0x01)) {
								m_CSBase.Can29Answer(7, CmdNr, 0x01, m_MonProcID, errorCode, m_InitState);
							}
							m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode);
							return true;
						}
						break;
					}
					case 0x4a : {
						if (CmdClass == 0x18) {
							byte outVal = (byte) ((m_InitState & 0x08) == 0x08 ? 0xff : 0x00);
							m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, outVal);
							return true;
						}
						else if (CmdClass == 0x19) {
							byte initStateOld = m_InitState;
							if (dataBytes[0] > 0) {
								m_InitState = (byte) (m_InitState | 0x08);
							}
							else {
								m_InitState = (byte) (m_InitState & 0xf7);
							}
							if ((initStateOld != m_InitState) && ((m_MonState & 0x01) == 0x01)) {
								m_CSBase.Can29Answer(7, CmdNr, 0x01, m_MonProcID, errorCode, m_InitState);
							}
							m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode);
							return true;
						}
						break;
					}
				}
			}
			return false;
		}
		#endregion
	}
}
