/*
 * Simulates a lamp controller whose voltage depends on four flags. The CT commands set Remote,
 * K3200, Standby and K3200Filter one at a time or together as a bitmask, and SetLampMode
 * recomputes ActVoltage from them. CV1 sets a voltage only in remote mode with the other three
 * flags off. OldVoltage keeps that voltage so that leaving standby or the K3200 modes outside
 * remote mode restores it.
 */
using System;
using System.Xml;

namespace ZENLELIO.MTB.Simulation
{
  public class MTBSimAxioplan2Lamp : IMTBSimCan11Component
  {
    private MTBSimBaseCan11 CSBase;
    private double ActVoltage;
    private double OldVoltage;
    private bool Remote;
    private bool K3200;
    private bool K3200Filter;
    private bool Standby;

    public MTBSimAxioplan2Lamp(MTBSimBaseCan11 CSBase)
    {
      this.CSBase = CSBase;
      ActVoltage = 4.0;
      OldVoltage = ActVoltage;
      Remote = false;
      K3200 = false;
      K3200Filter = false;
      Standby = false;
    }

    public void Dispose()
    {
    }

    public void InitFromXML(XmlNode node) 
    {
    }

    public bool ProcessCommand(string cmd, string param, Int16 procID)
    {
      if (cmd == "CV1") {
        if (Remote && !Standby && !K3200 && !K3200Filter)
        {
          // 1,5 V und 12,1 V effektiv
          ActVoltage = 1.5 + (((12.1 - 1.5) * double.Parse(param)) / 256);
          OldVoltage = ActVoltage;
        }
        return true;
      }  
      if (cmd == "Cv1") {
        // Reports the voltage on a 0..255 scale for 0..15 V, truncated: the initial 4.0 V gives 68
        // and 6.8 V gives 115.
        Int16 i = (Int16)(ActVoltage * (double)255 / (double)15);
        CSBase.Can11Answer(i.ToString(), procID);
        return true;
      }  
      if (cmd == "CT6") {
        // Any parameter other than the exact text "0" counts as on.
        Remote = (param != "0");
        SetLampMode();
        return true;
      }  
      if (cmd == "CT7") {
        K3200 = (param != "0");
        SetLampMode();
        return true;
      }  
      if (cmd == "CT8") {
        Standby = (param != "0");
        SetLampMode();
        return true;
      }  
      if (cmd == "CT9") {
        K3200Filter = (param != "0");
        SetLampMode();
        return true;
      }  
      // Bit 0x01 is Standby, 0x02 Remote, 0x04 K3200 and 0x08 K3200Filter. For example, 6 turns on
      // Remote and K3200 and clears the other two; Ct10 answers in the same layout.
      if (cmd == "CT10") {
        int intParam = int.Parse(param);
        Standby = ((intParam & 0x01) > 0);
        Remote = ((intParam & 0x02) > 0);
        K3200 = ((intParam & 0x04) > 0);
        K3200Filter = ((intParam & 0x08) > 0);
        SetLampMode();
        return true;
      }  
      if (cmd == "Ct6") {
        CSBase.Can11Answer((Remote)?"1":"0", procID);
        return true;
      }  
      if (cmd == "Ct7") {
        CSBase.Can11Answer((K3200)?"1":"0", procID);
        return true;
      }  
      if (cmd == "Ct8") {
        CSBase.Can11Answer((Standby)?"1":"0", procID);
        return true;
      }  
      if (cmd == "Ct9") {
        CSBase.Can11Answer((K3200Filter)?"1":"0", procID);
        return true;
      }  
      if (cmd == "Ct10") {
        int i = ((Standby)?0x01:0) + ((Remote)?0x02:0) + ((K3200)?0x04:0) + ((K3200Filter)?0x08:0);
        CSBase.Can11Answer(i.ToString(), procID);
        return true;
      }  
      return false;
    }

    /// <summary>
    /// In remote mode the voltage is left as it is. Otherwise K3200 or its filter forces 10.5 V,
    /// which takes precedence over the 0 V of standby, and with no flag set the last CV1 voltage
    /// returns.
    /// </summary>
    private void SetLampMode()
    {
      if (Remote)
        return;
      if (K3200 || K3200Filter)
        ActVoltage = 10.5;
      else if (Standby)
        ActVoltage = 0;
      else
        ActVoltage = OldVoltage;
    }
  }
}
