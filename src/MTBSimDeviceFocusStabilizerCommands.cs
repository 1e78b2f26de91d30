/*
 * Simulates a focus stabilizer node on the CAN29 bus. ProcessCommand claims only command number
 * 0xb3 and dispatches on the sub number; every path that reads or changes state runs under
 * m_StateLock. The periodic timer calls Stabilize under the same lock, so a cycle never overlaps a
 * command. Stabilize queries the focus node, sends a move by a delta taken from a fixed cycle, and
 * records the running deviation. Changes are announced as class 7 notifications, but only while
 * node 0x10 or 0x11 has a monitoring subscription; class 25 commands are answered with class 9,
 * class 24 reads with class 8, and class 27 commands get no direct answer.
 */
using System;
using System.Linq;
using System.Xml;
using System.Timers;
using System.Threading;
using System.Globalization;
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.Simulation
{
  /// <summary>
  /// Holds one simulated stabilizer's state. Sub numbers 1, 2, 3, 4 and 10 are accepted only while
  /// unlocked; 129, 130, 131, 132 and 138 repeat them and are accepted only while locked.
  /// </summary>
  public class MTBSimDeviceFocusStabilizerCommands : IMTBSimCan29Component
  {
    #region member variables

    /// <summary>
    /// Bus access used for every answer, send and send-and-read; it is not owned here and is not
    /// disposed.
    /// </summary>
    private MTBSimBaseCan29 m_CSBase;
    private byte m_CanID;
    private short m_CmdNr;
    /// <summary>
    /// Zero means unlocked; any other value makes the unlocked sub numbers fail with
    /// ERR_DEVICE_LOCKED and enables the locked ones.
    /// </summary>
    private byte m_LockState;
    /// <summary>
    /// Subscription count per node number. A notification goes out only if entry 0x10 or 0x11 is
    /// above zero.
    /// </summary>
    private byte[] m_MonitoringNodes;
    /// <summary>
    /// Bit flags reported by sub number 16 and in every status notification; it starts with only
    /// IsInitialized set.
    /// </summary>
    private FocusStabilizerStatus m_status;
    /// <summary>
    /// Non-zero means the stabilizer is switched on; the timer is enabled to match whenever this
    /// value changes through sub number 1 or 129.
    /// </summary>
    private byte m_ControlOnOff;
    /// <summary>
    /// Cycle time in seconds. The timer interval derived from it never falls below 2 seconds.
    /// </summary>
    private uint m_Period;
    /// <summary>
    /// 1 after a failed focus status query in Stabilize and 0 after a successful one; it is sent
    /// next to m_status.
    /// </summary>
    private ushort m_ErrorStatus;
    /// <summary>
    /// Length of m_Data. Zero means no stabilizer data has been saved yet, which also makes
    /// switching on run an init cycle.
    /// </summary>
    private byte m_DataLength;
    private byte[] m_Data;
    /// <summary>
    /// Running sum of the deltas applied by non-init cycles; an init cycle sets it back to 0.
    /// </summary>
    private int m_Deviation;
    private byte m_FocusExclusiveMode;

    /// <summary>
    /// Cycle of simulated z corrections that GetDelta walks through, wrapping after the last entry.
    /// </summary>
    private int[] m_focusDeltas = { 100, 0, -50, -100, 20, 130, 0, -40, -60 };
    private int m_focusDeltaCounter;
    private System.Timers.Timer m_timer;
    /// <summary>
    /// Focus move events seen since Stabilize last sent its own move; sub number 224 uses it to
    /// notice moves that did not come from the stabilizer.
    /// </summary>
    private uint m_FocusMoves;
    /// <summary>
    /// Set to 2 when a foreign focus move switched the stabilizer off; it is reported in the on/off
    /// notification and cleared by the next on/off or save command.
    /// </summary>
    private byte m_SwitchReason;
    /// <summary>
    /// Shared by ProcessCommand and the timer handler so a stabilizer cycle and a command never
    /// change the state at the same time.
    /// </summary>
    private readonly object m_StateLock = new object();

    private const short ERR_DEVICE_LOCKED = 19476;
    private const short ERR_DEVICE_NOT_LOCKED = 19491;
    private const short ERR_DEVICE_NO_STABILIZER_DATA = 96;

    #endregion member variables

    /// <summary>
    /// Sets the defaults. The timer is created with a 2 second interval but stays disabled until
    /// the stabilizer is switched on; m_Data stays null and m_DataLength 0 until data is saved.
    /// </summary>
    public MTBSimDeviceFocusStabilizerCommands(MTBSimBaseCan29 CSBase)
    {
      m_CSBase = CSBase;
      m_CanID = 0;                      // default simulated CAN node number
      m_CmdNr = 0xb3;                   // default simulated CAN command
      m_LockState = 0;                  // default simulated lock state
      // 256 entries so every byte node number from a command is a valid index.
      m_MonitoringNodes = new byte[256];
      for (int i = 0; i < m_MonitoringNodes.Length; i++)
      {
        m_MonitoringNodes[i] = 0;
      }
      m_status = FocusStabilizerStatus.IsInitialized;
      m_ControlOnOff = 0;
      m_Period = 0;
      m_timer = new System.Timers.Timer();
      // The handler is attached once here; enabling and disabling the timer is all later code
      // does.
      m_timer.Elapsed += new ElapsedEventHandler(m_timer_Elapsed);
      m_timer.Interval = 2 * 1000;
      m_FocusMoves = 0;
      m_Deviation = 0;
      m_FocusExclusiveMode = 0;
    }

    /// <summary>
    /// Locks have changed
    /// </summary>
    /// <param name="locks">locking status object</param>
    public virtual void LocksChanged(object locks)
    {
    }

    /// <summary>
    /// Release all handles and resources.
    /// </summary>
    public virtual void Dispose()
    {
      // Stops the timer so no further ticks call Stabilize.
      m_timer.Close();
    }

    /// <summary>
    /// Initiate Member-vars from XML settings file.
    /// </summary>
    /// <param name="node">XML node to read the current values from</param>
    public virtual void InitFromXML(XmlNode node)
    {
    }

    /// <summary>
    /// If CAN-Simulation is switched on, the StartSimulation is call after the plugin
    /// is initiated and the member m_CSBase is complete initiated.
    /// </summary>
    public virtual void StartSimulation()
    {
    }

    #region API CAN Commands

    /// <summary>
    /// This the central function to handle comming commands.
    /// </summary>
    /// <param name="DestAddr">Address of the destination entity</param>
    /// <param name="SourceAddr">Address of the source entity</param>
    /// <param name="CmdClass">Command Class, one of 24, 25, 27, etc.</param>
    /// <param name="CmdNr">Command number</param>
    /// <param name="procID">Process Id that initiated the command</param>
    /// <param name="dataBytes">Data that accompanied the command</param>
    /// <returns>true, command was processed</returns>
    public virtual bool ProcessCommand(
      short DestAddr, short SourceAddr,
      short CmdClass, short CmdNr, short cmdSubNr,
      short procID, byte[] dataBytes)
    {
      // no data bytes, no need to check anything.
      if (dataBytes == null || dataBytes.Length == 0)
        return false;

      // short cut of the target CAN node
      byte CANID = dataBytes[0];

      // default return-code is always successful
      short errorCode = 0;

      // is this our simulated command?
      if (CmdNr == m_CmdNr)
      {
        // Monitor locks are re-entrant, so Stabilize and the nested bus calls made while this lock
        // is held do not block the thread that holds it.
        lock (m_StateLock)
        switch(cmdSubNr)
        {
          // Set stabilizer on/off
          case 1:
            // Class 27 and 25 both change state; only class 25 gets the class 9 answer at the end.
            if (CmdClass == 27 || CmdClass == 25)
            {
              // is it locked?
              if (m_LockState > 0)
                errorCode = ERR_DEVICE_LOCKED;
              else
              {
                // The payload is the on/off byte at index 1 followed by a 4-byte period at index
                // 2, so the period is read only when at least 6 bytes arrived; shorter payloads
                // switch on/off and keep the old period.
                if (dataBytes.Length >= 6)
                {
                  uint newPeriod = MTBTool.ConvertCan29ULong(dataBytes, 2);
                  if (newPeriod != m_Period)
                  {
                    m_Period = newPeriod;
                    // The period change is announced under sub number 4, the same as a direct
                    // cycle time command.
                    if (m_MonitoringNodes[0x10] > 0 || m_MonitoringNodes[0x11] > 0)
                    {
                      m_CSBase.Can29Answer(7, CmdNr, 4, procID, errorCode, m_CanID, m_Period);
                    }
                    // The period is in seconds. Example: period 5 gives 5000 ms; periods 0, 1 and
                    // 2 all give the 2000 ms minimum.
                    if (m_Period > 2)
                      m_timer.Interval = m_Period * 1000;
                    else
                      m_timer.Interval = 2 * 1000;
                  }
                }
                // A pending switch reason forces the notification even if the value is unchanged,
                // so monitors learn that an automatic switch-off has been acknowledged; the
                // reported reason is 0.
                if (m_ControlOnOff != dataBytes[1] || m_SwitchReason > 0)
                {
                  if (m_MonitoringNodes[0x10] > 0 || m_MonitoringNodes[0x11] > 0)
                  {
                    m_CSBase.Can29Answer(7, CmdNr, cmdSubNr, procID, errorCode, m_CanID, dataBytes[1], (byte)0);
                  }
                }
                m_SwitchReason = 0;
                if (m_ControlOnOff != dataBytes[1])
                {
                  m_ControlOnOff = dataBytes[1];
                  if (m_ControlOnOff > 0)
                  {
                    // This send happens before the first cycle, and before Stabilize sends its own
                    // move.
                    m_CSBase.Can29Send(25, 27, 0xa3, 0xE0, procID, 0, (byte)15, (byte)0);
                    // The first activation without saved data runs an init cycle, which zeroes the
                    // deviation; later activations keep the accumulated deviation.
                    errorCode = Stabilize(0, (byte)procID, m_DataLength == 0 ? true : false);
                    // If the focus query in Stabilize fails, errorCode becomes 1, no data is
                    // created and the stabilizer still counts as switched on.
                    if (errorCode == 0 && m_DataLength == 0)
                    {
                      // The saved data is the current time of day in the invariant long time
                      // pattern, such as 14:05:09, converted by ConvertCan29Data.
                      m_Data = MTBTool.ConvertCan29Data(DateTime.Now.ToString("T", DateTimeFormatInfo.InvariantInfo));
                      m_DataLength = (byte)m_Data.Length;
                      if (m_MonitoringNodes[0x10] > 0 || m_MonitoringNodes[0x11] > 0)
                      {
                        // The new data is announced both as a save (sub number 2) and as a data
                        // read (sub number 11).
                        m_CSBase.Can29Answer(7, CmdNr, 2, procID, errorCode, m_CanID, m_DataLength, m_Data);
                        m_CSBase.Can29Answer(7, CmdNr, 11, procID, errorCode, m_CanID, m_DataLength, m_Data);
                      }
                      m_status |= FocusStabilizerStatus.HasStabilizerData;
                      if (m_MonitoringNodes[0x10] > 0 || m_MonitoringNodes[0x11] > 0)
                      {
                        m_CSBase.Can29Answer(7, (short)m_CmdNr, 16, procID, 0, (byte)0, (ushort)m_status, m_ErrorStatus);
                      }
                    }
                  }
                  // Enabling starts periodic cycles at the current interval; switching off stops
                  // them.
                  m_timer.Enabled = m_ControlOnOff > 0;
                }
              }
              if (CmdClass == 25)
              {
                // The answer carries the resulting state and period, also when the command was
                // rejected because the device is locked.
                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, m_CanID, m_ControlOnOff, m_Period);
              }
              return true;
            }
            else if (CmdClass == 24)
            {
              // A read returns the on/off state and the period without changing anything.
              m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_CanID, m_ControlOnOff, m_Period);
              return true;
            }
            break;

          // Set stabilizer on/off - sent from microscope base
          case 129:
            // Same sequence as sub number 1 with the lock condition inverted; the on/off
            // notification here carries sub number 129, while the period and data notifications
            // use 4, 2 and 11.
            if (CmdClass == 27 || CmdClass == 25)
            {
              // is it locked?
              if (m_LockState == 0)
                errorCode = ERR_DEVICE_NOT_LOCKED;
              else
              {
                if (dataBytes.Length >= 6)
                {
                  uint newPeriod = MTBTool.ConvertCan29ULong(dataBytes, 2);
                  if (newPeriod != m_Period)
                  {
                    m_Period = newPeriod;
                    if (m_MonitoringNodes[0x10] > 0 || m_MonitoringNodes[0x11] > 0)
                    {
                      m_CSBase.Can29Answer(7, CmdNr, 4, procID, errorCode, m_CanID, m_Period);
                    }
                    if (m_Period > 2)
                      m_timer.Interval = m_Period * 1000;
                    else
                      m_timer.Interval = 2 * 1000;
                  }
                }
                if (m_ControlOnOff != dataBytes[1] || m_SwitchReason > 0)
                {
                  if (m_MonitoringNodes[0x10] > 0 || m_MonitoringNodes[0x11] > 0)
                  {
                    m_CSBase.Can29Answer(7, CmdNr, cmdSubNr, procID, errorCode, m_CanID, dataBytes[1], (byte)0);
                  }
                }
                m_SwitchReason = 0;
                if (m_ControlOnOff != dataBytes[1])
                {
                  m_ControlOnOff = dataBytes[1];
                  if (m_ControlOnOff > 0)
                  {
                    m_CSBase.Can29Send(25, 27, 0xa3, 0xE0, procID, 0, (byte)15, (byte)0);
                    errorCode = Stabilize(0, (byte)procID, m_DataLength == 0 ? true : false);
                    if (errorCode == 0 && m_DataLength == 0)
                    {
                      m_Data = MTBTool.ConvertCan29Data(DateTime.Now.ToString("T", DateTimeFormatInfo.InvariantInfo));
                      m_DataLength = (byte)m_Data.Length;
                      if (m_MonitoringNodes[0x10] > 0 || m_MonitoringNodes[0x11] > 0)
                      {
                        m_CSBase.Can29Answer(7, CmdNr, 2, procID, errorCode, m_CanID, m_DataLength, m_Data);
                        m_CSBase.Can29Answer(7, CmdNr, 0xb, procID, errorCode, m_CanID, m_DataLength, m_Data);
                      }
                      m_status |= FocusStabilizerStatus.HasStabilizerData;
                      if (m_MonitoringNodes[0x10] > 0 || m_MonitoringNodes[0x11] > 0)
                      {
                        m_CSBase.Can29Answer(7, (short)m_CmdNr, 16, procID, 0, (byte)0, (ushort)m_status, m_ErrorStatus);
                      }
                    }
                  }
                  m_timer.Enabled = m_ControlOnOff > 0;
                }
              }
              if (CmdClass == 25)
              {
                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, m_CanID, m_ControlOnOff, m_Period);
              }
              return true;
            }
            break;

          // save Focus Stabilizer data
          case 2:
            if (CmdClass == 27 || CmdClass == 25)
            {
              if (m_LockState > 0)
                errorCode = ERR_DEVICE_LOCKED;
              else
              {
                // A length byte of 0 asks the simulator to create data itself by running an init
                // cycle.
                if (dataBytes[1] == 0)
                {
                  // Uses the same timestamp data as an activation; on a failed cycle errorCode is
                  // 1 and the old data is kept.
                  errorCode = Stabilize(0, (byte)procID, true);
                  if (errorCode == 0)
                  {
                    m_Data = MTBTool.ConvertCan29Data(DateTime.Now.ToString("T", DateTimeFormatInfo.InvariantInfo));
                    m_DataLength = (byte)m_Data.Length;
                    if (m_MonitoringNodes[0x10] > 0 || m_MonitoringNodes[0x11] > 0)
                    {
                      m_CSBase.Can29Answer(7, CmdNr, cmdSubNr, procID, errorCode, m_CanID, m_DataLength, m_Data);
                      m_CSBase.Can29Answer(7, CmdNr, 11, procID, errorCode, m_CanID, m_DataLength, m_Data);
                    }
                    // The status notification is sent only when the flag is newly set, not on
                    // every save.
                    if ((m_status & FocusStabilizerStatus.HasStabilizerData) == 0)
                    {
                      m_status |= FocusStabilizerStatus.HasStabilizerData;
                      if (m_MonitoringNodes[0x10] > 0 || m_MonitoringNodes[0x11] > 0)
                      {
                        m_CSBase.Can29Answer(7, (short)m_CmdNr, 16, procID, 0, (byte)0, (ushort)m_status, m_ErrorStatus);
                      }
                    }
                  }
                }
                else if (dataBytes[1] == 8)
                {
                  m_DataLength = dataBytes[1];
                  m_Data = new byte[m_DataLength];
                  for (int i = 0; i < m_DataLength; i++)
                  {
                    m_Data[i] = dataBytes[i + 2];
                  }
                  if (m_MonitoringNodes[0x10] > 0 || m_MonitoringNodes[0x11] > 0)
                  {
                    m_CSBase.Can29Answer(7, CmdNr, cmdSubNr, procID, errorCode, m_CanID, m_DataLength, m_Data);
                    m_CSBase.Can29Answer(7, CmdNr, 0xb, procID, errorCode, m_CanID, m_DataLength, m_Data);
                  }
                  if ((m_status & FocusStabilizerStatus.HasStabilizerData) == 0)
                  {
                    m_status |= FocusStabilizerStatus.HasStabilizerData;
                    if (m_MonitoringNodes[0x10] > 0 || m_MonitoringNodes[0x11] > 0)
                    {
                      m_CSBase.Can29Answer(7, (short)m_CmdNr, 16, procID, 0, (byte)0, (ushort)m_status, m_ErrorStatus);
                    }
                  }
                }
                else
                {
                  // Any other length byte is refused with error 7 and leaves the saved data
                  // unchanged.
                  errorCode = 7;
                }
                // A save also acknowledges a pending automatic switch-off, even when the save was
                // refused with error 7.
                m_SwitchReason = 0;
              }
              if (CmdClass == 25)
              {
                // Answers with the current data whether or not the save succeeded.
                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, m_CanID, m_DataLength, m_Data);
              }
              return true;
            }
            else if (CmdClass == 24)
            {
              // Without saved data only the zero length is returned.
              if (m_DataLength > 0)
                m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_CanID, m_DataLength, m_Data);
              else
                m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_CanID, m_DataLength);
              return true;
            }
            break;

          // save Focus Stabilizer data - sent from microscope base
          case 130:
            if (CmdClass == 27 || CmdClass == 25)
            {
              if (m_LockState == 0)
                errorCode = ERR_DEVICE_NOT_LOCKED;
              else
              {
                if (dataBytes[1] == 0)
                {
                  errorCode = Stabilize(0, (byte)procID, true);
                  if (errorCode == 0)
                  {
                    m_Data = MTBTool.ConvertCan29Data(DateTime.Now.ToString("T", DateTimeFormatInfo.InvariantInfo));
                    m_DataLength = (byte)m_Data.Length;
                    if (m_MonitoringNodes[0x10] > 0 || m_MonitoringNodes[0x11] > 0)
                    {
                      m_CSBase.Can29Answer(7, CmdNr, 2, procID, errorCode, m_CanID, m_DataLength, m_Data);
                      m_CSBase.Can29Answer(7, CmdNr, 0xb, procID, errorCode, m_CanID, m_DataLength, m_Data);
                    }
                    if ((m_status & FocusStabilizerStatus.HasStabilizerData) == 0)
                    {
                      m_status |= FocusStabilizerStatus.HasStabilizerData;
                      if (m_MonitoringNodes[0x10] > 0 || m_MonitoringNodes[0x11] > 0)
                      {
                        m_CSBase.Can29Answer(7, (short)m_CmdNr, 16, procID, 0, (byte)0, (ushort)m_status, m_ErrorStatus);
                      }
                    }
                  }
                }
                else if (dataBytes[1] == 8)
                {
                  m_DataLength = dataBytes[1];
                  m_Data = new byte[m_DataLength];
                  for (int i = 0; i < m_DataLength; i++)
                  {
                    m_Data[i] = dataBytes[i + 2];
                  }
                  if (m_MonitoringNodes[0x10] > 0 || m_MonitoringNodes[0x11] > 0)
                  {
                    m_CSBase.Can29Answer(7, CmdNr, 2, procID, errorCode, m_CanID, m_DataLength, m_Data);
                    m_CSBase.Can29Answer(7, CmdNr, 0xb, procID, errorCode, m_CanID, m_DataLength, m_Data);
                  }
                  if ((m_status & FocusStabilizerStatus.HasStabilizerData) == 0)
                  {
                    m_status |= FocusStabilizerStatus.HasStabilizerData;
                    if (m_MonitoringNodes[0x10] > 0 || m_MonitoringNodes[0x11] > 0)
                    {
                      m_CSBase.Can29Answer(7, (short)m_CmdNr, 16, procID, 0, (byte)0, (ushort)m_status, m_ErrorStatus);
                    }
                  }
                }
                else
                {
                  errorCode = 7;
                }
                m_SwitchReason = 0;
              }
              if (CmdClass == 25)
              {
                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, m_CanID, m_DataLength, m_Data);
              }
              return true;
            }
            break;

          // Focus Stabilizer Change (delta-z)
          case 3:
            if (CmdClass == 27 || CmdClass == 25)
            {
              // is it locked?
              if (m_LockState > 0)
                errorCode = ERR_DEVICE_LOCKED;
              // no data?
              else if ((m_status & FocusStabilizerStatus.HasStabilizerData) == 0)
                errorCode = ERR_DEVICE_NO_STABILIZER_DATA;
              else
              {
                // Each command takes the next entry from the delta cycle, the same sequence the
                // timer uses, so commands and timer ticks share one position in it.
                errorCode = Stabilize(GetDelta(), (byte)procID, false);
              }
              if (CmdClass == 25)
              {
                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, m_CanID);
              }
              return true;
            }
            break;

          // Focus Stabilizer Change (delta-z) - sent from microscope base
          case 131:
            if (CmdClass == 27 || CmdClass == 25)
            {
              // is it locked?
              if (m_LockState == 0)
                errorCode = ERR_DEVICE_NOT_LOCKED;
              // no data?
              else if ((m_status & FocusStabilizerStatus.HasStabilizerData) == 0)
                errorCode = ERR_DEVICE_NO_STABILIZER_DATA;
              else
              {
                errorCode = Stabilize(GetDelta(), (byte)procID, false);
              }
              if (CmdClass == 25)
              {
                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, m_CanID);
              }
              return true;
            }
            break;

          // Set Stabilizer Cycle Time
          case 4:
            if (CmdClass == 27 || CmdClass == 25)
            {
              // is it locked?
              if (m_LockState > 0)
                errorCode = ERR_DEVICE_LOCKED;
              else
              {
                // Here the period starts right after the node byte at index 1, since this payload
                // has no on/off byte.
                uint newPeriod = MTBTool.ConvertCan29ULong(dataBytes, 1);
                if (newPeriod != m_Period)
                {
                  m_Period = newPeriod;
                  if (m_MonitoringNodes[0x10] > 0 || m_MonitoringNodes[0x11] > 0)
                  {
                    m_CSBase.Can29Answer(7, CmdNr, cmdSubNr, procID, errorCode, m_CanID, m_Period);
                  }
                  // Changing Interval takes effect for the running timer as well; the 2 second
                  // minimum matches the on/off command.
                  if (m_Period > 2)
                    m_timer.Interval = m_Period * 1000;
                  else
                    m_timer.Interval = 2 * 1000;
                }
              }
              if (CmdClass == 25)
              {
                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, m_CanID, m_Period);
              }
              return true;
            }
            else if (CmdClass == 24)
            {
              m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_CanID, m_Period);
              return true;
            }
            break;

          // Set Stabilizer Cycle Time  - sent from microscope base
          case 132:
            if (CmdClass == 27 || CmdClass == 25)
            {
              // is it locked?
              if (m_LockState == 0)
                errorCode = ERR_DEVICE_NOT_LOCKED;
              else
              {
                uint newPeriod = MTBTool.ConvertCan29ULong(dataBytes, 1);
                if (newPeriod != m_Period)
                {
                  m_Period = newPeriod;
                  if (m_MonitoringNodes[0x10] > 0 || m_MonitoringNodes[0x11] > 0)
                  {
                    m_CSBase.Can29Answer(7, CmdNr, 4, procID, errorCode, m_CanID, m_Period);
                  }
                  if (m_Period > 2)
                    m_timer.Interval = m_Period * 1000;
                  else
                    m_timer.Interval = 2 * 1000;
                }
              }
              if (CmdClass == 25)
              {
                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, m_CanID, m_Period);
              }
              return true;
            }
            break;

          // Monitoring control
          case 5:
            // Subscription is counted, so a node registered twice must unregister twice; the count
            // stops at 254.
            if (CmdClass == 27 || CmdClass == 25)
            {
              byte registerNode = dataBytes[1];
              // node already registered?
              if (m_MonitoringNodes[registerNode] < 254)
              {
                m_MonitoringNodes[registerNode]++;
              }
              if (CmdClass == 25)
              {
                // This answer, like the others in sub numbers 5 to 9, 16 and 19, uses the node
                // byte from the payload rather than m_CanID.
                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, CANID, registerNode);
              }
              return true;
            }
            else if (CmdClass == 21)
            {
              int size = 0;
              foreach (byte subscriptionCount in m_MonitoringNodes)
              {
                if (subscriptionCount > 0)
                  size++;
              }
              // With no subscribers a single class 9 answer with node 0 is sent.
              if (size == 0)
              {
                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, CANID, (byte)0);
              }
              else
              {
                // Nodes 0 through 254 are scanned; the counter is a byte, so the bound keeps it
                // from wrapping.
                for (byte i = 0; i < 255; i++)
                {
                  if (m_MonitoringNodes[i] > 0)
                  {
                    // Each subscribed node gets its own answer: class 5 while more than one
                    // remain, class 9 for the last. Example: nodes 0x10 and 0x20 give class 5 for
                    // 0x10, then class 9 for 0x20.
                    m_CSBase.Can29Answer(size > 1 ? (short)5 : (short)9, CmdNr, cmdSubNr, procID, errorCode, CANID, i);
                    size--;
                  }
                }
              }
            }
            break;

          // End control
          case 6:
            if (CmdClass == 27 || CmdClass == 25)
            {
              byte unregisterNode = dataBytes[1];
              // node already registered?
              if (m_MonitoringNodes[unregisterNode] > 0)
              {
                m_MonitoringNodes[unregisterNode]--;
              }
              if (CmdClass == 25)
              {
                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, CANID, unregisterNode);
              }
              return true;
            }
            break;

          // get stabilizer deviation
          case 7:
            if (CmdClass == 24)
            {
              // The current deviation is sent even when the error code says there is no data.
              if ((m_status & FocusStabilizerStatus.HasStabilizerData) == 0)
                errorCode = ERR_DEVICE_NO_STABILIZER_DATA;
              m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, CANID, m_Deviation);
              return true;
            }
            break;

          // clear focus stabilizer data
          case 8:
            if (CmdClass == 25)
            {
              // Answers after half a second without changing any state.
              Thread.Sleep(500);
              m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, CANID);
              return true;
            }
            break;

          // get calibration factor
          case 9:
            if (CmdClass == 24)
            {
              // A fixed value is returned for every request.
              float value = 456.7f;
              m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, CANID, value);
              return true;
            }
            break;

          // Set Focus Exclusive Mode
          case 10:
            if (CmdClass == 27 || CmdClass == 25)
            {
              // is it locked?
              if (m_LockState > 0)
                errorCode = ERR_DEVICE_LOCKED;
              else
              {
                // Only a change is stored and announced; the answer always carries the current
                // mode.
                if (dataBytes[1] != m_FocusExclusiveMode)
                {
                  m_FocusExclusiveMode = dataBytes[1];
                  if (m_MonitoringNodes[0x10] > 0 || m_MonitoringNodes[0x11] > 0)
                  {
                    m_CSBase.Can29Answer(7, CmdNr, cmdSubNr, procID, errorCode, m_CanID, m_FocusExclusiveMode);
                  }
                }
              }
              if (CmdClass == 25)
              {
                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, m_CanID, m_FocusExclusiveMode);
              }
              return true;
            }
            else if (CmdClass == 24)
            {
              m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_CanID, m_FocusExclusiveMode);
              return true;
            }
            break;

          // Set Focus Exclusive Mode - sent from microscope base
          case 138:
            if (CmdClass == 27 || CmdClass == 25)
            {
              // is it locked?
              if (m_LockState == 0)
                errorCode = ERR_DEVICE_NOT_LOCKED;
              else
              {
                if (dataBytes[1] != m_FocusExclusiveMode)
                {
                  m_FocusExclusiveMode = dataBytes[1];
                  if (m_MonitoringNodes[0x10] > 0 || m_MonitoringNodes[0x11] > 0)
                  {
                    m_CSBase.Can29Answer(7, CmdNr, 0xa, procID, errorCode, m_CanID, m_FocusExclusiveMode);
                  }
                }
              }
              if (CmdClass == 25)
              {
                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, m_CanID, m_FocusExclusiveMode);
              }
              return true;
            }
            break;

          // get focus stabilizer data
          case 11:
            if (CmdClass == 24)
            {
              if (m_DataLength > 0)
                m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_CanID, m_DataLength, m_Data);
              else
                m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_CanID, m_DataLength);
              return true;
            }
            break;

          // Process Status ( init )
          case 16:
            // Reports the status flags together with the error status from the last cycle.
            if (CmdClass == 24)
            {
              m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, CANID, (ushort)m_status, m_ErrorStatus);
              return true;
            }
            break;

          // stabilizer lock
          case 17:
            // The lock can be set and cleared in either state; its value decides which family of
            // sub numbers is accepted afterwards.
            if (CmdClass == 27 || CmdClass == 25)
            {
              if (m_LockState != dataBytes[1])
              {
                m_LockState = dataBytes[1];
                if (m_MonitoringNodes[0x10] > 0 || m_MonitoringNodes[0x11] > 0)
                {
                  m_CSBase.Can29Answer(7, CmdNr, cmdSubNr, procID, errorCode, m_CanID, m_LockState);
                }
              }
              if (CmdClass == 25)
              {
                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, m_CanID, m_LockState);
              }
              return true;
            }
            else if (CmdClass == 24)
            {
              m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_CanID, m_LockState);
              return true;
            }
            break;

          // get calculated correction done status
          case 19:
            if (CmdClass == 24)
            {
              // Fixed values for every request.
              m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, CANID, (byte)11, (ushort)2222);
              return true;
            }
            break;

          //  move event from Focus CAN node
          case 224:
            if (CmdClass == 7)
            {
              // Stabilize sets this count back to 0 right after sending its own move, so the event
              // for that move reaches at most 1.
              m_FocusMoves++;
              // A second move event since the last stabilizer move means focus was moved from
              // elsewhere: the stabilizer switches itself off, stops the timer and reports reason
              // 2.
              if (m_ControlOnOff > 0 && m_FocusMoves > 1 && m_SwitchReason == 0)
              {
                m_ControlOnOff = 0;
                m_timer.Enabled = false;
                m_SwitchReason = 2;
                if (m_MonitoringNodes[0x10] > 0 || m_MonitoringNodes[0x11] > 0)
                {
                  m_CSBase.Can29Answer(7, (short)m_CmdNr, 1, procID, errorCode, m_CanID, m_ControlOnOff, m_SwitchReason);
                }
              }
              else if (m_ControlOnOff == 0 && m_SwitchReason == 2)
              {
                m_SwitchReason = 0;
                if (m_MonitoringNodes[0x10] > 0 || m_MonitoringNodes[0x11] > 0)
                {
                  m_CSBase.Can29Answer(7, (short)m_CmdNr, 1, procID, errorCode, m_CanID, m_ControlOnOff, m_SwitchReason);
                }
              }
              return true;
            }
            break;
        
          default:
            break;
        }
      }

      // all other commands should be processed somewhere else.
      return false;
    }

    #endregion API CAN Commands

    #region Flags

    /// <summary>
    /// Stored as ushort so it can be sent directly in status answers; IsStabilizing and
    /// InitPosition are set only while a cycle runs.
    /// </summary>
    [Flags]
    private enum FocusStabilizerStatus : ushort
    {
      IsInitialized = 0x0001,
      HasStabilizerData = 0x0008,
      IsStabilizing = 0x0010,
      InitPosition = 0x0020,
    }

    #endregion Flags

    /// <summary>
    /// Calculate the simulated Z delta value.
    /// </summary>
    /// <returns>Z delta value</returns>
    private int GetDelta()
    {
      // The counter advances before the read, so the first call returns entry 1, which is 0.
      // Example: with the counter at 8 it becomes 9 % 9 = 0 and 100 is returned.
      m_focusDeltaCounter++;
      m_focusDeltaCounter %= m_focusDeltas.Length;
      return m_focusDeltas[m_focusDeltaCounter];
    }

    #region Simulation Stabilizer

    /// <summary>
    /// Stabilizer time has elapsed
    /// </summary>
    /// <param name="sender">Timer</param>
    /// <param name="e">elapsed parameter</param>
    private void m_timer_Elapsed(object sender, ElapsedEventArgs e)
    {
      // Runs on a timer thread with the fixed process id 99. Each tick blocks for about 1.2 s
      // inside Stabilize, so a 2 s interval leaves under a second between cycles. A tick is
      // skipped while a command or an earlier tick still holds the state.
      if (!Monitor.TryEnter(m_StateLock))
        return;
      // The lock is released even if the cycle throws, so later commands and ticks are not
      // blocked.
      try
      {
        Stabilize(GetDelta(), 99, false);
      }
      finally
      {
        Monitor.Exit(m_StateLock);
      }
    }

    /// <summary>
    /// Simulation of the stabilizer.
    /// </summary>
    /// <param name="focusDelta">delta z correction</param>
    /// <param name="procID">Process Id of command call</param>
    /// <param name="init">is init</param>
    /// <returns>Error Code</returns>
    private short Stabilize(int focusDelta, byte procID, bool init)
    {
      // Holds the reply of the focus node query; its contents are used only for the length check.
      byte[] bytes;
      // Query the status of the Focus CAN node.
      if (!m_CSBase.Can29SendRead(out bytes, 1000, 25, 25,
        160, 0xE2, procID, 0, (byte)0, 0, 0x8000) ||
        bytes.Length > 9)
      {
        // A failed or overlong reply aborts the cycle before any flag or deviation changes; the
        // error status is announced and 1 is returned to the caller.
        m_ErrorStatus = (ushort)1;
        if (m_MonitoringNodes[0x10] > 0 || m_MonitoringNodes[0x11] > 0)
        {
          m_CSBase.Can29Answer(7, (short)m_CmdNr, 16, procID, 0, (byte)0, (ushort)m_status, m_ErrorStatus);
        }
        return (short)m_ErrorStatus;
      }
      // A successful query clears an error left by an earlier cycle.
      m_ErrorStatus = 0;
      // set is stabilizing status
      m_status |= FocusStabilizerStatus.IsStabilizing;
      // is init
      if (init)
      {
        // An init cycle marks the init position and restarts the deviation at 0 instead of adding
        // the delta, which is 0 in every init call.
        m_status |= FocusStabilizerStatus.InitPosition;
        m_Deviation = 0;
      }
      else
        m_Deviation += focusDelta;
      if (m_MonitoringNodes[0x10] > 0 || m_MonitoringNodes[0x11] > 0)
      {
        m_CSBase.Can29Answer(7, (short)m_CmdNr, 16, procID, 0, (byte)0, (ushort)m_status, m_ErrorStatus);
      }
      // Waits about one second while IsStabilizing is reported, then sends the move with the delta
      // as its last value.
      Thread.Sleep(1000);
      // move focus by delta
      m_CSBase.Can29Send(25, 27, 163, 18, procID,
        0, (byte)15, (byte)0, focusDelta);
      // reset focus move counter
      m_FocusMoves = 0;
      // The second query's result is not checked; the cycle counts as successful once the first
      // query passed.
      Thread.Sleep(200);
      // Query the status of the Focus CAN node again.
      m_CSBase.Can29SendRead(out bytes, 1000, 25, 25, 0xa0,
        0xe3, procID, 0, (byte)0, 0, 0x8000);
      // clear focus status
      m_status &= ~FocusStabilizerStatus.IsStabilizing;
      // Both cycle flags are cleared together, so only HasStabilizerData and IsInitialized remain
      // set between cycles.
      m_status &= ~FocusStabilizerStatus.InitPosition;

      if (m_MonitoringNodes[0x10] > 0 || m_MonitoringNodes[0x11] > 0)
      {
        m_CSBase.Can29Answer(7, (short)m_CmdNr, 16, procID, 0, (byte)0, (ushort)m_status, m_ErrorStatus);
      }
      // 0 means the cycle ran; callers store it as the error code of their command.
      return 0;
    }

    #endregion Simulation Stabilizer
  }
}
