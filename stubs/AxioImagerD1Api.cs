// Stand-in for the AxioImager D1 command, class, status and lamp-mode constants of the microscope software's API: only the members that the simulation uses.
namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Command numbers of the D1 components; the system's 0xA0 is the one the focus devices send
	/// their lock requests (0xE2/0xE3) to.
	/// </summary>
	public enum AxioImagerD1CmdNr : short
	{
		System = 0xA0,
		Changer = 0xA1,
	}

	/// <summary>
	/// Request sub-numbers of the D1 changer; 7 is left out, it is the status read of every
	/// component.
	/// </summary>
	public enum AxioImagerD1CmdSubNr : short
	{
		Init = 1,
		Stop = 2,
		MoveAbsolute = 3,
		MoveRelative = 4,
		GetPosition = 5,
		GetMaxPosition = 6,
		Monitoring = 8,
	}

	public enum AxioImagerD1Monitoring : byte
	{
		Off = 0,
		On = 1,
	}

	public enum AxioImagerD1CanCmdNr : short
	{
		CANCMDNR_CONT_MOVE = 0xA2,
	}

	/// <summary>
	/// Request classes and their answer classes; a MOVE (0x19) is answered with MOVE_ANSWER (9), a
	/// MOVE_W_ANSWER (0x1B, without answer) is not answered.
	/// </summary>
	public enum AxioImagerD1CanCmdClasses : short
	{
		CANCMDCLASS_STATUS = 0x07,
		CANCMDCLASS_ANSWER = 0x08,
		CANCMDCLASS_MOVE_ANSWER = 0x09,
		CANCMDCLASS_SET_ANSWER = 0x0D,
		CANCMDCLASS_GET = 0x18,
		CANCMDCLASS_MOVE = 0x19,
		CANCMDCLASS_MOVE_W_ANSWER = 0x1B,
		CANCMDCLASS_SET = 0x1D,
	}

	/// <summary>
	/// Sub-numbers of the continuous axes, lamps and virtual filters; the position events are 1, 2
	/// and 3, and stop and the two position reads are those of the changer.
	/// </summary>
	public enum AxioImagerD1CanCmdSubNr : short
	{
		CANCMDSUBNR_POS_START = 1,
		CANCMDSUBNR_POS_STATUS = 2,
		CANCMDSUBNR_POS_STOP = 3,
		CANCMDSUBNR_STOP = AxioImagerD1CmdSubNr.Stop,
		CANCMDSUBNR_GET_TARGETPOSITION = AxioImagerD1CmdSubNr.MoveAbsolute,
		CANCMDSUBNR_GET_TARGET = AxioImagerD1CmdSubNr.GetPosition,
		CANCMDSUBNR_GET_HAUPT_SPEC = 9,
		CANCMDSUBNR_GET_UNIT = 10,
		CANCMDSUBNR_SET_CURRENTSPEED = 11,
		CANCMDSUBNR_SET_MAXPOS = 12,
		LAMPCMD_SETMODE = 13,
	}

	public enum AxioImagerD1AnswerStatusCode : short
	{
		AXIOIM_ERR_RET_SUCCESS = 0,
		AXIOIM_ERR_RET_INVALID_PARAMETER = 1,
		AXIOIM_ERR_RET_NOT_QUERYABLE = 2,
		AXIOIM_ERR_RET_INVALID_UNIT = 3,
		AXIOIM_ERR_RET_INVALID_POS = 10,
		AXIOIM_ERR_RET_INVALID_RELPOS = 10,
		AXIOIM_ERR_RET_MOVE_STOPPED = 17,
	}

	/// <summary>
	/// Lamp modes; any mode above 3200K is invalid.
	/// </summary>
	public enum AxioImagerD1LampMode : short
	{
		LAMPOMODE_OFF = 0,
		LAMPOMODE_ON = 1,
		LAMPOMODE_3200K = 2,
	}
}
