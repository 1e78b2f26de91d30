/*
 * Simulates a loader device that answers CAN29 requests carrying command number 0x99, dispatching
 * in ProcessCommand on the sub number and the command class. Three pieces of state are shared by
 * all requests: the LoaderStatus flags, two 16-bit slot masks (one per magazine), and a 256-entry
 * monitoring table filled by the monitoring sub command. Each motion request sets IsMoving and
 * blocks the calling thread with Thread.Sleep before clearing the flag. If either magazine's
 * monitoring entry is active, it pushes a status event before and after the wait, and it ends with
 * a final answer. Requests that are not matched return false.
 */
using System;
using System.Threading;
using System.Xml;

using CZCANSRVLib;

using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.Simulation
{
  #region LoaderCastorLoader

  /// <summary>
  /// Commands of loaderCastorLoader device
  /// </summary>
  public class MTBSimDeviceCastorLoaderCommands : IMTBSimCan29Component
  {
    #region private fields
    /// <summary>
    /// Bit flags sent as a UInt32 in status answers and events; the constructor starts with
    /// 1|4|16|32 = 53, and motion requests toggle only IsMoving (2) or IsInitialized (1).
    /// </summary>
    [Flags]
    private enum LoaderStatus : uint
    {
      IsInitialized = 1,
      IsMoving = 2,
      IsMotorPowerOn = 4,
      MushroomButtonPressed = 8,
      Magazin1Available = 16,
      Magazin2Available = 32,
    }

    /// <summary>
    /// One monitoring entry per id byte; mode above zero marks it active, and intervall and PID are
    /// stored and echoed back unchanged.
    /// </summary>
    struct MonitoringInfo
    {
      public byte mode;
      public ushort intervall;
      public byte PID;
    };

    private MTBSimBaseCan29 m_CSBase;
    /// <summary>
    /// Stays 0 and is sent as the first value of most answers.
    /// </summary>
    private byte m_CanID;
    /// <summary>
    /// Only requests whose CmdNr equals this value (0x99) are handled.
    /// </summary>
    private short m_CmdNr;
    /// <summary>
    /// 256 entries, so any id byte from a request indexes the table without a range check.
    /// </summary>
    private MonitoringInfo[] m_MonitoringInfos;
    private LoaderStatus m_status;
    /// <summary>
    /// Slot occupancy for magazine 1: slot n maps to bit (12 - n), so slots 0..12 use bits 12..0;
    /// the start value 0x0555 sets bits 0,2,...,10, meaning slots 12,10,8,6,4,2 are filled.
    /// </summary>
    private ushort m_Mag1Status;
    /// <summary>
    /// Magazine 2 starts with the complementary pattern 0x0AAA, bits 1,3,...,11, meaning slots
    /// 11,9,7,5,3,1 are filled.
    /// </summary>
    private ushort m_Mag2Status;
    /// <summary>
    /// Source of the random slot masks produced by the 0xC4, 0xC7 and 0xC8 requests.
    /// </summary>
    private System.Random m_rnd = new Random();

    /// <summary>
    /// Placed in the errorCode of the final answer: 110 by the 0xC0 target check, 111 when 0xC2
    /// finds an empty slot.
    /// </summary>
    private const short ERR_MTP_GRIPPED = 110;
    private const short ERR_MTP_NOT_GRIPPED = 111;
    #endregion

    #region interface
    /// <summary>
    /// Constructor of class
    /// </summary>
    public MTBSimDeviceCastorLoaderCommands(MTBSimBaseCan29 CSBase)
    {
      this.m_CSBase = CSBase;
      this.m_CanID = 0;
      m_CmdNr = 0x99;

      m_Mag1Status = 0x0555;
      m_Mag2Status = 0x0AAA;

      // Every entry starts with mode 0, so no monitoring events are sent until a monitoring write
      // activates the magazine entries.
      m_MonitoringInfos = new MonitoringInfo[256];
      for (int i = 0; i < m_MonitoringInfos.Length; ++i)
      {
        m_MonitoringInfos[i].mode = 0;
      }
      // Initial status is 53: initialized, motor powered, both magazines available, not moving.
      m_status = LoaderStatus.IsInitialized | LoaderStatus.IsMotorPowerOn | LoaderStatus.Magazin1Available | LoaderStatus.Magazin2Available;
    }


    /// <summary>
    /// Initialize simulation
    /// </summary>
    /// <param name="locks">Thread locks</param>
    public virtual void LocksChanged(Object locks)
    {
    }

    /// <summary>
    /// Destructor of class
    /// </summary>
    public virtual void Dispose()
    {
    }

    /// <summary>
    /// Read XML Node which describes this simulation component
    /// </summary>
    /// <param name="node"></param>
    public virtual void InitFromXML(XmlNode node)
    {
    }

    /// <summary>
    /// Start simulation
    /// </summary>
    public virtual void StartSimulation()
    {
    }

    #endregion

    #region IMTBSimCan29Component Members

    /// <summary>
    /// process commands for Cancommit/Canproject7
    /// </summary>
    /// <param name="DestAddr"></param>
    /// <param name="SourceAddr"></param>
    /// <param name="CmdClass"></param>
    /// <param name="CmdNr"></param>
    /// <param name="cmdSubNr"></param>
    /// <param name="procID"></param>
    /// <param name="dataBytes"></param>
    /// <returns></returns>
    public virtual bool ProcessCommand(short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID, byte[] dataBytes)
    {
      // The first data byte is taken as the entity whenever at least one byte came in; otherwise
      // zero is echoed back.
      byte procEntity = ((dataBytes != null) && (dataBytes.Length >= sizeof(byte))) ? dataBytes[0] : (byte)0;

      // Only the 0xC0 and 0xC2 branches change this; every other answer reports OK.
      short errorCode = (short)CZCOM_ERROR_ERROR.CZCOM_ERROR_OK;

      // Any other command number skips the switch and returns false.
      if (CmdNr == m_CmdNr)
      {
        switch (cmdSubNr)
        {
        // Sub numbers 0xC5 and 0xC6 match but send nothing and end in return false.
        case 0xC5:
          {
            //Cancommit

            break;
          }
        case 0xC6:
          {
            //Canproject7

            break;
          }
        // Only a GET is answered, with control byte 8 and the status flags as UInt32; other
        // classes fall through to false.
        case 1://Get Magazin Status
          {
            if (CmdClass == (short)CZCOM_COMMAND_TYPES.CZCOM_COMMAND_TYPE_GET)
            {
              m_CSBase.Can29Answer(8, m_CmdNr, cmdSubNr, procID, errorCode, new Object[] { m_CanID, (UInt32)m_status });
              return true;
            }
            break;
          }
        case 31://Monitoring
          {
            // Write and complete both store the entry; only a write also echoes it back, so a
            // complete is stored silently.
            if (CmdClass == (short)CZCOM_COMMAND_TYPES.CZCOM_COMMAND_TYPE_CONFIGURATION_WRITE ||
                CmdClass == (short)CZCOM_COMMAND_TYPES.CZCOM_COMMAND_TYPE_CONFIGURATION_COMPLETE)
            {
              // Layout read here: byte 1 mode, bytes 2-3 interval, byte 4 id, byte 5 PID, so at
              // least six data bytes are needed.
              byte cId = dataBytes[4];
              m_MonitoringInfos[cId].mode = dataBytes[1];
              m_MonitoringInfos[cId].intervall = MTBTool.ConvertCan29UShort(dataBytes, 2);
              m_MonitoringInfos[cId].PID = dataBytes[5];

              // send monitoring answer
              if (CmdClass == (short)CZCOM_COMMAND_TYPES.CZCOM_COMMAND_TYPE_CONFIGURATION_WRITE)
              {
                // don't ask for clear monitoring
                m_CSBase.Can29Answer((short)CZCOM_PROCESS_CTRL_BYTES.CZCOM_PROCESS_CTRL_BYTE_PROCENT, m_CmdNr, cmdSubNr, procID, errorCode,
                                      new Object[] { procEntity, m_MonitoringInfos[cId].mode, m_MonitoringInfos[cId].intervall, cId, m_MonitoringInfos[cId].PID });
              }
              return true;
            }
            else if (CmdClass == (short)CZCOM_COMMAND_TYPES.CZCOM_COMMAND_TYPE_CONFIGURATION_READ)
            {
              // The number of active entries decides whether answers are sent as a chain or as a
              // single record.
              int activeMonitoringCounter = 0;
              for (int i = 0; i < m_MonitoringInfos.Length; ++i)
              {
                if (m_MonitoringInfos[i].mode > 0)
                  ++activeMonitoringCounter;
              }
              // With nothing active, one all-zero record is sent as the final answer.
              if (activeMonitoringCounter == 0)
              {
                // send empty monitoring answer
                m_CSBase.Can29Answer((short)CZCOM_PROCESS_CTRL_BYTES.CZCOM_PROCESS_CTRL_BYTE_PROCENT, m_CmdNr, cmdSubNr, procID, errorCode,
                                          new Object[] { procEntity, (byte)0, (UInt16)0, (byte)0, (byte)0 });
              }
              else
              {
                // send monitoring answer
                for (byte cId = 0; cId < 255; cId++)
                {
                  if (m_MonitoringInfos[cId].mode > 0)
                  {
                    // While more than one active entry remains, answers carry SUBAUFGABE, and the
                    // last one carries PROCENT to close the chain; with three active entries the
                    // sequence is SUB, SUB, PROCENT.
                    m_CSBase.Can29Answer((short)((activeMonitoringCounter > 1) ? CZCOM_PROCESS_CTRL_BYTES.CZCOM_PROCESS_CTRL_BYTE_SUBAUFGABE :
                      CZCOM_PROCESS_CTRL_BYTES.CZCOM_PROCESS_CTRL_BYTE_PROCENT), m_CmdNr, cmdSubNr, procID, errorCode,
                      new Object[] { procEntity, m_MonitoringInfos[cId].mode, m_MonitoringInfos[cId].intervall, cId,
                                     m_MonitoringInfos[cId].PID });
                    --activeMonitoringCounter;
                  }
                }
              }
              return true;
            }
            break;
          }
        #region Move

        // Move
        case 0xC0: //zur Ladestation
          {
            // Move to the loading station: IsMoving is set for 500 ms, and the result is reported
            // only after the wait.
            if (CmdClass == (short)CZCOM_COMMAND_TYPES.CZCOM_COMMAND_TYPE_CONFIGURATION_WRITE)
            {
              m_status |= LoaderStatus.IsMoving;
              // Status events use control byte 0x7 and sub number 1 (the magazine status GET), so
              // a listener receives them as status changes.
              if (m_MonitoringInfos[(int)MTBCastorLoaderDeviceCmds.methodIdDevLoaderMagazine1].mode > 0 || m_MonitoringInfos[(int)MTBCastorLoaderDeviceCmds.methodIdDevLoaderMagazine2].mode > 0)
                m_CSBase.Can29Answer(0x7, m_CmdNr, 1 /*cmdSubNr*/, procID, errorCode, new Object[] { m_CanID, (UInt32)m_status });

              // Blocks the caller, so the final answer arrives only after the simulated travel;
              // other state changes are visible only through the two events.
              Thread.Sleep(500);
              m_status &= ~LoaderStatus.IsMoving;

              if (m_MonitoringInfos[(int)MTBCastorLoaderDeviceCmds.methodIdDevLoaderMagazine1].mode > 0 || m_MonitoringInfos[(int)MTBCastorLoaderDeviceCmds.methodIdDevLoaderMagazine2].mode > 0)
                m_CSBase.Can29Answer(0x7, m_CmdNr, 1 /*cmdSubNr */, procID, errorCode, new Object[] { m_CanID, (UInt32)m_status });

              // Byte 1 selects the target; it is echoed in the final answer.
              byte target = dataBytes[1];
              // The ErrorMTPGripped target still runs the whole motion and then reports error 110.
              if (target == (byte)ZENLELIO.MTB.MicControl.MTBCastorLoaderTargets.ErrorMTPGripped)
              {
                errorCode = ERR_MTP_GRIPPED;
              }

              m_CSBase.Can29Answer((short)CZCOM_PROCESS_CTRL_BYTES.CZCOM_PROCESS_CTRL_BYTE_PROCENT, CmdNr, cmdSubNr, procID, errorCode, new Object[] { m_CanID, dataBytes[1] });
              return true;
            }
            break;
          }
        case 0xC1: //power reset
          {
            if (CmdClass == (short)CZCOM_COMMAND_TYPES.CZCOM_COMMAND_TYPE_CONFIGURATION_WRITE)
            {
              // Power reset clears IsInitialized for one second, and a monitor sees it drop and
              // return.
              m_status &= ~LoaderStatus.IsInitialized;
              if (m_MonitoringInfos[(int)MTBCastorLoaderDeviceCmds.methodIdDevLoaderMagazine1].mode > 0 || m_MonitoringInfos[(int)MTBCastorLoaderDeviceCmds.methodIdDevLoaderMagazine2].mode > 0)
                m_CSBase.Can29Answer(0x7, m_CmdNr, 1 /*cmdSubNr*/, procID, errorCode, new Object[] { m_CanID, (UInt32)m_status });

              Thread.Sleep(1000);
              m_status |= LoaderStatus.IsInitialized;

              if (m_MonitoringInfos[(int)MTBCastorLoaderDeviceCmds.methodIdDevLoaderMagazine1].mode > 0 || m_MonitoringInfos[(int)MTBCastorLoaderDeviceCmds.methodIdDevLoaderMagazine2].mode > 0)
                m_CSBase.Can29Answer(0x7, m_CmdNr, 1 /*cmdSubNr*/, procID, errorCode, new Object[] { m_CanID, (UInt32)m_status });

              m_CSBase.Can29Answer((short)CZCOM_PROCESS_CTRL_BYTES.CZCOM_PROCESS_CTRL_BYTE_PROCENT, CmdNr, cmdSubNr, procID, errorCode, new Object[] { m_CanID });
              return true;
            }
            break;
          }
        case 0xC2: //CassettePosToStage
          {
            if (CmdClass == (short)CZCOM_COMMAND_TYPES.CZCOM_COMMAND_TYPE_CONFIGURATION_WRITE)
            {
              // Magazine index is read from bytes 1-2 and slot index from bytes 3-4.
              UInt16 magIndex = MTBTool.ConvertCan29UShort(dataBytes, 1);
              UInt16 slotIndex = MTBTool.ConvertCan29UShort(dataBytes, 3);

              // Slot 2 gives 1 << 10 = 0x0400; on magazine 1 with 0x0555, the AND is non-zero, so
              // the slot is taken out, leaving 0x0155. Slot 1 gives 0x0800, the AND is zero, and
              // the result is error 111.
              ushort toggleValue = (ushort)(1 << (12 - slotIndex));
              // A magazine index matching neither magazine leaves both masks and errorCode
              // unchanged, so the motion still runs.
              if (magIndex == (UInt16)MTBTool.Config.LoaderCastorSimulation.MagazinNumber.magazine1)
              {
                if ((m_Mag1Status & toggleValue) == 0)
                {
                  errorCode = ERR_MTP_NOT_GRIPPED;
                }
                else
                {
                  m_Mag1Status &= (UInt16)(~toggleValue);
                }
              }
              else if (magIndex == (UInt16)MTBTool.Config.LoaderCastorSimulation.MagazinNumber.magazine2)
              {
                if ((m_Mag2Status & toggleValue) == 0)
                {
                  errorCode = ERR_MTP_NOT_GRIPPED;
                }
                else
                {
                  m_Mag2Status &= (UInt16)(~toggleValue);
                }
              }

              // On error 111 the request skips motion and events and goes straight to the final
              // answer carrying the code.
              if (errorCode == (short)CZCOM_ERROR_ERROR.CZCOM_ERROR_OK)
              {
                m_status |= LoaderStatus.IsMoving;
                if (m_MonitoringInfos[(int)MTBCastorLoaderDeviceCmds.methodIdDevLoaderMagazine1].mode > 0 || m_MonitoringInfos[(int)MTBCastorLoaderDeviceCmds.methodIdDevLoaderMagazine2].mode > 0)
                  m_CSBase.Can29Answer(0x7, m_CmdNr, 1 /*cmdSubNr*/, procID, errorCode, new Object[] { m_CanID, (UInt32)m_status });

                Thread.Sleep(2000);
                m_status &= ~LoaderStatus.IsMoving;

                if (m_MonitoringInfos[(int)MTBCastorLoaderDeviceCmds.methodIdDevLoaderMagazine1].mode > 0 || m_MonitoringInfos[(int)MTBCastorLoaderDeviceCmds.methodIdDevLoaderMagazine2].mode > 0)
                {
                  m_CSBase.Can29Answer(0x7, m_CmdNr, 1 /*cmdSubNr*/, procID, errorCode, new Object[] { m_CanID, (UInt32)m_status });
                  // After motion the new masks of both magazines are also pushed under the
                  // cassette positions sub number.
                  m_CSBase.Can29Answer(0x7, m_CmdNr, (short)MTBCastorLoaderDeviceCmds.cmdCassettePositions, procID, errorCode, new Object[] { m_CanID, m_Mag1Status, m_Mag2Status });
                }
              }
              m_CSBase.Can29Answer((short)CZCOM_PROCESS_CTRL_BYTES.CZCOM_PROCESS_CTRL_BYTE_PROCENT, CmdNr, cmdSubNr, procID, errorCode, new Object[] { m_CanID, magIndex, slotIndex });
              return true;
            }
            break;
          }
        case 0xC3: //StagePosToCassette
          {
            if (CmdClass == (short)CZCOM_COMMAND_TYPES.CZCOM_COMMAND_TYPE_CONFIGURATION_WRITE)
            {
              UInt16 newMagIndex = MTBTool.ConvertCan29UShort(dataBytes, 1);
              UInt16 newSlotIndex = MTBTool.ConvertCan29UShort(dataBytes, 3);
              // Unlike 0xC2, the bit is set without checking whether the slot is already occupied,
              // so this request never reports an error.
              ushort toggleValue = (ushort)(1 << (12 - newSlotIndex));

              if (newMagIndex == (UInt16)MTBTool.Config.LoaderCastorSimulation.MagazinNumber.magazine1)
              {
                m_Mag1Status |= toggleValue;
              }
              else if (newMagIndex == (UInt16)MTBTool.Config.LoaderCastorSimulation.MagazinNumber.magazine2)
              {
                m_Mag2Status |= toggleValue;
              }

              m_status |= LoaderStatus.IsMoving;
              if (m_MonitoringInfos[(int)MTBCastorLoaderDeviceCmds.methodIdDevLoaderMagazine1].mode > 0 || m_MonitoringInfos[(int)MTBCastorLoaderDeviceCmds.methodIdDevLoaderMagazine2].mode > 0)
                m_CSBase.Can29Answer(0x7, m_CmdNr, 1 /*cmdSubNr */, procID, errorCode, new Object[] { m_CanID, (UInt32)m_status });

              Thread.Sleep(2000);
              m_status &= ~LoaderStatus.IsMoving;
              if (m_MonitoringInfos[(int)MTBCastorLoaderDeviceCmds.methodIdDevLoaderMagazine1].mode > 0 || m_MonitoringInfos[(int)MTBCastorLoaderDeviceCmds.methodIdDevLoaderMagazine2].mode > 0)
              {
                m_CSBase.Can29Answer(0x7, m_CmdNr, 1 /*cmdSubNr*/, procID, errorCode, new Object[] { m_CanID, (UInt32)m_status });
                m_CSBase.Can29Answer(0x7, m_CmdNr, (short)MTBCastorLoaderDeviceCmds.cmdCassettePositions, procID, errorCode, new Object[] { m_CanID, m_Mag1Status, m_Mag2Status });
              }
              m_CSBase.Can29Answer((short)CZCOM_PROCESS_CTRL_BYTES.CZCOM_PROCESS_CTRL_BYTE_PROCENT, CmdNr, cmdSubNr, procID, errorCode, new Object[] { m_CanID, newMagIndex, newSlotIndex });
              return true;
            }
            break;
          }
        // Cassette change: after 2 s both masks are replaced with random values, and the final
        // answer carries both of them.
        case 0xC4: //CassettePosChanged
          {
            if (CmdClass == (short)CZCOM_COMMAND_TYPES.CZCOM_COMMAND_TYPE_CONFIGURATION_WRITE)
            {
              m_status |= LoaderStatus.IsMoving;
              if (m_MonitoringInfos[(int)MTBCastorLoaderDeviceCmds.methodIdDevLoaderMagazine1].mode > 0 || m_MonitoringInfos[(int)MTBCastorLoaderDeviceCmds.methodIdDevLoaderMagazine2].mode > 0)
                m_CSBase.Can29Answer(0x7, m_CmdNr, 1 /*cmdSubNr */, procID, errorCode, new Object[] { m_CanID, (UInt32)m_status });

              Thread.Sleep(2000);
              // Next(4096) yields 0..4095, so only bits 0..11 can be set and slot 0 (bit 12)
              // always ends empty.
              m_Mag1Status = (ushort)(m_rnd.Next(4096));
              m_Mag2Status = (ushort)(m_rnd.Next(4096));

              m_status &= ~LoaderStatus.IsMoving;
              if (m_MonitoringInfos[(int)MTBCastorLoaderDeviceCmds.methodIdDevLoaderMagazine1].mode > 0 || m_MonitoringInfos[(int)MTBCastorLoaderDeviceCmds.methodIdDevLoaderMagazine2].mode > 0)
              {
                m_CSBase.Can29Answer(0x7, m_CmdNr, 1 /*cmdSubNr */, procID, errorCode, new Object[] { m_CanID, (UInt32)m_status });
                m_CSBase.Can29Answer(0x7, m_CmdNr, (short)MTBCastorLoaderDeviceCmds.cmdCassettePositions, procID, errorCode, new Object[] { m_CanID, m_Mag1Status, m_Mag2Status });
              }
              m_CSBase.Can29Answer((short)CZCOM_PROCESS_CTRL_BYTES.CZCOM_PROCESS_CTRL_BYTE_PROCENT, CmdNr, cmdSubNr, procID, errorCode, new Object[] { m_CanID, m_Mag1Status, m_Mag2Status });
              return true;
            }
            else if (CmdClass == (short)CZCOM_COMMAND_TYPES.CZCOM_COMMAND_TYPE_GET)
            {
              // The GET is answered with both masks but then breaks, so the method returns false
              // for it.
              m_CSBase.Can29Answer(0x8, m_CmdNr, cmdSubNr, procID, errorCode, new Object[] { m_CanID, m_Mag1Status, m_Mag2Status });
            }
            break;
          }
        case 0xC7: //MagazinPosStep
          {
            if (CmdClass == (short)CZCOM_COMMAND_TYPES.CZCOM_COMMAND_TYPE_CONFIGURATION_WRITE)
            {
              UInt16 magIndex = MTBTool.ConvertCan29UShort(dataBytes, 1);
              UInt16 stepIndex = MTBTool.ConvertCan29UShort(dataBytes, 3);

              // Same slot-to-bit mapping as 0xC2: step n toggles bit (12 - n).
              ushort toggleValue = (ushort)(1 << (12 - stepIndex));

              m_status |= LoaderStatus.IsMoving;
              if (m_MonitoringInfos[(int)MTBCastorLoaderDeviceCmds.methodIdDevLoaderMagazine1].mode > 0 || m_MonitoringInfos[(int)MTBCastorLoaderDeviceCmds.methodIdDevLoaderMagazine2].mode > 0)
                m_CSBase.Can29Answer(0x7, m_CmdNr, 1 /*cmdSubNr */, procID, errorCode, new Object[] { m_CanID, (UInt32)m_status });

              Thread.Sleep(100);

              // A coin flip decides whether the stepped slot ends filled or empty, each with equal
              // odds.
              bool filled = m_rnd.Next(2) == 1;
              if (magIndex == (UInt16)MTBTool.Config.LoaderCastorSimulation.MagazinNumber.magazine1)
              {
                if (filled)
                  m_Mag1Status |= toggleValue;
                else
                  m_Mag1Status &= (UInt16)(~toggleValue);
              }
              else if (magIndex == (UInt16)MTBTool.Config.LoaderCastorSimulation.MagazinNumber.magazine2)
              {
                if (filled)
                  m_Mag2Status |= toggleValue;
                else
                  m_Mag2Status &= (UInt16)(~toggleValue);
              }

              m_status &= ~LoaderStatus.IsMoving;
              if (m_MonitoringInfos[(int)MTBCastorLoaderDeviceCmds.methodIdDevLoaderMagazine1].mode > 0 || m_MonitoringInfos[(int)MTBCastorLoaderDeviceCmds.methodIdDevLoaderMagazine2].mode > 0)
              {
                m_CSBase.Can29Answer(0x7, m_CmdNr, 1 /*cmdSubNr*/, procID, errorCode, new Object[] { m_CanID, (UInt32)m_status });
                m_CSBase.Can29Answer(0x7, m_CmdNr, (short)MTBCastorLoaderDeviceCmds.cmdCassettePositions, procID, errorCode, new Object[] { m_CanID, m_Mag1Status, m_Mag2Status });
              }
              m_CSBase.Can29Answer((short)CZCOM_PROCESS_CTRL_BYTES.CZCOM_PROCESS_CTRL_BYTE_PROCENT, CmdNr, cmdSubNr, procID, errorCode, new Object[] { m_CanID, m_Mag1Status, m_Mag2Status });
              return true;
            }
            break;
          }
        case 0xC8: //CassettePosStep
          {
            if (CmdClass == (short)CZCOM_COMMAND_TYPES.CZCOM_COMMAND_TYPE_CONFIGURATION_WRITE)
            {
              // Only bytes 1-2 are read; any value other than magazine 1 regenerates magazine 2.
              UInt16 magIndex = MTBTool.ConvertCan29UShort(dataBytes, 1);

              m_status |= LoaderStatus.IsMoving;
              if (m_MonitoringInfos[(int)MTBCastorLoaderDeviceCmds.methodIdDevLoaderMagazine1].mode > 0 || m_MonitoringInfos[(int)MTBCastorLoaderDeviceCmds.methodIdDevLoaderMagazine2].mode > 0)
                m_CSBase.Can29Answer(0x7, m_CmdNr, 1 /*cmdSubNr */, procID, errorCode, new Object[] { m_CanID, (UInt32)m_status });

              Thread.Sleep(1000);

              if (magIndex == (UInt16)MTBTool.Config.LoaderCastorSimulation.MagazinNumber.magazine1)
              {
                m_Mag1Status = (UInt16)(m_rnd.Next(4096));
              }
              else
              {
                m_Mag2Status = (UInt16)(m_rnd.Next(4096));
              }

              m_status &= ~LoaderStatus.IsMoving;
              if (m_MonitoringInfos[(int)MTBCastorLoaderDeviceCmds.methodIdDevLoaderMagazine1].mode > 0 || m_MonitoringInfos[(int)MTBCastorLoaderDeviceCmds.methodIdDevLoaderMagazine2].mode > 0)
              {
                m_CSBase.Can29Answer(0x7, m_CmdNr, 1 /*cmdSubNr*/, procID, errorCode, new Object[] { m_CanID, (UInt32)m_status });
                m_CSBase.Can29Answer(0x7, m_CmdNr, (short)MTBCastorLoaderDeviceCmds.cmdCassettePositions, procID, errorCode, new Object[] { m_CanID, m_Mag1Status, m_Mag2Status });
              }
              m_CSBase.Can29Answer((short)CZCOM_PROCESS_CTRL_BYTES.CZCOM_PROCESS_CTRL_BYTE_PROCENT, CmdNr, cmdSubNr, procID, errorCode, new Object[] { m_CanID, m_Mag1Status, m_Mag2Status });
              return true;
            }
            break;
          }
        case 0xC9: //magazin step up/down
          {
            if (CmdClass == (short)CZCOM_COMMAND_TYPES.CZCOM_COMMAND_TYPE_CONFIGURATION_WRITE)
            {
              // Magazine step up or down only simulates 1 s of motion; no mask changes.
              m_status |= LoaderStatus.IsMoving;
              if (m_MonitoringInfos[(int)MTBCastorLoaderDeviceCmds.methodIdDevLoaderMagazine1].mode > 0 || m_MonitoringInfos[(int)MTBCastorLoaderDeviceCmds.methodIdDevLoaderMagazine2].mode > 0)
                m_CSBase.Can29Answer(0x7, m_CmdNr, 1 /*cmdSubNr*/, procID, errorCode, new Object[] { m_CanID, (UInt32)m_status });

              Thread.Sleep(1000);
              m_status &= ~LoaderStatus.IsMoving;
              if (m_MonitoringInfos[(int)MTBCastorLoaderDeviceCmds.methodIdDevLoaderMagazine1].mode > 0 || m_MonitoringInfos[(int)MTBCastorLoaderDeviceCmds.methodIdDevLoaderMagazine2].mode > 0)
                m_CSBase.Can29Answer(0x7, m_CmdNr, 1 /*cmdSubNr*/, procID, errorCode, new Object[] { m_CanID, (UInt32)m_status });

              m_CSBase.Can29Answer((short)CZCOM_PROCESS_CTRL_BYTES.CZCOM_PROCESS_CTRL_BYTE_PROCENT, CmdNr, cmdSubNr, procID, errorCode, new Object[] { m_CanID });
              return true;
            }
            break;
          }

        #endregion
        }
      }
      // Reached by unmatched command numbers, sub numbers or command classes, and by the break
      // after the 0xC4 GET answer.
      return false;
    }

    #endregion
  }
  #endregion
}
