/*
 * Answers the CAN11 Sb status queries from the two-byte move and change masks and the lamp change
 * byte in the shared base. Queries can return the low byte, the high byte or the full value.
 * Reading change bits clears exactly the part that was returned, and warning and error bits are
 * always reported as 0.
 */
using System;
using System.Xml;

namespace ZENLELIO.MTB.Simulation
{
	#region MTBSimCan11SbStatusBytes

	public class MTBSimCan11SbStatusBytes  : IMTBSimCan11Component
	{
		#region Private Members

		private MTBSimBaseCan11 CSBase;

		#endregion

		#region Constructors
		
		public MTBSimCan11SbStatusBytes(MTBSimBaseCan11 CSBase)
		{
			this.CSBase = CSBase;
		}
		
		#endregion

		#region IDisposable Members

		public void Dispose()
		{
		}

		#endregion

		#region IMTBSimCan11Component Members

		public bool ProcessCommand(string cmd, string param, short procID)
		{
			bool bRet = true;
			ulong ulValue;

			if (cmd == "Sb1") // MoveBits (LSB)
			{
				// Sb1 returns the low byte of the move mask and Sb2 the high byte. Neither query
				// clears anything.
				ulValue = (ulong)(CSBase.SbMoveBits & 0xff);
				CSBase.Can11Answer(ulValue.ToString(), procID);
			}
			else if (cmd == "Sb2") // MoveBits (MSB)
			{
				ulValue = (ulong)(CSBase.SbMoveBits >> 8);
				CSBase.Can11Answer(ulValue.ToString(), procID);
			}
			else if (cmd == "Sb3") // ChangeBits (LSB)
			{
				ulValue = (ulong)(CSBase.SbChangeBits & 0xff);
				// Only the low byte is cleared. With change bits 0x0104, Sb3 answers 4 and leaves
				// 0x0100 for Sb4.
				CSBase.SbChangeBits &= 0xff00;
				CSBase.Can11Answer(ulValue.ToString(), procID);
			}
			else if (cmd == "Sb4") // ChangeBits (MSB)
			{
				ulValue = (ulong)(CSBase.SbChangeBits >> 8);
				CSBase.SbChangeBits &= 0xff;
				CSBase.Can11Answer(ulValue.ToString(), procID);
			}
			else if (cmd == "Sb5") // MoveBits
			{
				// Sb5 and Sb6 return the full 16 bits, and Sb6 clears them all.
				ulValue = (ulong)(CSBase.SbMoveBits);
				CSBase.Can11Answer(ulValue.ToString(), procID);
			}
			else if (cmd == "Sb6") // ChangeBits
			{
				ulValue = (ulong)(CSBase.SbChangeBits);
				CSBase.SbChangeBits &= 0x0;
				CSBase.Can11Answer(ulValue.ToString(), procID);
			}
			else if (cmd == "Sb9") // HolderChangeBits
			{
				// The lamp change byte is returned and then cleared.
				ulValue = CSBase.SbLampChangeBits;
				CSBase.SbLampChangeBits &= 0x0;
				CSBase.Can11Answer(ulValue.ToString(), procID);
			}
			else if (cmd == "Sb11") // WarningBits
			{
				CSBase.Can11Answer("0", procID);
			}
			else if (cmd == "Sb12") // ErrorBits
			{
				CSBase.Can11Answer("0", procID);
			}
			else
			{
				bRet = false;
			}

			return bRet;
		}

		public void InitFromXML(XmlNode node)
		{
		}

		#endregion
	}

	#endregion
}
