/*
 * A device component whose commands arrive as bytes, without a procID.
 */
namespace ZENLELIO.MTB.Simulation
{
	public interface IMTBSimRawComponent : IMTBSimComponent
	{
		bool ProcessCommand(byte[] cmd);
	}
}
