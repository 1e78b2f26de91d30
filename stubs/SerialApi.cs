// Stand-in for the HID part of the microscope software's API (ZENLELIO.MTB.MTBApi29): only what the serial devices use.
namespace ZENLELIO.MTB.MTBApi29
{
	public static class MTBHID29
	{
		/// <summary>
		/// The USB vendor id that the HID devices hand to their base in place of a baud rate.
		/// </summary>
		public static readonly int DEVICE_USB_HID_VENDORID_ZENLELIO = 0;
	}
}
