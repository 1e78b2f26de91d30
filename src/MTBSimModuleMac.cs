/*
 * A generic module addressed by devAddr. On low-level frames it answers the short status '?' and
 * calls the virtual StartMotorMove and StopMotorMove hooks for 'G' and 'B'. It answers the 'i'
 * identity query with two replies that alternate. MAC6000 command 0x54 answers sub-index 2 with
 * the module date and sub-index 4 with type and module codes. Subclasses fill in the identity
 * fields in their constructors.
 */
namespace ZENLELIO.MTB.Simulation
{
  public class MTBSimModuleMac : MTBSimMacComponent_Ludl
  {

    
    protected string strDevId;
    /// <summary>
    /// The flag starts false and flips on each 'i' query, so the replies alternate between
    /// date/version first and id/switches second.
    /// </summary>
    bool ModuleInfoFlag;
    protected string ModuleId;
    protected byte Switches;
    protected System.DateTime ModuleDate;
    protected byte Version;
    protected byte ModuleCode;
    protected byte TypeCode;

    /// <summary>
    /// The one-argument base constructor sets devAddr and altDevAddr to -1, and devAddr is then
    /// overwritten here.
    /// </summary>
    public MTBSimModuleMac(MTBSimDeviceMac CSDeviceMac, short devAddr) : base(CSDeviceMac)
    {
      this.CSDeviceMac = CSDeviceMac;
      this.devAddr = devAddr;

    }

    public override bool ProcessLowLevelCommand(MacLowLevelCommand command, short procID)
    {
      if (command.DeviceAddress == devAddr)
      {
          // A short frame carrying '?', 'B' or 'G' is handled here. Any other short code falls
          // through to the 'i' switch below.
          if (command.IsShort)
          {
              switch (command.CommandCode)
              {
                  case 0x3f: // '?'
                      // Status is a single byte: 0x42 while IsBusy is true, 0x62 otherwise.
                      CSDeviceMac.UIntAnswer((byte)(IsBusy() ? 0x42 : 0x62), 1, procID);
                      return true;
                  case 0x42: // 'B'
                      StopMotorMove();
                      return true;
                  case 0x47: // 'G'
                      StartMotorMove();
                      return true;

              }
          }
          byte[] answer;
          switch (command.CommandCode)
        {
          case (byte)'i':
            answer = new byte[6];
            // With no module id, all six bytes are 0x60 and the flag is not toggled.
            if (ModuleId == null)
            {
              for (int i = 0; i < 6; i++)
                answer[i] = 0x60;
            }
            else
            {
              for (int i = 0; i < 6; i++)
                answer[i] = 0;
              if (ModuleInfoFlag)
              {
                // At most five id characters are copied, and unused bytes stay 0. For example,
                // "EMOT" with Switches 0x10 gives 'E','M','O','T',0,0x10.
                char[] ids = ModuleId.ToCharArray();
                for (int i = 0; i < ModuleId.Length && i < 5; i++)
                  answer[i] = (byte)ids[i];
                answer[5] = Switches;
              }
              else
              {
                // The date reply is '0', month, day, two-digit year and version, with byte 5 left
                // at 0. For example, 27 Jan 2010 with version 0x78 gives '0',1,27,10,0x78,0.
                answer[0] = (byte)'0';
                answer[1] = (byte)(ModuleDate.Month);
                answer[2] = (byte)(ModuleDate.Day);
                answer[3] = (byte)(ModuleDate.Year % 100);
                answer[4] = (byte)(Version);

              }
              ModuleInfoFlag = !ModuleInfoFlag;
            }
            CSDeviceMac.AnswerLowLevel(answer, procID);
            return true; // handled
        }
      }
      return false;
    }

    public override bool ProcessMac6000Command(short DevAddr, short CmdNbr, short sIndex, byte[] msgData, short procID)
    {
        // The command matches this module's own address, or address 32 when altDevAddr is 32. Only
        // command 0x54 is answered.
        if (DevAddr == devAddr || (DevAddr == 32 && altDevAddr == 32))
          if (CmdNbr == 0x54)
          {
              switch (sIndex)
              {
                  case 2:
                      {
                          byte[] val = new byte[4];
                          val[0] = (byte)ModuleDate.Day;
                          val[1] = (byte)ModuleDate.Month;
                          // The year is sent low byte first. For example, 2010 (0x07DA) gives 0xDA
                          // and then 0x07.
                          val[2] = (byte)(ModuleDate.Year % 256);
                          val[3] = (byte)(ModuleDate.Year / 256);
                          CSDeviceMac.AnswerMac6000(DevAddr, CmdNbr, sIndex, val, procID);
                          return true; // handled
                      }
                  case 4:
                      {
                          byte[] val = new byte[4];
                          // Bytes 0 and 3 stay zero.
                          val[1] = (byte)TypeCode;
                          val[2] = (byte)ModuleCode;
                          CSDeviceMac.AnswerMac6000(DevAddr, CmdNbr, sIndex, val, procID);
                          return true; // handled
                      }
              }
          }

      return false;
    }

    public override bool IsBusy()
    {
      return true;
    }

    public virtual void StartMotorMove()
    {
    }

    public virtual void StopMotorMove()
    {
    }
  }
}
