/*
 * Simulates a continuously positioned module driven by CAN11 string commands, each suffixed with
 * the module's CanID. "Cs" queries motorization, position or maximum. "CS" sets a clamped target,
 * while "CS4" and "CG" drive toward an end stop or stop. Command handling only writes the target
 * NewPos and signals an AutoResetEvent. A background thread then steps ActPos by one unit every
 * TypMovementTime seconds until it reaches the target. The thread sets change and move bits on the
 * base device after each step and clears the move bits at the end. ActPos and NewPos are shared
 * between the command caller and that thread.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Threading;
using System.Xml;

namespace ZENLELIO.MTB.Simulation {
    public class MTBSimCan11ContMove : IMTBSimCan11Component {
        #region Member

        /// <summary>
        /// Base device that answers and status-bit updates go through.
        /// </summary>
        private MTBSimBaseCan11 CSBase;          // Referenz zum Base-Device (Komunikationsschnittstelle)
        /// <summary>
        /// ActPos is advanced only by the worker thread; NewPos is the target set by commands.
        /// </summary>
        private short ActPos, NewPos;            // aktuelle und neue Stellung
        private short MinPos, MaxPos;            // min- und max-Werte
        private string CanID;                    // Modul CanID (z.B '4' oder '4A' (für 2 Motoren))
        private string Motorization;
        private double TypMovementTime;
        private Thread SetPosThread;
        /// <summary>
        /// Passed unchanged to every SetChangeBits, SetMoveBits and ClearMoveBits call; 0 unless
        /// set from XML.
        /// </summary>
        private ushort SbStatusBitMask = 0;      // Bitmaske für das Setzen des Changed-Bits im Status
        private int CcStatusBit = -1;            // Bitnummer für das Setzen des Changed-Bits im Komando-Status
        /// <summary>
        /// Starts unsignalled, so the worker waits until the first move command arrives.
        /// </summary>
        private AutoResetEvent RunSetPosThread;
        #endregion Member

        #region Constructors

        public MTBSimCan11ContMove(MTBSimBaseCan11 CSBase, string CanID, string Motorization, short MinPos, short MaxPos) {
            this.CSBase = CSBase;
            this.CanID = CanID;
            this.Motorization = Motorization;
            this.MaxPos = MaxPos;
            this.MinPos = MinPos;
            // Every instance starts at position 1, whatever MinPos and MaxPos are.
            this.ActPos = this.NewPos = 1;
            RunSetPosThread = new AutoResetEvent(false);
            SetPosThread = new Thread(SetPosFunction);
            // As a background thread it does not keep the process alive when foreground threads
            // end.
            SetPosThread.IsBackground = true;
            SetPosThread.Name = "MTBSimCan11ContMove:SetPosThread(" + CanID + ")";
            SetPosThread.Start();
        }

        #endregion Constructors

        #region IMTBSimCan11Component Member

        public void Dispose() {
            // Stops the endless worker loop by aborting the thread.
            SetPosThread.Abort();
        }

        public short ActualPosition {
            get {
                return ActPos;
            }
        }

        public void InitFromXML(XmlNode node) {
            // TypMovementTime is required; if the element is missing, node[...] is null and this
            // line throws.
            string strVal = node["TypMovementTime"].InnerXml;
            // Invariant culture means "0.5" always parses as half a second per step, whatever the
            // locale.
            TypMovementTime = double.Parse(strVal, CultureInfo.InvariantCulture);
            if (node["SbStatusBitMask"] != null) {
                strVal = node["SbStatusBitMask"].InnerXml;
                // Parsed as hexadecimal, so "0010" gives 0x0010.
                SbStatusBitMask = ushort.Parse(strVal,
                NumberStyles.HexNumber);
            } else {
                SbStatusBitMask = 0;
            }
            if (node["CcStatusBit"] != null) {
                strVal = node["CcStatusBit"].InnerXml;
                // Parsed as a decimal bit number; -1 is used when the element is absent.
                CcStatusBit = int.Parse(strVal);
            } else {
                CcStatusBit = -1;
            }
        }

        public bool ProcessCommand(string cmd,
                                   string param,
                                   short procID) {
            // With CanID "4" this matches "Cs4". Param values other than 0–3 fall through and the
            // method returns false.
            if (cmd == ("Cs" + CanID)) {
                if (param == "0") {
                    CSBase.Can11Answer(Motorization, procID);
                    return true;
                } else if (param == "1") {
                    CSBase.Can11Answer(ActPos.ToString(), procID);
                    return true;
                } else if (param == "2" || param == "3") {
                    // Params 2 and 3 both report MaxPos.
                    CSBase.Can11Answer(MaxPos.ToString(), procID);
                    return true;
                }
            } else if (cmd == ("CS" + CanID)) {
                // short.Parse throws on non-numeric parameters.
                short newPos = short.Parse(param);
                // When MinPos is above 0, a target of 0 means stop at the current position, and
                // the worker is not woken.
                if (MinPos > 0 && newPos == 0) {
                    //do nothing
                    NewPos = ActPos;
                } else {
                    // Example: with MinPos 1 and MaxPos 5, a request of 9 becomes 5 and -3 becomes
                    // 1.
                    newPos = (newPos < MinPos ? MinPos : newPos);
                    newPos = (newPos > MaxPos ? MaxPos : newPos);
                    // No wake-up when the clamped target already equals the current position.
                    if (newPos != ActPos) {
                        NewPos = newPos;
                        RunSetPosThread.Set();
                    }
                }
                return true;
            } else if (cmd == "CS4" + CanID) {
                // Only 1 drives to MaxPos; any other non-zero value, such as 2 or -1, drives to
                // MinPos.
                short direction = short.Parse(param);
                if (direction == 0) {
                    //stop moving
                    NewPos = ActPos;
                } else {
                    if (direction == 1) {
                        NewPos = MaxPos;
                    } else {
                        NewPos = MinPos;
                    }
                    RunSetPosThread.Set();
                }
                return true;
            } else if (cmd == "CG" + CanID) {
                // Unlike CS4, the sign decides the direction: positive values go to MaxPos and
                // negative values go to MinPos.
                short direction = short.Parse(param);
                if (direction != 0) {
                    if (direction > 0) {
                        NewPos = MaxPos;
                    } else {
                        NewPos = MinPos;
                    }
                    RunSetPosThread.Set();
                } else {
                    NewPos = ActPos;
                }
                return true;
            }
            return false;
        }

        #endregion IMTBSimCan11Component Member

        #region Private Member

        private void SetPosFunction() {
            while (true) {
                // The AutoResetEvent resets itself after waking one waiter. A Set during a move
                // leaves it signalled, so the next wait returns at once.
                RunSetPosThread.WaitOne();
                while (ActPos != NewPos) {
                    // The delay comes before each one-unit step. Example: at 0.2 s per step,
                    // moving from 3 to 6 takes three steps and about 0.6 s.
                    Thread.Sleep((int)(1000 * TypMovementTime));
                    if (ActPos < NewPos) {
                        ++ActPos;
                    } else {
                        --ActPos;
                    }
                    // Change and move bits are raised after every single step, not only once per
                    // move.
                    CSBase.SetChangeBits(SbStatusBitMask, CcStatusBit);
                    CSBase.SetMoveBits(SbStatusBitMask, CcStatusBit);
                }
                // Move bits are cleared once the target is reached, even if the thread was woken
                // without any step being needed.
                CSBase.ClearMoveBits(SbStatusBitMask, CcStatusBit);
            }
        }
        #endregion Private Member
    }
}
