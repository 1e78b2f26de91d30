/*
 * Simulates one LED channel of a device on a CAN29 bus. The constructor sets the LED's starting
 * values and sets its connected bit in a status word. That word lives in the parent device's
 * command object, which this class shares with the device for the lock mask and the monitoring
 * counters. ProcessCommand accepts only frames whose first data byte equals this LED's id and
 * whose command number is CMD_SET_GET_DEV. It then picks a branch by sub-command and command
 * class: SC and SFC write, SFC also sends a process-finished reply, and SGC reads. InitFromXML can
 * replace the wavelength and order number from configuration.
 */
using System;
using System.Linq;
using CZCANSRVLib;
using System.Xml;
using System.Threading;
using ZENLELIO.MTB.MicControl;
 
namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// Handles commands for LED's
    /// </summary>
    public class MTBSimDeviceAquariusLEDCommands : IMTBSimCan29Component
    {
        /// <summary>
        /// Bus side that sends every reply through Can29Answer; the constructor also casts it to
        /// reach the parent device's shared command object.
        /// </summary>
        protected MTBSimBaseCan29 m_CSBase;
        /// <summary>
        /// This LED's id: it must equal the first data byte of a frame, selects the bit tested in
        /// the lock mask and sets the shift of the connected flag in the status word.
        /// </summary>
        protected byte m_DevID;

        /// <summary>
        /// Shared with the parent device; supplies m_baseStatus, m_LockMask and m_MonitoringNodes,
        /// and receives status reports through UpdateStatus.
        /// </summary>
        MTBSimDeviceAquariusCommands m_DeviceCommands;

        /// <summary>
        /// Written only through SUBCMD_PARAM option 3 and read back there or through
        /// SUBCMD_CALIBRATION_REFERENCE.
        /// </summary>
        short m_CalibrationReference;
        /// <summary>
        /// Starts at 95 percent of the reference and is scaled by 0.95 again on each calibration
        /// run.
        /// </summary>
        short m_CalibrationMeasurement;
        short m_Brightness;
        byte m_TriggerChannel;
        /// <summary>
        /// Stored exactly as the byte received at payload index 1 of a set frame; no range is
        /// enforced.
        /// </summary>
        byte m_IsOn;
        /// <summary>
        /// Read and written as a 32-bit unsigned value starting at payload index 1.
        /// </summary>
        UInt32 m_Duration;
        string m_Name;
        /// <summary>
        /// Fixed at construction; readable only through SUBCMD_PARAM option 0.
        /// </summary>
        string m_SerialNumber;
        /// <summary>
        /// Replaced by InitFromXML and by SUBCMD_PARAM option 1.
        /// </summary>
        string m_OrderID;
        /// <summary>
        /// Replaced by InitFromXML and by SUBCMD_PARAM option 2.
        /// </summary>
        string m_Wavelength;
        string m_Bandwidth;
        string m_MaxCurrent;
        float m_LinearizationCoeff2;
        float m_LinearizationCoeff1;
        float m_LinearizationCoeff0;
        UInt16 m_ACRVersion;
        UInt16 m_CRC;

        /// <summary>
        /// Placed in the error field of replies: ERR_DEVICE_LOCKED when a plain set arrives while
        /// this LED's lock bit is set, ERR_DEVICE_NOT_LOCKED when a SUBVALUE set arrives while it
        /// is clear.
        /// </summary>
        protected const short ERR_DEVICE_LOCKED = 20;
        protected const short ERR_DEVICE_NOT_LOCKED = 35;
        protected const short ERR_WRONG_MODE = 39;

        /// <summary>
        /// Command classes as ProcessCommand treats them: SGC reads and answers with CMD_ANSWER, SC
        /// writes with no completion reply, SFC writes and then answers with CMD_PROCESS_FINISHED.
        /// </summary>
        const short SGC = 24;
        const short SFC = 25;
        const short SC = 27;
        /// <summary>
        /// Reply command numbers, passed as the first argument of Can29Answer.
        /// </summary>
        const short CMD_MONITORING = 7;
        const short CMD_ANSWER = 8;
        const short CMD_PROCESS_FINISHED = 9;
        /// <summary>
        /// Process id for unsolicited monitoring messages, used instead of the requesting frame's
        /// procID.
        /// </summary>
        const short CAN_DEFAULT_PROCID = 153;
        const short CMD_SET_GET_DEV = 178;
        const short SUBCMD_BRIGHTNESS = 1;
        const short SUBCMD_DURATION = 3;
        const short SUBCMD_ISON = 4;
        const short SUBCMD_TRIGGERCHANNEL = 6;
        const short SUBCMD_CALIBRATION_MEASURE_REF = 16;
        const short SUBCMD_CALIBRATION_REFERENCE = 17;
        const short SUBCMD_NAME = 32;
        const short SUBCMD_PARAM = 33;
        /// <summary>
        /// Each SUBVALUE code is its SUBCMD counterpart plus 128 (1, 3 and 4 become 129, 131 and
        /// 132). These codes accept only SC and SFC, require the lock bit, and report monitoring
        /// under the plain sub-command number.
        /// </summary>
        const short SUBVALUE_BRIGHTNESS = 129;
        const short SUBVALUE_DURATION = 131;
        const short SUBVALUE_ISON = 132;
        /// <summary>
        /// Indices into m_MonitoringNodes; a monitoring message goes out when either counter is
        /// above zero.
        /// </summary>
        const int ACTIVE_CHANGED = 16;
        const int VALUE_CHANGED = 17;
 
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="CSBase"> can base class</param>
        /// <param name="DevID">dev id </param>
        public MTBSimDeviceAquariusLEDCommands(MTBSimBaseCan29 CSBase, string DevID)
        {
            m_CSBase = CSBase;
            // byte.Parse throws FormatException on non-numeric text and OverflowException above
            // 255, so the id must be a decimal string from 0 to 255.
            m_DevID = byte.Parse(DevID);
            // Throws InvalidCastException unless CSBase is an MTBSimDeviceAquariusBase; from then
            // on this LED reads and writes that device's command state.
            m_DeviceCommands = ((MTBSimDeviceAquariusBase)m_CSBase).m_Commands;

            m_CalibrationReference = 1023;
            // With the reference 1023 this gives 0.95 * 1023 = 971.85, which the cast truncates to
            // 971.
            m_CalibrationMeasurement = (short)(0.95 * m_CalibrationReference);
            m_Brightness = 100;
            m_IsOn = 2;
            m_Duration = 100000;
            // Id 3, for example, gives the name "LED3".
            m_Name = "LED" + m_DevID.ToString();
            // Defaults to the id plus two, so LED 1 starts on trigger channel 3.
            m_TriggerChannel = (byte)(m_DevID+2);
            // Multiplies a fixed constant by the id and formats the result as uppercase
            // hexadecimal; id 0 yields "0".
            m_SerialNumber = (610068790934446609UL * m_DevID).ToString("X");
            m_OrderID = "000000-0000-000";
            m_Wavelength = "0";
            // The trailing spaces belong to the values and are returned as they are by
            // SUBCMD_PARAM options 5 and 6.
            m_Bandwidth = "20  ";
            m_MaxCurrent = "444 ";
            m_LinearizationCoeff2 = 2.34f;
            m_LinearizationCoeff1 = 1.23f;
            m_LinearizationCoeff0 = 0.12f;
            m_ACRVersion = 1;
            m_CRC = 0x1234;

            // Multiplication binds before the shift, so the shift count is 3 * id: id 0 gives
            // 0x20, id 1 gives 0x100, id 2 gives 0x800.
            uint connected = 0x20U << 3 * m_DevID;
            // The bit is stored in m_baseStatus before UpdateStatus, so later status reports built
            // from m_baseStatus, such as the calibration busy value, keep it.
            m_DeviceCommands.m_baseStatus |= connected;
            m_DeviceCommands.UpdateStatus(m_DeviceCommands.m_baseStatus);
        }
 
        /// <summary>
        /// Called if device has been locked/released
        /// </summary>
        public virtual void LocksChanged(object locks)
        {
        }
 
        /// <summary>
        /// Dispose threads
        /// </summary>
        public virtual void Dispose()
        {
        }
 
        /// <summary>
        /// Initializes settings from XML document
        /// </summary>
        public virtual void InitFromXML(XmlNode node)
        {
            // Both the Wavelength and OrderNo child elements must exist, because XmlNode's indexer
            // returns null for a missing child and reading InnerText then throws
            // NullReferenceException. The values replace the constructor defaults and are returned
            // by SUBCMD_PARAM options 2 and 1.
            m_Wavelength = node["Wavelength"].InnerText;
            m_OrderID = node["OrderNo"].InnerText;
        }
 
        /// <summary>
        /// Nothing is started; the LED only reacts to frames passed to ProcessCommand.
        /// </summary>
        public virtual void StartSimulation()
        {
        }
 
        /// <summary>
        /// Process one CAN command, return true if command was processed
        /// </summary>
        public virtual bool ProcessCommand(short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID, byte[] dataBytes)
        {
            // A null or empty payload returns false, meaning not processed, before the id byte is
            // read.
            if (dataBytes == null || dataBytes.Length == 0)
            {
                return false;
            }

            // The first payload byte addresses the LED; every value and option in the payload
            // starts at index 1.
            byte deviceID = dataBytes[0];
            if (deviceID != m_DevID)
            {
                return false;
            }
            // Stays 0 unless a lock check fails; the answer paths send it unchanged.
            short errorCode = 0;

            // Any other command number ends at the final return false.
            if (CmdNr == CMD_SET_GET_DEV)
            {
                switch (cmdSubNr)
                {
                    // Calibration: SC or SFC runs a simulated measurement, and SGC reads the last
                    // result.
                    case SUBCMD_CALIBRATION_MEASURE_REF:// Subset
                        {
                            if ((CmdClass == SC) || (CmdClass == SFC))
                            {
                                // Reports the base status plus 0x02 as a busy state during the
                                // run, then restores the base status; the calling thread is
                                // blocked for one second in between.
                                m_DeviceCommands.UpdateStatus(m_DeviceCommands.m_baseStatus + 0x02);
                                Thread.Sleep(1 * 1000);
                                // Each run shrinks the stored value by 5 percent with truncation,
                                // e.g. 971 becomes 922 (971 * 0.95 = 922.45).
                                m_CalibrationMeasurement = (short)(0.95 * m_CalibrationMeasurement);
                                m_DeviceCommands.UpdateStatus(m_DeviceCommands.m_baseStatus);

                                // Unlike the other setters, this sends the monitoring message on
                                // every run, not only when the value changed.
                                if (m_DeviceCommands.m_MonitoringNodes[ACTIVE_CHANGED] > 0
                                    || m_DeviceCommands.m_MonitoringNodes[VALUE_CHANGED] > 0)
                                {
                                    m_CSBase.Can29Answer(CMD_MONITORING, CmdNr, cmdSubNr, CAN_DEFAULT_PROCID, 0, deviceID, m_CalibrationMeasurement);
                                }
                                if (CmdClass == SFC)
                                {
                                    // The completion reply carries the requester's procID and the
                                    // new measurement.
                                    m_CSBase.Can29Answer(CMD_PROCESS_FINISHED, CmdNr, cmdSubNr, procID, errorCode, deviceID, m_CalibrationMeasurement);
                                }
                                return true;
                            }
                            else if (CmdClass == SGC)
                            {
                                // Returns the stored measurement without starting a new run.
                                m_CSBase.Can29Answer(CMD_ANSWER, CmdNr, cmdSubNr, procID, errorCode, deviceID, m_CalibrationMeasurement);
                                return true;
                            }
                            break;
                        }
                    // The reference is read-only here; it is written through SUBCMD_PARAM option
                    // 3.
                    case SUBCMD_CALIBRATION_REFERENCE:// Subset
                        {
                            if (CmdClass == SGC)
                            {
                                m_CSBase.Can29Answer(CMD_ANSWER, CmdNr, cmdSubNr, procID, errorCode, deviceID, m_CalibrationReference);
                                return true;
                            }
                            break;
                        }
                    // Plain brightness set and get; a set is refused with ERR_DEVICE_LOCKED while
                    // this LED's lock bit is set.
                    case SUBCMD_BRIGHTNESS:// Subset
                        {
                            if ((CmdClass == SC) || (CmdClass == SFC))
                            {
                                // The lock mask holds one bit per LED id, e.g. id 2 is tested with
                                // 1 << 2 = 0x4.
                                if ((m_DeviceCommands.m_LockMask & (1 << deviceID)) != 0)
                                {
                                    errorCode = ERR_DEVICE_LOCKED;
                                }
                                else
                                {
                                    // Brightness is a 16-bit value starting at payload index 1.
                                    short brightness = MTBTool.ConvertCan29Short(dataBytes, 1);
                                    // A monitoring message goes out only when the value differs;
                                    // the value is stored either way.
                                    if (brightness != m_Brightness )
                                    {
                                        if (m_DeviceCommands.m_MonitoringNodes[ACTIVE_CHANGED] > 0
                                            || m_DeviceCommands.m_MonitoringNodes[VALUE_CHANGED] > 0)
                                        {
                                            m_CSBase.Can29Answer(CMD_MONITORING, CmdNr, cmdSubNr, CAN_DEFAULT_PROCID, 0, deviceID, brightness);
                                        }
                                    }
                                    m_Brightness = brightness;
                                }
                                // A refused SC set sends nothing yet still returns true. An SFC
                                // set reports the stored brightness, which is still the old value
                                // after a refusal.
                                if (CmdClass == SFC)
                                {
                                    m_CSBase.Can29Answer(CMD_PROCESS_FINISHED, CmdNr, cmdSubNr, procID, errorCode, deviceID, m_Brightness);
                                }
                                return true;
                            }
                            else if (CmdClass == SGC)
                            {
                                m_CSBase.Can29Answer(CMD_ANSWER, CmdNr, cmdSubNr, procID, errorCode, deviceID, m_Brightness);
                                return true;
                            }
                            break;
                        }
                    // Mirror of SUBCMD_BRIGHTNESS with the lock rule reversed: the set is accepted
                    // only while the lock bit is set and is refused with ERR_DEVICE_NOT_LOCKED
                    // otherwise. SGC is not handled here and ends at return false.
                    case SUBVALUE_BRIGHTNESS:// Subset
                        {
                            if ((CmdClass == SC) || (CmdClass == SFC))
                            {
                                if ((m_DeviceCommands.m_LockMask & (1 << deviceID)) == 0)
                                {
                                    errorCode = ERR_DEVICE_NOT_LOCKED;
                                }
                                else
                                {
                                    short brightness = MTBTool.ConvertCan29Short(dataBytes, 1);
                                    if (brightness != m_Brightness)
                                    {
                                        if (m_DeviceCommands.m_MonitoringNodes[ACTIVE_CHANGED] > 0
                                            || m_DeviceCommands.m_MonitoringNodes[VALUE_CHANGED] > 0)
                                        {
                                            // Monitoring reports SUBCMD_BRIGHTNESS as the
                                            // sub-command, so listeners see one number for both
                                            // paths; the completion reply below echoes the
                                            // received cmdSubNr.
                                            m_CSBase.Can29Answer(CMD_MONITORING, CmdNr, SUBCMD_BRIGHTNESS, CAN_DEFAULT_PROCID, 0, deviceID, brightness);
                                        }
                                    }
                                    m_Brightness = brightness;
                                }
                                if (CmdClass == SFC)
                                {
                                    m_CSBase.Can29Answer(CMD_PROCESS_FINISHED, CmdNr, cmdSubNr, procID, errorCode, deviceID, m_Brightness);
                                }
                                return true;
                            }
                            break;
                        }
                    // Same pattern as SUBCMD_BRIGHTNESS for the duration, read as a 32-bit
                    // unsigned value from payload index 1.
                    case SUBCMD_DURATION:// Subset
                        {
                            if ((CmdClass == SC) || (CmdClass == SFC))
                            {
                                if ((m_DeviceCommands.m_LockMask & (1 << deviceID)) != 0)
                                {
                                    errorCode = ERR_DEVICE_LOCKED;
                                }
                                else
                                {
                                    UInt32 duration = MTBTool.ConvertCan29ULong(dataBytes, 1);
                                    if (duration != m_Duration)
                                    {
                                        if (m_DeviceCommands.m_MonitoringNodes[ACTIVE_CHANGED] > 0
                                            || m_DeviceCommands.m_MonitoringNodes[VALUE_CHANGED] > 0)
                                        {
                                            m_CSBase.Can29Answer(CMD_MONITORING, CmdNr, cmdSubNr, CAN_DEFAULT_PROCID, 0, deviceID, duration);
                                        }
                                    }
                                    m_Duration = duration;
                                }
                                if (CmdClass == SFC)
                                {
                                    m_CSBase.Can29Answer(CMD_PROCESS_FINISHED, CmdNr, cmdSubNr, procID, errorCode, deviceID, m_Duration);
                                }
                                return true;
                            }
                            else if (CmdClass == SGC)
                            {
                                m_CSBase.Can29Answer(CMD_ANSWER, CmdNr, cmdSubNr, procID, errorCode, deviceID, m_Duration);
                                return true;
                            }
                            break;
                        }
                    // Lock-reversed variant of SUBCMD_DURATION; monitoring reports
                    // SUBCMD_DURATION.
                    case SUBVALUE_DURATION:// Subset
                        {
                            if ((CmdClass == SC) || (CmdClass == SFC))
                            {
                                if ((m_DeviceCommands.m_LockMask & (1 << deviceID)) == 0)
                                {
                                    errorCode = ERR_DEVICE_NOT_LOCKED;
                                }
                                else
                                {
                                    UInt32 duration = MTBTool.ConvertCan29ULong(dataBytes, 1);
                                    if (duration != m_Duration)
                                    {
                                        if (m_DeviceCommands.m_MonitoringNodes[ACTIVE_CHANGED] > 0
                                            || m_DeviceCommands.m_MonitoringNodes[VALUE_CHANGED] > 0)
                                        {
                                            m_CSBase.Can29Answer(CMD_MONITORING, CmdNr, SUBCMD_DURATION, CAN_DEFAULT_PROCID, 0, deviceID, duration);
                                        }
                                    }
                                    m_Duration = duration;
                                }
                                if (CmdClass == SFC)
                                {
                                    m_CSBase.Can29Answer(CMD_PROCESS_FINISHED, CmdNr, cmdSubNr, procID, errorCode, deviceID, m_Duration);
                                }
                                return true;
                            }
                            break;
                        }

                    // Same pattern as SUBCMD_BRIGHTNESS, but the new state is the single raw byte
                    // at payload index 1.
                    case SUBCMD_ISON:// Subset
                        {
                            if ((CmdClass == SC) || (CmdClass == SFC))
                            {
                                if ((m_DeviceCommands.m_LockMask & (1 << deviceID)) != 0)
                                {
                                    errorCode = ERR_DEVICE_LOCKED;
                                }
                                else
                                {
                                    // The byte is stored without a range check, so any value from
                                    // 0 to 255 is accepted.
                                    byte on = dataBytes[1];
                                    if (on != m_IsOn)
                                    {
                                        if (m_DeviceCommands.m_MonitoringNodes[ACTIVE_CHANGED] > 0
                                            || m_DeviceCommands.m_MonitoringNodes[VALUE_CHANGED] > 0)
                                        {
                                            m_CSBase.Can29Answer(CMD_MONITORING, CmdNr, cmdSubNr, CAN_DEFAULT_PROCID, 0, deviceID, on);
                                        }
                                    }
                                    m_IsOn = on;
                                }
                                if (CmdClass == SFC)
                                {
                                    m_CSBase.Can29Answer(CMD_PROCESS_FINISHED, CmdNr, cmdSubNr, procID, errorCode, deviceID, m_IsOn);
                                }
                                return true;
                            }
                            else if (CmdClass == SGC)
                            {
                                m_CSBase.Can29Answer(CMD_ANSWER, CmdNr, cmdSubNr, procID, errorCode, deviceID, m_IsOn);
                                return true;
                            }
                            break;
                        }
                    // Lock-reversed variant of SUBCMD_ISON; monitoring reports SUBCMD_ISON.
                    case SUBVALUE_ISON:// Subset
                        {
                            if ((CmdClass == SC) || (CmdClass == SFC))
                            {
                                if ((m_DeviceCommands.m_LockMask & (1 << deviceID)) == 0)
                                {
                                    errorCode = ERR_DEVICE_NOT_LOCKED;
                                }
                                else
                                {
                                    byte on = dataBytes[1];
                                    if (on != m_IsOn)
                                    {
                                        if (m_DeviceCommands.m_MonitoringNodes[ACTIVE_CHANGED] > 0
                                            || m_DeviceCommands.m_MonitoringNodes[VALUE_CHANGED] > 0)
                                        {
                                            m_CSBase.Can29Answer(CMD_MONITORING, CmdNr, SUBCMD_ISON, CAN_DEFAULT_PROCID, 0, deviceID, on);
                                        }
                                    }
                                    m_IsOn = on;
                                }
                                if (CmdClass == SFC)
                                {
                                    m_CSBase.Can29Answer(CMD_PROCESS_FINISHED, CmdNr, cmdSubNr, procID, errorCode, deviceID, m_IsOn);
                                }
                                return true;
                            }
                            break;
                        }
                    // Trigger channel set and get without any lock check; the field is assigned
                    // only when the received byte differs.
                    case SUBCMD_TRIGGERCHANNEL:// Subset
                        {
                            if ((CmdClass == SC) || (CmdClass == SFC))
                            {
                                byte triggerChannel = dataBytes[1];
                                if (triggerChannel != m_TriggerChannel)
                                {
                                    if (m_DeviceCommands.m_MonitoringNodes[ACTIVE_CHANGED] > 0
                                        || m_DeviceCommands.m_MonitoringNodes[VALUE_CHANGED] > 0)
                                    {
                                        m_CSBase.Can29Answer(CMD_MONITORING, CmdNr, cmdSubNr, CAN_DEFAULT_PROCID, 0, deviceID, triggerChannel);
                                    }
                                    m_TriggerChannel = triggerChannel;
                                }
                                if (CmdClass == SFC)
                                {
                                    m_CSBase.Can29Answer(CMD_PROCESS_FINISHED, CmdNr, cmdSubNr, procID, errorCode, deviceID, m_TriggerChannel);
                                }
                                return true;
                            }
                            else if (CmdClass == SGC)
                            {
                                m_CSBase.Can29Answer(CMD_ANSWER, CmdNr, cmdSubNr, procID, errorCode, deviceID, m_TriggerChannel);
                                return true;
                            }
                            break;
                        }
                    // Name set and get without a lock check; the string is decoded from payload
                    // index 1 and stored even when unchanged.
                    case SUBCMD_NAME:// Subset
                        {
                            if ((CmdClass == SC) || (CmdClass == SFC))
                            {
                                string name = MTBTool.ConvertCan29String(dataBytes, 1);
                                if (name != m_Name)
                                {
                                    if (m_DeviceCommands.m_MonitoringNodes[ACTIVE_CHANGED] > 0
                                        || m_DeviceCommands.m_MonitoringNodes[VALUE_CHANGED] > 0)
                                    {
                                        m_CSBase.Can29Answer(CMD_MONITORING, CmdNr, cmdSubNr, CAN_DEFAULT_PROCID, 0, deviceID, name);
                                    }
                                }
                                m_Name = name;
                                if (CmdClass == SFC)
                                {
                                    m_CSBase.Can29Answer(CMD_PROCESS_FINISHED, CmdNr, cmdSubNr, procID, errorCode, deviceID, m_Name);
                                }
                                return true;
                            }
                            else if (CmdClass == SGC)
                            {
                                m_CSBase.Can29Answer(CMD_ANSWER, CmdNr, cmdSubNr, procID, errorCode, deviceID, m_Name);
                                return true;
                            }
                            break;
                        }
                    // Parameter block selected by an option byte at payload index 1, with any
                    // written value starting at index 2. SFC writes and SGC reads, while SC falls
                    // through to return false.
                    case SUBCMD_PARAM:// Subset
                        {
                            if (CmdClass == SFC)
                            {
                                byte option = dataBytes[1];
                                switch (option)
                                {
                                    // Option 0 (the serial number) and options above 11 are not
                                    // writable: nothing is changed or sent, but true is still
                                    // returned.
                                    case 0:
                                        break;
                                    case 1:
                                        m_OrderID = MTBTool.ConvertCan29String(dataBytes, 2);
                                        m_CSBase.Can29Answer(CMD_PROCESS_FINISHED, CmdNr, cmdSubNr, procID, errorCode, deviceID, option, m_OrderID);
                                        break;
                                    case 2:
                                        m_Wavelength = MTBTool.ConvertCan29String(dataBytes, 2);
                                        m_CSBase.Can29Answer(CMD_PROCESS_FINISHED, CmdNr, cmdSubNr, procID, errorCode, deviceID, option, m_Wavelength);
                                        break;
                                    case 3:
                                        // Int16.Parse throws FormatException or OverflowException
                                        // unless the text is a whole number from -32768 to 32767.
                                        // The reply is right-aligned to four characters, e.g. 971
                                        // becomes " 971".
                                        m_CalibrationReference = Int16.Parse(MTBTool.ConvertCan29String(dataBytes, 2));
                                        m_CSBase.Can29Answer(CMD_PROCESS_FINISHED, CmdNr, cmdSubNr, procID, errorCode, deviceID, option, String.Format("{0,4}",m_CalibrationReference));
                                        break;
                                    case 4:
                                        // Writes the same field as SUBCMD_NAME but sends no
                                        // monitoring message.
                                        m_Name = MTBTool.ConvertCan29String(dataBytes, 2);
                                        m_CSBase.Can29Answer(CMD_PROCESS_FINISHED, CmdNr, cmdSubNr, procID, errorCode, deviceID, option, m_Name);
                                        break;
                                    case 5:
                                        m_Bandwidth = MTBTool.ConvertCan29String(dataBytes, 2);
                                        m_CSBase.Can29Answer(CMD_PROCESS_FINISHED, CmdNr, cmdSubNr, procID, errorCode, deviceID, option, m_Bandwidth);
                                        break;
                                    case 6:
                                        m_MaxCurrent = MTBTool.ConvertCan29String(dataBytes, 2);
                                        m_CSBase.Can29Answer(CMD_PROCESS_FINISHED, CmdNr, cmdSubNr, procID, errorCode, deviceID, option, m_MaxCurrent);
                                        break;
                                    case 7:
                                        // Options 7 to 9 carry floats decoded from payload index
                                        // 2.
                                        m_LinearizationCoeff2 = MTBTool.ConvertCan29Float(dataBytes, 2);
                                        m_CSBase.Can29Answer(CMD_PROCESS_FINISHED, CmdNr, cmdSubNr, procID, errorCode, deviceID, option, m_LinearizationCoeff2);
                                        break;
                                    case 8:
                                        m_LinearizationCoeff1 = MTBTool.ConvertCan29Float(dataBytes, 2);
                                        m_CSBase.Can29Answer(CMD_PROCESS_FINISHED, CmdNr, cmdSubNr, procID, errorCode, deviceID, option, m_LinearizationCoeff1);
                                        break;
                                    case 9:
                                        m_LinearizationCoeff0 = MTBTool.ConvertCan29Float(dataBytes, 2);
                                        m_CSBase.Can29Answer(CMD_PROCESS_FINISHED, CmdNr, cmdSubNr, procID, errorCode, deviceID, option, m_LinearizationCoeff0);
                                        break;
                                    case 10:
                                        // Options 10 and 11 carry 16-bit unsigned values decoded
                                        // from payload index 2.
                                        m_ACRVersion = MTBTool.ConvertCan29UShort(dataBytes, 2);
                                        m_CSBase.Can29Answer(CMD_PROCESS_FINISHED, CmdNr, cmdSubNr, procID, errorCode, deviceID, option, m_ACRVersion);
                                        break;
                                    case 11:
                                        m_CRC = MTBTool.ConvertCan29UShort(dataBytes, 2);
                                        m_CSBase.Can29Answer(CMD_PROCESS_FINISHED, CmdNr, cmdSubNr, procID, errorCode, deviceID, option, m_CRC);
                                        break;
                                }
                               return true;
                            }
                            else if (CmdClass == SGC)
                            {
                                // Read path: each option returns the field its SFC counterpart
                                // writes, and option 0 returns the serial number, which has no
                                // write option.
                                byte option = dataBytes[1];
                                switch (option)
                                {
                                    case 0:
                                        m_CSBase.Can29Answer(CMD_ANSWER, CmdNr, cmdSubNr, procID, errorCode, deviceID, option, m_SerialNumber);
                                        break;
                                    case 1:
                                        m_CSBase.Can29Answer(CMD_ANSWER, CmdNr, cmdSubNr, procID, errorCode, deviceID, option, m_OrderID);
                                        break;
                                    case 2:
                                        m_CSBase.Can29Answer(CMD_ANSWER, CmdNr, cmdSubNr, procID, errorCode, deviceID, option, m_Wavelength);
                                        break;
                                    case 3:
                                        // Formatted like the write reply and padded on the left to
                                        // four characters; 1023 stays "1023".
                                        m_CSBase.Can29Answer(CMD_ANSWER, CmdNr, cmdSubNr, procID, errorCode, deviceID, option, String.Format("{0,4}", m_CalibrationReference));
                                        break;
                                    case 4:
                                        m_CSBase.Can29Answer(CMD_ANSWER, CmdNr, cmdSubNr, procID, errorCode, deviceID, option, m_Name);
                                        break;
                                    case 5:
                                        m_CSBase.Can29Answer(CMD_ANSWER, CmdNr, cmdSubNr, procID, errorCode, deviceID, option, m_Bandwidth);
                                        break;
                                    case 6:
                                        m_CSBase.Can29Answer(CMD_ANSWER, CmdNr, cmdSubNr, procID, errorCode, deviceID, option, m_MaxCurrent);
                                        break;
                                    case 7:
                                        m_CSBase.Can29Answer(CMD_ANSWER, CmdNr, cmdSubNr, procID, errorCode, deviceID, option, m_LinearizationCoeff2);
                                        break;                                           
                                    case 8:
                                        m_CSBase.Can29Answer(CMD_ANSWER, CmdNr, cmdSubNr, procID, errorCode, deviceID, option, m_LinearizationCoeff1);
                                        break;
                                    case 9:
                                        m_CSBase.Can29Answer(CMD_ANSWER, CmdNr, cmdSubNr, procID, errorCode, deviceID, option, m_LinearizationCoeff0);
                                        break;
                                    case 10:
                                        m_CSBase.Can29Answer(CMD_ANSWER, CmdNr, cmdSubNr, procID, errorCode, deviceID, option, m_ACRVersion);
                                        break;
                                    case 11:
                                        m_CSBase.Can29Answer(CMD_ANSWER, CmdNr, cmdSubNr, procID, errorCode, deviceID, option, m_CRC);
                                        break;
                                    // An unknown option is answered with the option byte alone and
                                    // no value.
                                    default:
                                        m_CSBase.Can29Answer(CMD_ANSWER, CmdNr, cmdSubNr, procID, errorCode, deviceID, option);
                                        break;
                                }
                                return true;
                            }
                            break;
                        }
                }
            }
            // Not processed: a wrong command number, or a sub-command and class pair not handled
            // above.
            return false;
        }
    }
}
