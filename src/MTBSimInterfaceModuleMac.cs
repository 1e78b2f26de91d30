/*
 * Acts as the controller's interface module at device address 0. Its alternate address 32 lets the
 * inherited MAC6000 handler also answer queries sent to address 32. It accepts request bytes A, B,
 * R and D, and the text commands VER and REPORT. Anything else returns false so that other
 * components can take it.
 */
namespace ZENLELIO.MTB.Simulation
{
  public class MTBSimInterfaceModuleMac : MTBSimModuleMac
    {
      public MTBSimInterfaceModuleMac(MTBSimDeviceMac CSDeviceMac)
      : base(CSDeviceMac, 0)
      {
        // Setting altDevAddr to 32 enables the second address test in
        // MTBSimModuleMac.ProcessMac6000Command.
        altDevAddr = 32;
        ModuleId = "";
        ModuleDate = new System.DateTime(2010, 1, 27);
        Version = 0x78;
        Switches = 0;
      }



    

      public override bool ProcessReqCommand(byte[] cmd, short procID)
      {
        switch (cmd[0])
        {
          case (byte)'A':
            return true; // handled
          case (byte)'B':
            return true; // handled
          case (byte)'R':
            Reset();
            return true; // handled
          case (byte)'D':
            return true; // handled
          default:
            return false;
        }
      }

      private void Reset()
      {
        
      }

      public override bool ProcessHighLevelCommand(string cmd, short procID)
      {
        // Only the first whitespace-separated word, upper-cased, selects the command, so "ver 1"
        // matches VER.
        string token = cmd.ToUpperInvariant().Split()[0];
        switch (token)
        {
          case "VER":
            if (CSDeviceMac.ControllerType == "MAC5000")
            {
            CSDeviceMac.Answer("Version no. : 8.400 MAC5000 Simulation\n", procID);
            }
            else if (CSDeviceMac.ControllerType == "MAC6000")
            {
            CSDeviceMac.Answer("Version no. : 12.200 MAC6000 Simulation\n", procID);
            }
            // The ":A" line follows the version text for both known types, and it is the only
            // reply when the type is neither MAC5000 nor MAC6000.
            CSDeviceMac.Answer(":A\n", procID);
            return true;
          case "REPORT":
            CSDeviceMac.Answer(":A\n", procID);
            return true;
          default:
            return false;
        }
      }
    }

}
