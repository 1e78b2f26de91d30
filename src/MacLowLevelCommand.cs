/*
 * Parses one low-level frame: an address byte and a command byte, followed by nothing (3 bytes),
 * one expected answer length (4 bytes), or a count byte plus that many data bytes. Every frame
 * must end with CommandEnd, and any other shape leaves IsValid false. Data values are read
 * little-endian, and the static helpers build little-endian replies of a requested length.
 */
namespace ZENLELIO.MTB.Simulation
{
  public class MacLowLevelCommand
  {

    byte deviceAddress;
    byte commandCode;
    byte[] data;
    bool isValid;
    bool isShort;
    uint answerLength;

    public static readonly byte CommandEnd = 0x3a;

    public MacLowLevelCommand(byte[] cmd)
    {
      if ((cmd != null) && cmd.Length >= 3 &&
          (cmd[cmd.Length - 1] == CommandEnd))
      {
        deviceAddress = cmd[0];
        commandCode = cmd[1];
        if (cmd.Length == 3)
        {
          isShort = true;
          isValid = true;
          return;
        }
        else if (cmd.Length == 4)
        {
          answerLength = cmd[2];
          isValid = true;
          return;
        }
        else if (cmd[2] == cmd.Length - 4)
        {
          isValid = true;
          data = new byte[cmd[2]];
          for (int i = 0; i < cmd[2]; i++)
            data[i] = cmd[3 + i];
        }
      }
    }

    public bool IsValid
    {
      get { return isValid; }
    }

    public bool IsShort
    {
      get { return isShort; }
    }

    public byte DeviceAddress
    {
      get { return deviceAddress; }
    }

    public byte CommandCode
    {
      get { return commandCode; }
    }

    public uint AnswerLength
    {
      get { return answerLength; }
    }

    public byte[] Data
    {
      get { return data; }
    }

    public uint UInt32Value
    {
      get
      {
        if (data == null)
          return 0;
        uint val = 0;
        for (int i = data.Length - 1; i >= 0; i--)
        {
          // Byte i is shifted by 8*i, so data[0] is the least significant byte.
          val |= ((uint)data[i] << (i * 8));
        }

        return val;
      }
    }

    public int Int32Value
    {
      get
      {
        if (data == null)
          return 0;
        int val = 0;
        for (int i = data.Length - 1; i >= 0; i--)
        {
          val |= ((int)data[i] << (i * 8));
        }
        // The left shift followed by an arithmetic right shift sign-extends shorter values. For
        // example, three bytes FF FF FF become 0x00FFFFFF, then 0xFFFFFF00, then -1.
        val <<= (4-data.Length)*8;
        val >>= (4 - data.Length)*8;

        return val;
      }
    }

    public static byte[] MakeIntResponse(int val, ushort len)
    {
      byte[] answer = new byte[len];
      for (int i = 0; i < len; i++)
      {
        // Only the low len bytes are kept. For example, -1 with len 3 gives FF FF FF.
        answer[i] = (byte)((val >> (i * 8)) & 255);
      }
      return answer;
    }

    public static byte[] MakeUIntResponse(uint val, ushort len)
    {
      byte[] answer = new byte[len];
      for (int i = 0; i < len; i++)
      {
        // This is the same little-endian truncation for unsigned values. For example, 0xD4CD with
        // len 2 gives CD D4.
        answer[i] = (byte)((val >> (i * 8)) & 255);
      }
      return answer;
    }
  }
}
