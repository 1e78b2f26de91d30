/*
 * Simulates a device's descriptor tree on the CAN29 bus and answers requests about it.
 * MTBSimCan29Descriptor holds one node: entries 1 to 6 are built from the constructor's fixed
 * values, further entries follow, each is keyed by entry number, and children are keyed by their
 * DESCR_ID. MTBSimCan29DescriptorEntry converts each value to the CLR type of its format when it
 * is created. MTBSimCan29DescriptorCommands takes command 21 requests, looks up a node through the
 * root's indexer, and sends every reply and change event through the base device's Can29Answer.
 * Written values replace an entry's data in place, so later reads see them.
 */
using System;
using System.Collections.Generic;
using ZENLELIO.MTB.MicControl;
using System.Xml;

namespace ZENLELIO.MTB.Simulation
{
    public class MTBSimCan29Descriptor
    {
        /// <summary>
        /// Keyed by the one-byte entry number, so the command handler can look up the number given
        /// in a request directly; SortedList keeps the entries in ascending order.
        /// </summary>
        private readonly SortedList<byte, MTBSimCan29DescriptorEntry> m_entries;
        /// <summary>
        /// Direct children only, keyed by their DESCR_ID; deeper nodes belong to their own parents
        /// and cannot be reached through this node's indexer.
        /// </summary>
        private readonly SortedList<ushort, MTBSimCan29Descriptor> m_subDescriptors;

        /// <summary>
        /// Numbers 1 to 6 are always taken by the fixed entries, so every node answers them;
        /// SortedList.Add throws ArgumentException if newEntries reuses one of them or repeats a
        /// number, and likewise for two children with the same DESCR_ID.
        /// </summary>
        public MTBSimCan29Descriptor(
            string DEV_NAME,
            UInt16 DESCR_ID,
            UInt16 DEV_TYPE,
            byte DEV_ID,
            UInt16 DESCR_PARENT,
            MTBSimCan29DescriptorEntry[] newEntries,
            MTBSimCan29Descriptor[] subDescriptors
            )
        {
            m_entries = new SortedList<byte, MTBSimCan29DescriptorEntry>();
            m_entries.Add(1, new MTBSimCan29DescriptorEntry(1, MTBSimCan29DescriptorEntryDataFormat.Text, DEV_NAME));
            m_entries.Add(2, new MTBSimCan29DescriptorEntry(2, MTBSimCan29DescriptorEntryDataFormat.UShort, DESCR_ID));
            m_entries.Add(3, new MTBSimCan29DescriptorEntry(3, MTBSimCan29DescriptorEntryDataFormat.UShort, DEV_TYPE));
            m_entries.Add(4, new MTBSimCan29DescriptorEntry(4, MTBSimCan29DescriptorEntryDataFormat.UByte, DEV_ID));
            // Entry 5 is computed from the length of the children array rather than passed in, and
            // is stored as one byte.
            m_entries.Add(5, new MTBSimCan29DescriptorEntry(5, MTBSimCan29DescriptorEntryDataFormat.UByte, (byte)subDescriptors.Length));
            m_entries.Add(6, new MTBSimCan29DescriptorEntry(6, MTBSimCan29DescriptorEntryDataFormat.UShort, DESCR_PARENT));

            foreach (MTBSimCan29DescriptorEntry entry in newEntries)
            {
                m_entries.Add(entry.entryNumber, entry);
            }

            m_subDescriptors = new SortedList<ushort, MTBSimCan29Descriptor>();
            foreach (MTBSimCan29Descriptor subDescriptor in subDescriptors)
            {
                // The key is read back from the child's own entry 2.
                m_subDescriptors.Add(subDescriptor.DESCR_ID, subDescriptor);
            }
        }

        /// <summary>
        /// Returns this descriptor when the id is its own, otherwise a direct child; an unknown id
        /// gives null.
        /// </summary>
        public MTBSimCan29Descriptor this[ushort index]
        {
            get
            {
                // The node's own id is checked first, so a child that shares this node's id is
                // hidden behind it.
                if (this.DESCR_ID == index)
                {
                    return this;
                }

                // Lookups go one level deep: a grandchild's id gives null here even when it exists
                // further down the tree.
                return m_subDescriptors.ContainsKey(index) ? m_subDescriptors[index] : null;
            }
        }

        /// <summary>
        /// The live list is returned, so entries changed by a write command are seen by every later
        /// reader.
        /// </summary>
        public SortedList<byte, MTBSimCan29DescriptorEntry> Entries
        {
            get
            {
                return m_entries;
            }
        }
        public SortedList<ushort, MTBSimCan29Descriptor> SubDescriptors
        {
            get
            {
                return m_subDescriptors;
            }
        }

        public string DEV_NAME
        {
            get
            {
                // Entry 1 is stored by the entry constructor as the result of
                // MTBTool.StringToByteArray, so it is read back from those bytes.
                return MTBTool.ConvertCan29String((byte[])m_entries[1].data, 0);
            }
        }
        public UInt16 DESCR_ID
        {
            get
            {
                // The cast unboxes exactly a UInt16, which is the type the UShort format gives
                // entry 2 at construction.
                return (UInt16)m_entries[2].data;
            }
        }
        public UInt16 DEV_Type
        {
            get
            {
                return (UInt16)m_entries[3].data;
            }
        }
        public byte DEV_ID
        {
            get
            {
                // Entry 4 holds a byte because the UByte format converts to byte, and the unboxing
                // cast needs that exact type.
                return (byte)m_entries[4].data;
            }
        }
        public byte DEV_SUBCOUNT
        {
            get
            {
                return (byte)m_entries[5].data;
            }
        }
        public UInt16 DEV_DESCR_PARENT
        {
            get
            {
                return (UInt16)m_entries[6].data;
            }
        }
    }

    /// <summary>
    /// Holds one numbered descriptor value with its format; the format decides the CLR type of data
    /// and is sent as a byte next to it in every answer.
    /// </summary>
    public class MTBSimCan29DescriptorEntry
    {
        public MTBSimCan29DescriptorEntry(byte entryNumber, MTBSimCan29DescriptorEntryDataFormat format, object data)
        {
            m_entryNumber = entryNumber;
            m_format = format;

            // Each case converts to the type its format names here: Long gives Int32, ULong
            // UInt32, Short Int16, and Text a byte array. Convert throws OverflowException or
            // FormatException for input that does not fit, and a format with no case leaves data
            // null.
            switch (format)
            {
                case MTBSimCan29DescriptorEntryDataFormat.Byte:
                    this.data = Convert.ToByte(data);
                    break;
                case MTBSimCan29DescriptorEntryDataFormat.Double:
                    this.data = Convert.ToDouble(data);
                    break;
                case MTBSimCan29DescriptorEntryDataFormat.Float:
                    this.data = Convert.ToSingle(data);
                    break;
                case MTBSimCan29DescriptorEntryDataFormat.Long:
                    this.data = Convert.ToInt32(data);
                    break;
                case MTBSimCan29DescriptorEntryDataFormat.Nothing:
                    this.data = null;
                    break;
                case MTBSimCan29DescriptorEntryDataFormat.Short:
                    this.data = Convert.ToInt16(data);
                    break;
                case MTBSimCan29DescriptorEntryDataFormat.Text:
                    this.data = MTBTool.StringToByteArray(Convert.ToString(data));
                    break;
                case MTBSimCan29DescriptorEntryDataFormat.UByte:
                    this.data = Convert.ToByte(data);
                    break;
                case MTBSimCan29DescriptorEntryDataFormat.ULong:
                    this.data = Convert.ToUInt32(data);
                    break;
                case MTBSimCan29DescriptorEntryDataFormat.UShort:
                    this.data = Convert.ToUInt16(data);
                    break;
            }
        }

        /// <summary>
        /// The form for 16-bit entry codes, as the main controller's entry-code enums give them; an
        /// entry number is one byte on the bus, so the code must lie below 256.
        /// </summary>
        public MTBSimCan29DescriptorEntry(UInt16 entryNumber, MTBSimCan29DescriptorEntryDataFormat format, object data)
            : this((byte)entryNumber, format, data)
        {
        }

        private readonly byte m_entryNumber;
        private readonly MTBSimCan29DescriptorEntryDataFormat m_format;

        public byte entryNumber
        {
            get
            {
                return m_entryNumber;
            }
        }
        public MTBSimCan29DescriptorEntryDataFormat format
        {
            get
            {
                return m_format;
            }
        }

        /// <summary>
        /// Settable so the write command can replace a value; the new value's type comes from the
        /// request's format byte, while format stays as it was built.
        /// </summary>
        public object data
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Handles the descriptor service of command number 21 for one descriptor tree, answering
    /// through the base device given at construction.
    /// </summary>
    public class MTBSimCan29DescriptorCommands : IMTBSimCan29Component
    {
        /// <summary>
        /// When set, change events after a write use this command number instead of the incoming
        /// one; null keeps the incoming one.
        /// </summary>
        public Nullable<short> CmdNrForChangedEvent { get; set; }

        /// <summary>
        /// Both event sub ids stay 0, so change events reuse the incoming sub number.
        /// </summary>
        public MTBSimCan29DescriptorCommands(MTBSimBaseCan29 CSBase, MTBSimCan29Descriptor descriptor)
        {
            CmdNrForChangedEvent = null;
            m_CSBase = CSBase;
            m_descriptor = descriptor;
        }
        /// <summary>
        /// Only the descriptor sub id is set, so it is used for change events from both write sub
        /// numbers.
        /// </summary>
        public MTBSimCan29DescriptorCommands(MTBSimBaseCan29 CSBase, MTBSimCan29Descriptor descriptor, byte SubIDForDecriptorChangedEvent)
        {
            CmdNrForChangedEvent = null;
            m_CSBase = CSBase;
            m_descriptor = descriptor;
            m_SubIDForDecriptorChangedEvent = SubIDForDecriptorChangedEvent;
        }
        /// <summary>
        /// With both set, a write with sub 5 reports under the parameter sub id and other writes
        /// under the descriptor sub id.
        /// </summary>
        public MTBSimCan29DescriptorCommands(MTBSimBaseCan29 CSBase, MTBSimCan29Descriptor descriptor, byte SubIDForDecriptorChangedEvent, byte SubIDForParameterChangedEvent)
        {
            CmdNrForChangedEvent = null;
            m_CSBase = CSBase;
            m_descriptor = descriptor;
            m_SubIDForDecriptorChangedEvent = SubIDForDecriptorChangedEvent;
            m_SubIDForParameterChangedEvent = SubIDForParameterChangedEvent;
        }

        public MTBSimCan29Descriptor Descriptor
        {
            get
            {
                return m_descriptor;
            }
        }

        public void Dispose()
        {

        }

        /// <summary>
        /// Dispatches on CmdNr, then the sub number, then the command class; any combination that
        /// matches no branch returns false, so the command counts as not handled. Requests carry
        /// the node id as a CAN29 ushort in bytes 0 and 1, with the entry number at byte 2 where
        /// one is needed.
        /// </summary>
        public bool ProcessCommand(short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID, byte[] data)
        {
            short errorCode = 0;

            if (CmdNr == 21)
            {
                if (cmdSubNr == 1)
                {
                    if (CmdClass == 21)
                    {
                        UInt16 count = 0;

                        // Stays 2 unless at least one entry is sent, so the closing count answer
                        // reports 2 with count 0 when the id or the entry number is unknown.
                        errorCode = 2;
                        UInt16 requestedUniqueID = MTBTool.ConvertCan29UShort(data, 0);
                        byte requestedEntryNumber = data[2];
                        // Byte 3 set to 1 also asks for the same entry from each direct child of
                        // the found node.
                        sbyte requestedSubModuleFlag = (sbyte)data[3];

                        // Find Descriptor with given UniqueID
                        MTBSimCan29Descriptor descriptor = m_descriptor[requestedUniqueID];
                        // Example: a root with two children, asked for entry 1 with flag 1, gives
                        // three entry answers, since entry 1 exists on every node, followed by a
                        // count answer of 3 with error 0.
                        if (descriptor != null)
                        {
                            // Send out all requested entries
                            MTBSimCan29DescriptorEntry answerEntry = descriptor.Entries.ContainsKey(requestedEntryNumber) ? descriptor.Entries[requestedEntryNumber] : null;
                            if (answerEntry != null)
                            {
                                m_CSBase.Can29Answer(MTBCAN29Priorities.DeviceDependentAnswer, CmdNr, cmdSubNr, procID, errorCode, 
                                                     descriptor.DESCR_ID,
                                                     descriptor.DEV_Type,
                                                     descriptor.DEV_ID,
                                                     answerEntry.entryNumber,
                                                     (byte)answerEntry.format,
                                                     answerEntry.data);
                                count++;
                                errorCode = 0;
                            }

                            // Submodules
                            if (requestedSubModuleFlag == 1)
                            {
                                // Children are visited in ascending DESCR_ID order, as kept by the
                                // SortedList.
                                foreach (MTBSimCan29Descriptor subDescriptor in descriptor.SubDescriptors.Values)
                                {
                                    answerEntry = subDescriptor.Entries.ContainsKey(requestedEntryNumber) ? subDescriptor.Entries[requestedEntryNumber] : null;
                                    if (answerEntry != null)
                                    {
                                        m_CSBase.Can29Answer(MTBCAN29Priorities.DeviceDependentAnswer, CmdNr, cmdSubNr, procID, errorCode,
                                                             subDescriptor.DESCR_ID,
                                                             subDescriptor.DEV_Type,
                                                             subDescriptor.DEV_ID,
                                                             answerEntry.entryNumber,
                                                             (byte)answerEntry.format,
                                                             answerEntry.data);
                                        count++;
                                        errorCode = 0;
                                    }
                                }
                            }
                        }

                        // Send out number of entries
                        m_CSBase.Can29Answer(MTBCAN29Priorities.ServiceAnswer, CmdNr, cmdSubNr, procID, errorCode, count);
                        return true;
                    }
                }
                else if (cmdSubNr == 3)
                {
                    if (CmdClass == 21)
                    {
                        UInt16 count = 0;
                        UInt16 requestedUniqueID = MTBTool.ConvertCan29UShort(data, 0);

                        // Lists the direct children of the given node; each answer carries the
                        // requested id as parent, then the child's id, type, device id and name,
                        // and a count answer closes the list.
                        foreach (MTBSimCan29Descriptor subDescriptor in m_descriptor[requestedUniqueID].SubDescriptors.Values)
                        {
                            m_CSBase.Can29Answer(MTBCAN29Priorities.DeviceDependentAnswer, CmdNr, cmdSubNr, procID, errorCode, 
                                                 requestedUniqueID, subDescriptor.DESCR_ID, subDescriptor.DEV_Type, subDescriptor.DEV_ID, subDescriptor.DEV_NAME);
                            count++;
                        }

                        m_CSBase.Can29Answer(MTBCAN29Priorities.ServiceAnswer, CmdNr, cmdSubNr, procID, errorCode, count);
                        return true;
                    }
                }
                else if ((cmdSubNr == 4) || (cmdSubNr == 6))
                {
                    if (CmdClass == (short)MTBCAN29CommandClasses.QueryData)
                    {
                        UInt16 requestedUniqueID = MTBTool.ConvertCan29UShort(data, 0);
                        byte requestedEntryNumber = data[2];

                        // Reads one entry; the reply carries the id, entry number, format byte and
                        // stored data at Answer priority.
                        MTBSimCan29Descriptor descriptor = m_descriptor[requestedUniqueID];
                        if (descriptor != null)
                        {
                            MTBSimCan29DescriptorEntry entry = descriptor.Entries.ContainsKey(requestedEntryNumber) ? descriptor.Entries[requestedEntryNumber] : null;
                            if (entry != null)
                            {
                                m_CSBase.Can29Answer(MTBCAN29Priorities.Answer, CmdNr, cmdSubNr, procID, errorCode, requestedUniqueID, requestedEntryNumber, (byte)entry.format, entry.data);
                                return true;
                            }
                        }

                        // Reached with an unknown id or entry number; it answers format 0 with
                        // no data.
                        m_CSBase.Can29Answer(MTBCAN29Priorities.Answer, CmdNr, cmdSubNr, procID, errorCode, requestedUniqueID, requestedEntryNumber, (byte)0);
                        return true;
                    }
                }
                else if ((cmdSubNr == 16) || (cmdSubNr == 5))
                {
                    if (CmdClass == (short)MTBCAN29CommandClasses.RespAndComReports)
                    {
                        // Request layout: id in bytes 0 and 1, entry number at byte 2, format at
                        // byte 3 and the value from byte 4 on, decoded by the format the request
                        // names rather than the entry's own.
                        UInt16 requestedUniqueID = MTBTool.ConvertCan29UShort(data, 0);
                        byte requestedEntryNumber = data[2];
                        MTBSimCan29DescriptorEntryDataFormat requestedEntryFormat = (MTBSimCan29DescriptorEntryDataFormat)data[3];
                        object value = null;
                        switch (requestedEntryFormat)
                        {
                            case MTBSimCan29DescriptorEntryDataFormat.Byte:
                                value = data[4];
                                break;
                            case MTBSimCan29DescriptorEntryDataFormat.Double:
                                value = MTBTool.ConvertCan29Double(data, 4);
                                break;
                            case MTBSimCan29DescriptorEntryDataFormat.Float:
                                value = MTBTool.ConvertCan29Float(data, 4);
                                break;
                            case MTBSimCan29DescriptorEntryDataFormat.Long:
                                value = MTBTool.ConvertCan29Long(data, 4);
                                break;
                            case MTBSimCan29DescriptorEntryDataFormat.Nothing:
                                value = null;
                                break;
                            case MTBSimCan29DescriptorEntryDataFormat.Short:
                                value = MTBTool.ConvertCan29Short(data, 4);
                                break;
                            case MTBSimCan29DescriptorEntryDataFormat.Text:
                                // The string is decoded and encoded again, so Text entries keep
                                // the byte-array form the entry constructor gives them.
                                value = MTBTool.StringToByteArray(MTBTool.ConvertCan29String(data, 4));
                                break;
                            case MTBSimCan29DescriptorEntryDataFormat.UByte:
                                value = data[4];
                                break;
                            case MTBSimCan29DescriptorEntryDataFormat.ULong:
                                value = MTBTool.ConvertCan29ULong(data, 4);
                                break;
                            case MTBSimCan29DescriptorEntryDataFormat.UShort:
                                value = MTBTool.ConvertCan29UShort(data, 4);
                                break;
                        }
                        
                        MTBSimCan29Descriptor descriptor = m_descriptor[requestedUniqueID];
                        if (descriptor != null)
                        {
                            MTBSimCan29DescriptorEntry entry = descriptor.Entries.ContainsKey(requestedEntryNumber) ? descriptor.Entries[requestedEntryNumber] : null;
                            if ((entry != null) && (entry.data != value))
                            {
                                // Only data changes; the entry's format stays as it was built.
                                entry.data = value;

                                // With both sub id fields 0 the incoming sub number is echoed; a
                                // non-zero descriptor sub id replaces it for sub 16, and for sub 5
                                // unless a parameter sub id is set. Example: built with 20 and 30,
                                // sub 5 sends 30 and sub 16 sends 20.
                                short subIDForEvent;
                                if (m_SubIDForParameterChangedEvent == 0)
                                {
                                    subIDForEvent = (m_SubIDForDecriptorChangedEvent == 0) ? cmdSubNr : m_SubIDForDecriptorChangedEvent;
                                }
                                else
                                {
                                    subIDForEvent = (cmdSubNr == 5) ? m_SubIDForParameterChangedEvent : ((m_SubIDForDecriptorChangedEvent == 0) ? cmdSubNr : m_SubIDForDecriptorChangedEvent);
                                }

                                // The change event goes out first at CyclicStatusInformation with
                                // error 0 and the stored format and data; the ServiceAnswer
                                // acknowledging the write follows it.
                                m_CSBase.Can29Answer(MTBCAN29Priorities.CyclicStatusInformation, (short)(this.CmdNrForChangedEvent == null ? CmdNr : this.CmdNrForChangedEvent), subIDForEvent, procID, (short)0, requestedUniqueID, requestedEntryNumber, (byte)entry.format, entry.data);

                                m_CSBase.Can29Answer(MTBCAN29Priorities.ServiceAnswer, CmdNr, cmdSubNr, procID, errorCode, (short)0);

                                return true;
                            }
                        }

                        // Reached for an unknown id or entry number: only a ServiceAnswer with no
                        // payload is sent, and the command still counts as handled.
                        m_CSBase.Can29Answer(MTBCAN29Priorities.ServiceAnswer, CmdNr, cmdSubNr, procID, errorCode);
                        return true;
                    }
                }
                else if (cmdSubNr == 31)
                {
                    if (CmdClass == (short)MTBCAN29CommandClasses.RespAndComReports)
                    {
                        // Sub 31 and sub 32 both send the request bytes back unchanged.
                        m_CSBase.Can29Answer(MTBCAN29Priorities.ServiceAnswer, CmdNr, cmdSubNr, procID, errorCode, data);
                    }
                    // Returns true for any class, so sub 31 is claimed even when no answer is
                    // sent.
                    return true;
                }
                else if (cmdSubNr == 32)
                {
                    if (CmdClass == (short)MTBCAN29CommandClasses.RespAndComReports)
                    {
                        m_CSBase.Can29Answer(MTBCAN29Priorities.ServiceAnswer, CmdNr, cmdSubNr, procID, errorCode, data);
                    }
                    return true;
                }
            }
            return false;
        }

        public void LocksChanged(object locks)
        {

        }
        public void StartSimulation()
        {

        }

        /// <summary>
        /// Reads nothing from the node; the tree comes only from the constructor.
        /// </summary>
        public void InitFromXML(XmlNode node)
        {

        }

        /// <summary>
        /// Every answer and event of this component goes through this base device's Can29Answer.
        /// </summary>
        protected MTBSimBaseCan29 m_CSBase;

        /// <summary>
        /// Root of the tree; ids in requests are looked up in it and in its direct children only.
        /// </summary>
        protected MTBSimCan29Descriptor m_descriptor;

        /// <summary>
        /// 0 means not set, and the write branch then falls back to the incoming sub number.
        /// </summary>
        private readonly byte m_SubIDForDecriptorChangedEvent = 0;
        private readonly byte m_SubIDForParameterChangedEvent = 0;
    }

}
