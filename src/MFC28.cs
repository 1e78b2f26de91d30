/*
 * Simulates a two-axis stage controller that answers text commands on a CAN11 device. The device
 * registers a BIOS component and one MTBSimMCU28Axis per axis. Each axis parses the commands that
 * start with its own letter, then stores settings, answers queries through Can11Answer, or hands
 * move targets to StartMove. StartMove clamps the target to the axis range and signals a per-axis
 * background thread, which steps the position toward the target about every millisecond and keeps
 * the motion and end-switch bits in m_status. The command side and the move thread share the
 * position, target, velocity and status fields.
 */
using System;
using System.Xml;
using System.Threading;
using System.Globalization;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// Stage controller device: passes 14 to the CAN11 base and registers the BIOS, then the X and
    /// Y axes, as components.
    /// </summary>
    class MTBSimDeviceMCU28 : MTBSimBaseCan11       
    {
        protected MTBSimCan11BIOS m_Bios;

        protected MTBSimMCU28Axis m_xAxis;
        protected MTBSimMCU28Axis m_yAxis;
        
        public MTBSimDeviceMCU28(CZCANSRVLib.CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(14, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            m_Bios = new MTBSimCan11BIOS(this, "MC_S2.08", "17/02/06", "B8_S2.35", "17/02/06", "188","????");
            AddComponent(m_Bios);

            // A range of 480000 gives X a travel of -240000 to 240000; the 400000 below gives Y
            // -200000 to 200000.
            m_xAxis = new MTBSimMCU28Axis(this, "X", 480000);       //RTX
            AddComponent(m_xAxis);
            m_yAxis = new MTBSimMCU28Axis(this, "Y", 400000);       //VTX
            AddComponent(m_yAxis);

        }
    }

    /// <summary>
    /// One simulated axis: command parser, range and limit state, and the move thread that drives
    /// m_ActPosition toward m_TgtPos.
    /// </summary>
    class MTBSimMCU28Axis : IMTBSimCan11Component
    {

        #region members
        /// <summary>
        /// Bits of m_status. The move thread sets and clears InMotion and the two end-switch bits;
        /// Thermofuse is not set anywhere in this class. After a move that ends at the upper bound,
        /// the status query answers 4, because InMotion is cleared on arrival but the end-switch
        /// bit stays.
        /// </summary>
        [Flags]
        protected enum MotorStatus : byte
        {
            InMotion = 0x01,
            LowerEndSwitch = 0x02,
            UpperEndSwitch = 0x04,
            Thermofuse = 0x08            
        }

        private MTBSimBaseCan11 m_CSBase;

        private string m_Axis;
        private int m_Acceleration;
        private int m_Velocity;
        /// <summary>
        /// Software limits, applied by the move thread only while m_SWLimitState is nonzero; both
        /// start at 0 with limits disabled.
        /// </summary>
        private Int64 m_UpperSWLimit;
        private Int64 m_LowerSWLimit;
        private Int64 m_ActPosition;
        /// <summary>
        /// Target stored by the F command and driven to by a G command; G does not reset it, so a
        /// repeated G drives to the same target again.
        /// </summary>
        private Int64 m_FinalPosition;       //recalc after move execute
        /// <summary>
        /// Hard travel range. StartMove clamps every target into it, the move thread raises the
        /// end-switch bits at its bounds, and the P command shifts both bounds by the same offset.
        /// </summary>
        private Int64 m_MinPos;
        private Int64 m_MaxPos;
        /// <summary>
        /// Written by the command side and read by the move thread, which also overwrites it when a
        /// software limit is hit; the move loop runs until m_ActPosition equals it.
        /// </summary>
        private Int64 m_TgtPos;
        /// <summary>
        /// Speed in position units per elapsed millisecond, set by StartMove.
        /// </summary>
        private Int64 m_ActVel;
        
        /// <summary>
        /// These settings are only stored and echoed back by query commands; of them, the movement
        /// code reads m_SWLimitState alone.
        /// </summary>
        private byte m_SampleTimer;
        private byte m_HandwheelState;
        private byte m_MotorControl;
        private byte m_SWLimitState;
        private byte m_JoystickState;

        private MotorStatus m_status;
        /// <summary>
        /// Job-mode velocity set by IV; its sign picks the direction, and the move thread resets it
        /// to 0 when a move ends.
        /// </summary>
        private sbyte m_IVelocity;
        private byte m_JVelocity;


        private Thread m_SetPosThread;
        /// <summary>
        /// Auto-reset signal from StartMove to the move thread; each Set releases one WaitOne.
        /// </summary>
        private AutoResetEvent m_RunSetPosThread;
        #endregion
        public MTBSimMCU28Axis(MTBSimBaseCan11 CSBase, string Axis, Int64 MovementRange)
        {
            m_CSBase = CSBase;

            m_Axis = Axis;

            // Centers the range on zero: 480000 gives -240000 to 240000, while an odd range such
            // as 5 gives -2 to 3 because the division truncates.
            m_MinPos = -MovementRange / 2;
            m_MaxPos = MovementRange + m_MinPos;

            m_Acceleration = 10;
            m_Velocity = 20;
            m_UpperSWLimit = 0;
            m_LowerSWLimit = 0;
            m_SampleTimer = 64;
            m_HandwheelState = 1;
            m_MotorControl = 1;
            m_SWLimitState = 0;
            m_JoystickState = 0;

            m_status = 0;
            m_IVelocity = 0;
            m_JVelocity = 0;

            m_TgtPos = 0;
            m_ActPosition = 0;        //zero position
            m_FinalPosition = 0; 

            m_RunSetPosThread = new AutoResetEvent(false);
            // The move thread starts here and loops without exit; as a background thread it ends
            // with the process.
            m_SetPosThread = new Thread(SetPosFunction);
            m_SetPosThread.IsBackground = true;
            m_SetPosThread.Name = "MTBSimMCU28Axis(" + Axis + "):m_SetPosThread";
            m_SetPosThread.Start();

        }

        #region IMTBSimComponent Members

        public void InitFromXML(XmlNode node)
        {
            return;
        }

        /// <summary>
        /// Leaves the move thread running; because it is a background thread, it does not keep the
        /// process alive.
        /// </summary>
        public void Dispose()
        {
            return;
        }

        #endregion

        #region IMTBSimCan11Component Members

        /// <summary>
        /// Parses a command whose first character is the axis letter. For example, "XT+000100"
        /// gives substrONE "T", substrTWO "+000100", substrTWOSuffix "T+" and substrAnswer
        /// "000100". Returns true when a branch handled the command, and queries reply through
        /// Can11Answer with procID. Hex arguments go through Pos2Long and decimal ones through int,
        /// byte or sbyte parsing, all of which throw on bad or missing digits.
        /// </summary>
        public bool ProcessCommand(string cmd, string param, short procID)
        {
            bool processed = false;
            string substrONE = "";
            string substrTWO = "";
            string substrTWOSuffix = "";
            string substrAnswer = "";
            // Every axis that sees an XG, YG or ZG command, whatever its own letter, starts its
            // move to the F-stored target at m_Velocity and reports the command as not handled.
            if (cmd == "XG" || cmd == "YG" || cmd == "ZG")
            {
                StartMove(m_FinalPosition, m_Velocity);
                return false;
            }

            //every command to this component starts with the axis char
            if (!cmd.StartsWith(m_Axis)) //shortcut: get out if command is for another axis
                return false;

            // The slices are filled only when the command is long enough, so a two-character query
            // such as "Xa" leaves substrTWO empty.
            if (cmd.Length > 1)
            {
                substrONE = cmd.Substring(1, 1);
            }
            if (cmd.Length > 2)
            {
                substrTWO = cmd.Substring(2);
                substrTWOSuffix = cmd.Substring(1, 2);
            }
            if (cmd.Length > 3)
            {
                substrAnswer = cmd.Substring(3);
            }
            #region pre move commands
            // The first-letter tests form separate if/else chains; a command has one substrONE, so
            // at most one branch per chain matches.
            if (substrONE == "A") //set acceleration
            {
                m_Acceleration = int.Parse(substrTWO);
                processed = true;
            }
            else if (substrONE == "a")//"Aa" show acceleration
            {
                m_CSBase.Can11Answer(m_Acceleration.ToString(), procID);
                processed = true;
            }

            if (substrONE == "V") //set velocity
            {
                m_Velocity = int.Parse(substrTWO);
                processed = true;
            }
            else if (substrONE == "v")//"Av" show velocity
            {
                m_CSBase.Can11Answer(m_Velocity.ToString(), procID);
                processed = true;
            }

            if (substrONE == "U") //set upper limit
            {
                m_UpperSWLimit = Pos2Long(substrTWO);
                processed = true;
            }
            else if (substrONE == "u") //get upper limit
            {
                m_CSBase.Can11Answer(Long2Pos(m_UpperSWLimit), procID);
                processed = true;
            }

            if (substrONE == "L") //set lower limit
            {
                m_LowerSWLimit = Pos2Long(substrTWO);
                processed = true;
            }
            else if (substrONE == "l") //get lower limit
            {
                m_CSBase.Can11Answer(Long2Pos(m_LowerSWLimit), procID);
                processed = true;
            }

            // Redefines the current position as the given value and moves the limits and the range
            // by the same offset, so the axis keeps its travel. For example, at 1000, "XP000000"
            // gives an offset of -1000, m_ActPosition 0 and an X range of -241000 to 239000.
            if (substrONE == "P") //zero actual pos
            {
                Int64 pos = Pos2Long(substrTWO);
                Int64 offset = pos - m_ActPosition;
                m_ActPosition += offset;
                m_UpperSWLimit += offset;
                m_LowerSWLimit += offset;
                m_MinPos += offset;
                m_MaxPos += offset;
                processed = true;
            }
            else if (substrONE == "p") //Show zero position
            {
                m_CSBase.Can11Answer(Long2Pos(m_ActPosition), procID);
                processed = true;
            }

            if (substrONE == "N") //set overload sample timer
            {
                m_SampleTimer = byte.Parse(substrTWO);
                processed = true;
            }
            else if (substrONE == "n") //get overload sample timer
            {
                m_CSBase.Can11Answer(m_SampleTimer.ToString(), procID);
                processed = true;
            }
            
            // Any M subcommand counts as handled, even an unknown one. For the known ones, param
            // "0" clears the setting and any other value sets it to 1.
            if (substrONE == "M")
            {
                switch (substrTWO)
                {
                    //2: Motor enable
                    case "2":
                        m_MotorControl = (byte)(param == "0" ? 0 : 1);
                        break;
                    //4:Handradfreigabe   
                    case "4":
                        m_HandwheelState = (byte)(param == "0" ? 0 : 1);
                        break;
                    //5:S/W-limit freigabe    
                    case "5":
                        m_SWLimitState = (byte)(param == "0" ? 0 : 1);
                        break;
                    //8:Sperren Joystik 
                    case "8":
                        m_JoystickState = (byte)(param == "0" ? 0 : 1);
                        break;
                }
                processed = true;
            }
            else if (substrONE == "m")
            {
                
                // Unknown subcommands also count as handled but send no answer.
                switch (substrTWO)
                {
                    case "1":   //abfrage Status Bits 
                        m_CSBase.Can11Answer(((byte)m_status).ToString(), procID);
                        break;
                    case "2":   //"kA2"-Motorsteuerung 
                        m_CSBase.Can11Answer(m_MotorControl.ToString(), procID);
                        break;
                    case "4":   //"kA4"-Handradfreigabe
                        m_CSBase.Can11Answer(m_HandwheelState.ToString(), procID);
                        break;
                    case "5":   //"kA5"-Software-Endschalter
                        m_CSBase.Can11Answer(m_SWLimitState.ToString(), procID);
                        break;
                    case "8":   //"kA8"-Sperren Joystick
                        m_CSBase.Can11Answer(m_JoystickState.ToString(), procID);
                        break;
                }
                processed = true;
            }
            else if (substrONE == "t") //status Busy?
            {
                // Reports only the InMotion bit: "255" while moving, "0" otherwise.
                m_CSBase.Can11Answer(((byte)m_status & 0x01) > 0 ? "255" : "0", procID);
                processed = true;
            }

            // C is tested first, and T+ and T- come before plain T so that relative moves are not
            // parsed as absolute targets. Relative example: at 100, "XT-000064" moves to 100 -
            // 0x64 = 0.
            if (substrONE == "C") //Make move for 17 bit encoder
            {
                StartMove(Pos2Long(substrTWO), m_Velocity);                
                processed = true;
            }            
            else if (substrTWOSuffix == "T+")
            {
                StartMove(m_ActPosition + Pos2Long(substrAnswer), m_Velocity);                
                processed = true;
            }
            else if (substrTWOSuffix == "T-")
            {
                StartMove(m_ActPosition - Pos2Long(substrAnswer), m_Velocity);                    
                processed = true;
            }
            else if (substrONE == "T")
            {                                
                StartMove(Pos2Long(substrTWO), m_Velocity);                      
                processed = true;
            }
            
            // Stops by making the target the current position; the move loop then finds the two
            // equal and ends.
            if (substrONE == "S") //Stop    
            {
                m_TgtPos = m_ActPosition;
                processed = true;
            }

            //Save move for Execute
            if (substrONE == "F")
            {
                m_FinalPosition = Pos2Long(substrTWO);
                processed = true;
            }
            #endregion
            #region post move commands
            // Moves at velocity 2 to the nearest multiple of 4000 in the requested direction; any
            // suffix other than "+" moves down. It then answers i1 plus the axis letter if the
            // position ended on a multiple, otherwise i0. For example, at 5000, "+" moves 3000 to
            // 8000 and "-" moves 1000 to 4000; at -1000, "+" moves 1000 to 0.
            if (substrTWOSuffix == "GI")
            {
                Int64 ditherMove;
                if (substrAnswer == "+")                
                {
                    // The outer % 4000 makes an aligned position move 0 instead of a full 4000.
                    ditherMove = (4000 - (m_ActPosition % 4000)) % 4000;
                    StartMove(m_ActPosition + ditherMove, 2);   //2 kurz                    
                }
                else
                {
                    ditherMove = (4000 + (m_ActPosition % 4000)) % 4000; 
                    StartMove(m_ActPosition - ditherMove, 2);   //2 kurz                    
                }
                // Blocks the command caller by polling the status flag the move thread clears; the
                // first sleep lets the move thread set it. If the target equals the current
                // position, no move runs and the loop ends after that sleep.
                do       //warte läuft
                {
                    Thread.Sleep(50);
                } while ((((byte)m_status & 0x01) > 0));
                // Clamping to the range or to a software limit can stop short of the multiple,
                // which gives the i0 answer.
                if (m_ActPosition % 4000 != 0)
                    m_CSBase.Can11Answer("i0"+m_Axis, procID);
                else
                    m_CSBase.Can11Answer("i1" + m_Axis, procID);
                processed = true;
            }
            else if (substrTWOSuffix == "IV") //Velocity Job Mode              
            {
                //IV0 = Stop and remain in digital scale control
                m_IVelocity = sbyte.Parse(substrAnswer);
                // Zero stops like S. A positive value drives toward m_MaxPos at that speed, and a
                // negative one drives toward m_MinPos at its magnitude.
                if (m_IVelocity == 0)
                {
                    m_TgtPos = m_ActPosition;
                }
                else if (m_IVelocity > 0)
                {
                    StartMove(m_MaxPos, m_IVelocity);
                }
                else if (m_IVelocity < 0)
                {
                    StartMove(m_MinPos, -m_IVelocity);
                }
            }
            else if (substrTWOSuffix == "Iv") //Show Velocity Job Mode
            {
                m_CSBase.Can11Answer(m_IVelocity.ToString(), procID);
            }

            // JV and Jv are tested before plain J, so J is a joystick move only when its second
            // letter is neither V nor v.
            if (substrTWOSuffix == "JV") //Velocity Joystick Mode
            {
                m_JVelocity = byte.Parse(substrAnswer);
                processed = true;
            }
            else if (substrTWOSuffix == "Jv") //Show Velocity Joystick
            {
                if (substrAnswer == "1")    //"x1" Actual Joystick velocity
                {
                    m_CSBase.Can11Answer(m_JVelocity.ToString(), procID);
                }
                else if (substrAnswer == "2")     //"x2" Calculated Joystick velocity
                {                    
                    // Answers a fixed value rather than one derived from m_JVelocity.
                    m_CSBase.Can11Answer("167", procID);
                }
                processed = true;
            }
            else if (substrONE == "J")   //Joystick motion
            {
                StartMove(Pos2Long(substrTWO), 1);                
                processed = true;
            }
            #endregion

            return processed;
        }

        /// <summary>
        /// Clamps the target into m_MinPos..m_MaxPos (for example, 300000 on X becomes 240000),
        /// stores the speed and wakes the move thread. Called during a move, it retargets the
        /// running loop; the leftover signal then causes one extra pass that finds the target
        /// already reached.
        /// </summary>
        private void StartMove(Int64 TgtPos, Int64 velocity)
        {
            if (TgtPos<m_MinPos)
            {
                m_TgtPos = m_MinPos;
            }
            else if (TgtPos > m_MaxPos)
            {
                m_TgtPos = m_MaxPos;
            }
            else
            {
                m_TgtPos = TgtPos;
            }
            m_ActVel = velocity;
            m_RunSetPosThread.Set();
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Move-thread body: waits for StartMove, then about every millisecond advances the
        /// position by velocity times the measured elapsed milliseconds until it equals the target.
        /// For example, velocity 20 with 1.5 ms elapsed moves 30 units. Overshoot is clamped to the
        /// target; with software limits enabled, both the position and the target stop at the
        /// crossed limit.
        /// </summary>
        private void SetPosFunction()
        {
            DateTime now;
            DateTime after;
            TimeSpan span;

            while (true)
            {
                m_RunSetPosThread.WaitOne();            //WaitOne immer auf dem zuletzt reseteten Event("signalisierten) ausführen                
                while (m_ActPosition != m_TgtPos)
                {
                    m_status |= MotorStatus.InMotion;                       
                    now = DateTime.UtcNow;
                    Thread.Sleep(1);
                    after = DateTime.UtcNow;
                    span = after.Subtract(now);                    
                    if (m_ActPosition < m_TgtPos)
                    {                        
                        // The cast truncates the step, so a slow speed over a short interval can
                        // add 0 on that pass; for example, velocity 2 over 0.4 ms adds 0.
                        m_ActPosition += (int)(m_ActVel * span.TotalMilliseconds);
                        if (m_ActPosition > m_TgtPos)
                        {
                            m_ActPosition = m_TgtPos;
                        }
                        if (m_SWLimitState>0 && m_ActPosition > m_UpperSWLimit)
                        {
                            m_ActPosition = m_TgtPos = m_UpperSWLimit;
                        }
                    }
                    else
                    {                       
                        m_ActPosition -= (int)(m_ActVel * span.TotalMilliseconds);
                        if (m_ActPosition < m_TgtPos)
                        {
                            m_ActPosition = m_TgtPos;
                        }
                        if (m_SWLimitState > 0 && m_ActPosition < m_LowerSWLimit)
                        {
                            m_ActPosition = m_TgtPos = m_LowerSWLimit;
                        }
                    }
                    // The end-switch bits follow the hard range and are updated on every step,
                    // after the clamps above.
                    if (m_ActPosition >= m_MaxPos)
                    {
                        m_status |= MotorStatus.UpperEndSwitch;
                    }
                    else
                    {
                        m_status &= ~MotorStatus.UpperEndSwitch;
                    }
                    if (m_ActPosition <= m_MinPos)
                    {
                        m_status |= MotorStatus.LowerEndSwitch;
                    }
                    else
                    {
                        m_status &= ~MotorStatus.LowerEndSwitch;
                    }
                }
                // Clearing InMotion here is what the GI polling loop and the busy query wait for.
                m_IVelocity = 0;
                m_status &= ~MotorStatus.InMotion;
            }            
        }

        /// <summary>
        /// Parses up to six hex digits as a signed 24-bit value: "000010" is 16, and "FFFFFF" is
        /// 16777215 - 16777216 = -1. HexNumber accepts no sign, which is why T+ and T- pass only
        /// the text after the sign.
        /// </summary>
        private Int64 Pos2Long(string pos)
        {
            Int64 ret = Int64.Parse(pos, NumberStyles.HexNumber);
            if (ret>0x7FFFff)
            {
                ret-= 0x1000000;
            }            
            return ret;
        }

        /// <summary>
        /// Inverse of Pos2Long for 24-bit values: keeps the last six of the 16 two's-complement hex
        /// digits, so -1 gives "FFFFFF" and 16 gives "000010".
        /// </summary>
        private string Long2Pos(Int64 l)
        {
            return l.ToString("X16").Substring(10, 6);
        }

        #endregion
    }
}
