/*
 * Simulates a thermostat on a text port: each line is a keyword plus an optional argument. "out_"
 * commands change state without replying, while "in_", "status" and "version" reply with a
 * CRLF-terminated line. A timer fires every 500 ms (first after 800 ms) and, while remote control
 * is started, moves the actual temperature one tenth of the way toward the setpoint.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Xml;

using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
  internal class MTBSimDeviceJulaboME : MTBSimBaseString
  {
    private MTBSimComponentJulaboMEController m_Controller;

    public MTBSimDeviceJulaboME(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
      : base(13, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
    {
      m_Controller = new MTBSimComponentJulaboMEController(this);
      AddComponent(m_Controller);
    }
  }

  internal class MTBSimComponentJulaboMEController : IMTBSimStringComponent
  {
    private MTBSimBaseString m_CSBase;
    /// <summary>
    /// Drives Move; it is released in Dispose.
    /// </summary>
    private Timer m_MoveTimer;
    private bool m_ControlStarted;
    /// <summary>
    /// Both values start at 20, so nothing changes until a new setpoint arrives.
    /// </summary>
    private double m_setpoint1 = 20;
    private double m_actTemp = 20;
    private bool m_UseInternalSensor = true;

    public MTBSimComponentJulaboMEController(MTBSimBaseString CSBase)
    {
      this.m_CSBase = CSBase;
      m_MoveTimer = new Timer(this.Move, null, 800, 500);
    }

    public void Dispose()
    {
      m_MoveTimer.Dispose();
    }

    public void InitFromXML(XmlNode node)
    {
    }

    private void StringAnswer(string answer, short procID)
    {
      // Every reply is terminated with CR LF.
      m_CSBase.SimPort.Send(answer+"\r\n", procID);
    }

    #region IMTBSimStringComponent Members

    public bool ProcessCommand(string cmd, short procID)
    {
      // A trailing CR is removed and the line is split on single spaces; args[0] is the keyword,
      // and the "out_" commands require args[1].
      cmd = cmd.TrimEnd(new char[] { '\r' });
      string[] args = cmd.Split(new char[] { ' ' });
      switch (args[0])
      {
        case "version":
          StringAnswer("JULABO TOPTECH-SERIES ME VERSION 3.0 Sim", procID);
          return true;
        case "out_mode_01":
          // thermal unit control mode
          // full control not supported, device has only direct access to the setpoint (out_mode_5==true!!)
          return true;
        case "out_mode_04":
          // control mode of temperature sensor
          m_UseInternalSensor = args[1] == "0";
          return true;
        case "out_mode_05":
          // remote control
          m_ControlStarted = args[1] == "1";
          return true;
        case "out_sp_00":
          // setpoint
          m_setpoint1 = Double.Parse(args[1], CultureInfo.InvariantCulture);
          return true;
        case "status":
          if (m_ControlStarted)
            StringAnswer("03 REMOTE START", procID);
          else
            StringAnswer("02 REMOTE STOP", procID);
          return true;
        case "in_pv_00":
          // actual temperature
          StringAnswer(m_actTemp.ToString("F2", CultureInfo.InvariantCulture), procID);
          return true;
        case "in_pv_02":
          // actual temperature
          StringAnswer(m_actTemp.ToString("F2", CultureInfo.InvariantCulture), procID);
          return true;
        case "in_sp_00":
          // setpoint
          StringAnswer(m_setpoint1.ToString("F2", CultureInfo.InvariantCulture), procID);
          return true;
        case "in_mode_01":
          // thermal unit control mode
          StringAnswer("1", procID);
          return true;
        case "in_mode_04":
          // control mode of temperature sensor
          if (m_UseInternalSensor)
            StringAnswer("0", procID);
          else
            StringAnswer("1", procID);
          return true;
        case "in_mode_05":
          // remote control
          if (m_ControlStarted)
            StringAnswer("1", procID);
          else
            StringAnswer("0", procID);
          return true;
      }
      return false;
    }

    /// <summary>
    /// With setpoint 30 and actual 20, successive ticks give 21, 21.9, 22.71; each step closes 10%
    /// of the remaining gap.
    /// </summary>
    private void Move(object stateInfo)
    {
      if (m_ControlStarted)
        if (m_setpoint1 != m_actTemp)
        {
          m_actTemp = m_actTemp + ((m_setpoint1 - m_actTemp) / 10.0);
        }
    }

    #endregion
  }
}
