/*
 * Simulates a lamp unit that answers text commands routed in through ProcessCommand, where
 * upper-case codes change state and lower-case codes report it through CSBase.Can11Answer with the
 * caller's procID. ProcessCommand returns false for any code it does not handle. Mode changes pass
 * through SetLampMode, which recomputes the voltage. Changes are flagged by OR-ing bits into the
 * shared CSBase.SbLampChangeBits.
 */
using System;
using System.Xml;

namespace ZENLELIO.MTB.Simulation
{
	public class MTBSimPlanVertLamp : IMTBSimCan11Component
	{
		#region *** attributes ***

		private MTBSimBaseCan11 CSBase;
		/// <summary>
		/// m_OldVoltage keeps the last voltage accepted by CV1, so SetLampMode can restore it once
		/// K3200 or standby ends; m_ActVoltage is the value Cv1 reports.
		/// </summary>
		byte m_ActVoltage, m_OldVoltage;
		bool m_Remote;
		bool m_K3200;
		bool m_K3200Filter;
		bool m_Standby;
		byte m_LightManagerMode;
		bool m_LampControllerEnabled;

		#endregion

		#region *** standard methods ***

		#region constructor
		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="CSBase">Base Reference</param>
		public MTBSimPlanVertLamp(MTBSimBaseCan11 CSBase)
		{
			this.CSBase = CSBase;
			// Starts at 50 V under remote control, with standby, K3200 and the filter off and
			// light manager mode 1.
			m_OldVoltage = m_ActVoltage = 50;
			m_Remote = true;
			m_K3200 = false;
			m_K3200Filter = false;
			m_Standby = false;
			m_LightManagerMode = 1;
			m_LampControllerEnabled = true;
		}
		#endregion

		#region Dispose
		public void Dispose()
		{
		}
		#endregion

		#region InitFromXML
		public void InitFromXML(XmlNode node)
		{
		}
		#endregion

		#region ProcessCommand
		public bool ProcessCommand(string cmd, string param, Int16 procID)
		{
			if (cmd == "CV1")                           // Voltage in V
			{
				// A voltage command first leaves standby and K3200, setting both change bits, so
				// that the new value can take effect.
				if (m_Standby)
				{
					m_Standby = false;
					CSBase.SbLampChangeBits |= 0x03;
				}

				if (m_K3200)
				{
					m_K3200 = false;
					CSBase.SbLampChangeBits |= 0x03;
				}

				// While the K3200 filter is on, the parsed value is discarded; Byte.Parse throws
				// on text outside 0 to 255.
				if (m_Remote && !m_Standby && !m_K3200 && !m_K3200Filter)
				{
					m_OldVoltage = m_ActVoltage = Byte.Parse(param);
					CSBase.SbLampChangeBits |= 1;
				}

				return true;
			}
			else if (cmd == "Cv1")      // get Voltage V 
			{
				CSBase.Can11Answer(m_ActVoltage.ToString(), procID);
				return true;
			}

			else if (cmd == "CT6")
			{// enable/disable remote control
				return true;
			}
			else if (cmd == "CT7")
			{// set K3200
				// Any parameter other than "0", including an empty one, counts as on.
				m_K3200 = (param != "0");
				SetLampMode();
				return true;
			}
			else if (cmd == "CT8")
			{// set standby mode
				m_Standby = (param != "0");
				SetLampMode();
				return true;
			}
			else if (cmd == "CT9")
			{// set K3200 filter
				m_K3200Filter = (param != "0");
				SetLampMode();
				return true;
			}
			else if (cmd == "CT10")
			{// set standby, K3200 and K3200 filter
				// Bit 0x01 is standby, 0x04 is K3200 and 0x08 is the filter; bit 0x02 is ignored
				// here. For example, "9" sets standby and the filter and clears K3200.
				int val = Int32.Parse(param);
				m_Standby = (val & 0x01) != 0;
				m_K3200 = (val & 0x04) != 0;
				m_K3200Filter = (val & 0x08) != 0;
				SetLampMode();
				return true;
			}
			else if (cmd == "CT12")
			{// set light manager mode
				m_LightManagerMode = Byte.Parse(param);
				return true;
			}
			else if (cmd == "CT13")
			{// enable lamp controller
				m_LampControllerEnabled = (param != "0");
				return true;
			}
			else if (cmd == "Ct6")
			{// get remote control
				CSBase.Can11Answer(m_Remote ? "1" : "0", procID);
				return true;
			}
			else if (cmd == "Ct7")
			{// get K3200
				CSBase.Can11Answer(m_K3200 ? "1" : "0", procID);
				return true;
			}
			else if (cmd == "Ct8")
			{// get stand by
				CSBase.Can11Answer(m_Standby ? "1" : "0", procID);
				return true;
			}
			else if (cmd == "Ct9")
			{// get K3200 filter on/off
				CSBase.Can11Answer(m_K3200Filter ? "1" : "0", procID);
				return true;
			}
			else if (cmd == "Ct10")
			{// get complete status info
				// Uses the same bit layout as CT10, with remote at 2. For example, standby plus
				// the filter under remote gives 1+2+8 = 11.
				int val = (m_Standby ? 1 : 0) + (m_Remote ? 2 : 0)
						+ (m_K3200 ? 4 : 0) + (m_K3200Filter ? 8 : 0);
				CSBase.Can11Answer(val.ToString(), procID);
				return true;
			}
			else if (cmd == "Ct12")
			{// get light manager mode
				CSBase.Can11Answer(m_LightManagerMode.ToString(), procID);
				return true;
			}
			else if (cmd == "Ct13")
			{// get lamp controller enabled state
				CSBase.Can11Answer(m_LampControllerEnabled ? "1" : "0", procID);
				return true;
			}
			else
				return false;
		}
		#endregion

		#region SetLampMode
		/// <summary>
		/// K3200 or the filter forces 215, otherwise standby gives 0, otherwise the voltage is
		/// restored. For example, CV1 "120" followed by CT8 "1" gives 0, and then CT8 "0" gives 120
		/// again.
		/// </summary>
		private void SetLampMode()
		{
			// Bit 0x02 is raised on every call, while 0x01 is raised only when the voltage is
			// recomputed under remote control.
			CSBase.SbLampChangeBits |= 0x02;

			if (m_Remote)
			{
				if (m_K3200 || m_K3200Filter)
				{
					m_ActVoltage = 215;
				}
				else if (m_Standby)
				{
					m_ActVoltage = 0;
				}
				else
				{
					m_ActVoltage = m_OldVoltage;
				}
				CSBase.SbLampChangeBits |= 0x01;
			}
		}
		#endregion

		#endregion
	}
}
