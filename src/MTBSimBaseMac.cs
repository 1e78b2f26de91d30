/*
 * Routes incoming Mac-format messages of a simulated device to its components and sends their
 * replies back on the same SimPort. OnReceivedMsg picks a handler by message type. Each handler
 * offers the payload to the registered components in order and stops at the first one that reports
 * it as handled. Components reply through the Answer methods, which write to the port as text, as
 * low-level bytes or as raw bytes.
 */
using System;
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
    public class MTBSimBaseMac : MTBSimBase
    {
        /// <summary>
        /// Fixes the port's format filter to CzFiltMac and sets the simulated port address, so
        /// derived devices only choose the port settings.
        /// </summary>
        protected MTBSimBaseMac(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(portType, portNumber, baudRate, handShake, CZCom_FormatFilter.CzFiltMac, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {
            SimPort.SimAddress = 0x200;
        }

        /// <summary>
        /// High-level payloads arrive as a variant and are turned into a string. Low-level and
        /// request payloads must be byte arrays, because the cast throws on anything else. Every
        /// other message type is dropped without an answer.
        /// </summary>
        protected override void OnReceivedMsg(CZCom_MessageType type, Int16 DestAddr, Int16 SourceAddr, Int16 CmdClass, Int16 CmdNr, Int16 cmdSubNr, Int16 procID, object data)
        {
            switch (type)
            {
                case CZCom_MessageType.CzMsgMacHighLevel:
                    TreatHighLevelMessage (ConvertVariantToString((Object)data), procID);
                    break;
                case CZCom_MessageType.CzMsgMacLowLevel:
                    TreatLowLevelMessage((Byte[])((object)data), procID);
                    break;
                case CZCom_MessageType.CzMsgMacReq:
                    TreatReqMessage((Byte[])((object)data), procID);
                    break;
                default:
                    break;
            }
        }

        #region Public Methods
        public void Answer(String answer, Int16 procID)
        {
            SimPort.SendMacHighLevel(answer, procID);
        }

        public void Answer(byte[] answer, Int16 procID)
        {
            SimPort.SendMacLowLevel(answer, procID);
        }

        public void AnswerRaw(byte[] answer, Int16 procID)
        {
            SimPort.SendRaw(answer);
        }

        /// <summary>
        /// Concatenates the two arrays into one buffer so they go out in a single SendRaw call. For
        /// example, 2 bytes and 3 bytes give one 5-byte send, with answer first.
        /// </summary>
        public void AnswerRaw(byte[] answer, byte[] answer2, Int16 procID)
        {
            byte[] joined = new byte[answer.Length + answer2.Length];
            Array.Copy(answer, joined, answer.Length);
            Array.Copy(answer2, 0, joined, answer.Length, answer2.Length);
            SimPort.SendRaw(joined);
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// The foreach casts each component to IMTBSimMacComponent, so every registered component
        /// must implement it. A message that no component accepts gets no answer.
        /// </summary>
        protected virtual void TreatHighLevelMessage(String msgData, Int16 procID)
        {
            foreach (IMTBSimMacComponent comp in Components)
            {
                if (comp.ProcessHighLevelCommand(msgData, procID))
                {
                    return;
                }
            }           
        }

        /// <summary>
        /// Uses the same first-match dispatch as the high-level handler, over the low-level entry
        /// point.
        /// </summary>
        protected virtual void TreatLowLevelMessage(byte[] msgData, Int16 procID)
        {
            foreach (IMTBSimMacComponent comp in Components)
            {
                if (comp.ProcessLowLevelCommand(msgData, procID))
                {
                    return;
                }
            }    
        }

        /// <summary>
        /// Uses the same first-match dispatch for single-byte requests.
        /// </summary>
        protected virtual void TreatReqMessage(byte[] msgData, Int16 procID)
        {
            foreach (IMTBSimMacComponent comp in Components)
            {
                if (comp.ProcessReqCommand(msgData, procID))
                {
                    return;
                }
            }    
        }
        #endregion
    }
}
