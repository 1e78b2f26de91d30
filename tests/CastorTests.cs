using System.Collections.Generic;
using System.Text;
using CZCANSRVLib;
using ZENLELIO.MTB.API;
using ZENLELIO.MTB.MicControl;
using Xunit;

namespace Tests
{
	public class CastorTests
	{
		private const CZCom_MessageType CAN29 = CZCom_MessageType.CAN29;

		// Main controller on 25 with its BIOS node on 21, the descriptor tree (16-bit entry codes)
		// and the temperature channel on 0xB1.
		[Fact]
		public void CastorMainAnswersStateBiosNodeDescriptorAndChannel()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceCastorMain"))
			{
				sim.Send(CAN29, 25, 0x18, 0xA0, 0x01);
				Assert.Equal(new byte[] { 0x80 }, sim.Expect(m => m.Src == 25 && m.Class == 8).Data);
				// trigger generators are 0 to 2: generator 3 answers zeros and GenericValueError
				sim.Send(CAN29, 25, 0x18, 0xA0, 0x61, 3);
				Assert.Equal(SimClient.Bytes((byte)3, 0u, 0u, (ushort)0, (short)Can29ErrorCodes.GenericValueError), sim.Expect(m => m.Src == 25).Data);

				sim.Send(CAN29, 21, 24, 2, 9);
				Assert.Equal("CAS_MasterControl Sim", sim.Expect(m => m.Src == 21).Text);

				byte xMax = (byte)MTBCan29EntryCode.LIMIT_ScanXmax;
				sim.Send(CAN29, 25, 0x18, 21, 4, SimClient.Bytes((ushort)4096, xMax));
				Assert.Equal(SimClient.Bytes((ushort)4096, xMax, (byte)5, 8000000), sim.Expect(m => m.Src == 25).Data);
				byte monADCZ = (byte)MTBCan29EntryCodePiStage.PiStage_MonADCZ;
				sim.Send(CAN29, 25, 0x18, 21, 4, SimClient.Bytes((ushort)5888, monADCZ));
				Assert.Equal(SimClient.Bytes((ushort)5888, monADCZ, (byte)5, -60000), sim.Expect(m => m.Src == 25).Data);

				sim.Send(CAN29, 25, 24, 0xB1, 1, 1);
				Assert.Equal(SimClient.Bytes((byte)1, (short)200), sim.Expect(m => m.Src == 25 && m.Nr == 0xB1).Data);
			}
		}

		// Stage position codes of 50 and more switch the soft limits to INITIAL, lower ones to
		// INACTIVE; the axes at 38/39 get the window and move into it, the focus at 15 is clamped.
		[Fact]
		public void CastorMainPositionCodesSetSoftLimitsAndMoveTheAxes()
		{
			using (SimClient sim = new SimClient(null))
			{
				sim.AddDevice("MTBSimDeviceFocusCastor");
				sim.AddDevice("MTBSimDeviceStageXCastor");
				sim.AddDevice("MTBSimDeviceStageYCastor");
				sim.AddDevice("MTBSimDeviceCastorMain");

				sim.Send(CAN29, 25, 0x19, 0xA0, 0x50, (byte)POSITION_CODE.SLIDE_1);
				Assert.Equal(SimClient.Bytes(-295000000, -275000000, -70000000, -10000000, (byte)SOFT_LIMITS.INITIAL),
					sim.Expect(m => m.Class == 7 && m.Sub == 0x5B).Data);
				Assert.Equal(SimClient.Bytes((byte)POSITION_CODE.SLIDE_1, -301000000, -78000000), sim.Expect(m => m.Class == 9 && m.Sub == 0x50).Data);
				sim.Send(CAN29, 38, 24, 95, 9, 0);
				Assert.Equal(SimClient.Bytes((byte)0, -295000000, (short)0), sim.Expect(m => m.Src == 38 && m.Class == 8).Data);
				sim.Send(CAN29, 39, 24, 95, 2, 0);
				Assert.Equal(SimClient.Bytes((byte)0, -40000000, (short)0), sim.Expect(m => m.Src == 39 && m.Class == 8).Data);

				sim.Send(CAN29, 25, 0x19, 0xA0, 0x50, (byte)POSITION_CODE.TRANSPORT_POS);
				Assert.Equal((byte)SOFT_LIMITS.INACTIVE, sim.Expect(m => m.Class == 7 && m.Sub == 0x5B).Data[16]);

				sim.Send(CAN29, 25, 0x19, 0xA0, 0x58, SimClient.Bytes((byte)Focus.PH2_RngL, 20000000));
				sim.Expect(m => m.Class == 9 && m.Sub == 0x58);
				sim.Send(CAN29, 15, 24, 95, 2, 0);
				Assert.Equal(SimClient.Bytes((byte)0, 15000000, (short)0), sim.Expect(m => m.Src == 15 && m.Class == 8).Data);
			}
		}

		// A stabilisation step locks the focus at 15, moves it by the step plus the new user offset
		// and unlocks it.
		[Fact]
		public void DefiniteFocusStepMovesTheFocus()
		{
			using (SimClient sim = new SimClient(null))
			{
				sim.AddDevice("MTBSimDeviceFocusCastor");
				sim.AddDevice("MTBSimDeviceCastorDefiniteFocus");

				sim.Send(CAN29, 0x60, 25, 179, 2, SimClient.Bytes((byte)0, 1000));
				Assert.Equal(SimClient.Bytes((byte)0, 1000, (byte)0), sim.Expect(m => m.Src == 0x60 && m.Sub == 2).Data);
				sim.Send(CAN29, 0x60, 25, 179, 3, 0);
				Assert.Equal(new byte[] { 0, 1 }, sim.Expect(m => m.Dest == 15 && m.Sub == 97).Data);
				// the first step of the cycle is 0
				Assert.Equal(SimClient.Bytes((byte)0, (byte)0, 1000), sim.Expect(m => m.Dest == 15 && m.Sub == 19).Data);
				Assert.Equal(new byte[] { 0 }, sim.Expect(m => m.Src == 0x60 && m.Sub == 3).Data);
			}
		}

		// Without a focus the step fails with 0x62 after the read times out; the failed cycle counts
		// as finished, so a stop does not wait the 2 s for it.
		[Fact]
		public void DefiniteFocusStepWithoutFocusFailsAndLetsAStopThrough()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceCastorDefiniteFocus"))
			{
				sim.Send(CAN29, 0x60, 25, 179, 3, 0);
				Assert.Equal(SimClient.Bytes((byte)0, (short)0x62), sim.Expect(m => m.Src == 0x60 && m.Sub == 3).Data);
				sim.Send(CAN29, 0x60, 25, 179, 10, 0);
				sim.Expect(m => m.Src == 0x60 && m.Sub == 10, 1500);
			}
		}

		[Fact]
		public void LoaderAnswersItsStatus()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceLoaderCastor"))
			{
				sim.Send(CAN29, 106, 0x18, 0x99, 1);
				// initialised, motor power, both magazines
				Assert.Equal(SimClient.Bytes((byte)0, 53u), sim.Expect(m => m.Src == 106).Data);
			}
		}

		// Magazine 1 starts with the even slots filled (slot n is bit 12 - n): a plate comes only
		// from a filled slot, which it leaves empty.
		[Fact]
		public void LoaderTakesPlatesOnlyFromFilledSlots()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceLoaderCastor"))
			{
				sim.Send(CAN29, 106, 0x19, 0x99, 0xC2, SimClient.Bytes((byte)0, (ushort)1, (ushort)1));
				Assert.Equal(SimClient.Bytes((byte)0, (ushort)1, (ushort)1, (short)111), sim.Expect(m => m.Src == 106).Data);
				sim.Send(CAN29, 106, 0x19, 0x99, 0xC2, SimClient.Bytes((byte)0, (ushort)1, (ushort)2));
				Assert.Equal(SimClient.Bytes((byte)0, (ushort)1, (ushort)2), sim.Expect(m => m.Src == 106).Data);
				sim.Send(CAN29, 106, 0x19, 0x99, 0xC2, SimClient.Bytes((byte)0, (ushort)1, (ushort)2));
				Assert.Equal(SimClient.Bytes((byte)0, (ushort)1, (ushort)2, (short)111), sim.Expect(m => m.Src == 106).Data);
			}
		}

		// The objective's XML comes in pieces of 253 bytes, the last (shorter) one as String255; an
		// unknown objective gets one empty String255. The descriptor holds the calibration values.
		[Fact]
		public void ObjectiveControlAnswersXmlInPiecesAndDescriptor()
		{
			using (SimClient sim = new SimClient("MTBSimDeviceObjectiveControlCastor"))
			{
				sim.Send(CAN29, 98, 0x15, 0xA5, 16, SimClient.Bytes("430039-9030-000"));
				StringBuilder xml = new StringBuilder();
				List<int> pieces = new List<int>();
				SimClient.Message piece;
				do
				{
					piece = sim.Expect(m => m.Src == 98);
					pieces.Add(piece.Class * 1000 + piece.Data.Length);
					xml.Append(piece.Text);
				}
				while (piece.Class == 5);
				Assert.Equal(new int[] { 5253, 5253, 5253, 9002 }, pieces);
				Assert.StartsWith("<?xml", xml.ToString());
				Assert.EndsWith("</mode></obj>", xml.ToString());

				sim.Send(CAN29, 98, 0x15, 0xA5, 16, SimClient.Bytes("unknown"));
				piece = sim.Expect(m => m.Src == 98);
				Assert.Equal(9, piece.Class);
				Assert.Equal(new byte[] { 0 }, piece.Data);

				sim.Send(CAN29, 98, 0x18, 21, 4, SimClient.Bytes((ushort)0x2000, (byte)65));
				Assert.Equal(SimClient.Bytes((ushort)0x2000, (byte)65, (byte)4, (ushort)1100), sim.Expect(m => m.Src == 98).Data);
			}
		}

		// The six objectives differ by address: descriptor entry 22 (Long 1100) and the file in
		// pieces, the last one final.
		[Theory]
		[InlineData("MTBSimDeviceMotKorrObjective1", 1)]
		[InlineData("MTBSimDeviceMotKorrObjective2", 2)]
		[InlineData("MTBSimDeviceMotKorrObjective3", 3)]
		[InlineData("MTBSimDeviceMotKorrObjective4", 4)]
		[InlineData("MTBSimDeviceMotKorrObjective5", 5)]
		[InlineData("MTBSimDeviceMotKorrObjective6", 6)]
		public void MotKorrObjectiveAnswersDescriptorAndFile(string type, int address)
		{
			using (SimClient sim = new SimClient(type))
			{
				sim.Send(CAN29, address, 0x18, 21, 4, SimClient.Bytes((ushort)0x2010, (byte)22));
				Assert.Equal(SimClient.Bytes((ushort)0x2010, (byte)22, (byte)5, 1100), sim.Expect(m => m.Src == address).Data);

				sim.Send(CAN29, address, 0x15, (int)MTBMotKorrObjReqCmds.cmd_FileTransfer, (int)MTBMotKorrObjReqCmds.req_FileTransfer, SimClient.Bytes("obj"));
				SimClient.Message first = sim.Expect(m => m.Src == address);
				SimClient.Message last = sim.Expect(m => m.Src == address);
				Assert.Equal(new int[] { 5, 253, 9 }, new int[] { first.Class, first.Data.Length, last.Class });
				Assert.EndsWith("</obj>", last.Text);
			}
		}
	}
}
