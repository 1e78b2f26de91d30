using System;
using CZCANSRVLib;
using Xunit;

namespace Tests
{
	public class IncubationTests
	{
		private const int TempModule = 73;

		private static void Send(SimClient sim, int cmdClass, int cmdNr, int subNr, byte[] data)
		{
			sim.Send(CZCom_MessageType.CAN29, TempModule, cmdClass, cmdNr, subNr, data);
		}

		// The modules differ by address and strings: a BIOS, the module commands on 0xB0 (with one
		// of the module's own sub-commands) and channels on 0xB1 picked by data byte 0.
		[Theory]
		[InlineData("MTBSimDevicePeConTemperatureModule", 73, "PeCon_DevHeater Sim", 4, "Channel 4", 32, new byte[] { 0, 234, 0 })]
		[InlineData("MTBSimDeviceIbidiTemperatureModule", 73, "ibidi_DevHeater Sim", 4, "XL", 33, new byte[] { 0, 56, 0 })]
		[InlineData("MTBSimDevicePeConCO2Module", 74, "PeCon_CO2 Sim", 2, "Humidifier Channel", 35, new byte[] { 0, 2 })]
		[InlineData("MTBSimDeviceIbidiCO2Module", 74, "ibidi_CO2 Sim", 2, "Hum%", 36, new byte[] { 0, 3 })]
		[InlineData("MTBSimDevicePeConO2Module", 75, "PeCon_O2 Sim", 1, "O2 Channel", 37, new byte[] { 0, 17, 0 })]
		[InlineData("MTBSimDeviceIbidiO2Module", 75, "ibidi_O2 Sim", 1, "O2%", 38, new byte[] { 0, 10, 0 })]
		[InlineData("MTBSimDevicePeConAirHeaterModule", 76, "PeCon_AirHeater Sim", 1, "Air Heater", 35, new byte[] { 0, 2 })]
		[InlineData("MTBSimDevicePeConThermostatSwitchModule", 78, "PeCon_ThermSwitch Sim", 2, "Circulator 2", 40, new byte[] { 0, 1 })]
		public void ModuleAnswersBiosModuleCommandsAndChannels(string type, int address, string applName, int lastChannel, string channelName, int moduleSub, byte[] moduleData)
		{
			using (SimClient sim = new SimClient(type))
			{
				sim.Send(CZCom_MessageType.CAN29, address, 24, 2, 9);
				Assert.Equal(applName, sim.Next().Text);

				sim.Send(CZCom_MessageType.CAN29, address, 24, 0xB0, 0x32, 1);
				SimClient.Message answer = sim.Next();
				Assert.Equal(8, answer.Class);
				Assert.Equal(SimClient.Bytes((byte)1, "001-23-4567"), answer.Data);

				sim.Send(CZCom_MessageType.CAN29, address, 24, 0xB0, moduleSub, 0);
				Assert.Equal(moduleData, sim.Next().Data);

				// channel 1 reads 20.0 °C; the last channel answers its name
				sim.Send(CZCom_MessageType.CAN29, address, 24, 0xB1, 1, 1);
				answer = sim.Next();
				Assert.Equal(address, answer.Src);
				Assert.Equal(SimClient.Bytes((byte)1, (short)200), answer.Data);
				sim.Send(CZCom_MessageType.CAN29, address, 24, 0xB1, 5, (byte)lastChannel);
				Assert.Equal(SimClient.Bytes((byte)lastChannel, channelName), sim.Next().Data);
			}
		}

		[Fact]
		public void LockedChannelRefusesSetsAndLockedOnlySetsNeedTheLock()
		{
			using (SimClient sim = new SimClient("MTBSimDevicePeConTemperatureModule"))
			{
				// lock bit 0 is channel 1; a bit already held refuses the whole request (20)
				Send(sim, 25, 0xB0, 0x42, SimClient.Bytes((byte)0, (byte)1));
				Assert.Equal(SimClient.Bytes((byte)0, (byte)1), sim.Next().Data);
				Send(sim, 25, 0xB0, 0x42, SimClient.Bytes((byte)0, (byte)3));
				Assert.Equal(SimClient.Bytes((byte)0, (byte)3, (short)20), sim.Next().Data);

				// locked channel 1: set value refused with the old value, on/off too
				Send(sim, 25, 0xB1, 2, SimClient.Bytes((byte)1, (short)300));
				Assert.Equal(SimClient.Bytes((byte)1, (short)200, (short)20), sim.Next().Data);
				Send(sim, 25, 0xB1, 3, SimClient.Bytes((byte)1, (byte)1));
				Assert.Equal(SimClient.Bytes((byte)1, (byte)0, (short)20), sim.Next().Data);
				Send(sim, 25, 0xB1, 0x82, SimClient.Bytes((byte)1, (short)300));
				Assert.Equal(SimClient.Bytes((byte)1, (short)300), sim.Next().Data);

				// unlocked channel 2: the locked-only twins answer 35, the plain set is taken
				Send(sim, 25, 0xB1, 0x82, SimClient.Bytes((byte)2, (short)300));
				Assert.Equal(SimClient.Bytes((byte)2, (short)200, (short)35), sim.Next().Data);
				Send(sim, 25, 0xB1, 0x83, SimClient.Bytes((byte)2, (byte)1));
				Assert.Equal(SimClient.Bytes((byte)2, (byte)0, (short)35), sim.Next().Data);
				Send(sim, 25, 0xB1, 2, SimClient.Bytes((byte)2, (short)250));
				Assert.Equal(SimClient.Bytes((byte)2, (short)250), sim.Next().Data);

				// after the release channel 1 takes plain sets again
				Send(sim, 25, 0xB0, 0x43, SimClient.Bytes((byte)0, (byte)1));
				Assert.Equal(SimClient.Bytes((byte)0, (byte)1), sim.Next().Data);
				Send(sim, 25, 0xB1, 2, SimClient.Bytes((byte)1, (short)210));
				Assert.Equal(SimClient.Bytes((byte)1, (short)210), sim.Next().Data);
			}
		}

		[Fact]
		public void EventsGoOnlyToMonitorsOfNode16Or17()
		{
			using (SimClient sim = new SimClient("MTBSimDevicePeConTemperatureModule"))
			{
				// no monitor: only the answer
				Send(sim, 25, 0xB1, 2, SimClient.Bytes((byte)1, (short)201));
				Assert.Equal(9, sim.Next().Class);

				Send(sim, 25, 0xB0, 1, SimClient.Bytes((byte)0, (byte)16));
				Assert.Equal(SimClient.Bytes((byte)0, (byte)16), sim.Next().Data);

				// a lock changes the module status: the event has the layout of the status read
				Send(sim, 25, 0xB0, 0x42, SimClient.Bytes((byte)0, (byte)4));
				SimClient.Message status = sim.Next();
				Assert.Equal(7, status.Class);
				Assert.Equal(0x10, status.Sub);
				Assert.Equal(SimClient.Bytes((byte)0, 0x00800001u), status.Data);
				Assert.Equal(9, sim.Next().Class);

				// control on: an event, then the actual value steps toward the set point
				Send(sim, 25, 0xB1, 3, SimClient.Bytes((byte)1, (byte)1));
				Assert.Equal(SimClient.Bytes((byte)1, (byte)1), sim.Next().Data);
				Assert.Equal(9, sim.Next().Class);
				SimClient.Message step = sim.Next();
				Assert.Equal(7, step.Class);
				Assert.Equal(1, step.Sub);
				Assert.Equal(SimClient.Bytes((byte)1, (short)201), step.Data);

				// the monitor stops: a change answers without event
				Send(sim, 25, 0xB0, 2, SimClient.Bytes((byte)0, (byte)16));
				Assert.Equal(SimClient.Bytes((byte)0, (byte)16), sim.Next().Data);
				Send(sim, 25, 0xB1, 6, SimClient.Bytes((byte)1, (byte)3));
				SimClient.Message answer = sim.Next();
				Assert.Equal(9, answer.Class);
				Assert.Equal(SimClient.Bytes((byte)1, (byte)3), answer.Data);
			}
		}
	}
}
