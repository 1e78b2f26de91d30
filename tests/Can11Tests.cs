/*
 * Tests that CAN11 device simulations answer text requests on their own address: BIOS versions,
 * FluoArc levels, lamp modes, parameter blocks, the ApoTome motors and macro, and focus and MCU28
 * axes. Ask sends a request and returns the next message after checking its type and source; Tell
 * sends without reading; AskUntil polls Ask for moves that take time. Because Ask reads whatever
 * comes next, an answer to a Tell would be taken by the following Ask.
 */
using System;
using CZCANSRVLib;
using Xunit;

namespace Tests
{
	public class Can11Tests
	{
		// focus status bit 0x0100 (high Sb byte), phase 0x0002 (low Sb byte)
		private const string ApoTomeXml = "<Focus><TypMovementTime>0.001</TypMovementTime><SbStatusBitMask>0100</SbStatusBitMask></Focus>"
			+ "<Phase><TypMovementTime>0.001</TypMovementTime><SbStatusBitMask>0002</SbStatusBitMask></Phase>";

		internal static string Ask(SimClient sim, int address, string request)
		{
			sim.Send(CZCom_MessageType.CAN11, address, request);
			SimClient.Message answer = sim.Next();
			Assert.NotNull(answer);
			Assert.Equal(CZCom_MessageType.CAN11, answer.Type);
			Assert.Equal(address, answer.Src);
			return answer.Text;
		}

		// asks again until a move has brought the expected answer
		internal static void AskUntil(SimClient sim, int address, string request, string expected)
		{
			// Ten second deadline; on timeout the loop stops and the Assert reports the last
			// answer seen.
			DateTime end = DateTime.Now.AddSeconds(10);
			string answer;
			while ((answer = Ask(sim, address, request)) != expected && DateTime.Now < end)
			{
			}
			Assert.Equal(expected, answer);
		}

		internal static void Tell(SimClient sim, int address, string request)
		{
			sim.Send(CZCom_MessageType.CAN11, address, request);
		}

		[Theory]
		[InlineData("MTBSimDeviceFluoArc", 1, "PAFA_S1_10")]
		[InlineData("MTBSimDeviceApoTome", 4, "PDAT_S1_17")]
		[InlineData("MTBSimDeviceAxioplan2", 8, "PHSF_S1_14")]
		[InlineData("MTBSimDeviceAxioplan2FocusNode", 6, "PFMF_S1.19")]
		[InlineData("MTBSimDeviceAxioskop2", 8, "PHAX_S1_06")]
		[InlineData("MTBSimDeviceAxiovert200", 8, "PHAV_S1_17")]
		[InlineData("MTBSimDeviceAxiovert200FocusNode", 6, "PFZM_S2.04")]
		[InlineData("MTBSimDeviceAxiovert200TubeShutter", 26, "PZVS_S1_00")]
		[InlineData("MTBSimDeviceExtCanShutter", 19, "PSES_S1_04")]
		[InlineData("MTBSimDeviceMCU28", 14, "PNMC_S2.08")]
		public void DeviceAnswersItsBiosVersion(string type, int address, string version)
		{
			// Only the ApoTome is given the XML of its focus and phase motors; the other devices
			// get none.
			using (SimClient sim = new SimClient(type, type == "MTBSimDeviceApoTome" ? ApoTomeXml : null))
			{
				Assert.Equal(version, Ask(sim, address, "Tv"));
			}
		}

		[Fact]
		public void OnlyCan11MessagesToTheOwnAddressAreAnswered()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceFluoArc"))
			{
				// Neither the request to address 2 nor the CAN29 message carrying 'T','v' to
				// address 1 is answered: Ask first sees the Tv1 answer PABS_S1_05, and nothing
				// follows.
				Tell(sim, 2, "Tv");
				sim.Send(CZCom_MessageType.CAN29, 1, 0, 0, 0, (byte)'T', (byte)'v');
				Assert.Equal("PABS_S1_05", Ask(sim, 1, "Tv1"));
				Assert.Null(sim.Next(300));
			}
		}

		[Fact]
		public void FluoArcSwitchesLevelsAndIgnoresIntensitiesOutOfRange()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceFluoArc"))
			{
				Assert.Equal("PA01", Ask(sim, 1, "Sb2"));
				Assert.Equal("PA00", Ask(sim, 1, "Sb2"));
				// CT20,2 sets level 2: intensity 50, and Sb2 and Sb3 report the change.
				Tell(sim, 1, "CT20,2");
				Assert.Equal("PA50", Ask(sim, 1, "Cv1"));
				Assert.Equal("PA01", Ask(sim, 1, "Sb2"));
				Assert.Equal("PA01", Ask(sim, 1, "Sb3"));

				// 150 and 19 are not taken: the intensity stays 50 and Sb2 stays 0; both lie
				// outside 20 to 100, the values Cv2 and Cv3 answer.
				Tell(sim, 1, "CV1,150");
				Tell(sim, 1, "CV1,19");
				Assert.Equal("PA50", Ask(sim, 1, "Cv1"));
				Assert.Equal("PA00", Ask(sim, 1, "Sb2"));
				Tell(sim, 1, "CV1,100");
				Assert.Equal("PA100", Ask(sim, 1, "Cv3"));
				Assert.Equal("PA20", Ask(sim, 1, "Cv2"));
			}
		}

		[Fact]
		public void Axiovert200LampKeepsItsVoltageThroughStandbyAndK3200()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceAxiovert200"))
			{
				Tell(sim, 8, "CV1,120");
				Assert.Equal("PH120", Ask(sim, 8, "Cv1"));
				// the lamp change bits are cleared by their read
				Assert.Equal("PH1", Ask(sim, 8, "Sb9"));
				Assert.Equal("PH0", Ask(sim, 8, "Sb9"));

				// CT8,1 reads 0 and sets Sb9 to 3; CT7,1 then reads 215, yet a CV1 set while it is
				// on is kept: Ct10 answers 2 and Cv1 100.
				Tell(sim, 8, "CT8,1");
				Assert.Equal("PH0", Ask(sim, 8, "Cv1"));
				Assert.Equal("PH3", Ask(sim, 8, "Sb9"));
				Tell(sim, 8, "CT7,1");
				Assert.Equal("PH215", Ask(sim, 8, "Cv1"));
				Tell(sim, 8, "CV1,100");
				Assert.Equal("PH2", Ask(sim, 8, "Ct10"));
				Assert.Equal("PH100", Ask(sim, 8, "Cv1"));
				// With CT9 on, Cv1 answers 215 and CV1,80 is not kept: after CT9,0 it is 100
				// again.
				Tell(sim, 8, "CT9,1");
				Tell(sim, 8, "CV1,80");
				Assert.Equal("PH215", Ask(sim, 8, "Cv1"));
				Tell(sim, 8, "CT9,0");
				Assert.Equal("PH100", Ask(sim, 8, "Cv1"));
			}
		}

		[Fact]
		public void ParameterBlocksAreReadAndWrittenInTheirFormat()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceAxioplan2"))
			{
				// AX0,0 and AX1,6 put the cursor on parameter 6, which the Axioplan2 answers in
				// decimal as 255.
				Tell(sim, 8, "AX0,0");
				Tell(sim, 8, "AX1,6");
				Assert.Equal("PH255", Ask(sim, 8, "Ax"));
				// the cursor has moved on to parameter 7, which the block does not hold
				Assert.Equal("PH0", Ask(sim, 8, "Ax"));
				// A write goes to the cursor, so it is set to 31 before AX17 and again before the
				// read that shows 17.
				Tell(sim, 8, "AX1,31");
				Tell(sim, 8, "AX17");
				Tell(sim, 8, "AX1,31");
				Assert.Equal("PH17", Ask(sim, 8, "Ax"));
			}
			using (SimClient sim = new SimClient("MTBSimDeviceAxiovert200"))
			{
				Tell(sim, 8, "AX0,64");
				Tell(sim, 8, "AX1,30");
				// The Axiovert200 block answers two hex digits: 00, and after writing 1F, 1F.
				Assert.Equal("PH00", Ask(sim, 8, "Ax"));
				Tell(sim, 8, "AX1,30");
				Tell(sim, 8, "AX1F");
				Tell(sim, 8, "AX1,30");
				Assert.Equal("PH1F", Ask(sim, 8, "Ax"));
			}
		}

		[Fact]
		public void ApoTomeMotorsMoveAndReportTheirStatusBits()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceApoTome", ApoTomeXml))
			{
				Assert.Equal("PD4095", Ask(sim, 4, "Cw3"));
				Assert.Equal("PD4096", Ask(sim, 4, "Cs1,2"));
				// CS16 moves the focus motor and CS1 the phase motor, as the change bits below
				// show.
				Tell(sim, 4, "CS16,5");
				Tell(sim, 4, "CS1,300");
				AskUntil(sim, 4, "Cs16,1", "PD5");
				AskUntil(sim, 4, "Cs1,1", "PD300");
				AskUntil(sim, 4, "Sb5", "PD0");
				// Sb4 and Sb3 clear only their own byte of the change bits
				Assert.Equal("PD1", Ask(sim, 4, "Sb4"));
				Assert.Equal("PD2", Ask(sim, 4, "Sb3"));
				Assert.Equal("PD0", Ask(sim, 4, "Sb6"));

				// a target beyond the range is clamped, 0 keeps the position
				Tell(sim, 4, "CS16,1000");
				// The focus ends at 256 while the phase reaches 300 and 400, so the phase is not
				// held to 256.
				AskUntil(sim, 4, "Cs16,1", "PD256");
				AskUntil(sim, 4, "Sb5", "PD0");
				Assert.Equal("PD256", Ask(sim, 4, "Sb6"));
				Tell(sim, 4, "CS16,0");
				Tell(sim, 4, "CS1,400");
				AskUntil(sim, 4, "Cs1,1", "PD400");
				Assert.Equal("PD0", Ask(sim, 4, "Sb4"));
				Assert.Equal("PD256", Ask(sim, 4, "Cs16,1"));
			}
		}

		[Fact]
		public void ApoTomeMacroStepsThroughPhaseThenFocusValues()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceApoTome", ApoTomeXml))
			{
				Tell(sim, 4, "AY400000");
				Tell(sim, 4, "AY000009");
				Tell(sim, 4, "AY801013");
				Tell(sim, 4, "AG400000");
				Tell(sim, 4, "AG800004");
				Assert.Equal("PD2", Ask(sim, 4, "Ay2"));
				Assert.Equal("PD19", Ask(sim, 4, "Ay3,1"));
				Assert.Equal("PD-1", Ask(sim, 4, "Ay3,2"));
				Assert.Equal("PD0", Ask(sim, 4, "Ay4,2"));

				// Each XX answers 1 and runs the next step: phase 10 with focus 5, then phase 20,
				// after which Ay1 and Ag1 answer 0.
				Assert.Equal("PD1", Ask(sim, 4, "XX"));
				AskUntil(sim, 4, "Cs1,1", "PD10");
				AskUntil(sim, 4, "Cs16,1", "PD5");
				Assert.Equal("PD1", Ask(sim, 4, "Ay1"));
				Assert.Equal("PD1", Ask(sim, 4, "XX"));
				AskUntil(sim, 4, "Cs1,1", "PD20");
				Assert.Equal("PD0", Ask(sim, 4, "Ay1"));
				Assert.Equal("PD0", Ask(sim, 4, "Ag1"));
			}
		}

		[Fact]
		public void ApoTomeDirectPhaseMoveEndsWobbling()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceApoTome", ApoTomeXml))
			{
				// CW1,2 starts a wobble at speed 2, which the direct move CS1,10 ends: Cw1 reads
				// 0.
				Tell(sim, 4, "CW1,2");
				Assert.Equal("PD2", Ask(sim, 4, "Cw1"));
				Tell(sim, 4, "CS1,10");
				Assert.Equal("PD0", Ask(sim, 4, "Cw1"));
				AskUntil(sim, 4, "Cs1,1", "PD10");
				// a wobble from 10 ended by a move to 20: speed 0 then leaves the phase at 20
				Tell(sim, 4, "CW1,2");
				// The sleep lets the wobble run before the move to 20; the later 300 ms sleep
				// gives speed 0 time to show any change of the phase.
				System.Threading.Thread.Sleep(100);
				Tell(sim, 4, "CS1,20");
				AskUntil(sim, 4, "Cs1,1", "PD20");
				Tell(sim, 4, "CW1,0");
				System.Threading.Thread.Sleep(300);
				Assert.Equal("PD20", Ask(sim, 4, "Cs1,1"));
			}
		}

		[Fact]
		public void Axioplan2FocusNodeMovesItsFocusWithinTheLimits()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceAxioplan2FocusNode"))
			{
				// ZT sets the focus target; 7FFFFF, the largest positive 24-bit value, is clamped
				// to 03F7A0 (260000), after which Zm1 answers 2.
				Tell(sim, 6, "ZT001000");
				AskUntil(sim, 6, "Zp", "PF001000");
				Tell(sim, 6, "ZV2000");
				Tell(sim, 6, "ZT7FFFFF");
				AskUntil(sim, 6, "Zp", "PF03F7A0");
				AskUntil(sim, 6, "Zm1", "PF2");
			}
		}

		[Fact]
		public void Axiovert200FocusNodeAnswersTargetStopAndExactMove()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceAxiovert200FocusNode"))
			{
				// an exact move answers where it ended
				Tell(sim, 6, "ZV1");
				Assert.Equal("PF000100", Ask(sim, 6, "ZD000100"));
				Tell(sim, 6, "ZT010000");
				Assert.Equal("PF010000", Ask(sim, 6, "Zpt"));
				// ZSS stops the move to 010000 on its way, so Zts answers a position other than
				// the target, which Zp confirms.
				Tell(sim, 6, "ZSS");
				string stopped = Ask(sim, 6, "Zts");
				Assert.NotEqual("PF010000", stopped);
				Assert.Equal(stopped, Ask(sim, 6, "Zp"));
				Assert.Matches("^PF01[0-9A-F]{4}$", Ask(sim, 6, "Zws"));
			}
		}

		[Fact]
		public void MCU28AxesMoveAndAreClampedToTheirRange()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceMCU28"))
			{
				Tell(sim, 14, "XT001000");
				AskUntil(sim, 14, "Xp", "PN001000");
				Tell(sim, 14, "XV2000");
				Tell(sim, 14, "YV2000");
				// X is clamped from 7FFFFF to 03A980 (240000), and Y from 800000, the most
				// negative 24-bit value, to FCF2C0 (−200000).
				Tell(sim, 14, "XT7FFFFF");
				Tell(sim, 14, "YT800000");
				AskUntil(sim, 14, "Xp", "PN03A980");
				AskUntil(sim, 14, "Yp", "PNFCF2C0");
				AskUntil(sim, 14, "Xm1", "PN4");
				AskUntil(sim, 14, "Ym1", "PN2");
			}
		}

		[Fact]
		public void MCU28IndexSearchAnswersAfterItsMove()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceMCU28"))
			{
				Tell(sim, 14, "XV2000");
				Tell(sim, 14, "XT001388");
				AskUntil(sim, 14, "Xp", "PN001388");
				// From 001388 (5000) the index search answers PNi1X once its move is done, ending
				// at 001F40 (8000).
				Assert.Equal("PNi1X", Ask(sim, 14, "XGI+"));
				Assert.Equal("PN001F40", Ask(sim, 14, "Xp"));
			}
		}
	}
}
