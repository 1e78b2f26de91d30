/*
 * Simulates one virtual filter changer built from two physical changers whose CAN ids come from
 * the XML configuration. Each virtual position stands for a pair of physical positions: filter1
 * cycles through four positions, and filter2 advances once per four. InitFromXML must run before
 * StartSimulation, which looks the two changers up among the base's components and subscribes to
 * their status, move and stop events. Moves and stops go to both changers, and their completion
 * events are combined so that the master sees one start, one end and one completion for the
 * virtual device. Lock bits and the IsSettled bit are likewise combined from both.
 */
using System;
using System.Xml;
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.Simulation
{
    public class MTBSimPhxVirtualFilter : MTBSimPhxChanger
    {
        ///Filter-Component
        MTBSimPhxChanger   m_filter1;
        /// <summary>
        /// CAN ids of the two physical changers, parsed as hex by InitFromXML and used by
        /// StartSimulation to find them and by LocksChanged to read their lock bits.
        /// </summary>
        byte               m_CanIDFilter1;
        MTBSimPhxChanger   m_filter2;
        byte               m_CanIDFilter2;
        //Für die Verwaltung der Statusänderungen
        MTBSimPhxStatusBits.PhxStatus   m_filter1Status;
        /// <summary>
        /// Last status each changer reported through its Changed event. Both start with no flags,
        /// so the virtual IsSettled stays clear until each changer has reported a settled status.
        /// </summary>
        MTBSimPhxStatusBits.PhxStatus   m_filter2Status;

        //Für das Verhalten beim Filterwechselevent
        bool                m_filter1HasStopCompleted;
        /// <summary>
        /// Per-changer completion flags; a virtual move or stop counts as done only once both flags
        /// of the pair are true again.
        /// </summary>
        bool                m_filter1HasMoveCompleted;
        bool                m_filter2HasStopCompleted;
        bool                m_filter2HasMoveCompleted;
        /// <summary>
        /// True from the first changer starting a move until both finish, so that the start event
        /// 0x1 is sent once per virtual move.
        /// </summary>
        bool                m_IsMoving;
        /// <summary>
        /// Completions for the master's current move and stop; they stay default CompletionAnswer
        /// objects until MoveAbs or StopMove supplies others.
        /// </summary>
        CompletionAnswer    m_MoveCompletion;
        CompletionAnswer    m_StopCompletion;

        public MTBSimPhxVirtualFilter(MTBSimBaseCan29 CSBase, string CanID, string Motorization, short MaxPos) :
            base(CSBase, CanID, Motorization, MaxPos)
        {
            m_MoveCompletion = new CompletionAnswer();
            m_StopCompletion = new CompletionAnswer();
            m_IsMoving = false;
            // Starting all flags at true means the first false from either changer counts as a
            // change and starts a virtual move.
            m_filter1HasMoveCompleted = true;
            m_filter2HasMoveCompleted = true;
            m_filter1HasStopCompleted = true;
            m_filter2HasStopCompleted = true;
        }

        public override void LocksChanged(Object locks)
        {
            //a virtual filter is locked also if one ore both of its mechanical filter are locked
            if ( ((PhxLockBits) locks)[m_CanID] ||  ((PhxLockBits) locks)[m_CanIDFilter1] ||  ((PhxLockBits) locks)[m_CanIDFilter2] )
            {
                // Tested first so the bit is written only when it really changes; both changers
                // below use the same pattern. As a result, locking the virtual device also marks
                // both changers locked.
                if (!m_status.IsSet(MTBSimPhxStatusBits.PhxStatus.IsLocked))
                    m_status.Set(MTBSimPhxStatusBits.PhxStatus.IsLocked);
            }
            else
            {
                if (m_status.IsSet(MTBSimPhxStatusBits.PhxStatus.IsLocked))
                    m_status.Clear(MTBSimPhxStatusBits.PhxStatus.IsLocked);
            }

            //set or clear the lock of the cans in the dependent filter cans
            //for the case that they are not in the filter-changer-lock
            if ( ((PhxLockBits) locks)[m_CanID] || ((PhxLockBits) locks)[m_CanIDFilter1] )
            {
                if (!m_filter1.m_status.IsSet(MTBSimPhxStatusBits.PhxStatus.IsLocked))
                    m_filter1.m_status.Set(MTBSimPhxStatusBits.PhxStatus.IsLocked);
            }
            else
            {
                if (m_filter1.m_status.IsSet(MTBSimPhxStatusBits.PhxStatus.IsLocked))
                    m_filter1.m_status.Clear(MTBSimPhxStatusBits.PhxStatus.IsLocked);
            }

            if ( ((PhxLockBits) locks)[m_CanID] || ((PhxLockBits) locks)[m_CanIDFilter2] )
            {
                if (!m_filter2.m_status.IsSet(MTBSimPhxStatusBits.PhxStatus.IsLocked))
                    m_filter2.m_status.Set(MTBSimPhxStatusBits.PhxStatus.IsLocked);
            }
            else
            {
                if (m_filter2.m_status.IsSet(MTBSimPhxStatusBits.PhxStatus.IsLocked))
                    m_filter2.m_status.Clear(MTBSimPhxStatusBits.PhxStatus.IsLocked);
            }
        }

        public override void StartSimulation()
        {
            base.StartSimulation();
            foreach (IMTBSimCan29Component comp in m_CSBase.Components)
            {
                // Only components whose exact runtime type is MTBSimPhxChanger match, so derived
                // classes such as MTBSimPhxContMove are never picked as filters.
                if (comp.GetType() == typeof(MTBSimPhxChanger))
                {
                    if (((MTBSimPhxChanger) comp).CanID == m_CanIDFilter1) m_filter1 = (MTBSimPhxChanger) comp;
                    if (((MTBSimPhxChanger) comp).CanID == m_CanIDFilter2) m_filter2 = (MTBSimPhxChanger) comp;
                }
            }

            // Both changers must have been found by now, because the handlers are attached to them
            // directly; this needs the ids set by InitFromXML.
            m_filter1.m_status.Changed += new MTBSimPhxStatusBitsChangedEventHandler(Filter1StatusEventHandler);
            m_filter2.m_status.Changed += new MTBSimPhxStatusBitsChangedEventHandler(Filter2StatusEventHandler);
            m_filter1.MoveCompleted += new MTBSimPhxChangerCompletionEventHandler(m_filter1_MoveCompleted);
            m_filter2.MoveCompleted += new MTBSimPhxChangerCompletionEventHandler(m_filter2_MoveCompleted);
            m_filter1.StopCompleted += new MTBSimPhxChangerCompletionEventHandler(m_filter1_StopCompleted);
            m_filter2.StopCompleted += new MTBSimPhxChangerCompletionEventHandler(m_filter2_StopCompleted);
        }

        /*
         * Berechnung der Statusbits für einen virtuellen Filterwechsler
         */
        private void Filter1StatusEventHandler(MTBSimPhxStatusBits.PhxStatus status)
        {
            // The virtual IsSettled is the AND of both last reported IsSettled flags, so a status
            // event from either changer re-evaluates it.
            m_filter1Status = status;
            if ( ((m_filter1Status & MTBSimPhxStatusBits.PhxStatus.IsSettled) == MTBSimPhxStatusBits.PhxStatus.IsSettled ) &&
                 ((m_filter2Status & MTBSimPhxStatusBits.PhxStatus.IsSettled) == MTBSimPhxStatusBits.PhxStatus.IsSettled ) )
            {
                m_status.Set(MTBSimPhxStatusBits.PhxStatus.IsSettled);
            }
            else
            {
                m_status.Clear(MTBSimPhxStatusBits.PhxStatus.IsSettled);
            }
        }

        private void Filter2StatusEventHandler(MTBSimPhxStatusBits.PhxStatus status)
        {
            m_filter2Status = status;
            if ( ((m_filter1Status & MTBSimPhxStatusBits.PhxStatus.IsSettled) == MTBSimPhxStatusBits.PhxStatus.IsSettled ) &&
                 ((m_filter2Status & MTBSimPhxStatusBits.PhxStatus.IsSettled) == MTBSimPhxStatusBits.PhxStatus.IsSettled ) )
            {
                m_status.Set(MTBSimPhxStatusBits.PhxStatus.IsSettled);
            }
            else
            {
                m_status.Clear(MTBSimPhxStatusBits.PhxStatus.IsSettled);
            }
        }

        private void m_filter1_MoveCompleted(bool IsComplete)
        {
            // Only a change of the flag counts, so repeated reports of the same state from one
            // changer are ignored.
            if ( m_filter1HasMoveCompleted != IsComplete )
            {
                m_filter1HasMoveCompleted = IsComplete;
                MoveCompleted();
            }
        }

        private void m_filter2_MoveCompleted(bool IsComplete)
        {
            if (m_filter2HasMoveCompleted != IsComplete)
            {
                m_filter2HasMoveCompleted = IsComplete;
                MoveCompleted();
            }
        }

        /// <summary>
        /// When both changers are complete, it sends monitoring events 0x2 and 0x3 and the move
        /// completion with the combined position; for example, filter1 at 3 and filter2 at 2 give 3
        /// + 4 * 1 = 7. Otherwise, the first changer to start makes it send event 0x1 once and mark
        /// the virtual move active.
        /// </summary>
        private void MoveCompleted()
        {
            if (m_filter1HasMoveCompleted && m_filter2HasMoveCompleted)
            {
                if (m_PosMonitoring == PhxMonitoring.On)
                    m_CSBase.Can29Answer(7, m_CmdNr, 0x2, 0, 0, m_CanID, Filter12ToVirtualPosition(m_filter1.m_ActPos,m_filter2.m_ActPos));
                if (m_PosMonitoring == PhxMonitoring.On)
                    m_CSBase.Can29Answer(7, m_CmdNr, 0x3, 0, 0, m_CanID, Filter12ToVirtualPosition(m_filter1.m_ActPos, m_filter2.m_ActPos));
                m_MoveCompletion.Send(Filter12ToVirtualPosition(m_filter1.m_ActPos, m_filter2.m_ActPos));
                m_IsMoving = false;
            }
            else
            {
                if ((!m_IsMoving) && (m_PosMonitoring == PhxMonitoring.On))
                    m_CSBase.Can29Answer(7, m_CmdNr, 0x1, 0, 0, m_CanID, Filter12ToVirtualPosition(m_filter1.m_ActPos, m_filter2.m_ActPos));
                m_IsMoving = true;
            }

        }

        private void m_filter1_StopCompleted(bool IsComplete)
        {
            m_filter1HasStopCompleted = IsComplete;
            StopCompleted();
        }

        private void m_filter2_StopCompleted(bool IsComplete)
        {
            m_filter2HasStopCompleted = IsComplete;
            StopCompleted();
        }

        /// <summary>
        /// Unlike move reports, each stop report is stored as given, and m_StopCompletion is sent
        /// whenever both flags are true.
        /// </summary>
        private void StopCompleted()
        {
            if (m_filter1HasStopCompleted && m_filter2HasStopCompleted)
            {
                m_StopCompletion.Send(Filter12ToVirtualPosition(m_filter1.m_ActPos, m_filter2.m_ActPos));
            }
        }

        public override void InitFromXML(XmlNode node)
        {
            base.InitFromXML(node);
            // Both ids are read as hex text, so "1A" gives 26.
            m_CanIDFilter1 = byte.Parse(node["Filter1CANId"].InnerXml, System.Globalization.NumberStyles.AllowHexSpecifier);
            m_CanIDFilter2 = byte.Parse(node["Filter2CANId"].InnerXml, System.Globalization.NumberStyles.AllowHexSpecifier);
        }

        public override bool ProcessCommand(short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID,
                                            byte[] dataBytes)
        {
            if ((dataBytes == null) || (dataBytes.Length == 0) || (dataBytes[0] != m_CanID)) return false;
            short res = 0;
            if (CmdNr == m_CmdNr)
            {
                switch (cmdSubNr)
                {
                    case 0x1:
                        {
                            // Class-24 query of the actual position, combined from the two
                            // changers' current positions.
                            if (CmdClass == 24)
                            {
                                m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, res, m_CanID,
                                                     Filter12ToVirtualPosition(m_filter1.m_ActPos, m_filter2.m_ActPos));
                                return (true);
                            }
                            break;
                        }
                    case 0x4:
                        {
                            // Target position query, combined from the two changers' target
                            // positions.
                            if (CmdClass == 24)
                            {
                                m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, res, m_CanID,
                                                     Filter12ToVirtualPosition(m_filter1.m_TgtPos, m_filter2.m_TgtPos));
                                return (true);
                            }
                            break;
                        }
                }
            }
            return (base.ProcessCommand(DestAddr, SourceAddr, CmdClass, CmdNr, cmdSubNr, procID, dataBytes));
        }

        public override void MoveRel(short delta, short CmdClass, short cmdSubNr, short procID, byte[] dataBytes)
        {
            // A delta of zero or beyond ±m_MaxPos is refused with 10, which is answered only for
            // class 25.
            if ((delta < -m_MaxPos) || (delta > m_MaxPos) || (delta == 0))
            {
                short res = 10;
                if (CmdClass == 25)
                    m_CSBase.Can29Answer(9, this.m_CmdNr, cmdSubNr, procID, res, dataBytes);
                return;
            }
            // Counts from the combined target and wraps once around 1..m_MaxPos, which is enough
            // for a target in range because |delta| ≤ m_MaxPos. With m_MaxPos 8, target 7 plus 3
            // gives 10, wrapped to 2, and target 1 minus 8 gives -7, wrapped to 1.
            short newpos = (short) (Filter12ToVirtualPosition(m_filter1.m_TgtPos, m_filter2.m_TgtPos) + delta);
            if (newpos > m_MaxPos) newpos -= m_MaxPos;
            else if (newpos < 1) newpos += m_MaxPos;
            MoveAbs(newpos, CmdClass, cmdSubNr, procID, dataBytes);
        }

        public override void MoveAbs(short pos, short CmdClass, short cmdSubNr, short procID, byte[] dataBytes)
        {
            // For class 25 the reply waits in m_MoveCompletion until MoveCompleted sees both
            // changers done; other classes get a default completion.
            if ((pos >= m_MinPos) && (pos <= m_MaxPos))
            {
                m_NewPos = pos;
                if (CmdClass == 25)
                    m_MoveCompletion = new CompletionAnswer(m_CSBase, this.m_CmdNr, m_CanID, (short)9, cmdSubNr, procID);
                else m_MoveCompletion = new CompletionAnswer();
                // Both changers move with class 27, and the master's reply comes through
                // MoveCompleted; for example, virtual 7 drives filter1 to 3 and filter2 to 2.
                m_filter1.MoveAbs(VirtualToFilter1Position(pos), 27, cmdSubNr, procID, dataBytes);
                m_filter2.MoveAbs(VirtualToFilter2Position(pos), 27, cmdSubNr, procID, dataBytes);
                return;
            }
            short res = 10;
            if (CmdClass == 25)
                m_CSBase.Can29Answer(9, this.m_CmdNr, cmdSubNr, procID, res, dataBytes);
        }

        public override void StopMove(CompletionAnswer stopCompletion)
        {
            // Both stop flags are cleared before the changers are stopped, so StopCompleted sends
            // stopCompletion only after both have reported; the changers themselves get default
            // completions.
            m_filter1HasStopCompleted = false;
            m_filter2HasStopCompleted = false;
            m_StopCompletion = stopCompletion;
            m_filter1.StopMove(new CompletionAnswer());
            m_filter2.StopMove(new CompletionAnswer());
        }

        private short VirtualToFilter1Position(short virtPos)
        {
            // Assumes filter1 has four positions: virtual 1..4 use filter2 position 1, 5..8 use
            // position 2, and so on. Filter12ToVirtualPosition reverses both mappings.
            return (short) (1 + ( (virtPos-1) % 4) );
        }

        private short VirtualToFilter2Position(short virtPos)
        {
            return (short) (1 + ( (virtPos-1) / 4) );
        }

        private short Filter12ToVirtualPosition(short filt1Pos, short filt2Pos)
        {
            return (short) (filt1Pos + ( 4 * (filt2Pos-1)));
        }
    }
}
