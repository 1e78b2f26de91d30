/*
 * Simulates a servo changer on the CAN29 bus, built on the changer base class. The constructor
 * fixes the command number 0x51 and sets the status flags from the motorization code.
 * ProcessCommand takes velocity commands (sub-numbers 4 and 20) and turns their sign into a move
 * to the maximum or minimum position, or a stop; everything else goes to the base. Moves run on
 * one long-lived thread: StartMove hands it a completion and signals m_MoveStart, and MoveContMove
 * steps m_ActPos toward the target, then sends the completion and sets m_MoveStopped.
 */
namespace ZENLELIO.MTB.Simulation
{
    public class MTBSimCAN29Servo : MTBSimCAN29Changer
    {
        /// <summary>
        /// Last velocity received; a class 0x18 query returns it, and each finished or stopped move
        /// sets it back to 0.
        /// </summary>
        protected short m_velocity;

        public MTBSimCAN29Servo(MTBSimBaseCan29 CSBase, string CanID, string Motorization, short MinPos, short MaxPos, short TypicalDeviation, short MaxDeviation) : base(CSBase, CanID, Motorization, MaxPos)
        {
            this.m_CmdNr = 0x51;
            this.m_TypicalDeviation = TypicalDeviation;
            this.m_MaxDeviation = MaxDeviation;
            this.m_MinPos = MinPos;
            this.m_velocity = 0;
            // Typical time per position step in seconds; MoveContMove divides 0.05 by it to get
            // the step per tick.
            this.m_TypMovementTime = 0.01;
            // Every servo starts present, initialized and in a valid position. Motorization "1"
            // adds IsCoded, "2" adds IsMotorized, and any other code adds neither.
            MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus isPresent = MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsPresent | MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsInitialized | MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsInValidPosition;
            if (Motorization == "1")
            {
                isPresent |= MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsCoded;
            }
            if (Motorization == "2")
            {
                isPresent |= MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsMotorized;
            }
            this.m_status = new MTBSimCAN29ComponentStatusBits(this.m_CSBase, this.m_CanID, isPresent, this.m_CmdNr);
            this.m_status.DoMonitoring = MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsPresent | MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsCoded | MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsMotorized | MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.CanConvertValues | MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.HasKeys | MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.HasOpticalReferenceSensor | MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.HasColorReferenceSensor | MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.res7 | MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsDriverEnabled | MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsInitialized | MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsRunning | MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsInValidPosition | MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.HasTrigger | MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.res13 | MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.res14 | MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.res15;
        }
        public override bool ProcessCommand(short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID, byte[] dataBytes)
        {
            // Byte 0 of the data must be this device's CAN ID; with no data or a different ID the
            // command is left unhandled.
            if (((dataBytes == null) || (dataBytes.Length == 0)) || (dataBytes[0] != this.m_CanID))
            {
                return false;
            }
            short completion = 0;
            if (CmdNr == this.m_CmdNr)
            {
                switch (cmdSubNr)
                {
                    // Classes 0x1b and 0x19 set the velocity and class 0x18 queries it; any other
                    // class falls through to the base class.
                    case 4:
                        if ((CmdClass != 0x1b) && (CmdClass != 0x19))
                        {
                            if (CmdClass == 0x18)
                            {
                                this.m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, completion, new object[] { this.m_CanID, this.m_velocity });
                                return true;
                            }
                            break;
                        }
                        // The velocity is a short read from the data after the ID byte.
                        this.m_velocity = ZENLELIO.MTB.MicControl.MTBTool.ConvertCan29Short(dataBytes, 1);
                        // Sub-number 4 moves only while the changer is unlocked; otherwise the
                        // velocity is kept but nothing moves, and class 0x19 gets completion code
                        // 20.
                        if (this.m_LockState != ChangerLockState.Unlocked)
                        {
                            if (CmdClass == 0x19)
                            {
                                this.m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, 20, new object[] { this.m_CanID, this.m_velocity });
                            }
                            return true;
                        }
                        // Only the sign counts: positive runs to m_MaxPos, negative to m_MinPos,
                        // and zero stops. For example, velocity -3 starts a move to m_MinPos.
                        if (this.m_velocity > 0)
                        {
                            this.MoveAbs(this.m_MaxPos, CmdClass, cmdSubNr, procID, dataBytes);
                            return true;
                        }
                        if (this.m_velocity < 0)
                        {
                            this.MoveAbs(this.m_MinPos, CmdClass, cmdSubNr, procID, dataBytes);
                            return true;
                        }
                        // A stop is answered here with completion 0, and only for class 0x19.
                        this.StopMove(new CompletionAnswer());
                        if (CmdClass == 0x19)
                        {
                            this.m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, completion, new object[] { this.m_CanID, this.m_velocity });
                        }
                        return true;

                    case 20:
                        if ((CmdClass != 0x1b) && (CmdClass != 0x19))
                        {
                            break;
                        }
                        this.m_velocity = ZENLELIO.MTB.MicControl.MTBTool.ConvertCan29Short(dataBytes, 1);
                        // Sub-number 20 has the reverse lock test: it moves only while the changer
                        // is not unlocked, and answers 0x23 when it is.
                        if (this.m_LockState == ChangerLockState.Unlocked)
                        {
                            if (CmdClass == 0x19)
                            {
                                this.m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, 0x23, new object[] { this.m_CanID, this.m_velocity });
                            }
                            return true;
                        }
                        if (this.m_velocity > 0)
                        {
                            this.MoveAbs(this.m_MaxPos, CmdClass, cmdSubNr, procID, dataBytes);
                            return true;
                        }
                        if (this.m_velocity < 0)
                        {
                            this.MoveAbs(this.m_MinPos, CmdClass, cmdSubNr, procID, dataBytes);
                            return true;
                        }
                        this.StopMove(new CompletionAnswer());
                        if (CmdClass == 0x19)
                        {
                            this.m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, completion, new object[] { this.m_CanID, this.m_velocity });
                        }
                        return true;

                    default:
                        break;
                }
            }
            return base.ProcessCommand(DestAddr, SourceAddr, CmdClass, CmdNr, cmdSubNr, procID, dataBytes);
        }

        public override void MoveRel(short delta, short CmdClass, short cmdSubNr, short procID, byte[] dataBytes)
        {
            // Counts from m_TgtPos, the target the move thread last took over, rather than from
            // the actual position; the sum is cast to short.
            short newPosition = (short)(this.m_TgtPos + delta);
            this.MoveAbs(newPosition, CmdClass, cmdSubNr, procID, dataBytes);
        }
        public override void StartMove(CompletionAnswer moveCompletion)
        {
            // The thread is created on the first move only and kept for all later ones.
            if (this.m_MoveThread == null)
            {
                // A stop's abort that reaches the thread in its finally block is raised after it;
                // catching it here keeps the thread for later moves.
                this.m_MoveThread = new System.Threading.Thread(() => { while (true) { try { MoveContMove(); } catch (System.Threading.ThreadAbortException) { System.Threading.Thread.ResetAbort(); } } });
                this.m_MoveThread.IsBackground = true;
                this.m_MoveThread.Name = "MTBSimCAN29Servo: DevID(" + this.m_CanID + ")-Move Thread";
                this.m_MoveThread.Start();
            }
            this.StopMove(new CompletionAnswer());
            // Active from here on, so a stop or move that comes before the thread wakes waits for
            // this move's completion instead of overwriting it.
            this.m_MoveStopped.Reset();
            this.MoveThreadIsActive = true;
            this.m_MoveThreadCompletion = moveCompletion;
            // Releases the WaitOne in MoveContMove, which then takes m_NewPos as its target.
            this.m_MoveStart.Set();
        }

        private void MoveContMove()
        {
            while (true)
            {
                // Each pass of the loop handles one move signalled by StartMove.
                this.m_MoveStart.WaitOne();
                this.m_MoveStopped.Reset();
                this.MoveThreadIsActive = true;
                short completion = 0;
                try
                {
                    // set first thing in the try, so a stop's abort lands in it
                    this.MoveThreadIsMoving = true;
                    // m_NewPos is copied only once, at the start, so a new target needs a new
                    // StartMove.
                    this.m_TgtPos = this.m_NewPos;
                    this.m_status.Modify(MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsRunning, MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsInValidPosition);
                    // Fires the move-completed event with false when the move starts, and with
                    // true in the finally block when it ends.
                    this.FireMoveCompletedEvent(false);
                    while (this.m_ActPos != this.m_TgtPos)
                    {
                        System.Threading.Thread.Sleep(50);
                        // Step size is 0.05 s divided by the typical movement time, at least 1;
                        // with 0.01 that gives 5 positions per 50 ms tick.
                        short increment = (short)System.Math.Max(1, 0.05 / this.m_TypMovementTime);
                        // Working in int and clamping to m_TgtPos keeps the result within short
                        // range before the cast. From 10 to target 22 at 5 per tick, the positions
                        // are 15, 20, 22.
                        int newPosition = this.m_ActPos;
                        if (this.m_ActPos < this.m_TgtPos)
                        {
                            newPosition = newPosition + increment;
                            if (newPosition > this.m_TgtPos)
                            {
                                newPosition = this.m_TgtPos;
                            }
                        }
                        else
                        {
                            newPosition = newPosition - increment;
                            if (newPosition < this.m_TgtPos)
                            {
                                newPosition = this.m_TgtPos;
                            }
                        }
                        this.m_ActPos = (short)newPosition;
                        // With position monitoring on, each step is reported as class 7,
                        // sub-number 2, with the new position.
                        if (this.m_PosMonitoring == CAN29ComponentsMonitoring.On)
                        {
                            this.m_CSBase.Can29Answer(7, this.m_CmdNr, 2, 0, 0, new object[] { this.m_CanID, this.m_ActPos });
                        }
                    }
                    this.MoveThreadIsMoving = false;
                    // continue still runs the finally block first, so every pass, finished or
                    // aborted, sends its completion and sets m_MoveStopped.
                    continue;
                }
                catch (System.Threading.ThreadAbortException)
                {
                    this.MoveThreadIsMoving = false;
                    // An aborted move reports completion 0x11, except for command number 0x51 on
                    // CAN ID 3, which keeps 0.
                    if ((this.m_CmdNr != 0x51) || (this.m_CanID != 3))
                    {
                        completion = 0x11;
                    }
                    // The target becomes the position where the move halted, so a following
                    // MoveRel counts from there.
                    this.m_TgtPos = this.m_ActPos;
                    // ResetAbort lets the loop go on to wait for the next move instead of ending
                    // the thread.
                    System.Threading.Thread.ResetAbort();
                    continue;
                }
                finally
                {
                    // Velocity and status are reset before the completion is sent, so whoever
                    // reacts to the completion already sees the move as ended; m_MoveStopped is
                    // set last.
                    this.m_velocity = 0;
                    System.Threading.Thread.Sleep(30);
                    this.m_status.Modify(MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsInValidPosition, MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsRunning);
                    this.m_MoveThreadCompletion.Send(completion, new object[] { this.m_ActPos });
                    this.FireMoveCompletedEvent(true);
                    this.MoveThreadIsActive = false;
                    this.m_MoveStopped.Set();
                }
            }
        }
    }
}
