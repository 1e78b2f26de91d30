/*
 * Simulates a two-axis XY stage controller that answers three kinds of Mac messages routed in by
 * MTBSimBaseMac: text commands, binary low-level commands and single-byte requests. Commands only
 * change per-axis fields: target, speed, spin, limits and status. Two background threads started
 * in the constructor, one per axis, step the actual position toward the target every 100 ms, clamp
 * it at the soft and hardware limits and update the status bits. Position and status reads return
 * whatever those threads last wrote. Reset runs before the threads start, so they begin with
 * actual equal to target and stay idle.
 */
using System.Globalization;
using System;
using System.Linq;
using System.Threading;

namespace ZENLELIO.MTB.Simulation
{
    public class MTBSimStageASI_MS2000 : IMTBSimComponent, IMTBSimMacComponent
    {
        private MTBSimBaseMac CSBase;

        /// <summary>
        /// Acceleration values are only stored and reported by AC; no motion code reads them.
        /// </summary>
        private Int32 m_AC_x;
        private Int32 m_AC_y;
        /// <summary>
        /// Soft travel limits are kept in units 10000 times larger than position counts, and every
        /// comparison multiplies by 10000, so 110.0 means 1,100,000 counts.
        /// </summary>
        private double m_SU_x;
        private double m_SU_y;
        private double m_SL_x;
        private double m_SL_y;
        /// <summary>
        /// Actual and target positions in counts are shared between the command handlers, which set
        /// targets, and the move threads, which advance the actual position and may pull the target
        /// back to a limit.
        /// </summary>
        private Int32 m_ActPos_x;
        private Int32 m_ActPos_y;
        private Int32 m_TgtPos_x;
        private Int32 m_TgtPos_y;
        /// <summary>
        /// Hardware limits are in counts and bound motion alongside the soft limits; HERE shifts
        /// them together with the position.
        /// </summary>
        private Int32 m_UpperHWLimit_x;
        private Int32 m_UpperHWLimit_y;
        private Int32 m_LowerHWLimit_x;
        private Int32 m_LowerHWLimit_y;
        /// <summary>
        /// The number of counts added per 100 ms step when spin is zero. It is also the base for
        /// spin speed.
        /// </summary>
        private Int32 m_MaxSpeed_x;
        private Int32 m_MaxSpeed_y;
        /// <summary>
        /// A nonzero spin scales each step by |spin|/128. The move thread resets it to 0 when a
        /// move ends.
        /// </summary>
        private Int32 m_Spin_x;
        private Int32 m_Spin_y;
        /// <summary>
        /// This status byte is reported alone by low-level command 0x7E and as the top byte of
        /// command 0x6c.
        /// </summary>
        private StatusByte m_Status_x;
        private StatusByte m_Status_y;

        private System.Threading.Thread m_MoveThread_x;
        private System.Threading.Thread m_MoveThread_y;

        /// <summary>
        /// These are the bits of the per-axis status byte, which is sent to the host as a raw byte.
        /// </summary>
        [Flags]
        private enum StatusByte : byte
        {
            Moving = 0x01,
            ServoOn = 0x02,
            PulsesOn = 0x04,
            JoystickEnabled = 0x08,
            RampingOn = 0x10,
            RampingDown = 0x20,
            UpperLimit = 0x40,
            LowerLimit = 0x80,
        }

        /// <summary>
        /// Reset runs before the threads start, so each thread first sees actual equal to target
        /// and stays idle. The threads are background threads so they do not keep the process
        /// alive.
        /// </summary>
        public MTBSimStageASI_MS2000(MTBSimBaseMac CSBase)
        {
            this.CSBase = CSBase;
            Reset();
            m_MoveThread_x = new System.Threading.Thread(new System.Threading.ThreadStart(this.MoveX));
            m_MoveThread_x.IsBackground = true;
            m_MoveThread_x.Name = "MTBSimStageASI_MS2000.m_MoveThread_x";
            m_MoveThread_x.Start();
            m_MoveThread_y = new System.Threading.Thread(new System.Threading.ThreadStart(this.MoveY));
            m_MoveThread_y.IsBackground = true;
            m_MoveThread_y.Name = "MTBSimStageASI_MS2000.m_MoveThread_y";
            m_MoveThread_y.Start();
        }

        #region IMTBSimComponent Members

        public void Dispose()
        {
        }

        public void InitFromXML(System.Xml.XmlNode node)
        { 
        }

        #endregion

        #region IMTBSimMacComponent Members
        /// <summary>
        /// Only cmd[0] is read. Every known request except reset is accepted without an answer or
        /// state change. Unknown bytes return false, so the base offers them to the next component.
        /// </summary>
        public bool ProcessReqCommand(Byte[] cmd, Int16 procID)
        {
            // Command processed?
            switch (cmd[0])
            {               
                case 0x41: // Stop axis [A]
                    return true;

                case 0x42: // Stop controller [B]
                    return true;

                case 0x52: // Reset
                    Reset();
                    return true;

                case 0x48: // Send axes position information [H]
                    return true;

                case 0x54: // Controller report [T]
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// cmd[0] selects the axis (0x18 for X, 0x19 for Y) and cmd[1] the command. Multi-byte
        /// values are little-endian starting at cmd[3]. A known command with any other axis byte
        /// returns true but changes and answers nothing.
        /// </summary>
        public bool ProcessLowLevelCommand(Byte[] cmd, Int16 procID)
        {
            // Command processed?
            switch (cmd[1])
            {
                case 0x53: // Maximum Speed [S]
                    if (cmd[0] == 0x18) // X-Achse
                    {
                        // Two bytes, low first. For example, cmd[3] = 0x20 and cmd[4] = 0x19 give
                        // 25 * 256 + 32 = 6432.
                        m_MaxSpeed_x = 256 * cmd[4] + cmd[3];
                    }
                    else if (cmd[0] == 0x19) // Y-Achse
                    {
                        m_MaxSpeed_y = 256 * cmd[4] + cmd[3];
                    }
                    return true;
                case 0x54: // Target Position
                    if (cmd[0] == 0x18) // X-Achse
                    {
                        // The three bytes form a 24-bit two's-complement value. The left shift
                        // moves bit 23 into the sign bit and the arithmetic right shift copies it
                        // back down. For example, bytes FF FF FF give 16777215, shifting left
                        // gives -256, and shifting right gives -1.
                        m_TgtPos_x = (65536 * cmd[5] +  256 * cmd[4] +  cmd[3]);
                        m_TgtPos_x = (Int32)(m_TgtPos_x << 8);
                        m_TgtPos_x = (Int32)(m_TgtPos_x >> 8);
                    }
                    else if (cmd[0] == 0x19) // Y-Achse
                    {
                        m_TgtPos_y = (65536 * cmd[5] + 256 * cmd[4] + cmd[3]);
                        m_TgtPos_y = (Int32)(m_TgtPos_y << 8);
                        m_TgtPos_y = (Int32)(m_TgtPos_y >> 8);
                    }
                    return true;
                case 0x61: // ActPos3
                    if (cmd[0] == 0x18) // X-Achse
                    {
                        // Only the low 3 bytes of the position are sent, little-endian. For
                        // example, -1 goes out as FF FF FF and 0x012345 as 45 23 01.
                        CSBase.Answer(ValToAnswer(m_ActPos_x, 3), procID);
                    }
                    else if (cmd[0] == 0x19) // Y-Achse
                    {
                        CSBase.Answer(ValToAnswer(m_ActPos_y, 3), procID);
                    }
                    return true;
                case 0x6c: // ActPos4
                    if (cmd[0] == 0x18) // X-Achse
                    {
                        // The low 24 bits of the position are combined with the status in the top
                        // byte. For example, position -1 with ServoOn|JoystickEnabled (0x0A) gives
                        // bytes FF FF FF 0A.
                        CSBase.Answer(ValToAnswer((m_ActPos_x & 0xFFFFFF) + ((int)m_Status_x << 24), 4), procID);
                    }
                    else if (cmd[0] == 0x19) // Y-Achse
                    {
                        CSBase.Answer(ValToAnswer((m_ActPos_y & 0xFFFFFF) + ((int)m_Status_y << 24), 4), procID);
                    }
                    return true;
                case 0x73: // Maximum Speed
                    if (cmd[0] == 0x18) // X-Achse
                    {
                        CSBase.Answer(ValToAnswer(m_MaxSpeed_x, 2), procID);
                    }
                    else if (cmd[0] == 0x19) // Y-Achse
                    {
                        CSBase.Answer(ValToAnswer(m_MaxSpeed_y, 2), procID);
                    }
                    return true;
                case 0x7E: // Status
                    if (cmd[0] == 0x18) // X-Achse
                    {
                        CSBase.Answer(new byte[]{(byte)m_Status_x}, procID);
                    }
                    else if (cmd[0] == 0x19) // Y-Achse
                    {
                        CSBase.Answer(new byte[] { (byte)m_Status_y }, procID);
                    }
                    return true;
           }
            return false;
        }

        public bool ProcessHighLevelCommand(String cmd, Int16 procID)
        {
            // An empty separator array makes Split break on whitespace. words[0] is the command
            // and the remaining tokens carry axis values or queries. Runs of spaces yield empty
            // tokens that match no branch.
            String[] words = cmd.ToUpperInvariant().Split(new char[0]);
            bool question = false;
            bool question_y = false;
            String m_X = String.Empty;
            String m_Y = String.Empty;

            // Order matters: "X=" and "X?" are tested before a bare "X", so "X?" is never read as
            // a value. A bare token is prefixed with "0", so "X5" becomes "05" and "X+" becomes
            // "0+". A later token for the same axis overwrites an earlier one.
            for (int i = 1; i < words.Length; i++)
            {
                if (words[i].StartsWith("X="))
                {
                    m_X = words[i].Substring(2);
                }
                else if (words[i].StartsWith("Y="))
                {
                    m_Y = words[i].Substring(2);
                }
                else if (words[i].StartsWith("X?"))
                {
                    question = true;
                }
                else if (words[i].StartsWith("Y?"))
                {
                    question_y = true;
                }
                else if (words[i].StartsWith("X"))
                {
                    m_X = "0" + words[i].Substring(1);
                }
                else if (words[i].StartsWith("Y"))
                {
                    m_Y = "0" + words[i].Substring(1);
                }
            }

            // Command processed?
            switch (words[0])
            {
                case "AC": // Set/Read axis acceleration
                case "ACCEL":
                    {
                        // Setting happens before reporting, so "AC X=50 X?" answers ":X=50 A".
                        // With no query the answer is just ":A".
                        System.String answer = ":";
                        if (m_X.Length > 0)
                        {
                            m_AC_x = Int32.Parse(m_X);
                        }
                        if (m_Y.Length > 0)
                        {
                            m_AC_y = Int32.Parse(m_Y);
                        }
                        if (question)
                        {
                            answer += "X=" + m_AC_x + " ";
                        }
                        if (question_y)
                        {
                            answer += "Y=" + m_AC_y + " ";
                        }
                        answer += "A";
                        CSBase.Answer(answer, procID);
                    }
                    return true;

                case "C": // Read encoder count
                case "CNTS":
                    {
                        // The encoder count is a fixed text that does not depend on position.
                        System.String answer = "";
                        if (question)
                        {
                            answer += "X=11349.40 ";
                        }
                        if (question_y)
                        {
                            answer += "Y=11349.40 ";
                        }
                        answer += ":A";
                        CSBase.Answer(answer, procID);
                    }
                    return true;

                case "CD": // Read Date
                case "CDATE":
                    CSBase.Answer("Sep 30 2010:11:22:33", procID);
                    return true;

                case "H": // Define current axis position 
                case "HERE":
                    if (m_X.Length > 0)
                    {
                        // Everything on the axis shifts by the same offset, so moves and limits
                        // keep their relative distances. For example, "H X=1000" at position 0
                        // gives diff 1000: the position and target become 1000, the hardware
                        // limits move by 1000 and the soft limits by 0.1.
                        int diff = Int32.Parse(m_X, CultureInfo.InvariantCulture) - m_ActPos_x;
                        m_ActPos_x += diff;
                        m_TgtPos_x += diff;
                        m_SU_x += (double)diff / 10000;
                        m_SL_x += (double)diff / 10000;
                        m_UpperHWLimit_x += diff;
                        m_LowerHWLimit_x += diff;
                    }
                    if (m_Y.Length > 0)
                    {
                        int diff = Int32.Parse(m_Y, CultureInfo.InvariantCulture) - m_ActPos_y;
                        m_ActPos_y += diff;
                        m_TgtPos_y += diff;
                        m_SU_y += (double)diff / 10000;
                        m_SL_y += (double)diff / 10000;
                        m_UpperHWLimit_y += diff;
                        m_LowerHWLimit_y += diff;
                    }
                    CSBase.Answer(":A", procID);
                    return true;

                case "N": // Who are you? 
                case "WHO":
                    CSBase.Answer(":A ASI-MS2000-XYBR-USB", procID);
                    return true;

                case "MC": // Servo motor to current position 
                case "MOTOCTRL":
                    if (m_X.Length > 0)
                    {
                        // "MC X+" arrives as "0+" and sets ServoOn. With "-", the mask lists every
                        // flag except ServoOn, so only ServoOn is cleared.
                        if (m_X.Contains("+"))
                        {
                            m_Status_x |= StatusByte.ServoOn;
                        }
                        else if (m_X.Contains("-"))
                        {
                            m_Status_x &= (StatusByte.Moving | StatusByte.PulsesOn | StatusByte.JoystickEnabled | StatusByte.RampingOn | StatusByte.RampingDown | StatusByte.UpperLimit | StatusByte.LowerLimit);
                        }
                    }
                    if (m_Y.Length > 0)
                    {
                        if (m_Y.Contains("+"))
                        {
                            m_Status_y |= StatusByte.ServoOn;
                        }
                        else if (m_Y.Contains("-"))
                        {
                            m_Status_y &= (StatusByte.Moving | StatusByte.PulsesOn | StatusByte.JoystickEnabled | StatusByte.RampingOn | StatusByte.RampingDown | StatusByte.UpperLimit | StatusByte.LowerLimit);
                        }
                    }
                    CSBase.Answer(":A", procID);
                    return true;

                case "@": // Spin motor motion indefinitely 
                case "SPIN":
                    if (m_X.Length > 0)
                    {
                        // Spin sends the target to the soft limit in its direction, or to the
                        // current position for 0. For example, with defaults "SPIN X=64" targets
                        // 1,100,000. The move thread steps 6432 * 64 / 128 = 3216 counts every 100
                        // ms and stops at the hardware limit 300000, where it also sets the
                        // target.
                        m_Spin_x = Int32.Parse(m_X, CultureInfo.InvariantCulture);
                        if (m_Spin_x > 0)
                        {
                            m_TgtPos_x = (int)(m_SU_x * 10000);
                        }
                        else if (m_Spin_x < 0)
                        {
                            m_TgtPos_x = (int)(m_SL_x * 10000);
                        }
                        else
                        {
                            m_TgtPos_x = m_ActPos_x;
                        }
                    }
                    if (m_Y.Length > 0)
                    {
                        m_Spin_y = Int32.Parse(m_Y, CultureInfo.InvariantCulture);
                        if (m_Spin_y > 0)
                        {
                            m_TgtPos_y = (int)(m_SU_y * 10000);
                        }
                        else if (m_Spin_y < 0)
                        {
                            m_TgtPos_y = (int)(m_SL_y * 10000);
                        }
                        else
                        {
                            m_TgtPos_y = m_ActPos_y;
                        }
                    }
                    CSBase.Answer(":A", procID);
                    return true;

                case "SL": // Set lower travel limit 
                case "SETLOW":
                    {
                        // The answer starts with ":A" and queried values follow directly, for
                        // example ":AX=-110.000000 ". Values are parsed and formatted with the
                        // invariant culture, so '.' is the decimal point.
                        String answer = ":A";
                        if (m_X.Length > 0)
                        {
                            m_SL_x = Double.Parse(m_X, CultureInfo.InvariantCulture);
                        }
                        if (m_Y.Length > 0)
                        {
                            m_SL_y = Double.Parse(m_Y, CultureInfo.InvariantCulture);
                        }
                        if (question)
                        {
                            answer += String.Format(CultureInfo.InvariantCulture, "X={0:F6} ", m_SL_x);
                        }
                        if (question_y)
                        {
                            answer += String.Format(CultureInfo.InvariantCulture, "Y={0:F6} ", m_SL_y);
                        }
                        CSBase.Answer(answer, procID);
                    }
                    return true;

                case "SU": // Set upper travel limit 
                case "SETUP":
                    {
                        // Mirrors SETLOW for the upper limit, for example ":AX=110.000000 " after
                        // Reset.
                        String answer = ":A";
                        if (m_X.Length > 0)
                        {
                            m_SU_x = Double.Parse(m_X, CultureInfo.InvariantCulture);
                        }
                        if (m_Y.Length > 0)
                        {
                            m_SU_y = Double.Parse(m_Y, CultureInfo.InvariantCulture);
                        }
                        if (question)
                        {
                            answer += String.Format(CultureInfo.InvariantCulture, "X={0:F6} ", m_SU_x);
                        }
                        if (question_y)
                        {
                            answer += String.Format(CultureInfo.InvariantCulture, "Y={0:F6} ", m_SU_y);
                        }
                        CSBase.Answer(answer, procID);
                    }
                    return true;

                case "V": // Version
                case "VERSION":
                    this.CSBase.Answer(":A Version: USB-6.2c6 Sim", procID);
                    return true;
            }
            // Unknown commands return false so the base offers the text to other components.
            return false;
        }
        #endregion

        #region Private Methods
        private void SetStatusBit(ref StatusByte status, StatusByte BitsToSet)
        {
            status |= BitsToSet;
        }

        private void ClearStatusBit(ref StatusByte status, StatusByte BitsToClear)
        {
            // The mask is complemented in byte space and ANDed with the status, so only the given
            // bits drop.
            status = (StatusByte)((byte)status & ~((byte)BitsToClear));
        }

        private void Reset()
        {
            // The defaults give a stopped axis (actual equals target) with servo and joystick bits
            // set. The soft limits of ±110.0 (±1,100,000 counts) lie outside the hardware limits,
            // so the hardware limits bind first.
            m_AC_x = 96;
            m_AC_y = 96;
            m_SL_x = -110.0;
            m_SL_y = -110.0;
            m_SU_x = 110.0;
            m_SU_y = 110.0;
            m_ActPos_x = 0;
            m_ActPos_y = 0;
            m_TgtPos_x = 0;
            m_TgtPos_y = 0;
            m_MaxSpeed_x = 6432;
            m_MaxSpeed_y = 6432;
            m_Spin_x = 0;
            m_Spin_y = 0;
            m_Status_x = (StatusByte.ServoOn | StatusByte.JoystickEnabled);
            m_Status_y = (StatusByte.ServoOn | StatusByte.JoystickEnabled);
            m_UpperHWLimit_x = 300000;
            m_UpperHWLimit_y = 250000;
            m_LowerHWLimit_x = -300000;
            m_LowerHWLimit_y = -250000;
        }

        /// <summary>
        /// Emits len bytes of val, least significant first. Bits above len * 8 are dropped.
        /// </summary>
        private byte[] ValToAnswer(int val, int len)
        {
            byte[] answer = new byte[len];
            for (int i = 0; i < len; i++)
            {
                answer[i] = (byte)((val >> (i * 8)) & 0xFF);
            }
            return answer;
        }
        /// <summary>
        /// Runs for the life of the process. While actual differs from target it takes one step
        /// every 100 ms, and once they match it ends the move.
        /// </summary>
        private void MoveX()
        {
            while (true)
            {
                while (m_ActPos_x != m_TgtPos_x)
                {
                    // This is set on every step, so it is restored even if a command cleared it
                    // mid-move.
                    SetStatusBit(ref m_Status_x, StatusByte.Moving | StatusByte.PulsesOn);
                    if(m_ActPos_x < m_TgtPos_x)
                    {
                        if (m_Spin_x == 0)
                        {
                            m_ActPos_x += m_MaxSpeed_x;
                        }
                        else
                        {
                            // For example, MaxSpeed 6432 with spin -128 steps 6432 counts per
                            // tick. The sign of spin only chose the target.
                            m_ActPos_x += (m_MaxSpeed_x * Math.Abs(m_Spin_x)) / 128;
                        }
                        // Snaps to the target instead of overshooting; a step of 6432 from 0
                        // toward 1000 ends at 1000.
                        if (m_ActPos_x >= m_TgtPos_x)
                        {
                            m_ActPos_x = m_TgtPos_x;
                        }
                        // The soft limit is checked first and then the hardware limit. Each clamp
                        // also sets the target so the inner loop ends at that limit.
                        if (m_ActPos_x >= (int)(m_SU_x * 10000))
                        {
                            m_TgtPos_x = m_ActPos_x = (int)(m_SU_x * 10000);
                        }
                        if (m_ActPos_x >= m_UpperHWLimit_x)
                        {
                            m_TgtPos_x = m_ActPos_x = m_UpperHWLimit_x;
                        }
                    }
                    if(m_ActPos_x > m_TgtPos_x)
                    {
                        if (m_Spin_x == 0)
                        {
                            m_ActPos_x -= m_MaxSpeed_x;
                        }
                        else
                        {
                            m_ActPos_x -= (m_MaxSpeed_x * Math.Abs(m_Spin_x)) / 128;
                        }
                        if (m_ActPos_x <= m_TgtPos_x)
                        {
                            m_ActPos_x = m_TgtPos_x;
                        }
                        if (m_ActPos_x <= (int)(m_SL_x * 10000))
                        {
                            m_TgtPos_x = m_ActPos_x = (int)(m_SL_x * 10000);
                        }
                        if (m_ActPos_x <= m_LowerHWLimit_x)
                        {
                            m_TgtPos_x = m_ActPos_x = m_LowerHWLimit_x;
                        }
                    }
                    // Limit flags are recomputed only during motion, so after a HERE or a limit
                    // change they keep their old value until the next move.
                    if ((m_ActPos_x <= (int)(m_SL_x * 10000)) || (m_ActPos_x <= m_LowerHWLimit_x))
                    {
                        SetStatusBit(ref m_Status_x, StatusByte.LowerLimit);
                    }
                    else
                    {
                        ClearStatusBit(ref m_Status_x, StatusByte.LowerLimit);
                    }
                    if ((m_ActPos_x >= (int)(m_SU_x * 10000)) || (m_ActPos_x >= m_UpperHWLimit_x))
                    {
                        SetStatusBit(ref m_Status_x, StatusByte.UpperLimit);
                    }
                    else
                    {
                        ClearStatusBit(ref m_Status_x, StatusByte.UpperLimit);
                    }
                    // One step per 100 ms, so MaxSpeed is effectively counts per 100 ms.
                    System.Threading.Thread.Sleep(100);
                }
                // PulsesOn marks a move that just finished, so this cleanup runs once per move and
                // also ends any spin.
                if ((m_Status_x & StatusByte.PulsesOn) > 0)
                {
                    ClearStatusBit(ref m_Status_x, StatusByte.Moving | StatusByte.PulsesOn);
                    m_Spin_x = 0;
                }
                System.Threading.Thread.Sleep(100);
            }
        }
        /// <summary>
        /// Mirrors MoveX using the Y-axis fields.
        /// </summary>
        private void MoveY()
        {
            while (true)
            {
                while (m_ActPos_y != m_TgtPos_y)
                {
                    SetStatusBit(ref m_Status_y, StatusByte.Moving | StatusByte.PulsesOn);
                    if (m_ActPos_y < m_TgtPos_y)
                    {
                        if (m_Spin_y == 0)
                        {
                            m_ActPos_y += m_MaxSpeed_y;
                        }
                        else
                        {
                            m_ActPos_y += (m_MaxSpeed_y * Math.Abs(m_Spin_y)) / 128;
                        }
                        if (m_ActPos_y >= m_TgtPos_y)
                        {
                            m_ActPos_y = m_TgtPos_y;
                        }
                        if (m_ActPos_y >= (int)(m_SU_y * 10000))
                        {
                            m_TgtPos_y = m_ActPos_y = (int)(m_SU_y * 10000);
                        }
                        if (m_ActPos_y >= m_UpperHWLimit_y)
                        {
                            m_TgtPos_y = m_ActPos_y = m_UpperHWLimit_y;
                        }
                    }
                    if (m_ActPos_y > m_TgtPos_y)
                    {
                        if (m_Spin_y == 0)
                        {
                            m_ActPos_y -= m_MaxSpeed_y;
                        }
                        else
                        {
                            m_ActPos_y -= (m_MaxSpeed_y * Math.Abs(m_Spin_y)) / 128;
                        }
                        if (m_ActPos_y <= m_TgtPos_y)
                        {
                            m_ActPos_y = m_TgtPos_y;
                        }
                        if (m_ActPos_y <= (int)(m_SL_y * 10000))
                        {
                            m_TgtPos_y = m_ActPos_y = (int)(m_SL_y * 10000);
                        }
                        if (m_ActPos_y <= m_LowerHWLimit_y)
                        {
                            m_TgtPos_y = m_ActPos_y = m_LowerHWLimit_y;
                        }
                    }
                    if ((m_ActPos_y <= (int)(m_SL_y * 10000)) || (m_ActPos_y <= m_LowerHWLimit_y))
                    {
                        SetStatusBit(ref m_Status_y, StatusByte.LowerLimit);
                    }
                    else
                    {
                        ClearStatusBit(ref m_Status_y, StatusByte.LowerLimit);
                    }
                    if ((m_ActPos_y >= (int)(m_SU_y * 10000)) || (m_ActPos_y >= m_UpperHWLimit_y))
                    {
                        SetStatusBit(ref m_Status_y, StatusByte.UpperLimit);
                    }
                    else
                    {
                        ClearStatusBit(ref m_Status_y, StatusByte.UpperLimit);
                    }
                    System.Threading.Thread.Sleep(100);
                }
                if ((m_Status_y & StatusByte.PulsesOn) > 0)
                {
                    ClearStatusBit(ref m_Status_y, StatusByte.Moving | StatusByte.PulsesOn);
                    m_Spin_y = 0;
                }
                System.Threading.Thread.Sleep(100);
            }
        }
        #endregion
    }
}
