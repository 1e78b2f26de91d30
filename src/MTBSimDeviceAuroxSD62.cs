using ZENLELIO.MTB.MTBApi29;
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// Sim-Device for Aurox
    /// </summary>
    public class MTBSimDeviceAuroxSD62 : MTBSimBaseHID
    {
        private MTBSimVivaTome m_Aurox;


        /// <summary>
        /// Initializes a new instance of the <see cref="MTBSimDeviceAuroxSD62"/> class.
        /// </summary>
        /// <param name="portType">    Type of the port.</param>
        /// <param name="portNumber">  The port number.</param>
        /// <param name="baudRate">    The baud rate.</param>
        /// <param name="handShake">   if set to <c>true</c> [hand shake].</param>
        /// <param name="IPAddr_USB">  The IP addr_ usb.</param>
        /// <param name="RS232DataBits">The r s232 data bits.</param>
        /// <param name="RS232Parity"> The r s232 parity.</param>
        /// <param name="RS232StopBits">The r s232 stop bits.</param>
        public MTBSimDeviceAuroxSD62(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(portType, portNumber, MTBHID29.DEVICE_USB_HID_VENDORID_ZENLELIO, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {

            // The false flag selects the Aurox form of the shared component.
            m_Aurox = new MTBSimVivaTome(this, false);
            AddComponent(m_Aurox);
        }

    }
}
