/*
 * Simulates a device built with 0x1B as the base class's first argument, holding two components
 * that the constructor registers in order: a BIOS, then a system component.
 */
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
    public class MTBSimDeviceAxioImagerD1 : MTBSimBaseCan29
    {
        protected MTBSimCan29BIOS m_Bios;
        protected MTBSimAxioImagerD1System m_System;

        public MTBSimDeviceAxioImagerD1(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(0x1B, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            //BIOS
            m_Bios = new MTBSimCan29BIOS(this, "T89C51CC01", "02.001", "07/17/2003", "Sim CZ-CAN29, 8Bit", "03.003", "12/05/2004", "PHX_MAN_LIGHTCONTROL Sim");
            this.AddComponent(m_Bios);

            //System:
            m_System = new MTBSimAxioImagerD1System(this, "0", "0");
            // Registered after the BIOS. Both string arguments are "0".
            this.AddComponent(m_System);
        }

        #region MTBSimDevice

        /// <summary>
        /// Adds nothing beyond the base call, so starting behaves exactly as in MTBSimBaseCan29.
        /// </summary>
        public override void StartSimulation()
        {
            base.StartSimulation();
        }

        /// <summary>
        /// Likewise only calls the base, with no extra stop steps.
        /// </summary>
        public override void StopSimulation()
        {
            base.StopSimulation();
        }

        #endregion
    }
}
