using System.Threading;
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// A drive that moves continuously toward an end position until it is stopped. Motion runs on a
    /// background thread in steps of 100 ms.
    /// </summary>
    public class MTBSimPhxContMove : MTBSimPhxChanger
    {
        protected const string nativeUnit = "native";
        public MTBSimPhxContMove(MTBSimBaseCan29 CSBase, string CanID, string Motorization,
                                 short MinPos, short MaxPos, short TypicalDeviation, short MaxDeviation) :
                                    base(CSBase, CanID, Motorization, MaxPos)

        {
            // Command number 0xA2 replaces the one set by the base class. It must be set before
            // the status object is built, because the status object is given m_CmdNr.
            this.m_CmdNr = 0xA2;
            m_TypicalDeviation = TypicalDeviation;
            m_MaxDeviation = MaxDeviation;
            this.m_MinPos = MinPos;
            // A new drive starts settled and at its lower hardware limit. Motorization "1" adds
            // the coded flag and "2" adds the motorized flag.
            MTBSimPhxStatusBits.PhxStatus initialStatus = MTBSimPhxStatusBits.PhxStatus.IsPresent | MTBSimPhxStatusBits.PhxStatus.IsInitialized | MTBSimPhxStatusBits.PhxStatus.IsSettled | MTBSimPhxStatusBits.PhxStatus.IsInLowerHWLimit;
            if (Motorization == "1") initialStatus |= MTBSimPhxStatusBits.PhxStatus.IsCoded;
            if (Motorization == "2") initialStatus |= MTBSimPhxStatusBits.PhxStatus.IsMotorized;
            this.m_status = new MTBSimPhxStatusBits(this.m_CSBase, this.m_CanID, initialStatus, this.m_CmdNr);
            // Every status bit, including the reserved ones, is monitored, so any bit change can
            // be reported.
            m_status.DoMonitoring =
                MTBSimPhxStatusBits.PhxStatus.IsPresent |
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
        }

        /*
         * Receives (a)synchronous request from master application 
         * 
         * returns true, command has been processed; false, command not for me
         */
        public override bool ProcessCommand(short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID,
                                            byte[] dataBytes)
        {
            if ((dataBytes == null) || (dataBytes.Length == 0) || (dataBytes[0] != m_CanID)) return false;
            short res = 0;
            if (CmdNr == m_CmdNr)
            {
                switch (cmdSubNr)
                {
                    case 0x3:
                        {
                            // Sub-number 0x3 is the unlocked move. A positive value drives toward
                            // m_MaxPos, a negative one toward 1, and zero stops. The answer echoes
                            // only the sign, as 1 or -1, or the original value.
                            if ((CmdClass == 27) || (CmdClass == 25))
                            {
                                short pos = MTBTool.ConvertCan29Short(dataBytes, 1);
                                // In hibernation no move starts. Result 66 is returned, but the
                                // command is still claimed.
                                if (m_CSBase.HibernationState > 0)
                                {
                                    res = 66;//The action cannot be executed because the system is in deep sleep mode.
                                    // proc_id EVENT is always sent regardless of cant response because of powersave mode
                                    if (CmdClass == 25)
                                        m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, res, m_CanID, pos);

                                    return true;
                                }
								// When the device is locked, this command gives result 20 and does
								// nothing. Sub-number 0x13 below is the reverse: it only acts
								// while locked and gives 35 when unlocked.
								if (((PhxLockBits)(m_CSBase.Locks ?? new PhxLockBits()))[m_CanID])
                                {
                                    res = 20;
                                }
                                else if (pos > 0)
                                {
                                    MoveAbs(m_MaxPos, 27, cmdSubNr, procID, dataBytes);
                                    pos = 1;
                                }
                                else if (pos < 0)
                                {
                                    MoveAbs(1, 27, cmdSubNr, procID, dataBytes);
                                    pos = -1;
                                }
                                else
                                {
                                    StopMove(new CompletionAnswer());
                                }
                                // return "true" and the proc_id EVENT is always sent regardless of cant response
                                if (CmdClass == 25)
                                    m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, res, m_CanID, pos);
                                return true;
                            }
                            break;
                        }
                    case 0x13:
                        {
                            if ((CmdClass == 27) || (CmdClass == 25))
                            {
                                short pos = MTBTool.ConvertCan29Short(dataBytes, 1);
                                if (m_CSBase.HibernationState > 0)
                                {
                                    res = 66;//The action cannot be executed because the system is in deep sleep mode.
                                    // proc_id EVENT is always sent regardless of cant response because of powersave mode
                                    if (CmdClass == 25)
                                        m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, res, m_CanID, pos);

                                    return true;
                                }
								if (! ((PhxLockBits)(m_CSBase.Locks ?? new PhxLockBits()))[m_CanID])
                                {
                                    res = 35;
                                }
                                else if (pos > 0)
                                {
                                    MoveAbs(m_MaxPos, 27, cmdSubNr, procID, dataBytes);
                                    pos = 1;
                                }
                                else if (pos < 0)
                                {
                                    MoveAbs(1, 27, cmdSubNr, procID, dataBytes);
                                    pos = -1;
                                }
                                else
                                {
                                    StopMove(new CompletionAnswer());
                                }
                                // return "true" and the proc_id EVENT is always sent regardless of cant response
                                if (CmdClass == 25)
                                    m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, res, m_CanID, pos);
                                return true;
                            }
                            break;
                        }
                    case 0x8:
                        {
                            if (CmdClass == 21)
                            {
                                // Sub-number 0x8 reports the unit name. This drive only offers the
                                // native unit.
                                m_CSBase.Can29Answer(9, this.m_CmdNr, cmdSubNr, procID, res, m_CanID,  nativeUnit);
                                return true;
                            }
                            break;
                        }
                    case 0x9:
                        {
                            if (CmdClass == 21)
                            {
                                // Parameter are not available
                                res = 10;
                                // Sub-number 0x9 has no conversion table here, so it always
                                // answers result 10 with zero values.
                                m_CSBase.Can29Answer(9, this.m_CmdNr, cmdSubNr, procID, res, m_CanID, (short)0, (float)0.0);
                                return true;
                            }
                            break;
                        }
                }
            }
            return (base.ProcessCommand(DestAddr, SourceAddr, CmdClass, CmdNr, cmdSubNr, procID, dataBytes));
        }

        public override void MoveRel(short delta, short CmdClass, short cmdSubNr, short procID, byte[] dataBytes)
        {
            // There is no range check or wrap-around here; limits are left to MoveAbs. The short
            // addition can overflow for large deltas.
            short newpos = (short)(m_TgtPos + delta);
            MoveAbs(newpos, CmdClass, cmdSubNr, procID, dataBytes);
        }

        /*
         * Spezielle Methode für die ContMove Hardware zum Starten eines Move-Prozesses.
         */
        public override void StartMove(CompletionAnswer moveCompletion)
        {
            // Thread wird benötigt, wenn eine delayed Completion simuliert werden soll
            if (m_MoveThread == null)
            {
                // The move thread is created lazily, once. It is a background thread, so it does
                // not keep the process alive.
                // A stop's abort that reaches the thread in its finally block is raised after it;
                // catching it here keeps the thread for later moves.
                m_MoveThread = new Thread(() => { while (true) { try { MoveContMove(); } catch (ThreadAbortException) { Thread.ResetAbort(); } } });
                m_MoveThread.IsBackground = true;
                m_MoveThread.Name = "MTBSimPhxContMove: DevID(" + m_CanID + ")-Move Thread";
                m_MoveThread.Start();
            }
            // Any running move is stopped before the new completion is stored. This way the old
            // move's finally block reports to the old completion.
            StopMove(new CompletionAnswer());
            m_MoveStopped.Reset();
            // Active from here on, so a stop or move that comes before the thread wakes waits for
            // this move's completion instead of overwriting it.
            MoveThreadIsActive = true;
            // completion and thread loop must be active ...
            m_MoveThreadCompletion = moveCompletion;

            // ... and start the thread to ...
            m_MoveStart.Set();
        }

        private void MoveContMove()
        {
            while (true)
            {
                m_MoveStart.WaitOne();
                // These flags are written by this thread (MoveThreadIsActive by StartMove too) and
                // read by the base class to know whether a move is in progress.
                MoveThreadIsActive = true;
                short res = 0;
                try
                {
                    // set first thing in the try, so a stop's abort lands in it
                    MoveThreadIsMoving = true;
                    // m_NewPos is taken as the target only once the thread wakes up. A MoveAbs
                    // issued before that replaces the pending target.
                    m_TgtPos = m_NewPos;
                    if (m_PosMonitoring == PhxMonitoring.On)
                        m_CSBase.Can29Answer(7, m_CmdNr, 0x1, 0, 0, m_CanID, m_ActPos);
                    m_status.Clear(MTBSimPhxStatusBits.PhxStatus.IsSettled);
                    while (m_ActPos != m_TgtPos)
                    {
                        Thread.Sleep(100);
                        // compute position of plc motion by assuming typical velocity 
                        // Motorized objectives are driven by a stepper motor.
                        // 10 ms per step (10mm/s = 1k steps /s) is a typical datasheet parameter.
                        // The typical velocity can differ a lot for different objectives.
                        // 20 mm/s is the maximum possible velocity (0.1ms per step).
                        short disp = (short)System.Math.Max(1, .1 / m_TypMovementTime);
                        short newpos = m_ActPos;
                        if (m_ActPos < m_TgtPos)
                        {
                            newpos += disp;
                            if (newpos > m_TgtPos) newpos = m_TgtPos;
                        }
                        else
                        {
                            newpos -= disp;
                            if (newpos < m_TgtPos) newpos = m_TgtPos;
                        }
                        m_ActPos = newpos;
                        // Both limit flags are cleared after each step and set again only if the
                        // new position is at an end: at or above m_MaxPos, or at or below 1.
                        if (m_status.IsSet(MTBSimPhxStatusBits.PhxStatus.IsInLowerHWLimit))
                            m_status.Clear(MTBSimPhxStatusBits.PhxStatus.IsInLowerHWLimit);
                        if (m_status.IsSet(MTBSimPhxStatusBits.PhxStatus.IsInUpperHWLimit))
                            m_status.Clear(MTBSimPhxStatusBits.PhxStatus.IsInUpperHWLimit);
                        if (m_PosMonitoring == PhxMonitoring.On)
                            m_CSBase.Can29Answer(7, m_CmdNr, 02, 0, 0, m_CanID, m_ActPos);
                        if (m_ActPos >= m_MaxPos) m_status.Set(MTBSimPhxStatusBits.PhxStatus.IsInUpperHWLimit);
                        else if (m_ActPos <= 1) m_status.Set(MTBSimPhxStatusBits.PhxStatus.IsInLowerHWLimit);
                    }
                    MoveThreadIsMoving = false;
                }
                catch (ThreadAbortException)
                {
                    MoveThreadIsMoving = false;
                    res = 17;	// Struc // already_running
                    m_TgtPos = m_ActPos;
                    Thread.ResetAbort();
                }
                finally
                {
                    // The finally block always runs, so every move ends with a 0x3 event, the
                    // settled bit, a completion and the stopped signal. This holds even after an
                    // abort.
                    Thread.Sleep(30);	// for simulation that statusbit IsSettled is checked even if movment completed
                    if (m_PosMonitoring == PhxMonitoring.On)
                        m_CSBase.Can29Answer(7, m_CmdNr, 03, 0, 0, m_CanID, m_ActPos);
                    m_status.Set(MTBSimPhxStatusBits.PhxStatus.IsSettled);
                    m_MoveThreadCompletion.Send(res, (object) m_ActPos);
                    MoveThreadIsActive = false;
                    m_MoveStopped.Set();
                }
            }
        }
    }
}
