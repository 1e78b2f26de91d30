/*
 * Drives simulated CAN29 devices through SimClient and checks the rules their answers keep. Each
 * test builds a simulation from a device type name and optional component XML, sends requests with
 * Send, and reads answers in order with Next or picks them by source, class, command or
 * sub-command with Expect. As the asserts show, requests in class 25 (0x19) get a completion in
 * class 9, queries in 24 (0x18) an answer in 8, class 27 (0x1B) requests no answer, and class 21
 * (0x15) lists send entries in class 5 and then a final class 9. A refusal echoes the request data
 * and appends a short error code.
 */
using System;
using CZCANSRVLib;
using Xunit;

namespace Tests
{
	public class Can29RuleTests
	{
		/// <summary>
		/// ApoTome is the address of the ApoTome device; Stand is 25, the address the Phoenix stand
		/// answers on.
		/// </summary>
		private const int ApoTome = 0x3A, Stand = 25;

		/// <summary>
		/// Fixes the message type to CAN29, so each test passes only address, class, command,
		/// sub-command and data.
		/// </summary>
		private static void Send(SimClient sim, int address, int cmdClass, int cmdNr, int subNr, byte[] data)
		{
			sim.Send(CZCom_MessageType.CAN29, address, cmdClass, cmdNr, subNr, data);
		}

		// The ApoTome carries the grid changer (0x50, ID 1, 3 positions, 1 s a step), the focus
		// servo (0x51, ID 2) and the phase servo (0x51, ID 3).
		private static SimClient NewApoTome(string focus = "<Focus/>")
		{
			// The phase servo element is always appended, so the argument changes only the focus
			// servo's settings, such as its step time.
			return new SimClient("MTBSimDeviceApoTomeCan29", focus + "<Phase/>");
		}

		/// <summary>
		/// Stand changer ID 2 with 6 positions, axis ID 15 over ±40000000 and continuous mover ID 6
		/// over 1 to 1000, each with a short move time so the tests end quickly.
		/// </summary>
		private const string PhxParts = "<Component Type=\"MTBSimPhxChanger\" CanID=\"2\" Motorization=\"2\" MaxPos=\"6\"><TypMovementTime>0.01</TypMovementTime></Component>"
			+ "<Component Type=\"MTBSimPhxAxis\" CanID=\"15\" Motorization=\"2\" MinPos=\"-40000000\" MaxPos=\"40000000\" TypicalDeviation=\"0\" MaxDeviation=\"0\"><TypMovementTime>0.01</TypMovementTime></Component>"
			+ "<Component Type=\"MTBSimPhxContMove\" CanID=\"6\" Motorization=\"2\" MinPos=\"1\" MaxPos=\"1000\" TypicalDeviation=\"0\" MaxDeviation=\"0\"><TypMovementTime>0.001</TypMovementTime></Component>";
		/// <summary>
		/// Objective changer ID 1 with 5 positions, addressed on the nosepiece at 0x02.
		/// </summary>
		private const string CastorChanger = "<Component Type=\"MTBSimCastorObjectiveChanger\" CanID=\"1\" Motorization=\"2\" MaxPos=\"5\"><TypMovementTime>0.01</TypMovementTime></Component>";
		/// <summary>
		/// Changer ID 1 with 6 positions and continuous mover ID 2 over 0 to 1000; their deviation
		/// attributes are nonzero.
		/// </summary>
		private const string D1Parts = "<Component Type=\"MTBSimAxioImagerD1Changer\" CanID=\"1\" Motorization=\"2\" MaxPos=\"6\"><TypMovementTime>0.01</TypMovementTime></Component>"
			+ "<Component Type=\"MTBSimAxioImagerD1ContMove\" CanID=\"2\" Motorization=\"2\" MinPos=\"0\" MaxPos=\"1000\" TypicalDeviation=\"1\" MaxDeviation=\"2\"><TypMovementTime>0.0005</TypMovementTime></Component>";
		/// <summary>
		/// Device settings with no component entries: a move time and the illumination zoom.
		/// </summary>
		private const string Reo = "<TypMovementTime>0.05</TypMovementTime><IlluminationZoom>true</IlluminationZoom>";

		// After a first move, a second move that comes before the move thread has woken for the
		// next one waits for it, so each move is answered.
		[Theory]
		[InlineData("MTBSimDevicePhoenix", PhxParts, Stand, 0xA3, 1, new byte[] { 15, 1, 100, 0, 0, 0 }, new byte[] { 15, 1, 200, 0, 0, 0 })]
		[InlineData("MTBSimDevicePhoenix", PhxParts, Stand, 0xA1, 1, new byte[] { 2, 4, 0 }, new byte[] { 2, 5, 0 })]
		[InlineData("MTBSimDevicePhoenix", PhxParts, Stand, 0xA2, 1, new byte[] { 6, 0xF4, 1 }, new byte[] { 6, 0x58, 2 })]
		[InlineData("MTBSimDeviceNosepieceCastor", CastorChanger, 0x02, 0x50, 2, new byte[] { 1, 4, 0 }, new byte[] { 1, 2, 0 })]
		[InlineData("MTBSimDeviceApoTomeCan29", "<Focus/><Phase/>", ApoTome, 0x51, 2, new byte[] { 2, 0, 1 }, new byte[] { 2, 0x80, 0 })]
		[InlineData("MTBSimDeviceITKStageXAxis", null, 38, 95, 2, new byte[] { 0, 0, 0xE8, 3, 0, 0 }, new byte[] { 0, 0, 0xD0, 7, 0, 0 })]
		[InlineData("MTBSimDeviceREOFocus", null, 36, 0xB0, 9, new byte[] { 0x10, 0x27, 0, 0 }, new byte[] { 0x20, 0x4E, 0, 0 })]
		[InlineData("MTBSimDeviceREOOpticsUnit", Reo, 0x20, 0xA0, 8, new byte[] { 20, 0 }, new byte[] { 40, 0 })]
		[InlineData("MTBSimDeviceREOOpticsUnit", Reo, 0x20, 0xA1, 9, new byte[] { 3 }, new byte[] { 2 })]
		[InlineData("MTBSimDeviceREOAnalyzerIntermediateTube", Reo, 110, 0xA1, 9, new byte[] { 2 }, new byte[] { 1 })]
		[InlineData("MTBSimDeviceAxioImagerD1", D1Parts, 0x1B, 0xA1, 3, new byte[] { 1, 4, 0 }, new byte[] { 1, 2, 0 })]
		[InlineData("MTBSimDeviceAxioImagerD1", D1Parts, 0x1B, 0xA2, 3, new byte[] { 2, 0xF4, 1 }, new byte[] { 2, 0x58, 2 })]
		public void TwoMovesSentTogetherAreEachAnswered(string type, string xml, int address, int nr, int sub, byte[] first, byte[] second)
		{
			// Each pair of data sets names two different targets, for example 0xE8,3 and 0xD0,7
			// read least significant byte first are 1000 and 2000, so every request is a real
			// move.
			using (SimClient sim = new SimClient(type, xml))
			{
				Send(sim, address, 25, nr, sub, first);
				// Awaiting the first completion means the move thread has already served one move
				// before the pair arrives.
				sim.Expect(m => m.Src == address && m.Class == 9 && m.Nr == nr && m.Sub == sub, 10000);
				Send(sim, address, 25, nr, sub, second);
				// Sending the first target again after the second makes the third move go back, so
				// it cannot be merged with the second as a move to where the device already is.
				Send(sim, address, 25, nr, sub, first);
				// Two completions are needed, one for each move of the pair; an answer lost in the
				// handover leaves the loop one short.
				for (int move = 0; move < 2; move++)
				{
					sim.Expect(m => m.Src == address && m.Class == 9 && m.Nr == nr && m.Sub == sub, 10000);
				}
			}
		}

		[Fact]
		public void ChangerMovesToTargetWrapsRelativeMovesAndRefusesOutOfRange()
		{
			using (SimClient sim = NewApoTome())
			{
				// Absolute move (sub 2) of changer ID 1 to position 2; the completion carries the
				// position reached.
				Send(sim, ApoTome, 0x19, 0x50, 2, SimClient.Bytes((byte)1, (short)2));
				Assert.Equal(SimClient.Bytes((byte)1, (short)2), sim.Expect(m => m.Class == 9, 10000).Data);
				// Relative move (sub 3) by 2 from position 2 wraps on 3 positions: 2 + 2 = 4, past
				// 3, gives 1.
				Send(sim, ApoTome, 0x19, 0x50, 3, SimClient.Bytes((byte)1, (short)2));
				Assert.Equal(SimClient.Bytes((byte)1, (short)1), sim.Expect(m => m.Class == 9, 10000).Data);

				// the request is echoed with ERR_INVALID_DATA_RANGE (10)
				Send(sim, ApoTome, 0x19, 0x50, 2, SimClient.Bytes((byte)1, (short)4));
				// Position 4 is past the changer's 3 positions.
				Assert.Equal(SimClient.Bytes((byte)1, (short)4, (short)10), sim.Expect(m => m.Class == 9).Data);
				// A relative move by 0 is refused with the same code.
				Send(sim, ApoTome, 0x19, 0x50, 3, SimClient.Bytes((byte)1, (short)0));
				Assert.Equal(SimClient.Bytes((byte)1, (short)0, (short)10), sim.Expect(m => m.Class == 9).Data);
			}
		}

		[Fact]
		public void LockedChangerRefusesMovesAndNoLockMovesNeedTheLock()
		{
			using (SimClient sim = NewApoTome())
			{
				// Sub 18 is the no-lock move; without the lock it answers the current position 1
				// and code 35 (0x23).
				Send(sim, ApoTome, 0x19, 0x50, 18, SimClient.Bytes((byte)1, (short)2));
				Assert.Equal(SimClient.Bytes((byte)1, (short)1, (short)35), sim.Next().Data);

				// Sub 0x61 with value 1 takes the lock on ID 1; the request is echoed.
				Send(sim, ApoTome, 0x19, 0x50, 0x61, SimClient.Bytes((byte)1, (byte)1));
				Assert.Equal(SimClient.Bytes((byte)1, (byte)1), sim.Next().Data);
				Send(sim, ApoTome, 0x19, 0x50, 2, SimClient.Bytes((byte)1, (short)2));
				// A plain move while locked is refused with the current position and code 20.
				Assert.Equal(SimClient.Bytes((byte)1, (short)1, (short)20), sim.Next().Data);
				Send(sim, ApoTome, 0x19, 0x50, 18, SimClient.Bytes((byte)1, (short)2));
				// With the lock held the no-lock move runs and completes at position 2.
				Assert.Equal(SimClient.Bytes((byte)1, (short)2), sim.Expect(m => m.Class == 9, 10000).Data);
			}
		}

		[Fact]
		public void ServoMoveEndsAlsoWhenAStepTakesLongerThanATick()
		{
			// A step time of 0.1 s makes a single servo step outlast a tick of the move loop.
			using (SimClient sim = NewApoTome("<Focus><TypMovementTime>0.1</TypMovementTime></Focus>"))
			{
				Send(sim, ApoTome, 0x19, 0x51, 2, SimClient.Bytes((byte)2, (short)5));
				Assert.Equal(SimClient.Bytes((byte)2, (short)5), sim.Expect(m => m.Class == 9, 10000).Data);

				// the no-lock speed needs the lock: 0x23 with the speed echoed
				Send(sim, ApoTome, 0x19, 0x51, 20, SimClient.Bytes((byte)2, (short)7));
				Assert.Equal(SimClient.Bytes((byte)2, (short)7, (short)0x23), sim.Expect(m => m.Class == 9).Data);
			}
		}

		/// <summary>
		/// Class 27 stores without answering, class 25 answers, so Next after a store gets the
		/// answer of the next class 25 request.
		/// </summary>
		[Fact]
		public void TriggerListStoresCountsListsAndClears()
		{
			using (SimClient sim = NewApoTome())
			{
				Send(sim, ApoTome, 0x1B, 0x50, 0x71, SimClient.Bytes((byte)1, (ushort)0, (ushort)0x1234));
				Send(sim, ApoTome, 0x1B, 0x50, 0x71, SimClient.Bytes((byte)1, (ushort)1, (ushort)0x10));
				// Index 100 is out of range, so this request is echoed with code 10 and nothing is
				// stored.
				Send(sim, ApoTome, 0x19, 0x50, 0x71, SimClient.Bytes((byte)1, (ushort)100, (ushort)7));
				Assert.Equal(SimClient.Bytes((byte)1, (ushort)100, (ushort)7, (short)10), sim.Next().Data);
				// Sub 0x74 queries the entry count: 2, since only the two stores at indexes 0 and
				// 1 took effect.
				Send(sim, ApoTome, 0x18, 0x50, 0x74, SimClient.Bytes((byte)1));
				Assert.Equal(SimClient.Bytes((byte)1, (ushort)2), sim.Next().Data);

				// Sub 0x72 lists the entries: one class 5 message each, in index order, then a
				// class 9 end carrying the count.
				Send(sim, ApoTome, 0x15, 0x50, 0x72, SimClient.Bytes((byte)1));
				SimClient.Message first = sim.Next(), second = sim.Next(), end = sim.Next();
				Assert.Equal(5, first.Class);
				Assert.Equal(SimClient.Bytes((byte)1, (ushort)0, (ushort)0x1234), first.Data);
				Assert.Equal(SimClient.Bytes((byte)1, (ushort)1, (ushort)0x10), second.Data);
				Assert.Equal(9, end.Class);
				Assert.Equal(SimClient.Bytes((byte)1, (ushort)2), end.Data);

				// Sub 0x73 clears the list; the following count query shows 0.
				Send(sim, ApoTome, 0x1B, 0x50, 0x73, SimClient.Bytes((byte)1));
				Send(sim, ApoTome, 0x18, 0x50, 0x74, SimClient.Bytes((byte)1));
				Assert.Equal(SimClient.Bytes((byte)1, (ushort)0), sim.Next().Data);
			}
		}

		[Fact]
		public void WobbleSettingsNeedThePhaseUnlockedAndTheStartNeedsItLocked()
		{
			using (SimClient sim = NewApoTome())
			{
				// Starting the wobble (sub 0x90) on servo ID 3 without its lock answers 0, 0, 1, 1
				// in place of the request, with code 35.
				Send(sim, ApoTome, 0x19, 0x51, 0x90, SimClient.Bytes((byte)3, (ushort)2, (ushort)100, (ushort)900));
				Assert.Equal(SimClient.Bytes((byte)0, (ushort)0, (ushort)1, (ushort)1, (short)35), sim.Next().Data);

				Send(sim, ApoTome, 0x19, 0x51, 0x61, SimClient.Bytes((byte)3, (byte)1));
				Assert.Equal(SimClient.Bytes((byte)3, (byte)1), sim.Next().Data);
				// Once locked, the settings (sub 0x80) are refused with code 20 and the same 0, 0,
				// 1, 1 data.
				Send(sim, ApoTome, 0x19, 0x51, 0x80, SimClient.Bytes((byte)3, (ushort)2, (ushort)100, (ushort)900));
				Assert.Equal(SimClient.Bytes((byte)0, (ushort)0, (ushort)1, (ushort)1, (short)20), sim.Next().Data);
				Send(sim, ApoTome, 0x19, 0x51, 0x90, SimClient.Bytes((byte)3, (ushort)2, (ushort)100, (ushort)900));
				// Expect picks the start's answer by command and sub-command, passing over any
				// other message sent before it.
				Assert.Equal(SimClient.Bytes((byte)0, (ushort)2, (ushort)100, (ushort)900), sim.Expect(m => m.Nr == 0x51 && m.Sub == 0x90).Data);
			}
		}

		[Fact]
		public void LockedStageAxisRefusesMovesAndMovesOnlyUnlockedOnes()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceAxioScope"))
			{
				// Command 95 sub 97 sets the lock of axis 0 at address 15 to 1; the answer appends
				// code 0.
				Send(sim, 15, 25, 95, 97, SimClient.Bytes((byte)0, (byte)1));
				Assert.Equal(SimClient.Bytes((byte)0, (byte)1, (short)0), sim.Next().Data);
				// Sub 2 moves axis 0 to 1000; locked, it is refused at position 0 with code 20.
				Send(sim, 15, 25, 95, 2, SimClient.Bytes((byte)0, (byte)0, 1000));
				Assert.Equal(SimClient.Bytes((byte)0, (byte)0, 0, (short)20), sim.Next().Data);
				// the unlocked relative move the Castor focus sends: completion with the position
				Send(sim, 15, 25, 95, 19, SimClient.Bytes((byte)0, (byte)0, 1000));
				SimClient.Message done = sim.Next();
				Assert.Equal(9, done.Class);
				Assert.Equal(SimClient.Bytes((byte)0, (byte)0, 1000, (short)0), done.Data);
			}
		}

		[Fact]
		public void StandLocksRefuseHeldBitsRenewEqualMasksAndUnlockOnlyExactMasks()
		{
			using (SimClient sim = new SimClient("MTBSimDevicePhoenix"))
			{
				// Masks are the last four-byte value: 4 is bit 2, 6 is bits 1 and 2, 0 is none.
				byte[] bit2 = SimClient.Bytes((byte)0, 0u, 4u), none = SimClient.Bytes((byte)0, 0u, 0u), bits12 = SimClient.Bytes((byte)0, 0u, 6u);
				Send(sim, Stand, 0x19, 0xA0, 0x42, bit2);
				Assert.Equal(bit2, sim.Next().Data);
				// already held: SPEED_PAR_ADJUSTED (2)
				Send(sim, Stand, 0x19, 0xA0, 0x42, bit2);
				Assert.Equal(SimClient.Bytes(bit2, (short)2), sim.Next().Data);
				// Locking with mask 0 is echoed but releases nothing: the query afterwards still
				// reads mask 4.
				Send(sim, Stand, 0x19, 0xA0, 0x42, none);
				Assert.Equal(none, sim.Next().Data);
				Send(sim, Stand, 0x19, 0xA0, 0x42, none);
				Assert.Equal(none, sim.Next().Data);
				Send(sim, Stand, 0x18, 0xA0, 0x42, SimClient.Bytes((byte)0));
				Assert.Equal(bit2, sim.Next().Data);

				// only the exact mask unlocks: INVALIDE_PARAM (1)
				Send(sim, Stand, 0x19, 0xA0, 0x43, bits12);
				Assert.Equal(SimClient.Bytes(bits12, (short)1), sim.Next().Data);
				Send(sim, Stand, 0x19, 0xA0, 0x43, bit2);
				Assert.Equal(bit2, sim.Next().Data);
				Send(sim, Stand, 0x19, 0xA0, 0x43, none);
				Assert.Equal(none, sim.Next().Data);
				// After the exact unlock the held mask reads 0.
				Send(sim, Stand, 0x18, 0xA0, 0x42, SimClient.Bytes((byte)0));
				Assert.Equal(none, sim.Next().Data);
			}
		}

		[Fact]
		public void ContrastModeOutsideTheAllowedFlagsKeepsTheOldMode()
		{
			using (SimClient sim = new SimClient("MTBSimDevicePhoenix"))
			{
				// Sub 0x92 sets contrast mode 0x05, which is accepted and echoed.
				Send(sim, Stand, 0x19, 0xA0, 0x92, SimClient.Bytes((byte)0, 0x05u));
				Assert.Equal(SimClient.Bytes((byte)0, 0x05u), sim.Next().Data);
				// 0x45 adds bit 0x40 to 0x05; the answer keeps 0x05 and appends 0x1234.
				Send(sim, Stand, 0x19, 0xA0, 0x92, SimClient.Bytes((byte)0, 0x45u));
				Assert.Equal(SimClient.Bytes((byte)0, 0x05u, (short)0x1234), sim.Next().Data);
			}
		}

		[Fact]
		public void DescriptorAnswersUnknownEntriesAndSearchesAndListsSubmodules()
		{
			using (SimClient sim = new SimClient("MTBSimDevicePhoenix"))
			{
				// unknown entry or descriptor: format 0 without data
				Send(sim, Stand, 0x18, 21, 4, SimClient.Bytes((ushort)0x1000, (byte)0x77));
				Assert.Equal(SimClient.Bytes((ushort)0x1000, (byte)0x77, (byte)0), sim.Next().Data);
				Send(sim, Stand, 0x18, 21, 4, SimClient.Bytes((ushort)0x4242, (byte)1));
				Assert.Equal(SimClient.Bytes((ushort)0x4242, (byte)1, (byte)0), sim.Next().Data);

				// entry 0x11 with submodules: only the light manager and the buttons hold it; the
				// first answer still carries the not-found code 2
				Send(sim, Stand, 21, 21, 1, SimClient.Bytes((ushort)0x1000, (byte)0x11, (byte)1));
				Assert.Equal(SimClient.Bytes((ushort)0x1200, (ushort)0, (byte)0, (byte)0x11, (byte)2, (byte)0, (short)2), sim.Next().Data);
				Assert.Equal(SimClient.Bytes((ushort)0x1320, (ushort)0, (byte)0, (byte)0x11, (byte)9, "Pc Keyfunction 1"), sim.Next().Data);
				SimClient.Message count = sim.Next();
				Assert.Equal(9, count.Class);
				Assert.Equal(SimClient.Bytes((ushort)2), count.Data);

				// Sub 3 lists the submodules of descriptor 0x1000, each with its descriptor id and
				// name, then the count 3.
				Send(sim, Stand, 21, 21, 3, SimClient.Bytes((ushort)0x1000));
				Assert.Equal(SimClient.Bytes((ushort)0x1000, (ushort)0x1100, (ushort)0, (byte)0, "PHX_FOCUS"), sim.Next().Data);
				Assert.EndsWith("PHX_LIGHTMANAGER", sim.Next().Text);
				Assert.EndsWith("PHX_USER1_BUTTONS", sim.Next().Text);
				Assert.Equal(SimClient.Bytes((ushort)3), sim.Next().Data);
			}
		}

		[Fact]
		public void DescriptorWriteSendsAChangeEventAndIsReadBack()
		{
			using (SimClient sim = new SimClient("MTBSimDevicePhoenix"))
			{
				// Descriptor 0x1320, entry 0x10, format 9 and text "F1".
				byte[] entry = SimClient.Bytes((ushort)0x1320, (byte)0x10, (byte)9, "F1");
				// Writing (sub 16) first sends a class 7 event on command 0xA0 carrying the entry,
				// then the completion with code 0.
				Send(sim, Stand, 0x19, 21, 16, entry);
				SimClient.Message changed = sim.Next();
				Assert.Equal(7, changed.Class);
				Assert.Equal(0xA0, changed.Nr);
				Assert.Equal(entry, changed.Data);
				Assert.Equal(SimClient.Bytes((short)0), sim.Next().Data);

				// Reading the entry back returns exactly the written bytes.
				Send(sim, Stand, 0x18, 21, 4, SimClient.Bytes((ushort)0x1320, (byte)0x10));
				Assert.Equal(entry, sim.Next().Data);
			}
		}
	}
}
