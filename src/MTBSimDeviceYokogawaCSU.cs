/*
 * Simulates a spinning-disc confocal unit that takes comma- or space-separated text commands. The
 * device class creates one MTBSimYokogawaCSUX1 component, registers it with the string base and
 * forwards its XML configuration to it. The component keeps shutter, disk, dichroic mirror, filter
 * wheel, bright-field and port state in fields. ProcessCommand parses each command, reads or
 * changes that state, sleeps briefly to mimic how long the hardware takes, and replies through the
 * base's StringAnswer. Accepted commands get a reply ending in ":A" and return true; rejected or
 * unknown commands get ":N" and return false. The maximum disk speed is 5000 until InitFromXML
 * reads the configured value.
 */
using CZCANSRVLib;
using System;
using System.Xml;
using ZENLELIO.MTB.MTBApi29;
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// The simulation for the Yokogawa spinning disc.
    /// </summary>
    public class MTBSimDeviceYokogawaCSU : MTBSimBaseString
    {
        /// <summary>
        /// The single component that does all the command handling. It is kept in a field so that
        /// InitFromXML can pass the configuration on to it.
        /// </summary>
        private MTBSimYokogawaCSUX1 stage;

        /// <summary>
        /// Initializes a new instance of the <see cref="MTBSimDeviceYokogawaCSU"/> class.
        /// </summary>
        /// <param name="portType">  Type of the port.</param>
        /// <param name="portNumber">The port number.</param>
        /// <param name="baudRate">  The baud rate.</param>
        /// <param name="handShake"> if set to <c>true</c> [hand shake].</param>
        /// <param name="IPAddr_USB">The IP addr_ usb.</param>
        public MTBSimDeviceYokogawaCSU(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB,
            int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(13, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            // The component is given this device so that its replies go out through this device's
            // StringAnswer.
            stage = new MTBSimYokogawaCSUX1(this);
            // Once registered, the component is offered incoming commands by the base.
            AddComponent(stage);
        }

        /// <summary>
        /// The same XML node goes to the base first and then to the component. The component needs
        /// a MaxDiskSpeed child element in that node.
        /// </summary>
        public override void InitFromXML(XmlNode node)
        {
            base.InitFromXML(node);
            stage.InitFromXML(node);
        }
    }

    /// <summary>
    /// encapsulates the logic of Yokogawa spinning disc
    /// </summary>
    public class MTBSimYokogawaCSUX1 : IMTBSimStringComponent
    {

        /// <summary>
        /// The owning string device; every reply is sent through it.
        /// </summary>
        private MTBSimBaseString CSBase;

        /// <summary>
        /// Closed at start. "SHO" sets it, "SHC" clears it, and "SH ?" reports it as OPEN or CLOSE.
        /// </summary>
        private bool m_ShutterOpened;
        /// <summary>
        /// Counts every open and close command, even when the shutter is already in that state. It
        /// starts at 123, so "SH_CNT ?" answers "123:A" before the first shutter command.
        /// </summary>
        private int m_ShutterCount;
        /// <summary>
        /// "MS ?" reports the speed only while this is true. While it is false, it answers "0:A",
        /// and "MS+" / "MS-" fall through to ":N".
        /// </summary>
        private bool m_DiskRunning;
        /// <summary>
        /// Kept even while the disk is stopped, so the old speed comes back after MS_RUN.
        /// </summary>
        private int m_DiskSpeed;
        /// <summary>
        /// Upper bound for "MS" set and "MS+". The lower bound of 1500 is written into
        /// ProcessCommand.
        /// </summary>
        private int m_MaxDiskSpeed;
        private int m_DichroicMirrorPos; //1-3
        private int m_FilterWheel1Pos; //1-6
        private int m_FilterWheel2Pos; //1-6
        /// <summary>
        /// Starts as an empty string, so "BF_POS ?" answers only ":A" until BF_ON or BF_OFF has
        /// been received.
        /// </summary>
        private string m_BrightFieldPos; //ON/OFF
        /// <summary>
        /// A single position is shared by both port selectors that PT_POS accepts. Only 1 and 2 are
        /// accepted as set values.
        /// </summary>
        private int m_PortPos; //1-3

        /// <summary>
        /// Initializes a new instance of the <see cref="MTBSimYokogawaCSUX1"/> class. 
        /// </summary>
        /// <param name="CSBase">The cs base.</param>
        public MTBSimYokogawaCSUX1(MTBSimBaseString CSBase)
        {
            // Kept so that Answer can route replies back to the owning device.
            this.CSBase = CSBase;

            m_ShutterOpened = false;
            m_ShutterCount = 123;
            // The disk starts running at 1800.
            m_DiskRunning = true;
            m_DiskSpeed = 1800;
            m_MaxDiskSpeed = 5000;

            m_DichroicMirrorPos = 1;
            m_FilterWheel1Pos = 1;
            m_FilterWheel2Pos = 1;
            m_BrightFieldPos = "";
            m_PortPos = 1;
        }

        #region IMTBSimComponent Members

        /// <summary>
        /// Inits the component with configuration data in XML-Format
        /// </summary>
        /// <param name="node">The XML-node with the configuration data</param>
        public void InitFromXML(XmlNode node)
        {
            // Throws if the node has no MaxDiskSpeed element (null indexer result) or if its text
            // is not an integer. The old maximum is not checked against the current speed, so a
            // lower maximum leaves m_DiskSpeed as it was until the next change.
            string maxDiskSpeedText = node["MaxDiskSpeed"].InnerXml;
            m_MaxDiskSpeed = int.Parse(maxDiskSpeedText);
        }

        private void Answer(string answer, short procID)
        {
            // Every reply passes through this helper so that the owning device sends it with the
            // caller's procID.
            CSBase.StringAnswer(answer, procID);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources        
        /// </summary>
        public void Dispose()
        {

        }

        #endregion
        #region ICsSimStringDeviceComponent Member

        /// <summary>
        /// processes a command
        /// </summary>
        /// <param name="cmd">The cmd.</param>
        /// <param name="procID">process ID</param>
        /// <returns>
        /// empty string if answer is for sim only (e.g. the set command)
        /// </returns>
        public bool ProcessCommand(string cmd, short procID)
        {

            // A trailing carriage return is removed so that tokens such as "?" compare exactly.
            cmd = cmd.TrimEnd('\r');

            // Both comma and space separate tokens. For example, "FW_POS,2,5" and "FW_POS 2 5"
            // both split into {"FW_POS","2","5"}. Repeated separators produce empty tokens.
            String[] splitCmd = cmd.Split(new char[] { ',', ' ' });

            // An empty command, or one that starts with a separator, has an empty first token. It
            // is rejected without sending any reply at all, unlike unknown commands, which get
            // ":N".
            if (String.IsNullOrEmpty(splitCmd[0]))
            {
                return false;
            }
            string commandName = splitCmd[0];

            // Each case either replies and returns true, or breaks out to the shared ":N" reply at
            // the end when its arguments don't match.
            switch (commandName)
            {
                // Shutter
                case ("SHO"): //****************************************
                    m_ShutterOpened = true;
                    // The count goes up on every open command, not just when the state changes.
                    m_ShutterCount++;
                    // Blocks the calling thread so the reply arrives after a delay like the real
                    // unit's.
                    System.Threading.Thread.Sleep(30); //for delays, nothing more
                    Answer(":A", procID);
                    return true;
                case ("SHC"): //****************************************
                    m_ShutterOpened = false;
                    m_ShutterCount++;
                    System.Threading.Thread.Sleep(30); //for delays, nothing more
                    Answer(":A", procID);
                    return true;

                case ("SH"): //****************************************
                    // Only the query form is handled. Any other argument breaks to ":N".
                    if (splitCmd[1] == "?")
                    {
                        //get shutter status
                        //OPEN or CLOSE
                        if (m_ShutterOpened)
                        {
                            Answer("OPEN:A", procID);
                        }
                        else
                        {
                            Answer("CLOSE:A", procID);
                        }
                        return true;
                    }
                    break;
                case ("SH_CNT"): //****************************************
                    if (splitCmd[1] == "?")
                    {
                        Answer(m_ShutterCount.ToString() + ":A", procID);
                        return true;
                    }
                    break;
                // Spinning Disc
                case ("MS_RUN"): //****************************************
                    m_DiskRunning = true;
                    System.Threading.Thread.Sleep(40); //for delays, nothing more
                    Answer(":A", procID);
                    return true;
                case ("MS_STOP"): //****************************************
                    m_DiskRunning = false;
                    System.Threading.Thread.Sleep(40); //for delays, nothing more
                    Answer(":A", procID);
                    return true;
                // "MS ?" reads the speed. "MS <n>" tries to set it, and a token that is not a
                // number falls to ":N".
                case ("MS"): //****************************************
                    if (splitCmd[1] == "?")
                    {
                        //get ms status
                        if (m_DiskRunning)
                        {
                            Answer(m_DiskSpeed.ToString() + ":A", procID);
                        }
                        else
                        {
                            Answer("0:A", procID);
                        }
                        return true;
                    }
                    else
                    {
                        int msValue;
                        if (int.TryParse(splitCmd[1], out msValue))
                        {
                            System.Threading.Thread.Sleep(200); //for delays, nothing more
                            // A value outside 1500..m_MaxDiskSpeed is not stored, yet it still
                            // gets a positive reply with the current speed. For example, "MS 6000"
                            // with the default maximum leaves 1800 and answers "1800:A".
                            if (msValue >= 1500 && msValue <= m_MaxDiskSpeed)
                            {
                                m_DiskSpeed = msValue;
                            }
                            // The reply carries the speed actually in effect, not the requested
                            // value.
                            Answer(m_DiskSpeed.ToString() + ":A", procID);
                            return true;
                        }
                    }
                    break;
                case ("MS+"): //****************************************
                    if (m_DiskRunning)
                    {
                        // Above 5000 the speed moves in steps of 2, otherwise in steps of 1. This
                        // applies only if the configured maximum is above 5000. For example, 5001
                        // becomes 5003, which is then clamped if the maximum is lower.
                        if (m_DiskSpeed > 5000)
                        {
                            m_DiskSpeed += 2;
                        }
                        else
                        {
                            m_DiskSpeed++;
                        }
                        // The result is clamped to the maximum. For example, at 5000 with a
                        // maximum of 5000, the speed becomes 5001 and then goes back to 5000, so
                        // the reply repeats 5000.
                        if (m_DiskSpeed > m_MaxDiskSpeed)
                        {
                            m_DiskSpeed = m_MaxDiskSpeed;
                        }
                        System.Threading.Thread.Sleep(40); //for delays, nothing more
                        Answer(m_DiskSpeed.ToString() + ":A", procID);
                        return true;
                    }
                    break;
                case ("MS-"): //****************************************
                    if (m_DiskRunning)
                    {
                        if (m_DiskSpeed > 5000)
                        {
                            m_DiskSpeed -= 2;
                        }
                        else
                        {
                            m_DiskSpeed--;
                        }
                        // Clamped at the same 1500 floor used by "MS <n>". For example, 1500
                        // becomes 1499 and then returns to 1500.
                        if (m_DiskSpeed < 1500)
                        {
                            m_DiskSpeed = 1500;
                        }
                        System.Threading.Thread.Sleep(40); //for delays, nothing more
                        Answer(m_DiskSpeed.ToString() + ":A", procID);
                        return true;
                    }
                    break;
                case ("MS_MAX"): //****************************************
                    if (splitCmd[1] == "?")
                    {
                        Answer(m_MaxDiskSpeed.ToString() + ":A", procID);
                        return true;
                    }
                    break;
                // Dichroic mirror
                case ("DM_POS"): //****************************************
                    // "DM_POS ?" reads the position. "DM_POS <n>" sets it only for 1..3.
                    // Out-of-range or non-numeric values fall to ":N" without changing state.
                    if (splitCmd[1] == "?")
                    {
                        Answer(m_DichroicMirrorPos.ToString() + ":A", procID);
                        return true;
                    }
                    else
                    {
                        int dmValue;
                        if (int.TryParse(splitCmd[1], out dmValue))
                        {
                            if ((dmValue >= 1) && (dmValue <= 3))
                            {
                                m_DichroicMirrorPos = dmValue;
                                System.Threading.Thread.Sleep(50); //for delays, nothing more
                                Answer(m_DichroicMirrorPos.ToString() + ":A", procID);
                                return true;
                            }
                        }
                    }
                    break;
                // Filter wheel
                case ("FW_POS"): //****************************************
                    // The second token selects wheel 1 or 2 and the third token is either "?" or a
                    // position. Each wheel is range-checked to 1..6 separately. For example,
                    // "FW_POS,2,7" leaves wheel 2 unchanged and answers ":N".
                    if (splitCmd[1] == "1")
                    {
                        if (splitCmd[2] == "?")
                        {
                            Answer(m_FilterWheel1Pos.ToString() + ":A", procID);
                            return true;
                        }
                        else
                        {
                            int fwPos;
                            if (int.TryParse(splitCmd[2], out fwPos))
                            {
                                if ((fwPos >= 1) && (fwPos <= 6))
                                {
                                    m_FilterWheel1Pos = fwPos;
                                    System.Threading.Thread.Sleep(50); //for delays, nothing more
                                    Answer(m_FilterWheel1Pos.ToString() + ":A", procID);
                                    return true;
                                }
                            }
                        }
                    }
                    else if (splitCmd[1] == "2")
                    {
                        if (splitCmd[2] == "?")
                        {
                            Answer(m_FilterWheel2Pos.ToString() + ":A", procID);
                            return true;
                        }
                        else
                        {
                            int fwPos;
                            if (int.TryParse(splitCmd[2], out fwPos))
                            {
                                if ((fwPos >= 1) && (fwPos <= 6))
                                {
                                    m_FilterWheel2Pos = fwPos;
                                    System.Threading.Thread.Sleep(50); //for delays, nothing more
                                    Answer(m_FilterWheel2Pos.ToString() + ":A", procID);
                                    return true;
                                }
                            }
                        }
                    }
                    break;
                case ("FW_SPEED"): //****************************************
                    // Only wheel 1 accepts a speed. A value of 0..3 is acknowledged, but nothing
                    // is stored. Wheel 2 and other values fall to ":N".
                    if (splitCmd[1] == "1")
                    {
                        int fwSpeed;
                        if (int.TryParse(splitCmd[2], out fwSpeed))
                        {
                            if ((fwSpeed >= 0) && (fwSpeed <= 3))
                            {
                                Answer(":A", procID);
                                return true;
                            }
                        }
                    }
                    break;
                // Bright field
                case ("BF_INIT"): //*************************************
                    // Only delays and acknowledges; the bright-field position is not changed.
                    System.Threading.Thread.Sleep(100); //for delays, nothing more
                    Answer(":A", procID);
                    return true;
                case ("BF_OFF"): //*************************************
                    m_BrightFieldPos = "OFF";
                    System.Threading.Thread.Sleep(50); //for delays, nothing more
                    // The reply echoes the new setting, for example "OFF:A".
                    Answer(m_BrightFieldPos.ToString() + ":A", procID);
                    return true;
                case ("BF_ON"): //********** ******************************
                    m_BrightFieldPos = "ON";
                    System.Threading.Thread.Sleep(50); //for delays, nothing more
                    Answer(m_BrightFieldPos.ToString() + ":A", procID);
                    return true;
                case ("BF_POS"): //*************************************
                    if (splitCmd[1] == "?")
                    {
                        Answer(m_BrightFieldPos + ":A", procID);
                        return true;
                    }
                    break;
                // Port
                case ("PT_POS"): //**************************************
                    // Either selector "1" or "2" reads and writes the same m_PortPos. For example,
                    // "PT_POS 2 1" followed by "PT_POS 1 ?" answers "1:A".
                    if ((splitCmd[1] == "1") || (splitCmd[1] == "2"))
                    {
                        if (splitCmd[2] == "?")
                        {
                            Answer(m_PortPos.ToString() + ":A", procID);
                            return true;
                        }
                        else
                        {
                            int ptValue;
                            if (int.TryParse(splitCmd[2], out ptValue))
                            {
                                // Only positions 1 and 2 are accepted here.
                                if ((ptValue >= 1) && (ptValue <= 2))
                                {
                                    m_PortPos = ptValue;
                                    // This is the longest simulated delay of all the commands.
                                    System.Threading.Thread.Sleep(300); //for delays, nothing more
                                    Answer(m_PortPos.ToString() + ":A", procID);
                                    return true;
                                }
                            }
                        }
                    }
                    break;
                // Standard Commands
                case ("SERIAL_CSU"): //**********************************
                    // The identification and status queries below answer fixed texts and accept
                    // only the "?" form.
                    if (splitCmd[1] == "?")
                    {
                        Answer("95H300022:A", procID);
                        return true;
                    }
                    break;
                case ("PRODUCT_CSU"): //*********************************
                    if (splitCmd[1] == "?")
                    {
                        Answer("GCX005:A", procID); //CSU 21
                        return true;
                    }
                    break;
                case ("ERRID"): //***************************************
                    if (splitCmd[1] == "?")
                    {
                        Answer("ErrorID = 30013:A", procID);
                        return true;
                    }
                    break;
                case ("SYSTEM"): //*************************************
                    if (splitCmd[1] == "?")
                    {
                        Answer("CSU=1 EXT=0 FW=2 BF=0 :A", procID);
                        return true;
                    }
                    break;
                case ("VER"): //*******************************************
                    if (splitCmd[1] == "?")
                    {
                        Answer("2.02:A", procID);
                        return true;
                    }
                    break;
                case ("BUILDTIME"): //*************************************
                    if (splitCmd[1] == "?")
                    {
                        Answer("Jun  6 2008 12:34:56:A", procID);
                        return true;
                    }
                    break;
                default: //***********************************************
                    // Unknown command names get a negative reply and false.
                    Answer(":N", procID);
                    return false;
            }
            // Reached only by a case that broke because its arguments did not match the accepted
            // forms.
            Answer(":N", procID);
            return false;
        }

        #endregion
    }
}
