using System;
using CZCANSRVLib;
using Xunit;
using ZENLELIO.MTB.Simulation;

namespace Tests
{
	// The Mac controller's modules as example/devices.xml names them (port 49): stage axes X and Y
	// at device addresses 1 and 2, the filter module at 3 with its two wheels. Low-level frames go
	// to the device's address 0x200: address, command code, then a data length and the data or an
	// answer length, and 0x3a.
	public class MacComponentTests
	{
		private const string Components = "<ControllerType>MAC6000</ControllerType>" +
			"<Component Type=\"MTBSimStageAxisMac\" devAddr=\"1\"/><Component Type=\"MTBSimStageAxisMac\" devAddr=\"2\"/>" +
			"<Component Type=\"MTBSimFilterModuleMac\" devAddr=\"3\"/>" +
			"<Component Type=\"MTBSimFilterChangerMac\" filterwheelIndex=\"1\"/><Component Type=\"MTBSimFilterChangerMac\" filterwheelIndex=\"2\"/>";

		private static void Low(SimClient sim, int addr, char code, params byte[] rest)
		{
			byte[] frame = new byte[rest.Length + 3];
			frame[0] = (byte)addr;
			frame[1] = (byte)code;
			rest.CopyTo(frame, 2);
			frame[frame.Length - 1] = 0x3a;
			sim.Send(CZCom_MessageType.CzMsgMacLowLevel, 0x200, 0, 0, 0, frame);
		}

		// 'T' sets the target, 'G' starts the move, '?' answers 'B' until it ends, 'a' reads the position.
		[Fact]
		public void MacStageAxesMoveToTheirTargets()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceMac", Components))
			{
				int[] targets = { 3000, -3000 };
				for (int axis = 1; axis <= 2; axis++)
				{
					byte[] target = MacLowLevelCommand.MakeIntResponse(targets[axis - 1], 3);
					Low(sim, axis, 'T', 3, target[0], target[1], target[2]);
					Low(sim, axis, 'G');
					Low(sim, axis, '?');
					Assert.Equal("B", sim.Next().Text);
				}
				for (int axis = 1; axis <= 2; axis++)
				{
					DateTime end = DateTime.Now.AddSeconds(10);
					string busy;
					do
					{
						Low(sim, axis, '?');
						busy = sim.Next().Text;
					} while (busy == "B" && DateTime.Now < end);
					Assert.Equal("b", busy);
					Low(sim, axis, 'a', 3);
					Assert.Equal(MacLowLevelCommand.MakeIntResponse(targets[axis - 1], 3), sim.Next().Data);
				}
			}
		}

		// '/' runs an axis at a speed (code 0x800000 - 100: 55296 steps/s); a faster speed ramps up
		// from the speed it runs at, so the axis keeps at least that speed.
		[Fact]
		public void MacStageAxisSpeedChangeRampsFromTheSpeedItRunsAt()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceMac", Components))
			{
				Low(sim, 1, '/', 3, 0x9c, 0xff, 0x7f);
				DateTime end = DateTime.Now.AddSeconds(10);
				byte status;
				do
				{
					Low(sim, 1, '~', 1);
					status = sim.Next().Data[0];
				} while ((status & 0x10) != 0 && DateTime.Now < end);
				Assert.Equal(1, status & 0x11);
				Func<int> position = () =>
				{
					Low(sim, 1, 'a', 3);
					byte[] pos = sim.Next().Data;
					return pos[0] | pos[1] << 8 | pos[2] << 16;
				};
				Low(sim, 1, '/', 3, 0xce, 0xff, 0x7f);
				int before = position();
				System.Threading.Thread.Sleep(200);
				int after = position();
				Assert.True(after - before >= 55296 / 5, "moved " + (after - before) + " in 200 ms");
			}
		}

		// Shutters 0 and 2 open with codes 74 and 79 (status bits 2 and 4), shutter 0 closes with 75;
		// on the MAC6000 the module also answers '?' for its second wheel at its address + 10.
		[Fact]
		public void MacFilterModuleSwitchesShuttersAndAnswersForItsSecondWheel()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceMac", Components))
			{
				Low(sim, 3, (char)74);
				Low(sim, 3, (char)79);
				Low(sim, 3, 's', 1);
				Assert.Equal(new byte[] { 0x14 }, sim.Next().Data);
				Low(sim, 3, (char)75);
				Low(sim, 3, 's', 1);
				Assert.Equal(new byte[] { 0x10 }, sim.Next().Data);
				Low(sim, 13, '?');
				Assert.Equal("b", sim.Next().Text);
			}
		}
	}
}
