/*
 * Simulates one axis of the controller: it answers string commands addressed to its own channel
 * prefix, keeps position, speed, limit and error state, and advances the position over time.
 * ProcessCommand splits each message into channel, parameter code and hex data. It answers with
 * '!' on success or with '?' plus a four-digit hex error code. Move commands go through Move,
 * which checks limits and then either runs MoveFunction on the caller's thread or starts it on a
 * background thread when polling is on. While that thread runs, m_PendingOperationReady is false;
 * a 0po poll echoes the move command only once it is true again, and 0ST reports and clears the
 * latched error codes.
 */
using System;
using CZCANSRVLib;
using System.Xml;
using System.Globalization;
using System.Threading;

namespace ZENLELIO.MTB.Simulation
{
    public class MTBSimWieneckeSinskeMiniMotAxis : IMTBSimComponent, IMTBSimStringComponent
    {
        private MTBSimBaseString CSBase;
        private string m_myChannel;

        /// <summary>
        /// Hex-settable acceleration and speed values for normal moves and end-switch runs; the two
        /// speeds are the ones passed to Move.
        /// </summary>
        private int m_a;
        private int m_aEndSwitch;
        private int m_v;
        private int m_vEndSwitch;
        private int m_actPos;

        private const char ChannelSelector = (char)0x12;    // Device Control
        protected bool m_hasJoystick;

        // Polling
        private bool m_Pollen;
        /// <summary>
        /// Code of the last move started with polling, echoed by 0po once that move has finished.
        /// </summary>
        private string m_PendingPollCommand;
        /// <summary>
        /// False only while a background move thread runs; Move, 1GX and 1GY reject new moves while
        /// it is false.
        /// </summary>
        private bool m_PendingOperationReady;

        // Limits
        private int m_SWLimitNeg;
        private int m_SWLimitPos;
        private int m_HWLimitNeg;
        private int m_HWLimitPos;
        /// <summary>
        /// Target position and speed, in position units per millisecond, handed from Move to
        /// MoveFunction.
        /// </summary>
        private int m_destPos;
        private int m_destVel;

        // Error handling
        private UInt16 m_errorCode0;
        /// <summary>
        /// Latched error codes for commands whose code starts with 0 or 1; 0ST reports both as hex
        /// and then clears them.
        /// </summary>
        private UInt16 m_errorCode1;

        // Index Puls 
        private int m_IndexSuchWeg;
        private int m_IndexOffset;
        private int m_IndexPos;
        /// <summary>
        /// Raw text stored by 1KW and returned unchanged by 1kW.
        /// </summary>
        private string m_PulseParameter;

        public MTBSimWieneckeSinskeMiniMotAxis(MTBSimBaseString CSBase, int channelNr, bool hasJoystick)
        {
            this.CSBase = CSBase;
            // For example, channel 2 gives 0x12 followed by "02", the same prefix the device puts
            // in front of every message.
            m_myChannel = "\x12" + channelNr.ToString("D2");
            m_hasJoystick = hasJoystick;

            // Default values
            m_a = 20;
            m_aEndSwitch = 26;
            m_v = 100;
            m_vEndSwitch = 40;
            m_actPos = 0;
            m_Pollen = false;
            m_PendingPollCommand = "";
            m_PendingOperationReady = true;

            // Both axes get limits symmetric around zero, so their midpoint used by 1GX and 1GY is
            // 0; axis 1 gets the wider range.
            m_HWLimitNeg = -250000;
            m_HWLimitPos = 250000;
            if (channelNr == 1)
            {
                m_HWLimitNeg = -562500;
                m_HWLimitPos = 562500;
            }
            // Software limits start equal to the hardware limits; 1GX and 1GY use that equality to
            // tell whether a software limit has been changed.
            m_SWLimitNeg = m_HWLimitNeg;
            m_SWLimitPos = m_HWLimitPos;

            m_errorCode0 = 0;
            m_errorCode1 = 0;

            m_IndexSuchWeg = 0;
            m_IndexOffset = 0;
            m_IndexPos = 0;

            m_PulseParameter = "000210501050";
        }

        public void Dispose()
        {
            // nothing to dispose here
        }

        public bool ProcessCommand(string cmd, short procID)
        {
            // Reassemble datagram
            string channel = cmd.Substring(0, 3);
            // Index 3 holds the '[' that opens the command, so the code is the next three
            // characters and the data starts at index 7: 0x12 "01[1AP0014" gives para "1AP" and
            // data "0014".
            string para = cmd.Substring(4, 3);
            string data = cmd.Substring(7);

            if (channel != m_myChannel)
            {
                return false;
            }

            if (para == "1BR")
            {
                StopMovement();

                CSBase.StringAnswer("[1BR!", procID);
            }
            else if (para == "0ST")
            {
                // Reading the status clears both codes: after a busy rejection the reply is
                // "[0ST?00000014" (20 in hex), and the next 0ST answers with zeros.
                if (m_errorCode0 == 0 && m_errorCode1 == 0)
                {
                    CSBase.StringAnswer("[0ST!00000000", procID);
                }
                else
                {
                    CSBase.StringAnswer("[0ST?" + m_errorCode0.ToString("X4") + m_errorCode1.ToString("X4"), procID);
                    m_errorCode0 = 0;
                    m_errorCode1 = 0;
                }
            }
            else if (para == "0VN")
            {
                CSBase.StringAnswer("[0VN!NM-025", procID);
            }
            else if (para == "0IN")
            {
                string answer = "[0IN!0";
                // Four flag digits follow '!': a fixed 0, positive limit reached, negative limit
                // reached and joystick present; axis 1 at 562500 without a joystick answers
                // "[0IN!0100".
                answer += m_actPos >= m_HWLimitPos ? "1" : "0";
                answer += m_actPos <= m_HWLimitNeg ? "1" : "0";
                answer += m_hasJoystick ? "1" : "0";
                CSBase.StringAnswer(answer, procID);
            }
            else if (para == "1AP")
            {
                // The data is parsed as a 16-bit hex number, so values above 7FFF come out
                // negative.
                m_a = Int16.Parse(data, NumberStyles.HexNumber);
                CSBase.StringAnswer("[1AP!", procID);
            }
            else if (para == "1aP")
            {
                CSBase.StringAnswer("[1aP!" + m_a.ToString("X4"), procID);
            }
            else if (para == "1AE")
            {
                m_aEndSwitch = Int16.Parse(data, NumberStyles.HexNumber);
                CSBase.StringAnswer("[1AE!", procID);
            }
            else if (para == "1aE")
            {
                CSBase.StringAnswer("[1aE!" + m_aEndSwitch.ToString("X4"), procID);
            }
            else if (para == "1VP")
            {
                m_v = Int16.Parse(data, NumberStyles.HexNumber);
                CSBase.StringAnswer("[1VP!", procID);
            }
            else if (para == "1vP")
            {
                CSBase.StringAnswer("[1vP!" + m_v.ToString("X4"), procID);
            }
            else if (para == "1VE")
            {
                m_vEndSwitch = Int16.Parse(data, NumberStyles.HexNumber);
                CSBase.StringAnswer("[1VE!", procID);
            }
            else if (para == "1vE")
            {
                CSBase.StringAnswer("[1vE!" + m_vEndSwitch.ToString("X4"), procID);
            }
            else if (para == "1RS")
            {
                CSBase.StringAnswer("[1RS!", procID);
            }
            else if (para == "1PR")
            {
                // Adding the negated position sets the position to zero without any movement.
                int retPos = -m_actPos;
                m_actPos += retPos;
                CSBase.StringAnswer("[1PR!", procID);
            }
            else if (para == "1PA")
            {
                CSBase.StringAnswer("[1PA!" + m_actPos.ToString("X8"), procID);
            }
            else if (para == "0pe")
            {
                m_Pollen = (true);
                CSBase.StringAnswer("[0pe!", procID);
            }
            else if (para == "0pa")
            {
                m_Pollen = false;
                CSBase.StringAnswer("[0pa!", procID);
            }
            else if (para == "0po")
            {
                // A pending move is reported only when polling is on and the background move has
                // finished; the command is echoed once and then cleared, so later polls answer a
                // plain 0po.
                if (m_Pollen == true && m_PendingPollCommand != "" && m_PendingOperationReady == true)
                {
                    CSBase.StringAnswer("[" + m_PendingPollCommand + "!", procID);
                    m_PendingPollCommand = "";
                }
                else
                {
                    CSBase.StringAnswer("[0po!", procID);
                }
            }
            else if (para == "1L5")
            {
                // The data is parsed as 32-bit hex, so two's-complement text such as FFFC2F70
                // gives a negative limit.
                m_SWLimitNeg = Int32.Parse(data, NumberStyles.HexNumber);
                CSBase.StringAnswer("[1L5!", procID);
            }
            else if (para == "1l5")
            {
                CSBase.StringAnswer("[1l5!" + m_SWLimitNeg.ToString("X8"), procID);
            }
            else if (para == "1L6")
            {
                m_SWLimitPos = Int32.Parse(data, NumberStyles.HexNumber);
                CSBase.StringAnswer("[1L6!", procID);
            }
            else if (para == "1l6")
            {
                CSBase.StringAnswer("[1l6!" + m_SWLimitPos.ToString("X8"), procID);
            }
            else if (para == "1FA")
            {
                return Move(para, data, m_v, procID, true, m_Pollen, false);
            }
            else if (para == "1SA")
            {
                return Move(para, data, m_v, procID, true, m_Pollen, false);
            }
            else if (para == "1FX")
            {
                // Runs to the hardware end switch at end-switch speed without the software-limit
                // check; the target goes in as hex text because Move parses its parameter.
                return Move(para, m_HWLimitNeg.ToString("X8"), m_vEndSwitch, procID, false, m_Pollen, false);
            }
            else if (para == "1FY")
            {
                return Move(para, m_HWLimitPos.ToString("X8"), m_vEndSwitch, procID, false, m_Pollen, false);
            }
            else if (para == "1IW")
            {
                m_IndexSuchWeg = Int32.Parse(data, NumberStyles.HexNumber);
                CSBase.StringAnswer("[1IW!", procID);
            }
            else if (para == "1IO")
            {
                m_IndexOffset = Int32.Parse(data, NumberStyles.HexNumber);
                CSBase.StringAnswer("[1IO!", procID);
            }
            else if (para == "1IP")
            {
                m_IndexPos = Int32.Parse(data, NumberStyles.HexNumber);
                CSBase.StringAnswer("[1IP!", procID);
            }
            else if (para == "1GX")
            {
                // A running move is answered busy once and keeps its position and limits.
                if (m_PendingOperationReady == false)
                {
                    CSBase.StringAnswer("[1GX?0014", procID);
                    // 020 Motor already working
                    m_errorCode1 = 20;
                    return true;
                }

                // set only m_actPos, do _not_ move here
                int diff = m_IndexPos - m_IndexOffset - (m_HWLimitPos + m_HWLimitNeg) / 2;
                m_actPos += diff;

                // move SW limits as well
                if (m_HWLimitNeg != m_SWLimitNeg)
                {
                    m_SWLimitNeg += diff;
                }
                if (m_HWLimitPos != m_SWLimitPos)
                {
                    m_SWLimitPos += diff;
                }

                // init with slowmove-flag (true very slow, false slow) 
                return Move(para, m_IndexPos.ToString("X8"), m_v, procID, false, m_Pollen, false);
            }
            else if (para == "1GY")
            {
                // This is rejected before the shift, as in 1GX, because Move would reject too but
                // only after position and limits had already changed.
                if (m_PendingOperationReady == false)
                {
                    CSBase.StringAnswer("[1GY?0014", procID);
                    // 020 Motor already working
                    m_errorCode1 = 20;
                    return true;
                }

                // set only m_actPos, do _not_ move here
                int diff = m_IndexPos - m_IndexOffset - (m_HWLimitPos + m_HWLimitNeg) / 2;
                m_actPos += diff;

                // move SW limits as well
                if (m_HWLimitNeg != m_SWLimitNeg)
                {
                    m_SWLimitNeg += diff;
                }
                if (m_HWLimitPos != m_SWLimitPos)
                {
                    m_SWLimitPos += diff;
                }

                // init with slowmove-flag (true very slow, false slow) 
                return Move(para, m_IndexPos.ToString("X8"), m_v, procID, false, m_Pollen, false);
            }
            else if (para == "1CJ")
            {
                CSBase.StringAnswer("[1CJ!", procID);
            }
            else if (para == "1Cj")
            {
                CSBase.StringAnswer("[1Cj!", procID);
            }
            else if (para == "1CS")
            {
                CSBase.StringAnswer("[1CS!", procID);
            }
            else if (para == "1kW")
            {
                CSBase.StringAnswer("[1kW!" + m_PulseParameter, procID);
            }
            else if (para == "1KW")
            {
                m_PulseParameter = data;
                CSBase.StringAnswer("[1KW!", procID);
            }
            else if (para == "1K7")
            {
                // The axis must stop and the move thread must finish first, because Move rejects
                // any command while a move is still pending.
                StopMovement();

                while (!m_PendingOperationReady)
                {
                    Thread.Sleep(1);
                }
                // Forces polling and slow mode: speed 1 per millisecond, answered with '!' at once
                // while the axis creeps on until it reaches the limit or is stopped.
                return Move(para, m_HWLimitPos.ToString("X8"), 1, procID, true, true, true);
            }
            else if (para == "1K8")
            {
                StopMovement();

                while (!m_PendingOperationReady)
                {
                    Thread.Sleep(1);
                }
                return Move(para, m_HWLimitNeg.ToString("X8"), 1, procID, true, true, true);
            }
            else
            {
                CSBase.StringAnswer("[" + para + "?0003", procID);
                // 003 command unknown
                if (para.Substring(0, 1) == "0")
                {
                    // $0 class
                    m_errorCode0 = 3;
                }
                else
                {
                    // $1 class
                    m_errorCode1 = 3;
                }
            }
            return true;
        }

        /// <summary>
        /// Starts a move to the hex target in param and answers using the command's own code; it
        /// returns true in every case, since the command was addressed to this axis.
        /// </summary>
        private bool Move(
            string command, string param, int velocity, short procID,
            bool checkSWLimits, bool bPollen, bool slowMove)
        {
            if (m_PendingOperationReady == false)
            {				
				CSBase.StringAnswer("[" + command + "?0014", procID);
                // 020 Motor already working
                m_errorCode1 = 20;
                return true;
            }

            int dest = Int32.Parse(param, NumberStyles.HexNumber);

            if (checkSWLimits == true)
            {
                // check limits
                if ((dest > m_SWLimitPos && dest > m_actPos)
                    || (dest < m_SWLimitNeg && dest < m_actPos))
                {
                    CSBase.StringAnswer("[" + command + "?0013", procID);
                    // 019 Position out of range
                    m_errorCode1 = 19;
                    return true;
                }
            }

            m_destPos = dest;

            if (slowMove)
            {
                m_destVel = velocity;
            }
            else
            {
                // Normal moves run at five times the given speed, so m_v of 100 gives 500 units
                // per millisecond.
                m_destVel = 5 * velocity;
            }

            // Without polling, the whole move runs on the caller's thread before the '!' answer is
            // sent.
            if (bPollen == false)
            {
                MoveFunction();
                CSBase.StringAnswer("[" + command + "!", procID);
            }
            else
            {
                // Start background thread to MoveFunction()
                Thread moveThread = new Thread(MoveFunction);
                moveThread.IsBackground = true;
                moveThread.Name = "Simulation:MTBSimWieneckeSinskeMiniMotAxis-MoveThread";
                // The pending command and the busy flag are set before the thread starts, so
                // MoveFunction's final ready flag cannot be overwritten by a late false.
                m_PendingPollCommand = command;
                m_PendingOperationReady = false;
                moveThread.Start();
                if (slowMove)
                {
                    CSBase.StringAnswer("[" + command + "!", procID);
                }
                else
                {
                    // '>' tells the client that the move is running and must be polled.
                    CSBase.StringAnswer("[" + command + ">", procID);
                }
            }

            return true;
        }

        public void StopMovement()
        {
            // Setting the target to the current position makes the MoveFunction loop end.
            m_destPos = m_actPos;
        }

        private void MoveFunction()
        {
            // The speed is read once per move.
            int v = m_destVel;
            while (m_actPos != m_destPos)
            {
                DateTime nowPre = DateTime.UtcNow;

                // Each step sleeps about one millisecond and then advances by speed times the
                // whole milliseconds elapsed. A step measured under 1 ms moves nothing, while
                // speed 500 over 2 ms moves 1000.
                Thread.Sleep(1);

                DateTime nowPost = DateTime.UtcNow;
                TimeSpan ts = nowPost.Subtract(nowPre);
                if (m_actPos < m_destPos)
                {
                    //************* Check ob sollPos in HW-LimitPos-Range  *************
                    if (m_HWLimitPos < m_destPos) m_destPos = m_HWLimitPos;

                    //*************** Bewegen Sie nun die Achse um die vergangene Zeit ***************
                    m_actPos += v*((int)ts.TotalMilliseconds);
                    if (m_actPos > m_destPos) m_actPos = m_destPos;
                }
                else
                {
                    //************* Check ob sollPos in HW-LimitNeg-Range  *************
                    if (m_HWLimitNeg > m_destPos) m_destPos = m_HWLimitNeg;

                    //*************** Bewegen Sie nun die Achse um die vergangene Zeit ***************
                    m_actPos -= v*((int)ts.TotalMilliseconds);

                    if (m_actPos < m_destPos) m_actPos = m_destPos;
                }


                //********** Chckeing Hardware POS Range after Movement Borders ************
                if (m_actPos >= m_HWLimitPos) m_errorCode1 = 26; //Fehler Hardware limit erreicht ( bei positivem Wert)
                if (m_actPos <= m_HWLimitNeg) m_errorCode1 = 25; //Fehler Hardware limit erreicht ( bei negativem Wert)

                //********** Chckeing Software POS Range after Movement Borders ************
                if (m_actPos <= m_SWLimitNeg || m_actPos >= m_SWLimitPos)
                {
                    m_errorCode1 = 18;
                }
			}
			// This is set after the loop even for a move run on the caller's thread, so the next
			// move and poll can proceed.
			m_PendingOperationReady = true;
        }

        public void InitFromXML(XmlNode node)
        {
        }
    }
}
