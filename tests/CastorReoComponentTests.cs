using System.Linq;
using CZCANSRVLib;
using Xunit;

namespace Tests
{
	public class CastorReoComponentTests
	{
		private const CZCom_MessageType CAN29 = CZCom_MessageType.CAN29;
		private const int Nosepiece = 0x02, OpticsUnit = 0x20;

		// The nosepiece revolver controller holds the objective changer (ID 1, 5 positions) and the
		// optovar (ID 2, 6 positions), both on the changer command 0x50.
		[Fact]
		public void CastorObjectiveAndOptovarChangersMoveAndReadBack()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceNosepieceCastor",
				"<Component Type=\"MTBSimCastorObjectiveChanger\" CanID=\"1\" Motorization=\"2\" MaxPos=\"5\"><TypMovementTime>0.01</TypMovementTime></Component>"
				+ "<Component Type=\"MTBSimCastorOptovarChanger\" CanID=\"2\" Motorization=\"2\" MaxPos=\"6\"><TypMovementTime>0.01</TypMovementTime></Component>"))
			{
				sim.Send(CAN29, Nosepiece, 0x19, 0x50, 2, SimClient.Bytes((byte)1, (short)4));
				Assert.Equal(SimClient.Bytes((byte)1, (short)4), sim.Expect(m => m.Class == 9 && m.Sub == 2, 10000).Data);
				sim.Send(CAN29, Nosepiece, 0x19, 0x50, 2, SimClient.Bytes((byte)2, (short)5));
				Assert.Equal(SimClient.Bytes((byte)2, (short)5), sim.Expect(m => m.Class == 9 && m.Sub == 2, 10000).Data);

				sim.Send(CAN29, Nosepiece, 0x18, 0x50, 2, 1);
				Assert.Equal(SimClient.Bytes((byte)1, (short)4), sim.Expect(m => m.Class == 8).Data);
				sim.Send(CAN29, Nosepiece, 0x18, 0x50, 2, 2);
				Assert.Equal(SimClient.Bytes((byte)2, (short)5), sim.Expect(m => m.Class == 8).Data);
			}
		}

		// A relative move counts from the configured start position. A move that replaces a running
		// one leaves that one its own answer, with the last slot it reached rather than the 0 shown
		// between slots, also after an earlier move had ended with no one waiting.
		[Fact]
		public void CastorChangerAnswersEachMoveFromTheSlotItReached()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceNosepieceCastor",
				"<Component Type=\"MTBSimCastorObjectiveChanger\" CanID=\"1\" Motorization=\"2\" MaxPos=\"5\"><TypMovementTime>0.2</TypMovementTime><StartPosition>3</StartPosition></Component>"))
			{
				sim.Send(CAN29, Nosepiece, 0x19, 0x50, 3, SimClient.Bytes((byte)1, (short)1));
				Assert.Equal(SimClient.Bytes((byte)1, (short)4), sim.Expect(m => m.Class == 9 && m.Sub == 3, 10000).Data);

				sim.Send(CAN29, Nosepiece, 0x19, 0x50, 2, SimClient.Bytes((byte)1, (short)2));
				System.Threading.Thread.Sleep(100);
				sim.Send(CAN29, Nosepiece, 0x19, 0x50, 3, SimClient.Bytes((byte)1, (short)1));
				byte[] replaced = sim.Expect(m => m.Class == 9 && m.Sub == 2, 10000).Data;
				Assert.Equal(SimClient.Bytes((byte)1, (short)4), replaced.Take(3).ToArray());
				// relative to the replaced move's target 2
				Assert.Equal(SimClient.Bytes((byte)1, (short)3), sim.Expect(m => m.Class == 9 && m.Sub == 3, 10000).Data);
			}
		}

		// The Wega nosepiece has no move: it answers its init state and position (0xE0, 1 and 6)
		// and adds bit 0x40 to the optics module's node state (0xBD without it).
		[Fact]
		public void WegaNosepieceAnswersOnTheReoOpticsUnit()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceREOOpticsUnit",
				"<TypMovementTime>0.01</TypMovementTime><IlluminationZoom>true</IlluminationZoom>"
				+ "<Component Type=\"MTBSimWegaNosepiece\" CanID=\"1\" Motorization=\"2\" MaxPos=\"6\"/>"))
			{
				sim.Send(CAN29, OpticsUnit, 0x18, 0x60, 1);
				Assert.Equal(new byte[] { 0xFD }, sim.Next().Data);
				sim.Send(CAN29, OpticsUnit, 0x18, 0xE0, 1);
				Assert.Equal(new byte[] { 1 }, sim.Next().Data);
				sim.Send(CAN29, OpticsUnit, 0x18, 0xE0, 6);
				SimClient.Message position = sim.Next();
				Assert.Equal(6, position.Sub);
				Assert.Equal(new byte[] { 1 }, position.Data);
			}
		}
	}
}
