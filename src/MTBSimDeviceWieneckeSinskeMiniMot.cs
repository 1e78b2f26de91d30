/*
 * Simulates a serial string-command motor controller with two axes. Each incoming message is given
 * a three-character channel prefix (0x12 plus two digits) and is offered to the registered
 * components in turn until one accepts it. The device keeps the last selected channel, so a
 * message without a prefix goes to the channel selected most recently. The channel-00 component
 * creates both axes and handles the stop-all command by calling each axis's StopMovement.
 */
using System.Collections.Generic;
using System.Linq;
using CZCANSRVLib;
using System.Xml;

namespace ZENLELIO.MTB.Simulation
{
    public class MTBSimDeviceWieneckeSinskeMiniMot : MTBSimBaseString
    {
        /// <summary>
        /// Three-character prefix of the last selected channel; it starts as channel 00.
        /// </summary>
        private string channelNumber;
        private const char ChannelSelector = (char)0x12;    // Device Control
        
        public MTBSimDeviceWieneckeSinskeMiniMot(
            CZCom_PortType portType,
            int portNumber,
            int baudRate,
            bool handShake,
            string IPAddr_USB,
            int RS232DataBits,
            int RS232Parity,
            int RS232StopBits)
            : base(93, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            // Default Channel 00
            channelNumber = "\u001200";
            // adds the two axes, then itself for the channel 00 commands
            AddComponent(new MTBSimWieneckeSinskeMiniMot(this, false));
        }

        /// <summary>
        /// Turns every message into prefix plus command: after a message starting with 0x12 and
        /// "02", a later "[1PA" becomes 0x12 "02[1PA". It then strips one termination character and
        /// dispatches the result.
        /// </summary>
        protected override void TreatStringMessage(string msgData, short procID)
        {
            if (msgData[0] == ChannelSelector)
            {
                // data contains the channel number
                channelNumber = msgData.Substring(0, 3);
            }
            else
            {
                // insert the last channel number
                msgData = msgData.Insert(0, channelNumber);
            }

            // remove termination character
            if (msgData[msgData.Length-1] == SimPort.TerminationChar)
            {
                msgData = msgData.Remove(msgData.Length - 1, 1);
            }

            // Axis 1, axis 2 and then the channel-00 handler are in the list in that order; the
            // first one to return true ends the search.
            foreach (IMTBSimStringComponent cs in m_Components)
            {
                if (cs.ProcessCommand(msgData, procID))
                {
                    break;
                }
            }            
        }
    }

    // Class MTBSimWieneckeSinskeMiniMot.
    // Do handle all device control messages.
    public class MTBSimWieneckeSinskeMiniMot : IMTBSimComponent, IMTBSimStringComponent
    {
        private const char ChannelSelector = (char)0x12;    // Device Control
        private MTBSimBaseString CSBase;

        /// <summary>
        /// Because the axes are registered inside this constructor, they come before this handler
        /// in the component list; its creator adds the handler afterwards.
        /// </summary>
        public MTBSimWieneckeSinskeMiniMot(MTBSimBaseString CSBase, bool hasJoystick)
        {
            this.CSBase = CSBase;

            // add Axis1
            MTBSimWieneckeSinskeMiniMotAxis wsMiniMotAxis1 = new MTBSimWieneckeSinskeMiniMotAxis(CSBase, 1, hasJoystick);
            CSBase.AddComponent(wsMiniMotAxis1);

            // add Axis2
            MTBSimWieneckeSinskeMiniMotAxis wsMiniMotAxis2 = new MTBSimWieneckeSinskeMiniMotAxis(CSBase, 2, hasJoystick);
            CSBase.AddComponent(wsMiniMotAxis2);
        }

        public void Dispose()
        {
            // axes disposed already by CSBase Class
        }

        public void InitFromXML(XmlNode node)
        {
        }

        public bool ProcessCommand(string cmd, short procID)
        {
            // Split datagram into channel and command
            string channel = cmd.Substring(0, 3);
            string command = cmd.Substring(3);

            if (channel != "\u001200")
            {
                return false;
            }

            // Only stop-all is handled here; it sends no answer of its own and returns true, so no
            // later component sees it.
            if (command == "[1BR")
            {
                // stop all axes
                foreach (MTBSimWieneckeSinskeMiniMotAxis comp in CSBase.Components.OfType<MTBSimWieneckeSinskeMiniMotAxis>())
                {
                    comp.StopMovement();
                }

                return true;
            }

            return false;
        }
    }
}
