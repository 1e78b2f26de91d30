/*
 * Simulates devices that talk in terminated ASCII strings. Received text has its terminator
 * removed and is offered whole to each component until one handles it. Answers get the terminator
 * added back.
 */
using System;
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
	#region MTBSimBaseString

	public class MTBSimBaseString : MTBSimBase
	{
		#region Constructors

		protected MTBSimBaseString( 
			sbyte terminationChar,
			CZCom_PortType	portType,
			int				portNumber,
			int				baudRate,
			bool			handShake,
			string			IPAddr_USB,
        	int				RS232DataBits,
        	int				RS232Parity,
        	int				RS232StopBits)
			: base(portType,portNumber,baudRate,handShake,
			CZCom_FormatFilter.FormatFilter_ASCII,
			IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
		{
			SimPort.TerminationChar = terminationChar;
			// Fixed simulation address for string devices. No per-device address is taken.
			SimPort.SimAddress = 256;
		}

		#endregion

		#region MTBSimBase OnReceivedMsg

		protected override void OnReceivedMsg(CZCom_MessageType type, short DestAddr, short SourceAddr, short CmdClass,short CmdNr,short cmdSubNr,short procID, object data)
		{

			// Only messages the port marks as String_OK are processed. Any other type is ignored.
			if (type == CZCom_MessageType.String_OK)
			{
				TreatStringMessage(ConvertVariantToString(data), procID);
			}
		}

		#endregion

		#region Public Methods

		public void StringAnswer(string answer, short procID)
		{
			// The terminator is added here, so components pass bare answers.
			SimPort.Send(answer + ((char)SimPort.TerminationChar).ToString(), procID);
		}
		
		#endregion

		#region Private Methods

		// verteilt empfangene String Nachrichten an die Simulatorkomponenten
		// enthaelt die msg im "Komponenten-Adressblock" 
		protected virtual void TreatStringMessage(string msgData, short procID)
		{
			string cmd;

			cmd = msgData;
			// Only one trailing terminator is removed. Characters before it are kept as they are.
			if(msgData[(msgData.Length-1)] == SimPort.TerminationChar)
			{
				cmd = msgData.Remove(msgData.Length-1,1);
			}
			// The first component that returns true ends the search.
			foreach (IMTBSimStringComponent simComponent in Components)
			{
				if(simComponent.ProcessCommand(cmd, procID) == true)
				{
					break;
				}
			}
		}

		#endregion

	}

	#endregion
}
