/*
 * Simulates a two-position intermediate tube changer on CAN29. ProcessCommand handles the
 * node-state query and the subcommands of command 0xA1, replying through the owning device's
 * Can29Answer. Moves run on one background thread that is started lazily. StartMove hands the
 * target and a deferred completion reply to MoveChanger through shared fields and the m_MoveStart
 * event. MoveChanger steps the position and emits monitoring messages, then sends the completion
 * and signals m_MoveStopped. MoveThreadIsActive and the two AutoResetEvents let only one move run
 * at a time, and InitFromXML must set the step time first.
 */
using System;
using System.Threading;
using System.Xml;

namespace ZENLELIO.MTB.Simulation
{
    public class MTBSimREOIntermediateTube : IMTBSimCan29Component, IMTBSimComponent
    {
        protected MTBSimBaseCan29 m_CSBase;
        /// <summary>
        /// Error code for immediate replies; MoveChanger uses its own local zero.
        /// </summary>
        protected const Int16 errorCode = 0;

        private byte m_NodeState;
        /// <summary>
        /// Status replies add m_InitState and m_RunningState: 0x80 when idle, and 0x80 + 0x11 =
        /// 0x91 during a move.
        /// </summary>
        private byte m_InitState;
        private byte m_RunningState;

        /// <summary>
        /// Current position in 1..m_MaxPos, except that it reads 0 while a step is in progress.
        /// </summary>
        private byte m_ActPos;
        private byte m_TgtPos;
        private byte m_MaxPos;

        /// <summary>
        /// Created on the first move and kept for the life of the object; it loops forever, waiting
        /// on m_MoveStart.
        /// </summary>
        private Thread m_MoveThread;
        private AutoResetEvent m_MoveStart;
        /// <summary>
        /// Starts signaled so the first StartMove does not wait; MoveChanger sets it again after
        /// each completion.
        /// </summary>
        private AutoResetEvent m_MoveStopped;
        private bool MoveThreadIsActive;
        private CompletionAnswer m_MoveThreadCompletion;


        private byte m_MonState;
        private byte m_MonTIntervall; 
        private byte m_MonAdr;   
        private byte m_MonProcID;

        /// <summary>
        /// Seconds per step, set by InitFromXML. Until then it is 0, and each step only yields the
        /// thread.
        /// </summary>
        private double m_TypMovementTime;

        public MTBSimREOIntermediateTube(MTBSimBaseCan29 CSBase)
        {
            m_CSBase = CSBase;

            m_NodeState = 0x20;
            m_InitState = 0x80;
            m_RunningState = 0x00;

            m_ActPos = 0x01;
            m_TgtPos = m_ActPos;
            m_MaxPos = 0x02;

            m_MoveStart = new AutoResetEvent(false);
            m_MoveStopped = new AutoResetEvent(true);
            MoveThreadIsActive = false;
            m_MoveThread = null;
            m_MoveThreadCompletion = new CompletionAnswer();

            m_MonState = 0x00;
            m_MonTIntervall = 0x00;
            m_MonAdr = 0x10;
            m_MonProcID = 0x00;
        }

        #region IMTBSimComponent Member

        public void LocksChanged(object locks)
        {
        }

        public void Dispose()
        {

        }

        /// <summary>
        /// Throws if the TypMovementTime element is missing or not a number. The decimal
        /// separator is a point on every machine.
        /// </summary>
        public void InitFromXML(XmlNode node)
        {
            string movementTime = node["TypMovementTime"].InnerXml;
            m_TypMovementTime = Double.Parse(movementTime, System.Globalization.CultureInfo.InvariantCulture);
        }

        #endregion


        #region IMTBSimCan29Component Member

        public void StartSimulation()
        {
        }

        public bool ProcessCommand(short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID, byte[] dataBytes)
        {
            // node state
            if (CmdNr == 0x60 && cmdSubNr == 0x0001 && CmdClass == 0x18)
            {
                m_CSBase.Can29Answer(0x08, CmdNr, cmdSubNr, procID, errorCode, m_NodeState);
                return true;
            }

            if (CmdNr == 0xA1)
            {
                switch (cmdSubNr)
                {
                    case 0x00:                                  // init
                        if (CmdClass == 0x19)
                        {
                            // Init only restores the init-state flag; it neither moves the tube
                            // nor changes its position.
                            m_InitState = 0x80;
                            m_CSBase.Can29Answer(0x09, CmdNr, cmdSubNr, procID, errorCode, (byte)0);
                            return true;
                        }
                        break;

                    case 0x01:                                  // status
                        if (CmdClass == 0x18)
                        {
                            m_CSBase.Can29Answer(0x08, CmdNr, cmdSubNr, procID, errorCode, (byte)(m_InitState + m_RunningState));
                            return true;
                        }
                        break;

                    case 0x06:                                  // position
                        if (CmdClass == 0x18)
                        {
                            m_CSBase.Can29Answer(0x08, CmdNr, cmdSubNr, procID, errorCode, m_ActPos);
                            return true;
                        }
                        break;

                    case 0x09:                                  // move
                        if (CmdClass == 0x19)
                        {
                            // A move requested while one is running, or to a target outside
                            // 1..m_MaxPos, gets an immediate empty reply and is not queued.
                            if (m_RunningState != 0 || dataBytes[0] < 1 || dataBytes[0] > m_MaxPos)
                            {
                                m_CSBase.Can29Answer(0x09, CmdNr, cmdSubNr, procID, errorCode);
                                return true;
                            }

                            byte destAddr = dataBytes[0];
                            // The reply to the move is deferred: MoveChanger sends this completion
                            // object when the move ends, not here.
                            CompletionAnswer moveCompletion = new CompletionAnswer(m_CSBase, CmdNr, (byte)0x20, (Int16)0x09, cmdSubNr, procID);
                            StartMove(destAddr, moveCompletion );
                            return true;
                        }
                        break;

                    case 0x10:                                  // set monitoring
                        if (CmdClass == 0x1B)
                        {
                            m_MonState = dataBytes[0];
                            m_MonTIntervall = dataBytes[1];
                            m_MonAdr = dataBytes[2];
                            m_MonProcID = dataBytes[3];
                            return true;
                        }
                        break;

                    case 0x11:                                  // read monitoring
                        if (CmdClass == 0x18)
                        {
                            m_CSBase.Can29Answer(0x08, CmdNr, cmdSubNr, procID, errorCode, m_MonState, m_MonTIntervall, m_MonAdr, m_MonProcID);
                            return true;
                        }
                        break;
                }
            }
            return false;
        }

        #endregion

        protected void StartMove(byte destPos, CompletionAnswer moveCompletion )
        {
            if ( m_MoveThread == null ) 
            {
                m_MoveThread = new Thread(MoveChanger);
                m_MoveThread.IsBackground = true;
                m_MoveThread.Name = "MTBSimREOIntermediateTube-Move Thread";
                m_MoveThread.Start();
            }
            
            // Blocks the calling command thread until the worker finishes any move it is running.
            while (MoveThreadIsActive)
            {
                m_MoveStopped.WaitOne();
            }

            // Active from here on, so a stop or move that comes before the thread wakes waits for
            // this move's completion instead of overwriting it.
            m_MoveStopped.Reset();
            MoveThreadIsActive = true;
            m_TgtPos = destPos;
            m_MoveThreadCompletion = moveCompletion;
            // Wakes MoveChanger. The fields above must be set before this, so the worker reads the
            // new target and completion.
            m_MoveStart.Set();
        }

        private void MoveChanger()
        {
            while (true)
            {
                m_MoveStart.WaitOne();
                m_MoveStopped.Reset();
                MoveThreadIsActive = true;

                Int16 errorCode = 0;

                try
                {
                    // Running state 0x11 makes both the status reply and the move guard report
                    // busy until the finally block clears it.
                    m_RunningState = 0x11;
                    Int16 cmd = 0x01;

                    if ((m_MonState & 0x20) == 0x20)
                    {
                        m_CSBase.Can29Answer(0x07, 0xA1, cmd, m_MonProcID, errorCode, m_RunningState);
                    }

                    // Trace with m_MaxPos 2. From 1 to 2: (1 - 2 + 2) % 2 = 1 is not greater than
                    // 1, so moveDir is -1, and the step 1 - 1 = 0 wraps to 2. From 2 to 1: (2 - 1
                    // + 2) % 2 = 1 also gives -1 and reaches 1 directly, so every move takes one
                    // step.
                    short moveDir = ((m_ActPos - m_TgtPos + m_MaxPos) % m_MaxPos > (m_MaxPos / 2)) ? (short)+1 : (short)(-1);
                    byte actPos = m_ActPos;

                    while (m_ActPos != m_TgtPos)
                    {
                        // The visible position drops to 0 for the whole step, so a position query
                        // during a move returns 0, and monitoring bit 0x80 reports it.
                        m_ActPos = 0x00;
                        cmd = 0x06;

                        if ((m_MonState & 0x80) == 0x80)
                        { 
                            m_CSBase.Can29Answer(0x07, 0xA1, cmd, m_MonProcID, errorCode, m_ActPos);
                        }

                        // Each step takes m_TypMovementTime seconds; for example, 0.5 gives a 500
                        // ms sleep.
                        Thread.Sleep((int)(m_TypMovementTime * 1000.0));

                        actPos = (byte)(actPos + moveDir);
                        // Wrap-around keeps actPos within 1..m_MaxPos in either direction.
                        if ( actPos < 1 ) actPos = m_MaxPos;
                        if ( actPos > m_MaxPos ) actPos = 1;

                        m_ActPos = actPos;

                        if ((m_MonState & 0x80) == 0x80)
                        {
                            m_CSBase.Can29Answer(0x07, 0xA1, cmd, m_MonProcID, errorCode, m_ActPos);
                        }
                    }


                }
                catch (ThreadAbortException)
                {
                    // On an abort during a move, the target is made equal to the current position
                    // and Thread.ResetAbort cancels the abort, so the loop keeps serving later
                    // moves.
                    m_TgtPos = m_ActPos;
                    Thread.ResetAbort();
                }
                finally
                {
                    // Runs after every move, aborted or not. After a 30 ms pause it clears the
                    // running state and sends the status event if monitoring bit 0x20 is set. It
                    // then sends the deferred completion, and only after that marks the thread
                    // inactive and releases a waiting StartMove.
                    Thread.Sleep(30);
                    m_RunningState = 0x00;

                    Int16 cmd = 0x01;
                    if ((m_MonState & 0x20) == 0x20)
                    {
                        m_CSBase.Can29Answer(0x07, 0xA1, cmd, m_MonProcID, errorCode, m_RunningState);
                    }

                    m_MoveThreadCompletion.SendWithoutCanId(errorCode, (byte)0);

                    MoveThreadIsActive = false;
                    m_MoveStopped.Set();
                }
            }
        }


    }
}
