using System;
using CZCANSRVLib;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Each test opens its own SimClient, so no lock, position or list carries over from one test
	/// to the next.
	/// </summary>
	public class Can29RuleTests
	{
		/// <summary>
		/// Node addresses the requests go to: the ApoTome and the stand.
		/// </summary>
		private const int ApoTome = 0x3A, Stand = 25;

		private static void Send(SimClient sim, int address, int cmdClass, int cmdNr, int subNr, byte[] data)
		{
			sim.Send(CZCom_MessageType.CAN29, address, cmdClass, cmdNr, subNr, data);
		}

		// The ApoTome carries the grid changer (0x50, ID 1, 3 positions, 1 s a step), the focus
		// servo (0x51, ID 2) and the phase servo (0x51, ID 3).
		private static SimClient NewApoTome(string focus = "<Focus/>")
		{
			return new SimClient("MTBSimDeviceApoTomeCan29", focus + "<Phase/>");
		}

		[Fact]
		public void ChangerMovesToTargetWrapsRelativeMovesAndRefusesOutOfRange()
		{
			using (SimClient sim = NewApoTome())
			{
				// Sub 2 moves absolutely; the answer comes only when the move ends, at 1 s a step,
				// hence the 10 s wait.
				Send(sim, ApoTome, 0x19, 0x50, 2, SimClient.Bytes((byte)1, (short)2));
				Assert.Equal(SimClient.Bytes((byte)1, (short)2), sim.Expect(m => m.Class == 9, 10000).Data);
				// Sub 3 moves relatively and wraps over the 3 positions: 2 + 2 = 4, which becomes
				// position 1.
				Send(sim, ApoTome, 0x19, 0x50, 3, SimClient.Bytes((byte)1, (short)2));
				Assert.Equal(SimClient.Bytes((byte)1, (short)1), sim.Expect(m => m.Class == 9, 10000).Data);

				// the request is echoed with ERR_INVALID_DATA_RANGE (10)
				Send(sim, ApoTome, 0x19, 0x50, 2, SimClient.Bytes((byte)1, (short)4));
				Assert.Equal(SimClient.Bytes((byte)1, (short)4, (short)10), sim.Expect(m => m.Class == 9).Data);
				// A relative move of 0 is refused with the same code as an out-of-range target.
				Send(sim, ApoTome, 0x19, 0x50, 3, SimClient.Bytes((byte)1, (short)0));
				Assert.Equal(SimClient.Bytes((byte)1, (short)0, (short)10), sim.Expect(m => m.Class == 9).Data);
			}
		}

		[Fact]
		public void LockedChangerRefusesMovesAndNoLockMovesNeedTheLock()
		{
			using (SimClient sim = NewApoTome())
			{
				// Sub 18 without the lock is refused with 35 and answers the current position 1,
				// not the target.
				Send(sim, ApoTome, 0x19, 0x50, 18, SimClient.Bytes((byte)1, (short)2));
				Assert.Equal(SimClient.Bytes((byte)1, (short)1, (short)35), sim.Next().Data);

				// Sub 0x61 with 1 takes the lock on changer 1; the answer echoes the request.
				Send(sim, ApoTome, 0x19, 0x50, 0x61, SimClient.Bytes((byte)1, (byte)1));
				Assert.Equal(SimClient.Bytes((byte)1, (byte)1), sim.Next().Data);
				// Once locked, the plain move is refused with 20, again answering the current
				// position.
				Send(sim, ApoTome, 0x19, 0x50, 2, SimClient.Bytes((byte)1, (short)2));
				Assert.Equal(SimClient.Bytes((byte)1, (short)1, (short)20), sim.Next().Data);
				// With the lock held, the no-lock move runs and completes at the target.
				Send(sim, ApoTome, 0x19, 0x50, 18, SimClient.Bytes((byte)1, (short)2));
				Assert.Equal(SimClient.Bytes((byte)1, (short)2), sim.Expect(m => m.Class == 9, 10000).Data);
			}
		}

		[Fact]
		public void ServoMoveEndsAlsoWhenAStepTakesLongerThanATick()
		{
			// A movement time of 0.1 s makes one step outlast a tick; the move must still send its
			// completion.
			using (SimClient sim = NewApoTome("<Focus><TypMovementTime>0.1</TypMovementTime></Focus>"))
			{
				Send(sim, ApoTome, 0x19, 0x51, 2, SimClient.Bytes((byte)2, (short)5));
				Assert.Equal(SimClient.Bytes((byte)2, (short)5), sim.Expect(m => m.Class == 9, 10000).Data);

				// the no-lock speed needs the lock: 0x23 with the speed echoed
				Send(sim, ApoTome, 0x19, 0x51, 20, SimClient.Bytes((byte)2, (short)7));
				Assert.Equal(SimClient.Bytes((byte)2, (short)7, (short)0x23), sim.Expect(m => m.Class == 9).Data);
			}
		}

		[Fact]
		public void TriggerListStoresCountsListsAndClears()
		{
			using (SimClient sim = NewApoTome())
			{
				// Class 0x1B gets no answer, so the next message read is the answer to the 0x19
				// write.
				Send(sim, ApoTome, 0x1B, 0x50, 0x71, SimClient.Bytes((byte)1, (ushort)0, (ushort)0x1234));
				Send(sim, ApoTome, 0x1B, 0x50, 0x71, SimClient.Bytes((byte)1, (ushort)1, (ushort)0x10));
				// Index 100 is refused with 10, and the count below stays 2.
				Send(sim, ApoTome, 0x19, 0x50, 0x71, SimClient.Bytes((byte)1, (ushort)100, (ushort)7));
				Assert.Equal(SimClient.Bytes((byte)1, (ushort)100, (ushort)7, (short)10), sim.Next().Data);
				Send(sim, ApoTome, 0x18, 0x50, 0x74, SimClient.Bytes((byte)1));
				Assert.Equal(SimClient.Bytes((byte)1, (ushort)2), sim.Next().Data);

				// Class 0x15 lists one class 5 message per entry in index order, then a class 9
				// answer with the count.
				Send(sim, ApoTome, 0x15, 0x50, 0x72, SimClient.Bytes((byte)1));
				SimClient.Message first = sim.Next(), second = sim.Next(), end = sim.Next();
				Assert.Equal(5, first.Class);
				Assert.Equal(SimClient.Bytes((byte)1, (ushort)0, (ushort)0x1234), first.Data);
				Assert.Equal(SimClient.Bytes((byte)1, (ushort)1, (ushort)0x10), second.Data);
				Assert.Equal(9, end.Class);
				Assert.Equal(SimClient.Bytes((byte)1, (ushort)2), end.Data);

				// Sub 0x73 clears the whole list, so the count reads 0.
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
				// Without the phase lock, the start is refused with 35, and the answer carries 0,
				// 0, 1, 1 instead of the request.
				Send(sim, ApoTome, 0x19, 0x51, 0x90, SimClient.Bytes((byte)3, (ushort)2, (ushort)100, (ushort)900));
				Assert.Equal(SimClient.Bytes((byte)0, (ushort)0, (ushort)1, (ushort)1, (short)35), sim.Next().Data);

				Send(sim, ApoTome, 0x19, 0x51, 0x61, SimClient.Bytes((byte)3, (byte)1));
				Assert.Equal(SimClient.Bytes((byte)3, (byte)1), sim.Next().Data);
				// With the lock held, the settings write 0x80 is refused with 20.
				Send(sim, ApoTome, 0x19, 0x51, 0x80, SimClient.Bytes((byte)3, (ushort)2, (ushort)100, (ushort)900));
				Assert.Equal(SimClient.Bytes((byte)0, (ushort)0, (ushort)1, (ushort)1, (short)20), sim.Next().Data);
				Send(sim, ApoTome, 0x19, 0x51, 0x90, SimClient.Bytes((byte)3, (ushort)2, (ushort)100, (ushort)900));
				// Other messages may come before the start's answer, so it is picked out by Nr and
				// Sub.
				Assert.Equal(SimClient.Bytes((byte)0, (ushort)2, (ushort)100, (ushort)900), sim.Expect(m => m.Nr == 0x51 && m.Sub == 0x90).Data);
			}
		}

		[Fact]
		public void LockedStageAxisRefusesMovesAndMovesOnlyUnlockedOnes()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceAxioScope"))
			{
				// Sub 97 locks axis 0 of the stand axis at 15.
				Send(sim, 15, 25, 95, 97, SimClient.Bytes((byte)0, (byte)1));
				Assert.Equal(SimClient.Bytes((byte)0, (byte)1, (short)0), sim.Next().Data);
				// The locked axis refuses the absolute move with 20 and answers position 0.
				Send(sim, 15, 25, 95, 2, SimClient.Bytes((byte)0, (byte)0, 1000));
				Assert.Equal(SimClient.Bytes((byte)0, (byte)0, 0, (short)20), sim.Next().Data);
				// the unlocked relative move the Castor focus sends: completion with the position
				Send(sim, 15, 25, 95, 19, SimClient.Bytes((byte)0, (byte)0, 1000));
				// The completion is the next message, with error 0.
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
				// The masks are bit 2 (4), no bit (0) and bits 1 and 2 (6).
				byte[] bit2 = SimClient.Bytes((byte)0, 0u, 4u), none = SimClient.Bytes((byte)0, 0u, 0u), bits12 = SimClient.Bytes((byte)0, 0u, 6u);
				Send(sim, Stand, 0x19, 0xA0, 0x42, bit2);
				Assert.Equal(bit2, sim.Next().Data);
				// already held: SPEED_PAR_ADJUSTED (2)
				Send(sim, Stand, 0x19, 0xA0, 0x42, bit2);
				Assert.Equal(SimClient.Bytes(bit2, (short)2), sim.Next().Data);
				// An empty lock mask is answered without error and leaves bit 2 held, as the read
				// below shows.
				Send(sim, Stand, 0x19, 0xA0, 0x42, none);
				Assert.Equal(none, sim.Next().Data);
				// A second empty mask is not refused as already held.
				Send(sim, Stand, 0x19, 0xA0, 0x42, none);
				Assert.Equal(none, sim.Next().Data);
				Send(sim, Stand, 0x18, 0xA0, 0x42, SimClient.Bytes((byte)0));
				Assert.Equal(bit2, sim.Next().Data);

				// only the exact mask unlocks: INVALIDE_PARAM (1)
				Send(sim, Stand, 0x19, 0xA0, 0x43, bits12);
				Assert.Equal(SimClient.Bytes(bits12, (short)1), sim.Next().Data);
				Send(sim, Stand, 0x19, 0xA0, 0x43, bit2);
				Assert.Equal(bit2, sim.Next().Data);
				// Unlocking with an empty mask is answered without error; after the exact unlock
				// nothing is held.
				Send(sim, Stand, 0x19, 0xA0, 0x43, none);
				Assert.Equal(none, sim.Next().Data);
				Send(sim, Stand, 0x18, 0xA0, 0x42, SimClient.Bytes((byte)0));
				Assert.Equal(none, sim.Next().Data);
			}
		}

		[Fact]
		public void ContrastModeOutsideTheAllowedFlagsKeepsTheOldMode()
		{
			using (SimClient sim = new SimClient("MTBSimDevicePhoenix"))
			{
				Send(sim, Stand, 0x19, 0xA0, 0x92, SimClient.Bytes((byte)0, 0x05u));
				Assert.Equal(SimClient.Bytes((byte)0, 0x05u), sim.Next().Data);
				// 0x45 adds bit 0x40 to the accepted 0x05; the answer keeps mode 0x05 and carries
				// error 0x1234.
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

				// Sub 3 lists the submodules of 0x1000: one message per name, then the count 3.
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
				byte[] entry = SimClient.Bytes((ushort)0x1320, (byte)0x10, (byte)9, "F1");
				Send(sim, Stand, 0x19, 21, 16, entry);
				// The write first sends a class 7 change event on Nr 0xA0 with the written entry,
				// then the class 9 answer with 0.
				SimClient.Message changed = sim.Next();
				Assert.Equal(7, changed.Class);
				Assert.Equal(0xA0, changed.Nr);
				Assert.Equal(entry, changed.Data);
				Assert.Equal(SimClient.Bytes((short)0), sim.Next().Data);

				// The read returns the whole written entry, text included.
				Send(sim, Stand, 0x18, 21, 4, SimClient.Bytes((ushort)0x1320, (byte)0x10));
				Assert.Equal(entry, sim.Next().Data);
			}
		}
	}
}
