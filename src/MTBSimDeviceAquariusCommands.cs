/*
 * Simulates a device's replies to command number 178 on a CAN29 bus, keeping its state in memory:
 * operation mode, external shutter state, lock mask, status word, monitoring-node counters,
 * trigger signal signs, shutter trigger channel, display brightness and a 256-entry trigger
 * buffer. ProcessCommand dispatches on sub-number and command class. Classes 27 and 25 both change
 * state, but only class 25 gets a class 9 reply. Class 24 reads state back with a class 8 reply.
 * Setters of watched values send an unsolicited class 7 event with procID 153 through the shared
 * MTBSimBaseCan29 while node 16 or 17 has a nonzero counter, so those nodes must be registered
 * through sub-number 68 before any events appear. Lock changes recompute the status word through
 * UpdateStatus, and trigger buffer entries keep a reference back to this object so they can send
 * their own events.
 */
using System;
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.Simulation
{
    public class MTBSimDeviceAquariusCommands : IMTBSimCan29Component
    {
        /// <summary>
        /// Shared base object that carries every reply and event this class sends, through
        /// Can29Answer.
        /// </summary>
        protected MTBSimBaseCan29 m_CSBase;
        protected byte m_CanID;
        /// <summary>
        /// One counter per node address 0–255, so any byte address indexes it directly. Sub 68
        /// raises a counter, capped at 254, and sub 69 lowers it, stopping at 0. A nonzero count at
        /// index 16 or 17 turns on event sending.
        /// </summary>
        public byte[] m_MonitoringNodes;
        /// <summary>
        /// Lock bits. Bit 0x200 guards mode changes through sub 64, and bit 0x100 guards shutter
        /// changes through sub 112. UpdateStatus maps these and the low four bits onto status bits.
        /// </summary>
        public ushort m_LockMask;

        /// <summary>
        /// The low nibble value 4 marks the one mode in which the external shutter may be set.
        /// </summary>
        public byte m_OperationMode;
        private byte m_ExtShutterState;
        /// <summary>
        /// Status bits that UpdateStatus starts from before adding the lock-derived bits.
        /// </summary>
        public uint m_baseStatus;
        /// <summary>
        /// Last status computed by UpdateStatus, reported by sub 65 and compared against to decide
        /// whether a status event is due.
        /// </summary>
        private uint m_status;

        private byte m_TriggerSignalSignIn;
        private byte m_TriggerSignalSignOut;
        private byte m_ShutterTriggerChannel;
        private byte m_DisplayBrightness;

        /// <summary>
        /// Holds 256 entries, so any byte pointer from a message indexes it without a range check.
        /// </summary>
        private TriggerBufferEntry[] m_TriggerBuffer;
        private byte m_TriggerBufferPointer;


        /// <summary>
        /// Values placed in the ErrorCode field of a reply when a request is refused. The state is
        /// then left unchanged.
        /// </summary>
        protected const short ERR_DEVICE_LOCKED = 20;
        protected const short ERR_DEVICE_NOT_LOCKED = 35;
        protected const short ERR_WRONG_MODE = 39;


        /// <summary>
        /// Starts in mode 1 with shutter 1, status 1, no locks, no monitoring nodes and brightness
        /// 200.
        /// </summary>
        public MTBSimDeviceAquariusCommands(MTBSimBaseCan29 CSBase)
        {
            m_CSBase = CSBase;
            m_CanID = 0;
            m_MonitoringNodes = new byte[256];
            for (int i = 0; i < m_MonitoringNodes.Length; i++)
                m_MonitoringNodes[i] = 0;
            m_OperationMode = 1;
            m_ExtShutterState = 1;
            m_LockMask = 0;
            m_status = 1;
            m_baseStatus = 1;

            m_TriggerSignalSignIn = 0;
            m_TriggerSignalSignOut = 0;
            m_ShutterTriggerChannel = 0;
            m_DisplayBrightness = 200;

            // Built after m_MonitoringNodes and m_CSBase on purpose: each entry's constructor
            // calls Clear, which goes through Set and reads the parent's m_MonitoringNodes.
            m_TriggerBuffer = new TriggerBufferEntry[256];
            for (int i = 0; i < m_TriggerBuffer.Length; i++)
                m_TriggerBuffer[i] = new TriggerBufferEntry(this, (byte)i);
            m_TriggerBufferPointer = 0;
        }

        #region IMTBSimComponent Members

        public virtual void LocksChanged(object locks)
        {
        }

        public virtual void Dispose()
        {
        }

        #endregion

        #region IMTBSimCan29Component Members

        /// <summary>
        /// XML configuration is ignored, so state always comes from the constructor defaults.
        /// </summary>
        public virtual void InitFromXML(System.Xml.XmlNode node)
        {
        }

        public virtual void StartSimulation()
        {
        }

        /// <summary>
        /// Returns true when the message was handled and false otherwise. dataBytes[0] is echoed as
        /// the device address in every reply. Later cases read dataBytes[1] and beyond without a
        /// length check, so callers must supply enough bytes for the sub-number.
        /// </summary>
        public virtual bool ProcessCommand(short DestAddr,
                                           short SourceAddr,
                                           short CmdClass,
                                           short CmdNr,
                                           short cmdSubNr,
                                           short procID,
                                           byte[] dataBytes)
        {
            if (dataBytes == null || dataBytes.Length == 0)  //empty message
                return false;
            byte DevAddr = dataBytes[0];
            short ErrorCode = 0;

            // Any command number other than 178 falls through and returns false.
            if (CmdNr == 178)
            {
                switch (cmdSubNr)
                {
                    // Sets the operation mode only while lock bit 0x200 is clear. Sub 192 is the
                    // same command with the lock test inverted.
                    case 64:
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            if (((m_LockMask & 512) != 0))
                                ErrorCode = ERR_DEVICE_LOCKED;
                            else
                            {
                                // A switch into or out of low nibble 4 first passes through mode 0
                                // and blocks the calling thread for a fixed delay. Example: mode
                                // 0x01 with request 0x04 sets 0 (no shutter reset, since neither
                                // nibble is 4), waits, then sets 0x04, and that step resets the
                                // shutter to 1.
                                if (((dataBytes[1] & 0x0F) == 4 && (OperationMode & 0x0F) != 4) ||
                                    ((dataBytes[1] & 0x0F) != 4 && (OperationMode & 0x0F) == 4))
                                {
                                    OperationMode = 0;
                                    System.Threading.Thread.Sleep(888);
                                }
                                // Requesting the current mode again sends no event, because the
                                // setter ignores equal values.
                                OperationMode = dataBytes[1];
                            }
                            // The reply carries the resulting mode, or the unchanged mode together
                            // with an error code.
                            if (CmdClass == 25)
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ErrorCode, DevAddr, OperationMode);
                            return true;
                        }
                        else if (CmdClass == 24)
                        {
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, ErrorCode, DevAddr, OperationMode);
                            return true;
                        }
                        break;

                    // Accepted only while lock bit 0x200 is held; otherwise the reply carries
                    // error 35 and the mode stays as it is.
                    case 192:
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            if (((m_LockMask & 512) == 0))
                                ErrorCode = ERR_DEVICE_NOT_LOCKED;
                            else
                            {
                                if (((dataBytes[1] & 0x0F) == 4 && (OperationMode & 0x0F) != 4) ||
                                    ((dataBytes[1] & 0x0F) != 4 && (OperationMode & 0x0F) == 4))
                                {
                                    OperationMode = 0;
                                    System.Threading.Thread.Sleep(888);
                                }
                                OperationMode = dataBytes[1];
                            }
                            if (CmdClass == 25)
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ErrorCode, DevAddr, OperationMode);
                            return true;
                        }
                        break;

                    // Reads the status word that UpdateStatus last computed.
                    case 65:
                        if (CmdClass == 24)
                        {
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, ErrorCode, DevAddr, m_status);
                            return true;
                        }
                        break;

                    // A lock request is refused as a whole if any requested bit is already held.
                    // Example: with 0x0200 held, a request for 0x0300 returns error 20 and locks
                    // nothing, while 0x0100 would succeed and leave 0x0300.
                    case 66:
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            // The mask comes from bytes 1 and 2, decoded by
                            // MTBTool.ConvertCan29UShort.
                            UInt16 Mask = MTBTool.ConvertCan29UShort(dataBytes, 1);
                            if ((Mask & m_LockMask) > 0)
                                ErrorCode = ERR_DEVICE_LOCKED;
                            else
                            {
                                m_LockMask |= Mask;
                                UpdateStatus(m_baseStatus);
                            }
                            if (CmdClass == 25)
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ErrorCode, DevAddr, Mask);
                            return true;
                        }
                        else if (CmdClass == 24)
                        {
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, ErrorCode, DevAddr, m_LockMask);
                        }
                        break;

                    // Unlocking clears the requested bits whether or not they were held and never
                    // reports an error. Example: 0x0301 with mask 0x0100 leaves 0x0201.
                    case 67:
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            UInt16 Mask = MTBTool.ConvertCan29UShort(dataBytes, 1);
                            // The cast is needed because ~ applied to a ushort yields an int in
                            // C#.
                            m_LockMask &= (ushort)~Mask;
                            UpdateStatus(m_baseStatus);

                            if (CmdClass == 25)
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ErrorCode, DevAddr, Mask);
                            return true;
                        }
                        break;

                    // Registers a monitoring node by raising its counter. The cap at 254 keeps
                    // repeated registrations from wrapping the byte. Class 21 lists the registered
                    // nodes instead.
                    case 68:
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            byte NodeAddr = dataBytes[1];
                            if (m_MonitoringNodes[NodeAddr] < 254)
                                m_MonitoringNodes[NodeAddr]++;
                            if (CmdClass == 25)
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ErrorCode, DevAddr, NodeAddr);
                            return true;
                        }
                        else if (CmdClass == 21)
                        {
                            // Nodes are counted first so the last reply can be marked. While more
                            // follow, replies use class 5, and the last uses class 9. Example:
                            // with nodes 16 and 17 registered, 16 goes out with class 5 and 17
                            // with class 9. With none, a single class 9 reply carries 0.
                            int NodeCount = 0;
                            foreach (byte m in m_MonitoringNodes)
                            {
                                if (m > 0)
                                    NodeCount++;
                            }
                            if (NodeCount == 0)
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ErrorCode, DevAddr, (byte)0);
                            else
                            {
                                // With a byte counter the loop can only end because the bound
                                // stays below 255, since a byte never exceeds 255.
                                for (byte i = 0; i < 255; i++)
                                {
                                    if (m_MonitoringNodes[i] > 0)
                                    {
                                        m_CSBase.Can29Answer((short)(NodeCount > 1 ? 5 : 9),
                                                              CmdNr, cmdSubNr, procID, ErrorCode, DevAddr, i);
                                        NodeCount--;
                                    }
                                }
                            }
                        }
                        break;

                    // Unregistering lowers the counter, not below 0. Registrations stack, so two
                    // sub 68 messages followed by one sub 69 leave the node at 1, and it still
                    // receives events.
                    case 69:
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            byte NodeAddr = dataBytes[1];
                            if (m_MonitoringNodes[NodeAddr] > 0)
                                m_MonitoringNodes[NodeAddr]--;
                            if (CmdClass == 25)
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ErrorCode, DevAddr, NodeAddr);
                            return true;
                        }
                        break;

                    // Stores the sign-in and sign-out bytes from bytes 1 and 2. An event is sent
                    // only when at least one of them differs from the stored value.
                    case 80:
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            byte SignIn = dataBytes[1];
                            byte SignOut = dataBytes[2];

                            if (SignIn != m_TriggerSignalSignIn || SignOut != m_TriggerSignalSignOut)
                            {
                                if (m_MonitoringNodes[16] > 0 || m_MonitoringNodes[17] > 0)
                                {
                                    // Events use class 7, procID 153 and error 0, and carry the
                                    // new values.
                                    m_CSBase.Can29Answer(7, CmdNr, cmdSubNr, 153, 0,
                                                        DevAddr, SignIn, SignOut);
                                }
                                m_TriggerSignalSignIn = SignIn;
                                m_TriggerSignalSignOut = SignOut;
                            }
                            if (CmdClass == 25)
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ErrorCode, DevAddr,
                                            m_TriggerSignalSignIn, m_TriggerSignalSignOut);
                            return true;
                        }
                        else if (CmdClass == 24)
                        {
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, ErrorCode, DevAddr,
                                        m_TriggerSignalSignIn, m_TriggerSignalSignOut);
                            return true;
                        }
                        break;

                    // Stores the shutter trigger channel from byte 1, with an event only when it
                    // changes.
                    case 82:
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            byte Channel = dataBytes[1];

                            if (Channel != m_ShutterTriggerChannel)
                            {
                                if (m_MonitoringNodes[16] > 0 || m_MonitoringNodes[17] > 0)
                                {
                                    m_CSBase.Can29Answer(7, CmdNr, cmdSubNr, 153, 0,
                                                        DevAddr, Channel);
                                }
                                m_ShutterTriggerChannel = Channel;
                            }
                            if (CmdClass == 25)
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ErrorCode, DevAddr,
                                            m_ShutterTriggerChannel);
                            return true;
                        }
                        else if (CmdClass == 24)
                        {
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, ErrorCode, DevAddr,
                                            m_ShutterTriggerChannel);
                            return true;
                        }
                        break;

                    // Resets all 256 entries to brightness -1 and duration 0 and rewinds the
                    // pointer. Each Clear goes through Set, so watched nodes receive one event per
                    // entry.
                    case 85:
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            foreach (TriggerBufferEntry entry in m_TriggerBuffer)
                                entry.Clear();
                            m_TriggerBufferPointer = 0;
                            if (CmdClass == 25)
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ErrorCode, DevAddr);
                            return true;
                        }
                        break;

                    // The pointer is only stored and reported here. The write in sub 87 takes its
                    // index from the message instead.
                    case 86:
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            m_TriggerBufferPointer = dataBytes[1];

                            if (CmdClass == 25)
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ErrorCode, DevAddr, m_TriggerBufferPointer);
                            return true;
                        }
                        else if (CmdClass == 24)
                        {
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, ErrorCode, DevAddr, m_TriggerBufferPointer);
                            return true;
                        }
                        break;
                    // Byte 1 selects the entry, and bytes 2–25 hold four LEDs of 6 bytes each: a
                    // 2-byte brightness followed by a 4-byte duration. Array.Copy throws if
                    // dataBytes has fewer than 26 bytes.
                    case 87:
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            byte Pointer = dataBytes[1];
                            byte[] Data = new byte[24];
                            Array.Copy(dataBytes, 2, Data, 0, 24);

                            m_TriggerBuffer[Pointer].Set(Data);

                            if (CmdClass == 25)
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ErrorCode, DevAddr,
                                                Pointer, m_TriggerBuffer[Pointer].Get());
                            return true;
                        }
                        else if (CmdClass == 24)
                        {
                            byte Pointer = dataBytes[1];
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, ErrorCode, DevAddr,
                                            Pointer, m_TriggerBuffer[Pointer].Get());
                            return true;
                        }
                        break;

                    // Brightness from byte 1. An event goes out only when the value differs, but
                    // it is stored either way.
                    case 96:
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            byte brightness = dataBytes[1];

                            if (brightness != m_DisplayBrightness)
                            {
                                if (m_MonitoringNodes[16] > 0 || m_MonitoringNodes[17] > 0)
                                {
                                    m_CSBase.Can29Answer(7, 178, 96, 153, 0,
                                                        (byte)0, brightness);
                                }
                            }
                            m_DisplayBrightness = brightness;
                            if (CmdClass == 25)
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ErrorCode, DevAddr, m_DisplayBrightness);
                            return true;
                        }
                        else if (CmdClass == 24)
                        {
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, ErrorCode, DevAddr, m_DisplayBrightness);
                            return true;
                        }
                        break;
                    // Setting the shutter fails with error 20 while lock bit 0x100 is held, or
                    // with error 39 unless the mode's low nibble is 4. The reply always carries
                    // the shutter state in effect afterwards.
                    case 112:
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            if (((m_LockMask & 256) != 0))
                                ErrorCode = ERR_DEVICE_LOCKED;
                            else if ((OperationMode & 0xF) == 4)
                                ExtShutterState = dataBytes[1];
                            else
                                ErrorCode = ERR_WRONG_MODE;
                            if (CmdClass == 25)
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ErrorCode, DevAddr, m_ExtShutterState);
                            return true;
                        }
                        else if (CmdClass == 24)
                        {
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, ErrorCode, DevAddr, m_ExtShutterState);
                            return true;
                        }
                        break;
                    // Same as sub 112, but requires lock bit 0x100 to be held (error 35
                    // otherwise).
                    case 240:
                        if (CmdClass == 27 || CmdClass == 25)
                        {
                            if (((m_LockMask & 256) == 0))
                                ErrorCode = ERR_DEVICE_NOT_LOCKED;
                            else if ((OperationMode & 0xF) == 4)
                                ExtShutterState = dataBytes[1];
                            else
                                ErrorCode = ERR_WRONG_MODE;
                            if (CmdClass == 25)
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, ErrorCode, DevAddr, m_ExtShutterState);
                            return true;
                        }
                        break;
                }
            }
            return false;
        }

        #endregion

        /// <summary>
        /// Assigning the current value does nothing. A new value is announced before it is stored.
        /// When the low nibble crosses into or out of 4, the shutter is forced to 1, so watched
        /// nodes see the mode event first and then any shutter event.
        /// </summary>
        protected byte OperationMode
        {
            set
            {
                if (value != m_OperationMode)
                {
                    // Nodes 16 and 17 receive operation mode, shutter, trigger, brightness and
                    // status events.
                    if (m_MonitoringNodes[16] > 0 || m_MonitoringNodes[17] > 0)
                    {
                        m_CSBase.Can29Answer(7, 178, 64,
                                             153, 0, (byte)0, value);
                    }
                    // Only the low nibble matters here. Example: 0x14 to 0x24 keeps the shutter
                    // state, while 0x14 to 0x21 resets it to 1.
                    if (((value & 0xF) == 4 && (m_OperationMode & 0x0F) != 4) ||
                        ((value & 0xF) != 4 && (m_OperationMode & 0x0F) == 4))
                    {
                        ExtShutterState = 1;
                    }
                    m_OperationMode = value;
                }
            }
            get
            {
                return m_OperationMode;
            }
        }

        /// <summary>
        /// Like OperationMode: equal values are ignored, and a change is announced to watched nodes
        /// before it is stored.
        /// </summary>
        protected byte ExtShutterState
        {
            set
            {
                if (value != m_ExtShutterState)
                {
                    if (m_MonitoringNodes[16] > 0 || m_MonitoringNodes[17] > 0)
                    {
                        m_CSBase.Can29Answer(7, 178, 112,
                                             153, 0, (byte)0, value);
                    }
                    m_ExtShutterState = value;
                }
            }
            get
            {
                return m_ExtShutterState;
            }
        }

        /// <summary>
        /// Rebuilds the status from baseState on every call, so releasing a lock drops its status
        /// bit. Mapping of lock bit to status bit: 1 to 512, 2 to 4096, 4 to 32768, 8 to 262144,
        /// 0x100 to 128 and 0x200 to 64. Example: base 1 with locks 0x0201 gives 1|512|64 = 577.
        /// </summary>
        public void UpdateStatus(uint baseState)
        {
            uint oldState = m_status;

            m_status = baseState;
            if ((m_LockMask & 1) > 0)
                m_status |= 512u;
            if ((m_LockMask & 2) > 0)
                m_status |= 4096u;
            if ((m_LockMask & 4) > 0)
                m_status |= 32768u;
            if ((m_LockMask & 8) > 0)
                m_status |= 262144u;
            if ((m_LockMask & 0x100) > 0)
                m_status |= 128u;
            if ((m_LockMask & 0x200) > 0)
                m_status |= 64u;

            // The status event is sent only when the value changes, and it uses command number 176
            // rather than 178.
            if (oldState != m_status)
            {
                if (m_MonitoringNodes[16] > 0 || m_MonitoringNodes[17] > 0)
                {
                    m_CSBase.Can29Answer(7, 176, 
                                         65, 153, 0, (byte)0, m_status);
                }
            }
        }


        /// <summary>
        /// One trigger buffer slot holding four LED settings. m_Number is the slot index that the
        /// entry includes in its own events.
        /// </summary>
        private class TriggerBufferEntry
        {
            public struct LEDTriggerSettings
            {
                public Int16 brightness;
                public UInt32 duration;
            }

            private MTBSimDeviceAquariusCommands m_parent;
            private byte m_Number;

            private LEDTriggerSettings[] m_LED;

            public TriggerBufferEntry(MTBSimDeviceAquariusCommands parent, byte number)
            {
                m_parent = parent;
                m_Number = number;
                m_LED = new LEDTriggerSettings[4];
                Clear();
            }

            /// <summary>
            /// Encodes the four brightness and duration pairs in order through
            /// MTBTool.ConvertCan29Data and builds a new array on each call.
            /// </summary>
            public byte[] Get()
            {
                return MTBTool.ConvertCan29Data(m_LED[0].brightness, m_LED[0].duration,
                                          m_LED[1].brightness, m_LED[1].duration,
                                          m_LED[2].brightness, m_LED[2].duration,
                                          m_LED[3].brightness, m_LED[3].duration);
            }

            /// <summary>
            /// Decodes LED k from a short at offset 6k and a 4-byte unsigned value at offset 6k+2,
            /// so data must hold at least 24 bytes. Any event it sends carries the slot number and
            /// the re-encoded settings.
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

                    if (m_parent.m_MonitoringNodes[16] > 0 || m_parent.m_MonitoringNodes[17] > 0)
                    {
                        m_parent.m_CSBase.Can29Answer(7, 178, 87,
                                             153, 0, (byte) 0, m_Number, Get());
                    }
                }
            }

            /// <summary>
            /// Sets every LED to brightness -1 and duration 0. Because this goes through Set,
            /// clearing also sends an event while nodes 16 or 17 are watched.
            /// </summary>
            public void Clear()
            {
                byte[] newData = MTBTool.ConvertCan29Data((Int16) (-1), (UInt32) 0, (Int16) (-1), (UInt32) 0,
                                                      (Int16) (-1), (UInt32) 0, (Int16) (-1), (UInt32) 0);
                this.Set(newData);
            }
        };
    }
}
