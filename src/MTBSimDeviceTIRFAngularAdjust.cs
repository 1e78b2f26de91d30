using System;
using System.Xml;
using System.Globalization;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// A simulation for the MTB TIRFAngular Adjust.
    /// </summary>
    public class MTBSimDeviceTIRFAngularAdjust : MTBSimBaseString
    {
        private MTBSimComponentTIRFAngularAdjust component;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="portType">PortType to create on :)</param>
        /// <param name="portNumber">PortNumber</param>
        /// <param name="baudRate">BaudRate</param>
        /// <param name="handShake">Turn On-Off RS-Send</param>
        /// <param name="IPAddr_USB">USB ID-String</param>
        /// <param name="RS232DataBits">number of Bits</param>
        /// <param name="RS232Parity">Parity</param>
        /// <param name="RS232StopBits">Stop-Bit</param>
        public MTBSimDeviceTIRFAngularAdjust(CZCANSRVLib.CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(3, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            component = new MTBSimComponentTIRFAngularAdjust(this);
            AddComponent(component);
        }
    }

    #region Implementation of the TIRFAngularAdjust Controller
    // The MTB TIRF Angular Adjust is a simple String-based device
    // communicating via RS232 (-UC Clients) or TCP/IP (-UC2 Clients)
    #endregion

    /// <summary>
    /// This class represents the Controller of the TIRF Angular Adjust
    /// </summary>
    public class MTBSimComponentTIRFAngularAdjust : IMTBSimComponent, IMTBSimStringComponent
    {
        private MTBSimBaseString CSBase;
        private int m_actStep;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="CSBase">Reference to the CS-Base</param>
        public MTBSimComponentTIRFAngularAdjust(MTBSimBaseString CSBase)
        {
            this.CSBase = CSBase;
            m_actStep = 0;
        }

        /// <summary>
        /// Disposes the internal Components. (MTBSimComponent Method).
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Initializes the component from the application configuration file (XML) (MTBSimComponent Method).
        /// </summary>
        /// <param name="node">The XML Node with the Device Informations.</param>
        public void InitFromXML(XmlNode node)
        {
        }

        /// <summary>
        /// Processes the given command, uses the CSBase.RS232_Answer() method to send the answer (MTBSimStringComponent Method).
        /// </summary>
        /// <param name="cmd">The commandstring, may be empty string.</param>
        /// <param name="procID">The ProcessID needed to determine the devices.</param>
        /// <returns><b>True</b> command processed, 
        /// <b>False</b> command not known or not answered.</returns>
        public bool ProcessCommand(string cmd, short procID)
        {
            //
            //! Enquire status
            //
            //	<STX>V<ETX>
            //
            //! Device response
            //
            //	<STX>!24<ETX>
            //

            //
            //! Go to posn
            //
            //	<STX>GaX.YY<ETX>			set angular position to X.YY degrees
            //	<STX>GsX<ETX>			  set stepper steps to X
            //	<STX>GvX.YY<ETX>			set voltage to X.YY
            //
            //! Device response
            //
            //	<STX>!0<ETX>			NAK code
            //	<STX>!24<ETX>			ACK, step position
            //

            //
            //! Enquire position
            //
            //	<STX>I<ETX>
            //
            //! Device response
            //
            //	<STX>!10488 4.0000 10.0000<ETX>		Max steps, Max Angle, Max Voltage
            //

            //
            //! Enquire positions
            //
            //	<STX>P<ETX>
            //
            //! Device response
            //
            //	<STX>!42 42 0 7021.000000 68 15 -2172.000000<ETX>	Curr Step, Curr Step, ?, stepper to angular multipliers, ?, ?, ?
            //

            cmd = cmd.TrimEnd('\x03');
            // Strips the framing: trailing ETX first, then leading STX (0x02) characters.
            cmd = cmd.TrimStart('\x02');

            string cmdOrg = cmd;
            if (cmd.Length > 1)
            {
                cmdOrg = cmd.Substring(0, 1);
            }
            // Only the command letter is upper-cased; G sub-commands stay case-sensitive, so "a",
            // "s", "v" must be lower case.
            cmdOrg = cmdOrg.ToUpperInvariant();

            string param = "";
            if (cmd.Length > 1)
            {
                param = cmd.Substring(1);
            }

            switch (cmdOrg)
            {
                case "V":
                    CSBase.StringAnswer("\x02!24", procID);
                    return true;

                case "G":
                    {
                        // A bare "G" makes Substring throw here, as do unparsable numbers below;
                        // there is no fallback to a NAK.
                        string subcmd = param.Substring(0, 1);
                        string subparam = param.Substring(1);

                        // An unknown sub-command keeps this NAK reply without moving; a move
                        // answers the ACK with its step position.
                        string response = "!0";

                        switch (subcmd)
                        {
                            case "a":
                                {
                                    float subparam_float = float.Parse(subparam, CultureInfo.InvariantCulture);
                                    // Written as !(> 4.0) so a NaN angle is accepted rather than
                                    // rejected.
                                    if (!(Math.Abs(subparam_float) > 4.0))
                                    {
                                        // Maps -4..4 degrees linearly onto -10488..10488 steps,
                                        // e.g. 2.0 gives 5244.
                                        m_actStep = (int)((((float)subparam_float) * ((float)10488)) / 4.0);
                                        response = "!" + m_actStep;
                                    }
                                    else
                                    {
                                        response = "?PAngle";
                                    }
                                }
                                break;

                            case "s":
                                {
                                    int subparam_int = int.Parse(subparam, CultureInfo.InvariantCulture);
                                    if (Math.Abs(subparam_int) <= 10488)
                                    {
                                        m_actStep = subparam_int;
                                        response = "!" + m_actStep;
                                    }
                                    else
                                    {
                                        response = "?PSteps";
                                    }
                                }
                                break;

                            case "v":
                                {
                                    float subparam_float = float.Parse(subparam, CultureInfo.InvariantCulture);
                                    if (!(Math.Abs(subparam_float) > 10.0))
                                    {
                                        // Maps -10..10 V onto the same step range, e.g. 5.0 gives
                                        // 5244.
                                        m_actStep = (int)((((float)subparam_float) * ((float)10488)) / 10.0);
                                        response = "!" + m_actStep;
                                    }
                                    else
                                    {
                                        response = "?PVoltage";
                                    }
                                }
                                break;
                        }

                        CSBase.StringAnswer("\x02" + response, procID);
                        return true;
                    }

                case "I":
                    CSBase.StringAnswer("\x02" + "!10488 4.0000 10.0000", procID);
                    return true;

                case "P":
                    // The current step is reported twice; the rest of the reply is a fixed string.
                    CSBase.StringAnswer("\x02" + string.Format("!{0} {0} 0 7021.000000 68 15 -2172", m_actStep), procID);
                    return true;
            }

            return false;
        }
    }
}
