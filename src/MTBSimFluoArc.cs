/*
 * Simulates a lamp with two stored intensity levels and a selected level, plus display brightness,
 * display contrast and a set of status-byte queries. Every intensity change goes through
 * SetIntensity, which ignores values outside 20..100. When the intensity of the selected level
 * actually changes, SetIntensity raises a change flag and starts a busy period that grows with the
 * size of the change. Sb2 reports that flag once and clears it, Sb3 reports whether the busy
 * period is still running, and Sb4 counts down a 30 second warm-up measured from construction.
 */
using System;
using System.Xml;

namespace ZENLELIO.MTB.Simulation
{
  public class MTBSimFluoArc : IMTBSimCan11Component
  {
    private MTBSimBaseCan11 CSBase;
    private byte m_Level1Intensity;
    private byte m_Level2Intensity;
    private byte m_CurrentLevel;
    private byte m_LCDBrightness;
    private byte m_LCDContrast;
    /// <summary>
    /// Starts at 1, so the first Sb2 query reports a change.
    /// </summary>
    private byte m_LampStateChanged;
    /// <summary>
    /// End of the busy period; Sb3 answers 01 while this time lies in the future.
    /// </summary>
    private DateTime m_ResetLampStateTime;
    private DateTime m_LampStartTime;

    public MTBSimFluoArc(MTBSimBaseCan11 CSBase)
    {
      this.CSBase = CSBase;
      m_Level1Intensity = 20;
      m_Level2Intensity = 50;
      m_CurrentLevel = 1;
      m_LCDBrightness = 128;
      m_LCDContrast = 128;
      m_LampStateChanged = 1;
      m_ResetLampStateTime = DateTime.UtcNow;
      m_LampStartTime = DateTime.UtcNow;
    }

    public void Dispose()
    {
    }

    public void InitFromXML(XmlNode node)
    {
    }

    public bool ProcessCommand(string cmd, string param, Int16 procID)
    {
      if (cmd == "CV1")
      {
        // Byte.Parse throws on text outside 0..255; values that parse but lie outside 20..100 are
        // ignored by SetIntensity.
        SetIntensity(m_CurrentLevel, Byte.Parse(param), false);
        return true;
      }
      if (cmd == "CV2")
      {
        SetIntensity(1, Byte.Parse(param), false);
        return true;
      }
      if (cmd == "CV3")
      {
        SetIntensity(2, Byte.Parse(param), false);
        return true;
      }
      if (cmd == "Cv1")
      {
        if (m_CurrentLevel == 1)
          CSBase.Can11Answer(m_Level1Intensity.ToString(), procID); // Dez. 20 - 100 Int
        else
          CSBase.Can11Answer(m_Level2Intensity.ToString(), procID); // Dez. 20 - 100 Int
        return true;
      }
      if (cmd == "Cv2")
      {
        CSBase.Can11Answer(m_Level1Intensity.ToString(), procID); // Dez. 20 - 100 Int
        return true;
      }
      if (cmd == "Cv3")
      {
        CSBase.Can11Answer(m_Level2Intensity.ToString(), procID); // Dez. 20 - 100 Int
        return true;
      }
      // Switches the selected level while keeping both stored intensities; a level other than 1 or
      // 2 is accepted and ignored.
      if (cmd == "CT20")
      {
        Byte Level = Byte.Parse(param);
        if (Level == (byte)1)
        {
          SetIntensity(1, m_Level1Intensity, true);
        } else if(Level == (byte)2)
        {
          SetIntensity(2, m_Level2Intensity, true);
        }
        return true;
      }
      if (cmd == "Ct20")
      {   // 1 oder 2
        CSBase.Can11Answer(m_CurrentLevel.ToString(), procID);
        return true;
      }
      if (cmd == "Ch20")
      {   // 10 Sekunden
        CSBase.Can11Answer("10", procID);
        return true;
      }
      if (cmd == "DB")
      {   // 00 - ff = 0 - 255 Int
        // Parsed as hex, so FF gives 255; Db answers it back as two hex digits.
        m_LCDBrightness = Byte.Parse(param, System.Globalization.NumberStyles.HexNumber);
        return true;
      }
      if (cmd == "Db")
      {
        CSBase.Can11Answer(m_LCDBrightness.ToString("X2"), procID); // Hex String 00 - ff = 0 - 255 Int
        return true;
      }
      if (cmd == "DK")
      {   // 00 - ff = 0 - 255 Int
        m_LCDContrast = Byte.Parse(param, System.Globalization.NumberStyles.HexNumber);
        return true;
      }
      if (cmd == "Dk")
      {
        CSBase.Can11Answer(m_LCDContrast.ToString("X2"), procID); // Hex String 00 - ff = 0 - 255 Int
        return true;
      }
      if (cmd == "Sb0")
      {
        CSBase.Can11Answer("0000", procID);
        return true;
      }
      if (cmd == "Sb1")
      {
        CSBase.Can11Answer("0000", procID);
        return true;
      }
      if (cmd == "Sb2")
      {
        // Reading clears the flag, so a second Sb2 without a new change answers 00.
        CSBase.Can11Answer(m_LampStateChanged.ToString("X2"), procID);
        m_LampStateChanged = 0;
        return true;
      }
      if (cmd == "Sb3")
      {
        if (m_ResetLampStateTime > DateTime.UtcNow)
        {
          CSBase.Can11Answer("01", procID);
        }
        else
        {
          CSBase.Can11Answer("00", procID);
        }
        return true;
      }
      if (cmd == "Sb4")
      {  // Zeit bis Lampenbrennzeit ares, 30 Sekunden warten
        // Remaining warm-up time in whole seconds, answered in hex: 10.4 s after construction
        // gives 30 - 10 = 20, sent as 14. From 30 s on the answer is 00.
        TimeSpan ts = DateTime.UtcNow - m_LampStartTime;
        int restTime = 30 - (int)ts.TotalSeconds;
        string resttimeString;
        if (restTime < 1)
        {
          resttimeString = "00";
        }
        else
        {
          resttimeString = restTime.ToString("X2");
        }
        CSBase.Can11Answer(resttimeString, procID);
        return true;
      }
      if (cmd == "Sb5")
      {
        CSBase.Can11Answer("00", procID);
        return true;
      }
      return false;
    }

    /// <summary>
    /// Compares the intensity of the selected level before and after the update, so changing the
    /// level that is not selected leaves the status untouched. For example, with level 1 at 20,
    /// level 2 at 50 and level 1 selected, CT20 with 2 compares 20 with 50. That sets the change
    /// flag and makes Sb3 report busy for 50 * 30 = 1500 ms.
    /// </summary>
    private void SetIntensity(byte Level, byte Intensity, bool setLevel)
    {
      if (( Intensity < 20) || (Intensity > 100))
        return;
      byte oldlocalIntensity;
      if (m_CurrentLevel == 1)
        oldlocalIntensity = m_Level1Intensity;
      else
        oldlocalIntensity = m_Level2Intensity;
      if (Level == 1)
        m_Level1Intensity = Intensity;
      else
        m_Level2Intensity = Intensity;
      if (setLevel)
        m_CurrentLevel = Level;
      byte newlocalIntensity;
      if (m_CurrentLevel == 1)
        newlocalIntensity = m_Level1Intensity;
      else
        newlocalIntensity = m_Level2Intensity;
      if(newlocalIntensity != oldlocalIntensity)
      {
        m_LampStateChanged = 1;
        m_ResetLampStateTime = DateTime.UtcNow;
        m_ResetLampStateTime = m_ResetLampStateTime.AddMilliseconds(50 * Math.Abs(newlocalIntensity - oldlocalIntensity));
      }
    }
  }
}
