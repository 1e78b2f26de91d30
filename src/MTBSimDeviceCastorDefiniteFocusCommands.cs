/*
 * Simulates an autofocus unit that handles Can29 commands with command number 179. It keeps its
 * settings and status in fields and reports changes to subscribed nodes as Info messages.
 * ProcessCommand dispatches on the subcommand and the message class; write paths change fields and
 * may call Stabilize. Stabilize runs one correction cycle: a bus read, a status report, a move, a
 * second read, then signal quality and status. A System.Timers.Timer calls the same Stabilize on a
 * pool thread while control is on, so cycles can run alongside command handling, and the stop
 * command coordinates with them through m_Stop and a ManualResetEvent. FocusActualPosition stays 0
 * until StartSimulation has found the focus axis.
 */
using System;
using System.Threading;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// Component of a MTBSimBaseCan29 device; the owner passed to the constructor carries every
    /// send, read and answer this class makes.
    /// </summary>
    public class MTBSimDeviceCastorDefiniteFocusCommands : IMTBSimCan29Component
    {
        /// <summary>
        /// Focus corrections handed out in turn by GetDelta for timer ticks and stabilize steps.
        /// The nine values sum to zero (100+0-50-100+20+130+0-40-60), so nine consecutive cycles
        /// that all reach their move add no net table movement; only user offset deltas remain.
        /// </summary>
        private int[] m_focusDeltas = new int[] { 100, 0, -50, -100, 20, 130, 0, -40, -60 };
        /// <summary>
        /// Owning bus device; StartSimulation also walks its AllSimDevices list to find the focus
        /// axis.
        /// </summary>
        private MTBSimBaseCan29 m_CSBase;
        private byte m_CanID;                             // Absenderadresse
        /// <summary>
        /// ProcessCommand handles only messages whose command number equals this value; any other
        /// number makes it return false at once.
        /// </summary>
        private short m_CmdNr;                            // Kommandonummer
        /// <summary>
        /// Non-zero means locked. The plain on/off, offset, step and period writes answer
        /// ERR_DEVICE_LOCKED while it is non-zero; their exclusive variants need it non-zero and
        /// answer ERR_DEVICE_NOT_LOCKED when it is zero.
        /// </summary>
        private byte m_LockState;                         // Sperrstatus
        /// <summary>
        /// Subscription counter per bus address; 256 entries, so any byte value indexes it.
        /// Subscribe raises a counter up to 254 and unsubscribe lowers it but not below 0. Info
        /// messages go out only while the Can29_ThisIsMic or Can29_ThisIsUSKS entry is non-zero.
        /// </summary>
        private byte[] m_MonitoringNodes;
        /// <summary>
        /// Sent as a ushort in every status message; Stabilize raises IsStabilizing, and
        /// InitPosition for init cycles, while a cycle runs.
        /// </summary>
        private AutoFocusStatus m_status;                 // Autofokus-Status-Flags
        private byte m_ControlOnOff;                      // Ein-/Ausschalten Autofokus
        /// <summary>
        /// SetPeriod stores it and turns it into the timer interval in milliseconds; it is also
        /// echoed in on/off and period answers.
        /// </summary>
        private uint m_Period = 0;                        // Regelperiode [s]
        /// <summary>
        /// Drives repeated Stabilize cycles; it is enabled only while m_ControlOnOff is non-zero.
        /// </summary>
        private System.Timers.Timer m_timer;
        /// <summary>
        /// Counts relative-movement Info messages since the last Stabilize move; a second one while
        /// control is on switches control off.
        /// </summary>
        private uint m_FocusMoves;
        /// <summary>
        /// Becomes 0x62 when the first read of a cycle fails or reports a non-zero third byte, and
        /// 0 again when a cycle passes that read; every status message carries it.
        /// </summary>
        private ushort m_ErrorStatus = 0;                 // Fehlerstatus
        private byte m_FocusExclusiveMode = 0;            // Moduswert für exklusiven Fokus-Modus
        /// <summary>
        /// Set to a random 40..89 at the end of each cycle that was not stopped; stopped or failed
        /// cycles leave the previous value.
        /// </summary>
        private byte m_SignalQuality;                     // Signalqualität
        private int m_BottomThickness;                    // Glasdicke
        private byte m_BottomMaterial;                    // Deckglasmaterial
        private byte m_OperationMode;                 // Scanner/Oberflächensuche
        /// <summary>
        /// Becomes 2 when a second focus move switches control off; cleared by on/off and offset
        /// writes, by UpdateStabilizerCommand, and by the next move after it was set.
        /// </summary>
        private byte m_SwitchReason;                  // Grund einer Autofokus-Ausschaltung
        /// <summary>
        /// Index of the last value taken from m_focusDeltas; because GetDelta increments before
        /// reading, the first call returns index 1, not 0.
        /// </summary>
        private int m_focusDeltaCounter = 0;
        /// <summary>
        /// Absolute offset last written or randomly shifted; offset answers report this value.
        /// </summary>
        private int m_UserPositionOffset;             // Korrektur der Nominalposition
        /// <summary>
        /// Offset change not yet applied; the next Stabilize move adds it and then clears it.
        /// Example: an offset write from 1000 to 1500 leaves 500 pending.
        /// </summary>
        private int m_UserPositionOffsetDelta;        // Sprung aktivieren
        /// <summary>
        /// Set by the stop command while it waits; Stabilize tests it before each step, so a
        /// running cycle skips its remaining sleeps and its move.
        /// </summary>
        private bool m_Stop = false;                  // Stop-Autofokus
        /// <summary>
        /// Starts signalled so that a stop request issued before any cycle has run does not wait.
        /// Stabilize resets it on entry and sets it again on each exit.
        /// </summary>
        private ManualResetEvent m_AutofocusCycleFinished = new ManualResetEvent(true);
        /// <summary>
        /// Shared source for random offset shifts and signal-quality values.
        /// </summary>
        private Random m_rnd = new Random();
        private int m_SampleHolderOffset;             // Tiefe Probenhalter
        /// <summary>
        /// Found by StartSimulation; while it is null, FocusActualPosition reports 0.
        /// </summary>
        private MTBSimITKStageAxis m_Focus;
        const short ERR_DEVICE_LOCKED = 0x4C14;
        const short ERR_DEVICE_NOT_LOCKED = 0x4C23;
        /// <summary>
        /// Status sent with the signal quality when HasStabilizerData is not set in m_status.
        /// </summary>
        const short ERR_DEVICE_NO_STABILIZER_DATA = 96;

        /// <summary>
        /// Combinable flags; the immersion check holds IsCheckingForImmersion for the length of its
        /// wait.
        /// </summary>
        [Flags]
        private enum AutoFocusStatus : ushort
        {
            IsInitialized              = 0x0001,
            HasStabilizerData          = 0x0008,
            IsStabilizing              = 0x0010,
            InitPosition               = 0x0020,
            IsCheckingForImmersion     = 0x0040,
        }

        /// <summary>
        /// Leaves the timer disabled, as a new System.Timers.Timer is, with a 2000 ms interval, so
        /// no cycle runs until control is switched on. Status starts as IsInitialized plus
        /// HasStabilizerData with all subscriptions at zero.
        /// </summary>
        public MTBSimDeviceCastorDefiniteFocusCommands(MTBSimBaseCan29 CSBase)
        {
            m_CSBase = CSBase;

            m_CanID = 0x00;
            m_CmdNr = 179;
            m_LockState = 0;
            m_MonitoringNodes = new byte[256];
            for (int i = 0; i < m_MonitoringNodes.Length; i++)
            {
                m_MonitoringNodes[i] = 0;
            }
            m_status = AutoFocusStatus.IsInitialized | AutoFocusStatus.HasStabilizerData;
            m_ControlOnOff = 0x00;
            m_Period = 0x00;
            m_timer = new System.Timers.Timer();
            // Elapsed is raised on a thread pool thread, so cycles from ticks run apart from the
            // thread calling ProcessCommand.
            m_timer.Elapsed += m_timer_Elapsed;
            m_timer.Interval = 2000;
            m_FocusMoves = 0;
            m_FocusExclusiveMode = 0x00;
            m_SignalQuality = 0x00;
            m_BottomThickness = 0;
            m_BottomMaterial = 0;
            m_OperationMode = 0x00;
            m_UserPositionOffset = 0;
            m_UserPositionOffsetDelta = 0;
            m_SampleHolderOffset = 0;
            m_Stop = false;
        }

        public virtual void LocksChanged(object locks)
        {

        }

        //--------------------------------------
        // dispose of the simulator
        //--------------------------------------
        public virtual void Dispose()
        {
            // Closing the timer ends the periodic Stabilize cycles.
            m_timer.Close();
        }

        //--------------------------------------
        // init simulator from MCF
        //--------------------------------------
        public virtual void InitFromXML(System.Xml.XmlNode node)
        {

        }

        //------------------------------------------
        // gets called when the simulation starts
        //------------------------------------------
        public virtual void StartSimulation()
        {
            // Searches for the bus device at SimAddress 0x0F and takes its stage axis component;
            // with several axes the last one wins, and with none m_Focus stays null.
            foreach (IMTBSimDevice device in m_CSBase.AllSimDevices)
            {
                if (device is MTBSimBaseCan29 && ((MTBSimBaseCan29)device).SimPort.SimAddress == 0x0F)
                {
                    foreach (object comp in device.Components)
                    {
                        if (comp is MTBSimITKStageAxis)
                        {
                            m_Focus = (MTBSimITKStageAxis)comp;
                        }
                    }
                }
            }
        }

        //--------------------------------
        // process Can29-commands
        //--------------------------------
        public virtual bool ProcessCommand(short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID, byte[] dataBytes)
        {
            // The first data byte is echoed as the sender address in several answers. It falls
            // back to 0 when there is none.
            byte sourceAddr = (dataBytes != null && dataBytes.Length > 0) ? dataBytes[0] : (byte)0;
            // 0 means success; error codes placed here travel in Reply answers even when nothing
            // was changed.
            short status = 0;

            // Handled messages return true. The reserved subcommands 14, 20, 21 and 23, unknown
            // subcommands and unsupported message classes all reach the final return false.
            if (CmdNr == m_CmdNr)
            {
                switch (cmdSubNr)
                {
                    // reserved commands ---------------------------------
                    case 14: break;
                    case 20: break;
                    case 21: break;
                    case 23: break;
                    // Castor commands ---------------------------------
                    case MTBStand.Castor_Focus_01_SetFocusControlOnOff:
                        // <- (bool)is_on, (*u32)period
                        // -> (bool)is_on, (*u32)period
                        if (CmdClass == MTBSimBaseCan29.c_base_Write || CmdClass == MTBSimBaseCan29.c_base_Reply)
                        {
                            // A locked device still answers a Reply, with the unchanged state and
                            // the error status.
                            if (m_LockState > 0)
                            {
                                status = ERR_DEVICE_LOCKED;
                            }
                            else
                            {
                                // The period is optional: six or more bytes carry it in bytes 2..5
                                // after the on/off byte 1; shorter messages keep the current
                                // period.
                                if (dataBytes.Length >= 6)
                                {
                                    uint period = ZENLELIO.MTB.MicControl.MTBTool.ConvertCan29ULong(dataBytes, 2);
                                    SetPeriod(period, procID);
                                }
                                // The echo carries the requested value; an unchanged request still
                                // produces it when m_SwitchReason is non-zero, just before that
                                // reason is cleared.
                                if (m_ControlOnOff != dataBytes[1] || m_SwitchReason > 0)
                                {
                                    if (m_MonitoringNodes[MTBStand.Can29_ThisIsMic] > 0 || m_MonitoringNodes[MTBStand.Can29_ThisIsUSKS] > 0)
                                    {
                                        m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Info, CmdNr, MTBStand.Castor_Focus_01_SetFocusControlOnOff, procID, status, new object[] { m_CanID, (byte)dataBytes[1], (byte)0x00 });
                                    }
                                }
                                m_SwitchReason = 0;
                                if (m_ControlOnOff != dataBytes[1])
                                {
                                    m_ControlOnOff = dataBytes[1];
                                    if (m_ControlOnOff > 0)
                                    {
                                        // A fixed bus message sent just before the first cycle
                                        // whenever control switches on.
                                        m_CSBase.Can29Send(25, 27, 0xA3, 0xE0, procID, 0x00, new object[] { (byte)15, (byte)0x00 });
                                        // Switching on runs one cycle synchronously with zero
                                        // table delta, so the Reply carries its status (0 or
                                        // 0x62); later cycles come from the timer.
                                        status = Stabilize(0, (byte)procID, false);
                                        // Set after the cycle whether or not the cycle passed its
                                        // read.
                                        m_status |= AutoFocusStatus.HasStabilizerData;
                                        if (m_MonitoringNodes[MTBStand.Can29_ThisIsMic] > 0 || m_MonitoringNodes[MTBStand.Can29_ThisIsUSKS] > 0)
                                        {
                                            m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Info, m_CmdNr, MTBStand.Castor_Focus_16_GetAutoFocusStatus, procID, 0, new object[] { (byte)0, (ushort)m_status, m_ErrorStatus });
                                        }
                                    }
                                    // The timer follows the new state only on a change, so
                                    // repeating the current value leaves the timer as it is.
                                    m_timer.Enabled = m_ControlOnOff > 0;
                                }
                            }
                            if (CmdClass == MTBSimBaseCan29.c_base_Reply)
                            {
                                m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Answer, CmdNr, cmdSubNr, procID, status, new object[] { m_CanID, (byte)m_ControlOnOff, (uint)m_Period });
                            }
                            return true;
                        }
                        else if (CmdClass == MTBSimBaseCan29.c_base_Read)
                        {
                            // A Read returns the switch reason in the third value, not the period.
                            m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Return, CmdNr, cmdSubNr, procID, status, new object[] { m_CanID, (byte)m_ControlOnOff, (byte)m_SwitchReason});
                            return true;
                        }
                        break;
                    case MTBStand.Castor_Focus_129_ExclusiveFocusControlOnOff:
                        // <- (bool)is_on, (*u32)period
                        // -> (bool)is_on, (*u32)period
                        if (CmdClass == MTBSimBaseCan29.c_base_Write || CmdClass == MTBSimBaseCan29.c_base_Reply)
                        {
                            // Same steps as SetFocusControlOnOff, but the lock must be held; Info
                            // is reported under the SetFocusControlOnOff subcommand. There is no
                            // Read branch, so reads of this subcommand return false.
                            if (m_LockState == 0)
                            {
                                status = ERR_DEVICE_NOT_LOCKED;
                            }
                            else
                            {
                                if (dataBytes.Length >= 6)
                                {
                                    uint period = ZENLELIO.MTB.MicControl.MTBTool.ConvertCan29ULong(dataBytes, 2);
                                    SetPeriod(period, procID);
                                }
                                if (m_ControlOnOff != dataBytes[1] || m_SwitchReason > 0)
                                {
                                    if (m_MonitoringNodes[MTBStand.Can29_ThisIsMic] > 0 || m_MonitoringNodes[MTBStand.Can29_ThisIsUSKS] > 0)
                                    {
                                        m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Info, CmdNr, MTBStand.Castor_Focus_01_SetFocusControlOnOff, procID, status, new object[] { m_CanID, (byte)dataBytes[1], (byte)0x00 });
                                    }
                                }
                                m_SwitchReason = 0;
                                if (m_ControlOnOff != dataBytes[1])
                                {
                                    m_ControlOnOff = dataBytes[1];
                                    if (m_ControlOnOff > 0)
                                    {
                                        m_CSBase.Can29Send(25, 27, 0xA3, 0xE0, procID, 0x00, new object[] { (byte)15, (byte)0x00 });
                                        status = Stabilize(0, (byte)procID, false);
                                        m_status |= AutoFocusStatus.HasStabilizerData;
                                        if (m_MonitoringNodes[MTBStand.Can29_ThisIsMic] > 0 || m_MonitoringNodes[MTBStand.Can29_ThisIsUSKS] > 0)
                                        {
                                            m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Info, m_CmdNr, MTBStand.Castor_Focus_16_GetAutoFocusStatus, procID, 0, new object[] { (byte)0, (ushort)m_status, m_ErrorStatus });
                                        }
                                    }
                                    m_timer.Enabled = m_ControlOnOff > 0;
                                }
                            }
                            if (CmdClass == MTBSimBaseCan29.c_base_Reply)
                            {
                                m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Answer, CmdNr, cmdSubNr, procID, status, new object[] { m_CanID, (byte)m_ControlOnOff, (uint)m_Period });
                            }
                            return true;
                        }
                        break;
                    case MTBStand.Castor_Focus_02_SetFocusOffset:
                        // <- (*s32)sample_holder_offset, (bool)stabilize, (*s32)user_position_offset
                        // -> (*s32)user_position_offset
                        if (CmdClass == MTBSimBaseCan29.c_base_Write || CmdClass == MTBSimBaseCan29.c_base_Reply)
                        {
                            if (m_LockState > 0)
                            {
                                status = ERR_DEVICE_LOCKED;
                            }
                            else
                            {
                                // Five or more bytes give a new absolute offset in bytes 1..4;
                                // only the difference is queued, so the axis moves by it at the
                                // next cycle, not here.
                                if (dataBytes.Length >= 5)
                                {
                                    int delta = ZENLELIO.MTB.MicControl.MTBTool.ConvertCan29Long(dataBytes, 1);
                                    m_UserPositionOffsetDelta = delta - m_UserPositionOffset;
                                    m_UserPositionOffset = delta;
                                }
                                else
                                {
                                    // simulate change of focus offset,
                                    // this is caused by magneto-resistive (magneto-strictive) effect
                                    m_UserPositionOffsetDelta = m_rnd.Next(6000) - 3000;
                                    // Next(6000) yields 0..5999, so the shift is -3000..2999; for
                                    // example 4200 gives +1200. The cycle run next applies it at
                                    // once.
                                    m_UserPositionOffset += m_UserPositionOffsetDelta;
                                    status = Stabilize(0, (byte)procID, false);
                                }
                                // The Info carries the new absolute offset under the request's own
                                // subcommand.
                                if (m_MonitoringNodes[MTBStand.Can29_ThisIsMic] > 0 || m_MonitoringNodes[MTBStand.Can29_ThisIsUSKS] > 0)
                                {
                                    m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Info, CmdNr, cmdSubNr, procID, status, new object[] { m_CanID, (int)m_UserPositionOffset, (byte)0x00 });
                                }
                                m_SwitchReason = 0;
                            }
                            if (CmdClass == MTBSimBaseCan29.c_base_Reply)
                            {
                                m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Answer, CmdNr, cmdSubNr, procID, status, new object[] { m_CanID, (int)m_UserPositionOffset, (byte)0x00 });
                            }
                            return true;
                        }
                        else if (CmdClass == MTBSimBaseCan29.c_base_Read)
                        {
                            m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Return, CmdNr, cmdSubNr, procID, status, new object[] { m_CanID, (int)m_UserPositionOffset, (byte)0x00 });
                            return true;
                        }
                        break;
                    case MTBStand.Castor_Focus_130_ExclusiveExternalFocusOffset:
                        // <- (*s32)sample_holder_offset, (bool)stabilize, (*s32)user_position_offset
                        // -> (*s32)user_position_offset
                        if (CmdClass == MTBSimBaseCan29.c_base_Write || CmdClass == MTBSimBaseCan29.c_base_Reply)
                        {
                            if (m_LockState == 0)
                            {
                                status = ERR_DEVICE_NOT_LOCKED;
                            }
                            else
                            {
                                // Exclusive variant of SetFocusOffset: the lock must be held, and
                                // the Info is reported under the SetFocusOffset subcommand.
                                if (dataBytes.Length >= 5)
                                {
                                    int delta = ZENLELIO.MTB.MicControl.MTBTool.ConvertCan29Long(dataBytes, 1);
                                    {
                                        m_UserPositionOffsetDelta = delta - m_UserPositionOffset;
                                        m_UserPositionOffset = delta;
                                    }
                                }
                                else
                                {
                                    m_UserPositionOffsetDelta = m_rnd.Next(6000) - 3000;
                                    m_UserPositionOffset += m_UserPositionOffsetDelta;
                                    // Unlike the plain variant, this cycle runs with init set, so
                                    // InitPosition is reported while it runs.
                                    status = Stabilize(0, (byte)procID, true);
                                }
                                if (m_MonitoringNodes[MTBStand.Can29_ThisIsMic] > 0 || m_MonitoringNodes[MTBStand.Can29_ThisIsUSKS] > 0)
                                {
                                    m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Info, CmdNr, MTBStand.Castor_Focus_02_SetFocusOffset, procID, status, new object[] { m_CanID, (int)m_UserPositionOffset, (byte)0x00 });
                                }
                                m_SwitchReason = 0;
                            }
                            if (CmdClass == MTBSimBaseCan29.c_base_Reply)
                            {
                                m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Answer, CmdNr, cmdSubNr, procID, status, new object[] { m_CanID, (int)m_UserPositionOffset, (byte)0x00 });
                            }
                            return true;
                        }
                        break;
                    case MTBStand.Castor_Focus_03_FocusStabilizonStep:
                        // <- 
                        // -> 
                        if (CmdClass == MTBSimBaseCan29.c_base_Write || CmdClass == MTBSimBaseCan29.c_base_Reply)
                        {
                            if (m_LockState > 0)
                            {
                                status = ERR_DEVICE_LOCKED;
                            }
                            else
                            {
                                // Each step takes the next table value; from a fresh start the
                                // first step moves by 0 plus any pending offset delta, and the
                                // second by -50.
                                status = Stabilize(GetDelta(), (byte)procID, false);
                            }
                            if (CmdClass == MTBSimBaseCan29.c_base_Reply)
                            {
                                m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Answer, CmdNr, cmdSubNr, procID, status, new object[] { m_CanID });
                            }
                            return true;
                        }
                        break;
                    case MTBStand.Castor_Focus_131_ExclusiveFocusStabilizeStep:
                        // <- 
                        // -> 
                        if (CmdClass == MTBSimBaseCan29.c_base_Write || CmdClass == MTBSimBaseCan29.c_base_Reply)
                        {
                            if (m_LockState == 0)
                            {
                                status = ERR_DEVICE_NOT_LOCKED;
                            }
                            else
                            {
                                status = Stabilize(GetDelta(), (byte)procID, false);
                            }
                            if (CmdClass == MTBSimBaseCan29.c_base_Reply)
                            {
                                m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Answer, CmdNr, cmdSubNr, procID, status, new object[] { m_CanID });
                            }
                            return true;
                        }
                        break;
                    case MTBStand.Castor_Focus_04_FocusRegulationPeriod:
                        // <- (*u32)period
                        // -> 
                        if (CmdClass == MTBSimBaseCan29.c_base_Write || CmdClass == MTBSimBaseCan29.c_base_Reply)
                        {
                            if (m_LockState > 0)
                            {
                                status = ERR_DEVICE_LOCKED;
                            }
                            else
                            {
                                // The period is taken from bytes 1..4; SetPeriod does nothing when
                                // it equals the current value.
                                uint period = ZENLELIO.MTB.MicControl.MTBTool.ConvertCan29ULong(dataBytes, 1);
                                SetPeriod(period, procID);
                            }
                            if (CmdClass == MTBSimBaseCan29.c_base_Reply)
                            {
                                m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Answer, CmdNr, cmdSubNr, procID, status, new object[] { m_CanID, (uint)m_Period });
                            }
                            return true;
                        }
                        else if (CmdClass == MTBSimBaseCan29.c_base_Read)
                        {
                            m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Return, CmdNr, cmdSubNr, procID, status, new object[] { m_CanID, (uint)m_Period });
                            return true;
                        }
                        break;
                    case MTBStand.Castor_Focus_132_ExclusiveFocusFocusRegulationPeriod:
                        // <- (*u32)period
                        // -> 
                        if (CmdClass == MTBSimBaseCan29.c_base_Write || CmdClass == MTBSimBaseCan29.c_base_Reply)
                        {
                            // Exclusive variant: requires the lock and has no Read branch.
                            if (m_LockState == 0)
                            {
                                status = ERR_DEVICE_NOT_LOCKED;
                            }
                            else
                            {
                                uint period = ZENLELIO.MTB.MicControl.MTBTool.ConvertCan29ULong(dataBytes, 1);
                                SetPeriod(period, procID);
                            }
                            if (CmdClass == MTBSimBaseCan29.c_base_Reply)
                            {
                                m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Answer, CmdNr, cmdSubNr, procID, status, new object[] { m_CanID, (uint)m_Period });
                            }
                            return true;
                        }
                        break;
                    case MTBStand.Castor_Focus_05_SubscribeAutoFocusStatus:
                        // <- (*u8)source_adress
                        // -> 
                        if (CmdClass == MTBSimBaseCan29.c_base_Write || CmdClass == MTBSimBaseCan29.c_base_Reply)
                        {
                            // Address in byte 1; the counter stops at 254 so repeated subscribes
                            // keep it in byte range.
                            byte addr = (byte)dataBytes[1];
                            if (m_MonitoringNodes[addr] < 254)
                            {
                                m_MonitoringNodes[addr]++;
                            }
                            if (CmdClass == MTBSimBaseCan29.c_base_Reply)
                            {
                                m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Answer, CmdNr, cmdSubNr, procID, status, new object[] { sourceAddr, (byte)addr });
                            }
                            return true;
                        }
                        else if (CmdClass == 21)
                        {
                            // Counts subscribed addresses first, then sends one message per
                            // address; every message but the last uses class 5 and the last uses
                            // the Answer class. Example: addresses 3 and 7 subscribed give n = 2,
                            // so address 3 goes out with class 5, n drops to 1, and address 7 goes
                            // out as Answer. With none, one Answer carries address 0.
                            int n = 0;
                            foreach (byte val in m_MonitoringNodes)
                            {
                                if (val > 0) n++;
                            }
                            if (n == 0)
                            {
                                m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Answer, CmdNr, cmdSubNr, procID, status, new object[] { sourceAddr, (byte)0x00 });
                            }
                            else
                            {
                                for (byte i = 0; i < 255; i++)
                                {
                                    if (m_MonitoringNodes[i] > 0)
                                    {
                                        m_CSBase.Can29Answer((short)(n > 1 ? 5 : MTBSimBaseCan29.c_base_Answer), CmdNr, cmdSubNr, procID, status, new object[] { sourceAddr, i });
                                        n--;
                                    }
                                }
                            }
                        }
                        break;
                    case MTBStand.Castor_Focus_06_UnsubscribeAutoFocusStatus:
                        // <- (*u8)source_adress
                        // -> 
                        if (CmdClass == MTBSimBaseCan29.c_base_Write || CmdClass == MTBSimBaseCan29.c_base_Reply)
                        {
                            byte addr = (byte)dataBytes[1];
                            // Lowers the counter for the address in byte 1, never below 0.
                            if (m_MonitoringNodes[addr] > 0)
                            {
                                m_MonitoringNodes[addr]--;
                            }
                            if (CmdClass == MTBSimBaseCan29.c_base_Reply)
                            {
                                m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Answer, CmdNr, cmdSubNr, procID, status, new object[] { sourceAddr, (byte)addr });
                            }
                            return true;
                        }
                        break;
                    case MTBStand.Castor_Focus_07_GetSignalQuality:
                        // <- 
                        // -> (*u8)signal_quality
                        if (CmdClass == MTBSimBaseCan29.c_base_Read)
                        {
                            // The error status is set but the last signal quality is still
                            // returned.
                            if ((m_status & AutoFocusStatus.HasStabilizerData) == 0)
                            {
                                status = ERR_DEVICE_NO_STABILIZER_DATA;
                            }
                            m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Return, CmdNr, cmdSubNr, procID, status, new object[] { sourceAddr, (byte)m_SignalQuality});
                            return true;
                        }
                        break;
                    case MTBStand.Castor_Focus_08_GetVersion:
                        // <- 
                        // -> (u16)af_software_version 
                        if (CmdClass == MTBSimBaseCan29.c_base_Reply)
                        {
                            // Blocks the calling thread 500 ms before answering with the fixed
                            // version value.
                            System.Threading.Thread.Sleep(500);
                            m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Answer, CmdNr, cmdSubNr, procID, status, new object[] { sourceAddr, (short)100 });
                            return true;
                        }
                        break;
                    case MTBStand.Castor_Focus_09_GetSampleRefractiveIndex:
                        // <- 
                        // -> (float)refractive index 
                        if (CmdClass == MTBSimBaseCan29.c_base_Read)
                        {
                            float n = 456.7f;
                            m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Return, CmdNr, cmdSubNr, procID, status, new object[] { sourceAddr, (float)n });
                            return true;
                        }
                        break;
                    case MTBStand.Castor_Focus_10_StopAutoFocusCommands:
                        // <- 
                        // -> (u8)FocusExclusiveMode
                        if (CmdClass == MTBSimBaseCan29.c_base_Write || CmdClass == MTBSimBaseCan29.c_base_Reply)
                        {
                            // m_Stop makes a running Stabilize skip its remaining waits and move;
                            // control and timer go off so no new tick starts a cycle.
                            m_Stop = true;
                            if (m_ControlOnOff != 0)
                            {
                                m_ControlOnOff = 0;
                                m_timer.Enabled = false;
                                if (m_MonitoringNodes[MTBStand.Can29_ThisIsMic] > 0 || m_MonitoringNodes[MTBStand.Can29_ThisIsUSKS] > 0)
                                {
                                    m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Info, CmdNr, MTBStand.Castor_Focus_01_SetFocusControlOnOff, procID, status, new object[] { m_CanID, (byte)m_ControlOnOff, (byte)0 });
                                }
                            }
                            // The wait is bounded at 2000 ms; after a timeout the stop still
                            // completes and m_Stop is cleared while the cycle may still be
                            // running.
                            m_AutofocusCycleFinished.WaitOne(2000);
                            m_Stop = false;
                            if (CmdClass == MTBSimBaseCan29.c_base_Reply)
                            {
                                m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Answer, CmdNr, cmdSubNr, procID, status, new object[] { m_CanID, (byte)m_FocusExclusiveMode });
                            }
                            return true;
                        }
                        break;
                    case MTBStand.Castor_Focus_11_CheckForImmersionMedium:
                        // <- 
                        // -> procid
                        if (CmdClass == MTBSimBaseCan29.c_base_Write || CmdClass == MTBSimBaseCan29.c_base_Reply)
                        {
                            // The flag is set and reported, the Reply is answered, then the thread
                            // blocks 3 s before the completion Info, clearing the flag and
                            // reporting status again.
                            m_status |= AutoFocusStatus.IsCheckingForImmersion;
                            if (m_MonitoringNodes[MTBStand.Can29_ThisIsMic] > 0 || m_MonitoringNodes[MTBStand.Can29_ThisIsUSKS] > 0)
                            {
                                m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Info, m_CmdNr, MTBStand.Castor_Focus_16_GetAutoFocusStatus, procID, 0, new object[] { (byte)0, (ushort)m_status, m_ErrorStatus });
                            }
                            if (CmdClass == MTBSimBaseCan29.c_base_Reply)
                            {
                                m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Answer, CmdNr, cmdSubNr, procID, status, new object[] { m_CanID});
                            }
                            System.Threading.Thread.Sleep(3000);
                            if (m_MonitoringNodes[MTBStand.Can29_ThisIsMic] > 0 || m_MonitoringNodes[MTBStand.Can29_ThisIsUSKS] > 0)
                            {
                                m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Info, CmdNr, MTBStand.Castor_Focus_11_CheckForImmersionMedium, procID, status, new object[] { m_CanID });
                            }
                            m_status &= ~AutoFocusStatus.IsCheckingForImmersion;
                            if (m_MonitoringNodes[MTBStand.Can29_ThisIsMic] > 0 || m_MonitoringNodes[MTBStand.Can29_ThisIsUSKS] > 0)
                            {
                                m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Info, m_CmdNr, MTBStand.Castor_Focus_16_GetAutoFocusStatus, procID, 0, new object[] { (byte)0, (ushort)m_status, m_ErrorStatus });
                            }
                            return true;
                        }
                        else if (CmdClass == MTBSimBaseCan29.c_base_Read)
                        {
                            // A Read reports 1 while IsCheckingForImmersion is set, otherwise 0.
                            m_CSBase.Can29Answer((short)MTBSimBaseCan29.c_base_Return, CmdNr, cmdSubNr, procID, status, new object[] { m_CanID, ((m_status & AutoFocusStatus.IsCheckingForImmersion) == AutoFocusStatus.IsCheckingForImmersion) ? (byte)0x01 : (byte)0x00 });
                            return true;
                        }
                        break;
                    case MTBStand.Castor_Focus_15_UpdateStabilizerCommand:
                        // <- (u8)adr
                        // -> 
                        if (CmdClass == MTBSimBaseCan29.c_base_Write || CmdClass == MTBSimBaseCan29.c_base_Reply)
                        {
                            // Runs one cycle with zero table delta and init set; the Reply adds
                            // the actual position and the signal quality that cycle produced.
                            status = Stabilize(0, (byte)procID, true);
                            m_SwitchReason = 0;
                            if (CmdClass == MTBSimBaseCan29.c_base_Reply)
                            {
                                m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Answer, CmdNr, cmdSubNr, procID, status, new object[] { m_CanID, FocusActualPosition, m_SignalQuality });
                            }
                            return true;
                        }
                        break;
                    case MTBStand.Castor_Focus_16_GetAutoFocusStatus:
                        // <- 
                        // -> (u8)autofocus_status
                        if (CmdClass == MTBSimBaseCan29.c_base_Read)
                        {
                            m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Return, CmdNr, cmdSubNr, procID, status, new object[] { sourceAddr, (ushort)m_status, m_ErrorStatus });
                            return true;
                        }
                        break;
                    case MTBStand.Castor_Focus_17_SetAutoFocusLockState:
                        // <- (u8)lockstate
                        // -> (u8)lockstate
                        if (CmdClass == MTBSimBaseCan29.c_base_Write || CmdClass == MTBSimBaseCan29.c_base_Reply)
                        {
                            // Lock state comes from byte 1 and any non-zero value locks; the Info
                            // goes out only on a change.
                            if (m_LockState != (byte)dataBytes[1])
                            {
                                m_LockState = (byte)dataBytes[1];
                                if (m_MonitoringNodes[MTBStand.Can29_ThisIsMic] > 0 || m_MonitoringNodes[MTBStand.Can29_ThisIsUSKS] > 0)
                                {
                                    m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Info, CmdNr, cmdSubNr, procID, status, new object[] { m_CanID, (byte)m_LockState});
                                }
                            }
                            if (CmdClass == MTBSimBaseCan29.c_base_Reply)
                            {
                                m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Answer, CmdNr, cmdSubNr, procID, status, new object[] { m_CanID, (byte)m_LockState });
                            }
                            return true;
                        }
                        else if (CmdClass == MTBSimBaseCan29.c_base_Read)
                        {
                            m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Return, CmdNr, cmdSubNr, procID, status, new object[] { m_CanID, (byte)m_LockState});
                            return true;
                        }
                        break;
                    case MTBStand.Castor_Focus_18_GetAutoFocusParameters:
                        // <- (u8) lab adress
                        // <- (int16) scanning_step_height
                        // -> (int16) scanning_min
                        // -> (int16) scanning_max
                        // -> (u16) scanning_step
                        // -> (float) scanning threshold
                        if (CmdClass == MTBSimBaseCan29.c_base_Read)
                        {
                            // Fixed parameter values; the request bytes are not read.
                            m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Return, CmdNr, cmdSubNr, procID, status, new object[] { sourceAddr, (short)200, (short)800, (ushort)600, (float)20.0 });
                            return true;
                        }
                        break;
                    case MTBStand.Castor_Focus_19_GetAutoFocusScanningParameters:
                        // <- (u8) lab adress
                        // -> (u8) scanning_search_count 
                        // -> (u16) scanning_shutter_time 
                        if (CmdClass == MTBSimBaseCan29.c_base_Read)
                        {
                            m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Return, CmdNr, cmdSubNr, procID, status, new object[] { sourceAddr, (byte)11, (ushort)2222 });
                            return true;
                        }
                        break;
                    case MTBStand.Castor_Focus_22_SetAutoFocusOperationMode:
                        // <- (u8) operationmode
                        // -> (u8) operationmode
                        if (CmdClass == MTBSimBaseCan29.c_base_Write || CmdClass == MTBSimBaseCan29.c_base_Reply)
                        {
                            // Mode from byte 1; the Info goes out only when it differs from the
                            // stored one.
                            byte mode = (byte)dataBytes[1];
                            if (mode != m_OperationMode)
                            {
                                m_OperationMode = mode;
                                if (m_MonitoringNodes[MTBStand.Can29_ThisIsMic] > 0 || m_MonitoringNodes[MTBStand.Can29_ThisIsUSKS] > 0)
                                {
                                    m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Info, CmdNr, cmdSubNr, procID, status, new object[] { m_CanID, (byte)m_OperationMode });
                                }
                            }
                            if (CmdClass == MTBSimBaseCan29.c_base_Reply)
                            {
                                m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Answer, CmdNr, cmdSubNr, procID, status, new object[] { m_CanID, (byte)m_OperationMode });
                            }
                            return true;
                        }
                        else if (CmdClass == MTBSimBaseCan29.c_base_Read)
                        {
                            m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Return, CmdNr, cmdSubNr, procID, status, new object[] { m_CanID, (byte)m_OperationMode });
                            return true;
                        }
                        break;
                    case MTBStand.Castor_Focus_12_SetAutoFocusBottomParameters:
                        // <- (u8) material
                        // <- (s32) thickness
                        // -> (u8) material
                        // -> (s32) thickness
                        if (CmdClass == MTBSimBaseCan29.c_base_Write || CmdClass == MTBSimBaseCan29.c_base_Reply)
                        {
                            // Material in byte 1 and thickness in bytes 2..5; the Info goes out
                            // when either one differs.
                            byte material = (byte)dataBytes[1];
                            int thickness = ZENLELIO.MTB.MicControl.MTBTool.ConvertCan29Long(dataBytes, 2);
                            if (thickness != m_BottomThickness || material != m_BottomMaterial)
                            {
                                m_BottomMaterial = material;
                                m_BottomThickness = thickness;
                                if (m_MonitoringNodes[MTBStand.Can29_ThisIsMic] > 0 || m_MonitoringNodes[MTBStand.Can29_ThisIsUSKS] > 0)
                                {
                                    m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Info, CmdNr, cmdSubNr, procID, status, new object[] { m_CanID, (byte)m_BottomMaterial, (int)m_BottomThickness});
                                }
                            }
                            if (CmdClass == MTBSimBaseCan29.c_base_Reply)
                            {
                                m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Answer, CmdNr, cmdSubNr, procID, status, new object[] { m_CanID, (byte)m_BottomMaterial, (int)m_BottomThickness });
                            }
                            return true;
                        }
                        else if (CmdClass == MTBSimBaseCan29.c_base_Read)
                        {
                            m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Return, CmdNr, cmdSubNr, procID, status, new object[] { m_CanID, (byte)m_BottomMaterial, (int)m_BottomThickness });
                            return true;
                        }
                        break;
                    case MTBStand.Castor_Focus_13_GetFocusActualPosition:
                        // <- 
                        // -> (*s32)position
                        if (CmdClass == MTBSimBaseCan29.c_base_Reply)
                        {
                            // Waits 200 ms, then answers with a fixed float position, not the axis
                            // position.
                            System.Threading.Thread.Sleep(200);
                            m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Answer, CmdNr, cmdSubNr, procID, status, new object[] { m_CanID, (float)567.89 });
                            return true;
                        }
                        break;
                    case MTBStand.Castor_Focus_24_GetAutoFocusPullback:
                        // <- (u8) lab adress
                        // <- (u8) avg
                        // <- (u8) distance
                        // <- (bool) stop
                        // <- (int32) stepsize
                        // -> (int32) min
                        // -> (int32) max
                        if (CmdClass == MTBSimBaseCan29.c_base_Read)
                        {
                            // Bytes 1 and 2 supply the averaging and distance values the reply
                            // span is derived from.
                            byte avg = (byte)dataBytes[1];
                            byte distance = (byte)dataBytes[2];
                            byte stepByte = dataBytes[3];
                            bool stop = (dataBytes[4] != 0);
                            int step = ZENLELIO.MTB.MicControl.MTBTool.ConvertCan29Long(dataBytes, 5);
                            // Throws DivideByZeroException when avg or distance is 0. Example: avg
                            // 4 and distance 5 give span = 10000, so the reply range is -5000 to
                            // 5000.
                            int span = 200000 / (avg * distance);
                            m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Return, CmdNr, cmdSubNr, procID, status, new object[] { sourceAddr, -span / 2, span / 2 });
                            return true;
                        }
                        break;
                    case MTBStand.Castor_Focus_224_RelativeMovementCommand:
                        // <- (f32)delta
                        if (CmdClass == MTBSimBaseCan29.c_base_Info)
                        {
                            // Each relative-move Info counts. The first move after a cycle is
                            // tolerated; a second one with control on and no pending reason
                            // switches control and timer off with reason 2. Example: a cycle
                            // leaves the count at 0, one move makes it 1 with no effect, the next
                            // makes it 2 and switches off.
                            m_FocusMoves++;
                            if (m_ControlOnOff > 0 && m_FocusMoves > 1 && m_SwitchReason == 0)
                            {
                                m_ControlOnOff = 0;
                                m_timer.Enabled = false;
                                m_SwitchReason = 2;
                                if (m_MonitoringNodes[MTBStand.Can29_ThisIsMic] > 0 || m_MonitoringNodes[MTBStand.Can29_ThisIsUSKS] > 0)
                                {
                                    m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Info, m_CmdNr, MTBStand.Castor_Focus_01_SetFocusControlOnOff, procID, status, new object[] { m_CanID, m_ControlOnOff, m_SwitchReason});
                                }
                            }
                            else if (m_ControlOnOff == 0 && m_SwitchReason == 2)
                            {
                                // The next move while off with reason 2 clears the reason and
                                // reports control still off with reason 0.
                                m_SwitchReason = 0;
                                if (m_MonitoringNodes[MTBStand.Can29_ThisIsMic] > 0 || m_MonitoringNodes[MTBStand.Can29_ThisIsUSKS] > 0)
                                {
                                    m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Info, m_CmdNr, MTBStand.Castor_Focus_01_SetFocusControlOnOff, procID, status, new object[] { m_CanID, m_ControlOnOff, m_SwitchReason });
                                }
                            }
                            return true;
                        }
                        break;
                }
            }
            return false;
        }

        /// <summary>
        /// Steps the index before reading, wrapping with the table length, so indexes run 1..8, 0,
        /// 1 and so on; from a fresh start the calls return 0, -50, -100, 20.
        /// </summary>
        private int GetDelta()
        {
            m_focusDeltaCounter++;
            m_focusDeltaCounter %= m_focusDeltas.Length;
            return m_focusDeltas[m_focusDeltaCounter];
        }

        /// <summary>
        /// Timer cycles use process id 99 and no init flag; the returned status is discarded.
        /// </summary>
        private void m_timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            Stabilize(GetDelta(), 99);
        }

        /// <summary>
        /// One correction cycle: read check, raise flags and report, wait 600 ms, send the move,
        /// wait 200 ms, read again, then report the step result and clear flags. Returns 0, or the
        /// error status when the first read does not pass.
        /// </summary>
        private short Stabilize(int focusDelta, byte procID, bool init=false)
        {
            // Reset on entry; both return paths set it again, which ends a waiting stop request.
            m_AutofocusCycleFinished.Reset();
            byte[] result;
            // If the read fails or result[2] is non-zero, the method returns early with error
            // 0x62, after setting the cycle-finished event so a following stop request does not
            // wait.
            if (!m_CSBase.Can29SendRead(out result, 1000, 15, 25, 95, 97, procID, 0x00, new object[] { (byte)0x00, (byte)0x01 }) || result.Length > 2 && (result[2] != 0))
            {
                m_ErrorStatus = 0x62;   // focus out of range
                if (m_MonitoringNodes[MTBStand.Can29_ThisIsMic] > 0 || m_MonitoringNodes[MTBStand.Can29_ThisIsUSKS] > 0)
                {
                    m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Info, m_CmdNr, MTBStand.Castor_Focus_16_GetAutoFocusStatus, procID, 0, new object[] { (byte)0, (ushort)m_status, m_ErrorStatus });
                    m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Info, m_CmdNr, MTBStand.Castor_Focus_03_FocusStabilizonStep, procID, (short)m_ErrorStatus, new object[] { (byte)0, (byte)0x01, m_SignalQuality, FocusActualPosition });
                }
                m_AutofocusCycleFinished.Set();
                return (short)(m_ErrorStatus);
            }
            // A passing read clears any earlier error before the cycle continues.
            m_ErrorStatus = 0;

            // m_Stop is tested before each step, so a stop arriving mid-cycle skips every later
            // step up to the second read.
            if (!m_Stop)
            {
                m_status |= AutoFocusStatus.IsStabilizing;
                if (init)
                {
                    m_status |= AutoFocusStatus.InitPosition;
                }
            }
            if (!m_Stop)
            {
                if (m_MonitoringNodes[MTBStand.Can29_ThisIsMic] > 0 || m_MonitoringNodes[MTBStand.Can29_ThisIsUSKS] > 0)
                {
                    m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Info, m_CmdNr, MTBStand.Castor_Focus_16_GetAutoFocusStatus, procID, 0, new object[] { (byte)0, (ushort)m_status, m_ErrorStatus });
                }
            }
            if (!m_Stop)
            {
                System.Threading.Thread.Sleep(600);
            }
            if (!m_Stop)
            {
                // The move carries the table delta plus the pending user offset change; for
                // example delta 20 with 500 pending sends 520. The pending change and the move
                // count then reset.
                m_CSBase.Can29Send(15, 27, 95, 19, 
                    procID, 0x00, new object[] { (byte)0, (byte)0, focusDelta + m_UserPositionOffsetDelta});
                m_UserPositionOffsetDelta = 0;
                m_FocusMoves = 0;
            }
            if (!m_Stop)
            {
                System.Threading.Thread.Sleep(200);
            }
            // The second read runs even for stopped cycles and its result is not checked.
            m_CSBase.Can29SendRead(out result, 1000, 15, 25, 95, 97, procID, 0x00, new object[] { (byte)0x00, (byte)0x00 });
            if (!m_Stop)
            {
                // NextDouble is in [0, 1), so the truncating byte cast gives 40..89; for example
                // 0.5 yields 65.
                m_SignalQuality = (byte)(40 + 50 * m_rnd.NextDouble());
                if (m_MonitoringNodes[MTBStand.Can29_ThisIsMic] > 0 || m_MonitoringNodes[MTBStand.Can29_ThisIsUSKS] > 0)
                {
                    m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Info, m_CmdNr, MTBStand.Castor_Focus_03_FocusStabilizonStep, procID, 0, new object[] { (byte)0, (byte)0x00, m_SignalQuality, FocusActualPosition });
                }
            }
            else
            {
                if (m_MonitoringNodes[MTBStand.Can29_ThisIsMic] > 0 || m_MonitoringNodes[MTBStand.Can29_ThisIsUSKS] > 0)
                {
                    // A stopped cycle reports code 0x04 with the previous signal quality.
                    m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Info, m_CmdNr, MTBStand.Castor_Focus_03_FocusStabilizonStep, procID, 0, new object[] { (byte)0, (byte)0x04, m_SignalQuality, FocusActualPosition });
                }
            }
            
            // Both flags are cleared on every path that passed the first read, stopped or not,
            // before the final status Info.
            m_status &= ~AutoFocusStatus.IsStabilizing;
            m_status &= ~AutoFocusStatus.InitPosition;
            if (m_MonitoringNodes[MTBStand.Can29_ThisIsMic] > 0 || m_MonitoringNodes[MTBStand.Can29_ThisIsUSKS] > 0)
            {
                m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Info, m_CmdNr, MTBStand.Castor_Focus_16_GetAutoFocusStatus, procID, 0, new object[] { (byte)0, (ushort)m_status, m_ErrorStatus });
            }
            m_AutofocusCycleFinished.Set();
            return 0;
        }

        private int FocusActualPosition
        {
            get
            {
                // Reads the axis found by StartSimulation; without one the position is 0.
                if (m_Focus != null)
                {
                    return m_Focus.ActualPosition;
                }
                return 0;
            }
        }

        /// <summary>
        /// Does nothing for an unchanged period; otherwise stores and reports it and sets the
        /// interval to period × 1000 ms, with 1000 ms for periods 0 and 1. Example: 5 gives 5000
        /// ms. It never enables the timer itself.
        /// </summary>
        private void SetPeriod(uint period,short procID)
        {
            if (period != m_Period)
            {
                m_Period = period;
                if (m_MonitoringNodes[MTBStand.Can29_ThisIsMic] > 0 || m_MonitoringNodes[MTBStand.Can29_ThisIsUSKS] > 0)
                {
                    m_CSBase.Can29Answer(MTBSimBaseCan29.c_base_Info, m_CmdNr, MTBStand.Castor_Focus_04_FocusRegulationPeriod, procID, 0, new object[] { m_CanID, (uint)m_Period });
                }
                if (m_Period > 1)
                {
                    m_timer.Interval = m_Period * 1000;
                }
                else
                {
                    m_timer.Interval = 1000;
                }
            }
        }
    }
}
