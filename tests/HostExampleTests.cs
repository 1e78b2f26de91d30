using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
	public class HostExampleTests
	{
		// The host run as a user runs it: the answer to the last line after a wait is printed, and
		// the host ends with 0 while a focus move (ApoTome) and a velocity move (ITK axis) still run.
		[Fact]
		public void HostPrintsTheLastAnswerAndExitsWhileMovesStillRun()
		{
			string config = Path.GetTempFileName();
			File.WriteAllText(config, "<Simulation><Device Type=\"MTBSimDeviceCombiWheel\" Port=\"1\"/>"
				+ "<Device Type=\"MTBSimDeviceApoTomeCan29\" Port=\"2\"><Focus><TypMovementTime>0.05</TypMovementTime></Focus><Phase/></Device>"
				+ "<Device Type=\"MTBSimDeviceITKStageXAxis\" Port=\"3\"/></Simulation>");
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + new System.Uri(typeof(SimHost.Program).Assembly.CodeBase).LocalPath + "\" \"" + config + "\"");
			start.UseShellExecute = false;
			start.RedirectStandardInput = start.RedirectStandardOutput = start.RedirectStandardError = true;
			using (Process host = Process.Start(start))
			{
				host.StandardInput.Write("2 CAN29 0x3A 0x19 0x51 2 02 00 01\n3 CAN29 38 25 95 4 00 00 10 27 00 00\nwait 1000\n1 CAN29 0x52 24 2 9\n");
				host.StandardInput.Close();
				Task<string> errors = host.StandardError.ReadToEndAsync();
				Task<string> output = host.StandardOutput.ReadToEndAsync();
				Assert.True(host.WaitForExit(30000));
				Assert.True(host.ExitCode == 0, errors.Result + output.Result);
				Assert.Contains("AOPP_FastRevCtrl_Sim", output.Result);
				Assert.Equal("", errors.Result);
			}
			File.Delete(config);
		}
	}
}
