// Stand-in for the CAN29 command, class and error constants of the microscope software's API, which is not available here: only the members that the simulation uses.
using System;

namespace ZENLELIO.MTB
{
	/// <summary>
	/// Command numbers of the CAN29 components; the servo's 0x51 is the one the servo sets.
	/// </summary>
	public enum CAN29CmdNr : short
	{
		Changer = 0x50,
		Servo = 0x51,
	}
}

namespace ZENLELIO.MTB.Api
{
	public enum MTBCmdClass : short
	{
		MTB_CMD_CLASS_GET_INFO = 0x15,
		MTB_CMD_CLASS_GET_VALUE = 0x18,
		MTB_CMD_CLASS_SET_VALUE = 0x19,
		MTB_CMD_CLASS_SET_VALUE_ACK = 0x1B,
	}

	public enum MTBStatus : short
	{
		MTB_STATUS_VALUE = 0x08,
		MTB_STATUS_SET_ACK = 0x09,
	}

	public enum CAN29AnswerCodes : short
	{
		CAN29_GET_POS_ANSWER_END = 0x05,
		CAN29_GET_POS_ANSWER = 0x07,
	}

	public enum CAN29ErrorCodes : short
	{
		NO_ERROR = 0,
		ERR_INVALID_DATA_RANGE = 10,
		ERR_DEVICE_STOPPED = 0x11,
	}

	/// <summary>
	/// Sub-command numbers of the changer and servo commands; the no-lock variants lie 16 above
	/// their plain ones.
	/// </summary>
	public enum CAN29SubCmdNr : short
	{
		CAN29_SUB_CMD_NR_NEW_STATUS = 1,
		CAN29_SUB_CMD_NR_ABS_POS_CHANGE = 2,
		CAN29_SUB_CMD_NR_REL_POS_CHANGE = 3,
		CAN29_SUB_CMD_NR_ABS_POS_READ = 5,
		CAN29_SUB_CMD_NR_STOP = 6,
		CAN29_SUB_CMD_NR_MAX_VALUE = 8,
		CAN29_SUB_CMD_NR_ABS_POS_CHANGE_NOLOCK = 18,
		CAN29_SUB_CMD_NR_REL_POS_CHANGE_NOLOCK = 19,
		CAN29_SUB_CMD_NR_START_MON = 0x20,
		CAN29_SUB_CMD_NR_LOCKSTATE = 0x61,
		CAN29_SUB_CMD_NR_TRIGGER_MODE = 0x70,
		CAN29_SUB_CMD_NR_TRIGGER_POS_LIST = 0x71,
		CAN29_SUB_CMD_NR_GET_TRIGGER_POS_DATA = 0x72,
		CAN29_SUB_CMD_NR_CLEAR_TRIGGER_POS_LIST = 0x73,
		CAN29_SUB_CMD_NR_GET_NO_OF_TRIGGER_POS_LIST = 0x74,
		CAN29_SUB_CMD_NR_GET_MAX_NO_OF_TRIGGER_POS_LIST = 0x75,
		CAN29_SUB_CMD_NR_TRIGGER_POS_LIST_PTR = 0x76,
		CAN29_SUB_CMD_NR_TRIGGER_LIST_XCL = 0x77,
		CAN29_SUB_CMD_NR_TRIGGER_POS_LIST_STEP = 0x78,
	}

	public enum CAN29DevID : byte
	{
		CAN29_DEV_ID_STEPPER_MOT_CHANGER_HXP1001 = 1,
		CAN29_DEV_ID_STEPPER_LIN_CHANGER_HXP1002 = 2,
	}

	public enum MTBTriggerMode
	{
		None,
	}
}

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Classes, sub-commands and errors of the Phx components.
	/// </summary>
	public static class CAN29Classes
	{
		public const short CAN29_CMD_CLASS_DATA_MOVE = 0x07;
		public const short CAN29_CMD_CLASS_DATA_SET = 0x08;
		public const short CAN29_CMD_CLASS_COMPLETION = 0x09;
		public const short CAN29_CMD_CLASS_REQUEST = 0x18;
		public const short CAN29_CMD_CLASS_EXECUTE = 0x19;
		public const short CAN29_CMD_CLASS_NOTIFY = 0x1B;

		public const short CAN29_CMD_SUB_STAGE_POS = 0x01;
		public const short CAN29_CMD_SUB_STAGE_MOV_REL = 0x02;
		public const short CAN29_CMD_SUB_CHANGER_PARK_POS = 0x04;
		public const short CAN29_CMD_SUB_CHANGER_POS = 0x05;
		public const short CAN29_CMD_SUB_CHANGER_POS_DEVIATION = 0x06;
		public const short CAN29_CMD_SUB_PHX_STOP = 0x07;
		public const short CAN29_CMD_SUB_STAGE_INSIDE_POS = 0x11;
		public const short CAN29_CMD_SUB_STAGE_INSIDE_MOV_REL = 0x12;
		public const short CAN29_CMD_SUB_STATUS = 0x30;
		public const short CAN29_CMD_SUB_PHX_POS_MONITORING = 0x31;
		public const short CAN29_CMD_SUB_PHX_STATUS_MONITORING = 0x32;
		public const short CAN29_CMD_SUB_PHX_ECHO_TRIGGER = 0x33;

		public const short CAN29_ERR_OK = 0;
		public const short CAN29_ERR_LIMIT_REACHED = 10;
		public const short CAN29_ERR_CANCELLED = 17;
		public const short CAN29_ERR_STAGE_LOCKED = 20;
		public const short CAN29_ERR_STAGE_NOT_LOCKED = 35;
		public const short CAN29_ERR_NOT_LOGGED_IN = 66;
	}

	public enum PhxCmdNr : short
	{
		Changer = 0xA1,
		Axis = 0xA3,
	}

	public enum PhxMonitoring : byte
	{
		Off = 0,
		On = 1,
	}

	public enum PhxError : short
	{
		SUCCESS = 0,
		INVALIDE_PARAM = 1,
		SPEED_PAR_ADJUSTED = 2,
	}

	[Flags]
	public enum PhxContrastMode : uint
	{
		Unknown = 0,
		Brightfied = 0x01,
		Darkfield = 0x02,
		PH = 0x04,
		DIC = 0x08,
		FL = 0x10,
		FLHal = 0x20,
	}

	/// <summary>
	/// Answer classes of the CAN29 commands.
	/// </summary>
	public static class MTBCAN29Priorities
	{
		public const short DeviceDependentAnswer = 0x05;
		public const short CyclicStatusInformation = 0x07;
		public const short Answer = 0x08;
		public const short ServiceAnswer = 0x09;
	}

	/// <summary>
	/// Request classes of the CAN29 commands.
	/// </summary>
	public static class MTBCAN29CommandClasses
	{
		public const short QueryData = 0x18;
		public const short RespAndComReports = 0x19;
		public const short InitiateData = 0x1B;
	}

	/// <summary>
	/// Command number of the ITK stage axes.
	/// </summary>
	public static class CanClass
	{
		public const short ITK_STAGE_AXIS = 95;
	}

	/// <summary>
	/// Classes and sub-commands of the ITK stage axes; the unlocked moves lie 16 above their
	/// plain ones.
	/// </summary>
	public static class CanClasses
	{
		public const short ECAN_MULTIPLEANSWER = 5;
		public const short ECAN_STATUS = 7;
		public const short ECAN_COMPLETION = 9;
		public const short ECAN_REQUEST = 24;
		public const short ECAN_REQUESTANDWAIT = 25;
		public const short ECAN_COMMAND = 27;

		public const short CAN_GET_VERSIONS = 0;
		public const short GET_AXIS_STATUS = 1;
		public const short MOVE_AXIS_TO = 2;
		public const short MOVE_AXIS_BY = 3;
		public const short MOVE_AXIS_WITH_VELOCITY = 4;
		public const short STOP_AXIS_MOVE = 5;
		public const short MOVE_TO_UPPER_HW_STOP = 6;
		public const short MOVE_TO_LOWER_HW_STOP = 7;
		public const short SET_GET_UPPER_SW_LIMIT = 8;
		public const short SET_GET_LOWER_SW_LIMIT = 9;
		public const short SET_GET_VELOCITY = 10;
		public const short SET_GET_ACCELERATION = 11;
		public const short SET_GET_SETTLING_TIME = 12;
		public const short SET_WHEEL_STATUS = 13;
		public const short SET_SCANNER_MODE = 14;
		public const short MOVE_AXIS_TO_UNLOCKED = 18;
		public const short MOVE_AXIS_BY_UNLOCKED = 19;
		public const short MOVE_AXIS_WITH_VELOCITY_UNLOCKED = 20;
		public const short AUTO_MONITORING_ON_OFF = 31;
		public const short ADD_TRIGGER_POSITION = 64;
		public const short GET_ALL_TRIGGER_POSITIONS = 65;
		public const short CLEAR_TRIGGER_POSITIONS = 66;
		public const short GET_NR_OF_DEFINED_TRIGGERS = 67;
		public const short GET_NR_OF_FREE_TRIGGERS = 68;
		public const short SET_GET_TRIGGER_LIST_POINTER = 69;
		public const short SET_SCANNING_START_POSITION = 70;
		public const short SET_GET_STEP_NUMBER = 71;
		public const short SET_GET_INDEX_RANGE = 72;
		public const short SET_GET_MINMAX_STEP_SIZE = 73;
		public const short SET_GET_NON_SCAN_INDEX_RANGE = 74;
		public const short SET_GET_CLOSED_LOOP_ON_OFF = 75;
		public const short SET_GET_ANALOGIN_ON_OFF = 76;
		public const short SET_GET_ANALOGIN_RANGE = 77;
		public const short SET_GET_MAPPING_MODE = 80;
		public const short SET_GET_MAPPING_ON_OFF = 81;
		public const short ADD_MAPPING_POSITION = 82;
		public const short CLEAR_MAPPING_POSITIONS = 83;
		public const short CLEAR_ALL_MAPPING_POSITIONS = 84;
		public const short GET_NR_OF_MAPPING_POSITIONS = 85;
		public const short GET_NR_OF_FREE_MAPPINGS = 86;
		public const short LOCK_UNLOCK_AXIS = 97;
	}

	public static class MTBConst
	{
		public const short CAN29_SUCCESS = 0;
		public const short ECAN_STATUS = 7;
		public const short ECAN_COMPLETION = 9;
		public const short ERR_PROCESS_ABORT = 17;
	}
}
