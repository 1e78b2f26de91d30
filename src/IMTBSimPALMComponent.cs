/*
 * A device component whose commands arrive as one text with a procID.
 */
namespace ZENLELIO.MTB.Simulation
{
	public interface IMTBSimPALMComponent : IMTBSimComponent
	{
		bool ProcessCommand(string cmd, short procID);
	}
}
