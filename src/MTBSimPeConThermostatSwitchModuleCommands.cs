using System.Xml;

using CZCANSRVLib;
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// PeCon Thermostat switch commands.
    /// </summary>
    public class MTBSimPeConThermostatSwitchModuleCommands : IMTBSimCan29Component
    {
        #region Error defines

        #endregion

        #region Member
        /// <summary>
        /// Connection to the Base of the simulation.
        /// </summary>
        protected IMTBSimPeConModuleBase m_CSBase;
        /// <summary>
        /// CAN address of the object.
        /// </summary>
        protected byte m_CanID;

        /// <summary>
        /// Can29 command subcode.
        /// </summary>
        protected short m_CmdNr;

        /// <summary>
        /// Active thermostat 1/0.
        /// </summary>
        private byte m_ActiveThermostat;

        /// <summary>
        /// Enable rs232, thermostat sends cyclically status and error info..
        /// </summary>
        private byte m_RS232Communication;
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="CSBase"></param>
        public MTBSimPeConThermostatSwitchModuleCommands(IMTBSimPeConModuleBase CSBase)
        {
            // The thermostat switch owns sub-commands 40 and 41 under 0xB0. Other 0xB0 handlers
            // must keep clear of them.
            this.m_CSBase = CSBase;
            this.m_CmdNr = 0xB1;
            // Thermostat 1 starts active and the serial link starts off. Any byte written is
            // stored as sent.
            this.m_ActiveThermostat = 1;
            this.m_RS232Communication = 0;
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
		///   Process a received CAN command.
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

            // The address byte is echoed in every reply and event, but requests are not filtered
            // on it.
            byte CanID = dataBytes[0];

            short errorCode = 0;

            if (CmdNr == 0xB0)
            {
                switch (cmdSubNr)
                {
                    case 40:		// Active thermostat
                        if ((CmdClass == 27) || (CmdClass == 25))
                        {
                            // A write needs a second data byte. With only the address, this index
                            // throws.
                            byte nValue = dataBytes[1];
                            if (nValue != this.m_ActiveThermostat)
                            {
                                // The change event is sent only when the value really changes and
                                // node 16 or 17 is monitored.
                                if ((m_CSBase.MonitoringNodes[16] > 0) || (m_CSBase.MonitoringNodes[17] > 0))
                                    ((MTBSimBaseCan29)this.m_CSBase).Can29Answer(7, CmdNr, cmdSubNr, procID, errorCode,
                                                    new object[] { CanID, nValue });
                            }
                            // These settings ignore the lock mask.
                            this.m_ActiveThermostat = nValue;
                            if (CmdClass == 25)
                                ((MTBSimBaseCan29)this.m_CSBase).Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode,
                                                    new object[] { CanID, this.m_ActiveThermostat });
                            return true;
                        }
                        if (CmdClass == 24)
                        {
                            ((MTBSimBaseCan29)this.m_CSBase).Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode,
                                                    new object[] { CanID, this.m_ActiveThermostat });
                            return true;
                        }
                        break;

                    case 41:		// RS232 communication
                        if ((CmdClass == 27) || (CmdClass == 25))
                        {
                            byte nValue = dataBytes[1];
                            if (nValue != this.m_RS232Communication)
                            {
                                if ((m_CSBase.MonitoringNodes[16] > 0) || (m_CSBase.MonitoringNodes[17] > 0))
                                    ((MTBSimBaseCan29)this.m_CSBase).Can29Answer(7, CmdNr, cmdSubNr, procID, errorCode,
                                                    new object[] { CanID, nValue });
                            }
                            this.m_RS232Communication = nValue;
                            if (CmdClass == 25)
                                ((MTBSimBaseCan29)this.m_CSBase).Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode,
                                                    new object[] { CanID, this.m_RS232Communication });
                            return true;
                        }
                        if (CmdClass == 24)
                        {
                            ((MTBSimBaseCan29)this.m_CSBase).Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode,
                                                    new object[] { CanID, this.m_RS232Communication });
                            return true;
                        }
                        break;
                }
            }
            return false;
        }
        #endregion
    }
}
