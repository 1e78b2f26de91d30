/*
 * Simulates a bus device that shows up as two nodes. The first is this object: it is built on
 * MTBSimBaseCan29 and carries a BIOS, a main-controller component, a descriptor tree with its
 * command handler, and one temperature channel. The second is a separate MTBSimBaseCan29 that
 * carries only a BIOS. The constructor builds every part and attaches most of them to this node
 * through AddComponent. The second node is kept aside, and this class drives its lifetime itself
 * in Dispose, StartSimulation and StopSimulation. The two IMTBSimPeConModuleBase properties return
 * a constant lock mask and the main-controller component's monitoring nodes.
 */
using System;

using CZCANSRVLib;
using ZENLELIO.MTB.API;
using ZENLELIO.MTB.Tool;



namespace ZENLELIO.MTB.Simulation
{
	/// <summary>
	/// Derives from MTBSimBaseCan29 and meets IMTBSimPeConModuleBase through the two properties at
	/// the end. Apart from construction and the lifecycle calls it forwards to the second node,
	/// this class adds no behavior of its own. Message handling therefore lives in the base class
	/// and in the components the constructor attaches.
	/// </summary>
	public class MTBSimDeviceCastorMain : MTBSimBaseCan29, IMTBSimPeConModuleBase
	{

		/// <summary>
		/// BIOS component of this node. It is built with this object as its owner and attached with
		/// AddComponent, and it is the first component the constructor creates.
		/// </summary>
		protected MTBSimCan29BIOS m_Bios;
		/// <summary>
		/// Second simulated node. It gets the same port settings as this one but a different first
		/// constructor argument. It is never passed to AddComponent, so this class owns it and
		/// forwards Dispose, StartSimulation and StopSimulation to it by hand. Any new lifecycle
		/// override added here needs the same forwarding, or the second node will be left out of
		/// it.
		/// </summary>
		protected MTBSimBaseCan29 m_BiosDevice;
        /// <summary>
        /// Main-controller component, attached to this node. Its m_MonitoringNodes field is what
        /// MonitoringNodes returns, so this field must be set before that property is read; the
        /// constructor sets it, so any fully built instance has it.
        /// </summary>
        protected MTBSimCastorMain m_Main;
		/// <summary>
		/// Command handler over the descriptor tree built in the constructor. The tree lives only
		/// in a local variable there, so this handler is the only way this class keeps to reach it
		/// once construction ends.
		/// </summary>
		protected MTBSimCan29DescriptorCommands m_MainDescriptor;
		/// <summary>
		/// The only measurement channel this class creates. It is labelled Temperature and attached
		/// like the other components, it is built with fixed arguments, and nothing else in this
		/// class changes it later.
		/// </summary>
		protected MTBSimPeConChannel m_OverallTemperature;
		
        /// <summary>
        /// Passes all port settings to the base with the first argument fixed at 25, then gives the
        /// same settings to the second node with 21 instead. Order matters wherever one object is
        /// handed to another. Each BIOS needs its owner to exist first, m_Main needs this object,
        /// and the descriptor handler needs the finished tree. Nothing here opens a port or reads
        /// from one; how the settings are used is left to MTBSimBaseCan29.
        /// </summary>
        public MTBSimDeviceCastorMain(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(25, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
			// The BIOS gets this object as its owner, which is valid because the base constructor
			// has already run by this point. Its string arguments are fixed texts. The second
			// node's BIOS below gets the same set except for the third argument.
			m_Bios = new MTBSimCan29BIOS(this, "ARMV4I", "01.000", "01/21/2004", "Sim BSP PMC", "01.028", "09/22/2015", "CAS_MasterControl Sim");
			// Attaching the BIOS makes it the first of this node's components. The attached set
			// then grows in this order: BIOS, main controller, descriptor handler, temperature
			// channel.
			AddComponent(m_Bios);
			// Built with the same port type, number, baud rate, handshake flag, address and RS232
			// framing values as this node, so both nodes share one set of port settings. In this
			// call only the first argument tells them apart.
			m_BiosDevice = new MTBSimBaseCan29(21, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits);

			// This BIOS is owned by m_BiosDevice, not by this object, so it can only be created
			// after m_BiosDevice exists. It is held in a local variable only. After the
			// constructor returns, it is reachable only through the second node's own components.
			MTBSimCan29BIOS BIOS_BiosDevice = new MTBSimCan29BIOS(m_BiosDevice, "ARMV4I", "01.000", "11/28/2004", "Sim BSP PMC", "01.028", "09/22/2015", "CAS_MasterControl Sim");
			// Registered with the second node rather than with this one. A BIOS is the only
			// component the second node is given anywhere in this class.
			m_BiosDevice.AddComponent(BIOS_BiosDevice);
			// Created after this node's BIOS and before the descriptor tree, with this object as
			// its owner. Its m_MonitoringNodes field later backs the MonitoringNodes property.
			m_Main = new MTBSimCastorMain(this);
			// Attached like the BIOS. m_Main keeps a direct reference, so MonitoringNodes can read
			// the component's field without going through the component set.
			AddComponent(m_Main);
			
			// Builds the whole tree in one expression. The root, Main-Root, holds its own entries
			// plus two child descriptors whose own child arrays are empty, so the tree is two
			// levels deep. Each entry pairs a UInt16 code with a data format and an initial value
			// cast to that format's type: byte for UByte, UInt16 for UShort, Int32 for Long,
			// float, double, and string for Text. In the root, each positive offset limit equals
			// its offset and each negative limit is its negation. For example, Slot2_Y has offset
			// 221000 and limits -221000 and 221000, and the Cincer entries follow the same rule.
			// Every entry of the second child starts as zero or empty text.
			MTBSimCan29Descriptor mainDescriptorRoot = new MTBSimCan29Descriptor("Main-Root", 4096, 0, 0, 0,
				new MTBSimCan29DescriptorEntry[]
					{
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeMainCtrl.MainCtrl_Version_CASKernelModule, MTBSimCan29DescriptorEntryDataFormat.Text,string.Empty), 
						new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeMainCtrl.MainCtrl_Layout, MTBSimCan29DescriptorEntryDataFormat.UByte, (byte)1), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeMainCtrl.MainCtrl_MODE_MasterSlave, MTBSimCan29DescriptorEntryDataFormat.UByte, (byte)1), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeMainCtrl.MainCtrl_NUMBER_Scan, MTBSimCan29DescriptorEntryDataFormat.UByte, (byte)1), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeMainCtrl.MainCtrl_NUMBER_PositionStages, MTBSimCan29DescriptorEntryDataFormat.UByte, (byte)0), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeRPControl.NUMBER_RPControl, MTBSimCan29DescriptorEntryDataFormat.UByte, (byte)1), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeRPControl.NUMBER_AXIS_RPControl, MTBSimCan29DescriptorEntryDataFormat.UByte, (byte)0), 
                        
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeJoystick.NUMBER_Joystick, MTBSimCan29DescriptorEntryDataFormat.UByte, (byte)0), 
						new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeEncoder.NUMBER_LDSLinearEncoder, MTBSimCan29DescriptorEntryDataFormat.UShort, (UInt16)0),
						
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.LIMIT_ScanXmax, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)8000000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.LIMIT_ScanYmin, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)(-299000000)), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.LIMIT_ScanZmin, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)(-80000000)), 
                        
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.OFFSET_Scan_Slot1_X, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)111000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.OFFSET_Scan_Slot2_X, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)211000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.OFFSET_Scan_Slot3_X, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)311000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.OFFSET_Scan_Slot4_X, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)411000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.OFFSET_Scan_Slot1_Y, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)121000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.OFFSET_Scan_Slot2_Y, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)221000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.OFFSET_Scan_Slot3_Y, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)321000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.OFFSET_Scan_Slot4_Y, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)421000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.OFFSET_Scan_Slot1_Z, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)131000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.OFFSET_Scan_Slot2_Z, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)231000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.OFFSET_Scan_Slot3_Z, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)331000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.OFFSET_Scan_Slot4_Z, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)431000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.OFFSET_Scan_Cincer_Slot1_X, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)112000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.OFFSET_Scan_Cincer_Slot2_X, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)212000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.OFFSET_Scan_Cincer_Slot3_X, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)312000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.OFFSET_Scan_Cincer_Slot4_X, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)412000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.OFFSET_Scan_Cincer_Slot1_Y, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)122000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.OFFSET_Scan_Cincer_Slot2_Y, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)222000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.OFFSET_Scan_Cincer_Slot3_Y, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)322000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.OFFSET_Scan_Cincer_Slot4_Y, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)422000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.OFFSET_Scan_Cincer_Slot1_Z, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)132000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.OFFSET_Scan_Cincer_Slot2_Z, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)232000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.OFFSET_Scan_Cincer_Slot3_Z, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)332000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.OFFSET_Scan_Cincer_Slot4_Z, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)432000), 
                        
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_neg_Scan_Slot1_X, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)(-111000)), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_neg_Scan_Slot2_X, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)(-211000)), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_neg_Scan_Slot3_X, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)(-311000)), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_neg_Scan_Slot4_X, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)(-411000)), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_neg_Scan_Slot1_Y, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)(-121000)), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_neg_Scan_Slot2_Y, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)(-221000)), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_neg_Scan_Slot3_Y, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)(-321000)), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_neg_Scan_Slot4_Y, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)(-421000)), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_neg_Scan_Slot1_Z, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)(-131000)), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_neg_Scan_Slot2_Z, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)(-231000)), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_neg_Scan_Slot3_Z, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)(-331000)), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_neg_Scan_Slot4_Z, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)(-431000)), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_neg_Scan_Cincer_Slot1_X, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)(-112000)), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_neg_Scan_Cincer_Slot2_X, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)(-212000)), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_neg_Scan_Cincer_Slot3_X, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)(-312000)), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_neg_Scan_Cincer_Slot4_X, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)(-412000)), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_neg_Scan_Cincer_Slot1_Y, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)(-122000)), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_neg_Scan_Cincer_Slot2_Y, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)(-222000)), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_neg_Scan_Cincer_Slot3_Y, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)(-322000)), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_neg_Scan_Cincer_Slot4_Y, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)(-422000)), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_neg_Scan_Cincer_Slot1_Z, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)(-132000)), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_neg_Scan_Cincer_Slot2_Z, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)(-232000)), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_neg_Scan_Cincer_Slot3_Z, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)(-332000)), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_neg_Scan_Cincer_Slot4_Z, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)(-432000)), 

						new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_pos_Scan_Slot1_X, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)111000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_pos_Scan_Slot2_X, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)211000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_pos_Scan_Slot3_X, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)311000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_pos_Scan_Slot4_X, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)411000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_pos_Scan_Slot1_Y, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)121000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_pos_Scan_Slot2_Y, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)221000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_pos_Scan_Slot3_Y, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)321000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_pos_Scan_Slot4_Y, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)421000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_pos_Scan_Slot1_Z, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)131000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_pos_Scan_Slot2_Z, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)231000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_pos_Scan_Slot3_Z, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)331000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_pos_Scan_Slot4_Z, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)431000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_pos_Scan_Cincer_Slot1_X, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)112000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_pos_Scan_Cincer_Slot2_X, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)212000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_pos_Scan_Cincer_Slot3_X, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)312000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_pos_Scan_Cincer_Slot4_X, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)412000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_pos_Scan_Cincer_Slot1_Y, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)122000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_pos_Scan_Cincer_Slot2_Y, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)222000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_pos_Scan_Cincer_Slot3_Y, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)322000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_pos_Scan_Cincer_Slot4_Y, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)422000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_pos_Scan_Cincer_Slot1_Z, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)132000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_pos_Scan_Cincer_Slot2_Z, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)232000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_pos_Scan_Cincer_Slot3_Z, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)332000), 
                        new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodeScanStage.LIMIT_Offset_pos_Scan_Cincer_Slot4_Z, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)432000)
					},
					new MTBSimCan29Descriptor[]
					{
						new MTBSimCan29Descriptor("ZENData", //name = ZENData
							5888, 
							0, 
							0, 
							4096, 
							new MTBSimCan29DescriptorEntry[] 
							{
								// ZENData
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodePiStage.PiStage_MonADCZ, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)(-60000)),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodePiStage.PiStage_MonADCX, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)0),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodePiStage.PiStage_MonADCXMAX, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)(-4000)),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodePiStage.PiStage_MonADCYMAX, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)(-4000)), 
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodePiStage.PiStage_MonADCZMAX, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)(-120000)),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodePiStage.PiStage_MonADCZMIN, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)(-120000)), 
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodePiStage.PiStage_MonVoltageXCW, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)490),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodePiStage.PiStage_MonVoltageXCCW, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)310), 
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodePiStage.PiStage_MonVoltageYCW, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)1660),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodePiStage.PiStage_MonVoltageYCCW, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)120), 
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodePiStage.PiStage_MonVoltageZCW, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)400), 
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodePiStage.PiStage_MonVoltageZCCW, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)1485),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodePiStage.PiStage_MonVoltageXRest, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)1650), 
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodePiStage.PiStage_MonVoltageYRest, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)160), 
								// IBT
                                new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodePiStage.PiStage_REF, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)0),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodePiStage.PiStage_Rest, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)0),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodePiStage.PiStage_Move, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)0), 
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodePiStage.PiStage_MLR, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)0),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodePiStage.PiStage_SBI, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)0),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodePiStage.PiStage_Class, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)0),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodePiStage.PiStage_YAW, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)0), 
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodePiStage.PiStage_NSC, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)0),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodePiStage.PiStage_Reserve1, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)0),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCodePiStage.PiStage_Reserve2, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)0)
							},
							new MTBSimCan29Descriptor[0]
						),
						new MTBSimCan29Descriptor("Application Paramters", //name = Applikation parameters
							36864, 
							0, 
							0, 
							4096,
							new MTBSimCan29DescriptorEntry[] 
							{
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_GS_Activation, MTBSimCan29DescriptorEntryDataFormat.UByte, (byte)0),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_GS_GSActivationDate, MTBSimCan29DescriptorEntryDataFormat.Text, ""), 
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_RPC_JoyRampDownFactor, MTBSimCan29DescriptorEntryDataFormat.Float, (float)0.0),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_RPC_JoyRampDownPhase, MTBSimCan29DescriptorEntryDataFormat.Text, ""), 
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_RPC_EncoderStopDistance, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)0), 
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_RPC_EncoderStopPhase, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_RPC_UnclampedEncoderCoord, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)0),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_RPC_ObjRampDownFactor, MTBSimCan29DescriptorEntryDataFormat.Float, (float)0.0), 
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_RPC_ObjRampDownVel, MTBSimCan29DescriptorEntryDataFormat.Float, (float)0.0),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_RPC_ObjCrvStop, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)0), 
                                                                
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SLC_CPTimerStart, MTBSimCan29DescriptorEntryDataFormat.Long, (Int32)0),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SLC_CPEncoderZPosition, MTBSimCan29DescriptorEntryDataFormat.Float, (float)0.0),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SLC_CPEncoderMeanZValue, MTBSimCan29DescriptorEntryDataFormat.Text, ""), 
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SLC_PWManLensIndexObject, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SLC_PWManLensIndexCP, MTBSimCan29DescriptorEntryDataFormat.Text, ""), 
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SLC_PWManLensIndexSlider, MTBSimCan29DescriptorEntryDataFormat.Text, ""), 
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SLC_PWManCoverSlipThick, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SLC_PWManLensIndexMedium, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SLC_PWManCoverSlipIndex, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SLC_CPSize, MTBSimCan29DescriptorEntryDataFormat.Float, (float)0.0),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SLC_CPWellNumberCirc, MTBSimCan29DescriptorEntryDataFormat.Double, (double)0),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SLC_CPSetWellNumber, MTBSimCan29DescriptorEntryDataFormat.Text, ""),

								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SC_X0, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SC_Y0, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SC_Z0, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SC_Length, MTBSimCan29DescriptorEntryDataFormat.Text, ""),

								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_PiStage_ActTargetDirection, MTBSimCan29DescriptorEntryDataFormat.Text, ""),  // MTBCan29EntryCodePiStage_STAGEPARAM_ActTargetDirection
                                new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_PiStage_IBTTargetDistMax, MTBSimCan29DescriptorEntryDataFormat.Text, ""),  // MTBCan29EntryCodePiStage_STAGEPARAM_IBTTargetDistMax
                                new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_PiStage_IBTNominalClampVoltage, MTBSimCan29DescriptorEntryDataFormat.Text, ""),  // MTBCan29EntryCodePiStage_STAGEPARAM_IBTNominalClampVoltage
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_PiStage_IBTMinClampVoltage, MTBSimCan29DescriptorEntryDataFormat.Text, ""),  // MTBCan29EntryCodePiStage_STAGEParam_IBTMinClampVoltage
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_PiStage_RRClampVoltageX, MTBSimCan29DescriptorEntryDataFormat.Text, ""),  // MTBCan29EntryCodePiStage_STAGEPARAM_RRClampVoltageX
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_PiStage_RRClampVoltageY, MTBSimCan29DescriptorEntryDataFormat.Text, ""),  // MTBCan29EntryCodePiStage_STAGEPARAM_RRClampVoltageY
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_PiStage_IBTClassEnable, MTBSimCan29DescriptorEntryDataFormat.Text, ""),  // MTBCan29EntryCodePiStage_STAGEPARAM_IBTClassEnable
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_PiStage_IBTClassBypassXY, MTBSimCan29DescriptorEntryDataFormat.Text, ""),  // MTBCan29EntryCodePiStage_STAGEPARAM_IBTClassBypassXY
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_PiStage_StageClass, MTBSimCan29DescriptorEntryDataFormat.Text, ""),  // MTBCan29EntryCodePiStage_STAGEPARAM_StageClass
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_PiStage_IBTClassXYRest, MTBSimCan29DescriptorEntryDataFormat.Text, ""),  // MTBCan29EntryCodePiStage_STAGEPARAM_IBTClassXYRest
							
                                new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_PiStage_MonADCTRESH, MTBSimCan29DescriptorEntryDataFormat.Text, ""),  // MTBCan29EntryCodePiStage_STAGECONTRP_ADC_MONADCTRESH
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_PiStage_IBTRapReg, MTBSimCan29DescriptorEntryDataFormat.Text, ""),  // MTBCan29EntryCodePiStage_STAGECONTRP_IBTRapREG
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_PiStage_IBTMoveReg, MTBSimCan29DescriptorEntryDataFormat.Text, ""),  // MTBCan29EntryCodePiStage_STAGECONTRP_IBTMoveREG
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_PiStage_ADCMLRREG_P, MTBSimCan29DescriptorEntryDataFormat.Text, ""),  // MTBCan29EntryCodePiStage_STAGECONTRP_ADC_MLRREG_P
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_PiStage_ADCMLRREG_I, MTBSimCan29DescriptorEntryDataFormat.Text, ""),  // MTBCan29EntryCodePiStage_STAGECONTRP_ADC_MLRREG_I
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_PiStage_ADCMLRREG_D, MTBSimCan29DescriptorEntryDataFormat.Text, ""),  // MTBCan29EntryCodePiStage_STAGECONTRP_ADC_MLRREG_D
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_PiStage_ADCMLRREG_DFilter, MTBSimCan29DescriptorEntryDataFormat.Text, ""),  // MTBCan29EntryCodePiStage_STAGECONTRP_ADC_MLRREG_DFilter
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_PiStage_UCADCOffsetFilter, MTBSimCan29DescriptorEntryDataFormat.Text, ""),  // MTBCan29EntryCodePiStage_STAGECONTRP_UC_ADCOffsetFilter
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_PiStage_Y0Z0VoltFactor, MTBSimCan29DescriptorEntryDataFormat.Text, ""),  // MTBCan29EntryCodePiStage_STAGEPARAM_Y0Z0VoltFactor
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_PiStage_Reg2Handling, MTBSimCan29DescriptorEntryDataFormat.Text, ""),  // MTBCan29EntryCodePiStage_STAGECONTRP_ADC_REG2_HANDLING
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_PiStage_ADCMonitor, MTBSimCan29DescriptorEntryDataFormat.Text, ""),  // MTBCan29EntryCodePiStage_STAGECONTRP_ADC_MONITOR

								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_RasterLength, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
                                new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_LineOffset, MTBSimCan29DescriptorEntryDataFormat.Text, ""), 
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_LineCnt, MTBSimCan29DescriptorEntryDataFormat.Text, ""), 
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_X_Back, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_X_Forward, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
                                new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_XY_Stepsize, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_XY_StepsizeH, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
                                new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_XY_StepsizeL, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_Acceleration, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_JragVelMax, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_PihsVelMax, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_JragVelStitch, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_JragVelStitchMin, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_PihsVelStitch, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_PihsVelStitchMin, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_JragVelMode2, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_JragMode2Factor1, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_JragMode2Factor2, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_PihsVelMode2, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_PihsMode2Factor1, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_PihsMode2Factor2, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_JragVelMode3, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_JragMode3Factor1, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_JragMode3Factor2, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_PihsVelMode3, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_PihsMode3Factor1, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
                                new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_PihsMode3Factor2, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_JragVelMode4, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_JragMode4Factor1, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_JragMode4Factor2, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
                                new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_PihsVelMode4, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_PihsMode4Factor1, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_PihsMode4Factor2, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_PIScanParam_01, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_PIScanParam_02, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_PIScanParam_03, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_PIScanParam_04, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_PIScanParam_05, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_PIScanParam_06, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_PIScanParam_07, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_PIScanParam_08, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_PIScanParam_09, MTBSimCan29DescriptorEntryDataFormat.Text, ""),
								new MTBSimCan29DescriptorEntry((UInt16)MTBCan29EntryCode.APPL_SCAN3D_PIScanParam_10, MTBSimCan29DescriptorEntryDataFormat.Text, "")
							},
							new MTBSimCan29Descriptor[0]
						)
					}
			);

			// The descriptor command handler serves the tree above; the system and module codes of
			// the main controller serve as the sub-numbers of its descriptor-changed and
			// parameter-changed events (0 leaves the request's own). It must be created after
			// mainDescriptorRoot is complete, because it receives the finished tree.
			m_MainDescriptor = new MTBSimCan29DescriptorCommands(this, mainDescriptorRoot, (byte)MTBCAS_SYSTEM.SYST_CASTOR_MAIN, (byte)MTBCAS_MODULE.MOD_MASTER);
			// Attached third, after the BIOS and the main controller. The handler already holds
			// the finished tree at this point, and this class adds no entries after registration.
			AddComponent(m_MainDescriptor);
			
			// Built with this node as owner and fixed arguments, one of which is the label
			// Temperature. What the numeric arguments mean is defined by MTBSimPeConChannel, not
			// here.
			m_OverallTemperature = new MTBSimPeConChannel(this, "1", 900, "Temperature", 1);
			// Attached last, as the only measurement channel this constructor adds to the node.
			AddComponent(m_OverallTemperature);
		}


        /// <summary>
        /// Disposes this node through the base first, then the second node. The second node is not
        /// among this node's components, so this is the only place this class releases it.
        /// </summary>
        public override void Dispose()
		{
			// Base disposal comes first, and m_BiosDevice is disposed afterwards. If the base call
			// throws, the line below is not reached and the second node is not disposed.
			base.Dispose();
			// Without this call, the second node, which was built with its own set of port
			// settings and its own BIOS component, would stay undisposed after this node is
			// disposed.
			m_BiosDevice.Dispose();
		}


		/// <summary>
		/// Starts this node and then the second node, so the second node is never started here
		/// before this one. StopSimulation undoes the two steps in reverse order.
		/// </summary>
		public override void StartSimulation()
		{
			// The base start runs first. If it throws, the exception leaves this method before the
			// second node is started, so the two never end up with the second running alone.
			base.StartSimulation();
			// The second node has to be started by hand because it is not a component of this
			// node.
			m_BiosDevice.StartSimulation();
		}


		/// <summary>
		/// Stops in the reverse of StartSimulation, second node first and then this node. That way
		/// the second node's running span stays inside this node's.
		/// </summary>
		public override void StopSimulation()
		{
			// If this call throws, the base stop below is not reached, and this node is left in
			// whatever state the base had before the call.
			m_BiosDevice.StopSimulation();
			// This node's own stop comes last, matching the base start that came first in
			// StartSimulation.
			base.StopSimulation();
		}

		/// <summary>
		/// Part of IMTBSimPeConModuleBase. This node reports a fixed mask with no bits set.
		/// </summary>
		public byte LockMask
		{
			get
			{
				// Returns zero on every read. Nothing in this class stores or changes a mask, so
				// callers always see all bits clear.
				return 0x0;
			}
		}

		/// <summary>
		/// Passes through the monitoring-node array held by the main-controller component, with no
		/// filtering or copying in between.
		/// </summary>
		public byte[] MonitoringNodes
		{
			get
			{
				// Returns the component's array reference itself, not a copy. A caller that
				// changes an element changes the array m_Main holds. Each read returns whatever
				// m_Main holds at that moment, which is null if it holds none.
				return m_Main.m_MonitoringNodes;
			}
		}
	}
}
