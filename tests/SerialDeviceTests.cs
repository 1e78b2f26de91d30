/*
 * Tests that drive simulated serial devices through SimClient and check what they answer. Each
 * test opens a client on a port of its own, creates one device of the named type from optional XML
 * content, and sends requests with a message type and destination. It then reads answers in the
 * order they arrive: Next waits up to 5 s by default, and a 300 ms wait that returns null shows
 * the device stayed silent. Tests run one at a time because the assembly turns off parallel tests.
 */
using System;
using CZCANSRVLib;
using ZENLELIO.MTB.Simulation;
using Xunit;

namespace Tests
{
	/// <summary>
	/// One request and reply exchange per test, except where a test follows the device's state
	/// through several requests.
	/// </summary>
	public class SerialDeviceTests
	{
		/// <summary>
		/// Short aliases keep the InlineData rows readable; enum constants are allowed as attribute
		/// arguments.
		/// </summary>
		private const CZCom_MessageType Str = CZCom_MessageType.String_OK;
		private const CZCom_MessageType Mac = CZCom_MessageType.CzMsgMacHighLevel;
		private const CZCom_MessageType Hid = CZCom_MessageType.CZCom_MessageType_MicCanFormat;
		/// <summary>
		/// The XML declares a single filter channel, id 1, with the frequency bounds 70 and 160;
		/// the requests below name channel 1 or channel 3.
		/// </summary>
		private const string Mds = "<FilterChannels><FilterChannel><MDSChannelId>1</MDSChannelId><AOTFFrequencyMin>70</AOTFFrequencyMin><AOTFFrequencyMax>160</AOTFFrequencyMax></FilterChannel></FilterChannels>";

		// Each serial device answers its first request on the client's port, typed as it speaks.
		[Theory]
		[InlineData("MTBSimDeviceXCiteExacte", null, Str, 256, "vv\r", "2020\r")]
		[InlineData("MTBSimDeviceJulaboME", null, Str, 256, "version\r", "JULABO TOPTECH-SERIES ME VERSION 3.0 Sim\r\n")]
		[InlineData("MTBSimDeviceMDS", Mds, Str, 256, "L1F80.5\r", "l1F80.500P-0.0S0\n\r\0")]
		[InlineData("MTBSimDeviceSCD5", null, Str, 256, "X\n", "X 12.346 mm\r\n")]
		[InlineData("MTBSimDeviceTIRFAngularAdjust", null, Str, 256, "\x02V\x03", "\x02!24\x03")]
		[InlineData("MTBSimDeviceWieneckeSinskeMiniMot", null, Str, 256, "\x12" + "01[0VN]", "[0VN!NM-025]")]
		[InlineData("MTBSimDeviceYokogawaCSU", "<MaxDiskSpeed>4000</MaxDiskSpeed>", Str, 256, "MS_MAX,?\r", "4000:A\r")]
		[InlineData("MTBSimDeviceSutterLambdaDG", null, CZCom_MessageType.RAW, 0x100, "\x05", "\x05\r")]
		[InlineData("MTBSimDeviceASI_MS2000", null, Mac, 0x200, "WHO", ":A ASI-MS2000-XYBR-USB")]
		[InlineData("MTBSimDeviceMac", "<ControllerType>MAC5000</ControllerType>", Mac, 0x200, "VER", "Version no. : 8.400 MAC5000 Simulation\n")]
		[InlineData("MTBSimDeviceAuroxSD62", null, Hid, 256, "\0", "\0\x03\0\0")]
		[InlineData("MTBSimDeviceVivaTome2", null, Hid, 256, "\0", "\0\x04\x03\0")]
		[InlineData("MTBSimDeviceAuroxMD34", null, Hid, 256, "\0", "\0\x03\0\0")]
		[InlineData("MTBSimDevicePALMStage", null, CZCom_MessageType.czcom_MsgStringRequest, 0x100, "RR", "RR1,153,120M,1")]
		public void DeviceAnswersOnItsPort(string device, string xml, CZCom_MessageType type, int dest, string request, string answer)
		{
			// The using block disconnects the client port and disposes the device even when an
			// assertion fails.
			using (SimClient sim = new SimClient(device, xml))
			{
				// The string overload sends class, number and sub number 0 and encodes with code
				// page 28591, so each character from \x00 to \xff becomes exactly one byte, as in
				// "\x05" or "\0".
				sim.Send(type, dest, request);
				SimClient.Message msg = sim.Next();
				Assert.NotNull(msg);
				// The answer must carry the same message type as the request.
				Assert.Equal(type, msg.Type);
				Assert.Equal(answer, msg.Text);
			}
		}

		[Fact]
		public void UniblitzStartsAndAnswersNothing()
		{
			// The test passes only if the device is created and stays silent.
			using (SimClient sim = new SimClient("MTBSimDeviceUniblitz"))
			{
				sim.Send(Mac, 0x200, "VER");
				// The short wait proves that no answer comes without spending the full 5 s
				// default.
				Assert.Null(sim.Next(300));
			}
		}

		// Answers come in order, so an unanswered request is followed by the next one's answer.
		[Theory]
		[InlineData("MTBSimDevicePALMStage", null, CZCom_MessageType.czcom_MsgStringRequest, 0x100, "XYZ", "0STAT", "0STAT0,0,0")]
		[InlineData("MTBSimDeviceTIRFAngularAdjust", null, Str, 256, "\x02Z\x03", "\x02V\x03", "\x02!24\x03")]
		[InlineData("MTBSimDeviceMDS", Mds, Str, 256, "L3F80\r", "q\r", "QR2400000_SIM\n\r?\0")]
		[InlineData("MTBSimDeviceAuroxMD34", null, Hid, 256, "\x30", "\x12", "\x12\x0f")]
		public void UnknownRequestGetsNoAnswer(string device, string xml, CZCom_MessageType type, int dest, string unknown, string next, string answer)
		{
			using (SimClient sim = new SimClient(device, xml))
			{
				// The unknown request goes first, so if it were answered, that answer would be
				// taken instead of the expected one; for example, PALMStage "XYZ" followed by
				// "0STAT" must yield "0STAT0,0,0" first.
				sim.Send(type, dest, unknown);
				sim.Send(type, dest, next);
				Assert.Equal(answer, sim.Next().Text);
				// A late answer to the unknown request would show up here.
				Assert.Null(sim.Next(300));
			}
		}

		[Fact]
		public void SutterEchoesARepeatedByteOnce()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceSutterLambdaDG"))
			{
				// Three raw bytes go out but only two answers are read: "\x05\r" once for both
				// 0x05 bytes, then 0xf1 echoed back unchanged.
				sim.Send(CZCom_MessageType.RAW, 0x100, "\x05");
				sim.Send(CZCom_MessageType.RAW, 0x100, "\x05");
				sim.Send(CZCom_MessageType.RAW, 0x100, "\xf1");
				Assert.Equal("\x05\r", sim.Next().Text);
				Assert.Equal("\xf1", sim.Next().Text);
			}
		}

		[Fact]
		public void UnknownYokogawaCommandAnswersN()
		{
			// Unlike the devices in UnknownRequestGetsNoAnswer, this one answers an unknown
			// command instead of staying silent.
			using (SimClient sim = new SimClient("MTBSimDeviceYokogawaCSU", "<MaxDiskSpeed>5000</MaxDiskSpeed>"))
			{
				sim.Send(Str, 256, "XYZ,?\r");
				Assert.Equal(":N\r", sim.Next().Text);
			}
		}

		[Fact]
		public void PalmStageRefusesReferencingBeforeInit()
		{
			using (SimClient sim = new SimClient("MTBSimDevicePALMStage"))
			{
				sim.Send(CZCom_MessageType.czcom_MsgStringRequest, 0x100, "0REF");
				// The error text ends with the refused command in parentheses.
				Assert.Equal("0ERR7: Command not allowed - system not initialized(0REF)", sim.Next().Text);
				sim.Send(CZCom_MessageType.czcom_MsgStringRequest, 0x100, "0INIT#1,2");
				// Both INIT parameters, 1 and 2, reappear in the status answer.
				Assert.Equal("0STAT1,2,0", sim.Next().Text);
			}
		}

		[Fact]
		public void XCiteRefusesIntensityAbove100()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceXCiteExacte"))
			{
				// 101 is refused with "e\r"; 37 is accepted with a bare "\r".
				sim.Send(Str, 256, "d101\r");
				Assert.Equal("e\r", sim.Next().Text);
				sim.Send(Str, 256, "d37\r");
				Assert.Equal("\r", sim.Next().Text);
				sim.Send(Str, 256, "dd\r");
				// The intensity is read back as three digits, so 37 comes back as "037".
				Assert.Equal("037\r", sim.Next().Text);
			}
		}

		[Fact]
		public void TirfRefusesAngleOutOfRangeAndMovesWithinIt()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceTIRFAngularAdjust"))
			{
				sim.Send(Str, 256, "\x02Ga5.0\x03");
				// An angle of 5.0 is refused and 2.0 is accepted with the position 5244.
				Assert.Equal("\x02?PAngle\x03", sim.Next().Text);
				sim.Send(Str, 256, "\x02Ga2.0\x03");
				Assert.Equal("\x02!5244\x03", sim.Next().Text);
				sim.Send(Str, 256, "\x02P\x03");
				// Only the start of the position answer is fixed, so the rest is not compared.
				Assert.StartsWith("\x02!5244 5244 ", sim.Next().Text);
			}
		}

		[Fact]
		public void MiniMotReportsAnUnknownCommandInItsClass()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceWieneckeSinskeMiniMot"))
			{
				// The "\x12" prefix and a two-digit channel precede the bracketed datagram; this
				// test uses channel 02.
				sim.Send(Str, 256, "\x12" + "02[0XX]");
				Assert.Equal("[0XX?0003]", sim.Next().Text);
				// the channel is kept for a datagram without one
				sim.Send(Str, 256, "[0ST]");
				// The error code 0003 from the previous answer reappears in this status answer.
				Assert.Equal("[0ST?00030000]", sim.Next().Text);
			}
		}

		// An index search started while a polled move runs is answered busy once.
		[Fact]
		public void MiniMotAnswersAnIndexSearchDuringAMoveBusyOnce()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceWieneckeSinskeMiniMot"))
			{
				sim.Send(Str, 256, "\x12" + "01[0pe]");
				Assert.Equal("[0pe!]", sim.Next().Text);
				// 5 steps a millisecond: the move runs for a minute
				sim.Send(Str, 256, "[1VP0001]");
				Assert.Equal("[1VP!]", sim.Next().Text);
				sim.Send(Str, 256, "[1FA00050000]");
				// ">" instead of "!" marks a move that has started and is still running.
				Assert.Equal("[1FA>]", sim.Next().Text);
				sim.Send(Str, 256, "[1GX]");
				// GX arrives while the move runs and gets the busy answer 0014.
				Assert.Equal("[1GX?0014]", sim.Next().Text);
				sim.Send(Str, 256, "[1BR]");
				// The next command is acknowledged normally.
				Assert.Equal("[1BR!]", sim.Next().Text);
			}
		}

		[Fact]
		public void VivaTome2AnswersItsPowerStateUntilSwitchedOn()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceVivaTome2"))
			{
				sim.Send(Hid, 256, "\x14");
				// Before the switch-on command, the state query answers \x7f; afterwards it
				// answers \x01.
				Assert.Equal("\x14\x7f", sim.Next().Text);
				sim.Send(Hid, 256, "\x21\x0f");
				Assert.Equal("\x21\x0f", sim.Next().Text);
				sim.Send(Hid, 256, "\x14");
				Assert.Equal("\x14\x01", sim.Next().Text);
			}
		}

		[Fact]
		public void Ms2000SwitchesTheServoWithMotorControl()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceASI_MS2000"))
			{
				// Minus runs first, then plus, so each pass checks the switch in both directions.
				foreach (string sign in new string[] { "-", "+" })
				{
					sim.Send(Mac, 0x200, "MC X" + sign);
					Assert.Equal(":A", sim.Next().Text);
					sim.Send(CZCom_MessageType.CzMsgMacLowLevel, 0x200, "\x18\x7e\x01\x3a");
					// The two answers differ only in bit 0x02: \x08 after minus and \x0a after
					// plus.
					Assert.Equal(sign == "+" ? "\x0a" : "\x08", sim.Next().Text);
				}
			}
		}
	}

	/// <summary>
	/// Tests that wait on device timing or add components by hand.
	/// </summary>
	public class SerialSlowDeviceTests
	{
		/// <summary>
		/// The byte strings below are sent as written, one byte per character.
		/// </summary>
		private const CZCom_MessageType Low = CZCom_MessageType.CzMsgMacLowLevel;

		// The lamp turns ready 20 s after start, even when the iris moved meanwhile.
		[Fact]
		public void XCiteLampTurnsReadyAfterAnIntensityChange()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceXCiteExacte"))
			{
				sim.Send(CZCom_MessageType.String_OK, 256, "i2\r");
				Assert.Equal("\r", sim.Next().Text);
				// The 40 s limit is twice the 20 s the lamp needs to become ready.
				DateTime end = DateTime.Now.AddSeconds(40);
				int status = 0;
				// The loop stops once bit 0x10 is set or the time limit passes; each round spends
				// about 500 ms in the silence check.
				while ((status & 0x10) == 0 && DateTime.Now < end)
				{
					// the lamp sends nothing by itself
					Assert.Null(sim.Next(500));
					sim.Send(CZCom_MessageType.String_OK, 256, "uu\r");
					// int.Parse throws if the status is not a decimal number after the trailing \r
					// is cut off.
					status = int.Parse(sim.Next().Text.TrimEnd('\r'));
				}
				Assert.Equal(0x10, status & 0x10);
			}
		}

		[Fact]
		public void MacInterfaceModuleAnswersDateVersionAndId()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceMac"))
			{
				sim.Send(Low, 0x200, "\x00i\x06\x3a");
				Assert.Equal("0\x01\x1b\x0ax\x00", sim.Next().Text);
				sim.Send(Low, 0x200, "\x00i\x06\x3a");
				// The same request sent a second time gets six zero bytes instead of the first
				// answer.
				Assert.Equal("\0\0\0\0\0\0", sim.Next().Text);
				// This overload sends class 32, number 0x54 and sub number 2 with no data bytes.
				sim.Send(CZCom_MessageType.czComType_MAC6000_Command, 0x200, 32, 0x54, 2);
				SimClient.Message date = sim.Next();
				// The reply comes back with bit 0x80 added to the class, so 32 becomes 160.
				Assert.Equal(32 | 0x80, date.Class);
				Assert.Equal("\x1b\x01\xda\x07", date.Text);
			}
		}

		// A host adds the stage axes; '?' right after 'G' must see the move.
		[Fact]
		public void MacStageAxisIsBusyRightAfterGo()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceMac"))
			{
				MTBSimDeviceMac mac = (MTBSimDeviceMac)sim.Device;
				// The axis must be added before Init, and both must happen before the first
				// request.
				mac.AddComponent(new MTBSimStageAxisMac(mac, 1));
				mac.Init();
				sim.Send(Low, 0x200, "\x01T\x03\xa0\x86\x01\x3a");
				sim.Send(Low, 0x200, "\x01G\x3a");
				sim.Send(Low, 0x200, "\x01?\x3a");
				// The first message read is the answer to "?", so the T and G requests send
				// nothing back.
				Assert.Equal("B", sim.Next().Text);
				sim.Send(Low, 0x200, "\x01" + "B\x3a");
				sim.Send(Low, 0x200, "\x01?\x3a");
				// After the B command, the same query answers "b" instead of "B".
				Assert.Equal("b", sim.Next().Text);
			}
		}
	}
}
