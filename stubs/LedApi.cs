// Stand-in for the CAN29 command numbers, request classes and LED array sub-commands of the microscope software's API, which is not available here: only the members that the LED simulations use.
namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// CAN29 command numbers; the LED array answers on 180.
	/// </summary>
	public enum ECAN29Commands : short
	{
		LEDARRAY = 180,
	}

	/// <summary>
	/// Request classes: the main controller's request gets a completion (9) like class 25, a
	/// broadcast none like class 27, and the main user's query an answer (8) like class 24.
	/// </summary>
	public enum ECAN29CmdClass : short
	{
		MAIN_USER = 24,
		MAIN_CONTROLLER = 25,
		BROADCAST = 27,
	}

	/// <summary>
	/// Sub-commands of the LED array's per-LED command set (case labels: distinct values).
	/// </summary>
	public enum ESubCmd_LEDArray : short
	{
		LEDARRAY_BRIGHTNESS,
		LEDARRAY_BRIGHTNESS_WITHOUT_AUTOLOCK,
		LEDARRAY_ON,
		LEDARRAY_ON_WITHOUT_AUTOLOCK,
		LEDARRAY_FAN_ON,
		LEDARRAY_FAN_ON_WITHOUT_AUTOLOCK,
		LEDARRAY_FAN_SPEED,
		LEDARRAY_FAN_SPEED_WITHOUT_AUTOLOCK,
		LEDARRAY_UDC_WRITE_DIRECT,
		LEDARRAY_UDC_CONTRAST_NA,
		LEDARRAY_UDC_NUMBER_OF_PATTERN,
		LEDARRAY_UDC_ACTIVE_PATTERN,
		LEDARRAY_UDC_USERINFO,
	}
}
