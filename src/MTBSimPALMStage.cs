/*
 * Simulates an X/Y stage that takes text commands through ProcessCommand and sends every reply
 * through the owning PALM base's PALMAnswer. Most commands are refused with an ERR7 reply until
 * 0INIT has set the initialized flag to 1. Motion commands only store a destination, mode and
 * caller id in shared fields and signal an event. A single background thread, started on the first
 * move, then steps the actual position toward that destination every 90 ms. It clamps the target
 * to hardware and active software limits and reports limit hits and positions. Calibration moves
 * end by shifting the coordinate system so the reached end becomes zero.
 */
using System;
using System.Linq;
using System.Xml;
using System.Threading;

namespace ZENLELIO.MTB.Simulation {
    public class MTBSimPALMStage :IMTBSimComponent, IMTBSimPALMComponent{
        #region private virables

        /// <summary>
        /// Owner that receives every reply; the id passed with each reply selects which caller it
        /// is for.
        /// </summary>
        private MTBSimBasePALM CSBase;

        /// <summary>
        /// Used as a 0/1 flag; only 0INIT changes it, and the 0STAT reply reports it together with
        /// the type and reference flag.
        /// </summary>
        private int m_Initialized;
        /// <summary>
        /// Stage type from 0INIT; type 2 doubles every velocity chosen in SetVelocity.
        /// </summary>
        private int m_TypID;
        private int m_Referenced;
        /// <summary>
        /// Actual positions, advanced only by the move thread or shifted by ShiftPositons.
        /// </summary>
        private int m_ActPosX;
        private int m_ActPosY;
        /// <summary>
        /// Target positions; int.MinValue or int.MaxValue here mean "run to the end", which the
        /// move thread clamps to the limits.
        /// </summary>
        private int m_DestPosX;
        private int m_DestPosY;

        /// <summary>
        /// Hardware limits; the constructor values are replaced when 0INIT runs.
        /// </summary>
        private int m_HWMinX;
        private int m_HWMinY;
        private int m_HWMaxX;
        private int m_HWMaxY;

        /// <summary>
        /// Software limits for an axis count as active only when both its min and max are non-zero,
        /// so 0 doubles as "not set".
        /// </summary>
        private int m_SWMinX;
        private int m_SWMinY;
        private int m_SWMaxX;
        private int m_SWMaxY;

        /// <summary>
        /// Single letter N, C or Z set by 0MN, 0MC and 0MZ and echoed back by 0RM.
        /// </summary>
        private string m_Movemode;
        private int m_VelocityMode;
        private int m_ActVelocityX;
        private int m_ActVelocityY;

        /// <summary>
        /// Move thread state: it is created lazily by Move and then waits on m_MoveStart for each
        /// new job.
        /// </summary>
        private Thread m_MoveThread;
        /// <summary>
        /// Caller id of the latest Move; every answer the move thread sends goes to this id.
        /// </summary>
        private short m_ProcID;
        private AutoResetEvent m_MoveStart;
        private MoveMode m_Mode;

        /// <summary>
        /// Only CalibrationMove changes what happens after the target is reached; the other two
        /// modes finish the same way.
        /// </summary>
        public enum MoveMode{
            PositionMove,
            VelocityMove,
            CalibrationMove
        }
        #endregion

        public MTBSimPALMStage(MTBSimBasePALM CSBase) {
            this.CSBase = CSBase;

            this.m_Initialized = 0;
            this.m_TypID = 0;
            this.m_Referenced = 0;
            this.m_ActPosX = 0;
            this.m_ActPosY = 0;

            this.m_HWMinX = -800000;
            this.m_HWMinY = -380000;
            this.m_HWMaxX = 800000;
            this.m_HWMaxY = 380000;


            this.m_MoveStart = new AutoResetEvent(false);
        }

        public void Dispose() {

        }

        public void InitFromXML(XmlNode node) {

        }


        #region IMTBSimPALMComponent Members

        /// <summary>
        /// Dispatches on the upper-cased first token. Each known command replies through CSBase. An
        /// unknown command sends nothing, and every path returns true.
        /// </summary>
        public bool ProcessCommand(string cmd, short procID) {

            // Both '#' and ',' separate tokens, so "0PXY#100,200" gives the tokens 0PXY, 100 and
            // 200.
            string[] param = cmd.Split('#', ',');
            string com = param[0].ToUpper();

            // Identification reply, answered even before initialization.
            if (com == "RR") {
                CSBase.PALMAnswer("RR1,153,120M,1", procID);
            }
            else if (com == "0STAT") {
                CSBase.PALMAnswer(String.Format("0STAT{0},{1},{2}",
                                                        this.m_Initialized,
                                                        this.m_TypID,
                                                        this.m_Referenced),
                                                        procID);
            }
            else if (com == "0INIT") {

                // Needs the command plus two parameters, or it replies ERR4. A first parameter of
                // "1" initializes with the given type, and any other value clears both flags.
                if (param.Length < 3) {
                    CSBase.PALMAnswer("0ERR4: Wrong command - Parameter missing (" + cmd + ")", procID);
                    return true;
                }
                if (param[1] == "1") {
                    this.m_Initialized = 1;
                    this.m_TypID = int.Parse(param[2]);
                }
                else {
                    this.m_Initialized = 0;
                    this.m_TypID = 0;
                }
                // Initialization always drops the reference flag and puts both axes at 0 with
                // destination 0, so the move thread has nothing to do.
                this.m_Referenced = 0;
                this.m_DestPosX = m_ActPosX = 0;
                this.m_DestPosY = m_ActPosY = 0;
                this.m_Movemode = "N";
                m_VelocityMode = 2;
                SetVelocity(m_VelocityMode);

                // Hardware range is asymmetric in X: -1010000 to 1020000.
                this.m_HWMinX = -1010000;
                this.m_HWMinY = -370000;
                this.m_HWMaxX = 1020000;
                this.m_HWMaxY = 380000;
                
                // Zero clears the software limits, which turns them off.
                this.m_SWMinX = 0;
                this.m_SWMinY = 0;
                this.m_SWMaxX = 0;
                this.m_SWMaxY = 0;

                CSBase.PALMAnswer(String.Format("0STAT{0},{1},{2}",
                                                        this.m_Initialized,
                                                        this.m_TypID,
                                                        this.m_Referenced),
                                                        procID);
            }
            else if (com == "0REF") {
                if (this.m_Initialized != 1) {
                    CSBase.PALMAnswer("0ERR7: Command not allowed - system not initialized(" + cmd + ")", procID);
                    return true;
                }
                // Runs both axes toward int.MinValue; the move thread clamps this to the lower
                // limits and re-zeroes the coordinates when it arrives.
                Move(int.MinValue, int.MinValue, procID, MoveMode.CalibrationMove);

            }
            else if (com == "0RP") {
                if (this.m_Initialized != 1) {
                    CSBase.PALMAnswer("0ERR7: Command not allowed - system not initialized(" + cmd + ")", procID);
                    return true;
                }
                // Position is sent as eight lines marked with '*' and then a final 0RPE line.
                for (int i = 0; i < 8; i++) {
                    CSBase.PALMAnswer(String.Format("0RP{0},{1},*", this.m_ActPosX, this.m_ActPosY), procID);
                }
                CSBase.PALMAnswer(String.Format("0RPE{0},{1}", this.m_ActPosX, this.m_ActPosY), procID);

            }
            else if (com == "0PC") {
                if (this.m_Initialized != 1) {
                    CSBase.PALMAnswer("0ERR7: Command not allowed - system not initialized(" + cmd + ")", procID);
                    return true;
                }
                // Sets the software range of one axis from tokens 2 and 3 and echoes it; any axis
                // letter other than X or Y gets no reply.
                if (param[1] == "X") {
                    this.m_SWMinX = int.Parse(param[2]);
                    this.m_SWMaxX = int.Parse(param[3]);
                    CSBase.PALMAnswer(String.Format("0PC{0},{1},{2}", "X", this.m_SWMinX, this.m_SWMaxX), procID);
                }
                else if (param[1] == "Y") {
                    this.m_SWMinY = int.Parse(param[2]);
                    this.m_SWMaxY = int.Parse(param[3]);
                    CSBase.PALMAnswer(String.Format("0PC{0},{1},{2}", "Y", this.m_SWMinY, this.m_SWMaxY), procID);
                }
            }
            else if (com == "0RPC") {
                if (this.m_Initialized != 1) {
                    CSBase.PALMAnswer("0ERR7: Command not allowed - system not initialized(" + cmd + ")", procID);
                    return true;
                }
                // The query reply uses the same 0PC form as the set command.
                if (param[1] == "X") {
                    CSBase.PALMAnswer(String.Format("0PC{0},{1},{2}", "X", this.m_SWMinX, this.m_SWMaxX), procID);
                }
                else if (param[1] == "Y") {
                    CSBase.PALMAnswer(String.Format("0PC{0},{1},{2}", "Y", this.m_SWMinY, this.m_SWMaxY), procID);
                }
            }
            else if (com == "0MN") {
                if (this.m_Initialized != 1) {
                    CSBase.PALMAnswer("0ERR7: Command not allowed - system not initialized(" + cmd + ")", procID);
                    return true;
                }
                // Mode letter N; an optional third token picks a velocity preset through
                // SetVelocity, and the reply echoes token 1.
                this.m_Movemode = "N";
                if (param.Length > 2) {
                    this.m_VelocityMode = int.Parse(param[2]);
                    SetVelocity(m_VelocityMode);
                }
                CSBase.PALMAnswer(String.Format("0MN{0}", param[1]), procID);
            }
            else if (com == "0MC") {
                if (this.m_Initialized != 1) {
                    CSBase.PALMAnswer("0ERR7: Command not allowed - system not initialized(" + cmd + ")", procID);
                    return true;
                }
                this.m_Movemode = "C";
                if (param.Length > 2) {
                    this.m_VelocityMode = int.Parse(param[2]);
                    SetVelocity(m_VelocityMode);
                }
                CSBase.PALMAnswer(String.Format("0MC{0}", param[1]), procID);

            }
            else if (com == "0MZ") {
                if (this.m_Initialized != 1) {
                    CSBase.PALMAnswer("0ERR7: Command not allowed - system not initialized(" + cmd + ")", procID);
                    return true;
                }
                this.m_Movemode = "Z";
                if (param.Length > 2) {
                    this.m_VelocityMode = int.Parse(param[2]);
                    SetVelocity(m_VelocityMode);
                }
                CSBase.PALMAnswer(String.Format("0MZ{0}", param[1]), procID);
            }
            else if (com == "0RM") {
                if (this.m_Initialized != 1) {
                    CSBase.PALMAnswer("0ERR7: Command not allowed - system not initialized(" + cmd + ")", procID);
                    return true;
                }
                // Example: after 0MC the reply is "0MCXY".
                CSBase.PALMAnswer(String.Format("0M{0}XY", this.m_Movemode), procID);
            }
            else if (com == "0PXY") {
                if (this.m_Initialized != 1) {
                    CSBase.PALMAnswer("0ERR7: Command not allowed - system not initialized(" + cmd + ")", procID);
                    return true;
                }
                // An optional fourth token sets both axis velocities directly, skipping the
                // presets.
                if (param.Length > 3) {
                    m_ActVelocityX = m_ActVelocityY = int.Parse(param[3]);
                }
                Move(int.Parse(param[1]), int.Parse(param[2]), procID, MoveMode.PositionMove);
            }
            else if (com == "0G") {
                if (this.m_Initialized != 1) {
                    CSBase.PALMAnswer("0ERR7: Command not allowed - system not initialized(" + cmd + ")", procID);
                    return true;
                }
                // An axis named in token 1 runs toward int.MinValue if the token contains '-',
                // otherwise toward int.MaxValue. An axis not named keeps its previous destination.
                int destX = this.m_DestPosX;
                if (param[1].Contains("X")) {
                    if (param[1].Contains("-")) {
                        destX = int.MinValue;
                    }
                    else {
                        destX = int.MaxValue;
                    }
                }
                int destY = this.m_DestPosY;
                if (param[1].Contains("Y")) {
                    if (param[1].Contains("-")) {
                        destY = int.MinValue;
                    }
                    else {
                        destY = int.MaxValue;
                    }
                }
                if (param.Length > 2) {
                    m_ActVelocityX = m_ActVelocityY = int.Parse(param[2]);
                }
                Move(destX, destY, procID, MoveMode.VelocityMove);
            }
            else if (com == "0K") {
                if (this.m_Initialized != 1) {
                    CSBase.PALMAnswer("0ERR7: Command not allowed - system not initialized(" + cmd + ")", procID);
                    return true;
                }
                // Stops a named axis by making its destination equal to its current position. The
                // move thread then sees no distance left and sends the end report.
                int destX = this.m_DestPosX;
                if (param[1].Contains("X")) {
                    destX = m_ActPosX;
                }
                int destY = this.m_DestPosY;
                if (param[1].Contains("Y")) {
                    destY = m_ActPosY;
                }
                Move(destX, destY, procID, MoveMode.VelocityMove);
            }
            else if (com == "0SP") {
                if (this.m_Initialized != 1) {
                    CSBase.PALMAnswer("0ERR7: Command not allowed - system not initialized(" + cmd + ")", procID);
                    return true;
                }
                // Redefines the current position as the given values. Limits and destination are
                // moved by the same delta, so they stay in place physically. Example: actual X 500
                // and requested 0 gives a delta of -500 for everything.
                int deltaX = int.Parse(param[1]) - this.m_ActPosX;
                int deltaY = int.Parse(param[2]) - this.m_ActPosY;
                ShiftPositons(deltaX, deltaY);
                for (int i = 0; i < 8; i++) {
                    CSBase.PALMAnswer(String.Format("0RP{0},{1},*", this.m_ActPosX, this.m_ActPosY), procID);
                }
                // This reply ends with 0RE, while 0RP ends with 0RPE.
                CSBase.PALMAnswer(String.Format("0RE{0},{1}", this.m_ActPosX, this.m_ActPosY), procID);

            }
            else if (com == "0VB") {
                if (this.m_Initialized != 1) {
                    CSBase.PALMAnswer("0ERR7: Command not allowed - system not initialized(" + cmd + ")", procID);
                    return true;
                }
                // Sets both axis velocities directly without a reply.
                m_ActVelocityX = m_ActVelocityY = int.Parse(param[1]);
            }
            return true;
        }
        #endregion


        #region private functions

        /// <summary>
        /// Maps preset 1, 2 and 3 to 293, 37500 and 2343, and any other value to 10000, then
        /// doubles it for type 2. Example: preset 2 on type 2 gives 75000 for both axes.
        /// </summary>
        private void SetVelocity(int VelocityMode) {

            int velocity = 10000;
            switch (VelocityMode) {
                case 1:
                    velocity = 293;
                    break;
                case 2:
                    velocity = 37500;
                    break;
                case 3:
                    velocity = 2343;
                    break;
            }
            if (m_TypID == 2) {
                velocity *= 2;
            }
            m_ActVelocityX = velocity;
            m_ActVelocityY = velocity;

        }

        private void ShiftPositons(int deltaX, int deltaY) {
            this.m_ActPosX += deltaX;
            this.m_ActPosY += deltaY;
            this.m_DestPosX += deltaX;
            this.m_DestPosY += deltaY;
            this.m_HWMaxX += deltaX;
            this.m_HWMaxY += deltaY;
            this.m_HWMinX += deltaX;
            this.m_HWMinY += deltaY;
            // Software limits move only when both ends are non-zero, so unset limits stay at 0 and
            // stay inactive.
            if ((m_SWMinX != 0) && (m_SWMaxX != 0)) {
                this.m_SWMaxX += deltaX;
                this.m_SWMinX += deltaX;
            }
            if ((m_SWMinY != 0) && (m_SWMaxY != 0)) {
                this.m_SWMaxY += deltaY;
                this.m_SWMinY += deltaY;
            }
        }

        /// <summary>
        /// Fields are written before the event is set, so the move thread reads the new job when it
        /// wakes. A call during a running move replaces the target that the running loop is heading
        /// for.
        /// </summary>
        private void Move(int posX, int posY, short ProcID, MoveMode mode) {
            if (m_MoveThread == null) {
                // Background thread, so it does not keep the process alive.
                m_MoveThread = new Thread(MoveFunction);
                m_MoveThread.IsBackground = true;
                m_MoveThread.Name = "Simulation:MTBSimDevicePalmStage-MoveThread";
                m_MoveThread.Start();
            }
            m_DestPosX = posX;
            m_DestPosY = posY;
            m_ProcID = ProcID;
            m_Mode = mode;
            m_MoveStart.Set();
        }

        /// <summary>
        /// Endless worker loop. After each wake-up it steps until both axes match their
        /// destinations, then sends the final position reports.
        /// </summary>
        private void MoveFunction() {
            while (true) {
                // The AutoResetEvent lets one signal start one pass; signals sent while a move is
                // running leave it set for the next wait.
                m_MoveStart.WaitOne();

                while ((m_ActPosX != m_DestPosX) || (m_ActPosY != m_DestPosY)) {
                    
                    // Step per millisecond is the velocity divided by 1000 in integer math, with a
                    // minimum of 1. Example: 37500 gives 37, and 293 gives 0, which is raised to
                    // 1.
                    int divX = m_ActVelocityX/1000;
                    if (divX < 1) {
                        divX = 1;
                    }
                    int divY = m_ActVelocityY/1000;
                    if (divY < 1) {
                        divY = 1;
                    }
                    // The step uses the measured elapsed time rather than the nominal 90 ms.
                    // Example: 37 per ms over 92 ms moves 3404 units.
                    DateTime start = DateTime.UtcNow;
                    Thread.Sleep(90);
                    TimeSpan diff = DateTime.UtcNow.Subtract(start);

                    // The destination is clamped to the hardware maximum before stepping, and then
                    // to an active software maximum. This turns an int.MaxValue target into a real
                    // end point, and the step stops exactly on it.
                    if (m_ActPosX < m_DestPosX) {
                        if (m_HWMaxX < m_DestPosX) {
                            m_DestPosX = m_HWMaxX;
                        }
                        if ((m_SWMaxX != 0) && (m_SWMinX != 0) && (m_SWMaxX < m_DestPosX)) {
                            m_DestPosX = m_SWMaxX;
                        }
                        m_ActPosX +=  divX * (int)diff.TotalMilliseconds;
                        if (m_ActPosX > m_DestPosX) {
                            m_ActPosX = m_DestPosX;
                        }
                        // Reaching the hardware maximum reports an "L" limit, and an active
                        // software maximum also reports one; both can be sent in the same tick.
                        if (m_ActPosX >= m_HWMaxX) {
                            CSBase.PALMAnswer(String.Format("0LHWX,L"), m_ProcID);
                        }
                        if ((m_SWMaxX != 0) && (m_SWMinX != 0) && (m_ActPosX >= m_SWMaxX)) {
                            CSBase.PALMAnswer(String.Format("0LSWX,L"), m_ProcID);
                        }
                    }
                    else if (m_ActPosX > m_DestPosX) {
                        // Mirror of the positive direction: clamp to the lower limits, step down,
                        // stop on the target, and report "R" at the minimum.
                        if (m_HWMinX > m_DestPosX) {
                            m_DestPosX = m_HWMinX;
                        }
                        if ((m_SWMaxX != 0) && (m_SWMinX != 0) && (m_SWMinX > m_DestPosX)) {
                            m_DestPosX = m_SWMinX;
                        }
                        m_ActPosX -= divX * (int)diff.TotalMilliseconds;
                        if (m_ActPosX < m_DestPosX) {
                            m_ActPosX = m_DestPosX;
                        }
                        if (m_ActPosX <= m_HWMinX) {
                            CSBase.PALMAnswer(String.Format("0LHWX,R"), m_ProcID);
                        }
                        if ((m_SWMaxX != 0) && (m_SWMinX != 0) && (m_ActPosX <= m_SWMinX)) {
                            CSBase.PALMAnswer(String.Format("0LSWX,R"), m_ProcID);
                        }
                        
                    }

                    // The Y axis is stepped in the same tick with its own step size, so both axes
                    // move at once.
                    if (m_ActPosY < m_DestPosY) {
                        if (m_HWMaxY < m_DestPosY) {
                            m_DestPosY = m_HWMaxY;
                        }
                        if ((m_SWMaxY != 0) && (m_SWMinY != 0) && (m_SWMaxY < m_DestPosY)) {
                            m_DestPosY = m_SWMaxY;
                        }
                        m_ActPosY +=  divY * (int)diff.TotalMilliseconds;
                        if (m_ActPosY > m_DestPosY) {
                            m_ActPosY = m_DestPosY;
                        }
                        if (m_ActPosY >= m_HWMaxY) {
                            CSBase.PALMAnswer(String.Format("0LHWY,L"), m_ProcID);
                        }
                        if ((m_SWMaxY != 0) && (m_SWMinY != 0) && (m_ActPosY >= m_SWMaxY)) {
                            CSBase.PALMAnswer(String.Format("0LSWY,L"), m_ProcID);
                        }
                    }
                    else if (m_ActPosY > m_DestPosY) {
                        if (m_HWMinY > m_DestPosY) {
                            m_DestPosY = m_HWMinY;
                        }
                        if ((m_SWMaxY != 0) && (m_SWMinY != 0) && (m_SWMinY > m_DestPosY)) {
                            m_DestPosY = m_SWMinY;
                        }
                        m_ActPosY -=  divY * (int)diff.TotalMilliseconds;
                        if (m_ActPosY < m_DestPosY) {
                            m_ActPosY = m_DestPosY;
                        }
                        if (m_ActPosY <= m_HWMinY) {
                            CSBase.PALMAnswer(String.Format("0LHWY,R"), m_ProcID);
                        }
                        if ((m_SWMaxY != 0) && (m_SWMinY != 0) && (m_ActPosY <= m_SWMinY)) {
                            CSBase.PALMAnswer(String.Format("0LSWY,R"), m_ProcID);
                        }
                        
                    }
                    // One position report per tick, without the '*' marker.
                    CSBase.PALMAnswer(String.Format("0RP{0},{1}", m_ActPosX, m_ActPosY), m_ProcID);
                }
                // After a calibration move the reached corner becomes 0,0 and everything else
                // shifts with it. Example: X at -1010000 gives a shift of +1010000, so the
                // hardware range becomes 0 to 2030000. Then the reference flag is set and 0STAT is
                // sent.
                if (m_Mode == MoveMode.CalibrationMove) {
                    ShiftPositons(-1 * m_ActPosX, -1 * m_ActPosY);
                    this.m_Referenced = 1;
                    CSBase.PALMAnswer(String.Format("0STAT{0},{1},{2}",
                        this.m_Initialized,
                        this.m_TypID,
                        this.m_Referenced),
                        m_ProcID);
                }
                // Each finished pass sends the same end sequence as 0SP: eight '*' lines and then
                // 0RE.
                for (int i = 0; i < 8; i++) {
                    CSBase.PALMAnswer(String.Format("0RP{0},{1},{2}", m_ActPosX, m_ActPosY, '*'), m_ProcID);
                }
                CSBase.PALMAnswer(String.Format("0RE{0},{1}", m_ActPosX, m_ActPosY), m_ProcID);
            }
        }
        #endregion
    }
}
