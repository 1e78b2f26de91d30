/*
 * Simulates one positioning axis behind a CAN29 command interface. It keeps the position, the
 * limits, the work and load state, the speed settings and a trigger list, and it answers commands
 * that carry its CAN ID in the first data byte. ProcessCommand picks a branch by sub-command and
 * command class. Every move goes through MoveAbs or MoveRel to StartMove, which writes the move
 * parameters into shared fields and wakes one background thread that runs MoveAxis. MoveAxis
 * advances the position every 100 ms, updates status bits and sends events, and finally sends the
 * completion answer. StopMove aborts that thread and waits on m_MoveStopped, so only one move is
 * in flight at a time.
 */
using System.Threading;
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// Raised when the move thread starts a move.
    /// </summary>
    public delegate void MTBSimPhxAxisMoveStartedEventHandler();

    /// <summary>
    /// Simulated axis component with command number PhxCmdNr.Axis. The fields below are shared
    /// between the command thread, which writes move parameters and limits, and the move thread,
    /// which writes m_ActPos, m_TgtPos, the work state and the status bits.
    /// </summary>
    public class MTBSimPhxAxis : MTBSimPhxComponentsBase
    {
        /// <summary>
        /// Selects what MoveAxis does around a move. Move replies with the mode byte and the
        /// position. MoveToLoad and MoveToWork change the work state. The two hardware-stop modes
        /// ignore the software limits and record the position where they end.
        /// </summary>
        public enum MoveMode { Move, MoveToLoad, MoveToWork, MoveToUpperHWStop, MoveToLowerHWStop };
        /// <summary>
        /// Unit name sent in the MSG_HELP line of GetSIUnits.
        /// </summary>
        protected const string nativeUnit = "native";
        /// <summary>
        /// Only unit accepted by RangeInSIUnits, and the unit sent in the MSG_COMPLETE of
        /// GetSIUnits. Range values are reported unchanged in it.
        /// </summary>
        protected const string nmUnit = "nm";

        /// <summary>
        /// Current simulated position. Apart from the constructor, only MoveAxis writes it, once
        /// per 100 ms step.
        /// </summary>
        protected int m_ActPos;
        /// <summary>
        /// Position the axis is heading to. MoveRel adds its delta to this value rather than to
        /// m_ActPos. After a stop or abort it is set back to m_ActPos, so relative moves continue
        /// from where the axis really ended.
        /// </summary>
        protected int m_TgtPos;
        /// <summary>
        /// Upper bound checked by MoveAbs. Manual moves and the upper hardware-stop search also use
        /// it as their target.
        /// </summary>
        protected int m_MaxPos;
        /// <summary>
        /// Lower bound checked by MoveAbs. Manual moves and the lower hardware-stop search also use
        /// it as their target.
        /// </summary>
        protected int m_MinPos;
        /// <summary>
        /// Position recorded at the end of a MoveToUpperHWStop move and returned by the
        /// SetUpperHWStop query. Until then it holds the constructor value.
        /// </summary>
        protected int m_UpperHWStopPos;
        /// <summary>
        /// Position recorded at the end of a MoveToLowerHWStop move and returned by the
        /// SetLowerHWStop query. Until then it holds the constructor value.
        /// </summary>
        protected int m_LowerHWStopPos;
        /// <summary>
        /// Software limit for upward motion. Outside the hardware-stop modes a step that reaches it
        /// is clamped to it and ends the move. int.MaxValue, the default, is never exceeded by an
        /// int position.
        /// </summary>
        protected int m_UpperSWLimitPos;
        /// <summary>
        /// Software limit for downward motion. int.MinValue, the default, is never undercut by an
        /// int position.
        /// </summary>
        protected int m_LowerSWLimitPos;
        /// <summary>
        /// Position where MoveAxis clamps every move, in every mode, and sets IsInUpperHWLimit.
        /// Example: MaxPos 100000000 gives 50000000.
        /// </summary>
        protected int m_InternalUpperHWStopPos;
        /// <summary>
        /// Mirror of the upper internal stop. Unary minus is applied before the division, so MaxPos
        /// 100000000 gives -50000000.
        /// </summary>
        protected int m_InternalLowerHWStopPos;
        /// <summary>
        /// Zero point for GetMeasuringPosition, which reports m_ActPos minus this value.
        /// </summary>
        protected int m_MeasuringOriginPos;
        /// <summary>
        /// Position that SetWorkState(1) returns to. It is captured from m_ActPos whenever a
        /// work-state change starts while the axis is in work state 1.
        /// </summary>
        protected int m_WorkPos;
        /// <summary>
        /// Target handed from StartMove to the move thread, which copies it into m_TgtPos when it
        /// wakes.
        /// </summary>
        protected int m_NewPos;
        /// <summary>
        /// Speed of the current move in position units per second. MoveAxis moves a tenth of it per
        /// 100 ms step.
        /// </summary>
        protected int m_CurrentMoveVelocity;
        /// <summary>
        /// Completion that the move thread sends in its finally block, with ProcessCanceled when
        /// the move was aborted.
        /// </summary>
        protected CompletionAnswer m_MoveThreadCompletion;
        /// <summary>
        /// Mode of the current move. The abort handler may change it from MoveToLoad to MoveToWork.
        /// </summary>
        protected MoveMode m_MoveThreadMode;
        /// <summary>
        /// Only reported, together with m_MaxDeviation, by the GetTolerance query.
        /// </summary>
        protected int m_TypicalDeviation;
        protected int m_MaxDeviation;
        /// <summary>
        /// 1 is work position and 2 is load position. MoveAxis sets 0 while a load or work move is
        /// under way, and its finally block sets it to 2 or 1.
        /// </summary>
        protected byte m_WorkState;
        /// <summary>
        /// Velocity for move commands whose mode byte has its two low bits clear, and for
        /// work-state moves.
        /// </summary>
        protected int m_Velocity;
        /// <summary>
        /// Stored and reported by SetAcceleration only. MoveAxis moves at constant speed.
        /// </summary>
        protected int m_Acceleration;
        /// <summary>
        /// Velocity for move commands whose mode byte has either of its two low bits set, and for
        /// hardware-stop searches.
        /// </summary>
        protected int m_DefaultVelocity;
        protected int m_DefaultAcceleration;
        /// <summary>
        /// Mode byte of the command that started the current move, echoed in the completion of a
        /// plain Move.
        /// </summary>
        protected byte m_CurrentMoveMode;

        /// <summary>
        /// Set by FocusStabilizerControl with class 27 and not cleared in this class. While true,
        /// each move start also sends an event through Can29Send.
        /// </summary>
        private bool m_FocusStabilizerAvailable;
        /// <summary>
        /// Stored, reported and evented by SetHandwheelState only.
        /// </summary>
        private byte m_HandwheelState;
        /// <summary>
        /// Stored and reported by SetTriggerMode only.
        /// </summary>
        private byte m_TriggerMode;
        /// <summary>
        /// Fixed table of 100 trigger positions. int.MinValue marks an empty slot, and the list
        /// counts as ending at the first empty slot.
        /// </summary>
        private int[] m_TriggerList;
        /// <summary>
        /// Index chosen by SelectNextTriggerPos. ResetTriggerList sets it back to 0. It is always
        /// kept below m_TriggerList.Length.
        /// </summary>
        private ushort m_TriggerListPointer;
        /// <summary>
        /// m_TriggerStartPos, m_TriggerStepSize and m_TriggerNumSteps are written and read back
        /// together by SetSyncGenParams and are not used by the move logic.
        /// </summary>
        private int m_TriggerStartPos;
        private int m_TriggerStepSize;
        private ushort m_TriggerNumSteps;
        /// <summary>
        /// Set and reported by SelectNextSyncGenStep only.
        /// </summary>
        private ushort m_TriggerStepNumber;

        /// <summary>
        /// Invoked on the move thread each time it picks up a move, before any position or status
        /// changes.
        /// </summary>
        public event MTBSimPhxAxisMoveStartedEventHandler MoveStarted;

        /// <summary>
        /// Starts the axis at position 0, in work state 1, with no software limits and the
        /// hardware-stop positions at ±1000000000. Motorization "1" adds IsCoded to the initial
        /// status and "2" adds IsMotorized. Any other string adds neither.
        /// </summary>
        public MTBSimPhxAxis(MTBSimBaseCan29 CSBase, string CanID, string Motorization, int MinPos, int MaxPos, int TypicalDeviation, int MaxDeviation)
            : base(CSBase, CanID, Motorization, PhxCmdNr.Axis)
        {
            m_MaxPos = MaxPos;
            m_MinPos = MinPos;
            // The internal hardware stops sit at half of MaxPos, so for a positive MaxPos a move
            // toward m_MaxPos or m_MinPos is clamped at these stops before it reaches its target.
            m_InternalUpperHWStopPos = m_MaxPos / 2;
            m_InternalLowerHWStopPos = -m_MaxPos / 2;
            m_ActPos = 0;
            m_TgtPos = m_ActPos;
            m_WorkPos = m_ActPos;
            m_UpperHWStopPos = 1000000000;
            m_LowerHWStopPos = -1000000000;
            m_UpperSWLimitPos = int.MaxValue;
            m_LowerSWLimitPos = int.MinValue;
            m_MeasuringOriginPos = m_ActPos;
            m_WorkState = 1;
            // Example: MaxPos 40000000 is below 50000000, so the default velocity is 6000000,
            // which is 600000 per 100 ms step. MaxPos 50000000 or more gives 20000000.
            m_DefaultVelocity = MaxPos < 50000000 ? 6000000 : 20000000;
            m_DefaultAcceleration = 10000000;
            m_Velocity = m_DefaultVelocity;
            m_Acceleration = m_DefaultAcceleration;
            m_TypicalDeviation = TypicalDeviation;
            m_MaxDeviation = MaxDeviation;

            // The axis starts settled and in work position, which matches m_WorkState = 1.
            MTBSimPhxStatusBits.PhxStatus initStatus = MTBSimPhxStatusBits.PhxStatus.IsPresent |
                MTBSimPhxStatusBits.PhxStatus.IsSettled | MTBSimPhxStatusBits.PhxStatus.HasTrigger |
                MTBSimPhxStatusBits.PhxStatus.IsInWorkPosition;
            if (Motorization == "1")
                initStatus |= MTBSimPhxStatusBits.PhxStatus.IsCoded;
            if (Motorization == "2")
                initStatus |= MTBSimPhxStatusBits.PhxStatus.IsMotorized;
            // The status object is built with the base class's CAN base, CAN ID and command
            // number.
            m_status = new MTBSimPhxStatusBits(m_CSBase, m_CanID, initStatus, m_CmdNr);
            // Mask of every status flag, the reserved ones included, assigned to the status
            // object's DoMonitoring.
            m_status.DoMonitoring = MTBSimPhxStatusBits.PhxStatus.IsPresent |
                            MTBSimPhxStatusBits.PhxStatus.IsInitialized |
                            MTBSimPhxStatusBits.PhxStatus.IsCoded |
                            MTBSimPhxStatusBits.PhxStatus.IsMotorized |
                            MTBSimPhxStatusBits.PhxStatus.HasButtons |
                            MTBSimPhxStatusBits.PhxStatus.IsLocked |
                            MTBSimPhxStatusBits.PhxStatus.res7 |
                            MTBSimPhxStatusBits.PhxStatus.HasTrigger |
                            MTBSimPhxStatusBits.PhxStatus.IsCalibrated |
                            MTBSimPhxStatusBits.PhxStatus.IsInWorkPosition |
                            MTBSimPhxStatusBits.PhxStatus.IsInLoadPosition |
                            MTBSimPhxStatusBits.PhxStatus.IsInLowerSWLimit |
                            MTBSimPhxStatusBits.PhxStatus.IsInUpperSWLimit |
                            MTBSimPhxStatusBits.PhxStatus.IsInLowerHWLimit |
                            MTBSimPhxStatusBits.PhxStatus.IsInUpperHWLimit |
                            MTBSimPhxStatusBits.PhxStatus.IsInImmersionStop |
                            MTBSimPhxStatusBits.PhxStatus.res17 |
                            MTBSimPhxStatusBits.PhxStatus.IsLampOn |
                            MTBSimPhxStatusBits.PhxStatus.IsLamp3200K |
                            MTBSimPhxStatusBits.PhxStatus.IsHBOLevel1 |
                            MTBSimPhxStatusBits.PhxStatus.IsHBOLevel2 |
                            MTBSimPhxStatusBits.PhxStatus.res22 |
                            MTBSimPhxStatusBits.PhxStatus.res23 |
                            MTBSimPhxStatusBits.PhxStatus.res24 |
                            MTBSimPhxStatusBits.PhxStatus.res25 |
                            MTBSimPhxStatusBits.PhxStatus.res26 |
                            MTBSimPhxStatusBits.PhxStatus.res27 |
                            MTBSimPhxStatusBits.PhxStatus.res28 |
                            MTBSimPhxStatusBits.PhxStatus.res29 |
                            MTBSimPhxStatusBits.PhxStatus.res30 |
                            MTBSimPhxStatusBits.PhxStatus.res31;
            m_HandwheelState = 1;

            // setup trigger list
            m_TriggerMode = 0;
            // Every slot starts as the int.MinValue sentinel, so the list is empty and
            // GetNumTriggerList returns 0.
            m_TriggerList = new int[100];
            for (int i = 0; i < m_TriggerList.Length; i++)
                m_TriggerList[i] = int.MinValue;
            m_TriggerListPointer = 0;
            m_TriggerStartPos = 0;
            m_TriggerStepSize = 0;
            m_TriggerNumSteps = 0;
            m_TriggerStepNumber = 0;
        }

        /// <summary>
        /// Copies this axis's bit from a PhxLockBits set into the IsLocked status flag. The
        /// argument must be a PhxLockBits, or the cast throws.
        /// </summary>
        public override void LocksChanged(object locks)
        {
            // The flag is touched only when it differs from the lock bit, so calling this again
            // with the same lock state leaves the status as it is.
            if (((PhxLockBits)locks)[m_CanID] != m_status.IsSet(MTBSimPhxStatusBits.PhxStatus.IsLocked))
            {
                if (((PhxLockBits)locks)[m_CanID])
                    m_status.Set(MTBSimPhxStatusBits.PhxStatus.IsLocked);
                else
                    m_status.Clear(MTBSimPhxStatusBits.PhxStatus.IsLocked);
            }
        }

        /// <summary>
        /// Last position written by the move thread. While a move runs it is between the start and
        /// the target.
        /// </summary>
        public int ActualPosition
        {
            get { return m_ActPos; }
        }

        /// <summary>
        /// Returns false when the payload is null or empty, or when its first byte is not this
        /// axis's CAN ID. Any other command is either handled here or passed to the base class. By
        /// the shown branches, class 27 executes silently, class 25 executes and sends
        /// MSG_COMPLETE, class 24 answers MSG_PARAMS with the current value, and class 21 sends
        /// MSG_HELP lines followed by MSG_COMPLETE.
        /// </summary>
        public override bool ProcessCommand(short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID, byte[] dataBytes)
        {
            if (dataBytes == null || dataBytes.Length == 0 || dataBytes[0] != m_CanID)
                return false;

            // Result code for replies. 0 unless a branch replaces it with an MTBSimAnswers error.
            short retVal = 0;
            // Only this component's command number is handled here. A sub-command and class pair
            // that has no branch falls out of the switch to the base class.
            if (CmdNr == m_CmdNr)
            {
                switch (cmdSubNr)
                {
                    // Stop ends any move and waits for the move thread. With class 27 an
                    // unaddressed CompletionAnswer is passed. With class 25 a MSG_COMPLETE answer
                    // carrying the sub-command and process ID is sent with the actual position
                    // after the thread has finished. The aborted move itself sends ProcessCanceled
                    // through its own completion.
                    case (int)MTBSimPhxCommands.Stop:
                        if (CmdClass == 27)
                        {
                            StopMove(new CompletionAnswer());
                            return true;
                        }
                        else if (CmdClass == 25)
                        {
                            CompletionAnswer completionAnswer = new CompletionAnswer(m_CSBase, m_CmdNr, m_CanID, (short)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, cmdSubNr, procID);
                            StopMove(completionAnswer);
                            return true;
                        }
                        break;
                    // Payload: byte 1 is the move-mode byte and the position starts at byte 2.
                    // Hibernation is checked before the lock. Either refusal sends its code only
                    // to class 25 and echoes the requested mode and position. Example of the
                    // velocity choice: mode 0x04 has low bits 00 and uses m_Velocity, while 0x01
                    // uses m_DefaultVelocity.
                    case (int)MTBSimPhxCommands.MoveAbs:
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            byte moveMode = dataBytes[1];
                            int pos = MTBTool.ConvertCan29Long(dataBytes, 2);
                            if (m_CSBase.HibernationState > 0)
                            {
                                retVal = (short)MTBSimAnswers.SystemOffline;
                                if (CmdClass == 25)
                                    m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, moveMode, pos });
                                return true;
                            }
                            // When the base has no Locks, a new PhxLockBits is indexed in its
                            // place. Here a set lock bit refuses the move.
                            if (((PhxLockBits)(m_CSBase.Locks ?? new PhxLockBits()))[m_CanID])
                            {
                                retVal = (short)MTBSimAnswers.AxisLocked;
                                if (CmdClass == 25)
                                    m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, moveMode, pos });
                                return true;
                            }
                            MoveAbs(pos, moveMode, (moveMode & 0x03) == 0 ? m_Velocity : m_DefaultVelocity, CmdClass, cmdSubNr, procID, MoveMode.Move, dataBytes);
                            return true;
                        }
                        else if (CmdClass == 24)
                        {
                            m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_PARAMS, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, m_ActPos });
                            return true;
                        }
                        break;
                    // Same as MoveAbs, but the lock test is inverted: the move runs only while
                    // this axis's lock bit is set, and otherwise answers AxisNotLocked.
                    // Hibernation still refuses it.
                    case (int)MTBSimPhxCommands.MoveAbsHibernation:
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            byte moveMode = dataBytes[1];
                            int pos = MTBTool.ConvertCan29Long(dataBytes, 2);
                            if (m_CSBase.HibernationState > 0)
                            {
                                retVal = (short)MTBSimAnswers.SystemOffline;
                                if (CmdClass == 25)
                                    m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, moveMode, pos });
                                return true;
                            }
                            if (!((PhxLockBits)(m_CSBase.Locks ?? new PhxLockBits()))[m_CanID])
                            {
                                retVal = (short)MTBSimAnswers.AxisNotLocked;
                                if (CmdClass == 25)
                                    m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, moveMode, pos });
                                return true;
                            }
                            MoveAbs(pos, moveMode, (moveMode & 0x03) == 0 ? m_Velocity : m_DefaultVelocity, CmdClass, cmdSubNr, procID, MoveMode.Move, dataBytes);
                            return true;
                        }
                        break;
                    // Relative move: bytes 2 onward hold a signed delta that MoveRel adds to
                    // m_TgtPos. The refusal replies echo m_ActPos instead of the requested delta.
                    case (int)MTBSimPhxCommands.MoveRel:
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            byte moveMode = dataBytes[1];
                            int delta = MTBTool.ConvertCan29Long(dataBytes, 2);
                            if (m_CSBase.HibernationState > 0)
                            {
                                retVal = (short)MTBSimAnswers.SystemOffline;
                                if (CmdClass == 25)
                                    m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, moveMode, m_ActPos });
                                return true;
                            }
                            if (((PhxLockBits)(m_CSBase.Locks ?? new PhxLockBits()))[m_CanID])
                            {
                                retVal = (short)MTBSimAnswers.AxisLocked;
                                if (CmdClass == 25)
                                    m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, moveMode, m_ActPos });
                                return true;
                            }
                            MoveRel(delta, moveMode, (moveMode & 0x03) == 0 ? m_Velocity : m_DefaultVelocity, CmdClass, cmdSubNr, procID, MoveMode.Move, dataBytes);
                            return true;
                        }
                        break;
                    // Relative move that, like MoveAbsHibernation, requires the lock bit to be set
                    // and answers AxisNotLocked otherwise.
                    case (int)MTBSimPhxCommands.MoveRelHibernation:
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            byte moveMode = dataBytes[1];
                            int delta = MTBTool.ConvertCan29Long(dataBytes, 2);
                            if (m_CSBase.HibernationState > 0)
                            {
                                retVal = (short)MTBSimAnswers.SystemOffline;
                                if (CmdClass == 25)
                                    m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, moveMode, m_ActPos });
                                return true;
                            }
                            if (!((PhxLockBits)(m_CSBase.Locks ?? new PhxLockBits()))[m_CanID])
                            {
                                retVal = (short)MTBSimAnswers.AxisNotLocked;
                                if (CmdClass == 25)
                                    m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, moveMode, m_ActPos });
                                return true;
                            }
                            MoveRel(delta, moveMode, (moveMode & 0x03) == 0 ? m_Velocity : m_DefaultVelocity, CmdClass, cmdSubNr, procID, MoveMode.Move, dataBytes);
                            return true;
                        }
                        break;
                    // Bytes 2 onward hold a signed velocity. A positive value drives toward
                    // m_MaxPos and a negative one toward m_MinPos at the magnitude of the value,
                    // while 0 stops the axis. Example: -300000 becomes MoveAbs(m_MinPos, 0,
                    // 300000, …). The move is always issued as class 27, so the class 25 reply
                    // below goes out right away instead of when the move ends. A locked axis still
                    // gets that reply, with AxisLocked.
                    case (int)MTBSimPhxCommands.MoveManual:
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            byte moveMode = dataBytes[1];
                            int vel = MTBTool.ConvertCan29Long(dataBytes, 2);
                            if (m_CSBase.HibernationState > 0)
                            {
                                retVal = (short)MTBSimAnswers.SystemOffline;
                                if (CmdClass == 25)
                                    m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, moveMode, vel });
                                return true;
                            }
                            // Unlike the other move commands, a locked axis does not return here.
                            // The code falls through to the shared reply below.
                            if (((PhxLockBits)(m_CSBase.Locks ?? new PhxLockBits()))[m_CanID])
                            {
                                retVal = (short)MTBSimAnswers.AxisLocked;
                            }
                            else if (vel > 0)
                            {
                                MoveAbs(m_MaxPos, 0, vel, 27, cmdSubNr, procID, MoveMode.Move, dataBytes);
                            }
                            else if (vel < 0)
                            {
                                MoveAbs(m_MinPos, 0, -vel, 27, cmdSubNr, procID, MoveMode.Move, dataBytes);
                            }
                            else
                            {
                                StopMove(new CompletionAnswer());
                            }
                            if (CmdClass == 25)
                                m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, moveMode, vel });
                            return true;
                        }
                        break;
                    // Needs the lock bit set. The directions are swapped relative to MoveManual: a
                    // positive velocity drives toward m_MinPos and a negative one toward m_MaxPos.
                    case (int)MTBSimPhxCommands.MoveManualHibernation:
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            byte moveMode = dataBytes[1];
                            int vel = MTBTool.ConvertCan29Long(dataBytes, 2);
                            if (m_CSBase.HibernationState > 0)
                            {
                                retVal = (short)MTBSimAnswers.SystemOffline;
                                if (CmdClass == 25)
                                    m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, moveMode, vel });
                                return true;
                            }
                            if (!((PhxLockBits)(m_CSBase.Locks ?? new PhxLockBits()))[m_CanID])
                            {
                                retVal = (short)MTBSimAnswers.AxisNotLocked;
                            }
                            else if (vel > 0)
                            {
                                MoveAbs(m_MinPos, 0, vel, 27, cmdSubNr, procID, MoveMode.Move, dataBytes);
                            }
                            else if (vel < 0)
                            {
                                MoveAbs(m_MaxPos, 0, -vel, 27, cmdSubNr, procID, MoveMode.Move, dataBytes);
                            }
                            else
                            {
                                StopMove(new CompletionAnswer());
                            }
                            if (CmdClass == 25)
                                m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, moveMode, vel });
                            return true;
                        }
                        break;
                    // Class 24 reports m_TgtPos, the target of the current or last move.
                    case (int)MTBSimPhxCommands.GotoPos:
                        if (CmdClass == 24)
                        {
                            m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_PARAMS, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, m_TgtPos });
                            return true;
                        }
                        break;
                    // Reports only the upper bound. The lower bound is available through
                    // RangeInSIUnits.
                    case (int)MTBSimPhxCommands.GetMaxRange:
                        if (CmdClass == 24)
                        {
                            m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_PARAMS, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, m_MaxPos });
                            return true;
                        }
                        break;
                    // Reports both tolerance values given to the constructor.
                    case (int)MTBSimPhxCommands.GetTolerance:
                        if (CmdClass == 24)
                        {
                            m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_PARAMS, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, m_TypicalDeviation, m_MaxDeviation });
                            return true;
                        }
                        break;
                    // Class 21 reply in two messages: the native unit as help, then the nm unit as
                    // completion.
                    case (int)MTBSimPhxCommands.GetSIUnits:
                        if (CmdClass == 21)
                        {
                            m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_HELP, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, nativeUnit });
                            m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, nmUnit });
                            return true;
                        }
                        break;
                    // Reads a unit string from byte 1. For "nm" it sends m_MinPos as help and
                    // m_MaxPos as completion, each as an int and as the same number in float. Any
                    // other string answers UnknownParamType with zeros.
                    case (int)MTBSimPhxCommands.RangeInSIUnits:
                        if (CmdClass == 21)
                        {
                            string unit = MTBTool.ConvertCan29String(dataBytes, 1);
                            if (unit == nmUnit)
                            {
                                m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_HELP, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, m_MinPos, (float)m_MinPos });
                                m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, m_MaxPos, (float)m_MaxPos });
                            }
                            else
                            {
                                retVal = (short)MTBSimAnswers.UnknownParamType;
                                m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, 0, 0.0f });
                            }
                            return true;
                        }
                        break;
                    // Class 27 or 25 starts a search toward m_MaxPos at the default velocity.
                    // There is no lock check, and the move ignores the software limits. MoveAxis
                    // records where it ends in m_UpperHWStopPos. Class 24 reads that recorded
                    // value.
                    case (int)MTBSimPhxCommands.SetUpperHWStop:
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            if (m_CSBase.HibernationState > 0)
                            {
                                retVal = (short)MTBSimAnswers.SystemOffline;
                                if (CmdClass == 25)
                                    m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, m_ActPos });
                                return true;
                            }
                            MoveAbs(m_MaxPos, 0, m_DefaultVelocity, CmdClass, cmdSubNr, procID, MoveMode.MoveToUpperHWStop, dataBytes);
                            return true;
                        }
                        else if (CmdClass == 24)
                        {
                            m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_PARAMS, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, m_UpperHWStopPos });
                            return true;
                        }
                        break;
                    // Searches downward toward m_MinPos. This mode also clears IsCalibrated during
                    // the move and sets it again when the move ends, in MoveAxis.
                    case (int)MTBSimPhxCommands.SetLowerHWStop:
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            if (m_CSBase.HibernationState > 0)
                            {
                                retVal = (short)MTBSimAnswers.SystemOffline;
                                if (CmdClass == 25)
                                    m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, m_ActPos });
                                return true;
                            }
                            MoveAbs(m_MinPos, 0, m_DefaultVelocity, CmdClass, cmdSubNr, procID, MoveMode.MoveToLowerHWStop, dataBytes);
                            return true;
                        }
                        else if (CmdClass == 24)
                        {
                            m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_PARAMS, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, m_LowerHWStopPos });
                            return true;
                        }
                        break;
                    // A payload holding only the CAN ID resets the limit to int.MaxValue, which
                    // removes it. An event with the new limit goes out only when the value
                    // changes. The class 25 completion echoes the raw request bytes.
                    case (int)MTBSimPhxCommands.SetUpperSWLimit:
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            int val;
                            if (dataBytes.Length > 1)
                                val = MTBTool.ConvertCan29Long(dataBytes, 1);
                            else
                                val = int.MaxValue;
                            if (val != m_UpperSWLimitPos)
                            {
                                m_UpperSWLimitPos = val;
                                m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_EVENT,
                                    CmdNr, (int)MTBSimPhxCommands.SetUpperSWLimit, 0, 0, new object[] { m_CanID, m_UpperSWLimitPos });
                            }
                            if (CmdClass == 25)
                                m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, CmdNr, cmdSubNr, procID, retVal, new object[] { dataBytes });
                            return true;
                        }
                        else if (CmdClass == 24)
                        {
                            m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_PARAMS, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, m_UpperSWLimitPos });
                            return true;
                        }
                        break;
                    // Same as the upper limit, but a bare payload resets the limit to
                    // int.MinValue.
                    case (int)MTBSimPhxCommands.SetLowerSWLimit:
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            int val;
                            if (dataBytes.Length > 1)
                                val = MTBTool.ConvertCan29Long(dataBytes, 1);
                            else
                                val = int.MinValue;
                            if (val != m_LowerSWLimitPos)
                            {
                                m_LowerSWLimitPos = val;
                                m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_EVENT,
                                    CmdNr, (int)MTBSimPhxCommands.SetLowerSWLimit, 0, 0, new object[] { m_CanID, m_LowerSWLimitPos });
                            }
                            if (CmdClass == 25)
                                m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, CmdNr, cmdSubNr, procID, retVal, new object[] { dataBytes });
                            return true;
                        }
                        else if (CmdClass == 24)
                        {
                            m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_PARAMS, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, m_LowerSWLimitPos });
                            return true;
                        }
                        break;
                    // Reads the new origin from byte 1 and sends an event only on a change. The
                    // class 25 completion reports the origin now in effect.
                    case (int)MTBSimPhxCommands.SetMeasuringOrigin:
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            int val = MTBTool.ConvertCan29Long(dataBytes, 1);
                            if (val != m_MeasuringOriginPos)
                            {
                                m_MeasuringOriginPos = val;
                                m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_EVENT,
                                    CmdNr, (int)MTBSimPhxCommands.SetMeasuringOrigin, 0, 0, new object[] { m_CanID, m_MeasuringOriginPos });
                            }
                            if (CmdClass == 25)
                                m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, m_MeasuringOriginPos });
                            return true;
                        }
                        else if (CmdClass == 24)
                        {
                            m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_PARAMS, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, m_MeasuringOriginPos });
                            return true;
                        }
                        break;
                    // Example: m_ActPos 1500 with the origin at 500 reports 1000.
                    case (int)MTBSimPhxCommands.GetMeasuringPosition:
                        if (CmdClass == 24)
                        {
                            m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_PARAMS, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, m_ActPos - m_MeasuringOriginPos });
                            return true;
                        }
                        break;
                    // Byte 1 is the requested state. Hibernation and a set lock bit refuse it.
                    // Asking for the state already held sends an immediate completion without
                    // moving. Otherwise SetWorkState starts the move, and the completion comes
                    // from the move thread.
                    case (int)MTBSimPhxCommands.SetWorkState:
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            byte workstate = dataBytes[1];
                            if (m_CSBase.HibernationState > 0)
                            {
                                retVal = (short)MTBSimAnswers.SystemOffline;
                                if (CmdClass == 25)
                                    m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, workstate });
                                return true;
                            }
                            if (((PhxLockBits)(m_CSBase.Locks ?? new PhxLockBits()))[m_CanID])
                            {
                                retVal = (short)MTBSimAnswers.AxisLocked;
                                if (CmdClass == 25)
                                    m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, workstate });
                                return true;
                            }
                            if (workstate == m_WorkState)
                            {
                                if (CmdClass == 25)
                                    m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, workstate });
                                return true;
                            }
                            SetWorkState(workstate, CmdClass, cmdSubNr, procID, dataBytes);
                            return true;
                        }
                        else if (CmdClass == 24)
                        {
                            m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_PARAMS, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, m_WorkState });
                            return true;
                        }
                        break;
                    // Variant that needs the lock bit set and answers AxisNotLocked otherwise. It
                    // has no class 24 query.
                    case (int)MTBSimPhxCommands.SetWorkStateHibernation:
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            byte workstate = dataBytes[1];
                            if (m_CSBase.HibernationState > 0)
                            {
                                retVal = (short)MTBSimAnswers.SystemOffline;
                                if (CmdClass == 25)
                                    m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, workstate });
                                return true;
                            }
                            if (!((PhxLockBits)(m_CSBase.Locks ?? new PhxLockBits()))[m_CanID])
                            {
                                retVal = (short)MTBSimAnswers.AxisNotLocked;
                                if (CmdClass == 25)
                                    m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, workstate });
                                return true;
                            }
                            if (workstate == m_WorkState)
                            {
                                if (CmdClass == 25)
                                    m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, workstate });
                                return true;
                            }
                            SetWorkState(workstate, CmdClass, cmdSubNr, procID, dataBytes);
                            return true;
                        }
                        break;
                    // Changes the velocity used by later moves. A running move keeps the
                    // m_CurrentMoveVelocity copied when it started. An event is sent only on a
                    // change.
                    case (int)MTBSimPhxCommands.SetVelocity:
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            int vel = MTBTool.ConvertCan29Long(dataBytes, 1);
                            if (vel != m_Velocity)
                            {
                                m_Velocity = vel;
                                m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_EVENT,
                                    CmdNr, cmdSubNr, 0, 0, new object[] { m_CanID, m_Velocity });
                            }
                            if (CmdClass == 25)
                                m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, m_Velocity });
                            return true;
                        }
                        else if (CmdClass == 24)
                        {
                            m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_PARAMS, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, m_Velocity });
                            return true;
                        }
                        break;
                    // Stored and echoed only. MoveAxis does not read it.
                    case (int)MTBSimPhxCommands.SetAcceleration:
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            int acc = MTBTool.ConvertCan29Long(dataBytes, 1);
                            if (acc != m_Acceleration)
                            {
                                m_Acceleration = acc;
                                m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_EVENT,
                                    CmdNr, cmdSubNr, 0, 0, new object[] { m_CanID, m_Acceleration });
                            }
                            if (CmdClass == 25)
                                m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, m_Acceleration });
                            return true;
                        }
                        else if (CmdClass == 24)
                        {
                            m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_PARAMS, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, m_Acceleration });
                            return true;
                        }
                        break;
                    // Byte 1 is the mode. An event is sent only on a change.
                    case (int)MTBSimPhxCommands.SetTriggerMode:
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            byte val = dataBytes[1];
                            if (val != m_TriggerMode)
                            {
                                m_TriggerMode = val;
                                m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_EVENT,
                                    CmdNr, cmdSubNr, 0, 0, new object[] { m_CanID, m_TriggerMode });
                            }
                            if (CmdClass == 25)
                                m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, m_TriggerMode });
                            return true;
                        }
                        else if (CmdClass == 24)
                        {
                            m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_PARAMS, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, m_TriggerMode });
                            return true;
                        }
                        break;
                    // Writes value (from byte 3) into the slot given by the ushort at byte 1. An
                    // index of 100 or more answers UnknownParamType but still replies. Writing
                    // int.MinValue empties a slot, which hides every later entry from the count
                    // and the list. The class 24 read returns int.MinValue for an out-of-range
                    // index.
                    case (int)MTBSimPhxCommands.AddTriggerPos:
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            ushort index = MTBTool.ConvertCan29UShort(dataBytes, 1);
                            int val = MTBTool.ConvertCan29Long(dataBytes, 3);
                            if (index < m_TriggerList.Length)
                            {
                                m_TriggerList[index] = val;
                            }
                            else
                            {
                                retVal = (short)MTBSimAnswers.UnknownParamType;
                            }
                            if (CmdClass == 25)
                                m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, index, val });
                            return true;
                        }
                        else if (CmdClass == 24)
                        {
                            ushort index = MTBTool.ConvertCan29UShort(dataBytes, 1);
                            int val;
                            if (index < m_TriggerList.Length)
                            {
                                val = m_TriggerList[index];
                            }
                            else
                            {
                                val = int.MinValue;
                            }
                            m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_PARAMS, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, index, val });
                            return true;
                        }
                        break;
                    // Sends one help line per entry from slot 0 up to the first empty slot, then a
                    // completion with the count. Example: slots 0, 1 and 3 filled gives two lines
                    // and a count of 2.
                    case (int)MTBSimPhxCommands.GetTriggerList:
                        if (CmdClass == 21)
                        {
                            ushort i = 0;
                            while (i < m_TriggerList.Length && m_TriggerList[i] != int.MinValue)
                            {
                                m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_HELP, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, i, m_TriggerList[i] });
                                i++;
                            }
                            m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, i });
                            return true;
                        }
                        break;
                    // Empties every slot and resets the selection pointer to 0.
                    case (int)MTBSimPhxCommands.ResetTriggerList:
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            for (int i = 0; i < m_TriggerList.Length; i++)
                                m_TriggerList[i] = int.MinValue;
                            m_TriggerListPointer = 0;
                            if (CmdClass == 25)
                                m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID });
                            return true;
                        }
                        break;
                    // Counts entries up to the first int.MinValue, at most 100.
                    case (int)MTBSimPhxCommands.GetNumTriggerList:
                        if (CmdClass == 24)
                        {
                            ushort num = 0;
                            while (num < m_TriggerList.Length)
                            {
                                if (m_TriggerList[num] == int.MinValue)
                                    break;
                                num++;
                            }
                            m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_PARAMS, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, num });
                            return true;
                        }
                        break;
                    // Always 100, the fixed table size.
                    case (int)MTBSimPhxCommands.GetMaxNumTriggerList:
                        if (CmdClass == 24)
                        {
                            m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_PARAMS, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, (ushort)m_TriggerList.Length });
                            return true;
                        }
                        break;
                    // Moves the pointer only for an index below 100. Otherwise it answers
                    // UnknownParamType, leaves the pointer as it was and still echoes the pointer.
                    case (int)MTBSimPhxCommands.SelectNextTriggerPos:
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            ushort index = MTBTool.ConvertCan29UShort(dataBytes, 1);
                            if (index < m_TriggerList.Length)
                            {
                                m_TriggerListPointer = index;
                            }
                            else
                            {
                                retVal = (short)MTBSimAnswers.UnknownParamType;
                            }
                            if (CmdClass == 25)
                                m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, m_TriggerListPointer });
                            return true;
                        }
                        else if (CmdClass == 24)
                        {
                            m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_PARAMS, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, m_TriggerListPointer });
                            return true;
                        }
                        break;
                    // Payload layout, taken from the offsets: a 4-byte start position at byte 1, a
                    // 4-byte step size at byte 5 and a 2-byte step count at byte 9. The values are
                    // stored and reported back only.
                    case (int)MTBSimPhxCommands.SetSyncGenParams:
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            m_TriggerStartPos = MTBTool.ConvertCan29Long(dataBytes, 1);
                            m_TriggerStepSize = MTBTool.ConvertCan29Long(dataBytes, 5);
                            m_TriggerNumSteps = MTBTool.ConvertCan29UShort(dataBytes, 9);
                            if (CmdClass == 25)
                                m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, CmdNr, cmdSubNr, procID, retVal,
                                    new object[] { m_CanID, m_TriggerStartPos, m_TriggerStepSize, m_TriggerNumSteps });
                            return true;
                        }
                        else if (CmdClass == 24)
                        {
                            m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_PARAMS, CmdNr, cmdSubNr, procID, retVal,
                                new object[] { m_CanID, m_TriggerStartPos, m_TriggerStepSize, m_TriggerNumSteps });
                            return true;
                        }
                        break;
                    // Stored and reported only.
                    case (int)MTBSimPhxCommands.SelectNextSyncGenStep:
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            m_TriggerStepNumber = MTBTool.ConvertCan29UShort(dataBytes, 1);
                            if (CmdClass == 25)
                                m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, m_TriggerStepNumber });
                            return true;
                        }
                        else if (CmdClass == 24)
                        {
                            m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_PARAMS, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, m_TriggerStepNumber });
                            return true;
                        }
                        break;
                    // Byte 1 is the new handwheel state. An event is sent only on a change.
                    case (int)MTBSimPhxCommands.SetHandwheelState:
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            byte state = dataBytes[1];
                            if (state != m_HandwheelState)
                            {
                                m_HandwheelState = state;
                                m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_EVENT,
                                    CmdNr, cmdSubNr, 0, 0, new object[] { m_CanID, m_HandwheelState });
                            }
                            if (CmdClass == 25)
                                m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, m_HandwheelState });
                            return true;
                        }
                        else if (CmdClass == 24)
                        {
                            m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_PARAMS, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, m_HandwheelState });
                            return true;
                        }
                        break;
                    // Only class 27 is handled. It turns on the extra event sent at each move
                    // start.
                    case (int)MTBSimPhxCommands.FocusStabilizerControl:
                        if (CmdClass == 27)
                        {
                            m_FocusStabilizerAvailable = true;
                            return true;
                        }
                        break;
                    // Class 25 answers the actual position in a completion. Class 27 does nothing.
                    case (int)MTBSimPhxCommands.GetActualPosGUI:
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            if (CmdClass == 25)
                                m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, CmdNr, cmdSubNr, procID, retVal, new object[] { m_CanID, m_ActPos });
                            return true;
                        }
                        break;
                }
            }
            // Commands not handled above, including those for other command numbers, go to the
            // base class, whose result is returned.
            return base.ProcessCommand(DestAddr, SourceAddr, CmdClass, CmdNr, cmdSubNr, procID, dataBytes);
        }

        /// <summary>
        /// Switches between work position (1) and load position (2). Leaving state 1 first saves
        /// m_ActPos as the work position, so a later return to work lands there. During a work or
        /// load move m_WorkState is 0 and the saved position stays. Load is a relative move of
        /// -8000000 from m_TgtPos. Example: a target of 1000000 gives -7000000, which MoveAbs
        /// rejects as out of range if it is below m_MinPos. Any other value starts no move and
        /// sends nothing from here.
        /// </summary>
        protected void SetWorkState(byte workstate, short CmdClass, short cmdSubNr, short procID, byte[] dataBytes)
        {
            if (m_WorkState == 1)
                m_WorkPos = m_ActPos;
            if (workstate == 1)
            {
                MoveAbs(m_WorkPos, 0, m_Velocity, CmdClass, cmdSubNr, procID, MoveMode.MoveToWork, dataBytes);
            }
            else if (workstate == 2)
            {
                MoveRel(-8000000, 0, m_Velocity, CmdClass, cmdSubNr, procID, MoveMode.MoveToLoad, dataBytes);
            }
        }

        /// <summary>
        /// Adds delta to the current target, not to m_ActPos. Example: a move to 5000 still running
        /// at 2000, followed by MoveRel(+1000), aims at 6000. MoveAbs then range-checks the sum.
        /// </summary>
        public void MoveRel(int delta, byte moveMode, int velocity, short CmdClass, short cmdSubNr, short procID, MoveMode mode, byte[] dataBytes)
        {
            int tgtPos = m_TgtPos + delta;
            MoveAbs(tgtPos, moveMode, velocity, CmdClass, cmdSubNr, procID, mode, dataBytes);
        }

        /// <summary>
        /// Accepts pos only within m_MinPos to m_MaxPos, inclusive. Class 25 gets an addressed
        /// completion that the move thread sends when the move ends. Any other class gets an
        /// unaddressed CompletionAnswer. An out-of-range position answers ValueIsOutOfRange with
        /// the raw request bytes, to class 25 only, and leaves any running move alone.
        /// </summary>
        public void MoveAbs(int pos, byte moveMode, int velocity, short CmdClass, short cmdSubNr, short procID, MoveMode mode, byte[] dataBytes)
        {
            short retVal = 0;
            CompletionAnswer moveCompletion;
            if (pos >= m_MinPos && pos <= m_MaxPos)
            {
                if (CmdClass == 25)
                    moveCompletion = new CompletionAnswer(m_CSBase, m_CmdNr, m_CanID, (short)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, cmdSubNr, procID);
                else
                    moveCompletion = new CompletionAnswer();
                StartMove(moveCompletion, pos, moveMode, velocity, mode);
                return;
            }

            retVal = (short)MTBSimAnswers.ValueIsOutOfRange;
            if (CmdClass == 25)
                m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_COMPLETE, m_CmdNr, cmdSubNr, procID, retVal, new object[] { dataBytes });
        }

        // Start move async thread
        protected virtual void StartMove(CompletionAnswer moveCompletion, int pos, byte moveMode, int velocity, MoveMode mode)
        {
            // The thread is created on the first move and then reused for the life of the axis.
            // The outer loop restarts MoveAxis if an abort escapes it.
            if (m_MoveThread == null)
            {
                // A stop's abort that reaches the thread in its finally block is raised after it;
                // catching it here keeps the thread for later moves.
                m_MoveThread = new Thread(() => { while (true) { try { MoveAxis(); } catch (ThreadAbortException) { Thread.ResetAbort(); } } });
                m_MoveThread.IsBackground = true;
                m_MoveThread.Name = "MTBSimPhxAxis: DevID(" + m_CanID + ")-Move Thread";
                m_MoveThread.Start();
            }

            // Ends any running move and waits until its thread has sent its completion and cleared
            // the active flag. The previous class 25 command therefore receives ProcessCanceled
            // before this move's parameters overwrite the shared fields.
            StopMove(new CompletionAnswer());
            // Reset so that a StopMove waiting on this move is not woken by the Set left over from
            // the previous move.
            m_MoveStopped.Reset();
            // Active from here on, so a stop or move that comes before the thread wakes waits for
            // this move's completion instead of overwriting it.
            MoveThreadIsActive = true;
            // All move fields are written before m_MoveStart.Set, so the thread reads this move's
            // values when it wakes.
            m_MoveThreadCompletion = moveCompletion;
            m_MoveThreadMode = mode;
            m_NewPos = pos;
            m_CurrentMoveVelocity = velocity;
            m_CurrentMoveMode = moveMode;
            m_MoveStart.Set();
        }

        /// <summary>
        /// Aborts the move thread only while it is inside a move. The ThreadAbortException lands in
        /// MoveAxis's catch, which sends the move's own completion with ProcessCanceled. Then it
        /// waits for the thread to finish and sends stopCompletion with the final position. With no
        /// move active it replies at once with m_ActPos.
        /// </summary>
        protected void StopMove(CompletionAnswer stopCompletion)
        {
            if (MoveThreadIsMoving)
                m_MoveThread.Abort();
            // A signal that an earlier move set after no one waited ends only one pass.
            while (MoveThreadIsActive)
                m_MoveStopped.WaitOne();
            // Position sent here is where the axis stopped, because the move thread has finished
            // writing it.
            stopCompletion.Send(0, new object[] { m_ActPos });
        }

        // Move thread
        private void MoveAxis()
        {
            // One pass per move: wait for StartMove, step toward m_TgtPos, update status and work
            // state, then send the completion. The finally block runs on normal completion and on
            // abort alike, so each started move sends exactly one completion and one m_MoveStopped
            // signal.
            while (true)
            {
                // Blocks until StartMove sets m_MoveStart after writing the move fields.
                m_MoveStart.WaitOne();
                // Both flags are set before any work, so StopMove sees the move from here on.
                // MoveThreadIsMoving is set first thing in the try, so a stop's abort lands in it.
                MoveThreadIsActive = true;
                // The handlers run on this thread, so a slow handler delays the start of the move.
                if (MoveStarted != null)
                    MoveStarted.Invoke();

                // Stays Ok unless the catch below replaces it with ProcessCanceled.
                short retVal = (short)MTBSimAnswers.Ok;
                try
                {
                    MoveThreadIsMoving = true;
                    // From here m_TgtPos shows the new target to GotoPos and to any MoveRel issued
                    // during the move.
                    m_TgtPos = m_NewPos;
                    // With position monitoring on, the start position is evented under the MoveAbs
                    // sub-command, each step under MoveRel and the final position under
                    // MoveManual.
                    if (m_PosMonitoring == PhxMonitoring.On)
                        m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_EVENT,
                            m_CmdNr, (int)MTBSimPhxCommands.MoveAbs, 0, 0, new object[] { m_CanID, m_ActPos });
                    // Extra event sent with Can29Send to the fixed address 0x60 and command 179,
                    // carrying the start position.
                    if (m_FocusStabilizerAvailable)
                        m_CSBase.Can29Send(0x60, (int)MTBSimCanMessage.MessageTypes.MSG_EVENT,
                            179, (int)MTBSimPhxCommands.FocusStabilizerControl, 0, 0, new object[] { m_CanID, m_ActPos });
                    // IsSettled stays clear until the finally block, whichever way the move ends.
                    m_status.Clear(MTBSimPhxStatusBits.PhxStatus.IsSettled);
                    // During a load or work move neither position flag is set, and m_WorkState is
                    // 0, until the finally block marks the state reached.
                    if (m_MoveThreadMode == MoveMode.MoveToLoad || m_MoveThreadMode == MoveMode.MoveToWork)
                    {
                        m_WorkState = 0;
                        m_status.Clear(MTBSimPhxStatusBits.PhxStatus.IsInWorkPosition | MTBSimPhxStatusBits.PhxStatus.IsInLoadPosition);
                    }
                    // A lower hardware-stop search leaves the axis uncalibrated until it records
                    // the stop position below.
                    if (m_MoveThreadMode == MoveMode.MoveToLowerHWStop)
                        m_status.Clear(MTBSimPhxStatusBits.PhxStatus.IsCalibrated);

                    bool stop = false;
                    // Each pass waits 100 ms and moves a tenth of the velocity, so the velocity is
                    // in units per second. Example: velocity 6000000 from 0 to 1500000 steps to
                    // 600000, then 1200000, then 1500000 (clamped), in about 300 ms. Any delta
                    // below 1, including one from a zero or negative velocity, becomes 1, so the
                    // move always makes progress.
                    while (m_ActPos != m_TgtPos && !stop)
                    {
                        Thread.Sleep(100);
                        int delta = (int) (0.1 * m_CurrentMoveVelocity);
                        if (delta < 1)
                            delta = 1;
                        int pos = m_ActPos;
                        if (m_ActPos < m_TgtPos)
                        {
                            pos += delta;
                            if (pos > m_TgtPos)
                                pos = m_TgtPos;
                            // Outside the hardware-stop modes, reaching the upper software limit
                            // clamps the position to it and ends the move short of its target.
                            if (pos >= m_UpperSWLimitPos && m_MoveThreadMode != MoveMode.MoveToLowerHWStop && m_MoveThreadMode != MoveMode.MoveToUpperHWStop)
                            {
                                pos = m_UpperSWLimitPos;
                                stop = true;
                            }
                        }
                        else
                        {
                            pos -= delta;
                            if (pos < m_TgtPos)
                                pos = m_TgtPos;
                            // Downward counterpart: a step at or below the lower software limit
                            // clamps to it and ends the move, except in the hardware-stop modes.
                            if (pos <= m_LowerSWLimitPos && m_MoveThreadMode != MoveMode.MoveToLowerHWStop && m_MoveThreadMode != MoveMode.MoveToUpperHWStop)
                            {
                                pos = m_LowerSWLimitPos;
                                stop = true;
                            }
                        }
                        // The limit flags are recomputed from the new position after every step,
                        // in every mode.
                        m_ActPos = pos;
                        if (m_ActPos >= m_UpperSWLimitPos)
                            m_status.Set(MTBSimPhxStatusBits.PhxStatus.IsInUpperSWLimit);
                        else
                            m_status.Clear(MTBSimPhxStatusBits.PhxStatus.IsInUpperSWLimit);
                        if (m_ActPos <= m_LowerSWLimitPos)
                            m_status.Set(MTBSimPhxStatusBits.PhxStatus.IsInLowerSWLimit);
                        else
                            m_status.Clear(MTBSimPhxStatusBits.PhxStatus.IsInLowerSWLimit);
                        // The internal hardware stops clamp in every mode, including the
                        // hardware-stop searches, so a search toward m_MaxPos or m_MinPos ends
                        // here.
                        if (m_ActPos >= m_InternalUpperHWStopPos)
                        {
                            m_ActPos = m_InternalUpperHWStopPos;
                            m_status.Set(MTBSimPhxStatusBits.PhxStatus.IsInUpperHWLimit);
                            stop = true;
                        }
                        else
                            m_status.Clear(MTBSimPhxStatusBits.PhxStatus.IsInUpperHWLimit);
                        if (m_ActPos <= m_InternalLowerHWStopPos)
                        {
                            m_ActPos = m_InternalLowerHWStopPos;
                            m_status.Set(MTBSimPhxStatusBits.PhxStatus.IsInLowerHWLimit);
                            stop = true;
                        }
                        else
                            m_status.Clear(MTBSimPhxStatusBits.PhxStatus.IsInLowerHWLimit);
                        if (m_PosMonitoring == PhxMonitoring.On)
                            m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_EVENT,
                            m_CmdNr, (int)MTBSimPhxCommands.MoveRel, 0, 0, new object[] { m_CanID, m_ActPos });
                    }
                    // A move that ended early takes its stopping point as its target, so GotoPos
                    // and later relative moves start from there.
                    if (stop)
                        m_TgtPos = m_ActPos;

                    // The position where the search loop ended becomes the lower stop.
                    // IsCalibrated is restored and an event reports the new stop.
                    if (m_MoveThreadMode == MoveMode.MoveToLowerHWStop)
                    {
                        m_LowerHWStopPos = m_ActPos;
                        m_status.Set(MTBSimPhxStatusBits.PhxStatus.IsCalibrated);
                        m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_EVENT,
                            m_CmdNr, (int)MTBSimPhxCommands.SetLowerHWStop, 0, 0, new object[] { m_CanID, m_LowerHWStopPos });
                    }
                    else if (m_MoveThreadMode == MoveMode.MoveToUpperHWStop)
                    {
                        // Records where the upward search ended and events it. Upper searches do
                        // not touch IsCalibrated.
                        m_UpperHWStopPos = m_ActPos;
                        m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_EVENT,
                            m_CmdNr, (int)MTBSimPhxCommands.SetUpperHWStop, 0, 0, new object[] { m_CanID, m_UpperHWStopPos });
                    }
                    // Cleared before leaving the try, so a StopMove that arrives after this point
                    // waits for the finally block instead of aborting.
                    MoveThreadIsMoving = false;
                }
                catch (ThreadAbortException)
                {
                    // Aborted by StopMove: report ProcessCanceled and make the stopping point the
                    // target. A canceled load move is treated as a work move, so the finally block
                    // sets work state 1 and reports byte 1.
                    MoveThreadIsMoving = false;
                    retVal = (short)MTBSimAnswers.ProcessCanceled;
                    m_TgtPos = m_ActPos;
                    if (m_MoveThreadMode == MoveMode.MoveToLoad)
                        m_MoveThreadMode = MoveMode.MoveToWork;
                    // Cancels the abort so the thread survives and returns to waiting for the next
                    // move.
                    Thread.ResetAbort();
                }
                finally
                {
                    // Short pause before the final position event and the settled flag.
                    Thread.Sleep(30);
                    if (m_PosMonitoring == PhxMonitoring.On)
                        m_CSBase.Can29Answer((int)MTBSimCanMessage.MessageTypes.MSG_EVENT,
                            m_CmdNr, (int)MTBSimPhxCommands.MoveManual, 0, 0, new object[] { m_CanID, m_ActPos });
                    m_status.Set(MTBSimPhxStatusBits.PhxStatus.IsSettled);
                    // Only a load move ends in state 2. Every other mode, plain moves included,
                    // sets state 1 and the work-position flag, clearing the other flag.
                    if (m_MoveThreadMode == MoveMode.MoveToLoad)
                    {
                        m_WorkState = 2;
                        m_status.Modify(MTBSimPhxStatusBits.PhxStatus.IsInLoadPosition, MTBSimPhxStatusBits.PhxStatus.IsInWorkPosition);
                    }
                    else
                    {
                        m_WorkState = 1;
                        m_status.Modify(MTBSimPhxStatusBits.PhxStatus.IsInWorkPosition, MTBSimPhxStatusBits.PhxStatus.IsInLoadPosition);
                    }

                    // Completion payload by mode: a plain move sends its mode byte and final
                    // position, load and work send their state byte, and the hardware-stop
                    // searches send the recorded stop position.
                    if (m_MoveThreadMode == MoveMode.Move)
                        m_MoveThreadCompletion.Send(retVal, new object[] { m_CurrentMoveMode, m_ActPos });
                    else if (m_MoveThreadMode == MoveMode.MoveToLoad)
                        m_MoveThreadCompletion.Send(retVal, new object[] { (byte)2 });
                    else if (m_MoveThreadMode == MoveMode.MoveToWork)
                        m_MoveThreadCompletion.Send(retVal, new object[] { (byte)1 });
                    else if (m_MoveThreadMode == MoveMode.MoveToLowerHWStop)
                        m_MoveThreadCompletion.Send(retVal, new object[] { m_LowerHWStopPos });
                    else if (m_MoveThreadMode == MoveMode.MoveToUpperHWStop)
                        m_MoveThreadCompletion.Send(retVal, new object[] { m_UpperHWStopPos });
                    // The flag is cleared before the signal, so the StopMove loop, which may be
                    // waiting, finds MoveThreadIsActive false when it wakes and stops waiting.
                    MoveThreadIsActive = false;
                    m_MoveStopped.Set();
                }
            }
        }
        
    }
}
