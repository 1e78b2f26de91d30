/*
 * Simulates devices for a larger program. Several PeCon and ibidi environment modules each pass
 * fixed numbers and a name to a shared base, then register their channel components and one
 * command component. An AxioImagerD1 changer on a CAN29 bus handles the rest. For the changer,
 * ProcessCommand filters requests by the CAN id in the first data byte and dispatches on command
 * class and sub-number. MoveAbs and MoveRel validate a target and call StartMove, which stops any
 * running move and wakes a single background thread. That thread steps the shared m_ActPos slot by
 * slot, sends position notifications and the completion, and updates a status-bits object, which
 * reports monitored bit changes on the bus and raises Changed. m_status must be assigned by the
 * derived constructor before any command reaches the base ProcessCommand.
 */
using System;
using System.Windows.Forms;
using System.Threading;

using MTBTool = ZENLELIO.MTB.MicControl.MTBTool;
using ZENLELIO.MTB.MicControl;
using System.Xml;
using System.Diagnostics;


namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// PeCon CO2 - module
    /// </summary>
    public class MTBSimDevicePeConCO2Module : MTBSimDevicePeConModuleBase
    {
        private MTBSimPeConChannel m_Dev1;
        private MTBSimPeConChannel m_Dev2;
        private MTBSimPeConCO2ModuleCommands m_cmd;
        /// <summary>
        /// Passes 74 and the display name to the base together with the port settings; the ibidi
        /// CO2 module below passes the same 74. Channels "1" and "2" are registered before the
        /// command component, so AddComponent receives them in that order.
        /// </summary>
        public MTBSimDevicePeConCO2Module(CZCANSRVLib.CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(portType, portNumber, baudRate, handShake, IPAddr_USB, 74, "PeCon_CO2 Sim", RS232DataBits, RS232Parity, RS232StopBits)
        {
            // 200: 'CO2 Channel'
            m_Dev1 = new MTBSimPeConChannel(this, "1", 200, "CO2 Channel", 3);
            AddComponent(m_Dev1);

            // CO2 Modul: '999'
            m_Dev2 = new MTBSimPeConChannel(this, "2", 999, "Humidifier Channel", 3);
            AddComponent(m_Dev2);

            // The command component is built with the module itself and added last, after both
            // channels.
            m_cmd = new MTBSimPeConCO2ModuleCommands(this);
            AddComponent(m_cmd);
        }
    }

    /// <summary>
    /// PeCon O2 - module
    /// </summary>
    public class MTBSimDevicePeConO2Module : MTBSimDevicePeConModuleBase
    {
        private MTBSimPeConChannel m_Dev1;
        private MTBSimPeConCO2ModuleCommands m_cmd;
        /// <summary>
        /// Passes 75 to the base and registers one channel, then reuses the CO2 module command
        /// class instead of a class of its own.
        /// </summary>
        public MTBSimDevicePeConO2Module(CZCANSRVLib.CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(portType, portNumber, baudRate, handShake, IPAddr_USB, 75, "PeCon_O2 Sim", RS232DataBits, RS232Parity, RS232StopBits)
        {
            // O2 Modul: '250'
            m_Dev1 = new MTBSimPeConChannel(this, "1", 250, "O2 Channel", 3);
            AddComponent(m_Dev1);

            m_cmd = new MTBSimPeConCO2ModuleCommands(this);
            AddComponent(m_cmd);
        }
    }
    /// <summary>
    /// PeCon AirHeater - module
    /// </summary>
    public class MTBSimDevicePeConAirHeaterModule : MTBSimDevicePeConModuleBase
    {
        private MTBSimPeConChannel m_Dev1;
        private MTBSimPeConCO2ModuleCommands m_cmd;
        /// <summary>
        /// Passes 76 to the base and registers one channel whose last argument is 4, then the same
        /// CO2 module command class as the gas modules.
        /// </summary>
        public MTBSimDevicePeConAirHeaterModule(CZCANSRVLib.CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(portType, portNumber, baudRate, handShake, IPAddr_USB, 76, "PeCon_AirHeater Sim", RS232DataBits, RS232Parity, RS232StopBits)
        {
            // 'Air Heater' Modul: '999'
            m_Dev1 = new MTBSimPeConChannel(this, "1", 999, "Air Heater", 4);
            AddComponent(m_Dev1);

            m_cmd = new MTBSimPeConCO2ModuleCommands(this);
            AddComponent(m_cmd);
        }
    }
    /// <summary>
    /// PeCon ThermoStat Switch - module
    /// </summary>
    public class MTBSimDevicePeConThermostatSwitchModule : MTBSimDevicePeConModuleBase
    {
        private MTBSimPeConChannel m_Dev1;
        private MTBSimPeConChannel m_Dev2;
        private MTBSimPeConThermostatSwitchModuleCommands m_cmd;
        /// <summary>
        /// Passes 78 to the base and registers two channels that share 999 but differ in their last
        /// argument (1 and 3). Only these are followed by the thermostat switch command class.
        /// </summary>
        public MTBSimDevicePeConThermostatSwitchModule(CZCANSRVLib.CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(portType, portNumber, baudRate, handShake, IPAddr_USB, 78, "PeCon_ThermSwitch Sim", RS232DataBits, RS232Parity, RS232StopBits)
        {
            m_Dev1 = new MTBSimPeConChannel(this, "1", 999, "Circulator 1", 1);
            AddComponent(m_Dev1);
            m_Dev2 = new MTBSimPeConChannel(this, "2", 999, "Circulator 2", 3);
            AddComponent(m_Dev2);

            m_cmd = new MTBSimPeConThermostatSwitchModuleCommands(this);
            AddComponent(m_cmd);
        }
    }
    #region ibidi Temperature - module
    /// <summary>
    /// ibidi Temperature - module
    /// </summary>
    public class MTBSimDeviceIbidiTemperatureModule : MTBSimDevicePeConModuleBase
    {
        private MTBSimPeConChannel m_Dev1;
        private MTBSimPeConChannel m_Dev2;
        private MTBSimPeConChannel m_Dev3;
        private MTBSimPeConChannel m_Dev4;
        private MTBSimPeConTempModuleCommands m_cmd;
        /// <summary>
        /// Passes 73 to the base and registers four channels, all with 900 and last arguments 1, 2,
        /// 1 and 4, in id order "1" to "4". The temperature command component is added after them.
        /// </summary>
        public MTBSimDeviceIbidiTemperatureModule(CZCANSRVLib.CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(portType, portNumber, baudRate, handShake, IPAddr_USB, 73, "ibidi_DevHeater Sim", RS232DataBits, RS232Parity, RS232StopBits)
        {
            m_Dev1 = new MTBSimPeConChannel(this, "1", 900, "Lid", 1);
            AddComponent(m_Dev1);
            m_Dev2 = new MTBSimPeConChannel(this, "2", 900, "Plate", 2);
            AddComponent(m_Dev2);
            m_Dev3 = new MTBSimPeConChannel(this, "3", 900, "Obj", 1);
            AddComponent(m_Dev3);
            m_Dev4 = new MTBSimPeConChannel(this, "4", 900, "XL", 4);
            AddComponent(m_Dev4);
            m_cmd = new MTBSimPeConTempModuleCommands(this);
            AddComponent(m_cmd);
        }
    }
    #endregion
    #region ibidi xxx - module
    /// <summary>
    /// ibidi CO2 - module
    /// </summary>
    public class MTBSimDeviceIbidiCO2Module : MTBSimDevicePeConModuleBase
    {
        private MTBSimPeConChannel m_Dev1;
        private MTBSimPeConChannel m_Dev2;
        private MTBSimPeConCO2ModuleCommands m_cmd;
        /// <summary>
        /// Mirrors the PeCon CO2 module with the same 74, 200 and 999 arguments; only the names
        /// passed differ.
        /// </summary>
        public MTBSimDeviceIbidiCO2Module(CZCANSRVLib.CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(portType, portNumber, baudRate, handShake, IPAddr_USB, 74, "ibidi_CO2 Sim", RS232DataBits, RS232Parity, RS232StopBits)
        {
            // 200: 'CO2%'
            m_Dev1 = new MTBSimPeConChannel(this, "1", 200, "CO2%", 3);
            AddComponent(m_Dev1);

            // CO2 Modul: '999'
            m_Dev2 = new MTBSimPeConChannel(this, "2", 999, "Hum%", 3);
            AddComponent(m_Dev2);

            m_cmd = new MTBSimPeConCO2ModuleCommands(this);
            AddComponent(m_cmd);
        }
    }

    /// <summary>
    /// ibidi O2 - module
    /// </summary>
    public class MTBSimDeviceIbidiO2Module : MTBSimDevicePeConModuleBase
    {
        private MTBSimPeConChannel m_Dev1;
        private MTBSimPeConCO2ModuleCommands m_cmd;

        /// <summary>
        /// Mirrors the PeCon O2 module with the same 75 and 250 arguments under ibidi names.
        /// </summary>
        public MTBSimDeviceIbidiO2Module(CZCANSRVLib.CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(portType, portNumber, baudRate, handShake, IPAddr_USB, 75, "ibidi_O2 Sim", RS232DataBits, RS232Parity, RS232StopBits)
        {
            // O2 Modul: '250'
            m_Dev1 = new MTBSimPeConChannel(this, "1", 250, "O2%", 3);
            AddComponent(m_Dev1);
            m_cmd = new MTBSimPeConCO2ModuleCommands(this);
            AddComponent(m_cmd);
        }
    }



    #endregion


    #region AxioImagerD1

        ////////////////////////////////////////////////////////////////////////////////
        //
        // AxioImagerD1 Simulation
        //
        ////////////////////////////////////////////////////////////////////////////////

    /// <summary>
    /// Receives the full status after any bit change.
    /// </summary>
    public delegate void MTBSimAxioImagerD1StatusBitsChangedEventHandler(MTBSimAxioImagerD1StatusBits.AxioImagerD1Status status);

    /// <summary>
    /// Raised with false when a move or stop begins and with true when it has ended.
    /// </summary>
    public delegate void MTBSimAxioImagerD1ChangerCompletionEventHandler(bool isCompleted);

    /// <summary>
    /// Holds the 16-bit status word of one bus component. On each change it sends an unsolicited
    /// bus notification if a monitored bit differs, and raises Changed if any bit differs.
    /// </summary>
    public class MTBSimAxioImagerD1StatusBits
    {
        /// <summary>
        /// res5 and res12 to res15 carry no meaning in the shown code, but the changer's monitoring
        /// mask includes them, so a change to them is still reported.
        /// </summary>
        [FlagsAttribute]
        public enum AxioImagerD1Status : ushort
        {
            IsPresent = 0x0001,
            IsCoded = 0x0002,
            IsMotorized = 0x0004,
            IsLightManagerOn = 0x0008,
            IsDazzleProtectionOn = 0x0010,
            res5 = 0x0020,
            IsLampOn = 0x0040,
            IsLamp3200K = 0x0080,
            IsDriverEnabled = 0x0100,
            IsInitialized = 0x0200,
            IsRunning = 0x0400,
            IsInValidPosition = 0x0800,
            res12 = 0x1000,
            res13 = 0x2000,
            res14 = 0x4000,
            res15 = 0x8000
        };

        MTBSimBaseCan29 m_CSBase;
        byte m_CanID;
        AxioImagerD1Status m_status;
        /// <summary>
        /// Mask of bits whose change is sent on the bus; it starts at zero, so nothing is sent
        /// until DoMonitoring is assigned.
        /// </summary>
        AxioImagerD1Status m_DoMonitoring;
        short m_CmdNr;

        public event MTBSimAxioImagerD1StatusBitsChangedEventHandler Changed;

        /// <summary>
        /// CmdNr becomes the command number of every status notification, which is sent as class 7,
        /// sub-number 4 with the CAN id and the full word.
        /// </summary>
        public MTBSimAxioImagerD1StatusBits(MTBSimBaseCan29 CSBase, byte CanID, AxioImagerD1Status status, short CmdNr)
        {
            m_CSBase = CSBase;
            m_CanID = CanID;
            m_status = status;
            m_DoMonitoring = (AxioImagerD1Status)0x0000;
            m_CmdNr = CmdNr;
        }

        /// <summary>
        /// Called only after the stored word has actually changed, so handlers never see a repeat
        /// of the same value.
        /// </summary>
        protected virtual void StatusChanged()
        {
            if (Changed != null)
            {
                Changed(m_status);
            }
        }
        public ushort GetStatus()
        { return (ushort)m_status; }
        public AxioImagerD1Status DoMonitoring
        {
            get { return m_DoMonitoring; }
            set { m_DoMonitoring = value; }
        }
        /// <summary>
        /// ORs the bits in. Setting bits that are already set leaves the word unchanged, so neither
        /// a bus notification nor Changed follows.
        /// </summary>
        public void Set(AxioImagerD1Status status)
        {
            AxioImagerD1Status OldStatus = m_status;
            m_status = m_status | status;
            if ((((ushort)OldStatus & (ushort)m_DoMonitoring) != ((ushort)m_status & (ushort)m_DoMonitoring)))
            {
                m_CSBase.Can29Answer(7, m_CmdNr, 4, 0, 0, new object[] { m_CanID, (ushort)m_status, });
            }
            if (OldStatus != m_status)
            {
                StatusChanged();
            }
        }
        /// <summary>
        /// Masks the bits out. Clearing bits that are already clear sends nothing and raises
        /// nothing.
        /// </summary>
        public void Clear(AxioImagerD1Status status)
        {
            AxioImagerD1Status OldStatus = m_status;
            m_status = (AxioImagerD1Status)((ushort)m_status & ~(ushort)status);
            if ((((ushort)OldStatus & (ushort)m_DoMonitoring) != ((ushort)m_status & (ushort)m_DoMonitoring)))
            {
                m_CSBase.Can29Answer(7, m_CmdNr, 4, 0, 0, new object[] { m_CanID, (ushort)m_status, });
            }
            if (OldStatus != m_status)
            {
                StatusChanged();
            }
        }
        /// <summary>
        /// The set is applied before the clear, so a bit named in both ends up cleared. Example:
        /// 0x0A01 with IsRunning set and IsInValidPosition cleared gives 0x0E01 and then 0x0601.
        /// Only one notification covers the combined change.
        /// </summary>
        public void Modify(AxioImagerD1Status setBits, AxioImagerD1Status clearBits)
        {
            AxioImagerD1Status OldStatus = m_status;
            m_status = m_status | setBits;
            m_status = (AxioImagerD1Status)((ushort)m_status & ~(ushort)clearBits);
            if ((((ushort)OldStatus & (ushort)m_DoMonitoring) != ((ushort)m_status & (ushort)m_DoMonitoring)))
            {
                m_CSBase.Can29Answer(7, m_CmdNr, 4, 0, 0, new object[] { m_CanID, (ushort)m_status, });
            }
            if (OldStatus != m_status)
            {
                StatusChanged();
            }
        }

        /// <summary>
        /// True only when every bit of status is set in the word; IsSet with no bits is always
        /// true.
        /// </summary>
        public bool IsSet(AxioImagerD1Status status)
        {
            return ((status & m_status) == status);
        }
    }



    /// <summary>
    /// general base class for AxioImagerD1 Simulation Components
    /// </summary>
    public class MTBSimAxioImagerD1ComponentsBase : IMTBSimCan29Component
    {
        protected MTBSimBaseCan29 m_CSBase;
        protected byte m_CanID;
        protected string m_Motorization;
        /// <summary>
        /// Seconds per slot step, multiplied by 1000 for Thread.Sleep in the move loop; defaults to
        /// 1.0 until InitFromXML overrides it.
        /// </summary>
        protected double m_TypMovementTime;
        /// <summary>
        /// Only when On does the move thread send position notifications with sub-numbers 1
        /// (start), 2 (each step) and 3 (end); the constructor sets On.
        /// </summary>
        protected AxioImagerD1Monitoring m_PosMonitoring;
        protected ushort m_StatusMonitoring;
        /// <summary>
        /// Assigned by the derived constructor; the base ProcessCommand reads it for status
        /// queries.
        /// </summary>
        public MTBSimAxioImagerD1StatusBits m_status;
        protected short m_CmdNr;
        /// <summary>
        /// Created lazily by StartMove and then kept; one thread serves every move of this
        /// component.
        /// </summary>
        protected System.Threading.Thread m_MoveThread;
        /// <summary>
        /// Wakes the move thread for one move; as an AutoResetEvent, each Set starts at most one
        /// move.
        /// </summary>
        protected AutoResetEvent m_MoveStart;
        /// <summary>
        /// Signaled by the move thread when a move has finished. StopMove resets it before waiting,
        /// because it starts signaled and every finished move leaves it set.
        /// </summary>
        protected AutoResetEvent m_MoveStopped;
        /// <summary>
        /// True only inside the step try block; StopMove aborts the thread only while this is true.
        /// </summary>
        protected bool MoveThreadIsMoving;
        /// <summary>
        /// True from StartMove until the move thread's finally block ends; StopMove waits while it
        /// is true.
        /// </summary>
        protected bool MoveThreadIsActive;

        /// <summary>
        /// Byte.Parse throws for a CAN id that is not a number from 0 to 255.
        /// </summary>
        public MTBSimAxioImagerD1ComponentsBase(MTBSimBaseCan29 CSBase, string CanID, string Motorization, AxioImagerD1CmdNr CmdNr)
        {
            m_CSBase = CSBase;
            m_CanID = Byte.Parse(CanID);
            m_Motorization = Motorization;
            m_CmdNr = (short)CmdNr;
            m_TypMovementTime = 1.0;
            m_PosMonitoring = AxioImagerD1Monitoring.On;
            m_StatusMonitoring = 0xFFFF;

            m_MoveStart = new AutoResetEvent(false);
            m_MoveStopped = new AutoResetEvent(true);
            MoveThreadIsMoving = false;
            MoveThreadIsActive = false;
            m_MoveThread = null;
        }

        public byte CanID
        { get { return m_CanID; } }

        public virtual void LocksChanged(object locks)
        {
        }

        public virtual void Dispose()
        {
        }

        /// <summary>
        /// The indexer returns null when the TypMovementTime element is missing, which makes
        /// InnerXml throw. The invariant culture means the value must use a decimal point, for
        /// example "0.5".
        /// </summary>
        public virtual void InitFromXML(XmlNode node)
        {
            string s = node["TypMovementTime"].InnerXml;
            m_TypMovementTime = Double.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
        }

        public virtual void StartSimulation()
        {
        }

        /// <summary>
        /// Requests with no data, or whose first byte is another component's CAN id, return false
        /// so other components can claim them. The only request handled here is a class 0x0018
        /// status query with sub-number 7, answered as class 8 with the CAN id and the status word.
        /// </summary>
        public virtual bool ProcessCommand(short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID, byte[] dataBytes)
        {
            if ((dataBytes == null) || (dataBytes.Length == 0) || (dataBytes[0] != m_CanID))
                return false;
            short errorCode = 0;
            if ((CmdNr == m_CmdNr) && (cmdSubNr == 0x0007) && (CmdClass == 0x0018))
            {
                m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, new object[] { m_CanID, m_status.GetStatus(), });
                return true;
            }
            return false;
        }
    }


    /// <summary>
    /// AxioImagerD1 Changer Simulation
    /// </summary>

    public class MTBSimAxioImagerD1Changer : MTBSimAxioImagerD1ComponentsBase
    {
        /// <summary>
        /// The current slot from 1 to m_MaxPos; the move thread sets it to 0 while it is between
        /// two slots.
        /// </summary>
        public short m_ActPos;
        /// <summary>
        /// The destination of the running move; it equals m_ActPos when no move is running, and
        /// after a stop it is pulled back to the slot reached.
        /// </summary>
        public short m_TgtPos;
        /// <summary>
        /// The requested destination handed to the move thread; it is read once at move start, so
        /// later requests do not redirect a running move.
        /// </summary>
        protected short m_NewPos;
        protected short m_MaxPos;
        protected short m_MinPos;
        /// <summary>
        /// The completion of the running move; the move thread sends it in its finally block with
        /// the result and the final slot.
        /// </summary>
        protected CompletionAnswer m_MoveThreadCompletion;
        protected short m_TypicalDeviation;
        protected short m_MaxDeviation;

        public event MTBSimAxioImagerD1ChangerCompletionEventHandler MoveCompleted;
        public event MTBSimAxioImagerD1ChangerCompletionEventHandler StopCompleted;

        /// <summary>
        /// Slots range from 1 to MaxPos and the changer starts at slot 1. Motorization "1" adds
        /// IsCoded, "2" adds IsMotorized, and any other value adds neither.
        /// </summary>
        public MTBSimAxioImagerD1Changer(MTBSimBaseCan29 CSBase, string CanID, string Motorization, short MaxPos)
            : base(CSBase, CanID, Motorization, AxioImagerD1CmdNr.Changer)
        {
            m_MaxPos = MaxPos;
            m_MinPos = 1;
            m_ActPos = 1;
            m_TgtPos = m_ActPos;
            m_TypicalDeviation = 0;
            m_MaxDeviation = 0;
            MTBSimAxioImagerD1StatusBits.AxioImagerD1Status status = MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsPresent |
                MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsInitialized |
                MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsInValidPosition;
            if (Motorization == "1")
                status |= MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsCoded;
            if (Motorization == "2")
                status |= MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsMotorized;
            m_status = new MTBSimAxioImagerD1StatusBits(m_CSBase, m_CanID, status, m_CmdNr);
            // Every bit is monitored, so any status change, including the IsRunning and
            // IsInValidPosition swaps of each move, is sent on the bus.
            m_status.DoMonitoring =
                MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsPresent |
                MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsCoded |
                MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsMotorized |
                MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsLightManagerOn |
                MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsDazzleProtectionOn |
                MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.res5 |
                MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsLampOn |
                MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsLamp3200K |
                MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsDriverEnabled |
                MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsInitialized |
                MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsRunning |
                MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsInValidPosition |
                MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.res12 |
                MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.res13 |
                MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.res14 |
                MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.res15;
        }

        protected void FireMoveCompletedEvent(bool isCompleted)
        {
            if (MoveCompleted != null) 
                MoveCompleted(isCompleted);
        }

        /// <summary>
        /// Classes 0x001B and 0x0019 issue actions and 0x0018 queries a value. For 0x0019 a
        /// CompletionAnswer is built with class 0x0009 and the request's sub-number and procID;
        /// 0x001B passes a default-constructed one.
        /// </summary>
        public override bool ProcessCommand(short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID, byte[] dataBytes)
        {
            if ((dataBytes == null) || (dataBytes.Length == 0) || (dataBytes[0] != m_CanID))
                return false;
            short errorCode = 0;
            if (CmdNr == m_CmdNr)
            {
                switch (cmdSubNr)
                {
                    // Init breaks out to the base, which only answers status queries, so an Init
                    // returns false.
                    case (short)AxioImagerD1CmdSubNr.Init:   //Init
                        break;
                    case (short)AxioImagerD1CmdSubNr.Stop:  //Stop
                        if (CmdClass == 0x001B)
                        {
                            StopMove(new CompletionAnswer());
                            return true;
                        }
                        if (CmdClass == 0x0019)
                        {
                            // The stop answer reuses the request's sub-number and procID so the
                            // sender can match it.
                            CompletionAnswer moveCompletion = new CompletionAnswer(m_CSBase, m_CmdNr, m_CanID, 0x0009, cmdSubNr, procID);
                            StopMove(moveCompletion);
                            return true;
                        }
                        break;
                    case (short)AxioImagerD1CmdSubNr.MoveAbsolute:   //MoveAbsolute
                        if ((CmdClass == 0x001B) || (CmdClass == 0x0019))
                        {
                            // The target is read starting at byte 1, after the CAN id byte.
                            short Pos = MTBTool.ConvertCan29Short(dataBytes, 1);
                            MoveAbs(Pos, CmdClass, cmdSubNr, procID, dataBytes);

                            return true;
                        }
                        // A query under the MoveAbsolute sub-number reports m_ActPos, which is 0
                        // mid-step, while GetPosition below reports m_TgtPos, the destination.
                        if (CmdClass == 0x0018)
                        {
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, new object[] { m_CanID, m_ActPos, });
                            return true;
                        }
                        break;
                    case (short)AxioImagerD1CmdSubNr.MoveRelative:   //MoveRelative
                        if ((CmdClass == 0x001B) || (CmdClass == 0x0019))
                        {
                            short Delta = MTBTool.ConvertCan29Short(dataBytes, 1);
                            MoveRel(Delta, CmdClass, cmdSubNr, procID, dataBytes);
                            return true;
                        }
                        break;
                    case (short)AxioImagerD1CmdSubNr.GetPosition: //GetPosition
                        if (CmdClass == 0x0018)
                        {
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, new object[] { m_CanID, m_TgtPos, });
                            return true;
                        }
                        break;
                    case (short)AxioImagerD1CmdSubNr.GetMaxPosition: //GetMaxPosition
                        if (CmdClass == 0x0018)
                        {
                            m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, errorCode, new object[] { m_CanID, m_MaxPos, });
                            return true;
                        }
                        break;
                    case (short)AxioImagerD1CmdSubNr.Monitoring: //Monitoring
                        // Accepted without changing m_PosMonitoring. Only class 0x0019 gets an
                        // answer, class 9 with the current slot; 0x001B gets none.
                        if ((CmdClass == 0x001B) || (CmdClass == 0x0019))
                        {
                            if (CmdClass == 0x0019)
                            {
                                m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, errorCode, new object[] { m_CanID, m_ActPos, });
                            }
                            return true;
                        }
                        break;
                }
            }
            // Unmatched sub-numbers, classes and command numbers fall to the base so the status
            // query still works here.
            return base.ProcessCommand(DestAddr, SourceAddr, CmdClass, CmdNr, cmdSubNr, procID, dataBytes);
        }

        /// <summary>
        /// Rejects a delta of 0 or one larger than m_MaxPos in either direction with error 10. Only
        /// class 0x0019 gets that error, with the raw data bytes echoed.
        /// </summary>
        public virtual void MoveRel(short delta, short CmdClass, short cmdSubNr, short procID, byte[] dataBytes)
        {
            if ((delta < -m_MaxPos) || (delta > m_MaxPos) || (delta == 0))
            {
                short errorCode = 10;
                if (CmdClass == 0x0019)
                {
                    m_CSBase.Can29Answer(9, m_CmdNr, cmdSubNr, procID, errorCode, new object[] { dataBytes, });
                }
                return;
            }
            // The delta counts from m_TgtPos, so relative moves chain from the last destination.
            // One wrap suffices because the sum lies between 1-MaxPos and 2*MaxPos. Example with
            // MaxPos 6: target 5 and delta 3 give 8 and then 2; target 2 and delta -4 give -2 and
            // then 4.
            short pos = (short)(m_TgtPos + delta);
            if (pos > m_MaxPos)
                pos -= (short)m_MaxPos;
            else
                if (pos < 1)
                    pos += (short)m_MaxPos;
            MoveAbs(pos, CmdClass, cmdSubNr, procID, dataBytes);
        }

        /// <summary>
        /// A target outside m_MinPos to m_MaxPos gets error 10 for class 0x0019 and is otherwise
        /// ignored. A valid one is stored in m_NewPos before StartMove wakes the thread.
        /// </summary>
        public virtual void MoveAbs(short pos, short CmdClass, short cmdSubNr, short procID, byte[] dataBytes)
        {
            if ((pos >= m_MinPos) && (pos <= m_MaxPos))
            {
                m_NewPos = pos;
                CompletionAnswer moveCompletion;
                if (CmdClass == 0x0019)
                {
                    moveCompletion = new CompletionAnswer(m_CSBase, m_CmdNr, m_CanID, 0x0009, cmdSubNr, procID);
                }
                else
                {
                    moveCompletion = new CompletionAnswer();
                }
                StartMove(moveCompletion);
                return;
            }
            short errorCode = 10;
            if (CmdClass == 0x0019)
            {
                m_CSBase.Can29Answer(9, m_CmdNr, cmdSubNr, procID, errorCode, new object[] { dataBytes, });
            }
        }

        /// <summary>
        /// Always stops a running move first: its own completion is sent with result 17 before the
        /// new move is armed.
        /// </summary>
        public virtual void StartMove(CompletionAnswer moveCompletion)
        {
            if (m_MoveThread == null)
            {
                // A stop's abort that reaches the thread in its finally block is raised after it;
                // catching it here keeps the thread for later moves.
                m_MoveThread = new System.Threading.Thread(() => { while (true) { try { MoveChanger(); } catch (ThreadAbortException) { Thread.ResetAbort(); } } });
                m_MoveThread.IsBackground = true;
                m_MoveThread.Name = "MTBSimAxioImagerD1Changer: DevID(" + m_CanID + ")-Move Thread";
                m_MoveThread.Start();
            }
            // A default-constructed completion is used, so this internal stop answers no one on
            // the bus.
            StopMove(new CompletionAnswer());
            // Active from here on, so a stop or move that comes before the thread wakes waits for
            // this move's completion instead of overwriting it.
            MoveThreadIsActive = true;
            // Stored before m_MoveStart is set, so the thread's finally block sends this move's
            // completion and not the previous one.
            m_MoveThreadCompletion = moveCompletion;
            m_MoveStart.Set();
        }

        public virtual void StopMove(CompletionAnswer stopCompletion)
        {
            // Raised with false at entry, even when no move runs; in that case MoveThreadIsActive
            // is false and the method returns at once.
            if (StopCompleted != null)
                StopCompleted(false);

            // Abort only while the step loop runs; if the thread is already in its finally block,
            // waiting on m_MoveStopped is enough. The event is reset first (an earlier move left it
            // set), so the wait lasts until the running move has sent its completion.
            m_MoveStopped.Reset();
            if (MoveThreadIsMoving)
                m_MoveThread.Abort();
            while (MoveThreadIsActive)
                m_MoveStopped.WaitOne();

            // The stop answer always carries the actual position, the last slot reached after an
            // abort.
            stopCompletion.Send(0, new object[] { m_ActPos, });
            
            if (StopCompleted != null)
                StopCompleted(true);
        }

        /// <summary>
        /// Runs forever on the move thread: one pass per m_MoveStart signal. If the target equals
        /// the current slot, the step loop is skipped but the start and end notifications and the
        /// completion are still sent.
        /// </summary>
        void MoveChanger()
        {
            while (true)
            {
                m_MoveStart.WaitOne();
                // Set again on the thread, so the flag holds even if it was cleared between
                // StartMove and the wake-up.
                MoveThreadIsActive = true;
                short result = 0;
                short intermediatePos = m_ActPos;

                try
                {
                    // set first thing in the try, so a stop's abort lands in it
                    MoveThreadIsMoving = true;
                    //aktuelle Bewegung starten
                    m_TgtPos = m_NewPos;

                    if (m_PosMonitoring == AxioImagerD1Monitoring.On)
                    {
                        m_CSBase.Can29Answer(7, m_CmdNr, 1, 0, 0, new object[] { m_CanID, m_ActPos, });
                    }
                    FireMoveCompletedEvent(false);
                    // Marks the changer as running and not in a valid position; the finally block
                    // swaps both back.
                    m_status.Modify(MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsRunning, MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsInValidPosition);

                    // Picks the shorter way round. Example with MaxPos 6: from 1 to 3, (1-3+6)%6 =
                    // 4 > 3 gives +1 (1, 2, 3); from 1 to 6 the value 1 gives -1 (1, 6). Ties and
                    // odd counts, where MaxPos/2 is truncated, go to -1; from 1 to 4 the path is
                    // 1, 6, 5, 4.
                    short step = (short)(((m_ActPos - m_TgtPos + m_MaxPos) % m_MaxPos) > (m_MaxPos / 2) ? 1 : -1);
                    intermediatePos = m_ActPos;
                    while (m_ActPos != m_TgtPos) //Bewegung
                    {
                        // 0 marks a changer between slots; it is also sent, so observers see the
                        // transit.
                        m_ActPos = 0;
                        if (m_PosMonitoring == AxioImagerD1Monitoring.On)
                        {
                            m_CSBase.Can29Answer(7, m_CmdNr, 2, 0, 0, new object[] { m_CanID, m_ActPos, });
                        }
                        // Each slot step takes the full typical movement time; an abort usually
                        // lands here.
                        Thread.Sleep((int)(m_TypMovementTime * 1000));

                        // Wraps past either end: 0 becomes m_MaxPos, and m_MaxPos+1 becomes 1.
                        intermediatePos += step;
                        if (intermediatePos < 1)
                            intermediatePos = (short)m_MaxPos;
                        if (intermediatePos > m_MaxPos)
                            intermediatePos = 1;
                        m_ActPos = intermediatePos;
                        if (m_PosMonitoring == AxioImagerD1Monitoring.On)
                        {
                            m_CSBase.Can29Answer(7, m_CmdNr, 2, 0, 0, new object[] { m_CanID, m_ActPos, });
                        }
                    }
                    MoveThreadIsMoving = false;
                }
                catch (ThreadAbortException)
                {
                    MoveThreadIsMoving = false;
                    // The completion carries 17 after a stop and 0 after a move that reached its
                    // target.
                    result = 17;   //Stop
                    // An abort mid-step leaves 0; restoring the last slot reached keeps m_ActPos
                    // valid and makes it the new target.
                    if (m_ActPos == 0)
                    {
                        m_ActPos = intermediatePos;
                    }
                    m_TgtPos = m_ActPos;
                    System.Threading.Thread.ResetAbort();
                }
                finally
                {
                    // A short pause before the end notification and completion are sent.
                    Thread.Sleep(30);
                    if (m_PosMonitoring == AxioImagerD1Monitoring.On)
                    {
                        m_CSBase.Can29Answer(7, m_CmdNr, 3, 0, 0, new object[] { m_CanID, m_ActPos, });
                    }
                    m_status.Modify(MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsInValidPosition, MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsRunning);
                    // Sent before MoveThreadIsActive is cleared, so a waiting StopMove sends its
                    // own answer only after this one.
                    m_MoveThreadCompletion.Send(result, new object[] { m_ActPos, });
                    FireMoveCompletedEvent(true);
                    // The flag is cleared before the event is set, so StopMove's loop sees false
                    // when it wakes. In the reverse order it could wait again on an already
                    // consumed signal.
                    MoveThreadIsActive = false;
                    m_MoveStopped.Set();
                }
            }
        }

    }
    #endregion

}
