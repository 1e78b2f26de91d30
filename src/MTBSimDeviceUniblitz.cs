using System;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// A simulation for the MTB Uniblitz shutter.
    /// </summary>
    public class MTBSimDeviceUniblitz : MTBSimBaseMac
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="portType">PortType to create on :)</param>
        /// <param name="portNumber">PortNumber</param>
        /// <param name="baudRate">BaudRate</param>
        /// <param name="handShake">Turn On-Off RS-Send</param>
        /// <param name="IPAddr_USB">USB ID-String</param>
        /// <param name="RS232DataBits">number of Bits</param>
        /// <param name="RS232Parity">Parity</param>
        /// <param name="RS232StopBits">Stop-Bit</param>
        public MTBSimDeviceUniblitz(CZCANSRVLib.CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
			: base(portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
        }
    }
}
