/*
 * Assembles a simulated ApoTome device on the CAN11 base from a BIOS component, status bytes, a
 * focus drive, a phase drive and the ApoTome component that controls both, each registered with
 * AddComponent. InitFromXML passes the Focus and Phase child elements on to the two drives.
 */
using System.Xml;
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// Zusammenfassung für Apotomesimulation 
    /// </summary>
    public class MTBSimDeviceApoTome : MTBSimBaseCan11
    {
        protected MTBSimCan11BIOS m_Bios;
        protected MTBSimApoTome m_ApoTome;
        protected MTBSimCan11SbStatusBytes m_Sb;
        protected MTBSimCan11ContMove m_Focus;
        protected MTBSimCan11ContMove m_Phase;

        public MTBSimDeviceApoTome(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(4, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            this.m_Bios = new MTBSimCan11BIOS(this,
                "AT_S1_17",
                "03/12/03",
                "BS_S5.01",
                "03/12/03",
                "509",
                "8252");
            this.AddComponent(this.m_Bios);

            this.m_Sb = new MTBSimCan11SbStatusBytes(this);
            this.AddComponent(this.m_Sb);

            // The drives are built before the ApoTome component because its constructor starts the
            // wobble thread on the phase drive at once.
            this.m_Focus = new MTBSimCan11ContMove(this, "16", "2", 1, 256);
            this.m_Phase = new MTBSimCan11ContMove(this, "1", "2", 1, 4096);
            this.m_ApoTome = new MTBSimApoTome(this, this.m_Focus, this.m_Phase);
            this.AddComponent(this.m_ApoTome);
            this.AddComponent(this.m_Focus);
            this.AddComponent(this.m_Phase);
        }

        public override void InitFromXML(XmlNode node)
        {
            base.InitFromXML(node);
            // If the node has no Focus or Phase child element, the indexer passes null to that
            // drive's InitFromXML.
            this.m_Focus.InitFromXML(node["Focus"]);
            this.m_Phase.InitFromXML(node["Phase"]);
        }
    }
}
