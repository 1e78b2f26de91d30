using System;
using System.Timers;
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// simulation of the FluoArc CAN29 commands
    /// </summary>
    public class MTBSimDeviceFluoArcCAN29Commands : IMTBSimCan29Component
    {
        /// <summary>
        /// reference to the Simulation Base Class
        /// </summary>
        protected MTBSimBaseCan29 m_CSBase;

        /// <summary>
        /// Simulation CAN ID
        /// </summary>
        protected byte m_CanID;

        /// <summary>
        /// CAN29 Base Command Number
        /// </summary>
        protected short m_CmdNr;

        /// <summary>
        /// operation time monitoring CAN address
        /// </summary>
        protected byte m_TimeMonitorCanAdr;

        /// <summary>
        /// status bits
        /// </summary>
        public MTBSimCAN29ComponentStatusBits m_status;

        /// <summary>
        /// component lock status
        /// </summary>
        protected byte m_LockState;

        /// <summary>
        /// component monitor status
        /// </summary>
        protected byte m_MonitorState;

        /// <summary>
        /// component monitor intervall
        /// </summary>
        protected ushort m_MonitorIntervall;

        /// <summary>
        /// component monitor CAN address
        /// </summary>
        protected byte m_MonitorCanAdr;

        /// <summary>
        /// component monitor process ID
        /// </summary>
        protected byte m_MonitorProcID;

        /// <summary>
        /// monitoring of the actual position
        /// </summary>
        protected CAN29ComponentsMonitoring m_PosMonitoring;

        /// <summary>
        /// actual position of level 1
        /// </summary>
        protected short m_ActPosLevel1;

        /// <summary>
        /// actual position of level 2
        /// </summary>
        protected short m_ActPosLevel2;

        /// <summary>
        /// actual level
        /// </summary>
        protected short m_ActLevel;

        /// <summary>
        /// max allowed position for each level
        /// </summary>
        protected short m_MaxPos;

        /// <summary>
        /// device locked
        /// </summary>
        protected const short ERR_DEVICE_LOCKED = 0x4C14;
        /// <summary>
        /// device not locked
        /// </summary>
        protected const short ERR_DEVICE_NOT_LOCKED = 0x4C24;

        /// <summary>
        /// Initializes a new instance of the <see cref="MTBSimDeviceFluoArcCAN29Commands"/> class.
        /// </summary>
        /// <param name="CSBase">simulation base class</param>
        /// <param name="CanID">simulation mechanics CAN-ID</param>
        /// <param name="CmdNr">simulation mechanics command Number</param>
        public MTBSimDeviceFluoArcCAN29Commands(MTBSimBaseCan29 CSBase, string CanID, CAN29CmdNr CmdNr)
        {
            m_CSBase = CSBase;
            m_CanID = byte.Parse(CanID);
            m_CmdNr = (short)CmdNr;
            m_TimeMonitorCanAdr = 0;
            // The counter starts at 12 h 03 min, so a host sees non-zero operating hours before
            // any tick.
            m_Hours = 12;
            m_Minutes = 3;
            // The warm-up timer fires once, after 30 s; its handler stops it.
            m_WarmupTimer = new System.Timers.Timer(30000.0);
            m_WarmupTimer.Elapsed += new ElapsedEventHandler(m_WarmupTimer_Elapsed);
            m_WarmupTimer.Start();
            // The operating-hours timer fires every 60 s and adds one minute per tick.
            m_timer = new System.Timers.Timer(60000.0);
            m_timer.Elapsed += new ElapsedEventHandler(m_timer_Elapsed);
            m_timer.Start();
            // res14 starts set to stand for warm-up; the warm-up handler swaps it for res13.
            m_status = new MTBSimCAN29ComponentStatusBits(m_CSBase, 0, MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsPresent | MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsCoded | MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsMotorized | MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.HasKeys | MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsInitialized | MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.res14, m_CmdNr);
            m_status.DoMonitoring = 0;
            m_LockState = 0;
            m_MonitorState = 0;
            m_MonitorIntervall = 0;
            m_MonitorCanAdr = 0;
            m_MonitorProcID = 0;
            m_PosMonitoring = CAN29ComponentsMonitoring.Off;
            // Level 1 starts at the maximum position of 100 and level 2 at 50, and level 1 is
            // active.
            m_ActPosLevel1 = 100;
            m_ActPosLevel2 = 50;
            m_ActLevel = 1;
            m_MaxPos = 100;
        }

        /// <summary>
        /// Handles the Elapsed event of the m_WarmupTimer control.
        /// Sends the actual position if monitoring is on and ends the warm up state.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Timers.ElapsedEventArgs"/> instance containing the event data.</param>
        void m_WarmupTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (m_PosMonitoring == CAN29ComponentsMonitoring.On)
            {
                if (m_ActLevel == 1)
                { m_CSBase.Can29Answer(7, m_CmdNr, 2, m_MonitorProcID, 0, new object[] { (byte)1, m_ActPosLevel1 }); }
                else
                { m_CSBase.Can29Answer(7, m_CmdNr, 2, m_MonitorProcID, 0, new object[] { (byte)2, m_ActPosLevel2 }); }
            }

            // After the 30 s warm-up the res13 bit is set and res14 is cleared, so res14 is the
            // warm-up flag the constructor sets. The position is sent first, so a monitoring host
            // gets the current position when warm-up ends.
            m_status.Modify(MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.res13, MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.res14);
            // The warm-up runs once. Without this Stop the timer would fire every 30 s, resending
            // the position and rewriting the status bits.
            m_WarmupTimer.Stop();
        }
        
        /// <summary>
        /// Handles the Elapsed event of the m_timer control.
        /// Calculates the accumulated hours/minutes of operation and sets these values. 
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Timers.ElapsedEventArgs"/> instance containing the event data.</param>
        void m_timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The timer fires every 60 s, so each tick adds one operating minute. For example,
            // 12:59 becomes 13:00 and 12:03 becomes 12:04.
            byte minutes = m_Minutes;
            ushort hours = m_Hours;
            
            minutes += 1;
	        if (minutes > 59)
	        {
		        minutes = 0;
		        // The hours are a ushort, so they wrap from 65535 back to 0.
		        hours += 1;
	        }
            // The change goes through SetOperationHours so a monitoring host is told about every
            // minute.
            SetOperationHours(hours, minutes);
        }

        /// <summary>
        /// Called when [locks changed].
        /// </summary>
        /// <param name="locks">the locks.</param>
        public virtual void LocksChanged(Object locks)
        {
        }

        /// <summary>
        /// Disposes this instance.
        /// </summary>
        public virtual void  Dispose()
        {
 	        
        }

        /// <summary>
        /// Initializes component simulation from XML data
        /// </summary>
        /// <param name="node">XML starting point for search</param>
        public virtual void InitFromXML(System.Xml.XmlNode node)
        { }
        
        /// <summary>
        /// Start Simulation after configuration 
        /// </summary>
        public virtual void  StartSimulation()
        {}

        /// <summary>
        /// Handles Get/Set Commands
        /// </summary>
        /// <param name="DestAddr">destination CAN adress</param>
        /// <param name="SourceAddr">source CAN adress</param>
        /// <param name="CmdClass">CAN Command class</param>
        /// <param name="CmdNr">CAN Command number</param>
        /// <param name="cmdSubNr">CAN command sub number</param>
        /// <param name="procID">CAN process ID</param>
        /// <param name="dataBytes">CAN data bytes</param>
        /// <returns><b>true</b> command was processed<br />
        /// <b>false</b> command was not processed - send error</returns>
        public virtual bool ProcessCommand(short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID, byte[] dataBytes)
        {
            byte channel;
            short errorcode = 0;

            // At least the channel byte is required. Empty or null data returns false, so the
            // caller reports an error.
            if (dataBytes == null || dataBytes.Length == 0)
                return false;

            channel = dataBytes[0];

            // Only this component's command number is handled. Any other number falls through to
            // false.
            if (CmdNr == m_CmdNr)
            {
                switch (cmdSubNr)
                {
                    case 1:     // head control
                        {
                            // Only channel 0 is valid for head control. Other channels still get
                            // an answer, but it carries error 0x4C02.
                            if (channel > 0)
                                errorcode = 0x4C02;

                            if (CmdClass == 0x18)  //cmdClassGet
                            {
                                m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorcode, new object[] { channel, m_status.GetStatus() });
                                return true;
                            }
                        }
                        break;
                    case 2:     // IL-Position
                        {
                            if (CmdClass == 0x1B || CmdClass == 0x19)  //cmdClassSet and cmdClassSetSave
                            {
                                // The 16-bit position starts at data byte 1. Its byte order comes
                                // from ConvertCan29Short.
                                short pos = ZENLELIO.MTB.MicControl.MTBTool.ConvertCan29Short(dataBytes, 1);

                                // While the unit is locked, position sets are refused. Only
                                // set-save (0x19) gets an answer, with ERR_DEVICE_LOCKED; a plain
                                // set is dropped silently but still counts as processed.
                                if (m_LockState != 0)
                                {
                                    if (CmdClass == 0x19) //cmdClassSetSave?
                                        m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ERR_DEVICE_LOCKED, new object[] { channel, pos });
                                    return true;
                                }

                                // Channel 0 writes the active level's position, 1 and 2 write a
                                // given level, and 3 selects the level. Any value but 1 selects
                                // level 2. Other channels change nothing but still get an answer.
                                switch (channel)
                                {
                                    case 0: //set the actual position
                                        {
                                            if (m_ActLevel == 1)
                                                ActPosLevel1 = pos;
                                            else
                                                ActPosLevel2 = pos;
                                        }
                                        break;
                                    case 1: //set the actual position level 1
                                        {
                                            ActPosLevel1 = pos;
                                        }
                                        break;
                                    case 2: //set the actual position level 2
                                        {
                                            ActPosLevel2 = pos;
                                        }
                                        break;
                                    case 3: //set the actual level
                                        {
                                            ActLevel = (short)((pos == 1) ? 1 : 2);
                                        }
                                        break;
                                }

                                // Unlike the other sub commands, this answers both set and
                                // set-save with the requested value. It is not range-checked
                                // against m_MaxPos.
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorcode, new object[] { channel, pos });

                                return true;
                            }
                            else if (CmdClass == 0x18)  //cmdClassGet
                            {
                                short pos = 0;

                                // Unknown channels return position 0 with no error code.
                                switch (channel)
                                {
                                    case 0: //get actual position
                                        {
                                            if (m_ActLevel == 1)
                                                pos = ActPosLevel1;
                                            else
                                                pos = ActPosLevel2;
                                        }
                                        break;
                                    case 1: //Get actual position level 1
                                        {
                                            pos = ActPosLevel1;
                                        }
                                        break;
                                    case 2: //Get actual position level 2
                                        {
                                            pos = ActPosLevel2;
                                        }
                                        break;
                                    case 3: //Get actual level
                                        {
                                            pos = ActLevel;
                                        }
                                        break;
                                }

                                m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorcode, new object[] { channel, pos });
                                return true;
                            }
                        }
                        break;

                    case 8: // Get Maxpos
                        {
                            if (channel > 0)
                                errorcode = 0x4C02;

                            if (CmdClass == 0x18)  //cmdClassGet
                            {
                                m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorcode, new object[] { channel, m_MaxPos });
                                return true;
                            }
                        }
                        break;
                    case 18: //Set levlel
                        {
                            if (CmdClass == 0x1B || CmdClass == 0x19)  //cmdClassSet and cmdClassSetSave
                            {
                                short pos = ZENLELIO.MTB.MicControl.MTBTool.ConvertCan29Short(dataBytes, 1);

                                // This is the reverse of sub 2: setting the level works only while
                                // the unit is locked. When unlocked, set-save gets
                                // ERR_DEVICE_NOT_LOCKED and a plain set is dropped.
                                if (m_LockState == 0)
                                {
                                    if (CmdClass == 0x19) //cmdClassSetSave?
                                        m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ERR_DEVICE_NOT_LOCKED, new object[] { channel, pos });
                                    return true;
                                }
 
                                // The channel meanings are the same as in the sub 2 set branch.
                                switch (channel)
                                {
                                    case 0: //set the actual position
                                        {
                                            if (m_ActLevel == 1)
                                                ActPosLevel1 = pos;
                                            else
                                                ActPosLevel2 = pos;
                                        }
                                        break;
                                    case 1: //set the actual position level 1
                                        {
                                            ActPosLevel1 = pos;
                                        }
                                        break;
                                    case 2: //set the actual position level 2
                                        {
                                            ActPosLevel2 = pos;
                                        }
                                        break;
                                    case 3: //set the actual level
                                        {
                                            ActLevel = (short)((pos == 1) ? 1 : 2);
                                        }
                                        break;
                                }

                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorcode, new object[] { channel, pos });

                                return true;
                            }
                        }
                        break;

                    case 0x1f: // monitor position changes
                        {
                            // A channel other than 0 stores nothing but is still answered with
                            // error 0x4C02.
                            if (channel != 0)
                                errorcode = 0x4C02;

                            if (CmdClass == 0x1B || CmdClass == 0x19) //cmdClassSet, cmdClassSetSave
                            {
                                if (channel == 0)
                                {
                                    // The expected layout is state in byte 1, interval in bytes
                                    // 2–3, CAN address in byte 4 and process ID in byte 5. Fewer
                                    // than 6 data bytes throws IndexOutOfRangeException.
                                    m_MonitorState = dataBytes[1];
                                    m_MonitorIntervall = ZENLELIO.MTB.MicControl.MTBTool.ConvertCan29UShort(dataBytes, 2);
                                    m_MonitorCanAdr = dataBytes[4];
                                    m_MonitorProcID = dataBytes[5];

                                    // Any non-zero state turns position monitoring on.
                                    if (m_MonitorState > 0)
                                        m_PosMonitoring = CAN29ComponentsMonitoring.On;
                                    else
                                        m_PosMonitoring = CAN29ComponentsMonitoring.Off;

                                    // Status monitoring is switched on with an all-ones mask, so
                                    // every status bit change gets reported.
                                    if (m_MonitorState > 0)
                                        m_status.DoMonitoring = (MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus)0xFFFF;
                                    else
                                        m_status.DoMonitoring = 0;
                                }

                                // A plain set gets no acknowledgement; only set-save is answered.
                                if (CmdClass == 0x19)
                                    m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorcode, new object[] { m_CanID, m_MonitorState, m_MonitorIntervall, m_MonitorCanAdr, m_MonitorProcID });
                                return true;
                            }
                            else if (CmdClass == 0x18)  //cmdClassGet
                            {
                                m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorcode, new object[] { m_CanID, m_MonitorState, m_MonitorIntervall, m_MonitorCanAdr, m_MonitorProcID });
                                return true;
                            }
                        }
                        break;

                    case 0x40: //set operation hours to zero
                        {
                            if (CmdClass == 0x1B || CmdClass == 0x19)
                            {
                                // A channel other than 0 leaves the counter as it is and reports
                                // 0x4C02 instead.
                                if (channel > 0)
                                    errorcode = 0x4C02;
                                else
                                    SetOperationHours(0, 0);

                                if (CmdClass == 0x19)
                                    m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorcode, new object[] { m_CanID });
                                return true;
                            }
                        }
                        break;
                    case 0x41: // get the actual operation hours
                        {
                            if (CmdClass == 0x18)  //cmdClassGet
                            {
                                if (channel > 0)
                                    errorcode = 0x4C02;

                                // The hours are sent as a ushort and the minutes as a byte,
                                // matching the field types.
                                m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorcode, new object[] { m_CanID, m_Hours, m_Minutes });
                                return true;
                            }
                        }
                        break;
                    case 0x42: // initialize the operation time monitoring
                        {
                            if (CmdClass == 0x1B || CmdClass == 0x19) //cmdClassSet, cmdClassSetSave
                            {
                                // A non-zero address sent here enables the hour messages from
                                // SetOperationHours, and 0 disables them.
                                if (channel > 0)
                                    errorcode = 0x4C02;
                                else
                                    m_TimeMonitorCanAdr = dataBytes[1];

                                if (CmdClass == 0x19)
                                    m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorcode, new object[] { m_CanID, m_TimeMonitorCanAdr });
                                return true;
                            }
                        }
                        break;
                    case 0x61:      // Channel Lock
                        {
                            if (CmdClass == 0x1B || CmdClass == 0x19) // CmdClassSet, cmdClassSetSave
                            {
                                // Any non-zero byte counts as locked. This state gates the set
                                // paths of sub numbers 2 and 18.
                                if (channel > 0)
                                    errorcode = 0x4C02;
                                else
                                    m_LockState = dataBytes[1];

                                if (CmdClass == 0x19)
                                    m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorcode, new object[] { m_CanID, m_LockState });
                                return true;
                            }
                            else if (CmdClass == 0x18) // CmdClassGet
                            {
                                if (channel > 0)
                                    errorcode = 0x4C02;

                                m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorcode, new object[] { m_CanID, m_LockState });
                                return true;
                            }

                        }
                        break;       
                }
            }

            // Anything not handled above returns false, including unknown sub numbers and wrong
            // command classes.
            return false;
        }

        /// <summary>
        /// Sets the operation hours.
        /// Fires a CAN message if the time monitoring is initialized.
        /// </summary>
        /// <param name="hours">The operation hours.</param>
        /// <param name="minutes">The operation minutes.</param>
        protected void SetOperationHours(ushort hours, byte minutes)
        {
            // A CAN message goes out only when the value really changes. Resetting an already zero
            // counter sends nothing.
            if (m_Hours != hours || m_Minutes != minutes)
	        {
		        // The monitoring address is used only as an on/off switch, where zero means off.
		        // The message always goes out on sub number 0x41 with process ID 0, whatever
		        // address was configured.
		        if (m_TimeMonitorCanAdr > 0)
                    m_CSBase.Can29Answer(7, m_CmdNr, 0x41, 0, 0, new object[] { m_CanID, hours, minutes });
            }
            m_Hours = hours;
            m_Minutes = minutes;
        }

        /// <summary>
        /// component operation hours
        /// </summary>
        protected ushort m_Hours;

        /// <summary>
        /// time for hour message generation
        /// </summary>
        protected System.Timers.Timer m_timer;
        /// <summary>
        /// Timer to represent warup time
        /// </summary>
        protected System.Timers.Timer m_WarmupTimer;

        /// <summary>
        /// component operation min
        /// </summary>
        protected byte m_Minutes;

        /// <summary>
        /// simdevice ActPosLevel1
        /// </summary>
        public short ActPosLevel1
        {
            get { return m_ActPosLevel1; }
            set
            {
                // A move is simulated only when the written level is the active one. Running is
                // set and the valid-position bit is cleared, then both are reversed after the new
                // value and any notification are out. Writing the inactive level just stores the
                // value and sends no message.
                if (m_ActLevel == 1)
                {
                    m_status.Modify(MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsRunning, MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsInValidPosition);

                    m_ActPosLevel1 = value;

                    // An unsolicited message (class 7, sub 2) reports the level number and the new
                    // position, using the process ID the host gave when it enabled monitoring.
                    if (m_PosMonitoring == CAN29ComponentsMonitoring.On)
                        m_CSBase.Can29Answer(7, m_CmdNr, 0x02, m_MonitorProcID, 0, new object[] { (byte)1, m_ActPosLevel1 });

                    m_status.Modify(MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsInValidPosition, MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsRunning);
                }
                else
                    m_ActPosLevel1 = value;
            }
        }

        /// <summary>
        /// simdevice ActPosLevel2
        /// </summary>
        public short ActPosLevel2
        {
            get { return m_ActPosLevel2; }
            set
            {
                // This mirrors ActPosLevel1 for level 2: only the active level simulates a move
                // and sends a notification.
                if (m_ActLevel == 2)
                {
                    m_status.Modify(MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsRunning, MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsInValidPosition);

                    m_ActPosLevel2 = value;
                    
                    if (m_PosMonitoring == CAN29ComponentsMonitoring.On)
                        m_CSBase.Can29Answer(7, m_CmdNr, 0x02, m_MonitorProcID, 0, new object[] { (byte)2, m_ActPosLevel2 });

                    m_status.Modify(MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsInValidPosition, MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsRunning);
                }
                else
                    m_ActPosLevel2 = value;
            }
        }

        /// <summary>
        /// simdevice ActLevel
        /// </summary>
        public short ActLevel
        {
            get { return m_ActLevel; }
            set
            {
                // Setting the same level again does nothing, so no status toggle and no monitoring
                // message happen.
                if (m_ActLevel != value)
                {
                    m_status.Modify(MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsRunning, MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsInValidPosition);

                    m_ActLevel = value;
                    
                    // After a level switch the position of the newly active level is reported. Any
                    // value other than 1 counts as level 2.
                    if (m_PosMonitoring == CAN29ComponentsMonitoring.On)
                    {
                        if (m_ActLevel == 1)
                            m_CSBase.Can29Answer(7, m_CmdNr, 0x02, m_MonitorProcID, 0, new object[] { (byte)1, m_ActPosLevel1 });
                        else
                            m_CSBase.Can29Answer(7, m_CmdNr, 0x02, m_MonitorProcID, 0, new object[] { (byte)2, m_ActPosLevel2 });
                    }

                    m_status.Modify(MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsInValidPosition, MTBSimCAN29ComponentStatusBits.CAN29ServoChangerStatus.IsRunning);
                }
            }
        }
    }

    /// <summary>
    /// simulation of the ITK CAN29 Stages (X-Axis 38, Y-Axis 39)
    /// </summary>
    public class MTBSimDeviceITKStageAxis : MTBSimBaseCan29
    {
        /// <summary>
        /// Simulation BIOS
        /// </summary>
        protected MTBSimCan29BIOS m_Bios;

        /// <summary>
        /// The stage axis, CAN ID 0, that the Castor main and focus components look up on the
        /// devices at 15, 38 and 39
        /// </summary>
        protected MTBSimITKStageAxis m_Axis;

        /// <summary>
        /// Initializes a new instance of the <see cref="MTBSimDeviceITKStageAxis"/> class.
        /// </summary>
        /// <param name="simAddress">simulation CAN address</param>
        /// <param name="portType">simulation CAN connection type</param>
        /// <param name="portNumber">simulation CAN port number</param>
        /// <param name="baudRate">simulation CAN interface baud rate</param>
        /// <param name="handShake">Handshaking</param>
        /// <param name="applName">simulation application name</param>
        /// <param name="applVersion">simulation application version</param>
        public MTBSimDeviceITKStageAxis(short simAddress, CZCANSRVLib.CZCom_PortType portType,
                    int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits,
                    string applName, string applVersion) :
            base(simAddress, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            // The BIOS component answers the firmware identification queries. The application name
            // and version come from the X or Y subclass.
            m_Bios = new MTBSimCan29BIOS(this, "Motorola 56F836", "01.003", "08/29/2005", "Phx_Mot_CZ29,ITK",
                                applVersion, "08/29/2005",
                                applName);

            AddComponent(m_Bios);
            m_Axis = new MTBSimITKStageAxis(this, "0", "2", -40000000, 10000000, 0, 0);
            AddComponent(m_Axis);
        }
    }

    /// <summary>
    /// simulation of the ITK CAN29 Stage X
    /// </summary>
    public class MTBSimDeviceITKStageXAxis : MTBSimDeviceITKStageAxis
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MTBSimDeviceITKStageXAxis"/> class.
        /// </summary>
        /// <param name="portType">simulation CAN connection type</param>
        /// <param name="portNumber">simulation CAN port number</param>
        /// <param name="baudRate">simulation CAN interface baud rate</param>
        /// <param name="handShake">Handshaking</param>
        public MTBSimDeviceITKStageXAxis(CZCANSRVLib.CZCom_PortType portType,
                    int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(38, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits,
                "PHX_MotV2 Sim", "02.503")
        { }


    }

    /// <summary>
    /// simulation of the ITK CAN29 Stage Y
    /// </summary>
    public class MTBSimDeviceITKStageYAxis : MTBSimDeviceITKStageAxis
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MTBSimDeviceITKStageYAxis"/> class.
        /// </summary>
        /// <param name="portType">simulation CAN connection type</param>
        /// <param name="portNumber">simulation CAN port number</param>
        /// <param name="baudRate">simulation CAN interface baud rate</param>
        /// <param name="handShake">Handshaking</param>
        public MTBSimDeviceITKStageYAxis(CZCANSRVLib.CZCom_PortType portType,
                    int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(39, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits,
                "PHX_MotV2 Sim", "02.503")
        { }
    }

    /// <summary>
    /// Receives the full status after any bit change.
    /// </summary>
    public delegate void MTBSimITKStageStatusBitsChangedEventHandler(MTBSimITKStageStatusBits.ITKStageStatus status);

    /// <summary>
    /// Simulates the CAN-29 ITK Stage Axis status bits.
    /// </summary>
    public class MTBSimITKStageStatusBits
    {
        /// <summary>
        /// Notification on status bit changes
        /// </summary>
        public event MTBSimITKStageStatusBitsChangedEventHandler Changed;

        /// <summary>
        /// Fires Statusbit change event if some where registered.
        /// </summary>
        protected virtual void StatusChanged()
        {
            // The event passes the new status value and is raised only when a bit actually
            // changed.
            if (Changed != null)
                Changed(m_status);
        }

        /// <summary>
        /// Simulation Base Class
        /// </summary>
        MTBSimBaseCan29 m_CSBase;

        /// <summary>
        /// CAN id
        /// </summary>
        byte m_CanID;

        /// <summary>
        /// status bits enum
        /// </summary>
        ITKStageStatus m_status;

        /// <summary>
        /// monitoring of the status
        /// if monitoring is switched on, changes of the
        /// Status will be sent to the host automatically.
        /// </summary>
        bool m_DoMonitoring;

        /// <summary>
        /// command number
        /// </summary>
        short m_CmdNr;

      
        /// <summary>
        /// Initializes a new instance of the <see cref="MTBSimITKStageStatusBits"/> class.
        /// </summary>
        /// <param name="CSBase">The base communication server class.</param>
        /// <param name="CanID">The can id.</param>
        /// <param name="status">The status.</param>
        /// <param name="CmdNr">The command number.</param>
        public MTBSimITKStageStatusBits(MTBSimBaseCan29 CSBase, byte CanID, ITKStageStatus status, short CmdNr)
        {
            m_CSBase = CSBase;
            m_CanID = CanID;
            m_status = status;
            m_DoMonitoring = false;
            m_CmdNr = CmdNr;
        }

        /// <summary>
        /// Gets the actual status as unit.
        /// </summary>
        /// <returns></returns>
        public uint GetStatus()
        {
            return (uint)m_status;
        }

        /// <summary>
        /// Gets or sets a value indicating whether to do monitoring.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [do monitoring]; otherwise, <c>false</c>.
        /// </value>
        public bool DoMonitoring
        {
            get { return m_DoMonitoring; }
            set { m_DoMonitoring = value; }
        }

        /// <summary>
        /// Sets the specified status bits.
        /// </summary>
        /// <param name="status">The bits to set.</param>
        public void Set(ITKStageStatus status)
        {
            ITKStageStatus oldStatus = m_status;
            m_status |= status;

            // An unsolicited status message (command 95, sub 1) goes out only when monitoring is
            // on and the value really changed.
            if ((m_DoMonitoring) && (oldStatus != m_status))
                m_CSBase.Can29Answer(7, 95, 1, 0, 0, new object[] { m_CanID, (uint)m_status });

            if (oldStatus != m_status)
                StatusChanged();

        }

        /// <summary>
        /// Clears the specified status flags.
        /// </summary>
        /// <param name="status">The status flags.</param>
        public void Clear(ITKStageStatus status)
        {
            ITKStageStatus oldStatus = m_status;
            m_status &= ~status;

            if ((m_DoMonitoring) && (oldStatus != m_status))
                m_CSBase.Can29Answer(7, 95, 1, 0, 0, new object[] { m_CanID, (uint)m_status });

            if (oldStatus != m_status)
                StatusChanged();
        }

        /// <summary>
        /// Changes the specified bits.
        /// </summary>
        /// <param name="setBits">The bits to set.</param>
        /// <param name="clearBits">The bits to clear.</param>
        public void Modify(ITKStageStatus setBits, ITKStageStatus clearBits)
        {
            ITKStageStatus oldStatus = m_status;
            m_status |= setBits;
            // Clear runs after set, so a bit given in both masks ends up cleared.
            m_status &= ~clearBits;
            
            if ((m_DoMonitoring) && (oldStatus != m_status))
                m_CSBase.Can29Answer(7, 95, 1, 0, 0, new object[] { m_CanID, (uint)m_status });

            if (oldStatus != m_status)
                StatusChanged();
        }

        /// <summary>
        /// Determines whether status flags is set.
        /// </summary>
        /// <param name="status">The status flags.</param>
        /// <returns>
        /// 	<c>true</c> if the specified status is set; otherwise, <c>false</c>.
        /// </returns>
        public bool IsSet(ITKStageStatus status)
        {
            // All requested bits must be set. An empty mask always returns true.
            return ((status & m_status) == status);
        }

        /// <summary>
        /// Enumeration of the Status flags (CAN29-STAGE)
        /// </summary>
        [FlagsAttribute]
        public enum ITKStageStatus : uint
        {
            /// <summary>
            /// 0: Move direction changes to up
            /// </summary>
            MoveDirectionUp = 0x00000001,
            res1 = 0x00000002,
            /// <summary>
            /// 2: Axis is moving
            /// </summary>
            Moving = 0x00000004,
            /// <summary>
            /// 3: Axis is initialized
            /// </summary>
            Initialized = 0x00000008,
            /// <summary>
            /// 4: Axis is in lower sofware limit
            /// </summary>
            IsInLowerSWLimit = 0x00000010,
            /// <summary>
            /// 5: Axis is in upper sofware limit
            /// </summary>
            IsInUpperSWLimit = 0x00000020,
            /// <summary>
            /// 6: Axis is in lower hardware limit
            /// </summary>
            IsInLowerHWLimit = 0x00000040,
            /// <summary>
            /// 7: Axis is in upper hardware limit
            /// </summary>
            IsInUpperHWLimit = 0x00000080,
            res8 = 0x00000100,
            res9 = 0x00000200,
            /// <summary>
            /// 10: hardware switch at lower limit found
            /// </summary>
            LowerHWStopFound = 0x00000400,
            /// <summary>
            /// 11: hardware switch at upper limit found
            /// </summary>
            UpperHWStopFound = 0x00000800,
            /// <summary>
            /// 12: Motor power switched on
            /// </summary>
            MotorPowerOn = 0x00001000,
            /// <summary>
            /// 13: Driver is enabled
            /// </summary>
            DriverEnabled = 0x00002000,
            /// <summary>
            /// 14: Stage has motorized axes
            /// </summary>
            IsMotorized = 0x00004000,
            /// <summary>
            /// 15: Hardware failure within stage detected
            /// </summary>
            HWFailure = 0x00008000,
            /// <summary>
            /// 16: Axis is closed looped controlled
            /// </summary>
            ClosedLoopActive = 0x00010000,
            /// <summary>
            /// 17: Stage can be closed-looped controlled
            /// </summary>
            ClosedLoopAvailable = 0x00020000,
            res18 = 0x00040000,
            res19 = 0x00080000,
            res20 = 0x00100000,
            res21 = 0x00200000,
            /// <summary>
            /// 22: trigger enabled
            /// </summary>
            TriggerEnabled = 0x00400000,
            res23 = 0x00800000,
            res24 = 0x01000000,
            res25 = 0x02000000,
            res26 = 0x04000000,
            res27 = 0x08000000,
            res28 = 0x10000000,
            res29 = 0x20000000,
            res30 = 0x40000000,
            res31 = 0x80000000,
        }


    }
}
