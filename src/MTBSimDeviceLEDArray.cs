/*
 * Assembles a simulated LED array device from the CAN29 base, passing the port settings and the
 * fixed value 89 to the base, then attaching a BIOS component and the LED array command handler
 * through AddComponent.
 */
using CZCANSRVLib;


namespace ZENLELIO.MTB.Simulation
{
    public class MTBSimDeviceLEDArray : MTBSimBaseCan29
    {
        protected MTBSimCan29BIOS m_Bios;

        public MTBSimDeviceLEDArrayCommands m_DeviceCommands;

        public MTBSimDeviceLEDArray(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits) : 
            base(89, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {

            // The BIOS gets this device and fixed identification strings.
            this.m_Bios = new MTBSimCan29BIOS(this,
                                              "T89C51CC01",
                                              "01.000", "06/20/2006", "CZ-CAN, 8Bit",
                                              "01.000", "03/27/2017", "App_LED_Control Sim");
            this.AddComponent(m_Bios);


            this.m_DeviceCommands = new MTBSimDeviceLEDArrayCommands(this);
            this.AddComponent(m_DeviceCommands);
        }
    }

}
