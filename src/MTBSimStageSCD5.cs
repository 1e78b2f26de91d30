/*
 * Simulates a four-axis stage (X, Y, Z, W) that parses string commands and answers through its
 * MTBSimBaseString host. The stage state covers four positions, four inversion flags, a
 * millimetre/inch unit flag and a decimal digit count. ProcessCommand changes that state or asks
 * CreatePosAnswer to format a position reply. Positions are only reported, zeroed or inverted and
 * never moved.
 */
using System.Globalization;
using System.Xml;
namespace ZENLELIO.MTB.Simulation
{
  public class MTBSimStageSCD5 : IMTBSimComponent, IMTBSimStringComponent
  {
    private MTBSimBaseString CSBase = null;
    private double m_xPos, m_yPos, m_zPos, m_wPos;
    private int m_digits;
    private bool m_unitMm;
    private bool m_xInvert, m_yInvert, m_zInvert, m_wInvert;
    public MTBSimStageSCD5(MTBSimBaseString CSBase)
    {
      this.CSBase = CSBase;
      m_xPos = 12.34567d;
      m_yPos = -9.87654d;
      m_zPos = 0d;
      m_wPos = 0d;
      m_digits = 3;
      // The inversion flags keep the C# default false, so positions are reported unchanged at
      // first.
      m_unitMm = true;
    }
    #region IMTBSimComponent Member
    public void Dispose()
    {

    }
    public void InitFromXML(XmlNode node)
    {

    }
    #endregion
    #region help
    /// <summary>
    /// Converts millimetres to inches (1/25.4) when inch mode is on. Example: X at 12.34567 with 3
    /// digits gives "X 12.346 mm\r" in mm and "X 0.486 \"\r" in inches.
    /// </summary>
    private string CreatePosAnswer(string axis, double pos)
    {
      double value = pos;
      if (!m_unitMm)
      {
        value = value * 0.039370078;
      }
      // The invariant culture makes the decimal separator always a dot, whatever the machine
      // locale.
      string valueString = value.ToString(string.Format("F{0}", m_digits), CultureInfo.InvariantCulture);
      return string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}\r", axis, valueString, m_unitMm ? "mm" : "\"");
    }
    #endregion
    #region IMTBSimStringComponent Member
    public bool ProcessCommand(string cmd, short procID)
    {
      // The command is the first two characters only when the trimmed text is longer than two. So
      // "X" matches as a single letter, "MX0" splits into "MX" and "0", and a bare "MM" gets an
      // empty parameter.
      cmd = cmd.TrimEnd('\r');
      string command = cmd;
      if (cmd.Length > 2) command = cmd.Substring(0, 2);
      command = command.ToUpperInvariant();

      string param = "";
      if (cmd.Length > 2) param = cmd.Substring(2);

      // Inversion only flips the sign in the reply; the stored position stays as it is.
      if (command == "X")
      {
        CSBase.StringAnswer(CreatePosAnswer("X", m_xInvert ? -m_xPos : m_xPos), procID);
        return true;
      }
      if (command == "Y")
      {
        CSBase.StringAnswer(CreatePosAnswer("Y", m_yInvert ? -m_yPos : m_yPos), procID);
        return true;
      }
      if (command == "Z")
      {
        CSBase.StringAnswer(CreatePosAnswer("Z", m_zInvert ? -m_zPos : m_zPos), procID);
        return true;
      }
      if (command == "W")
      {
        CSBase.StringAnswer(CreatePosAnswer("W", m_wInvert ? -m_wPos : m_wPos), procID);
        return true;
      }
      // Sends four separate answers, in the order X, Y, Z, W.
      if (command == "*")
      {
        CSBase.StringAnswer(CreatePosAnswer("X", m_xInvert ? -m_xPos : m_xPos), procID);
        CSBase.StringAnswer(CreatePosAnswer("Y", m_yInvert ? -m_yPos : m_yPos), procID);
        CSBase.StringAnswer(CreatePosAnswer("Z", m_zInvert ? -m_zPos : m_zPos), procID);
        CSBase.StringAnswer(CreatePosAnswer("W", m_wInvert ? -m_wPos : m_wPos), procID);
        return true;
      }
      if (command == "MM")
      {
        // Any parameter other than "+", the empty one included, switches to inches.
        m_unitMm = (param == "+") ? true : false;
        return true;
      }
      if (command == "MX")
      {
        // An unknown parameter changes nothing but still counts as handled.
        switch (param)
        {
          case "0":
            m_xPos = 0;
            break;
          case "+":
            m_xInvert = false;
            break;
          case "-":
            m_xInvert = true;
            break;
        }
        return true;
      }
      if (command == "MY")
      {
        switch (param)
        {
          case "0":
            m_yPos = 0;
            break;
          case "+":
            m_yInvert = false;
            break;
          case "-":
            m_yInvert = true;
            break;
        }
        return true;
      }
      if (command == "MZ")
      {
        switch (param)
        {
          case "0":
            m_zPos = 0;
            break;
          case "+":
            m_zInvert = false;
            break;
          case "-":
            m_zInvert = true;
            break;
        }
        return true;
      }
      if (command == "MW")
      {
        switch (param)
        {
          case "0":
            m_wPos = 0;
            break;
          case "+":
            m_wInvert = false;
            break;
          case "-":
            m_wInvert = true;
            break;
        }
        return true;
      }
      if (command == "M*")
      {
        if (param == "0")
        {
          m_xPos = 0;
          m_yPos = 0;
          m_zPos = 0;
          m_wPos = 0;
          return true;
        }
        // Any parameter other than "0" reports the command as not handled.
        return false;
      }
      if (command == "MN")
      {
        // int.Parse throws a FormatException on a non-numeric or empty parameter, for example a
        // bare "MN".
        m_digits = int.Parse(param);
        return true;
      }

      // Accepted and acknowledged as handled without changing any state.
      if (command == "M0")
      {
        return true;
      }
      if (command == "SV")
      {
        // Always answers with this fixed string.
        CSBase.StringAnswer("5.00\r", procID);
        return true;
      }

      return false;
    }
    #endregion

  }
}
