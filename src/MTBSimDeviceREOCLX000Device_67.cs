/*
 * Lamp node fixed at CAN address 103, which is 0x67; everything else comes from
 * MTBSimDeviceREOCLX000DeviceBase.
 */
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
    public class MTBSimDeviceREOCLX000Device_67 : MTBSimDeviceREOCLX000DeviceBase
    {
        public MTBSimDeviceREOCLX000Device_67(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB,
                                        int RS232DataBits, int RS232Parity, int RS232StopBits) :
                                        base(103, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
        }
    }
}
