/*
 * Holds the state and command handling shared by the simulated CAN29 components. This covers the
 * CAN ID and command number, the lock state, monitoring registrations, a trigger position list
 * with its pointer and step parameters, and the move-thread fields that the changer drives.
 * ProcessCommand accepts only frames whose first data byte equals the CAN ID and whose command
 * number equals m_CmdNr, reads parameters from the bytes after the ID, and answers through
 * m_CSBase.Can29Answer. Monitoring registrations are counted per source address in
 * m_MonitoringNodes, and in several paths the counters at the two HXP device IDs decide whether
 * monitoring is on. The trigger list has 100 slots, where 0x8000 marks an unused slot and ends the
 * listing and counting commands.
 */
using System;
using System.Threading;
using System.Xml;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.Simulation
{
    public class MTBSimCAN29ComponentsBase : IMTBSimCan29Component
    {
        /// <summary>
        /// Bus simulation through which every answer is sent.
        /// </summary>
        protected MTBSimBaseCan29 m_CSBase;

        /// <summary>
        /// Device ID of the changer
        /// </summary>
        protected byte m_CanID;
        protected string m_Motorization;
        protected double m_TypMovementTime; //movement time between 2 positions in seconds
        /// <summary>
        /// Set On when monitoring is registered; the changer sends its per-step position reports
        /// only while this is On.
        /// </summary>
        protected CAN29ComponentsMonitoring m_PosMonitoring;
        /// <summary>
        /// Set to 0xFFFF whenever position monitoring is switched on and to 0 whenever it is
        /// switched off.
        /// </summary>
        protected UInt16 m_StatusMonitoring;
        /// <summary>
        /// Not created here; the changer constructor assigns it. InitFromXML sets HasTrigger on it,
        /// and the status sub-command reads it.
        /// </summary>
        public MTBSimCAN29ComponentStatusBits m_status;

        protected Int16 m_CmdNr; //CommandNoOffset + CmdNumber

        /// <summary>
        /// Stored directly from data byte 1 by the lock-state sub-command. The changer treats any
        /// nonzero value as locked.
        /// </summary>
        public byte m_LockState;
        /// <summary>
        /// These four hold the last values from the long form of the monitoring sub-command. The
        /// changer also passes m_MonitorDevID in the procID slot of its position reports.
        /// </summary>
        protected byte m_MonitorState;
        protected UInt16 m_MonitorIntervall;
        protected byte m_MonitorCanAdr;
        protected byte m_MonitorDevID;

        /// <summary>
        /// One registration counter per source address. It has 256 entries, so any byte address is
        /// a valid index.
        /// </summary>
        protected byte[] m_MonitoringNodes;

        /// <summary>
        /// Thread to execute the move scenario
        /// </summary>
        protected Thread m_MoveThread;
        /// <summary>
        /// Event set to start the Move Thread
        /// </summary>
        protected AutoResetEvent m_MoveStart;
        /// <summary>
        /// Event reset by the Move thread to indicate it has stopped its task
        /// </summary>
        protected AutoResetEvent m_MoveStopped;

        /// <summary>
        /// True, if during the last move, the move
        /// was new executed all the time
        /// </summary>
        protected bool MoveThreadIsMoving;
        /// <summary>
        /// True, if the thread is active
        /// </summary>
        protected bool MoveThreadIsActive;
        /// <summary>
        /// Set by the short form of the monitoring sub-command and never cleared here. It selects
        /// the shorter answer layout of the monitoring GET_INFO listing.
        /// </summary>
        protected bool m_bUseHXPMonitoring;
        /// <summary>
        /// Raw byte from the trigger-mode sub-command; a changed value sends an extra notification.
        /// </summary>
        private byte m_TriggerMode;
        /// <summary>
        /// Trigger positions in 100 slots; 0x8000 marks an unused slot.
        /// </summary>
        private UInt16[] m_TriggerList;
        /// <summary>
        /// Only ever set to an index below the list length, and reset to 0 when the list is
        /// cleared.
        /// </summary>
        private UInt16 m_TriggerListPointer;
        /// <summary>
        /// These four parameters are stored and echoed by the trigger-list XCL and step
        /// sub-commands exactly as received.
        /// </summary>
        private UInt16 m_TriggerStartPos;
        private UInt16 m_TriggerStepSize;
        private UInt16 m_TriggerNumSteps;
        private UInt16 m_TriggerStepNumber;

        /// <summary>
        /// Byte.Parse throws for a CanID that is not a number from 0 to 255. The movement time
        /// defaults to 1 second, monitoring is off and the lock state is 0. m_MoveStopped starts
        /// signalled and m_MoveStart unsignalled, so the move thread waits until the first
        /// StartMove.
        /// </summary>
        public MTBSimCAN29ComponentsBase(MTBSimBaseCan29 CSBase, string CanID, string Motorization, CAN29CmdNr CmdNr)
        {
            m_CSBase = CSBase;
            m_CanID = Byte.Parse(CanID);
            m_Motorization = Motorization;
            m_CmdNr = (Int16)CmdNr;
            m_TypMovementTime = 1.0;
            m_LockState = 0x00;
            m_MonitorState = 0;
            m_MonitorIntervall = 0x0000;
            m_MonitorDevID = 0x00;
            m_MonitorCanAdr = 0;
            m_MonitoringNodes = new byte[256];
            for (int i = 0; i < m_MonitoringNodes.Length; i++)
            {
                m_MonitoringNodes[i] = 0;
            }
            m_PosMonitoring = CAN29ComponentsMonitoring.Off;
            m_StatusMonitoring = 0x0000;
            m_bUseHXPMonitoring = false;

            m_MoveStart = new AutoResetEvent(false);
            m_MoveStopped = new AutoResetEvent(true);
            MoveThreadIsMoving = false;
            MoveThreadIsActive = false;
            m_MoveThread = null;

            m_TriggerMode = 0x00;
            m_TriggerList = new UInt16[100];
            for (int i = 0; i < m_TriggerList.Length; i++)
            {
                // Marks every slot as unused.
                m_TriggerList[i] = 0x8000;
            }
            m_TriggerListPointer = 0x0000;
            m_TriggerStartPos = 0x0000;
            m_TriggerStepSize = 0x0000;
            m_TriggerNumSteps = 0x0000;
            m_TriggerStepNumber = 0x0000;
        }

        public Byte CanID
        {
            get { return m_CanID; }
        }

        public virtual void LocksChanged(object locks)
        {
        }

        public virtual void Dispose()
        {
        }

        /// <summary>
        /// Initializes the member variables.
        /// </summary>
        public virtual void InitFromXML(XmlNode node)
        {
            //get values from XML File
            if (node["TypMovementTime"] != null)
            {
                // The text is parsed with the invariant culture, so it must use a dot as the
                // decimal point, for example 0.5. A malformed value throws out of InitFromXML,
                // because this parse is not inside the try.
                string strPar = node["TypMovementTime"].InnerXml;
                m_TypMovementTime = Double.Parse(strPar, System.Globalization.CultureInfo.InvariantCulture);
            }

            // Trigger modes are read from the parent node, not from the component's own node. Any
            // parsed mode other than None sets HasTrigger.
            if (node.ParentNode["TriggerModes"] != null)
            {
                try
                {
                    string strPar = node.ParentNode["TriggerModes"].InnerXml;
                    // Enum.Parse is case-sensitive here and also accepts numeric text. An unknown
                    // name throws and is caught below, as is a NullReferenceException when
                    // m_status has not been created.
                    if ((MTBTriggerMode)Enum.Parse(typeof(MTBTriggerMode), strPar) != MTBTriggerMode.None)
                    {
                        m_status.Set(MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.HasTrigger);
                    }
                }
                catch (Exception)
                {
                    //assume there is no trigger -> no flag
                }
            }
        }

        public virtual void StartSimulation()
        {
        }

        /// <summary>
        /// Returns true for requests handled here and false for unknown sub-commands or command
        /// classes. Data byte 0 is always the CAN ID, so parameters start at index 1.
        /// </summary>
        public virtual bool ProcessCommand(short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr,
                                           short procID, byte[] dataBytes)
        {
            if (dataBytes == null || dataBytes.Length == 0 || dataBytes[0] != m_CanID)
                return false;
            Int16 errCode = (Int16)CAN29ErrorCodes.NO_ERROR;
            if (CmdNr == m_CmdNr)
            {
                switch (cmdSubNr)
                {
                    // The status can only be read (GET_VALUE); the reply carries the current
                    // status word from m_status.
                    case (Int16)CAN29SubCmdNr.CAN29_SUB_CMD_NR_NEW_STATUS:
                        if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_GET_VALUE)
                        {
                            m_CSBase.Can29Answer((Int16)MTBStatus.MTB_STATUS_VALUE, CmdNr, cmdSubNr, procID, errCode,
                                                 new object[] { m_CanID, m_status.GetStatus() });
                            return true;
                        }
                        break;
                    // Adds or removes a monitoring registration. Frames longer than two bytes use
                    // the long form, which carries state, interval, source address and device ID.
                    // Shorter frames carry only an address in byte 1, and registrations made that
                    // way are counted as HXP-style.
                    case 31:
                        {
                            if (CmdClass == (int) MTBCmdClass.MTB_CMD_CLASS_SET_VALUE_ACK|| CmdClass == (Int16) MTBCmdClass.MTB_CMD_CLASS_SET_VALUE)
                            {
                                // The long form reads the state at byte 1, the interval at bytes
                                // 2-3, the source address at byte 4 and the device ID at byte 5.
                                if (dataBytes.Length > 2) // with directry / lensvector / adr of slots
                                {
                                    // A nonzero state switches monitoring on, whichever address
                                    // registered.
                                    if (dataBytes[1] > 0)//on
                                    { //activate new
                                        // The byte counters stop at 254, so repeated registrations
                                        // cannot wrap around to 0.
                                        if (m_MonitoringNodes[dataBytes[4]] < 254)
                                        {
                                            m_MonitoringNodes[dataBytes[4]]++;
                                        }
                                        m_MonitorState = dataBytes[1];
                                        m_MonitorIntervall = MTBTool.ConvertCan29UShort(dataBytes, 2);
                                        m_MonitorCanAdr = dataBytes[4];
                                        m_MonitorDevID = dataBytes[5];
                                        m_PosMonitoring = CAN29ComponentsMonitoring.On;
                                        m_StatusMonitoring = 0xFFFF;
                                    }
                                    else
                                    {
                                        // Switching off decrements only the sender's counter but
                                        // sets monitoring off regardless of the remaining
                                        // counters.
                                        if (m_MonitoringNodes[dataBytes[4]] > 0)
                                        {
                                            m_MonitoringNodes[dataBytes[4]]--;
                                        }
                                        m_PosMonitoring = CAN29ComponentsMonitoring.Off;
                                        m_StatusMonitoring = 0x0000;
                                    }
                                    if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE)
                                        m_CSBase.Can29Answer((Int16)MTBStatus.MTB_STATUS_SET_ACK, CmdNr, cmdSubNr, procID, errCode,
                                                             new object[] { dataBytes });
                                }
                                else
                                {
                                    // Short form: byte 1 is the address to register. Monitoring is
                                    // then on only while the counters at the two HXP device IDs
                                    // add up to more than 0. A registration at any other address
                                    // therefore sets it off unless one of those counters is
                                    // already above 0.
                                    byte adr = dataBytes[1];
                                    //activate new
                                    if (m_MonitoringNodes[adr] < 254)
                                    {
                                        m_MonitoringNodes[adr]++;
                                    }
                                    m_PosMonitoring = ((m_MonitoringNodes[(byte)CAN29DevID.CAN29_DEV_ID_STEPPER_MOT_CHANGER_HXP1001] + m_MonitoringNodes[(byte)CAN29DevID.CAN29_DEV_ID_STEPPER_LIN_CHANGER_HXP1002] > 0) ? CAN29ComponentsMonitoring.On : CAN29ComponentsMonitoring.Off);

                                    m_StatusMonitoring = ((m_MonitoringNodes[(byte)CAN29DevID.CAN29_DEV_ID_STEPPER_MOT_CHANGER_HXP1001] + m_MonitoringNodes[(byte)CAN29DevID.CAN29_DEV_ID_STEPPER_LIN_CHANGER_HXP1002] > 0) ? (UInt16)0xFFFF : (UInt16)0x0000);
                                    // From here on, the GET_INFO listing uses its short answer
                                    // layout.
                                    m_bUseHXPMonitoring = true;

                                    if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE)
                                        m_CSBase.Can29Answer((Int16)MTBStatus.MTB_STATUS_SET_ACK, CmdNr, cmdSubNr, procID, errCode,
                                                             new object[] { m_CanID, adr });
                                }
                                return true;
                            }
                            else if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_GET_VALUE)
                            {
                                m_CSBase.Can29Answer((Int16)MTBStatus.MTB_STATUS_VALUE, CmdNr, cmdSubNr, procID, errCode,
                                                     new object[] { m_CanID, m_MonitorState, m_MonitorIntervall, m_MonitorCanAdr, m_MonitorDevID });
                                return true;
                            }
                            else if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_GET_INFO)
                            {
                                // Counts addresses with a nonzero counter. With none, a single
                                // SET_ACK is sent, with two data items after HXP-style use and
                                // five otherwise.
                                int numberNodes = 0;
                                foreach (byte b in m_MonitoringNodes)
                                {
                                    if (b > 0)
                                        numberNodes++;
                                }
                                if (numberNodes == 0)
                                {
                                    if (m_bUseHXPMonitoring)
                                    {
                                        m_CSBase.Can29Answer((Int16)MTBStatus.MTB_STATUS_SET_ACK, CmdNr, cmdSubNr, procID, errCode,
                                                             new object[] {m_CanID, (byte) 0});
                                    }
                                    else
                                    {
                                        m_CSBase.Can29Answer((Int16)MTBStatus.MTB_STATUS_SET_ACK, CmdNr, cmdSubNr, procID, errCode,
                                                             new object[] { m_CanID, (byte)0, (UInt16)0, (byte)0, (byte)0});
                                    }

                                }
                                else
                                {
                                    // Walks addresses 0 to 254 and answers once per registered
                                    // address. numberNodes counts down, so every answer except the
                                    // last uses CAN29_GET_POS_ANSWER_END and the last uses
                                    // SET_ACK. For example, with registrations at 3 and 7, address
                                    // 3 goes out with POS_ANSWER_END and address 7 with SET_ACK.
                                    for (byte i = 0; i < 0xFF; i++)
                                    {
                                        if (m_MonitoringNodes[i] > 0)
                                        {
                                            //answer different to HXP vs. "old components"
                                            if (m_bUseHXPMonitoring)
                                            {
                                                m_CSBase.Can29Answer(
                                                    (numberNodes > 1
                                                                ? (Int16)CAN29AnswerCodes.CAN29_GET_POS_ANSWER_END
                                                                : (Int16)MTBStatus.MTB_STATUS_SET_ACK), CmdNr,
                                                    cmdSubNr, procID, errCode,
                                                    new object[] { m_CanID, i });
                                            }
                                            else
                                            {
                                                m_CSBase.Can29Answer(
                                                    (numberNodes > 1
                                                                ? (Int16)CAN29AnswerCodes.CAN29_GET_POS_ANSWER_END
                                                                : (Int16)MTBStatus.MTB_STATUS_SET_ACK), CmdNr,
                                                    cmdSubNr, procID, errCode,
                                                    new object[] { m_CanID, m_MonitorState, m_MonitorIntervall, i, m_MonitorDevID });
                                                
                                            }

                                            numberNodes--;
                                        }
                                    }
                                }
                            }
                            // The GET_INFO listing also reaches this break, so that path returns
                            // false even though it has answered.
                            break;
                        }
                    // Decrements the counter at the address in byte 1, never below 0, then
                    // recomputes monitoring from the two HXP counters in the same way as the short
                    // registration form.
                    case (Int16)CAN29SubCmdNr.CAN29_SUB_CMD_NR_START_MON: //Slot StartMon
                        if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE_ACK || CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE)
                        {
                            byte adr = dataBytes[1];
                            //deactivate old
                            if (m_MonitoringNodes[adr] > 0)
                            {
                                m_MonitoringNodes[adr]--;
                            }
                            m_PosMonitoring = ((m_MonitoringNodes[(byte)CAN29DevID.CAN29_DEV_ID_STEPPER_MOT_CHANGER_HXP1001] + m_MonitoringNodes[(byte)CAN29DevID.CAN29_DEV_ID_STEPPER_LIN_CHANGER_HXP1002] > 0) ? CAN29ComponentsMonitoring.On : CAN29ComponentsMonitoring.Off);
                            m_StatusMonitoring = ((m_MonitoringNodes[(byte)CAN29DevID.CAN29_DEV_ID_STEPPER_MOT_CHANGER_HXP1001] + m_MonitoringNodes[(byte)CAN29DevID.CAN29_DEV_ID_STEPPER_LIN_CHANGER_HXP1002] > 0) ? (UInt16)0xFFFF : (UInt16)0x0000);
                            if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE)
                                m_CSBase.Can29Answer((Int16)MTBStatus.MTB_STATUS_SET_ACK, CmdNr, cmdSubNr, procID, errCode,
                                                         new object[] { m_CanID, adr });                               
                            return true;
                        }
                        break;
                    case (Int16)CAN29SubCmdNr.CAN29_SUB_CMD_NR_LOCKSTATE://Changer LockState
                        if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE_ACK || CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE)
                        {
                            // Any nonzero value makes the changer refuse normal moves and accept
                            // _NOLOCK moves.
                            m_LockState = (byte)dataBytes[1];
                            if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE)
                                m_CSBase.Can29Answer((Int16)MTBStatus.MTB_STATUS_SET_ACK, CmdNr, cmdSubNr, procID, errCode,
                                                         new object[] { m_CanID, m_LockState });
                            return true;
                        }
                        else if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_GET_VALUE)
                        {
                            m_CSBase.Can29Answer((Int16)MTBStatus.MTB_STATUS_VALUE, CmdNr, cmdSubNr, procID, errCode,
                                                     new object[] { m_CanID, m_LockState });
                            return true;
                        }
                        break;
                    case (int)CAN29SubCmdNr.CAN29_SUB_CMD_NR_TRIGGER_MODE://Trigger Mode
                        if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE_ACK || CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE)
                        {
                            byte val = dataBytes[1];
                            // A changed mode sends an extra CAN29_GET_POS_ANSWER with procID 0
                            // before the acknowledgement. Repeating the current mode sends only
                            // the acknowledgement, and only for SET_VALUE.
                            if (val != m_TriggerMode)
                            {
                                m_TriggerMode = val;
                                m_CSBase.Can29Answer((Int16)CAN29AnswerCodes.CAN29_GET_POS_ANSWER, CmdNr, cmdSubNr, 0,
                                                     0,
                                                     new object[] { m_CanID, m_TriggerMode });
                            }
                            if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE)
                                m_CSBase.Can29Answer((Int16)MTBStatus.MTB_STATUS_SET_ACK, CmdNr, cmdSubNr, procID, errCode,
                                                         new object[] { m_CanID, m_TriggerMode });
                            return true;
                        }
                        else if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_GET_VALUE)
                        {
                            m_CSBase.Can29Answer((Int16)MTBStatus.MTB_STATUS_VALUE, CmdNr, cmdSubNr, procID, errCode,
                                                     new object[] { m_CanID, m_TriggerMode });
                            return true;
                        }
                        break;
                    case (int)CAN29SubCmdNr.CAN29_SUB_CMD_NR_TRIGGER_POS_LIST://Trigger Pos List
                        if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE_ACK || CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE)
                        {
                            // The index is at bytes 1-2 and the value at bytes 3-4. An index of
                            // 100 or more stores nothing and answers ERR_INVALID_DATA_RANGE, still
                            // echoing index and value. Writing 0x8000 marks the slot unused, which
                            // cuts the listing off at that index.
                            UInt16 pointer = MTBTool.ConvertCan29UShort(dataBytes, 1);
                            UInt16 val = MTBTool.ConvertCan29UShort(dataBytes, 3);
                            if (pointer < m_TriggerList.Length)
                            {
                                m_TriggerList[pointer] = val;
                            }
                            else
                            {
                                errCode = (Int16)CAN29ErrorCodes.ERR_INVALID_DATA_RANGE;
                            }
                            if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE)
                                m_CSBase.Can29Answer((Int16)MTBStatus.MTB_STATUS_SET_ACK, CmdNr, cmdSubNr, procID, errCode,
                                                         new object[] { m_CanID, pointer, val });
                            return true;
                        }
                        else if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_GET_VALUE)
                        {
                            UInt16 pointer = MTBTool.ConvertCan29UShort(dataBytes, 1);
                            // An out-of-range index answers Int32.MinValue with NO_ERROR. In-range
                            // values are widened to Int32, so this answer carries an Int32 where
                            // the set answer carries a UInt16.
                            Int32 val = Int32.MinValue;
                            if (pointer < m_TriggerList.Length)
                            {
                                val = m_TriggerList[pointer];
                            }
                            m_CSBase.Can29Answer((Int16)MTBStatus.MTB_STATUS_VALUE, CmdNr, cmdSubNr, procID, errCode,
                                                     new object[] { m_CanID, pointer, val });
                            return true;
                        }
                        break;
                    case (Int16)CAN29SubCmdNr.CAN29_SUB_CMD_NR_GET_TRIGGER_POS_DATA://Get all Trigger Pos
                        if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_GET_INFO)
                        {
                            // Sends slots from index 0 up to the first unused slot, each as
                            // CAN29_GET_POS_ANSWER_END with index and value, then a SET_ACK with
                            // the count. Slots after a gap are not listed: with values at 0, 1 and
                            // 3, two entries and a count of 2 are sent.
                            UInt16 ctr = 0;
                            while (ctr < m_TriggerList.Length && m_TriggerList[ctr] != 0x8000)
                            {
                                m_CSBase.Can29Answer((Int16)CAN29AnswerCodes.CAN29_GET_POS_ANSWER_END, CmdNr, cmdSubNr,
                                                     procID, errCode, new object[] { m_CanID, ctr, m_TriggerList[ctr] });
                                ctr++;
                            }
                            m_CSBase.Can29Answer((Int16)MTBStatus.MTB_STATUS_SET_ACK, CmdNr, cmdSubNr, procID, errCode,
                                                     new object[] { m_CanID, ctr });
                            return true;
                        }
                        break;
                    case (Int16)CAN29SubCmdNr.CAN29_SUB_CMD_NR_CLEAR_TRIGGER_POS_LIST://Clear Trigger Pos List
                        if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE_ACK || CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE)
                        {
                            for (int i = 0; i < m_TriggerList.Length; i++)
                            {
                                m_TriggerList[i] = 0x8000;
                            }
                            // Clearing the list also resets the list pointer to 0.
                            m_TriggerListPointer = 0x0000;
                            if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE)
                                m_CSBase.Can29Answer((Int16)MTBStatus.MTB_STATUS_SET_ACK, CmdNr, cmdSubNr, procID, errCode,
                                                         new object[] { m_CanID });

                            return true;                            
                        }
                        break;
                    case (Int16)CAN29SubCmdNr.CAN29_SUB_CMD_NR_GET_NO_OF_TRIGGER_POS_LIST://Get number of Trigger Pos
                        if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_GET_VALUE)
                        {
                            // Counts used slots from the start up to the first unused one, at most
                            // 100, with the same gap rule as the listing.
                            UInt16 ctr = 0;
                            while (m_TriggerList[ctr] != 0x8000)
                            {
                                ctr++;
                                if (ctr >= m_TriggerList.Length)
                                {
                                    break;
                                }
                            }

                            m_CSBase.Can29Answer((Int16)MTBStatus.MTB_STATUS_VALUE, CmdNr, cmdSubNr,
                                                     procID, errCode, new object[] { m_CanID, ctr });
                            return true;
                        }
                        break;
                    case (Int16)CAN29SubCmdNr.CAN29_SUB_CMD_NR_GET_MAX_NO_OF_TRIGGER_POS_LIST://Get max number of Trigger Pos
                        if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_GET_VALUE)
                        {
                            // Always 100, the fixed size of the trigger list.
                            m_CSBase.Can29Answer((Int16)MTBStatus.MTB_STATUS_VALUE, CmdNr, cmdSubNr,
                                                     procID, errCode, new object[] { m_CanID, (UInt16)m_TriggerList.Length });
                            return true;
                        }
                        break;
                    case (Int16)CAN29SubCmdNr.CAN29_SUB_CMD_NR_TRIGGER_POS_LIST_PTR://Trigger List Pointer Handling
                        if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE_ACK || CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE)
                        {
                            UInt16 pointer = MTBTool.ConvertCan29UShort(dataBytes, 1);
                            // An out-of-range index leaves the pointer unchanged; the answer
                            // carries the old pointer with ERR_INVALID_DATA_RANGE.
                            if (pointer < m_TriggerList.Length)
                            {
                                m_TriggerListPointer = pointer;                               
                            }
                            else
                            {
                                errCode = (Int16)CAN29ErrorCodes.ERR_INVALID_DATA_RANGE;
                            }
                            if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE)
                                m_CSBase.Can29Answer((Int16)MTBStatus.MTB_STATUS_SET_ACK, CmdNr, cmdSubNr, procID, errCode,
                                                         new object[] { m_CanID, m_TriggerListPointer });
                            return true;

                        }
                        else if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_GET_VALUE)
                        {
                            m_CSBase.Can29Answer((Int16)MTBStatus.MTB_STATUS_VALUE, CmdNr, cmdSubNr, procID, errCode,
                                                     new object[] { m_CanID, m_TriggerListPointer });
                            return true;
                        }
                        break;
                    case (int)CAN29SubCmdNr.CAN29_SUB_CMD_NR_TRIGGER_LIST_XCL://Trigger Handling
                        if (CmdClass == (int)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE_ACK || CmdClass == (int)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE)
                        {
                            // Start position, step size and number of steps are read from bytes 1,
                            // 3 and 5, two bytes each.
                            m_TriggerStartPos = MTBTool.ConvertCan29UShort(dataBytes, 1);
                            m_TriggerStepSize = MTBTool.ConvertCan29UShort(dataBytes, 3);
                            m_TriggerNumSteps = MTBTool.ConvertCan29UShort(dataBytes, 5);
                            if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE)
                                m_CSBase.Can29Answer((Int16)MTBStatus.MTB_STATUS_SET_ACK, CmdNr, cmdSubNr, procID, errCode,
                                                         new object[] { m_CanID, m_TriggerStartPos, m_TriggerStepSize, m_TriggerNumSteps });

                            return true;
                        }
                        else if (CmdClass == (int)MTBCmdClass.MTB_CMD_CLASS_GET_VALUE)
                        {
                            m_CSBase.Can29Answer((Int16)MTBStatus.MTB_STATUS_VALUE, CmdNr, cmdSubNr, procID, errCode,
                                                     new object[] { m_CanID, m_TriggerStartPos, m_TriggerStepSize, m_TriggerNumSteps });
                            return true;
                        }
                        break;
                    case (int)CAN29SubCmdNr.CAN29_SUB_CMD_NR_TRIGGER_POS_LIST_STEP://Trigger Pos List Step
                        if (CmdClass == (int)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE_ACK || CmdClass == (int)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE)
                        {
                            // The step number is read from bytes 1-2.
                            m_TriggerStepNumber = MTBTool.ConvertCan29UShort(dataBytes, 1);
                            if (CmdClass == (Int16)MTBCmdClass.MTB_CMD_CLASS_SET_VALUE)
                                m_CSBase.Can29Answer((Int16)MTBStatus.MTB_STATUS_SET_ACK, CmdNr, cmdSubNr, procID, errCode,
                                                         new object[] { m_CanID, m_TriggerStepNumber });
                            return true;
                        }
                        else if (CmdClass == (int)MTBCmdClass.MTB_CMD_CLASS_GET_VALUE)
                        {
                            m_CSBase.Can29Answer((Int16)MTBStatus.MTB_STATUS_VALUE, CmdNr, cmdSubNr, procID, errCode,
                                                     new object[] { m_CanID, m_TriggerStepNumber });
                            return true;
                        }
                        break;
                }
            }
            return false;
        }
    }
}
