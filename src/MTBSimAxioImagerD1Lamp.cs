/*
 * Simulates a lamp as a continuously moving axis whose position is the lamp level, and adds lamp
 * modes on top of the inherited move handling. ProcessCommand answers the lamp-specific
 * sub-commands and passes the rest to the base class. A mode command goes through SetLampMode,
 * which moves the axis to position 1, to the saved level or to a fixed preset, and updates the
 * lamp status bits at once. When a move finishes, OnMoveCompleted sends the pending mode answer
 * and adjusts IsLampOn or IsLamp3200K to the position reached. m_lastPos, m_lampMode and
 * m_val3200K are the state these methods share.
 */
using ZENLELIO.MTB.MicControl;


namespace ZENLELIO.MTB.Simulation
{
	/// <summary>
	/// class for a lamp simulation
	/// </summary>
	public class MTBSimAxioImagerD1Lamp : MTBSimAxioImagerD1ContMove
	{

		/// <summary>
		/// Unit string named in the MOVE_ANSWER to a unit query, and the only unit accepted when
		/// the maximum position is set.
		/// </summary>
		protected const string voltUnit = "Volt";

		/// <summary>
		/// Level restored when the lamp is switched on; SetLampMode saves the current position here
		/// when switching to off or 3200K from any mode other than off.
		/// </summary>
		protected short m_lastPos;

		/// <summary>
		/// Current lamp mode, changed only by SetLampMode and reported to GET requests for the
		/// mode.
		/// </summary>
		protected short  m_lampMode;
		/// <summary>
		/// Preset position for the 3200K mode; a finished move to any other position clears
		/// IsLamp3200K.
		/// </summary>
		protected short  m_val3200K;
		/// <summary>
		/// Completion through which OnMoveCompleted sends the lamp mode after each finished move;
		/// it is replaced with an answering completion when a mode command of class MOVE arrives.
		/// </summary>
		private CompletionAnswer m_LampModeCompletion;

		/// <summary>
		/// constructor
		/// </summary>
		public MTBSimAxioImagerD1Lamp(	MTBSimBaseCan29 CSBase,
										string CanID,
										string Motorization,
										short MinPos,
										short MaxPos,
										short TypicalDeviation,
										short MaxDeviation):
					base(	CSBase,
							CanID,
							Motorization,
							MinPos,
							MaxPos,
							TypicalDeviation,
							MaxDeviation)
		{

			// lamp data
			m_lastPos = m_ActPos;
			// The lamp starts on, so the first switch to off or 3200K saves the current level in
			// m_lastPos.
			m_lampMode = (short)AxioImagerD1LampMode.LAMPOMODE_ON;

			// Replaces the status object built by the base constructor with one that also supports
			// IsLampOn; monitoring covers the same bits as in the base class.
			MTBSimAxioImagerD1StatusBits.AxioImagerD1Status supported_status =
												MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsPresent
												| MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsLampOn
												| MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsInitialized
												| MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsInValidPosition;

			if (Motorization == "1") // manual
				supported_status |= MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsCoded;

			if (Motorization == "2") // motorized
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

            // Scales the preset from the axis range and truncates it: with m_MaxPos 1000, 10.5 *
            // 1000 / 12.2 is about 860.66, so the preset is 860.
            m_val3200K = (short)(10.5 * m_MaxPos / 12.2);

			// Starts with a completion built without bus parameters, so OnMoveCompleted has an
			// object to send through before any mode command arrives.
			m_LampModeCompletion = new CompletionAnswer();

            /* register internal move complete event handler */
			MoveCompleted += new MTBSimAxioImagerD1ChangerCompletionEventHandler(this.OnMoveCompleted);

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

			// Unlike the base class, a first data byte of 0 is accepted as well as this axis's CAN
			// ID; any other value returns false so the frame is left for other components.
			if (dataBytes == null || dataBytes.Length == 0 || (dataBytes[0] != m_CanID && dataBytes[0] != 0))
				return false;

			short statusRet = (short) AxioImagerD1AnswerStatusCode.AXIOIM_ERR_RET_SUCCESS;

			if (CmdNr == m_CmdNr)
			{
				// Cases handled here return true after answering; any case that breaks falls
				// through to the base class, including STOP and requests with a command class not
				// matched here.
				switch (cmdSubNr)
				{
					// stop move
					case (short)AxioImagerD1CanCmdSubNr.CANCMDSUBNR_STOP:
						// do nothing, because async answer is processed in base class
						break;

					// get typical deviation and max. deviation
					case (short) AxioImagerD1CanCmdSubNr.CANCMDSUBNR_GET_HAUPT_SPEC:
						// Answers the typical and maximum deviation passed to the constructor in
						// one ANSWER message.
						if (CmdClass == (short) AxioImagerD1CanCmdClasses.CANCMDCLASS_GET)
						{
							m_CSBase.Can29Answer((short)AxioImagerD1CanCmdClasses.CANCMDCLASS_ANSWER,
													CmdNr, cmdSubNr, procID, statusRet, m_CanID,
													m_TypicalDeviation, m_MaxDeviation);
							return true;
						}
						break;

					// get the unit of the controlled value
					case (short)AxioImagerD1CanCmdSubNr.CANCMDSUBNR_GET_UNIT:
						// A unit request of class SET gets two answers: a SET_ANSWER naming the
						// native unit, then a MOVE_ANSWER naming volt.
						if (CmdClass == (short)AxioImagerD1CanCmdClasses.CANCMDCLASS_SET)
						{
							m_CSBase.Can29Answer((short)AxioImagerD1CanCmdClasses.CANCMDCLASS_SET_ANSWER,
																CmdNr, cmdSubNr, procID, statusRet, m_CanID, nativeUnit);
							m_CSBase.Can29Answer((short)AxioImagerD1CanCmdClasses.CANCMDCLASS_MOVE_ANSWER,
																CmdNr, cmdSubNr, procID, statusRet, m_CanID, voltUnit);
							return true;
						}
						break;

					// set the max. position and the quantum
					case (short)AxioImagerD1CanCmdSubNr.CANCMDSUBNR_SET_MAXPOS:
						if (CmdClass == (short)AxioImagerD1CanCmdClasses.CANCMDCLASS_SET)
						{
							// we understand only volt as movement unit
							string unit = ZENLELIO.MTB.MicControl.MTBTool.ConvertCan29String(dataBytes, 1);
							// The unit string is read from the second data byte on; for volt the
							// reply pairs 1 with 0.0 in the SET_ANSWER and m_MaxPos with 12.2 in
							// the MOVE_ANSWER, and any other unit gets INVALID_UNIT with zeros.
							if (unit == voltUnit)
							{
								m_CSBase.Can29Answer((short)AxioImagerD1CanCmdClasses.CANCMDCLASS_SET_ANSWER,
																	CmdNr, cmdSubNr, procID, statusRet, m_CanID, (short)1, (float)0.0);
								m_CSBase.Can29Answer((short)AxioImagerD1CanCmdClasses.CANCMDCLASS_MOVE_ANSWER,
																	CmdNr, cmdSubNr, procID, statusRet, m_CanID, m_MaxPos, (float)12.2);
							}
							else
							{
								statusRet = (short)AxioImagerD1AnswerStatusCode.AXIOIM_ERR_RET_INVALID_UNIT;
								m_CSBase.Can29Answer((short)AxioImagerD1CanCmdClasses.CANCMDCLASS_MOVE_ANSWER,
																	CmdNr, cmdSubNr, procID, statusRet, m_CanID, (short)0, (float)0.0);
							}
							return true;
						}
						break;

					// command to set lamp mode
					case (short)AxioImagerD1CanCmdSubNr.LAMPCMD_SETMODE:
						// Both move classes set the mode, and the mode value is taken from the
						// second data byte.
						if (CmdClass == (short)AxioImagerD1CanCmdClasses.CANCMDCLASS_MOVE_W_ANSWER ||
							CmdClass == (short)AxioImagerD1CanCmdClasses.CANCMDCLASS_MOVE)
						{
							// current mode
							byte mode = dataBytes[1];
							statusRet = SetLampMode(mode, CmdClass, cmdSubNr, procID, dataBytes);
							// For class MOVE the answering completion is stored only after
							// SetLampMode has started the move; OnMoveCompleted later sends the
							// lamp mode through whichever completion is stored when the move ends.
							if (CmdClass == (short)AxioImagerD1CanCmdClasses.CANCMDCLASS_MOVE)
							{
								m_LampModeCompletion = new CompletionAnswer(	m_CSBase,
																						CmdNr,
																						m_CanID, 
																						(short)AxioImagerD1CanCmdClasses.CANCMDCLASS_MOVE_ANSWER, 
																						cmdSubNr,
																						procID);
							}

							return true;
						}
						else
						{
							// A GET on the mode sub-command answers the current m_lampMode; other
							// classes fall through to the base class.
							if (CmdClass == (short)AxioImagerD1CanCmdClasses.CANCMDCLASS_GET)
							{
								m_CSBase.Can29Answer(	(short)AxioImagerD1CanCmdClasses.CANCMDCLASS_ANSWER,
														CmdNr, cmdSubNr, procID, statusRet, m_CanID, m_lampMode);
								return true;
							}
						}
						break;

				}
			}

			return base.ProcessCommand(DestAddr, SourceAddr, CmdClass, CmdNr, cmdSubNr, procID, dataBytes);
		}

		/// <summary>
		/// Handler for internal move completed
		/// </summary>
		/// <param name="isCompleted"></param>
		private void OnMoveCompleted(bool isCompleted)
		{
			// Only the end of a move is handled, and the start report with false is ignored; the
			// handler runs for every move of this axis, not only moves started by SetLampMode.
			if (isCompleted)
			{
				// The pending mode answer goes out first, carrying the mode SetLampMode recorded
				// when the move began.
				m_LampModeCompletion.Send((short)AxioImagerD1AnswerStatusCode.AXIOIM_ERR_RET_SUCCESS, m_lampMode);

				// handle lamp mode
				if (m_lampMode == (short)AxioImagerD1LampMode.LAMPOMODE_OFF)
				{
					// check for on
					if (m_NewPos > 1)
					{
						// In off mode a later move above position 1 sets IsLampOn without changing
						// m_lampMode; a move from 1 to 500, for example, reports the lamp on while
						// the mode stays off.
						m_status.Set(MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsLampOn);
					}
				}
				else if (m_lampMode == (short)AxioImagerD1LampMode.LAMPOMODE_3200K && m_NewPos != m_val3200K)
				{
					// In 3200K mode a finished move to any position other than m_val3200K clears
					// IsLamp3200K, while m_lampMode stays 3200K.
					m_status.Clear(MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsLamp3200K);
				}
			}
		}

		/// <summary>
		/// set lamp mode
		/// </summary>
		/// <param name="mode"></param>
		/// <param name="CmdClass"></param>
		/// <param name="cmdSubNr"></param>
		/// <param name="procID"></param>
		/// <param name="dataBytes"></param>
		/// <returns></returns>
		protected short SetLampMode(	byte mode, 
										short CmdClass,
										short cmdSubNr,
										short procID,
										byte[] dataBytes)
		{
			// Each valid mode starts a move through MoveAbs with class MOVE_W_ANSWER, then records
			// the mode and changes the status bits at once, before the move finishes.
			short statusRet = (short)AxioImagerD1AnswerStatusCode.AXIOIM_ERR_RET_SUCCESS;

			// mode off
			if (mode == (short) AxioImagerD1LampMode.LAMPOMODE_OFF)
			{
				// The current level is saved, unless the lamp is already off, so that switching the
				// lamp on again returns to it; off moves to position 1 and 3200K moves to the fixed
				// preset.
				if (m_lampMode != (short)AxioImagerD1LampMode.LAMPOMODE_OFF)
					m_lastPos = m_ActPos;
				MoveAbs(1, (short)AxioImagerD1CanCmdClasses.CANCMDCLASS_MOVE_W_ANSWER, cmdSubNr, procID, dataBytes);
				m_lampMode = mode;
				m_status.Clear(MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsLampOn);
			}

				// mode on
			else
				if (mode == (short) AxioImagerD1LampMode.LAMPOMODE_ON)
				{
					// Switching on returns to m_lastPos, which the on mode never updates: after on
					// at 700, 3200K saves 700 and moves to the preset, and on moves back to 700;
					// Modify sets IsLampOn and clears IsLamp3200K.
					MoveAbs(m_lastPos, (short)AxioImagerD1CanCmdClasses.CANCMDCLASS_MOVE_W_ANSWER, cmdSubNr, procID, dataBytes);
					m_lampMode = mode;
					m_status.Modify(MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsLampOn,
									MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsLamp3200K);
				}

					// mode 3200K
				else
					if (mode == (short) AxioImagerD1LampMode.LAMPOMODE_3200K)
					{
						if (m_lampMode != (short)AxioImagerD1LampMode.LAMPOMODE_OFF)
							m_lastPos = m_ActPos;
						MoveAbs(m_val3200K, (short)AxioImagerD1CanCmdClasses.CANCMDCLASS_MOVE_W_ANSWER, cmdSubNr, procID, dataBytes);
						m_lampMode = mode;
						// Both bits are set before the move ends; OnMoveCompleted clears
						// IsLamp3200K again if the axis stops anywhere other than the preset.
						m_status.Set(MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsLampOn
										| MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsLamp3200K);
					}

						// invalid mode
					else
						if (mode > (short) AxioImagerD1LampMode.LAMPOMODE_3200K)
						{
							// Only values above LAMPOMODE_3200K are rejected; a value matching
							// none of the three modes and not above it changes nothing and still
							// returns success.
							statusRet = (short)AxioImagerD1AnswerStatusCode.AXIOIM_ERR_RET_INVALID_PARAMETER;
						}

			// The returned status reports only an invalid mode; the outcome of the move goes out
			// through the completions.
			return statusRet;
		}



	}
}
