// Stand-in for the members of the API's static class MTBTool that the REO and Wega stereo devices use.
namespace ZENLELIO.MTB.MicControl
{
	public static partial class MTBTool
	{
		/// <summary>
		/// CAN address of the Wega main controller (its PMC BIOS, "ID=25").
		/// </summary>
		public const short DeviceMainCAN = 25;

		/// <summary>
		/// CAN address of the main controller's second BIOS node (its MTB BIOS, "ID=21").
		/// </summary>
		public const short DeviceBIOS = 21;

		// Command classes, as the REO CLX000 and SyCop code writes them as numbers: get 24,
		// answer 8, set without answer 27, set with answer 25, its answer 9, list 21, whose
		// entries answer 5 and the last one 9.
		public const short CMDCLASS_GET = 24;
		public const short CMDCLASS_ANSWER = 8;
		public const short CMDCLASS_SET = 27;
		public const short CMDCLASS_USED_SET = 25;
		public const short CMDCLASS_USED_ANSWER = 9;
		public const short CMDCLASS_BROKENANSWER = 5;
		public const short CMDCLASS_GET_ALL = 21;
		public const short CMDCLASS_ANSWER_ALL = 9;

		/// <summary>
		/// Node state request (command 0x60, sub 1), as every REO component answers it.
		/// </summary>
		public const short MAIN_NODESTATE = 0x60;
		public const short MAIN_NODESTATE_SUB = 1;

		/// <summary>
		/// Command of the main controller ("call of function 45 41 04" for the temporary off
		/// functions) and its sub-commands: init state 1, monitoring set/get 0x10/0x11 and snap
		/// info 0x3C as the REO components number them.
		/// </summary>
		public const short COM_PMC = 0x45;
		public const short COM_PMC_INIT_STATE = 0x01;
		public const short COM_PMC_GET_MON_ID = 0x10;
		public const short COM_PMC_GET_MON_ID_SUPER = 0x11;
		public const short COM_PMC_GET_SNAPINFO = 0x3C;
		public const short COM_PMC_TEMP_OFF_FUNCTIONS = 0x41;
		public const short COM_PMC_STANDBY = 0x42;

		/// <summary>
		/// Node and init states: together 0x81, the node state of the REO nodes; init 0x80 is the
		/// initialised state the REO components check.
		/// </summary>
		public const byte NODESTATE_READY = 0x01;
		public const byte NODESTATE_AFTER_RESET = 0x80;
		public const byte NODEINITSTATE_OK = 0x80;

		/// <summary>
		/// Descriptor ids carry the motor number in their top four bits:
		/// BITMASK_DESCRIPTOR | (MOTNR_INTERNAL &lt;&lt; MOTNR_MASK_SHIFT) is 4096.
		/// </summary>
		public const int BITMASK_DESCRIPTOR = 0x0000;
		public const int MOTNR_INTERNAL = 1;
		public const int MOTNR_MASK_SHIFT = 12;
	}
}
