/*
 * Simulates a device on the CAN29 base, called with 25 as its first argument. The constructor
 * registers a BIOS component and then a system component with the base. Start and stop pass
 * straight through to the base class.
 */
using System.Linq;
using CZCANSRVLib;



namespace ZENLELIO.MTB.Simulation
{
    public class MTBSimDeviceAxioObserverA2 : MTBSimBaseCan29
    {
        #region Member
        protected MTBSimCan29BIOS m_Bios;
        protected MTBSimAxioImagerD1System m_System = null;
        #endregion

        #region Constructor

        public MTBSimDeviceAxioObserverA2(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(25, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            // Unlike the shared main base, this device registers no descriptor component, only the
            // BIOS and the system.
            m_Bios = new MTBSimCan29BIOS(this, "ARM7_LPC2368", "00.910", "07/16/2010", "LPC2368_Bios", "01.000", "07/17/2014", "AO2_LightController Sim");
            AddComponent(m_Bios);

            //Hier muss das System angelegt werden
            m_System = new MTBSimAxioImagerD1System(this, "0", "0");
            AddComponent(m_System);
        }
        #endregion

        #region Methods from MTBSimBaseCan29

        public override void StartSimulation()
        {
            base.StartSimulation();
        }
        public override void StopSimulation()
        {
            base.StopSimulation();
        }
        #endregion
    }
}
