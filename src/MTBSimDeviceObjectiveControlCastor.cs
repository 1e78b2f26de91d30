/*
 * Simulates a CAN29 device, created with the byte 98, whose constructor registers three components
 * in order: a BIOS with fixed identity strings, a handler for objective data, and a descriptor
 * holding six unsigned-short entries. The handler answers a single request (class 0x15, number
 * 0xa5, sub number 16) by looking up the object name carried in the request in a fixed table of
 * XML texts. A known name gets its XML back in chunks of at most 253 characters, one answer per
 * chunk. An unknown name gets one answer holding a single zero byte, and every other command is
 * declined by returning false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using ZENLELIO.MTB.MicControl;
using CZCANSRVLib;
using ZENLELIO.MTB.MicControl.DeviceSimulation;

namespace ZENLELIO.MTB.Simulation
{
	/// <summary>
	/// Each component is created with this device as its base and added through AddComponent right
	/// after it is built.
	/// </summary>
	public class MTBSimDeviceObjectiveControlCastor:MTBSimBaseCan29
	{
		private MTBSimCan29BIOS m_Bios;
		private MTBSimCan29DescriptorCommands m_MainDescriptor;
		private MTBSimObjectiveControlCastorCommands m_Cmds;

		public MTBSimDeviceObjectiveControlCastor(CZCom_PortType portType, int portNumber, int
		baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int
			RS232StopBits)
			: base((byte)98, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits,
			RS232Parity, RS232StopBits)
		{
			m_Bios = new MTBSimCan29BIOS(this, "AT90CAN128", "01.002", "05/03/2011", "ZGN_BIOS", "01.000", "05/03/2011",
				"CAS_ObjectiveControl_Sim");
			AddComponent(m_Bios);

			m_Cmds = new MTBSimObjectiveControlCastorCommands(this);
			AddComponent(m_Cmds);

			// Create entries for the main descriptor
			MTBSimCan29DescriptorEntry calibrationEntry = new MTBSimCan29DescriptorEntry(65,
				MTBSimCan29DescriptorEntryDataFormat.UShort, 1100);
			MTBSimCan29DescriptorEntry codingPositionEntry = new MTBSimCan29DescriptorEntry(66,
				MTBSimCan29DescriptorEntryDataFormat.UShort, 2100);
			MTBSimCan29DescriptorEntry calibrationEntry1 = new MTBSimCan29DescriptorEntry(67,
				MTBSimCan29DescriptorEntryDataFormat.UShort, 1200);
			MTBSimCan29DescriptorEntry codingPositionEntry1 = new MTBSimCan29DescriptorEntry(68,
				MTBSimCan29DescriptorEntryDataFormat.UShort, 2300);
			MTBSimCan29DescriptorEntry calibrationEntry2 = new MTBSimCan29DescriptorEntry(69,
				MTBSimCan29DescriptorEntryDataFormat.UShort, 1400);
			MTBSimCan29DescriptorEntry codingPositionEntry2 = new MTBSimCan29DescriptorEntry(70,
				MTBSimCan29DescriptorEntryDataFormat.UShort, 2400);

			// The six entries go in as three pairs, ids 65/66, 67/68 and 69/70, each pairing a
			// value from 1100 to 1400 with one from 2100 to 2400; the empty array gives the
			// descriptor no child descriptors.
			MTBSimCan29Descriptor descriptor = new MTBSimCan29Descriptor("Application", 0x2000, 0, 0, 0,
				new MTBSimCan29DescriptorEntry[] {calibrationEntry, codingPositionEntry,calibrationEntry1,
				codingPositionEntry1,calibrationEntry2,codingPositionEntry2 }, new MTBSimCan29Descriptor[0]);
			// The descriptor is served through its own command component with the value 4,
			// registered last, after the BIOS and the objective handler.
			m_MainDescriptor = new
				MTBSimCan29DescriptorCommands(this, descriptor, 4);
			AddComponent(m_MainDescriptor);
			
		}
	}

	/// <summary>
	/// Component that serves objective data as XML text over CAN29, reacting to one command only.
	/// </summary>
	public class MTBSimObjectiveControlCastorCommands : IMTBSimCan29Component
	{
		protected MTBSimBaseCan29 m_CSBase;
		protected byte m_CanID;
		protected Int16 m_CmdNr;

		/// <summary>
		/// Maps an object name to an XML text; each text has an obj root with mode elements, each
		/// declaring var elements with min, max and default values and calc elements holding
		/// formulas over those symbols. Keys are matched exactly and case-sensitively by the
		/// dictionary's default comparer.
		/// </summary>
		private Dictionary<string, string> m_ObjData = new Dictionary<string, string>
		{	
			{ "430039-9020-000", "<?xml version='1.0' encoding='Windows-1252'?><obj><mode id='Glass Thin 23&#x00B0;C'><var id='Cover bottom thickness' symbol='CBT' unit='&#x00B5;m' min='130' max='210' default='170'/><var id='Imaging Depth' symbol='ID' unit='&#x00B5;m' min='0' max='500' default='0' /><calc symbol='CR0'>Cal0 + 28.037*(CBT-170) + 24.753*ID</calc><calc symbol='CR1'>Cal0 + Cal1 + 33.823*(CBT-170) + 27.906*ID</calc><calc symbol='WD'>2784.5 - 0.5268*(CBT-170) - 0.6384*ID</calc></mode><mode id='PS Thin 23&#x00B0;C'><var id='Cover bottom thickness' symbol='CBT' unit='&#x00B5;m' min='150' max='210' default='170'/><var id='Imaging Depth' symbol='ID' unit='&#x00B5;m' min='0' max='500' default='0' /><calc symbol='CR0'>Cal0 + 29.647*(CBT-180) + 24.820*ID + 525</calc><calc symbol='CR1'>Cal0 + Cal1 + 37.854*(CBT-180) + 28.054*ID + 959</calc><calc symbol='WD'>2786.0 - 0.4883*(CBT-180) - 0.6381*ID</calc></mode><mode id='PS Thick 23&#x00B0;C'><var id='Cover bottom thickness' symbol='CBT' unit='&#x00B5;m' min='210' max='1200' default='170'/><var id='Imaging Depth' symbol='ID' unit='&#x00B5;m' min='0' max='100' default='0' /><calc symbol='CR0'>Cal0 + 33.099*(CBT-1000) + 27.548*ID + 25690</calc><calc symbol='CR1'>Cal0 + Cal1 + 43.650*(CBT-1000) + 31.797*ID + 33652</calc><calc symbol='WD'>2388.3 - 0.4791*(CBT-1000) - 0.6328*ID</calc></mode></obj>"}
			, { "430039-9030-000", "<?xml version='1.0' encoding='Windows-1252'?><obj><mode id='Glass Thin 23&#x00B0;C'><var id='Cover bottom thickness' symbol='CBT' unit='&#x00B5;m' min='130' max='210' default='170'/><var id='Imaging Depth' symbol='ID' unit='&#x00B5;m' min='0' max='50' default='0' /><calc symbol='CR0'>Cal0 + 136.892*(CBT-170) + 140.562*ID</calc><calc symbol='WD'>1698.51 - 0.20061*(CBT-170) - 0.29045*ID</calc></mode><mode id='PS Thin 23&#x00B0;C'><var id='Cover bottom thickness' symbol='CBT' unit='&#x00B5;m' min='150' max='210' default='170'/><var id='Imaging Depth' symbol='ID' unit='&#x00B5;m' min='0' max='50' default='0' /><calc symbol='CR0'>Cal0 + 134.300*(CBT-180) + 107.897*ID + 816</calc><calc symbol='WD'>1700.25 - 0.17931*(CBT-180) - 0.28989*ID</calc></mode></obj>"}
			, { "430039-9040-000", "<?xml version='1.0' encoding='Windows-1252'?><obj><mode id='Glass Thin 37&#x00B0;C'><var id='Cover bottom thickness' symbol='CBT' unit='&#x00B5;m' min='130' max='210' default='170'/><calc symbol='CR0'>Cal0 - 905455796e-12*CBT^4 + 662348212e-9*CBT^3 - 178102295e-6*CBT^2 + 20914049e-3*CBT - 906103</calc><calc symbol='CR1'>Cal1 + 24028955e-15*CBT^5 + 260876588e-12*CBT^4 - 229321295e-9*CBT^3 + 68903597e-6*CBT^2 - 8942541e-3*CBT + 434275</calc><calc symbol='WD'>-775.9e-6*CBT^2 - 437.5*e-3*CBT + 1332.8</calc></mode><mode id='PS Thin 37&#x00B0;C'><var id='Cover bottom thickness' symbol='CBT' unit='&#x00B5;m' min='150' max='210' default='170'/><calc symbol='CR0'>Cal0 + 7572921e-12*CBT^4 - 16004116e-9*CBT^3 + 5622863e-6*CBT^2 - 560007e-3*CBT + 38838</calc><calc symbol='CR1'>Cal1 - 11359606e-12*CBT^4 + 17341542e-9*CBT^3 - 5729059e-6*CBT^2 + 345511e-3*CBT - 4957</calc><calc symbol='WD'>1059.5e-6*CBT^2 - 1033.9e-3*CBT + 1370.4</calc></mode><mode id='Glass Thin 23&#x00B0;C'><var id='Cover bottom thickness' symbol='CBT' unit='&#x00B5;m' min='130' max='210' default='170'/><calc symbol='CR0'>Cal0 - 905455796e-12*CBT^4 + 662348212e-9*CBT^3 - 178102295e-6*CBT^2 + 21129542e-3*CBT - 942737</calc><calc symbol='CR1'>Cal1 + 24028955e-15*CBT^5 + 260876589e-12*CBT^4 - 229321295e-9*CBT^3 + 68903597e-6*CBT^2 - 9138458e-3*CBT + 467581</calc><calc symbol='WD'>12236850.26 + 11766.11462*CBT + 83.300329511*CBT^1.5 + 0.19835205355*CBT^2.5 - 12229113.1*Exp(CBT/1000)</calc></mode></obj>"}
		};

		/// <summary>
		/// Stores the base through which ProcessCommand sends every answer.
		/// </summary>
		public MTBSimObjectiveControlCastorCommands(MTBSimBaseCan29 CSBase)
		{
			m_CSBase = CSBase;

			m_CmdNr = 0xa5;
		}

		/// <summary>
		/// This hook and the three below have empty bodies; being virtual, a derived class may
		/// override them.
		/// </summary>
		public virtual void LocksChanged(object locks)
		{
		}

		public virtual void Dispose()
		{
		}

		public virtual void InitFromXML(XmlNode node)
		{
		}

		public virtual void StartSimulation()
		{
		}


		/// <summary>
		/// Returns true whenever the command matches, whether or not the name is known, and false
		/// for anything else, in which case nothing is sent.
		/// </summary>
		public virtual bool ProcessCommand(Int16 DestAddr,
	Int16 SourceAddr, Int16 CmdClass, Int16 CmdNr, Int16 cmdSubNr,
	Int16 procID, byte[] dataBytes)
		{
			// Every answer from this method carries severity 0.
			Int16 Severity = 0;
			// Command number, sub number and class must all match; any other combination falls
			// through to the false return.
			if ((CmdNr == 0xa5) && (cmdSubNr == 16) && (CmdClass == 0x15))
			{

				// The requested object name is read from the request data starting at offset 0.
				string objName = MTBTool.ConvertCan29String(dataBytes, 0);

				string objData;

				if (m_ObjData.ContainsKey(objName))
				{
					objData = m_ObjData[objName];

					// Splits the XML into 253-character chunks and sends one answer per chunk in
					// order; for example a 600-character text yields chunks of 253, 253 and 94
					// characters.
					for (int i = 0; i < objData.Length; i += 253)
					{
						// Math.Min keeps the last chunk from reading past the end of the string.
						string objSegment = objData.Substring(i, Math.Min(253, objData.Length - i));

						// Full chunks go out as String and a shorter final chunk as String255, so
						// in the 600-character example the first two answers are String and the
						// third String255; a text whose length is an exact multiple of 253 sends
						// no String255 answer.
						m_CSBase.Can29Answer((objSegment.Length < 253) ? (Int16)MTBSimDataType.String255 : (Int16)MTBSimDataType.String,
							CmdNr, cmdSubNr, procID, Severity,
							new object[1] { MTBTool.ConvertCan29Data(objSegment) });
					}
				}
				else
				{
					// Unknown name: a single String255 answer whose only data is one zero byte.
					m_CSBase.Can29Answer((Int16)MTBSimDataType.String255,
							CmdNr, cmdSubNr, procID, Severity,
							new object[1] { (byte)0 });
				}
				// The request counts as handled in both branches, so success is reported either
				// way.
				return true;
			}
			else
				return false;
		}
	}
}
