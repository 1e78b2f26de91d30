/*
 * Tests that CAN11 components given in a board's XML answer on that board's address: a shutter's
 * position, a changer's move and status bits on the Axioskop2, and the Axioplan2 lamp voltage in
 * two modes.
 */
using Xunit;

namespace Tests
{
	public class Can11ComponentTests
	{
		[Theory]
		[InlineData("MTBSimDeviceAxiovert200TubeShutter", 26, "PZ")]
		[InlineData("MTBSimDeviceExtCanShutter", 19, "PS")]
		public void Can11ShutterSwitchesOnItsBoard(string board, int address, string prefix)
		{
			using (SimClient sim = new SimClient(board, "<Component Type=\"MTBSimCan11Shutter\" CanID=\"1\" Motorization=\"2\" MaxPos=\"2\"/>"))
			{
				// Ck1,1 answers the position of component 1 after the board's answer letters;
				// CK1,n sets it.
				Assert.Equal(prefix + "1", Can11Tests.Ask(sim, address, "Ck1,1"));
				Can11Tests.Tell(sim, address, "CK1,2");
				Assert.Equal(prefix + "2", Can11Tests.Ask(sim, address, "Ck1,1"));
				Can11Tests.Tell(sim, address, "CK1,1");
				Assert.Equal(prefix + "1", Can11Tests.Ask(sim, address, "Ck1,1"));
			}
		}

		[Fact]
		public void Axioskop2ChangerMovesAndSetsItsStatusBits()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceAxioskop2", "<Component Type=\"MTBSimCan11Changer\" CanID=\"2\" Motorization=\"2\" MaxPos=\"6\">"
				+ "<TypMovementTime>0.01</TypMovementTime><SbStatusBitMask>0004</SbStatusBitMask><CcStatusBit>2</CcStatusBit></Component>"))
			{
				// Cr2,2 answers 6, equal to the XML's MaxPos; Cr2,1 is the position.
				Assert.Equal("PH6", Can11Tests.Ask(sim, 8, "Cr2,2"));
				Can11Tests.Tell(sim, 8, "CR2,5");
				Can11Tests.AskUntil(sim, 8, "Cr2,1", "PH5");
				// the move bits clear just after the position is set
				Can11Tests.AskUntil(sim, 8, "Cc8,1", "PH0");
				// The change bit 4, equal to SbStatusBitMask 0004, is cleared by this read: 4,
				// then 0; Sb6 still answers 4 after that clear.
				Assert.Equal("PH4", Can11Tests.Ask(sim, 8, "Cc8,2"));
				Assert.Equal("PH0", Can11Tests.Ask(sim, 8, "Cc8,2"));
				Assert.Equal("PH4", Can11Tests.Ask(sim, 8, "Sb6"));
			}
		}

		[Fact]
		public void Axioplan2LampSetsItsVoltageInRemoteAndK3200Modes()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceAxioplan2", "<Component Type=\"MTBSimAxioplan2Lamp\"/>"))
			{
				// 1.5 V + 10.6 V * 128 / 256 = 6.8 V, read back on a 15 V scale of 255
				Can11Tests.Tell(sim, 8, "CT6,1");
				// 6.8 V × 255 / 15 = 115.6, answered as 115.
				Can11Tests.Tell(sim, 8, "CV1,128");
				Assert.Equal("PH115", Can11Tests.Ask(sim, 8, "Cv1"));
				Can11Tests.Tell(sim, 8, "CT6,0");
				Can11Tests.Tell(sim, 8, "CT7,1");
				// With CT7 on, Cv1 answers 178; after CT7,0 it is 115 again.
				Assert.Equal("PH178", Can11Tests.Ask(sim, 8, "Cv1"));
				Assert.Equal("PH4", Can11Tests.Ask(sim, 8, "Ct10"));
				Can11Tests.Tell(sim, 8, "CT7,0");
				Assert.Equal("PH115", Can11Tests.Ask(sim, 8, "Cv1"));
			}
		}
	}
}
