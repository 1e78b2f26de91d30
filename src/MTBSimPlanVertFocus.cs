/*
 * Simulates a motorized focus axis that answers short text commands and replies through
 * CSBase.Can11Answer. ProcessCommand splits each command into a two- or three-character code and a
 * parameter. It then either changes shared state, answers a query, or sets a target and wakes the
 * movement thread. That single background thread waits on an AutoResetEvent and steps the actual
 * position toward the target about once per millisecond. It also keeps the status bits that the
 * waiting commands poll. Positions travel as six-digit hex strings in 24-bit two's complement.
 * Changes are recorded as pending news bits, which clients subscribe to with NO and collect one at
 * a time with Nr.
 */
namespace ZENLELIO.MTB.Simulation
{

	using System;
	using System.Threading;
	using System.Xml;

	public class MTBSimPlanVertFocusBase : IMTBSimCan11Component
	{
		/// <summary>
		/// Channel used for every reply; each answer is tagged with the caller's procID.
		/// </summary>
		private MTBSimBaseCan11 CSBase;

		/// <summary>
		/// Current position, written by the movement thread and by coordinate shifts; commands read
		/// it while a move runs.
		/// </summary>
		private int m_ActPos;
		/// <summary>
		/// Target the movement thread drives toward; setting it equal to m_ActPos ends a running
		/// move on the next loop check.
		/// </summary>
		private int m_TgtPos;
		/// <summary>
		/// Mechanical travel range; StartMove clamps to it and the thread sets the stop-switch
		/// status bits at its ends.
		/// </summary>
		protected int m_MinPos;
		protected int m_MaxPos;

		/// <summary>
		/// Position remembered by ZW0/ZWD and returned to by ZW1/ZWU; ZGI sets it to the
		/// pre-calibration position in the new coordinates.
		/// </summary>
		private int m_FocusPos;

		/// <summary>
		/// Software limits, enforced only while the ZMCF_LIMITS control bit is set; they start at
		/// the 24-bit extremes, so they have no effect until ZU or ZL sets them.
		/// </summary>
		private int m_UpperSWLimit;
		private int m_LowerSWLimit;

		/// <summary>
		/// Zero point for relative readings: Zq reports m_ActPos minus this value.
		/// </summary>
		private int m_MeasurementOrigin;
		private int m_CalibrationIndexPosition;

		/// <summary>
		/// Signed 24-bit range, 0x7FFFFF down to -0x800000, matching what six hex digits can carry.
		/// </summary>
		private const int m_PosMaxVal = (8 << 20) - 1;
		private const int m_PosMinVal = -(8 << 20);

		/// <summary>
		/// Speed in position units per millisecond while a move runs; 4 * 48 gives 192 by default.
		/// </summary>
		private ulong m_ActVel;
		/// <summary>
		/// Base speed set in decimal by ZV; absolute, relative and work/load moves use four times
		/// this value.
		/// </summary>
		private ulong m_ZVVel;
		private const long VelFactor = 4;
		private long m_ActAcc;

		/// <summary>
		/// Speed set in hex by ZG and used only by ZS moves, scaled down by 2^16 there.
		/// </summary>
		private ulong m_ZGVel;

		private ZmCtrlFlags m_CtrlFlags;
		private ZmWorkState m_WorkState;
		private ZmStatFlags m_StatFlags;

		/// <summary>
		/// Categories a client has subscribed to via NO; Nf and Nr only serve requests that lie
		/// entirely inside this mask.
		/// </summary>
		private ZmNewsFlags m_OccupiedNewsFlags;
		/// <summary>
		/// Pending changes not yet collected; set by commands and the movement thread, cleared by
		/// Nf, Nr and Er.
		/// </summary>
		private ZmNewsFlags m_ActualNewsFlags;

		/// <summary>
		/// Six-character code returned by Er, Ex and Nr; Er and Nr reset it to "000000".
		/// </summary>
		private string m_Error;

		/// <summary>
		/// One long-lived background thread performs all moves; the event releases it once per Set,
		/// and a Set that arrives during a move is kept for the next wait.
		/// </summary>
		private Thread m_SetPosThread;
		private AutoResetEvent m_RunSetPosThread;

		public MTBSimPlanVertFocusBase(MTBSimBaseCan11 CSBase)
		{
			this.CSBase = CSBase;

			m_FocusPos = m_TgtPos = m_ActPos = 0;
			m_MinPos = -480000;
			m_MaxPos = 520000;

			m_UpperSWLimit = m_PosMaxVal;
			m_LowerSWLimit = m_PosMinVal;

			m_MeasurementOrigin = m_ActPos;
			m_CalibrationIndexPosition = 0;

			//Z-V per hardware-interface
			m_ZVVel = 48;
			//G-Speed per hardware-interface
			m_ZGVel = 0;
			// Default move speed: 4 * 48 = 192 units per elapsed millisecond.
			m_ActVel = VelFactor * m_ZVVel;

			m_ActAcc = 12;

			m_Error = "000000";

			m_RunSetPosThread = new AutoResetEvent(false);
			m_SetPosThread = new Thread(new ThreadStart(SetPosFunction));
			m_SetPosThread.IsBackground = true;
			m_SetPosThread.Name = "MTBSimPlanVertFocusBase:m_SetPosThread";
			// The thread starts before the flags below are set, but it blocks on the event until
			// the first move command.
			m_SetPosThread.Start();
			m_CtrlFlags = ZmCtrlFlags.ZMCF_RES0004 |
			              ZmCtrlFlags.ZMCF_RES0008 |
			              ZmCtrlFlags.ZMCF_LIMITS |
			              ZmCtrlFlags.ZMCF_RES0020 |
			              ZmCtrlFlags.ZMCF_FOCADJ |
			              ZmCtrlFlags.ZMCF_OBJOUT |
			              ZmCtrlFlags.ZMCF_RES0100 |
			              ZmCtrlFlags.ZMCF_RES0400 |
			              ZmCtrlFlags.ZMCF_RES0800 |
			              ZmCtrlFlags.ZMCF_BUTTONS |
			              ZmCtrlFlags.ZMCF_FDKNOB |
			              ZmCtrlFlags.ZMCF_FDDYN |
			              ZmCtrlFlags.ZMCF_RES8000;

			m_WorkState = ZmWorkState.ZMWS_WORK;
			m_StatFlags = ZmStatFlags.ZMSF_DIRUP | ZmStatFlags.ZMSF_CTRLON;

			m_OccupiedNewsFlags = 0;
			m_ActualNewsFlags = 0;
		}

		public void Dispose()
		{
			// Aborts the movement thread, which otherwise loops forever waiting for moves.
			m_SetPosThread.Abort();
		}

		public void InitFromXML(XmlNode node)
		{
		}

		/// <summary>
		/// Reads up to six hex digits as a 24-bit two's complement value: "000064" gives 100, and
		/// "FFFFFF" gives 16777215, which exceeds 0x7FFFFF, so subtracting 2^24 yields -1. An empty
		/// string makes int.Parse throw.
		/// </summary>
		private int Pos2Int(string pos)
		{
			int pos2 = int.Parse(pos, System.Globalization.NumberStyles.HexNumber);
			if(pos2 > m_PosMaxVal)
				pos2 -= (int)(1 << 24);
			return pos2;
		}

		/// <summary>
		/// Keeps the low 24 bits as six hex digits: 1 pads to "0000000000000001" and gives
		/// "000001", and -1 formats as "00000000FFFFFFFF" and gives "FFFFFF", the inverse of
		/// Pos2Int.
		/// </summary>
		private string Int2Pos(int l)
		{
			return l.ToString("X16").Substring(10, 6);
		}

		/// <summary>
		/// Returns false only when no code matches. Checks run in order, and several two-letter
		/// codes exclude their three-letter variants, so Zpt, Zpi, Zpm, ZSS and Zws reach their own
		/// branches. Zts, Ztt and Ztv are matched before the plain Zt query.
		/// </summary>
		public bool ProcessCommand(string cmd, string param, short procID)
		{
			string c1 = "";
			string c2 = "";
			string c3 = "";
			string para = "";

			// c1 is the two-letter code and c2 its parameter; c3 is the three-letter code and para
			// the parameter after it. Both views are kept because codes of either length share
			// prefixes.
			if(cmd.Length >= 2)
				c1 = cmd.Substring(0, 2);
			if(cmd.Length >= 3) {
				c2 = cmd.Substring(2);
				c3 = cmd.Substring(0, 3);
			}
			if(cmd.Length > 3)
				para = cmd.Substring(3);

			if(c1 == "ZT" || c1 == "ZC") {
				StartMove(Pos2Int(c2));
				return true;
			}
			if(c1 == "ZB") {
				//Relativ
				StartMove(m_ActPos + Pos2Int(c2));
				return true;
			}
			// Reports the actual position, not the target, as six hex digits.
			if(c1 == "Zp" && c3 != "Zpt" && c3 != "Zpi" && c3 != "Zpm") {
				CSBase.Can11Answer(Int2Pos(m_ActPos), procID);
				return true;
			}
			if(c3 == "Zpt") {
				CSBase.Can11Answer(Int2Pos(m_TgtPos), procID);
				return true;
			}
			if(c1 == "Zf") {
				CSBase.Can11Answer(Int2Pos(m_FocusPos), procID);
				return true;
			}
			if(c3 == "Zpi") {
				CSBase.Can11Answer(Int2Pos(m_CalibrationIndexPosition), procID);
				return true;
			}
			// Redefines the current position without moving. Example: actual 1000 and parameter
			// "000064" give delta 900, so every coordinate drops by 900 and the actual position
			// reads 100.
			if(c1 == "ZP") {
				//Setze Istposition (keine Fahrt!)
				int delta = m_ActPos - Pos2Int(c2);
				ShiftCoordinates(delta);
				m_CalibrationIndexPosition -= delta;
				m_ActualNewsFlags |= ZmNewsFlags.ZMNF_REFIDX;
				return true;
			}
			if(c3 == "ZGI") {
				new Thread(new ThreadStart(ZGIFunction)) { IsBackground = true, Name = "Simulation:MTBSimPlanVertFocus:ZGIThread" }.Start();
				return true;
			}
			// Blocks this command until the move has finished and the settle phase has ended. Ztt
			// waits only for the move, and Ztv waits for the velocity bit to clear.
			if(c3 == "Zts") {
				// Blocks the command thread until the move has ended and settled.
				while((m_StatFlags & ZmStatFlags.ZMSF_MOVING) > 0 || (m_StatFlags & ZmStatFlags.ZMSF_SETTLE) > 0)
					Thread.Sleep(40);
				CSBase.Can11Answer(Int2Pos(m_TgtPos), procID);
				return true;
			}
			if(c3 == "Ztt") {
				while((m_StatFlags & ZmStatFlags.ZMSF_MOVING) > 0)
					Thread.Sleep(40);
				CSBase.Can11Answer(Int2Pos(m_TgtPos), procID);
				return true;
			}
			if(c3 == "Ztv") {
				while((m_StatFlags & ZmStatFlags.ZMSF_VELTGT) > 0)
					Thread.Sleep(40);
				CSBase.Can11Answer(Int2Pos(m_TgtPos), procID);
				return true;
			}
			// Sleeps before the first check so the movement thread can raise ZMSF_MOVING. The
			// reply carries the position reached, which the software limits can make differ from
			// the requested one.
			if(c1 == "ZD") {
				//Exact
				StartMove(Pos2Int(c2));
				do
					Thread.Sleep(40);
				while((m_StatFlags & ZmStatFlags.ZMSF_MOVING) > 0 || (m_StatFlags & ZmStatFlags.ZMSF_SETTLE) > 0);
				CSBase.Can11Answer(Int2Pos(m_ActPos), procID);
				return true;
			}
			if(c1 == "Zb") {
				//Relativ
				StartMove(m_ActPos + Pos2Int(c2));
				do
					Thread.Sleep(40);
				while((m_StatFlags & ZmStatFlags.ZMSF_MOVING) > 0 || (m_StatFlags & ZmStatFlags.ZMSF_SETTLE) > 0);
				CSBase.Can11Answer(Int2Pos(m_ActPos), procID);
				return true;
			}
			if(c1 == "ZU") {
				m_UpperSWLimit = Pos2Int(c2);
				m_ActualNewsFlags |= ZmNewsFlags.ZMNF_LIMUP;
				return true;
			}
			if(c1 == "Zu") {
				CSBase.Can11Answer(Int2Pos(m_UpperSWLimit), procID);
				return true;
			}
			if(c1 == "ZL") {
				m_LowerSWLimit = Pos2Int(c2);
				m_ActualNewsFlags |= ZmNewsFlags.ZMNF_LIMDN;
				return true;
			}
			if(c1 == "Zl") {
				CSBase.Can11Answer(Int2Pos(m_LowerSWLimit), procID);
				return true;
			}
			if(c1 == "Zo") {
				CSBase.Can11Answer(Int2Pos(m_MeasurementOrigin), procID);
				return true;
			}
			if(c1 == "ZO") {
				m_MeasurementOrigin = Pos2Int(c2);
				m_ActualNewsFlags |= ZmNewsFlags.ZMNF_MEASORIG;
				return true;
			}
			// Example: actual 5000 with origin 1000 reports "000FA0", i.e. 4000.
			if(c1 == "Zq") {//z.B. COARSE/REAL-Position: 0+X-Position
				CSBase.Can11Answer(Int2Pos(m_ActPos - m_MeasurementOrigin), procID);
				return true;
			}
			// Sets the origin so that Zq would now report the given value: actual 5000 with
			// parameter 4000 puts the origin at 1000.
			if(c1 == "ZQ") {
				m_MeasurementOrigin = m_ActPos - Pos2Int(c2);
				m_ActualNewsFlags |= ZmNewsFlags.ZMNF_MEASORIG;
				return true;
			}
			if(c1 == "ZV") {
				m_ZVVel = ulong.Parse(c2);
				return true;
			}
			if(c1 == "Zv") {
				CSBase.Can11Answer(m_ZVVel.ToString(), procID);
				return true;
			}
			if(c1 == "ZA") {
				// Accepts only values that fit a short; larger numbers make short.Parse throw.
				m_ActAcc = short.Parse(c2);
				return true;
			}
			if(c1 == "Za") {
				CSBase.Can11Answer(m_ActAcc.ToString(), procID);
				return true;
			}
			if(c1 == "Zn") {
				//Achse mit Nr.12(XXM) meldet sich XX(=31)
				CSBase.Can11Answer("31", procID);
				return true;
			}
			if(c1 == "ZG") {
				//Hardware-Ansteuerung
				m_ZGVel = ulong.Parse(c2, System.Globalization.NumberStyles.AllowHexSpecifier);
				return true;
			}
			if(c1 == "Zg") {
				CSBase.Can11Answer(m_ZGVel.ToString("X"), procID);
				return true;
			}
			// A bare "ZS" stops by making the target equal to the actual position. "+" or "-"
			// drives to the mechanical maximum or minimum without clamping to software limits. Any
			// other parameter is an absolute hex target.
			if(c1 == "ZS" && c3 != "ZSS") {
				if(cmd.Length == 2) {
					m_TgtPos = m_ActPos;
				}
				else {
					if(c2[0] == '+') //ziehe raus
						m_TgtPos = (int)m_MaxPos;
					else if(c2[0] == '-') //drücke rein
						m_TgtPos = (int)m_MinPos;
					else
						m_TgtPos = Pos2Int(c2);
					// The ZG speed has 16 fractional bits: 0x10000 * 4 >> 16 = 4 units per ms.
					// Results below 1 become 1 so the move still progresses.
					m_ActVel = ((m_ZGVel * VelFactor) >> 16);
					//G-Speed (2^16) 
					if(m_ActVel == 0)
						m_ActVel = 1;
					m_RunSetPosThread.Set();
				}
				return true;
			}
			if(c3 == "ZSS") {
				m_TgtPos = m_ActPos;
				return true;
			}
			// Works only from WORK: it stores the current position as focus and moves 200000 units
			// down, clamped at the minimum. The thread then turns GOLOAD into LOAD.
			if(c3 == "ZW0" || c3 == "ZWD") {
				if(m_WorkState == ZmWorkState.ZMWS_WORK) {
					m_FocusPos = m_ActPos;
					m_TgtPos = (int)(m_FocusPos - 200000);
					if(m_TgtPos < m_MinPos)
						m_TgtPos = (int)m_MinPos;
					m_ActVel = (m_ZVVel * VelFactor);
					m_WorkState = ZmWorkState.ZMWS_GOLOAD;
					m_RunSetPosThread.Set();
				}
				return true;
			}
			// From any state except WORK, returns to the stored focus position; the thread
			// switches GOWORK to WORK when the move ends.
			if(c3 == "ZW1" || c3 == "ZWU") {
				if(m_WorkState != ZmWorkState.ZMWS_WORK) {
					m_TgtPos = m_FocusPos;
					m_ActVel = m_ZVVel * VelFactor;
					m_WorkState = ZmWorkState.ZMWS_GOWORK;
					m_RunSetPosThread.Set();
				}
				return true;
			}
			if(c1 == "Zw" && c3 != "Zws") {
				CSBase.Can11Answer(((byte)m_WorkState).ToString("X2"), procID);
				return true;
			}
			if(c3 == "ZFs") {
				CSBase.Can11Answer(((ushort)m_StatFlags).ToString("X"), procID);
				return true;
			}
			if(c3 == "Zws") {
				// Work state as two hex digits followed by status as four, e.g. "01" + "0101" with
				// the initial values.
				CSBase.Can11Answer(((byte)m_WorkState).ToString("X2") + ((ushort)m_StatFlags).ToString("X4"), procID);
				return true;
			}
			if(c1 == "Zt") {
				CSBase.Can11Answer((m_StatFlags & ZmStatFlags.ZMSF_MOVING) > 0 ? "255" : "0", procID);
				return true;
			}
			// Unlike Ex, this read also clears the code and both exception bits.
			if(c1 == "Er") {
				CSBase.Can11Answer(m_Error, procID);
				m_Error = "000000";
				m_StatFlags &= ~ZmStatFlags.ZMSF_EXC;
				m_ActualNewsFlags &= ~ZmNewsFlags.ZMNF_EXC;
				return true;
			}
			if(c1 == "Ex") {
				CSBase.Can11Answer(m_Error, procID);
				return true;
			}
			if(c3 == "ZFc") {
				CSBase.Can11Answer(((ushort)m_CtrlFlags).ToString("X"), procID);
				return true;
			}
			if(c3 == "ZFC") {
				m_CtrlFlags = (ZmCtrlFlags)ushort.Parse(para, System.Globalization.NumberStyles.AllowHexSpecifier);
				return true;
			}
			if(c3 == "ZF+") {
				ushort add = ushort.Parse(para, System.Globalization.NumberStyles.AllowHexSpecifier);
				m_CtrlFlags |= (ZmCtrlFlags)(add);
				return true;
			}
			if(c3 == "ZF-") {
				ushort rem = ushort.Parse(para, System.Globalization.NumberStyles.AllowHexSpecifier);
				m_CtrlFlags &= ~((ZmCtrlFlags)(rem));
				return true;
			}
			if(c3 == "ZFM") {
				ushort mc = ushort.Parse(para, System.Globalization.NumberStyles.AllowHexSpecifier);
				// Replaces only the two lowest control bits. Example: initial flags 0xFDFC and
				// parameter "7" give (7 & 3) + 0xFDFC = 0xFDFF.
				m_CtrlFlags = (ZmCtrlFlags)((mc & (ushort)3) + (((ushort)m_CtrlFlags) & ~((ushort)3)));
				return true;
			}
			if(c3 == "ZFm") {
				CSBase.Can11Answer((((byte)m_CtrlFlags) & 3).ToString(), procID);
				return true;
			}
			if(c3 == "Zpm") {
				CSBase.Can11Answer("009C40", procID);
				return true;
			}
			if(c3 == "Zmv") {
				CSBase.Can11Answer("30", procID);
				return true;
			}
			if(c3 == "Zma") {
				CSBase.Can11Answer("10", procID);
				return true;
			}
			// Subscription succeeds only if none of the requested bits is already occupied. On
			// success those bits are also marked pending and the reply is the new mask; otherwise
			// the reply is "0000". With no parameter all eight bits are requested.
			if(c1 == "NO") {
				ZmNewsFlags newsFlags = ZmNewsFlags.ZMNF_ALL;
				if(c2.Length > 0)
					newsFlags = (ZmNewsFlags)ushort.Parse(c2, System.Globalization.NumberStyles.AllowHexSpecifier);
				if((newsFlags & m_OccupiedNewsFlags) == 0) {
					m_OccupiedNewsFlags |= newsFlags;
					m_ActualNewsFlags |= newsFlags;
					CSBase.Can11Answer(((short)m_OccupiedNewsFlags).ToString("X4"), procID);
				}
				else
					CSBase.Can11Answer("0000", procID);
				return true;
			}
			if(c1 == "NR") {
				ZmNewsFlags newsFlags = ZmNewsFlags.ZMNF_ALL;
				if(c2.Length > 0)
					newsFlags = (ZmNewsFlags)ushort.Parse(c2, System.Globalization.NumberStyles.AllowHexSpecifier);
				// Releases the requested subscriptions and reports the remaining mask.
				m_OccupiedNewsFlags &= ~newsFlags;
				CSBase.Can11Answer(((short)m_OccupiedNewsFlags).ToString("X4"), procID);
				return true;
			}
			if(c1 == "No") {
				CSBase.Can11Answer(((short)m_OccupiedNewsFlags).ToString("X4"), procID);
				return true;
			}
			if(c1 == "NF") {
				//Force Send NEWS
				ZmNewsFlags newsFlags = ZmNewsFlags.ZMNF_ALL;
				if(c2.Length > 0)
					newsFlags = (ZmNewsFlags)ushort.Parse(c2, System.Globalization.NumberStyles.AllowHexSpecifier);
				m_ActualNewsFlags |= newsFlags;

				return true;
			}
			if(c1 == "Nf") {
				ZmNewsFlags newsFlags = ZmNewsFlags.ZMNF_ALL;
				if(c2.Length > 0)
					newsFlags = (ZmNewsFlags)ushort.Parse(c2, System.Globalization.NumberStyles.AllowHexSpecifier);
				//Force Done NEWS

				if((newsFlags | m_OccupiedNewsFlags) == m_OccupiedNewsFlags) {
					CSBase.Can11Answer(((short)(m_ActualNewsFlags)).ToString("X4"), procID);
					m_ActualNewsFlags &= ~newsFlags;
				}
				else
					CSBase.Can11Answer("!", procID);

				return true;
			}
			if(c1 == "Nr") {
				ZmNewsFlags newsFlags = ZmNewsFlags.ZMNF_ALL;
				if(c2.Length > 0)
					newsFlags = (ZmNewsFlags)ushort.Parse(c2, System.Globalization.NumberStyles.AllowHexSpecifier);

				// Returns at most one pending item, in bit order from ZMNF_EXC up to ZMNF_POSACT,
				// after clearing its bit. The prefix letter is uppercase when nothing else is
				// pending and lowercase when more remains. Example: pending STATE and POSACT gives
				// "a0101" plus status, and a second call gives "G" and the position. "-" means
				// nothing was pending.
				if((newsFlags | m_OccupiedNewsFlags) == m_OccupiedNewsFlags) {
					if((m_ActualNewsFlags & newsFlags & ZmNewsFlags.ZMNF_EXC) > 0) {
						m_ActualNewsFlags &= ~ZmNewsFlags.ZMNF_EXC;
						string s1 = ((m_ActualNewsFlags == 0) ? "@" : "`");
						CSBase.Can11Answer(s1 + m_Error, procID);
						m_Error = "000000";
						m_StatFlags &= ~ZmStatFlags.ZMSF_EXC;
						m_ActualNewsFlags &= ~ZmNewsFlags.ZMNF_EXC;
					}
					else if((m_ActualNewsFlags & newsFlags & ZmNewsFlags.ZMNF_STATE) > 0)
					{
						m_ActualNewsFlags &= ~ZmNewsFlags.ZMNF_STATE;
						string s1 = ((m_ActualNewsFlags == 0) ? "A" : "a") + ((byte)m_WorkState).ToString("X2") + ((ushort)m_StatFlags).ToString("X4");
						CSBase.Can11Answer(s1, procID);
					}
					else if((m_ActualNewsFlags & newsFlags & ZmNewsFlags.ZMNF_LIMDN) > 0) {
						m_ActualNewsFlags &= ~ZmNewsFlags.ZMNF_LIMDN;
						string s1 = ((m_ActualNewsFlags == 0) ? "B" : "b") + Int2Pos(m_LowerSWLimit);
						CSBase.Can11Answer(s1, procID);
					}
					else if((m_ActualNewsFlags & newsFlags & ZmNewsFlags.ZMNF_LIMUP) > 0) {
						m_ActualNewsFlags &= ~ZmNewsFlags.ZMNF_LIMUP;
						string s1 = ((m_ActualNewsFlags == 0) ? "C" : "c") + Int2Pos(m_UpperSWLimit);
						CSBase.Can11Answer(s1, procID);
					}
					else if((m_ActualNewsFlags & newsFlags & ZmNewsFlags.ZMNF_MEASORIG) > 0) {
						m_ActualNewsFlags &= ~ZmNewsFlags.ZMNF_MEASORIG;
						string s1 = ((m_ActualNewsFlags == 0) ? "D" : "d") + Int2Pos(m_MeasurementOrigin);
						CSBase.Can11Answer(s1, procID);
					}
					else if((m_ActualNewsFlags & newsFlags & ZmNewsFlags.ZMNF_REFIDX) > 0) {
						m_ActualNewsFlags &= ~ZmNewsFlags.ZMNF_REFIDX;
						string s1 = ((m_ActualNewsFlags == 0) ? "E" : "e") + Int2Pos(m_CalibrationIndexPosition);
						CSBase.Can11Answer(s1, procID);
					}
					else if((m_ActualNewsFlags & newsFlags & ZmNewsFlags.ZMNF_POSTGT) > 0) {
						m_ActualNewsFlags &= ~ZmNewsFlags.ZMNF_POSTGT;
						string s1 = ((m_ActualNewsFlags == 0) ? "F" : "f") + Int2Pos(m_TgtPos);
						CSBase.Can11Answer(s1, procID);
					}
					else if((m_ActualNewsFlags & newsFlags & ZmNewsFlags.ZMNF_POSACT) > 0) {
						m_ActualNewsFlags &= ~ZmNewsFlags.ZMNF_POSACT;
						string s1 = ((m_ActualNewsFlags == 0) ? "G" : "g") + Int2Pos(m_ActPos);
						CSBase.Can11Answer(s1, procID);
					}
					else
						CSBase.Can11Answer("-", procID);
				}
				else
					CSBase.Can11Answer("!", procID);
				return true;
			}
			return false;
		}

		#region private part
		/// <summary>
		/// All coordinates are shifted by the given offset.
		/// e.g. the new min position equals the old min position minus the offset.
		/// </summary>
		/// <param name="delta">Offset subtracted from all coordinates.</param>
		private void ShiftCoordinates(int delta)
		{
			// The "no limit" sentinels stay at the range ends so that unset limits remain unset
			// after the shift.
			m_TgtPos -= delta;
			m_ActPos -= delta;
			m_MinPos -= delta;
			m_MaxPos -= delta;
			m_FocusPos -= delta;
			m_MeasurementOrigin -= delta;
			if(m_UpperSWLimit != m_PosMaxVal)
				m_UpperSWLimit -= delta;
			if(m_LowerSWLimit != m_PosMinVal)
				m_LowerSWLimit -= delta;
			m_ActualNewsFlags |= ZmNewsFlags.ZMNF_MEASORIG;
			m_ActualNewsFlags |= ZmNewsFlags.ZMNF_POSACT;
			m_ActualNewsFlags |= ZmNewsFlags.ZMNF_POSTGT;
		}

		private void StartMove(int TgtPos)
		{
			// Clamps only to the mechanical range; the software limits are enforced later, in the
			// movement loop.
			if(TgtPos < m_MinPos)
				m_TgtPos = m_MinPos;
			else if(TgtPos > m_MaxPos)
				m_TgtPos = m_MaxPos;
			else
				m_TgtPos = TgtPos;
			m_ActVel = m_ZVVel * VelFactor;
			m_RunSetPosThread.Set();
		}

		/// <summary>
		/// Runs on its own thread because it blocks for the whole move. It drives to the minimum
		/// and then makes that spot zero. Example: starting at 100000 with minimum -480000, delta
		/// is -480000, so the range becomes 0..1000000 and focus becomes 580000. It ends in LOAD
		/// and reports an exception code.
		/// </summary>
		private void ZGIFunction()
		{
			//Indexfahrt fein
			int idxPos = m_ActPos;
			m_WorkState = ZmWorkState.ZMWS_CALIB1;
			StartMove(m_MinPos);
			do
				Thread.Sleep(200);
			while((m_StatFlags & (ZmStatFlags.ZMSF_MOVING | ZmStatFlags.ZMSF_SETTLE)) > 0);
			// The state must leave CALIB1 only after the move, because the movement thread
			// withholds the position news while in CALIB1.
			m_WorkState = ZmWorkState.ZMWS_CALIB3;

			//Shift Coordinates
			int delta = m_ActPos;
			ShiftCoordinates(delta);
			m_CalibrationIndexPosition = 0;
			idxPos -= delta;
			m_FocusPos = idxPos;
			m_WorkState = ZmWorkState.ZMWS_LOAD;
			m_StatFlags |= ZmStatFlags.ZMSF_CALIB;

			m_ActualNewsFlags |= ZmNewsFlags.ZMNF_REFIDX;
			m_ActualNewsFlags |= ZmNewsFlags.ZMNF_STATE;

			m_Error = "210000";
			m_StatFlags |= ZmStatFlags.ZMSF_EXC;
			m_ActualNewsFlags |= ZmNewsFlags.ZMNF_EXC;
		}

		/// <summary>
		/// Each wake-up handles one move from start to settle. Per pass, the step is speed times
		/// the measured elapsed time, so 1.5 ms at 192 units per ms advances 288 units. Overshoot
		/// is clamped to the target.
		/// </summary>
		private void SetPosFunction()
		{
			while(true) {
				m_RunSetPosThread.WaitOne();
				m_ActualNewsFlags |= ZmNewsFlags.ZMNF_POSTGT;

				//Start Moving
				m_StatFlags |= ZmStatFlags.ZMSF_MOVING;
				m_StatFlags &= ~ZmStatFlags.ZMSF_SETTLE;
				m_ActualNewsFlags |= ZmNewsFlags.ZMNF_STATE;

				while(m_ActPos != m_TgtPos) {
					DateTime startTime = DateTime.UtcNow;
					Thread.Sleep(1);
					TimeSpan timeSpan = DateTime.UtcNow.Subtract(startTime);

					m_StatFlags |= ZmStatFlags.ZMSF_VELTGT;
					if(m_ActPos < m_TgtPos) {
						m_StatFlags |= ZmStatFlags.ZMSF_DIRUP;
						m_ActPos += (int)(m_ActVel * timeSpan.TotalMilliseconds);
						if(m_ActPos > m_TgtPos)
							m_ActPos = m_TgtPos;
						if((m_CtrlFlags & ZmCtrlFlags.ZMCF_LIMITS) > 0) //Software-Limits aktiv
						{
							if(m_ActPos > m_UpperSWLimit) {
								// Hitting an active software limit also moves the target there, so
								// the loop ends at the limit instead of pushing on.
								m_ActPos = m_TgtPos = m_UpperSWLimit;
							}
						}
					}
					else {
						m_StatFlags &= ~ZmStatFlags.ZMSF_DIRUP;
						m_ActPos -= (int)(m_ActVel * timeSpan.TotalMilliseconds);
						if(m_ActPos < m_TgtPos)
							m_ActPos = m_TgtPos;
						if((m_CtrlFlags & ZmCtrlFlags.ZMCF_LIMITS) > 0) //Software-Limits aktiv
						{
							if(m_ActPos < m_LowerSWLimit) {
								m_ActPos = m_TgtPos = m_LowerSWLimit;
							}
						}
					}

					// State news is raised only when a limit or stop bit actually changed during
					// this step.
					ZmStatFlags oldState = m_StatFlags;
					if(m_ActPos >= m_MaxPos)
						m_StatFlags |= ZmStatFlags.ZMSF_STPUP;
					else
						m_StatFlags &= ~ZmStatFlags.ZMSF_STPUP;
					if(m_ActPos <= m_MinPos)
						m_StatFlags |= ZmStatFlags.ZMSF_STPDN;
					else
						m_StatFlags &= ~ZmStatFlags.ZMSF_STPDN;

					if((m_CtrlFlags & ZmCtrlFlags.ZMCF_LIMITS) > 0) //Software-Limits aktiv
					{
						if(m_ActPos >= m_UpperSWLimit)
							m_StatFlags |= ZmStatFlags.ZMSF_LIMUP;
						else
							m_StatFlags &= ~ZmStatFlags.ZMSF_LIMUP;

						if(m_ActPos <= m_LowerSWLimit)
							m_StatFlags |= ZmStatFlags.ZMSF_LIMDN;
						else
							m_StatFlags &= ~ZmStatFlags.ZMSF_LIMDN;
					}

					if(oldState != m_StatFlags)
						m_ActualNewsFlags |= ZmNewsFlags.ZMNF_STATE;
				}

				//End Move
				m_StatFlags &= ~ZmStatFlags.ZMSF_VELTGT;
				m_StatFlags &= ~ZmStatFlags.ZMSF_MOVING;
				// The settle phase lasts about 40 ms. Zts, ZD and Zb keep waiting through it,
				// while Ztt returns as soon as ZMSF_MOVING clears.
				m_StatFlags |= ZmStatFlags.ZMSF_SETTLE;
				m_ActualNewsFlags |= ZmNewsFlags.ZMNF_STATE;
				Thread.Sleep(40);
				//Ende Setzen
				//Nachfolgefnkt.
				if(m_WorkState == ZmWorkState.ZMWS_GOLOAD) {
					m_WorkState = ZmWorkState.ZMWS_LOAD;
					m_ActualNewsFlags |= ZmNewsFlags.ZMNF_STATE;
				}
				else if(m_WorkState == ZmWorkState.ZMWS_GOWORK) {
					m_WorkState = ZmWorkState.ZMWS_WORK;
					m_ActualNewsFlags |= ZmNewsFlags.ZMNF_STATE;
				}
				//Ende Nachfolgefnkt.
				//Innerhalb von ZGI nicht senden
				if(m_WorkState != ZmWorkState.ZMWS_CALIB1)
					m_ActualNewsFlags |= ZmNewsFlags.ZMNF_POSACT;
				m_StatFlags &= ~ZmStatFlags.ZMSF_SETTLE;
			}
		}
		#endregion
		#region Flags
		/// <summary>
		/// Control bits are read and written as hex via ZFc, ZFC, ZF+ and ZF-. The lowest two bits
		/// are the part ZFM sets and ZFm reports.
		/// </summary>
		[Flags]
		private enum ZmCtrlFlags : int
		{
			ZMCF_MPR0 = 1 << 0,   //Výstupní signál pro pøipojené pøíruèní zaøízení (multiposuvník øady MP)
			ZMCF_MPR1 = 1 << 1,   //Výstupní signál pro pøipojené pøíruèní zaøízení (multiposuvník øady MP)
			ZMCF_RES0004 = 1 << 2,
			ZMCF_RES0008 = 1 << 3,
			ZMCF_LIMITS = 1 << 4,   //Softwarová koncová poloha hrubé øady dolní a horní limit
			ZMCF_RES0020 = 1 << 5,
			ZMCF_FOCADJ = 1 << 6,   //Ostøení tónovým potenciometrem
			ZMCF_OBJOUT = 1 << 7,   //Objektiv ven
			ZMCF_RES0100 = 1 << 8,
			ZMCF_MCDYN = 1 << 9,   //Osvìtlení pøenosného mikroskopu pro urèení výsledné spotøebované energie
			ZMCF_RES0400 = 1 << 10,
			ZMCF_RES0800 = 1 << 11,
			ZMCF_BUTTONS = 1 << 12,  //Tlaèítka joysticku 
			ZMCF_FDKNOB = 1 << 13,  //Rychlý pohyb tónovým potenciometrem
			ZMCF_FDDYN = 1 << 14,  //Dynamický pohyb
			ZMCF_RES8000 = 1 << 15
		}

		/// <summary>
		/// Reported as a byte in two hex digits by Zw, Zws and Nr.
		/// </summary>
		private enum ZmWorkState : int
		{
			ZMWS_MVKNOB = 0,
			ZMWS_WORK = 1,   //PosType 0
			ZMWS_OBJOUT = 2,
			ZMWS_GOLOAD = 3,
			ZMWS_LOAD = 4,
			ZMWS_LOADMAN = 5,
			ZMWS_GOWORK = 6,
			ZMWS_MVLOAD = 7,
			ZMWS_MVINTER = 10,
			ZMWS_MVTGT = 11,
			ZMWS_VELCTRL = 12,
			ZMWS_CALIB1 = 17,
			ZMWS_CALIB2 = 18,
			ZMWS_CALIB3 = 19,
			ZMWS_CALIB4 = 20,
			ZMWS_SUSP = 31
		}

		/// <summary>
		/// Reported as four hex digits; ZMSF_MOVING, ZMSF_SETTLE and ZMSF_VELTGT are the bits the
		/// blocking commands poll.
		/// </summary>
		[Flags]
		private enum ZmStatFlags : int
		{
			ZMSF_DIRUP = 1 << 0,   //Drehrichtung hoch
			ZMSF_MOVING = 1 << 1,
			ZMSF_SETTLE = 1 << 2,   //Ausregelphase
			ZMSF_VELTGT = 1 << 3,
			ZMSF_LIMDN = 1 << 4,   //Softwarelimit Grob unten
			ZMSF_LIMUP = 1 << 5,   //Softwarelimit Grob oben
			ZMSF_STPDN = 1 << 6,   //Motor hat unten den Stop-Switch ausgelöst
			ZMSF_STPUP = 1 << 7,   //Motor hat oben den Stop-Switch ausgelöst
			ZMSF_CTRLON = 1 << 8,  //Controller freigeschaltet (JostickOut=AUS)
			ZMSF_MCDYN = 1 << 9,   //Osvìtlení pøenosného mikroskopu pro urèení výsledné spotøebované energie
			ZMSF_RES0400 = 1 << 10, //USB-Status
			ZMSF_CALIB = 1 << 11,  //Calibration set
			ZMSF_RES1000 = 1 << 12,
			ZMSF_RES2000 = 1 << 13,
			ZMSF_MODESET = 1 << 14,   //Mode Flags are set
			ZMSF_EXC = 1 << 15  //Fehlermeldung NEWS wird versendet
		}

		/// <summary>
		/// Bit order sets the priority in which Nr hands out pending items; ZMNF_ALL is the default
		/// when NO, NR, NF, Nf or Nr has no parameter.
		/// </summary>
		[Flags]
		private enum ZmNewsFlags : int
		{
			ZMNF_EXC = 1 << 0,
			ZMNF_STATE = 1 << 1,
			ZMNF_LIMDN = 1 << 2,
			ZMNF_LIMUP = 1 << 3,
			ZMNF_MEASORIG = 1 << 4,
			ZMNF_REFIDX = 1 << 5,
			ZMNF_POSTGT = 1 << 6,
			ZMNF_POSACT = 1 << 7,
			ZMNF_ALL = ZMNF_EXC | ZMNF_STATE | ZMNF_LIMDN | ZMNF_LIMUP | ZMNF_MEASORIG | ZMNF_REFIDX | ZMNF_POSTGT | ZMNF_POSACT
		}

		#endregion
	}

	/// <summary>
	/// Same command handling as the base class with a narrower mechanical range.
	/// </summary>
	public class MTBSimAxiovert200Focus : MTBSimPlanVertFocusBase
	{
		public MTBSimAxiovert200Focus(MTBSimBaseCan11 CSBase)
			: base(CSBase)
		{
			// Overrides the range after the base constructor has run; the movement thread is
			// already running but stays idle until the first move command.
			m_MinPos = -320000;
			m_MaxPos = 80000;
		}
	}
}
