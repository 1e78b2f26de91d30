using System;
using System.Collections;

namespace ZENLELIO.MTB.Simulation
{
	/// <summary>
	/// A simulated device, as the host program and the other devices see it.
	/// </summary>
	public interface IMTBSimDevice : IDisposable
	{
		ArrayList Components { get; }

		void StartSimulation();

		void StopSimulation();

		void AddComponent(Object simComponent);
	}
}
