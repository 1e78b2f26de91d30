using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// Simulation of the analyzer intermediate tube
    /// </summary>
    public class MTBSimDeviceREOAnalyzerIntermediateTube : MTBSimBaseCan29
    {
        /// <summary>
        /// Exposed to subclasses together with the tube component.
        /// </summary>
        protected MTBSimCan29BIOS m_Bios;
        protected MTBSimREOIntermediateTube m_IntermediteTubeBase;

        /// <summary>
        /// Create a new analyzer intermediate tube simulation
        /// </summary>
        public MTBSimDeviceREOAnalyzerIntermediateTube(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(110, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            // Bios
            m_Bios = new MTBSimCan29BIOS(this, "T89C51CC01", "02.003", "03/30/2006", "CZ-CAN29, 8Bit", "01.000", "09/12/2007", "REO_Analyzer Sim");
            // Bus address 110. It shares the tube component with the photo variant and differs
            // only in address and BIOS name.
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
