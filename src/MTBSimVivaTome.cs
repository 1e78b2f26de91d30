/*
 * Simulates a USB HID device in one of two configurations chosen by the constructor flag,
 * answering byte commands through the owning device's HIDAnswer. ProcessCommand dispatches on the
 * first command byte: reads echo the command byte followed by the stored value, and writes store
 * the second byte and echo it back. Outside RUN state, reads and writes of the individual settings
 * answer with the on/off value instead and leave state unchanged. Slider and detector writes
 * complete later: a one-shot timer copies the requested value into place, and until then reads
 * return an intermediate value.
 */
using System;
using System.Xml;
using System.Timers;

namespace ZENLELIO.MTB.Simulation
{
    public class MTBSimVivaTome : IMTBSimComponent, IMTBSimHIDComponent
    {

        private MTBSimBaseHID CSBase;

        byte m_Version1;
        byte m_Version2;
        byte m_Version3;
        byte m_OnOff;
        byte m_Shutter;
        byte m_Slider;
        byte m_SliderDest;
        byte m_Filter;
        byte m_FilterDest;
        byte m_Cal;
        byte m_Btn;
        byte m_State;
        byte m_LED;

        /// <summary>
        /// Only an exact RUN byte written with 0x21 enables the settings commands; any other byte
        /// stores SLEEP.
        /// </summary>
        private const byte RUN   = 0x0F;
        private const byte SLEEP = 0x7F;

        /// <summary>
        /// One-shot timers (AutoReset false). Their Elapsed handlers run on a timer thread and copy
        /// the pending destination into the current value.
        /// </summary>
        private Timer m_FilterTimer;
        private Timer m_SliderTimer;

        bool m_IsVivaTome2;

        public MTBSimVivaTome(MTBSimBaseHID CSBase, bool IsVivaTome2)
        {
            this.CSBase = CSBase;
            m_IsVivaTome2 = IsVivaTome2;

            // The second configuration reports version 4.3.0 and starts in SLEEP, so its settings
            // commands answer with SLEEP until RUN is written. The other reports 3.0.0 and starts
            // in RUN.
            if (m_IsVivaTome2)
            {
                //bc.Config_VTome2_4_0_0
                m_Version1 = 4;
                m_Version2 = 3;
                m_Version3 = 0;
                m_OnOff    = SLEEP;
                m_Shutter  = 2;
                m_Slider   = 1;
                m_Filter   = 2;
                m_Cal      = 2;
                m_Btn      = 1;
                m_State    = 2;
                m_LED      = 1;
            }
            else
            {
                //bc.Config_VTome_3_0_0
                m_Version1 = 3;
                m_Version2 = 0;
                m_Version3 = 0;
                m_OnOff    = RUN;
                m_Shutter  = 2;
                m_Slider   = 2;
                m_Filter   = 3;
                m_Cal      = 2;
                m_Btn      = 1;
                m_State    = 2;
                m_LED      = 1;
            }

            

            // Detector changes take 400 ms and slider changes take 1000 ms.
            m_FilterTimer           = new Timer( 400.0 );
            m_FilterTimer.AutoReset = false;
            m_FilterTimer.Elapsed  += new ElapsedEventHandler( m_FilterTimer_Elapsed );

            m_SliderTimer           = new Timer( 1000.0 );
            m_SliderTimer.AutoReset = false;
            m_SliderTimer.Elapsed  += new ElapsedEventHandler( m_SliderTimer_Elapsed );
        }

        void m_SliderTimer_Elapsed(object sender, ElapsedEventArgs e)
        {

            // Takes whatever destination is stored when the timer fires, so a later write before
            // then replaces the pending value.
            m_Slider = m_SliderDest;

        }

        void m_FilterTimer_Elapsed(object sender, ElapsedEventArgs e)
        {

            m_Filter = m_FilterDest;

        }

        #region IMTBSimComponent Member

        public void Dispose()
        {
        }

        public void InitFromXML(XmlNode node)
        {
        }

        /// <summary>
        /// Sends the given bytes as the reply for the given process ID.
        /// </summary>
        private void Answer(short procID, params byte[] data)
        {
            CSBase.HIDAnswer( data, procID );
        }

        #endregion




        #region IMTBSimHIDComponent Member

        public bool ProcessCommand(byte[] cmd, short procID)
        {
            // cmd must hold at least one byte, and the write commands also read cmd[1].
            switch (cmd[0])
            {

                case 0x00:                                      // Version
                    Answer( procID, (byte)0x00, m_Version1, m_Version2, m_Version3 );
                    return true;

                case 0x01:                                      // Status
                    Answer( procID, (byte)0x01, m_State );
                    return true;

                case 0x12:                                      // On/Off Status
                    Answer( procID, (byte)0x12, m_OnOff );
                    return true;

                case 0x13:                                      // Read Shutter
                    // Example: in SLEEP the reply is 0x13, 0x7F rather than the shutter value.
                    if (m_OnOff == RUN) Answer( procID, 0x13, m_Shutter );
                    else Answer(procID, 0x13, m_OnOff);
                    return true;

                case 0x14:                                      // Read Slider
                    if (m_OnOff == RUN) Answer( procID, 0x14, m_Slider );
                    else Answer(procID, 0x14, m_OnOff);
                    return true;

                case 0x15:                                      // Read Detector n
                    if (m_OnOff == RUN) Answer( procID, 0x15, m_Filter );
                    else Answer(procID, 0x15, m_OnOff);
                    return true;

                case 0x16:                                      // Read Calibration
                    if (m_OnOff == RUN) Answer( procID, 0x16, m_Cal );
                    else Answer(procID, 0x16, m_OnOff);
                    return true;

                case 0x17:                                      // Read LED
                    if (m_OnOff == RUN) Answer( procID, 0x17, m_LED );
                    else Answer(procID, 0x17, m_OnOff);
                    return true;

                case 0x18:                                      // Read Manual Button
                    if (m_OnOff == RUN) Answer( procID, 0x18, m_Btn );
                    else Answer(procID, 0x18, m_OnOff);
                    return true;

                case 0x19:                                      // Read Serial Number
                    // The serial number is a fixed four-byte answer.
                    Answer( procID, 0x19, 0x12, 0x34, 0x56, 0x78 );
                    return true;

                case 0x1F:                                      // Read all
                    // Read all ignores the on/off state and returns ten values after the command
                    // byte, in this fixed order.
                    Answer( procID, 0x1F, m_Version1, m_Version2, m_Version3, m_OnOff, m_Shutter, m_Slider, m_Filter, m_Cal, m_LED, m_Btn );
                    return true;

                case 0x21:                                      // Write On/Off
                    // The reply echoes the raw byte that was sent, even when it was not RUN and
                    // SLEEP was stored.
                    m_OnOff = cmd[1] == RUN ? RUN : SLEEP;

                    Answer( procID, 0x21, ((byte)cmd[1]));
                    return true;

                case 0x22:                                      // Write Shutter
                    if (m_OnOff == RUN)
                    {
                        m_Shutter = cmd[1];
                        Answer( procID, 0x22, cmd[1]);
                    }
                    else Answer(procID, 0x22, m_OnOff);
                    return true;

                case 0x23:                                      // Write Slider
                    if (m_OnOff == RUN)
                    {
                        // USB Timeout verhindern
                        m_SliderDest =  cmd[1];
                        // ControlPath will 0x10 haben
                        m_Slider = m_IsVivaTome2 ? (byte)0x10 : (byte)3;
                        // Until the slider timer fires, Read Slider returns the intermediate value
                        // (0x10 or 3) instead of the new position. Example on the first
                        // configuration: writing 1 reads 3 for about a second, then 1.
                        m_SliderTimer.Start();
                        Answer( procID, 0x23, cmd[1] );
                    }
                    else Answer(procID, 0x23, m_OnOff);
                    return true;

                case 0x24:                                      // Write Detector n
                    if (m_OnOff == RUN)
                    {
                        // USB Timeout verhindern
                        m_FilterDest = cmd[1];
                        // ControlPath will 0x10 haben
                        m_Filter = m_IsVivaTome2 ? (byte)0x10 : (byte)4;
                        // Same pattern for the detector, with intermediate value 0x10 or 4 and a
                        // 400 ms delay.
                        m_FilterTimer.Start();
                        Answer( procID, 0x24, cmd[1] );
                    }
                    else Answer(procID, 0x24, m_OnOff);
                    return true;

                case 0x25:                                      // Write Calibration
                    if (m_OnOff == RUN)
                    {
                        m_Cal = cmd[1];
                        Answer( procID, 0x25, cmd[1]);
                    }
                    else Answer(procID, 0x25, m_OnOff);
                    return true;   

                case 0x26:                                      // Write LED
                    if (m_OnOff == RUN)
                    {
                        m_LED = cmd[1];
                        Answer( procID, 0x26, cmd[1]);
                    }
                    else Answer(procID, 0x26, m_OnOff);
                    return true;

                case 0x27:                                      // Write Manual Button
                    if (m_OnOff == RUN)
                    {
                        m_Btn = cmd[1];
                        Answer( procID, 0x27, cmd[1]);
                    }
                    else Answer(procID, 0x27, m_OnOff);
                    return true;

                default:
                    // Unknown command bytes get no answer and are reported as not handled.
                    return false;
            }
        }

        #endregion
    }
}
