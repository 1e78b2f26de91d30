using System;
namespace ZENLELIO.MTB.Simulation
{
  /// <summary>
  /// basic module to simulate devices that have a String Interface (PALM)
  /// </summary>
  public class MTBSimBasePALM : MTBSimBase
  {
    /// <summary>
    /// create a PALM interface that simulates a MTB String Interface
    /// </summary>
    protected MTBSimBasePALM(CZCANSRVLib.CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
      : base(portType, portNumber, baudRate, handShake, CZCANSRVLib.CZCom_FormatFilter.czcom_FormatFilterString, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
    {
      //set the address of this module to the CPS base of the PALM devices
      SimPort.SimAddress = 0x100;
    }

    /// <summary>
    /// Only string requests are handled; every other message type is ignored.
    /// </summary>
    protected override void OnReceivedMsg(CZCANSRVLib.CZCom_MessageType type, Int16 DestAddr, Int16 SourceAddr, Int16 CmdClass, Int16 CmdNr, Int16 cmdSubNr, Int16 procID, object data)
    {
      if (type == CZCANSRVLib.CZCom_MessageType.czcom_MsgStringRequest)
      {
        TreatStringMessage(ConvertVariantToString(data), procID);
      }
    }

    /// <summary>
    /// called from derived classes to send an answer to the CSPort
    /// </summary>
    public void PALMAnswer(string answer, Int16 procID)
    {
      SimPort.Send(answer, procID);
    }
    /// <summary>
    /// all events from the host, here you can with every derived class differentiate which command set you use
    /// this generic version just loops through all components and tries to find one component that understand the message
    /// it does not care if more than one component understands the message
    /// </summary>
    /// <param name="msgData">the CSMessage that was received</param>
    protected virtual void TreatStringMessage(string msgData, Int16 procID)
    {
      // Components are tried in the order they were added, and the first one that returns true
      // ends the search. Every component must implement IMTBSimPALMComponent or the cast in the
      // loop throws.
      foreach (IMTBSimPALMComponent smc in Components)
      {
        if (smc.ProcessCommand(msgData, procID))
        {
          return;
        }
      }
    }
  }
}
