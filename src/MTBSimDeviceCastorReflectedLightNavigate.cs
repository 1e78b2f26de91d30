/*
 * Simulated motorized correction objectives: an abstract CAN29 device assembles a BIOS component,
 * a command component and a two-level descriptor tree, and six subclasses differ only in the CAN
 * address passed to it. The command component answers a file-transfer read by streaming a fixed
 * XML text in chunks. It answers a class-version GET with the value 0, and returns false for
 * everything else.
 */
using System;
using System.Xml;

using CZCANSRVLib;

using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.Simulation
{
  /// <summary>
  /// Shared construction for all six objective devices; subclasses supply only the CAN address.
  /// </summary>
  public abstract class MTBSimDeviceMotKorrObjectiveBase : MTBSimBaseCan29
  {
    #region private fields

    private MTBSimCan29BIOS m_Bios;
    private MTBSimCan29DescriptorCommands m_MainDescriptor;
    private MTBSimMotKorrObjectiveCommands m_Cmds;

    #endregion

    #region internal methods
    public MTBSimDeviceMotKorrObjectiveBase(short canAddress, CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
      : base(canAddress, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
    {
      // Fixed identification strings reported by the simulated BIOS component.
      m_Bios = new MTBSimCan29BIOS(this, "ARM7_LPC2368", "01.200", "06/17/2013",
        "LPC2368_Bios", "00.050", "09/21/2014", "OBJ_MotCorrCtrl Sim");
      AddComponent(m_Bios);

      m_Cmds = new MTBSimMotKorrObjectiveCommands(this);
      AddComponent(m_Cmds);

      // One Long entry with id 22 and value 1100; both descriptors use this same array.
      MTBSimCan29DescriptorEntry[] dImageDist = new MTBSimCan29DescriptorEntry[]
        { new MTBSimCan29DescriptorEntry(22, MTBSimCan29DescriptorEntryDataFormat.Long, 1100)
        };

      // Its fifth argument equals the id 0x2010 given to the Application descriptor, which lists
      // it as its only child.
      MTBSimCan29Descriptor descCorr2 = new MTBSimCan29Descriptor("Corr2", 0x2020, 0, 0, 0x2010, dImageDist, new MTBSimCan29Descriptor[0]);


      MTBSimCan29Descriptor descriptor = new MTBSimCan29Descriptor("Application", 0x2010, 0, 0, 0, dImageDist, new MTBSimCan29Descriptor[] { descCorr2 });
      m_MainDescriptor = new MTBSimCan29DescriptorCommands(this, descriptor, 0x4);
      AddComponent(m_MainDescriptor);
    }
    #endregion
  }

  /// <summary>
  /// Handles the file-transfer and class-version commands for the objective devices.
  /// </summary>
  public class MTBSimMotKorrObjectiveCommands : IMTBSimCan29Component
  {
    protected MTBSimBaseCan29 m_CSBase;
    protected byte m_CanID;
    protected short m_CmdNr;

    #region private fields
    /// <summary>
    /// Sent verbatim as text: it is never parsed here, so the character references and formulas
    /// travel unchanged, and its length alone decides how many chunks are sent.
    /// </summary>
    private string m_ObjData = 
    "<?xml version='1.0' encoding='Windows-1252'?>" +
    "<obj>" +
      "<mode id='Glass Thin 23&#x00B0;C'>" +
      "<var id='Cover bottom thickness' symbol='CBT' unit='&#x00B5;m' min='140' max='190' default='170' />" +
      "<var id='Imaging depth' symbol='ID' unit='&#x00B5;m' min='0' max='60' default='0' />" +
      "<calc symbol='CR0'>Cal0-128.182*(CBT-170)-112.256*ID</calc>" +
      "<calc symbol='WD'>279.5-0.36057*(CBT-170)-0.31576*ID</calc>" +
      "</mode>" +
    "</obj>";
    #endregion

    #region interface
    /// <summary>
    /// Constructor of class
    /// </summary>
    public MTBSimMotKorrObjectiveCommands(MTBSimBaseCan29 CSBase)
    {
      this.m_CSBase = CSBase;
      // Set to the file-transfer command number; ProcessCommand compares against the enum values
      // directly.
      m_CmdNr = (short)MTBMotKorrObjReqCmds.cmd_FileTransfer;
    }

    /// <summary>
    /// Initialize simulation
    /// </summary>
    /// <param name="locks">Thread locks</param>
    public virtual void LocksChanged(Object locks)
    {
    }

    /// <summary>
    /// Destructor of class
    /// </summary>
    public virtual void Dispose()
    {
    }

    /// <summary>
    /// Read XML Node which describes this simulation component
    /// </summary>
    /// <param name="node"></param>
    public virtual void InitFromXML(XmlNode node)
    {
    }

    /// <summary>
    /// Start simulation
    /// </summary>
    public virtual void StartSimulation()
    {
    }

    #endregion

    #region IMTBSimCan29Component Members

    /// <summary>
    /// process commands for file transfer and class version
    /// </summary>
    /// <param name="DestAddr"></param>
    /// <param name="SourceAddr"></param>
    /// <param name="CmdClass"></param>
    /// <param name="CmdNr"></param>
    /// <param name="cmdSubNr"></param>
    /// <param name="procID"></param>
    /// <param name="dataBytes"></param>
    /// <returns></returns>
    public virtual bool ProcessCommand(short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID, byte[] dataBytes)
    {
      short errorCode = (short)CZCOM_ERROR_ERROR.CZCOM_ERROR_OK;

      if (CmdNr == (short)MTBMotKorrObjReqCmds.cmd_FileTransfer)
      {
        // Only a configuration read of the file-transfer request streams data; other classes or
        // sub numbers end in false.
        if (cmdSubNr == (short)MTBMotKorrObjReqCmds.req_FileTransfer && CmdClass == (short)CZCOM_COMMAND_TYPES.CZCOM_COMMAND_TYPE_CONFIGURATION_READ)
        {
          string name = MTBTool.ConvertCan29String(dataBytes, 0);

          // Walks the text in steps of the maximum CAN29 data length, sending one answer per
          // chunk.
          for (int pos = 0; pos < m_ObjData.Length; pos += MTBTool.CAN29_CMD_MAX_DATA_BYTES)
          {
            // The final chunk takes whatever is left, so Substring never reads past the end.
            string transData = m_ObjData.Substring(pos, Math.Min(MTBTool.CAN29_CMD_MAX_DATA_BYTES, m_ObjData.Length - pos));
            // A chunk shorter than the maximum is marked PROCENT (final) and a full one
            // SUBAUFGABE; with maximum N and length 2N+5 the answers are SUB, SUB, PROCENT.
            m_CSBase.Can29Answer(transData.Length < MTBTool.CAN29_CMD_MAX_DATA_BYTES ? (short)CZCOM_PROCESS_CTRL_BYTES.CZCOM_PROCESS_CTRL_BYTE_PROCENT : (short)CZCOM_PROCESS_CTRL_BYTES.CZCOM_PROCESS_CTRL_BYTE_SUBAUFGABE,
                CmdNr, cmdSubNr, procID, errorCode, new Object[] { MTBTool.ConvertCan29Data(new Object[] { transData}) });
          }

          return true;
        }
      }
      else if (CmdNr == (short)MTBMotKorrObjReqCmds.cmd_ClassVersion && cmdSubNr == (short)MTBMotKorrObjReqCmds.req_ClassVersion && CmdClass == (short)CZCOM_COMMAND_TYPES.CZCOM_COMMAND_TYPE_GET)
      {
        // The class version is always reported as UInt16 0.
        m_CSBase.Can29Answer((short)CZCOM_COMMAND_TYPES.CZCOM_RESPONSE_TYPE_CONFIGURATION_OK, CmdNr, cmdSubNr, procID, errorCode, new Object[] { (UInt16) 0 });
        return true;
      }
      return false;
    }

    #endregion
  }

  /// <summary>
  /// Addresses come from MTBMotKorrObjectiveDeviceBaseAddress; the six subclasses are otherwise
  /// identical.
  /// </summary>
  public class MTBSimDeviceMotKorrObjective1: MTBSimDeviceMotKorrObjectiveBase
  {
    public MTBSimDeviceMotKorrObjective1(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
      : base((short)MTBMotKorrObjectiveDeviceBaseAddress.motKorrObjective1, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
    {
    }
  }
  public class MTBSimDeviceMotKorrObjective2 : MTBSimDeviceMotKorrObjectiveBase
  {
    public MTBSimDeviceMotKorrObjective2(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
      : base((short)MTBMotKorrObjectiveDeviceBaseAddress.motKorrObjective2, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
    {
    }
  }
  public class MTBSimDeviceMotKorrObjective3 : MTBSimDeviceMotKorrObjectiveBase
  {
    public MTBSimDeviceMotKorrObjective3(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
      : base((short)MTBMotKorrObjectiveDeviceBaseAddress.motKorrObjective3, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
    {
    }
  }
  public class MTBSimDeviceMotKorrObjective4 : MTBSimDeviceMotKorrObjectiveBase
  {
    public MTBSimDeviceMotKorrObjective4(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
      : base((short)MTBMotKorrObjectiveDeviceBaseAddress.motKorrObjective4, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
    {
    }
  }
  public class MTBSimDeviceMotKorrObjective5 : MTBSimDeviceMotKorrObjectiveBase
  {
    public MTBSimDeviceMotKorrObjective5(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
      : base((short)MTBMotKorrObjectiveDeviceBaseAddress.motKorrObjective5, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
    {
    }
  }
  public class MTBSimDeviceMotKorrObjective6 : MTBSimDeviceMotKorrObjectiveBase
  {
    public MTBSimDeviceMotKorrObjective6(CZCom_PortType portType, int portNumber, int baudRate, bool handShake, string IPAddr_USB, int RS232DataBits, int RS232Parity, int RS232StopBits)
      : base((short)MTBMotKorrObjectiveDeviceBaseAddress.motKorrObjective6, portType, portNumber, baudRate, handShake, IPAddr_USB, RS232DataBits, RS232Parity, RS232StopBits)
    {
    }
  }

}
