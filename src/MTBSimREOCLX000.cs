/*
 * Simulates a lamp command set in memory and answers through the owning node's Can29Answer.
 * ProcessCommand returns true when it handled a command and false otherwise, so other components
 * can take the rest. Command 96 subcommand 1 reads the node state. Command 196 covers state,
 * position, LED value, monitoring subscription and monitoring list. Writes in class 25 or 27
 * update state and push a type 7 event when address 16 or 17 is subscribed; class 25 also gets a
 * type 9 reply, while class 24 reads get type 8.
 */
using CZCANSRVLib;
using System.Xml;

namespace ZENLELIO.MTB.Simulation
{
    public class MTBSimREOCLX000 : IMTBSimCan29Component
    {
        /// <summary>
        /// Owning node; every answer and event leaves through its Can29Answer.
        /// </summary>
        protected MTBSimBaseCan29 m_CSBase;
        /// <summary>
        /// Sent as the error field in every answer, so no command here ever reports an error.
        /// </summary>
        protected const short errorCode = 0;

        /// <summary>
        /// Returned by command 96 subcommand 1; nothing in this class changes it after
        /// construction.
        /// </summary>
        private byte m_NodeState;
        private byte m_State;
        /// <summary>
        /// Actual position, copied from the target after each write, so reads never see a move in
        /// progress.
        /// </summary>
        private short m_ActPos;
        private short m_TgtPos;
        private byte m_LEDState;
        /// <summary>
        /// Mode byte from the latest monitoring write, stored even when that write unsubscribes.
        /// </summary>
        private byte m_MonState;
        private byte m_MonTIntervall;
        private byte m_MonAdr;
        /// <summary>
        /// procID stamped on every type 7 event and on the monitoring list entries, instead of the
        /// requester's procID.
        /// </summary>
        private byte m_MonProcID;
        /// <summary>
        /// Subscription count per address, indexed by the address byte of a monitoring write; 256
        /// slots fit any byte index. Counts stay between 0 and 254.
        /// </summary>
        public byte[] m_MonitoringNodes;

        /// <summary>
        /// Start values: state 0x81, position 30 with target equal, LED value 2, monitoring off,
        /// recorded monitor address 16 and no subscribers.
        /// </summary>
        public MTBSimREOCLX000(MTBSimBaseCan29 CSBase)
        {
            m_CSBase = CSBase;
            m_NodeState = 1;
            m_State = 0x81;      // SYS_ON, POWER_ON
            m_ActPos = 30;
            m_TgtPos = m_ActPos;
            m_LEDState = 2;
            m_MonState = 0;
            m_MonTIntervall = 0;
            m_MonAdr = 16;
            m_MonProcID = 0;
            m_MonitoringNodes = new byte[256];
            for (int i = 0; i < m_MonitoringNodes.Length; i++)
            {
                m_MonitoringNodes[i] = 0;
            }
        }

        /// <summary>
        /// This method, Dispose, InitFromXML and StartSimulation do nothing; state changes only in
        /// the constructor and in ProcessCommand.
        /// </summary>
        public void LocksChanged(object locks)
        {
        }

        public void Dispose()
        {
        }

        public void InitFromXML(XmlNode node)
        {
        }

        public void StartSimulation()
        {
        }

        /// <summary>
        /// Returns true only when a reply or event path was taken; dataBytes is read only on write
        /// paths.
        /// </summary>
        public bool ProcessCommand(short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID, byte[] dataBytes)
        {
            // Node state read, answered as type 8 with one byte.
            if (CmdNr == 96 && cmdSubNr == 0x01 && CmdClass == 24)
            {
                m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_NodeState);
                return true;

            }
            // Any subcommand or class not matched below falls through to return false.
            if (CmdNr == 196)
            {
                switch (cmdSubNr)
                {
                    case 0x01:      // State
                        if (CmdClass == 24)
                        {
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_State);
                            return true;
                        }
                        break;
                    case 0x02:      // Position
                        if (CmdClass == 25 || CmdClass == 27)
                        {
                            // Reads a short from offset 0, then blocks the calling thread for 10
                            // ms before the move completes, so the position is final before any
                            // event or reply goes out.
                            m_TgtPos = ZENLELIO.MTB.MicControl.MTBTool.ConvertCan29Short(dataBytes, 0);
                            System.Threading.Thread.Sleep(10);
                            m_ActPos = m_TgtPos;
                            // The event goes out before the class 25 reply, and only while address
                            // 16 or 17 (0x10, 0x11) holds a subscription.
                            if (m_MonitoringNodes[16] > 0 || m_MonitoringNodes[17] > 0)
                            {
                                m_CSBase.Can29Answer(7, CmdNr, 0x02, m_MonProcID, errorCode, m_ActPos);
                            }
                            if (CmdClass == 25)
                            {
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, (byte)0);
                            }
                            return true;
                        }
                        if (CmdClass == 24)
                        {
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_ActPos);
                            return true;
                        }
                        break;
                    case 0x03:      // LEDRes
                        if (CmdClass == 25 || CmdClass == 27)
                        {
                            // dataBytes must hold at least one byte; the event, reply and read
                            // mirror the position path.
                            m_LEDState = dataBytes[0];
                            if (m_MonitoringNodes[16] > 0 || m_MonitoringNodes[17] > 0)
                            {
                                m_CSBase.Can29Answer(7, CmdNr, 0x03, m_MonProcID, errorCode, m_LEDState);
                            }
                            if (CmdClass == 25)
                            {
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, (byte)0);
                            }
                            return true;
                        }
                        if (CmdClass == 24)
                        {
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, m_LEDState);
                            return true;
                        }
                        break;
                    case 0x10:      // Monitoring
                        if (CmdClass == 25 || CmdClass == 27)
                        {
                            // Layout of dataBytes: [0] mode, [2] address, and, when subscribing,
                            // [1] interval and [3] procID. So a subscribe needs four bytes and an
                            // unsubscribe three.
                            m_MonState = dataBytes[0];
                            byte canAdr = dataBytes[2];
                            if (m_MonState > 0)
                            {
                                m_MonAdr = canAdr;
                                m_MonTIntervall = dataBytes[1];
                                m_MonProcID = dataBytes[3];
                                // Example: two subscribes from 0x10 give a count of 2, and one
                                // unsubscribe leaves 1, so events keep flowing.
                                if (m_MonitoringNodes[canAdr] < 254)
                                {
                                    m_MonitoringNodes[canAdr]++;
                                }
                                // A subscriber at 0x10 or 0x11 immediately receives the current
                                // position and LED value as two type 7 events.
                                if (canAdr == 0x10 || canAdr == 0x11)
                                {
                                    m_CSBase.Can29Answer(7, CmdNr, 0x02, m_MonProcID, errorCode, m_ActPos);
                                    m_CSBase.Can29Answer(7, CmdNr, 0x03, m_MonProcID, errorCode, m_LEDState);
                                }
                            }
                            else
                            {
                                if (m_MonitoringNodes[canAdr] > 0)
                                {
                                    m_MonitoringNodes[canAdr]--;
                                }
                            }
                            if (CmdClass == 25)
                            {
                                // The class 25 reply echoes the request bytes unchanged.
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, dataBytes);
                            }
                            return true;
                        }
                        break;
                    case 0x11:      // ListMonitoring
                        {
                            if (CmdClass == 24)
                            {
                                // Reports only the settings from the latest monitoring write, not
                                // per-address data.
                                m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode,
                                    m_MonState, m_MonTIntervall, m_MonAdr, m_MonProcID);
                                return true;
                            }
                            if (CmdClass == 21)
                            {
                                // Counts addresses with a nonzero count, not the sum of the
                                // counts.
                                int numSubscribers = 0;
                                foreach (byte subsCounter in m_MonitoringNodes)
                                {
                                    if (subsCounter > 0)
                                    {
                                        numSubscribers++;
                                    }
                                }
                                if (numSubscribers == 0)
                                {
                                    // With no subscribers, a single type 9 reply of four zero
                                    // bytes is sent.
                                    m_CSBase.Can29Answer(
                                        9,
                                        CmdNr,
                                        cmdSubNr,
                                        procID,
                                        errorCode,
                                        (byte)0,
                                        (byte)0,
                                        (byte)0,
                                        (byte)0);
                                }
                                else
                                {
                                    // Visits addresses 0 to 254 in ascending order.
                                    for (byte subscriber = 0; subscriber < 255; subscriber++)
                                    {
                                        if (m_MonitoringNodes[subscriber] > 0)
                                        {
                                            // Type 5 is sent while more than one entry remains and
                                            // type 9 for the last. Example: with subscribers at 16
                                            // and 17, address 16 goes as type 5 (count 2 to 1) and
                                            // 17 as type 9. Each entry shares the stored mode,
                                            // interval and procID.
                                            m_CSBase.Can29Answer(
                                                (short)((numSubscribers > 1) ? 5 : 9),
                                                CmdNr,
                                                cmdSubNr,
                                                procID,
                                                errorCode,
                                                m_MonState, m_MonTIntervall, subscriber, m_MonProcID);
                                            numSubscribers--;
                                        }
                                    }
                                }
                                return true;
                            }
                        }
                        break;
                }
            }
            // Reached for unknown commands and for known subcommands in a class they do not
            // handle.
            return false;
        }
    }
}
