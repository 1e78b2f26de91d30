using System;
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation {
    /// <summary>
    /// Simulated lamp unit on bus address 54, built only from a BIOS component, so it answers
    /// firmware queries and nothing else.
    /// </summary>
    public class MTBSimDeviceHXP120V : MTBSimBaseCan29 {
        MTBSimCan29BIOS m_Bios;

        #region construction and destruction
        /// <summary>
        /// Constructor of the class MTBSimDeviceHXP120V.
        /// </summary>
        /// <param name="portType">One of the <see cref="CZCom_PortType"/> enum values.</param>
        /// <param name="portNumber">Port number 0..127</param>
        /// <param name="baudRate">Baud rate</param>
        /// <param name="handShake">True, if the port is running with handshake.</param>
        /// <param name="IPAddr_USB">String contains the IP-Address of the USB-Gateway.</param>
        /// <param name="RS232DataBits">Number of data bits.</param>
        /// <param name="RS232Parity">Number of parity bits.</param>
        /// <param name="RS232StopBits">Number of stop bits.</param>
        public MTBSimDeviceHXP120V(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits) :
            base(54, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits) {
            // The boot section is reported as "NO_BIOS" with version "00.000", while the firmware
            // section carries version "01.100".
            m_Bios = new MTBSimCan29BIOS(this, "AT90CAN128", "00.000", "01/01/2000", "NO_BIOS", "01.100", "04/16/2012", "LEJ_Motorst HXP120 V Sim");
            AddComponent(m_Bios);
        }
        #endregion
    }
}
