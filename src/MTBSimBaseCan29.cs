/*
 * Simulates devices that use binary CAN29 messages. A received message is normalized and then
 * offered to each component until one handles it. The class also sends replies, with or without
 * waiting for an answer. It holds the shared lock state, tells every component when it changes,
 * and keeps a hibernation value. StartSimulation requires an address whenever components are
 * registered.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CZCANSRVLib;
using ZENLELIO.MTB.MicControl;


namespace ZENLELIO.MTB.Simulation
{
	#region MTBSimBaseCan29

	public class MTBSimBaseCan29 : MTBSimBase
	{
		#region Private Member Vars

		/// <summary>
		/// Components are notified only when a value that differs is assigned.
		/// </summary>
		private object m_locks;
		
		/// <summary>
		/// Stored and returned as given. Nothing here acts on it.
		/// </summary>
		private byte m_HibernationState;
		
		#endregion

		#region Command Classes

		// request classes: write without answer, write answered on completion, read
		public const short c_base_Write = 27;
		public const short c_base_Reply = 25;
		public const short c_base_Read = 24;
		// answer classes: unsolicited message, completion of a write, answer to a read
		public const short c_base_Info = 7;
		public const short c_base_Answer = 9;
		public const short c_base_Return = 8;

		// the same classes under the main controller's names; a request for all answers gets
		// MSGTYPE_REQUEST for each but the last and MSGTYPE_ACK for the last
		public const short CMD_CLASS_STATUS_REQUEST = c_base_Read;
		public const short CMD_CLASS_SET_STATUS_OR_SETTINGS = c_base_Reply;
		public const short CMD_CLASS_SET_STATUS_OR_SETTINGS_AND_SHOW_MESSAGE = c_base_Write;
		/// <summary>
		/// The only request class here without a c_base_ counterpart.
		/// </summary>
		public const short CMD_CLASS_REQUEST_ALL_STATS_OR_SETTINGS = 0x15;
		public const short MSGTYPE_STATE = c_base_Return;
		public const short MSGTYPE_ACK = c_base_Answer;
		public const short MSGTYPE_MESSAGE = c_base_Info;
		public const short MSGTYPE_REQUEST = 0x05;

		#endregion
		
		#region Constructors

		public MTBSimBaseCan29(
			short simAddress, 
			CZCom_PortType	portType,
			int				portNumber,
			int				baudRate,
			bool			handShake,
			string			IPAddr_USB,
        	int				RS232DataBits,
        	int				RS232Parity,
        	int				RS232StopBits)
			: base(portType,
				portNumber,
				baudRate,
				handShake,
				CZCom_FormatFilter.FormatFilter_CAN29,
				IPAddr_USB,
				RS232DataBits, 
				RS232Parity, 
				RS232StopBits)
		{
			// Zero counts as unset, and StartSimulation refuses to run with that value while
			// components exist.
			SimPort.SimAddress = simAddress;
		}
				
		#endregion
		
		#region Public Properties

		public byte HibernationState
		{
			get
			{
				return m_HibernationState;
			}
			set
			{
				m_HibernationState = value;
			}	
		}

		#endregion

		#region Public Methodes

		/// <summary>
		/// The connection is started before the components, so components can send once their own
		/// start runs.
		/// </summary>
		public override void StartSimulation()
		{
			if (Components.Count != 0 && SimPort.SimAddress == 0)
			{
				throw new System.InvalidOperationException("SimAddress (CAN-Adress) is zero. Ensure that InitFromXML() is called. Maybe the 'Simulation'-XML Node is missing.");
			}
			base.StartSimulation();
			
			foreach (IMTBSimCan29Component simComponent in Components)
			{
				simComponent.StartSimulation();
			}
		}

		public object Locks
		{
			get
			{
				return m_locks;
			}
			set
			{
				// An equal value is ignored, so components hear only real changes.
				if (! value.Equals(m_locks))
				{
					m_locks = value;
					foreach (IMTBSimCan29Component simComponent in Components)
					{
						simComponent.LocksChanged(m_locks);
					}
				}
			}
		}

		#endregion

		#region MTBSimBase OnReceivedMsg

		protected override void OnReceivedMsg(CZCom_MessageType type, short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID, Object data)
		{
			if(DestAddr == SimPort.SimAddress && type == CZCom_MessageType.CAN29)
			{
				// 0x1A is handled as 0x19 and 0x1C as 0x1B, so components test only the base
				// classes.
				if(CmdClass == 0x1A)
				{
					CmdClass = 0x19;
				}
				else if(CmdClass == 0x1C)
				{
					CmdClass = 0x1B;
				}
				TreatCan29Message(DestAddr, SourceAddr, CmdClass,
							 CmdNr, cmdSubNr, procID, data);
			}
		}

		#endregion
	
		#region Public Methodes
	
		// sendet eine Antwort als abstrakte CAN29-Daten ohne Text-und Adressanteil
		public void Can29Answer(short CmdClass, short CmdNr, short cmdSubNr, short procID, short errorCode, params object[] datas)
		{
			// Every answer goes to address 0x10. Use Can29Send for any other target.
			Can29Send(0x10, CmdClass, CmdNr, cmdSubNr, procID, errorCode, datas);
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public void Can29Send(
				short DestAddress,
				short CmdClass,
				short CmdNr,
				short cmdSubNr,
				short procID,
				short errorCode,
				params object[] datas)
		{
			// With no data, or a null first item, the payload is just the nonzero error code, or
			// nothing at all. Otherwise a nonzero error code is added after the data, so data {3,
			// 1} with error 5 is sent as {3, 1, 5}.
			byte[] byData;
			
			if (datas == null || datas.Length == 0 || datas[0] == null)
			{
				byData = errorCode != 0 ? MTBTool.ConvertCan29Data(errorCode) : null;
			}
			else
			{
				List<object> data = new List<object>(datas);
				if ( errorCode != 0)
				{
					data.Add(errorCode);
				}

				byData = MTBTool.ConvertCan29Data(data.ToArray());
			}
			SimPort.SendMessage(CZCom_MessageType.CAN29, DestAddress,
								SimPort.SimAddress,CmdClass,CmdNr, cmdSubNr,
								procID,byData);
		}

		/// <summary>
		/// Sends and waits up to the timeout for a reply. A nonzero error code is added as the last
		/// item, as in Can29Send. On failure the answer is null.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public bool Can29SendRead(out byte[] answer, int timeout,
				short DestAddress,
				short CmdClass,
				short CmdNr,
				short cmdSubNr,
				short procID,
				short errorCode,
				params object[] datas)
		{
			object resultData;
			bool bRes;
			
			if (errorCode == 0)
			{
				bRes = SimPort.SendReadCan29Msg(DestAddress,SimPort.SimAddress,
							CmdClass,CmdNr,cmdSubNr,MTBTool.ConvertCan29Data(datas), out resultData,
							procID,timeout);
			}
			else
			{
				object[] data = new object[datas.Length + 1];
				
				for (int i = 0; i < datas.Length; i++)
				{
					data[i] = datas[i];
				}
				data[data.Length-1] = errorCode;
				
				bRes = SimPort.SendReadCan29Msg(DestAddress,SimPort.SimAddress,
							CmdClass,CmdNr,cmdSubNr,MTBTool.ConvertCan29Data(data), out resultData,
							procID,timeout);
			}

			if (bRes)
			{
				answer = (byte[])resultData;
			}
			else
			{
				answer = null;
			}
			return bRes;
		}

		#endregion

		#region Private Methodes
	
		// verteilt empfangene CAN29 Nachrichten an die Simulatorkomponenten
		// enthaelt die Msg im - allgemeinen Adressblock -
		protected void TreatCan29Message(
			short DestAddr, 
			short SourceAddr, 
			short CmdClass,
			short CmdNr,
			short cmdSubNr,
			short procID, Object data)
		{
			// A payload that is missing or is not a byte array reaches the components as an empty
			// array, never as null.
			byte[] dataBytes = new byte[0];
			
			if (data != null && data.GetType() == typeof(byte[]))
			{
				dataBytes = (byte[])data;	
			}

			// The first component that returns true ends the dispatch.
			foreach (IMTBSimCan29Component simComponent in Components)
			{
				if (simComponent.ProcessCommand(DestAddr,SourceAddr,
							CmdClass,CmdNr,cmdSubNr,procID,dataBytes) == true)
				{
					break;
				}
			}
		}

		#endregion

	}

	#endregion
}
