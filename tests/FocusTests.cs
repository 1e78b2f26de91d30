/*
 * Checks the simulated focus controllers at address 96 by sending CAN29 requests through SimClient
 * and comparing each answer byte for byte with a layout built by SimClient.Bytes, where a trailing
 * short is the refusal's error code. Ask fixes the address and command number and hands off to
 * PhxComponentTests.Ask, which skips traffic between devices and returns only the controller's
 * class 8 or 9 answer to node 0x10. WithStand puts a Phoenix stand in front of the named
 * controllers so that control-on's send-read is answered; tests that build a SimClient from one
 * type run with no stand.
 */
using System;
using System.Text;
using CZCANSRVLib;
using Xunit;

namespace Tests
{
	// The focus controllers sit at 96 with CmdNr 0xB3 (179); on control-on they lock the stand
	// at 25 (0xA0/0xE2) with a send-read and stabilize its focus.
	public class FocusTests
	{
		private const int Focus = 96, Nr = 0xB3;

		// the controller's own answer (the client also sees its requests to the stand)
		private static byte[] Ask(SimClient sim, int cmdClass, int subNr, params object[] data)
		{
			return PhxComponentTests.Ask(sim, Focus, cmdClass, Nr, subNr, data);
		}

		private static SimClient WithStand(params string[] types)
		{
			SimClient sim = new SimClient("MTBSimDevicePhoenix");
			foreach (string type in types)
			{
				sim.AddDevice(type);
			}
			return sim;
		}

		[Fact]
		public void AutoFocusAnswersStatusDescriptorAndStabilizesThroughTheStand()
		{
			using (SimClient sim = WithStand("MTBSimDeviceAutoFocus"))
			{
				// initialized, stabilizer data; error status 0
				Assert.Equal(SimClient.Bytes((byte)0, (ushort)9, (ushort)0), Ask(sim, 24, 16, (byte)0, (byte)0));

				// Sent raw rather than through Ask because the answer is taken with Next as the
				// following message; the request bytes 0x00, 0x20 come back as the ushort 0x2000,
				// low byte first.
				sim.Send(CZCom_MessageType.CAN29, Focus, 0x18, 21, 4, 0x00, 0x20, 1);
				Assert.Equal(SimClient.Bytes((ushort)0x2000, (byte)1, (byte)9, "ROOT"), sim.Next().Data);

				// no error 0x62: the stand's lock answer reached the send-read
				Assert.Equal(SimClient.Bytes((byte)0, (byte)1, 0u), Ask(sim, 25, 1, (byte)0, (byte)1));
			}
		}

		[Fact]
		public void DefiniteFocus2AnswersBoardStateAndStabilizesWithThePiezo()
		{
			using (SimClient sim = WithStand("MTBSimDeviceWSB500", "MTBSimDeviceDefiniteFocus2"))
			{
				Assert.Equal(SimClient.Bytes((byte)0, (byte)2), Ask(sim, 0x18, 35, (byte)0, "442040-9901-000"));
				// Sub 34 value 1 picks the piezo in place of the default 0. It is accepted here
				// because a WSB500 was added, while without one the controller refuses it with
				// 112.
				Assert.Equal(SimClient.Bytes((byte)0, (byte)1), Ask(sim, 0x19, 34, (byte)0, (byte)1));
				// no error 98: the stand and the piezo at 95 both answered
				Assert.Equal(SimClient.Bytes((byte)0), Ask(sim, 0x19, 3, (byte)0));
			}
		}

		[Fact]
		public void FocusStabilizerAnswersCalibrationAndStoresDataOnFirstControlOn()
		{
			using (SimClient sim = WithStand("MTBSimDeviceFocusStabilizer"))
			{
				Assert.Equal(SimClient.Bytes((byte)0, 456.7f), Ask(sim, 24, 9, (byte)0));
				Assert.Equal(SimClient.Bytes((byte)0, (byte)1, 0u), Ask(sim, 25, 1, (byte)0, (byte)1));
				// The control-on above stored this data: byte 1 is its length 8 and bytes 2 to 9
				// are ASCII text in the form hh:mm:ss.
				byte[] data = Ask(sim, 24, 11, (byte)0);
				Assert.Equal(8, data[1]);
				Assert.Matches("^[0-9]{2}:[0-9]{2}:[0-9]{2}$", Encoding.ASCII.GetString(data, 2, 8));
			}
		}

		// Sub 4 sets the period only unlocked, 132 only locked.
		[Theory]
		[InlineData("MTBSimDeviceAutoFocus")]
		[InlineData("MTBSimDeviceDefiniteFocus2")]
		[InlineData("MTBSimDeviceFocusStabilizer")]
		public void LockDecidesWhichPeriodSetterIsRefused(string type)
		{
			using (SimClient sim = new SimClient(type))
			{
				Assert.Equal(SimClient.Bytes((byte)0, (byte)1), Ask(sim, 25, 17, (byte)0, (byte)1));
				// A refusal answers the old value, here period 0, followed by the error. With the
				// lock held, sub 4 is refused with 0x4C14 while sub 132 takes 5.
				Assert.Equal(SimClient.Bytes((byte)0, 0u, (short)0x4C14), Ask(sim, 25, 4, (byte)0, 5u));
				Assert.Equal(SimClient.Bytes((byte)0, 5u), Ask(sim, 25, 132, (byte)0, 5u));

				Assert.Equal(SimClient.Bytes((byte)0, (byte)0), Ask(sim, 25, 17, (byte)0, (byte)0));
				// Once unlocked the roles swap: 132 answers the kept 5 with 0x4C23, and sub 4
				// takes 7.
				Assert.Equal(SimClient.Bytes((byte)0, 5u, (short)0x4C23), Ask(sim, 25, 132, (byte)0, 7u));
				Assert.Equal(SimClient.Bytes((byte)0, 7u), Ask(sim, 25, 4, (byte)0, 7u));
			}
		}

		[Fact]
		public void FocusStabilizerNeedsStoredDataAndTakesOnlyEightBytes()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceFocusStabilizer"))
			{
				// With no stored data the read answers an int 0 and error 96. Sub 3 is refused
				// with 96, and a write announcing five bytes on sub 2 is refused with 7, its
				// answer showing the stored length 0.
				Assert.Equal(SimClient.Bytes((byte)0, 0, (short)96), Ask(sim, 24, 7, (byte)0));
				Assert.Equal(SimClient.Bytes((byte)0, (short)96), Ask(sim, 25, 3, (byte)0));
				Assert.Equal(SimClient.Bytes((byte)0, (byte)0, (short)7), Ask(sim, 25, 2, (byte)0, (byte)5));

				byte[] data = { 1, 2, 3, 4, 5, 6, 7, 8 };
				Assert.Equal(SimClient.Bytes((byte)0, (byte)8, data), Ask(sim, 25, 2, (byte)0, (byte)8, data));
				Assert.Equal(SimClient.Bytes((byte)0, (byte)8, data), Ask(sim, 24, 11, (byte)0));
				Assert.Equal(SimClient.Bytes((byte)0, 0), Ask(sim, 24, 7, (byte)0));

				Ask(sim, 25, 17, (byte)0, (byte)1);
				// While locked the write is refused with 0x4C14, and the answer carries the stored
				// bytes, not the zeros sent.
				Assert.Equal(SimClient.Bytes((byte)0, (byte)8, data, (short)0x4C14), Ask(sim, 25, 2, (byte)0, (byte)8, new byte[8]));
			}
		}

		[Fact]
		public void DefiniteFocus2RefusesThePiezoWhenNoneIsAt95()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceDefiniteFocus2"))
			{
				Assert.Equal(SimClient.Bytes((byte)0, (byte)0, (short)112), Ask(sim, 0x19, 34, (byte)0, (byte)1));
				Assert.Equal(SimClient.Bytes((byte)0, (byte)0), Ask(sim, 0x18, 34, (byte)0));
			}
		}

		// Without a stand the send-read times out (1 s) and control-on still answers, with the
		// device's own error.
		[Theory]
		[InlineData("MTBSimDeviceAutoFocus", 0x62)]
		[InlineData("MTBSimDeviceDefiniteFocus2", 98)]
		[InlineData("MTBSimDeviceFocusStabilizer", 1)]
		public void ControlOnWithoutAStandAnswersItsError(string type, int error)
		{
			using (SimClient sim = new SimClient(type))
			{
				Assert.Equal(SimClient.Bytes((byte)0, (byte)1, 0u, (short)error), Ask(sim, 25, 1, (byte)0, (byte)1));
			}
		}
	}
}
