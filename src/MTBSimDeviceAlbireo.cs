/*
 * Simulates the CAN29 command handling of an Albireo-type device and its integrated LEDs,
 * answering telegrams for command number 178 through the shared MTBSimBaseCan29 object.
 * MTBSimDeviceAlbireoCommands holds the device-wide state: mode, lock mask, status word, per-node
 * monitoring counters, trigger sign-in, display brightness and a 256-entry trigger buffer. Each
 * MTBSimDeviceAlbireoLEDCommands instance handles one LED, chosen by the first data byte, and
 * reads and changes the device object's lock mask, status and monitoring counters. A set request
 * of class 25 is answered with class 9, a status request of class 24 with class 8, and class 27
 * changes state without an answer. A value change sends a class 7 notification with procedure ID
 * 153 while node 16 or 17 is monitored.
 */
using System;
using ZENLELIO.MTB.MicControl;
using System.Threading;
using System.Xml;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// Device-level command handler; the LED handlers reach its public fields directly, so its lock
    /// mask, base status and monitoring counters are state shared by the whole simulated device.
    /// </summary>
    public class MTBSimDeviceAlbireoCommands : IMTBSimCan29Component
    {
        /// <summary>
        /// Outgoing channel: every answer and change notification from this object and its trigger
        /// buffer entries goes through Can29Answer on this base.
        /// </summary>
        protected MTBSimBaseCan29 m_CSBase;
        protected byte m_CanID;

        /// <summary>
        /// One counter per node ID (256 slots, so any byte ID indexes safely); Monitor Node
        /// increments it, Unmonitor Node decrements it, and any value above zero counts as
        /// monitored. Slots 16 and 17 gate every change notification in this file.
        /// </summary>
        public byte[] m_MonitoringNodes;
        /// <summary>
        /// Bit 9 guards the operation mode, bit n guards the settings of the LED whose ID is n, and
        /// bits 0-3, 8 and 9 are mirrored into the status word by UpdateStatus.
        /// </summary>
        public ushort m_LockMask;
        public byte m_OperationMode;
        /// <summary>
        /// Status before lock bits are added; each LED constructor ORs its own bit in, and
        /// UpdateStatus builds m_status from this value.
        /// </summary>
        public UInt32 m_baseStatus;
        /// <summary>
        /// Last computed status word; UpdateStatus compares against it to decide whether a status
        /// notification is due.
        /// </summary>
        UInt32 m_status;

        protected const short ERR_DEVICE_LOCKED = 20;
        protected const short ERR_DEVICE_NOT_LOCKED = 35;
        protected const short ERR_WRONG_MODE = 39;

        /// <summary>
        /// One trigger buffer slot: brightness and duration for six LEDs, packed as 36 bytes on the
        /// wire, with its slot number echoed in change notifications.
        /// </summary>
        private class TriggerBufferEntry
        {
            private MTBSimDeviceAlbireoCommands m_parent;
            private byte m_Number;
            public struct LEDTriggerSettings
            {
                public short brightness;
                public UInt32 duration;
            }
            /// <summary>
            /// Fixed at six LEDs; Get and Set both hard-code indexes 0-5, so the count must stay in
            /// step with their byte offsets.
            /// </summary>
            private LEDTriggerSettings[] m_LED;

            public TriggerBufferEntry(MTBSimDeviceAlbireoCommands parent, byte number)
            {
                m_parent = parent;
                m_Number = number;
                // The array must exist before Clear runs, because Clear goes through Set, which
                // writes every element.
                m_LED = new LEDTriggerSettings[6];
                Clear();
            }

            /// <summary>
            /// Packs the six (brightness, duration) pairs in LED order; Set reads brightness at
            /// offset 6*k and duration at 6*k+2, so each pair takes 6 bytes and the whole block 36,
            /// matching the 36 bytes copied by the Trigger buffer command.
            /// </summary>
            public byte[] Get()
            {
                return MTBTool.ConvertCan29Data(new object[]
                {
                    m_LED[0].brightness, m_LED[0].duration, 
                    m_LED[1].brightness, m_LED[1].duration,
                    m_LED[2].brightness, m_LED[2].duration,
                    m_LED[3].brightness, m_LED[3].duration,
                    m_LED[4].brightness, m_LED[4].duration,
                    m_LED[5].brightness, m_LED[5].duration,
                });
            }
            /// <summary>
            /// Unpacks a 36-byte block into the six LEDs and then sends a class 7 notification for
            /// sub-command 87 with this slot's number and the repacked data; a block shorter than
            /// 36 bytes cannot be fully read.
            /// </summary>
            public void Set(byte[] data)
            {
                if (data != Get())
                {
                    m_LED[0].brightness = MTBTool.ConvertCan29Short(data, 0);
                    m_LED[0].duration = MTBTool.ConvertCan29ULong(data, 2);
                    m_LED[1].brightness = MTBTool.ConvertCan29Short(data, 6);
                    m_LED[1].duration = MTBTool.ConvertCan29ULong(data, 8);
                    m_LED[2].brightness = MTBTool.ConvertCan29Short(data, 12);
                    m_LED[2].duration = MTBTool.ConvertCan29ULong(data, 14);
                    m_LED[3].brightness = MTBTool.ConvertCan29Short(data, 18);
                    m_LED[3].duration = MTBTool.ConvertCan29ULong(data, 20);
                    m_LED[4].brightness = MTBTool.ConvertCan29Short(data, 24);
                    m_LED[4].duration = MTBTool.ConvertCan29ULong(data, 26);
                    m_LED[5].brightness = MTBTool.ConvertCan29Short(data, 30);
                    m_LED[5].duration = MTBTool.ConvertCan29ULong(data, 32);

                    // Nodes 0x10 and 0x11 are the same nodes 16 and 17 used by the other
                    // notifications; the message carries a zero device byte, the slot number and
                    // the repacked block.
                    if (m_parent.m_MonitoringNodes[0x10] > 0 || m_parent.m_MonitoringNodes[0x11] > 0)
                    {
                        m_parent.m_CSBase.Can29Answer(7, 178, 87, 153, 0, new object[] { (byte)0, m_Number, Get() });
                    }
                }
            }
            /// <summary>
            /// Resets all six LEDs to brightness -1 and duration 0 by packing that pattern and
            /// passing it through Set, so clearing uses the same path, and the same notification,
            /// as a normal write.
            /// </summary>
            public void Clear()
            {
                byte[] data = MTBTool.ConvertCan29Data(new object[]
                {
                    (short)-1, (UInt32)0, 
                    (short)-1, (UInt32)0,
                    (short)-1, (UInt32)0,
                    (short)-1, (UInt32)0,
                    (short)-1, (UInt32)0,
                    (short)-1, (UInt32)0,
                });
                Set(data);
            }
        };
        private byte m_TriggerSignalSignIn;
        private byte m_DisplayBrightness;
        /// <summary>
        /// 256 slots indexed by a single data byte, so any slot number from a telegram is in range.
        /// </summary>
        private TriggerBufferEntry[] m_TriggerBuffer;
        /// <summary>
        /// Only stored, reset and reported by the commands below; nothing in this class reads it to
        /// pick a slot.
        /// </summary>
        private byte m_TriggerBufferPointer;

        /// <summary>
        /// Builds the default device state: mode 1, no locks, nothing monitored, display brightness
        /// 200 and 256 cleared trigger slots.
        /// </summary>
        public MTBSimDeviceAlbireoCommands(MTBSimBaseCan29 CSBase)
        {
            m_CSBase = CSBase;
            m_CanID = 0;
            // Must be allocated before the trigger buffer, because each entry's constructor clears
            // itself through Set, which reads these counters; all are still zero there, so no
            // notifications go out during construction.
            m_MonitoringNodes = new byte[0x100];
            for (int i = 0; i < m_MonitoringNodes.Length; i++)
            {
                m_MonitoringNodes[i] = 0x00;
            }
            m_OperationMode = 1;
            m_LockMask = 0;
            m_status = 1;      // is operational
            m_baseStatus = 1;  // is operational
            m_TriggerSignalSignIn = 0;
            m_DisplayBrightness = 200;
            m_TriggerBuffer = new TriggerBufferEntry[0x100];
            for (int i = 0; i < m_TriggerBuffer.Length; i++)
            {
                // Each entry is told its index so that its notifications identify the slot.
                m_TriggerBuffer[i] = new TriggerBufferEntry(this, (byte)i);
            }
            m_TriggerBufferPointer = 0;
        }

        public virtual void LocksChanged(object locks)
        { }

        public virtual void Dispose()
        { }

        public virtual void InitFromXML(XmlNode node)
        { }

        public virtual void StartSimulation()
        { }

        /// <summary>
        /// Handles only command number 178; the switch picks the sub-command and CmdClass chooses
        /// between set (27 silent, 25 with answer), status request (24) and, for Monitor Node, the
        /// send-pending listing (21). Returns true when it treated the telegram, false for empty
        /// data, other command numbers, unknown sub-commands or an unhandled class.
        /// </summary>
        public virtual bool ProcessCommand(short DestAddr,      //Destination address, 0x40=Master
                                           short SourceAddr,    //Source address, e.g. 0x21=Albireo header
                                           short CmdClass,      //Command class, e.g. MPrim_Command
                                           short CmdNr,         //Command number, e.g 0x160/0x161=Commands
                                           short cmdSubNr,      //Command sub number, e.g. Configure/Activate/Deactivate Node
                                           short procID,        //Procedure ID identifies answer, for commands only CMDCLASS_REQ
                                           byte[] dataBytes)     //data bytes associated with telegram
        {
            // Every branch needs at least the device byte, so an empty telegram is rejected before
            // anything is read.
            if (dataBytes == null || dataBytes.Length == 0)
            {
                return false; // broken telegram
            }
            // The device byte is copied into answers; this class does not check it against any ID
            // of its own.
            byte DevID = dataBytes[0];
            short errorCode = 0;
            if (CmdNr == 178) //Albireo device
            {
                switch (cmdSubNr)
                {
                    // A set is refused with error 20 while lock bit 9 is set; the mode then stays
                    // as it was, but the answer is still sent and the method still returns true.
                    case 64: //Set Mode DeviceCommands
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            if ((m_LockMask & (1 << 9)) != 0)
                            {
                                errorCode = ERR_DEVICE_LOCKED;
                            }
                            else
                            {
                                this.OperationMode = dataBytes[1];
                            }

                            if (CmdClass == 25)
                            {
                                // The answer carries the mode after the attempt, so on a locked
                                // device it reports the unchanged old mode together with the
                                // error.
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, DevID, OperationMode);
                            }
                            return true;
                        }
                        else if (CmdClass == 24)
                        {
                            // Read-back of the current mode; errorCode is always 0 here.
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, DevID, OperationMode);
                            return true;
                        }
                        break;
                    // The reverse of Set Mode: the mode may only be changed here while bit 9 IS
                    // locked; otherwise error 35 is returned and the mode is kept.
                    case 192: //Unlock Mode DeviceCommands
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            if ((m_LockMask & (1 << 9)) == 0)
                            {
                                errorCode = ERR_DEVICE_NOT_LOCKED;
                            }
                            else
                            {
                                this.OperationMode = dataBytes[1];
                            }

                            if (CmdClass == 25)
                            {
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, DevID, OperationMode);
                            }
                            return true;
                        }
                        break;
                    // Reports m_status, the status word already combined with the lock bits by
                    // UpdateStatus.
                    case 65: //Get Device State DeviceCommands
                        if (CmdClass == 24)
                        {
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, DevID, m_status);
                            return true;
                        }
                        break;
                    // Locking is all-or-nothing: if any requested bit is already locked, error 20
                    // is returned and nothing is added. Example: mask 0x0200 and request 0x0201
                    // overlap on bit 9, so bit 0 is not locked either.
                    case 66: //Lock Device DeviceCommands
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            // The 16-bit lock request starts right after the device byte, at
                            // offset 1.
                            UInt16 toLock = MTBTool.ConvertCan29UShort(dataBytes, 1);
                            if ((toLock & m_LockMask) > 0)
                            {
                                errorCode = ERR_DEVICE_LOCKED;
                            }
                            else
                            {
                                m_LockMask |= toLock;
                                // Recomputing the status mirrors the new lock bits into m_status
                                // and notifies monitors if the word changed.
                                this.UpdateStatus(m_baseStatus);
                            }

                            if (CmdClass == 25)
                            {
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, DevID, toLock);
                            }
                            return true;
                        }
                        else if (CmdClass == 24)
                        {
                            // The class 24 read-back answers with the whole current lock mask,
                            // then leaves the switch by break.
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, DevID, m_LockMask);
                        }
                        break;
                    // Clears the requested bits without any error check; unlocking bits that are
                    // not locked leaves the mask unchanged and still succeeds.
                    case 67: //Unlock Device DeviceCommands
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            UInt16 toUnlock = MTBTool.ConvertCan29UShort(dataBytes, 1);
                            m_LockMask &= (ushort)~toUnlock;
                            this.UpdateStatus(m_baseStatus);

                            if (CmdClass == 25)
                            {
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, DevID, toUnlock);
                            }
                            return true;
                        }
                        break;
                    // Monitoring is counted, so two Monitor requests need two Unmonitor requests
                    // before the node stops counting as monitored.
                    case 68: // Monitor Node DeviceCommands
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            byte monitorID = dataBytes[1];
                            // The counter saturates at 0xFE, so it never wraps back to zero.
                            if (m_MonitoringNodes[monitorID] < 0xFE)
                            {
                                m_MonitoringNodes[monitorID]++;
                            }

                            if (CmdClass == 25)
                            {
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, DevID, monitorID);
                            }
                            return true;
                        }
                        else if (CmdClass == 21) //Send Pending
                        {
                            // get number of monitored nodes
                            int count = 0;
                            // Counts the nodes with a nonzero counter so that the listing below
                            // knows which answer is last.
                            foreach (byte c in m_MonitoringNodes)
                            {
                                if (c > 0)
                                {
                                    count++;
                                }
                            }
                            // With nothing monitored, one final answer with node ID 0 is sent.
                            if (count == 0)
                            {
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, DevID, (byte)0);
                            }
                            else
                            {
                                for (byte i = 0; i < 255; i++)
                                {
                                    if (m_MonitoringNodes[i] > 0)
                                    {
                                        // Every node but the last is sent with class 5 and the
                                        // last with class 9. Example: nodes 3 and 16 monitored
                                        // gives count 2, so node 3 goes out as class 5 and node 16
                                        // as class 9.
                                        m_CSBase.Can29Answer((short)(count>1?5:9), CmdNr, cmdSubNr, procID, errorCode, DevID, i);
                                        count--;
                                    }
                                }
                            }
                        }
                        break;
                    // Decrements the node's counter but never below zero, so extra Unmonitor
                    // requests are harmless.
                    case 69: // Unmonitor Node DeviceCommands
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            byte monitorID = dataBytes[1];
                            if (m_MonitoringNodes[monitorID] > 0)
                            {
                                m_MonitoringNodes[monitorID]--;
                            }

                            if (CmdClass == 25)
                            {
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, DevID, monitorID);
                            }
                            return true;
                        }
                        break;
                    // Stores the sign-in byte; the notification and the store happen only when the
                    // value differs, so repeating the same value is silent.
                    case 80: // Set Trigger Signal Sign-in
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            byte signIn = dataBytes[1];

                            if (signIn != m_TriggerSignalSignIn)
                            {
                                if (m_MonitoringNodes[16] > 0 || m_MonitoringNodes[17] > 0)
                                {
                                    m_CSBase.Can29Answer(7, CmdNr, cmdSubNr, 153, 0, DevID, signIn);
                                }
                                m_TriggerSignalSignIn = signIn;
                            }

                            if (CmdClass == 25)
                            {
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, DevID, m_TriggerSignalSignIn);
                            }
                            return true;
                        }
                        else if (CmdClass == 24) //Status Request
                        {
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, DevID, m_TriggerSignalSignIn);
                            return true;
                        }
                        break;
                    // Clears every one of the 256 slots through TriggerBufferEntry.Clear, so each
                    // slot may send its own notification, and then resets the buffer pointer to 0.
                    case 85: // Clear trigger buffer
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            foreach (TriggerBufferEntry e in m_TriggerBuffer)
                            {
                                e.Clear();
                            }
                            m_TriggerBufferPointer = 0;
                            if (CmdClass == 25)
                            {
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, DevID);
                            }
                            return true;
                        }
                        break;
                    // Stores the pointer byte as given; any value 0-255 is accepted.
                    case 86: // Buffer Pointer
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            m_TriggerBufferPointer = dataBytes[1];
                            if (CmdClass == 25)
                            {
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, DevID, m_TriggerBufferPointer);
                            }
                            return true;
                        }
                        else if (CmdClass == 24) //Status Request
                        {
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, DevID, m_TriggerBufferPointer);
                            return true;
                        }
                        break;
                    // Byte 1 picks the slot and the 36 bytes from offset 2 are its contents, so a
                    // set telegram needs at least 38 data bytes or Array.Copy throws.
                    case 87: // Trigger buffer
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            byte i = dataBytes[1];
                            byte[] triggerdata = new byte[36];
                            Array.Copy(dataBytes, 2, triggerdata, 0, 36);
                            m_TriggerBuffer[i].Set(triggerdata);
                            if (CmdClass == 25)
                            {
                                // The answer echoes the slot number and the slot's repacked
                                // contents rather than the raw request bytes.
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, DevID, i, m_TriggerBuffer[i].Get());
                            }
                            return true;
                        }
                        else if (CmdClass == 24) //Status Request
                        {
                            byte i = dataBytes[1];
                            // Status request for one slot: byte 1 selects it and the answer
                            // carries its 36-byte block.
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, DevID, i, m_TriggerBuffer[i].Get());
                            return true;
                        }
                        break;
                    // Unlike the sign-in value, the brightness is stored even when unchanged; only
                    // the notification depends on a change.
                    case 96: // Set display brightness
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            byte dispBrightness = dataBytes[1];

                            if (dispBrightness != m_DisplayBrightness)
                            {
                                if (m_MonitoringNodes[16] > 0 || m_MonitoringNodes[17] > 0)
                                {
                                    // This notification carries device byte 0 instead of the
                                    // received device byte.
                                    m_CSBase.Can29Answer(7, CmdNr, cmdSubNr, 153, 0, (byte)0, dispBrightness);
                                }
                            }
                            m_DisplayBrightness = dispBrightness;

                            if (CmdClass == 25)
                            {
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, DevID, m_DisplayBrightness);
                            }
                            return true;
                        }
                        else if (CmdClass == 24) //Status Request
                        {
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, DevID, m_DisplayBrightness);
                            return true;
                        }
                        break;
                }
            }
            // Reached for other command numbers, unknown sub-commands and classes a case does not
            // handle.
            return false; // no operation done
        }

        /// <summary>
        /// Setting a different value notifies monitors of nodes 16/17 under sub-command 64 before
        /// storing it; setting the current value does nothing.
        /// </summary>
        protected byte OperationMode
        {
            get
            {
                return m_OperationMode;
            }
            set
            {
                if (value != m_OperationMode)
                {
                    if (m_MonitoringNodes[16] > 0 || m_MonitoringNodes[17] > 0)
                    {
                        m_CSBase.Can29Answer(7, 178, 64, 153, 0, (byte)0, value);
                    }
                    m_OperationMode = value;
                }
            }
        }

        /// <summary>
        /// Rebuilds m_status from baseState plus flags derived from the lock mask: lock bits 0, 1,
        /// 2, 3, 8 and 9 set status bits 9, 12, 15, 18, 7 and 6. Example: baseState 1 with mask
        /// 0x0201 gives 1 | 0x200 | 0x40 = 0x241.
        /// </summary>
        public void UpdateStatus(UInt32 baseState)
        {
            UInt32 oldState = m_status;
            m_status = baseState;

            if ((m_LockMask & (1 << 0)) > 0)
            {
                m_status |= (1 << 9);
            }
            if ((m_LockMask & (1 << 1)) > 0)
            {
                m_status |= (1 << 12);
            }
            if ((m_LockMask & (1 << 2)) > 0)
            {
                m_status |= (1 << 15);
            }
            if ((m_LockMask & (1 << 3)) > 0)
            {
                m_status |= (1 << 18);
            }
            if ((m_LockMask & (1 << 8)) > 0)
            {
                m_status |= (1 << 7);
            }
            if ((m_LockMask & (1 << 9)) > 0)
            {
                m_status |= (1 << 6);
            }
            // Only a real change is reported, so calls that recompute the same word send nothing.
            if (oldState != m_status)
            {
                // This watches nodes 16 and 17 as the other notifications do, and reports under
                // command 176.
                if (m_MonitoringNodes[16] > 0 || m_MonitoringNodes[17] > 0)
                {
                    m_CSBase.Can29Answer(7, 176, 65, 153, 0, (byte)0, m_status);
                }
            }
        }

    }

    /// <summary>
    /// Command handler for one integrated LED, selected by the ID in data byte 0; its settings are
    /// guarded by bit DevID of the device lock mask, and its notifications use the device object's
    /// monitoring counters.
    /// </summary>
    public class MTBSimDeviceAlbireoLEDCommands : IMTBSimCan29Component
    {
        protected MTBSimBaseCan29 m_CSBase;
        /// <summary>
        /// Parsed from the constructor string; also used as the LED's lock bit index and to derive
        /// its status bit, name and default trigger channel.
        /// </summary>
        protected byte m_DevID;
        /// <summary>
        /// Device handler shared with the base; lock mask, base status and monitoring counters are
        /// read and changed through it.
        /// </summary>
        MTBSimDeviceAlbireoCommands m_DeviceCommands;

        // status variables of the simulated integrated LED4D067 hardware
        private short m_CalibrationReference;
        private short m_CalibrationMeasurement;
        private short m_Brightness;
        private byte m_TriggerChannel;
        private byte m_IsOn;
        private UInt32 m_Duration;
        private string m_Name;
        private string m_SerialNumber;
        private string m_OrderID;
        private string m_Wavelength;
        private string m_Bandwidth;
        private string m_MaxCurrent;
        private float m_LinearizationCoeff2;
        private float m_LinearizationCoeff1;
        private float m_LinearizationCoeff0;
        private UInt16 m_ACRVersion;
        private UInt16 m_CRC;

        protected const short ERR_DEVICE_LOCKED = 20;
        protected const short ERR_DEVICE_NOT_LOCKED = 35;
        protected const short ERR_WRONG_MODE = 39;

        /// <summary>
        /// The base must be an MTBSimDeviceAlbireoBase whose m_Commands already exists, since the
        /// constructor casts to it and at once updates the device status through it.
        /// </summary>
        public MTBSimDeviceAlbireoLEDCommands(MTBSimBaseCan29 CSBase, string DevID)
        {
            m_CSBase = CSBase;
            // Byte.Parse throws for text that is not a number from 0 to 255.
            m_DevID = Byte.Parse(DevID);

            m_DeviceCommands = ((MTBSimDeviceAlbireoBase)m_CSBase).m_Commands;

            m_CalibrationReference = 1023;
            // Starts the measurement at 95 % of the reference: (short)(0.95 * 1023) = 971.
            m_CalibrationMeasurement = (short)(0.95 * (double)m_CalibrationReference);
            m_Brightness = 100;
            m_IsOn = 2; // = blinking
            m_Duration = 100000;
            // Default name, e.g. "LED3" for ID 3; the trigger channel defaults to ID + 2, e.g. 5.
            m_Name = "LED" + m_DevID.ToString();
            m_TriggerChannel = (byte)(m_DevID + 2);
            // The per-ID product is formatted as uppercase hexadecimal without padding, so ID 0
            // gives "0".
            m_SerialNumber = (610068790934446609UL * (UInt64)m_DevID).ToString("X");
            m_OrderID = "000000-0000-000";
            m_Wavelength = "0";
            m_Bandwidth = "20  ";
            m_MaxCurrent = "444 ";
            m_LinearizationCoeff2 = 2.34f;
            m_LinearizationCoeff1 = 1.23f;
            m_LinearizationCoeff0 = 0.12f;
            m_ACRVersion = 0x1;
            m_CRC = 0x1234;

            // Each LED sets bit 5 + 3*ID in the device base status, e.g. ID 1 sets bit 8 (0x100)
            // and ID 2 bit 11; UpdateStatus then republishes the combined word.
            UInt32 LEDStatus = (UInt32)1 << (5 + (3 * (int)m_DevID)); //Operation mode
            m_DeviceCommands.m_baseStatus |= LEDStatus;
            m_DeviceCommands.UpdateStatus(m_DeviceCommands.m_baseStatus);
        }

        public virtual void LocksChanged(object locks)
        { }

        public virtual void Dispose()
        { }

        /// <summary>
        /// Only wavelength and order number come from the configuration; both child elements must
        /// be present, since the XmlNode indexer yields null for a missing one.
        /// </summary>
        public virtual void InitFromXML(XmlNode node)
        {
            m_Wavelength = node["Wavelength"].InnerText;
            m_OrderID = node["OrderNo"].InnerText;
        }

        public virtual void StartSimulation()
        { }

        /// <summary>
        /// Same class scheme as the device handler, but telegrams for another LED ID return false
        /// at once; set commands for brightness, duration and on/off refuse with error 20 while
        /// this LED's lock bit is set, and their copy variants require that bit, failing with error
        /// 35.
        /// </summary>
        public virtual bool ProcessCommand(short DestAddr,      //Destination address, 0x40=Master
                                           short SourceAddr,    //Source address, e.g. 0x21=Albireo header
                                           short CmdClass,      //Command class, e.g. MPrim_Command
                                           short CmdNr,         //Command number, e.g 0x160/0x161=Commands
                                           short cmdSubNr,      //Command sub number, e.g. Configure/Activate/Deactivate Node
                                           short procID,        //Procedure ID identifies answer, for commands only CMDCLASS_REQ
                                           byte[] dataBytes)     //data bytes associated with telegram
        {
            if (dataBytes == null || dataBytes.Length == 0)
            {
                return false; // broken telegram
            }
            byte DevID = dataBytes[0];
            // A telegram for another LED leaves this component without any effect or answer.
            if (DevID != m_DevID)
            {
                return false; // not my device ID
            }
            short errorCode = 0;
            if (CmdNr == 178) //Albireo device
            {
                switch (cmdSubNr)
                {
                    // A measurement shows an intermediate status for one second by adding 2 to the
                    // base status, then restores it, shrinks the stored measurement by 5 % and
                    // reports it.
                    case 16: //Calibration: Measure (only read from simulation)
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            // simulate intermediate status with read request on second thread
                            m_DeviceCommands.UpdateStatus(m_DeviceCommands.m_baseStatus + (UInt32)2);
                            // The sleep blocks the thread that called ProcessCommand for the whole
                            // second.
                            Thread.Sleep(1000);

                            // Each measurement compounds: 971 becomes (short)(0.95 * 971) = 922,
                            // then 875, truncating each time.
                            m_CalibrationMeasurement = (short)(0.95 * (double)m_CalibrationMeasurement);

                            m_DeviceCommands.UpdateStatus(m_DeviceCommands.m_baseStatus);
                            if (m_DeviceCommands.m_MonitoringNodes[16] > 0 || m_DeviceCommands.m_MonitoringNodes[17] > 0)
                            {
                                m_CSBase.Can29Answer(7, CmdNr, cmdSubNr, 153, 0, DevID, m_CalibrationMeasurement);
                            }
                            if (CmdClass == 25)
                            {
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, DevID, m_CalibrationMeasurement);
                            }
                            return true;
                        }
                        else if (CmdClass == 24) //Status Request
                        {
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, DevID, m_CalibrationMeasurement);
                            return true;
                        }
                        break;
                    // The reference is only readable here; it can be changed through configuration
                    // data type 3.
                    case 17: //Calibration: get reference (only read, not set)
                        if (CmdClass == 24) //Status Request
                        {
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, DevID, m_CalibrationReference);
                            return true;
                        }
                        break;
                    // Brightness is a 16-bit value at offset 1; if the lock bit is set, the error
                    // answer carries the old value.
                    case 1: //Set integrated LED brightness
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            if ((m_DeviceCommands.m_LockMask & (1 << DevID)) != 0)
                            {
                                errorCode = ERR_DEVICE_LOCKED;
                            }
                            else
                            {
                                short brightness = MTBTool.ConvertCan29Short(dataBytes, 1);
                                if (brightness != m_Brightness)
                                {
                                    if (m_DeviceCommands.m_MonitoringNodes[16] > 0 || m_DeviceCommands.m_MonitoringNodes[17] > 0)
                                    {
                                        m_CSBase.Can29Answer(7, CmdNr, cmdSubNr, 153, 0, DevID, brightness);
                                    }
                                }
                                m_Brightness = brightness;
                            }

                            if (CmdClass == 25)
                            {
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, DevID, m_Brightness);
                            }
                            return true;
                        }
                        else if (CmdClass == 24) //Status Request
                        {
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, DevID, m_Brightness);
                            return true;
                        }
                        break;
                    // Works like Set brightness but only while the LED is locked, and its
                    // notification is sent under sub-command 1, so monitors see an ordinary
                    // brightness change.
                    case 129: //Copy brightness from calibration LED to integ. LED
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            if ((m_DeviceCommands.m_LockMask & (1 << DevID)) == 0)
                            {
                                errorCode = ERR_DEVICE_NOT_LOCKED;
                            }
                            else
                            {
                                short brightness = MTBTool.ConvertCan29Short(dataBytes, 1);
                                if (brightness != m_Brightness)
                                {
                                    if (m_DeviceCommands.m_MonitoringNodes[16] > 0 || m_DeviceCommands.m_MonitoringNodes[17] > 0)
                                    {
                                        m_CSBase.Can29Answer(7, CmdNr, 1, 153, 0, DevID, brightness);
                                    }
                                }
                                m_Brightness = brightness;
                            }

                            if (CmdClass == 25)
                            {
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, DevID, m_Brightness);
                            }
                            return true;
                        }
                        break;
                    // Duration is a 32-bit value read from offset 1; the lock check and answers
                    // follow the brightness command.
                    case 3: // Set illumination duration of the integrated LED
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            if ((m_DeviceCommands.m_LockMask & (1 << DevID)) != 0)
                            {
                                errorCode = ERR_DEVICE_LOCKED;
                            }
                            else
                            {
                                UInt32 dur = MTBTool.ConvertCan29ULong(dataBytes, 1);
                                if (dur != m_Duration)
                                {
                                    if (m_DeviceCommands.m_MonitoringNodes[16] > 0 || m_DeviceCommands.m_MonitoringNodes[17] > 0)
                                    {
                                        m_CSBase.Can29Answer(7, CmdNr, cmdSubNr, 153, 0, DevID, dur);
                                    }
                                }
                                m_Duration = dur;
                            }

                            if (CmdClass == 25)
                            {
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, DevID, m_Duration);
                            }
                            return true;
                        }
                        else if (CmdClass == 24) //Status Request
                        {
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, DevID, m_Duration);
                            return true;
                        }
                        break;
                    // Copy variant of Set duration: requires the lock bit, and its notification is
                    // reported under sub-command 3.
                    case 131: //Copy duration from calibration LED to integ. LED
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            if ((m_DeviceCommands.m_LockMask & (1 << DevID)) == 0)
                            {
                                errorCode = ERR_DEVICE_NOT_LOCKED;
                            }
                            else
                            {
                                UInt32 dur = MTBTool.ConvertCan29ULong(dataBytes, 1);
                                if (dur != m_Duration)
                                {
                                    if (m_DeviceCommands.m_MonitoringNodes[16] > 0 || m_DeviceCommands.m_MonitoringNodes[17] > 0)
                                    {
                                        m_CSBase.Can29Answer(7, CmdNr, 3, 153, 0, DevID, dur);
                                    }
                                }
                                m_Duration = dur;
                            }

                            if (CmdClass == 25)
                            {
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, DevID, m_Duration);
                            }
                            return true;
                        }
                        break;
                    // The on/off state is a single byte, stored as sent; the default 2 set in the
                    // constructor is marked there as blinking.
                    case 4: // Set integrated LED on/off
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            if ((m_DeviceCommands.m_LockMask & (1 << DevID)) != 0)
                            {
                                errorCode = ERR_DEVICE_LOCKED;
                            }
                            else
                            {
                                byte isOn = dataBytes[1];
                                if (isOn != m_IsOn)
                                {
                                    if (m_DeviceCommands.m_MonitoringNodes[16] > 0 || m_DeviceCommands.m_MonitoringNodes[17] > 0)
                                    {
                                        m_CSBase.Can29Answer(7, CmdNr, cmdSubNr, 153, 0, DevID, isOn);
                                    }
                                }
                                m_IsOn = isOn;
                            }

                            if (CmdClass == 25)
                            {
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, DevID, m_IsOn);
                            }
                            return true;
                        }
                        else if (CmdClass == 24) //Status Request
                        {
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, DevID, m_IsOn);
                            return true;
                        }
                        break;
                    // Copy variant of on/off: requires the lock bit, and its notification is
                    // reported under sub-command 4.
                    case 132: // Copy On/Off state from calibration LED to integrated LED
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            if ((m_DeviceCommands.m_LockMask & (1 << DevID)) == 0)
                            {
                                errorCode = ERR_DEVICE_NOT_LOCKED;
                            }
                            else
                            {
                                byte isOn = dataBytes[1];
                                if (isOn != m_IsOn)
                                {
                                    if (m_DeviceCommands.m_MonitoringNodes[16] > 0 || m_DeviceCommands.m_MonitoringNodes[17] > 0)
                                    {
                                        m_CSBase.Can29Answer(7, CmdNr, 4, 153, 0, DevID, isOn);
                                    }
                                }
                                m_IsOn = isOn;
                            }

                            if (CmdClass == 25)
                            {
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, DevID, m_IsOn);
                            }
                            return true;
                        }
                        break;
                    // Not guarded by the lock mask; value and notification change only when the
                    // channel differs.
                    case 6: // Set trigger channel
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            byte trigChannel = dataBytes[1];

                            if (trigChannel != m_TriggerChannel)
                            {
                                if (m_DeviceCommands.m_MonitoringNodes[16] > 0 || m_DeviceCommands.m_MonitoringNodes[17] > 0)
                                {
                                    m_CSBase.Can29Answer(7, CmdNr, cmdSubNr, 153, 0, DevID, trigChannel);
                                }
                                m_TriggerChannel = trigChannel;
                            }

                            if (CmdClass == 25)
                            {
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, DevID, m_TriggerChannel);
                            }
                            return true;
                        }
                        else if (CmdClass == 24)
                        {
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, DevID, m_TriggerChannel);
                            return true;
                        }
                        break;
                    // Not guarded by the lock mask; the name string starts at offset 1 and the
                    // same m_Name is also written by configuration data type 4.
                    case 32: // Handle device name
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            String name = MTBTool.ConvertCan29String(dataBytes, 1);

                            if (name != m_Name)
                            {
                                if (m_DeviceCommands.m_MonitoringNodes[16] > 0 || m_DeviceCommands.m_MonitoringNodes[17] > 0)
                                {
                                    m_CSBase.Can29Answer(7, CmdNr, cmdSubNr, 153, 0, DevID, name);
                                }
                            }
                            m_Name = name;

                            if (CmdClass == 25)
                            {
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, DevID, m_Name);
                            }
                            return true;
                        }
                        else if (CmdClass == 24) //Status Request
                        {
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, DevID, m_Name);
                            return true;
                        }
                        break;
                    // Byte 1 selects the item and the value starts at offset 2; type 0, the serial
                    // number, can only be read.
                    case 33: // Various configuration data
                        // Only class 25 writes here; class 27 falls to break and returns false. An
                        // unknown type is stored nowhere and gets no answer, yet the method still
                        // returns true.
                        if (CmdClass == 25)
                        {
                            byte dataType = dataBytes[1];
                            switch (dataType)
                            {
                                case 1:
                                    m_OrderID = MTBTool.ConvertCan29String(dataBytes, 2);
                                    m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, DevID, dataType, m_OrderID);
                                    break;
                                case 2:
                                    m_Wavelength = MTBTool.ConvertCan29String(dataBytes, 2);
                                    m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, DevID, dataType, m_Wavelength);
                                    break;
                                case 3:
                                    // Int16.Parse throws for text that is not a number or is
                                    // outside -32768..32767.
                                    m_CalibrationReference = Int16.Parse(MTBTool.ConvertCan29String(dataBytes, 2));
                                    // The reference is answered right-aligned to width 4, e.g. 95
                                    // becomes "  95" and 1023 stays "1023".
                                    m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, DevID, dataType, String.Format("{0,4}", m_CalibrationReference));
                                    break;
                                case 4:
                                    m_Name = MTBTool.ConvertCan29String(dataBytes, 2);
                                    m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, DevID, dataType, m_Name);
                                    break;
                                case 5:
                                    m_Bandwidth = MTBTool.ConvertCan29String(dataBytes, 2);
                                    m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, DevID, dataType, m_Bandwidth);
                                    break;
                                case 6:
                                    m_MaxCurrent = MTBTool.ConvertCan29String(dataBytes, 2);
                                    m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, DevID, dataType, m_MaxCurrent);
                                    break;
                                case 7:
                                    m_LinearizationCoeff2 = MTBTool.ConvertCan29Float(dataBytes, 2);
                                    m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, DevID, dataType, m_LinearizationCoeff2);
                                    break;
                                case 8:
                                    m_LinearizationCoeff1 = MTBTool.ConvertCan29Float(dataBytes, 2);
                                    m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, DevID, dataType, m_LinearizationCoeff1);
                                    break;
                                case 9:
                                    m_LinearizationCoeff0 = MTBTool.ConvertCan29Float(dataBytes, 2);
                                    m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, DevID, dataType, m_LinearizationCoeff0);
                                    break;
                                case 10: // ACR version
                                    m_ACRVersion = MTBTool.ConvertCan29UShort(dataBytes, 2);
                                    m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, DevID, dataType, m_ACRVersion);
                                    break;
                                case 11: //CRC
                                    m_CRC = MTBTool.ConvertCan29UShort(dataBytes, 2);
                                    m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, DevID, dataType, m_CRC);
                                    break;
                            }
                            return true;
                        }
                        else if (CmdClass == 24) //Status Request
                        {
                            byte dataType = dataBytes[1];
                            switch (dataType)
                            {
                                case 0: // serial number of device (16 digits, hexadecimal)
                                    m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, DevID, dataType, m_SerialNumber);
                                    break;
                                case 1:
                                    m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, DevID, dataType, m_OrderID);
                                    break;
                                case 2:
                                    m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, DevID, dataType, m_Wavelength);
                                    break;
                                case 3:
                                    m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, DevID, dataType, String.Format("{0,4}", m_CalibrationReference));
                                    break;
                                case 4:
                                    m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, DevID, dataType, m_Name);
                                    break;
                                case 5:
                                    m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, DevID, dataType, m_Bandwidth);
                                    break;
                                case 6:
                                    m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, DevID, dataType, m_MaxCurrent);
                                    break;
                                case 7:
                                    m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, DevID, dataType, m_LinearizationCoeff2);
                                    break;
                                case 8:
                                    m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, DevID, dataType, m_LinearizationCoeff1);
                                    break;
                                case 9:
                                    m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, DevID, dataType, m_LinearizationCoeff0);
                                    break;
                                case 10:
                                    m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, DevID, dataType, m_ACRVersion);
                                    break;
                                case 11:
                                    m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, DevID, dataType, m_CRC);
                                    break;
                                // An unknown type is answered with the type byte alone and no
                                // value.
                                default:
                                    m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, DevID, dataType);
                                    break;
                            }
                            return true;
                        }
                        break;
                }
            }
            return false; // no operation done
        }
    }

}
