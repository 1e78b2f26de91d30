/*
 * A device component whose commands arrive as bytes with a procID.
 */
namespace ZENLELIO.MTB.Simulation
{
	public interface IMTBSimHIDComponent : IMTBSimComponent
	{
		bool ProcessCommand(byte[] cmd, short procID);
	}
}
