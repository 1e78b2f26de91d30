/*
 * Simulates a MAC-type stage controller on a communication port. Incoming messages are routed by
 * type. MAC6000 commands go to each registered component in turn, and other types go to the base
 * handler. Low-level byte frames are parsed into a MacLowLevelCommand and offered to the
 * components until one returns true. Components reply through the answer helpers here, which
 * encode integers little-endian and send them over SimPort. The interface module is registered in
 * the constructor. InitFromXML reads the controller type, configures the interface module and then
 * calls Init on every component.
 */
using System.Xml;
using CZCANSRVLib;
using ZENLELIO.MTB.Simulation;

namespace ZENLELIO.MTB.Simulation
{
  public class MTBSimDeviceMac: MTBSimBaseMac
  {
    private string controllerType;
    private MTBSimInterfaceModuleMac interfaceModule;
    private object syncObject;
    public MTBSimDeviceMac(CZCom_PortType portType, int portNumber, int baudRate,
      bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity,
      int RS232StopBits): base(portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
    {
      // This is the default type. InitFromXML replaces it when the node has a ControllerType
      // child, and components read it to pick version text and limit bits.
      controllerType = "MAC6000";
      interfaceModule = new MTBSimInterfaceModuleMac(this);
      syncObject = new object();
      this.AddComponent(interfaceModule);
    }

    public override void InitFromXML(System.Xml.XmlNode node)
    {
      base.InitFromXML(node);
      XmlNode child;

      child = node["ControllerType"];
      if (child != null)
        controllerType = child.InnerXml;

      interfaceModule.InitFromXML(node);
      // Init runs after the controller type has been read, because stage axes choose their limit
      // bits from it inside Init.
      Init();
    }

    protected override void OnReceivedMsg(CZCom_MessageType type, short DestAddr, short SourceAddr, 
      short CmdClass, short CmdNr, short cmdSubNr, 
      short procID, object data)
    {
      // Messages that arrive through this override are handled one at a time under syncObject.
      lock (syncObject)
      {
        // For MAC6000 commands, CmdClass is passed on as the device address, CmdNr as the command
        // number and cmdSubNr as the sub-index.
        if (type == CZCom_MessageType.czComType_MAC6000_Command)
          TreatMac6000Message(CmdClass, CmdNr, cmdSubNr, (byte[])data, procID);
        else
          base.OnReceivedMsg(type, DestAddr, SourceAddr, CmdClass, CmdNr, cmdSubNr, procID, data);
      }
    }

    public void AnswerLowLevel(byte[] answer, short procID)
    {
      SimPort.SendMacLowLevel(answer, procID);
    }

    public void UIntAnswer(uint value, ushort len, short procID)
    {
      byte[] answer = MacLowLevelCommand.MakeUIntResponse(value, len);
      SimPort.SendMacLowLevel(answer, procID);
    }

    public void IntAnswer(int value, ushort len, short procID)
    {
      byte[] answer = MacLowLevelCommand.MakeIntResponse(value, len);
      SimPort.SendMacLowLevel(answer, procID);
    }

    public void AnswerMac6000(short DevAddr, short CmdNbr, short sIndex, byte[] msbData, short procID)
    {
      // The reply goes out with bit 0x80 set on the device address, so address 32 (0x20) is sent
      // as 0xA0.
      SimPort.SendMac6000((short)(DevAddr|0x80), CmdNbr, sIndex, msbData, procID);
    }

    protected virtual void TreatMac6000Message(short DevAddr, short CmdNbr, short sIndex, byte[] msgData, short procID)
    {
      // Components are asked in list order, and the first one that returns true ends the search,
      // so later components never see that command.
      foreach (MTBSimMacComponent_Ludl component in Components)
      {
        if (component.ProcessMac6000Command(DevAddr, CmdNbr, sIndex, msgData, procID))
          break;
      }
    }

    protected override void TreatLowLevelMessage(byte[] msgData, short procID)
    {
      // Frames that fail parsing, such as a wrong terminator or a length mismatch, are dropped
      // without any reply.
      MacLowLevelCommand command = new MacLowLevelCommand(msgData);
      if(!command.IsValid)
        return;
      foreach (MTBSimMacComponent_Ludl component in Components)
      {
        if (component.ProcessLowLevelCommand(command, procID))
          break;
      }
    }

    public string ControllerType
    {
      get { return controllerType; }
      set { controllerType = value; }
    }

    public void Init()
    {
      foreach (MTBSimMacComponent_Ludl component in Components)
        component.Init();
    }
  }
}
