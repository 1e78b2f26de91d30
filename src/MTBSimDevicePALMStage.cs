/*
 * Builds a simulated PALM device holding only a stage: the base receives the port settings, then a
 * stage tied to this device is created and registered through AddComponent.
 */
using CZCANSRVLib;
 
namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// PALM overall device containing all components of a PALM (Stage)
    /// </summary>
    public class MTBSimDevicePALMStage : MTBSimBasePALM
    {
        MTBSimPALMStage m_Stage;
 
        public MTBSimDevicePALMStage(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            m_Stage = new MTBSimPALMStage(this);
            AddComponent(m_Stage);
        }
    }
}
