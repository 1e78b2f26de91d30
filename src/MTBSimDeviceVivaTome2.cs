using ZENLELIO.MTB.MTBApi29;
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// Sim-Device for vivatome
    /// </summary>
    public class MTBSimDeviceVivaTome2 : MTBSimBaseHID
    {
        private MTBSimVivaTome m_VivaTome2;


        /// <summary>
        /// Initializes a new instance of the <see cref="MTBSimDeviceVivaTome2"/> class.
        /// </summary>
        /// <param name="portType">    Type of the port.</param>
        /// <param name="portNumber">  The port number.</param>
        /// <param name="baudRate">    The baud rate.</param>
        /// <param name="handShake">   if set to <c>true</c> [hand shake].</param>
        /// <param name="IPAddr_USB">  The IP addr_ usb.</param>
        /// <param name="RS232DataBits">The r s232 data bits.</param>
        /// <param name="RS232Parity"> The r s232 parity.</param>
        /// <param name="RS232StopBits">The r s232 stop bits.</param>
        public MTBSimDeviceVivaTome2(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(portType, portNumber, MTBHID29.DEVICE_USB_HID_VENDORID_ZENLELIO, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {

            // The true flag selects the VivaTome form of the shared component.
            m_VivaTome2 = new MTBSimVivaTome(this,true);
            AddComponent(m_VivaTome2);
        }

    }
}
