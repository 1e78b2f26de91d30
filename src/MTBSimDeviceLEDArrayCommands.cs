/*
 * Simulates the command set of an LED array module under command number 180, keeping its operation
 * mode, lock mask, two 32-bit status words, a trigger input value, per-node subscription counts
 * and a 16-slot trigger buffer. ProcessCommand picks a branch by sub number and command class,
 * echoes the request's first byte as a sequence number, and returns false for anything it does not
 * handle. InitiateData requests are applied silently, while RespAndComReports requests also get a
 * ServiceAnswer. State changes are reported as CyclicStatusInformation messages with 153 in the
 * procID position, but only while node 16 or 17 holds a subscription. The lock mask gates mode
 * changes and feeds bit 6 of both status words through UpdateStatus.
 */
using System;
using System.Timers;
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.Simulation
{
    public class MTBSimDeviceLEDArrayCommands : IMTBSimCan29Component
    {
        /// <summary>
        /// Sink for every answer and event, including those sent from trigger buffer slots.
        /// </summary>
        protected MTBSimBaseCan29 m_CSBase;
        protected byte m_CanID;
        /// <summary>
        /// Subscription count per CAN node id, 0 to 254; events are sent only while node 16 or 17
        /// is subscribed.
        /// </summary>
        public byte[] m_MonitoringNodes;
        /// <summary>
        /// Bits are set by sub 66 and cleared by sub 67; bit 0x0200 gates the mode commands, and
        /// together with bit 0x01 it is mirrored into the status words.
        /// </summary>
        public UInt16 m_LockMask;
        /// <summary>
        /// Starts at 1; the OperationMode property sends the change event, while a direct write to
        /// this public field does not.
        /// </summary>
        public byte m_OperationMode;
        /// <summary>
        /// Starts at 0x00010081 and is answered by sub 65 for any non-zero sequence number;
        /// UpdateStatus changes only bit 6.
        /// </summary>
        private uint m_LEDArrayStatus;
        /// <summary>
        /// Starts at 0x00002081 and is answered by sub 65 for sequence number 0.
        /// </summary>
        private uint m_ModuleStatus;
        /// <summary>
        /// Last value written by sub 80; an event goes out only when a different value arrives.
        /// </summary>
        private byte m_TriggerSignalSignIn;

        /// <summary>
        /// One slot of the trigger buffer, packed on the bus as 7 bytes: sub-pattern number,
        /// brightness as a short and duration as a 32-bit value.
        /// </summary>
        private class TriggerBufferEntry
        {
            private MTBSimDeviceLEDArrayCommands m_parent;
            /// <summary>
            /// Slot index, sent with each change event so the receiver can tell which slot changed.
            /// </summary>
            private byte m_Number;

            public struct LEDTriggerSetting
            {
                public byte subPatternNumber;
                public Int16 brightness;
                public UInt32 duration;
            }

            private LEDTriggerSetting m_LED;

            public TriggerBufferEntry(MTBSimDeviceLEDArrayCommands parent, byte number)
            {
                m_parent = parent;
                m_Number = number;

                Clear();
            }

            /// <summary>
            /// Packs the slot through ConvertCan29Data; the offsets 0, 1 and 3 that Set reads must
            /// match this order.
            /// </summary>
            public byte[] Get()
            {
                return ZENLELIO.MTB.MicControl.MTBTool.ConvertCan29Data(m_LED.subPatternNumber, m_LED.brightness, m_LED.duration);
            }

            public void Set(byte[] data)
            {
                // --- Case: Different Value as before
                if (data != this.Get())
                {
                    // Layout read here: byte 0 sub-pattern, short from byte 1, ULong from byte 3.
                    m_LED.subPatternNumber = data[0];
                    m_LED.brightness = ZENLELIO.MTB.MicControl.MTBTool.ConvertCan29Short(data, 1);
                    m_LED.duration = ZENLELIO.MTB.MicControl.MTBTool.ConvertCan29ULong(data, 3);

                    // Sends CmdNr 180, sub 87 with the slot index and its freshly packed bytes,
                    // the same layout as the sub 87 answer.
                    if (m_parent.m_MonitoringNodes[16] > 0 || m_parent.m_MonitoringNodes[17] > 0)
                    {
                        m_parent.m_CSBase.Can29Answer(MTBCAN29Priorities.CyclicStatusInformation,
                                                  180, 87, 153, 0,
                                                  (byte)0, m_Number, this.Get());
                    }
                }
            }
            /// <summary>
            /// Resets to sub-pattern 255, brightness 0 and duration 0 by going through Set, so a
            /// subscribed node 16 or 17 is told about the reset.
            /// </summary>
            public void Clear()
            {
                byte[] data = ZENLELIO.MTB.MicControl.MTBTool.ConvertCan29Data((byte)255, (short)(0), (UInt32)0);
                this.Set(data);
            }
        }

        /// <summary>
        /// Sixteen slots, indexed by byte 1 of sub 87 requests.
        /// </summary>
        private TriggerBufferEntry[] m_TriggerBuffer;
        /// <summary>
        /// Set to any byte by sub 86 and reset to 0 by sub 85; it is not checked against the 16
        /// slots.
        /// </summary>
        private byte m_TriggerBufferPointer;

        /// <summary>
        /// Returned when sub 66 asks for a bit already held, or when sub 64 runs while 0x0200 is
        /// set.
        /// </summary>
        protected const short ERR_DEVICE_LOCKED = 20;
        /// <summary>
        /// Returned by sub 192 when 0x0200 is not set.
        /// </summary>
        protected const short ERR_DEVICE_NOT_LOCKED = 35;
        protected const short ERR_WRONG_MODE = 39;

        public MTBSimDeviceLEDArrayCommands(MTBSimBaseCan29 CSBase)
        {
            m_CSBase = CSBase;
            m_CanID = 0;
            // One count for every node id a byte can hold, indexed directly by byte 1 of sub 68
            // and sub 69.
            m_MonitoringNodes = new byte[256];
            for (int i = 0; i < m_MonitoringNodes.Length; i++)
            {
                m_MonitoringNodes[i] = 0;
            }
            m_OperationMode = 1;

            m_LockMask = 0x0000;

            m_LEDArrayStatus = 0x00010081;
            m_ModuleStatus = 0x00002081;
            m_TriggerSignalSignIn = 0;

            // Built after m_MonitoringNodes, because each slot's constructor calls Clear, which
            // reads the subscription counts; all counts are 0 at this point, so no events go out
            // during construction.
            m_TriggerBuffer = new TriggerBufferEntry[16];
            for (int i = 0; i < m_TriggerBuffer.Length; i++)
            {
                m_TriggerBuffer[i] = new TriggerBufferEntry(this, (byte)i);
            }
            m_TriggerBufferPointer = 0;
        }

        public virtual void LocksChanged(object locks)
        {

        }

        public virtual void Dispose()
        {

        }

        public virtual void InitFromXML(System.Xml.XmlNode node)
        {
        }
        public virtual void StartSimulation()
        {
        }

        /// <summary>
        /// dataBytes[0] is the sequence number in every branch; empty or null data is refused
        /// before any branch runs.
        /// </summary>
        public virtual bool ProcessCommand(short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID, byte[] dataBytes)
        {
            if (dataBytes == null || dataBytes.Length == 0)
                return false;

            byte seqNr = dataBytes[0];
            short errorCode = 0;
            // --- CmdNr=180
            if (CmdNr == 180)
            {
                switch (cmdSubNr)
                {
                    // --- CmdNr=180 CmdSubNr=64
                    case 64:
                        if (CmdClass == (short)MTBCAN29CommandClasses.InitiateData ||
                            CmdClass == (short)MTBCAN29CommandClasses.RespAndComReports)
                        {
                            // While 0x0200 is locked the mode is kept and error 20 is returned;
                            // the answer then echoes the mode actually held.
                            if ((m_LockMask & 0x0200) > 0)
                            {
                                errorCode = ERR_DEVICE_LOCKED;
                            }
                            else
                            {
                                // Goes through the property, so a changed mode is reported to
                                // subscribers.
                                this.OperationMode = (byte)dataBytes[1];
                            }

                            if (CmdClass == (short)MTBCAN29CommandClasses.RespAndComReports)
                            {
                                m_CSBase.Can29Answer(MTBCAN29Priorities.ServiceAnswer,
                                                          CmdNr, cmdSubNr, procID, errorCode,
                                                          seqNr, this.OperationMode);
                            }
                            return true;
                        }
                        else if (CmdClass == (short)MTBCAN29CommandClasses.QueryData)
                        {
                            m_CSBase.Can29Answer(MTBCAN29Priorities.Answer,
                                                          CmdNr, cmdSubNr, procID, errorCode,
                                                          seqNr, this.OperationMode);
                            return true;
                        }
                        break;
                    // --- CmdNr=180 CmdSubNr=192
                    case 192:
                        if (CmdClass == (short)MTBCAN29CommandClasses.InitiateData ||
                            CmdClass == (short)MTBCAN29CommandClasses.RespAndComReports)
                        {
                            // The reverse of sub 64: the mode changes only while 0x0200 is locked,
                            // and error 35 is returned otherwise.
                            if ((m_LockMask & 0x0200) == 0)
                            {
                                errorCode = ERR_DEVICE_NOT_LOCKED;
                            }
                            else
                            {
                                OperationMode = (byte)dataBytes[1];
                            }

                            if (CmdClass == (short)MTBCAN29CommandClasses.RespAndComReports)
                            {
                                m_CSBase.Can29Answer(MTBCAN29Priorities.ServiceAnswer,
                                                          CmdNr, cmdSubNr, procID, errorCode,
                                                          seqNr, this.OperationMode);
                            }
                            return true;
                        }
                        break;
                    // --- CmdNr=180 CmdSubNr=65
                    case 65:
                        if (CmdClass == (short)MTBCAN29CommandClasses.QueryData)
                        {
                            // Sequence number 0 selects the module status and any other value the
                            // LED array status; for example, 1 gives 0x00010081 before any lock is
                            // taken.
                            if (seqNr == 0)
                            {
                                m_CSBase.Can29Answer(MTBCAN29Priorities.Answer,
                                                          CmdNr, cmdSubNr, procID, errorCode,
                                                          seqNr, m_ModuleStatus);
                            }
                            else
                            {
                                m_CSBase.Can29Answer(MTBCAN29Priorities.Answer,
                                                          CmdNr, cmdSubNr, procID, errorCode,
                                                          seqNr, m_LEDArrayStatus);
                            }
                            return true;
                        }
                        break;
                    // --- CmdNr=180 CmdSubNr=66
                    case 66: // Lock
                        if (CmdClass == (short)MTBCAN29CommandClasses.InitiateData ||
                             CmdClass == (short)MTBCAN29CommandClasses.RespAndComReports)
                        {
                            // --- Check LockMask
                            UInt16 lock_mask = ZENLELIO.MTB.MicControl.MTBTool.ConvertCan29UShort(dataBytes, 1);
                            // Any overlap with bits already held refuses the whole request.
                            // Example: with mask 0x0001, a request for 0x0201 gives error 20 and
                            // no change, while a request for 0x0200 yields 0x0201.
                            if ((lock_mask & m_LockMask) > 0)
                            {
                                errorCode = ERR_DEVICE_LOCKED;
                            }
                            else
                            {
                                m_LockMask |= lock_mask;
                                // Recomputes the status words so bit 6 follows the new mask and
                                // subscribers hear of the change.
                                UpdateStatus();
                            }

                            if (CmdClass == (short)MTBCAN29CommandClasses.RespAndComReports)
                            {
                                // The answer echoes the requested bits, not the resulting mask.
                                m_CSBase.Can29Answer(MTBCAN29Priorities.ServiceAnswer,
                                                          CmdNr, cmdSubNr, procID, errorCode,
                                                          seqNr, lock_mask);
                            }

                            return true;
                        }
                        else if (CmdClass == (short)MTBCAN29CommandClasses.QueryData)
                        {
                            m_CSBase.Can29Answer(MTBCAN29Priorities.Answer, CmdNr, cmdSubNr, procID, errorCode,
                                                     seqNr, m_LockMask);
                        }
                        break;
                     // --- CmdNr=180 CmdSubNr=67
                    case 67: // Unlock
                        if (CmdClass == (short)MTBCAN29CommandClasses.InitiateData ||
                             CmdClass == (short)MTBCAN29CommandClasses.RespAndComReports)
                        {
                            // --- Check LockMask
                            UInt16 unlock_mask = ZENLELIO.MTB.MicControl.MTBTool.ConvertCan29UShort(dataBytes, 1);
                            // Clears the given bits with no check; bits not held are ignored, so
                            // unlock never returns an error. Example: mask 0x0201 unlocked with
                            // 0x0001 leaves 0x0200.
                            m_LockMask &= (UInt16)~unlock_mask;
                            UpdateStatus();

                            if (CmdClass == (short)MTBCAN29CommandClasses.RespAndComReports)
                            {
                                m_CSBase.Can29Answer(MTBCAN29Priorities.ServiceAnswer,
                                                          CmdNr, cmdSubNr, procID, errorCode,
                                                          seqNr, unlock_mask);
                            }
                            return true;
                        }
                        break;
                    // --- CmdNr=180 CmdSubNr=68
                    case 68:
                        if (CmdClass == (short)MTBCAN29CommandClasses.InitiateData ||
                            CmdClass == (short)MTBCAN29CommandClasses.RespAndComReports)
                        {
                            byte canID = (byte)dataBytes[1];
                            // Counts stop at 254, so further subscriptions for that node are
                            // ignored but still acknowledged.
                            if (m_MonitoringNodes[canID] < 254)
                            {
                                m_MonitoringNodes[canID]++;
                            }

                            if (CmdClass == (short)MTBCAN29CommandClasses.RespAndComReports)
                            {
                                m_CSBase.Can29Answer(MTBCAN29Priorities.ServiceAnswer,
                                                          CmdNr, cmdSubNr, procID, errorCode,
                                                          seqNr, canID);
                            }
                            return true;
                        }
                        else if (CmdClass == 21)
                        {
                            // Class 21 lists the subscribed node ids.
                            int numberOfSubscribers = 0;
                            foreach (byte subscriptionCount in m_MonitoringNodes)
                            {
                                if (subscriptionCount > 0)
                                {
                                    numberOfSubscribers++;
                                }
                            }

                            if (numberOfSubscribers == 0)
                            {
                                // wenn keine Subscriber vorhanden sind -> canID=0
                                m_CSBase.Can29Answer(MTBCAN29Priorities.ServiceAnswer,
                                                          CmdNr, cmdSubNr, procID, errorCode,
                                                          seqNr, (byte)0);
                            }
                            else
                            {
                                // Ids go out in ascending order, and the count runs down so that
                                // only the last id is sent as a ServiceAnswer and the earlier ones
                                // as DeviceDependentAnswer. Example: with nodes 16 and 17
                                // subscribed, 16 goes as DeviceDependentAnswer, then 17 as
                                // ServiceAnswer.
                                for (byte i = 0; i < 255; i++)
                                {
                                    if (m_MonitoringNodes[i] > 0)
                                    {
                                        m_CSBase.Can29Answer(numberOfSubscribers > 1 ? MTBCAN29Priorities.DeviceDependentAnswer : MTBCAN29Priorities.ServiceAnswer,
                                                                  CmdNr, cmdSubNr, procID, errorCode,
                                                                  seqNr, i);
                                        numberOfSubscribers--;
                                    }
                                }// for cnt
                            }// numberOfSubscribers > 0
                        }
                        break;
                    // --- CmdNr=180 CmdSubNr=69
                    case 69:
                        if (CmdClass == (short)MTBCAN29CommandClasses.InitiateData ||
                            CmdClass == (short)MTBCAN29CommandClasses.RespAndComReports)
                        {
                            byte canID = (byte)dataBytes[1];
                            // Never goes below 0, so an extra unsubscribe is acknowledged without
                            // effect.
                            if (m_MonitoringNodes[canID] > 0)
                            {
                                m_MonitoringNodes[canID]--;
                            }

                            if (CmdClass == (short)MTBCAN29CommandClasses.RespAndComReports)
                            {
                                m_CSBase.Can29Answer(MTBCAN29Priorities.ServiceAnswer,
                                                          CmdNr, cmdSubNr, procID, errorCode,
                                                          seqNr, canID);
                            }
                            return true;
                        }
                        break;
                    // --- CmdNr=180 CmdSubNr=80
                    case 80:
                        if (CmdClass == (short)MTBCAN29CommandClasses.InitiateData ||
                            CmdClass == (short)MTBCAN29CommandClasses.RespAndComReports)
                        {
                            byte triggerIn = (byte)dataBytes[1];
                            // The event carries the new value and is sent before the field is
                            // updated; an unchanged value sends nothing.
                            if (triggerIn != m_TriggerSignalSignIn)
                            {
                                if (m_MonitoringNodes[16] > 0 ||
                                    m_MonitoringNodes[17] > 0)
                                {
                                    m_CSBase.Can29Answer(MTBCAN29Priorities.CyclicStatusInformation,
                                        CmdNr, cmdSubNr, 153, 0,
                                        seqNr, triggerIn);
                                }
                                m_TriggerSignalSignIn = triggerIn;
                            }

                            if (CmdClass == (short)MTBCAN29CommandClasses.RespAndComReports)
                            {
                                m_CSBase.Can29Answer(MTBCAN29Priorities.ServiceAnswer,
                                                          CmdNr, cmdSubNr, procID, errorCode,
                                                          seqNr, this.m_TriggerSignalSignIn);
                            }
                            return true;
                        }
                        else if (CmdClass == (short)MTBCAN29CommandClasses.QueryData)
                        {
                            m_CSBase.Can29Answer(MTBCAN29Priorities.Answer,
                                                      CmdNr, cmdSubNr, procID, errorCode,
                                                      seqNr, m_TriggerSignalSignIn);
                            return true;
                        }
                        break;
                    // --- CmdNr=180 CmdSubNr=85
                    case 85:
                        if (CmdClass == (short)MTBCAN29CommandClasses.InitiateData ||
                            CmdClass == (short)MTBCAN29CommandClasses.RespAndComReports)
                        {
                            // Each Clear may send its own slot event, so a subscriber can receive
                            // up to 16 messages before the acknowledgement.
                            foreach (TriggerBufferEntry entry in m_TriggerBuffer)
                            {
                                entry.Clear();
                            }
                            m_TriggerBufferPointer = 0;

                            if (CmdClass == (short)MTBCAN29CommandClasses.RespAndComReports)
                            {
                                m_CSBase.Can29Answer(MTBCAN29Priorities.ServiceAnswer,
                                                          CmdNr, cmdSubNr, procID, errorCode,
                                                          seqNr);
                            }
                            return true;
                        }
                        break;
                    // --- CmdNr=180 CmdSubNr=86
                    case 86:
                        if (CmdClass == (short)MTBCAN29CommandClasses.InitiateData ||
                            CmdClass == (short)MTBCAN29CommandClasses.RespAndComReports)
                        {
                            // Any byte is accepted and is not checked against the 16 slots.
                            m_TriggerBufferPointer = (byte)dataBytes[1];

                            if (CmdClass == (short)MTBCAN29CommandClasses.RespAndComReports)
                            {
                                m_CSBase.Can29Answer(MTBCAN29Priorities.ServiceAnswer,
                                                          CmdNr, cmdSubNr, procID, errorCode,
                                                          seqNr, m_TriggerBufferPointer);
                            }
                            return true;
                        }
                        else if (CmdClass == (short)MTBCAN29CommandClasses.QueryData)
                        {
                            m_CSBase.Can29Answer(MTBCAN29Priorities.Answer,
                                                      CmdNr, cmdSubNr, procID, errorCode,
                                                      seqNr, m_TriggerBufferPointer);
                            return true;
                        }
                        break;
                    // --- CmdNr=180 CmdSubNr=87
                    case 87:
                        if (CmdClass == (short)MTBCAN29CommandClasses.InitiateData ||
                            CmdClass == (short)MTBCAN29CommandClasses.RespAndComReports)
                        {
                            byte[] data = new byte[7];
                            // Needs 9 bytes: sequence number, slot index and the 7-byte record.
                            // Shorter requests, and indexes of 16 or more, break out and return
                            // false without any answer.
                            if (dataBytes.Length < 2 + data.Length)
                                break;
                            byte index = (byte)dataBytes[1];
                            if (index >= m_TriggerBuffer.Length)
                                break;
                            Array.Copy(dataBytes, 2, data, 0, data.Length);
                            // Set sends the slot event before this acknowledgement, which echoes
                            // the slot as packed again by Get.
                            m_TriggerBuffer[index].Set(data);

                            if (CmdClass == (short)MTBCAN29CommandClasses.RespAndComReports)
                            {
                                m_CSBase.Can29Answer(MTBCAN29Priorities.ServiceAnswer,
                                                          CmdNr, cmdSubNr, procID, errorCode,
                                                          seqNr, index, m_TriggerBuffer[index].Get());
                            }
                            return true;
                        }
                        else if (CmdClass == (short)MTBCAN29CommandClasses.QueryData)
                        {
                            // A query needs only the sequence number and the slot index.
                            if (dataBytes.Length < 2)
                                break;
                            byte index = (byte)dataBytes[1];
                            if (index >= m_TriggerBuffer.Length)
                                break;
                            m_CSBase.Can29Answer(MTBCAN29Priorities.Answer,
                                                      CmdNr, cmdSubNr, procID, errorCode,
                                                      seqNr, index, m_TriggerBuffer[index].Get());
                            return true;
                        }
                        break;
                }
            }

            return false;

        }

        /// <summary>
        /// Setting to a new value notifies subscribers 16 and 17 with CmdNr 180, sub 64, before
        /// storing it.
        /// </summary>
        protected byte OperationMode
        {
            get
            {
                return m_OperationMode;
            }
            set
            {
                // Equal values are ignored, so rewriting the current mode sends no event.
                if (value != m_OperationMode)
                {
                    if (m_MonitoringNodes[16] > 0 ||
                        m_MonitoringNodes[17] > 0)
                    {
                        m_CSBase.Can29Answer(MTBCAN29Priorities.CyclicStatusInformation,
                            180, 
                            64, 
                            153, 0,
                            (byte)0, value);
                    }
                    m_OperationMode = value;
                }
            }
        }

        

        /// <summary>
        /// Mirrors lock bits into bit 6 of the status words: mask bit 0x01 for the LED array,
        /// 0x0200 for the module; only changed words are sent, with index 0 for module and 1 for
        /// the array, to subscribers 16 or 17.
        /// </summary>
        public void UpdateStatus()
        {
            // The old values are kept so that an event is sent only for a word that actually
            // changed.
            uint oldm_LEDArrayStatus = m_LEDArrayStatus;
            uint oldm_ModuleStatus = m_ModuleStatus;
            
            // Example: mask 0x0201 turns the LED array status 0x00010081 into 0x000100C1 and the
            // module status 0x00002081 into 0x000020C1; clearing ANDs with the complement of 0x40.
            if ((m_LockMask & 0x01) > 0)
            {
                m_LEDArrayStatus |= 0x00000040; // --- Status.Bit6 -> Locked
            }
            else
            {
                m_LEDArrayStatus &= 0xFFFFFFBF; // --- delete Status.Bit6 -> Unlocked
            }
            
            if ((m_LockMask & 0x0200) > 0)
            {
                m_ModuleStatus |= 0x00000040; // --- Status.Bit6 -> Locked
            }
            else
            {
                m_ModuleStatus &= 0xFFFFFFBF; // --- delete Status.Bit6 -> Unlocked
            }


            if (oldm_ModuleStatus != m_ModuleStatus)
            {
                if (m_MonitoringNodes[16] > 0 ||
                    m_MonitoringNodes[17] > 0)
                {
                    // Sent with CmdNr 176, not the 180 used by commands, although the sub number
                    // 65 matches the status query.
                    m_CSBase.Can29Answer(MTBCAN29Priorities.CyclicStatusInformation,
                        176, 
                        65,
                        153, 0,
                        (byte)0, m_ModuleStatus);
                }
            }

            if (oldm_LEDArrayStatus != m_LEDArrayStatus)
            {
                if (m_MonitoringNodes[16] > 0 ||
                    m_MonitoringNodes[17] > 0)
                {
                    m_CSBase.Can29Answer(MTBCAN29Priorities.CyclicStatusInformation,
                        176, 
                        65,
                        153, 0,
                        (byte)1, m_LEDArrayStatus);
                }
            }
        }
    }

}
