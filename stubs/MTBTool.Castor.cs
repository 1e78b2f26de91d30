// Stand-in for the members of the API's static class MTBTool that the Castor devices use.
namespace ZENLELIO.MTB.MicControl
{
	public static partial class MTBTool
	{
		/// <summary>
		/// Data bytes a CAN29 answer carries at most, the piece size of a text answered in pieces
		/// (253, as the objective control cuts its pieces).
		/// </summary>
		public const int CAN29_CMD_MAX_DATA_BYTES = 253;

		public static class Config
		{
			public static class LoaderCastorSimulation
			{
				public enum MagazinNumber : ushort
				{
					magazine1 = 1,
					magazine2 = 2,
				}
			}
		}
	}
}
