/*
 * Simulates a changer on a CAN29 base by handing its base, CAN ID and motorization to the changer
 * base with the fixed value 5.
 */
namespace ZENLELIO.MTB.Simulation
{
	public class MTBSimCastorObjectiveChanger : MTBSimCAN29Changer
	{
		public MTBSimCastorObjectiveChanger(MTBSimBaseCan29 CSBase, string CanID, string Motorization, short MaxPos)
			: base(CSBase, CanID, Motorization,5)
		{

		}
	}
}
