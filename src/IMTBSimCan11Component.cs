/*
 * A device component whose commands arrive as a command text, a parameter text and a procID.
 */
namespace ZENLELIO.MTB.Simulation
{
	public interface IMTBSimCan11Component : IMTBSimComponent
	{
		bool ProcessCommand(string cmd, string param, short procID);
	}
}
