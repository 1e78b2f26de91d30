/*
 * Simulates the CAN29 command handling of an intermediate tube that holds brightness, LED state
 * and beamsplitter state. ProcessCommand matches the node-state query and the subcommands of
 * command 0xC3, answers through the owning device's Can29Answer, and returns false for anything it
 * does not match. Reads (class 0x18) reply with class 0x08 and writes (class 0x19) reply with
 * class 0x09. Set-monitoring (class 0x1B) only stores its four bytes and sends no reply. While
 * monitoring is on, each change of brightness or LED state also sends a class 0x07 message tagged
 * with the stored monitoring process ID.
 */
using System;
using System.Xml;

namespace ZENLELIO.MTB.Simulation
{
    public class MTBSimREOFlLEDIntermediateTube : IMTBSimCan29Component, IMTBSimComponent
    {
        protected MTBSimBaseCan29 m_CSBase;
        /// <summary>
        /// Every reply and monitoring message from this component carries this zero error code.
        /// </summary>
        protected const Int16 errorCode = 0;

        private byte m_NodeState;
        private Int16 m_ActBrightness;
        private byte m_ActLEDState;
        /// <summary>
        /// Cannot be written over CAN: it is fixed at construction from the device's simulated
        /// address and checked when the LED state is written.
        /// </summary>
        private byte m_ActBeamsplitterPos;


        /// <summary>
        /// Written by subcommand 0x10 and echoed back by 0x11. Only m_MonState (nonzero enables
        /// change messages) and m_MonProcID affect other replies.
        /// </summary>
        private byte m_MonState;
        private byte m_MonTIntervall;
        private byte m_MonAdr;
        private byte m_MonProcID;

        public MTBSimREOFlLEDIntermediateTube(MTBSimBaseCan29 CSBase)
        {
            m_CSBase = CSBase;

            m_NodeState = 0x01;
            m_ActBrightness = 0x0001;
            m_ActLEDState = 0x01;

            m_MonState = 0x00;
            m_MonTIntervall = 0x00;
            m_MonAdr = 0x10;
            m_MonProcID = 0x00;

            // Address 106 gives beamsplitter position 1 and any other address gives position 2.
            // The Tube2 device class hands 106 to its base, and the other device class hands it
            // 107.
            if(m_CSBase.SimPort.SimAddress == 106)
                m_ActBeamsplitterPos =  0x01;
            else
                m_ActBeamsplitterPos =  0x02;
        }

        #region IMTBSimComponent Member

        public void LocksChanged(object locks)
        {
        }


        public void Dispose()
        {
        }

        public void InitFromXML(XmlNode node)
        {
        }

        #endregion


        #region IMTBSimCan29Component Member

        public void StartSimulation()
        {
        }

        public bool ProcessCommand(short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID, byte[] dataBytes)
        {
            // node state
            if (CmdNr == 0x60 && cmdSubNr == 0x0001 && CmdClass == 0x18)
            {
                m_CSBase.Can29Answer(0x08, CmdNr, cmdSubNr, procID, errorCode, m_NodeState);
                return true;
            }

            if (CmdNr == 0xC3)
            {
                switch (cmdSubNr)
                {
                    case 0x01:                                  // status
                        if (CmdClass == 0x18)
                        {
                            // Status is the constant 0x80 whatever the stored state.
                            m_CSBase.Can29Answer(0x08, CmdNr, cmdSubNr, procID, errorCode, (byte)0x80);
                            return true;
                        }
                        break;

                    case 0x02:                                  // brightness
                        if (CmdClass == 0x19)
                        {
                            Int16 val = ZENLELIO.MTB.MicControl.MTBTool.ConvertCan29Short(dataBytes, 0);

                            // Only a changed value is stored and reported; writing the current
                            // brightness sends just the acknowledgement.
                            if(val != m_ActBrightness)
                            {
                                m_ActBrightness = val;

                                if(m_MonState>0)
                                    m_CSBase.Can29Answer(0x07, CmdNr, cmdSubNr, m_MonProcID, errorCode, m_ActBrightness);
                            }


                            if (CmdClass == 0x19)
                            {
                                m_CSBase.Can29Answer(0x09, CmdNr, cmdSubNr, procID, errorCode, (byte)0);
                            }
                            return true;
                        }

                        if (CmdClass == 0x18)
                        {
                            m_CSBase.Can29Answer(0x08, CmdNr, cmdSubNr, procID, errorCode, m_ActBrightness);
                            return true;
                        }
                        break;

                    case 0x03:                                  // LED state
                        if (CmdClass == 0x19)
                        {
                            // Only the first data byte is used as the new LED state, and its range
                            // is not checked.
                            byte val =  dataBytes[0];

                            //test for beamsplitterstate
                            if ( (val == 0x02) && (m_ActBeamsplitterPos == 0x01))
                            {
                                // With the beamsplitter at position 1, a request for LED state 2
                                // leaves the state unchanged and sends no monitoring message. Its
                                // reply carries the 16-bit value 0x4C4B instead of the zero byte.
                                // Example: on address 106 a write of 2 gets this reply, while on
                                // 107 the same write is accepted.
                                if (CmdClass == 0x19)
                                    m_CSBase.Can29Answer(0x09, CmdNr, cmdSubNr, procID, errorCode, (ushort)0x4C4B);
                                return true;
                            }

                            // As with brightness, a repeated value is acknowledged without a
                            // monitoring message.
                            if (val != m_ActLEDState)
                            {
                                m_ActLEDState = val;

                                if (m_MonState > 0)
                                    m_CSBase.Can29Answer(0x07, CmdNr, cmdSubNr, m_MonProcID, errorCode, val);
                            }

                             if (CmdClass == 0x19)
                             {
                                 m_CSBase.Can29Answer(0x09, CmdNr, cmdSubNr, procID, errorCode, (byte)0);
                             }
                            return true;
                        }

                        if (CmdClass == 0x18)
                        {
                            m_CSBase.Can29Answer(0x08, CmdNr, cmdSubNr, procID, errorCode, m_ActLEDState);
                            return true;
                        }
                        break;

                    case 0x04:                                  // beamsplitter position
                        if (CmdClass == 0x18)
                        {
                            // There is no write case for this subcommand, so a class 0x19 request
                            // falls through and ProcessCommand returns false.
                            m_CSBase.Can29Answer(0x08, CmdNr, cmdSubNr, procID, errorCode, m_ActBeamsplitterPos);
                            return true;
                        }
                        break;

                    case 0x10:                                  // set monitoring
                        if (CmdClass == 0x1B)
                        {
                            // Reads four data bytes, so the request must carry at least four.
                            m_MonState = dataBytes[0];
                            m_MonTIntervall = dataBytes[1];
                            m_MonAdr = dataBytes[2];
                            m_MonProcID = dataBytes[3];
                            return true;
                        }
                        break;

                    case 0x11:                                  // read monitoring
                        if (CmdClass == 0x18)
                        {
                            m_CSBase.Can29Answer(0x08, CmdNr, cmdSubNr, procID, errorCode, m_MonState, m_MonTIntervall, m_MonAdr, m_MonProcID);
                            return true;
                        }
                        break;
                }
            }
            // Reached for unknown command numbers, unknown subcommands, or a known subcommand sent
            // with a class it does not serve.
            return false;
        }

        #endregion

    }
}
