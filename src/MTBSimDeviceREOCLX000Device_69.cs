/*
 * Lamp node fixed at CAN address 105, which is 0x69; all components come from
 * MTBSimDeviceREOCLX000DeviceBase.
 */
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
    public class MTBSimDeviceREOCLX000Device_69 : MTBSimDeviceREOCLX000DeviceBase
    {
        public MTBSimDeviceREOCLX000Device_69(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB,
                                        int RS232DataBits, int RS232Parity, int RS232StopBits) :
                                        base(105, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
        }
    }
}
