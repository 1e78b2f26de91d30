using CZCANSRVLib;
using Xunit;

namespace Tests
{
	public class LedComponentTests
	{
		private const CZCom_MessageType CAN29 = CZCom_MessageType.CAN29;

		// LEDs 1 and 2 from Component elements, each with the wavelength 47<id>.
		private static string Leds(string component, string extra)
		{
			string xml = "";
			for (int id = 1; id <= 2; id++)
			{
				xml += "<Component Type=\"" + component + "\" DevID=\"" + id + "\"><Wavelength>47" + id + "</Wavelength>"
					+ "<OrderNo>000000-0000-00" + id + "</OrderNo>" + extra + "</Component>";
			}
			return xml;
		}

		// LED 2's brightness is set and read back while LED 1 keeps its 100; LED 2 reports the
		// wavelength of its element (Aquarius/Albireo 33 option 2, LED array 12 option 3).
		[Theory]
		[InlineData("MTBSimDeviceAquarius", 0x50, 178, 1, 33, 2, "MTBSimDeviceAquariusLEDCommands", "")]
		[InlineData("MTBSimDeviceAlbireo", 0x50, 178, 1, 33, 2, "MTBSimDeviceAlbireoLEDCommands", "")]
		[InlineData("MTBSimDeviceLEDArray", 89, 180, 0, 12, 3, "MTBSimLEDArrayCommands", "<SerialNo>7</SerialNo><Color>red</Color>")]
		public void LedBrightnessIsSetAndReadBack(string type, int address, int cmdNr, int brightnessSub, int infoSub, byte wavelengthOption, string component, string extra)
		{
			using (SimClient sim = new SimClient(type, Leds(component, extra)))
			{
				sim.Send(CAN29, address, 25, cmdNr, brightnessSub, 2, 0x32, 0);
				SimClient.Message answer = sim.Next();
				Assert.Equal(9, answer.Class);
				Assert.Equal(new byte[] { 2, 0x32, 0 }, answer.Data);

				sim.Send(CAN29, address, 24, cmdNr, brightnessSub, 2);
				Assert.Equal(new byte[] { 2, 0x32, 0 }, sim.Next().Data);
				sim.Send(CAN29, address, 24, cmdNr, brightnessSub, 1);
				Assert.Equal(SimClient.Bytes((byte)1, (short)100), sim.Next().Data);

				sim.Send(CAN29, address, 24, cmdNr, infoSub, 2, wavelengthOption);
				Assert.Equal(SimClient.Bytes((byte)2, wavelengthOption, "472"), sim.Next().Data);
			}
		}

		// LED n sets its connected bit 5 + 3n in the status word (the LED array's module word has
		// none); a lock (0x200: status bit 6) sends the new word as a 176/65 event to the host,
		// node 16.
		[Theory]
		[InlineData("MTBSimDeviceAquarius", 0x50, 178, "MTBSimDeviceAquariusLEDCommands", "", 0x901u)]
		[InlineData("MTBSimDeviceAlbireo", 0x50, 178, "MTBSimDeviceAlbireoLEDCommands", "", 0x901u)]
		[InlineData("MTBSimDeviceLEDArray", 89, 180, "MTBSimLEDArrayCommands", "<SerialNo>7</SerialNo><Color>red</Color>", 0x2081u)]
		public void StatusShowsLedsAndGoesToMonitoringHost(string type, int address, int cmdNr, string component, string extra, uint status)
		{
			using (SimClient sim = new SimClient(type, Leds(component, extra)))
			{
				sim.Send(CAN29, address, 24, cmdNr, 65, 0);
				Assert.Equal(SimClient.Bytes((byte)0, status), sim.Next().Data);

				sim.Send(CAN29, address, 25, cmdNr, 68, 0, 16);
				sim.Next();
				sim.Send(CAN29, address, 25, cmdNr, 66, 0, 0x00, 0x02);
				SimClient.Message monitor = sim.Expect(m => m.Class == 7);
				Assert.Equal(176, monitor.Nr);
				Assert.Equal(65, monitor.Sub);
				Assert.Equal(SimClient.Bytes((byte)0, status | 0x40), monitor.Data);
			}
		}
	}
}
