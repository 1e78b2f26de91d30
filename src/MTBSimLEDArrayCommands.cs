/*
 * Simulates one addressable LED array unit: ProcessCommand takes a decoded CAN29 message and acts
 * only on the LEDARRAY command whose first data byte equals this unit's device ID. It then changes
 * or reports the held state and answers through the owner's Can29Answer. The lock mask and the
 * monitoring table are read from the owner's shared MTBSimDeviceLEDArrayCommands object. Writes
 * come from MAIN_CONTROLLER or BROADCAST, only MAIN_CONTROLLER gets a reply, and MAIN_USER reads.
 * A real change is also pushed to monitors when entry 16 or 17 of that table is positive.
 */
using System;
using System.Xml;

using CZCANSRVLib;

using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.Simulation
{
  public class MTBSimLEDArrayCommands : IMTBSimCan29Component
  {
    /// <summary>
    /// Owning simulated device; every reply and monitor notification in ProcessCommand goes out
    /// through its Can29Answer.
    /// </summary>
    protected MTBSimBaseCan29 m_CSBase;
    /// <summary>
    /// Parsed from the constructor string; ProcessCommand ignores any message whose first data byte
    /// differs, and the same value selects bit 1 &lt;&lt; ID in the shared lock mask.
    /// </summary>
    protected byte m_DevID;

    // the commands's data ======================================================
    // (direct access to the device content possible)

    //device type specific commands' variables
    MTBSimDeviceLEDArrayCommands m_DeviceCommands;
    short m_CalibrationReference;
    short m_CalibrationMeasurement;
    short m_Brightness;
    byte m_TriggerChannel;
    /// <summary>
    /// Held on/off byte as last written by an LEDARRAY_ON variant; stored and echoed without any
    /// range check.
    /// </summary>
    byte m_IsOn;
    byte m_FanIsOn;
    /// <summary>
    /// Held as an unsigned 16-bit value, decoded from two message bytes by the fan speed
    /// sub-commands.
    /// </summary>
    ushort m_FanSpeed;
    string m_SerialNumber;
    string m_OrderID;
    string m_Wavelength;
    string m_Color;    
    /// <summary>
    /// Result codes put into replies: ERR_DEVICE_LOCKED when an autolock write meets a set lock
    /// bit, ERR_DEVICE_NOT_LOCKED when a WITHOUT_AUTOLOCK write finds the bit clear.
    /// </summary>
    protected const short ERR_DEVICE_LOCKED = 20;
    protected const short ERR_DEVICE_NOT_LOCKED = 35;
    protected const short ERR_WRONG_MODE = 39;

    /// <summary>
    /// Indexed [layer, pattern]: 4 layers by 24 patterns, each a 51-byte buffer (6 * 8 + 1 + 2)
    /// filled by LEDARRAY_UDC_WRITE_DIRECT and returned whole to MAIN_USER reads.
    /// </summary>
    byte[,][] m_UserDefinedPatterns; 

    /// <summary>
    /// The contrast group (style, NA, angle, dark NA, RGB) is changed together:
    /// LEDARRAY_UDC_CONTRAST_NA sets all of it, LEDARRAY_UDC_WRITE_DIRECT resets it to style 0, NA
    /// and dark NA -1, RGB 100 and angle 0.
    /// </summary>
    byte m_StyleOfContrast;
    /// <summary>
    /// Sub-pattern count follows the contrast style or becomes 4 after a direct pattern write;
    /// clients can only read it.
    /// </summary>
    byte m_NumberOfSubPattern;
    byte m_ActiveSubPattern;
    float m_NA;
    ushort m_Angle;
    float m_NADark;
    byte m_R;
    byte m_G;
    byte m_B;

    //device type specific commands' variables end
    // the commands's data end =================================================

    // construction/destruction =================================================
    public MTBSimLEDArrayCommands(MTBSimBaseCan29 CSBase, string DevID)
    {
      m_CSBase = CSBase;
      // Byte.Parse throws for text that is not a whole number from 0 to 255, so DevID must fit the
      // one-byte ID carried in dataBytes[0].
      m_DevID = Byte.Parse(DevID);

      // The owner must be an MTBSimDeviceLEDArray, or the cast throws, and its m_DeviceCommands
      // must already exist: the reference is taken once here and read on every command.
      m_DeviceCommands = ((MTBSimDeviceLEDArray)m_CSBase).m_DeviceCommands;
      
      m_CalibrationReference = 1023;
      // 0.95 * 1023 = 971.85, which the cast truncates to 971.
      m_CalibrationMeasurement = (short)(0.95 * m_CalibrationReference);
      
      m_Brightness = 100;
      
      m_IsOn = 2;
      
      m_FanIsOn = 2;
      m_FanSpeed = 50;

      // Trigger channel is offset from the device ID: device 1 gets channel 3.
      m_TriggerChannel = (byte)(m_DevID + 2);

      m_SerialNumber = "0";
      m_OrderID = "000000-0000-000";
      m_Wavelength = "0";
      m_Color = "";

      //generate default user defined patterns (4 layers x 24 patterns)
      m_UserDefinedPatterns = new Byte[4, 24][];
      // All 96 buffers are allocated up front and start zeroed, so a MAIN_USER read of a
      // never-written slot returns 51 zero bytes rather than failing.
      for (int indLayer = 0; indLayer < 4; indLayer++)
        for (int indPattern = 0; indPattern < 24; indPattern++)
          m_UserDefinedPatterns[indLayer, indPattern] = new Byte[6 * 8 + 1 + 2];

      // Starting style is 1, not the 0 a direct pattern write sets, so the first
      // LEDARRAY_UDC_WRITE_DIRECT always resets the contrast group and notifies any active
      // monitors.
      m_StyleOfContrast = 1;
      m_NumberOfSubPattern = 1;
      m_ActiveSubPattern = 1;
      m_NA = -1.0F;
      m_Angle = 0;
      m_NADark = -1.0F;
      m_R = 100;
      m_G = 100;
      m_B = 100;
    }

    // construction/destruction end =============================================

    public virtual void LocksChanged(Object locks)
    {
    }

    public virtual void Dispose()
    {
    }

    /// <summary>
    /// All four child elements must be present: the XmlNode indexer yields null for a missing one
    /// and reading InnerText then throws, leaving the fields read before it already overwritten.
    /// </summary>
    public virtual void InitFromXML(XmlNode node)
    {
      m_Wavelength = node["Wavelength"].InnerText;
      m_OrderID = node["OrderNo"].InnerText;
      m_SerialNumber = node["SerialNo"].InnerText;
      m_Color = node["Color"].InnerText;
    }

    public virtual void StartSimulation()
    {
    }

    /// <summary>
    /// Actual handling of CAN messages addressed to the LED array
    /// </summary>
    /// <param name="DestAddr">destination CAN address</param>
    /// <param name="SourceAddr">source CAN address</param>
    /// <param name="CmdClass">MTB Command set class</param>
    /// <param name="CmdNr">MTB Command number</param>
    /// <param name="cmdSubNr">MTB Command sub number</param>
    /// <param name="procID">MTB procId</param>
    /// <param name="dataBytes">remaining data in the CAN message</param>
    /// <returns>true if msg was handled, false if not</returns>
    public virtual 
      bool ProcessCommand(short DestAddr, 
                          short SourceAddr, 
                          short CmdClass, 
                          short CmdNr, 
                          short cmdSubNr, 
                          short procID, 
                          byte[] dataBytes)
    {
      // A command number other than LEDARRAY falls through to the final return false.
      ECAN29Commands cmdNr = (ECAN29Commands)CmdNr;
      
      // A null or empty payload can't carry the device byte, so the message is left unhandled.
      if(dataBytes == null || dataBytes.Length == 0)
        return false;

      // check the dev structure
      byte dev = (byte)dataBytes[0];
      // Messages for another device ID return false, so they count as not handled by this unit.
      if(dev != m_DevID)
        return false;

      // prepare the answer
      short result = 0;

      // Each sub-command below returns true once it has accepted or answered the message, and
      // false for a command class it does not serve.
      if(cmdNr == ECAN29Commands.LEDARRAY)
      {
        switch ((ESubCmd_LEDArray)cmdSubNr)
        {
          // Autolock write: if the shared mask has this device's bit set, e.g. device 3 with mask
          // 0x08, nothing changes and the reply carries ERR_DEVICE_LOCKED with the unchanged
          // brightness.
          case ESubCmd_LEDArray.LEDARRAY_BRIGHTNESS:
            if(CmdClass == (short)ECAN29CmdClass.MAIN_CONTROLLER 
               || CmdClass == (short)ECAN29CmdClass.BROADCAST)
            {
              if ((m_DeviceCommands.m_LockMask & (1 << dev)) != 0)
              {
                // device is locked
                result = ERR_DEVICE_LOCKED;
              }
              else
              {
                // set the new value
                short brightness = MTBTool.ConvertCan29Short(dataBytes, 1);
                // Monitors hear only of a real change; the notice carries the new value itself, so
                // it can be sent before the assignment.
                if (brightness != m_Brightness)
                  if (m_DeviceCommands.m_MonitoringNodes[16] > 0 ||
                      m_DeviceCommands.m_MonitoringNodes[17] > 0)
                  {
                    // The notice puts 0x99 in the procID position with a zero result, while the
                    // controller reply echoes the caller's procID.
                    m_CSBase.Can29Answer(7, CmdNr, (short)ESubCmd_LEDArray.LEDARRAY_BRIGHTNESS, 0x99, 0,
                                         dev, brightness);
                  }
                // BROADCAST senders change the value but get no reply; only MAIN_CONTROLLER is
                // answered, with the result code and the value now held.
                m_Brightness = brightness;
              }

              // answer to acceptable messages
              if (CmdClass == (short)ECAN29CmdClass.MAIN_CONTROLLER)
                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, result, dev, m_Brightness);
            }
            else if (CmdClass == (short)ECAN29CmdClass.MAIN_USER)
            {
              // MAIN_USER reads the held brightness without changing it or checking the lock.
              m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, result, dev, m_Brightness);
            }
            else
            {
              // Any other class is refused, so the message stays unhandled.
              return false;
            }
            return true;

          // Mirror of LEDARRAY_BRIGHTNESS with the lock test inverted: the write applies only
          // while the lock bit is set, else ERR_DEVICE_NOT_LOCKED is answered; a MAIN_USER read
          // returns false here.
          case ESubCmd_LEDArray.LEDARRAY_BRIGHTNESS_WITHOUT_AUTOLOCK:
            if (CmdClass == (short)ECAN29CmdClass.MAIN_CONTROLLER 
             || CmdClass == (short)ECAN29CmdClass.BROADCAST)
            {
              if ((m_DeviceCommands.m_LockMask & (1 << dev)) == 0)
              {
                // device is not locked
                result = ERR_DEVICE_NOT_LOCKED;
              }
              else
              {
                // set the new value
                short brightness = MTBTool.ConvertCan29Short(dataBytes, 1);
                if (brightness != m_Brightness)
                  if (m_DeviceCommands.m_MonitoringNodes[16] > 0 ||
                      m_DeviceCommands.m_MonitoringNodes[17] > 0)
                  {
                    // Monitors get LEDARRAY_BRIGHTNESS rather than this sub-command, so the same
                    // notice arrives whichever variant made the change.
                    m_CSBase.Can29Answer(7, CmdNr, (short)ESubCmd_LEDArray.LEDARRAY_BRIGHTNESS, 0x99, 0,
                                         dev, brightness);
                  }
                m_Brightness = brightness;
              }

              // answer to acceptable messages
              if (CmdClass == (short)ECAN29CmdClass.MAIN_CONTROLLER)
                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, result, dev, m_Brightness);
            }
            else
            {
              return false;
            }
            return true;

          // Same lock and reply pattern as brightness, for the single on/off byte at dataBytes[1],
          // which is stored as sent.
          case ESubCmd_LEDArray.LEDARRAY_ON:
            if (CmdClass == (short)ECAN29CmdClass.MAIN_CONTROLLER
               || CmdClass == (short)ECAN29CmdClass.BROADCAST)
            {
              if ((m_DeviceCommands.m_LockMask & (1 << dev)) != 0)
              {
                // device is locked
                result = ERR_DEVICE_LOCKED;
              }
              else
              {
                // set the new value
                byte isOn = (byte)dataBytes[1];
                if (isOn != m_IsOn)
                  if (m_DeviceCommands.m_MonitoringNodes[16] > 0 ||
                      m_DeviceCommands.m_MonitoringNodes[17] > 0)
                {
                    m_CSBase.Can29Answer(7, CmdNr, (short)ESubCmd_LEDArray.LEDARRAY_ON, 0x99, 0,
                                         dev, isOn);
                  }
                m_IsOn = isOn;
              }

              // answer to acceptable messages
              if (CmdClass == (short)ECAN29CmdClass.MAIN_CONTROLLER)
                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, result, dev, m_IsOn);
            }
            else if (CmdClass == (short)ECAN29CmdClass.MAIN_USER)
            {
              m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, result, dev, m_IsOn);
            }
            else
            {
              return false;
            }
            return true;

          // WITHOUT_AUTOLOCK form of LEDARRAY_ON: it writes only while the lock bit is set and
          // serves no MAIN_USER read.
          case ESubCmd_LEDArray.LEDARRAY_ON_WITHOUT_AUTOLOCK:
            if (CmdClass == (short)ECAN29CmdClass.MAIN_CONTROLLER
             || CmdClass == (short)ECAN29CmdClass.BROADCAST)
            {
              if ((m_DeviceCommands.m_LockMask & (1 << dev)) == 0)
              {
                // device is not locked
                result = ERR_DEVICE_NOT_LOCKED;
              }
              else
              {
                // set the new value
                byte isOn = (byte)dataBytes[1];
                if (isOn != m_IsOn)
                  if (m_DeviceCommands.m_MonitoringNodes[16] > 0 ||
                      m_DeviceCommands.m_MonitoringNodes[17] > 0)
                  {
                    // Reported as LEDARRAY_ON, the same sub-command the autolock form uses.
                    m_CSBase.Can29Answer(7, CmdNr, (short)ESubCmd_LEDArray.LEDARRAY_ON, 0x99, 0,
                                         dev, isOn);
                  }
                m_IsOn = isOn;
              }

              // answer to acceptable messages
              if (CmdClass == (short)ECAN29CmdClass.MAIN_CONTROLLER)
                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, result, dev, m_IsOn);
            }
            else
            {
              return false;
            }
            return true;

          // Fan on/off follows the LEDARRAY_ON pattern, using dataBytes[1] and its own held byte.
          case ESubCmd_LEDArray.LEDARRAY_FAN_ON:
            if (CmdClass == (short)ECAN29CmdClass.MAIN_CONTROLLER
               || CmdClass == (short)ECAN29CmdClass.BROADCAST)
            {
              if ((m_DeviceCommands.m_LockMask & (1 << dev)) != 0)
              {
                // device is locked
                result = ERR_DEVICE_LOCKED;
              }
              else
              {
                // set the new value
                byte isOn = (byte)dataBytes[1];
                if (isOn != m_FanIsOn)
                  if (m_DeviceCommands.m_MonitoringNodes[16] > 0 ||
                      m_DeviceCommands.m_MonitoringNodes[17] > 0)
                  {
                    m_CSBase.Can29Answer(7, CmdNr, (short)ESubCmd_LEDArray.LEDARRAY_FAN_ON, 0x99, 0,
                                         dev, isOn);
                  }
                m_FanIsOn = isOn;
              }

              // answer to acceptable messages
              if (CmdClass == (short)ECAN29CmdClass.MAIN_CONTROLLER)
                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, result, dev, m_FanIsOn);
            }
            else if (CmdClass == (short)ECAN29CmdClass.MAIN_USER)
            {
              m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, result, dev, m_FanIsOn);
            }
            else
            {
              return false;
            }
            return true;

          // WITHOUT_AUTOLOCK fan on/off: requires the lock bit, otherwise ERR_DEVICE_NOT_LOCKED,
          // and has no MAIN_USER read.
          case ESubCmd_LEDArray.LEDARRAY_FAN_ON_WITHOUT_AUTOLOCK:
            if (CmdClass == (short)ECAN29CmdClass.MAIN_CONTROLLER
             || CmdClass == (short)ECAN29CmdClass.BROADCAST)
            {
              if ((m_DeviceCommands.m_LockMask & (1 << dev)) == 0)
              {
                // device is not locked
                result = ERR_DEVICE_NOT_LOCKED;
              }
              else
              {
                // set the new value
                byte isOn = (byte)dataBytes[1];
                if (isOn != m_FanIsOn)
                  if (m_DeviceCommands.m_MonitoringNodes[16] > 0 ||
                      m_DeviceCommands.m_MonitoringNodes[17] > 0)
                  {
                    m_CSBase.Can29Answer(7, CmdNr, (short)ESubCmd_LEDArray.LEDARRAY_FAN_ON, 0x99, 0,
                                         dev, isOn);
                  }
                m_FanIsOn = isOn;
              }

              // answer to acceptable messages
              if (CmdClass == (short)ECAN29CmdClass.MAIN_CONTROLLER)
                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, result, dev, m_FanIsOn);
            }
            else
            {
              return false;
            }
            return true;

          // Fan speed is decoded as an unsigned 16-bit value starting at dataBytes[1]; the rest
          // matches brightness.
          case ESubCmd_LEDArray.LEDARRAY_FAN_SPEED:
            if (CmdClass == (short)ECAN29CmdClass.MAIN_CONTROLLER
               || CmdClass == (short)ECAN29CmdClass.BROADCAST)
            {
              if ((m_DeviceCommands.m_LockMask & (1 << dev)) != 0)
              {
                // device is locked
                result = ERR_DEVICE_LOCKED;
              }
              else
              {
                // set the new value
                ushort fanSpeed = MTBTool.ConvertCan29UShort(dataBytes, 1);
                if (fanSpeed != m_FanSpeed)
                  if (m_DeviceCommands.m_MonitoringNodes[16] > 0 ||
                      m_DeviceCommands.m_MonitoringNodes[17] > 0)
                  {
                    m_CSBase.Can29Answer(7, CmdNr, (short)ESubCmd_LEDArray.LEDARRAY_FAN_SPEED, 0x99, 0, 
                                         dev, fanSpeed);
                  }
                m_FanSpeed = fanSpeed;
              }

              // answer to acceptable messages
              if (CmdClass == (short)ECAN29CmdClass.MAIN_CONTROLLER)
                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, result, dev, m_FanSpeed);
            }
            else if (CmdClass == (short)ECAN29CmdClass.MAIN_USER)
            {
              m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, result, dev, m_FanSpeed);
            }
            else
            {
              return false;
            }
            return true;

          // WITHOUT_AUTOLOCK fan speed: applied only while locked, with notices sent under
          // LEDARRAY_FAN_SPEED.
          case ESubCmd_LEDArray.LEDARRAY_FAN_SPEED_WITHOUT_AUTOLOCK:
            if (CmdClass == (short)ECAN29CmdClass.MAIN_CONTROLLER
             || CmdClass == (short)ECAN29CmdClass.BROADCAST)
            {
              if ((m_DeviceCommands.m_LockMask & (1 << dev)) == 0)
              {
                // device is not locked
                result = ERR_DEVICE_NOT_LOCKED;
              }
              else
              {
                // set the new value
                ushort fanSpeed = MTBTool.ConvertCan29UShort(dataBytes, 1);
                if (fanSpeed != m_FanSpeed)
                  if (m_DeviceCommands.m_MonitoringNodes[16] > 0 ||
                      m_DeviceCommands.m_MonitoringNodes[17] > 0)
                {
                  m_CSBase.Can29Answer(7, CmdNr, (short)ESubCmd_LEDArray.LEDARRAY_FAN_SPEED, 0x99, 0, 
                                       dev, fanSpeed);
                  }
                m_FanSpeed = fanSpeed;
              }

              // answer to acceptable messages
              if (CmdClass == (short)ECAN29CmdClass.MAIN_CONTROLLER)
                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, result, dev, m_FanSpeed);
            }
            else
            {
              return false;
            }
            return true;

          // Direct pattern write makes no lock check. Layout: dataBytes[1] layer, [2] pattern,
          // then 51 bytes from index 3, so at least 54 bytes are needed; a shorter message or an
          // index outside 4 x 24 returns false without a reply.
          case ESubCmd_LEDArray.LEDARRAY_UDC_WRITE_DIRECT:
            if (CmdClass == (short)ECAN29CmdClass.MAIN_CONTROLLER
               || CmdClass == (short)ECAN29CmdClass.BROADCAST)
            {
              if (dataBytes.Length < 3 + 6 * 8 + 1 + 2)
                return false;
              byte layer = (byte)dataBytes[1];
              byte pattern = (byte)dataBytes[2];
              if (layer >= m_UserDefinedPatterns.GetLength(0) || pattern >= m_UserDefinedPatterns.GetLength(1))
                return false;
              // Copies exactly 51 bytes; any extra trailing bytes in the message are ignored.
              Array.Copy(dataBytes, 3, m_UserDefinedPatterns[layer, pattern], 0, 6 * 8 + 1 + 2);

              // A pattern write also resets the whole contrast group, and monitors get one
              // LEDARRAY_UDC_CONTRAST_NA notice only if some value actually changed.
              if (m_StyleOfContrast != 0 || m_NA != -1.0F || m_NADark != -1.0F || 
                  m_R != 100 || m_G != 100 || m_B != 100 || m_Angle != 0)
              {
                m_StyleOfContrast = 0;
                m_NA = -1.0F;
                m_NADark = -1.0F;
                m_R = 100;
                m_G = 100;
                m_B = 100;
                m_Angle = 0;
                // Here the assignments come first because the notice sends the fields themselves.
                if (m_DeviceCommands.m_MonitoringNodes[16] > 0 ||
                    m_DeviceCommands.m_MonitoringNodes[17] > 0)
                  m_CSBase.Can29Answer(7, CmdNr, (short)ESubCmd_LEDArray.LEDARRAY_UDC_CONTRAST_NA, 0x99, 0,
                                       dev, m_StyleOfContrast, m_NA, m_Angle, m_NADark, m_R, m_G, m_B);
              }
              // Count is forced to 4 and the active sub-pattern to 1, each announced separately
              // and only on change, so repeating an identical write sends no notices.
              if (m_NumberOfSubPattern != 4)
              {
                m_NumberOfSubPattern = 4;
                if (m_DeviceCommands.m_MonitoringNodes[16] > 0 ||
                    m_DeviceCommands.m_MonitoringNodes[17] > 0)
                  m_CSBase.Can29Answer(7, CmdNr, (short)ESubCmd_LEDArray.LEDARRAY_UDC_NUMBER_OF_PATTERN, 0x99, 0,
                                       dev, m_NumberOfSubPattern);
              }
              if (m_ActiveSubPattern != 1)
              {
                m_ActiveSubPattern = 1;
                if (m_DeviceCommands.m_MonitoringNodes[16] > 0 ||
                    m_DeviceCommands.m_MonitoringNodes[17] > 0)
                  m_CSBase.Can29Answer(7, CmdNr, (short)ESubCmd_LEDArray.LEDARRAY_UDC_ACTIVE_PATTERN, 0x99, 0,
                                       dev, m_ActiveSubPattern);
              }

              // The controller reply carries only the result and the device byte, not the pattern.
              if (CmdClass == (short)ECAN29CmdClass.MAIN_CONTROLLER)
                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, result, dev);
            }
            else if (CmdClass == (short)ECAN29CmdClass.MAIN_USER)
            {
              // A read needs only the layer and pattern bytes; e.g. data {dev, 2, 10} returns the
              // 51-byte buffer at [2, 10].
              if (dataBytes.Length < 3)
                return false;
              byte layer = (byte)dataBytes[1];
              byte pattern = (byte)dataBytes[2];
              if (layer >= m_UserDefinedPatterns.GetLength(0) || pattern >= m_UserDefinedPatterns.GetLength(1))
                return false;
              m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, result, dev, m_UserDefinedPatterns[layer, pattern]);
            }
            else
            {
              return false;
            }
            return true;

          // Payload offsets: style at 1, NA float at 2, angle at 6, dark NA float at 8, red, green
          // and blue at 12 to 14. No lock check is made.
          case ESubCmd_LEDArray.LEDARRAY_UDC_CONTRAST_NA:
            if (CmdClass == (short)ECAN29CmdClass.MAIN_CONTROLLER
               || CmdClass == (short)ECAN29CmdClass.BROADCAST)
            {
              byte styleOfContrast = (byte)dataBytes[1];
              byte numberOfSubPattern = 1;
              // Style picks the sub-pattern count: 5 or 6 give 2, 7 gives 4, 8 gives 3; 1 to 4 and
              // any other value, 0 included, give 1.
              switch (styleOfContrast)
              {
                case 1: //Brightfield
                case 2: //PhaseContrast BF
                case 3: //DarkField
                case 4: //PhaseContrast DF
                default:
                  numberOfSubPattern = 1;
                  break;
                case 5: //PolarisationContrast Rectangle
                case 6: //PolarisationContrast Turbo      
                  numberOfSubPattern = 2;
                  break;
                case 7: //DIC          
                  numberOfSubPattern = 4;
                  break;
                case 8: //Phase3Layer
                  numberOfSubPattern = 3;
                  break;
              }

              float na = MTBTool.ConvertCan29Float(dataBytes, 2);
              ushort angle = MTBTool.ConvertCan29UShort(dataBytes, 6);
              float naDark = MTBTool.ConvertCan29Float(dataBytes, 8);
              byte r = (byte)dataBytes[12];
              byte g = (byte)dataBytes[13];
              byte b = (byte)dataBytes[14];

              // The seven values are compared as a group; if any differs, all are stored and one
              // notice is sent. Floats compare exactly, and a NaN never equals itself, so a NaN
              // always counts as a change.
              if (m_StyleOfContrast != styleOfContrast ||
                  m_NA != na ||
                  m_NADark != naDark ||
                  m_R != r ||
                  m_G != g ||
                  m_B != b ||
                  m_Angle != angle)
              {
                m_StyleOfContrast = styleOfContrast;
                m_NA = na;
                m_NADark = naDark;
                m_Angle = angle;
                m_R = r;
                m_G = g;
                m_B = b;

                if (m_DeviceCommands.m_MonitoringNodes[16] > 0 ||
                    m_DeviceCommands.m_MonitoringNodes[17] > 0)
                  m_CSBase.Can29Answer(7, CmdNr, (short)ESubCmd_LEDArray.LEDARRAY_UDC_CONTRAST_NA, 0x99, 0,
                                       dev, m_StyleOfContrast, m_NA, m_Angle, m_NADark, m_R, m_G, m_B);
              }
              // Count and active sub-pattern follow the group, each with its own notice; the
              // active sub-pattern returns to 1 on every contrast write, even one that changes
              // nothing else.
              if (m_NumberOfSubPattern != numberOfSubPattern)
              {
                m_NumberOfSubPattern = numberOfSubPattern;
                if (m_DeviceCommands.m_MonitoringNodes[16] > 0 ||
                    m_DeviceCommands.m_MonitoringNodes[17] > 0)
                  m_CSBase.Can29Answer(7, CmdNr, (short)ESubCmd_LEDArray.LEDARRAY_UDC_NUMBER_OF_PATTERN, 0x99, 0,
                                       dev, m_NumberOfSubPattern);
              }
              if (m_ActiveSubPattern != 1)
              {
                m_ActiveSubPattern = 1;
                if (m_DeviceCommands.m_MonitoringNodes[16] > 0 ||
                    m_DeviceCommands.m_MonitoringNodes[17] > 0)
                  m_CSBase.Can29Answer(7, CmdNr, (short)ESubCmd_LEDArray.LEDARRAY_UDC_ACTIVE_PATTERN, 0x99, 0,
                                       dev, m_ActiveSubPattern);
              }

              // Controller reply and MAIN_USER read return the full group in the same order as the
              // notice.
              if (CmdClass == (short)ECAN29CmdClass.MAIN_CONTROLLER)
                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, result, dev,
                                     m_StyleOfContrast, m_NA, m_Angle, m_NADark, m_R, m_G, m_B);
            }
            else if (CmdClass == (short)ECAN29CmdClass.MAIN_USER)
            {
              m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, result, dev,
                                   m_StyleOfContrast, m_NA, m_Angle, m_NADark, m_R, m_G, m_B);
            }
            else
            {
              return false;
            }
            return true;

          // Count comes from the style or a pattern write, so only MAIN_USER reads it; controller
          // and broadcast messages return false.
          case ESubCmd_LEDArray.LEDARRAY_UDC_NUMBER_OF_PATTERN:
            if (CmdClass == (short)ECAN29CmdClass.MAIN_USER)
            {
              m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, result, dev, m_NumberOfSubPattern);
            }
            else
            {
              return false;
            }
            return true;

          // Active sub-pattern is stored as sent, with no lock check and no comparison against
          // m_NumberOfSubPattern.
          case ESubCmd_LEDArray.LEDARRAY_UDC_ACTIVE_PATTERN:
            if (CmdClass == (short)ECAN29CmdClass.MAIN_CONTROLLER
               || CmdClass == (short)ECAN29CmdClass.BROADCAST)
            {
              byte act = (byte)dataBytes[1];
              if (act != m_ActiveSubPattern)
              {
                // This notice passes the incoming sub-command, which here is
                // LEDARRAY_UDC_ACTIVE_PATTERN itself.
                if (m_DeviceCommands.m_MonitoringNodes[16] > 0 ||
                    m_DeviceCommands.m_MonitoringNodes[17] > 0)
                  m_CSBase.Can29Answer(7, CmdNr, cmdSubNr, 0x99, 0,
                                       dev, act);
                m_ActiveSubPattern = act;
              }

              if (CmdClass == (short)ECAN29CmdClass.MAIN_CONTROLLER)
                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, result, dev, m_ActiveSubPattern);
            }
            else if (CmdClass == (short)ECAN29CmdClass.MAIN_USER)
            {
              m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, result, dev, m_ActiveSubPattern);
            }
            else
            {
              return false;
            }
            return true;

          // dataBytes[1] selects the field (0 order number, 1 serial number, 2 color, 3
          // wavelength) and the text starts at dataBytes[2]; BROADCAST and any other class return
          // false.
          case ESubCmd_LEDArray.LEDARRAY_UDC_USERINFO:
            switch (CmdClass)
            {
              case (short)ECAN29CmdClass.MAIN_CONTROLLER:
                {
                  byte type = (byte)dataBytes[1];
                  // An unknown type under MAIN_CONTROLLER stores nothing and sends no reply, yet
                  // the message still counts as handled.
                  switch (type)
                  {
                    case 0: //orderno
                      m_OrderID = MTBTool.ConvertCan29String(dataBytes, 2);
                      m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, result, dev, type, m_OrderID);
                      break;
                    case 1: //serialno
                      m_SerialNumber = MTBTool.ConvertCan29String(dataBytes, 2);
                      m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, result, dev, type, m_SerialNumber);
                      break;
                    case 2: //color
                      m_Color = MTBTool.ConvertCan29String(dataBytes, 2);
                      m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, result, dev, type, m_Color);
                      break;
                    case 3: //wavelength
                      m_Wavelength = MTBTool.ConvertCan29String(dataBytes, 2);
                      m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, result, dev, type, m_Wavelength);
                      break;
                  }
                }
                break;
              case (short)ECAN29CmdClass.MAIN_USER:
                {
                  byte type = (byte)dataBytes[1];
                  switch (type)
                  {
                    case 0: //orderno
                      m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, result, dev, type, m_OrderID);
                      break;
                    case 1: //serialno
                      m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, result, dev, type, m_SerialNumber);
                      break;
                    case 2: //color
                      m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, result, dev, type, m_Color);
                      break;
                    case 3: //wavelength
                      m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, result, dev, type, m_Wavelength);
                      break;
                    // A read of an unknown type is answered with the type byte alone.
                    default:
                      m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, result, dev, type);
                      break;
                  }
                }
                break;
              default:
                return false;
            }
            return true;
        }
      }
      // Reached for every command other than LEDARRAY and for any sub-command without a case
      // above.
      return false;
    }

  }
}
