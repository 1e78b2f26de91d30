using System.Timers;
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
  class MTBSimDeviceSutterLambdaDG : MTBSimBaseRaw
  {
    private MTBSimDeviceSutterLambdaDGCommands m_commands;

    public MTBSimDeviceSutterLambdaDG(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
        : base(portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
    {
      m_commands = new MTBSimDeviceSutterLambdaDGCommands(this);
      AddComponent(m_commands);
    }
  }

  #region DG

  /// <summary>
  /// Byte-protocol filter switcher. Most commands are echoed back once, and position commands are
  /// echoed followed by CR.
  /// </summary>
  public class MTBSimDeviceSutterLambdaDGCommands : IMTBSimRawComponent
  {
    private MTBSimBaseRaw CSBase;
    private byte m_LastByteReceived;
    private byte m_Position;
    private byte m_Shutter;
    private byte m_Turboblanking;
    private byte m_Display;
    private byte m_TriggerMode;
    private bool m_RingBufferMode;
    private bool m_LoadRingBuffer;
    private int m_NumberOfRingBufferEntries;
    private byte[] m_CompletionAnswerRaw = new byte[] { 0x0d };


    /// <summary>
    /// Constructor of class
    /// </summary>
    public MTBSimDeviceSutterLambdaDGCommands(MTBSimBaseRaw CSBase)
    {
      this.CSBase = CSBase;
      m_Position = 0x00;
      m_Shutter = 0xAC;
      m_Turboblanking = 0xBC;
      m_Display = 0xDB;
      m_TriggerMode = 0xCB;
      m_RingBufferMode = false;
      m_LoadRingBuffer = false;
      m_NumberOfRingBufferEntries = 0;
      // 0xff never matches a valid first command, so the first reply is always sent.
      m_LastByteReceived = 0xff; // invalid byte
    }

    /// <summary>
    /// Destructor of class
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>
    /// Read XML Node which describes this simulation component
    /// </summary>
    /// <param name="node"></param>
    public void InitFromXML(System.Xml.XmlNode node)
    {
    }

    #region private methods

    /// <summary>
    /// A byte equal to the previous reply is not echoed again, so repeating the same command gets
    /// no second answer.
    /// </summary>
    public void SendAcknowledge(byte command)
    {
      if (command != m_LastByteReceived)
      {
        m_LastByteReceived = command;
        CSBase.Answer(new byte[] { command });
      }
    }

    /// <summary>
    /// Completion shares the last-byte memory with acknowledge, so a repeated position command is
    /// also answered only once.
    /// </summary>
    public void SendCompletion(byte command)
    {
      if (command != m_LastByteReceived)
      {
        m_LastByteReceived = command;
        CSBase.Answer(new byte[] { command, 0x0D });
      }
    }

    #endregion

    #region IMTBSimRawComponent Members

    public bool ProcessCommand(byte[] cmd)
    {
      // In ring-buffer mode only 0xF2 ends the mode; every other byte is swallowed without a
      // reply.
      if (m_RingBufferMode)
      {
        // turn off ring buffer
        if (cmd[0] == 0xF2)
        {
          m_RingBufferMode = false;
          SendAcknowledge(cmd[0]);
        }
        // all other commands are consumed silently

        return true;
      }
      else if (m_LoadRingBuffer)
      {
        // While loading, every byte up to 0xF0 counts as one entry, and each one is acknowledged.
        if (cmd[0] == 0xF0)
        {
          m_LoadRingBuffer = false;
        }
        else
        {
          ++m_NumberOfRingBufferEntries;
        }

        SendAcknowledge(cmd[0]);
        return true;
      }

      switch (cmd[0])
      {
        case 0xAA: // set mode enhanced transmission
        case 0xAC: // // set mode enhanced receive
          {
            m_Shutter = cmd[0];
            SendAcknowledge(cmd[0]);
            return true;
          }
        case 0xBA: // set mode enhanced transfer after end of movement
        case 0xBC: // set mode enhanced if receiving or transmitting, disable as soon as the shutter is moving (before and after)
          {
            m_Turboblanking = cmd[0];
            SendAcknowledge(cmd[0]);
            return true;
          }
        case 0xCA: // set trigger mode
        case 0xCB:
        case 0xCC:
        case 0xCD:
        case 0xCE:
        case 0xCF:
          {
            m_TriggerMode = cmd[0];
            SendAcknowledge(cmd[0]);
            return true;
          }
        case 0xDA: // set display
        case 0xDB:
          {
            m_Display = cmd[0];
            SendAcknowledge(cmd[0]);
            return true;
          }
        case 0xAB:
        case 0xEA: // set setting of SysCtrl
        case 0xEB:
        case 0xEC:
        case 0xED:
          {
            SendAcknowledge(cmd[0]);
            return true;
          }
        case 0xF1: // set ring buffer mode
          {
            m_RingBufferMode = true;
            SendAcknowledge(cmd[0]);
            return true;
          }
        // Load ring buffer (0xDF ... entries ... 0xF0)
        case 0xDF:
          {
            m_LoadRingBuffer = true;
            m_NumberOfRingBufferEntries = 0;

            SendAcknowledge(cmd[0]);
            return true;
          }
        // Restart is accepted with no reply at all.
        case 0xEE: // Operation restart
          {
            return true;
          }

        default:
          break;
      }

      // set position
      if (cmd[0] < 0x10)
      {
        m_Position = (byte)cmd[0];

        SendCompletion(cmd[0]);
        return true;
      }
      else if (cmd[0] < 0x20)
      {
        byte tmpPos = (byte)(cmd[0] & 0xFF);
        m_Position = (byte)tmpPos;
        SendCompletion(cmd[0]);
        return true;
      }

      // unknown command
      SendAcknowledge(cmd[0]);
      return true;
    }

    #endregion
  }

  #endregion
}
