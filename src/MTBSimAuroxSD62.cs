/*
 * Simulates a serial-style HID device that answers byte commands for version, power state and
 * several settings. ProcessCommand reads the command code from cmd[0] and updates or reads the
 * status fields. Each reply goes back through CSBase.HIDAnswer, with the command code echoed as
 * its first byte. Slider and filter moves first store a transitional value and start a one-shot
 * timer, whose Elapsed handler later copies the stored destination into the current value. Those
 * handlers run on the timer's own thread and write the same fields that ProcessCommand reads.
 */
using System;
using System.Dynamic;
using System.Xml;
using System.Threading;
using System.Timers;


using Timer = System.Timers.Timer;

namespace ZENLELIO.MTB.Simulation
{
    public class MTBSimAuroxSD62 : IMTBSimComponent, IMTBSimHIDComponent
    {
        #region Aurox constants
        /// <summary>
        /// m_OnOff holds one of these two values once any 0x21 command has been processed. Its
        /// initial value 0x0F equals RUN, so the simulated device starts out running.
        /// </summary>
        private const Byte RUN = 0x0F;
        private const Byte SLEEP = 0x7F;
        #endregion

        /// <summary>
        /// Every reply goes through this object. It is assigned only in the constructor.
        /// </summary>
        private MTBSimBaseHID    CSBase = null;    //Callback

        #region Aurox status
        private Byte m_Version1 = 0x03;
        private Byte m_Version2 = 0x00;
        private Byte m_Version3 = 0x00;
        private Byte m_OnOff = 0x0F;
        private Byte m_Shutter = 0x02;
        private Byte m_Slider = 0x02;
        /// <summary>
        /// Target slider value, copied into m_Slider when the slider timer fires. It stays zero
        /// until the first 0x23 command.
        /// </summary>
        private Byte m_SliderDest;
        private Byte m_Filter = 0x03;
        /// <summary>
        /// Target filter value, copied into m_Filter when the filter timer fires. It stays zero
        /// until the first 0x24 command.
        /// </summary>
        private Byte m_FilterDest;
        private Byte m_Cal = 0x02;
        private Byte m_Btn = 0x01;
        /// <summary>
        /// Returned by command 0x01 and never changed in this class.
        /// </summary>
        private Byte m_State = 0x02;
        private Byte m_LED = 0x01;
        #endregion

        #region Aurox transition timers
        private Timer m_FilterTimer = null;
        private Timer m_SliderTimer = null;
        #endregion

        /// <summary>
        /// Both timers have AutoReset off, so each Start schedules a single Elapsed event: 400 ms
        /// for the filter and 1000 ms for the slider.
        /// </summary>
        public MTBSimAuroxSD62(MTBSimBaseHID CSBase)
        {
            this.CSBase = CSBase;
            m_FilterTimer = new Timer(400.0);
            m_FilterTimer.AutoReset = false;
            m_FilterTimer.Elapsed += new ElapsedEventHandler(m_FilterTimer_Elapsed);

            m_SliderTimer = new Timer(1000.0);
            m_SliderTimer.AutoReset = false;
            m_SliderTimer.Elapsed += new ElapsedEventHandler(m_SliderTimer_Elapsed);
        }
        /// <summary>
        /// Raised on a thread-pool thread once the slider delay ends, replacing the transitional
        /// 0x03 with the requested position.
        /// </summary>
        void m_SliderTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            m_Slider = m_SliderDest;
        }
        /// <summary>
        /// Raised once the filter delay ends, replacing the transitional 0x04 with the requested
        /// position.
        /// </summary>
        void m_FilterTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            m_Filter = m_FilterDest;
        }
        #region IMTBSimulationInterfaces Members
        public void Dispose()
        {
            
        }

        public void InitFromXML(XmlNode node)
        {
            
        }

        /// <summary>
        /// The params array becomes the reply payload in argument order, so callers pass the
        /// command code first.
        /// </summary>
        private void Answer(short procID, params Byte[] data)
        {
            this.CSBase.HIDAnswer(data, procID);
        }

        /// <summary>
        /// Returns true for every recognised code after sending exactly one reply, and false with
        /// no reply for any other code. cmd must hold at least one byte, and the set commands (0x21
        /// to 0x27) also read cmd[1].
        /// </summary>
        public bool ProcessCommand(byte[] cmd, short procID)
        {
            Byte proc_code = cmd[0];
            switch (proc_code)
            {
                    //Send back version
                case 0x00:
                    Answer(procID, cmd[0], 
                        m_Version1, m_Version2, m_Version3);
                    return true;

                    //Send back HID state
                case 0x01:
                    Answer(procID, cmd[0], m_State);
                    return true;

                    //Send back Aurox State
                case 0x12: 
                    Answer(procID, cmd[0], m_OnOff);
                    return true;

                //Send back shutter state
                case 0x13: 
                    // While not running, reads answer with the power byte instead of the value.
                    // For example, after a 0x21 command that puts the device to sleep, command
                    // 0x13 replies {0x13, 0x7F}.
                    if (m_OnOff == RUN) { Answer(procID, cmd[0], m_Shutter); }
                    else { Answer(procID, cmd[0], m_OnOff); }

                    return true;

                //Send back slider state
                case 0x14: 
                    if (m_OnOff == RUN) { Answer(procID, cmd[0], m_Slider);  }
                    else { Answer(procID, cmd[0], m_OnOff);  }

                    return true;

                //Send back filter state
                case 0x15: 
                    if (m_OnOff == RUN) { Answer(procID, cmd[0], m_Filter);}
                    else { Answer(procID, cmd[0], m_OnOff);}

                    return true;

                //Send back cal state
                case 0x16:
                    if (m_OnOff == RUN)
                    {
                        Answer(procID, cmd[0], m_Cal);
                    }
                    else
                    {
                        Answer(procID, cmd[0], m_OnOff);
                    }

                    return true;

                //Send back led state
                case 0x17: 
                    if (m_OnOff == RUN)
                    {
                        Answer(procID, cmd[0], m_LED);
                    }
                    else
                    {
                        Answer(procID, cmd[0], m_OnOff);
                    }

                    return true;

                //Send back button state
                case 0x18:
                    if (m_OnOff == RUN)
                    {
                        Answer(procID, cmd[0], m_Btn);
                    }
                    else
                    {
                        Answer(procID, cmd[0], m_OnOff);
                    }

                    return true;

                //Send back device info
                case 0x1F:
                    // Answered whatever the power state, as 11 bytes: the command code followed by
                    // ten status bytes.
                    Answer(procID, cmd[0], 
                        m_Version1, m_Version2, m_Version3, 
                        m_OnOff, 
                        m_Shutter, 
                        m_Slider, 
                        m_Filter, 
                        m_Cal, 
                        m_LED, 
                        m_Btn);
                    return true;

                //Set Aurox state
                case 0x21: 
                    // Any byte other than RUN maps to SLEEP, but the reply echoes the raw byte.
                    // For example, {0x21, 0x05} stores SLEEP and replies {0x21, 0x05}.
                    m_OnOff = (cmd[1] == RUN) ? RUN : SLEEP;
                    Answer(procID, cmd[0], cmd[1]);
                    return true;

                //Set shutter position
                case 0x22: 
                    if (m_OnOff== RUN)
                    {
                        // Any byte is accepted and stored as sent. The shutter changes at once,
                        // with no timer.
                        m_Shutter = (Byte)(cmd[1]);
                        Answer(procID, cmd[0], cmd[1]);
                    }
                    else
                    {
                        Answer(procID, cmd[0], m_OnOff);
                    }
                    return true;

                //Set slider position
                case 0x23: 
                    if (m_OnOff == RUN)
                    {
                        m_SliderDest = (Byte)cmd[1];
                        // 0x03 is reported as the slider position until the one-second timer
                        // copies m_SliderDest into m_Slider. The reply echoes the requested
                        // target, not 0x03.
                        m_Slider = 0x03;
                        m_SliderTimer.Start();
                        Answer(procID, cmd[0], cmd[1]);
                    }
                    else
                    {
                        Answer(procID, cmd[0], m_OnOff);
                    }
                    return true;

                //Set filter position
                case 0x24:
                    if (m_OnOff == RUN)
                    {
                        m_FilterDest = (Byte)cmd[1];
                        // 0x04 is reported as the filter position for the 400 ms until
                        // m_FilterDest is copied in.
                        m_Filter = 0x04;
                        m_FilterTimer.Start();
                        Answer(procID, cmd[0], cmd[1]);
                    }
                    else
                    {
                        Answer(procID, cmd[0], m_OnOff);
                    }
                    return true;

                //Set cal state
                case 0x25:
                    if (m_OnOff == RUN)
                    {
                        m_Cal = (Byte)cmd[1];
                        Answer(procID, cmd[0], cmd[1]);
                    }
                    else
                    {
                        Answer(procID, cmd[0], m_OnOff);
                    }
                    return true;

                //Set led state
                case 0x26:
                    if (m_OnOff == RUN)
                    {
                        m_LED = (Byte)cmd[1];
                        Answer(procID, cmd[0], cmd[1]);
                    }
                    else
                    {
                        Answer(procID, cmd[0], m_OnOff);
                    }
                    return true;

                //Set button state
                case 0x27: 
                    if (m_OnOff == RUN)
                    {
                        m_Btn = (Byte)cmd[1];
                        Answer(procID, cmd[0], cmd[1]);
                    }
                    else
                    {
                        Answer(procID, cmd[0], m_OnOff);
                    }
                    return true;

                // Unknown codes are left unanswered so the caller can tell from the false result
                // that nothing was sent.
                default:
                    return false;   //proc not implemented
            }
        }
        #endregion
    }
}
