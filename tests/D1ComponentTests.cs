using System.Linq;
using CZCANSRVLib;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The AxioImager D1 components on the D1 stand (0x1B), each from a Component element: changers
	/// answer on 0xA1, continuous axes and lamps on 0xA2; byte 0 of the data is the CAN ID.
	/// </summary>
	public class D1ComponentTests
	{
		private const int D1 = 0x1B;

		private static SimClient.Message Answer(SimClient sim, int sub)
		{
			return sim.Expect(m => m.Class == 9 && m.Sub == sub, 10000);
		}

		// A move started while one runs stops that one (answered with 17) and is answered itself
		// with its target; a relative move counts from the target of the stopped move.
		[Fact]
		public void ChangerMoveStartedDuringAMoveIsAnsweredWithItsTarget()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceAxioImagerD1",
				"<Component Type=\"MTBSimAxioImagerD1Changer\" CanID=\"1\" Motorization=\"2\" MaxPos=\"6\"><TypMovementTime>0.2</TypMovementTime></Component>"))
			{
				sim.Send(CZCom_MessageType.CAN29, D1, 0x19, 0xA1, 3, SimClient.Bytes((byte)1, (short)4));
				sim.Expect(m => m.Class == 7 && m.Sub == 2);
				sim.Send(CZCom_MessageType.CAN29, D1, 0x19, 0xA1, 4, SimClient.Bytes((byte)1, (short)-2));
				byte[] stopped = Answer(sim, 3).Data;
				// stopped between slots 1 and 6: the last slot reached, not 0
				Assert.Equal(SimClient.Bytes((byte)1, (short)1), stopped.Take(3).ToArray());
				Assert.Equal(SimClient.Bytes((short)17), new byte[] { stopped[3], stopped[4] });
				Assert.Equal(SimClient.Bytes((byte)1, (short)2), Answer(sim, 4).Data);
			}
		}

		[Fact]
		public void ContMoveMovesAbsoluteAndRelative()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceAxioImagerD1",
				"<Component Type=\"MTBSimAxioImagerD1ContMove\" CanID=\"2\" Motorization=\"2\" MinPos=\"0\" MaxPos=\"1000\" TypicalDeviation=\"1\" MaxDeviation=\"2\"><TypMovementTime>0.0005</TypMovementTime></Component>"))
			{
				sim.Send(CZCom_MessageType.CAN29, D1, 0x19, 0xA2, 3, SimClient.Bytes((byte)2, (short)500));
				Assert.Equal(SimClient.Bytes((byte)2, (short)500), Answer(sim, 3).Data);
				sim.Send(CZCom_MessageType.CAN29, D1, 0x19, 0xA2, 4, SimClient.Bytes((byte)2, (short)-100));
				Assert.Equal(SimClient.Bytes((byte)2, (short)400), Answer(sim, 4).Data);
			}
		}

		// 3200K drives the lamp to 10.5 of 12.2 volts of its maximum: 1050 of 1220.
		[Fact]
		public void LampIn3200KModeMovesToItsPreset()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceAxioImagerD1",
				"<Component Type=\"MTBSimAxioImagerD1Lamp\" CanID=\"3\" Motorization=\"2\" MinPos=\"1\" MaxPos=\"1220\" TypicalDeviation=\"5\" MaxDeviation=\"10\"><TypMovementTime>0.0005</TypMovementTime></Component>"))
			{
				sim.Send(CZCom_MessageType.CAN29, D1, 0x19, 0xA2, 13, SimClient.Bytes((byte)3, (byte)2));
				Assert.Equal(SimClient.Bytes((byte)3, (short)2), Answer(sim, 13).Data);
				sim.Send(CZCom_MessageType.CAN29, D1, 0x18, 0xA2, 3, SimClient.Bytes((byte)3));
				Assert.Equal(SimClient.Bytes((byte)3, (short)1050), sim.Expect(m => m.Class == 8).Data);
				// present, motorized, lamp on, 3200K, initialized, in valid position
				sim.Send(CZCom_MessageType.CAN29, D1, 0x18, 0xA2, 7, SimClient.Bytes((byte)3));
				Assert.Equal(SimClient.Bytes((byte)3, (ushort)0x0AC5), sim.Expect(m => m.Class == 8).Data);
			}
		}

		// Virtual position 6 is position 2 on both wheels (four positions each).
		[Fact]
		public void VirtualFilterMovesItsTwoWheels()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceAxioImagerD1",
				"<Component Type=\"MTBSimAxioImagerD1VirtualFilter\" CanID=\"5\" Motorization=\"2\" MaxPos=\"16\"><TypMovementTime>0.01</TypMovementTime><Filter1CANId>6</Filter1CANId><Filter2CANId>7</Filter2CANId></Component>"
				+ "<Component Type=\"MTBSimAxioImagerD1Changer\" CanID=\"6\" Motorization=\"2\" MaxPos=\"4\"><TypMovementTime>0.01</TypMovementTime></Component>"
				+ "<Component Type=\"MTBSimAxioImagerD1Changer\" CanID=\"7\" Motorization=\"2\" MaxPos=\"4\"><TypMovementTime>0.01</TypMovementTime></Component>"))
			{
				sim.Send(CZCom_MessageType.CAN29, D1, 0x19, 0xA1, 3, SimClient.Bytes((byte)5, (short)6));
				Assert.Equal(SimClient.Bytes((byte)5, (short)6), Answer(sim, 3).Data);
				sim.Send(CZCom_MessageType.CAN29, D1, 0x18, 0xA1, 5, SimClient.Bytes((byte)6));
				Assert.Equal(SimClient.Bytes((byte)6, (short)2), sim.Expect(m => m.Class == 8).Data);
				sim.Send(CZCom_MessageType.CAN29, D1, 0x18, 0xA1, 5, SimClient.Bytes((byte)7));
				Assert.Equal(SimClient.Bytes((byte)7, (short)2), sim.Expect(m => m.Class == 8).Data);
			}
		}
	}
}
