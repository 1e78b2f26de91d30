namespace ZENLELIO.MTB.Simulation
{
	/// <summary>
	/// The module state that the incubation channels and module commands read.
	/// </summary>
	public interface IMTBSimPeConModuleBase
	{
		byte LockMask { get; }

		byte[] MonitoringNodes { get; }
	}
}
