namespace ZENLELIO.MTB.Simulation
{
	public interface IMTBSimCan29Component : IMTBSimComponent
	{
		/// <summary>
		/// True when the command is handled, so no later component sees it.
		/// </summary>
		bool ProcessCommand(short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID, byte[] dataBytes);

		void LocksChanged(object locks);

		void StartSimulation();
	}
}
