/*
 * Tests the BIOS-level CAN29 answers of simulated devices through a SimClient that sends a request
 * and reads the next answer. The tests cover each device's identification strings, an error-mode
 * value that is stored and read back, requests that must go unanswered, and a device that has been
 * disposed. Each test builds its own SimClient, so no device state carries from one test to the
 * next. Answers are read in the order the requests were sent, and several tests rely on that to
 * pair an answer with its request.
 */
using System;
using CZCANSRVLib;
using ZENLELIO.MTB.Simulation;
using Xunit;

namespace Tests
{
	public class Can29BiosTests
	{
		// The devices that hold only a BIOS differ by address and strings.
		[Theory]
		[InlineData("MTBSimDeviceCombiWheel", 0x52, "AOPP_FastRevCtrl_Sim")]
		[InlineData("MTBSimDeviceAquilaExtExcitationWheel", 0x53, "AOPP_FastRevCtrl_Sim")]
		[InlineData("MTBSimDeviceAquilaImmersionDevice", 0x54, null)]
		[InlineData("MTBSimDeviceExtLampMirror", 50, null)]
		[InlineData("MTBSimDeviceLaserModuleFRAP", 53, null)]
		[InlineData("MTBSimDeviceHXP120", 54, null)]
		[InlineData("MTBSimDeviceHXP120V", 54, "LEJ_Motorst HXP120 V Sim")]
		[InlineData("MTBSimDeviceREOCMD", 109, null)]
		[InlineData("MTBSimDeviceWegaFLTube", 102, null)]
		[InlineData("MTBSimDeviceCameraChangerCastor", 84, null)]
		[InlineData("MTBSimDeviceCondenserCastor", 7, null)]
		[InlineData("MTBSimDeviceNosepieceCastor", 2, null)]
		[InlineData("MTBSimDevicePrescanCastor", 82, null)]
		[InlineData("MTBSimDeviceReflectorCastor", 1, null)]
		[InlineData("MTBSimDeviceTLLampCastor", 83, null)]
		public void BiosDeviceAnswersItsApplicationName(string type, int address, string applName)
		{
			using (SimClient sim = new SimClient(type))
			{
				// A class 24 request for number 2, sub 9 reads the application name; the asserts
				// expect a class 8 answer with the same number and sub, coming from the device's
				// own address and sent to 0x10.
				sim.Send(CZCom_MessageType.CAN29, address, 24, 2, 9);
				SimClient.Message answer = sim.Next();
				Assert.NotNull(answer);
				Assert.Equal(CZCom_MessageType.CAN29, answer.Type);
				Assert.Equal(address, answer.Src);
				Assert.Equal(0x10, answer.Dest);
				Assert.Equal(8, answer.Class);
				Assert.Equal(2, answer.Nr);
				Assert.Equal(9, answer.Sub);
				// Every device must give a non-empty name, but the exact text is checked only for
				// rows that give an applName, so a null in the data skips that check.
				Assert.NotEqual("", answer.Text);
				if (applName != null)
				{
					Assert.Equal(applName, answer.Text);
				}
			}
		}

		[Fact]
		public void EveryIdentificationStringIsAnswered()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceCombiWheel"))
			{
				string[] expected = { "AT90CAN128", "01.002", "05/03/2011", "01.000", "10/23/2014", "AOPP_FastRevCtrl_Sim", "ZGN_BIOS" };
				// Subs 4 to 10 map onto expected[sub - 4]: sub 4 reads index 0 and sub 10 reads
				// index 6, which covers all seven strings.
				for (int sub = 4; sub <= 10; sub++)
				{
					sim.Send(CZCom_MessageType.CAN29, 0x52, 24, 2, sub);
					SimClient.Message answer = sim.Next();
					Assert.Equal(sub, answer.Sub);
					Assert.Equal(8, answer.Class);
					Assert.Equal(expected[sub - 4], answer.Text);
				}
				// Sub 15 lies outside that range, and its text is only required to be all digits.
				sim.Send(CZCom_MessageType.CAN29, 0x52, 24, 2, 15);
				SimClient.Message serial = sim.Next();
				Assert.Equal(15, serial.Sub);
				Assert.Matches("^[0-9]+$", serial.Text);
			}
		}

		[Fact]
		public void ErrorModeIsStoredAndReadBack()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceCombiWheel"))
			{
				// Class 25 writes and is answered with class 9; the data holds the two written
				// bytes padded with two zeros to four bytes.
				sim.Send(CZCom_MessageType.CAN29, 0x52, 25, 15, 10, 0x34, 0x12);
				SimClient.Message set = sim.Next();
				Assert.Equal(9, set.Class);
				Assert.Equal(new byte[] { 0x34, 0x12, 0, 0 }, set.Data);

				// class 27 stores without an answer, so the next message is the read's
				sim.Send(CZCom_MessageType.CAN29, 0x52, 27, 15, 10, 0x07, 0x00);
				sim.Send(CZCom_MessageType.CAN29, 0x52, 24, 15, 10);
				SimClient.Message read = sim.Next();
				Assert.Equal(8, read.Class);
				// The read returns 0x07 0x00 from the class 27 write, not the earlier 0x34 0x12,
				// so class 27 replaced the stored value.
				Assert.Equal(new byte[] { 0x07, 0 }, read.Data);
			}
		}

		[Fact]
		public void UnknownSubNumberAndOtherAddressGetNoAnswer()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceCombiWheel"))
			{
				// Three requests that must be ignored: sub 11, which lies beyond the
				// identification subs, address 0x53 instead of this device's 0x52, and the CAN11
				// message type.
				sim.Send(CZCom_MessageType.CAN29, 0x52, 24, 2, 11);
				sim.Send(CZCom_MessageType.CAN29, 0x53, 24, 2, 9);
				sim.Send(CZCom_MessageType.CAN11, 0x52, 24, 2, 9);
				// a device answers in order, so the first answer is this request's
				sim.Send(CZCom_MessageType.CAN29, 0x52, 24, 2, 4);
				SimClient.Message answer = sim.Next();
				Assert.Equal(4, answer.Sub);
				// No second message may arrive within 300 ms, so none of the three ignored
				// requests produced a late reply.
				Assert.Null(sim.Next(300));
			}
		}

		[Fact]
		public void DisposedDeviceLeavesTheBusAndTheDeviceList()
		{
			// The client is built outside a using block so the device can be disposed on its own
			// first; sim.Device is still compared after that.
			SimClient sim = new SimClient("MTBSimDeviceCombiWheel");
			MTBSimBase device = (MTBSimBase)sim.Device;
			Assert.Contains(sim.Device, device.AllSimDevices);
			sim.Device.Dispose();
			Assert.DoesNotContain(sim.Device, device.AllSimDevices);
			// Disposing removes the device from AllSimDevices and clears its SimPort, and a
			// request to 0x52 then gets no answer within 500 ms.
			Assert.Null(device.SimPort);

			sim.Send(CZCom_MessageType.CAN29, 0x52, 24, 2, 9);
			Assert.Null(sim.Next(500));
			// The client is disposed last, after its device.
			sim.Dispose();
		}
	}
}
