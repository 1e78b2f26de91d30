/*
 * Simulates one motorised stage axis on a CAN-style bus: ProcessCommand accepts a message only
 * when its first data byte equals this axis' id and CmdNr is the stage-axis class, then picks a
 * branch by sub-number to read or write axis, trigger and mapping state and answer through
 * m_CSBase.Can29Answer. Moves run MoveRel or MoveAbs, then StartMove, which lazily creates one
 * background thread, stops any move still running, writes the new target and parameters into
 * shared fields and sets m_MoveStart. MoveAxis on that thread steps m_ActPosition every 100 ms,
 * keeps the status bits and monitoring messages up to date, and in its finally block sends the
 * stored completion and sets m_MoveStopped. StopMove aborts the worker while it is stepping and
 * then waits on MoveThreadIsActive, so every new move and every stop first ends the previous move.
 */
using System;
using System.Threading;
using System.Xml;
using CZCANSRVLib;
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.Simulation
{
	/// <summary>
	/// Holds the whole state of one simulated axis; the command thread and the move thread both
	/// read and write the move fields without locks, and they are ordered only through the two
	/// events and the two flags.
	/// </summary>
	public class MTBSimITKStageAxis : IMTBSimCan29Component
	{
		#region Properties
		/// <summary>
		/// Read without locking, so while a move runs it returns whatever intermediate step the
		/// worker wrote last.
		/// </summary>
		public int ActualPosition
		{
			get { return m_ActPosition; }
		}
		#endregion

		#region Data Members
		/// <summary>
		/// Bus simulation that every answer, completion and status message goes through; the status
		/// bits object and the completion objects also get it.
		/// </summary>
		protected MTBSimBaseCan29 m_CSBase;
		/// <summary>
		/// Parsed from the constructor string; ProcessCommand compares it with dataBytes[0], and
		/// nearly every answer puts it first in its payload.
		/// </summary>
		protected byte m_CanID;
		/// <summary>
		/// Half of the constructor's MaxPos (200000 gives 100000); MoveAbs clamps every target to
		/// it, and the worker sets the upper hardware-limit bit and ends the move when it reaches
		/// it.
		/// </summary>
		public int m_MaxPos;
		/// <summary>
		/// Half of the constructor's MinPos; MoveAbs uses it as the lower clamp for targets, and in
		/// the worker it is the lower counterpart of m_MaxPos.
		/// </summary>
		public int m_MinPos;
		protected int m_TypicalDeviation;
		protected int m_MaxDeviation;
		
		protected string m_Motorization;
		
		/// <summary>
		/// Selects how the worker treats a move: Move is stopped by the software limits and its
		/// completion reports the final position, while the two hardware-stop modes pass the
		/// software limits, store the end position as the matching hardware limit and report that
		/// limit.
		/// </summary>
		public enum MoveMode
		{
			Move,
			MoveToUpperHWStop,
			MoveToLowerHWStop
		}
		/// <summary>
		/// Created on the first StartMove and kept for the life of the object; it runs MoveAxis in
		/// an endless loop, one move per m_MoveStart signal.
		/// </summary>
		protected Thread m_MoveThread;
		/// <summary>
		/// Auto-reset, so each Set in StartMove wakes the waiting worker for one move only;
		/// StartMove writes the move parameters before it sets it.
		/// </summary>
		protected AutoResetEvent m_MoveStart;
		/// <summary>
		/// Set by the worker at the very end of each move, after the completion has been sent and
		/// MoveThreadIsActive cleared; StopMove blocks on it.
		/// </summary>
		protected AutoResetEvent m_MoveStopped;
		/// <summary>
		/// True only while the worker is inside its try block stepping the position; StopMove
		/// aborts the thread only when this is true, so it never aborts a thread that is idle.
		/// </summary>
		protected bool MoveThreadIsMoving;
		/// <summary>
		/// True from StartMove, and again when the worker wakes, until the finally block has sent
		/// the completion; StopMove loops on it, so a caller cannot start a new move until the old
		/// completion is out.
		/// </summary>
		protected bool MoveThreadIsActive;
		/// <summary>
		/// Written by StartMove before it signals the worker and sent by the worker when the move
		/// ends, aborted or not.
		/// </summary>
		protected CompletionAnswer m_MoveThreadCompletion;
		/// <summary>
		/// Written only by the worker during a move (or clamped there); requests for the position,
		/// and answers to refused moves, report this value.
		/// </summary>
		protected int m_ActPosition;
		/// <summary>
		/// Target of the running or last move, copied from m_NewPos when the worker starts; MoveRel
		/// adds its delta to this rather than to the actual position, and a limit stop or abort
		/// sets it to the actual position.
		/// </summary>
		protected int m_TgtPosition;
		/// <summary>
		/// Hand-off slot: StartMove writes the clamped target here and the worker copies it into
		/// m_TgtPosition after waking, so a write to m_TgtPosition never races a running step loop.
		/// </summary>
		protected int m_NewPos;
		/// <summary>
		/// Returned by the velocity request; this class sets it only to zero in the constructor.
		/// </summary>
		protected int m_ActVelocity;
		/// <summary>
		/// Velocity for position and hardware-stop moves, cast to Int32 when passed on; a value
		/// above int.MaxValue turns negative and the worker then steps 1 unit per tick.
		/// </summary>
		protected uint m_TrjVelocity;
		/// <summary>
		/// Stored and echoed by SET_GET_ACCELERATION; the worker's stepping does not read it.
		/// </summary>
		protected uint m_TrjAcceleration;
		/// <summary>
		/// Stored and echoed by SET_GET_SETTLING_TIME; the worker waits a fixed 30 ms at the end of
		/// every move instead of reading it.
		/// </summary>
		protected ushort m_SettlingTime;
		protected byte m_WheelState;
		/// <summary>
		/// The hardware limits are reported by the hardware-stop requests and overwritten with the
		/// end position of a hardware-stop move; the software limits end a normal move and drive
		/// the IsIn*SWLimit bits.
		/// </summary>
		public int m_UpperHWLimit;
		public int m_LowerHWLimit;
		public int m_UpperSWLimit;
		public int m_LowerSWLimit;
		/// <summary>
		/// Bit 0x10 turns status monitoring on; the worker reads the low four bits: 3 or more gives
		/// a message at move start, 1 or 2 gives one per step and one on abort, 4 or more gives one
		/// at move end.
		/// </summary>
		protected byte m_MonitorState;
		protected ushort m_MonitorTIntervall;
		protected byte m_MonitorCanAddress;
		/// <summary>
		/// Held as 0 or 1; plain move commands are refused when it is 1, while the unlocked
		/// variants and both hardware-stop commands are refused when it is not 1.
		/// </summary>
		protected byte m_LockState;
		/// <summary>
		/// Status word answered by GET_AXIS_STATUS; the worker sets and clears its Moving,
		/// direction and limit bits as the position changes.
		/// </summary>
		protected MTBSimITKStageStatusBits m_status;
		/// <summary>
		/// Written by StartMove before it signals the worker; read by the worker both in its step
		/// loop and in its finally block to choose the completion payload.
		/// </summary>
		protected MoveMode m_MoveThreadMode;

		private byte m_CurrentMoveMode;
		/// <summary>
		/// Copied from the velocity argument for each move; the worker moves a tenth of it per 100
		/// ms tick, so a later SET_GET_VELOCITY does not change a move already running.
		/// </summary>
		private int m_CurrentMoveVelocity;

		// Trigger Data
		private byte m_TriggerMode;
		/// <summary>
		/// 100 slots; ADD_TRIGGER_POSITION may write any index, but counting and listing stop at
		/// the first empty slot, so with entries at 0, 1 and 3 the count is 2 and entry 3 is not
		/// listed.
		/// </summary>
		private int[] m_TriggerList;	// frontier is set to int.MinValue
		/// <summary>
		/// Set only by SET_GET_TRIGGER_LIST_POINTER (kept below 100) and reset to 0 when the
		/// trigger list is cleared.
		/// </summary>
		private ushort m_TriggerListPointer;

		/// <summary>
		/// The scan start, step size, step number, index range, step bounds and non-scan limits
		/// below are stored and echoed by their commands; the move worker does not read them.
		/// </summary>
		private int m_TriggerStartPos;
		private int m_TriggerStepSize;
		private ushort m_TriggerNumSteps;
		private ushort m_TriggerStepNumber;
		private byte m_ClosedLoopState;
		private ushort m_TriggerLowerIndex;
		private ushort m_TriggerUpperIndex;
		private ushort m_TriggerMinimumStep;
		private ushort m_TriggerMaximumStep;
		private int m_TriggerLowerLimit;
		private int m_TriggerUpperLimit;

		// m_MappingMode = 0: overall mapping off, m_MappingMode = 1:  overall mapping on
		private byte m_MappingMode;
		// m_MappingOn = 0: mapping off, m_MappingOn = 1: mapping on
		private byte m_MappingOn;

		/// <summary>
		/// Kept in step with m_ZMappingList: both grow together through ADD_MAPPING_POSITION,
		/// entries are appended strictly in index order, and both are cleared together, so one
		/// index addresses one XY/Z pair.
		/// </summary>
		private System.Collections.Generic.List<int> m_XYMappingList; // Contains relative XY axis positions ignoring overlaps
		private System.Collections.Generic.List<int> m_ZMappingList; // Contains relative Z axis positions ignoring overlaps

		/// <summary>
		/// Upper bound on mapping indices (1024); GET_NR_OF_FREE_MAPPINGS answers this value
		/// whatever the lists hold.
		/// </summary>
		private ushort m_MappingListMaxSize;

		// Analog Input/output
		private byte m_AnalogInputState;	// 1->read from input on pos request
		private uint m_AnalogInputRange;	// requested range on pos request

		#endregion //Data Members

		#region Errorcodes
		/// <summary>
		/// Error codes put into the completion payload when a move command meets the wrong lock
		/// state; the axis does not move in that case.
		/// </summary>
		private const Int16 ERR_DEVICE_LOCKED = 20;
		private const Int16 ERR_DEVICE_NOT_LOCKED = 35;
		#endregion Errorcodes

		/// <summary>
		/// the communication simulation
		/// </summary>
		/// <param name="CSBase"></param>
		/// <param name="CanID"></param>
		/// <param name="Motorization"></param>
		/// <param name="MinPos"></param>
		/// <param name="MaxPos"></param>
		/// <param name="TypicalDeviation"></param>
		/// <param name="MaxDeviation"></param>
		public MTBSimITKStageAxis(MTBSimBaseCan29 CSBase, string CanID, string Motorization, int MinPos, int MaxPos, int TypicalDeviation, int MaxDeviation)
		{
			// The constructor only stores settings and builds the idle state; no thread starts
			// until the first move.
			m_CSBase = CSBase;
			// byte.Parse throws when CanID is not a number from 0 to 255, so a bad id fails at
			// construction rather than at the first command.
			m_CanID = byte.Parse(CanID);
			m_Motorization = Motorization;
			// Integer division truncates toward zero: MaxPos 7 gives 3 and MinPos -7 gives -3, so
			// the usable range is symmetric when the inputs are.
			m_MaxPos = MaxPos / 2;
			m_MinPos = MinPos / 2;
			m_TypicalDeviation = TypicalDeviation;
			m_MaxDeviation = MaxDeviation;

			m_ActPosition = 0;
			m_TgtPosition = 0;
			m_ActVelocity = 0;
			// With the worker moving a tenth of the velocity per 100 ms tick, this default moves
			// 10000000 units per tick.
			m_TrjVelocity = 100000000;
			m_TrjAcceleration = 100000000;
			m_SettlingTime = 100;
			// Defaults of plus and minus 1000000000 leave the software limits outside the travel
			// range unless MaxPos or MinPos is beyond them.
			m_UpperHWLimit = 1000000000;
			m_LowerHWLimit = -1000000000;
			m_UpperSWLimit = 1000000000;
			m_LowerSWLimit = -1000000000;

			m_MonitorState = 0;
			m_MonitorTIntervall = 0;
			m_MonitorCanAddress = 0;

			m_WheelState = 1;

			m_AnalogInputState = 1;
			m_AnalogInputRange = 500000;

			m_LockState = 0;
			m_ClosedLoopState = 0;

			// The axis starts with these four bits set and every limit bit clear; monitoring stays
			// off until AUTO_MONITORING_ON_OFF sets bit 0x10.
			m_status = new MTBSimITKStageStatusBits(m_CSBase, m_CanID,
				MTBSimITKStageStatusBits.ITKStageStatus.Initialized
				| MTBSimITKStageStatusBits.ITKStageStatus.MotorPowerOn
				| MTBSimITKStageStatusBits.ITKStageStatus.DriverEnabled
				| MTBSimITKStageStatusBits.ITKStageStatus.TriggerEnabled,
				CanClass.ITK_STAGE_AXIS);
			m_status.DoMonitoring = false;

			// Unsignalled, so the worker thread blocks on it until the first StartMove sets it.
			m_MoveStart = new AutoResetEvent(false);
			// Created unsignalled; the worker signals it once a move has been reported, and
			// StopMove only waits while a move is active.
			m_MoveStopped = new AutoResetEvent(false);
			// Both false, so the StopMove inside the first StartMove neither aborts nor waits.
			MoveThreadIsMoving = false;
			MoveThreadIsActive = false;

			m_MoveThread = null;

			m_TriggerMode = 0;  // Meaning unknown --> taken from DLL
			// Every slot starts empty, so the defined-trigger count starts at 0.
			m_TriggerList = new int[100];
			for (int i = 0; i < m_TriggerList.Length; i++)
			{
				m_TriggerList[i] = int.MinValue;
			}
			m_TriggerListPointer = 0; // Start reading at the beginning of the list

			m_TriggerStartPos = 0;
			m_TriggerStepSize = 0;
			m_TriggerNumSteps = 0;
			m_TriggerStepNumber = 0;

			m_TriggerLowerIndex = 0;
			m_TriggerUpperIndex = 0;
			m_TriggerMinimumStep = 0;
			m_TriggerMaximumStep = 0;

			m_TriggerLowerLimit = 0;
			m_TriggerUpperLimit = 0;

			m_MappingMode = 0;
			m_MappingOn = 0;
			m_XYMappingList = new System.Collections.Generic.List<int>();// Contains relative XY axis positions ignoring overlaps
			m_ZMappingList = new System.Collections.Generic.List<int>();// Contains relative Z axis positions ignoring overlaps
			// Limit for the mapping index, checked in ADD_MAPPING_POSITION before an entry is
			// appended.
			m_MappingListMaxSize = 1024;
		}

		#region IMTBSimCan29Component Member

		public void LocksChanged(object locks)
		{
			// no action to do
		}

		#endregion

		#region IMTBSimComponent Members

		public void Dispose()
		{
			// no action to do
		}

		public void InitFromXML(XmlNode node)
		{
			// no action to do
		}

		public void StartSimulation()
		{
			// no action to do
		}

		#endregion

		/// <summary>
		/// process a can command
		/// </summary>
		/// <param name="DestAddr"></param>
		/// <param name="SourceAddr"></param>
		/// <param name="CmdClass"></param>
		/// <param name="CmdNr"></param>
		/// <param name="cmdSubNr"></param>
		/// <param name="procID"></param>
		/// <param name="dataBytes"></param>
		/// <returns>true, if command is processed</returns>
		public virtual bool ProcessCommand(Int16 DestAddr, Int16 SourceAddr, Int16 CmdClass, Int16 CmdNr, Int16 cmdSubNr, Int16 procID, byte[] dataBytes)
		{

			// Too-short input is not handled, so the caller may offer it to another component;
			// dataBytes[0] must exist because it carries the target id.
			if (dataBytes == null || dataBytes.Length == 0)
				return false;

			// Stays success unless a branch replaces it with a lock or range error just before
			// answering.
			Int16 errCode = MTBConst.CAN29_SUCCESS;

			// CmdNr carries the device class here while CmdClass carries the message kind
			// (command, request, request-and-wait or the literal 21); a mismatch in either ends in
			// return false.
			if ((dataBytes[0] == m_CanID) && (CmdNr == CanClass.ITK_STAGE_AXIS))
			{
				// Most branches follow one pattern: command and request-and-wait write, only
				// request-and-wait gets a completion, and a request reads back with answer kind 8;
				// a message kind a branch does not accept reaches break and then return false.
				switch (cmdSubNr)
				{
					case CanClasses.CAN_GET_VERSIONS:
						{
							// The completion for this sub-number carries the current position and
							// errCode; a plain command gets no answer.
							if (CmdClass == CanClasses.ECAN_COMMAND || CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
							{
								if (CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
									m_CSBase.Can29Answer(CanClasses.ECAN_COMPLETION, CmdNr, cmdSubNr, procID, 0,
														new object[3] { m_CanID, m_ActPosition, errCode });
								return true;
							}
							break;
						}

							// Stop_Axis_Move --> tested ok
					case CanClasses.STOP_AXIS_MOVE:
						{
							// StopMove blocks the calling thread until the running move has ended;
							// a plain command passes a parameterless completion, while
							// request-and-wait gets one that StopMove sends with the final
							// position.
							if (CmdClass == CanClasses.ECAN_COMMAND)
							{
								StopMove(new CompletionAnswer());
								return true;
							}
							else if (CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
							{
								CompletionAnswer completion = new CompletionAnswer(m_CSBase,
																CanClass.ITK_STAGE_AXIS, m_CanID, CanClasses.ECAN_COMPLETION, cmdSubNr, procID);
								StopMove(completion);
								return true;
							}
							break;
						}
						// Get_Axis_Status --> tested ok
					case CanClasses.GET_AXIS_STATUS:
						{
							if (CmdClass == CanClasses.ECAN_REQUEST)
							{
								// The status word comes from m_status and reflects the bits the
								// worker last set.
								m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, 0,
															new object[3] { m_CanID, m_status.GetStatus(), errCode });
								return true;
							}
							break;
						}
						// Move to a specified position
					case CanClasses.MOVE_AXIS_TO:
						{
							if (CmdClass == CanClasses.ECAN_COMMAND || CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
							{
								// Payload layout: byte 1 is the move mode, bytes 2 onward the
								// target read by ConvertCan29Long.
								byte moveMode = (byte)dataBytes[1];
								int pos = (int)MTBTool.ConvertCan29Long(dataBytes, 2);
								// A locked axis refuses the move; request-and-wait still gets a
								// completion, carrying the unchanged actual position and
								// ERR_DEVICE_LOCKED.
								if (m_LockState == 1)
								{
									errCode = ERR_DEVICE_LOCKED;
									if (CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
									{
										m_CSBase.Can29Answer(CanClasses.ECAN_COMPLETION, CmdNr,
															 cmdSubNr, procID, 0,
															 new object[4] { m_CanID, moveMode, m_ActPosition, errCode });
                                    }
									return true;
								}
								// Returns once the worker is signalled; for request-and-wait the
								// completion is sent later by the worker when the move ends or is
								// aborted.
								MoveAbs(pos, moveMode, (Int32)m_TrjVelocity, CmdClass, cmdSubNr, procID, MoveMode.Move, dataBytes);
								return true;
							}
							else if (CmdClass == CanClasses.ECAN_REQUEST)
							{
								// The request reports the actual position, which during a move
								// differs from the target.
								m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, 0,
													new object[3] { m_CanID, m_ActPosition, errCode });
								return true;
							}
							break;
						}
						// Move Unlocked to a specified position
					case CanClasses.MOVE_AXIS_TO_UNLOCKED:
						{
							if (CmdClass == CanClasses.ECAN_COMMAND || CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
							{
								byte moveMode = (byte)dataBytes[1];
								int pos = (int)MTBTool.ConvertCan29Long(dataBytes, 2);
								// Inverse of the check above: this variant moves only while the
								// axis is locked and answers ERR_DEVICE_NOT_LOCKED otherwise.
								if (m_LockState != 1)
								{
									errCode = ERR_DEVICE_NOT_LOCKED;
									if (CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
									{
										m_CSBase.Can29Answer(CanClasses.ECAN_COMPLETION, CmdNr,
															 cmdSubNr, procID, 0,
															 new object[3] { m_CanID, m_ActPosition, errCode });
									}
									return true;
								}
								MoveAbs(pos, moveMode, (Int32)m_TrjVelocity, CmdClass, cmdSubNr, procID, MoveMode.Move, dataBytes);
								return true;
							}
							break;
						}
						// Move to with relative distance
					case CanClasses.MOVE_AXIS_BY:
						{
							if (CmdClass == CanClasses.ECAN_COMMAND || CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
							{
								byte moveMode = (byte)dataBytes[1];
								// The signed distance is added to the last target in MoveRel, not
								// to the actual position.
								int delta = (int)MTBTool.ConvertCan29Long(dataBytes, 2);
								if (m_LockState == 1)
								{
									errCode = ERR_DEVICE_LOCKED;
									if (CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
									{
										m_CSBase.Can29Answer(CanClasses.ECAN_COMPLETION, CmdNr,
															 cmdSubNr, procID, 0,
															 new object[4] { m_CanID, moveMode, m_ActPosition, errCode });
									}
									return true;
								}
								// Same path as the absolute move after the target has been
								// computed, so the result is clamped to m_MinPos..m_MaxPos as
								// well.
								MoveRel(delta, moveMode, (Int32)m_TrjVelocity, CmdClass, cmdSubNr, procID, MoveMode.Move, dataBytes);
								return true;
							}
							break;
						}
						// Move Unlocked to with relative distance
					case CanClasses.MOVE_AXIS_BY_UNLOCKED:
						{
							if (CmdClass == CanClasses.ECAN_COMMAND || CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
							{
								byte moveMode = (byte)dataBytes[1];
								int delta = (int)MTBTool.ConvertCan29Long(dataBytes, 2);
								if (m_LockState != 1)
								{
									errCode = ERR_DEVICE_NOT_LOCKED;
									if (CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
									{
										m_CSBase.Can29Answer(CanClasses.ECAN_COMPLETION, CmdNr,
															 cmdSubNr, procID, 0,
															 new object[4] { m_CanID, moveMode, m_ActPosition, errCode });
									}
									return true;
								}
								MoveRel(delta, moveMode, (Int32)m_TrjVelocity, CmdClass, cmdSubNr, procID, MoveMode.Move, dataBytes);
								return true;
							}
							break;
						}
						// move with velocity --> tested ok
					case CanClasses.MOVE_AXIS_WITH_VELOCITY:
						{
							if (CmdClass == CanClasses.ECAN_COMMAND || CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
							{
								byte moveMode = (byte)dataBytes[1];
								// The sign selects the direction: positive drives toward m_MaxPos
								// at vel, negative toward m_MinPos at -vel, zero stops; for
								// example -5000 moves down 500 units per tick.
								int vel = (int)MTBTool.ConvertCan29Long(dataBytes, 2);

								// When locked, only errCode changes; the request-and-wait
								// completion below is still sent and echoes vel.
								if (m_LockState == 1)
								{
									errCode = ERR_DEVICE_LOCKED;
								}
								else
								{
									// ECAN_COMMAND is passed so MoveAbs builds no completion for
									// the move; the completion below is sent at once, before the
									// axis has moved.
									if (vel > 0)
										MoveAbs(m_MaxPos, 0, vel, CanClasses.ECAN_COMMAND, cmdSubNr, procID, MoveMode.Move, dataBytes);
									else if (vel < 0)
										MoveAbs(m_MinPos, 0, -vel, CanClasses.ECAN_COMMAND, cmdSubNr, procID, MoveMode.Move, dataBytes);
									else //(vel == 0)
										StopMove(new CompletionAnswer());
								}
								if (CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
								{
									m_CSBase.Can29Answer(CanClasses.ECAN_COMPLETION, CmdNr,
														 cmdSubNr, procID, 0,
														 new object[3] { m_CanID, vel, errCode });
								}
								return true;
							}
							else if (CmdClass == CanClasses.ECAN_REQUEST)
							{
								// The request answers m_ActVelocity, not the velocity of a running
								// move.
								m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, 0,
													new object[3] { m_CanID, m_ActVelocity, errCode });
								return true;
							}
							break;
						}
						// Move Unlocked with velocity
					case CanClasses.MOVE_AXIS_WITH_VELOCITY_UNLOCKED:
						{
							if (CmdClass == CanClasses.ECAN_COMMAND || CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
							{
								byte moveMode = (byte)dataBytes[1];
								int vel = (int)MTBTool.ConvertCan29Long(dataBytes, 2);

								if (m_LockState != 1)
								{
									errCode = ERR_DEVICE_NOT_LOCKED;
								}
								else
								{
									// Same direction rule as the locked variant above: positive
									// vel drives toward m_MaxPos, negative toward m_MinPos at
									// -vel, zero stops.
									if (vel > 0)
										MoveAbs(m_MaxPos, 0, vel, CanClasses.ECAN_COMMAND, cmdSubNr, procID, MoveMode.Move, dataBytes);
									else if (vel < 0)
										MoveAbs(m_MinPos, 0, -vel, CanClasses.ECAN_COMMAND, cmdSubNr, procID, MoveMode.Move, dataBytes);
									else //(vel == 0)
										StopMove(new CompletionAnswer());
								}

								if (CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
								{
									m_CSBase.Can29Answer(CanClasses.ECAN_COMPLETION, CmdNr,
														 cmdSubNr, procID, 0,
														 new object[3] { m_CanID, vel, errCode });
								}
								return true;
							}
							break;
						}
					// Move to Upper HW Stop
					case CanClasses.MOVE_TO_UPPER_HW_STOP:
						{
							if (CmdClass == CanClasses.ECAN_COMMAND || CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
							{
								// Hardware-stop moves require the axis to be locked; a refusal
								// echoes the stored upper hardware limit, not the position.
								if (m_LockState != 1)
								{
									errCode = ERR_DEVICE_NOT_LOCKED;
									if (CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
									{
										m_CSBase.Can29Answer(CanClasses.ECAN_COMPLETION, CmdNr,
															 cmdSubNr, procID, 0,
															 new object[4] { m_CanID, (byte)0, m_UpperHWLimit, errCode });
									}
									return true;
								}
								// With the target at m_MaxPos and MoveToUpperHWStop mode, the
								// worker ignores the upper software limit and ends at m_MaxPos,
								// then stores that as m_UpperHWLimit and sets UpperHWStopFound.
								MoveAbs(m_MaxPos, 0, (Int32)m_TrjVelocity, CmdClass, cmdSubNr, procID, MoveMode.MoveToUpperHWStop, dataBytes);
								return true;
							}
							else if (CmdClass == CanClasses.ECAN_REQUEST)
							{
								// Reports the stored limit, which stays at its default until a
								// hardware-stop move has finished.
								m_CSBase.Can29Answer(8, CmdNr,
														cmdSubNr, procID, 0,
														new object[3] { m_CanID, m_UpperHWLimit, errCode });
								return true;
							}
							break;
						}
					// Move to Lower HW Stop
					case CanClasses.MOVE_TO_LOWER_HW_STOP:
						{
							if (CmdClass == CanClasses.ECAN_COMMAND || CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
							{
								if (m_LockState != 1)
								{
									errCode = ERR_DEVICE_NOT_LOCKED;
									if (CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
									{
										m_CSBase.Can29Answer(CanClasses.ECAN_COMPLETION, CmdNr,
															 cmdSubNr, procID, 0,
															 new object[4] { m_CanID, (byte)0, m_LowerHWLimit, errCode });
									}
									return true;
								}
								// Mirror of the upper case: the move ends at m_MinPos, which the
								// worker stores as m_LowerHWLimit.
								MoveAbs(m_MinPos, 0, (Int32)m_TrjVelocity, CmdClass, cmdSubNr, procID, MoveMode.MoveToLowerHWStop, dataBytes);
								return true;
							}
							else if (CmdClass == CanClasses.ECAN_REQUEST)
							{
								m_CSBase.Can29Answer(8, CmdNr,
														cmdSubNr, procID, 0,
														new object[3] { m_CanID, m_LowerHWLimit, errCode });
								return true;
							}
							break;
						}
					// Set/Get Upper SW limit --> tested ok
					case CanClasses.SET_GET_UPPER_SW_LIMIT:
						{
							if (CmdClass == CanClasses.ECAN_COMMAND || CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
							{
								// The new limit is not checked against the lower limit or the
								// position; the worker applies it from its next step, including
								// during a move already running.
								m_UpperSWLimit = MTBTool.ConvertCan29Long(dataBytes, 1);
								if (CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
								{
									m_CSBase.Can29Answer(CanClasses.ECAN_COMPLETION, CmdNr,
														 cmdSubNr, procID, 0,
														 new object[3] { m_CanID, m_UpperSWLimit, errCode });
								}
								return true;
							}
							else if (CmdClass == CanClasses.ECAN_REQUEST)
							{
								m_CSBase.Can29Answer(8, CmdNr,
														cmdSubNr, procID, 0,
														new object[3] { m_CanID, m_UpperSWLimit, errCode });
								return true;
							}
							break;
						}
					// Set/Get Lower SW limit --> tested ok
					case CanClasses.SET_GET_LOWER_SW_LIMIT:
						{
							if (CmdClass == CanClasses.ECAN_COMMAND || CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
							{
								// Same as the upper limit: the worker applies the new value from
								// its next step, and stepping down to or below it ends a normal
								// move.
								m_LowerSWLimit = MTBTool.ConvertCan29Long(dataBytes, 1);
								if (CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
								{
									m_CSBase.Can29Answer(CanClasses.ECAN_COMPLETION, CmdNr,
														 cmdSubNr, procID, 0,
														 new object[3] { m_CanID, m_LowerSWLimit, errCode });
								}
								return true;
							}
							else if (CmdClass == CanClasses.ECAN_REQUEST)
							{
								m_CSBase.Can29Answer(8, CmdNr,
														cmdSubNr, procID, 0,
														new object[3] { m_CanID, m_LowerSWLimit, errCode });
								return true;
							}
							break;
						}
					// Auto Monitoring On/Off -->  Tested in MTBKnobtest
					case CanClasses.AUTO_MONITORING_ON_OFF:
						{
							if (CmdClass == CanClasses.ECAN_COMMAND || CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
							{
								// Payload layout: byte 1 state, bytes 2 and 3 the interval, byte 4
								// the address; interval and address are stored and echoed only.
								m_MonitorState = (byte)dataBytes[1];
								m_MonitorTIntervall = MTBTool.ConvertCan29UShort(dataBytes, 2);
								m_MonitorCanAddress = (byte)dataBytes[4];

								// Bit 0x10 switches the status object's monitoring; the low four
								// bits are read separately by the worker to choose its position
								// messages.
								m_status.DoMonitoring = ((m_MonitorState & 0x10) > 0);

								if (CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
								{
									m_CSBase.Can29Answer(CanClasses.ECAN_COMPLETION, CmdNr,
														 cmdSubNr, procID, 0,
														 new object[5] {m_CanID,
																		m_MonitorState,
																		m_MonitorTIntervall,
																		m_MonitorCanAddress,
																		errCode
																	   });
								}
								return true;
							}
							else if (CmdClass == CanClasses.ECAN_REQUEST)
							{
								m_CSBase.Can29Answer(8, CmdNr,
														cmdSubNr, procID, 0,
														new object[5] {m_CanID,
																		m_MonitorState,
																		m_MonitorTIntervall,
																		m_MonitorCanAddress,
																		errCode
																		});
								return true;
							}
							break;
						}
					// Lock/Unlock Axis  --> Tested in MTBKnobtest
					case CanClasses.LOCK_UNLOCK_AXIS:
						{
							if (CmdClass == CanClasses.ECAN_COMMAND || CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
							{
								// Any nonzero byte locks, so the stored value is only ever 0 or 1.
								m_LockState = (dataBytes[1] == 0) ? (byte)0 : (byte)1;
								if (CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
								{
									m_CSBase.Can29Answer(CanClasses.ECAN_COMPLETION, CmdNr,
														 cmdSubNr, procID, 0,
														 new object[3] { m_CanID, m_LockState, errCode });
								}
								return true;
							}
							else if (CmdClass == CanClasses.ECAN_REQUEST)
							{
								m_CSBase.Can29Answer(8, CmdNr,
														cmdSubNr, procID, 0,
														new object[3] { m_CanID, m_LockState, errCode });
								return true;
							}
							break;
						}
					// Set/Get Velocity
					case CanClasses.SET_GET_VELOCITY:
						{
							if (CmdClass == CanClasses.ECAN_COMMAND || CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
							{
								// Takes effect for the next move; a running move keeps the
								// velocity copied into m_CurrentMoveVelocity when it started.
								m_TrjVelocity = MTBTool.ConvertCan29ULong(dataBytes, 1);
								if (CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
								{
									m_CSBase.Can29Answer(CanClasses.ECAN_COMPLETION, CmdNr,
														 cmdSubNr, procID, 0,
														 new object[3] { m_CanID, m_TrjVelocity, errCode});
								}
								return true;
							}
							else if (CmdClass == CanClasses.ECAN_REQUEST)
							{
								m_CSBase.Can29Answer(8, CmdNr,
														cmdSubNr, procID, 0,
														new object[3] { m_CanID, m_TrjVelocity, errCode });
								return true;
							}
							break;
						}
					// Set/Get Acceleration
					case CanClasses.SET_GET_ACCELERATION:
						{
							if (CmdClass == CanClasses.ECAN_COMMAND || CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
							{
								m_TrjAcceleration = MTBTool.ConvertCan29ULong(dataBytes, 1);
								if (CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
								{
									m_CSBase.Can29Answer(CanClasses.ECAN_COMPLETION, CmdNr,
														 cmdSubNr, procID, 0,
														 new object[3] { m_CanID, m_TrjAcceleration, errCode});
								}
								return true;
							}
							else if (CmdClass == CanClasses.ECAN_REQUEST)
							{
								m_CSBase.Can29Answer(8, CmdNr,
														cmdSubNr, procID, 0,
														new object[3] { m_CanID, m_TrjAcceleration, errCode });
								return true;
							}
							break;
						}
					// Set/Get settling time  --> Tested ok in MTBKnobtest
					case CanClasses.SET_GET_SETTLING_TIME:
						{
							if (CmdClass == CanClasses.ECAN_COMMAND || CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
							{
								// Stored and echoed; the worker's end delay does not use it.
								m_SettlingTime = MTBTool.ConvertCan29UShort(dataBytes, 1);
								if (CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
								{
									m_CSBase.Can29Answer(CanClasses.ECAN_COMPLETION, CmdNr,
														 cmdSubNr, procID, 0,
														 new object[3] { m_CanID, m_SettlingTime, errCode });
								}
								return true;
							}
							else if (CmdClass == CanClasses.ECAN_REQUEST)
							{
								m_CSBase.Can29Answer(8, CmdNr,
														cmdSubNr, procID, 0,
														new object[3] { m_CanID, m_SettlingTime, errCode });
								return true;
							}
							break;
						}
					// Set Wheel State
					case CanClasses.SET_WHEEL_STATUS:
						{
							if (CmdClass == CanClasses.ECAN_COMMAND || CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
							{
								// Stored and echoed; the worker does not read the wheel state.
								m_WheelState = (byte)dataBytes[1];
								if (CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
								{
									m_CSBase.Can29Answer(CanClasses.ECAN_COMPLETION, CmdNr,
														 cmdSubNr, procID, 0,
														 new object[3] { m_CanID, m_WheelState, errCode });
								}
								return true;
							}
							else if (CmdClass == CanClasses.ECAN_REQUEST)
							{
								m_CSBase.Can29Answer(8, CmdNr,
														cmdSubNr, procID, 0,
														new object[3] { m_CanID, m_WheelState, errCode });
								return true;
							}
							break;
						}
					// Set Trigger mode
					// Acc to documentation (MTBLongTravelZ16.c) CmdClass 25 is expected for this command but True Cam sends CmdClass ECAN_COMMAND (27) once in a while
					case CanClasses.SET_SCANNER_MODE:
						{
							if (CmdClass == CanClasses.ECAN_COMMAND || CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
							{
								// A status message with procID 0 goes out only when the mode
								// actually changes, and before the completion.
								byte newTriggerMode = dataBytes[1];
								if (newTriggerMode != m_TriggerMode)
								{
									m_TriggerMode = newTriggerMode;
									// inform status listeners
									m_CSBase.Can29Answer(CanClasses.ECAN_STATUS, CmdNr, cmdSubNr, 0, 0,
														new object[] { m_CanID, m_TriggerMode });
								}
								if (CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
								{
									m_CSBase.Can29Answer(CanClasses.ECAN_COMPLETION, CmdNr,
														 cmdSubNr, procID, errCode,
														 new object[2] { m_CanID, m_TriggerMode });
								}
								return true;
							}
							else if (CmdClass == CanClasses.ECAN_REQUEST)
							{
								m_CSBase.Can29Answer(8, CmdNr,
														cmdSubNr, procID, errCode,
														new object[2] { m_CanID, m_TriggerMode });
								return true;
							}
							break;
						}
					// Add Trigger Position
					case CanClasses.ADD_TRIGGER_POSITION:
						{
							if (CmdClass == CanClasses.ECAN_COMMAND || CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
							{
								// Payload layout: index in bytes 1 and 2, position in bytes 3 to
								// 6; an index of 100 or more sets ERR_PARAMETER_OUT_OF_RANGE,
								// leaves the list unchanged, and the completion still echoes both
								// values.
								ushort index = MTBTool.ConvertCan29UShort(dataBytes, 1);
								Int32 position = MTBTool.ConvertCan29Long(dataBytes, 3);

								if (index < m_TriggerList.Length)
								{
									// Writing int.MinValue here empties the slot and so cuts off
									// counting and listing at this index.
									m_TriggerList[index] = position;
								}
								else
									errCode = MTBSimConst.ERR_PARAMETER_OUT_OF_RANGE;

								if (CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
								{
									m_CSBase.Can29Answer(CanClasses.ECAN_COMPLETION, CmdNr,
														 cmdSubNr, procID, errCode,
														 new object[3] { m_CanID, index, position });
								}
								return true;
							}
							else if (CmdClass == CanClasses.ECAN_REQUEST)
							{
								// Get trigger position on index
								ushort index = MTBTool.ConvertCan29UShort(dataBytes, 1);
								// An index beyond the list answers int.MinValue, the same value as
								// an empty slot.
								Int32 position;
								if (index < m_TriggerList.Length)
									position = m_TriggerList[index];
								else
									position = int.MinValue;
								m_CSBase.Can29Answer(8, CmdNr,
													cmdSubNr, procID, errCode,
													new object[3] { m_CanID, index, position });
								return true;
							}
							break;
						}
					// Get all trigger positions
					case CanClasses.GET_ALL_TRIGGER_POSITIONS:
						{
							// For message kind 21, one multiple-answer per filled slot is sent
							// from index 0 up to the first empty slot, then a completion with the
							// count; slots 0 and 1 filled give two answers and a completion with
							// 2.
							if (CmdClass == 21)
							{
								ushort Index;
								for (Index = 0; (Index < m_TriggerList.Length) && (m_TriggerList[Index] != int.MinValue); Index++)
								{
									m_CSBase.Can29Answer(CanClasses.ECAN_MULTIPLEANSWER, CmdNr,
														cmdSubNr, procID, errCode,
														new object[3] { m_CanID, Index, m_TriggerList[Index] });
								}
								m_CSBase.Can29Answer(CanClasses.ECAN_COMPLETION, CmdNr,
													 	cmdSubNr, procID, errCode,
													 	new object[2] { m_CanID, Index });
								return true;
							}
							break;
						}
					// Clear all Trigger Positions
					case CanClasses.CLEAR_TRIGGER_POSITIONS:
						{
							if (CmdClass == CanClasses.ECAN_COMMAND || CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
							{
								// Every slot is marked empty and the pointer goes back to 0.
								for (int i = 0; i < m_TriggerList.Length; i++)
								{
									m_TriggerList[i] = int.MinValue;
								}
								m_TriggerListPointer = 0;

								if (CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
								{
									m_CSBase.Can29Answer(CanClasses.ECAN_COMPLETION, CmdNr,
														 cmdSubNr, procID, errCode,
														 new object[1] { m_CanID });
								}
								return true;
							}
							break;
						}
					// Get Number of Defined Trigger Positions
					case CanClasses.GET_NR_OF_DEFINED_TRIGGERS:
						{
							if (CmdClass == CanClasses.ECAN_REQUEST)
							{
								ushort i;
								// The loop ends at the first empty slot, so the answer is that
								// index, or 100 when every slot is filled.
								for (i = 0; i < m_TriggerList.Length; i++)
								{
									if (m_TriggerList[i] == int.MinValue)
										break;

								}
								m_CSBase.Can29Answer(8, CmdNr,
																		cmdSubNr, procID, errCode,
																		new object[2] { m_CanID, i });
								return true;
							}
							break;
						}
					// Get Number of Free Trigger Positions
					case CanClasses.GET_NR_OF_FREE_TRIGGERS:
						{
							if (CmdClass == CanClasses.ECAN_REQUEST)
							{
								// Answers the full list length of 100 whatever the filled slots
								// are.
								m_CSBase.Can29Answer(8, CmdNr,
																		cmdSubNr, procID, errCode,
																		new object[2] { m_CanID, (ushort)m_TriggerList.Length });
								return true;
							}
							break;
						}
					// Set/Get Trigger List Pointer
					case CanClasses.SET_GET_TRIGGER_LIST_POINTER:
						{
							if (CmdClass == CanClasses.ECAN_COMMAND || CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
							{
								// Set trigger list pointer to index
								ushort index = MTBTool.ConvertCan29UShort(dataBytes, 1);
								// An index of 100 or more leaves the pointer unchanged and sets
								// ERR_PARAMETER_OUT_OF_RANGE; the completion then echoes the old
								// pointer.
								if (index < m_TriggerList.Length)
									m_TriggerListPointer = index;
								else
									errCode = MTBSimConst.ERR_PARAMETER_OUT_OF_RANGE;

								if (CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
								{
									m_CSBase.Can29Answer(CanClasses.ECAN_COMPLETION, CmdNr,
														 cmdSubNr, procID, errCode,
														 new object[2] { m_CanID, m_TriggerListPointer });
								}
								return true;
							}
							else if (CmdClass == CanClasses.ECAN_REQUEST)
							{
								// Get trigger list pointer
								m_CSBase.Can29Answer(8, CmdNr,
										cmdSubNr, procID, errCode,
										new object[2] { m_CanID, m_TriggerListPointer });
								return true;
							}
							break;
						}
					// Sets the Start Position for Scanning
					case CanClasses.SET_SCANNING_START_POSITION:
						{
							if (CmdClass == CanClasses.ECAN_COMMAND || CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
							{
								// Payload layout: start position bytes 1 to 4, step size bytes 5
								// to 8, number of steps bytes 9 and 10.
								m_TriggerStartPos = MTBTool.ConvertCan29Long(dataBytes, 1);
								m_TriggerStepSize = MTBTool.ConvertCan29Long(dataBytes, 5);
								m_TriggerNumSteps = MTBTool.ConvertCan29UShort(dataBytes, 9);

								if (CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
								{
									m_CSBase.Can29Answer(CanClasses.ECAN_COMPLETION, CmdNr,
														 cmdSubNr, procID, errCode,
														 new object[4] { m_CanID, m_TriggerStartPos, m_TriggerStepSize, m_TriggerNumSteps });
								}
								return true;
							}
							else if (CmdClass == CanClasses.ECAN_REQUEST)
							{
								m_CSBase.Can29Answer(8, CmdNr,
														cmdSubNr, procID, errCode,
														new object[4] { m_CanID, m_TriggerStartPos, m_TriggerStepSize, m_TriggerNumSteps });
								return true;
							}
							break;
						}
					// Set/Get Step Number
					case CanClasses.SET_GET_STEP_NUMBER:
						{
							if (CmdClass == CanClasses.ECAN_COMMAND || CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
							{
								m_TriggerStepNumber = MTBTool.ConvertCan29UShort(dataBytes, 1);

								if (CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
								{
									m_CSBase.Can29Answer(CanClasses.ECAN_COMPLETION, CmdNr,
														 cmdSubNr, procID, errCode,
														 new object[2] { m_CanID, m_TriggerStepNumber });
								}
								return true;
							}
							else if (CmdClass == CanClasses.ECAN_REQUEST)
							{
								m_CSBase.Can29Answer(8, CmdNr,
														cmdSubNr, procID, errCode,
														new object[2] { m_CanID, m_TriggerStepNumber });
								return true;
							}
							break;
						}
					// The index range in which the given range is auto scanned
					case CanClasses.SET_GET_INDEX_RANGE:
						{
							if (CmdClass == CanClasses.ECAN_COMMAND || CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
							{
								// Lower index in bytes 1 and 2, upper in bytes 3 and 4; the order
								// of the two is not checked.
								m_TriggerLowerIndex = MTBTool.ConvertCan29UShort(dataBytes, 1);
								m_TriggerUpperIndex = MTBTool.ConvertCan29UShort(dataBytes, 3);

								if (CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
								{
									m_CSBase.Can29Answer(CanClasses.ECAN_COMPLETION, CmdNr,
														 cmdSubNr, procID, errCode,
														 new object[3] { m_CanID, m_TriggerLowerIndex, m_TriggerUpperIndex });
								}
								return true;
							}
							else if (CmdClass == CanClasses.ECAN_REQUEST)
							{
								m_CSBase.Can29Answer(8, CmdNr,
														cmdSubNr, procID, errCode,
														new object[3] { m_CanID, m_TriggerLowerIndex, m_TriggerUpperIndex });
								return true;
							}
							break;
						}

					// Minimum/maximum value between added trigger positions 
					case CanClasses.SET_GET_MINMAX_STEP_SIZE:
						{
							if (CmdClass == CanClasses.ECAN_COMMAND || CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
							{
								// Minimum in bytes 1 and 2, maximum in bytes 3 and 4, stored
								// without checking their order.
								m_TriggerMinimumStep = MTBTool.ConvertCan29UShort(dataBytes, 1);
								m_TriggerMaximumStep = MTBTool.ConvertCan29UShort(dataBytes, 3);

								if (CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
								{
									m_CSBase.Can29Answer(CanClasses.ECAN_COMPLETION, CmdNr,
														 cmdSubNr, procID, errCode,
														 new object[3] { m_CanID, m_TriggerMinimumStep, m_TriggerMaximumStep });
								}
								return true;
							}
							else if (CmdClass == CanClasses.ECAN_REQUEST)
							{
								m_CSBase.Can29Answer(8, CmdNr,
														cmdSubNr, procID, errCode,
														new object[3] { m_CanID, m_TriggerMinimumStep, m_TriggerMaximumStep });
								return true;
							}
							break;
						}
					// Parasitic coordinate values which are sent as TRG before the first position on any 1D scan
					case CanClasses.SET_GET_NON_SCAN_INDEX_RANGE:
						{
							if (CmdClass == CanClasses.ECAN_COMMAND || CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
							{
								// Two signed values, bytes 1 to 4 and 5 to 8, stored and echoed
								// only.
								m_TriggerLowerLimit = MTBTool.ConvertCan29Long(dataBytes, 1);
								m_TriggerUpperLimit = MTBTool.ConvertCan29Long(dataBytes, 5);

								if (CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
								{
									m_CSBase.Can29Answer(CanClasses.ECAN_COMPLETION, CmdNr,
														 cmdSubNr, procID, errCode,
														 new object[3] { m_CanID, m_TriggerLowerLimit, m_TriggerUpperLimit });
								}
								return true;
							}
							else if (CmdClass == CanClasses.ECAN_REQUEST)
							{
								m_CSBase.Can29Answer(8, CmdNr,
														cmdSubNr, procID, errCode,
														new object[3] { m_CanID, m_TriggerLowerLimit, m_TriggerUpperLimit });
								return true;
							}
							break;
						}
					// Set Closed Loop/open Loop mode
					case CanClasses.SET_GET_CLOSED_LOOP_ON_OFF:
						{
							if (CmdClass == CanClasses.ECAN_COMMAND || CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
							{
								// Any byte is accepted and echoed as it is; the move worker does
								// not read it.
								m_ClosedLoopState = (byte)dataBytes[1];
								if (CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
								{
									m_CSBase.Can29Answer(CanClasses.ECAN_COMPLETION, CmdNr,
														 cmdSubNr, procID, errCode,
														 new object[2] { m_CanID, m_ClosedLoopState });
								}
								return true;
							}
							else if (CmdClass == CanClasses.ECAN_REQUEST)
							{
								m_CSBase.Can29Answer(8, CmdNr,
														cmdSubNr, procID, errCode,
														new object[2] { m_CanID, m_ClosedLoopState });
								return true;
							}
							break;
						}
					// Enable/Disable analog input
					case CanClasses.SET_GET_ANALOGIN_ON_OFF:
						{
							if (CmdClass == CanClasses.ECAN_COMMAND || CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
							{
								// As with the trigger mode, a status message with procID 0 goes
								// out only when the state actually changes.
								byte newState = dataBytes[1];
								if (m_AnalogInputState != newState)
								{
									m_AnalogInputState = newState;
									m_CSBase.Can29Answer(MTBConst.ECAN_STATUS, CmdNr, cmdSubNr, 0, 0,
															new object[] { m_CanID, m_AnalogInputState });
								}
								if (CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
								{
									m_CSBase.Can29Answer(CanClasses.ECAN_COMPLETION, CmdNr,
														 cmdSubNr, procID, errCode,
														 new object[2] { m_CanID, m_AnalogInputState });
								}
								return true;
							}
							else if (CmdClass == CanClasses.ECAN_REQUEST)
							{
								m_CSBase.Can29Answer(8, CmdNr,
														cmdSubNr, procID, errCode,
														new object[2] { m_CanID, m_AnalogInputState });
								return true;
							}
							break;
						}
					// Set/Get analog input range
					case CanClasses.SET_GET_ANALOGIN_RANGE:
						{
							if (CmdClass == CanClasses.ECAN_COMMAND || CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
							{
								// The range is decoded twice from the same bytes; a status message
								// follows only when the value changes.
								if (m_AnalogInputRange != MTBTool.ConvertCan29ULong(dataBytes, 1))
								{
									m_AnalogInputRange = MTBTool.ConvertCan29ULong(dataBytes, 1);
									m_CSBase.Can29Answer(MTBConst.ECAN_STATUS, CmdNr, cmdSubNr, 0, 0,
															new object[] { m_CanID, m_AnalogInputRange });
								}
								if (CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
								{
									m_CSBase.Can29Answer(CanClasses.ECAN_COMPLETION, CmdNr,
														 cmdSubNr, procID, errCode,
														 new object[2] { m_CanID, m_AnalogInputRange });
								}
								return true;
							}
							else if (CmdClass == CanClasses.ECAN_REQUEST)
							{
								m_CSBase.Can29Answer(8, CmdNr,
														cmdSubNr, procID, errCode,
														new object[2] { m_CanID, m_AnalogInputRange });
								return true;
							}
							break;
						}
					// Set/Get Mapping mode
					case CanClasses.SET_GET_MAPPING_MODE:
						{
							if (CmdClass == CanClasses.ECAN_COMMAND || CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
							{
								// Any byte value is stored; a change is announced by a status
								// message before the completion.
								if (m_MappingMode != dataBytes[1])
								{
									m_MappingMode = dataBytes[1];
									m_CSBase.Can29Answer(MTBConst.ECAN_STATUS, CmdNr, cmdSubNr, 0, 0,
															new object[] { m_CanID, m_MappingMode });
								}
								if (CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
								{
									m_CSBase.Can29Answer(CanClasses.ECAN_COMPLETION, CmdNr,
														 cmdSubNr, procID, errCode,
														 new object[2] { m_CanID, m_MappingMode });
								}
								return true;
							}
							else if (CmdClass == CanClasses.ECAN_REQUEST)
							{
								m_CSBase.Can29Answer(8, CmdNr,
														cmdSubNr, procID, errCode,
														new object[2] { m_CanID, m_MappingMode });
								return true;
							}
							break;
						}
					// Add mapping position
					case CanClasses.ADD_MAPPING_POSITION:
						{
							if (CmdClass == CanClasses.ECAN_COMMAND || CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
							{
								// Payload layout: index bytes 1 and 2, XY position bytes 3 to 6, Z
								// position bytes 7 to 10.
								ushort index = MTBTool.ConvertCan29UShort(dataBytes, 1);
								Int32 xyPosition = MTBTool.ConvertCan29Long(dataBytes, 3);
								Int32 zPosition = MTBTool.ConvertCan29Long(dataBytes, 7);

								// Only appending is allowed: with 3 entries, index 3 is accepted
								// while index 2 (overwrite) or 5 (gap) gets ERR_CMD_NOT_POSSIBLE
								// and leaves both lists unchanged; index 1024 or more is refused
								// as well.
								if ((index < m_MappingListMaxSize) && (index == m_XYMappingList.Count))
								{
									m_XYMappingList.Add(xyPosition);
									m_ZMappingList.Add(zPosition);
								}
								else
									errCode = MTBSimConst.ERR_CMD_NOT_POSSIBLE;

								if (CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
								{
									m_CSBase.Can29Answer(MTBConst.ECAN_COMPLETION, CmdNr,  cmdSubNr, procID, errCode,
														new object[4] { m_CanID, index, xyPosition, zPosition });
								}
								return true;
							}
							else if (CmdClass == CanClasses.ECAN_REQUEST)
							{
								//Get mapping position
								ushort index = MTBTool.ConvertCan29UShort(dataBytes, 1);
								// An index beyond the lists answers int.MaxValue for both
								// coordinates, the value the count and list branches treat as an
								// end marker.
								Int32 xyPosition = int.MaxValue;
								Int32 zPosition = int.MaxValue;
								if (index < m_XYMappingList.Count)
								{
									xyPosition = m_XYMappingList[index];
									zPosition = m_ZMappingList[index];
								}

								m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errCode,
														new object[4] { m_CanID, index, xyPosition, zPosition });
								return true;
							}
							else if (CmdClass == 21)
							{
								// Get all mapping positions
								ushort Index;
								// For message kind 21, pairs are sent from index 0 until the list
								// ends or either coordinate equals int.MaxValue, followed by a
								// completion with the number sent.
								for (Index = 0; 
									(Index < m_XYMappingList.Count) 
									&& (m_XYMappingList[Index] != int.MaxValue)
									&& (m_ZMappingList[Index] != int.MaxValue); 
									Index++)
								{
									m_CSBase.Can29Answer(CanClasses.ECAN_MULTIPLEANSWER, CmdNr, cmdSubNr, procID, errCode,
														new object[4] { m_CanID, Index, m_XYMappingList[Index], m_ZMappingList[Index] });
								}
								m_CSBase.Can29Answer(CanClasses.ECAN_COMPLETION, CmdNr, cmdSubNr, procID, errCode,
													new object[2] { m_CanID, Index });
								return true;
							}
							break;
						}
					// Clear mapping positions
					case CanClasses.CLEAR_MAPPING_POSITIONS:
						{
							if (CmdClass == CanClasses.ECAN_COMMAND || CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
							{
								// Both lists are cleared together, so they stay the same length
								// and the next accepted index is 0.
								m_XYMappingList.Clear();
								m_ZMappingList.Clear();

								if (CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
								{
									m_CSBase.Can29Answer(CanClasses.ECAN_COMPLETION, CmdNr, cmdSubNr, procID, errCode,
														new object[1] { m_CanID });
								}
								return true;
							}
							break;  // Clear mapping positions
						}
					// Get number of mapping positions
					case CanClasses.GET_NR_OF_MAPPING_POSITIONS:
						{
							if (CmdClass == CanClasses.ECAN_REQUEST)
							{
								ushort i;
								// Counts entries up to the first pair holding int.MaxValue in
								// either coordinate, so a stored int.MaxValue shortens the count.
								for (i = 0; i < m_XYMappingList.Count; i++)
								{
									if (m_XYMappingList[i] == int.MaxValue ||  m_ZMappingList[i] == int.MaxValue)
										break;

								}
								m_CSBase.Can29Answer(8, CmdNr,
																		cmdSubNr, procID, errCode,
																		new object[2] { m_CanID, i });
								return true;
							}
							break;
						}
					// Get Number of Free mapping positions
					case CanClasses.GET_NR_OF_FREE_MAPPINGS:
						{
							if (CmdClass == CanClasses.ECAN_REQUEST)
							{
								// Answers the capacity of 1024, not capacity minus entries used.
								m_CSBase.Can29Answer(8, CmdNr,
																		cmdSubNr, procID, errCode,
																		new object[2] { m_CanID, m_MappingListMaxSize});
								return true;
							}
							break;
						}
					// Clear all mapping positions
					case CanClasses.CLEAR_ALL_MAPPING_POSITIONS:
						{
							if (CmdClass == CanClasses.ECAN_COMMAND || CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
							{
								// Same effect as CLEAR_MAPPING_POSITIONS: both lists emptied, next
								// index 0.
								m_XYMappingList.Clear();
								m_ZMappingList.Clear();

								if (CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
								{
									m_CSBase.Can29Answer(CanClasses.ECAN_COMPLETION, CmdNr, cmdSubNr, procID, errCode,
														new object[1] { m_CanID });
								}
								return true;
							}
							break;  // Clear mapping positions
						}
					// Set/Get Mapping Off/On
					case CanClasses.SET_GET_MAPPING_ON_OFF:
						{
							if (CmdClass == CanClasses.ECAN_COMMAND || CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
							{
								// Any byte value is stored; a status message goes out only on a
								// change.
								if (m_MappingOn != dataBytes[1])
								{
									m_MappingOn = dataBytes[1];
									m_CSBase.Can29Answer(MTBConst.ECAN_STATUS, CmdNr, cmdSubNr, 0, 0,
															new object[] { m_CanID, m_MappingOn });
								}
								if (CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
								{
									m_CSBase.Can29Answer(CanClasses.ECAN_COMPLETION, CmdNr,
														 cmdSubNr, procID, errCode,
														 new object[2] { m_CanID, m_MappingOn });
								}
								return true;
							}
							else if (CmdClass == CanClasses.ECAN_REQUEST)
							{
								m_CSBase.Can29Answer(8, CmdNr,
														cmdSubNr, procID, errCode,
														new object[2] { m_CanID, m_MappingOn });
								return true;
							}
							break;
						}

				} //switch (cmdSubNr)
			}

			return false;
		}

		/// <summary>
		/// Start a move relative
		/// </summary>
		/// <param name="delta"></param>
		/// <param name="moveMode"></param>
		/// <param name="velocity"></param>
		protected void MoveRel(int delta, byte moveMode, Int32 velocity, Int16 CmdClass, Int16 cmdSubNr, Int16 procID, MoveMode mode, byte[] dataBytes)
		{
			// Uses the target before StartMove stops anything: target 1000, actual 400 mid-move,
			// delta 500 gives 1500, not 900.
			int pos = m_TgtPosition + delta;
			MoveAbs(pos, moveMode, velocity, CmdClass, cmdSubNr, procID, mode, dataBytes);
		}


		/// <summary>
		/// Start a move absolute
		/// </summary>
		/// <param name="pos"></param>
		/// <param name="moveMode"></param>
		/// <param name="velocity"></param>
		public void MoveAbs(int pos, byte moveMode, int velocity, Int16 CmdClass, Int16 cmdSubNr, Int16 procID, MoveMode mode, byte[] dataBytes)
		{
			// Clamps to the travel range only; with m_MinPos -50000 and m_MaxPos 50000 a target of
			// 80000 becomes 50000, and the software limits are applied later by the worker.
			if (pos > m_MaxPos)
				pos = m_MaxPos;
			if (pos < m_MinPos)
				pos = m_MinPos;
			CompletionAnswer moveCompletion;
			// Only request-and-wait gets a completion addressed with the sub-number and procID;
			// other kinds get a parameterless CompletionAnswer, the same kind ProcessCommand
			// passes for stops that need no reply.
			if (CmdClass == CanClasses.ECAN_REQUESTANDWAIT)
			{
				moveCompletion = new CompletionAnswer(m_CSBase,
									CanClass.ITK_STAGE_AXIS, m_CanID, CanClasses.ECAN_COMPLETION, cmdSubNr, procID);
			}
			else
			{
				moveCompletion = new CompletionAnswer();
			}
			StartMove(moveCompletion, pos, moveMode, velocity, mode);

		}
		/// <summary>
		/// Starts the background thread to move
		/// </summary>
		/// <param name="moveCompletion"></param>
		/// <param name="pos"></param>
		/// <param name="moveMode"></param>
		/// <param name="velocity"></param>
		protected virtual void StartMove(CompletionAnswer moveCompletion, int pos, byte moveMode, int velocity, MoveMode mode)
		{
			// One worker per axis, created lazily and never replaced; IsBackground lets the
			// process exit while it waits on m_MoveStart.
			if (m_MoveThread == null)
			{
				// A stop's abort that reaches the thread in its finally block is raised after it;
				// catching it here keeps the thread for later moves.
				m_MoveThread = new Thread(() => { while (true) { try { MoveAxis(); } catch (ThreadAbortException) { Thread.ResetAbort(); } } });
				m_MoveThread.IsBackground = true;
				m_MoveThread.Name = "MTBSimITKStageAxis: DevID(" + m_CanID + ")-Move Thread";
				m_MoveThread.Start();
			}
			// Ends any running move first: the worker is aborted, sends that move's completion
			// with ERR_PROCESS_ABORT, and only then are the shared fields below overwritten.
			StopMove(new CompletionAnswer());
			// Active from here on, so a stop or move that comes before the thread wakes waits for
			// this move's completion instead of overwriting it.
			m_MoveStopped.Reset();
			MoveThreadIsActive = true;
			// Completion, mode, target and velocity are all written before m_MoveStart.Set, so the
			// worker reads the new values after waking.
			m_MoveThreadCompletion = moveCompletion;
			m_MoveThreadMode = mode;
			m_NewPos = pos;
			m_CurrentMoveVelocity = velocity;
			m_CurrentMoveMode = moveMode;
			// Auto-reset, so this releases the worker for exactly one move.
			m_MoveStart.Set();
		}
		/// <summary>
		/// stops the background thread a move
		/// </summary>
		/// <param name="stopCompletion"></param>
		protected void StopMove(CompletionAnswer stopCompletion)
		{
			// Aborts only a worker that is stepping; the abort lands in MoveAxis' catch block,
			// which sets the abort error code and the target to the actual position.
			if (MoveThreadIsMoving)
				m_MoveThread.Abort();
			// Looping on the flag, not a single wait, covers a move started but not yet picked up;
			// if no move is active the caller does not block.
			while (MoveThreadIsActive)
				m_MoveStopped.WaitOne();
			// Reports the position after the previous move has ended, with success as both the
			// outer code and the payload code.
			stopCompletion.Send(MTBConst.CAN29_SUCCESS, new object[2]{m_ActPosition,
												(Int16)MTBConst.CAN29_SUCCESS});
		}

		/// <summary>
		/// background thread for moving axis
		/// </summary>
		private void MoveAxis()
		{
			while (true)
			{
				// Blocks until StartMove signals a new move; the parameters it reads were written
				// before that signal.
				m_MoveStart.WaitOne();
				// Cleared again here, so a StopMove waiting from now on blocks until this move's
				// finally block sets it.
				m_MoveStopped.Reset();
				MoveThreadIsActive = true;
				Int16 errCode = MTBConst.CAN29_SUCCESS;
				try
				{
					// set first thing in the try, so a stop's abort lands in it
					MoveThreadIsMoving = true;
					// The target changes only here and at the end of a move, so MoveRel computed
					// during a move adds to this value.
					m_TgtPosition = m_NewPos;
					// Monitor values of 3 or more announce the start of the move with the starting
					// position.
					if ((m_MonitorState & 0x0f) >= 0x03)
					{
						m_CSBase.Can29Answer(MTBConst.ECAN_STATUS, CanClass.ITK_STAGE_AXIS, CanClasses.MOVE_AXIS_TO, 0, 0,
											new object[3]{	m_CanID,
															m_ActPosition,
															errCode
														 });
					}
					m_status.Set(MTBSimITKStageStatusBits.ITKStageStatus.Moving);
					bool outOfRange = false;
					while ((m_ActPosition != m_TgtPosition) && !outOfRange)
					{
						// One step every 100 ms; the distance per step is a tenth of the move
						// velocity, truncated, and at least 1: velocity 25 gives 2, velocity 5
						// gives 1.
						Thread.Sleep(100);
						int velStep = (int)(0.1 * m_CurrentMoveVelocity);
						if (velStep < 1)
							velStep = 1;

						int newPos = m_ActPosition;
						if (m_ActPosition < m_TgtPosition)
						{
							m_status.Set(MTBSimITKStageStatusBits.ITKStageStatus.MoveDirectionUp);
							newPos += velStep;
							// The last step is shortened so the position lands exactly on the
							// target: from 0 to 25000 at step 10000 the positions are 10000, 20000
							// and 25000.
							if (newPos > m_TgtPosition)
								newPos = m_TgtPosition;

							// In Move mode, reaching or passing the upper software limit puts the
							// position on the limit and ends the move; with limit 15000 and the
							// same move the second step ends at 15000. Hardware-stop modes skip
							// this check.
							if (((newPos >= m_UpperSWLimit) &&
								 (m_MoveThreadMode != MoveMode.MoveToLowerHWStop))
								&& (m_MoveThreadMode != MoveMode.MoveToUpperHWStop))
							{
								newPos = m_UpperSWLimit;
								outOfRange = true;
							}
						}
						else
						{
							// The loop condition rules out equal positions, so this branch always
							// moves downward and clears the direction bit.
							m_status.Clear(MTBSimITKStageStatusBits.ITKStageStatus.MoveDirectionUp);
							newPos -= velStep;
							if (newPos < m_TgtPosition)
								newPos = m_TgtPosition;

							if (((newPos <= m_LowerSWLimit)
								 && (m_MoveThreadMode != MoveMode.MoveToLowerHWStop))
								 && (m_MoveThreadMode != MoveMode.MoveToUpperHWStop))
							{
								newPos = m_LowerSWLimit;
								outOfRange = true;
							}
						}

						m_ActPosition = newPos;

						// The software-limit bits are recomputed after every step from the new
						// position, so a limit set above the position clears its bit on the next
						// step.
						if (m_ActPosition >= m_UpperSWLimit)
						{
							m_status.Set(MTBSimITKStageStatusBits.ITKStageStatus.IsInUpperSWLimit);
						}
						else
						{
							m_status.Clear(MTBSimITKStageStatusBits.ITKStageStatus.IsInUpperSWLimit);
						}

						if (m_ActPosition <= m_LowerSWLimit)
						{
							m_status.Set(MTBSimITKStageStatusBits.ITKStageStatus.IsInLowerSWLimit);
						}
						else
						{
							m_status.Clear(MTBSimITKStageStatusBits.ITKStageStatus.IsInLowerSWLimit);
						}

						// Reaching m_MaxPos sets the hardware-limit bit and ends the move; since
						// MoveAbs clamps targets to m_MaxPos, this happens when the target itself
						// is m_MaxPos.
						if (m_ActPosition >= m_MaxPos)
						{
							m_ActPosition = m_MaxPos;
							m_status.Set(MTBSimITKStageStatusBits.ITKStageStatus.IsInUpperHWLimit);
							outOfRange = true;
						}
						else
						{
							m_status.Clear(MTBSimITKStageStatusBits.ITKStageStatus.IsInUpperHWLimit);
						}

						// Same for the lower end: reaching m_MinPos clamps there, sets the lower
						// hardware-limit bit and ends the move.
						if (m_ActPosition <= m_MinPos)
						{
							m_ActPosition = m_MinPos;
							m_status.Set(MTBSimITKStageStatusBits.ITKStageStatus.IsInLowerHWLimit);
							outOfRange = true;
						}
						else
						{
							m_status.Clear(MTBSimITKStageStatusBits.ITKStageStatus.IsInLowerHWLimit);
						}
						// Monitor values 1 and 2 report the position after every step.
						if (((m_MonitorState & 0x0f) == 0x02) || ((m_MonitorState & 0x0f) == 0x01))
						{
							m_CSBase.Can29Answer(MTBConst.ECAN_STATUS, CanClass.ITK_STAGE_AXIS, CanClasses.MOVE_AXIS_TO, 0, 0,
												new object[3]{	m_CanID,
																m_ActPosition,
																errCode
															 });
						}
					} // mvement done
					// After a limit stop the target becomes the stopping point, so a following
					// relative move starts from where the axis actually is.
					if (outOfRange)
						m_TgtPosition = m_ActPosition;

					// Stores the end position as the found hardware limit; an abort skips this,
					// leaving the previous limit in place.
					if (m_MoveThreadMode == MoveMode.MoveToLowerHWStop)
					{
						m_LowerHWLimit = m_ActPosition;
						m_status.Set(MTBSimITKStageStatusBits.ITKStageStatus.LowerHWStopFound);
					}
					else if (m_MoveThreadMode == MoveMode.MoveToUpperHWStop)
					{
						m_UpperHWLimit = m_ActPosition;
						m_status.Set(MTBSimITKStageStatusBits.ITKStageStatus.UpperHWStopFound);
					}
					// Cleared before the finally block, so a StopMove arriving now waits for the
					// completion without aborting.
					MoveThreadIsMoving = false;
				}
				catch (ThreadAbortException)
				{
					// The abort path reports the position reached with monitor values 1 or 2, then
					// sets the abort error code and makes the target equal the actual position.
					if (((m_MonitorState & 0x0f) == 0x02) || ((m_MonitorState & 0x0f) == 0x01))
					{
						m_CSBase.Can29Answer(MTBConst.ECAN_STATUS, CanClass.ITK_STAGE_AXIS, CanClasses.MOVE_AXIS_TO, 0, 0,
											new object[3]{	m_CanID,
															m_ActPosition,
															errCode
														 });
					}
					MoveThreadIsMoving = false;
					errCode = MTBConst.ERR_PROCESS_ABORT;
					m_TgtPosition = m_ActPosition;
					// ResetAbort lets the thread continue into finally and back to waiting for the
					// next move instead of ending.
					Thread.ResetAbort();
				}
				finally
				{
					// Fixed 30 ms pause before the end message and the completion.
					Thread.Sleep(30);
					// Monitor values of 4 or more send an end message, using the MOVE_AXIS_BY
					// sub-number rather than MOVE_AXIS_TO as at the start.
					if ((m_MonitorState & 0x0f) >= 0x04)
					{
						m_CSBase.Can29Answer(MTBConst.ECAN_STATUS, CanClass.ITK_STAGE_AXIS, CanClasses.MOVE_AXIS_BY, 0, 0,
											new object[3]{	m_CanID,
															m_ActPosition,
															errCode
														 });
						
					}
					m_status.Clear(MTBSimITKStageStatusBits.ITKStageStatus.Moving);
					// The payload depends on the mode: Move reports the final position, the
					// hardware-stop modes report the stored limit; the outer code is success and
					// the payload carries errCode, so an abort shows only there.
					if (m_MoveThreadMode == MoveMode.Move)
					{
						m_MoveThreadCompletion.Send(MTBConst.CAN29_SUCCESS, new object[3]
										{	(byte)0, m_ActPosition, errCode});
					}
					else if (m_MoveThreadMode == MoveMode.MoveToLowerHWStop)
					{
						m_MoveThreadCompletion.Send(MTBConst.CAN29_SUCCESS, new object[3]
										{(byte)0, m_LowerHWLimit, errCode});
					}
					else if (m_MoveThreadMode == MoveMode.MoveToUpperHWStop)
					{
						m_MoveThreadCompletion.Send(MTBConst.CAN29_SUCCESS, new object[3]
										{ (byte)0, m_UpperHWLimit, errCode});
					}
					// The flag is cleared before the event is set, so StopMove's loop sees false
					// after it wakes and returns.
					MoveThreadIsActive = false;
					m_MoveStopped.Set();
				}
			}
		}
	}
}
