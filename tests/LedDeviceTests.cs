/*
 * Checks the simulated LED devices and the Lyra by sending CAN29 frames through SimClient and
 * reading the following message with Next, so each step depends on the device answering in the
 * order the requests were sent. Reads go out as class 24 and come back as class 8; sets go out as
 * class 25 and come back as class 9; events arrive as class 7. Each test keeps its state in one
 * SimClient, which lets it lock a mode, check the refusals and release the lock again. The Theory
 * cases run the same steps on different addresses and command numbers.
 */
using CZCANSRVLib;
using Xunit;

namespace Tests
{
	public class LedDeviceTests
	{
		private const CZCom_MessageType CAN29 = CZCom_MessageType.CAN29;

		// The Aquarius variants differ by address and BIOS name: status word 1 (operational).
		[Theory]
		[InlineData("MTBSimDeviceAquarius", 0x50, "FLLED")]
		[InlineData("MTBSimDeviceAquariusPollux", 0x50, "AMP_Colibri")]
		[InlineData("MTBSimDeviceAquariusCastor", 0x51, "CAS_Colibri")]
		[InlineData("MTBSimDeviceAquarius2Castor", 0x57, "CAS_Colibri")]
		public void AquariusAnswersBiosAndStatusWord(string type, int address, string applName)
		{
			using (SimClient sim = new SimClient(type))
			{
				// Class 24, number 2, sub 9 reads the BIOS application name, which the answer's
				// Text holds.
				sim.Send(CAN29, address, 24, 2, 9);
				Assert.Equal(applName, sim.Next().Text);

				sim.Send(CAN29, address, 24, 178, 65, 0);
				SimClient.Message answer = sim.Next();
				Assert.Equal(address, answer.Src);
				Assert.Equal(8, answer.Class);
				Assert.Equal(SimClient.Bytes((byte)0, 1u), answer.Data);
			}
		}

		[Fact]
		public void AlbireoAnswersBiosAndSetsItsMode()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceAlbireo"))
			{
				sim.Send(CAN29, 0x50, 24, 2, 9);
				Assert.Equal("ALB_Control Sim", sim.Next().Text);

				sim.Send(CAN29, 0x50, 25, 178, 64, 0, 2);
				SimClient.Message answer = sim.Next();
				Assert.Equal(9, answer.Class);
				// The set is answered as class 9 with the requested mode echoed, and the read that
				// follows returns the same bytes.
				Assert.Equal(new byte[] { 0, 2 }, answer.Data);

				sim.Send(CAN29, 0x50, 24, 178, 64, 0);
				Assert.Equal(new byte[] { 0, 2 }, sim.Next().Data);
			}
		}

		[Fact]
		public void LedArrayAnswersBiosAndBothStatusWords()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceLEDArray"))
			{
				sim.Send(CAN29, 89, 24, 2, 9);
				Assert.Equal("App_LED_Control Sim", sim.Next().Text);

				sim.Send(CAN29, 89, 24, 180, 65, 0);
				SimClient.Message answer = sim.Next();
				Assert.Equal(180, answer.Nr);
				Assert.Equal(SimClient.Bytes((byte)0, 0x2081u), answer.Data);

				sim.Send(CAN29, 89, 24, 180, 65, 1);
				Assert.Equal(SimClient.Bytes((byte)1, 0x10081u), sim.Next().Data);
			}
		}

		[Fact]
		public void LyraAnswersBiosAxesAndChangers()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceLyra"))
			{
				sim.Send(CAN29, 56, 24, 2, 9);
				Assert.Equal("LyraControl Sim", sim.Next().Text);

				// axes 1..4 (z, x, y, phi): Initialized, MotorPowerOn, DriverEnabled, TriggerEnabled
				for (byte axis = 1; axis <= 4; axis++)
				{
					sim.Send(CAN29, 56, 24, 95, 1, axis);
					Assert.Equal(SimClient.Bytes(axis, 0x00403008u, (short)0), sim.Next().Data);
				}
				// changers 5 and 6, two positions each
				for (byte changer = 5; changer <= 6; changer++)
				{
					sim.Send(CAN29, 56, 24, 0x50, 8, changer);
					Assert.Equal(SimClient.Bytes(changer, (short)2), sim.Next().Data);
				}
			}
		}

		// The external shutter moves only in mode 4; entering mode 4 passes through mode 0.
		[Fact]
		public void AquariusExternalShutterNeedsMode4()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceAquarius"))
			{
				sim.Send(CAN29, 0x50, 25, 178, 112, 0, 0);
				// In the default mode the shutter set is refused: the answer keeps the old value 1
				// and adds error 39.
				Assert.Equal(SimClient.Bytes((byte)0, (byte)1, (short)39), sim.Next().Data);

				sim.Send(CAN29, 0x50, 25, 178, 64, 0, 4);
				Assert.Equal(new byte[] { 0, 4 }, sim.Next().Data);

				sim.Send(CAN29, 0x50, 25, 178, 112, 0, 0);
				Assert.Equal(new byte[] { 0, 0 }, sim.Next().Data);
			}
		}

		// Lock bit 0x200 guards the mode: 64 needs it free (error 20), 192 needs it held (error 35);
		// the status word shows the lock as bit 6.
		[Theory]
		[InlineData("MTBSimDeviceAquarius", 0x50, 178, 0x41u)]
		[InlineData("MTBSimDeviceAlbireo", 0x50, 178, 0x41u)]
		[InlineData("MTBSimDeviceLEDArray", 89, 180, 0x20C1u)]
		public void ModeLockRules(string type, int address, int cmdNr, uint lockedStatus)
		{
			using (SimClient sim = new SimClient(type))
			{
				sim.Send(CAN29, address, 25, cmdNr, 192, 0, 2);
				Assert.Equal(SimClient.Bytes((byte)0, (byte)1, (short)35), sim.Next().Data);

				// The lock mask 0x200 goes as the bytes 0x00, 0x02, low byte first. The second
				// request for the same bit is refused with error 20.
				sim.Send(CAN29, address, 25, cmdNr, 66, 0, 0x00, 0x02);
				Assert.Equal(new byte[] { 0, 0x00, 0x02 }, sim.Next().Data);
				sim.Send(CAN29, address, 25, cmdNr, 66, 0, 0x00, 0x02);
				Assert.Equal(SimClient.Bytes((byte)0, (ushort)0x200, (short)20), sim.Next().Data);

				sim.Send(CAN29, address, 25, cmdNr, 64, 0, 2);
				Assert.Equal(SimClient.Bytes((byte)0, (byte)1, (short)20), sim.Next().Data);
				sim.Send(CAN29, address, 25, cmdNr, 192, 0, 2);
				Assert.Equal(new byte[] { 0, 2 }, sim.Next().Data);

				sim.Send(CAN29, address, 24, cmdNr, 65, 0);
				// The held lock adds 0x40 to the status word: the Aquarius's 0x01 becomes 0x41 and
				// the LED array's 0x2081 becomes 0x20C1.
				Assert.Equal(SimClient.Bytes((byte)0, lockedStatus), sim.Next().Data);

				// Sub 67 frees the lock. Its answer is read and dropped so that the mode answer is
				// the next message.
				sim.Send(CAN29, address, 25, cmdNr, 67, 0, 0x00, 0x02);
				sim.Next();
				sim.Send(CAN29, address, 25, cmdNr, 64, 0, 3);
				Assert.Equal(new byte[] { 0, 3 }, sim.Next().Data);
			}
		}

		// An entry is written (answer: index and entry), read back, and cleared by 85; entries are
		// four (Aquarius) or six (Albireo) brightness/duration pairs, or sub-pattern, brightness and
		// duration (LED array).
		[Theory]
		[InlineData("MTBSimDeviceAquarius", 0x50, 178, 4)]
		[InlineData("MTBSimDeviceAlbireo", 0x50, 178, 6)]
		[InlineData("MTBSimDeviceLEDArray", 89, 180, 0)]
		public void TriggerBufferEntriesAreWrittenReadAndCleared(string type, int address, int cmdNr, int leds)
		{
			// The LED array's entry is the sub-pattern 2, brightness 500 and duration 100000, and
			// a cleared entry reads as 255 with zeros. For the Aquarius the loop builds four
			// pairs, (500, 100000), (501, 1), (502, 2) and (503, 3), and each cleared pair reads
			// as -1 and 0.
			byte[] entry = SimClient.Bytes((byte)2, (short)500, 100000u);
			byte[] cleared = SimClient.Bytes((byte)255, (short)0, 0u);
			if (leds > 0)
			{
				entry = SimClient.Bytes((short)500, 100000u);
				cleared = SimClient.Bytes((short)-1, 0u);
				for (int i = 1; i < leds; i++)
				{
					entry = SimClient.Bytes(entry, (short)(500 + i), (uint)i);
					cleared = SimClient.Bytes(cleared, (short)-1, 0u);
				}
			}
			using (SimClient sim = new SimClient(type))
			{
				// Data byte 0 is followed by index 3 and the entry, and the answer echoes all
				// three.
				sim.Send(CAN29, address, 25, cmdNr, 87, SimClient.Bytes((byte)0, (byte)3, entry));
				Assert.Equal(SimClient.Bytes((byte)0, (byte)3, entry), sim.Next().Data);
				sim.Send(CAN29, address, 24, cmdNr, 87, 0, 3);
				Assert.Equal(SimClient.Bytes((byte)0, (byte)3, entry), sim.Next().Data);

				sim.Send(CAN29, address, 25, cmdNr, 85, 0);
				// The clear answers only byte 0; the read afterwards shows index 3 reset.
				Assert.Equal(new byte[] { 0 }, sim.Next().Data);
				sim.Send(CAN29, address, 24, cmdNr, 87, 0, 3);
				Assert.Equal(SimClient.Bytes((byte)0, (byte)3, cleared), sim.Next().Data);
			}
		}

		// The LED array's buffer has 16 entries: a write past them gets no answer.
		[Fact]
		public void LedArrayRefusesEntriesPastItsBuffer()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceLEDArray"))
			{
				// Index 16 is one past the last of 16 entries, so this write gets no answer and
				// the next message is already the sub 86 answer.
				sim.Send(CAN29, 89, 25, 180, 87, SimClient.Bytes((byte)0, (byte)16, (byte)2, (short)500, 100000u));
				sim.Send(CAN29, 89, 24, 180, 86, 0);
				SimClient.Message answer = sim.Next();
				Assert.Equal(86, answer.Sub);
				Assert.Equal(new byte[] { 0, 0 }, answer.Data);
			}
		}

		// A monitored change (node 16) sends an event on the device's command number, first field
		// the byte 0, as the request carried it.
		[Theory]
		[InlineData("MTBSimDeviceAquarius", 0x50, 178, 96, new byte[] { 0, 80 })]
		[InlineData("MTBSimDeviceAlbireo", 0x50, 178, 96, new byte[] { 0, 80 })]
		[InlineData("MTBSimDeviceLEDArray", 89, 180, 64, new byte[] { 0, 2 })]
		[InlineData("MTBSimDeviceLEDArray", 89, 180, 87, new byte[] { 0, 1, 2, 0xF4, 0x01, 0xA0, 0x86, 0x01, 0x00 })]
		public void MonitoredChangesSendEvents(string type, int address, int cmdNr, int sub, byte[] request)
		{
			using (SimClient sim = new SimClient(type))
			{
				// Sub 68 with 16 makes node 16 a monitor; its answer is dropped.
				sim.Send(CAN29, address, 25, cmdNr, 68, 0, 16);
				sim.Next();
				sim.Send(CAN29, address, 27, cmdNr, sub, request);
				// The message read after the class 27 request is the class 7 event, carrying the
				// request's number, sub and data unchanged.
				SimClient.Message monitor = sim.Next();
				Assert.Equal(7, monitor.Class);
				Assert.Equal(cmdNr, monitor.Nr);
				Assert.Equal(sub, monitor.Sub);
				Assert.Equal(request, monitor.Data);
			}
		}
	}
}
