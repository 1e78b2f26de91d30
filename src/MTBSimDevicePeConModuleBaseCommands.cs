using System;
using System.Xml;

using CZCANSRVLib;
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// PeCon device base commands.
    /// </summary>
    public class MTBSimDevicePeConModuleBaseCommands : IMTBSimCan29Component
    {
        #region Error defines
        /// <summary>
        ///   Device is locked
        /// </summary>
        protected const short ERR_DEVICE_LOCKED = 20;
        /// <summary>
        ///   Device is not locked
        /// </summary>
        protected const short ERR_DEVICE_NOT_LOCKED = 35;
        #endregion

        #region Member
        /// <summary>
        ///   Connection to the Base of the simulation.
        /// </summary>
        protected MTBSimBaseCan29 m_CSBase;
        /// <summary>
        ///   CAN address of the object.
        /// </summary>
        protected byte m_CanID;

        /// <summary>
        ///   Arry of monitoring nodes.
        /// </summary>
        public byte[] m_MonitoringNodes;
        /// <summary>
        ///   Runtime in 1/100 h.
        /// </summary>
        private uint m_Runtime;

        /// <summary>
        ///   Lock mask.
        /// </summary>
        public byte m_LockMask;
        /// <summary>
        ///   Status bitmask.
        /// </summary>
        private uint m_status;
        protected System.Timers.Timer m_timer;
        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="CSBase"></param>
        public MTBSimDevicePeConModuleBaseCommands(MTBSimBaseCan29 CSBase)
        {
            this.m_CSBase = CSBase;
            this.m_CanID = 0;
            // There is one counter per node id, 0 to 255, so any data byte 1 is a valid index.
            this.m_MonitoringNodes = new byte[256];
            for (int n = 0; n < this.m_MonitoringNodes.Length; n++)
                this.m_MonitoringNodes[n] = 0;
            // 1234 is 12.34 h in hundredths of an hour.
            this.m_Runtime = 1234;
            this.m_LockMask = 0;
            this.m_status = 0x00000001;
            // 360000 ms is 6 minutes, which is 1/100 h, so each tick adds one unit to the runtime.
            m_timer = new System.Timers.Timer(360000);
            m_timer.Elapsed += new System.Timers.ElapsedEventHandler(m_timer_Elapsed);
            m_timer.Start();
        }

        /// <summary>
        /// Runtime in 1/100 h.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void m_timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Timers.Timer raises this event on a pool thread, with no locking against the reads
            // of m_Runtime.
            this.m_Runtime++;
        }

        #region IMTBSimCan29Component Member
        /// <summary>
        /// Tells the components if the locks have changed.
        /// </summary>
        /// <param name="locks">Actual locks.</param>
        public virtual void LocksChanged(object locks)
        {
        }
        /// <summary>
        /// Dispose the simulation component.
        /// </summary>
        public virtual void Dispose()
        {
        }
        /// <summary>
        /// Initialize component from XML node.
        /// </summary>
        /// <param name="node"></param>
        public virtual void InitFromXML(XmlNode node)
        {
        }
        /// <summary>
        /// Start the simulation.
        /// </summary>
        public virtual void StartSimulation()
        {
        }
        /// <summary>
        /// Process a received CAN command.
        /// </summary>
        /// <param name="DestAddr">destination address of the request.</param>
        /// <param name="SourceAddr">source address of the request.</param>
        /// <param name="CmdClass">class of the request.</param>
        /// <param name="CmdNr">main command number of the request.</param>
        /// <param name="cmdSubNr">sub command number of the request.</param>
        /// <param name="procID"> Process identifier of the request.</param>
        /// <param name="dataBytes">Datapart of the request.</param>
        /// <returns>true = the command has been processed. false = not for this object.</returns>
        public virtual bool ProcessCommand(short DestAddr, short SourceAddr,
            short CmdClass, short CmdNr, short cmdSubNr,
            short procID, byte[] dataBytes)
        {
            if ((dataBytes == null) || (dataBytes.Length == 0))
                return false;

            byte CanID	= dataBytes[0];

            short errorCode = 0;

            if (CmdNr == 0xB0)
            {
                switch (cmdSubNr)
                {
                    case 1:		// Start monitoring
                        if ((CmdClass == 27) || (CmdClass == 25))
                        {
							byte nNode = (byte)dataBytes[1];

                            // Subscriptions are counted, and the count stops at 0xFE. Past that
                            // point, further starts are not counted, so it takes fewer stops to
                            // clear the node.
                            if (this.m_MonitoringNodes[nNode] < 0xFE)
								this.m_MonitoringNodes[nNode]++;

                            if (CmdClass == 25)
                                this.m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode,
									new object[] { CanID, nNode });
                            return true;
                        }
                        // Class 21 lists the subscribed nodes. It sends class 5 while more follow
                        // and class 9 for the last one, and returns false even after answering.
                        if (CmdClass == 21)
                        {
                            int nodeCount = 0;
                            foreach (byte mon in this.m_MonitoringNodes)
                            {
                                if (mon > 0)
                                    nodeCount++;
                            }
                            if (nodeCount == 0)
							{
                                // With no subscribers, one class 9 reply carries node 0.
                                this.m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode,
									new object[] { CanID, (byte)0 });
							}
                            else
                            {
								byte idx = 0;
								// Index 255 is never visited, so a subscription on node 255 is
								// counted in nodeCount but never listed.
								while (idx < 255)
								{
									if (this.m_MonitoringNodes[idx] > 0)
									{
										this.m_CSBase.Can29Answer((short)((nodeCount > 1) ? 5 : 9),
											CmdNr, cmdSubNr, procID, errorCode, new object[] { CanID, idx });
										nodeCount--;
									}
									idx++;
								}
							}
						}
                        break;

                    case 2:		// Stop monitoring
                        if ((CmdClass == 27) || (CmdClass == 25))
                        {
							byte aNode = (byte)dataBytes[1];

                            // A stop for a node that was never started is ignored, so the counter
                            // never wraps below zero.
                            if (this.m_MonitoringNodes[aNode] > 0)
                                this.m_MonitoringNodes[aNode]--;
							
							if (CmdClass == 25)
                                this.m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode,
									new object[] { CanID, aNode });
							
							return true;
                        }
                        break;

                    case 16:	// Status
                        if (CmdClass == 24)
                        {
                            this.m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode,
                                new object[] { CanID, this.m_status });
                            return true;
                        }
                        break;

                    case 0x30:	// Runtime
                        if (CmdClass == 24)
                        {
                            this.m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode,
                                new object[] { CanID, this.m_Runtime });
                            return true;
                        }
                        break;

                    case 0x31:	// Hardware version
                        if (CmdClass == 24)
                        {
                            this.m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode,
                                new object[] { CanID, (UInt16)3456 });
                            return true;
                        }
                        break;

                    case 0x32:	// Serial number
                        if (CmdClass == 24)
                        {
                            this.m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode,
                                new object[] { CanID, "001-23-4567" });
                            return true;
                        }
                        break;

                    case 0x42:	// Lock
                        if ((CmdClass == 27) || (CmdClass == 25))
                        {
                            byte newLock = dataBytes[1];

                            // If any requested bit is already held, the whole request is refused.
                            // Nothing is added in part.
                            if ((newLock & this.m_LockMask) > 0)
                                errorCode = ERR_DEVICE_LOCKED;
                            else
                            {
                                this.m_LockMask |= newLock;
                                // The status bits are rebuilt from the new mask. Monitors are told
                                // only if the status changed.
                                UpdateStatus();
                            }
                            if (CmdClass == 25)
								this.m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode,
									new object[] { CanID, newLock });
                            return true;
                        }
                        // A class 24 read is answered, but it falls through and returns false.
                        if (CmdClass == 24)
                            this.m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode,
                                new object[] { CanID, this.m_LockMask });
                        break;

                    case 0x43:	// Release
                        if ((CmdClass == 27) || (CmdClass == 25))
                        {
                            byte relLock = dataBytes[1];

                            // Release needs no ownership check. Bits not held are simply cleared
                            // again.
                            m_LockMask &= (byte)(~relLock);
                            UpdateStatus();

                            if (CmdClass == 25)
                                this.m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode,
									new object[] { CanID, relLock });

                            return true;
                        }
                        break;
                }
            }
            return false;
        }
        #endregion

        /// <summary>
        ///   Update the device status mask.
        /// </summary>
        private void UpdateStatus()
        {
            UInt32 oldStatus = m_status;
            // Bit 0 is always set. Each of the four low lock bits maps to one status bit, and
            // higher lock bits are ignored.
            m_status = 1;
            // Transmitter locked
            if ((this.m_LockMask & 1) > 0)
                m_status |= 0x00000800;
            // Gas locked.
            if ((this.m_LockMask & 2) > 0)
                m_status |= 0x00020000;
            // Control locked
            if ((this.m_LockMask & 4) > 0)
                m_status |= 0x00800000;
            // Test locked
            if ((this.m_LockMask & 8) > 0)
                m_status |= 0x20000000;

			// The event goes to monitors of node 16 or 17, as the channels' events do, and carries
			// address 0.
			if (oldStatus != m_status)
			{
				if ((m_MonitoringNodes[16] > 0) || (m_MonitoringNodes[17] > 0))
					m_CSBase.Can29Answer(7, 0xB0, 0x10, 0x00, 0, new object[] {(byte)0, m_status});
			}
        }
    }
}
