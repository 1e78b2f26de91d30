/*
 * Simulates devices that answer host commands. A string-command stage keeps a table of XY
 * positions, and a set of CAN29 components answers by device ID. For these, a status-bit word
 * broadcasts changes to monitored bits, a base component answers status and monitoring requests,
 * and a changer steps through a ring of positions on a background thread. A move or stop request
 * is held in a CompletionAnswer, which sends at most one completion reply. For the changer,
 * StartMove first stops any earlier run, then stores the new completion and signals the thread.
 * The thread reports each step, marks the device settled, sends the completion and signals
 * m_MoveStopped.
 */
using System;
using System.Threading;
using System.Xml;
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.Simulation
{
	/// <summary>
	/// Answers numeric string commands from a table of 100 XY entries. Entry 0 is the current
	/// position and entries 1 to 99 are stored positions.
	/// </summary>
	public class MTBSimStageWildTMEN : IMTBSimComponent, IMTBSimStringComponent
	{
		/// <summary>
		/// Every answer goes out through StringAnswer together with the caller's procID.
		/// </summary>
		MTBSimBaseString CSBase;
		float[] m_xPos;
		float[] m_yPos;
		/// <summary>
		/// "M" selects two-decimal output. Any other value, such as the "I" set by command 104,
		/// selects the scaled three-decimal output.
		/// </summary>
		string m_status = "M";

		public MTBSimStageWildTMEN(MTBSimBaseString CSBase)
		{
			this.CSBase = CSBase;
			m_xPos = new float[100];
			m_yPos = new float[100];
			// Entry 0 starts at 1.23/-9.87 and entry n holds (n, n), so command 5 answers
			// "5.00M5.00" in M mode.
			m_xPos[0] = 1.23F;
			m_yPos[0] = -9.87F;
			for (int n = 1; n < m_xPos.Length; n++)
			{
				m_xPos[n] = n;
				m_yPos[n] = n;
			}
		}

		public void Dispose()
		{
		}

		public void InitFromXML(System.Xml.XmlNode node)
		{
		}

		string CreatePosAnswer(float xPos, float yPos)
		{
			if (m_status == "M")
				return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F2}M{1:F2}", xPos, yPos);
			else
				return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F3}I{1:F3}", xPos * 0.039370078, yPos * 0.039370078);
		}

		/// <summary>
		/// cmd must be a decimal integer, because int.Parse throws on any other text rather than
		/// returning false. Negative numbers, 106 to 199, 200 and 300 exactly, and 326 to 998 all
		/// return false. Only the handled ranges answer.
		/// </summary>
		public bool ProcessCommand(string cmd, short procID)
		{
			int nr = int.Parse(cmd);
			// Reads an entry without changing anything.
			if (nr >= 0 && nr < 100)
			{
				CSBase.StringAnswer(CreatePosAnswer(m_xPos[nr], m_yPos[nr]), procID);
				return true;
			}
			else if (nr == 100) //"POS"
			{
				// Commands 100 to 102 zero one or both coordinates of entry 0, then answer with
				// the resulting current position.
				m_xPos[0] = 0.0F;
				m_yPos[0] = 0.0F;
				CSBase.StringAnswer(CreatePosAnswer(m_xPos[0], m_yPos[0]), procID);
				return true;
			}
			else if (nr == 101) //"POSX"
			{
				m_xPos[0] = 0.0F;
				CSBase.StringAnswer(CreatePosAnswer(m_xPos[0], m_yPos[0]), procID);
				return true;
			}
			else if (nr == 102) //"POSY"
			{
				m_yPos[0] = 0.0F;
				CSBase.StringAnswer(CreatePosAnswer(m_xPos[0], m_yPos[0]), procID);
				return true;
			}
			else if (nr == 103) //"POSM", set coordinates to mm
			{
				m_status = "M";
				CSBase.StringAnswer(CreatePosAnswer(m_xPos[0], m_yPos[0]), procID);
				return true;
			}
			else if (nr == 104) //"POSI", set coordinates to inch
			{
				m_status = "I";
				CSBase.StringAnswer(CreatePosAnswer(m_xPos[0], m_yPos[0]), procID);
				return true;
			}
			else if (nr == 105) //"POSALL", clear autocalib
			{
				// Starts at 1, so the current position in entry 0 survives the clear.
				for (int i = 1; i < m_xPos.Length; i++)
				{
					m_xPos[i] = 0.0F;
					m_yPos[i] = 0.0F;
				}
				CSBase.StringAnswer(CreatePosAnswer(m_xPos[0], m_yPos[0]), procID);
				return true;
			}
			else if (nr == 200) //"AUTOCALIB"
			{
				CSBase.StringAnswer("1.00", procID);
				return true;
			}
			else if (nr > 200 && nr < 300) //"AUTOCALIBxx"
			{
				// nr 201 to 299 maps to entries 1 to 99, never entry 0, so 215 copies the current
				// position into entry 15.
				m_xPos[nr - 200] = m_xPos[0];
				m_yPos[nr - 200] = m_yPos[0];
				CSBase.StringAnswer(CreatePosAnswer(m_xPos[0], m_yPos[0]), procID);
				return true;
			}
			else if (nr > 300 && nr < 326) //"xx"
			{
				// Echoes the offset, so 307 answers "7".
				CSBase.StringAnswer((nr - 300).ToString(), procID);
				return true;
			}
			else if (nr == 999) //"TEST"
			{
				CSBase.StringAnswer("nur für Testzwecke", procID);
				return true;
			}
			return false;
		}
	}

	/// <summary>
	/// Keeps the addressing of one CAN29 request so its completion reply can be sent later,
	/// possibly from another thread, at most once.
	/// </summary>
	public class CompletionAnswer
	{
		/// <summary>
		/// True only from the addressed constructor until the first Send, SendWithoutCanId or
		/// Clear.
		/// </summary>
		private bool m_AnswerPending;
		private MTBSimBaseCan29 m_CSBase;
		private short m_CmdNr;
		private short m_CmdClass;
		private short m_cmdSubNr;
		private short m_procID;
		private byte m_CanID;

		public CompletionAnswer(MTBSimBaseCan29 CSBase, short CmdNr, byte CanID, short CmdClass, short cmdSubNr, short procID)
		{
			m_CSBase = CSBase;
			m_CmdNr = CmdNr;
			m_CanID = CanID;
			m_CmdClass = CmdClass;
			m_cmdSubNr = cmdSubNr;
			m_procID = procID;
			m_AnswerPending = true;
		}

		/// <summary>
		/// An answer built here never sends anything, so NOTIFY commands and silent stops can pass
		/// it where a reply is optional.
		/// </summary>
		public CompletionAnswer()
		{
			m_AnswerPending = false;
		}

		/// <summary>
		/// Drops the pending reply, so later Send calls do nothing.
		/// </summary>
		public void Clear()
		{
			m_AnswerPending = false;
		}

		/// <summary>
		/// Puts the device ID in front of the data, so Send(0, pos) sends {CanID, pos}. The pending
		/// flag then drops, so a second call sends nothing.
		/// </summary>
		public void Send(short errorCode, params object[] datas)
		{
			if (m_AnswerPending)
			{
				object[] array = new object[datas.Length + 1];
				array[0] = m_CanID;
				for (int i = 0; i < datas.Length; i++)
				{
					array[i + 1] = datas[i];
				}
				m_CSBase.Can29Answer(m_CmdClass, m_CmdNr, m_cmdSubNr, m_procID, errorCode, array);
				m_AnswerPending = false;
			}
		}

		/// <summary>
		/// Sends the data as given, with no device ID in front, under the same once-only rule.
		/// </summary>
		public void SendWithoutCanId(short errorCode, params object[] datas)
		{
			if (m_AnswerPending)
			{
				m_CSBase.Can29Answer(m_CmdClass, m_CmdNr, m_cmdSubNr, m_procID, errorCode, datas);
				m_AnswerPending = false;
			}
		}
	}

	/// <summary>
	/// Receives the full status after any bit change.
	/// </summary>
	public delegate void MTBSimPhxStatusBitsChangedEventHandler(MTBSimPhxStatusBits.PhxStatus status);

	/// <summary>
	/// Raised with false when a move or stop begins and with true when it has ended.
	/// </summary>
	public delegate void MTBSimPhxChangerCompletionEventHandler(bool isCompleted);

#region MTBSimPhxStatusBits
	/// <summary>
	/// Holds one device's 32-bit status word. A change that alters any bit inside the monitoring
	/// mask sends the whole word as a DATA_MOVE sub 4 message. Any change at all raises Changed.
	/// </summary>
	public class MTBSimPhxStatusBits
	{
		[Flags]
		public enum PhxStatus : uint
		{
			IsPresent = 1,	//Bit 0: Attribut 69H = 1 (Inherits)
			IsInitialized = 2,	//Bit 1: "aktueller Esel ist valide" (MotoControl: ReturnHome; set durch MotoControl) (Status: Is_Init=yes)
			IsCoded = 4,	//Bit 2: "Esel ist codiert" (= IsMotorized, nicht codiert = Mech.Nachfokus) (Attribut 68H)
			IsMotorized = 8,	//Bit 3: "Esel ist motorisiert" = IsCoded,   wenn zusätzlich IsPresent (Attr) dann Esel vorhanden  (Status: Type=Motorize)
			HasButtons = 16,	//Bit 4: Komponente hat Bedienelemente (Attribut 69H = 0)
			IsSettled = 32,	//Bit 5: "Esel ist am Bezugspunkt" (i.a. = IsInitialized)
			IsLocked = 64,	//Bit 6: gesperrt (Status: Is_Locked)
			/*Bit 7: Wechsler: "Wechslerstopp eingegeben", Objektiv: "mechanischer Sperrschieber definiert"  (Status: Is_Stlye)*/
			res7 = 128,
			HasTrigger = 256,	//Bit 8: Trigger ist vorhanden (vgl. INCUBATION_CONTROL_PRESENT bei CIC8 = (short)(Status >> 16) & 1) (Status: Control)
			IsCalibrated = 512,	//Bit 9: im Programusageist definiert (Wechsler: Kalibrierung erstellt) (Status: calibrated) (Umladetisch: definiert=1, nicht definiert=0)
			IsInWorkPosition = 1024,	//Bit 10: «Arbeitsposition» war erreichbar
			IsInLoadPosition = 2048,	//Bit 11: «Ladeposition» war erreichbar
			IsInLowerSWLimit = 4096,	//Bit 12: unterer SW-Limit erreicht
			IsInUpperSWLimit = 8192,	//Bit 13: oberer SW-Limit erreicht
			IsInLowerHWLimit = 16384,	//Bit 14: unterer HW-Limit erreicht
			IsInUpperHWLimit = 32768,	//Bit 15: oberer HW-Limit erreicht
			IsInImmersionStop = 65536,	//Bit 16: im Immersionsstopp
			res17 = 131072,
			IsLampOn = 262144,	//Bit 18: je nach Objektiv (Lampenmodul)
			IsLamp3200K = 524288,	//Bit 19: im Programusage: als YES/NO
			IsHBOLevel1 = 1048576,
			IsHBOLevel2 = 2097152,
			res22 = 4194304,
			res23 = 8388608,
			res24 = 16777216,
			res25 = 33554432,
			res26 = 67108864,
			res27 = 134217728,
			res28 = 268435456,
			res29 = 536870912,
			res30 = 1073741824,
			res31 = 2147483648,
		}

		public event MTBSimPhxStatusBitsChangedEventHandler Changed;
		private MTBSimBaseCan29 m_CSBase;
		private byte m_CanID;
		private PhxStatus m_status;
		/// <summary>
		/// Starts at 0, so nothing is broadcast until a mask is assigned.
		/// </summary>
		private PhxStatus m_DoMonitoring;
		private short m_CmdNr;

		public MTBSimPhxStatusBits(MTBSimBaseCan29 CSBase, byte CanID, PhxStatus status, short CmdNr)
		{
			m_CSBase = CSBase;
			m_CanID = CanID;
			m_status = status;
			m_DoMonitoring = 0;
			m_CmdNr = CmdNr;
		}

		protected virtual void StatusChanged()
		{
			if (Changed != null)
				Changed(m_status);
		}

		public uint GetStatus()
		{
			return (uint)m_status;
		}

		public PhxStatus DoMonitoring
		{
			get
			{
				return m_DoMonitoring;
			}
			set
			{
				m_DoMonitoring = value;
			}
		}

		/// <summary>
		/// Both tests compare the word before and after the change. For example, setting IsSettled
		/// when it is already set sends nothing and raises no event.
		/// </summary>
		public void Set(PhxStatus status)
		{
			PhxStatus old = m_status;
			m_status |= status;
			// Only bits in the mask count, so a change confined to unmonitored bits raises Changed
			// but sends no message.
			if (((uint)old & (uint)m_DoMonitoring) != ((uint)m_status & (uint)m_DoMonitoring))
			{
				m_CSBase.Can29Answer(CAN29Classes.CAN29_CMD_CLASS_DATA_MOVE, m_CmdNr, 4, 0, 0, m_CanID, (uint)m_status);
			}
			if (old != m_status)
			{
				StatusChanged();
			}
		}

		public void Clear(PhxStatus status)
		{
			PhxStatus old = m_status;
			// Clearing bits that are not set leaves the word equal, so no message or event
			// follows.
			m_status &= ~status;
			if (((uint)old & (uint)m_DoMonitoring) != ((uint)m_status & (uint)m_DoMonitoring))
			{
				m_CSBase.Can29Answer(CAN29Classes.CAN29_CMD_CLASS_DATA_MOVE, m_CmdNr, 4, 0, 0, m_CanID, (uint)m_status);
			}
			if (old != m_status)
			{
				StatusChanged();
			}
		}

		/// <summary>
		/// Applies the set mask first and then the clear mask, so a bit named in both ends up
		/// cleared. The combined change produces at most one message.
		/// </summary>
		public void Modify(PhxStatus setBits, PhxStatus clearBits)
		{
			PhxStatus old = m_status;
			m_status |= setBits;
			m_status &= ~clearBits;
			if (((uint)old & (uint)m_DoMonitoring) != ((uint)m_status & (uint)m_DoMonitoring))
			{
				m_CSBase.Can29Answer(CAN29Classes.CAN29_CMD_CLASS_DATA_MOVE, m_CmdNr, 4, 0, 0, m_CanID, (uint)m_status);
			}
			if (old != m_status)
			{
				StatusChanged();
			}
		}

		/// <summary>
		/// True only if every given bit is set, so IsSet(0) is always true.
		/// </summary>
		public bool IsSet(PhxStatus status)
		{
			return ((status & m_status) == status);
		}
	};
#endregion MTBSimPhxStatusBits

	/// <summary>
	/// Shared CAN29 handling for components addressed by their ID in the first data byte. It
	/// answers status requests, position and status monitoring settings, and the echo trigger for
	/// its own command number. It returns false for anything it does not handle.
	/// </summary>
	public class MTBSimPhxComponentsBase : IMTBSimCan29Component
	{
		protected MTBSimBaseCan29 m_CSBase;
		protected byte m_CanID;
		protected string m_Motorization;
		protected double m_TypMovementTime;
		protected PhxMonitoring m_PosMonitoring;
		protected uint m_StatusMonitoring;
		/// <summary>
		/// Not created here, so a derived constructor must assign it before a status request
		/// arrives.
		/// </summary>
		public MTBSimPhxStatusBits m_status;
		protected short m_CmdNr;

		/// <summary>
		/// Only used by the changer: the move thread, its start and stop signals, and two flags
		/// shared between that thread and command callers.
		/// </summary>
		protected Thread m_MoveThread;
		protected AutoResetEvent m_MoveStart;
		protected AutoResetEvent m_MoveStopped;
		protected bool MoveThreadIsMoving;
		protected bool MoveThreadIsActive;

		public MTBSimPhxComponentsBase(MTBSimBaseCan29 CSBase, string CanID, string Motorization, PhxCmdNr CmdNr)
		{
			m_CSBase = CSBase;
			// CanID must be decimal text from 0 to 255, or byte.Parse throws.
			m_CanID = byte.Parse(CanID);
			m_Motorization = Motorization;
			m_CmdNr = (short)CmdNr;
			m_TypMovementTime = 1.0;
			m_PosMonitoring = PhxMonitoring.On;
			m_MoveStart = new AutoResetEvent(false);
			m_MoveStopped = new AutoResetEvent(false);
			MoveThreadIsMoving = false;
			MoveThreadIsActive = false;
			m_MoveThread = null;
		}

		public byte CanID
		{
			get
			{
				return m_CanID;
			}
		}
	
		public virtual void LocksChanged(Object locks)
		{
		}

		public virtual void Dispose()
		{
		}

		public virtual void InitFromXML(System.Xml.XmlNode node)
		{
			// Requires a TypMovementTime child element, and a missing element makes the indexer
			// return null. The value is parsed with the invariant culture, as in "0.5", and the
			// changer sleeps this many seconds per step.
			string TypMovementTime = node["TypMovementTime"].InnerXml;
			m_TypMovementTime = double.Parse(TypMovementTime, System.Globalization.CultureInfo.InvariantCulture);
		}

		public virtual void StartSimulation()
		{
		}

		public virtual bool ProcessCommand(short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID, byte[] dataBytes)
		{
			// The first data byte picks the device, and the payload starts at index 1.
			if (dataBytes == null || dataBytes.Length == 0 || dataBytes[0] != m_CanID)	// addressed to this device?
				return false;

			short errorCode = 0;
			if (CmdNr == m_CmdNr)
			{
				switch(cmdSubNr)
				{
				case CAN29Classes.CAN29_CMD_SUB_STATUS:
					if (CmdClass == CAN29Classes.CAN29_CMD_CLASS_REQUEST)
					{
						m_CSBase.Can29Answer(CAN29Classes.CAN29_CMD_CLASS_DATA_SET, CmdNr, cmdSubNr, procID, errorCode, m_CanID, m_status.GetStatus());
						return true;
					}
					break;
				case CAN29Classes.CAN29_CMD_SUB_PHX_POS_MONITORING:
					if (CmdClass == (short)CAN29Classes.CAN29_CMD_CLASS_NOTIFY)
					{
						// The second data byte becomes the monitoring mode. The changer sends its
						// position messages only while this mode is On.
						m_PosMonitoring = (PhxMonitoring)dataBytes[1];
						return true;
					}
					else if (CmdClass == CAN29Classes.CAN29_CMD_CLASS_REQUEST)
					{
						m_CSBase.Can29Answer(CAN29Classes.CAN29_CMD_CLASS_DATA_SET, CmdNr, cmdSubNr, procID, errorCode, m_CanID, (byte)m_PosMonitoring);
						return true;
					}
					break;
				case CAN29Classes.CAN29_CMD_SUB_PHX_STATUS_MONITORING:
					if (CmdClass == (short)CAN29Classes.CAN29_CMD_CLASS_NOTIFY)
					{
						// Reads a 32-bit mask from offset 1 and installs it as the status
						// broadcast mask. From then on, Set, Clear and Modify only broadcast
						// changes to these bits.
						m_StatusMonitoring = MTBTool.ConvertCan29ULong(dataBytes, 1);
						m_status.DoMonitoring = (MTBSimPhxStatusBits.PhxStatus)m_StatusMonitoring;
						return true;
					}
					else if (CmdClass == CAN29Classes.CAN29_CMD_CLASS_REQUEST)
					{
						m_CSBase.Can29Answer(CAN29Classes.CAN29_CMD_CLASS_DATA_SET, CmdNr, cmdSubNr, procID, errorCode, m_CanID, m_StatusMonitoring);
						return true;
					}
					break;
				case CAN29Classes.CAN29_CMD_SUB_PHX_ECHO_TRIGGER:
					if (CmdClass == CAN29Classes.CAN29_CMD_CLASS_REQUEST)
					{
						// Repeats the ID in each of four bytes, so CanID 5 gives 0x05050505.
						ulong data = (ulong)(m_CanID * 0x01010101);
						m_CSBase.Can29Answer(CAN29Classes.CAN29_CMD_CLASS_DATA_SET, CmdNr, cmdSubNr, procID, errorCode, m_CanID, data);
						return true;
					}
					break;
				}					
			}
			return false;
		}
	}

	/// <summary>
	/// A changer whose positions run from 1 to m_MaxPos as a ring. It moves one position per
	/// m_TypMovementTime on a background thread and answers through CompletionAnswer objects.
	/// </summary>
	public class MTBSimPhxChanger : MTBSimPhxComponentsBase
	{
		/// <summary>
		/// Reads 0 while the changer is between two positions during a step.
		/// </summary>
		public short m_ActPos;
		/// <summary>
		/// The target of the current run. When idle it equals m_ActPos, and it is reported as the
		/// park position.
		/// </summary>
		public short m_TgtPos;
		/// <summary>
		/// Handed from MoveAbs to the thread, which copies it into m_TgtPos only when a run begins.
		/// </summary>
		protected short m_NewPos;
		protected short m_MaxPos;
		protected short m_MinPos;
		/// <summary>
		/// Replaced on each StartMove and sent once at the end of that run.
		/// </summary>
		protected CompletionAnswer m_MoveThreadCompletion;
		public event MTBSimPhxChangerCompletionEventHandler MoveCompleted;
		public event MTBSimPhxChangerCompletionEventHandler StopCompleted;

		protected short m_TypicalDeviation;
		protected short m_MaxDeviation;

		/// <summary>
		/// Motorization "1" adds IsCoded and "2" adds IsMotorized. Any other text adds neither.
		/// </summary>
		public MTBSimPhxChanger(MTBSimBaseCan29 CSBase, string CanID, string Motorization, short MaxPos) : base(CSBase, CanID, Motorization, PhxCmdNr.Changer)
		{
			m_MaxPos = MaxPos;
			m_MinPos = 1;
			m_ActPos = 1;
			m_TgtPos = m_ActPos;

			m_TypicalDeviation = 0;
			m_MaxDeviation = 0;

			MTBSimPhxStatusBits.PhxStatus status = MTBSimPhxStatusBits.PhxStatus.IsPresent | MTBSimPhxStatusBits.PhxStatus.IsInitialized | MTBSimPhxStatusBits.PhxStatus.IsSettled;
			if (Motorization == "1")
				status |= MTBSimPhxStatusBits.PhxStatus.IsCoded;
			if (Motorization == "2")
				status |= MTBSimPhxStatusBits.PhxStatus.IsMotorized;

			m_status = new MTBSimPhxStatusBits(m_CSBase, m_CanID, status, m_CmdNr);
			// The mask covers every bit except IsSettled. The settle changes around each move are
			// therefore not broadcast, but lock changes are. A later STATUS_MONITORING notify
			// replaces this mask.
			m_status.DoMonitoring = MTBSimPhxStatusBits.PhxStatus.IsPresent |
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

		public override void LocksChanged(Object locks)
		{
			// locks must be a PhxLockBits indexed by device ID. The bit is only touched when it
			// differs from the current lock state.
			if (((PhxLockBits)locks)[m_CanID] != m_status.IsSet(MTBSimPhxStatusBits.PhxStatus.IsLocked) )
			{
				if (((PhxLockBits)locks)[m_CanID])
				{
					m_status.Set(MTBSimPhxStatusBits.PhxStatus.IsLocked);
				}
				else
				{
					m_status.Clear(MTBSimPhxStatusBits.PhxStatus.IsLocked);
				}
			}
		}

		/// <summary>
		/// Handles movement and changer queries, then hands everything it does not handle to the
		/// base, which answers status and monitoring requests. For rejected moves only EXECUTE gets
		/// an error reply, while NOTIFY is dropped silently.
		/// </summary>
		public override bool ProcessCommand(short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID, byte[] dataBytes)
		{
			if (dataBytes == null || dataBytes.Length == 0 || dataBytes[0] != m_CanID)	// addressed to this device?
				return false;

			short errorCode = 0;
			if (CmdNr == m_CmdNr)
			{
				switch(cmdSubNr)
				{
				case CAN29Classes.CAN29_CMD_SUB_PHX_STOP:
					if (CmdClass == CAN29Classes.CAN29_CMD_CLASS_NOTIFY)
					{
						// A silent stop that still waits until any running move has ended.
						StopMove(new CompletionAnswer());
						return true;
					}
					else if (CmdClass == CAN29Classes.CAN29_CMD_CLASS_EXECUTE) //Stop
					{
						// The completion carries the position where the changer stopped and is
						// sent only after the move thread has finished its run.
						CompletionAnswer completion = new CompletionAnswer(m_CSBase, m_CmdNr, m_CanID, CAN29Classes.CAN29_CMD_CLASS_COMPLETION, cmdSubNr, procID);
						StopMove(completion);
						return true;
					}
					break;
				case CAN29Classes.CAN29_CMD_SUB_STAGE_POS:
					if (CmdClass == CAN29Classes.CAN29_CMD_CLASS_NOTIFY || CmdClass == CAN29Classes.CAN29_CMD_CLASS_EXECUTE) //change by user
					{
						short pos = MTBTool.ConvertCan29Short(dataBytes, 1);
						// The hibernation check runs before the lock check, and the reply echoes
						// the requested position.
						if (m_CSBase.HibernationState > 0)
						{
							errorCode = CAN29Classes.CAN29_ERR_NOT_LOGGED_IN;
							if (CmdClass == CAN29Classes.CAN29_CMD_CLASS_EXECUTE)
							{
								m_CSBase.Can29Answer(CAN29Classes.CAN29_CMD_CLASS_COMPLETION, CmdNr, cmdSubNr, procID, errorCode, m_CanID, pos);
							}
							return true;
						}
						// Normal positioning is refused while locked. The inside variants further
						// down require the lock instead.
						if (m_status.IsSet(MTBSimPhxStatusBits.PhxStatus.IsLocked))
						{
							errorCode = CAN29Classes.CAN29_ERR_STAGE_LOCKED;
							if (CmdClass == CAN29Classes.CAN29_CMD_CLASS_EXECUTE)
							{
								m_CSBase.Can29Answer(CAN29Classes.CAN29_CMD_CLASS_COMPLETION, CmdNr, cmdSubNr, procID, errorCode, m_CanID, pos);
							}
							return true;
						}
						MoveAbs(pos, CmdClass, cmdSubNr, procID, dataBytes);
						return true;
					}
                    else if (CmdClass == CAN29Classes.CAN29_CMD_CLASS_REQUEST)
                    {
                        // While a step is in progress this answers 0.
                        m_CSBase.Can29Answer(CAN29Classes.CAN29_CMD_CLASS_DATA_SET, CmdNr, cmdSubNr, procID, errorCode, m_CanID, m_ActPos);
                        return true;
                    }
                    break;
                case CAN29Classes.CAN29_CMD_SUB_STAGE_INSIDE_POS:
                    if (CmdClass == CAN29Classes.CAN29_CMD_CLASS_NOTIFY || CmdClass == CAN29Classes.CAN29_CMD_CLASS_EXECUTE) //change by user
                    {
                        short pos = MTBTool.ConvertCan29Short(dataBytes, 1);
                        if (m_CSBase.HibernationState > 0)
                        {
                            errorCode = CAN29Classes.CAN29_ERR_NOT_LOGGED_IN;
                            if (CmdClass == CAN29Classes.CAN29_CMD_CLASS_EXECUTE)
                            {
                                m_CSBase.Can29Answer(CAN29Classes.CAN29_CMD_CLASS_COMPLETION, CmdNr, cmdSubNr, procID, errorCode, m_CanID, pos);
                            }
                            return true;
                        }
                        if (!m_status.IsSet(MTBSimPhxStatusBits.PhxStatus.IsLocked))
                        {
                            errorCode = CAN29Classes.CAN29_ERR_STAGE_NOT_LOCKED;
                            if (CmdClass == CAN29Classes.CAN29_CMD_CLASS_EXECUTE)
                            {
                                m_CSBase.Can29Answer(CAN29Classes.CAN29_CMD_CLASS_COMPLETION, CmdNr, cmdSubNr, procID, errorCode, m_CanID, pos);
                            }
                            return true;
                        }
                        MoveAbs(pos, CmdClass, cmdSubNr, procID, dataBytes);
                        return true;
                    }
                    break;
				case CAN29Classes.CAN29_CMD_SUB_STAGE_MOV_REL:
					if (CmdClass == CAN29Classes.CAN29_CMD_CLASS_NOTIFY || CmdClass == CAN29Classes.CAN29_CMD_CLASS_EXECUTE) //change by user
					{
						short delta = MTBTool.ConvertCan29Short(dataBytes, 1);
						if (m_CSBase.HibernationState > 0)
						{
							errorCode = CAN29Classes.CAN29_ERR_NOT_LOGGED_IN;
							if (CmdClass == CAN29Classes.CAN29_CMD_CLASS_EXECUTE)
							{
								// Relative rejections answer with the current position, not the
								// delta.
								m_CSBase.Can29Answer(CAN29Classes.CAN29_CMD_CLASS_COMPLETION, CmdNr, cmdSubNr, procID, errorCode, m_CanID, m_ActPos);
							}
							return true;
						}

						if (m_status.IsSet(MTBSimPhxStatusBits.PhxStatus.IsLocked))
						{
							errorCode = CAN29Classes.CAN29_ERR_STAGE_LOCKED;
							if (CmdClass == CAN29Classes.CAN29_CMD_CLASS_EXECUTE)
							{
								m_CSBase.Can29Answer(CAN29Classes.CAN29_CMD_CLASS_COMPLETION, CmdNr, cmdSubNr, procID, errorCode, m_CanID, m_ActPos);
							}
							return true;
						}
						MoveRel(delta, CmdClass, cmdSubNr, procID, dataBytes);
						return true;
					}
					break;
				case CAN29Classes.CAN29_CMD_SUB_STAGE_INSIDE_MOV_REL:
					if (CmdClass == CAN29Classes.CAN29_CMD_CLASS_NOTIFY || CmdClass == CAN29Classes.CAN29_CMD_CLASS_EXECUTE) //change by user
					{
						short delta = MTBTool.ConvertCan29Short(dataBytes, 1);
						if (m_CSBase.HibernationState > 0)
						{
							errorCode = CAN29Classes.CAN29_ERR_NOT_LOGGED_IN;
							if (CmdClass == CAN29Classes.CAN29_CMD_CLASS_EXECUTE)
							{
								m_CSBase.Can29Answer(CAN29Classes.CAN29_CMD_CLASS_COMPLETION, CmdNr, cmdSubNr, procID, errorCode, m_CanID, m_ActPos);
							}
							return true;
						}

						if (!m_status.IsSet(MTBSimPhxStatusBits.PhxStatus.IsLocked))
						{
							errorCode = CAN29Classes.CAN29_ERR_STAGE_NOT_LOCKED;
							if (CmdClass == CAN29Classes.CAN29_CMD_CLASS_EXECUTE)
							{
								m_CSBase.Can29Answer(CAN29Classes.CAN29_CMD_CLASS_COMPLETION, CmdNr, cmdSubNr, procID, errorCode, m_CanID, m_ActPos);
							}
							return true;
						}
						MoveRel(delta, CmdClass, cmdSubNr, procID, dataBytes);
						return true;
					}
					break;
				case CAN29Classes.CAN29_CMD_SUB_CHANGER_PARK_POS:
					if (CmdClass == CAN29Classes.CAN29_CMD_CLASS_REQUEST)
					{
						// Answers the target, which differs from m_ActPos only while a move is
						// running.
						m_CSBase.Can29Answer(CAN29Classes.CAN29_CMD_CLASS_DATA_SET, CmdNr, cmdSubNr, procID, errorCode, m_CanID, m_TgtPos);
						return true;
					}
					break;
				case CAN29Classes.CAN29_CMD_SUB_CHANGER_POS:
					if (CmdClass == CAN29Classes.CAN29_CMD_CLASS_REQUEST)
					{
						// Answers the number of positions.
						m_CSBase.Can29Answer(CAN29Classes.CAN29_CMD_CLASS_DATA_SET, CmdNr, cmdSubNr, procID, errorCode, m_CanID, m_MaxPos);
						return true;
					}
					break;
				case CAN29Classes.CAN29_CMD_SUB_CHANGER_POS_DEVIATION:
					if (CmdClass == CAN29Classes.CAN29_CMD_CLASS_REQUEST)
					{
						m_CSBase.Can29Answer(CAN29Classes.CAN29_CMD_CLASS_DATA_SET, CmdNr, cmdSubNr, procID, errorCode, m_CanID, m_TypicalDeviation, m_MaxDeviation);
						return true;
					}
					break;
				// Accepted without moving. EXECUTE is acknowledged with the current position.
				case 253:
					if (CmdClass == CAN29Classes.CAN29_CMD_CLASS_NOTIFY || CmdClass == CAN29Classes.CAN29_CMD_CLASS_EXECUTE)
					{
						if (CmdClass == CAN29Classes.CAN29_CMD_CLASS_EXECUTE)
						{
							m_CSBase.Can29Answer(CAN29Classes.CAN29_CMD_CLASS_COMPLETION, CmdNr, cmdSubNr, procID, errorCode, m_CanID, m_ActPos);
						}
						return true;
					}
					break;
				}
			}
			return base.ProcessCommand(DestAddr, SourceAddr, CmdClass, CmdNr, cmdSubNr, procID, dataBytes);
		}

		/// <summary>
		/// Works from m_TgtPos rather than m_ActPos, so a relative move sent during a move chains
		/// onto its target. With m_MaxPos 6, target 5 and delta 3 gives 8, which wraps to 2. Target
		/// 2 and delta -4 gives -2, which wraps to 4.
		/// </summary>
		public virtual void MoveRel(short delta, short CmdClass, short cmdSubNr, short procID, byte[] dataBytes)
		{
			// Warning: this Changer supports crossover!
			// So posible result can now be in range -m_MaxPos..m_MaxPos.
			// If a real device does not support a crossover, this station has to check and modify the result.
			// So limits are not about range, but about max Delta.
			if (delta < -m_MaxPos || delta > m_MaxPos || delta == 0)
			{
				short errorCode = CAN29Classes.CAN29_ERR_LIMIT_REACHED;
				if (CmdClass == CAN29Classes.CAN29_CMD_CLASS_EXECUTE)
				{
					// Echoes the raw request bytes, including the device ID, as the reply data.
					m_CSBase.Can29Answer(CAN29Classes.CAN29_CMD_CLASS_COMPLETION, m_CmdNr, cmdSubNr, procID, errorCode, dataBytes);
				}
				return;
			}
			else
			{
				short newPos = (short)(m_TgtPos + delta);
				if (newPos > m_MaxPos)
					newPos -= m_MaxPos;
				else if (newPos < 1)
					newPos += m_MaxPos;
				MoveAbs(newPos, CmdClass, cmdSubNr, procID, dataBytes);
			}
		}

		public virtual void MoveAbs(short pos, short CmdClass, short cmdSubNr, short procID, byte[] dataBytes)
		{
			// With this range, out-of-range EXECUTE requests get LIMIT_REACHED and NOTIFY requests
			// are ignored.
			if (pos >= m_MinPos && pos <= m_MaxPos)
			{
				// Stored before StartMove stops the previous run. That run copied its own target
				// at its start and is unaffected.
				m_NewPos = pos;
				CompletionAnswer completion;
				if (CmdClass == CAN29Classes.CAN29_CMD_CLASS_EXECUTE)
				{
					completion = new CompletionAnswer(m_CSBase, m_CmdNr, m_CanID, CAN29Classes.CAN29_CMD_CLASS_COMPLETION, cmdSubNr, procID);
				}
				else
				{	//only NOTFIY, no completion
					completion = new CompletionAnswer();
				}
				StartMove(completion); //Start thread to move changer
			}
			else
			{
				short errorCode = CAN29Classes.CAN29_ERR_LIMIT_REACHED;
				if (CmdClass == CAN29Classes.CAN29_CMD_CLASS_EXECUTE)
				{
					m_CSBase.Can29Answer(CAN29Classes.CAN29_CMD_CLASS_COMPLETION, m_CmdNr, cmdSubNr, procID, errorCode, dataBytes);
				}
			}
		}

		public virtual void StartMove(CompletionAnswer moveCompletion)
		{
			if (m_MoveThread == null)
			{
				// The move thread is created on first use only and then loops forever, one run per
				// m_MoveStart signal; as a background thread it does not keep the process alive.
				// A stop's abort that reaches the thread in its finally block is raised after it;
				// catching it here keeps the thread for later moves.
				m_MoveThread = new Thread(() => { while (true) { try { MoveChanger(); } catch (ThreadAbortException) { Thread.ResetAbort(); } } });
				m_MoveThread.IsBackground = true;
				m_MoveThread.Name = "MTBSimPhxChanger: DevID(" + m_CanID + ")-Move Thread";
				m_MoveThread.Start();
			}
			// Any earlier run is stopped silently first. An aborted run still sends its own
			// completion, as CANCELLED, before the new one is installed.
			StopMove(new CompletionAnswer());
			// Cleared after that stop, so the next StopMove cannot consume a signal left over from
			// the previous run.
			m_MoveStopped.Reset();
			// Active from here on, so a stop or move that comes before the thread wakes waits for
			// this move's completion instead of overwriting it.
			MoveThreadIsActive = true;
			m_MoveThreadCompletion = moveCompletion;
			// Wakes the thread. An AutoResetEvent lets exactly one run start per call.
			m_MoveStart.Set();
		}

		/// <summary>
		/// Raises StopCompleted(false), aborts a run that is stepping, and waits until no run is
		/// active. It then sends OK with the current position and raises StopCompleted(true). The
		/// calling thread blocks until the move thread finishes, which includes its 30 ms final
		/// pause.
		/// </summary>
		public virtual void StopMove(CompletionAnswer stopCompletion)
		{
			if (StopCompleted != null)
			{
				StopCompleted(false);
			}
			// A run that is woken but not yet moving is not aborted. The loop below waits for it
			// to complete normally.
			if (MoveThreadIsMoving)
			{
				m_MoveThread.Abort(); // abort aktuellen thread: abort causes ThreadAbortException
			}
			while (MoveThreadIsActive)
			{
				// m_MoveStopped is reset when a run is started and set at the end of each run, so
				// this waits until a pending or finishing run has ended.
				m_MoveStopped.WaitOne(); //wait for acknowledge of Stop
			}
			stopCompletion.Send(CAN29Classes.CAN29_ERR_OK, m_ActPos);
			if (StopCompleted != null)
			{
				StopCompleted(true);
			}
		}

		/// <summary>
		/// Each run waits for m_MoveStart and sends DATA_MOVE sub 1 with the start position. It
		/// then clears IsSettled and steps toward the target, sending sub 2 for the 0 placeholder
		/// and again for each position reached. Whether the run ends normally or by abort, it sends
		/// sub 3, sets IsSettled, sends the completion and signals m_MoveStopped.
		/// </summary>
		private void MoveChanger() //Thread to move Changer
		{
			while (true)
			{
				m_MoveStart.WaitOne(); //Wait for signal to start
				MoveThreadIsActive = true;
				short errorCode = CAN29Classes.CAN29_ERR_OK;
				short newpos = m_ActPos;
				try
				{
					// set first thing in the try, so a stop's abort lands in it
					MoveThreadIsMoving = true;
					m_TgtPos = m_NewPos;
					if (m_PosMonitoring == PhxMonitoring.On)
					{
						m_CSBase.Can29Answer(CAN29Classes.CAN29_CMD_CLASS_DATA_MOVE, m_CmdNr, 1, 0, 0, m_CanID, m_ActPos);
					}
					if (MoveCompleted != null)
					{
						MoveCompleted(false);
					}
					m_status.Clear(MTBSimPhxStatusBits.PhxStatus.IsSettled);
					// Picks the shorter way round, and ties go down. With m_MaxPos 6, from 1 to 3:
					// (1-3+6)%6 = 4 > 3, so it steps up through 2 and 3. From 1 to 5 the value is
					// 2, so it steps down through 6 and 5. From 1 to 4 the value is 3, not above
					// 3, so it steps down.
					short dir = ((m_ActPos - m_TgtPos + m_MaxPos) % m_MaxPos) > (m_MaxPos >> 1) ? (short)(+1) : (short)(-1);
					newpos = m_ActPos;
					while (m_ActPos != m_TgtPos)
					{
						// While a step is in progress, requests and the abort handler see 0,
						// meaning between positions.
						m_ActPos = 0;
						if (m_PosMonitoring == PhxMonitoring.On)
						{
							m_CSBase.Can29Answer(CAN29Classes.CAN29_CMD_CLASS_DATA_MOVE, m_CmdNr, 2, 0, 0, m_CanID, m_ActPos);
						}
						// An abort usually lands here, while m_ActPos is 0 and newpos still holds
						// the last position reached.
						Thread.Sleep((int)(m_TypMovementTime * 1000));
						newpos += dir;
						// Wraps the ring. With m_MaxPos 6, stepping up from 6 gives 7, which
						// becomes 1.
						if (newpos < 1)
							newpos = m_MaxPos;
						if (newpos > m_MaxPos)
							newpos = 1;
						m_ActPos = newpos;
						if (m_PosMonitoring == PhxMonitoring.On)
						{
							m_CSBase.Can29Answer(CAN29Classes.CAN29_CMD_CLASS_DATA_MOVE, m_CmdNr, 2, 0, 0, m_CanID, m_ActPos);
						}
					}
					MoveThreadIsMoving = false;
				}
				catch (ThreadAbortException)
				{
					MoveThreadIsMoving = false;
					errorCode = CAN29Classes.CAN29_ERR_CANCELLED;
					// Restores the last position reached, so the reply never reports 0.
					if (m_ActPos == 0)
					{
						m_ActPos = newpos;
					}
					// Making the target equal the stop position means the park position query
					// reports where the changer stopped.
					m_TgtPos = m_ActPos;
					Thread.ResetAbort(); //abort catched, Acknowledge done
				}
				finally
				{//Signal movement is finished
					// Runs after both normal ends and aborts, so every run reports sub 3 and sends
					// its completion exactly once.
					Thread.Sleep(30);
					if (m_PosMonitoring == PhxMonitoring.On)
					{
						m_CSBase.Can29Answer(CAN29Classes.CAN29_CMD_CLASS_DATA_MOVE, m_CmdNr, 3, 0, 0, m_CanID, m_ActPos);
					}
					m_status.Set(MTBSimPhxStatusBits.PhxStatus.IsSettled);
					// For NOTIFY moves and silent stops this is an empty answer and sends nothing.
					m_MoveThreadCompletion.Send(errorCode, m_ActPos);
					if (MoveCompleted != null)
					{
						MoveCompleted(true);
					}

					// Cleared before the signal, so StopMove's loop sees false once it wakes.
					MoveThreadIsActive = false;
					m_MoveStopped.Set();
				}
			}
		}
	}
}
