/*
 * Answers CAN11 queries for firmware identity with the fixed version, date and processor strings
 * given at construction. Warning and error buffer sizes are always reported as 0.
 */
using System;
using System.Xml;

namespace ZENLELIO.MTB.Simulation
{
	#region MTBSimCan11BIOS

	public class MTBSimCan11BIOS  : IMTBSimCan11Component
	{
		#region Private Members

		private MTBSimBaseCan11 CSBase;
		protected string ApplVersion;
		protected string ApplDate;
		protected string BIOSVersion;
		protected string BIOSDate;
		protected string CPU;
		protected string SubbusCPU;

		#endregion

		#region Constructors
		
		public MTBSimCan11BIOS(
			MTBSimBaseCan11 CSBase,
			string ApplVersion,
			string ApplDate,
			string BIOSVersion,
			string BIOSDate,
			string CPU,
			string SubbusCPU)
		{
			this.CSBase = CSBase;
			this.ApplVersion = ApplVersion;
			this.ApplDate = ApplDate;
			this.BIOSVersion = BIOSVersion;
			this.BIOSDate = BIOSDate;
			this.CPU = CPU;
			this.SubbusCPU = SubbusCPU;
		}

		#endregion

		#region IDisposable Members

		public void Dispose()
		{
		}

		#endregion

		#region IMTBSimCan11Component Members

		/// <summary>
		/// Matches only the command. The parameter is ignored, and "Tv" and "Tv0" give the same
		/// answer.
		/// </summary>
		public bool ProcessCommand(string cmd, string param, short procID)
		{
			bool bRet = true;

			if (cmd == "Tv" || cmd == "Tv0") // Version der Appliktion abfragen
			{
				CSBase.Can11Answer(this.ApplVersion, procID);
			}
			else if (cmd == "Tv1") // Version der BIOS abfragen
			{
				CSBase.Can11Answer(this.BIOSVersion, procID);
			}
			else if (cmd == "Ty1") // BIOS Datum 
			{
				CSBase.Can11Answer(this.BIOSDate, procID);
			}
			else if (cmd == "Ty2") // TrinocKern Datum 
			{
				CSBase.Can11Answer(this.ApplDate, procID);
			}
			else if (cmd == "Ty7") // comunikations processor
			{
				CSBase.Can11Answer(this.CPU, procID);
			}
			else if (cmd == "Ty30") // subbus processor
			{
				CSBase.Can11Answer(this.SubbusCPU, procID);
			}
			else if (cmd == "Eb") // Warning buffer size
			{
				CSBase.Can11Answer("0", procID);
			}
			else if (cmd == "Ec") // Error buffer size
			{
				CSBase.Can11Answer("0", procID);
			}
			else
			{
				// Returning false lets the base offer the message to the next component.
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
