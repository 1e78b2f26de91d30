using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// Simulation of the photo intermediate tube
    /// </summary>
    public class MTBSimDeviceREOPhotoIntermediateTube : MTBSimBaseCan29
    {
        /// <summary>
        /// Exposed to subclasses together with the tube component.
        /// </summary>
        protected MTBSimCan29BIOS m_Bios;
        protected MTBSimREOIntermediateTube m_IntermediteTubeBase;

        /// <summary>
        /// Create a new photo intermediate tube simulation
        /// </summary>
        public MTBSimDeviceREOPhotoIntermediateTube(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(111, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            // Bios
            m_Bios = new MTBSimCan29BIOS(this, "T89C51CC01", "02.003", "03/30/2006", "CZ-CAN29, 8Bit", "01.000", "09/12/2007", "REO_Photo Sim");
            // Bus address 111. The BIOS is added before the tube component, and the order of
            // AddComponent calls may set which handler sees a command first.
            AddComponent(m_Bios);
            // IntermediateTube
            m_IntermediteTubeBase = new MTBSimREOIntermediateTube(this);
            AddComponent(m_IntermediteTubeBase);
        }

        /// <summary>
        /// The tube reads its TypMovementTime from the device's node.
        /// </summary>
        public override void InitFromXML(System.Xml.XmlNode node)
        {
            base.InitFromXML(node);
            m_IntermediteTubeBase.InitFromXML(node);
        }
    }
}
