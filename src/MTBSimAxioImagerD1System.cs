/*
 * Simulates the system component of the device on the CAN29 bus. It keeps two settings, light
 * manager mode and dazzle protection, and mirrors each one into a status flag. Lock and unlock
 * requests go to a shared locking object. The constructor sets the starting status from the
 * motorization code. ProcessCommand handles only this component's command number and a small set
 * of sub-commands, and passes everything else to the base class.
 */
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.Simulation
{
	/// <summary>
	/// Receives requests through ProcessCommand after the CAN29 base has mapped class 0x1A to 0x19
	/// and 0x1C to 0x1B, so only 0x18 (read), 0x19 (write with answer) and 0x1B (write without
	/// answer) are tested here.
	/// </summary>
	public class MTBSimAxioImagerD1System : MTBSimAxioImagerD1ComponentsBase
	{
		#region Private Member Vars

		/// <summary>
		/// Last light manager value written by a request. Any value other than 0 counts as on.
		/// </summary>
		private byte m_LightManagerMode = 0;
		/// <summary>
		/// Last dazzle protection value written by a request. Any value other than 0 counts as on.
		/// </summary>
		private byte m_DazzleProtection = 0;
		/// <summary>
		/// Holds the lock masks that the 0xe2 and 0xe3 sub-commands change and read.
		/// </summary>
		protected MTBSimPhxLocking m_locking;

		#endregion

		#region Constructors

		public MTBSimAxioImagerD1System(MTBSimBaseCan29 CSBase, string CanID, string Motorization)
			: base(CSBase, CanID, Motorization, AxioImagerD1CmdNr.System)
		{
			// Every instance starts present, initialized and in a valid position.
			MTBSimAxioImagerD1StatusBits.AxioImagerD1Status isPresentStatus = 
				MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsPresent |
				MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsInitialized |
				MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsInValidPosition;

			// Motorization "1" adds the coded flag and "2" adds the motorized flag. Any other
			// string adds neither.
			if(Motorization == "1")
			{
				isPresentStatus |= MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsCoded;
			}
			if(Motorization == "2")
			{
				isPresentStatus |= MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsMotorized;
			}

			m_status = new MTBSimAxioImagerD1StatusBits(
				m_CSBase,
				m_CanID,
				isPresentStatus,
			    m_CmdNr);
			// Every status flag, the reserved ones included, is handed to DoMonitoring.
			MTBSimAxioImagerD1StatusBits.AxioImagerD1Status allStatusBits =
				MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsPresent |
				MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsCoded |
				MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsMotorized |
				MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsLightManagerOn |
				MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsDazzleProtectionOn |
				MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.res5 |
				MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsLampOn |
				MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsLamp3200K |
				MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsDriverEnabled |
				MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsInitialized |
				MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsRunning |
				MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsInValidPosition |
				MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.res12 |
				MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.res13 |
				MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.res14 |
				MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.res15;

			m_status.DoMonitoring = allStatusBits;

			m_LightManagerMode = 0;
			m_DazzleProtection = 0;
			m_locking = new MTBSimPhxLocking(m_CSBase);
		}

		#endregion

		#region MTBSimBaseCan29 abstract methods implemented

		public override bool ProcessCommand(
				short DestAddr,
				short SourceAddr,
				short CmdClass,
				short CmdNr,
				short cmdSubNr,
				short procID,
				byte[] dataBytes)
		{
            // An empty payload carries no address byte, so the request is refused before the
            // address check can index it.
            if (dataBytes == null || dataBytes.Length == 0)
            {
                return false;
            }

			// Byte 0 is the target address. Both this component's ID and 0 are accepted.
			if (dataBytes[0] != m_CanID && dataBytes[0] != 0)
			{
				//da war die Adresse falsch
				return false;
			}
			// The error code sent in every answer here stays 0, except after a lock or unlock,
			// where it holds that call's result.
			short ret = 0;
		
			// Requests for another command number skip the switch and go straight to the base
			// handler.
			if (CmdNr == m_CmdNr)
			{
				switch (cmdSubNr)
				{
					// Light manager: a write stores byte 1 and updates the flag, then echoes the
					// stored value with answer class 0x09. A read returns it with class 0x08.
					case 0x90:
                        if (CmdClass == 0x19)
						{
							m_LightManagerMode = dataBytes[1];
							if (m_LightManagerMode == 0)
							{
								m_status.Clear(MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsLightManagerOn);
							}
							else
							{
								m_status.Set(MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsLightManagerOn);
							}
                            m_CSBase.Can29Answer(0x09, m_CmdNr, cmdSubNr, procID, ret, m_CanID, m_LightManagerMode);
							return true;
						}
                        else if (CmdClass == 0x18)
						{
							m_CSBase.Can29Answer(0x08, m_CmdNr, cmdSubNr, procID, ret, m_CanID, m_LightManagerMode);
							return true;
						}
						// Other classes fall out of the switch and reach the base handler.
						break;
					// Dazzle protection follows the same write, echo and read pattern as the light
					// manager case.
					case 0x92:
                        if (CmdClass == 0x19)
						{
							m_DazzleProtection = dataBytes[1];
							if (m_DazzleProtection == 0)
							{
								m_status.Clear(MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsDazzleProtectionOn);
							}
							else
							{
								m_status.Set(MTBSimAxioImagerD1StatusBits.AxioImagerD1Status.IsDazzleProtectionOn);
							}
                            m_CSBase.Can29Answer(0x09, m_CmdNr, cmdSubNr, procID, ret, m_CanID, m_DazzleProtection);
							return true;
						}
                        else if (CmdClass == 0x18)
						{
							m_CSBase.Can29Answer(0x08, m_CmdNr, cmdSubNr, procID, ret, m_CanID, m_DazzleProtection);
							return true;
						}
						break;
					// Lock: bytes 1 and 5 hold the high and low lock masks.
					case 0xe2:
                        if (CmdClass == 0x19 || CmdClass == 0x1B)
						{
							uint lockHi = MTBTool.ConvertCan29ULong(dataBytes, 1);
							uint lockLo = MTBTool.ConvertCan29ULong(dataBytes, 5);
							// The result of Lock becomes the error code of the reply.
							ret = (short) m_locking.Lock(dataBytes[0], lockHi, lockLo);
                            // Class 0x1B takes no reply, so only class 0x19 gets the echo. It is
                            // sent to address 0x60 and not through Can29Answer.
                            if (CmdClass == 0x19)
							{
                                m_CSBase.Can29Send(0x60, 0x09, m_CmdNr, cmdSubNr, procID, ret, dataBytes[0], lockHi, lockLo);
							}
							return true;
						}
                        else if (CmdClass == 0x18)
						{
							// A read with address byte 0 returns the first pair of lock masks. Any
							// other address returns the second pair.
							if (dataBytes[0] == 0)
							{
                                m_CSBase.Can29Send(0x60, 0x08, m_CmdNr, cmdSubNr, procID, ret, dataBytes[0], m_locking.LockMaskHi, m_locking.LockMaskLo);
							}
							else
							{
								m_CSBase.Can29Send(0x60, 0x08, m_CmdNr, cmdSubNr, procID, ret, dataBytes[0], m_locking.LockMaskHi1, m_locking.LockMaskLo1);
							}
							return true;
						}
						break;
					// Unlock decodes the masks in the same way as lock. It has no read branch, so
					// a read of 0xe3 goes to the base handler.
					case 0xe3:
                        if (CmdClass == 0x19 || CmdClass == 0x1B)
						{
							uint lockHi = MTBTool.ConvertCan29ULong(dataBytes, 1);
							uint lockLo = MTBTool.ConvertCan29ULong(dataBytes, 5);
							ret = (short) m_locking.Unlock(dataBytes[0], lockHi, lockLo);
                            if (CmdClass == 0x19)
							{
                                m_CSBase.Can29Send(0x60, 0x09, m_CmdNr, cmdSubNr, procID, ret, dataBytes[0], lockHi, lockLo);
							}
							return true;
						}
						break;
				}
			}
			
			// Anything not answered above is handled by the base component class.
			return base.ProcessCommand(DestAddr,SourceAddr,CmdClass,CmdNr,cmdSubNr,procID,dataBytes);
		}

		#endregion
	}
}
