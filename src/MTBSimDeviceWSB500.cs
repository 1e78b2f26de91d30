using System;
using ZENLELIO.MTB.MicControl;
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// Sim-Device for WSB500
    /// </summary>
    public class MTBSimDeviceWSB500 : MTBSimDeviceITKStageAxis
    {


        /// <summary>
        /// Initializes a new instance of the <see cref="MTBSimDeviceWSB500"/> class.
        /// </summary>
        /// <param name="portType">    Type of the port.</param>
        /// <param name="portNumber">  The port number.</param>
        /// <param name="baudRate">    The baud rate.</param>
        /// <param name="handShake">   if set to <c>true</c> [hand shake].</param>
        /// <param name="IPAddr_USB">  The IP addr_ usb.</param>
        /// <param name="RS232DataBits">The r s232 data bits.</param>
        /// <param name="RS232Parity"> The r s232 parity.</param>
        /// <param name="RS232StopBits">The r s232 stop bits.</param>
        public MTBSimDeviceWSB500(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(MTBTool.DeviceWSB500, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits,"WSB ZPiezo CAN Sim","01.000")
        {
            
        }
    }
}
