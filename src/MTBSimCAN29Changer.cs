/*
 * Simulates a position changer on the CAN29 bus, which wraps around like a revolver unless it is
 * configured as a slider, with positions 1 to m_MaxPos. ProcessCommand accepts only frames whose
 * first data byte is this device's CAN ID. It answers position and maximum reads directly and
 * turns absolute and relative move requests into MoveAbs, which stores the target in m_NewPos and
 * calls StartMove. StartMove stops any running move and then wakes one background thread, created
 * on first use. MoveChanger on that thread steps m_ActPos toward the target, reports each step
 * while position monitoring is on, and sends the stored completion when the move ends or is
 * aborted. Sub-commands not handled here fall through to the base class.
 */
using System;
using System.Threading;
using System.Xml;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// Raised with false when a move or stop begins and with true when it has ended.
    /// </summary>
    public delegate void MTBSimCAN29ChangerCompletionEventHandler(bool isCompleted);

    /// <summary>
    /// m_ActPos, m_TgtPos, m_NewPos and m_MoveThreadCompletion are shared between the thread that
    /// processes commands and the move thread. The hand-off between them is ordered by the
    /// inherited m_MoveStart and m_MoveStopped events and by the MoveThreadIsActive flag.
    /// </summary>
    public class MTBSimCAN29Changer : MTBSimCAN29ComponentsBase, IMTBSimCan29Component
    {
        /// <summary>
        /// Current position, from 1 to m_MaxPos while the changer is at rest. The move thread sets
        /// it to 0 while travelling between two positions, and an aborted move restores the last
        /// position it reached.
        /// </summary>
        public Int16 m_ActPos;
        /// <summary>
        /// Target of the running or last move. The move thread copies m_NewPos here when a move
        /// starts, an abort sets it to where the changer stopped, and MoveRel adds its delta to
        /// this value rather than to m_ActPos.
        /// </summary>
        public Int16 m_TgtPos;
        /// <summary>
        /// Requested target passed from MoveAbs to the move thread; it becomes m_TgtPos only when
        /// the thread wakes.
        /// </summary>
        protected Int16 m_NewPos;
        /// <summary>
        /// Highest position. It is also the number of positions used for wrap-around and the limit
        /// on a MoveRel delta.
        /// </summary>
        public Int16 m_MaxPos;
        /// <summary>
        /// Lowest accepted absolute position. The wrap logic in MoveRel and MoveChanger uses 1
        /// directly, not this field.
        /// </summary>
        public Int16 m_MinPos;
        /// <summary>
        /// Completion sent by the move thread when the current move finishes. StartMove replaces it
        /// only after the previous move's completion has been sent.
        /// </summary>
        protected CompletionAnswer m_MoveThreadCompletion;
        /// <summary>
        /// When true, each move takes a single step straight to the target, still with one
        /// m_TypMovementTime delay and the intermediate 0 report.
        /// </summary>
        public bool MoveDirectlyToTarget { get; set; }
        protected Int16 m_TypicalDeviation;
        protected Int16 m_MaxDeviation;

        /// <summary>
        /// Raised on the move thread. Handlers run there, and the false call delays the start of
        /// stepping until they return.
        /// </summary>
        public event MTBSimCAN29ChangerCompletionEventHandler MoveCompleted;
        protected virtual void FireMoveCompletedEvent(bool isCompleted)
        {
            if (MoveCompleted != null)
                MoveCompleted.Invoke(isCompleted);
        }

        /// <summary>
        /// Raised by StopMove. Because StartMove also calls StopMove, every new move raises false
        /// and then true here before it begins.
        /// </summary>
        public event MTBSimCAN29ChangerCompletionEventHandler StopCompleted;

        /// <summary>
        /// When true, the 0 report sent while the changer is between positions is left out; the
        /// report of each reached position is still sent.
        /// </summary>
        protected bool m_suppress0Position;
        /// <summary>
        /// When true, the direction is chosen by plain comparison, so the move never takes the
        /// shorter way around; the wrap checks in the step loop still run.
        /// </summary>
        protected bool m_isSlider;

        /// <summary>
        /// Error code answered when a normal move request arrives while m_LockState is nonzero.
        /// </summary>
        protected const Int16 ERR_DEVICE_LOCKED = 20;
        /// <summary>
        /// Error code answered when a _NOLOCK move request arrives while m_LockState is zero.
        /// </summary>
        protected const Int16 ERR_DEVICE_NOT_LOCKED = 35;

        /// <summary>
        /// Starts at position 1 with target 1. Motorization "1" adds IsCoded and "2" adds
        /// IsMotorized to the initial status; any other string adds neither. m_status is created
        /// here, and the base InitFromXML later uses it to set HasTrigger.
        /// </summary>
        public MTBSimCAN29Changer(MTBSimBaseCan29 CSBase, string CanID, string Motorization, Int16 MaxPos)
            : base (CSBase, CanID, Motorization, CAN29CmdNr.Changer)
        {
            MoveDirectlyToTarget = false;
            m_suppress0Position = false;
            m_isSlider = false;

            m_MaxPos = MaxPos;
            m_MinPos = 1;
            m_ActPos = 1;
            m_TgtPos = m_ActPos;
            m_TypicalDeviation = 0;
            m_MaxDeviation = 0;
            //initialize the status
            MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus statusInitVal =  (MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsPresent
                                                                                     |
                                                                                    MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsInitialized
                                                                                    |
                                                                                    MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsInValidPosition);
            if (Motorization == "1")
            {
                statusInitVal |= MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsCoded;                
            }
            if (Motorization == "2")
            {
                statusInitVal |= MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsMotorized;
            }
            m_status = new MTBSimCAN29ComponentStatusBits(m_CSBase, m_CanID, statusInitVal, m_CmdNr);
            //get the changer to send status msg on change
            m_status.DoMonitoring = MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsPresent
                                    |
                                    MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsCoded
                                    |
                                    MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsMotorized
                                    |
                                    MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.CanConvertValues
                                    |
                                    MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.HasKeys
                                    |
                                    MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.HasOpticalReferenceSensor
                                    |
                                    MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.HasColorReferenceSensor
                                    |
                                    MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.res7
                                    |
                                    MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsDriverEnabled
                                    |
                                    MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsInitialized
                                    |
                                    MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsRunning
                                    |
                                    MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsInValidPosition
                                    |
                                    MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.HasTrigger
                                    |
                                    MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.res13
                                    |
                                    MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.res14
                                    |
                                    MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.res15
                                    ;
        }

        /// <summary>
        /// Calls the base first, which reads the movement time and the trigger flag.
        /// Suppress0Position and IsSlider are switched on only by the exact text "true"; any other
        /// text or a missing element leaves them false. StartPosition sets both the current and the
        /// target position, so no move is pending afterwards.
        /// </summary>
        public override void InitFromXML(XmlNode node)
        {
            base.InitFromXML(node);
            if (node["Suppress0Position"] != null)
            { //Ausgabe der Position 0 unterdrücken
                if (node["Suppress0Position"].InnerText == "true")
                    m_suppress0Position = true;
            }
            if (node["IsSlider"] != null)
            { //Schieber oder Revolver
                if (node["IsSlider"].InnerText == "true")
                    m_isSlider = true;
            }
            if (node["StartPosition"] != null)
            { //Startwerte setzen
                // If StartPosition cannot be parsed, both positions keep their values from the
                // constructor.
                Int16 startPos;
                if (Int16.TryParse(node["StartPosition"].InnerText, out startPos))
                {
                    m_ActPos = startPos;
                    m_TgtPos = startPos;
                }
            }
        }

        /// <summary>
        /// Returns true when the frame was handled here or by the base. A frame whose first data
        /// byte is not this CAN ID returns false at once and never reaches the base. SET_VALUE
        /// requests get direct answers; SET_VALUE_ACK requests are carried out without those
        /// answers.
        /// </summary>
        public override bool ProcessCommand(short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID, byte[] dataBytes)
        {
            
            if (dataBytes == null || dataBytes.Length == 0 || dataBytes[0] != m_CanID)
                return false;

            Int16 errCode = (Int16)CAN29ErrorCodes.NO_ERROR;

            if (CmdNr == m_CmdNr)
            {
                switch (cmdSubNr)
                {
                    // With SET_VALUE_ACK nothing is answered. With SET_VALUE the reply carries
                    // m_ActPos, which is 0 while a move is between positions.
                    case (Int16)CAN29SubCmdNr.CAN29_SUB_CMD_NR_ABS_POS_READ:          //for reading the actual position
                        if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE_ACK)
                        {
                            return true;
                        }
                        if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE)
                        {
                            m_CSBase.Can29Answer((Int16)MTBStatus.MTB_STATUS_SET_ACK, CmdNr, cmdSubNr, procID, errCode, new object[] { m_CanID, m_ActPos });
                            return true;
                        }
                        break;
                    case (Int16)CAN29SubCmdNr.CAN29_SUB_CMD_NR_ABS_POS_CHANGE:          //for writing an new absolute position
                        if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE || CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE_ACK)
                        {
                            // Any nonzero lock state refuses this request, and the reply carries
                            // the unchanged current position.
                            if (m_LockState != 0)
                            {
                                if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE)
                                    m_CSBase.Can29Answer((Int16)MTBStatus.MTB_STATUS_SET_ACK, CmdNr, cmdSubNr, procID, ERR_DEVICE_LOCKED, new object[] { m_CanID, m_ActPos });
                                return true;
                            }
                            // The target is read from the data bytes starting at index 1, just
                            // after the CAN ID byte.
                            Int16 newPos = MTBTool.ConvertCan29Short(dataBytes, 1);
                            MoveAbs(newPos, CmdClass, cmdSubNr, procID, dataBytes);
                            return true;
                        }
                        else if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_GET_VALUE)
                        {
                            // GET_VALUE on this sub-command returns the current position, not the
                            // pending target.
                            m_CSBase.Can29Answer((Int16)MTBStatus.MTB_STATUS_VALUE, CmdNr, cmdSubNr, procID, errCode, new object[] { m_CanID, m_ActPos });
                            return true;
                        }
                        break;
                    case (Int16)CAN29SubCmdNr.CAN29_SUB_CMD_NR_ABS_POS_CHANGE_NOLOCK:          //for writing an new absolute position if no lock is required
                        if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE || CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE_ACK)
                        {
                            // The check is the reverse of the normal move: this variant is refused
                            // while the lock state is zero.
                            if (m_LockState == 0)
                            {
                                if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE)
                                    m_CSBase.Can29Answer((Int16)MTBStatus.MTB_STATUS_SET_ACK, CmdNr, cmdSubNr, procID, ERR_DEVICE_NOT_LOCKED, new object[] { m_CanID, m_ActPos });
                                return true;
                            }
                            Int16 newPos = MTBTool.ConvertCan29Short(dataBytes, 1);
                            MoveAbs(newPos, CmdClass, cmdSubNr, procID, dataBytes);
                            return true;
                        }
                        break;
                    case (Int16)CAN29SubCmdNr.CAN29_SUB_CMD_NR_REL_POS_CHANGE:          //for writing an new relative position
                        if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE || CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE_ACK)
                        {
                            // The delta is read before the lock check so that a refusal can echo
                            // it back instead of the position.
                            Int16 newPos = MTBTool.ConvertCan29Short(dataBytes, 1);
                            if (m_LockState != 0)
                            {
                                if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE)
                                    m_CSBase.Can29Answer((Int16)MTBStatus.MTB_STATUS_SET_ACK, CmdNr, cmdSubNr, procID, ERR_DEVICE_LOCKED, new object[] { m_CanID, newPos });
                                return true;
                            }
                            MoveRel(newPos, CmdClass, cmdSubNr, procID, dataBytes);
                            return true;
                        }
                        break;
                    case (Int16)CAN29SubCmdNr.CAN29_SUB_CMD_NR_REL_POS_CHANGE_NOLOCK:          //for writing an new relative position if no lock is required
                        if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE || CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE_ACK)
                        {
                            Int16 newPos = MTBTool.ConvertCan29Short(dataBytes, 1);
                            if (m_LockState == 0)
                            {
                                if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE)
                                    m_CSBase.Can29Answer((Int16)MTBStatus.MTB_STATUS_SET_ACK, CmdNr, cmdSubNr, procID, ERR_DEVICE_NOT_LOCKED, new object[] { m_CanID, newPos });
                                return true;
                            }
                            MoveRel(newPos, CmdClass, cmdSubNr, procID, dataBytes);
                            return true;
                        }
                        break;
                    case (Int16)CAN29SubCmdNr.CAN29_SUB_CMD_NR_STOP:          //to stop an actually running movement of a compound or changer
                        // With SET_VALUE_ACK the stop uses a completion built without bus
                        // parameters. With SET_VALUE the completion answers SET_ACK carrying the
                        // position where the changer stopped.
                        if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE_ACK)
                        {
                            StopMove(new CompletionAnswer());
                            return true;
                        }
                        else if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE)
                        {
                            CompletionAnswer stopCompletion = new CompletionAnswer(m_CSBase, m_CmdNr, m_CanID, (Int16)MTBStatus.MTB_STATUS_SET_ACK, cmdSubNr, procID);
                            StopMove(stopCompletion);
                            return true;
                        }
                        break;
                    case (Int16)CAN29SubCmdNr.CAN29_SUB_CMD_NR_MAX_VALUE:   //for reading the maximum value (Slot or Changer)
                        if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_GET_VALUE)
                        {
                            m_CSBase.Can29Answer((Int16)MTBStatus.MTB_STATUS_VALUE, CmdNr, cmdSubNr, procID, errCode, new object[] { m_CanID, m_MaxPos });
                            return true;
                        }
                        break;
                }
            }

            //Check the other common components
            return base.ProcessCommand(DestAddr, SourceAddr, CmdClass, CmdNr, cmdSubNr, procID, dataBytes);
        }

        /// <summary>
        /// The delta must lie between -m_MaxPos and m_MaxPos and must not be 0; otherwise
        /// ERR_INVALID_DATA_RANGE is answered for SET_VALUE and nothing moves. The delta is added
        /// to m_TgtPos and wrapped once into 1..m_MaxPos. One wrap is enough because the sum lies
        /// between 1-m_MaxPos and 2*m_MaxPos.
        /// </summary>
        public virtual void MoveRel(Int16 delta, Int16 CmdClass, Int16 cmdSubNr, Int16 procID, byte[] dataBytes)
        {
            if (delta < -m_MaxPos || delta > m_MaxPos || delta == 0)
            {
                Int16 errCode = (Int16)CAN29ErrorCodes.ERR_INVALID_DATA_RANGE;
                if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE)
                    m_CSBase.Can29Answer((Int16)MTBStatus.MTB_STATUS_SET_ACK, m_CmdNr, cmdSubNr, procID, errCode, new object[] { dataBytes });
                return;
            }
            // Example with m_MaxPos 6: target 5 plus 3 gives 8, minus 6 is 2. Target 2 minus 4
            // gives -2, plus 6 is 4.
            Int16 newPos = (Int16)(m_TgtPos + delta);
            if (newPos > m_MaxPos)
            {
                newPos -= m_MaxPos;
            }
            else if (newPos < 1)
            {
                newPos += m_MaxPos;
            }
            MoveAbs(newPos, CmdClass, cmdSubNr, procID, dataBytes);
        }

        /// <summary>
        /// Accepts m_MinPos..m_MaxPos inclusive. A valid position is stored in m_NewPos, and
        /// StartMove receives a completion that answers SET_ACK for SET_VALUE requests; for other
        /// classes the completion is built without bus parameters. An out-of-range position gets
        /// ERR_INVALID_DATA_RANGE, for SET_VALUE only, with the raw data bytes echoed.
        /// </summary>
        public virtual void MoveAbs(Int16 pos, Int16 CmdClass, Int16 cmdSubNr, Int16 procID, byte[] dataBytes)
        {
            if (pos >= m_MinPos && pos <= m_MaxPos)
            {
                m_NewPos = pos;
                CompletionAnswer moveCompletion;
                if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE)
                {
                    moveCompletion = new CompletionAnswer(m_CSBase, m_CmdNr, m_CanID, (Int16)MTBStatus.MTB_STATUS_SET_ACK, cmdSubNr, procID);
                }
                else
                {
                    moveCompletion = new CompletionAnswer();
                }
                StartMove(moveCompletion);
            }
            else
            {
                Int16 errCode = (Int16)CAN29ErrorCodes.ERR_INVALID_DATA_RANGE;
                if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE)
                    m_CSBase.Can29Answer((Int16)MTBStatus.MTB_STATUS_SET_ACK, m_CmdNr, cmdSubNr, procID, errCode, new object[] { dataBytes });
            }
        }

        /// <summary>
        /// The thread is created once and reused for every later move. StopMove is called first and
        /// returns only after any running move has sent its own completion, so the old completion
        /// goes out before m_MoveThreadCompletion is replaced.
        /// </summary>
        public virtual void StartMove(CompletionAnswer moveCompletion)
        {
            if (m_MoveThread == null)
            {
                m_MoveThread = new Thread(MoveChanger);
                m_MoveThread.IsBackground = true;
                m_MoveThread.Name = "MTBSimCAN29Changer: DevID(" + m_CanID + ")-Move Thread";
                m_MoveThread.Start();
            }
            StopMove(new CompletionAnswer());
            // Active from here on, so a stop or move that comes before the thread wakes waits for
            // this move's completion instead of overwriting it.
            m_MoveStopped.Reset();
            MoveThreadIsActive = true;
            m_MoveThreadCompletion = moveCompletion;
            // Releases the move thread, which is waiting on this AutoResetEvent, for one move.
            m_MoveStart.Set();
        }

        /// <summary>
        /// Aborts only while the thread is in its stepping section; a move past that point is
        /// simply waited for. The stop completion then answers with error 0 and m_ActPos, which
        /// after an abort is the last position reached.
        /// </summary>
        public virtual void StopMove(CompletionAnswer stopCompletion)
        {
            if (StopCompleted != null)
                StopCompleted.Invoke(false);
            if (MoveThreadIsMoving)
            {
                m_MoveThread.Abort();
            }
            while (MoveThreadIsActive)
            {
                // The move thread clears the event when a move starts, so WaitOne waits for the
                // end of the current move. This is an AutoResetEvent, so only one waiter is
                // released per finished move.
                m_MoveStopped.WaitOne();
            }
            stopCompletion.Send(0, new object[] { m_ActPos });
            if (StopCompleted != null)
                StopCompleted.Invoke(true);
        }

        /// <summary>
        /// Runs endlessly on the background thread. Each pass waits for m_MoveStart and performs
        /// one move. Whether the move ended or was aborted, the finally block sends the stored
        /// completion, raises MoveCompleted(true), clears MoveThreadIsActive and signals
        /// m_MoveStopped, in that order, so StopMove wakes only after the completion has gone out.
        /// </summary>
        private void MoveChanger()
        {
            
            while (true)
            {
                try
                {
                    m_MoveStart.WaitOne();
                    m_MoveStopped.Reset();
                    MoveThreadIsActive = true;
                    Int32 errCode = 0;
                    // Holds the last position reached, so that an abort during the 0 interval can
                    // restore it.
                    Int16 tmpActPos = m_ActPos;

                    try
                    {
                        // set first thing in the try, so a stop's abort lands in it
                        MoveThreadIsMoving = true;
                        m_TgtPos = m_NewPos;
                        FireMoveCompletedEvent(false);

                        // Switches the status into the running state for the whole move; the
                        // finally block makes the reverse Modify call.
                        m_status.Modify(MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsRunning, MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsInValidPosition);
                        // Revolver direction: +1 when (m_ActPos - m_TgtPos + m_MaxPos) % m_MaxPos
                        // is greater than m_MaxPos / 2, otherwise -1. With 6 positions, 1 to 3
                        // gives 4 > 3, so +1 (1, 2, 3). 3 to 1 gives 2, so -1. 1 to 4 gives 3,
                        // which is not above 3, so -1 (1, 6, 5, 4).
                        Int16 slotIncr = (Int16)(((m_ActPos - m_TgtPos + m_MaxPos) % (m_MaxPos) > m_MaxPos / 2) ? 1 : -1);
                        if (m_isSlider)
                        {
                            // A slider does not go around, so it moves toward the larger or
                            // smaller number.
                            slotIncr = (Int16)((m_ActPos > m_TgtPos) ? -1 : 1);
                        }

                        tmpActPos = m_ActPos;
                        // If the changer is already at the target, there is no step, delay or
                        // report, but the completion is still sent.
                        while (m_ActPos != m_TgtPos)
                        {
                            // 0 marks the changer as between positions until the step's delay has
                            // passed.
                            m_ActPos = 0;
                            if (m_PosMonitoring == CAN29ComponentsMonitoring.On)
                            {
                                if (!m_suppress0Position)
                                {
                                    m_CSBase.Can29Answer((Int16)CAN29AnswerCodes.CAN29_GET_POS_ANSWER, m_CmdNr,
                                                         (Int16)CAN29SubCmdNr.CAN29_SUB_CMD_NR_ABS_POS_CHANGE, m_MonitorDevID, 0,
                                                         new object[] { m_CanID, m_ActPos });

                                }
                            }
                            // One step takes m_TypMovementTime seconds; the default of 1.0 gives
                            // 1000 ms per position.
                            Thread.Sleep((int)(m_TypMovementTime * 1000d));
                            if (MoveDirectlyToTarget)
                            {
                                tmpActPos = m_TgtPos;
                            }
                            else
                            {
                                tmpActPos += slotIncr;
                            }
                            // Keeps the position within 1..m_MaxPos: a step below 1 lands on
                            // m_MaxPos and a step above m_MaxPos lands on 1.
                            if (tmpActPos < 1)
                            {
                                tmpActPos = m_MaxPos;
                            }
                            if (tmpActPos > m_MaxPos)
                            {
                                tmpActPos = 1;
                            }
                            m_ActPos = tmpActPos;
                            if (m_PosMonitoring == CAN29ComponentsMonitoring.On)
                            {
                                m_CSBase.Can29Answer((Int16)CAN29AnswerCodes.CAN29_GET_POS_ANSWER, m_CmdNr,
                                                     (Int16)CAN29SubCmdNr.CAN29_SUB_CMD_NR_ABS_POS_CHANGE, m_MonitorDevID, 0,
                                                     new object[] { m_CanID, m_ActPos });
                            }
                        }
                        // Cleared before the try block is left, so a stop that arrives after this
                        // point waits for the move instead of aborting it.
                        MoveThreadIsMoving = false;
                    }
                    catch (ThreadAbortException)
                    {
                        MoveThreadIsMoving = false;
                        // The completion of an aborted move carries ERR_DEVICE_STOPPED instead of
                        // 0.
                        errCode = (Int16)CAN29ErrorCodes.ERR_DEVICE_STOPPED;
                        // If the abort came during a step, the last position reached is restored.
                        // The target is then set to the actual position, so a later relative move
                        // counts from where the changer stopped.
                        if (m_ActPos == 0)
                        {
                            m_ActPos = tmpActPos;
                        }
                        m_TgtPos = m_ActPos;
                        // Cancels the abort so the thread survives and goes back to waiting for
                        // the next move.
                        Thread.ResetAbort();
                    }
                    finally
                    {
                        // A fixed 30 ms pause comes before the end-of-move status change and the
                        // completion.
                        Thread.Sleep(30);
                        m_status.Modify(MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsInValidPosition, MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsRunning);
                        m_MoveThreadCompletion.Send((Int16)errCode, new object[] { m_ActPos });
                        FireMoveCompletedEvent(true);
                        MoveThreadIsActive = false;
                        m_MoveStopped.Set();
                    }
                }
                catch (ThreadAbortException)
                {
                    // An abort that arrives during the cleanup is raised after it; the thread
                    // stays alive for later moves.
                    Thread.ResetAbort();
                }
            }
            
        }

    }
}
