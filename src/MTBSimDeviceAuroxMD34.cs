/*
 * Simulates an HID device. The device class only wires one component into MTBSimBaseHID, and that
 * component holds the power, turret, LED, version and state bytes and answers byte commands. Every
 * answer starts with the command byte, followed by state bytes. While power is not RUN, turret and
 * LED reads and writes answer with the power byte instead and change nothing.
 */
using System;
using System.Xml;
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{    
    /// <summary><para>Simulationsklasse für den Aurox MD34.
    /// </para></summary>	
	public class MTBSimDeviceAuroxMD34 : MTBSimBaseHID
	{
        private MTBSimAuroxMD34 m_AuroxMD34;
		/// <summary>Konstruktor</summary>
		/// <param name="portType">Type des seriellen Ports (z.B. USB)</param>
		/// <param name="portNumber">Portnummer</param>
		/// <param name="baudRate">Baudrate</param>
		/// <param name="handShake">Handshake</param>
        public MTBSimDeviceAuroxMD34(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
            : base(portType, portNumber, 0x1F0A, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {         
            m_AuroxMD34 = new MTBSimAuroxMD34(this);
            AddComponent(m_AuroxMD34);
        }
    }

    public class MTBSimAuroxMD34: IMTBSimComponent, IMTBSimHIDComponent
    {
        /// <summary>
        /// These are the two power states. Any power value written other than RUN is stored as
        /// SLEEP.
        /// </summary>
        private const byte RUN = 0x0F;
        private const byte SLEEP = 0x7F;
        private MTBSimBaseHID CSBase;

        byte m_Version1;
        byte m_Version2;
        byte m_Version3;
        byte m_OnOff;
        byte m_DskPos;
        byte m_LED;
        byte m_State;

        /// <summary>
        /// The component starts in RUN, with turret position 1, LED 1 and state byte 0x02.
        /// </summary>
        public MTBSimAuroxMD34(MTBSimBaseHID CSBase)
        {
            this.CSBase = CSBase;
            m_Version1 = 3;
            m_Version2 = 0;
            m_Version3 = 0;
            m_OnOff = RUN;
            m_DskPos = 1;
            m_LED = 1;
            m_State = 0x02;
        }

        public void Dispose()
        {
        }

        public void InitFromXML(XmlNode node)
        { 
        }

        /// <summary>
        /// The params form lets callers list the answer bytes inline, and they are sent in the
        /// order given.
        /// </summary>
        private void Answer(Int16 procID, params byte[] data)
        {
            CSBase.HIDAnswer(data, procID);
        }

        /// <summary>Bearbeiten eines LowLevel-Kommandos</summary>
        /// <param name="cmd">Kommandobytearray</param>
        /// <param name="procID">ID des Prozesses, der das Kommando absetzte</param>
        /// <returns><para>true  : Kommando bearbeitet</para>
        /// <para>false : Kommando nicht bearbeitet</para></returns>
        public bool ProcessCommand(byte[] cmd, Int16 procID)
        {
            // cmd[0] selects the command. The commands 0x21, 0x23, 0x26 and 0xE0 also read cmd[1],
            // so for those the array needs at least two bytes.
            switch (cmd[0])
            {
                case 0x00:// BIOS-Version                  
                    Answer(procID, cmd[0], m_Version1, m_Version2, m_Version3);
                    return true;

                case 0x01:// BIOS-Status
                    Answer(procID, cmd[0], m_State);
                    return true;


                case 0x12:// Power
                    Answer(procID, cmd[0], m_OnOff);
                    return true;

                case 0x14:// Turret
                    // Example: after {0x21, 0x00} the device sleeps, so {0x14} answers {0x14,
                    // 0x7F} instead of the turret position.
                    if (m_OnOff == RUN)
                    {
                        Answer(procID, cmd[0], m_DskPos);
                    }
                    else
                    {
                        Answer(procID, cmd[0], m_OnOff);
                    }
                    return true;

                case 0x17:// LED 
                    if (m_OnOff == RUN)
                    {
                        Answer(procID, cmd[0], m_LED);
                    }
                    else
                    {
                        Answer(procID, cmd[0], m_OnOff);
                    }
                    return true;

                case 0x19:// Serial Number
                    Answer(procID, cmd[0], 0x12, 0x34, 0x56, 0x78);
                    return true;

                // Returns all stored fields except the state byte, in field order after the
                // command byte.
                case 0x1F:// Get All Parameter Status no ack
                    Answer(procID, cmd[0], m_Version1, m_Version2, m_Version3,
                        m_OnOff, m_DskPos, m_LED);
                    return true;

                case 0x21:// Power Status
                    // The raw cmd[1] is echoed even when it was mapped to SLEEP. For example,
                    // {0x21, 0x05} stores SLEEP but answers {0x21, 0x05}.
                    m_OnOff = (cmd[1] == RUN ? RUN : SLEEP);
                    Answer(procID, cmd[0], cmd[1]);
                    return true;

                case 0x23:// Turret
                    if (m_OnOff == RUN)
                    {
                        // Any byte is accepted as the new position.
                        m_DskPos = cmd[1];
                        Answer(procID, cmd[0], cmd[1]);
                    }
                    else
                    {
                        Answer(procID, cmd[0], m_OnOff);
                    }

                    return true;

                case 0x26:// LED
                    if (m_OnOff == RUN)
                    {
                        m_LED = cmd[1];
                        Answer(procID, cmd[0], cmd[1]);
                    }
                    else
                    {
                        Answer(procID, cmd[0], m_OnOff);
                    }
                    return true;

                case 0xE0:
                    // Echoes the command and its first argument without changing any state.
                    Answer(procID, cmd[0], cmd[1]);
                    return true;

                default:				
			        break;
            }
            // An unknown command byte returns false, which reports the command as not handled.
            return false;
        }
    }
}
