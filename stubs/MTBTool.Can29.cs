// Stand-in for the members of the API's static class MTBTool that the CAN29 components and stages use.
namespace ZENLELIO.MTB.MicControl
{
	public static partial class MTBTool
	{
		/// <summary>
		/// CAN address of the WSB500 Z piezo, the piezo focus address the definite focus looks at.
		/// </summary>
		public const short DeviceWSB500 = 95;

		/// <summary>
		/// One byte a character, as ConvertCan29Data packs a string.
		/// </summary>
		public static byte[] StringToByteArray(string text)
		{
			return ConvertCan29Data(text);
		}
	}
}
