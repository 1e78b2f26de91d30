/*
 * Answers the CAN11 Cc8 and Cc9 queries from the 64-bit move and change masks in the shared base.
 * Cc8 covers the low half and Cc9 the high half. Parameter 1 selects the move bits and parameter 2
 * the change bits.
 */
using System;
using System.Xml;

namespace ZENLELIO.MTB.Simulation
{
	#region MTBSimCan11CcStatusBytes

	public class MTBSimCan11CcStatusBytes  : IMTBSimCan11Component
	{
		#region Private Members

		private MTBSimBaseCan11 CSBase;

		#endregion

		#region Constructors
		
		public MTBSimCan11CcStatusBytes(MTBSimBaseCan11 CSBase)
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

		/// <summary>
		/// Move bits are returned as they are, because ClearMoveBits resets them when a movement
		/// ends. Change bits are cleared right after they are read, so each change is reported
		/// once.
		/// </summary>
		public bool ProcessCommand(string cmd, string param, short procID)
		{
			bool bRet = true;
			ulong ulValue;

			if (cmd == "Cc8" && param == "1") // MoveBits (LO)
			{
				ulValue = (ulong)CSBase.CcMoveBitsLo;
				CSBase.Can11Answer(ulValue.ToString(), procID);
			}
			else if (cmd == "Cc8" && param == "2") // ChangeBits (LO)
			{
				ulValue = (ulong)CSBase.CcChangeBitsLo;
				CSBase.CcChangeBitsLo = 0;
				CSBase.Can11Answer(ulValue.ToString(), procID);
			}
			else if (cmd == "Cc9" && param == "1") // MoveBits (HI)
			{
				ulValue = (ulong)CSBase.CcMoveBitsHi;
				CSBase.Can11Answer(ulValue.ToString(), procID);
			}
			else if (cmd == "Cc9" && param == "2") // ChangeBits (HI)
			{
				ulValue = (ulong)CSBase.CcChangeBitsHi;
				CSBase.CcChangeBitsHi = 0;
				CSBase.Can11Answer(ulValue.ToString(), procID);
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
