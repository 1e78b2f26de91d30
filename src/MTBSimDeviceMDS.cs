/*
 * Simulates a string-protocol device whose single controller component handles every line of
 * received text. Incoming text is split into lines and each line goes to the controller. After
 * each completed line, most commands are followed by the menu list. Answers are sent
 * NUL-terminated.
 */
using System;
using System.Xml;
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
	/// <summary>
	/// <para>Simulationsklasse für den Simulator MDS (Specitral Detector)</para>
	/// </summary>	
    class MTBSimDeviceMDS : MTBSimBaseString
	{
		private MTBSimComponentMDSController m_Controller;

		/// <summary>Konstruktor</summary>
		/// <param name="portType">Type des seriellen Ports (z.B. USB)</param>
		/// <param name="portNumber">Portnummer</param>
		/// <param name="baudRate">Baudrate</param>
		/// <param name="handShake">Handshake</param>
		public MTBSimDeviceMDS(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits) 
            : base(0x0D, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
        {         
            m_Controller = new MTBSimComponentMDSController(this);
            AddComponent(m_Controller);
        }

        public override void InitFromXML(XmlNode node)
        {
            base.InitFromXML(node);
            // Only the FilterChannels child element is passed on; the XmlNode indexer yields null
            // when that element is missing.
            m_Controller.InitFromXML(node["FilterChannels"]);
        }

        public void StringAnswer(String answer, Int16 procID)
        {
            SimPort.Send(answer + "\0", procID);
        }

        protected override void TreatStringMessage(String msgData, Int16 procID)
        {
            // Splits on "\n\r" in that order and on the terminator '\r'; a message with no
            // non-empty line triggers the menu list.
            String[] lines = msgData.Split(new String[] { "\n\r", "\r" }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0)
            {
                m_Controller.ProcessMenuListCommand(procID);                
            }
            else
            {
                for (int i = 0; i < lines.Length; i++)
                {
                    m_Controller.ProcessCommand(lines[i], procID);
                    // A line counts as completed when another line follows it or when the whole
                    // message ends in '\r'. For example, "A\rB" processes A and sends the menu,
                    // then processes B with no menu, since B was not terminated.
                    if(i < lines.Length - 1 || (i == lines.Length - 1 && msgData[msgData.Length - 1] == '\r'))
                    {
                        if (lines[i] != null && lines[i] != "")
                        {
                            // Lines starting with I, L, i or q are not followed by the menu list.
                            switch (lines[i][0])
                            {
                                case 'I':
                                case 'L':
                                case 'i':
                                case 'q':
                                    break;

                                default:
                                    m_Controller.ProcessMenuListCommand(procID);
                                    break;
                            }
                        }
                    }
                }
            }
        }
    }
}
