/*
 * A device component with three command entry points: high-level text, low-level bytes and request
 * bytes, each with a procID.
 */
namespace ZENLELIO.MTB.Simulation
{
	public interface IMTBSimMacComponent : IMTBSimComponent
	{
		bool ProcessHighLevelCommand(string cmd, short procID);

		bool ProcessLowLevelCommand(byte[] cmd, short procID);

		bool ProcessReqCommand(byte[] cmd, short procID);
	}
}
