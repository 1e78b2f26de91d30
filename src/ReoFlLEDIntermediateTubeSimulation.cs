using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// Simulation of the fluorescence LED intermediate tube
    /// </summary>
    public class MTBSimDeviceREOFlLEDIntermediateTubeBase : MTBSimBaseCan29
    {
        /// <summary>
        /// Exposed to subclasses together with the LED component.
        /// </summary>
        protected MTBSimCan29BIOS m_Bios;
        protected MTBSimREOFlLEDIntermediateTube m_IntermediteTubeBase;

        /// <summary>
        /// Create a new fluorescence LED intermediate tube simulation
        /// </summary>
        public MTBSimDeviceREOFlLEDIntermediateTubeBase(short SimAdress, CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(SimAdress, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            // Bios
            m_Bios = new MTBSimCan29BIOS(this, "ARM7_LPC23xx", "00.530", "06/03/2009", "LPC32xx_Bios", "01.000", "05/23/2012", "REO_FL_LED_S Sim");
            // The BIOS is registered before the LED component, matching the other devices.
            AddComponent(m_Bios);
            // IntermediateTube
            m_IntermediteTubeBase = new MTBSimREOFlLEDIntermediateTube(this);
            AddComponent(m_IntermediteTubeBase);
        }
    }

    /// <summary>
    /// Address 107, so the beamsplitter reports position 2.
    /// </summary>
    public class MTBSimDeviceREOFlLEDIntermediateTube : MTBSimDeviceREOFlLEDIntermediateTubeBase
    {
        /// <summary>
        /// Create a new fluorescence LED intermediate tube simulation
        /// </summary>
        public MTBSimDeviceREOFlLEDIntermediateTube(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(107, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {}
    }

    /// <summary>
    /// Address 106, so the beamsplitter reports position 1 and LED state 2 is refused.
    /// </summary>
    public class MTBSimDeviceREOFlLEDIntermediateTube2 : MTBSimDeviceREOFlLEDIntermediateTubeBase
    {
        /// <summary>
        /// Create a new simulation of the second fluorescence LED intermediate tube
        /// </summary>
        public MTBSimDeviceREOFlLEDIntermediateTube2(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(106, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        { }
    }

}
