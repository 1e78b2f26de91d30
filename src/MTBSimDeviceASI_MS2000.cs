/*
 * Builds a simulated XY stage controller device from the Mac base class and a single stage
 * component that handles all of its commands.
 */
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
    class MTBSimDeviceASI_MS2000 : MTBSimBaseMac
    {
        MTBSimStageASI_MS2000 stage;
        public MTBSimDeviceASI_MS2000(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            stage = new MTBSimStageASI_MS2000(this);
            AddComponent(stage);
        }

        public override void InitFromXML(System.Xml.XmlNode node)
        {
            base.InitFromXML(node);
            // The same XML node goes first to the base and then to the stage, whose InitFromXML
            // does nothing.
            stage.InitFromXML(node);
        }
    }
}
