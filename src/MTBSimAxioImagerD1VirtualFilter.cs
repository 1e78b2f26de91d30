/*
 * Presents two filter changers as one virtual axis whose position is filter 1's position plus 4
 * times (filter 2's position minus 1), so each filter 2 step spans four filter 1 positions.
 * InitFromXML must run before StartSimulation, which uses the two CAN IDs read there to find the
 * changers among the simulation's components and subscribe to their status, move and stop events.
 * Moves and stops are passed on to both changers, and the virtual axis answers only once both have
 * reported back. Its IsRunning and IsInValidPosition bits are derived from the last status each
 * changer reported.
 */
using System;
using System.Xml;

using ZENLELIO.MTB.MicControl;


namespace ZENLELIO.MTB.Simulation
{
	public class MTBSimAxioImagerD1VirtualFilter : MTBSimAxioImagerD1Changer
	{
		/// <summary>
		/// Changer found in StartSimulation for m_CanIDFilter1; it supplies the position within
		/// each group of four.
		/// </summary>
		private MTBSimAxioImagerD1Changer m_filter1;
		private byte	m_CanIDFilter1;

		/// <summary>
		/// Last status reported by filter 1; it starts with no bits set, so IsInValidPosition stays
		/// clear until both filters have reported it.
		/// </summary>
		private MTBSimAxioImagerD1StatusBits.AxioImagerD1Status m_filter1Status;
		private bool m_filter1HasStopCompleted;
		/// <summary>
		/// Set from filter 1's MoveCompleted reports; the virtual move counts as done only while
		/// both filters' flags are true.
		/// </summary>
		private bool m_filter1HasMoveCompleted;

		/// <summary>
		/// Changer for m_CanIDFilter2; each of its steps moves the virtual position by four.
		/// </summary>
		private MTBSimAxioImagerD1Changer m_filter2;
		private byte	m_CanIDFilter2;

		private MTBSimAxioImagerD1StatusBits.AxioImagerD1Status m_filter2Status;
		private bool m_filter2HasStopCompleted;
		private bool m_filter2HasMoveCompleted;

		/// <summary>
		/// True from the first filter's move-start report until both filters report completion, so
		/// POS_START is sent once per move.
		/// </summary>
		bool m_IsMoving;
		/// <summary>
		/// Answer for the virtual move, sent once both filters complete; each accepted MoveAbs
		/// replaces it.
		/// </summary>
		private CompletionAnswer m_MoveCompletion;

		/// <summary>
		/// Answer for the virtual stop, sent by StopCompleted once both filters report a completed
		/// stop.
		/// </summary>
		private CompletionAnswer m_StopCompletion;

		public MTBSimAxioImagerD1VirtualFilter(MTBSimBaseCan29 CSBase, string CanID, string Motorization, short MaxPos)
			: base(CSBase, CanID, Motorization, MaxPos)
		{
			m_MoveCompletion = new CompletionAnswer();
			m_StopCompletion = new CompletionAnswer();

			m_IsMoving = false;
			// The flags start true so that a first false report from either filter counts as a
			// change and marks the start of a move.
			m_filter1HasMoveCompleted = true;
			m_filter2HasMoveCompleted = true;
			m_filter1HasStopCompleted = true;
			m_filter2HasStopCompleted = true;

		}

		public override void StartSimulation()
		{

			base.StartSimulation();

			// Only components whose type is exactly MTBSimAxioImagerD1Changer match, so derived
			// changer types are skipped; if several share a CAN ID, the last one found is used.
			foreach (var comp in m_CSBase.Components)
			{
				if (comp.GetType() == typeof(MTBSimAxioImagerD1Changer))
				{
					if (((MTBSimAxioImagerD1Changer)comp).CanID == m_CanIDFilter1)
					{
						m_filter1 = (MTBSimAxioImagerD1Changer)comp;
					}
					if (((MTBSimAxioImagerD1Changer)comp).CanID == m_CanIDFilter2)
					{
						m_filter2 = (MTBSimAxioImagerD1Changer)comp;
					}
				}
			}

			// Both filters must have been found by now, since the subscriptions dereference them.
			m_filter1.m_status.Changed += new MTBSimAxioImagerD1StatusBitsChangedEventHandler(Filter1StatusEventHandler);
			m_filter2.m_status.Changed += new MTBSimAxioImagerD1StatusBitsChangedEventHandler(Filter2StatusEventHandler);

			m_filter1.MoveCompleted += new MTBSimAxioImagerD1ChangerCompletionEventHandler(m_filter1_MoveCompleted);
			m_filter2.MoveCompleted += new MTBSimAxioImagerD1ChangerCompletionEventHandler(m_filter2_MoveCompleted);

			m_filter1.StopCompleted += new MTBSimAxioImagerD1ChangerCompletionEventHandler(m_filter1_StopCompleted);
			m_filter2.StopCompleted += new MTBSimAxioImagerD1ChangerCompletionEventHandler(m_filter2_StopCompleted);

		}
		
		private void Filter1StatusEventHandler(MTBSimAxioImagerD1StatusBits.AxioImagerD1Status status)
		{
			m_filter1Status = status;
			// IsRunning is set if either filter runs, and IsInValidPosition only if both are in a
			// valid position, using the other filter's last reported status.
			if (((m_filter1Status & MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsRunning) ==
				MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsRunning) ||
				((m_filter2Status & MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsRunning) ==
				MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsRunning))
			{
				m_status.Set(MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsRunning);
			}
			else
			{
				m_status.Clear(MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsRunning);
			}
			if (((m_filter1Status & MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsInValidPosition) ==
				MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsInValidPosition)
				&&
				((m_filter2Status & MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsInValidPosition) ==
				MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsInValidPosition))
			{
				m_status.Set(MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsInValidPosition);
			}
			else
			{
				m_status.Clear(MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsInValidPosition);
			}
		}

		private void Filter2StatusEventHandler(MTBSimAxioImagerD1StatusBits.AxioImagerD1Status status)
		{
			m_filter2Status = status;
			// Same rule as Filter1StatusEventHandler, after storing filter 2's status.
			if (((m_filter1Status & MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsRunning) ==
				MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsRunning)
				||
				((m_filter2Status & MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsRunning) ==
				MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsRunning))
			{
				m_status.Set(MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsRunning);
			}
			else
			{
				m_status.Clear(MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsRunning);
			}
			if (((m_filter1Status & MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsInValidPosition) ==
				MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsInValidPosition)
				&&
				((m_filter2Status & MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsInValidPosition) ==
				MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsInValidPosition))
			{
				m_status.Set(MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsInValidPosition);
			}
			else
			{
				m_status.Clear(MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsInValidPosition);
			}
		}

		private void m_filter1_MoveCompleted(bool IsComplete)
		{
			// A report equal to the stored flag is ignored. For example: filter 1 false sends
			// POS_START, filter 2 false sends nothing more, filter 1 true still waits, and filter
			// 2 true sends the stop reports and the answer.
			if (m_filter1HasMoveCompleted != IsComplete)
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

		private void MoveCompleted()
		{
			//if both moves completed, send move completed acknowledge
			if (m_filter1HasMoveCompleted && m_filter2HasMoveCompleted)
			{
				// The POS_STATUS and POS_STOP reports carry the virtual position computed from the
				// filters' actual positions.
				if (m_PosMonitoring == AxioImagerD1Monitoring.On)
				{
					m_CSBase.Can29Answer((short)AxioImagerD1CanCmdClasses.CANCMDCLASS_STATUS,
				m_CmdNr, (short)AxioImagerD1CanCmdSubNr.CANCMDSUBNR_POS_STATUS, 0, 0, m_CanID,
				Filter12ToVirtualPosition(m_filter1.m_ActPos, m_filter2.m_ActPos));
				}

				if (m_PosMonitoring == AxioImagerD1Monitoring.On)
				{ 
					m_CSBase.Can29Answer((short)AxioImagerD1CanCmdClasses.CANCMDCLASS_STATUS,
							m_CmdNr, (short)AxioImagerD1CanCmdSubNr.CANCMDSUBNR_POS_STOP, 0, 0, m_CanID,
							Filter12ToVirtualPosition(m_filter1.m_ActPos, m_filter2.m_ActPos));
				}
			
				// The move answer is sent whether or not position monitoring is on.
				m_MoveCompletion.Send(Filter12ToVirtualPosition(m_filter1.m_ActPos, m_filter2.m_ActPos));
				m_IsMoving = false;
			}
			//if move starts
			else
			{
				// POS_START goes out only on the first start report of a move, while m_IsMoving is
				// still false.
				if (m_IsMoving == false)
				{
					if (m_PosMonitoring == AxioImagerD1Monitoring.On)
					{
						m_CSBase.Can29Answer((short)AxioImagerD1CanCmdClasses.CANCMDCLASS_STATUS,
							m_CmdNr, (short)AxioImagerD1CanCmdSubNr.CANCMDSUBNR_POS_START, 0, 0, m_CanID,
							Filter12ToVirtualPosition(m_filter1.m_ActPos, m_filter2.m_ActPos));
					}
				}
				m_IsMoving = true;
			}

		}

		private void m_filter1_StopCompleted(bool IsComplete)
		{
			// Unlike move reports, stop reports are stored without a change check, so every report
			// re-evaluates StopCompleted.
			m_filter1HasStopCompleted = IsComplete;
			StopCompleted();
		}

		private void m_filter2_StopCompleted(bool IsComplete)
		{
			m_filter2HasStopCompleted = IsComplete;
			StopCompleted();
		}

		private void StopCompleted()
		{
			//if both stops completed, send stop completed acknowledge
			if (m_filter1HasStopCompleted && m_filter2HasStopCompleted)
			{
				// Answers only when both flags are true; StopMove clears both first, so each
				// filter has to report a completed stop after it.
				m_StopCompletion.Send(Filter12ToVirtualPosition(m_filter1.m_ActPos, m_filter2.m_ActPos));
			}
		}
		
		public override void InitFromXML(XmlNode node)
		{
			base.InitFromXML(node);
			// Both IDs are parsed as hexadecimal bytes from the Filter1CANId and Filter2CANId
			// child elements; a missing element or text that is not hex throws.
			m_CanIDFilter1 = Byte.Parse(node["Filter1CANId"].InnerXml,System.Globalization.NumberStyles.AllowHexSpecifier);
			m_CanIDFilter2 = Byte.Parse(node["Filter2CANId"].InnerXml, System.Globalization.NumberStyles.AllowHexSpecifier);
		}

		override public bool ProcessCommand(	short DestAddr,
												short SourceAddr,
												short CmdClass,
												short CmdNr,
												short cmdSubNr,
												short procID,
												byte[] dataBytes)
		{
			// Only frames whose first data byte equals this axis's CAN ID are handled.
			if (dataBytes == null || dataBytes.Length == 0 || dataBytes[0] != m_CanID)
				return false;

			short statusRet = (short)AxioImagerD1AnswerStatusCode.AXIOIM_ERR_RET_SUCCESS;

			if (CmdNr == m_CmdNr)
			{
				switch (cmdSubNr)
				{
					// Answers the virtual position built from the filters' actual positions.
					case (short)AxioImagerD1CanCmdSubNr.CANCMDSUBNR_GET_TARGETPOSITION:
						if (CmdClass == (short) AxioImagerD1CanCmdClasses.CANCMDCLASS_GET)
						{
							m_CSBase.Can29Answer((short)AxioImagerD1CanCmdClasses.CANCMDCLASS_ANSWER,
																CmdNr, cmdSubNr, procID, statusRet, m_CanID,
																Filter12ToVirtualPosition(m_filter1.m_ActPos, m_filter2.m_ActPos));
							return true;
						}
						break;

					// Answers the virtual position built from the filters' target positions.
					case (short)AxioImagerD1CanCmdSubNr.CANCMDSUBNR_GET_TARGET:
						if (CmdClass == (short)AxioImagerD1CanCmdClasses.CANCMDCLASS_GET)
						{
							m_CSBase.Can29Answer((short)AxioImagerD1CanCmdClasses.CANCMDCLASS_ANSWER,
																CmdNr, cmdSubNr, procID, statusRet, m_CanID,
																Filter12ToVirtualPosition(m_filter1.m_TgtPos, m_filter2.m_TgtPos));
							return true;
						}
						break;

				}
			}

			return base.ProcessCommand(DestAddr, SourceAddr, CmdClass, CmdNr, cmdSubNr, procID, dataBytes);
		}

		override public void MoveRel(	short delta,
										short CmdClass,
										short cmdSubNr,
										short procID,
										byte[] dataBytes)
		{

			// A zero step or one larger than the axis range is rejected with INVALID_RELPOS, which
			// is answered only for class MOVE.
			if ((delta < -m_MaxPos) || (delta > m_MaxPos) || (delta == 0))
			{
				short statusRet = (short)AxioImagerD1AnswerStatusCode.AXIOIM_ERR_RET_INVALID_RELPOS;
				if (CmdClass == (short)AxioImagerD1CanCmdClasses.CANCMDCLASS_MOVE)
				{
					m_CSBase.Can29Answer((short)AxioImagerD1CanCmdClasses.CANCMDCLASS_MOVE_ANSWER,
											m_CmdNr, cmdSubNr, procID, statusRet, (object)dataBytes);
				}
				return;
			}

			// Starts from the virtual target, not the actual position, and wraps once into
			// 1..m_MaxPos: with m_MaxPos 16, 14 plus 5 gives 19 and wraps to 3, and 2 minus 5
			// gives -3 and wraps to 13. One wrap suffices while the current target lies in
			// 1..m_MaxPos, because the step is limited to plus or minus m_MaxPos.
			short target = (short)(Filter12ToVirtualPosition(m_filter1.m_TgtPos, m_filter2.m_TgtPos) + delta);

			if (target > m_MaxPos)
			{
				target = (short)(target - m_MaxPos);
			}
			else if (target < 1)
			{
				target = (short)(target + m_MaxPos);
			}

			MoveAbs(target, CmdClass, cmdSubNr, procID, dataBytes);

		}

		override public void MoveAbs(	short pos,
										short CmdClass,
										short cmdSubNr,
										short procID,
										byte[] dataBytes)
		{
			// check position
			if ((pos >= m_MinPos) && (pos <= m_MaxPos))
			{
				// Only an accepted position replaces m_MoveCompletion; class MOVE gets an
				// answering completion for the virtual move.
				m_NewPos = pos;

				if (CmdClass == (short)AxioImagerD1CanCmdClasses.CANCMDCLASS_MOVE)
				{
					m_MoveCompletion = new CompletionAnswer(m_CSBase, m_CmdNr, m_CanID, 
							(short)AxioImagerD1CanCmdClasses.CANCMDCLASS_MOVE_ANSWER, cmdSubNr, procID);
				}
				else
				{
					m_MoveCompletion = new CompletionAnswer();
				}

				// Both filters are moved with class MOVE_W_ANSWER, and the caller is answered
				// through m_MoveCompletion once both report completion.
				m_filter1.MoveAbs(VirtualToFilter1Position(pos), (short)AxioImagerD1CanCmdClasses.CANCMDCLASS_MOVE_W_ANSWER, cmdSubNr, procID, dataBytes);
				m_filter2.MoveAbs(VirtualToFilter2Position(pos), (short)AxioImagerD1CanCmdClasses.CANCMDCLASS_MOVE_W_ANSWER, cmdSubNr, procID, dataBytes);

			}
			else
			{
				// An out-of-range position gets INVALID_POS, answered only for class MOVE, and
				// neither filter moves.
				short statusRet = (short)AxioImagerD1AnswerStatusCode.AXIOIM_ERR_RET_INVALID_POS;

				if (CmdClass == (short)AxioImagerD1CanCmdClasses.CANCMDCLASS_MOVE)
				{
					m_CSBase.Can29Answer((short)AxioImagerD1CanCmdClasses.CANCMDCLASS_MOVE_ANSWER,
											m_CmdNr, cmdSubNr, procID, statusRet, dataBytes);
				}
			}
		}

		override public void StopMove(CompletionAnswer stopCompletion)
		{
			// Both flags are cleared before the stops start, so StopCompleted waits for both
			// filters; each filter gets its own completion while the caller's answer waits in
			// m_StopCompletion.
			m_filter1HasStopCompleted = false;
			m_filter2HasStopCompleted = false;
			m_StopCompletion = stopCompletion;

			m_filter1.StopMove(new CompletionAnswer());
			m_filter2.StopMove(new CompletionAnswer());
		}
		
		private short VirtualToFilter1Position(short virtPos)
		{
			// Filter 1 cycles through 1..4 as the virtual position rises: virtual 7 gives 1 + 6 %
			// 4 = 3.
			return (short)(1 + (virtPos - 1 ) % 4);
		}

		private short VirtualToFilter2Position(short virtPos)
		{
			// Filter 2 advances once every four virtual positions: virtual 7 gives 1 + 6 / 4 = 2.
			return (short)(1 + (virtPos - 1) / 4);
		}

		private short Filter12ToVirtualPosition(short filt1Pos, short filt2Pos)
		{
			// Inverse of the two mappings above: filter 1 at 3 and filter 2 at 2 give 3 + 4 * 1 =
			// 7.
			return (short)(filt1Pos + 4 * (filt2Pos - 1));
		}
	}
}
