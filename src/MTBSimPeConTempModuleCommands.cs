using System.Xml;

using CZCANSRVLib;
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// PeCon Temperature module commands.
    /// </summary>
    public class MTBSimPeConTempModuleCommands : IMTBSimCan29Component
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
        /// Ext. calibration in 1/10 °C.
        /// </summary>
        private short m_ExtCalibrationSensor;

        /// <summary>
        /// Actual relative humidity in %.
        /// </summary>
        private short m_ExtHumiditySensor;

        /// <summary>
        /// Actual relative humidity on/off.
        /// </summary>
        private byte m_ExtHumiditySensorOn;

        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="CSBase"></param>
        public MTBSimPeConTempModuleCommands(IMTBSimPeConModuleBase CSBase)
        {
            // All commands here use data byte 0 as the address only for the reply. Nothing is
            // filtered by address.
            this.m_CSBase = CSBase;
            this.m_CmdNr = 0xB1;
            // These are fixed readings: 23.4 °C calibration in tenths and 56 % humidity. Nothing
            // changes them.
            this.m_ExtCalibrationSensor = 234;
            this.m_ExtHumiditySensor = 56;
            this.m_ExtHumiditySensorOn = 0;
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

            // Main command 0xB0 is shared with the base and other module command sets. Sub-command
            // numbers alone decide who answers, so they must not overlap.
            byte CanID = dataBytes[0];

            short errorCode = 0;

            // m_CmdNr (0xB1) is not used for dispatch here. Requests must arrive on 0xB0.
            if (CmdNr == 0xB0)
            {
                switch (cmdSubNr)
                {
                    case 32:        // Ext. calibration
                        if (CmdClass == 24)
                        {
                            ((MTBSimBaseCan29)this.m_CSBase).Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode,
                                                            new object[] { CanID, this.m_ExtCalibrationSensor });
                            return true;
                        }
                        break;

                    case 33:        // Humidity sensor
                        if (CmdClass == 24)
                        {
                            ((MTBSimBaseCan29)this.m_CSBase).Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode,
                                                            new object[] { CanID, this.m_ExtHumiditySensor });
                            return true;
                        }
                        break;

                    case 34:        // Humidity sensor on/off
                        if ((CmdClass == 27) || (CmdClass == 25))
                        {
                            // A write needs a second data byte. With only the address byte, this
                            // index throws.
                            byte newValue = dataBytes[1];
                            if (newValue != this.m_ExtHumiditySensorOn)
                            {
                                // The change event echoes the request's own sub-command and
                                // process id.
                                if ((m_CSBase.MonitoringNodes[16] > 0) || (m_CSBase.MonitoringNodes[17] > 0))
                                    ((MTBSimBaseCan29)this.m_CSBase).Can29Answer(7, CmdNr, cmdSubNr, procID, errorCode,
                                                new object[] { CanID, newValue });
                            }
                            // Humidity on/off is not checked against the lock mask.
                            this.m_ExtHumiditySensorOn = newValue;
                            if (CmdClass == 25)
                                ((MTBSimBaseCan29)this.m_CSBase).Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode,
                                                new object[] { CanID, this.m_ExtHumiditySensorOn });
                            return true;
                        }
                        if (CmdClass == 24)
                        {
                            ((MTBSimBaseCan29)this.m_CSBase).Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode,
                                                            new object[] { CanID, this.m_ExtHumiditySensorOn });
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
