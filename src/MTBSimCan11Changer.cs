/*
 * Simulates a CAN11 position changer with positions 1 to MaxPos. The read command reports
 * motorization, current position or maximum. The set command starts a move on one background
 * thread, which is created on first use and woken by an event. While moving, the position reads 0
 * and the configured status bits mark the move. At the end the new position is set, a change is
 * flagged and the move bits are cleared.
 */
using System;
using System.Windows;
using System.Threading;
using System.Xml;
using System.Globalization;

namespace ZENLELIO.MTB.Simulation
{
	#region MTBSimCan11Changer

	public class MTBSimCan11Changer : IMTBSimCan11Component
	{
		#region Private Members

		private MTBSimBaseCan11 CSBase;
		/// <summary>
		/// Starts at 1. Reads 0 while a move is running.
		/// </summary>
		private short ActPos;
		/// <summary>
		/// Target of the pending move. A newer request overwrites it before the thread reads it.
		/// </summary>
		private short NewPos;
		private short MaxPos;
		private string CanID;
		private string Motorization;
		private double TypMovementTime;

		private ushort SbStatusBitMask;
		private int CcStatusBit;
		private Thread m_SetPosThread;
		private AutoResetEvent m_MoveStart;
		#endregion

		#region Constructors
		
		public MTBSimCan11Changer(MTBSimBaseCan11 CSBase, string CanID, string Motorization, short MaxPos)
		{
			this.CSBase = CSBase;
			this.CanID = CanID;
			this.Motorization = Motorization;
			this.MaxPos = MaxPos;
			ActPos = 1;
			m_SetPosThread = null;
			m_MoveStart = new AutoResetEvent(false);
		}
	
		#endregion

		#region IDisposable Members

		public void Dispose()
		{
		}

		#endregion

		#region IMTBSimCan11Component
		
		public void InitFromXML(XmlNode node)
		{
			string str;

			// TypMovementTime is required and is in seconds. It is parsed with the invariant
			// culture, so "0.5" means half a second.
			str = node["TypMovementTime"].InnerXml;
			TypMovementTime = Double.Parse(str, CultureInfo.InvariantCulture);
			if (node["SbStatusBitMask"] != null)
			{
				str = node["SbStatusBitMask"].InnerXml;
				// Given in hexadecimal, so "0010" selects bit 4. If absent, the mask is 0 and no
				// Sb bit changes.
				SbStatusBitMask = ushort.Parse(str, NumberStyles.HexNumber);
			}
			else
			{
				SbStatusBitMask = 0;
			}
			if (node["CcStatusBit"] != null)
			{
				str = node["CcStatusBit"].InnerXml;
				CcStatusBit = Int32.Parse(str);
			}
			else
			{
				// -1 is outside both ranges that SetChangeBits accepts, so no Cc bit is touched.
				CcStatusBit = -1;
			}
		}
		
		public bool ProcessCommand(string cmd, string param, short procID)
		{
			short newPos;
			if (cmd == "Cr"+CanID)
			{
				// Parameter 0 returns motorization, 1 the position and 2 the maximum. Any other
				// parameter returns false.
				if (param == "0")
				{
					CSBase.Can11Answer(Motorization, procID);
					return true;
				}	
				if (param == "1")
				{
					CSBase.Can11Answer(ActPos.ToString(),procID);
					return true;
				}
				else if (param == "2")
				{
					CSBase.Can11Answer(MaxPos.ToString(),procID);
					return true;
				}
			}
			else if (cmd == "CR" + CanID)
			{
				// A target of 0, above MaxPos or equal to the current position is ignored. The
				// command still counts as handled, and no answer is sent in either case.
				newPos = Int16.Parse(param);
				if (newPos > 0 && newPos <= MaxPos && newPos != ActPos)
				{
					StartMove(newPos);
				}

				return true;
			}
			return false;
		}

		/// <summary>
		/// Only one mover thread is ever created. Because the event resets on its own, several
		/// requests made during a move lead to one more move, to the latest target.
		/// </summary>
		private void StartMove(short pos)
		{
			NewPos = pos;
			if(m_SetPosThread == null)
			{
				m_SetPosThread = new Thread(new ThreadStart(SetPosFunction));
				m_SetPosThread.IsBackground = true;
				m_SetPosThread.Name = "MTBSimCan11Changer: DevID(" + CanID + ")-Move Thread";
				m_SetPosThread.Start();
			}
			m_MoveStart.Set();
		}

		/// <summary>
		/// A change is flagged at both the start and the end of a move. With TypMovementTime 0.5,
		/// the position reads 0 for 500 ms before the target appears.
		/// </summary>
		private void SetPosFunction()
		{
			while(true)
			{
				m_MoveStart.WaitOne();
				ActPos = 0;
				CSBase.SetChangeBits(SbStatusBitMask, CcStatusBit);
				CSBase.SetMoveBits(SbStatusBitMask, CcStatusBit);
				Thread.Sleep((Int32)(1000 * TypMovementTime));
				ActPos = NewPos;
				CSBase.SetChangeBits(SbStatusBitMask, CcStatusBit);
				CSBase.ClearMoveBits(SbStatusBitMask, CcStatusBit);
			}
		}

		#endregion
	}

	#endregion
}
