/*
 * Simulates devices that use the text-based CAN11 protocol. An incoming message is split into a
 * command and a parameter and offered to each component until one handles it. Replies carry "P"
 * and the device's node letter. Status and change bit fields shared by the components sit here,
 * and the Set and Clear methods change them under a lock on the instance.
 */
using System;
using System.Text;
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
	#region MTBSimBaseCan11

	public class MTBSimBaseCan11 : MTBSimBase 
	{
		#region Protected Members

		/// <summary>
		/// One letter derived from the simulated address and put in front of every answer.
		/// </summary>
		protected string Can11Node;

		#region Status- und ChangeBits Variablen
		/// <summary>
		/// Two-byte move and change masks. The Sb status component reads them, and it clears the
		/// change bits as it reads them.
		/// </summary>
		public ushort SbMoveBits;
		public ushort SbChangeBits;
		public byte SbLampChangeBits;
		/// <summary>
		/// 64 bits of move and change state held as two 32-bit halves in ulong fields. The Cc
		/// status component reads them.
		/// </summary>
		public ulong CcMoveBitsHi;
		public ulong CcChangeBitsHi;
		public ulong CcMoveBitsLo;
		public ulong CcChangeBitsLo;
		#endregion

		#endregion

		#region Constructors

		protected MTBSimBaseCan11(short simAddress, 
			CZCom_PortType	portType,
			int				portNumber,
			int				baudRate,
			bool			handShake,
			string			IPAddr_USB,
        	int				RS232DataBits,
        	int				RS232Parity,
        	int				RS232StopBits) : base(portType,portNumber,baudRate,handShake,CZCom_FormatFilter.FormatFilter_CAN11,IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
		{
			// Addresses 1 to 26 map to the letters 'A' to 'Z', so 3 gives 'C'. At 27 and above the
			// node letter is left unset.
			SimPort.SimAddress = simAddress;
			// idee des can11 protokolls ist das jedes Gerät nur auf seinen  eigenen Nachrichten mit einer CAN11-Adresse antwortet (a-z, A-Z) 
			if(simAddress < 27)
			{
				StringBuilder str = new StringBuilder();
				str.Append( (char)(simAddress+(int)'A'-1) );
				Can11Node = str.ToString();
			}
		}

		#endregion

		#region MTBSimBase OnReceivedMsg

		/// <summary>
		/// Messages for another address and messages that are not CAN11 are dropped.
		/// </summary>
		protected override void OnReceivedMsg(CZCom_MessageType type, short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID, object data)
		{
			if(DestAddr == SimPort.SimAddress && type == CZCom_MessageType.CAN11)
			{
                TreatCan11Message(DestAddr, SourceAddr, ConvertVariantToString(data), procID);
			}
		}

		#endregion
	
		#region Public Methods
	
		// sendet eine Antwort als deskriptiver CAN11-Text (nur CAN29: reine Datenmassage ohne Text-und Adressanteil)
		public void Can11Answer(string answer, short procID)
		{
			// The answer is "P", then the node letter, then the payload. Node 'C' answering "5"
			// sends "PC5".
			SimPort.Send("P" + Can11Node + answer, procID);
		}

		#endregion

		#region Private Methods

		// verteilt empfangene CAN11 Nachrichten an die Simulatorkomponenten
		// enthaelt die msg im "Komponenten-Adressblock" 
		protected void TreatCan11Message(
			short DestAddr, short SourceAddr, string msgData, short procID)
		{
			string cmd;
			string param;
			int commaPos;

			// Splits at the first comma, so "CR3,5" gives command "CR3" and parameter "5". Without
			// a comma the parameter is empty.
			commaPos = msgData.IndexOf(",");
			if (commaPos != -1)
			{
				cmd = msgData.Substring(0, commaPos);
				param = msgData.Substring(commaPos + 1);
			}
			else
			{
				cmd = msgData;
				param = "";
			}

			// The first component that returns true ends the search. A message that no component
			// claims gets no answer.
			foreach (IMTBSimCan11Component simComponent in Components)
			{
				if(simComponent.ProcessCommand(cmd, param, procID) == true)
				{
					break;
				}
			}
		}

		#region StatusbyteFunktionen

		/// <summary>
		/// Synchronized on the instance, like the other bit methods, because a mover thread and the
		/// message handler can change the fields at the same time.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public void SetChangeBits(ushort SbBitMask, int CcBit)
		{
			SbChangeBits |= SbBitMask;

			// A bit of 0 to 31 goes into the low half. A bit of 32 to 63 goes into the high half
			// shifted down, so 35 sets bit 3 of the high half. Any other value, such as -1,
			// changes only the Sb mask.
			if(CcBit >= 0 && CcBit < 32)
			{
				CcChangeBitsLo |= ((ulong)1 << CcBit);
			}
			else if(CcBit >= 32 && CcBit < 64)
			{
				CcChangeBitsHi |= ((ulong)1 << (CcBit - 32));
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public void SetMoveBits(ushort SbBitMask, int CcBit)
		{
			SbMoveBits |= SbBitMask;

			if(CcBit >= 0 && CcBit < 32)
			{
				CcMoveBitsLo |= ((ulong)1 << CcBit);
			}
			else if(CcBit >= 32 && CcBit < 64)
			{
				CcMoveBitsHi |= ((ulong)1 << (CcBit - 32));
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public void ClearMoveBits(ushort SbBitMask, int CcBit)
		{
			// Clears the given bits from the move masks. No matching method exists for change
			// bits, because the status readers reset those.
			SbMoveBits &= ((ushort)(~SbBitMask));

			if(CcBit >= 0 && CcBit < 32)
			{
				CcMoveBitsLo &= ~((ulong)1 << CcBit);
			}
			else if(CcBit >= 32 && CcBit < 64)
			{
				CcMoveBitsHi &= ~((ulong)1 << (CcBit - 32));
			}
		}

		#endregion

		#endregion
	}

	#endregion
}
