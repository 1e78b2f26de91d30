// Stand-in for the Castor parts of the microscope software's API (entry codes, position codes, loader, objective and command constants), which is not available here: only the members that the simulation uses.
namespace ZENLELIO.MTB.API
{
	// Entry numbers of the main controller's descriptor entries, 16-bit codes. Values: distinct in
	// declaration order over all these enums, from 7 on (entries 1 to 6 are the descriptor's own),
	// so no two entries of one descriptor share a number; all stay below 256, the one byte an
	// entry number has on the bus.
	public enum MTBCan29EntryCodeMainCtrl : ushort
	{
		MainCtrl_Version_CASKernelModule = 7,
		MainCtrl_Layout,
		MainCtrl_MODE_MasterSlave,
		MainCtrl_NUMBER_Scan,
		MainCtrl_NUMBER_PositionStages,
	}

	public enum MTBCan29EntryCodeRPControl : ushort
	{
		NUMBER_RPControl = 12,
		NUMBER_AXIS_RPControl,
	}

	public enum MTBCan29EntryCodeJoystick : ushort
	{
		NUMBER_Joystick = 14,
	}

	public enum MTBCan29EntryCodeEncoder : ushort
	{
		NUMBER_LDSLinearEncoder = 15,
	}

	public enum MTBCan29EntryCode : ushort
	{
		LIMIT_ScanXmax = 16,
		LIMIT_ScanYmin,
		LIMIT_ScanZmin,
		APPL_GS_Activation,
		APPL_GS_GSActivationDate,
		APPL_RPC_JoyRampDownFactor,
		APPL_RPC_JoyRampDownPhase,
		APPL_RPC_EncoderStopDistance,
		APPL_RPC_EncoderStopPhase,
		APPL_RPC_UnclampedEncoderCoord,
		APPL_RPC_ObjRampDownFactor,
		APPL_RPC_ObjRampDownVel,
		APPL_RPC_ObjCrvStop,
		APPL_SLC_CPTimerStart,
		APPL_SLC_CPEncoderZPosition,
		APPL_SLC_CPEncoderMeanZValue,
		APPL_SLC_PWManLensIndexObject,
		APPL_SLC_PWManLensIndexCP,
		APPL_SLC_PWManLensIndexSlider,
		APPL_SLC_PWManCoverSlipThick,
		APPL_SLC_PWManLensIndexMedium,
		APPL_SLC_PWManCoverSlipIndex,
		APPL_SLC_CPSize,
		APPL_SLC_CPWellNumberCirc,
		APPL_SLC_CPSetWellNumber,
		APPL_SC_X0,
		APPL_SC_Y0,
		APPL_SC_Z0,
		APPL_SC_Length,
		APPL_PiStage_ActTargetDirection,
		APPL_PiStage_IBTTargetDistMax,
		APPL_PiStage_IBTNominalClampVoltage,
		APPL_PiStage_IBTMinClampVoltage,
		APPL_PiStage_RRClampVoltageX,
		APPL_PiStage_RRClampVoltageY,
		APPL_PiStage_IBTClassEnable,
		APPL_PiStage_IBTClassBypassXY,
		APPL_PiStage_StageClass,
		APPL_PiStage_IBTClassXYRest,
		APPL_PiStage_MonADCTRESH,
		APPL_PiStage_IBTRapReg,
		APPL_PiStage_IBTMoveReg,
		APPL_PiStage_ADCMLRREG_P,
		APPL_PiStage_ADCMLRREG_I,
		APPL_PiStage_ADCMLRREG_D,
		APPL_PiStage_ADCMLRREG_DFilter,
		APPL_PiStage_UCADCOffsetFilter,
		APPL_PiStage_Y0Z0VoltFactor,
		APPL_PiStage_Reg2Handling,
		APPL_PiStage_ADCMonitor,
		APPL_SCAN3D_RasterLength,
		APPL_SCAN3D_LineOffset,
		APPL_SCAN3D_LineCnt,
		APPL_SCAN3D_X_Back,
		APPL_SCAN3D_X_Forward,
		APPL_SCAN3D_XY_Stepsize,
		APPL_SCAN3D_XY_StepsizeH,
		APPL_SCAN3D_XY_StepsizeL,
		APPL_SCAN3D_Acceleration,
		APPL_SCAN3D_JragVelMax,
		APPL_SCAN3D_PihsVelMax,
		APPL_SCAN3D_JragVelStitch,
		APPL_SCAN3D_JragVelStitchMin,
		APPL_SCAN3D_PihsVelStitch,
		APPL_SCAN3D_PihsVelStitchMin,
		APPL_SCAN3D_JragVelMode2,
		APPL_SCAN3D_JragMode2Factor1,
		APPL_SCAN3D_JragMode2Factor2,
		APPL_SCAN3D_PihsVelMode2,
		APPL_SCAN3D_PihsMode2Factor1,
		APPL_SCAN3D_PihsMode2Factor2,
		APPL_SCAN3D_JragVelMode3,
		APPL_SCAN3D_JragMode3Factor1,
		APPL_SCAN3D_JragMode3Factor2,
		APPL_SCAN3D_PihsVelMode3,
		APPL_SCAN3D_PihsMode3Factor1,
		APPL_SCAN3D_PihsMode3Factor2,
		APPL_SCAN3D_JragVelMode4,
		APPL_SCAN3D_JragMode4Factor1,
		APPL_SCAN3D_JragMode4Factor2,
		APPL_SCAN3D_PihsVelMode4,
		APPL_SCAN3D_PihsMode4Factor1,
		APPL_SCAN3D_PihsMode4Factor2,
		APPL_SCAN3D_PIScanParam_01,
		APPL_SCAN3D_PIScanParam_02,
		APPL_SCAN3D_PIScanParam_03,
		APPL_SCAN3D_PIScanParam_04,
		APPL_SCAN3D_PIScanParam_05,
		APPL_SCAN3D_PIScanParam_06,
		APPL_SCAN3D_PIScanParam_07,
		APPL_SCAN3D_PIScanParam_08,
		APPL_SCAN3D_PIScanParam_09,
		APPL_SCAN3D_PIScanParam_10,
	}

	public enum MTBCan29EntryCodeScanStage : ushort
	{
		OFFSET_Scan_Slot1_X = 109,
		OFFSET_Scan_Slot2_X,
		OFFSET_Scan_Slot3_X,
		OFFSET_Scan_Slot4_X,
		OFFSET_Scan_Slot1_Y,
		OFFSET_Scan_Slot2_Y,
		OFFSET_Scan_Slot3_Y,
		OFFSET_Scan_Slot4_Y,
		OFFSET_Scan_Slot1_Z,
		OFFSET_Scan_Slot2_Z,
		OFFSET_Scan_Slot3_Z,
		OFFSET_Scan_Slot4_Z,
		OFFSET_Scan_Cincer_Slot1_X,
		OFFSET_Scan_Cincer_Slot2_X,
		OFFSET_Scan_Cincer_Slot3_X,
		OFFSET_Scan_Cincer_Slot4_X,
		OFFSET_Scan_Cincer_Slot1_Y,
		OFFSET_Scan_Cincer_Slot2_Y,
		OFFSET_Scan_Cincer_Slot3_Y,
		OFFSET_Scan_Cincer_Slot4_Y,
		OFFSET_Scan_Cincer_Slot1_Z,
		OFFSET_Scan_Cincer_Slot2_Z,
		OFFSET_Scan_Cincer_Slot3_Z,
		OFFSET_Scan_Cincer_Slot4_Z,
		LIMIT_Offset_neg_Scan_Slot1_X,
		LIMIT_Offset_neg_Scan_Slot2_X,
		LIMIT_Offset_neg_Scan_Slot3_X,
		LIMIT_Offset_neg_Scan_Slot4_X,
		LIMIT_Offset_neg_Scan_Slot1_Y,
		LIMIT_Offset_neg_Scan_Slot2_Y,
		LIMIT_Offset_neg_Scan_Slot3_Y,
		LIMIT_Offset_neg_Scan_Slot4_Y,
		LIMIT_Offset_neg_Scan_Slot1_Z,
		LIMIT_Offset_neg_Scan_Slot2_Z,
		LIMIT_Offset_neg_Scan_Slot3_Z,
		LIMIT_Offset_neg_Scan_Slot4_Z,
		LIMIT_Offset_neg_Scan_Cincer_Slot1_X,
		LIMIT_Offset_neg_Scan_Cincer_Slot2_X,
		LIMIT_Offset_neg_Scan_Cincer_Slot3_X,
		LIMIT_Offset_neg_Scan_Cincer_Slot4_X,
		LIMIT_Offset_neg_Scan_Cincer_Slot1_Y,
		LIMIT_Offset_neg_Scan_Cincer_Slot2_Y,
		LIMIT_Offset_neg_Scan_Cincer_Slot3_Y,
		LIMIT_Offset_neg_Scan_Cincer_Slot4_Y,
		LIMIT_Offset_neg_Scan_Cincer_Slot1_Z,
		LIMIT_Offset_neg_Scan_Cincer_Slot2_Z,
		LIMIT_Offset_neg_Scan_Cincer_Slot3_Z,
		LIMIT_Offset_neg_Scan_Cincer_Slot4_Z,
		LIMIT_Offset_pos_Scan_Slot1_X,
		LIMIT_Offset_pos_Scan_Slot2_X,
		LIMIT_Offset_pos_Scan_Slot3_X,
		LIMIT_Offset_pos_Scan_Slot4_X,
		LIMIT_Offset_pos_Scan_Slot1_Y,
		LIMIT_Offset_pos_Scan_Slot2_Y,
		LIMIT_Offset_pos_Scan_Slot3_Y,
		LIMIT_Offset_pos_Scan_Slot4_Y,
		LIMIT_Offset_pos_Scan_Slot1_Z,
		LIMIT_Offset_pos_Scan_Slot2_Z,
		LIMIT_Offset_pos_Scan_Slot3_Z,
		LIMIT_Offset_pos_Scan_Slot4_Z,
		LIMIT_Offset_pos_Scan_Cincer_Slot1_X,
		LIMIT_Offset_pos_Scan_Cincer_Slot2_X,
		LIMIT_Offset_pos_Scan_Cincer_Slot3_X,
		LIMIT_Offset_pos_Scan_Cincer_Slot4_X,
		LIMIT_Offset_pos_Scan_Cincer_Slot1_Y,
		LIMIT_Offset_pos_Scan_Cincer_Slot2_Y,
		LIMIT_Offset_pos_Scan_Cincer_Slot3_Y,
		LIMIT_Offset_pos_Scan_Cincer_Slot4_Y,
		LIMIT_Offset_pos_Scan_Cincer_Slot1_Z,
		LIMIT_Offset_pos_Scan_Cincer_Slot2_Z,
		LIMIT_Offset_pos_Scan_Cincer_Slot3_Z,
		LIMIT_Offset_pos_Scan_Cincer_Slot4_Z,
	}

	public enum MTBCan29EntryCodePiStage : ushort
	{
		PiStage_MonADCZ = 181,
		PiStage_MonADCX,
		PiStage_MonADCXMAX,
		PiStage_MonADCYMAX,
		PiStage_MonADCZMAX,
		PiStage_MonADCZMIN,
		PiStage_MonVoltageXCW,
		PiStage_MonVoltageXCCW,
		PiStage_MonVoltageYCW,
		PiStage_MonVoltageYCCW,
		PiStage_MonVoltageZCW,
		PiStage_MonVoltageZCCW,
		PiStage_MonVoltageXRest,
		PiStage_MonVoltageYRest,
		PiStage_REF,
		PiStage_Rest,
		PiStage_Move,
		PiStage_MLR,
		PiStage_SBI,
		PiStage_Class,
		PiStage_YAW,
		PiStage_NSC,
		PiStage_Reserve1,
		PiStage_Reserve2,
	}
}

namespace ZENLELIO.MTB.Tool
{
	public enum MTBCAS_SYSTEM : byte
	{
		SYST_CASTOR_MAIN,
	}

	public enum MTBCAS_MODULE : byte
	{
		MOD_MASTER,
	}
}

namespace ZENLELIO.MTB
{
	/// <summary>
	/// Sub-commands of the definite focus (each numbered as its name says) and the monitoring
	/// addresses of the microscope and its USKS, 0x10 and 0x11 as the AutoFocus checks them.
	/// </summary>
	public static class MTBStand
	{
		public const short Can29_ThisIsMic = 0x10;
		public const short Can29_ThisIsUSKS = 0x11;

		public const short Castor_Focus_01_SetFocusControlOnOff = 1;
		public const short Castor_Focus_02_SetFocusOffset = 2;
		public const short Castor_Focus_03_FocusStabilizonStep = 3;
		public const short Castor_Focus_04_FocusRegulationPeriod = 4;
		public const short Castor_Focus_05_SubscribeAutoFocusStatus = 5;
		public const short Castor_Focus_06_UnsubscribeAutoFocusStatus = 6;
		public const short Castor_Focus_07_GetSignalQuality = 7;
		public const short Castor_Focus_08_GetVersion = 8;
		public const short Castor_Focus_09_GetSampleRefractiveIndex = 9;
		public const short Castor_Focus_10_StopAutoFocusCommands = 10;
		public const short Castor_Focus_11_CheckForImmersionMedium = 11;
		public const short Castor_Focus_12_SetAutoFocusBottomParameters = 12;
		public const short Castor_Focus_13_GetFocusActualPosition = 13;
		public const short Castor_Focus_15_UpdateStabilizerCommand = 15;
		public const short Castor_Focus_16_GetAutoFocusStatus = 16;
		public const short Castor_Focus_17_SetAutoFocusLockState = 17;
		public const short Castor_Focus_18_GetAutoFocusParameters = 18;
		public const short Castor_Focus_19_GetAutoFocusScanningParameters = 19;
		public const short Castor_Focus_22_SetAutoFocusOperationMode = 22;
		public const short Castor_Focus_24_GetAutoFocusPullback = 24;
		public const short Castor_Focus_129_ExclusiveFocusControlOnOff = 129;
		public const short Castor_Focus_130_ExclusiveExternalFocusOffset = 130;
		public const short Castor_Focus_131_ExclusiveFocusStabilizeStep = 131;
		public const short Castor_Focus_132_ExclusiveFocusFocusRegulationPeriod = 132;
		public const short Castor_Focus_224_RelativeMovementCommand = 224;
	}
}

namespace ZENLELIO.MTB.MicControl
{
	public enum Can29ErrorCodes : short
	{
		NoError = 0,
		GenericValueError,
	}

	/// <summary>
	/// Stage positions of the main controller; the sample holder positions are 50 or more, where
	/// the soft limits switch to INITIAL.
	/// </summary>
	public enum POSITION_CODE : byte
	{
		CSTATIVE_OPEN = 0,
		TRANSPORT_POS,
		WORK_POS,
		SLIDE_1 = 50,
		SLIDE_2,
		SLIDE_3,
		SLIDE_4,
		SLIDE_5,
		SLIDE_6,
		SLIDE_7,
		GRID_1,
		GRID_2,
		GRID_3,
		GRID_4,
		GRID_5,
		GRID_6,
		GRID_7,
		GRID_8,
	}

	/// <summary>
	/// Soft limit modes; the main controller starts with none (0).
	/// </summary>
	public enum SOFT_LIMITS : byte
	{
		INACTIVE = 0,
		INITIAL = 1,
	}

	/// <summary>
	/// Focus positions of the main controller; PH2_RngL is 0x03, as its case says.
	/// </summary>
	public enum Focus : byte
	{
		STAGE_OBJ_REF = 1,
		STAGE_USER_REF = 2,
		PH2_RngL = 3,
	}

	/// <summary>
	/// Monitoring entries of the two magazines, and the sub-command whose answer (the two slot
	/// masks) the loader sends as the cassette position event: 0xC4.
	/// </summary>
	public enum MTBCastorLoaderDeviceCmds : short
	{
		methodIdDevLoaderMagazine1 = 1,
		methodIdDevLoaderMagazine2 = 2,
		cmdCassettePositions = 0xC4,
	}

	public enum MTBCastorLoaderTargets : byte
	{
		ErrorMTPGripped,
	}

	/// <summary>
	/// Command and sub-command numbers of the motorised correction objectives.
	/// </summary>
	public enum MTBMotKorrObjReqCmds : short
	{
		cmd_FileTransfer,
		cmd_ClassVersion,
		req_FileTransfer,
		req_ClassVersion,
	}

	/// <summary>
	/// Bus addresses of the six motorised correction objectives, from 1 (a CAN29 device refuses
	/// address 0).
	/// </summary>
	public enum MTBMotKorrObjectiveDeviceBaseAddress : short
	{
		motKorrObjective1 = 1,
		motKorrObjective2,
		motKorrObjective3,
		motKorrObjective4,
		motKorrObjective5,
		motKorrObjective6,
	}

	/// <summary>
	/// Command classes: GET a read (0x18, answered with 0x08), CONFIGURATION_WRITE a write
	/// answered on completion (0x19), CONFIGURATION_COMPLETE a write without answer (0x1B),
	/// CONFIGURATION_READ a read answered in pieces (0x15).
	/// </summary>
	public enum CZCOM_COMMAND_TYPES : short
	{
		CZCOM_COMMAND_TYPE_GET = 0x18,
		CZCOM_COMMAND_TYPE_CONFIGURATION_WRITE = 0x19,
		CZCOM_COMMAND_TYPE_CONFIGURATION_COMPLETE = 0x1B,
		CZCOM_COMMAND_TYPE_CONFIGURATION_READ = 0x15,
		CZCOM_RESPONSE_TYPE_CONFIGURATION_OK = 0x08,
	}

	/// <summary>
	/// Answer classes: a piece that more follow (0x05) and the final answer (0x09).
	/// </summary>
	public enum CZCOM_PROCESS_CTRL_BYTES : short
	{
		CZCOM_PROCESS_CTRL_BYTE_SUBAUFGABE = 0x05,
		CZCOM_PROCESS_CTRL_BYTE_PROCENT = 0x09,
	}

	public enum CZCOM_ERROR_ERROR : short
	{
		CZCOM_ERROR_OK = 0,
	}
}

namespace ZENLELIO.MTB.MicControl.DeviceSimulation
{
	/// <summary>
	/// Answer classes of a text answered in pieces: String for a piece that more follow (0x05),
	/// String255 for the last (0x09), as the other class 0x15 requests are answered.
	/// </summary>
	public enum MTBSimDataType : short
	{
		String = 0x05,
		String255 = 0x09,
	}
}
