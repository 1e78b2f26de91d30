/*
 * Defines a simulated CAN29 device at address 0x19. It is made of a BIOS component with fixed
 * chip, BIOS and firmware identification strings, plus a system component. Starting and stopping
 * the simulation only defer to the base class.
 */
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
    public class MTBSimDeviceAxioVertA1 : MTBSimBaseCan29
    {

        #region Member
        protected MTBSimCan29BIOS m_Bios;
        protected MTBSimAxioImagerD1System m_System;
        #endregion
        #region Construktoren
        public MTBSimDeviceAxioVertA1(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(0x19, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            m_Bios = new MTBSimCan29BIOS(this, "ARM7_LPC2368", "00.910", "07/16/2010", "LPC2368_Bios", "01.000", "09/15/2010", "AVA_LightCon Sim");
            AddComponent(m_Bios);
            m_System = new MTBSimAxioImagerD1System(this, "0", "0");
            AddComponent(m_System);
        }
        #endregion

        #region IMTBSimComponent Members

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
