/*
 * Simulates two CAN29 devices: a lamp electronics module and a focus unit. The module registers a
 * BIOS, a base component holding node, init and monitoring state, and two lamp components. When
 * constructed, each lamp finds that base in the device's component list and ORs its presence bits
 * into it. Each lamp handles its own subcommand, storing a new position and acknowledging it; when
 * monitoring is on, it also sends a notice to the process ID stored in the base. The focus device
 * registers only a BIOS and an MTBSimREOFocus component.
 */
using System.Xml;
using System.Threading;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// Simulated lamp electronics module on CAN29 address 40. The module base component comes
    /// before the lamps, which look it up when they are constructed.
    /// </summary>
    public class MTBSimDeviceREOElectronicModule : MTBSimBaseCan29
    {
        protected MTBSimCan29BIOS m_Bios;
        protected MTBSimREOElectronicModuleBase m_ElectronicModuleBase;
        public MTBSimDeviceREOElectronicModule(CZCANSRVLib.CZCom_PortType portType, int portNumber, int baudRate,bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(40, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            m_Bios = new MTBSimCan29BIOS(this, "T89C51CC01", "02.002", "03/08/2004", "CZ-CAN29, 8Bit", "02.001", "03/08/2004", "REO_EM Sim");
            AddComponent(m_Bios);
            // If a lamp constructor finds no base, its reference stays null and the following bit
            // OR throws a NullReferenceException.
            m_ElectronicModuleBase = new MTBSimREOElectronicModuleBase(this);
            AddComponent(m_ElectronicModuleBase);
            AddComponent(new MTBSimREORLLamp(this));
            AddComponent(new MTBSimREOTLLamp(this));
        }
    }

    /// <summary>
    /// Answers node-state and init-state queries, and stores the monitoring settings that lamp
    /// components read when they report a new position.
    /// </summary>
    public class MTBSimREOElectronicModuleBase : IMTBSimCan29Component
    {
        #region members
        protected MTBSimBaseCan29 m_CSBase;
        protected const short errorCode = 0;
        
        /// <summary>
        /// Public so that lamp constructors can OR in their bits. Node state starts at 0x81 and
        /// becomes 0x87 after both lamps; init state starts at 0 and becomes 0x0C.
        /// </summary>
        public byte m_NodeState;
        public byte m_InitState;
        public byte m_MonState;
        /// <summary>
        /// A nonzero m_MonState makes the lamps send notices to m_MonProcID; m_MonTIntervall and
        /// m_MonAdr are only stored and echoed.
        /// </summary>
        public byte m_MonTIntervall;
        public byte m_MonAdr;
        public byte m_MonProcID;
        #endregion
        public MTBSimREOElectronicModuleBase(MTBSimBaseCan29 CSBase)
        {
            m_CSBase = CSBase;

            m_NodeState = 0x81;
            m_InitState = 0;
            m_MonState = 0;
            m_MonTIntervall = 0;
            m_MonAdr = 16;
            m_MonProcID = 0;
        }

        #region IMTBSimCan29Component Members

        

        public void LocksChanged(object locks)
        {
        }

        #endregion

        #region IMTBSimComponent Members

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

        #region IMTBSimCan29Component Members

        /// <summary>
        /// Class 0x18 queries are answered with class 0x08 and the requested bytes. Class 0x1B on
        /// subcommand 0x10 stores four data bytes without a reply. Every other combination returns
        /// false.
        /// </summary>
        public bool ProcessCommand(short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID, byte[] dataBytes)
        {
            if (CmdNr == 0x60 && cmdSubNr == 0x01 && CmdClass == 0x18)
            {
                m_CSBase.Can29Answer(0x08, CmdNr, cmdSubNr, procID, errorCode, new object[] { m_NodeState });
                return true;
            }
            if (CmdNr == 0xC2)
            {
                switch (cmdSubNr)
                {
                    case 0x01:
                        if (CmdClass == 0x18)
                        {
                            m_CSBase.Can29Answer(0x08, CmdNr, cmdSubNr, procID, errorCode, new object[] { m_InitState });
                            return true;
                        }
                        break;
                    case 0x10:
                        if (CmdClass == 0x1B)
                        {
                            // Expects at least four data bytes; fewer make the array index throw.
                            m_MonState = dataBytes[0];
                            m_MonTIntervall = dataBytes[1];
                            m_MonAdr = dataBytes[2];
                            m_MonProcID = dataBytes[3];
                            return true;
                        }
                        break;
                    case 0x11:
                        if (CmdClass == 0x18)
                        {
                            m_CSBase.Can29Answer(0x08, CmdNr, cmdSubNr, procID, errorCode, new object[] { m_MonState, m_MonTIntervall, m_MonAdr, m_MonProcID });
                            return true;
                        }
                        break;
                }
            }
            return false;
        }

        #endregion
    }

    //Description for lamp classes
    public class MTBSimREOElectronicModuleLamp
    {
        #region members
        protected MTBSimBaseCan29 m_CSBase;
        protected const short errorCode = 0;

        protected MTBSimREOElectronicModuleBase m_MTBSimREOElectronicModuleBase;

        protected byte m_DevID;
        protected byte m_ActPos;
        protected byte m_NewPos;
        protected byte m_MaxPos;
        protected byte m_MinPos;

        protected Thread m_MoveThread;
        protected AutoResetEvent m_MoveStart;
        protected AutoResetEvent m_MoveStopped;
        protected bool MoveThreadIsMoving;
        protected bool MoveThreadIsActive;
        #endregion
        /// <summary>
        /// Looks up the base component by exact type in CSBase.Components, so a subclass of the
        /// base would not match. The position starts at 50 within a 0..99 range.
        /// </summary>
        public MTBSimREOElectronicModuleLamp(MTBSimBaseCan29 CSBase)
        {
            m_CSBase = CSBase;

            m_DevID = 0;
            
            m_MTBSimREOElectronicModuleBase = null;
            foreach (IMTBSimCan29Component obj in m_CSBase.Components)
            {
                if (obj.GetType() == typeof(MTBSimREOElectronicModuleBase))
                {
                    m_MTBSimREOElectronicModuleBase = (MTBSimREOElectronicModuleBase)obj;
                    break;
                }
            }
            m_ActPos = 50;
            m_NewPos = 50;
            m_MaxPos = 99;
            m_MinPos = 0;
        }
        #region IMTBSimCan29Component Members
        public void LocksChanged(object locks)
        {
        }
        #endregion
        #region IMTBSimComponent Members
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
    }

    public class MTBSimREORLLamp : MTBSimREOElectronicModuleLamp,IMTBSimCan29Component
    {
        public MTBSimREORLLamp(MTBSimBaseCan29 CSBase)
            : base(CSBase)
        {            
            m_MTBSimREOElectronicModuleBase.m_InitState |= 0x04;
            m_MTBSimREOElectronicModuleBase.m_NodeState |= 0x02;
            m_DevID = 0x91;
        }

        #region IMTBSimCan29Component Members

        /// <summary>
        /// Handles subcommand 0x02 of command 0xC2. Class 0x19 stores dataBytes[0] as the position
        /// after a 10 ms delay, sends a class 0x07 notice when monitoring is on, then acknowledges
        /// with class 0x09 and a zero byte. Class 0x18 answers the position with class 0x08.
        /// </summary>
        public bool ProcessCommand(short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID, byte[] dataBytes)
        {
            if (CmdNr == 0xC2 && cmdSubNr == 0x02)
            {
                if (CmdClass == 0x19)
                {
                    m_NewPos = dataBytes[0];
                    System.Threading.Thread.Sleep(10);
                    m_ActPos = m_NewPos;

                    if (m_MTBSimREOElectronicModuleBase.m_MonState > 0)
                    {
                        // The notice goes to the process ID from the monitoring setup, not the
                        // request's procID, and it is sent before the acknowledgment.
                        m_CSBase.Can29Answer(0x07, CmdNr, 0x02, m_MTBSimREOElectronicModuleBase.m_MonProcID, errorCode, new object[] { m_ActPos });
                    }
                    m_CSBase.Can29Answer(0x09, CmdNr, cmdSubNr, procID, errorCode, new object[] { (byte)0x00 });
                    return true;
                }
                if (CmdClass == 0x18)
                {
                    m_CSBase.Can29Answer(0x08, CmdNr, cmdSubNr, procID, errorCode, new object[] { m_ActPos });
                    return true;
                }
            }
            return false;
        }

        #endregion
    }

    public class MTBSimREOTLLamp : MTBSimREOElectronicModuleLamp, IMTBSimCan29Component
    {
        public MTBSimREOTLLamp(MTBSimBaseCan29 CSBase)
            : base(CSBase)
        {
            m_MTBSimREOElectronicModuleBase.m_NodeState |= 0x04;
            m_MTBSimREOElectronicModuleBase.m_InitState |= 0x08;
            m_DevID = 0x92;
        }
        #region IMTBSimCan29Component Members

        /// <summary>
        /// Behaves like the other lamp but on subcommand 0x03, and its notice also carries
        /// subcommand 0x03.
        /// </summary>
        public bool ProcessCommand(short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID, byte[] dataBytes)
        {
            if (CmdNr == 0xC2 && cmdSubNr == 0x03)
            {
                if (CmdClass == 0x19)
                {
                    m_NewPos = dataBytes[0];
                    System.Threading.Thread.Sleep(10);
                    m_ActPos = m_NewPos;

                    if (m_MTBSimREOElectronicModuleBase.m_MonState > 0)
                    {
                        m_CSBase.Can29Answer(0x07, CmdNr, 0x03, m_MTBSimREOElectronicModuleBase.m_MonProcID, errorCode, new object[] { m_ActPos });
                    }
                    m_CSBase.Can29Answer(0x09, CmdNr, cmdSubNr, procID, errorCode, new object[] { (byte)0x00 });
                    return true;
                }
                if (CmdClass == 0x18)
                {
                    m_CSBase.Can29Answer(0x08, CmdNr, cmdSubNr, procID, errorCode, new object[] { m_ActPos });
                    return true;
                }
            }
            return false;
        }

        #endregion
    }
    //---------------------------------------------------------------------------------
    public class MTBSimDeviceREOFocus : MTBSimBaseCan29
    {
        protected MTBSimCan29BIOS m_Bios;

        protected MTBSimREOFocus m_Focus;

        public MTBSimDeviceREOFocus(CZCANSRVLib.CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(36, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            m_Bios = new MTBSimCan29BIOS(this, "T89C51CC01", "02.002", "03/08/2004", "CZ-CAN29, 8Bit", "03.000", "10/25/2007", "REO_MF Sim");
            AddComponent(m_Bios);

            m_Focus = new MTBSimREOFocus(this);
            AddComponent(m_Focus);
        }
    }
}
