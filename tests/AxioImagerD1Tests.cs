/*
 * Tests that drive stand simulations over CAN29 through SimClient and take the messages they send
 * in order with Next, so an event a request raises is read before its answer. They cover the
 * application name and light manager switch of six stands, descriptor reads of two ScopeLab units,
 * and the D1 system's locks and status events.
 */
using System;
using CZCANSRVLib;
using Xunit;

namespace Tests
{
	public class AxioImagerD1Tests
	{
		private const int D1 = 0x1B;

		/// <summary>
		/// Sends CAN29 to that address with command 0xA0, so data byte 0 names the system the
		/// request is for.
		/// </summary>
		private static void Send(SimClient sim, int cmdClass, int subNr, byte[] data)
		{
			sim.Send(CZCom_MessageType.CAN29, D1, cmdClass, 0xA0, subNr, data);
		}

		// The stands differ by address and strings: a BIOS and the D1 system (0xA0, ID 0), which
		// reports the light manager's status bit before it answers.
		[Theory]
		[InlineData("MTBSimDeviceAxioImagerD1", 0x1B, "PHX_MAN_LIGHTCONTROL Sim")]
		[InlineData("MTBSimDeviceAxioImagerVarioA", 0x19, "IVA_MasterControl Sim")]
		[InlineData("MTBSimDeviceAxioObserverA2", 25, "AO2_LightController Sim")]
		[InlineData("MTBSimDeviceAxioVertA1", 0x19, "AVA_LightCon Sim")]
		[InlineData("MTBSimDeviceAxiolab5", 25, "GEM_MainControlLab Sim")]
		[InlineData("MTBSimDeviceAxioscope57", 25, "GEM_MainControlScope Sim")]
		public void StandTurnsTheLightManagerOn(string type, int address, string applName)
		{
			using (SimClient sim = new SimClient(type))
			{
				// Class 24, command 2, sub 9, with no data, is answered with the stand's
				// application name.
				sim.Send(CZCom_MessageType.CAN29, address, 24, 2, 9);
				Assert.Equal(applName, sim.Next().Text);

				// Sub 0x90 with data 0, 1 switches system 0's light manager on; the status event
				// (class 7, sub 4, from the stand) is taken first, then the class 9 answer that
				// echoes the data.
				sim.Send(CZCom_MessageType.CAN29, address, 0x19, 0xA0, 0x90, 0, 1);
				SimClient.Message status = sim.Next();
				Assert.Equal(address, status.Src);
				Assert.Equal(7, status.Class);
				Assert.Equal(4, status.Sub);
				// present, light manager on, initialized, in valid position
				Assert.Equal(SimClient.Bytes((byte)0, (ushort)0x0A09), status.Data);
				SimClient.Message answer = sim.Next();
				Assert.Equal(9, answer.Class);
				Assert.Equal(new byte[] { 0, 1 }, answer.Data);
			}
		}

		// The ScopeLab main units also carry a descriptor tree.
		[Theory]
		[InlineData("MTBSimDeviceAxiolab5")]
		[InlineData("MTBSimDeviceAxioscope57")]
		public void ScopeLabMainAnswersItsDescriptors(string type)
		{
			using (SimClient sim = new SimClient(type))
			{
				// Class 0x18, command 21, sub 4 carries a descriptor id and an entry number; the
				// answer repeats both, then a byte that is 9 before the text and 5 before the
				// 4-byte int -1280.
				sim.Send(CZCom_MessageType.CAN29, 25, 0x18, 21, 4, SimClient.Bytes((ushort)0x1000, (byte)33));
				Assert.Equal(SimClient.Bytes((ushort)0x1000, (byte)33, (byte)9, "BioMed"), sim.Next().Data);
				sim.Send(CZCom_MessageType.CAN29, 25, 0x18, 21, 4, SimClient.Bytes((ushort)0x1100, (byte)68));
				Assert.Equal(SimClient.Bytes((ushort)0x1100, (byte)68, (byte)5, -1280), sim.Next().Data);
			}
		}

		[Fact]
		public void LocksAnswerTo0x60AndOtherIdsAreLeftAlone()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceAxioImagerD1"))
			{
				// Lock data: system ID byte 0 and two 32-bit masks, the second with value 4 set;
				// none has both masks 0.
				byte[] bit2 = SimClient.Bytes((byte)0, 0u, 4u), none = SimClient.Bytes((byte)0, 0u, 0u);
				Send(sim, 0x19, 0xE2, bit2);
				SimClient.Message answer = sim.Next();
				Assert.Equal(0x60, answer.Dest);
				Assert.Equal(9, answer.Class);
				Assert.Equal(bit2, answer.Data);
				// already held: 2
				Send(sim, 0x19, 0xE2, bit2);
				// A second lock request for a bit already held is answered with the data and a
				// trailing short 2.
				Assert.Equal(SimClient.Bytes(bit2, (short)2), sim.Next().Data);
				Send(sim, 0x18, 0xE2, SimClient.Bytes((byte)0));
				answer = sim.Next();
				Assert.Equal(0x60, answer.Dest);
				Assert.Equal(8, answer.Class);
				Assert.Equal(bit2, answer.Data);

				// class 0x1B unlocks silently; data byte 0 other than the system's ID 0 is not taken
				Send(sim, 0x1B, 0xE3, bit2);
				// Not answered, since its data byte 0 is 1; the following query for system 0 shows
				// both masks cleared by the unlock.
				Send(sim, 0x18, 0xE2, SimClient.Bytes((byte)1));
				Send(sim, 0x18, 0xE2, SimClient.Bytes((byte)0));
				Assert.Equal(none, sim.Next().Data);
				// Next(300) returning null shows that neither the unlock nor the query for ID 1
				// sent anything.
				Assert.Null(sim.Next(300));
			}
		}

		[Fact]
		public void StatusEventsOnlyWhenABitChanges()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceAxioImagerD1"))
			{
				// Setting sub 0x92 to 1 sets bit 0x10 of the status word, 0x0A01 to 0x0A11, so an
				// event comes before the class 9 answer.
				Send(sim, 0x19, 0x92, SimClient.Bytes((byte)0, (byte)1));
				Assert.Equal(SimClient.Bytes((byte)0, (ushort)0x0A11), sim.Next().Data);
				Assert.Equal(9, sim.Next().Class);
				// the same value again: only the answer
				Send(sim, 0x19, 0x92, SimClient.Bytes((byte)0, (byte)2));
				SimClient.Message answer = sim.Next();
				Assert.Equal(9, answer.Class);
				Assert.Equal(SimClient.Bytes((byte)0, (byte)2), answer.Data);

				Send(sim, 0x19, 0x92, SimClient.Bytes((byte)0, (byte)0));
				Assert.Equal(SimClient.Bytes((byte)0, (ushort)0x0A01), sim.Next().Data);
				Assert.Equal(9, sim.Next().Class);
				// Sub 7 of class 0x18 reads the status word now held, 0x0A01 after the reset to 0.
				Send(sim, 0x18, 7, SimClient.Bytes((byte)0));
				answer = sim.Next();
				Assert.Equal(8, answer.Class);
				Assert.Equal(SimClient.Bytes((byte)0, (ushort)0x0A01), answer.Data);
			}
		}
	}
}
