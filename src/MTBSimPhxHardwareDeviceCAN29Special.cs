/*
 * Simulates the main unit of a CAN29 microscope device: it answers command class/number/sub-number
 * requests, keeps simple device state, and manages lease-based lock masks.
 * MTBSimPhxMain.ProcessCommand dispatches each request by sub-number and command class, updates
 * its fields or the shared MTBSimBaseCan29, and replies through Can29Answer or Can29Send. Lock
 * requests go to MTBSimPhxLocking, which stores each granted mask as a PhxLockBits key in a sorted
 * list with an age counter. A one-second timer ages every entry, warns at nine ticks and releases
 * it at ten unless the lock is renewed. After each change, the combined mask is copied into the
 * base's Locks property.
 */
using System;
using System.Threading;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using ZENLELIO.MTB.MicControl;

#pragma warning disable 1591

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// Holds a 128-bit lock mask as four 32-bit words: hi/lo for device 0 and hi1/lo1 for any other
    /// device. It doubles as the sort key of the lease list, so CompareTo decides which requests
    /// count as the same lock.
    /// </summary>
    public struct PhxLockBits : IComparable
    {
        /// <summary>
        /// Bits 32..63 of the indexer; device 0 high word.
        /// </summary>
        public uint hi;
        /// <summary>
        /// Bits 0..31 of the indexer; device 0 low word.
        /// </summary>
        public uint lo;
        /// <summary>
        /// Bits 96..127 of the indexer; high word for a nonzero device.
        /// </summary>
        public uint hi1;
        /// <summary>
        /// Bits 64..95 of the indexer; low word for a nonzero device.
        /// </summary>
        public uint lo1;
        /// <summary>
        /// Device selector kept for the lease timer, which uses it to pick a half of the mask;
        /// CompareTo ignores it.
        /// </summary>
        public byte devID;

        /// <summary>
        /// Builds a full mask from all four words with devID 0, as the combined lock state held by
        /// MTBSimPhxLocking.
        /// </summary>
        public PhxLockBits(uint high, uint low, uint high1, uint low1)
        {
            hi = high;
            lo = low;
            hi1 = high1;
            lo1 = low1;
            devID = 0;
        }
        /// <summary>
        /// Builds a lease key: device 0 puts the mask into hi/lo and zeroes hi1/lo1, while any
        /// other ID puts it into hi1/lo1 and zeroes hi/lo. For example, (2, 0, 0x4) gives lo1 = 0x4
        /// with lo = 0.
        /// </summary>
        public PhxLockBits(byte DevID, uint high, uint low)
        {
            if (DevID == 0)
			{
				hi = high;
				lo = low;
                hi1 = 0;
                lo1 = 0;
			}
			else
			{
				hi = 0;
				lo = 0;
                hi1 = high;
                lo1 = low;
			}
            
            devID = DevID;
        }

        /// <summary>
        /// Read-only bit access over the 128 bits. Index 40 falls in the second band and reads bit
        /// 8 of hi. Any index of 128 or more returns false.
        /// </summary>
        public bool this[int index]
        {
            get
            {
                if (index < 32)
                    return ((lo >> index) & 1) == 1;
                else if (index < 64)
                    return ((hi >> (index - 32)) & 1) == 1;
                else if (index < 96)
                    return ((lo1 >> (index - 64)) & 1) == 1;
                else if (index < 128)
                    return ((hi1 >> (index - 96)) & 1) == 1;
                // Reached only for indexes of 128 and above.
                return false;
            }
        }

        /// <summary>
        /// Orders keys by hi1, then lo1, then hi, then lo, which puts the other device's half
        /// before the device 0 half. devID is not compared, so two keys with equal words are equal
        /// whatever their devID. Any object other than a PhxLockBits throws ArgumentException.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is PhxLockBits)
            {
                PhxLockBits o = (PhxLockBits)obj;
                // Each word comparison is unsigned, so 0x80000000 sorts above 0x7FFFFFFF.
                if (this.hi1.CompareTo(o.hi1) != 0)
                {
                    return this.hi1.CompareTo(o.hi1);
                }
                if (this.lo1.CompareTo(o.lo1) != 0)
                {
                    return this.lo1.CompareTo(o.lo1);
                }
                if (this.hi.CompareTo(o.hi) != 0)
                {
                    return this.hi.CompareTo(o.hi);
                }
                return this.lo.CompareTo(o.lo);
            }
            else
                throw new ArgumentException("object is not a lockBits");
        }
    }

    /// <summary>
    /// Grants, renews and releases lock masks for two device halves. Each granted mask is a key in
    /// a sorted list whose value counts elapsed timer ticks since the last grant or renewal.
    /// </summary>
    public class MTBSimPhxLocking
    {
        /// <summary>
        /// Union of all granted masks, split per device half. The overlap check in Lock reads it,
        /// and it is copied to m_CSBase.Locks after each change.
        /// </summary>
        protected PhxLockBits m_lockBits;
        /// <summary>
        /// Raw sorted list: keys are PhxLockBits and values are int tick counts. It is only reached
        /// through m_SyncLocks.
        /// </summary>
        protected SortedList m_locks;
        /// <summary>
        /// Synchronized wrapper over m_locks; its SyncRoot is taken by LeaseCheck, RenewLock and
        /// Unlock.
        /// </summary>
        protected SortedList m_SyncLocks;
        /// <summary>
        /// Fires LeaseCheck on a thread-pool thread every second.
        /// </summary>
        private Timer m_LeaseTimer;
        protected MTBSimBaseCan29 m_CSBase;

        /// <summary>
        /// Starts with an empty mask and publishes it to the base before any lock exists. The timer
        /// has due time 0, so the first tick can run right after construction.
        /// </summary>
        public MTBSimPhxLocking(MTBSimBaseCan29 CSBase)
        {
            m_CSBase = CSBase;
            m_lockBits = new PhxLockBits(0, 0, 0, 0);            
            m_CSBase.Locks = m_lockBits;
            m_locks = new SortedList();
            // All later access goes through this wrapper, so its single-call operations are
            // serialized and multi-step sequences can be guarded with SyncRoot.
            m_SyncLocks = SortedList.Synchronized(m_locks);
            // Due time 0 and period 1000 ms. A lease therefore ages by one each second from
            // whenever it was granted, so the first tick can come anywhere from 0 to 1 s after a
            // grant.
            m_LeaseTimer = new System.Threading.Timer(LeaseCheck, null, 0, 1000);
        }

        /// <summary>
        /// Lease aging: under SyncRoot, each entry's counter is increased by one. At 9 a class 0x07
        /// message carrying the mask is sent. At 10 or more the entry is released through Unlock. A
        /// lock that is never renewed is therefore warned about after about nine ticks and dropped
        /// on the tenth.
        /// </summary>
        public void LeaseCheck(Object state)
        {
            // Unlock takes the same SyncRoot again from this thread, which Monitor allows because
            // it is re-entrant.
            lock (m_SyncLocks.SyncRoot)
            {
                for (int i = 0; i < m_SyncLocks.Count; i++)
                {
                    // Values are boxed ints written by Lock, RenewLock and this loop.
                    int t = (int)m_SyncLocks.GetByIndex(i);
                    t++;
                    m_SyncLocks.SetByIndex(i, t);
                    switch (t)
                    {
                        // The device byte in the message is 0 for device 0 and 1 for any other
                        // devID, and the matching mask half is sent.
                        case 9:
                            {
                                PhxLockBits mask1 = (PhxLockBits)m_SyncLocks.GetKey(i);
                                if (mask1.devID == 0)
                                {
                                    m_CSBase.Can29Answer(0x7, 0xa0, 0x1, 0, 0, (byte)0, mask1.hi, mask1.lo);
                                }
                                else
                                {
                                    m_CSBase.Can29Answer(0x7, 0xa0, 0x1, 0, 0, (byte)1, mask1.hi1, mask1.lo1);
                                }
                                break;
                            }
                        default:
                            // Counters above 9 release the lease. Unlock removes the entry from
                            // the list this loop is walking and clears its bits from m_lockBits.
                            if (t > 9)
                            {
                                PhxLockBits mask = (PhxLockBits)m_SyncLocks.GetKey(i);
                                if (mask.devID == 0)
                                {
                                    // Unlock rebuilds the key from the device-0 half, which equals
                                    // the stored key.
                                    Unlock(0, mask.hi, mask.lo);
                                }
                                else
                                {
                                    // Passing 1 for any nonzero devID still finds the stored key,
                                    // because CompareTo ignores devID and the words land in
                                    // hi1/lo1 for any nonzero ID.
                                    Unlock(1, mask.hi1, mask.lo1);
                                }
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// The four properties read the current combined mask, not a single lease.
        /// </summary>
        public uint LockMaskHi
        {
            get { return m_lockBits.hi; }
        }
        public uint LockMaskLo
        {
            get { return m_lockBits.lo; }
        }
        public uint LockMaskHi1
        {
            get { return m_lockBits.hi1; }
        }
        public uint LockMaskLo1
        {
            get { return m_lockBits.lo1; }
        }

        /// <summary>
        /// Builds the sort key from a device ID and a mask, so that Lock, RenewLock and Unlock all
        /// look up entries the same way.
        /// </summary>
        private PhxLockBits key(byte DevID, uint hi, uint lo)
        {
           return new PhxLockBits(DevID,hi,lo);
        }

        

        /// <summary>
        /// Grants a mask for one device half if none of its bits are already held. A new or equal
        /// key gets age 0, its bits are ORed into the combined mask, and the result is published.
        /// For example, with lo = 0x3 held, a request for lo = 0x2 is refused, while lo = 0x4 is
        /// granted and lo becomes 0x7.
        /// </summary>
        public PhxError Lock(byte DevID,uint lockMaskHi, uint lockMaskLo)
		{
			// Device 0 is checked against hi/lo; every other device ID shares hi1/lo1.
			if(DevID == 0)
			{
				if (((m_lockBits.hi & lockMaskHi) != 0) || ((m_lockBits.lo & lockMaskLo) != 0))
				{
					return PhxError.SPEED_PAR_ADJUSTED;
				}
			}
			else
			{
				if (((m_lockBits.hi1 & lockMaskHi) != 0) || ((m_lockBits.lo1 & lockMaskLo) != 0))
				{
					return PhxError.SPEED_PAR_ADJUSTED;
				}
			}

            // This runs outside the SyncRoot lock, so it can interleave with the lease timer
            // between the overlap check and the mask update. A key that compares equal, for
            // example an all-zero mask that is requested twice, is only renewed.
            m_SyncLocks[key(DevID,lockMaskHi,lockMaskLo)] = 0;
            // The OR keeps bits from every other lease. Without it, a grant would erase locks that
            // are still active.
            if (DevID == 0)
			{
				m_lockBits.hi |= lockMaskHi;
				m_lockBits.lo |= lockMaskLo;
			}
			else
			{
				m_lockBits.hi1 |= lockMaskHi;
				m_lockBits.lo1 |= lockMaskLo;
			}

            

            // Assigning the struct copies its current value to the base, so later changes to
            // m_lockBits take effect only after the next assignment here or in Unlock.
            m_CSBase.Locks = m_lockBits;
            return PhxError.SUCCESS;

        }

        /// <summary>
        /// Resets an existing lease's counter to 0, which restarts the nine-tick warning and
        /// ten-tick release. The key must match a granted mask exactly; a subset or superset
        /// returns INVALIDE_PARAM.
        /// </summary>
        public PhxError RenewLock(byte DevID,uint lockMaskHi, uint lockMaskLo)
        {
            
            lock (m_SyncLocks.SyncRoot)
            {
                // Check and reset are done under one SyncRoot hold, so the timer cannot release
                // the entry between them.
                if (m_SyncLocks.ContainsKey(key(DevID, lockMaskHi, lockMaskLo)))
                {

                    m_SyncLocks[key(DevID, lockMaskHi, lockMaskLo)] = 0;
                    return PhxError.SUCCESS;
                }
                return PhxError.INVALIDE_PARAM;            
            }
        }

        /// <summary>
        /// Releases a lease only when the exact key exists, then clears its bits from the combined
        /// mask and publishes the result. Unlocking a mask that was never granted as such returns
        /// INVALIDE_PARAM and changes nothing.
        /// </summary>
        public PhxError Unlock(byte DevID,uint lockMaskHi, uint lockMaskLo)
        {
            lock (m_SyncLocks.SyncRoot)
            {
                if (m_SyncLocks.ContainsKey(key(DevID, lockMaskHi, lockMaskLo)))
                {
                    
                    m_SyncLocks.Remove(key(DevID, lockMaskHi, lockMaskLo));                    
                    if (DevID == 0)
                    {
                        // AND with the complement clears only this lease's bits. For example, lo
                        // 0x7 minus mask 0x4 leaves 0x3. Lock refuses overlapping grants, so no
                        // other lease held these bits.
                        m_lockBits.hi &= ~lockMaskHi;
                        m_lockBits.lo &= ~lockMaskLo;
                    }
                    else
                    {
                        m_lockBits.hi1 &= ~lockMaskHi;
                        m_lockBits.lo1 &= ~lockMaskLo;
                    }

                    // Publishes the reduced mask so that the base sees the release right away,
                    // including releases triggered by the timer.
                    m_CSBase.Locks = m_lockBits;                    
                    return PhxError.SUCCESS;
                }
                return PhxError.INVALIDE_PARAM;           
            }
        }
    }

    /// <summary>
    /// Main-unit component: handles sub-numbers of command 0xa0 and one query of command 0xa3. It
    /// keeps user, light manager mode, contrast mode, condenser focus, immersion, priming and an
    /// adapter address list, and it owns the lock manager.
    /// </summary>
    public class MTBSimPhxMain : IMTBSimCan29Component
    {
        /// <summary>
        /// One adapter entry. List lookups compare both bytes through the default struct equality.
        /// </summary>
        protected struct EventAdaptertAddress
        {
            public byte CanAddress;
            public byte DeviceID;
        }

        /// <summary>
        /// Adapter addresses kept in insertion order with no duplicates. Sub 0x31 removes entries,
        /// and query replies list at most the first five.
        /// </summary>
        protected List<EventAdaptertAddress> m_EventAdaptertAddresses;
        protected MTBSimBaseCan29 m_CSBase;
        protected byte m_DevId;
        protected byte m_User;
        protected byte m_LightManagerMode;
        protected PhxContrastMode m_ContrastMode;
        /// <summary>
        /// Contrast modes a set request may use; any bit outside this set makes the request fail.
        /// </summary>
        protected PhxContrastMode m_PossibleContrastModes;
        protected MTBSimPhxLocking m_locking;
        protected byte m_CondenserFocusState;
        protected byte m_Immersed;
        protected byte m_Primed;
        /// <summary>
        /// Objective changer found in StartSimulation; its completed moves clear the immersion
        /// state.
        /// </summary>
        private MTBSimPhxChanger m_ObjectiveChanger;

        /// <summary>
        /// Sets all state to zero or Unknown and creates the lock manager, whose timer begins
        /// running right away.
        /// </summary>
        public MTBSimPhxMain(MTBSimBaseCan29 CSBase)
        {
            m_CSBase  = CSBase;
            m_DevId = 0;
            m_User = 0;
            m_LightManagerMode = 0;
            m_CondenserFocusState = 0;
            m_ContrastMode = PhxContrastMode.Unknown;
            // Bits allowed by the subset check in sub-numbers 0x92 and 0x93.
            m_PossibleContrastModes = PhxContrastMode.Brightfied | PhxContrastMode.PH | PhxContrastMode.Darkfield | PhxContrastMode.DIC | PhxContrastMode.FL | PhxContrastMode.FLHal;
            m_locking = new MTBSimPhxLocking(m_CSBase);
            m_Immersed = 0;
            m_Primed = 0;
            m_EventAdaptertAddresses = new List<EventAdaptertAddress>();
        }

        public MTBSimPhxLocking Locking
        {
            get { return m_locking; }
        }

        public void Dispose()
        {
        }

        public void InitFromXML(XmlNode node)
        {
        }

        /// <summary>
        /// Must run after the base's component list is filled. It picks the MTBSimPhxChanger with
        /// CanID 0x2 and subscribes to its MoveCompleted. If several match, the last one in the
        /// list wins.
        /// </summary>
        public void StartSimulation()
        {
            foreach (IMTBSimCan29Component comp in m_CSBase.Components)
            {
                // Exact type match, so subclasses of MTBSimPhxChanger are not considered.
                if (comp.GetType() == typeof(MTBSimPhxChanger))
                {
                    if (((MTBSimPhxChanger)comp).CanID == 0x2)
                    {
                        m_ObjectiveChanger = (MTBSimPhxChanger)comp;                        
                    }
                }
            }

            // Without a matching changer, immersion is never cleared by moves.
            if (m_ObjectiveChanger != null)
            {
                m_ObjectiveChanger.MoveCompleted += new MTBSimPhxChangerCompletionEventHandler(ObjectiveChanger_MoveCompleted);
            }

        }

        /// <summary>
        /// Any completed move ends immersion. The class 0x07 message is sent only when m_Immersed
        /// was set, so repeated moves do not repeat it.
        /// </summary>
        void ObjectiveChanger_MoveCompleted(bool IsComplete)
        {
            if (m_Immersed > 0)
            {
                m_Immersed = 0;                
                // Uses sub-number 0x71, the same sub-number that sets immersion, with a fixed
                // procID of 0x99.
                m_CSBase.Can29Answer(0x07, 0xa0, 0x71, 0x99, 0, m_DevId,m_Immersed);
            }
        }

        public void LocksChanged(Object locks)
        {
            
        }

        /// <summary>
        /// Returns true when this component handled the request and false otherwise. Across the
        /// sub-numbers, classes 0x19 and 0x1B both apply changes but only 0x19 sends a class 0x09
        /// reply, class 0x18 replies with class 0x08, and class 0x15 uses 0x05 and 0x09 replies.
        /// Unhandled classes fall to the final false.
        /// </summary>
        public bool ProcessCommand(Int16 DestAddr, Int16 SourceAddr, Int16 CmdClass, Int16 CmdNr, Int16 cmdSubNr, Int16 procID, Byte[] dataBytes)
		{
			// Most replies report status 0. Lock results, invalid contrast modes and one 0xa3
			// query replace it.
			Int16 statusCode = 0;
			if (CmdNr == 0xa0)
			{
				switch (cmdSubNr)
				{
					//---new main functions---
					case 0x15:	//get Info
						{
							// 0x1B is accepted without a reply; 0x19 echoes the payload unchanged.
							if (CmdClass != 0x19 && CmdClass != 0x1B)
								break;

							if (CmdClass == 0x19)
							{
								m_CSBase.Can29Answer(0x09, CmdNr, cmdSubNr, procID, statusCode, m_DevId, dataBytes);
							}
                            
							return true;
						}
					// One sub-number serves three roles by class: 0x19/0x1B add an address, 0x18
					// returns count and entries, and 0x15 streams the entries.
					case 0x30:	//set / get / store Adapter CAN Address			higher FW only
						{
							if (CmdClass == 0x19 || CmdClass == 0x1B)
							{
								// The payload pair is read from bytes 1 and 2, so the payload
								// needs at least three bytes.
								EventAdaptertAddress tmp = new EventAdaptertAddress();
								tmp.CanAddress = dataBytes[1];
								tmp.DeviceID = dataBytes[2];
								// Adding an entry that is already present changes nothing, and the
								// reply still echoes it.
								if (!m_EventAdaptertAddresses.Contains(tmp))
								{
									m_EventAdaptertAddresses.Add(tmp);                                
								}
								if (CmdClass == 0x19)
								{
									m_CSBase.Can29Answer(0x09, CmdNr, cmdSubNr, procID, statusCode, m_DevId,tmp.CanAddress,tmp.DeviceID);
								}
								return true;
							}
							else if (CmdClass == 0x18)
							{
                                // The reply carries the count and the pairs for up to five
                                // entries. With six or more only the count is sent, so a list of 7
                                // replies with just (short)7.
                                if (m_EventAdaptertAddresses.Count == 0)
                                    m_CSBase.Can29Answer(0x08, CmdNr, cmdSubNr, procID, statusCode, m_DevId, (short)m_EventAdaptertAddresses.Count);
                                else if (m_EventAdaptertAddresses.Count == 1)
                                    m_CSBase.Can29Answer(0x08, CmdNr, cmdSubNr, procID, statusCode, m_DevId, (short)m_EventAdaptertAddresses.Count, m_EventAdaptertAddresses[0].CanAddress,m_EventAdaptertAddresses[0].DeviceID);
                                else if (m_EventAdaptertAddresses.Count == 2)
                                    m_CSBase.Can29Answer(0x08, CmdNr, cmdSubNr, procID, statusCode, m_DevId, (short)m_EventAdaptertAddresses.Count, m_EventAdaptertAddresses[0].CanAddress, m_EventAdaptertAddresses[0].DeviceID, m_EventAdaptertAddresses[1].CanAddress, m_EventAdaptertAddresses[1].DeviceID);
                                else if (m_EventAdaptertAddresses.Count == 3)
                                    m_CSBase.Can29Answer(0x08, CmdNr, cmdSubNr, procID, statusCode, m_DevId, (short)m_EventAdaptertAddresses.Count, m_EventAdaptertAddresses[0].CanAddress, m_EventAdaptertAddresses[0].DeviceID, m_EventAdaptertAddresses[1].CanAddress, m_EventAdaptertAddresses[1].DeviceID, m_EventAdaptertAddresses[2].CanAddress, m_EventAdaptertAddresses[2].DeviceID);
                                else if (m_EventAdaptertAddresses.Count == 4)
                                    m_CSBase.Can29Answer(0x08, CmdNr, cmdSubNr, procID, statusCode, m_DevId, (short)m_EventAdaptertAddresses.Count, m_EventAdaptertAddresses[0].CanAddress, m_EventAdaptertAddresses[0].DeviceID, m_EventAdaptertAddresses[1].CanAddress, m_EventAdaptertAddresses[1].DeviceID, m_EventAdaptertAddresses[2].CanAddress, m_EventAdaptertAddresses[2].DeviceID, m_EventAdaptertAddresses[3].CanAddress, m_EventAdaptertAddresses[3].DeviceID);
                                else if (m_EventAdaptertAddresses.Count == 5)
                                    m_CSBase.Can29Answer(0x08, CmdNr, cmdSubNr, procID, statusCode, m_DevId, (short)m_EventAdaptertAddresses.Count, m_EventAdaptertAddresses[0].CanAddress, m_EventAdaptertAddresses[0].DeviceID, m_EventAdaptertAddresses[1].CanAddress, m_EventAdaptertAddresses[1].DeviceID, m_EventAdaptertAddresses[2].CanAddress, m_EventAdaptertAddresses[2].DeviceID, m_EventAdaptertAddresses[3].CanAddress, m_EventAdaptertAddresses[3].DeviceID, m_EventAdaptertAddresses[4].CanAddress,  m_EventAdaptertAddresses[4].DeviceID);
                                else                                
									m_CSBase.Can29Answer(0x08, CmdNr, cmdSubNr, procID, statusCode, m_DevId, (short)m_EventAdaptertAddresses.Count);								
								return true;
							}
							else if (CmdClass == 0x15)
							{
								// With three entries, entries 0 and 1 go out as class 0x05
								// messages and entry 2 as the closing 0x09. An empty list sends a
								// single 0x09 with a zero pair.
								if (m_EventAdaptertAddresses.Count > 0)
								{
									// Stops one short so that the last entry goes in the closing
									// class 0x09 reply.
									for (int i = 0; i < m_EventAdaptertAddresses.Count - 1; i++)
									{
										m_CSBase.Can29Answer(0x05, CmdNr, cmdSubNr, procID, statusCode, m_DevId,m_EventAdaptertAddresses[i].CanAddress,m_EventAdaptertAddresses[i].DeviceID);
									}

									m_CSBase.Can29Answer(0x09, CmdNr, cmdSubNr, procID, statusCode, m_DevId, m_EventAdaptertAddresses[m_EventAdaptertAddresses.Count-1].CanAddress, m_EventAdaptertAddresses[m_EventAdaptertAddresses.Count - 1].DeviceID);
								}
								else
								{
									m_CSBase.Can29Answer(0x09, CmdNr, cmdSubNr, procID, statusCode, m_DevId, (byte)0, (byte)0);
								}
								return true;
							}
							break;
						}
					case 0x31:	//reduce ADAPTER List		higher FW only
						{
							if (CmdClass != 0x19 && CmdClass != 0x1B)
								break;
                            // Removal compares both bytes, and the reply echoes the pair whether
                            // or not it was present.
                            EventAdaptertAddress tmp = new EventAdaptertAddress();
                            tmp.CanAddress = dataBytes[1];
                            tmp.DeviceID = dataBytes[2];
                            if (m_EventAdaptertAddresses.Contains(tmp))
                            {
                                m_EventAdaptertAddresses.Remove(tmp);                                
                            }
							if (CmdClass == 0x19)
							{
								m_CSBase.Can29Answer(0x09, CmdNr, cmdSubNr, procID, statusCode, m_DevId,tmp.CanAddress, tmp.DeviceID); 
							}
							return true;
						}
					case 0x42:	//add lock / get lock
						{
							if (CmdClass == 0x19 || CmdClass == 0x1B)
							{
								// Byte 0 selects the device half; the high and low mask words are
								// read from offsets 1 and 5.
								uint lockMaskHi = ZENLELIO.MTB.MicControl.MTBTool.ConvertCan29ULong(dataBytes, 1);
								uint lockMaskLo = ZENLELIO.MTB.MicControl.MTBTool.ConvertCan29ULong(dataBytes, 5);
								statusCode = (Int16)m_locking.Lock(dataBytes[0],lockMaskHi, lockMaskLo);
								if (CmdClass == 0x19)
								{
									m_CSBase.Can29Answer(0x09, CmdNr, cmdSubNr, procID, statusCode, dataBytes[0], lockMaskHi, lockMaskLo);
								}
								return true;
							}
							else if (CmdClass == 0x18)
							{
								// The query chooses the mask half by this component's m_DevId,
								// while the reply echoes payload byte 0.
								if (m_DevId == 0)
									m_CSBase.Can29Answer(0x08, CmdNr, cmdSubNr, procID, statusCode, dataBytes[0], m_locking.LockMaskHi, m_locking.LockMaskLo);
								else
									m_CSBase.Can29Answer(0x08, CmdNr, cmdSubNr, procID, statusCode, dataBytes[0], m_locking.LockMaskHi1, m_locking.LockMaskLo1);
								return true;
							}
							break;
						}
					case 0xE2:	//set Lock / get Lock							higher FW only
						{
							if (CmdClass == 0x19 || CmdClass == 0x1B)
							{
								uint lockMaskHi = ZENLELIO.MTB.MicControl.MTBTool.ConvertCan29ULong(dataBytes, 1);
								uint lockMaskLo = ZENLELIO.MTB.MicControl.MTBTool.ConvertCan29ULong(dataBytes, 5);
								statusCode = (Int16)m_locking.Lock(dataBytes[0],lockMaskHi, lockMaskLo);
								if (CmdClass == 0x19)
								{
									// Same logic as sub 0x42, but the reply goes out through
									// Can29Send with a leading 0x60 rather than Can29Answer.
									m_CSBase.Can29Send(0x60, 0x09, CmdNr, cmdSubNr, procID, statusCode, dataBytes[0], lockMaskHi, lockMaskLo);
								}
								return true;
							}
							else if (CmdClass == 0x18)
							{
								if (m_DevId == 0)
									m_CSBase.Can29Send(0x60, 0x08, CmdNr, cmdSubNr, procID, statusCode, dataBytes[0], m_locking.LockMaskHi, m_locking.LockMaskLo);
								else
									m_CSBase.Can29Send(0x60, 0x08, CmdNr, cmdSubNr, procID, statusCode, dataBytes[0], m_locking.LockMaskHi1, m_locking.LockMaskLo1);
								return true;
							}
							break;
						}
					case 0x43:	//remove lock
						{
							if (CmdClass != 0x19 && CmdClass != 0x1B)
								break;
							// Unlock needs the same device and both mask words that Lock was
							// given, because it matches the exact key.
							uint lockMaskHi = ZENLELIO.MTB.MicControl.MTBTool.ConvertCan29ULong(dataBytes, 1);
							uint lockMaskLo = ZENLELIO.MTB.MicControl.MTBTool.ConvertCan29ULong(dataBytes, 5);
							statusCode = (Int16)m_locking.Unlock(dataBytes[0],lockMaskHi, lockMaskLo);
							if (CmdClass == 0x19)
							{
								m_CSBase.Can29Answer(0x09, CmdNr, cmdSubNr, procID, statusCode, dataBytes[0], lockMaskHi, lockMaskLo);
							}
							return true;
						}
					case 0xE3:	//remove lock							higher FW only
						{
							if (CmdClass != 0x19 && CmdClass != 0x1B)
								break;
							uint lockMaskHi = ZENLELIO.MTB.MicControl.MTBTool.ConvertCan29ULong(dataBytes, 1);
							uint lockMaskLo = ZENLELIO.MTB.MicControl.MTBTool.ConvertCan29ULong(dataBytes, 5);
							statusCode = (Int16)m_locking.Unlock(dataBytes[0],lockMaskHi, lockMaskLo);
							if (CmdClass == 0x19)
							{
								m_CSBase.Can29Send(0x60, 0x09, CmdNr, cmdSubNr, procID, statusCode, dataBytes[0], lockMaskHi, lockMaskLo);
							}
							return true;
						}
					case 0x44:	//renew lock
						{
							if (CmdClass != 0x19 && CmdClass != 0x1B)
								break;
							uint lockMaskHi = ZENLELIO.MTB.MicControl.MTBTool.ConvertCan29ULong(dataBytes, 1);
							uint lockMaskLo = ZENLELIO.MTB.MicControl.MTBTool.ConvertCan29ULong(dataBytes, 5);
							// Renewal keeps the lease alive for another nine ticks before the
							// warning, and fails if the timer has already released it.
							statusCode = (Int16)m_locking.RenewLock(dataBytes[0],lockMaskHi, lockMaskLo);
							if (CmdClass == 0x19)
							{
								m_CSBase.Can29Answer(0x09, CmdNr, cmdSubNr, procID, statusCode, dataBytes[0], lockMaskHi, lockMaskLo);
							}
							return true;
						}
					case 0x69:	//get Lock state from CS				higher FW only
						{
							if (CmdClass != 0x18)
								break;
							// Always reports 0 for the device echoed from byte 0.
							m_CSBase.Can29Answer(0x08, CmdNr, cmdSubNr, procID, statusCode, dataBytes[0], 0);
							return true;
						}

					//Simulation Commands
					case 0x70:	//do reset
						{
							if (CmdClass == 0x18)
							{
								// Each class returns fixed content: 0x18 a fixed tuple, 0x19 the
								// payload echoed, and 0x15 a single zero byte.
								m_CSBase.Can29Answer(0x08, CmdNr, cmdSubNr, procID, statusCode, 0u, 1u, "Dummy");
								return true;
							}
							else if (CmdClass == 0x19)
							{
								m_CSBase.Can29Answer(0x09, CmdNr, cmdSubNr, procID, statusCode, dataBytes);
								return true;
							}
							else if (CmdClass == 0x15)
							{
								m_CSBase.Can29Answer(0x09, CmdNr, cmdSubNr, procID, statusCode, new byte[] { 0 });
								return true;
							}
							break;

						}
					case 0xFE:	//Get Device handle
						{
							if (CmdClass == 0x18)
							{
								// The handle is echoed from the payload, and the status is always
								// the fixed value 3.
								byte hDevice = dataBytes[0];
								byte status = 0x3;//allways correct, writing
								m_CSBase.Can29Answer(0x08, CmdNr, cmdSubNr, procID, statusCode, hDevice, status);
								return true;
							}
							else if (CmdClass == 0x15)
							{
								byte status = 0x3;//allways correct, writing
								m_CSBase.Can29Answer(0x09, CmdNr, cmdSubNr, procID, statusCode, m_DevId, status);
								return true;
							}
							break;
						}

					case 0xFC:
						{
							if (CmdClass != 0x18)
								break;
							m_CSBase.Can29Answer(0x08, CmdNr, cmdSubNr, procID, statusCode, m_DevId, "PHX-Simulator");
							return true;
						}
                    case 0x71:	//-new main functions
                        {
                            if (CmdClass == 0x19 || CmdClass == 0x1B)
                            {
                                // Uses 3 when the payload has only its first byte, giving a 150 ms
                                // wait.
                                byte timeout = 0x3;
                                if (dataBytes.Length > 1)
                                    timeout = dataBytes[1];
                                
                                // Blocks the calling thread for timeout × 50 ms, so the largest
                                // byte, 255, waits 12.75 s before any reply.
                                System.Threading.Thread.Sleep(timeout * 50);
                                // Immersion is set once. The class 0x07 message goes out only on
                                // the 0 to 1 change, and later requests only wait and reply.
                                if (m_Immersed < 1)
                                {
                                    m_Immersed = 1;
                                    m_CSBase.Can29Answer(0x07, CmdNr, cmdSubNr, procID, statusCode, m_DevId, m_Immersed);                                    
                                }

                                if (CmdClass == 0x19)
                                {
                                    m_CSBase.Can29Answer(0x09, CmdNr, cmdSubNr, procID, statusCode, m_DevId, timeout);
                                }
                                return true;
                            }
                            else if (CmdClass == 0x18)
                            {
                                m_CSBase.Can29Answer(0x08, CmdNr, cmdSubNr, procID, statusCode, m_DevId, m_Immersed);
                                return true;

                            }
                            break;
                        }
                    case 0x72:	//new main functions
                        {
                            if (CmdClass == 0x19 || CmdClass == 0x1B)
                            {
                                // Unlike sub 0x71, the timeout is read from byte 1 directly, so
                                // the payload must have at least two bytes.
                                byte timeout =  dataBytes[1];
                                System.Threading.Thread.Sleep(timeout*50);
                                if (m_Primed < 1)
                                {
                                    m_Primed = 1;
                                    m_CSBase.Can29Answer(0x07, CmdNr, cmdSubNr, procID, statusCode, m_DevId, m_Primed);
                                }

                                if (CmdClass == 0x19)
                                {
                                    m_CSBase.Can29Answer(0x09, CmdNr, cmdSubNr, procID, statusCode, m_DevId, timeout, m_Primed);
                                }
                                return true;
                            }
                            else if (CmdClass == 0x18)
                            {
                                m_CSBase.Can29Answer(0x08, CmdNr, cmdSubNr, procID, statusCode, m_DevId, m_Primed);
                                return true;
                            }
                            break;
                        }
					case 0x80:	//User
						{
							if (CmdClass == 0x19 || CmdClass == 0x1B)
							{
								// Stores byte 1, but the class 0x09 reply always reports 1 instead
								// of the stored value.
								m_User = dataBytes[1];
								if (CmdClass == 0x19)
								{
									m_CSBase.Can29Answer(0x09, CmdNr, cmdSubNr, procID, statusCode, m_DevId, (byte)1);
								}
								return true;
							}
							else if (CmdClass == 0x18)
							{
								m_CSBase.Can29Answer(0x08, CmdNr, cmdSubNr, procID, statusCode, m_DevId, m_User);
								return true;
							}
							break;
						}
					case 0x81:	//Reset
						{
							if (CmdClass != 0x19 && CmdClass != 0x1B)
								break;
							// Nothing is reset; the status byte from the payload is only echoed.
							byte status = dataBytes[1];
							if (CmdClass == 0x19)
							{
								m_CSBase.Can29Answer(0x09, CmdNr, cmdSubNr, procID, statusCode, m_DevId, status);
							}
							return true;
						}
					case 0x82:	//Reset All
						{
							// Only class 0x19 is handled; 0x1B returns false here.
							if (CmdClass != 0x19)
								break;
							byte status = dataBytes[1];
							m_CSBase.Can29Answer(0x09, CmdNr, cmdSubNr, procID, statusCode, m_DevId, status);

							return true;
						}
					case 0x90:	//LightManagerMode
						{
							if (CmdClass == 0x19 || CmdClass == 0x1B)
							{
								m_LightManagerMode = dataBytes[1];
								if (CmdClass == 0x19)
								{
									m_CSBase.Can29Answer(0x09, CmdNr, cmdSubNr, procID, statusCode, m_DevId, m_LightManagerMode);
								}
								return true;
							}
							else if (CmdClass == 0x18)
							{
								m_CSBase.Can29Answer(0x08, CmdNr, cmdSubNr, procID, statusCode, m_DevId, m_LightManagerMode);
								return true;
							}
							break;
						}
					case 0x91:	//LightManagerMode
						{
							if (CmdClass != 0x19 && CmdClass != 0x1B)
								break;
							m_LightManagerMode = dataBytes[1];
							if (CmdClass == 0x19)
							{
								m_CSBase.Can29Answer(0x09, CmdNr, cmdSubNr, procID, statusCode, m_DevId, m_LightManagerMode);
							}
							return true;
						}
					case 0x92:	//Contrast
						{
							if (CmdClass == 0x19 || CmdClass == 0x1B)
							{
								// Reads a 32-bit value from offset 1; sub 0x93 reads the same
								// field as a short.
								PhxContrastMode contrastMode = (PhxContrastMode)ZENLELIO.MTB.MicControl.MTBTool.ConvertCan29ULong(dataBytes,1);

								// Accepts a mode only if every one of its bits is in
								// m_PossibleContrastModes. Unknown has no shared bits, so Unknown
								// & allowed equals Unknown only if Unknown is zero.
								if ((contrastMode & m_PossibleContrastModes) == contrastMode)
								{
									m_ContrastMode = contrastMode;
								}
								else
								{
									// The previous mode is kept, and the reply reports that
									// unchanged mode with status 0x1234.
									statusCode = 0x1234;
								}
								if (CmdClass == 0x19)
								{
									m_CSBase.Can29Answer(0x09, CmdNr, cmdSubNr, procID, statusCode, m_DevId, (UInt32)m_ContrastMode);
								}
								return true;
							}
							else if (CmdClass == 0x18)
							{
								m_CSBase.Can29Answer(0x08, CmdNr, cmdSubNr, procID, statusCode, m_DevId, (UInt32)m_ContrastMode);
								return true;
							}
							break;
						}
					case 0x93:	//Contrast
						{
							if (CmdClass != 0x19 && CmdClass != 0x1B)
								break;
							// Same subset check as sub 0x92, with a short value read and a short
							// value returned.
							PhxContrastMode contrastMode = (PhxContrastMode)ZENLELIO.MTB.MicControl.MTBTool.ConvertCan29Short(dataBytes,1);
							if ((contrastMode & m_PossibleContrastModes) == contrastMode)
							{
								m_ContrastMode = contrastMode;
							}
							else
							{
								statusCode = 0x1234;
							}
							if (CmdClass == 0x19)
							{
								m_CSBase.Can29Answer(0x09, CmdNr, cmdSubNr, procID, statusCode, m_DevId, (Int16)m_ContrastMode);
							}
							return true;
						}
					case 0x94:	//distortion correction material index			should return error at new HW
						{
							if(CmdClass != 0x18)
                                break;
							// Always answers 0.
							UInt32 val = 0;
							m_CSBase.Can29Answer(0x08, CmdNr, cmdSubNr, procID, statusCode, m_DevId, val);
							return true;
						}
					case 0x9E:	//HWCondenserFocus state
						{
							if (CmdClass == 0x19 || CmdClass == 0x1B)
							{
								// Any nonzero byte counts as 1, so 0x05 and 0x01 set the same
								// state.
								byte newCondFocState = (dataBytes[1] == 0) ? (byte)0 : (byte)1; //0 or 1

								if (newCondFocState != m_CondenserFocusState)
								{
                                    // The class 0x07 change message is sent before the field is
                                    // updated, and only when the value actually changes.
                                    m_CSBase.Can29Answer(0x7, CmdNr, cmdSubNr, procID, statusCode, m_DevId, newCondFocState);
									m_CondenserFocusState = newCondFocState;
								}								
								if (CmdClass == 0x19)
								{
									m_CSBase.Can29Answer(0x09, CmdNr, cmdSubNr, procID, statusCode, m_DevId, (byte)m_CondenserFocusState);
								}
								return true;
							}
							else if (CmdClass == 0x18)
							{
								m_CSBase.Can29Answer(0x08, CmdNr, cmdSubNr, procID, statusCode, m_DevId, (byte)m_CondenserFocusState);
								return true;
							}
							break;
						}
					case 0x9f:	// Get Playmode 0 = Live, 1 = play
						{
							if (CmdClass == 0x19 || CmdClass == 0x1B)
							{
								byte newMode = (dataBytes[1] == 0) ? (byte)0 : (byte)1; //0 or 1

								// Same change-only logic as condenser focus, but the state is the
								// base's HibernationState, which is shared with the rest of the
								// simulated device.
								if (newMode != m_CSBase.HibernationState)
								{
									m_CSBase.Can29Answer(0x7, CmdNr, cmdSubNr, procID, statusCode, m_DevId, newMode);
									m_CSBase.HibernationState = newMode;
								}
								if (CmdClass == 0x19)
								{
									m_CSBase.Can29Answer(0x09, CmdNr, cmdSubNr, procID, statusCode, m_DevId, (byte)m_CSBase.HibernationState);
								}
								return true;
							}
                            else if (CmdClass == 0x18)
							{
								m_CSBase.Can29Answer(0x08, CmdNr, cmdSubNr, procID, statusCode, m_DevId, (byte)m_CSBase.HibernationState);
								return true;
							}
							break;
						}
					default:
						break;
				}
			}
			else if (CmdNr == 0xa3 && dataBytes[0] == 0x0f) //MTBFilter
			{
				// Reached only when byte 0 is 0x0f. The && evaluates the CmdNr test first, so
				// other command numbers never index the payload.
				if (cmdSubNr == 0x26 || cmdSubNr == 0x27) //GetSetScatterTuningData
				{
					if (CmdClass == 0x1B || CmdClass == 0x19) 
					{
						// Only the MTBSimDeviceAurora base replies, with status 0x000C. Other
						// bases fall through to false.
						if (m_CSBase is MTBSimDeviceAurora)
						{
							statusCode = 0x000C; //we do not have this command
							if (CmdClass == 0x19)
							{
								m_CSBase.Can29Answer(0x09, CmdNr, cmdSubNr, procID, statusCode, dataBytes[0], dataBytes[1]);
							}
							return true;
						}
					}
                }
			}
			// Also reached by every unhandled sub-number or class above, letting other components
			// handle the request.
			return false;
		}
    }
}
