/*
 * Simulates the main controller of a microscope stand for Can29 commands with command number 0xa0.
 * ProcessCommand branches first on the sub-number and then on the command class, changes the
 * private state and answers through m_CSBase.Can29Answer with state, message and acknowledge
 * frames. It returns false for anything it does not handle, so the caller can try elsewhere.
 * StartSimulation must run after every simulated device exists: it finds the stage axis components
 * that the stage-position (0x50) and focus-position (0x58) commands later limit and move. A
 * threading timer, armed by sub-command 0x42, sends the lock-handshake messages on its own ticks.
 */
using System;
using System.Xml;
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// Keeps all simulated stand state in fields, so every answer depends on the earlier commands
    /// sent to the same instance. The lock handshake timer runs on its own thread and reads the
    /// same fields as ProcessCommand.
    /// </summary>
    public class MTBSimCastorMain : IMTBSimCan29Component, IMTBSimComponent
    {
        #region private variables

        /// <summary>
        /// The owning simulated device. Every answer goes out through its Can29Answer, and
        /// StartSimulation scans its AllSimDevices list to find the axes.
        /// </summary>
        protected MTBSimBaseCan29 m_CSBase;
        /// <summary>
        /// Shared by all sub-commands. ProcessCommand sets it to NoError at the start of every 0xa0
        /// command, the trigger sub-commands 0x61 to 0x63 set GenericValueError for a bad index,
        /// and the timer handler sends whatever value the last command left in it.
        /// </summary>
        protected short errorCode;
        /// <summary>
        /// Set to 0x80 in the constructor and never changed afterwards; sub-command 0x01 only reads
        /// it.
        /// </summary>
        protected byte m_InitState;
        // strategy area
        private byte m_MonState;
        /// <summary>
        /// Interval byte from dataBytes[1] of sub-command 0x10; it is stored only when monitoring
        /// is switched on, and a switch-off leaves the last value in place.
        /// </summary>
        private byte m_MonTIntervall;
        /// <summary>
        /// Starts at 0x10 and is replaced only when monitoring is switched on. The per-address
        /// counts live separately in m_MonitoringNodes.
        /// </summary>
        private byte m_MonAdr;
        /// <summary>
        /// Process id from dataBytes[3] of a monitoring switch-on. The lock handshake timer also
        /// sends its messages with this id, because the timer has no command of its own to answer.
        /// </summary>
        private byte m_MonProcID;
        /// <summary>
        /// One counter per possible address byte (256 entries), so any address from the data can
        /// index it directly. A value above zero means that address is reported by the monitoring
        /// read-all request.
        /// </summary>
        public byte[] m_MonitoringNodes;
        // tempory off functions
        private uint m_TemporaryOffFunctions;
        // microscope mechanikal components
        private byte m_StagePositionCode;
        /// <summary>
        /// Focus position code, default 0x01. Sub-command 0x58 overwrites it with dataBytes[0]
        /// whether or not the code is one the focus switch knows.
        /// </summary>
        private byte m_FocusPositionCode;
        /// <summary>
        /// Immersion or nosepiece value; sub-command 0x59 briefly raises it by 16 while the
        /// simulated change runs.
        /// </summary>
        private byte m_ImmersionState;
        /// <summary>
        /// Left at the CLR default of 0 until sub-command 0x53 sets it.
        /// </summary>
        private byte m_WorkingState;
        /// <summary>
        /// Left at 0 until sub-command 0x57 sets it; a message goes out only when the value really
        /// changes.
        /// </summary>
        private byte m_SystemWorkingState;
        /// <summary>
        /// 0 means off and 1 means on, as set by sub-command 0x42. The timer handler clears it back
        /// to 0 on its second tick.
        /// </summary>
        private byte m_LockHandshaking;
        /// <summary>
        /// Source address of the node that switched the handshake on, or 0x00 while it is off; it
        /// is sent with every 0x42 answer and timer message.
        /// </summary>
        private byte m_LockHandshakingCanAddress;

        /// <summary>
        /// Three trigger pulse generators, indexed 0 to 2; every access first checks the index from
        /// dataBytes[0] against 3.
        /// </summary>
        private uint[] m_TriggerPulseGeneratorInterval;
        /// <summary>
        /// Pulse duration per generator, read from bytes 5 to 8 of a 0x61 set command.
        /// </summary>
        private uint[] m_TriggerPulseGeneratorDuration;
        /// <summary>
        /// Pulse count per generator, read from the two bytes at offset 9 of a 0x61 set command.
        /// </summary>
        private ushort[] m_TriggerPulseGeneratorCount;

        /// <summary>
        /// Drives the two-step lock handshake; it only starts when sub-command 0x42 calls Change.
        /// </summary>
        private System.Threading.Timer m_LockHandshakingTimer;
        /// <summary>
        /// Step counter for the timer: 0 before the first tick after arming, 1 after it.
        /// </summary>
        private byte m_LockHandshakingTimerCycle;

        /// <summary>
        /// Lower x soft limit. It starts at Int32.MinValue, meaning no limit, and the stage
        /// position command 0x50 replaces it with the value for the chosen position.
        /// </summary>
        private int m_loSWLimitx;
        /// <summary>
        /// Lower y soft limit, set alongside the x limits by sub-command 0x50 and copied to the y
        /// axis.
        /// </summary>
        private int m_loSWLimity;
        /// <summary>
        /// Upper x soft limit; the midpoint between it and m_loSWLimitx is the default x target of
        /// a stage position move.
        /// </summary>
        private int m_hiSWLimitx;
        /// <summary>
        /// Upper y soft limit, used like the upper x limit for the y midpoint.
        /// </summary>
        private int m_hiSWLimity;
        /// <summary>
        /// Origin reported with the stage position code by sub-command 0x50; each position case
        /// sets both coordinates.
        /// </summary>
        private int m_OriginX;
        /// <summary>
        /// Y origin; for the grid positions it lies a fixed margin below the lower y limit.
        /// </summary>
        private int m_OriginY;
        /// <summary>
        /// Lower focus soft limit, set only by the known codes of sub-command 0x58 and reported
        /// through sub-command 0x5C.
        /// </summary>
        private int m_loSWLimitz;
        /// <summary>
        /// Upper focus soft limit, paired with m_loSWLimitz and used as the clamp ceiling for the
        /// PH2_RngL focus move.
        /// </summary>
        private int m_hiSWLimitz;
        /// <summary>
        /// Mode byte sent with the soft limits; sub-command 0x50 picks INITIAL or INACTIVE from the
        /// stage position code.
        /// </summary>
        private byte m_SWLimitsMode;
        /// <summary>
        /// Four 32-bit values written as a group by sub-command 0x5A. Each starts at
        /// Int32.MaxValue.
        /// </summary>
        private int[] m_MaximalFocusPosition = new int[4]; // Position and soft limits

        /// <summary>
        /// Dialog number, 1 until sub-command 0x70 sets a different 16-bit value.
        /// </summary>
        private ushort m_ActualDialog;
        /// <summary>
        /// Popup number, 1 until sub-command 0x71 sets a different 16-bit value.
        /// </summary>
        private ushort m_ActualPopup;

        #endregion

        #region MTBSimCastorMain construction

        /// <summary>
        /// Sets every field to its start value. The axes stay null here because the devices that
        /// own them may not exist yet; StartSimulation fills them in later.
        /// </summary>
        public MTBSimCastorMain(MTBSimBaseCan29 CSBase)
        {
            m_CSBase = CSBase;
            // 0x80 is the only init state this component ever reports.
            m_InitState = 0x80;

            m_TemporaryOffFunctions = 0;

            m_MonState = 0;
            m_MonTIntervall = 0;
            m_MonAdr = 0x10;
            m_MonProcID = 0;
            // Zeroing all 256 entries means no address is monitored until a switch-on command
            // raises its counter.
            m_MonitoringNodes = new byte[256];
            for (int i = 0; i < m_MonitoringNodes.Length; i++)
                m_MonitoringNodes[i] = 0;

            // Default stage and focus codes; they are reported by the status requests before any
            // set command arrives.
            m_StagePositionCode = 0x10;
            m_FocusPositionCode = 0x01;
            m_ImmersionState = 1;

            m_LockHandshaking = 0;
            m_LockHandshakingCanAddress = 0x00;

            // The constructor that takes only a callback creates the timer with no due time, so it
            // does not fire until sub-command 0x42 calls Change.
            m_LockHandshakingTimer = new System.Threading.Timer(LockHandshakingTimerEventHandler);
            
            m_TriggerPulseGeneratorInterval = new uint[3];
            m_TriggerPulseGeneratorDuration = new uint[3];
            m_TriggerPulseGeneratorCount = new ushort[3];
            // Int32.MaxValue in all four slots until sub-command 0x5A writes real values.
            for (int i = 0; i < m_MaximalFocusPosition.Length; i++)
                m_MaximalFocusPosition[i] = Int32.MaxValue;
            // MinValue and MaxValue bounds mean no soft limit until a stage or focus position
            // command sets real ones.
            m_loSWLimitx = Int32.MinValue;
            m_loSWLimity = Int32.MinValue;
            m_loSWLimitz = Int32.MinValue;
            m_hiSWLimitx = Int32.MaxValue;
            m_hiSWLimity = Int32.MaxValue;
            m_hiSWLimitz = Int32.MaxValue;
            m_OriginX = 0;
            m_OriginY = 0;
            m_SWLimitsMode = 0;//Nosoft limits
            // Dialog and popup both start at 1, so a set command with value 1 sends no change
            // message.
            m_ActualDialog = 1;
            m_ActualPopup = 1;
        }

        #endregion

        #region IMTBSimCan29Component Members

        // Locking is not implemented in this component since a detailed
        // working of these microscope locks is not know during the
        // implementation of this class
        public void LocksChanged(object locks)
        {
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The node is ignored; all start values come from the constructor.
        /// </summary>
        public void InitFromXML(XmlNode node)
        {
        }

        // StartSimulation is called after all simulated devices have been created.
        // To initiate the simulation state - which depends on the presence of these
        // other devices - this is the place to do so.
        public void StartSimulation()
        {
            // Scans every simulated device, because the axes belong to other devices and are found
            // only by their bus address.
            foreach (IMTBSimDevice dev in m_CSBase.AllSimDevices)
            {
                // Only Can29 base devices have a SimPort address to compare, so all other device
                // types are skipped.
                if (dev is MTBSimBaseCan29)
                {
                    // Address 0x0f supplies the focus axis. If such a device held more than one
                    // stage axis component, the last one found would be kept.
                    if (((MTBSimBaseCan29)dev).SimPort.SimAddress == 0x0f)
                    {
                        foreach (object comp in dev.Components)
                        {
                            if (comp is MTBSimITKStageAxis)
                            {
                                this.m_Focus = (MTBSimITKStageAxis)comp;
                            }
                        }
                    }
                    // Address 0x26 (38 decimal) supplies the x axis of the stage.
                    if (((MTBSimBaseCan29)dev).SimPort.SimAddress == 0x26)
                    {
                        foreach (object comp in dev.Components)
                        {
                            if (comp is MTBSimITKStageAxis)
                            {
                                this.m_xAxis = (MTBSimITKStageAxis)comp;

                            }
                        }
                    }
                    // Address 0x27 supplies the y axis of the stage.
                    if (((MTBSimBaseCan29)dev).SimPort.SimAddress == 0x27)
                    {
                        foreach (object comp in dev.Components)
                        {
                            if (comp is MTBSimITKStageAxis)
                            {
                                this.m_yAxis = (MTBSimITKStageAxis)comp;

                            }
                        }
                    }
                }
            }
            // Each axis stays null when its device is missing, so every later use checks for null
            // first and otherwise just skips the move.
            if (this.m_Focus != null) 
            {
                // Focus travel is 0 to 18000000 with the lower hardware limit at 0, so focus
                // positions are positive.
                this.m_Focus.m_LowerHWLimit = 0;
                this.m_Focus.m_MinPos = 0;
                this.m_Focus.m_MaxPos = 18000000;
            }
            if (this.m_xAxis != null) 
            {
                // The x axis works in negative coordinates, -300000000 up to 0, with the upper
                // hardware limit at 0; all stage limits set below are negative for that reason.
                this.m_xAxis.m_UpperHWLimit = 0;
                this.m_xAxis.m_MinPos = -300000000;
                this.m_xAxis.m_MaxPos = 0;
            }
            if (this.m_yAxis != null)
            {
                // The y axis uses the same scheme as x with a range of -810000000 to 0.
                this.m_yAxis.m_UpperHWLimit = 0;
                this.m_yAxis.m_MinPos = -810000000;
                this.m_yAxis.m_MaxPos = 0;
            }

        }

        /// <summary>
        /// Found by StartSimulation; until then, and whenever the device is absent, it is null and
        /// the stage position command only reports values.
        /// </summary>
        private MTBSimITKStageAxis m_xAxis;
        /// <summary>
        /// Y stage axis from the device at address 0x27, or null when that device is absent.
        /// </summary>
        private MTBSimITKStageAxis m_yAxis;
        /// <summary>
        /// Focus axis from the device at address 0x0f, or null when that device is absent.
        /// </summary>
        private MTBSimITKStageAxis m_Focus;

        /// <summary>
        /// Handles only command number 0xa0. A sub-number that is not listed, or a listed
        /// sub-number with a command class its case does not accept, reaches a break and ends in
        /// return false. Handled commands return true after their answers have been sent, and some
        /// of them block the calling thread with Sleep first. Data bytes are read at fixed offsets,
        /// so data that is too short makes the array access throw.
        /// </summary>
        public bool ProcessCommand(short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID, byte[] dataBytes)
        {
            if (CmdNr == 0xa0)
            {
                // Each command starts from NoError, so an error from an earlier bad trigger index
                // never leaks into the next answer.
                errorCode = (short)Can29ErrorCodes.NoError;        //reset to OK-State!
                byte AdressforMonitoring = 0;
                switch (cmdSubNr)
                {
                    #region CASTOR InitState

                    // Read-only: any class other than status request falls through to break and
                    // returns false.
                    case 0x01:       //CmdSubNr = 0x01 Read Init State
                        if (CmdClass == MTBSimBaseCan29.CMD_CLASS_STATUS_REQUEST) 
                        { 
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_STATE, CmdNr, cmdSubNr, procID, errorCode, m_InitState); 
                            return true; 
                        }
                        break;

                    #endregion
                    #region CASTOR Monitoring Commands

                    // Both set classes change the state, but only the plain set class sends the
                    // ACK; the variant with "show message" is handled silently. dataBytes[0] and
                    // [2] are always read, and [1] and [3] only when switching on.
                    case 0x10:       //Monitoring
                        if (CmdClass == MTBSimBaseCan29.CMD_CLASS_SET_STATUS_OR_SETTINGS ||
                            CmdClass == MTBSimBaseCan29.CMD_CLASS_SET_STATUS_OR_SETTINGS_AND_SHOW_MESSAGE)
                        {
                            m_MonState = dataBytes[0];
                            AdressforMonitoring = dataBytes[2];
                            // A nonzero state switches on and counts one more user of the given
                            // address; zero counts one less. Example: two switch-ons for address
                            // 0x20 and then one switch-off leave its counter at 1, so 0x20 is
                            // still listed.
                            if (m_MonState > 0)
                            {
                                m_MonAdr = AdressforMonitoring;
                                m_MonTIntervall = dataBytes[1];
                                m_MonProcID = dataBytes[3];
                                #region filling m_MonitoringNodesArray
                                // The counter stops at 0xfe, so repeated switch-ons can never wrap
                                // the byte back to 0.
                                if (m_MonitoringNodes[AdressforMonitoring] < 0xfe)
                                    m_MonitoringNodes[AdressforMonitoring]++;
                                #endregion

                            }
                            else
                            { //decrement monitoring array
                                // The counter never goes below 0, so extra switch-offs for an
                                // address have no effect.
                                if (m_MonitoringNodes[AdressforMonitoring] > 0)
                                    m_MonitoringNodes[AdressforMonitoring]--;
                            }
                            #region answer with set_settings_ack if SET_STATUS_OR_SETTINGS
                            if (CmdClass == MTBSimBaseCan29.CMD_CLASS_SET_STATUS_OR_SETTINGS)
                            {
                                // The ACK echoes the received data bytes unchanged.
                                m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_ACK, CmdNr, cmdSubNr, procID, errorCode, dataBytes);
                            }
                            #endregion
                            return true;
                        }
                        break;

                    case 0x11:       //MonitoringRead
                        if (CmdClass == MTBSimBaseCan29.CMD_CLASS_STATUS_REQUEST)
                        {
                            // The status request returns the last stored settings, including
                            // m_MonAdr, and not the per-address counters.
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_STATE, CmdNr, cmdSubNr, procID, errorCode, m_MonState, m_MonTIntervall, m_MonAdr, m_MonProcID);
                            return true;
                        }
                        // The read-all request sends one frame for each address whose counter is
                        // above zero, in rising address order.
                        if (CmdClass == MTBSimBaseCan29.CMD_CLASS_REQUEST_ALL_STATS_OR_SETTINGS)
                        {
                            int length=0;
                            foreach (byte monit in m_MonitoringNodes)
                            {
                                if (monit > 0) length++;
                            }
                            // With no monitored address, a single ACK with four zero bytes still
                            // closes the request.
                            if (length == 0)
                            {
                                m_CSBase.Can29Answer((byte)MTBSimBaseCan29.MSGTYPE_ACK, CmdNr, cmdSubNr, procID, errorCode, (byte)0, (byte)0, (byte)0, (byte)0);
                            }
                            else
                            {
                                // The byte loop stops below 0xff, which keeps the counter from
                                // wrapping to 0 and looping forever; entry 0xff is not visited.
                                for (byte i = 0; i < 0xff; i++)
                                {
                                    if (m_MonitoringNodes[i] > 0)
                                    {
                                        // Every frame except the last is sent as REQUEST, and the
                                        // last as ACK. Example: with 0x10 and 0x20 active, length
                                        // is 2, so 0x10 goes out as REQUEST, length drops to 1,
                                        // and 0x20 goes out as ACK. Only the address differs
                                        // between frames.
                                        m_CSBase.Can29Answer(length > 1 ? (byte)MTBSimBaseCan29.MSGTYPE_REQUEST : (byte)MTBSimBaseCan29.MSGTYPE_ACK,
                                            CmdNr, cmdSubNr, procID, errorCode, m_MonState, m_MonTIntervall, i, m_MonProcID);
                                        length--;
                                    }
                                }
                            }
                            return true;
                        }
                        break;

                    #endregion
                    #region   CASTOR Handshake Strategies and TemporaryOffFunctions

                    // A 32-bit mask read or written as a whole; nothing else in this component
                    // looks at it.
                    case 0x40:
                        if (CmdClass == MTBSimBaseCan29.CMD_CLASS_STATUS_REQUEST)
                        {
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_STATE, CmdNr, cmdSubNr, procID, errorCode, m_TemporaryOffFunctions);
                            return true;
                        }
                        else if (CmdClass == MTBSimBaseCan29.CMD_CLASS_SET_STATUS_OR_SETTINGS)
                        {
                            // Takes four bytes from offset 0, so the set command needs at least
                            // four data bytes.
                            m_TemporaryOffFunctions = MTBTool.ConvertCan29ULong(dataBytes, 0);
                            // A MESSAGE with the new mask is sent on every set, even when the
                            // value did not change, and then an ACK without data.
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_MESSAGE, CmdNr, cmdSubNr, procID, errorCode, m_TemporaryOffFunctions);
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_ACK, CmdNr, cmdSubNr, procID, errorCode);
                            return true;
                        }
                        break;

                    // Switching the handshake on arms the timer and switching it off stops it. A
                    // set to the value already held sends no MESSAGE and does not restart the
                    // timer.
                    case 0x42:    //hardware lock ready acknowledge
                        if (CmdClass == MTBSimBaseCan29.CMD_CLASS_STATUS_REQUEST)
                        {
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_STATE, CmdNr, cmdSubNr, procID, errorCode, m_LockHandshaking, m_LockHandshakingCanAddress);
                            return true;
                        }
                        else if (CmdClass == MTBSimBaseCan29.CMD_CLASS_SET_STATUS_OR_SETTINGS)
                        {
                            // Only a real change updates the state, moves the timer and sends a
                            // MESSAGE.
                            if (dataBytes[0] != m_LockHandshaking)
                            {
                                m_LockHandshaking = dataBytes[0];

                                if (m_LockHandshaking == 1)
                                {
                                    // Stores who switched it on, so the timer messages can name
                                    // that node.
                                    m_LockHandshakingCanAddress = (byte)SourceAddr;

                                    //CAN-API
                                    m_LockHandshakingTimerCycle = 0;
                                    // First tick after 10000 ms, then every 5000 ms; the handler
                                    // uses the first two ticks and does nothing on later ones once
                                    // the state is 0.
                                    m_LockHandshakingTimer.Change(10000, 5000);
                                }
                                else
                                {
                                    // Switching off clears the address; Change(-1, 0) uses -1 as
                                    // the infinite due time, which stops the timer.
                                    m_LockHandshakingCanAddress = 0x00;

                                    //andere Anwendung
                                    m_LockHandshakingTimer.Change(-1, 0);
                                }

                                // The MESSAGE carries the new state and address.
                                m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_MESSAGE, CmdNr, cmdSubNr, procID, errorCode, m_LockHandshaking, m_LockHandshakingCanAddress);
                            }

                            // The ACK is sent for every set, changed or not.
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_ACK, CmdNr, cmdSubNr, procID, errorCode, m_LockHandshaking, m_LockHandshakingCanAddress);
                            return true;
                        }
                        break;

                    #endregion
                    #region trigger sturff

                    // The index in dataBytes[0] picks one of three generators; an index of 3 or
                    // more gets a state answer with the error code and zero values in the same
                    // layout.
                    case 0x61:      // Set trigger pulse generator parameters
                        if (CmdClass == MTBSimBaseCan29.CMD_CLASS_STATUS_REQUEST)
                        {
                            Byte trigNr = dataBytes[0];
                            // Index check before the array access; without it, an index of 3 or
                            // more would throw.
                            if (trigNr >= 3)
                            {
                                errorCode = (short)Can29ErrorCodes.GenericValueError;

                                m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_STATE, CmdNr, cmdSubNr, procID, errorCode, trigNr, (UInt32)0, (UInt32)0, (UInt16)0);
                            }
                            else
                            {
                                // The state answer sends the index, interval, duration and count
                                // in that order.
                                m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_STATE, CmdNr, cmdSubNr, procID, errorCode, trigNr, m_TriggerPulseGeneratorInterval[trigNr], m_TriggerPulseGeneratorDuration[trigNr], m_TriggerPulseGeneratorCount[trigNr]);
                            }
                            return true;
                        }
                        else if (CmdClass == MTBSimBaseCan29.CMD_CLASS_SET_STATUS_OR_SETTINGS)
                        {
                            // A set command with a bad index also answers with a STATE frame and
                            // not an ACK, and stores nothing.
                            Byte trigNr = dataBytes[0];
                            if (trigNr >= 3)
                            {
                                // The error code stays only for this command; the next 0xa0
                                // command resets it.
                                errorCode = (short)Can29ErrorCodes.GenericValueError;

                                m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_STATE, CmdNr, cmdSubNr, procID, errorCode, trigNr, (UInt32)0, (UInt32)0, (UInt16)0);
                            }
                            else
                            {
                                // Layout: byte 0 index, bytes 1 to 4 interval, bytes 5 to 8
                                // duration, bytes 9 and 10 count, so 11 data bytes are needed.
                                m_TriggerPulseGeneratorInterval[trigNr] = MTBTool.ConvertCan29ULong(dataBytes, 1);
                                m_TriggerPulseGeneratorDuration[trigNr] = MTBTool.ConvertCan29ULong(dataBytes, 5);
                                m_TriggerPulseGeneratorCount[trigNr] = MTBTool.ConvertCan29UShort(dataBytes, 9);

                                // The ACK echoes the stored values without the index.
                                m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_ACK, CmdNr, cmdSubNr, procID, errorCode, m_TriggerPulseGeneratorInterval[trigNr], m_TriggerPulseGeneratorDuration[trigNr], m_TriggerPulseGeneratorCount[trigNr]);
                            }
                            return true;
                        }
                        break;

                    // No trigger is simulated: the index is only checked, and the ACK carries it
                    // with NoError or GenericValueError.
                    case 0x62:      // Trigger an die Aufnahmeelektronik
                        if (CmdClass == MTBSimBaseCan29.CMD_CLASS_SET_STATUS_OR_SETTINGS)
                        {
                            Byte trigNr = dataBytes[0];
                            if (trigNr >= 3)
                            {
                                // The ACK is still sent after a bad index, only with the error
                                // code changed.
                                errorCode = (short)Can29ErrorCodes.GenericValueError;
                            }

                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_ACK, CmdNr, cmdSubNr, procID, errorCode, trigNr);
                            return true;
                        }
                        break;

                    // Same behaviour as 0x62: only the index is checked and echoed, with no
                    // trigger state changed.
                    case 0x63:      // Reset trigger
                        if (CmdClass == MTBSimBaseCan29.CMD_CLASS_SET_STATUS_OR_SETTINGS)
                        {
                            Byte trigNr = dataBytes[0];
                            if (trigNr >= 3)
                            {
                                errorCode = (short)Can29ErrorCodes.GenericValueError;
                            }

                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_ACK, CmdNr, cmdSubNr, procID, errorCode, trigNr);
                            return true;
                        }
                        break;

                    // No pulse train is kept. A set is just acknowledged, and the read-all request
                    // always reports 0.
                    case 0x64:  // Trigger generator, pulse train for pixel clock
                        if (CmdClass == MTBSimBaseCan29.CMD_CLASS_SET_STATUS_OR_SETTINGS)
                        {

                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_ACK, CmdNr, cmdSubNr, procID, errorCode);
                            return true;
                        }
                        else if (CmdClass == MTBSimBaseCan29.CMD_CLASS_REQUEST_ALL_STATS_OR_SETTINGS)
                        {
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_ACK, CmdNr, cmdSubNr, procID, errorCode, (byte)0);             //busy state = False
                            return true;
                        }
                        break;

                    // Acknowledged without any state change; only the set class is accepted.
                    case 0x65:  // Reset trigger generator
                        if (CmdClass == MTBSimBaseCan29.CMD_CLASS_SET_STATUS_OR_SETTINGS)
                        {
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_ACK, CmdNr, cmdSubNr, procID, errorCode);
                            return true;
                        }
                        break;

                    // Always answers 0 to the read-all request; other classes return false.
                    case 0x66:
                        if (CmdClass == MTBSimBaseCan29.CMD_CLASS_REQUEST_ALL_STATS_OR_SETTINGS)
                        {
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_ACK, CmdNr, cmdSubNr, procID, errorCode, (byte)0);
                            return true;
                        }
                        break;

                    // Set is acknowledged with no data and no state change.
                    case 0x67:
                        if (CmdClass == MTBSimBaseCan29.CMD_CLASS_SET_STATUS_OR_SETTINGS)
                        {
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_ACK, CmdNr, cmdSubNr, procID, errorCode);
                            return true;
                        }
                        break;

                    // Status request always answers 0.
                    case 0x68:
                        if (CmdClass == MTBSimBaseCan29.CMD_CLASS_STATUS_REQUEST)
                        {
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_STATE, CmdNr, cmdSubNr, procID, errorCode, (byte)0);
                            return true;
                        }
                        break;

                    #endregion
                    #region Mechanic/ counterpart to Castor.dch

                    // Stage position: the status request reports the code and origin, and a set
                    // command changes the soft limits and origin, moves the stage axes and
                    // announces the result.
                    case 0x50:
                        if (CmdClass == MTBSimBaseCan29.CMD_CLASS_STATUS_REQUEST) // insteard of VIEW
                        { 
                          
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_STATE, CmdNr, cmdSubNr, procID, errorCode, m_StagePositionCode, m_OriginX, m_OriginY);
                            return true;
                        }
                        else if (CmdClass == MTBSimBaseCan29.CMD_CLASS_SET_STATUS_OR_SETTINGS) // instaed of DO
                        {
                            // The code is stored before the switch, so an unknown code is reported
                            // back even though the limits stay as they were.
                            m_StagePositionCode = dataBytes[0];
                            Int32? focusPosX=null;
                            Int32? focusPosY=null;
                            // Optional x and y offsets at bytes 1 to 4 and 5 to 8; with fewer than
                            // 9 bytes both stay null and the axes go to the middle of their
                            // limits.
                            if (dataBytes.Length >= 9)
                            {
                                focusPosX =  MTBTool.ConvertCan29Long(dataBytes, 1);
                                focusPosY = MTBTool.ConvertCan29Long(dataBytes, 5);
                            }

                            // A first MESSAGE with code 0 and the previous origin is sent before
                            // anything moves.
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_MESSAGE, CmdNr, cmdSubNr, procID, errorCode, (byte)0, m_OriginX, m_OriginY);
                            // Each known code sets a lower and upper soft limit for x and y and an
                            // origin. A code not listed keeps the previous limits and origin but
                            // still moves the axes and sends all answers.
                            switch (m_StagePositionCode)
                            {
                                case (byte)POSITION_CODE.CSTATIVE_OPEN:
                                    // The x and y limit pairs here are only one step wide, so the
                                    // axis is held at a single point.
                                    m_loSWLimitx = -1;                                      //  Limits for software until 
                                    m_hiSWLimitx = 0;                                       //  Position can be reached 
                                    m_loSWLimity = -140000000 - 1;
                                    m_hiSWLimity = -140000000;
                                    m_OriginX = 0;                                             //central x- and y-position
                                    m_OriginY = 0;
                                    break;
                                case (byte)POSITION_CODE.TRANSPORT_POS:
                                    // The x range is wide but y is fixed near 0; the x axis is
                                    // sent to 0 further below.
                                    m_loSWLimitx = -130000000;
                                    m_hiSWLimitx = 0;
                                    m_loSWLimity = -1;                                              //  Limits for software until 
                                    m_hiSWLimity = 0;                                            	//  Position can be reached 
                                    m_OriginX = 0;                                               //central x- and y-position
                                    m_OriginY = 0;
                                    break;
                                case (byte)POSITION_CODE.WORK_POS:
                                    m_loSWLimitx = -299000000;                                     
                                    m_hiSWLimitx = -191000000;                                    
                                    m_loSWLimity = -80000000;                                     
                                    m_hiSWLimity = 0;                                             
                                    // The origin is put at the lower corner of the limits.
                                    m_OriginX = m_loSWLimitx ;                                       //central x- and y-position
                                    m_OriginY = m_loSWLimity;
                                    break;
                                case (byte)POSITION_CODE.SLIDE_1:
                                    // The slide positions use fixed origins that lie a little
                                    // outside their limits.
                                    m_loSWLimitx = -295000000;
                                    m_hiSWLimitx = -275000000;
                                    m_loSWLimity = -70000000;
                                    m_hiSWLimity = -10000000;
                                    m_OriginX = -301000000;
                                    m_OriginY = -78000000;
                                    break;
                                case (byte)POSITION_CODE.SLIDE_2:
                                    m_loSWLimitx = -258000000;
                                    m_hiSWLimitx = -232000000;
                                    m_loSWLimity = -70000000;
                                    m_hiSWLimity = -10000000;
                                    m_OriginX = -258000000;
                                    m_OriginY = -78000000;
                                    break;
                                case (byte)POSITION_CODE.SLIDE_3:                           // same as slide 2:
                                    m_loSWLimitx = -216000000;
                                    m_hiSWLimitx = -204000000;
                                    m_loSWLimity = -70000000;
                                    m_hiSWLimity = -10000000;
                                    m_OriginX = -216000000;
                                    m_OriginY = -78000000;
                                    break;
                                case (byte)POSITION_CODE.SLIDE_4:
                                    m_loSWLimitx = -283000000;
                                    m_hiSWLimitx = -259000000;
                                    m_loSWLimity = -67500000;
                                    m_hiSWLimity = -12500000;
                                    m_OriginX = -284000000;
                                    m_OriginY = -69000000;
                                    break;
                                case (byte)POSITION_CODE.SLIDE_5:
                                    // same as slide 4:
                                    m_loSWLimitx = -231000000;
                                    m_hiSWLimitx = -207000000;
                                    m_loSWLimity = -67500000;
                                    m_hiSWLimity = -12500000;
                                    m_OriginX = -232000000;
                                    m_OriginY = -69000000;
                                    break;
                                case (byte)POSITION_CODE.SLIDE_6:
                                    m_loSWLimitx = -278500000;
                                    m_hiSWLimitx = -209500000;
                                    m_loSWLimity = -73000000;
                                    m_hiSWLimity = -46000000;
                                    m_OriginX = -283000000;
                                    m_OriginY = -73000000;
                                    break;
                                case (byte)POSITION_CODE.SLIDE_7:
                                    m_loSWLimitx = -278500000;
                                    m_hiSWLimitx = -209500000;
                                    m_loSWLimity = -34000000;
                                    m_hiSWLimity = -7000000;
                                    m_OriginX = -283000000;
                                    m_OriginY = -34000000;
                                    break;
                                #region 100 mm net pos
                                case (byte)POSITION_CODE.GRID_1:
                                    m_loSWLimitx = -269000000;                                  //  Limits for software until 
                                    m_hiSWLimitx = -221000000;                                  //  Position can be reached 
                                    m_loSWLimity = -64000000;                                   //  = Limits of the grid (48mm + 2 * 8 mm) 
                                    m_hiSWLimity = -16000000;                                   //  So Origin of Coordinate System  
                                    // The origin is the lower limit minus the margin: -269000000 -
                                    // 6000000 = -275000000 for x, and -64000000 - 6000000 =
                                    // -70000000 for y.
                                    m_OriginX = m_loSWLimitx - 6000000;                         //  is also in the middle of the grid
                                    m_OriginY = m_loSWLimity - 6000000;
                                    break;
                                case (byte)POSITION_CODE.GRID_2:
                                    m_loSWLimitx = -260000000;                                  //  Limits for software until 
                                    m_hiSWLimitx = -230000000;                                  //  Position can be reached 
                                    m_loSWLimity = -55000000;                                   //  = Limits of the grid (25mm + 2 * 2.5 mm) 
                                    m_hiSWLimity = -25000000;                                   //  So Origin of Coordinate System  
                                    // Smaller margin: -260000000 - 2500000 = -262500000 for x.
                                    m_OriginX = m_loSWLimitx - 2500000;                         //  is also in the middle of the grid
                                    m_OriginY = m_loSWLimity - 2500000;
                                    break;
                                case (byte)POSITION_CODE.GRID_3:
                                    m_loSWLimitx = -297500000;                                  //  Limits for software until 
                                    m_hiSWLimitx = -273500000;                                  //  Position can be reached 
                                    m_loSWLimity = -72250000;                                   //  = Limits des Objekttragers (24mm + 2 * 5.5 mm) 
                                    m_hiSWLimity = -48250000;                                   //  So is the Origin of the Coordinate System with 
                                    // Margin 5500000: -297500000 - 5500000 = -303000000 for x.
                                    m_OriginX = m_loSWLimitx - 5500000;                         // !! in the middle ob the middle wells 
                                    m_OriginY = m_loSWLimity - 5500000;                         // and not at the middle of the whole grid
                                    break;
                                case (byte)POSITION_CODE.GRID_4:
                                    m_loSWLimitx = -257000000;                                   //  Limits for software until 
                                    m_hiSWLimitx = -233000000;                                  //  Position can be reached 
                                    m_loSWLimity = -72250000;                                   //  = Limits des Objekttragers (24mm + 2 * 5.5 mm) 
                                    m_hiSWLimity = -48250000;                                   //  So is the Origin of the Coordinate System with 
                                    m_OriginX = m_loSWLimitx - 5500000;                         // !! in the middle ob the middle wells 
                                    m_OriginY = m_loSWLimity - 5500000;                         // and not at the middle of the whole grid
                                    break;
                                case (byte)POSITION_CODE.GRID_5:
                                    m_loSWLimitx = -216500000;                                  //  Limits for software until 
                                    m_hiSWLimitx = -192500000;                                  //  Position can be reached 
                                    m_loSWLimity = -72250000;                                   //  = Limits des Objekttragers (24mm + 2 * 5.5 mm) 
                                    m_hiSWLimity = -48250000;                                   //  So is the Origin of the Coordinate System with 
                                    m_OriginX = m_loSWLimitx - 5500000;                         // !! in the middle ob the middle wells 
                                    m_OriginY = m_loSWLimity - 5500000;                         // and not at the middle of the whole grid
                                    break;
                                case (byte)POSITION_CODE.GRID_6:                               // both below same as above for GRID_3
                                    m_loSWLimitx = -297500000;
                                    m_hiSWLimitx = -273500000;
                                    m_loSWLimity = -31750000;
                                    m_hiSWLimity = -7750000;
                                    m_OriginX = m_loSWLimitx - 5500000;
                                    m_OriginY = m_loSWLimity - 5500000;
                                    break;
                                case (byte)POSITION_CODE.GRID_7:
                                    m_loSWLimitx = -257000000;
                                    m_hiSWLimitx = -233000000;
                                    m_loSWLimity = -31750000; 
                                    m_hiSWLimity = -7750000;
                                    m_OriginX = m_loSWLimitx - 5500000;
                                    m_OriginY = m_loSWLimity - 5500000;
                                    break;
                                case (byte)POSITION_CODE.GRID_8:
                                    m_loSWLimitx = -216500000;                                  
                                    m_hiSWLimitx = -192500000;                                  
                                    m_loSWLimity = -31750000;
                                    m_hiSWLimity = -7750000;
                                    m_OriginX = m_loSWLimitx - 5500000;
                                    m_OriginY = m_loSWLimity - 5500000;
                                    break;
                                #endregion
                            }
                            // Codes of 50 and above turn the limits mode to INITIAL, and all
                            // others to INACTIVE; the mode is reported in the 0x5B and 0x5D
                            // messages.
                            m_SWLimitsMode = ( m_StagePositionCode >= 50) ? (byte)SOFT_LIMITS.INITIAL : (byte)SOFT_LIMITS.INACTIVE;

                            // activate/set simulation for CAN-device address 38 being a xy stage unit
                            if ( this.m_xAxis != null ) {
                                // The soft limits are copied to the axis before the move, so the
                                // axis stops inside the new range.
                                this.m_xAxis.m_LowerSWLimit = m_loSWLimitx; // this one sets the pos where axis being x will stop
                                this.m_xAxis.m_UpperSWLimit = m_hiSWLimitx;
                                // TRANSPORT_POS moves x straight to 0. Any other code moves to the
                                // lower limit plus the given offset, or to the middle of the
                                // limits. Example SLIDE_1: offset 10000000 gives -295000000 +
                                // 10000000 = -285000000; without an offset, (-275000000 +
                                // -295000000) / 2 = -285000000 as well.
                                if (m_StagePositionCode == (byte)POSITION_CODE.TRANSPORT_POS)
                                {
                                    this.m_xAxis.MoveAbs( 0, 0, 900000000, 0x1B, 2, 0x99, MTBSimITKStageAxis.MoveMode.Move,
                                      new byte[] { 0x00 });
                                     
                                }
                                else
                                {
                                    // simulate going to more or less centered position
                                    if (focusPosX.HasValue)
                                        this.m_xAxis.MoveAbs(focusPosX.Value + m_loSWLimitx, 0, 500000000, 0x1B, 2, 0x99, MTBSimITKStageAxis.MoveMode.Move,
                                        new byte[] { 0x00 });
                                    else
                                    this.m_xAxis.MoveAbs( (m_hiSWLimitx + m_loSWLimitx) / 2, 0, 500000000, 0x1B, 2, 0x99, MTBSimITKStageAxis.MoveMode.Move,
                                      new byte[] { 0x00 });
                                     
                                }
                            }

                            // The y axis gets its limits the same way, whatever the code; there is
                            // no special transport case for y.
                            if (this.m_yAxis != null) {
                                this.m_yAxis.m_LowerSWLimit = m_loSWLimity;
                                this.m_yAxis.m_UpperSWLimit = m_hiSWLimity;
                                // simulate going to more or less centered position.
                                if (focusPosY.HasValue)
                                {
                                    // Example SLIDE_1 with a y offset of 20000000: -70000000 +
                                    // 20000000 = -50000000; without an offset the target is
                                    // (-10000000 + -70000000) / 2 = -40000000.
                                    this.m_yAxis.MoveAbs(focusPosY.Value + m_loSWLimity, 0, 900000000, 0x1B, 2, 0x99, MTBSimITKStageAxis.MoveMode.Move,
                                    new byte[] { 0x00 });

                                }
                                else
                                this.m_yAxis.MoveAbs( (m_hiSWLimity + m_loSWLimity) / 2, 0, 900000000, 0x1B, 2, 0x99, MTBSimITKStageAxis.MoveMode.Move,
                                  new byte[] { 0x00 });
                            }


                            // Blocks the calling thread for 700 ms so the simulated moves run
                            // before the final answers.
                            System.Threading.Thread.Sleep(700);
                            // Sends the new code and origin, which the status request also returns
                            // from now on.
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_MESSAGE, CmdNr, cmdSubNr, procID, errorCode, m_StagePositionCode, m_OriginX, m_OriginY);
               

					        // Announces the new x and y soft limits and mode under sub-number
					        // 0x5B, in the same layout as the 0x5B status answer.
					        m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_MESSAGE, CmdNr, 0x5B, procID, errorCode, m_loSWLimitx, m_hiSWLimitx, m_loSWLimity, m_hiSWLimity, m_SWLimitsMode);  
                
                            // Announces under sub-number 0x5D the mode followed by the same four
                            // x/y limits repeated four times, matching the 0x5D status answer.
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_MESSAGE, CmdNr, 0x5D, procID, errorCode, m_SWLimitsMode, m_loSWLimitx, m_hiSWLimitx, m_loSWLimity, m_hiSWLimity,
                                                                                                                                              m_loSWLimitx, m_hiSWLimitx, m_loSWLimity, m_hiSWLimity,
                                                                                                                                              m_loSWLimitx, m_hiSWLimitx, m_loSWLimity, m_hiSWLimity,
                                                                                                                                              m_loSWLimitx, m_hiSWLimitx, m_loSWLimity, m_hiSWLimity);
                  
                            // The ACK last, with the new code and origin.
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_ACK, CmdNr, cmdSubNr, procID, errorCode, m_StagePositionCode, m_OriginX, m_OriginY);

                            
                            return true;
                        }
                        break;

                    // The status answer here sends 0x0a in place of errorCode.
                    case 0x53:
                        if (CmdClass == MTBSimBaseCan29.CMD_CLASS_STATUS_REQUEST)
                        {
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_STATE, CmdNr, cmdSubNr, procID, 0x0a, m_WorkingState);
                            return true;
                        }
                        else if (CmdClass == MTBSimBaseCan29.CMD_CLASS_SET_STATUS_OR_SETTINGS)
                        {
                            // A MESSAGE goes out only when the working state changes; the ACK
                            // always echoes the received byte.
                            if (m_WorkingState != dataBytes[0])
                            {
                                m_WorkingState = dataBytes[0];
                                m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_MESSAGE, CmdNr, cmdSubNr, procID, errorCode, dataBytes[0]);
                            }
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_ACK, CmdNr, cmdSubNr, procID, errorCode, dataBytes[0]);
                            return true;
                        }
                        break;

                    // Nothing is stored. Even the status request reads dataBytes[0] and echoes it,
                    // so it needs a data byte.
                    case 0x54:   //lock working state prog
                        if (CmdClass == MTBSimBaseCan29.CMD_CLASS_STATUS_REQUEST)
                        {
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_STATE, CmdNr, cmdSubNr, procID, errorCode, dataBytes[0], (byte)0);
                            return true;
                        }
                        else if (CmdClass == MTBSimBaseCan29.CMD_CLASS_SET_STATUS_OR_SETTINGS)
                        {
                            // The set command sends a MESSAGE with 2 and then, after 100 ms, the
                            // ACK.
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_MESSAGE, CmdNr, cmdSubNr, procID, errorCode, dataBytes[0], (byte)2);
                            System.Threading.Thread.Sleep(100);
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_ACK, CmdNr, cmdSubNr, procID, errorCode, dataBytes[0]);
                            return true;
                        }
                        break;

                    // Always answers 0x0a as the error code and 1 as the value; no state is kept.
                    case 0x56:   //handshake system moving interface
                        if (CmdClass == MTBSimBaseCan29.CMD_CLASS_STATUS_REQUEST)
                        {
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_STATE, CmdNr, cmdSubNr, procID, 0x0a, (byte)0x01);
                            return true;
                        }
                        break;

                    // Same pattern as 0x53 but with normal errorCode in the status answer.
                    case 0x57:   //GetSystemWorkingState
                        if (CmdClass == MTBSimBaseCan29.CMD_CLASS_STATUS_REQUEST)
                        {
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_STATE, CmdNr, cmdSubNr, procID, errorCode, m_SystemWorkingState);
                            return true;
                        }
                        else if (CmdClass == MTBSimBaseCan29.CMD_CLASS_SET_STATUS_OR_SETTINGS)
                        {
                            if (m_SystemWorkingState != dataBytes[0])
                            {
                                m_SystemWorkingState = dataBytes[0];
                                m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_MESSAGE, CmdNr, cmdSubNr, procID, errorCode, m_SystemWorkingState);
                            }
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_ACK, CmdNr, cmdSubNr, procID, errorCode, m_SystemWorkingState);
                            return true;
                        }
                        break;

                    // Focus position: a set command stores the code and, when the focus axis
                    // exists, applies the soft limits and moves it for three known codes.
                    case 0x58:      //read/set focus position
                        if (CmdClass == MTBSimBaseCan29.CMD_CLASS_STATUS_REQUEST)
                        {
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_STATE, CmdNr, cmdSubNr, procID, errorCode, m_FocusPositionCode);
                            return true;
                        }
                        else if (CmdClass == MTBSimBaseCan29.CMD_CLASS_SET_STATUS_OR_SETTINGS)
                        {
                            m_FocusPositionCode = dataBytes[0];
                            Int32? focusPos = null;
                            // Optional target position at bytes 1 to 4; only the PH2_RngL case
                            // uses it.
                            if (dataBytes.Length >= 5)
                            {
                                focusPos = MTBTool.ConvertCan29Long(dataBytes, 1);
                            }

                            // A first MESSAGE with 0 is sent before the move.
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_MESSAGE, CmdNr, cmdSubNr, procID, errorCode, (byte)0);
                            // Without a focus axis the z limits are left as they were, but all the
                            // answers are still sent.
                            if (this.m_Focus != null)
                            {
                                switch (m_FocusPositionCode)
                                {
                                    case (byte)Focus.STAGE_OBJ_REF:
                                        // Range 0 to 1000000; the axis moves to 900000, inside
                                        // that range.
                                        this.m_Focus.m_LowerSWLimit = this.m_loSWLimitz = 000000;   // no softlimits in original CDP app
                                        this.m_Focus.m_UpperSWLimit = this.m_hiSWLimitz = 1000000;
                                        this.m_Focus.MoveAbs(900000, 0, 90000000, 0x1B, 2, 0x99, MTBSimITKStageAxis.MoveMode.Move,
                                        new byte[] { 0x00 });
                                        break;
                                    case (byte)Focus.STAGE_USER_REF:
                                        // Range 4000000 to 7000000, moving to the upper edge at
                                        // 7000000.
                                        this.m_Focus.m_LowerSWLimit = this.m_loSWLimitz = 4000000;   // 'Pos0' across all given objectives? LOW BAND=4000000
                                        this.m_Focus.m_UpperSWLimit = this.m_hiSWLimitz = 7000000;   // HIGH BAND=7000000
                                        this.m_Focus.MoveAbs(7000000, 0, 90000000, 0x1B, 2, 0x99, MTBSimITKStageAxis.MoveMode.Move,
                                        new byte[] { 0x00 });
                                        break;
                                    case (byte)Focus.PH2_RngL: // Pos1_0x03 obj.
                                        this.m_Focus.m_LowerSWLimit = this.m_loSWLimitz = 7000000;
                                        this.m_Focus.m_UpperSWLimit = this.m_hiSWLimitz = 15000000;
                                        // A missing target defaults to 8000000 and is then clamped
                                        // into 7000000 to 15000000. Example: 20000000 becomes
                                        // 15000000, and 3000000 becomes 7000000.
                                        int moveto = focusPos ?? 8000000;
                                        if (moveto < this.m_loSWLimitz)
                                            moveto = this.m_loSWLimitz;
                                        if (moveto > this.m_hiSWLimitz)
                                            moveto = this.m_hiSWLimitz;
                                        this.m_Focus.MoveAbs(moveto, 0, 90000000, 0x1B, 2, 0x99, MTBSimITKStageAxis.MoveMode.Move,
                                        new byte[] { 0x00 });
                                        break;
                                    // Any other code moves nothing and keeps the z limits, but the
                                    // code itself is still stored and reported.
                                    default:
                                        break;
                                }
                            }

                            // Blocks for 500 ms to let the focus move run before the limit and
                            // code messages.
                            System.Threading.Thread.Sleep(500);
                            // Reports the current z limits under sub-number 0x5C, even when they
                            // were not changed.
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_MESSAGE, CmdNr, 0x5C, procID, errorCode, m_loSWLimitz, m_hiSWLimitz);
							m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_MESSAGE, CmdNr, cmdSubNr, procID, errorCode, m_FocusPositionCode);
                          
                            // The ACK carries the stored focus code.
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_ACK, CmdNr, cmdSubNr, procID, errorCode, m_FocusPositionCode);
                            return true;
                        }
                        break;

                    // Simulates a change that takes time: first a MESSAGE with the value plus 16,
                    // then after 2 s the final value. Example: 2 is sent as 18, then 2. The byte
                    // cast wraps, so 250 is sent as 10.
                    case 0x59:  // immersion or nosepiece position
                        if (CmdClass == MTBSimBaseCan29.CMD_CLASS_STATUS_REQUEST)
                        {
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_STATE, CmdNr, cmdSubNr, procID, errorCode, m_ImmersionState);
                            return true;
                        }
                        else if (CmdClass == MTBSimBaseCan29.CMD_CLASS_SET_STATUS_OR_SETTINGS)
                        {
                            m_ImmersionState = (byte)(dataBytes[0] + 16);
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_MESSAGE, CmdNr, cmdSubNr, procID, errorCode, m_ImmersionState);
                            // Blocks the calling thread for 2 s between the two messages.
                            System.Threading.Thread.Sleep(2000);
                            m_ImmersionState = dataBytes[0];
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_MESSAGE, CmdNr, cmdSubNr, procID, errorCode, m_ImmersionState);
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_ACK, CmdNr, cmdSubNr, procID, errorCode, m_ImmersionState);
                            return true;
                        }
                        break;

                    // Four 32-bit values, reported together and set together.
                    case 0x5A:  // maximal focus position
                        if (CmdClass == MTBSimBaseCan29.CMD_CLASS_STATUS_REQUEST)
                        {
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_STATE, CmdNr, cmdSubNr, procID, errorCode, m_MaximalFocusPosition[0], m_MaximalFocusPosition[1], m_MaximalFocusPosition[2], m_MaximalFocusPosition[3]);
                            return true;
                        }
                        else if (CmdClass == MTBSimBaseCan29.CMD_CLASS_SET_STATUS_OR_SETTINGS)
                        {
                            bool bChanged = false;
                            for (int i = 0; i < m_MaximalFocusPosition.Length; i++)
                            {
                                // Reads the values at offsets 0, 4, 8 and 12, so the set command
                                // needs 16 data bytes.
                                int newValue = MTBTool.ConvertCan29Long(dataBytes, 4 * i);
                                if (m_MaximalFocusPosition[i] != newValue)
                                {
                                    m_MaximalFocusPosition[i] = newValue;
                                    bChanged = true;
                                }
                            }
                            // A MESSAGE only if at least one of the four values changed; the ACK
                            // is always sent.
                            if (bChanged)
                            {
                                m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_MESSAGE, CmdNr, cmdSubNr, procID, errorCode, m_MaximalFocusPosition[0], m_MaximalFocusPosition[1], m_MaximalFocusPosition[2], m_MaximalFocusPosition[3]);
                            }

                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_ACK, CmdNr, cmdSubNr, procID, errorCode, m_MaximalFocusPosition[0], m_MaximalFocusPosition[1], m_MaximalFocusPosition[2], m_MaximalFocusPosition[3]);
                            return true;
                        }
                        break;

                    // Read-only here: the soft limits are only changed through the stage position
                    // command 0x50, and a set class returns false.
                    case 0x5B: // set SW Limits
                        if (CmdClass == MTBSimBaseCan29.CMD_CLASS_STATUS_REQUEST)
                        {
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_STATE, CmdNr, cmdSubNr, procID, errorCode, m_loSWLimitx, m_hiSWLimitx, m_loSWLimity, m_hiSWLimity, m_SWLimitsMode);
                            return true;
                        }
                        break;

                    // Reports the z limits last set by the focus position command 0x58.
                    case 0x5C:  // SW Limits for fine Focus; It looks like that they are not used in CAST
                        if (CmdClass == MTBSimBaseCan29.CMD_CLASS_STATUS_REQUEST)
                        {
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_STATE, CmdNr, cmdSubNr, procID, errorCode, m_loSWLimitz, m_hiSWLimitz);
                            return true;
                        }
                        break;

                    // Read-only; the same x/y limits are repeated four times after the mode byte.
                    case 0x5D: // set SW Limits mode for particular objective configuration... Not sure about meaning, however...
                        if (CmdClass == MTBSimBaseCan29.CMD_CLASS_STATUS_REQUEST)
                        {
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_STATE, CmdNr, cmdSubNr, procID, errorCode, m_SWLimitsMode, m_loSWLimitx, m_hiSWLimitx, m_loSWLimity, m_hiSWLimity,
                                                                                                                                                m_loSWLimitx, m_hiSWLimitx, m_loSWLimity, m_hiSWLimity,
                                                                                                                                                m_loSWLimitx, m_hiSWLimitx, m_loSWLimity, m_hiSWLimity,
                                                                                                                                                m_loSWLimitx, m_hiSWLimitx, m_loSWLimity, m_hiSWLimity);
                            return true;
                        }
                        break;

                    #endregion
                    #region MTBStudio stuff (card & LSM)

                    // Answers are sent with a literal 0xa0 as command number, which is what CmdNr
                    // holds inside this branch anyway. No state is kept.
                    case 0x60:  // MTBLSM specific Commands
                        if (CmdClass == MTBSimBaseCan29.CMD_CLASS_STATUS_REQUEST)
                        {
                            // The status answer is two 32-bit values, 0 and 1, followed by a fixed
                            // text.
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_STATE, 0xa0, cmdSubNr, procID, errorCode, (uint)0, (uint)1, @"Dummy");   //busy state = False
                            return true;
                        }
                        if (CmdClass == MTBSimBaseCan29.CMD_CLASS_SET_STATUS_OR_SETTINGS)
                        {
                            // The set command echoes its data bytes in the ACK.
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_ACK, 0xa0, cmdSubNr, procID, errorCode, dataBytes);
                            return true;
                        }
                        else if (CmdClass == MTBSimBaseCan29.CMD_CLASS_REQUEST_ALL_STATS_OR_SETTINGS)
                        {
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_ACK, 0xa0, cmdSubNr, procID, errorCode, (byte)0);             //busy state = False
                            return true;
                        }
                        break;

                    // Dialog number as a 16-bit value; a change is announced before the ACK, and
                    // an unchanged value gets only the ACK.
                    case 0x70:
                        if (CmdClass == MTBSimBaseCan29.CMD_CLASS_STATUS_REQUEST)
                        {
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_STATE, CmdNr, cmdSubNr, procID, errorCode, m_ActualDialog);
                            return true;
                        }
                        if (CmdClass == MTBSimBaseCan29.CMD_CLASS_SET_STATUS_OR_SETTINGS)
                        {
                            // Reads two bytes from offset 0.
                            ushort newActualDialogValue = MTBTool.ConvertCan29UShort(dataBytes, 0);
                            if (m_ActualDialog != newActualDialogValue)
                            {
                                m_ActualDialog = newActualDialogValue;
                                m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_MESSAGE, CmdNr, cmdSubNr, procID, errorCode, m_ActualDialog);
                            }
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_ACK, CmdNr, cmdSubNr, procID, errorCode, m_ActualDialog);
                            return true;
                        }
                        break;

                    // Same handling as 0x70, for the popup number.
                    case 0x71:
                        if (CmdClass == MTBSimBaseCan29.CMD_CLASS_STATUS_REQUEST)
                        {
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_STATE, CmdNr, cmdSubNr, procID, errorCode, m_ActualPopup);
                            return true;
                        }
                        if (CmdClass == MTBSimBaseCan29.CMD_CLASS_SET_STATUS_OR_SETTINGS)
                        {
                            // Reads two bytes from offset 0, as for the dialog.
                            ushort newActualPopupValue = MTBTool.ConvertCan29UShort(dataBytes, 0);
                            if (m_ActualPopup != newActualPopupValue)
                            {
                                m_ActualPopup = newActualPopupValue;
                                m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_MESSAGE, CmdNr, cmdSubNr, procID, errorCode, m_ActualPopup);
                            }
                            m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_ACK, CmdNr, cmdSubNr, procID, errorCode, m_ActualPopup);
                            return true;
                        }
                        break;

                        #endregion
                }
            }
            // Reached for any other command number and for every case that ends in break.
            return false;
        }

        #endregion

        #region MTBSimCastorMain private methods
        /// <summary>
        /// Runs on a timer thread. The first tick, 10 s after arming, sends a MESSAGE with state 2
        /// and the stored address; the second tick, 5 s later, sets the state to 0 and sends that.
        /// Both use m_MonProcID and the current errorCode.
        /// </summary>
        public void LockHandshakingTimerEventHandler(object state)
        {
            // After the state has been cleared, by this handler or by a switch-off, later ticks
            // send nothing.
            if (m_LockHandshaking != 0)
            {
                // The cycle counter, reset to 0 when the handshake is switched on, picks the first
                // step.
                if (m_LockHandshakingTimerCycle == 0)
                {
                    m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_MESSAGE, 0xa0, 0x42, m_MonProcID, errorCode, (byte)2, m_LockHandshakingCanAddress);
                    m_LockHandshakingTimerCycle = 1;
                }
                else
                {
                    // The timer stays armed but has no further effect, because the check above now
                    // fails.
                    m_LockHandshaking = 0;
                    m_CSBase.Can29Answer(MTBSimBaseCan29.MSGTYPE_MESSAGE, 0xa0, 0x42, m_MonProcID, errorCode, m_LockHandshaking, m_LockHandshakingCanAddress);
                }
            }
        }
        #endregion
    }
}
