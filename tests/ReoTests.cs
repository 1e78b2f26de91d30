/*
 * Tests that drive simulated devices over CAN29 through SimClient. Each test builds one device of
 * a given type on a port of its own, sends requests to the device's address, and checks the
 * answers in the order they arrive. The checks cover class, sub-number and packed data, and
 * sometimes source, command number and ProcID. Requests of class 24 are expected back as class 8,
 * class 25 as class 9, and events set up with class 27 as class 7. The using blocks dispose client
 * and device after each test, and the tests run one after another.
 */
using System;
using System.Diagnostics;
using CZCANSRVLib;
using Xunit;

namespace Tests
{
	public class ReoTests
	{
		private const CZCom_MessageType CAN29 = CZCom_MessageType.CAN29;
		/// <summary>
		/// Device element content for tests that take it: a 0.05 movement time, so moves end
		/// quickly, and the illumination zoom turned on.
		/// </summary>
		private const string Optics = "<TypMovementTime>0.05</TypMovementTime><IlluminationZoom>true</IlluminationZoom>";

		/// <summary>
		/// Expected data goes through the same SimClient.Bytes as sent data, so the C# type of each
		/// value, such as a cast to byte or ushort, decides how it is packed.
		/// </summary>
		private static void AssertAnswer(SimClient.Message answer, int cmdClass, int sub, params object[] data)
		{
			Assert.Equal(cmdClass, answer.Class);
			Assert.Equal(sub, answer.Sub);
			Assert.Equal(SimClient.Bytes(data), answer.Data);
		}

		// One request of each device's own commands and its answer.
		[Theory]
		[InlineData("MTBSimDeviceREOElectronicModule", 40, 24, 0xC2, 1, new byte[0], 8, new byte[] { 0x0C })] // init bits of both lamps
		[InlineData("MTBSimDeviceREOObjectiveTurret", 0x30, 24, 0xE0, 6, new byte[0], 8, new byte[] { 1 })]
		[InlineData("MTBSimDeviceREOSyCop", 0x2C, 24, 0xD0, 0x35, new byte[] { 3 }, 8, new byte[] { 3, 0xFF })]
		[InlineData("MTBSimDeviceREOCLX000Device_67", 103, 25, 0xC4, 2, new byte[] { 0x28, 0 }, 9, new byte[] { 0 })]
		[InlineData("MTBSimDeviceREOCLX000Device_68", 104, 25, 0xC4, 2, new byte[] { 0x28, 0 }, 9, new byte[] { 0 })]
		[InlineData("MTBSimDeviceREOCLX000Device_69", 105, 25, 0xC4, 2, new byte[] { 0x28, 0 }, 9, new byte[] { 0 })]
		[InlineData("MTBSimDeviceREOFlLEDIntermediateTube", 107, 0x19, 0xC3, 3, new byte[] { 2 }, 9, new byte[] { 0 })]
		[InlineData("MTBSimDeviceREOFlLEDIntermediateTube2", 106, 0x19, 0xC3, 3, new byte[] { 2 }, 9, new byte[] { 0x4B, 0x4C })]
		[InlineData("MTBSimDeviceWegaDL450", 101, 24, 0xA0, 1, new byte[0], 8, new byte[] { 1 })]
		[InlineData("MTBSimDeviceWegaMain", 25, 24, 0x45, 1, new byte[0], 8, new byte[] { 0x80 })]
		public void DeviceAnswersItsCommand(string type, int address, int cmdClass, int nr, int sub, byte[] data, int answerClass, byte[] answer)
		{
			// Each row requires that the answer comes from the device's address, keeps the
			// request's command number and sub-number, and carries the given answer class and
			// data.
			using (SimClient sim = new SimClient(type))
			{
				sim.Send(CAN29, address, cmdClass, nr, sub, data);
				SimClient.Message msg = sim.Next();
				Assert.Equal(address, msg.Src);
				Assert.Equal(nr, msg.Nr);
				AssertAnswer(msg, answerClass, sub, answer);
			}
		}

		[Fact]
		public void WegaMainAnswersItsDescriptorTextAndItsBiosNode()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceWegaMain"))
			{
				// The answer repeats the request's ushort and byte, then adds 9 and the descriptor
				// text.
				sim.Send(CAN29, 25, 0x18, 21, 4, SimClient.Bytes((ushort)0x1000, (byte)80));
				AssertAnswer(sim.Next(), 8, 4, (ushort)0x1000, (byte)80, (byte)9, "10x/23Br foc");
				// The request goes to address 21, not 25, and the answer comes from 21, so one
				// device type answers as two nodes.
				sim.Send(CAN29, 21, 24, 2, 9);
				SimClient.Message bios = sim.Next();
				Assert.Equal(21, bios.Src);
				Assert.Equal("WGA_MasterControl Sim", bios.Text);
			}
		}

		[Fact]
		public void FocusMovesToItsTargetAndRefusesTooHighSpeed()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceREOFocus"))
			{
				// A move to 10000 is confirmed with status 0, and the position read with sub 6
				// gives 10000.
				sim.Send(CAN29, 36, 25, 0xB0, 9, SimClient.Bytes(10000));
				AssertAnswer(sim.Next(), 9, 9, (byte)0);
				sim.Send(CAN29, 36, 24, 0xB0, 6);
				AssertAnswer(sim.Next(), 8, 6, 10000);
				// A speed of 101 is answered with no data, and the speed read back stays 100, so
				// 101 was not taken.
				sim.Send(CAN29, 36, 25, 0xB0, 4, 101);
				AssertAnswer(sim.Next(), 9, 4);
				sim.Send(CAN29, 36, 24, 0xB0, 5);
				AssertAnswer(sim.Next(), 8, 5, (byte)100);
			}
		}

		// The tubes differ by address and strings.
		[Theory]
		[InlineData("MTBSimDeviceREOAnalyzerIntermediateTube", 110)]
		[InlineData("MTBSimDeviceREOPhotoIntermediateTube", 111)]
		public void TubeMovesInItsTypMovementTime(string type, int address)
		{
			using (SimClient sim = new SimClient(type, "<TypMovementTime>0.2</TypMovementTime>"))
			{
				// The move answer must not arrive before the configured 0.2 s have passed.
				Stopwatch watch = Stopwatch.StartNew();
				sim.Send(CAN29, address, 0x19, 0xA1, 9, 2);
				AssertAnswer(sim.Next(), 9, 9, (byte)0);
				Assert.True(watch.ElapsedMilliseconds >= 200, "moved in " + watch.ElapsedMilliseconds + " ms");
				sim.Send(CAN29, address, 0x18, 0xA1, 6);
				AssertAnswer(sim.Next(), 8, 6, (byte)2);
			}
		}

		[Fact]
		public void OpticsUnitMovesItsFilterTurretAndZoom()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceREOOpticsUnit", Optics))
			{
				// node state: ready, filter turret, zoom and illumination zoom
				sim.Send(CAN29, 0x20, 24, 0x60, 1);
				AssertAnswer(sim.Next(), 8, 1, (byte)0xBD);
				sim.Send(CAN29, 0x20, 25, 0xA1, 9, 3);
				AssertAnswer(sim.Next(), 9, 9, (byte)0);
				sim.Send(CAN29, 0x20, 24, 0xA1, 6);
				AssertAnswer(sim.Next(), 8, 6, (byte)3);
				// A zoom move to 20 is confirmed, and the read returns two ushort values, both 20.
				sim.Send(CAN29, 0x20, 0x19, 0xA0, 8, SimClient.Bytes((ushort)20));
				AssertAnswer(sim.Next(), 9, 8, (byte)0);
				sim.Send(CAN29, 0x20, 0x18, 0xA0, 6);
				AssertAnswer(sim.Next(), 8, 6, (ushort)20, (ushort)20);
			}
		}

		[Fact]
		public void FocusStopsAtTheProtectedPositionAndTheHardwareStop()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceREOFocus"))
			{
				// limit state monitoring, no poll delay (a step of 1 each)
				sim.Send(CAN29, 36, 27, 0xB0, 16, 0x40, 0, 0x10, 5);
				// protection on at 0: a move down stays there
				sim.Send(CAN29, 36, 25, 0xB0, 20, 1);
				AssertAnswer(sim.Next(), 9, 20, (byte)0);
				// With the protection on at 0, a move of -10 first brings a limit event that
				// carries ProcID 5 from the monitoring request, and only then the move's
				// completion.
				sim.Send(CAN29, 36, 25, 0xB0, 10, SimClient.Bytes(-10));
				SimClient.Message limit = sim.Next();
				AssertAnswer(limit, 7, 3, (byte)0x04);
				Assert.Equal(5, limit.ProcID);
				AssertAnswer(sim.Next(), 9, 10, (byte)0);

				// A move to 600000 ends at 500000, after two limit events, 0x00 then 0x01.
				sim.Send(CAN29, 36, 25, 0xB0, 9, SimClient.Bytes(600000));
				AssertAnswer(sim.Next(), 7, 3, (byte)0x00);
				AssertAnswer(sim.Next(), 7, 3, (byte)0x01);
				AssertAnswer(sim.Next(), 9, 9, (byte)0);
				sim.Send(CAN29, 36, 24, 0xB0, 6);
				AssertAnswer(sim.Next(), 8, 6, 500000);
			}
		}

		[Fact]
		public void FocusRelMoveAnswersOnceWhenItEnds()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceREOFocus"))
			{
				// With a monitoring mask of 0, the move should bring only its own completion.
				sim.Send(CAN29, 36, 27, 0xB0, 16, 0, 0, 0x10, 0);
				sim.Send(CAN29, 36, 25, 0xB0, 10, SimClient.Bytes(-20));
				AssertAnswer(sim.Next(), 9, 10, (byte)0);
				sim.Send(CAN29, 36, 24, 0xB0, 6);
				AssertAnswer(sim.Next(), 8, 6, -20);
				// No second answer arrives within 300 ms, so the relative move completes once.
				Assert.Null(sim.Next(300));
			}
		}

		// Stop during a move: the move's completion first, then the stop's.
		[Theory]
		[InlineData("MTBSimDeviceREOFocus", 36, 0xB0, 9, new byte[] { 0xA0, 0x86, 1, 0 }, 0x82, 0x80)]
		[InlineData("MTBSimDeviceREOOpticsUnit", 0x20, 0xA0, 8, new byte[] { 0xE8, 3 }, 0x09, 0x00)]
		public void StopAnswersAfterTheStoppedMove(string type, int address, int nr, int moveSub, byte[] target, int moving, int stopped)
		{
			// Both devices get the Optics content, and each row uses its own move sub-number and
			// target bytes.
			using (SimClient sim = new SimClient(type, Optics))
			{
				// running state monitoring: stop once the move runs
				sim.Send(CAN29, address, 27, nr, 16, 0x20, 1, 0x10, 0);
				sim.Send(CAN29, address, 25, nr, moveSub, target);
				// The running event comes first, and only then is the stop sent, so the stop hits
				// a move in progress.
				AssertAnswer(sim.Next(), 7, 1, (byte)moving);
				sim.Send(CAN29, address, 25, nr, 12);
				// After the stopped event, the move's completion must come before the stop's.
				AssertAnswer(sim.Next(), 7, 1, (byte)stopped);
				AssertAnswer(sim.Next(), 9, moveSub, (byte)0);
				AssertAnswer(sim.Next(), 9, 12, (byte)0);
			}
		}

		// A target outside 1..positions is refused, and the next move still runs.
		[Theory]
		[InlineData("MTBSimDeviceREOAnalyzerIntermediateTube", 110, 3)]
		[InlineData("MTBSimDeviceREOOpticsUnit", 0x20, 5)]
		public void ChangerRefusesTargetsOutsideItsPositions(string type, int address, int beyond)
		{
			using (SimClient sim = new SimClient(type, Optics))
			{
				// A target one past the last position gets an answer with no data, and so does 0.
				sim.Send(CAN29, address, 0x19, 0xA1, 9, (byte)beyond);
				AssertAnswer(sim.Next(), 9, 9);
				sim.Send(CAN29, address, 0x19, 0xA1, 9, 0);
				AssertAnswer(sim.Next(), 9, 9);
				// After two refusals, a move to 2 still runs and reads back as 2.
				sim.Send(CAN29, address, 0x19, 0xA1, 9, 2);
				AssertAnswer(sim.Next(), 9, 9, (byte)0);
				sim.Send(CAN29, address, 0x18, 0xA1, 6);
				AssertAnswer(sim.Next(), 8, 6, (byte)2);
			}
		}

		[Fact]
		public void ZoomBadApertureErrorGoesWithItsOwnAnswerOnly()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceREOOpticsUnit", Optics))
			{
				sim.Send(CAN29, 0x20, 0x19, 0xA0, 0x20, 0);
				// Aperture 0 is answered with 100 and the short 0x10, while 50 is answered with 50
				// alone, so the error rides only on its own answer.
				AssertAnswer(sim.Next(), 9, 0x20, (byte)100, (short)0x10);
				sim.Send(CAN29, 0x20, 0x19, 0xA0, 0x20, 50);
				AssertAnswer(sim.Next(), 9, 0x20, (byte)50);
				sim.Send(CAN29, 0x20, 0x18, 0xA0, 0x24);
				AssertAnswer(sim.Next(), 8, 0x24, (ushort)135);
			}
		}

		[Fact]
		public void FlLedTubeEventsCarryTheMonitoringProcID()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceREOFlLEDIntermediateTube"))
			{
				// Monitoring is set up with ProcID 7, and both the intensity event and the switch
				// event must carry it.
				sim.Send(CAN29, 107, 0x1B, 0xC3, 0x10, 1, 0, 0x10, 7);
				sim.Send(CAN29, 107, 0x19, 0xC3, 2, SimClient.Bytes((short)500));
				SimClient.Message evt = sim.Next();
				AssertAnswer(evt, 7, 2, (short)500);
				Assert.Equal(7, evt.ProcID);
				AssertAnswer(sim.Next(), 9, 2, (byte)0);
				sim.Send(CAN29, 107, 0x19, 0xC3, 3, 0);
				evt = sim.Next();
				AssertAnswer(evt, 7, 3, (byte)0);
				Assert.Equal(7, evt.ProcID);
			}
		}
	}
}
