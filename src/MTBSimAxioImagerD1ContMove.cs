using System.Threading;

using ZENLELIO.MTB.MicControl;


namespace ZENLELIO.MTB.Simulation
{
	/// <summary>
	/// Continiously rolling axis class
	/// </summary>
	public class MTBSimAxioImagerD1ContMove : MTBSimAxioImagerD1Changer
	{
		protected const string nativeUnit = "native";

		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="CSBase"></param>
		/// <param name="CanID"></param>
		/// <param name="Motorization"></param>
		/// <param name="MinPos"></param>
		/// <param name="MaxPos"></param>
		/// <param name="TypicalDeviation"></param>
		/// <param name="MaxDeviation"></param>
		public MTBSimAxioImagerD1ContMove(	MTBSimBaseCan29 CSBase,
											string CanID,
											string Motorization,
											short MinPos,
											short MaxPos,
											short TypicalDeviation,
											short MaxDeviation):
						base(CSBase, CanID, Motorization, MaxPos)
		{
			m_CmdNr = (short)AxioImagerD1CanCmdNr.CANCMDNR_CONT_MOVE;

			m_TypicalDeviation = TypicalDeviation;
			m_MaxDeviation = MaxDeviation;
			m_MinPos = MinPos;

			MTBSimAxioImagerD1StatusBits.AxioImagerD1Status supported_status = MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsPresent
											| MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsInitialized
											| MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsInValidPosition;

			// Motorization "1" adds the coded bit and "2" the motorized bit; any other value adds
			// neither.
			if(Motorization == "1") // manual
				supported_status |= MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsCoded;

			if(Motorization == "2") // motorized
				supported_status |= MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsMotorized;

			m_status = new MTBSimAxioImagerD1StatusBits(	m_CSBase,
													m_CanID, 
													supported_status,
													m_CmdNr);

			m_status.DoMonitoring = MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsPresent
											| MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsCoded
											| MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsMotorized 
											| MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsLightManagerOn
											| MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsDazzleProtectionOn
											| MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.res5
											| MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsLampOn
											| MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsLamp3200K
											| MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsDriverEnabled
											| MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsInitialized
											| MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsRunning
											| MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsInValidPosition
											| MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.res12
											| MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.res13
											| MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.res14
											| MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.res15;

		}


		/// <summary>
		/// 
		/// </summary>
		/// <param name="DestAddr"></param>
		/// <param name="SourceAddr"></param>
		/// <param name="CmdClass"></param>
		/// <param name="CmdNr"></param>
		/// <param name="cmdSubNr"></param>
		/// <param name="procID"></param>
		/// <param name="dataBytes"></param>
		public override bool ProcessCommand(short DestAddr,
											short SourceAddr,
											short CmdClass,
											short CmdNr,
											short cmdSubNr,
											short procID,
											byte[] dataBytes)
		{

			if (dataBytes == null || dataBytes.Length == 0 || dataBytes[0] != m_CanID)
				return false;

			short statusRet = (short)AxioImagerD1AnswerStatusCode.AXIOIM_ERR_RET_SUCCESS;

			if (CmdNr == m_CmdNr)
			{
				switch (cmdSubNr)
				{
					// get unit of the axis
					case (short)AxioImagerD1CanCmdSubNr.CANCMDSUBNR_GET_UNIT:
						if (CmdClass == (short)AxioImagerD1CanCmdClasses.CANCMDCLASS_SET)
						{
							m_CSBase.Can29Answer((short)AxioImagerD1CanCmdClasses.CANCMDCLASS_MOVE_ANSWER,
																CmdNr, cmdSubNr, procID, statusRet, m_CanID, nativeUnit);
							return true;
						}
						break;

					// set speed command?
					case (short)AxioImagerD1CanCmdSubNr.CANCMDSUBNR_SET_CURRENTSPEED:
						if (CmdClass == (short)AxioImagerD1CanCmdClasses.CANCMDCLASS_SET)
						{
							statusRet = (short)AxioImagerD1AnswerStatusCode.AXIOIM_ERR_RET_NOT_QUERYABLE;
							m_CSBase.Can29Answer((short)AxioImagerD1CanCmdClasses.CANCMDCLASS_MOVE_ANSWER,
																CmdNr, cmdSubNr, procID, statusRet, m_CanID, (short)0, (float)0.0);
							return true;
						}
						break;

				}
			}

			return base.ProcessCommand(DestAddr, SourceAddr, CmdClass, CmdNr, cmdSubNr, procID, dataBytes);
		}

		/// <summary>
		/// Start a move relativ
		/// </summary>
		/// <param name="delta"></param>
		/// <param name="CmdClass"></param>
		/// <param name="cmdSubNr"></param>
		/// <param name="procID"></param>
		/// <param name="dataBytes"></param>
		public override void MoveRel(	short delta,
										short CmdClass,
										short cmdSubNr,
										short procID,
										byte[] dataBytes)
		{
			// calc new postion
			short target = (short) (m_TgtPos + delta);

			MoveAbs(target, CmdClass, cmdSubNr, procID, dataBytes);
		}

		/// <summary>
		/// start actual move
		/// </summary>
		public override void StartMove(CompletionAnswer moveCompletion)
		{
			// The worker thread is created once and reused; each later move only wakes it through
			// m_MoveStart.
			if (m_MoveThread == null)
			{
				// create thread for axis movement
				// A stop's abort that reaches the thread in its finally block is raised after it;
				// catching it here keeps the thread for later moves.
				m_MoveThread = new Thread(() => { while (true) { try { MoveContMove(); } catch (ThreadAbortException) { Thread.ResetAbort(); } } });
				m_MoveThread.IsBackground = true;
				m_MoveThread.Name = "MTBSimAxioImagerD1ContMove: DevID(" + m_CanID + ")-Move Thread"; 
				m_MoveThread.Start();
			}

			// cancel running thread
			StopMove(new CompletionAnswer());
			// Active from here on, so a stop or move that comes before the thread wakes waits for
			// this move's completion instead of overwriting it.
			MoveThreadIsActive = true;

			// set parameters for new move
			m_MoveThreadCompletion = moveCompletion;
			m_MoveStart.Set();

		}

		/// <summary>
		/// movement of contiously roling axis 
		/// </summary>
		private void MoveContMove()
		{
			while (true)
			{
				m_MoveStart.WaitOne();

				MoveThreadIsActive = true;

				short statusRet = (short)AxioImagerD1AnswerStatusCode.AXIOIM_ERR_RET_SUCCESS;

				try // while stop move is possible
				{
					// set first thing in the try, so a stop's abort lands in it
					MoveThreadIsMoving = true;
					// start move
					m_TgtPos = m_NewPos;
					if (m_PosMonitoring == AxioImagerD1Monitoring.On)
					{
						m_CSBase.Can29Answer((short)AxioImagerD1CanCmdClasses.CANCMDCLASS_STATUS,
												m_CmdNr, (short)AxioImagerD1CanCmdSubNr.CANCMDSUBNR_POS_START, 
												0, statusRet, m_CanID, m_ActPos);
					}
					m_status.Modify(MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsRunning,
										MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsInValidPosition);

					// This event with false tells listeners such as a virtual filter that the axis
					// has started moving.
					FireMoveCompletedEvent(false);

					while (m_ActPos != m_TgtPos)
					{
						Thread.Sleep(100);

						//determin new position
						short delta = (short) (0.1 / m_TypMovementTime);
						short actPos = m_ActPos;
						if (m_ActPos < m_TgtPos)
						{
							actPos = (short)(actPos + delta);
							// Clamping stops the axis on the target instead of overshooting and
							// then swinging back and forth around it.
							if (actPos > m_TgtPos) 
								actPos = m_TgtPos;
						}
						else
						{
							actPos = (short)(actPos - delta);
							if (actPos < m_TgtPos) 
								actPos = m_TgtPos;
						}

						// set new position
						m_ActPos = actPos;
						if (m_PosMonitoring == AxioImagerD1Monitoring.On)
						{
							m_CSBase.Can29Answer((short)AxioImagerD1CanCmdClasses.CANCMDCLASS_STATUS,
													m_CmdNr, 
													(short)AxioImagerD1CanCmdSubNr.CANCMDSUBNR_POS_STATUS, 
													0, statusRet, m_CanID, m_ActPos);
						}
					}
					MoveThreadIsMoving = false;
				}
				catch (ThreadAbortException) // if stop move
				{
					MoveThreadIsMoving = false;
					statusRet = (short)AxioImagerD1AnswerStatusCode.AXIOIM_ERR_RET_MOVE_STOPPED;
					m_TgtPos = m_ActPos;
					Thread.ResetAbort();
				}
				finally
				{
					// if motion stops, stop
					Thread.Sleep(30);

					if (m_PosMonitoring == AxioImagerD1Monitoring.On)
					{
						m_CSBase.Can29Answer((short)AxioImagerD1CanCmdClasses.CANCMDCLASS_STATUS,
												m_CmdNr, 
												(short)AxioImagerD1CanCmdSubNr.CANCMDSUBNR_POS_STOP, 
												0, 0, m_CanID, m_ActPos);
					}

					m_status.Modify(MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsInValidPosition,
										MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsRunning);

					m_MoveThreadCompletion.Send(statusRet, m_ActPos);
					FireMoveCompletedEvent(true);

					// signal main thread move thread finished
					MoveThreadIsActive = false;
					// StopMove can wait on this signal to know that the thread has reached its
					// idle state.
					m_MoveStopped.Set();
				}
			}
		}

	}

}
