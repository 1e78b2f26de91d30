using System;
using System.Xml;

namespace ZENLELIO.MTB.Simulation
{
	/// <summary>
	/// A component of a simulated device; MTBSimBase.Dispose disposes every component through it.
	/// </summary>
	public interface IMTBSimComponent : IDisposable
	{
		void InitFromXML(XmlNode node);
	}
}
