/*
 * Simulates a changer on a CAN29 base by handing its base, CAN ID and motorization to the changer
 * base with the fixed value 6.
 */
namespace ZENLELIO.MTB.Simulation
{
	public class MTBSimCastorOptovarChanger : MTBSimCAN29Changer
	{
		public MTBSimCastorOptovarChanger(MTBSimBaseCan29 CSBase, string CanID, string Motorization, short MaxPos)
			: base(CSBase, CanID, Motorization,6)
		{

		}
	}
}
