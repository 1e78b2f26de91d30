using System;
using System.Xml;
using System.Timers;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// components part of the X-Cite simulation
    /// </summary>
    public class MTBSimXCiteExacte : IMTBSimStringComponent
    {

        /// <summary>
        /// The X-Cite unit status bits
        /// </summary>
        [Flags]
        public enum UnitStatus
        {
            /// <summary>
            /// Alarm
            /// </summary>
            Alarm = 0x01,
            /// <summary>
            /// Lamp is on
            /// </summary>
            LampOn = 0x02,
            /// <summary>
            /// Shutter is open
            /// </summary>
            ShutterOpen = 0x04,
            /// <summary>
            /// iris in home position
            /// </summary>
            HomeBit = 0x08,
            /// <summary>
            /// Lamp is ready
            /// </summary>
            LampReady = 0x10,
            /// <summary>
            /// Front panel is locked
            /// </summary>
            Lock = 0x20,
            /// <summary>
            /// Full power mode
            /// </summary>
            PowerMode = 0x80,
            /// <summary>
            /// Unit is in Exacte communication mode (otherwise, the unit is
            /// in Legacy communication mode)
            /// </summary>
            ExacteCommunicationMode = 0x100,
            /// <summary>
            /// Lightguide inserted into Shutter
            /// </summary>
            LightguideInserted = 0x400,
            /// <summary>
            /// CLF accessory engaged
            /// </summary>
            CLFEngaged = 0x4000,
            /// <summary>
            /// The target position has been reached
            /// </summary>
            IrisSettled = 0x8000,
        }

        private MTBSimBaseString CSBase;

        private UnitStatus m_UnitStatus;
        private int m_Intensity;

        private Timer m_StatusTimer;
        private Timer m_ReadyTimer;
        private UnitStatus m_TimerBitsToSet;
        private UnitStatus m_TimerBitsToClear;

        /// <summary>
        /// Initializes a new instance of the <see cref="MTBSimXCiteExacte"/> class.
        /// </summary>
        /// <param name="CSBase">The cs base.</param>
        public MTBSimXCiteExacte(MTBSimBaseString CSBase)
        {
            this.CSBase = CSBase;

            // The lamp starts on with the light guide inserted and the iris settled, but not
            // ready; readiness is set later by the timer.
            m_UnitStatus = UnitStatus.LampOn | UnitStatus.LightguideInserted | UnitStatus.IrisSettled;

            m_Intensity = 0;
            m_StatusTimer = new Timer(1000);
            // A one-shot timer: each start applies the pending set and clear bits once.
            m_StatusTimer.AutoReset = false;
            m_StatusTimer.Elapsed += new ElapsedEventHandler(m_StatusTimer_Elapsed);

            // The ready bit only appears 20 s after construction, on a timer of its own so that the
            // iris timer cannot overwrite it.
            m_ReadyTimer = new Timer(20000); // 20s pause before lamp is ready
            m_ReadyTimer.AutoReset = false;
            m_ReadyTimer.Elapsed += delegate { m_UnitStatus |= UnitStatus.LampReady; };
            m_ReadyTimer.Start();
        }


        #region IMTBSimComponent Members

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        public void Dispose()
        {
            
        }

        /// <summary>
        /// Inits the component with configuration data in XML-Format
        /// </summary>
        /// <param name="node">The XML-node with the configuration data</param>
        public void InitFromXML(XmlNode node)
        {
        }
        #endregion

        #region IMTBSimStringComponent Members

        /// <summary>
        /// Runs on a timer thread; pending bits are applied once and then reset so a later start
        /// does not apply them again.
        /// </summary>
        private void m_StatusTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            m_UnitStatus |= m_TimerBitsToSet;
            m_TimerBitsToSet = 0;
            m_UnitStatus &= ~m_TimerBitsToClear;
            m_TimerBitsToClear = 0;
        }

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
            // Commands arrive with a trailing carriage return, which must be removed before the
            // string compare.
            cmd = cmd.TrimEnd('\r');
            if (cmd == "tt")
            {
                CSBase.StringAnswer("", procID);  // dummy command
                return true;
            }
            else if (cmd == "ii")
            {
                int x = -1;
                // Only the five step levels map back to a step number; any other intensity, e.g.
                // 37 after ++ or d37, answers "e".
                if (m_Intensity == 100)
                    x = 4;
                else if (m_Intensity == 50)
                    x = 3;
                else if (m_Intensity == 25)
                    x = 2;
                else if (m_Intensity == 12)
                    x = 1;
                else if (m_Intensity == 0)
                    x = 0;

                if (x >= 0)
                    CSBase.StringAnswer(string.Format("{0:D1}", x), procID);
                else
                    CSBase.StringAnswer("e", procID);    // Error
                return true;
            }
            else if (cmd.StartsWith("i"))
            {
                int i = int.Parse(cmd.TrimStart(new char[] { 'i' }));
                // Steps outside 0..4 keep the old intensity but still answer ok and restart the
                // settle timer.
                switch (i)
                {
                    case 0:
                        m_Intensity = 0;
                        break;
                    case 1:
                        m_Intensity = 12;
                        break;
                    case 2:
                        m_Intensity = 25;
                        break;
                    case 3:
                        m_Intensity = 50;
                        break;
                    case 4:
                        m_Intensity = 100;
                        break;
                }
                // The iris reports moving until the timer sets the settled bit again 800 ms later.
                m_UnitStatus &= ~UnitStatus.IrisSettled;
                m_TimerBitsToSet = UnitStatus.IrisSettled;
                m_StatusTimer.Interval = 800;
                m_StatusTimer.Start(); // 800 ms pause until change is done
                CSBase.StringAnswer("", procID);    // ok
                return true;
            }
            else if (cmd == "hh")
            {
                CSBase.StringAnswer("42", procID);  // Serial number
                return true;
            }
            else if (cmd == "vv")
            {
                CSBase.StringAnswer("2020", procID);  // Software version
                return true;
            }
            else if (cmd == "uu")
            {
                // Status is sent as the decimal value of the flag bits, e.g. LampOn,
                // LightguideInserted and IrisSettled give 2 + 1024 + 32768 = 33794.
                CSBase.StringAnswer(string.Format("{0:D}", (int)m_UnitStatus), procID);  // Unit status
                return true;
            }
            else if (cmd == "zz")
            {
                m_UnitStatus &= ~UnitStatus.ShutterOpen;
                CSBase.StringAnswer("", procID);    // ok
                return true;
            }
            else if (cmd == "mm")
            {
                m_UnitStatus |= UnitStatus.ShutterOpen;
                CSBase.StringAnswer("", procID);    // ok
                return true;
            }
            else if (cmd == "ss")
            {
                m_UnitStatus &= ~UnitStatus.LampOn;
                CSBase.StringAnswer("", procID);    // ok
                return true;
            }
            else if (cmd == "bb")
            {
                m_UnitStatus |= UnitStatus.LampOn;
                CSBase.StringAnswer("", procID);    // ok
                return true;
            }
            else if (cmd == "aa")
            {
                m_UnitStatus &= ~UnitStatus.Alarm;
                CSBase.StringAnswer("", procID);    // ok
                return true;
            }
            else if (cmd == "ll")
            {
                m_UnitStatus |= UnitStatus.Lock;
                CSBase.StringAnswer("", procID);    // ok
                return true;
            }
            else if (cmd == "nn")
            {
                m_UnitStatus &= ~UnitStatus.Lock;
                CSBase.StringAnswer("", procID);    // ok
                return true;
            }
            else if (cmd == "jj")
            {
                m_UnitStatus |= UnitStatus.ExacteCommunicationMode;
                CSBase.StringAnswer("", procID);    // ok
                return true;
            }
            else if (cmd == "cc")
            {
                CSBase.StringAnswer("", procID);  // ok
                return true;
            }
            else if (cmd == "yy")
            {
                CSBase.StringAnswer("", procID);  // ok
                return true;
            }
            else if (cmd == "xx")
            {
                // Clear error list(Alarm) always return "ok".
                CSBase.StringAnswer("", procID);  // ok
                return true;
            }
            else if (cmd == "++")
            {
                // Steps by 1 within 0..100; a step past either end answers "e" and leaves the
                // value unchanged.
                if (m_Intensity < 100)
                {
                    m_Intensity++;
                    CSBase.StringAnswer("", procID);    // ok
                }
                else
                    CSBase.StringAnswer("e", procID);    // Error
                return true;
            }
            else if (cmd == "--")
            {
                if (m_Intensity > 0)
                {
                    m_Intensity--;
                    CSBase.StringAnswer("", procID);    // ok
                }
                else
                    CSBase.StringAnswer("e", procID);    // Error
                return true;
            }
            else if (cmd == "dd")
            {
                CSBase.StringAnswer(string.Format("{0:D3}", m_Intensity), procID);  // Intensity Value
                return true;
            }
            else if (cmd.StartsWith("d"))
            {
                int i = int.Parse(cmd.TrimStart(new char[] { 'd' }));
                if (i >= 0 && i <= 100)
                {
                    m_UnitStatus &= ~UnitStatus.IrisSettled;
                    m_TimerBitsToSet = UnitStatus.IrisSettled;
                    // The settle time is 10 ms per percent of change, at least 1 ms; e.g. 20 to 70
                    // gives 500 ms. It uses the old intensity, so it must be computed before the
                    // new value is stored.
                    m_StatusTimer.Interval = Math.Max(1, 10 * (Math.Abs(m_Intensity - i)));
                    m_StatusTimer.Start(); // to many ms pause until change is done
                    m_Intensity = i;
                    CSBase.StringAnswer("", procID);    // ok
                }
                else
                    CSBase.StringAnswer("e", procID);    // Error
                return true;
            }
            else if (cmd == "qq")
            {
                CSBase.StringAnswer("e", procID);  // Intensity value reached
                return true;
            }
            else if (cmd == "GSN")
            {
                CSBase.StringAnswer("1234", procID);  // system number
                return true;
            }

            return false;
        }

        #endregion
    }
}
