using System;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// The base device class for raw (serial) microscope devices
    /// </summary>
    public class MTBSimBaseRaw : MTBSimBase
    {

        /// <summary>
        /// The constructor for the MTBSimBaseRaw class
        /// </summary>
        /// <param name="portType">The connection type of the simulated devcie</param>
        /// <param name="portNumber">For serial port connection, this specifies the serial port number</param>
        /// <param name="IPAddr_USB">For TCP/IP connection, this specifies the IP address, for USB it specifies the USB serial number</param>
        /// <param name="baudRate">For serial port connection, this specifies the serial port baud rate</param>
        /// <param name="handShake">For serial port connection, this specifies whether to use the hand shake lines RTS/CTS</param>
        /// <param name="RS232DataBits">For serial port connection, this specifies the number of databits in the communication</param>
        /// <param name="RS232Parity">For serial port connection, this specifies the parity setting</param>
        /// <param name="RS232StopBits">For serial port connection, this specifies the stop bits</param>
        protected MTBSimBaseRaw(CZCANSRVLib.CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(portType, portNumber, baudRate, handShake, CZCANSRVLib.CZCom_FormatFilter.RAW, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            // Raw devices have no bus address. 0x100 lies outside the byte range, so lookups by
            // bus address such as 0x19 never match them.
            SimPort.SimAddress = 0x100;
        }

        protected override void OnReceivedMsg(CZCANSRVLib.CZCom_MessageType type, short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID, object data)
        {
            // Only raw messages are forwarded, and other message types are ignored. The data
            // object is expected to be a byte array.
            if (type == CZCANSRVLib.CZCom_MessageType.RAW)
                TreatMessage((byte[])data);
        }

        public void Answer(byte[] answer)
        {
            SimPort.SendRaw(answer);
        }

        public void Answer(byte[] answer, byte[] answer2)
        {
            // Joins both parts into one buffer so they are sent as a single raw transmission.
            byte[] joined = new byte[answer.Length + answer2.Length];
            Array.Copy(answer, joined, answer.Length);
            Array.Copy(answer2, 0, joined, answer.Length, answer2.Length);

            SimPort.SendRaw(joined);
        }

        protected virtual void TreatMessage(byte[] msgData)
        {
            // The first component whose ProcessCommand returns true consumes the message.
            // Component order therefore decides which component handles it.
            foreach (IMTBSimRawComponent comp in this.Components)
            {
                if (comp.ProcessCommand(msgData))
                    break;
            }
        }
    }
}
