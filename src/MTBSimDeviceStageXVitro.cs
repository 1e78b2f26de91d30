/*
 * Declares the X and Y axes of a simulated stage as two devices on the shared ITK stage-axis base
 * class. They differ only in the address passed to it, 38 or 39, and both report the same name and
 * version strings.
 */
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
    public class MTBSimDeviceStageXVitro : MTBSimDeviceITKStageAxis
    {        
        #region Construcor
        public MTBSimDeviceStageXVitro(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(38, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits, "Vitro_XYZ Sim", "01.000")
        {            
        }
        #endregion
    }

    /// <summary>
    /// The Y axis is the same as the X axis apart from address 39.
    /// </summary>
    public class MTBSimDeviceStageYVitro : MTBSimDeviceITKStageAxis
    {   
        #region Construktoren
        public MTBSimDeviceStageYVitro(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(39, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits, "Vitro_XYZ Sim", "01.000")
        {            
        }
        #endregion
    }
}
