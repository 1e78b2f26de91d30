/*
 * Simulates a CAN29 device at address 101, built from a BIOS component and a command component.
 * The command component answers exactly one query. It leaves every other command to other
 * components by returning false, and its lifecycle methods do nothing.
 */
using System;
using System.Xml;
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
    public class MTBSimDeviceWegaDL450 : MTBSimBaseCan29
    {
        #region Member
        protected MTBSimCan29BIOS m_Bios;
        protected MTBSimWegaDL450 m_Commands;
        #endregion

        public MTBSimDeviceWegaDL450(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(101, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            m_Bios = new MTBSimCan29BIOS(this, "ARM7_LPC2368", "00.922", "10/18/2010", "LPC2368_BIOS", "01.000", "01/07/2011", "AZO_TLBase450 Sim");
            AddComponent(m_Bios);

            m_Commands = new MTBSimWegaDL450(this);
            AddComponent(m_Commands);            
        }

    }

    public class MTBSimWegaDL450 : IMTBSimCan29Component
    {
        #region Member
        protected MTBSimBaseCan29 m_CSBase;
        protected const Int16 errorCode = 0x00;
        private Random m_random = new System.Random();
        #endregion

        #region Construktoren
        public MTBSimWegaDL450(MTBSimBaseCan29 CSBase)
        {
            m_CSBase = CSBase;
        }
        #endregion

        #region IMTBSimComponent Members
        /// <summary>
        /// Messagefunktion, die von der Hardwaresimulationsklasse
        /// aufgerufen wird, wenn sich die Locks in den Systemvariablen ändern.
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
        #endregion

        public bool ProcessCommand(Int16 DestAddr, Int16 SourceAddr, Int16 CmdClass, Int16 CmdNr, Int16 cmdSubNr, Int16 procID, byte[] dataBytes)
        {           
            // Only class 0x18, command 0xA0, subcommand 0x01 is answered. The reply echoes the
            // command and subcommand with errorCode 0 and the single data byte 1. The request's
            // addresses and data bytes are not read.
            if (CmdNr == 0xA0 && cmdSubNr == 0x01 && CmdClass == 0x18) // Typ abfragen
            {
                m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, (byte)1);
                return true;
            }
            return false;
        }
    }
}
