using System.Xml;

using CZCANSRVLib;
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// PeCon CO2 module commands.
    /// </summary>
    public class MTBSimPeConCO2ModuleCommands : IMTBSimCan29Component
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
        /// PowerLevel of the fan.
        /// </summary>
        private byte m_FanPowerLevel;

        /// <summary>
        /// PowerLevel of the gas pump.
        /// </summary>
        private byte m_GasPumpPowerLevel;

        /// <summary>
        ///  min actuating value in 1/10 %.
        /// </summary>
        private short m_MinActuatingValue;

        /// <summary>
        /// correction factor in 1/1000.
        /// </summary>
        private short m_CorrectionFactor;

        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="CSBase"></param>
        public MTBSimPeConCO2ModuleCommands(IMTBSimPeConModuleBase CSBase)
        {
            // Default levels are stored as given. Writes accept any byte, with no range check.
            this.m_CSBase = CSBase;
            this.m_CmdNr = 0xB1;
            this.m_FanPowerLevel = 2;
            this.m_GasPumpPowerLevel = 3;
            // 17 means 1.7 % in tenths of a percent. The correction factor of 10 means 0.010 in
            // thousandths.
            this.m_MinActuatingValue = 17;
            this.m_CorrectionFactor = 10;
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

            // Data byte 0 is only echoed back. Any address is accepted.
            byte CanID = dataBytes[0];

            short errorCode = 0;

            // This component shares 0xB0 with the base and temperature commands. It owns
            // sub-commands 35 to 38.
            if (CmdNr == 0xB0)
            {
                switch (cmdSubNr)
                {
                    case 35:		// FanPowerLevel
                        if ((CmdClass == 27) || (CmdClass == 25))
                        {
                            // A write needs the value in data byte 1. A one-byte request throws
                            // here.
                            byte nValue = dataBytes[1];
                            if (nValue != this.m_FanPowerLevel)
                            {
                                if ((m_CSBase.MonitoringNodes[16] > 0) || (m_CSBase.MonitoringNodes[17] > 0))
                                    ((MTBSimBaseCan29)this.m_CSBase).Can29Answer(7, CmdNr, cmdSubNr, procID, errorCode,
                                                    new object[] { CanID, nValue });
                            }
                            this.m_FanPowerLevel = nValue;
                            if (CmdClass == 25)
                                ((MTBSimBaseCan29)this.m_CSBase).Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode,
                                                    new object[] { CanID, this.m_FanPowerLevel });
                            return true;
                        }
                        if (CmdClass == 24)
                        {
                            ((MTBSimBaseCan29)this.m_CSBase).Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode,
                                                    new object[] { CanID, this.m_FanPowerLevel });
                            return true;
                        }
                        break;

                    case 36:		// GasPumpPowerLevel
                        if ((CmdClass == 27) || (CmdClass == 25))
                        {
                            byte nValue = dataBytes[1];
                            if (nValue != this.m_GasPumpPowerLevel)
                            {
                                if ((m_CSBase.MonitoringNodes[16] > 0) || (m_CSBase.MonitoringNodes[17] > 0))
                                    ((MTBSimBaseCan29)this.m_CSBase).Can29Answer(7, CmdNr, cmdSubNr, procID, errorCode,
                                                    new object[] { CanID, nValue });
                            }
                            this.m_GasPumpPowerLevel = nValue;
                            if (CmdClass == 25)
                                ((MTBSimBaseCan29)this.m_CSBase).Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode,
                                                    new object[] { CanID, this.m_GasPumpPowerLevel });
                            return true;
                        }
                        if (CmdClass == 24)
                        {
                            ((MTBSimBaseCan29)this.m_CSBase).Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode,
                                                    new object[] { CanID, this.m_GasPumpPowerLevel });
                            return true;
                        }
                        break;

                    case 37:		// MinActuatingValue
                        if ((CmdClass == 27) || (CmdClass == 25))
                        {
                            // Unlike the power levels, these two short settings are stored without
                            // a change event to monitors, even when the value changes.
                            this.m_MinActuatingValue = MTBTool.ConvertCan29Short(dataBytes, 1);
                            if (CmdClass == 25)
                                ((MTBSimBaseCan29)this.m_CSBase).Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode,
                                                    new object[] { CanID, this.m_MinActuatingValue });
                            return true;
                        }
                        if (CmdClass == 24)
                        {
                            ((MTBSimBaseCan29)this.m_CSBase).Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode,
                                                    new object[] { CanID, this.m_MinActuatingValue });
                            return true;
                        }
                        break;

                    case 38:		// CorrectionFactor
                        if ((CmdClass == 27) || (CmdClass == 25))
                        {
                            // The value is read as a Can29 short from byte 1 onward. A request
                            // shorter than that fails before anything is stored.
                            this.m_CorrectionFactor = MTBTool.ConvertCan29Short(dataBytes, 1);
                            if (CmdClass == 25)
                                ((MTBSimBaseCan29)this.m_CSBase).Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode,
                                                    new object[] { CanID, this.m_CorrectionFactor });
                            return true;
                        }
                        if (CmdClass == 24)
                        {
                            ((MTBSimBaseCan29)this.m_CSBase).Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode,
                                                    new object[] { CanID, this.m_CorrectionFactor });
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
