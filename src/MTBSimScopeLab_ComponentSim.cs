/*
 * Defines one simulator class per component device, and none of them overrides anything beyond its
 * constructor. Five classes call the CAN29 base directly and register a single BIOS component;
 * their BIOS strings differ mostly in the application name. The last three derive from the
 * stage-axis base and build no BIOS here. Instead they hand that base an application name and a
 * version string. Each class in this file passes a different first base argument.
 */
using CZCANSRVLib;


namespace ZENLELIO.MTB.Simulation
{
    //Device of RLTLSwitch
    public class MTBSimDeviceScopeLab_RLTLSwitch : MTBSimBaseCan29
    {
        #region Member

        /// <summary>
        /// Protected so subclasses can reach the BIOS after the constructor has registered it.
        /// </summary>
        protected MTBSimCan29BIOS m_Bios;

        #endregion

        #region Constructor

        /// <summary>
        /// Takes the same eight port and serial settings as every device here and forwards them
        /// unchanged, prefixing only 31 as the first base argument.
        /// </summary>
        public MTBSimDeviceScopeLab_RLTLSwitch(CZCom_PortType portType,
                                               int portNumber,
                                               int baudRate,
                                               bool handShake,
                                               string IPAddr_USB,
                                                     int RS232DataBits,
                                                     int RS232Parity,
                                                     int RS232StopBits)
            : base(31,portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            // Registers the BIOS as this device's only component. Its first five strings match
            // those of every BIOS device in this file, and the last one names this device.
            m_Bios = new MTBSimCan29BIOS(this,"ARM7_LPC2368", "00.910", "07/16/2010", "LPC2368_Bios", "01.000", "01/05/2017", "GEM_RLTLSwitch Sim");
            AddComponent(m_Bios);
        }
        #endregion
    }

    //Device of LEDChanger
    public class MTBSimDeviceScopeLab_FLLEDChanger : MTBSimBaseCan29
    {
        #region Member

        protected MTBSimCan29BIOS m_Bios;

        #endregion

        #region Constructor

        /// <summary>
        /// Uses the same port and serial forwarding, with 3 as the first base argument.
        /// </summary>
        public MTBSimDeviceScopeLab_FLLEDChanger(CZCom_PortType portType,
                                                     int portNumber,
                                                     int baudRate,
                                                     bool handShake,
                                                     string IPAddr_USB,
                                                     int RS232DataBits,
                                                     int RS232Parity,
                                                     int RS232StopBits)
            : base(3, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {

            // Differs from the other BIOS devices in this file in its sixth string as well as its
            // application name.
            m_Bios = new MTBSimCan29BIOS(this,"ARM7_LPC2368", "00.910", "07/16/2010", "LPC2368_Bios", "01.000", "03/21/2017", "GEM_FLLEDChnager Sim");
            AddComponent(m_Bios);
        }
        #endregion
    }

    //Device of Nosepiece
    public class MTBSimDeviceScopeLab_Nosepiece : MTBSimBaseCan29
    {
        #region Member
        protected MTBSimCan29BIOS m_Bios;
        #endregion

        #region Constructor

        /// <summary>
        /// Forwards the port and serial settings with 2 as the first base argument.
        /// </summary>
        public MTBSimDeviceScopeLab_Nosepiece(CZCom_PortType portType,
                                                     int portNumber,
                                                     int baudRate,
                                                     bool handShake,
                                                     string IPAddr_USB,
                                                     int RS232DataBits,
                                                     int RS232Parity,
                                                     int RS232StopBits)
            : base(2, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity,RS232StopBits)
        {
            // Its BIOS strings match those of the lamp, reflector changer and switch devices
            // except for the application name.
            m_Bios = new MTBSimCan29BIOS(this, "ARM7_LPC2368", "00.910", "07/16/2010", "LPC2368_Bios", "01.000", "01/05/2017", "GEM_Nosepiece Sim");
            AddComponent(m_Bios);
        }
        #endregion
    }

    //Device of ReflectorChanger
    public class MTBSimDeviceScopeLab_ReflectorChanger : MTBSimBaseCan29
    {
        #region Member
        protected MTBSimCan29BIOS m_Bios;
        #endregion

        #region Constructor

        /// <summary>
        /// Forwards the port and serial settings with 1 as the first base argument.
        /// </summary>
        public MTBSimDeviceScopeLab_ReflectorChanger(CZCom_PortType portType,
                                                     int portNumber,
                                                     int baudRate,
                                                     bool handShake,
                                                     string IPAddr_USB,
                                          int RS232DataBits,
                                          int RS232Parity,
                                          int RS232StopBits)
            : base(1, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            // Only the application name sets this BIOS apart from the nosepiece one.
            m_Bios = new MTBSimCan29BIOS(this, "ARM7_LPC2368", "00.910", "07/16/2010", "LPC2368_Bios", "01.000", "01/05/2017", "GEM_ReflectorChanger Sim");
            AddComponent(m_Bios);
        }
        #endregion
    }

    //Device of Lamp
    public class MTBSimDeviceScopeLab_Lamp : MTBSimBaseCan29
    {
        #region Member

        protected MTBSimCan29BIOS m_Bios;

        #endregion

        #region Constructor

        /// <summary>
        /// Forwards the port and serial settings with 41 as the first base argument.
        /// </summary>
        public MTBSimDeviceScopeLab_Lamp(CZCom_PortType portType,
                                                     int portNumber,
                                                     int baudRate,
                                                     bool handShake,
                                                     string IPAddr_USB,
                                                     int RS232DataBits,
                                                     int RS232Parity,
                                                     int RS232StopBits)
            : base(41, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity,RS232StopBits)
        {
            // As in every BIOS-only device here, the BIOS is kept in a protected field and
            // registered right after it is created.
            m_Bios = new MTBSimCan29BIOS(this,"ARM7_LPC2368", "00.910", "07/16/2010", "LPC2368_Bios", "01.000", "01/05/2017", "GEM_Lamp Sim");
            AddComponent(m_Bios);
        }
        #endregion
    }


    
    //Device of Focus
    public class MTBSimDeviceScopeLab_Focus : MTBSimDeviceITKStageAxis
    {
        #region Constructor

        /// <summary>
        /// The stage-axis base takes two trailing strings, an application name and a version. This
        /// class passes 15 as its first argument along with its own name, and it builds no BIOS
        /// itself.
        /// </summary>
        public MTBSimDeviceScopeLab_Focus(CZCom_PortType portType,
                                          int portNumber,
                                          int baudRate,
                                          bool handShake,
                                          string IPAddr_USB,
                                          int RS232DataBits,
                                          int RS232Parity,
                                          int RS232StopBits)
            : base(15, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits,"GEM_Focus Sim","01.000")
        {

        }
        #endregion
    }

    //Device of StageX
    public class MTBSimDeviceScopeLab_StageX : MTBSimDeviceITKStageAxis
    {
        #region Constructor

        /// <summary>
        /// Passes 38 as its first argument. Its application name and version match StageY's, so the
        /// first argument is the only thing that tells the two classes apart.
        /// </summary>
        public MTBSimDeviceScopeLab_StageX(CZCom_PortType portType,
                                           int portNumber,
                                           int baudRate,
                                           bool handShake,
                                           string IPAddr_USB,
                                           int RS232DataBits,
                                           int RS232Parity,
                                           int RS232StopBits)
            : base(38, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits, "GEM_Stage Sim", "01.000")
        {

        }
        #endregion
    }
    
    //Device of StageY
    public class MTBSimDeviceScopeLab_StageY : MTBSimDeviceITKStageAxis
    {
        #region Constructor

        /// <summary>
        /// Passes 39, one above StageX, with the same name and version strings.
        /// </summary>
        public MTBSimDeviceScopeLab_StageY(CZCom_PortType portType,
                                           int portNumber,
                                           int baudRate,
                                           bool handShake,
                                           string IPAddr_USB,
                                           int RS232DataBits,
                                           int RS232Parity,
                                           int RS232StopBits)
            : base(39, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits,"GEM_Stage Sim", "01.000")
        {

        }
        #endregion
    }

}
