/*
 * Simulates three CAN29 devices: a focus drive answering command number 0xB0, an objective turret
 * answering 0xE0, and an optics unit whose base module and filter turret answer 0xA0/0xA1. Each
 * component's ProcessCommand filters by command number, sub-number and class, replies through the
 * owning MTBSimBaseCan29's Can29Answer, and returns true when it handled the command so the base
 * can stop looking. The focus drive and filter turret run moves on a background thread started on
 * first use. StartMove stores the move parameters and signals m_MoveStart; the thread steps the
 * position and sends monitoring messages chosen by bits in m_MonState. In its finally block the
 * thread sends the move's completion, clears MoveThreadIsActive and signals m_MoveStopped. The
 * device classes build their components in the constructor and register them with AddComponent.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using CZCANSRVLib;
using System.Threading;
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// Focus drive component. Position lives in m_ActPos and moves between a lower and an upper
    /// hardware stop, initially -500000 and 500000. An optional protect position limits downward
    /// motion. Absolute, relative and velocity moves all run through StartMove and MoveAxis, so at
    /// most one move is in progress at a time.
    /// </summary>
    public class MTBSimREOFocus: IMTBSimCan29Component
    {
        //
        // protected fields
        //
        protected MTBSimBaseCan29   m_CSBase;				// reference to MTBSimBaseCan29 class

        /// <summary>
        /// Every answer from this class carries this zero error code. A refused request is
        /// signalled by a class 9 answer with no data payload; an accepted one carries a single
        /// zero byte.
        /// </summary>
        protected const short       errorCode          = 0;
        /// <summary>
        /// Only commands whose CmdNr equals this value reach the switch in ProcessCommand; the node
        /// status request is the one exception.
        /// </summary>
        protected const short       m_CmdNr            = 0xB0;

        /// <summary>
        /// Returned as-is by the node status request; nothing in this class changes it after
        /// construction.
        /// </summary>
        protected byte              m_NodeState;
        /// <summary>
        /// Reported added to m_RunningState, so it must stay in bits that do not overlap the
        /// running codes. AbsMove, RelMove, RealMove and VelMove all refuse to start unless it is
        /// exactly 0x80.
        /// </summary>
        protected byte              m_InitState;
        /// <summary>
        /// 0x00 when idle, 0x02 during an absolute move, 0x04 during a velocity move. Only the move
        /// thread writes it; commands read it to refuse or allow work while the drive moves.
        /// </summary>
        protected byte              m_RunningState;
        /// <summary>
        /// Recomputed on every move step: 0x01 at or above the upper stop, 0x02 at or below the
        /// lower stop, 0x04 at or below an enabled protect position, otherwise 0x00.
        /// </summary>
        protected byte              m_LimitState;
        /// <summary>
        /// Bit mask choosing which monitoring messages go out. 0x02 sends position after PosSet and
        /// on each move step, 0x04 sends the PosSet offset, and 0x08 sends the protect data after
        /// PosSet. 0x20 reports running-state changes, 0x40 limit-state changes, and 0x80
        /// speed-profile sets.
        /// </summary>
        protected byte              m_MonState;
        /// <summary>
        /// Scales the move tick: MoveAxis sleeps 100 ms times this value per step, and the step
        /// width grows with it in the same proportion.
        /// </summary>
        protected byte              m_MonTIntervall;
        protected byte              m_MonAdr;
        /// <summary>
        /// Used as the procID of the monitoring messages, in place of the requester's procID; the
        /// PosSet protect report is the one exception.
        /// </summary>
        protected byte              m_MonProcID;
        /// <summary>
        /// Speed handed to StartMove by AbsMove and RelMove, kept in 0..100 by MaxSpCond; the
        /// initial 0x64 is 100.
        /// </summary>
        protected byte              m_MaxSpeed;
        protected byte              m_SpeedProfile;
        /// <summary>
        /// 0x01 turns m_ProtPos into a lower bound for downward moves and for the 0x04 limit state;
        /// 0x00 ignores it.
        /// </summary>
        protected byte              m_ProtState;
        protected int               m_ProtPos;
        protected int               m_ActPos;

        /// <summary>
        /// Move thread handshake. m_MoveStart wakes the thread for exactly one move, since it is
        /// auto-reset. m_MoveStopped is signalled each time a move has sent its completion.
        /// StopMove and StartMove wait on m_MoveStopped while MoveThreadIsActive is true.
        /// </summary>
        protected Thread            m_MoveThread;
        protected AutoResetEvent    m_MoveStart;
        protected AutoResetEvent    m_MoveStopped;
        protected bool              MoveThreadIsMoving;		// MoveThread started
        protected bool              MoveThreadIsActive;		// true from Move until move completion is send
        // variables for move thread
        protected int               m_NewPos;
        /// <summary>
        /// The thread copies m_NewPos here when a move begins. When a limit or an abort ends the
        /// move early it is overwritten with m_ActPos, so it then holds the position where the axis
        /// actually stopped.
        /// </summary>
        protected int               m_TgtPos;
        /// <summary>
        /// Speed of the current move. MoveAxis turns it into a step of 0.1 × m_MonTIntervall ×
        /// velocity × 150 positions per tick, so 100 at interval 1 moves 1500 per 100 ms.
        /// </summary>
        protected int               m_CurrentMoveVelocity;
        /// <summary>
        /// Sent by the thread in its finally block when the move ends. For AbsMove and RelMove it
        /// carries the deferred answer to the request; for RealMove and VelMove it is built with no
        /// arguments.
        /// </summary>
        protected CompletionAnswer  m_MoveThreadCompletion;
        protected MoveMode          m_MoveThreadMode;


        /// <summary>
        /// Chooses the running state the thread reports: AbsMove gives 0x02 and VelocityMove gives
        /// 0x04. VelocityMove targets a hardware stop, so it runs until that stop or a Stop.
        /// </summary>
        public enum MoveMode 
        { 
            AbsMove,
            VelocityMove
        }


        /// <summary>
        /// The travel range. MoveAxis clamps positions to these values and flags a limit hit.
        /// PosSet shifts both by the same offset it applies to the position.
        /// </summary>
        protected int  m_UpperHWStopPos;
        protected int  m_LowerHWStopPos;
        /// <summary>
        /// Offset applied by the last PosSet that changed the position: new value minus old. It is
        /// answered by LastUnplannedUpdateGet and reported through monitoring bit 0x04.
        /// </summary>
        protected int  m_ZeroMove;

        /// <summary>
        /// m_MaxSpeedS is the full-scale value for VelMove: speeds must lie within ±m_MaxSpeedS and
        /// are scaled against it to 0..100. The Speed command sets both fields to one value.
        /// </summary>
        protected UInt16        m_MaxSpeedS;
        protected UInt16        m_MaxSpeedP;
        /// <summary>
        /// Accelerations are only stored and reported back by the Acceleration command; the move
        /// simulation does not use them.
        /// </summary>
        protected byte          m_AccS;
        protected byte          m_AccP;


        /// <summary>
        /// Starts idle and initialized (running state 0, init state 0x80) at position 0. The move
        /// thread is not created here; the first StartMove creates it.
        /// </summary>
        public MTBSimREOFocus(MTBSimBaseCan29 CSBase)
        {
            // set reference to MTBSimBaseCan29 class
            m_CSBase = CSBase;

            // initialize protected fields START
            m_NodeState        = 0x87;
            m_InitState        = 0x80;
            m_RunningState     = 0x00;
            m_LimitState		 = 0x00;
            m_MonState         = 0x00;
            m_MonTIntervall    = 0x01;
            m_MonAdr	         = 0x10; 
            m_MonProcID        = 0x00;
            m_MaxSpeed         = 0x64;
            m_ActPos           = 0;
            m_SpeedProfile     = 0x01;
            m_ProtState        = 0x00;
            m_ProtPos          = 0;

            m_UpperHWStopPos  = 500000;
            m_LowerHWStopPos  = -500000;
            m_ZeroMove		    = 0;

            m_MaxSpeedS        = 16384;
            m_MaxSpeedP        = 16384;
            m_AccS             = 20;
            m_AccP             = 40;

            // initialize protected fields END

            m_MoveStart			= new AutoResetEvent(false);
            // Created signalled, so a wait on it before any move has run passes at once.
            m_MoveStopped		= new AutoResetEvent(true);
            MoveThreadIsMoving	= false;
            MoveThreadIsActive	= false;
            m_MoveThread		= null;
        }


        #region IMTBSimCan29Component Members

        /// <summary>
        /// Lock changes are ignored by this component.
        /// </summary>
        public void LocksChanged(Object locks)
        {}

        public void Dispose()
        {
            // not used
        }

        public void InitFromXML(XmlNode node)
        {
            // not used
        }

        public void StartSimulation()
        {
            // not used
        }


        /// <summary>
        /// Handles one incoming command. Requests read with class 24 get a class 8 answer; requests
        /// with class 25 get a class 9 answer, refused or accepted. Class 27 sets (MonitorSet,
        /// SpeedProfileSet) get no direct answer. Returns false for any command number, sub-number
        /// or class pair not listed, so the caller can offer it to another component.
        /// </summary>
        public bool ProcessCommand(
            short DestAddr, 
            short SourceAddr, 
            short CmdClass, 
            short CmdNr, 
            short cmdSubNr, 
            short procID, 
            byte[] dataBytes)
        {
            // Node Status Request check
            if((CmdNr == 0x60)&&(cmdSubNr == 0x01)&&(CmdClass == 24))
            {
                // Node status is answered by every component of this kind that sees command
                // 0x60/0x01, independent of m_CmdNr.
                m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_NodeState);
                return true;
            }

            // List of implemented commands
            if(CmdNr == m_CmdNr)
            {
                switch(cmdSubNr)
                {
                    case 1: // InitGet
                        if(CmdClass == 24)
                        {
                            // Reports the sum of the init and running codes; e.g. initialized and
                            // in an absolute move gives 0x80 + 0x02 = 0x82.
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, new object[1] {(byte)(m_InitState + m_RunningState)});
                            return true;
                        }
                        break;

                    case 3: // LimitStatusGet
                        if(CmdClass == 24)
                        {
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, new object[1] {m_LimitState});
                            return true;
                        }
                        break;

                    case 4: // MaxSpCond
                        if(CmdClass == 25)
                        {
                            // parameter 1
                            Byte localMaxSpeed = dataBytes[0];

                            // error check
                            if(localMaxSpeed > 100)
                            {
                                // Speeds above 100 are refused with a class 9 answer carrying no
                                // payload, and m_MaxSpeed stays unchanged.
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode);
                            }
                            else if( m_RunningState != 0x00)
                            {
                                // The speed can only be changed while the drive is idle, so a
                                // running move keeps the speed it started with.
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode);
                            }
                            else
                            {
                                m_MaxSpeed = localMaxSpeed;
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, (byte)0);
                            }
                            return true;
                        }
                        break;

                    case 5: // MaxSpeedGet
                        if(CmdClass == 24)
                        {
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_MaxSpeed);
                            return true;
                        }
                        break;

                    case 6: // PosGet
                        if(CmdClass == 24)
                        {
                            // Position is read straight from m_ActPos, which the move thread
                            // updates every tick, so a read during a move returns the last step
                            // reached.
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_ActPos);
                            return true;
                        }
                        break;

                    case 7: // PosSet
                        if(CmdClass == 25)
                        {
                            // parameter 1
                            int localNewPos = MTBTool.ConvertCan29Long(dataBytes, 0);

                            // error check
                            // check if focus drive is moving
                            if(m_RunningState != 0x00)
                            {
                                // Redefining the position is refused while any move runs, because
                                // the thread is comparing m_ActPos against its target.
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode);
                            }
                            else
                            {
                                // PosSet redefines the current position without motion and shifts
                                // every absolute reference with it. E.g. at 1000, setting 0 gives
                                // m_ZeroMove -1000, the upper stop 500000 becomes 499000 and the
                                // lower stop becomes -501000, so the physical travel is unchanged.
                                m_ZeroMove = localNewPos - m_ActPos;
                                // absolute move
                                m_ActPos = localNewPos;

                                // limit correction
                                if(m_ZeroMove != 0)
                                {
                                    m_UpperHWStopPos += m_ZeroMove;
                                    m_LowerHWStopPos += m_ZeroMove;
                                    m_ProtPos        += m_ZeroMove;
                                }

                                // monitoring
                                if ((m_MonState & 0x02) != 0)
                                {
                                    // Monitoring messages go out as class 7 and carry the
                                    // sub-number of the matching get command (6 position, 21
                                    // protect data, 28 offset). This lets a listener treat them
                                    // like get answers.
                                    m_CSBase.Can29Answer(7, CmdNr, 6, m_MonProcID, errorCode, m_ActPos);
                                }
                                if ((m_MonState & 0x08) != 0)
                                {
                                    m_CSBase.Can29Answer(7, CmdNr, 21, procID, errorCode, m_ProtState, m_ProtPos);
                                }
                                if ((m_MonState & 0x04) != 0)
                                {
                                    m_CSBase.Can29Answer(7, CmdNr, 28, m_MonProcID, errorCode, m_ZeroMove);
                                }

                                // The accepting answer is sent after the monitoring messages.
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, (byte)0);
                            }
                            return true;
                        }
                        break;
                        
                    case 9: // AbsMove
                        if(CmdClass == 25)
                        {
                            // parameter 1
                            int localNewPos = MTBTool.ConvertCan29Long(dataBytes, 0);

                            // error check
                            // check if focus drive is moving
                            if(m_RunningState != 0x00)
                            {
                                // An absolute move is refused while any move runs, including a
                                // velocity move.
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode);
                            }
                            else if(m_InitState != 0x80)		// check initialization
                            {
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode);
                            }
                            else
                            {
                                // msg will be packet in the moveFocus thread
                                CompletionAnswer moveCompletion = new CompletionAnswer(m_CSBase, m_CmdNr, (Byte)DestAddr, 9, cmdSubNr, procID);
                                
                                // No answer is sent here. The completion built above is handed to
                                // the move thread, which sends it when the target is reached or
                                // the move is stopped.
                                StartMove(moveCompletion, localNewPos, m_MaxSpeed, MoveMode.AbsMove);
                            }
                            return true;
                        }
                        break;

                    case 10: // RelMove
                        // RelMove adds the received offset to the current position and then
                        // behaves exactly like AbsMove. E.g. at 1000 an offset of -300 targets
                        // 700, and the answer is deferred to the move thread.
                        if(CmdClass == 25)
                        {
                            // parameter 1
                            int localNewPos = MTBTool.ConvertCan29Long(dataBytes, 0);

                            // error check
                            // check if focus drive is moving
                            if(m_RunningState != 0x00)
                            {
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode);
                            }
                            else if(m_InitState != 0x80)		// check initialization
                            {
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode);
                            }
                            else
                            {
                                // msg will be packet in the moveFocus thread
                                CompletionAnswer moveCompletion = new CompletionAnswer(m_CSBase, m_CmdNr, (Byte)DestAddr, 9, cmdSubNr, procID);

                                // convert relative to absolute
                                localNewPos = m_ActPos + localNewPos;

                                // As for AbsMove, the completion comes from the move thread.
                                StartMove(moveCompletion, localNewPos, m_MaxSpeed, MoveMode.AbsMove);
                            }
                            return true;
                        }
                        break;

                    case 11: // RealMove
                        if(CmdClass == 25)
                        {
                            // parameter 1
                            sbyte localRelSpeed = (sbyte)dataBytes[0];

                            // error check
                            if (localRelSpeed > 100 || localRelSpeed < -100)
                            {
                                // The data byte is read as signed, so 0xF6 arrives as -10; values
                                // outside -100..100 are refused.
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode);
                            }
                            else if(m_RunningState != 0x00 && m_RunningState != 0x04)		// check if focus drive is moving
                            {
                                // A running velocity move (state 0x04) may be replaced with a new
                                // speed, but an absolute move (0x02) may not be interrupted this
                                // way.
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode);
                            }
                            else if(m_InitState != 0x80)		// check initialization
                            {
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode);
                            }
                            else
                            {
                                // A velocity move gets a completion built with no arguments. The
                                // request is answered at once below while the axis keeps moving
                                // toward a stop.
                                CompletionAnswer dummy = new CompletionAnswer();

                                if (localRelSpeed > 0)
                                {
                                    // The sign picks the stop to head for and the magnitude
                                    // becomes the velocity; e.g. -40 runs toward the lower stop at
                                    // 40.
                                    StartMove(dummy, m_UpperHWStopPos, localRelSpeed, MoveMode.VelocityMove);
                                }
                                else
                                {
                                    StartMove(dummy, m_LowerHWStopPos, -localRelSpeed, MoveMode.VelocityMove);
                                }

                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, (byte)0);
                            }

                            return true;
                        }
                        break;

                    case 12: // Stop
                        if(CmdClass == 25)
                        {
                            // create moveCompletion for MoveFocus thread
                            CompletionAnswer stopCompletion = new CompletionAnswer(m_CSBase, m_CmdNr, (Byte)DestAddr, 9, cmdSubNr, procID);

                            // StopMove aborts a running move, waits until the move thread has sent
                            // that move's own completion, and then sends this stop's answer. The
                            // stop answer therefore always follows the interrupted move's
                            // completion.
                            StopMove(stopCompletion);

                            return true;
                        }
                        break;

                    ////////////////////////////////////////////////////////////////////////////////

                    
                    case 13: // Speed
                        // msg from Software to Focus Drive to set new speed
                        if(CmdClass == 25)
                        {
                            // Sets both speed fields to the received value, which changes the
                            // scale VelMove uses for later requests.
                            UInt16 localSpeed = MTBTool.ConvertCan29UShort(dataBytes, 0);

                            m_MaxSpeedP = localSpeed;
                            m_MaxSpeedS = localSpeed;

                            m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, (byte)0);

                            return true;
                        }
                        // request from Software to Focus Drive to get actual speed
                        else if(CmdClass == 24)
                        {
                            // Answers m_MaxSpeedS first, then m_MaxSpeedP.
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_MaxSpeedS, m_MaxSpeedP);
                            return true;
                        }
                        break;

                    case 14: // Acceleration
                        // msg from Software to Focus Drive to set acceleration
                        if(CmdClass == 25)
                        {
                            // Byte 0 is stored as the P acceleration and byte 1 as the S
                            // acceleration; the get answer returns them in the same order.
                            m_AccP = dataBytes[0];
                            m_AccS = dataBytes[1];

                            m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, (byte)0);

                            return true;
                        }
                        // request from Software to Focus Drive to get actual acceleration
                        else if(CmdClass == 24)
                        {
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_AccP, m_AccS);

                            return true;
                        }
                        break;

                    case 15: // VelMove
                        // msg from software to focus drive to change fast focus movement
                        if(CmdClass == 25)
                        {
                            // parameter 1
                            Int16 localRelSpeed = MTBTool.ConvertCan29Short(dataBytes, 0);

                            // error check
                            if (localRelSpeed > m_MaxSpeedS || localRelSpeed < -m_MaxSpeedS)
                            {
                                // The speed must lie within ±m_MaxSpeedS; with the initial 16384 a
                                // request of 20000 is refused.
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode);
                            }
                            else if(m_RunningState != 0x00 && m_RunningState != 0x04)		// check if focus drive is moving
                            {
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode);
                            }
                            else if(m_InitState != 0x80)		// check initialization
                            {
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode);
                            }
                            else
                            {
                                CompletionAnswer dummy = new CompletionAnswer();

                                if (localRelSpeed > 0)
                                {
                                    // Scales the speed to 0..100 with integer division. E.g. 8192
                                    // with m_MaxSpeedS 16384 gives 50, while 100 gives 0, which
                                    // MoveAxis raises to its one-position minimum step.
                                    StartMove(dummy, m_UpperHWStopPos, (localRelSpeed * 100) / m_MaxSpeedS, MoveMode.VelocityMove);
                                }
                                else
                                {
                                    StartMove(dummy, m_LowerHWStopPos, (-localRelSpeed * 100) / m_MaxSpeedS, MoveMode.VelocityMove);
                                }

                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, (byte)0);
                            }

                            return true;
                        }
                        break;

                    case 16: // MonitorSet
                        if(CmdClass == 27)
                        {
                            // Monitoring settings are stored as sent, without range checks and
                            // without an answer. The new mask and interval take effect at the
                            // thread's next tick.
                            m_MonState	    = dataBytes[0];
                            m_MonTIntervall   = dataBytes[1];
                            m_MonAdr	    = dataBytes[2]; 
                            m_MonProcID	    = dataBytes[3];

                            return true;
                        }
                        break;

                    case 17: // MonitorGet
                        if(CmdClass == 24)
                        {
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_MonState, m_MonTIntervall, m_MonAdr, m_MonProcID);
                            return true;
                        }			
                        break;
        
                    case 18: // SpeedProfileSet
                        if(CmdClass == 27)
                        {
                            // parameter 1
                            byte localSpeedProfile = dataBytes[0];

                            // set simulation local variable if valid
                            if(localSpeedProfile < 0x03)
                            {
                                // Only values 0..2 are stored; larger values leave the profile
                                // unchanged, and the request still counts as handled.
                                m_SpeedProfile = localSpeedProfile;
                            }

                            // send code change
                            if( (m_MonState & 0x80) == 0x80)
                            {
                                // The profile report is sent whenever monitoring bit 0x80 is set,
                                // even if the value was rejected or did not change.
                                m_CSBase.Can29Answer(7, CmdNr, cmdSubNr, m_MonProcID, errorCode, m_SpeedProfile);
                            }
                            return true;
                        }
                        break;
        
                    case 19: // SpeedProfileGet
                        if(CmdClass == 24)
                        {
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_SpeedProfile);
                            return true;
                        }
                        break;

                    case 20: // ProtPosSet
                        if(CmdClass == 25)
                        {
                            // parameter 1
                            byte localProtSet = dataBytes[0];

                            // error check
                            if(localProtSet > 2)
                            {
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode);
                            }
                            else if(m_RunningState != 0x00)
                            {
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode);
                            }
                            else
                            {
                                // Option 0 disables the protect position, option 1 enables it, and
                                // option 2 captures the current position as the protect position
                                // without changing whether it is enabled.
                                if(localProtSet == 0x00)
                                {
                                    m_ProtState = 0x00;
                                }
                                else if(localProtSet == 0x01)
                                {
                                    m_ProtState = 0x01;
                                }
                                else if(localProtSet == 0x02)
                                {
                                    m_ProtPos = m_ActPos;
                                }

                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, (byte)0);
                            }

                            return true;
                        }
                        break;

                    case 21: // ProtPosGet
                        if(CmdClass == 24)
                        {
                            // Answers the enable state first, then the protect position as an int.
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_ProtState, m_ProtPos);
                            return true;
                        }
                        break;

                    case 28: // LastUnplannedUpdateGet
                        if(CmdClass == 24)
                        {
                            // Answers the offset of the last PosSet that moved the position; it
                            // stays 0 until such a PosSet arrives.
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_ZeroMove);
                            return true;
                        }
                        break;

                    default:
                        break;
                }
            }

            // Reached for any other command number, an unknown sub-number, or a known sub-number
            // with a class that case does not accept.
            return false;
        }

        #endregion


        /// <summary>
        /// Called on the command thread. It creates the move thread on first use, ends any running
        /// move through StopMove and waits for it, then publishes the new move and wakes the
        /// thread. The parameters are written before m_MoveStart.Set, so the thread reads them only
        /// after they are complete.
        /// </summary>
        protected virtual void StartMove(CompletionAnswer moveCompletion, int pos, int velocity, MoveMode mode)
        {
            if (m_MoveThread == null)
            {
                // A stop's abort that reaches the thread in its finally block is raised after it;
                // catching it here keeps the thread for later moves.
                m_MoveThread = new Thread(() => { while (true) { try { MoveAxis(); } catch (ThreadAbortException) { Thread.ResetAbort(); } } });
                // A background thread, so the endless move loop does not keep the process alive at
                // shutdown.
                m_MoveThread.IsBackground = true;
                m_MoveThread.Name = "MTBSimREOFocus: Move Thread";
                m_MoveThread.Start();
            }

            // stop old move at first
            StopMove(new CompletionAnswer());
            // Active from here on, so a stop or move that comes before the thread wakes waits for
            // this move's completion instead of overwriting it.
            m_MoveStopped.Reset();
            MoveThreadIsActive = true;
                                     
            // The thread reads these four fields once it wakes, so each move must be fully stored
            // before the signal below.
            m_MoveThreadCompletion = moveCompletion;
            m_MoveThreadMode	  = mode;
            m_NewPos              = pos;
            m_CurrentMoveVelocity = velocity;

            // Auto-reset, so one Set releases exactly one MoveAxis iteration.
            m_MoveStart.Set();
        }


        /// <summary>
        /// Ends the current move, if any, and then sends stopCompletion. When no move is active it
        /// sends the completion immediately.
        /// </summary>
        protected void StopMove(CompletionAnswer stopCompletion)
        {
            // abort moveThread
            if (MoveThreadIsMoving)
            {
                // Only a thread that is inside its step loop is aborted. A move that has already
                // finished stepping is left to send its completion on its own.
                m_MoveThread.Abort();
            }

            // wait for stop
            while (MoveThreadIsActive)
            {
                // Loops because m_MoveStopped is auto-reset and may have been signalled by an
                // earlier move. The loop only ends once the thread has cleared MoveThreadIsActive
                // after sending its completion.
                m_MoveStopped.WaitOne();
            }

            // send command complete
            stopCompletion.SendWithoutCanId(errorCode, (byte)0);
        }


        /// <summary>
        /// Body of the move thread. Each outer iteration handles one move: it waits for StartMove's
        /// signal, steps m_ActPos toward m_TgtPos once per tick until it arrives, hits a limit or
        /// is aborted, and always finishes in the finally block. The finally block resets the
        /// running state, sends the stored completion and releases waiters.
        /// </summary>
        private void MoveAxis()
        {
            while (true)
            {
                // Blocks until StartMove has stored a new move.
                m_MoveStart.WaitOne();
                m_MoveStopped.Reset();
                // Already set by StartMove; setting it again keeps it true for the whole move,
                // whoever started it.
                MoveThreadIsActive  = true;
                
                const short localErrorCode = 0x00;

                try
                {
                    // set first thing in the try, so a stop's abort lands in it
                    MoveThreadIsMoving	= true;
                    // Copies the requested position once, so StartMove writing m_NewPos later
                    // cannot redirect a move in progress.
                    m_TgtPos = m_NewPos;

                    // save last focuse drive state
                    byte tempLastState = m_RunningState;

                    // The running code is chosen from the mode. Reporting happens only when it
                    // changes, so a velocity move replacing a velocity move sends no running-state
                    // message.
                    if (m_MoveThreadMode == MoveMode.AbsMove)
                    {
                        m_RunningState = 0x02;
                    }
                    else if (m_MoveThreadMode == MoveMode.VelocityMove)
                    {                        
                        m_RunningState = 0x04;
                    }

                    if (m_RunningState != tempLastState)
                    {
                        if ((m_MonState & 0x20) == 0x20)
                        {
                            // Reports the running code plus the init code, the same sum InitGet
                            // answers.
                            m_CSBase.Can29Answer(7, m_CmdNr, 0x01, m_MonProcID, errorCode, (byte)(m_RunningState + m_InitState));
                        }
                    }

                    bool limitHit = false;

                    // Ends on reaching the target or on a clamp that set limitHit. An abort leaves
                    // the loop through the catch instead.
                    while (m_ActPos != m_TgtPos && !limitHit)
                    {
                        // A zero interval gives no pause, so the steps follow one another with no
                        // delay.
                        Thread.Sleep(100 * m_MonTIntervall);

                        // move width depends on move time and move velocity
                        int moveStep = (int)((0.1 * m_MonTIntervall) 
                             * m_CurrentMoveVelocity * 150.0);
                        // Sets a floor of one position per tick. E.g. a velocity of 0 computes 0,
                        // and interval 0 also computes 0; both still advance by 1.
                        if (moveStep < 1)
                        {
                            moveStep = 1;
                        }

                        // new pos
                        int newPos = m_ActPos;

                        // Direction is decided afresh on every tick from the current position and
                        // target, so a move never overshoots and reverses.
                        if (m_ActPos < m_TgtPos)
                        {
                            // positive move direction
                            newPos += moveStep;

                            // The target clamp comes first, so an overshooting step lands exactly
                            // on the target. The upper stop is checked next and wins when the
                            // target lies beyond it.
                            if (newPos > m_TgtPos)
                            {
                                newPos = m_TgtPos;
                            }
                            if (newPos > m_UpperHWStopPos)
                            {
                                newPos = m_UpperHWStopPos;
                                limitHit = true;
                            }
                        }
                        else
                        {
                            // negativ move direction
                            newPos -= moveStep;

                            if (newPos < m_TgtPos)
                            {
                                newPos = m_TgtPos;
                            }
                            // The protect position only limits downward motion and only while
                            // enabled. Landing on it counts as a hit, e.g. from 100 with step 150
                            // toward -500 and protect 0 the axis stops at 0.
                            if (newPos <= m_ProtPos && m_ProtState == 0x01)
                            {
                                newPos = m_ProtPos;
                                limitHit = true;
                            }
                            // The lower stop is checked last, so it wins over the protect position
                            // when that lies below the stop.
                            if (newPos < m_LowerHWStopPos)
                            {
                                newPos = m_LowerHWStopPos;
                                limitHit = true;
                            }
                        }

                        // Single write per tick; readers on the command thread see either the old
                        // or the new position.
                        m_ActPos = newPos;

                        // limit state
                        byte tempLastLimitState = m_LimitState;
                        // Later checks overwrite earlier ones, so the upper stop wins over the
                        // lower stop and the lower stop wins over the protect position; only one
                        // limit code is ever reported.
                        m_LimitState = 0x00;
                        
                        if(m_ActPos <= m_ProtPos && m_ProtState == 0x01)
                        {
                            m_LimitState = 0x04;
                        }
                        if(m_ActPos <= m_LowerHWStopPos)
                        {
                            m_LimitState = 0x02;
                        }
                        if(m_ActPos >= m_UpperHWStopPos)
                        {
                            m_LimitState = 0x01;
                        }
                        // monitor change of limit state
                        if(m_LimitState != tempLastLimitState)
                        {
                            if ((m_MonState & 0x40) == 0x40)
                            {
                                m_CSBase.Can29Answer(7, m_CmdNr, 0x03, m_MonProcID, errorCode, m_LimitState);
                            }
                        }

                        // With bit 0x02 set, position is reported after every tick, including the
                        // final one.
                        if ((m_MonState & 0x02) == 0x02)
                        {
                            m_CSBase.Can29Answer(7, m_CmdNr, 0x06, m_MonProcID, errorCode, m_ActPos);
                        }
                    }
                    
                    // correct tgt position for abort situation
                    if (limitHit)
                    {
                        // A limit-ended move records where it stopped as its target.
                        m_TgtPos = m_ActPos;
                    }

                    MoveThreadIsMoving = false;
                }
                catch (ThreadAbortException)
                {
                    // Reached when StopMove aborts the thread mid-move. The target is reset to the
                    // reached position and the abort is cancelled so the loop can continue with
                    // the next move.
                    MoveThreadIsMoving = false;
                    m_TgtPos           = m_ActPos;
                    Thread.ResetAbort();
                }
                finally
                {
                    // Runs after a normal end, a limit hit or an abort, so every move, even one
                    // aborted before its first step, reports the idle state and sends its
                    // completion.
                    Thread.Sleep(30);
                    // save last focuse drive state
                    byte tempLastState = m_RunningState;

                    // new state, stopped
                    m_RunningState = 0x00;

                    // monitor change of running state
                    if (m_RunningState != tempLastState)
                    {
                        if ((m_MonState & 0x20) == 0x20)
                        {
                            m_CSBase.Can29Answer(7, m_CmdNr, 0x01, m_MonProcID, errorCode, (byte)(m_RunningState + m_InitState));
                        }
                    }

                    // Sends the stored completion, the deferred answer for an AbsMove or RelMove.
                    m_MoveThreadCompletion.SendWithoutCanId(localErrorCode, (byte)0);
                    // Cleared only after the completion is sent, which is what lets StopMove
                    // guarantee the move's completion goes out before the stop's answer.
                    MoveThreadIsActive = false;

                    // Wakes one waiter in StopMove; its loop then sees MoveThreadIsActive false
                    // and proceeds.
                    m_MoveStopped.Set();
                }
            }
        }  // MoveAxis()



    } // class


    /// <summary>
    /// Device that hosts a BIOS component and an objective turret component on one connection. The
    /// first argument to the base constructor is 0x30; the remaining arguments pass through the
    /// port settings unchanged.
    /// </summary>
    public class MTBSimDeviceREOObjectiveTurret : MTBSimBaseCan29
    {
        protected MTBSimCan29BIOS           m_Bios;
        protected MTBSimREOObjectiveTurret  m_ObjectiveTurret;

        
        public MTBSimDeviceREOObjectiveTurret(
            CZCom_PortType  portType, 
            Int32           portNumber,
            Int32           baudRate,
            Boolean         handShake,
            String          IPAddr_USB,
            Int32           RS232DataBits,
            Int32           RS232Parity,
            Int32           RS232StopBits)
            : base(0x30, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            // The BIOS component is registered first and the turret second.
            m_Bios = new MTBSimCan29BIOS(this, "T89C51CC01", "02.002", "03/08/2004", "CZ-CAN29, 8Bit", "02.005", "03/08/2004", "REO_OR Sim");
            AddComponent(m_Bios);

            m_ObjectiveTurret = new MTBSimREOObjectiveTurret(this);
            AddComponent(m_ObjectiveTurret);
        }
    
    } // class


    /// <summary>
    /// Objective turret component that only answers reads under command number 0xE0. Nothing in the
    /// class moves it, so the position reported is always the one set in the constructor.
    /// </summary>
    public class MTBSimREOObjectiveTurret : IMTBSimCan29Component
    {
        protected MTBSimBaseCan29	m_CSBase;               // reference to MTBSimBaseCan29 class
        protected const short		errorCode = 0;
        protected Byte              m_NodeState;
        protected Byte              m_InitState;
        // monitoring
        protected Byte              m_MonState;
        protected Byte              m_MonTIntervall; 
        protected Byte              m_MonAdr;
        protected Byte              m_MonProcID;
        // axis 
        protected Byte              m_ActPos;


        public MTBSimREOObjectiveTurret(MTBSimBaseCan29 CSBase)
        {
            // set reference to MTBSimBaseCan29 class
            m_CSBase = CSBase;

            // initialize protected fields START
            m_NodeState      = 0x81;
            m_InitState      = 0x80;
            m_MonState       = 0x00;
            m_MonTIntervall  = 0x00;
            m_MonAdr	     = 0x10; 
            m_MonProcID      = 0x00;
            // Never changed afterwards; PosGet always answers 1.
            m_ActPos         = 0x01;
            // initialize protected fields END
        }


        #region IMTBSimCan29Component Members

        public void LocksChanged(Object locks)
        {}

        public void Dispose()
        {
            // not used
        }

        public void InitFromXML(XmlNode node)
        {
            // not used
        }

        public void StartSimulation()
        {
            // not used
        }

        public bool ProcessCommand(
            short DestAddr, 
            short SourceAddr, 
            short CmdClass, 
            short CmdNr, 
            short cmdSubNr, 
            short procID, 
            byte[] dataBytes)
        {
            // Node Status Request check
            if( (CmdNr == 0x60) && (cmdSubNr == 0x01) && (CmdClass == 24) )
            {
                // Node status is answered with the fixed value set in the constructor.
                m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_NodeState);
                return true;
            }

            // List of implemented commands
            if( CmdNr == 0xE0 )     // check the right command
            {
                // Only get init, position, and the monitor set/get pair are known; any other
                // sub-number falls through and returns false.
                switch(cmdSubNr)
                {
                    case 1: // Get Init
                        if (CmdClass == 24)
                        {
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_InitState);
                            return true;
                        }
                        break;
                        
                    case 6: // PosGet
                        if(CmdClass == 24)
                        {
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_ActPos);
                            return true;
                        }
                        break;

                    case 16: // MonitorSet
                        if(CmdClass == 27)
                        {
                            // Stored without validation and only read back by MonitorGet; this
                            // class sends no monitoring messages.
                            m_MonState	    = dataBytes[0];
                            m_MonTIntervall = dataBytes[1];
                            m_MonAdr	    = dataBytes[2]; 
                            m_MonProcID	    = dataBytes[3];

                            return true;
                        }
                        break;

                    case 17: // MonitorGet
                        if(CmdClass == 24)
                        {
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_MonState, m_MonTIntervall, m_MonAdr, m_MonProcID);
                            return true;
                        }			
                        break;

                    default:
                        break;
                }
            }
            return false;
        }

        #endregion



    } // class

    #region DeviceREOOpticUnit

    /// <summary>
    /// Device combining a BIOS, an optic module base, a filter turret and a zoom on one connection;
    /// the first argument to the base constructor is 0x20. The filter turret reaches the module
    /// base at StartSimulation and writes its running state during moves, so InitGet on the module
    /// reflects turret motion.
    /// </summary>
    public class MTBSimDeviceREOOpticsUnit : MTBSimBaseCan29
    {
        protected MTBSimCan29BIOS               m_Bios;
        protected MTBSimREOOpticModuleBase      m_OpticModuleBase;
        protected MTBSimREOFilterTurret         m_FilterTurret;
        protected MTBSimREOZoom                 m_Zoom;

        public MTBSimDeviceREOOpticsUnit(
            CZCom_PortType  portType, 
            Int32           portNumber,
            Int32           baudRate,
            Boolean         handShake,
            String          IPAddr_USB,
            Int32           RS232DataBits,
            Int32           RS232Parity,
            Int32           RS232StopBits)
            : base(0x20, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            m_Bios = new MTBSimCan29BIOS(this, "T89C51CC01", "02.002", "03/08/2004", "CZ-CAN29, 8Bit", "02.007", "03/08/2004", "REO_OE_FL Sim");
            AddComponent(m_Bios);

            m_OpticModuleBase = new MTBSimREOOpticModuleBase(this);
            AddComponent(m_OpticModuleBase);

            // the filter turret (0xA1) and the zoom (0xA0) share the optics module's state
            m_FilterTurret = new MTBSimREOFilterTurret(this, "1", "2", 4);
            AddComponent(m_FilterTurret);
            // Zoom component registered last, with the two numeric arguments it is constructed
            // with.
            m_Zoom = new MTBSimREOZoom(this, 0, 1000);
            AddComponent(m_Zoom);
        }

        /// <summary>
        /// Runs the base initialization first, then the filter turret's and the zoom's. The filter
        /// turret's InitFromXML throws when the node lacks a TypMovementTime element.
        /// </summary>
        public override void InitFromXML(XmlNode node)
        {
            base.InitFromXML(node);
            m_FilterTurret.InitFromXML(node);
            m_Zoom.InitFromXML(node);
        }

    } // class

    /// <summary>
    /// Holds the node, init and running state shared by the optics unit's components and answers
    /// the node status request and InitGet for command numbers 0xA0 and 0xA1.
    /// </summary>
    public class MTBSimREOOpticModuleBase : IMTBSimCan29Component
    {
        protected MTBSimBaseCan29   m_CSBase;				// reference to MTBSimBaseCan29 class
        protected const short       errorCode = 0;
        
        /// <summary>
        /// Public so the filter turret can set the running state during its moves and add bits to
        /// the node state in StartSimulation.
        /// </summary>
        public byte m_NodeState;
        public byte m_InitState;
        public byte m_RunningState;
        

        public MTBSimREOOpticModuleBase(MTBSimBaseCan29 CSBase)
        {
            // set reference to MTBSimBaseCan29 class
            m_CSBase = CSBase;

            // initialize protected fields START
            m_NodeState        = 0x81;
            m_InitState        = 0x00;
            m_RunningState     = 0x00;
            // initialize protected fields END
        }

        #region IMTBSimCan29Component Members

        public void LocksChanged(Object locks)
        {}

        public void Dispose()
        {
            // not used
        }

        public void InitFromXML(XmlNode node)
        {
            // not used
        }

        public void StartSimulation()
        {
            // not used
        }

        public bool ProcessCommand(
            short DestAddr, 
            short SourceAddr, 
            short CmdClass, 
            short CmdNr, 
            short cmdSubNr, 
            short procID, 
            byte[] dataBytes)
        {
            // Node Status Request check
            if( (CmdNr == 0x60) && (cmdSubNr == 0x01) && (CmdClass == 24) )
            {
                m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_NodeState);
                return true;
            }

            // Both command numbers read the same shared state, so the InitGet answer covers turret
            // and zoom motion alike.
            if ((CmdNr == 0xA0) || (CmdNr == 0xA1))
            {
                // check sub function number and class
                if ((cmdSubNr == 0x01) && (CmdClass == 24))  // don't use sub nr = 5
                {
                    // Answers init plus running code; e.g. init 0x00 during a turret move (0x05)
                    // gives 0x05.
                    m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, (byte)(m_InitState + m_RunningState));
                    return true;
                }            
            }

            return false;
        }

        #endregion
    } // class


    #endregion


    #region DeviceREOFilterTurret

    /// <summary>
    /// Simulated filter turret with positions 1..m_MaxPos arranged in a ring, plus a two-state
    /// shutter, all under command number 0xA1. Its running state lives in the shared optic module
    /// base, which StartSimulation must locate before ShutterSet or PosSet runs. Moves step one
    /// position per m_TypMovementTime seconds on a background thread.
    /// </summary>
    public class MTBSimREOFilterTurret : IMTBSimCan29Component
    {
        //
        // protected fields
        //
        protected MTBSimBaseCan29   m_CSBase;               // reference to MTBSimBaseCan29 class
        protected const short		errorCode = 0;
        
        protected MTBSimREOOpticModuleBase m_MTBSimREOOpticModuleBase;

        // ini parameter 
        protected double            m_TypMovementTime;

        /// <summary>
        /// Monitoring mask: 0x20 reports running-state changes, 0x40 shutter changes, and 0x80
        /// reports position on each move step.
        /// </summary>
        protected Byte              m_MonState;
        protected Byte              m_MonTIntervall;
        protected Byte              m_MonAdr; 
        protected Byte              m_MonProcID;
        // axis
        protected Byte              m_ActPos;
        /// <summary>
        /// Written by StartMove before the thread is woken and read by the thread's loop condition;
        /// on abort it is reset to the reached position.
        /// </summary>
        protected Byte              m_TgtPos;
        /// <summary>
        /// Number of positions on the ring; PosSet accepts targets 1..m_MaxPos and the move wraps
        /// across these bounds.
        /// </summary>
        protected Byte              m_MaxPos;
        /// <summary>
        /// Holds 0 or 1; ShutterSet turns any non-zero request into 1.
        /// </summary>
        protected Byte              m_ShutterPos;

        // Move pos variables
        protected Thread            m_MoveThread;
        protected AutoResetEvent    m_MoveStart;
        protected AutoResetEvent    m_MoveStopped;
        protected bool              MoveThreadIsMoving;		// MoveThread started
        protected bool              MoveThreadIsActive;		// true from Move until move completion is send
        // Variables for move thread
        protected CompletionAnswer  m_MoveThreadCompletion;


        /// <summary>
        /// Only CSBase and MaxPos are used here; the turret starts at position 1 with the shutter
        /// at 0 and a one-second step time.
        /// </summary>
        public MTBSimREOFilterTurret(MTBSimBaseCan29 CSBase, String CanID, String Motorization, short MaxPos)
        {
            // set reference to MTBSimBaseCan29 class
            m_CSBase        = CSBase;

            m_TypMovementTime    = 1;

            // initialize protected fields START
            m_MonState      = 0x00;
            m_MonTIntervall = 0x00;
            m_MonAdr	      = 0x10; 
            m_MonProcID     = 0x00;
            m_ActPos        = 0x01;
            m_TgtPos        = m_ActPos;
            m_MaxPos        = (byte)MaxPos;
            m_ShutterPos    = 0;
            // initialize protected fields END

            m_MoveStart			= new AutoResetEvent(false);
            m_MoveStopped		= new AutoResetEvent(true);
            MoveThreadIsMoving	= false;
            MoveThreadIsActive	= false;
            m_MoveThread		= null;

            // Built with no arguments, so the field is set before any PosSet has supplied a real
            // completion.
            m_MoveThreadCompletion = new CompletionAnswer();
        }


        #region IMTBSimCan29Component Members

        public void LocksChanged(Object locks)
        {}

        public void Dispose()
        {
            // not used
        }

        /// <summary>
        /// Replaces the default one-second step time with the configured value.
        /// </summary>
        public void InitFromXML(XmlNode node)
        {
            String tempStr;
            
            // TypMovementTime is the seconds per position step, with a decimal point on every
            // machine; a missing element throws.
            tempStr = node["TypMovementTime"].InnerXml;
            m_TypMovementTime = Double.Parse(tempStr, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Must run before ShutterSet, PosSet or a move, since they all dereference
        /// m_MTBSimREOOpticModuleBase. The lookup matches the exact runtime type, so a derived
        /// class would not be found.
        /// </summary>
        public void StartSimulation()
        {
            m_MTBSimREOOpticModuleBase = null;

            // get reference to MTBSimREOOpticModuleBase comp
            foreach (IMTBSimCan29Component tempComp in m_CSBase.Components)
            {
                if(tempComp.GetType() == typeof(MTBSimREOOpticModuleBase))
                {
                    m_MTBSimREOOpticModuleBase = (MTBSimREOOpticModuleBase)tempComp;
                    break;
                }
            }

            // set to ready with indexing
            m_MTBSimREOOpticModuleBase.m_NodeState |= 0x10;
        }


        /// <summary>
        /// Handles command number 0xA1 only; the node status request and InitGet for this number
        /// are answered by the optic module base.
        /// </summary>
        public bool ProcessCommand(
            short DestAddr, 
            short SourceAddr, 
            short CmdClass, 
            short CmdNr, 
            short cmdSubNr, 
            short procID, 
            byte[] dataBytes)
        {
            // The lamp is belong to ObjectiveModule so we must use the Objectiv_Module command number as CmdNr equal 0xA1H

            if (CmdNr == 0xA1)
            {
                switch(cmdSubNr)
                {
                    case 2: // ShutterSet
                        if(CmdClass == 25)
                        {
                            // error check
                            if(m_MTBSimREOOpticModuleBase.m_RunningState != 0x00)
                            {
                                // The shutter can only be switched while the turret is not moving.
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode);
                                return true;
                            }

                            byte oldShutterPos = m_ShutterPos;

                            // Any non-zero request byte closes to 1, so 0x01 and 0xFF set the same
                            // state.
                            m_ShutterPos = dataBytes[0] > 0 ? (byte)1 : (byte)0;

                            // monitor
                            if (oldShutterPos != m_ShutterPos)
                            {
                                if ((m_MonState & 0x40) == 0x40)
                                {
                                    // Shutter changes are reported under sub-number 0x03, and only
                                    // when the value actually changed.
                                    m_CSBase.Can29Answer(7, CmdNr, 0x03, m_MonProcID, errorCode, m_ShutterPos);
                                }
                            }

                            m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, (byte)0);

                            return true;
                        }
                        break;

                    case 3: // ShutterGet
                        if(CmdClass == 24)
                        {
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_ShutterPos);
                            return true;
                        }
                        break;

                    case 6: // PosGet
                        if(CmdClass == 24)
                        {
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_ActPos);
                            return true;
                        }
                        break;

                    case 9: // PosSet
                        if(CmdClass == 25)
                        {
                            // error check: moving, or a target outside 1..m_MaxPos
                            if(m_MTBSimREOOpticModuleBase.m_RunningState != 0x00 || dataBytes[0] < 1 || dataBytes[0] > m_MaxPos)
                            {
                                // Refused while moving or for a target outside 1..m_MaxPos; e.g.
                                // with four positions, 0 and 5 are refused.
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode);
                                return true;
                            }

                            byte localNewPos = dataBytes[0];
                           
                            // The answer to PosSet is deferred to the move thread, which sends
                            // this completion when the turret reaches the target.
                            CompletionAnswer moveCompletion = new CompletionAnswer(m_CSBase, CmdNr, 0x20, 9, cmdSubNr, procID);
                            StartMove(localNewPos, moveCompletion);
                            return true;
                        }
                        break;

                    case 16: // MonitorSet
                        if(CmdClass == 27)
                        {
                            m_MonState	       = dataBytes[0];
                            m_MonTIntervall    = dataBytes[1];
                            m_MonAdr	       = dataBytes[2]; 
                            m_MonProcID	       = dataBytes[3];

                            return true;
                        }
                        break;

                    case 17: // MonitorGet
                        if(CmdClass == 24)
                        {
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_MonState, m_MonTIntervall, m_MonAdr, m_MonProcID);
                        
                            return true;
                        }			
                        break;

                    default:
                        break;
                }
            }

            return false;
        }

        #endregion

        /// <summary>
        /// Unlike the focus drive, this never aborts a move: it waits until any active move has
        /// sent its completion, then publishes the new target and wakes the thread.
        /// </summary>
        protected void StartMove(Byte destPos, CompletionAnswer moveCompletion)
        {
            if (m_MoveThread == null)
            {
                m_MoveThread = new Thread(new ThreadStart(MoveChanger));
                m_MoveThread.IsBackground = true;
                m_MoveThread.Name = "MTBSimREOFilterTurret-Move Thread";
                m_MoveThread.Start();
            }

            // Loops because m_MoveStopped is auto-reset and may have been signalled by an earlier
            // move; it ends once the thread clears MoveThreadIsActive.
            while (MoveThreadIsActive)
            {
                m_MoveStopped.WaitOne();
            }

            // Active from here on, so a stop or move that comes before the thread wakes waits for
            // this move's completion instead of overwriting it.
            m_MoveStopped.Reset();
            MoveThreadIsActive  = true;
            m_TgtPos	            = destPos;
            m_MoveThreadCompletion	= moveCompletion;


            m_MoveStart.Set();
        }// StartMove


        /// <summary>
        /// Body of the turret move thread. Each iteration waits for StartMove, marks the shared
        /// running state 0x05, steps around the ring to m_TgtPos, and in finally resets the running
        /// state, reports it and sends the completion. A PosSet to the current position still
        /// reports a move and sends its completion.
        /// </summary>
        private void MoveChanger()
        {
            while (true)
            {
                m_MoveStart.WaitOne();
                m_MoveStopped.Reset();
                MoveThreadIsMoving	= true;
                MoveThreadIsActive  = true;
                
                const short localErrorCode	= 0x00;


                try
                {
                    // Written into the shared module base, so that module's InitGet and the
                    // turret's ShutterSet and PosSet see the turret as moving.
                    m_MTBSimREOOpticModuleBase.m_RunningState	= 0x05;

                    if ((m_MonState & 0x20) == 0x20)
                    {
                        m_CSBase.Can29Answer(7, 0xA1, 0x01, m_MonProcID, localErrorCode, m_MTBSimREOOpticModuleBase.m_RunningState);
                    }

                    // Picks the shorter way round the ring. E.g. with 4 positions from 1 to 2,
                    // (1-2+4)%4 = 3 > 2 gives +1. From 1 to 3, (1-3+4)%4 = 2 is not > 2, so it
                    // turns -1 and passes 4 on the way to 3.
                    short moveDir = 0;

                    // Check Direction turret rotation
                    if( (((m_ActPos-m_TgtPos)+m_MaxPos)%m_MaxPos) > (m_MaxPos/2) )
                        moveDir = 1;
                    else
                        moveDir = -1;

                    Byte prePos = m_ActPos;
                    while(m_ActPos != m_TgtPos)
                    {
                        // While between positions the reported position is 0, so a PosGet during a
                        // step answers 0.
                        m_ActPos = 0x00;

                        if ((m_MonState & 0x80) == 0x80)
                        {
                            m_CSBase.Can29Answer(7, 0xA1, 0x06, m_MonProcID, localErrorCode, m_ActPos);
                        }

                        // Each step takes m_TypMovementTime seconds; with the default 1, a
                        // two-step move lasts about two seconds plus the 30 ms in finally.
                        Thread.Sleep(((int)(m_TypMovementTime * 1000)));
                        
                        // Steps one position per m_TypMovementTime seconds and wraps the ring.
                        // From 1 with moveDir -1 the byte becomes 0 and wraps to m_MaxPos. Going
                        // past m_MaxPos wraps to 1. PosSet refuses targets outside 1..m_MaxPos.
                        prePos = (byte)(prePos + moveDir);
                        if (prePos < 1) prePos = m_MaxPos;
                        if (prePos > m_MaxPos) prePos = 1;

                        m_ActPos = prePos;

                        if ((m_MonState & 0x80) == 0x80)
                        {
                            m_CSBase.Can29Answer(7, 0xA1, 0x06, m_MonProcID, localErrorCode, m_ActPos);
                        }
                    }

                    MoveThreadIsMoving = false;
                }
                catch (ThreadAbortException)
                {
                    MoveThreadIsMoving	= false;
                    // Aborted mid-move: the target is set to the reached position and the abort is
                    // cancelled so the loop survives for later moves.
                    m_TgtPos			= m_ActPos;
                    Thread.ResetAbort();
                }
                finally
                {
                    // Runs for every move, so the running state always returns to 0 and the stored
                    // completion is always sent before waiters are released.
                    Thread.Sleep(30);

                    // new state, stopped
                    m_MTBSimREOOpticModuleBase.m_RunningState	= 0x00;

                    if ((m_MonState & 0x20) == 0x20)
                    {
                        m_CSBase.Can29Answer(7, 0xA1, 0x01, m_MonProcID, localErrorCode, m_MTBSimREOOpticModuleBase.m_RunningState);
                    }
                    // Sends the deferred PosSet answer, then clears MoveThreadIsActive and signals
                    // m_MoveStopped so a waiting StartMove can proceed.
                    m_MoveThreadCompletion.SendWithoutCanId(localErrorCode, (byte)0);
                    MoveThreadIsActive = false;
                    m_MoveStopped.Set();
                }
            }
        }


    } // class

    #endregion


}// namespace
