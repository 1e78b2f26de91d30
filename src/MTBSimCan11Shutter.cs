/*
 * Simulates a two-position shutter addressed by CAN11 string commands suffixed with the module's
 * CanID. "Ck" queries motorization, the current position or the fixed position count 2. "CK"
 * switches at once to position 1 or 2 and raises the change bits on the base device. There is no
 * worker thread and no movement time, so no move bits are involved. The status bit settings are
 * optional XML elements.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Xml;

namespace ZENLELIO.MTB.Simulation {
    public class MTBSimCan11Shutter : IMTBSimCan11Component {
        #region Member

        private MTBSimBaseCan11 CSBase;          // Referenz zum Base-Device (Komunikationsschnittstelle)
        private short ActPos;                    // aktuelle Stellung
        private string CanID;                    // Modul CanID (z.B '4' oder 'A')
        private string Motorization;
        private ushort SbStatusBitMask = 0;      // Bitmaske für das Setzen des Changed-Bits im Status
        private int CcStatusBit = -1;            // Bitnummer für das Setzen des Changed-Bits im Komando-Status
        #endregion Member

        #region Constructors

        public MTBSimCan11Shutter(MTBSimBaseCan11 CSBase, string CanID, string Motorization, short MaxPos) {
            this.CSBase = CSBase;
            this.CanID = CanID;
            this.Motorization = Motorization;
            // The shutter always starts in position 1.
            this.ActPos = 1;
        }

        #endregion Constructors

        #region IMTBSimCan11Component Member

        public void Dispose() {
        }

        public void InitFromXML(XmlNode node) {
            // Both elements are optional; without them the mask is 0 and the bit number is -1.
            if (node["SbStatusBitMask"] != null) {
                string strVal = node["SbStatusBitMask"].InnerXml;
                SbStatusBitMask = ushort.Parse(strVal,
                NumberStyles.HexNumber);
            } else {
                SbStatusBitMask = 0;
            }
            if (node["CcStatusBit"] != null) {
                string strVal = node["CcStatusBit"].InnerXml;
                CcStatusBit = int.Parse(strVal);
            } else {
                CcStatusBit = -1;
            }
        }

        public bool ProcessCommand(string cmd,
                                   string param,
                                   short procID) {
            // Params other than 0–3 fall through and the method returns false.
            if (cmd == ("Ck" + CanID)) {
                if (param == "0") {
                    CSBase.Can11Answer(Motorization, procID);
                    return true;
                } else if (param == "1") {
                    CSBase.Can11Answer(ActPos.ToString(), procID);
                    return true;
                } else if (param == "2" || param == "3") {
                    // Params 2 and 3 both report the two available positions.
                    CSBase.Can11Answer("2", procID);
                    return true;
                }
            } else if (cmd == ("CK" + CanID)) {
                // short.Parse throws on non-numeric input; values other than 1 and 2 are accepted
                // but ignored.
                short newPos = short.Parse(param);
                if (newPos == 1) {
                    ActPos = 1;
                    // Change bits are raised even when the shutter is already in the requested
                    // position.
                    CSBase.SetChangeBits(SbStatusBitMask, CcStatusBit);
                } else if (newPos == 2) {
                    ActPos = 2;
                    CSBase.SetChangeBits(SbStatusBitMask, CcStatusBit);
                }
                return true;
            }
            return false;
        }

        #endregion IMTBSimCan11Component Member

    }
}
