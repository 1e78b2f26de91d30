/*
 * Simulates an autofocus unit on a CAN29 bus. ProcessCommand accepts only command number 0xB3,
 * picks a handler by sub-command number and command class, updates the simulated state, and
 * replies through the owning MTBSimBaseCan29. Stabilize runs one focus cycle: it queries the node
 * at 0x19, publishes status, sends a relative focus move built from GetDelta plus any pending
 * offset change, then publishes a fresh signal quality. While control is switched on, a
 * System.Timers.Timer repeats Stabilize on its own thread, so cycles can overlap command handling;
 * m_Stop and m_AutofocusCycleFinished let sub-command 10 cut a running cycle short. Spontaneous
 * class-7 messages go out only while node 0x10 or 0x11 is registered as a monitor, and
 * StartSimulation must run before FocusActualPosition can return anything but 0.
 */
using System;
using System.Timers;
using System.Threading;
using System.Xml;
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// One autofocus command handler plugged into an MTBSimBaseCan29 device as a CAN29 component.
    /// It claims a message by returning true from ProcessCommand.
    /// </summary>
    public class MTBSimDeviceAutoFocusCommands : IMTBSimCan29Component
    {
        /// <summary>
        /// Owning simulated device. It sends answers and outgoing commands for this component and
        /// lists the other simulated devices that StartSimulation searches.
        /// </summary>
        private MTBSimBaseCan29 m_CSBase;

        /// <summary>
        /// Always 0. It is placed first in most answer payloads.
        /// </summary>
        private byte m_CanID;

        /// <summary>
        /// The only command number ProcessCommand handles, 0xB3. Spontaneous messages raised from
        /// Stabilize and SetPeriod also carry it.
        /// </summary>
        private short m_CmdNr;

        /// <summary>
        /// Zero means unlocked. Sub-commands 1 to 4 are refused with ERR_DEVICE_LOCKED when this is
        /// nonzero, and their mirrors 129 to 132 are refused with ERR_DEVICE_NOT_LOCKED when it is
        /// zero. Only sub-command 17 changes it.
        /// </summary>
        private byte m_LockState;
        /// <summary>
        /// Per-node registration counts, indexed by the node byte, so all 256 values are valid
        /// indices. Sub-command 5 raises a count up to 0xFE, and sub-command 6 lowers it but not
        /// below 0. A nonzero entry at 0x10 or 0x11 gates every spontaneous class-7 message.
        /// </summary>
        private byte[] m_MonitoringNodes;

        /// <summary>
        /// Bit flags that are cast to ushort when status is answered under sub-command 16 and
        /// published during stabilization.
        /// </summary>
        [Flags]
        private enum AutoFocusStatus : ushort
        {
            IsInitialized = 0x0001,
            HasStabilizerData = 0x0008,
            IsStabilizing = 0x0010,
            InitPosition = 0x0020
        };

        /// <summary>
        /// Starts as IsInitialized plus HasStabilizerData. Stabilize sets IsStabilizing, and
        /// InitPosition when called with init, only for the length of one cycle and clears both at
        /// its end.
        /// </summary>
        AutoFocusStatus m_status;

        /// <summary>
        /// Nonzero means continuous autofocus is on. Every place that changes it also sets
        /// m_timer.Enabled to match.
        /// </summary>
        private byte m_ControlOnOff;
        /// <summary>
        /// Last period set through SetPeriod. The timer interval becomes period times 100 ms when
        /// the period is above 20.
        /// </summary>
        private uint m_Period;


        /// <summary>
        /// Set to 0x0062 when the first query in Stabilize fails and reset to 0 when it succeeds.
        /// It is reported next to m_status.
        /// </summary>
        private ushort m_ErrorStatus;

        /// <summary>
        /// Error codes placed into ret, and thereby into the answer, when a command's lock
        /// requirement is not met or, for the last one, when no stabilizer data is flagged.
        /// </summary>
        private const short ERR_DEVICE_LOCKED = 0x4C14;
        private const short ERR_DEVICE_NOT_LOCKED = 0x4C23;
        private const short ERR_DEVICE_NO_STABILIZER_DATA = 0x0060;

        /// <summary>
        /// Echoed in the reply to sub-command 10.
        /// </summary>
        private byte m_FocusExclusiveMode;

        /// <summary>
        /// Fixed sequence of focus steps, one consumed per GetDelta call. It is used for the
        /// timer-driven cycles and for sub-commands 3 and 131.
        /// </summary>
        private int[] m_focusDeltas = { 100, 0, -50, -100, 20, 130, 0, -40, -60 };
        /// <summary>
        /// Index into m_focusDeltas, kept in range by the modulo in GetDelta.
        /// </summary>
        private int m_focusDeltaCounter;

        /// <summary>
        /// Drives periodic stabilization. Elapsed runs on a thread-pool thread, so Stabilize can
        /// run concurrently with command handling.
        /// </summary>
        private System.Timers.Timer m_timer;

        /// <summary>
        /// Counts sub-command 224 messages since the last move sent by Stabilize, which resets it
        /// to 0. The handler for 224 uses it to decide when to switch control off.
        /// </summary>
        private uint m_FocusMoves;

        /// <summary>
        /// Starts signaled, meaning no cycle is running. Stabilize resets it at its start and sets
        /// it at its normal end, and sub-command 10 waits on it.
        /// </summary>
        private System.Threading.ManualResetEvent m_AutofocusCycleFinished = new System.Threading.ManualResetEvent(true);

        /// <summary>
        /// 0x2 after sub-command 224 switched control off. Sub-commands 1, 129, 2 and 130 clear it,
        /// and a later 224 also clears it while control is still off.
        /// </summary>
        private byte m_SwitchReason;

        /// <summary>
        /// Reported in sub-command 20 and in every sub-3 stabilization message.
        /// </summary>
        private int m_PiezoFocusPosition;
        /// <summary>
        /// Cumulative focus offset that is answered and set under sub-command 14.
        /// </summary>
        private int m_FocusPositionOffset;
        /// <summary>
        /// Change of the offset that is not yet applied. Stabilize adds it to its move once and
        /// then zeroes it.
        /// </summary>
        private int m_FocusPositionOffsetDelta;
        /// <summary>
        /// Focus type set by sub-command 13. The value 2 is the only one that keeps a piezo
        /// objective name.
        /// </summary>
        private byte m_FocusType;
        /// <summary>
        /// Empty unless m_FocusType is 2 and the set command carried a string after the type byte.
        /// </summary>
        private string m_PiezoFocusObjective;
        /// <summary>
        /// Stays 0 until a Stabilize cycle completes without m_Stop. Each such cycle stores a
        /// random value from 40 to 89.
        /// </summary>
        private byte m_SignalQuality;
        private byte m_SpecimenType;
        private byte m_OperationMode;
        /// <summary>
        /// Objective name last set by sub-command 12. It starts empty.
        /// </summary>
        private string m_ActualObjective;

        /// <summary>
        /// Random source for the offset jumps of sub-commands 2 and 130 and for the signal quality.
        /// </summary>
        private Random m_rnd = new Random();

        /// <summary>
        /// Set by sub-command 10 for the duration of its wait. While it is true, Stabilize skips
        /// its flag updates, sleeps and move, and reports a stopped result instead of a new
        /// quality.
        /// </summary>
        private bool m_Stop;

        /// <summary>
        /// Nosepiece, focus axis and alternative focus stage that StartSimulation links from other
        /// devices. They stay null when no match is found, and only the two focus references are
        /// read here, by FocusActualPosition.
        /// </summary>
        private MTBSimPhxChanger m_Nosepiece;
        private MTBSimPhxAxis m_Focus;
        private MTBSimITKStageAxis m_FocusVarioA2;


        /// <summary>
        /// Stores the owner and sets every field to its idle value. Timer and monitoring state are
        /// ready before any command arrives, but the device links wait for StartSimulation.
        /// </summary>
        public MTBSimDeviceAutoFocusCommands(MTBSimBaseCan29 CSBase)
        {
            m_CSBase = CSBase;

            m_CanID = 0x00;
            m_CmdNr = 0xB3;

            m_LockState = 0;
            // Every node starts unregistered, so no spontaneous messages are sent until
            // sub-command 5 registers node 0x10 or 0x11.
            m_MonitoringNodes = new byte[256];
            for (int i = 0; i < m_MonitoringNodes.Length; i++)
                m_MonitoringNodes[i] = 0;

            m_status = AutoFocusStatus.IsInitialized | AutoFocusStatus.HasStabilizerData;
            m_ControlOnOff = 0;
            m_Period = 0;
            // A new System.Timers.Timer is disabled until m_timer.Enabled is set. The 2000 ms
            // default matches the fallback that SetPeriod uses for periods of 20 or less.
            m_timer = new System.Timers.Timer();
            m_timer.Elapsed += new ElapsedEventHandler(m_timer_Elapsed);
            m_timer.Interval = 2000;
            m_FocusMoves = 0;
            m_FocusExclusiveMode = 0x00;
            m_SignalQuality = 0x00;
            m_SpecimenType = 0x00;
            m_OperationMode = 0x00;

            m_PiezoFocusPosition = 0;
            m_FocusPositionOffset = 0;
            m_FocusPositionOffsetDelta = 0;
            m_FocusType = 0x00;
            m_PiezoFocusObjective = string.Empty;
            m_ActualObjective = string.Empty;

            m_Stop = false;
        }


        /// <summary>
        /// Does nothing. The lock state of this component comes only from sub-command 17.
        /// </summary>
        public virtual void LocksChanged(object locks)
        {
        }

        /// <summary>
        /// Closes the timer so no further Elapsed events start a Stabilize cycle.
        /// </summary>
        public virtual void Dispose()
        {
            m_timer.Close();
        }

        /// <summary>
        /// Ignores the configuration node, so this component has no XML-configurable settings.
        /// </summary>
        public virtual void InitFromXML(XmlNode node)
        {

        }

        /// <summary>
        /// Links the devices that FocusActualPosition reads. It searches every CAN29 device known
        /// to the owner, checking each by SimAddress and each component by type and CanID. Until
        /// this runs, the link fields are null.
        /// </summary>
        public virtual void StartSimulation()
        {
            foreach (IMTBSimDevice device in m_CSBase.AllSimDevices)
            {
                if ((device is MTBSimBaseCan29) == true)
                {
                    // Short hand for the devices we are sending commands to
                    MTBSimBaseCan29 simDev = (MTBSimBaseCan29)device;

                    // On the device at address 0x19, the changer with CanID 0x2 becomes
                    // m_Nosepiece and the axis with CanID 0xF becomes m_Focus.
                    if (simDev.SimPort.SimAddress == (short)0x19)
                    {
                        foreach (object comp in device.Components)
                        {
                            if (comp is MTBSimPhxChanger)
                            {
                                if (((MTBSimPhxChanger)comp).CanID == 0x2)
                                {
                                    m_Nosepiece = (MTBSimPhxChanger)comp;
                                }
                            }
                            else if (comp is MTBSimPhxAxis)
                            {
                                if (((MTBSimPhxAxis)comp).CanID == 0xF)
                                {
                                    m_Focus = (MTBSimPhxAxis)comp;
                                }
                            }
                        }
                    }

                    // On the device at address 0x0F, any MTBSimITKStageAxis is taken, and if
                    // several exist the last one enumerated wins.
                    if (simDev.SimPort.SimAddress == (short)0x0F)
                    {
                        foreach (object comp in device.Components)
                        {
                            if (comp is MTBSimITKStageAxis)
                            {
                                m_FocusVarioA2 = (MTBSimITKStageAxis)comp;
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Returns true when this component handled the message and false when the command number,
        /// sub-number or class does not match. Class 24 is GetValue and is answered with class 8;
        /// class 25 sets and is answered with class 9; class 27 sets without a reply. Set paths
        /// read dataBytes[1] without checking the length, so they need at least two data bytes, and
        /// the zero-length fallback for srcNode covers only that first read.
        /// </summary>
        public virtual bool ProcessCommand(short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID, byte[] dataBytes)
        {
            // The source node is the first data byte; with none it falls back to 0.
            byte srcNode = ((dataBytes != null && dataBytes.Length > 0) ? dataBytes[0] : (byte)0);

            // Error code carried in the answer; 0 means success. Calls to Stabilize overwrite it
            // with the cycle's result.
            short ret = 0;
            // check CmdClass: could be SetValue, GetValue or GetSetValue
            // check CmdNr in combination with SubCmdNr:
            if (CmdNr == m_CmdNr)
            {
                // Sub-numbers 129 to 132 repeat 1 to 4 but require the device to be locked. Number
                // 130 also runs Stabilize with init set.
                switch (cmdSubNr)
                {
                    // Recognized but not handled, so the method falls through to return false.
                    case 11:
                        break;
                    // Switches continuous autofocus on or off from dataBytes[1], with an optional
                    // period in bytes 2 to 5.
                    case 1:
                        if ((CmdClass == 27) || (CmdClass == 25))
                        {
                            // Execute SetValue Command
                            if (m_LockState > 0)
                                ret = ERR_DEVICE_LOCKED;
                            else
                            {
                                // Set actual value
                                if (dataBytes.Length >= 6)
                                {
                                    // The period is read only when at least six bytes are present,
                                    // so a two-byte message changes only the on/off state and
                                    // leaves the period alone.
                                    uint period = MTBTool.ConvertCan29ULong(dataBytes, 2);
                                    SetPeriod(period, procID);
                                }

                                // Monitors are told before the change is applied. They get the
                                // requested value with reason 0, also when the value is unchanged
                                // but a switch reason from sub-command 224 is still pending.
                                if ((m_ControlOnOff != dataBytes[1]) || (m_SwitchReason > 0))
                                {
                                    if ((m_MonitoringNodes[0x10] > 0) || (m_MonitoringNodes[0x11] > 0))
                                        m_CSBase.Can29Answer(7, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                                        m_CanID,
                                                                        dataBytes[1],
                                                                        (byte)0x00
                                                                    });
                                }

                                // Clears any pending switch reason, so a later sub-command 224 can
                                // switch control off again.
                                m_SwitchReason = 0;

                                // Nothing below runs when the requested state equals the current
                                // one, so the timer and stabilization are left untouched.
                                if (m_ControlOnOff != dataBytes[1])
                                {
                                    m_ControlOnOff = dataBytes[1];
                                    if (m_ControlOnOff > 0)
                                    {
                                        // On switching on, an outgoing command is sent to node
                                        // 0x19 before the first cycle. Stabilize then runs
                                        // synchronously, so the caller's answer comes only after
                                        // its sleeps and reads, and ret holds the cycle's result.
                                        m_CSBase.Can29Send(0x19, 0x1B, 0xA3, 0xE0, procID, (byte)0, new object[] { 
                                                            (byte)0x0F,
                                                            (byte)0x00
                                                        });

                                        // Immediately stabilize the focus once
                                        ret = Stabilize(0, (byte)procID, false);

                                        // Re-sets the flag after the first cycle, and the monitors
                                        // get the updated status under sub-number 16.
                                        m_status |= AutoFocusStatus.HasStabilizerData;
                                        if ((m_MonitoringNodes[0x10] > 0) || (m_MonitoringNodes[0x11] > 0))
                                            m_CSBase.Can29Answer(7, m_CmdNr, 16, procID, 0, new object[] { 
                                                                        (byte)0x00, 
                                                                        (ushort)m_status,
                                                                        (ushort)m_ErrorStatus
                                                             });
                                    }
                                    // The timer follows the new state. Switching off does not
                                    // interrupt a timer cycle that is already running.
                                    m_timer.Enabled = m_ControlOnOff > 0;
                                }
                            }

                            // Only class 25 gets a reply. It contains the state after the change,
                            // or the unchanged state when the lock check failed.
                            if (CmdClass == 25)
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                        m_CanID,
                                                        m_ControlOnOff,
                                                        m_Period 
                                                    });
                            return true;
                        }
                        else if (CmdClass == 24)
                        {
                            // Execute GetValue Command
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                    m_CanID, 
                                                    m_ControlOnOff,
                                                    m_Period
                                                });
                            return true;
                        }
                        break;
                    // Same as sub-command 1 except that the device must be locked.
                    case 129:
                        if ((CmdClass == 27) || (CmdClass == 25))
                        {
                            // Execute SetValue Command
                            if (m_LockState == 0)
                                ret = ERR_DEVICE_NOT_LOCKED;
                            else
                            {
                                // Set actual value
                                if (dataBytes.Length >= 6)
                                {
                                    uint period = MTBTool.ConvertCan29ULong(dataBytes, 2);
                                    SetPeriod(period, procID);
                                }

                                if ((m_ControlOnOff != dataBytes[1]) || (m_SwitchReason > 0))
                                {
                                    if ((m_MonitoringNodes[0x10] > 0) || (m_MonitoringNodes[0x11] > 0))
                                        m_CSBase.Can29Answer(7, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                                        m_CanID,
                                                                        dataBytes[1],
                                                                        (byte)0x00
                                                                    });
                                }

                                m_SwitchReason = 0;

                                if (m_ControlOnOff != dataBytes[1])
                                {
                                    m_ControlOnOff = dataBytes[1];
                                    if (m_ControlOnOff > 0)
                                    {
                                        m_CSBase.Can29Send(0x19, 0x1B, 0xA3, 0xE0, procID, (byte)0, new object[] { 
                                                            (byte)0x0F,
                                                            (byte)0x00
                                                        });

                                        // Immediately stabilize the focus once
                                        ret = Stabilize(0, (byte)procID, false);

                                        m_status |= AutoFocusStatus.HasStabilizerData;
                                        if ((m_MonitoringNodes[0x10] > 0) || (m_MonitoringNodes[0x11] > 0))
                                            m_CSBase.Can29Answer(7, m_CmdNr, 16, procID, 0, new object[] { 
                                                                        (byte)0x00, 
                                                                        (ushort)m_status,
                                                                        (ushort)m_ErrorStatus
                                                             });
                                    }
                                    m_timer.Enabled = m_ControlOnOff > 0;
                                }
                            }

                            if (CmdClass == 25)
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                        m_CanID,
                                                        m_ControlOnOff,
                                                        m_Period 
                                                    });
                            return true;
                        }
                        break;
                    // Simulates a focus offset jump followed by one stabilization. Next(6000)
                    // returns 0 to 5999, so the delta ranges from -3000 to 2999; for example, 4500
                    // gives 1500, which is added to m_FocusPositionOffset.
                    case 2:
                        if ((CmdClass == 27) || (CmdClass == 25))
                        {
                            if (m_LockState > 0)
                                ret = ERR_DEVICE_LOCKED;
                            else
                            {
                                // Generate a new focus position offset
                                m_FocusPositionOffsetDelta = m_rnd.Next(6000) - 3000;
                                m_FocusPositionOffset += m_FocusPositionOffsetDelta;

                                // With focusDelta 0, the move sent by Stabilize equals the new
                                // offset delta alone, here 1500, and the delta is then zeroed.
                                ret = Stabilize(0, (byte)procID, false);

                                // The new offset is published under sub-number 14, the same number
                                // used for setting the offset directly.
                                if ((m_MonitoringNodes[0x10] > 0) || (m_MonitoringNodes[0x11] > 0))
                                    m_CSBase.Can29Answer(7, CmdNr, 14, procID, ret, new object[] { 
                                                                        m_CanID, 
                                                                        m_FocusPositionOffset
                                                                    });
                                m_SwitchReason = 0;
                            }
                            if (CmdClass == 25)
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                        m_CanID 
                                                    });
                            return true;
                        }
                        break;
                    // Same as sub-command 2 but requires the lock, and Stabilize sets InitPosition
                    // during the cycle.
                    case 130:
                        if ((CmdClass == 27) || (CmdClass == 25))
                        {
                            if (m_LockState == 0)
                                ret = ERR_DEVICE_NOT_LOCKED;
                            else
                            {
                                // Generate a new focus position offset
                                m_FocusPositionOffsetDelta = m_rnd.Next(6000) - 3000;
                                m_FocusPositionOffset += m_FocusPositionOffsetDelta;

                                ret = Stabilize(0, (byte)procID, true);

                                if ((m_MonitoringNodes[0x10] > 0) || (m_MonitoringNodes[0x11] > 0))
                                    m_CSBase.Can29Answer(7, CmdNr, 14, procID, ret, new object[] { 
                                                                        m_CanID, 
                                                                        m_FocusPositionOffset
                                                                    });
                                m_SwitchReason = 0;
                            }

                            if (CmdClass == 25)
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                        m_CanID 
                                                    });
                            return true;
                        }
                        break;
                    // Runs one stabilization with the next step from m_focusDeltas, plus any
                    // pending offset delta.
                    case 3:
                        if ((CmdClass == 27) || (CmdClass == 25))
                        {
                            if (m_LockState > 0)
                                ret = ERR_DEVICE_LOCKED;
                            else
                            {
                                ret = Stabilize(GetDelta(), (byte)procID, false);
                            }

                            if (CmdClass == 25)
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                        m_CanID 
                                                    });
                            return true;
                        }
                        break;
                    // Same as sub-command 3 but requires the lock.
                    case 131:
                        if ((CmdClass == 27) || (CmdClass == 25))
                        {
                            if (m_LockState == 0)
                                ret = ERR_DEVICE_NOT_LOCKED;
                            else
                            {
                                ret = Stabilize(GetDelta(), (byte)procID, false);
                            }

                            if (CmdClass == 25)
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                        m_CanID 
                                                    });
                            return true;
                        }
                        break;
                    // Sets the period from bytes 1 to 4. Unlike sub-command 1, this path does not
                    // check the length first.
                    case 4:
                        if ((CmdClass == 27) || (CmdClass == 25))
                        {
                            // Execute SetValue Command
                            if (m_LockState > 0)
                                ret = ERR_DEVICE_LOCKED;
                            else
                            {
                                uint period = MTBTool.ConvertCan29ULong(dataBytes, 1);
                                SetPeriod(period, procID);
                            }

                            if (CmdClass == 25)
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                        m_CanID, 
                                                        m_Period 
                                                    });

                            return true;
                        }
                        else if (CmdClass == 24)
                        {
                            // Execute GetValue Command
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                    m_CanID, 
                                                    m_Period
                                                });
                            return true;
                        }
                        break;
                    // Same as sub-command 4 but requires the lock.
                    case 132:
                        if ((CmdClass == 27) || (CmdClass == 25))
                        {
                            // Execute SetValue Command
                            if (m_LockState == 0)
                                ret = ERR_DEVICE_NOT_LOCKED;
                            else
                            {
                                uint period = MTBTool.ConvertCan29ULong(dataBytes, 1);
                                SetPeriod(period, procID);
                            }

                            if (CmdClass == 25)
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                        m_CanID, 
                                                        m_Period 
                                                    });

                            return true;
                        }
                        break;
                    // Registers dataBytes[1] as a monitoring node. Registration is counted, so a
                    // node registered twice needs two sub-command 6 messages before it stops
                    // counting as a monitor.
                    case 5:
                        if ((CmdClass == 27) || (CmdClass == 25))
                        {
                            byte node = dataBytes[1];
                            // The cap of 0xFE keeps the byte counter from wrapping back to 0.
                            if (m_MonitoringNodes[node] < 0xFE)
                                m_MonitoringNodes[node]++;

                            if (CmdClass == 25)
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                        srcNode, 
                                                        node
                                                    });

                            return true;
                        }
                        else if (CmdClass == 21)
                        {
                            // For class 21, the registered nodes are listed. The count is used to
                            // mark every answer but the last with class 5 and the last with class
                            // 9. For example, with only nodes 0x10 and 0x11 registered, 0x10 is
                            // sent with class 5, count drops to 1, and 0x11 is sent with class 9.
                            int count = 0;
                            // Execute GetValue Command
                            foreach (byte b in m_MonitoringNodes)
                            {
                                if (b > 0x00)
                                    count++;
                            }

                            // When nothing is registered, a single class-9 answer carries node 0.
                            if (count == 0)
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                        srcNode, 
                                                        (byte)0x00
                                                    });
                            else
                            {
                                // Walks node numbers 0 to 254 in ascending order.
                                for (byte node = 0; node < 0xFF; node++)
                                {
                                    if (m_MonitoringNodes[node] > 0x00)
                                    {
                                        m_CSBase.Can29Answer((short)(count > 1 ? 5 : 9), CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                        srcNode, 
                                                        node
                                                    });

                                        count--;
                                    }
                                }
                            }
                        }
                        break;
                    // Unregisters one count of dataBytes[1]. It answers normally even if the node
                    // was not registered.
                    case 6:
                        if ((CmdClass == 27) || (CmdClass == 25))
                        {
                            byte node = dataBytes[1];
                            if (m_MonitoringNodes[node] > 0)
                                m_MonitoringNodes[node]--;

                            if (CmdClass == 25)
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                        srcNode, 
                                                        node
                                                    });

                            return true;
                        }
                        break;
                    // The signal quality is sent even when the error code is set; the error only
                    // rides along in ret.
                    case 7:
                        if (CmdClass == 24)
                        {
                            // If stabilizer data not stored
                            if ((m_status & AutoFocusStatus.HasStabilizerData) == 0)
                                ret = ERR_DEVICE_NO_STABILIZER_DATA;
                            // Execute GetValue Command
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                    srcNode, 
                                                    m_SignalQuality
                                                });
                            return true;
                        }
                        break;
                    // Simulated action. It blocks the caller's thread for 500 ms, then replies
                    // with the fixed value 100.
                    case 8:
                        // Execute ActionCommand
                        if (CmdClass == 25)
                        {
                            System.Threading.Thread.Sleep(500);

                            m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                    srcNode, 
                                                    (short)100 
                                                });
                            return true;
                        }
                        break;
                    // Answers a fixed float value.
                    case 9:
                        if (CmdClass == 24)
                        {
                            float value = 456.7f;
                            // Execute GetValue Command
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                    srcNode, 
                                                    value
                                                });
                            return true;
                        }
                        break;
                    // Interrupts autofocus. m_Stop makes a running Stabilize skip its remaining
                    // work, control is switched off and the timer is stopped, and monitors see the
                    // switch-off under sub-number 1 with reason 0.
                    case 10:
                        if ((CmdClass == 27) || (CmdClass == 25))
                        {
                            m_Stop = true;
                            // When exclusive mode is entered the AF is switched off
                            if (m_ControlOnOff != 0x00)
                            {
                                m_ControlOnOff = 0x00;
                                m_timer.Enabled = false;

                                if ((m_MonitoringNodes[0x10] > 0) || (m_MonitoringNodes[0x11] > 0))
                                    m_CSBase.Can29Answer(7, CmdNr, 1, procID, ret, new object[] { 
                                                                        m_CanID,
                                                                        m_ControlOnOff,
                                                                        (byte)0x00
                                                                    });
                            }
                            // Waits up to 2000 ms for a running cycle to reach its end. When no
                            // cycle is running, the event is already signaled and the wait returns
                            // at once. m_Stop is cleared after the wait, so cycles started later
                            // run normally.
                            m_AutofocusCycleFinished.WaitOne(2000);
                            m_Stop = false;

                            // Execute SetValue Command
                            if (CmdClass == 25)
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                        m_CanID,
                                                        m_FocusExclusiveMode
                                                    });
                            return true;
                        }
                        break;
                    // Sets the objective name from the string in the data starting at byte 1.
                    // Monitors are notified only when the name differs.
                    case 12:
                        if ((CmdClass == 27) || (CmdClass == 25))
                        {
                            // Execute SetValue Command
                            string objective = MTBTool.ConvertCan29String(dataBytes, 1);

                            if (objective != m_ActualObjective)
                            {
                                m_ActualObjective = objective;
                                if ((m_MonitoringNodes[0x10] > 0) || (m_MonitoringNodes[0x11] > 0))
                                    m_CSBase.Can29Answer(7, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                                        m_CanID, 
                                                                        m_ActualObjective
                                                                    });
                            }

                            if (CmdClass == 25)
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                        m_CanID,
                                                        m_ActualObjective
                                                    });
                            return true;
                        }
                        else if (CmdClass == 24)
                        {
                            // Execute GetValue Command
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                    m_CanID, 
                                                    m_ActualObjective
                                                });
                            return true;
                        }
                        break;
                    // Sets the focus type from dataBytes[1]. Everything, including the piezo
                    // objective string, is updated only when the type changes, so resending type 2
                    // with another name leaves the stored name unchanged.
                    case 13:
                        if ((CmdClass == 27) || (CmdClass == 25))
                        {
                            // Execute SetValue Command
                            byte type = dataBytes[1];
                            if (type != m_FocusType)
                            {
                                m_FocusType = type;
                                if (m_FocusType == 2 && dataBytes.Length > 2)
                                    m_PiezoFocusObjective = MTBTool.ConvertCan29String(dataBytes, 2);
                                else
                                    m_PiezoFocusObjective = string.Empty;

                                if ((m_MonitoringNodes[0x10] > 0) || (m_MonitoringNodes[0x11] > 0))
                                    m_CSBase.Can29Answer(7, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                                        m_CanID, 
                                                                        m_FocusType,
                                                                        m_PiezoFocusObjective,
                                                                    });
                            }

                            if (CmdClass == 25)
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                        m_CanID, 
                                                        m_FocusType,
                                                        m_PiezoFocusObjective,
                                                    });
                            return true;
                        }
                        else if (CmdClass == 24)
                        {
                            // Execute GetValue Command
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                    m_CanID, 
                                                    m_FocusType,
                                                    m_PiezoFocusObjective
                                                });
                            return true;
                        }
                        break;
                    // Sets the offset directly. The difference from the old offset is kept as the
                    // pending delta. For example, going from 1000 to 1500 stores 500, which the
                    // next Stabilize adds to its move.
                    case 14:
                        if ((CmdClass == 27) || (CmdClass == 25))
                        {
                            // Execute SetValue Command
                            int focusPosition = MTBTool.ConvertCan29Long(dataBytes, 1);
                            if (focusPosition != m_FocusPositionOffset)
                            {
                                m_FocusPositionOffsetDelta = focusPosition - m_FocusPositionOffset;
                                m_FocusPositionOffset = focusPosition;
                                if ((m_MonitoringNodes[0x10] > 0) || (m_MonitoringNodes[0x11] > 0))
                                    m_CSBase.Can29Answer(7, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                                        m_CanID, 
                                                                        m_FocusPositionOffset,
                                                                    });
                            }

                            if (CmdClass == 25)
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                        m_CanID, 
                                                        m_FocusPositionOffset
                                                    });
                            return true;
                        }
                        else if (CmdClass == 24)
                        {
                            // Execute GetValue Command
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                    m_CanID, 
                                                    m_FocusPositionOffset
                                                });
                            return true;
                        }
                        break;
                    // Simulated action that blocks for 500 ms and replies with the current offset.
                    case 15:
                        if ((CmdClass == 27) || (CmdClass == 25))
                        {
                            // Execute ActionCommand
                            System.Threading.Thread.Sleep(500);
                            if (CmdClass == 25)
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                        m_CanID, 
                                                        m_FocusPositionOffset
                                                    });
                            return true;
                        }
                        break;
                    // Answers the status flags and the error status from the last Stabilize cycle.
                    case 16:
                        if ((CmdClass == 24))
                        {
                            // Execute GetValue Command
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                    srcNode, 
                                                    (ushort)m_status,
                                                    m_ErrorStatus
                                                });
                            return true;
                        }
                        break;
                    // The only handler that changes m_LockState, and with it which of the mirrored
                    // sub-commands are accepted.
                    case 17:
                        if ((CmdClass == 27) || (CmdClass == 25))
                        {
                            // Execute SetValue Command
                            if (m_LockState != dataBytes[1])
                            {
                                m_LockState = dataBytes[1];
                                if ((m_MonitoringNodes[0x10] > 0) || (m_MonitoringNodes[0x11] > 0))
                                    m_CSBase.Can29Answer(7, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                                        m_CanID, 
                                                                        m_LockState
                                                                    });
                            }

                            if (CmdClass == 25)
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                        m_CanID, 
                                                        m_LockState
                                                    });
                            return true;
                        }
                        else if (CmdClass == 24)
                        {
                            // Execute GetValue Command
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                    m_CanID, 
                                                    m_LockState
                                                });
                            return true;
                        }
                        break;
                    // Answers fixed values only, including 600 cast to ushort.
                    case 18:
                        if (CmdClass == 24)
                        {
                            float value = 600;

                            // Execute GetValue Command
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                    srcNode, 
                                                    (short)200, 
                                                    (short)800, 
                                                    (ushort)value, 
                                                    (float)20.0
                                                });
                            return true;
                        }
                        break;
                    // Answers fixed values only.
                    case 19:
                        if (CmdClass == 24)
                        {
                            // Execute GetValue Command
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                    srcNode, 
                                                    (byte)0x0B, 
                                                    (ushort)2222
                                                });
                            return true;
                        }
                        break;
                    // Answers the stored piezo focus position.
                    case 20:
                        if (CmdClass == 24)
                        {
                            // Execute GetValue Command
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                    srcNode, 
                                                    m_PiezoFocusPosition
                                                });
                            return true;
                        }
                        break;
                    // Stores the specimen type. Monitors are notified only when the value changes.
                    case 21:
                        if ((CmdClass == 27) || (CmdClass == 25))
                        {
                            // Execute SetValue Command
                            byte specimenType = dataBytes[1];
                            if (specimenType != m_SpecimenType)
                            {
                                m_SpecimenType = specimenType;
                                if ((m_MonitoringNodes[0x10] > 0) || (m_MonitoringNodes[0x11] > 0))
                                    m_CSBase.Can29Answer(7, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                                        m_CanID, 
                                                                        m_SpecimenType,
                                                                    });
                            }

                            if (CmdClass == 25)
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                        m_CanID, 
                                                        m_SpecimenType,
                                                    });
                            return true;
                        }
                        else if (CmdClass == 24)
                        {
                            // Execute GetValue Command
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                    m_CanID, 
                                                    m_SpecimenType
                                                });
                            return true;
                        }
                        break;
                    // Stores the operation mode. Monitors are notified only when the value
                    // changes.
                    case 22:
                        if ((CmdClass == 27) || (CmdClass == 25))
                        {
                            // Execute SetValue Command
                            byte operationMode = dataBytes[1];
                            if (operationMode != m_OperationMode)
                            {
                                m_OperationMode = operationMode;
                                if ((m_MonitoringNodes[0x10] > 0) || (m_MonitoringNodes[0x11] > 0))
                                    m_CSBase.Can29Answer(7, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                                        m_CanID, 
                                                                        m_OperationMode,
                                                                    });
                            }

                            if (CmdClass == 25)
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                        m_CanID, 
                                                        m_OperationMode,
                                                    });
                            return true;
                        }
                        else if (CmdClass == 24)
                        {
                            // Execute GetValue Command
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                    m_CanID, 
                                                    m_OperationMode
                                                });
                            return true;
                        }
                        break;
                    // Simulated action that blocks for 500 ms and replies with the current offset.
                    case 23:
                        if ((CmdClass == 27) || (CmdClass == 25))
                        {
                            System.Threading.Thread.Sleep(500);

                            // Execute ActionCommand
                            if (CmdClass == 25)
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                        m_CanID,
                                                        m_FocusPositionOffset
                                                    });
                            return true;
                        }
                        break;
                    // Same as sub-command 23 but blocks for only 20 ms.
                    case 24:
                        if ((CmdClass == 27) || (CmdClass == 25))
                        {
                            System.Threading.Thread.Sleep(20);

                            // Execute ActionCommand
                            if (CmdClass == 25)
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ret, new object[] { 
                                                        m_CanID, 
                                                        m_FocusPositionOffset
                                                    });
                            return true;
                        }
                        break;
                    // Class 7 messages with sub-number 224 are counted as focus movements. Since
                    // Stabilize resets the count, one movement after its move is tolerated; the
                    // second switches control off with reason 0x2. For example, after a cycle the
                    // first 224 makes the count 1 and nothing changes, and the next makes it 2 and
                    // stops the timer.
                    case 224:
                        if (CmdClass == 0x07)
                        {
                            m_FocusMoves++;
                            if ((m_ControlOnOff > 0) && (m_FocusMoves > 1) && (m_SwitchReason == 0))
                            {
                                m_ControlOnOff = 0x00;
                                m_timer.Enabled = false;

                                m_SwitchReason = 0x2;

                                if ((m_MonitoringNodes[0x10] > 0) || (m_MonitoringNodes[0x11] > 0))
                                    m_CSBase.Can29Answer(7, m_CmdNr, 1, procID, ret, new object[] { 
                                                                        m_CanID, 
                                                                        m_ControlOnOff,
                                                                        m_SwitchReason
                                                                    });
                            }
                            else if ((m_ControlOnOff == 0x00) && (m_SwitchReason == 0x2))
                            {
                                m_SwitchReason = 0x0;

                                if ((m_MonitoringNodes[0x10] > 0) || (m_MonitoringNodes[0x11] > 0))
                                    m_CSBase.Can29Answer(7, m_CmdNr, 1, procID, ret, new object[] { 
                                                                        m_CanID, 
                                                                        m_ControlOnOff,
                                                                        m_SwitchReason
                                                                    });
                            }
                            // Claims the message even when neither branch changed anything.
                            return true;
                        }
                        break;
                }
            }
            return false;
        }


        /// <summary>
        /// Increments before reading, so the sequence starts at index 1: 0, -50, -100, 20, 130, 0,
        /// -40, -60, then 100 at index 0, and repeats.
        /// </summary>
        private int GetDelta()
        {
            m_focusDeltaCounter++;
            m_focusDeltaCounter %= m_focusDeltas.Length;
            return m_focusDeltas[m_focusDeltaCounter];
        }

        /// <summary>
        /// Runs one timer-driven cycle with the next table step and the fixed procID 0x63. Its
        /// return value is discarded.
        /// </summary>
        private void m_timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Stabilize(GetDelta(), 0x63, false);
        }

        /// <summary>
        /// Runs one simulated stabilization and returns 0, or m_ErrorStatus when the first query
        /// fails. Status goes to monitors as sub-number 16 and results as sub-number 3, and a move
        /// is sent to node 0x19 unless m_Stop is set. The sleeps (600 ms and 200 ms) and the two
        /// reads with 1000 ms timeouts can hold the calling thread for well over a second.
        /// </summary>
        private short Stabilize(int focusDelta, byte procID, bool init)
        {
            // From here until Set at the end, sub-command 10 waiting on this event blocks.
            m_AutofocusCycleFinished.Reset();

            byte[] readData;
            // The cycle fails when the read returns false or the reply has more than nine bytes.
            if (m_CSBase.Can29SendRead(out readData, 1000, 0x19, 0x19, 0xA0, (byte)0xE2, procID, 0x00, new object[] { (byte)0x00, 0x0000, 32768 }) == false || readData.Length > 9)
            {
                // On failure, 0x0062 is published in the status and a sub-3 message with byte 1
                // set to 1 and signal quality 0 is sent, and the cycle ends without a move.
                m_ErrorStatus = 0x0062;

                if ((m_MonitoringNodes[0x10] > 0) || (m_MonitoringNodes[0x11] > 0))
                {
                    m_CSBase.Can29Answer(7, m_CmdNr, 16, procID, 0, new object[] { 
                                                        (byte)0x00, 
                                                        (ushort)m_status,
                                                        (ushort)m_ErrorStatus
                    });

                    m_CSBase.Can29Answer(7, m_CmdNr, 0x03, procID, (short)m_ErrorStatus, new object[] { 
                                                        (byte)0x00,
                                                        (byte)0x01,
                                                        (byte)0x00, // SignalQuality
                                                        FocusActualPosition,
                                                        m_PiezoFocusPosition // PiezoFocusPosition
                                                    });
                }

                // The error code becomes ret in the calling command handler, or is discarded when
                // the timer called.
                return (short)m_ErrorStatus;
            }
            m_ErrorStatus = 0;

            // The busy flags are raised only when no stop is requested, so a cycle started under
            // m_Stop never reports itself as stabilizing.
            if (m_Stop == false)
            {
                m_status |= AutoFocusStatus.IsStabilizing;
                if (init)
                    m_status |= AutoFocusStatus.InitPosition;
            }

            if (m_Stop == false)
            {
                if ((m_MonitoringNodes[0x10] > 0) || (m_MonitoringNodes[0x11] > 0))
                    m_CSBase.Can29Answer(7, m_CmdNr, 16, procID, 0, new object[] { 
                                                        (byte)0x00, 
                                                        (ushort)m_status,
                                                        (ushort)m_ErrorStatus
                    });
            }

            if (m_Stop == false)
            {
                // Simulated measuring time before the move.
                System.Threading.Thread.Sleep(600);
            }

            // The move is the sum of the step and the pending offset delta. For example, a step of
            // -50 with a pending delta of 1500 sends 1450.
            if (m_Stop == false)
            {
                // Send stabilize command
                m_CSBase.Can29Send(0x19, 0x1B, 0xA3, 0x12, procID, (byte)0, new object[] { 
                                                        (byte)0x0F,
                                                        (byte)0x00,
                                                        (int)((double)focusDelta + (double)m_FocusPositionOffsetDelta)
                                                    });
                // The delta is cleared so it is applied only once, and m_FocusMoves is reset so
                // the next sub-command 224 is the tolerated one.
                m_FocusPositionOffsetDelta = 0;

                m_FocusMoves = 0;
            }

            if (m_Stop == false)
            {
                System.Threading.Thread.Sleep(200);
            }

            // This second query runs even when stopped, and its reply is not inspected.
            m_CSBase.Can29SendRead(out readData, 1000, 0x19, 0x19, 0xA0, (byte)0xE3, procID, 0x00, new object[] { (byte)0x00, 0x0000, 32768 });

            // NextDouble returns a value in [0, 1), so the quality lies in [40, 90) and the byte
            // cast truncates it to 40 through 89.
            if (m_Stop == false)
            {
                // Store new signal quality
                m_SignalQuality = (byte)((double)40 + ((double)50) * m_rnd.NextDouble());
                if ((m_MonitoringNodes[0x10] > 0) || (m_MonitoringNodes[0x11] > 0))
                    m_CSBase.Can29Answer(7, m_CmdNr, 0x03, procID, 0, new object[] { 
                                                        (byte)0x00, 
                                                        (byte)0x00, 
                                                        m_SignalQuality,
                                                        FocusActualPosition,
                                                        m_PiezoFocusPosition
                    });
            }
            else
            {
                // When stopped, monitors get byte 1 set to 4 and the previous signal quality
                // instead of a new one.
                if ((m_MonitoringNodes[0x10] > 0) || (m_MonitoringNodes[0x11] > 0))
                    m_CSBase.Can29Answer(7, m_CmdNr, 0x03, procID, 0, new object[] { 
                                                        (byte)0x00, 
                                                        (byte)0x04, 
                                                        m_SignalQuality,
                                                        FocusActualPosition,
                                                        m_PiezoFocusPosition
                    });
            }

            // Clears each flag with a mask. For IsStabilizing (0x0010) the mask is 0xFFFF - 0x0010
            // = 0xFFEF, which leaves the other bits intact.
            m_status &= (AutoFocusStatus)(0xFFFF - (ushort)AutoFocusStatus.IsStabilizing);
            m_status &= (AutoFocusStatus)(0xFFFF - (ushort)AutoFocusStatus.InitPosition);
            if ((m_MonitoringNodes[0x10] > 0) || (m_MonitoringNodes[0x11] > 0))
                m_CSBase.Can29Answer(7, m_CmdNr, 16, procID, 0, new object[] { 
                                                        (byte)0x00, 
                                                        (ushort)m_status,
                                                        (ushort)m_ErrorStatus
                    });

            // Signals the end of the cycle, so a pending sub-command 10 wait returns.
            m_AutofocusCycleFinished.Set();

            return 0; // No Error
        }

        /// <summary>
        /// Reads the linked focus axis when present, otherwise the linked stage axis, otherwise 0.
        /// The links are set by StartSimulation.
        /// </summary>
        private int FocusActualPosition
        {
            get
            {
                if (m_Focus != null)
                    return m_Focus.ActualPosition;
                if (m_FocusVarioA2 != null)
                    return m_FocusVarioA2.ActualPosition;
                return 0;
            }
        }

        /// <summary>
        /// Acts only on a changed period: it stores the value, notifies monitors under sub-number 4
        /// and recomputes the timer interval.
        /// </summary>
        private void SetPeriod(uint period, short procID)
        {
            if (period != m_Period)
            {
                m_Period = period;
                // Spontan Answer is only sent if it is set to a value > 0
                if ((m_MonitoringNodes[0x10] > 0) || (m_MonitoringNodes[0x11] > 0))
                    m_CSBase.Can29Answer(7, m_CmdNr, 4, procID, 0, new object[] { 
                                                                    m_CanID, 
                                                                    m_Period
                                                                });

                // Periods above 20 are scaled to milliseconds by 100, so 50 gives 5000 ms.
                // Anything from 0 to 20 falls back to 2000 ms.
                if (m_Period > 20)
                    m_timer.Interval = (double)(m_Period * 100);
                else
                    m_timer.Interval = 2000; // 2 Sek.
            }
        }

    }
}
