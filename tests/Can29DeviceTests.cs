/*
 * Tests the CAN29 answers of simulated stands, stage and focus axes, ScopeLab devices and a few
 * single devices, each sent through a SimClient and checked against the next message it returns.
 * Expected payloads are built with SimClient.Bytes from typed values, so each field takes the
 * width of its C# type: a byte, short, ushort, uint, int, double or string. The ApoTome test also
 * passes XML to the SimClient constructor, and the WildTMEN test sends a String_OK text command
 * instead of CAN29 class, number and sub.
 */
using System;
using System.Text;
using CZCANSRVLib;
using Xunit;

namespace Tests
{
	public class Can29DeviceTests
	{
		private const CZCom_MessageType CAN29 = CZCom_MessageType.CAN29;

		// The stands differ by addresses and strings: main controller and descriptor tree on the
		// stand's address, a BIOS node on the same bus.
		[Theory]
		[InlineData("MTBSimDevicePhoenix", 25, 21, "PHX_MasterSim", "PHX_ROOT")]
		[InlineData("MTBSimDeviceAquila", 0x19, 0x15, "AQU_MasterSim", "AQU_ROOT")]
		[InlineData("MTBSimDeviceAurora", 25, 21, "AUR_MasterSim", "AUR_ROOT")]
		[InlineData("MTBSimDeviceAxioImagerVarioZ", 25, 21, "IVZ_MasterSim", "PHX_ROOT")]
		[InlineData("MTBSimDeviceAxioImagerZ2M2", 25, 21, "IM2_MasterSim", "PHX_ROOT")]
		public void StandAnswersMainDescriptorAndBiosNode(string type, int address, int biosAddress, string applName, string rootName)
		{
			using (SimClient sim = new SimClient(type))
			{
				// A class 0x19 write to 0xA0, sub 0x90 with data 0, 2 is answered with class 9,
				// echoing the same two bytes from the stand's address.
				sim.Send(CAN29, address, 0x19, 0xA0, 0x90, 0, 2);
				SimClient.Message answer = sim.Next();
				Assert.Equal(address, answer.Src);
				Assert.Equal(9, answer.Class);
				Assert.Equal(new byte[] { 0, 2 }, answer.Data);

				// The BIOS node has its own address but answers the application-name request on
				// the same bus as the stand.
				sim.Send(CAN29, biosAddress, 24, 2, 9);
				answer = sim.Next();
				Assert.Equal(biosAddress, answer.Src);
				Assert.Equal(applName, answer.Text);

				// descriptor 0x1000, entry 1: the name, format Text (9)
				sim.Send(CAN29, address, 0x18, 21, 4, 0x00, 0x10, 1);
				answer = sim.Next();
				Assert.Equal(8, answer.Class);
				// The expected data is descriptor 0x1000, entry 1, format byte 9 and then the root
				// name; several stands share PHX_ROOT, so rootName is a column of its own.
				Assert.Equal(SimClient.Bytes((ushort)0x1000, (byte)1, (byte)9, rootName), answer.Data);
			}
		}

		// The stage and focus devices differ by address and strings: a BIOS and an ITK axis (CAN ID 0).
		[Theory]
		[InlineData("MTBSimDeviceAxioScope", 15, "PHX_Focus Sim")]
		[InlineData("MTBSimDeviceFocusCastor", 15, "CAS_XYZ-Scan Sim")]
		[InlineData("MTBSimDeviceStageXCastor", 38, "CAS_XYZ-Scan Sim")]
		[InlineData("MTBSimDeviceStageYCastor", 39, "CAS_XYZ-Scan Sim")]
		[InlineData("MTBSimDeviceStageXVitro", 38, "Vitro_XYZ Sim")]
		[InlineData("MTBSimDeviceStageYVitro", 39, "Vitro_XYZ Sim")]
		[InlineData("MTBSimDeviceWSB500", 95, "WSB ZPiezo CAN Sim")]
		[InlineData("MTBSimDeviceITKStageXAxis", 38, "PHX_MotV2 Sim")]
		[InlineData("MTBSimDeviceITKStageYAxis", 39, "PHX_MotV2 Sim")]
		[InlineData("MTBSimDeviceScopeLab_Focus", 15, "GEM_Focus Sim")]
		[InlineData("MTBSimDeviceScopeLab_StageX", 38, "GEM_Stage Sim")]
		[InlineData("MTBSimDeviceScopeLab_StageY", 39, "GEM_Stage Sim")]
		public void StageDeviceAnswersAxisStatus(string type, int address, string applName)
		{
			using (SimClient sim = new SimClient(type))
			{
				// Class 24 on number 95, sub 1 with data 0 reads the axis status; the answer must
				// repeat number 95 as class 8.
				sim.Send(CAN29, address, 24, 95, 1, 0);
				SimClient.Message answer = sim.Next();
				Assert.Equal(address, answer.Src);
				Assert.Equal(8, answer.Class);
				Assert.Equal(95, answer.Nr);
				// Initialized, MotorPowerOn, DriverEnabled, TriggerEnabled; error 0
				Assert.Equal(SimClient.Bytes((byte)0, 0x00403008u, (short)0), answer.Data);

				// The same address also answers the BIOS name request, so each device here serves
				// both the axis and the BIOS.
				sim.Send(CAN29, address, 24, 2, 9);
				Assert.Equal(applName, sim.Next().Text);
			}
		}

		[Theory]
		[InlineData("MTBSimDeviceScopeLab_RLTLSwitch", 31, "GEM_RLTLSwitch Sim")]
		[InlineData("MTBSimDeviceScopeLab_FLLEDChanger", 3, "GEM_FLLEDChnager Sim")]
		[InlineData("MTBSimDeviceScopeLab_Nosepiece", 2, "GEM_Nosepiece Sim")]
		[InlineData("MTBSimDeviceScopeLab_ReflectorChanger", 1, "GEM_ReflectorChanger Sim")]
		[InlineData("MTBSimDeviceScopeLab_Lamp", 41, "GEM_Lamp Sim")]
		public void ScopeLabBiosDeviceAnswersItsApplicationName(string type, int address, string applName)
		{
			using (SimClient sim = new SimClient(type))
			{
				// Only the source address and the text are checked here, not the class, number or
				// sub.
				sim.Send(CAN29, address, 24, 2, 9);
				SimClient.Message answer = sim.Next();
				Assert.Equal(address, answer.Src);
				Assert.Equal(applName, answer.Text);
			}
		}

		[Fact]
		public void FluoArcAnswersItsPositionAndRefusesSetsWhileLocked()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceFluoArcCAN29"))
			{
				// Reading number 0x51, sub 2 for ID 0 returns ID 0 followed by position 100 as a
				// short.
				sim.Send(CAN29, 40, 0x18, 0x51, 2, 0);
				SimClient.Message answer = sim.Next();
				Assert.Equal(8, answer.Class);
				Assert.Equal(SimClient.Bytes((byte)0, (short)100), answer.Data);

				// The next message read is the set's answer, so this class 0x1B message produces
				// none; the set to 30 is then answered with ID 0 and 30 followed by the short
				// 0x4C14 instead of a plain echo.
				sim.Send(CAN29, 40, 0x1B, 0x51, 0x61, 0, 1);
				sim.Send(CAN29, 40, 0x19, 0x51, 2, SimClient.Bytes((byte)0, (short)30));
				Assert.Equal(SimClient.Bytes((byte)0, (short)30, (short)0x4C14), sim.Next().Data);
			}
		}

		[Fact]
		public void ApoTomeAnswersWobbleAndDescriptor()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceApoTomeCan29", "<Focus/><Phase/>"))
			{
				sim.Send(CAN29, 0x3A, 0x18, 0x51, 0x80, 3);
				SimClient.Message answer = sim.Next();
				Assert.Equal(8, answer.Class);
				// The read on 0x51, sub 0x80 with data 3 answers a zero byte followed by the
				// ushorts 0, 1 and 1.
				Assert.Equal(SimClient.Bytes((byte)0, (ushort)0, (ushort)1, (ushort)1), answer.Data);

				sim.Send(CAN29, 0x3A, 0x18, 21, 4, 0x00, 0x20, 0x11);
				// Descriptor 0x2000, entry 0x11 comes back with format byte 8 and the value 17.5,
				// which Bytes encodes as a double because the literal is a double.
				Assert.Equal(SimClient.Bytes((ushort)0x2000, (byte)0x11, (byte)8, 17.5), sim.Next().Data);
			}
		}

		[Fact]
		public void WildTMENAnswersAStoredPosition()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceWildTMEN"))
			{
				// The command "0\r" goes to address 256 as text, and the answer is a fixed
				// position string that also ends in a carriage return.
				sim.Send(CZCom_MessageType.String_OK, 256, "0\r");
				Assert.Equal("1.23M-9.87\r", sim.Next().Text);
			}
		}
	}
}
