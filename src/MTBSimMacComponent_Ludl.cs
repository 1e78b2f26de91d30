/*
 * Base class for the controller's components. Every Process method here returns false, which tells
 * the device to offer the command to the next component, so subclasses override only the commands
 * they answer. The raw-byte low-level overload parses the frame and forwards it to the parsed
 * overload.
 */
using System.Xml;


namespace ZENLELIO.MTB.Simulation
{
  public class MTBSimMacComponent_Ludl : IMTBSimComponent, IMTBSimMacComponent
  {

    protected MTBSimDeviceMac CSDeviceMac;
    protected short devAddr;
    protected short altDevAddr;

    public MTBSimMacComponent_Ludl(MTBSimDeviceMac CSDeviceMac, short devAddr)
    {
      this.CSDeviceMac = CSDeviceMac;
      this.devAddr = devAddr;
      // An altDevAddr of -1 never passes the module's address-32 test, so only devAddr applies.
      this.altDevAddr = -1;
    }

    public MTBSimMacComponent_Ludl(MTBSimDeviceMac CSDeviceMac)
    {
      this.CSDeviceMac = CSDeviceMac;
      this.devAddr = -1;
      this.altDevAddr = -1;
    }

    virtual public void Dispose()
      {

      }

    virtual public void InitFromXML(System.Xml.XmlNode node)
      {
      }

    virtual public bool ProcessReqCommand(byte[] cmd, short procID)
    {
      return false;
    }

    virtual public bool ProcessLowLevelCommand(byte[] cmd, short procID)
      {
        // Parsing happens here so that subclasses override only the MacLowLevelCommand overload.
        // An unparsable frame counts as not handled.
        MacLowLevelCommand command = new MacLowLevelCommand(cmd);
        if (!command.IsValid)
          return false;
        return ProcessLowLevelCommand(command, procID);
      }

    virtual public bool ProcessHighLevelCommand(string cmd, short procID)
      {
        return false;
      }

    virtual public bool ProcessMac6000Command(short DevAddr, short CmdNbr, short sIndex, byte[] msgData, short procID)
    {
        return false;
    }

    virtual public bool ProcessLowLevelCommand(MacLowLevelCommand command, short procID)
    {
        return false;
    }



    public short DevAddr
      {
        get { return devAddr; }
      }

    virtual public void Init()
      {
      }

    virtual public bool IsBusy()
      {
        // This default reports busy unconditionally. MTBSimStageAxisMac overrides it from its move
        // state.
        return true;
      }
  }
}
