using CZCANSRVLib;
using System;
using ZENLELIO.MTB.MTBApi29;
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// Sim-Device to talk to an X-Cite lamp
    /// </summary>
    public class MTBSimDeviceXCiteExacte : MTBSimBaseString
    {
        private MTBSimXCiteExacte device;

        /// <summary>
        /// Initializes a new instance of the <see cref="MTBSimDeviceXCiteExacte"/> class.
        /// </summary>
        /// <param name="portType">    Type of the port.</param>
        /// <param name="portNumber">  The port number.</param>
        /// <param name="baudRate">    The baud rate.</param>
        /// <param name="handShake">   if set to <c>true</c> [hand shake].</param>
        /// <param name="IPAddr_USB">  The IP addr_ usb.</param>
        /// <param name="RS232DataBits">The r s232 data bits.</param>
        /// <param name="RS232Parity"> The r s232 parity.</param>
        /// <param name="RS232StopBits">The r s232 stop bits.</param>
        public MTBSimDeviceXCiteExacte(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(13, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            // The lamp logic lives in one string component; the device only routes commands to it.
            device = new MTBSimXCiteExacte(this);
            AddComponent(device);
        }
    }
}
