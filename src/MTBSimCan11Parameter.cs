/*
 * Simulates firmware parameter access over CAN11. Can11FWParameters holds numbered blocks, and
 * each block holds numbered parameters with a value, a hex flag and a byte width.
 * MTBSimCan11Parameter keeps a current block and a current parameter. "AX0" and "AX1" with a
 * parameter select the block and the parameter. A parameterless command starting with "AX" writes
 * the value in its own text, and one starting with "Ax" reads it. Both then advance to the next
 * parameter, wrapping back to 1 after numParameters.
 */
using System.Globalization;
using System.Xml;
using System.Diagnostics.CodeAnalysis;


namespace ZENLELIO.MTB.Simulation {
	public class Can11FWParameters {
		private Can11FWParameterBlock[] m_blocks;
		public Can11FWParameters(Can11FWParameterBlock[] blocks) {
			m_blocks = blocks;
		}

		/// <summary>
		/// Linear search that returns the first block with a matching number.
		/// </summary>
		public Can11FWParameterBlock GetBlock(short blockNumber) {
			foreach (Can11FWParameterBlock block in m_blocks) {
				if (block.blockNumber == blockNumber) {
					return block;
				}
			}
			// Null when no block matches. The command handler uses the result directly, so
			// selecting an unknown block makes the next read or write throw.
			return null;
		}

	}

	public class Can11FWParameterBlock {
		public Can11FWParameterBlock(short blockNumber, short numParameters, params Can11FWParameter[] parameters) {
			this.blockNumber = blockNumber;
			this.numParameters = numParameters;
			m_parameters = parameters;
		}

		public short blockNumber;
		public short numParameters;
		private Can11FWParameter[] m_parameters;

		/// <summary>
		/// Linear search that returns the first matching parameter, or null if none matches.
		/// </summary>
		public Can11FWParameter GetParameter(short parameterNumber) {
			foreach (Can11FWParameter par in m_parameters) {
				if (par.parameterNumber == parameterNumber) {
					return par;
				}
			}
			return null;
		}
	}

	public class Can11FWParameter {
		public Can11FWParameter(short parameterNumber, long val, bool isHex, short numBytes) {
			this.parameterNumber = parameterNumber;
			this.val = val;
			this.isHex = isHex;
			this.numBytes = numBytes;
		}
		public short parameterNumber;
		public long val;
		public bool isHex;
		public short numBytes;
	}


	public class MTBSimCan11Parameter : IMTBSimCan11Component {
		public MTBSimCan11Parameter(MTBSimBaseCan11 CSBase, Can11FWParameters par) {
            this.CSBase = CSBase;
			m_par = par;
			// Block and parameter both start at 0 until AX0 and AX1 select others.
			m_ActBlock = 0;
			m_ActPar = 0;
        }

        #region IMTBSimCan11Component Member

        public void Dispose() {
        }

        public void InitFromXML(XmlNode node) {
        }

        public bool ProcessCommand(string cmd,
                                   string param,
                                   short procID) {
			// Selection commands carry their number in param, while read and write commands carry
			// everything in cmd itself.
			if (param.Length > 0) {
				if (cmd == "AX0") {
					m_ActBlock = short.Parse(param);
                                return true;
				} else if (cmd == "AX1") {
					m_ActPar = short.Parse(param);
                                return true;
				} else if (cmd == "AX3") {
                                return true;
				}
			} else {
				// Substring(0, 2) throws for a command shorter than two characters.
				if (cmd.Substring(0, 2) == "AX") {
					Can11FWParameter par = m_par.GetBlock(m_ActBlock).GetParameter(m_ActPar);
					if (par!=null) {
						// The value follows the prefix. Example: "AX1F" on a hex parameter stores
						// 31, and "AX-5" on a decimal one stores -5.
						string val = cmd.Substring(2);
						if (par.isHex) {
							par.val = long.Parse(val, NumberStyles.HexNumber);
						} else {
							par.val = long.Parse(val, NumberStyles.Integer);
						}
					}
					// Example with numParameters 3: the parameter number goes 1, 2, 3, then back
					// to 1. The advance also happens when the current parameter was not found.
					if (m_ActPar < m_par.GetBlock(m_ActBlock).numParameters) {
						m_ActPar++;
					} else {
						m_ActPar = 1;
					}
					return true;
				} else if (cmd.Substring(0, 2) == "Ax") {
					Can11FWParameter par = m_par.GetBlock(m_ActBlock).GetParameter(m_ActPar);
					string val = "0";
					// An unknown parameter is read as "0".
					if (par == null) {
						val = "0";
					} else if (par.isHex) {
						// The hex width is two digits per byte: numBytes 2 and value 31 give
						// "001F".
						val = par.val.ToString("X" + (par.numBytes*2));
					} else {
						val = par.val.ToString();
					}
					CSBase.Can11Answer(val, procID);
                    if (m_ActPar < m_par.GetBlock(m_ActBlock).numParameters) {
                        m_ActPar++;
                    } else {
                        m_ActPar = 1;
                    }
					return true;
				}
			}

            // Selection commands other than AX0, AX1 and AX3, and parameterless commands without
            // an AX or Ax prefix, are not handled.
            return false;
        }

        #endregion

		#region Private Member

		private MTBSimBaseCan11 CSBase;          // Referenz zum Base-Device (Komunikationsschnittstelle)
		private short m_ActBlock;
        private short m_ActPar;
        private Can11FWParameters m_par;
		#endregion Private Member
	}
}
