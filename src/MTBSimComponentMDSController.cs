using System;
using System.Xml;
using System.Globalization;

namespace ZENLELIO.MTB.Simulation
{
	/// <summary>
	/// This class represents the Controller of the Multi-AOTF.
	/// </summary>
    internal class MTBSimComponentMDSController : IMTBSimComponent, IMTBSimStringComponent
	{
		#region Inner class to manage the lines

		/// <summary>
		/// A class to store the informations of each line.
		/// </summary>
		private class LineStatus
		{
			/// <summary>Max power in % of each line</summary>
			public static readonly double maxPower = 26;

			/// <summary>
			/// Channel numbers are 1-based; the constructor builds lines 1 to 8, and lookups by the
			/// number in a command compare against this field.
			/// </summary>
			public readonly int channelNumber;
			public double minFrequency;
			public double maxFrequency;
			public double frequency;
			public double power;
			public bool isOn;
			public bool isAvailable;

			public LineStatus(int ChannelNumber)
			{
				this.channelNumber = ChannelNumber;
				// Default tuning range, replaced per line by AOTFFrequencyMin/Max when the line is
				// listed in the XML configuration.
				this.minFrequency = 70.0;
				this.maxFrequency = 160.0;
				this.frequency = minFrequency;
				this.power = 0.0;
				isOn = false;
				// A line stays unavailable, and every L command addressed to it is rejected, until
				// InitFromXML finds it in the configuration.
				isAvailable = false;
			}
		}

        /// <summary>
        /// Static member: maxLineCount
        /// </summary>
        private static int maxLineCount = 8;

		#endregion

		private bool ExternalMode;
		private MTBSimDeviceMDS CSBase;
		private LineStatus[] Lines = new LineStatus[maxLineCount];

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="CSBase">Reference to the CS-Base</param>
		public MTBSimComponentMDSController(MTBSimDeviceMDS CSBase)
		{
			this.CSBase = CSBase;
			ExternalMode = true;
			// Index i holds channel i + 1, so Lines[0] is channel 1 and Lines[7] is channel 8.
			for (int i = 0; i < maxLineCount; ++i) { Lines[i] = new LineStatus(i + 1); }
		}

		/// <summary>
		/// Disposes the internal Components. (MTBSimComponent Method).
		/// </summary>
		public void Dispose()
		{
		}

		/// <summary>
		/// Initializes the component from the application configuration file (XML) (MTBSimComponent Method).
		/// </summary>
		/// <param name="node">The XML Node with the Device Informations.</param>
		public void InitFromXML(XmlNode node)
		{
            if (node == null)
            {
                return;
            }

			// Parse errors are swallowed per FilterChannel, so a malformed entry only skips that
			// channel; fields already assigned before the failure keep their new values.
			foreach (XmlNode nodeComponent in node.SelectNodes("FilterChannel"))
			{
				try
				{
					int msdId = int.Parse(nodeComponent["MDSChannelId"].InnerXml);

					LineStatus line = null;
					for (int i = 0; i < Lines.Length; ++i)
					{
						if (msdId == Lines[i].channelNumber)
						{
							line = Lines[i];
							break;
						}
					}
					if (line != null)
					{
						// Marked available before the min/max parse, so a channel whose
						// AOTFFrequencyMin fails to parse still ends up available with the default
						// range.
						line.isAvailable = true;
						line.minFrequency = double.Parse(nodeComponent["AOTFFrequencyMin"].InnerXml, CultureInfo.InvariantCulture);
						line.maxFrequency = double.Parse(nodeComponent["AOTFFrequencyMax"].InnerXml, CultureInfo.InvariantCulture);

						if (nodeComponent["Frequency"] != null)
						{
							// has frequency from xml cfg
							line.frequency = double.Parse(nodeComponent["Frequency"].InnerXml, CultureInfo.InvariantCulture);
						}
						else
						{
							// Without a Frequency element the line starts at the configured
							// minimum rather than the constructor default.
							line.frequency = line.minFrequency;
						}

						if (nodeComponent["Power"] != null)
						{
							// has power from xml cfg
							line.power = double.Parse(nodeComponent["Power"].InnerXml, CultureInfo.InvariantCulture);
						}
					}
				}
                catch (Exception)
                {
				}
			}
        }

		/// <summary>
		/// Processes the given command, uses the CSBase.RS232_Answer() method to send the answer (MTBSimStringComponent Method).
		/// CRLF gets added automatically.
		/// </summary>
		/// <param name="cmd">The commandstring, may be empty string.</param>
		/// <param name="procID">The ProcessID needed to determine the devices.</param>
		/// <returns><b>True</b> command processed; <b>False</b> command not known or not answered.</returns>
		public bool ProcessCommand(string cmd, short procID)
		{
            // An empty command (a bare line terminator) answers with the menu listing.
            if (cmd.Length == 0)
            {
                return ProcessMenuListCommand(procID);
            }

            switch (cmd[0])
            {
				case 'L': return ProcessChannelCommand(cmd, procID);
				case 'I':
				// Both 'I' and 'i' select the control-mode command; the other letters are
				// case-sensitive.
				case 'i': return ProcessControlModeCommand(cmd, procID);
				case 'S': return ProcessStatusCommand(procID);
				case 'q': return ProcessSerialNumberCommand(procID);
                default: return false;
            }
        }

		/// <summary>
		/// This function hasn't caused dispatching of the incoming CAN-Command.
		/// Answer like the MDS to the '-list' command. Short listing of all commands.
		/// </summary>
		/// <param name="procID">The ProcessID needed to determine the devices</param>
		/// <returns><b>True</b> command processed <b>False</b> command not known or not answered</returns>
		public bool ProcessMenuListCommand(short procID)
		{
			// Menu lines end with NUL then LF CR, and the block closes with '?' as a prompt.
			string answer = "\n\r\n\r";

			answer += "*************************************\0\n\r";
			answer += "* MDS_Simulation V1.00 // 05/11/10  *\0\n\r";
			answer += "*************************************\0\n\r";
			answer += "                                     \0\n\r";
			answer += "X --> Channel selection \0\n\r";
			answer += "F --> Frequency adj, ex: 89.25 \0\n\r";
			answer += "P --> Power adj, ex: 46 (0->63,Pmin->PMax) \0\n\r";
			answer += "D --> Power adj (dBm), ex: 17.45 \0\n\r";
			answer += "O --> Switch ON/OFF  (1/0) \0\n\r";
			answer += "L --> Fast channel control \0\n\r";
			answer += "      Full command: LxFfff.ffPppppDdd.ddOoE \0\n\r";
			answer += "      Each argument may be omitted, except 'Lx' \0\n\r";
			answer += "      -> Lx = channel selection (x=1->8) \0\n\r";
			answer += "      -> Ffff.ff = Frequency adj (ex: F89.25) \0\n\r";
			answer += "      -> Ppppp = Power adj (pppp = 0->1023) \0\n\r";
			answer += "      -> Ddd.dd = Power adj (dBm) (ex: D17.45) \0\n\r";
			answer += "      -> Oo = switch ON/OFF (o=1/0) \0\n\r";
			answer += "      -> E = immediate store \0\n\r";
			answer += "6/4 -> Frequency Up/Down \0\n\r";
			answer += "8/2 -> Power Up/Down \0\n\r";
			answer += "S --> Status \0\n\r";
			answer += "I --> IMode (0: int - 1: ext) \0\n\r";
			answer += "V --> VMode (0: 5V - 1: 10V) \0\n\r";
			answer += "E --> Store \0\n\r";
			answer += "Q --> Query Product ID \0\n\r";
			answer += "M --> HARD RESET!!!! \0\n\r";
			answer += "?";

			CSBase.StringAnswer(answer, procID);
			return true;
		}

		public bool ProcessSerialNumberCommand(short procID)
		{
			string answer = "QR2400000_SIM";
			answer += "\n\r?";
			CSBase.StringAnswer(answer, procID);
			return true;
		}

		/// <summary>
		/// Processes the Status command
		/// </summary>
		/// <param name="procID">The ProcessID needed to determine the devices</param>
		/// <returns>Always true</returns>
		public bool ProcessStatusCommand(short procID)
		{
			LineStatus line = null;
			string answer = "\n\r";

			for (int i = 0; i < Lines.Length; ++i)
			{
				line = Lines[i];

				// status line: "l1 F70.000 P-0.0 " or "l2 F71.234 P50.0 "
				string lineStatus
					= string.Format(CultureInfo.InvariantCulture,
					line.power == 0.0 ? "l{0:D} F{1,4:F3} P-0.0 " : "l{0:D} F{1,4:F3} P{2,2:F1} ",
					line.channelNumber, line.frequency, line.power
					);
				lineStatus += line.isOn ? "On" : "Off";
                lineStatus += "\0\n\r";
                answer += lineStatus;
            }
			answer += "?";
			CSBase.StringAnswer(answer, procID);
			return true;
		}

		/// <summary>
		/// Processes the commands sent to the single channels
		/// </summary>
		public bool ProcessChannelCommand(string cmd, short procID)
		{
			string param;
			// pos marks the last character of the value still to be parsed; each parsed field
			// moves it to just before its letter, so fields are read from the end of the string
			// backwards.
			int pos = cmd.Length - 1;	// to get last index of the command
			// Needs at least "Lx"; a channel digit is the single character at index 1, so only
			// channels 1 to 9 can be written.
			if (pos < 1) { return false; }

			// get line number
			LineStatus line = null;
			string strLine = cmd.Substring(1, 1);
			int line_no = 0;
			if (!int.TryParse(strLine, out line_no)) { return false; }
			for (int i = 0; i < Lines.Length; ++i)
			{
				if (line_no == Lines[i].channelNumber)
				{
					line = Lines[i];
					break;
				}
			}
			if (line == null) { return false; }
			if (!line.isAvailable) { return false; }

			// get each command value
			int f_pos = cmd.IndexOf('F');	// F
			int d_pos = cmd.IndexOf('D');	// D
			int p_pos = cmd.IndexOf('P');	// P
			int o_pos = cmd.IndexOf('O');	// O

			// switch ON/OFF
			if (o_pos > 0)
			{
				// The on/off digit must follow 'O'; the trailing character after it, such as 'E',
				// is ignored.
				if (o_pos >= pos) { return false; }
				int onoff = -1;
				if (!int.TryParse(cmd.Substring(o_pos + 1, 1), out onoff)) { return false; }
				switch (onoff)
				{
					case 0: line.isOn = false; break;
					case 1: line.isOn = true; break;
					default: return false;
				}
				pos = o_pos - 1;
			}

			// Power as double dBm
			if (d_pos > 0)
			{
				// The value runs from after 'D' up to pos, e.g. "L1D17.45O1": d_pos 3, pos 7,
				// param "17.45".
				if (d_pos >= pos) { return false; }
				param = cmd.Substring(d_pos + 1, pos - d_pos);
				double power = -1.0;
				if (!double.TryParse(param, NumberStyles.AllowLeadingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out power)) { return false; }
				if (power > LineStatus.maxPower) { power = LineStatus.maxPower; }
				else if (power < 0) { power = 0.0; }
				// Truncates to one decimal, e.g. 17.45 becomes 17.4; values are first clamped to
				// 0..26.
				line.power = ((int)(power * 10.0)) / 10.0;
				pos = d_pos - 1;
			}

			// Power as PWM 0-1023
			else if (p_pos > 0)
			{
				if (p_pos >= pos) { return false; }
				param = cmd.Substring(p_pos + 1, pos - p_pos);
				int powerPWM = -1;
				if (!int.TryParse(param, NumberStyles.AllowLeadingWhite, CultureInfo.InvariantCulture, out powerPWM)) { return false; }
				if (powerPWM > 1023) { powerPWM = 1023; }
				else if (powerPWM < 0) { powerPWM = 0; }
				// Scales 0..1023 onto 0..26, e.g. 512 gives 512 * 26 / 1023 ≈ 13.01.
				line.power = (powerPWM * LineStatus.maxPower) / 1023.0;
				pos = p_pos - 1;
			}

			// Frequency
			if (f_pos > 0)
			{
				if (f_pos >= pos) { return false; }
				param = cmd.Substring(f_pos + 1, pos - f_pos);
				double freq = -1.0;
				if (!double.TryParse(param, NumberStyles.AllowLeadingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out freq)) { return false; }
				// Frequency is clamped to the line's configured range rather than rejected.
				if (freq > line.maxFrequency) { freq = line.maxFrequency; }
				else if (freq < line.minFrequency) { freq = line.minFrequency; }
				line.frequency = freq;
				pos = f_pos - 1;
			}
			// Reply echoes the resulting state of the line, including fields the command left
			// unchanged; S is 1 when on.
			string answer = string.Format(CultureInfo.InvariantCulture, line.power == 0.0 ? "l{0:D}F{1,4:F3}P-0.0S{3:D}" : "l{0:D}F{1,4:F3}P{2,2:F1}S{3:D}", line.channelNumber, line.frequency, line.power, line.isOn ? 1 : 0) + "\n\r";
			CSBase.StringAnswer(answer, procID);
			return true;
		}

		/// <summary>
		/// Switches external/interna controle mode
		/// </summary>
		/// <seealso cref="ExternalMode"/>
		public bool ProcessControlModeCommand(string cmd, short procID)
		{
			// Only the digit at index 1 is read; anything after it is ignored.
			if (cmd.Length < 2) { return false; }
			int mode = -1;
			if (!int.TryParse(cmd.Substring(1, 1), out mode)) { return false; }
			switch (mode)
			{
				case 0: ExternalMode = false; break;
				case 1: ExternalMode = true; break;
				default: return false;
			}
			string answerMode
				= string.Format(CultureInfo.InvariantCulture, "IMode Ext/Int (1/0)> {0:D}", ExternalMode ? 1 : 0);
			string answer
				= "\n\r" + answerMode + "\n\0\r\0\n\r?";
			CSBase.StringAnswer(answer, procID);
			return true;
		}
	}
}
