/*
 * Shared base for the lamp nodes: forwards the given CANAdr to MTBSimBaseCan29 and registers a
 * BIOS component followed by an MTBSimREOCLX000 lamp command set, both bound to this node.
 */
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
    public class MTBSimDeviceREOCLX000DeviceBase : MTBSimBaseCan29
    {
        /// <summary>
        /// Holds the BIOS Commands of the LED device
        /// </summary>
        protected MTBSimCan29BIOS m_Bios;
        protected MTBSimREOCLX000 m_LampCommands;

        /// <summary>
        /// CANAdr is supplied by each subclass (103, 104, 105) and passed straight to the base.
        /// </summary>
        public MTBSimDeviceREOCLX000DeviceBase(short CANAdr, CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB,
                                        int RS232DataBits, int RS232Parity, int RS232StopBits) :
                                        base(CANAdr, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            m_Bios = new MTBSimCan29BIOS(this, "T89C51CC01", "00.531", "03/11/2010", "LPC23xx_Bios", "01.000", "04/22/2010", "ZETT_Application Sim");
            AddComponent(m_Bios);
            // Lamp state (position, LED value, monitoring) lives in this component and is kept
            // separately per node.
            m_LampCommands = new MTBSimREOCLX000(this);
            AddComponent(m_LampCommands);
        }
    }
}
