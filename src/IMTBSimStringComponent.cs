/*
 * A device component whose commands arrive as one string with a procID.
 */
namespace ZENLELIO.MTB.Simulation
{
	public interface IMTBSimStringComponent : IMTBSimComponent
	{
		bool ProcessCommand(string cmd, short procID);
	}
}
