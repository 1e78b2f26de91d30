using System.Linq;
using CZCANSRVLib;
using Xunit;

namespace Tests
{
	// The Phx components that a stand's Component elements name: the focus controllers at 96 move
	// the stand's focus axis 15 (0xA3), the nosepiece 2 (0xA1) clears the stand's immersion state.
	public class PhxComponentTests
	{
		private const int Stand = 25, Controller = 96;
		private const string Nosepiece = "<Component Type=\"MTBSimPhxChanger\" CanID=\"2\" Motorization=\"2\" MaxPos=\"6\"><TypMovementTime>0.01</TypMovementTime></Component>";
		private const string FocusAxis = "<Component Type=\"MTBSimPhxAxis\" CanID=\"15\" Motorization=\"2\" MinPos=\"-40000000\" MaxPos=\"40000000\" TypicalDeviation=\"0\" MaxDeviation=\"0\"><TypMovementTime>0.01</TypMovementTime></Component>";

		// the answer of dest to the client (the client also sees what the devices send each other)
		internal static byte[] Ask(SimClient sim, int dest, int cmdClass, int nr, int subNr, params object[] data)
		{
			sim.Send(CZCom_MessageType.CAN29, dest, cmdClass, nr, subNr, SimClient.Bytes(data));
			return sim.Expect(m => m.Src == dest && m.Dest == 0x10 && m.Nr == nr && m.Sub == subNr && (m.Class == 8 || m.Class == 9), 10000).Data;
		}

		// the stand's focus axis comes to rest at pos: its last move event (0xA3/3)
		private static void ExpectFocusAt(SimClient sim, int pos)
		{
			byte[] at = SimClient.Bytes((byte)15, pos);
			sim.Expect(m => m.Src == Stand && m.Class == 7 && m.Nr == 0xA3 && m.Sub == 3 && m.Data.SequenceEqual(at), 15000);
		}

		private static SimClient StandWith(string controller)
		{
			SimClient sim = new SimClient("MTBSimDevicePhoenix", Nosepiece + FocusAxis);
			sim.AddDevice(controller);
			return sim;
		}

		[Fact]
		public void AutoFocusMovesTheStandsFocusByItsOffsetAndSteps()
		{
			using (SimClient sim = StandWith("MTBSimDeviceAutoFocus"))
			{
				Assert.Equal(SimClient.Bytes((byte)0, 400), Ask(sim, Controller, 25, 0xB3, 14, (byte)0, 400));
				// control-on with a period of 60 s, so no timer cycle comes between: moves by the offset
				Assert.Equal(SimClient.Bytes((byte)0, (byte)1, 600u), Ask(sim, Controller, 25, 0xB3, 1, (byte)0, (byte)1, 600u));
				// two steps of the delta cycle: 0, then -50
				sim.Send(CZCom_MessageType.CAN29, Controller, 25, 0xB3, 3, 0, 0);
				sim.Send(CZCom_MessageType.CAN29, Controller, 25, 0xB3, 3, 0, 0);
				ExpectFocusAt(sim, 350);
				Assert.Equal(SimClient.Bytes((byte)15, 350), Ask(sim, Stand, 0x18, 0xA3, 1, (byte)15));
			}
		}

		[Fact]
		public void DefiniteFocus2MovesTheStandsFocusByOffsetAndCharge()
		{
			using (SimClient sim = StandWith("MTBSimDeviceDefiniteFocus2"))
			{
				// default focus: the stand's focus axis
				Assert.Equal(SimClient.Bytes((byte)0, (byte)0), Ask(sim, Controller, 0x18, 0xB3, 34, (byte)0));
				// offset 300 and charge 20: the offset becomes 320, the focus moves by 320 (before the answer)
				sim.Send(CZCom_MessageType.CAN29, Controller, 0x19, 0xB3, 2, SimClient.Bytes((byte)0, (byte)0x0D, 300, 0, 0, 20));
				ExpectFocusAt(sim, 320);
				Assert.Equal(SimClient.Bytes((byte)0, (byte)0x0D, 320, 320, 320, (short)0),
					sim.Expect(m => m.Src == Controller && m.Class == 9 && m.Sub == 2, 10000).Data);
				Assert.Equal(SimClient.Bytes((byte)15, 320), Ask(sim, Stand, 0x18, 0xA3, 1, (byte)15));
			}
		}

		[Fact]
		public void FocusStabilizerDeltaZStepsMoveTheStandsFocus()
		{
			using (SimClient sim = StandWith("MTBSimDeviceFocusStabilizer"))
			{
				Assert.Equal(SimClient.Bytes((byte)0, (byte)1, 60u), Ask(sim, Controller, 25, 0xB3, 1, (byte)0, (byte)1, 60u));
				sim.Send(CZCom_MessageType.CAN29, Controller, 25, 0xB3, 3, 0, 0);
				sim.Send(CZCom_MessageType.CAN29, Controller, 25, 0xB3, 3, 0, 0);
				ExpectFocusAt(sim, -50);
				Assert.Equal(SimClient.Bytes((byte)15, -50), Ask(sim, Stand, 0x18, 0xA3, 1, (byte)15));
			}
		}

		// A new measuring origin is announced under its own sub-number, and positions count from it.
		[Fact]
		public void FocusAxisMeasuresFromANewOrigin()
		{
			using (SimClient sim = new SimClient("MTBSimDevicePhoenix", FocusAxis))
			{
				sim.Send(CZCom_MessageType.CAN29, Stand, 0x1B, 0xA3, 0x0E, SimClient.Bytes((byte)15, 3000));
				sim.Expect(m => m.Class == 7 && m.Nr == 0xA3 && m.Sub == 0x0E && m.Data.SequenceEqual(SimClient.Bytes((byte)15, 3000)));
				Assert.Equal(SimClient.Bytes((byte)15, -3000), Ask(sim, Stand, 0x18, 0xA3, 0x0F, (byte)15));
			}
		}

		[Fact]
		public void NosepieceMoveCompletesAndClearsTheAquilasImmersion()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceAquila", Nosepiece))
			{
				Assert.Equal(SimClient.Bytes((byte)0, (byte)0), Ask(sim, Stand, 0x19, 0xA0, 0x71, (byte)0, (byte)0));
				Assert.Equal(SimClient.Bytes((byte)0, (byte)1), Ask(sim, Stand, 0x18, 0xA0, 0x71, (byte)0));

				sim.Send(CZCom_MessageType.CAN29, Stand, 0x19, 0xA1, 1, SimClient.Bytes((byte)2, (short)4));
				sim.Expect(m => m.Class == 7 && m.Nr == 0xA0 && m.Sub == 0x71 && m.Data.SequenceEqual(new byte[] { 0, 0 }));
				Assert.Equal(SimClient.Bytes((byte)2, (short)4), sim.Expect(m => m.Class == 9 && m.Nr == 0xA1).Data);
				Assert.Equal(SimClient.Bytes((byte)0, (byte)0), Ask(sim, Stand, 0x18, 0xA0, 0x71, (byte)0));
			}
		}

		[Fact]
		public void ContMoveAndLampDriveToTheirPositions()
		{
			using (SimClient sim = new SimClient("MTBSimDevicePhoenix",
				"<Component Type=\"MTBSimPhxContMove\" CanID=\"6\" Motorization=\"2\" MinPos=\"1\" MaxPos=\"1000\" TypicalDeviation=\"0\" MaxDeviation=\"0\"><TypMovementTime>0.001</TypMovementTime></Component>" +
				"<Component Type=\"MTBSimPhxLamp\" CanID=\"7\" Motorization=\"2\" MinPos=\"1\" MaxPos=\"255\" TypicalDeviation=\"0\" MaxDeviation=\"0\"><TypMovementTime>0.001</TypMovementTime></Component>"))
			{
				Assert.Equal(SimClient.Bytes((byte)6, (short)500), Ask(sim, Stand, 0x19, 0xA2, 1, (byte)6, (short)500));
				// 3200 K: 10.5 V of 12.3 V at MaxPos 255 is position 217
				Assert.Equal(SimClient.Bytes((byte)7, (byte)2), Ask(sim, Stand, 0x19, 0xA0, 0x95, (byte)7, (byte)2));
				byte[] at = SimClient.Bytes((byte)7, (short)217);
				sim.Expect(m => m.Class == 7 && m.Nr == 0xA2 && m.Sub == 3 && m.Data.SequenceEqual(at));
				Assert.Equal(at, Ask(sim, Stand, 0x18, 0xA2, 1, (byte)7));
				// switching off twice keeps the brightness that switching on restores
				Ask(sim, Stand, 0x19, 0xA0, 0x95, (byte)7, (byte)0);
				byte[] dark = SimClient.Bytes((byte)7, (short)1);
				sim.Expect(m => m.Class == 7 && m.Nr == 0xA2 && m.Sub == 3 && m.Data.SequenceEqual(dark));
				Ask(sim, Stand, 0x19, 0xA0, 0x95, (byte)7, (byte)0);
				Ask(sim, Stand, 0x19, 0xA0, 0x95, (byte)7, (byte)1);
				sim.Expect(m => m.Class == 7 && m.Nr == 0xA2 && m.Sub == 3 && m.Data.SequenceEqual(at));
			}
		}

		[Fact]
		public void VirtualFilterMovesItsTwoWheels()
		{
			using (SimClient sim = new SimClient("MTBSimDevicePhoenix",
				"<Component Type=\"MTBSimPhxChanger\" CanID=\"3\" Motorization=\"2\" MaxPos=\"4\"><TypMovementTime>0.01</TypMovementTime></Component>" +
				"<Component Type=\"MTBSimPhxChanger\" CanID=\"4\" Motorization=\"2\" MaxPos=\"4\"><TypMovementTime>0.01</TypMovementTime></Component>" +
				"<Component Type=\"MTBSimPhxVirtualFilter\" CanID=\"5\" Motorization=\"2\" MaxPos=\"16\"><TypMovementTime>0.01</TypMovementTime><Filter1CANId>3</Filter1CANId><Filter2CANId>4</Filter2CANId></Component>"))
			{
				// 7 = wheel 1 at 3, wheel 2 at 2
				Assert.Equal(SimClient.Bytes((byte)5, (short)7), Ask(sim, Stand, 0x19, 0xA1, 1, (byte)5, (short)7));
				Assert.Equal(SimClient.Bytes((byte)3, (short)3), Ask(sim, Stand, 0x18, 0xA1, 1, (byte)3));
				Assert.Equal(SimClient.Bytes((byte)4, (short)2), Ask(sim, Stand, 0x18, 0xA1, 1, (byte)4));
			}
		}

		[Fact]
		public void WSB500AxisMovesWithinItsWholeRange()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceWSB500",
				"<Component Type=\"MTBSimWSB500Axis\" CanID=\"1\" Motorization=\"2\" MinPos=\"-250000\" MaxPos=\"250000\" TypicalDeviation=\"0\" MaxDeviation=\"0\"/>"))
			{
				Assert.Equal(SimClient.Bytes((byte)1, (byte)0, 123456, (short)0), Ask(sim, 95, 25, 95, 2, (byte)1, (byte)0, 123456));
				// clamped to MaxPos, not to half of it as the ITK axis does
				Assert.Equal(SimClient.Bytes((byte)1, (byte)0, 250000, (short)0), Ask(sim, 95, 25, 95, 2, (byte)1, (byte)0, 300000));
			}
		}
	}
}
