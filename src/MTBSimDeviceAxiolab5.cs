/*
 * Simulates a main control device by passing a fixed application name to the shared main base,
 * which builds the BIOS, system and descriptor components.
 */
using CZCANSRVLib;



namespace ZENLELIO.MTB.Simulation
{
    public class MTBSimDeviceAxiolab5 : MTBSimDeviceScopeLab_MainBase
    {
        #region Member

        #endregion

        #region Constructor

        public MTBSimDeviceAxiolab5(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base("GEM_MainControlLab Sim",portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
        }
        #endregion
    }
}
