/*
 * Simulates the main system-control node on a CAN29 bus. The component answers node-state queries
 * and a set of PMC subcommands. It keeps the monitoring subscriptions, the snap flag and the
 * temporarily-disabled function mask that those subcommands read and write. ProcessCommand matches
 * the command number, subcommand and class. Each handled combination replies through the owning
 * MTBSimBaseCan29's Can29Answer with error code 0 and returns true. Any other combination returns
 * false without replying. Subscriptions are counted per CAN address, and a GET_ALL request
 * produces one answer for each address with a nonzero count.
 */
using System.Xml;
using System.Timers;
using ZENLELIO.MTB.MicControl;


namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// encapsulates the logic of WGA-System control device
    /// </summary>
    public class MTBSimWegaMain :IMTBSimCan29Component
    {
        /// <summary>
        /// Reference to the simulation filter
        /// </summary>
        protected MTBSimBaseCan29 m_CSBase;
        /// <summary>
        /// the error code type for answers
        /// </summary>
        protected const short errorCode = 0;
        /// <summary>
        /// the current node status
        /// </summary>
        protected byte m_NodeState;
        /// <summary>
        /// The current init status
        /// </summary>
        protected byte m_InitState;
        /// <summary>
        /// The current monitoring state: 0: no monitoring, 1: monitoring is activ
        /// </summary>
        private byte m_MonState;
        /// <summary>
        /// The monitoring intervall (0-254: Intervall in calls per second)
        /// </summary>
        private byte m_MonTIntervall;
        /// <summary>
        /// The node to send monitoring informations the the current node (0..255: CAN address)
        /// </summary>
        private byte m_MonAdr;
        /// <summary>
        /// the process ID of monitoring
        /// </summary>
        private byte m_MonProcID;
        /// <summary>
        /// Liste of delegate-nodes which want to receive the current node monitoring
        /// </summary>
        public byte[] m_MonitoringNodes;
        /// <summary>
        /// Snap available flag
        /// </summary>
        protected byte m_SnapAvailable;
        /// <summary>
        /// The temporary off functions (call of function 45 41 04)
        /// </summary>
        private uint m_TemporaryOffFunctions;

        /// <summary>
        /// Initializes a new instance of the <see cref="MTBSimWegaMain"/> class.
        /// </summary>
        /// <param name="CSBase">The cs base.</param>
        public MTBSimWegaMain(MTBSimBaseCan29 CSBase)
        {
            // The owning CAN device; every answer is sent through it.
            m_CSBase = CSBase;
            // The node reports itself as ready and freshly reset until something changes this
            // value. Nothing in this component changes it.
            m_NodeState = MTBTool.NODESTATE_READY | MTBTool.NODESTATE_AFTER_RESET;
            // Returned as-is by the COM_PMC_INIT_STATE query.
            m_InitState = MTBTool.NODEINITSTATE_OK;

            // Changed only by a USED_SET of COM_PMC_GET_SNAPINFO.
            m_SnapAvailable = 0;
            // No functions are switched off at start. A USED_SET of COM_PMC_TEMP_OFF_FUNCTIONS
            // replaces the whole mask.
            m_TemporaryOffFunctions = 0;

            // Monitoring starts off. The address 16 below is what GET_MON_ID_SUPER reports before
            // any subscription has been set.
            m_MonState = 0;
            m_MonTIntervall = 0;
            m_MonAdr = 16;
            m_MonProcID = 0;

            // One counter for each possible byte address, so any dataBytes[2] value can index it
            // without a range check.
            m_MonitoringNodes = new byte[256]; //monitoring has not current node: MTBTool.DeviceMain
            // All counts start at zero, meaning no node is subscribed.
            for (int i = 0; i < m_MonitoringNodes.Length; i++)  //ongoing monitoring connections
            {
                m_MonitoringNodes[i] = 0;
            }
        }


        #region IMTBSimCan29Component Member

        /// <summary>
        /// process if a lock is set/removed
        /// </summary>
        /// <param name="locks">The list of locks</param>
        public void LocksChanged(object locks)
        {
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources            
        /// </summary>
        public void Dispose()
        {

        }

        /// <summary>
        /// Inits the component with configuration data in XML-Format
        /// </summary>
        /// <param name="node">The XML-node with the configuration data</param>
        public void InitFromXML(XmlNode node)
        {

        }


        /// <summary>
        /// starts the simulation
        /// </summary>
        public void StartSimulation()
        {

        }

        #endregion
        #region ICsSimDeviceComponent Member

        /// <summary>
        /// processes a command
        /// </summary>
        /// <param name="DestAddr">The destination address</param>
        /// <param name="SourceAddr">The source address</param>
        /// <param name="CmdClass">The command class</param>
        /// <param name="CmdNr">The command number</param>
        /// <param name="cmdSubNr">The sub command number</param>
        /// <param name="procID">The ProcID</param>
        /// <param name="dataBytes">The data bytes</param>
        /// <returns>true if the command was processed</returns>
        public bool ProcessCommand(short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID, byte[] dataBytes)
        {
            // Only the GET class of the node-state command is answered. It carries the single
            // state byte.
            if ((CmdNr == MTBTool.MAIN_NODESTATE) && (cmdSubNr == MTBTool.MAIN_NODESTATE_SUB) && (CmdClass == MTBTool.CMDCLASS_GET))
            {
                m_CSBase.Can29Answer(
                                        MTBTool.CMDCLASS_ANSWER,
                                        CmdNr, cmdSubNr,
                                        procID,
                                        errorCode,
                                        new object[] { m_NodeState }
                                     );
                return true;
            }
            else if (CmdNr == MTBTool.COM_PMC)
            {
                // Every PMC subcommand below checks the command class itself. An unmatched class
                // breaks out to the final false.
                switch (cmdSubNr)
                {
                    case (MTBTool.COM_PMC_INIT_STATE):
                        if (CmdClass == MTBTool.CMDCLASS_GET)
                        {
                            m_CSBase.Can29Answer(
                                                    MTBTool.CMDCLASS_ANSWER,
                                                    CmdNr, cmdSubNr, procID,
                                                    errorCode,
                                                    new object[] { m_InitState }
                                                 );
                            return true;
                        }
                        break;
                    case MTBTool.COM_PMC_GET_MON_ID:
                        // Expected data layout: [0] monitoring state, [1] interval, [2] receiving
                        // node address, [3] procID. The state is always overwritten, but the other
                        // values are stored only when the state is nonzero.
                        if ((CmdClass == MTBTool.CMDCLASS_SET) || (CmdClass == MTBTool.CMDCLASS_USED_SET))
                        {
                            m_MonState = dataBytes[0];
                            byte receivingMonNode = dataBytes[2];
                            if (m_MonState > 0)
                            {
                                m_MonAdr = receivingMonNode;
                                m_MonTIntervall = dataBytes[1];
                                m_MonProcID = dataBytes[3];
                                // The count per address stops at 254, so repeated subscriptions
                                // cannot wrap the byte.
                                if (m_MonitoringNodes[receivingMonNode] < 254)
                                {
                                    m_MonitoringNodes[receivingMonNode]++;
                                }
                            }
                            else
                            {
                                // Unsubscribing never takes the count below zero. An unsubscribe
                                // for an address that was never subscribed changes nothing.
                                if (m_MonitoringNodes[receivingMonNode] > 0)
                                {
                                    m_MonitoringNodes[receivingMonNode]--;
                                }
                            }
                            // Only the USED_SET form is answered, and the reply echoes the
                            // received data bytes. A plain SET is handled without any reply.
                            if (CmdClass == MTBTool.CMDCLASS_USED_SET)
                            {
                                //send answer
                                m_CSBase.Can29Answer(
                                                        MTBTool.CMDCLASS_USED_ANSWER,
                                                        CmdNr, cmdSubNr, procID,
                                                        errorCode,
                                                        new object[] { dataBytes }
                                                     );
                            }
                            return true;
                        }
                        break;
                    case (MTBTool.COM_PMC_GET_MON_ID_SUPER):
                        // GET returns the most recently stored state, interval, address and
                        // procID, whichever node set them.
                        if (CmdClass == MTBTool.CMDCLASS_GET)
                        {
                            //send answer
                            m_CSBase.Can29Answer(
                                                    MTBTool.CMDCLASS_ANSWER,
                                                    CmdNr, cmdSubNr,
                                                    procID,
                                                    errorCode,
                                                    new object[] { m_MonState, m_MonTIntervall, m_MonAdr, m_MonProcID }
                                                 );
                            return true;
                        }
                        else if (CmdClass == MTBTool.CMDCLASS_GET_ALL)
                        {
                            // First counts how many addresses have at least one subscription. This
                            // count decides both how many answers are sent and how each one is
                            // marked.
                            int cnt = 0;
                            foreach (byte subscriptionCount in m_MonitoringNodes)
                            {
                                if (subscriptionCount > 0)
                                {
                                    cnt++;
                                }
                            }
                            // With no subscriber, a single answer of four zero bytes still
                            // completes the GET_ALL request.
                            if (cnt == 0)
                            {
                                m_CSBase.Can29Answer(
                                                        MTBTool.CMDCLASS_ANSWER_ALL,
                                                        CmdNr, cmdSubNr,
                                                        procID,
                                                        errorCode,
                                                        new object[] { (byte)0, (byte)0, (byte)0, (byte)0 }
                                                      );
                            }
                            else
                            {
                                // Sends one answer per subscribed address, and cnt counts down the
                                // ones still to send. Every answer but the last uses class 5; the
                                // last uses CMDCLASS_ANSWER_ALL. For example, with nodes 16 and 32
                                // subscribed, node 16 goes out with class 5 (cnt 2), then node 32
                                // with CMDCLASS_ANSWER_ALL (cnt 1). Each answer carries the shared
                                // state, interval and procID, with the node's own address.
                                for (byte bNr = 0; bNr < 255; bNr++)
                                {
                                    if (m_MonitoringNodes[bNr] > 0)
                                    {
                                        //send answer
                                        m_CSBase.Can29Answer(
                                                                (short)((cnt > 1) ? 5 : MTBTool.CMDCLASS_ANSWER_ALL),
                                                                CmdNr, cmdSubNr,
                                                                procID,
                                                                errorCode,
                                                                new object[] { m_MonState, m_MonTIntervall, bNr, m_MonProcID }
                                                            );
                                        cnt--;
                                    }
                                }
                            }
                            return true;
                        }
                        break;
                    case MTBTool.COM_PMC_GET_SNAPINFO:
                        if (CmdClass == MTBTool.CMDCLASS_GET)
                        {
                            m_CSBase.Can29Answer(
                                                    MTBTool.CMDCLASS_ANSWER,
                                                    CmdNr, cmdSubNr,
                                                    procID,
                                                    errorCode,
                                                    new object[] { m_SnapAvailable }
                                                 );
                            return true;
                        }
                        else if (CmdClass == MTBTool.CMDCLASS_USED_SET)
                        {
                            // A nonzero first data byte stores 0 and a zero byte stores 1. The
                            // acknowledgement carries no data.
                            m_SnapAvailable = (dataBytes[0] > 0) ? (byte)0 : (byte)1;
                            //send answer
                            m_CSBase.Can29Answer(
                                                    MTBTool.CMDCLASS_USED_ANSWER,
                                                    CmdNr, cmdSubNr, procID,
                                                    errorCode,
                                                    new object[] { }
                                                 );
                            return true;
                        }
                        break;
                    case MTBTool.COM_PMC_TEMP_OFF_FUNCTIONS:
                        if (CmdClass == MTBTool.CMDCLASS_GET)
                        {
                            m_CSBase.Can29Answer(
                                                    MTBTool.CMDCLASS_ANSWER,
                                                    CmdNr, cmdSubNr, procID,
                                                    errorCode,
                                                    new object[] { m_TemporaryOffFunctions }
                                                 );
                            return true;
                        }
                        else if (CmdClass == MTBTool.CMDCLASS_USED_SET)
                        {
                            // The mask is built from the data bytes starting at index 0, using
                            // MTBTool.ConvertCan29ULong.
                            m_TemporaryOffFunctions = MTBTool.ConvertCan29ULong(dataBytes, 0);
                            //send broken answer !!
                            m_CSBase.Can29Answer(
                                                    MTBTool.CMDCLASS_BROKENANSWER,
                                                    CmdNr, cmdSubNr, procID,
                                                    errorCode,
                                                    new object[] { m_TemporaryOffFunctions }
                                                 );
                            //send answer
                            m_CSBase.Can29Answer(
                                                    MTBTool.CMDCLASS_USED_ANSWER,
                                                    CmdNr, cmdSubNr, procID,
                                                    errorCode,
                                                    new object[] { }
                                                 );
                            // Two answers go out in order. First a CMDCLASS_BROKENANSWER carrying
                            // the new mask, then an empty CMDCLASS_USED_ANSWER that closes the
                            // request.
                            return true;
                        }
                        break;
                    case MTBTool.COM_PMC_STANDBY:
                        if (CmdClass == MTBTool.CMDCLASS_GET)
                        {
                            // The reply echoes the first request data byte followed by 0. It reads
                            // dataBytes[0], so a GET without data bytes cannot be answered.
                            m_CSBase.Can29Answer(
                                                    MTBTool.CMDCLASS_ANSWER,
                                                    CmdNr, cmdSubNr,
                                                    procID,
                                                    errorCode,
                                                    new object[] { dataBytes[0], 0 }
                                                 );
                            return true;
                        }
                        break;
                }
            }

            // Returning false tells the caller that this component did not handle the command.
            return false;
        }

        #endregion
    }

}
