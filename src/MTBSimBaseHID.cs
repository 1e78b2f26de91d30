using CZCANSRVLib;
using System;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// To be used as base for HID devices.
    /// </summary>
    public class MTBSimBaseHID : MTBSimBase
    {
        #region CTOR / DTOR

        /// <summary>
        /// Default ctor
        /// </summary>
        protected MTBSimBaseHID(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB,
                              Int32 RS232DataBits, Int32 RS232Parity, Int32 RS232StopBits) :
            base(portType, portNumber, baudRate, handShake, CZCom_FormatFilter.CZCom_OnlyHID,
                    IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            // Address 256 lies outside the byte-sized range used by the bus devices.
            SimPort.SimAddress = 256;
        }
        #endregion

        #region OnReceive

        /// <summary>
        /// Processes a received message.
        /// </summary>
        protected override void OnReceivedMsg(CZCom_MessageType type, short DestAddr, short SourceAddr,
                                           short CmdClass, short CmdNr, short cmdSubNr, short procID, object data)
        {
            // Only messages of the MicCan format are handled, and all other message types are
            // ignored.
            if (type == CZCom_MessageType.CZCom_MessageType_MicCanFormat)
            {
                TreatMessage((byte[])data, procID);
            }
        }

        /// <summary>
        /// Sends a message as a response for a command or event.
        /// </summary>
        public void HIDAnswer(byte[] answer, short procID)
        {
            SimPort.Send(answer, procID);
        }

        /// <summary>
        /// Reacts on received messages and sends an answer.
        /// </summary>
        /// <param name="msgData">The message.</param>
        protected virtual void TreatMessage(byte[] msgData, short procID)
        {
            // Every component has to implement IMTBSimHIDComponent, or the cast throws. The first
            // component that handles the message ends the search.
            foreach (IMTBSimComponent comp in Components)
            {
                if (((IMTBSimHIDComponent)comp).ProcessCommand(msgData, procID))
                {
                    break;
                }
            }
        }
        #endregion
    }
}
