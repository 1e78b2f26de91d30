/*
 * Simulates a dimmable lamp on top of the continuous-drive simulation. Brightness is a drive
 * position between 1 and m_MaxPos, moved by the inherited MoveAbs and move thread. ProcessCommand
 * answers the unit and scale queries of this device's command 0xA2 with Volt and Intensity tables,
 * and handles the lamp-mode subcommands sent under command number 0xA0. Everything else goes to
 * MTBSimPhxContMove. SetLampMode turns the off, on and 3200K modes into moves and keeps the lit
 * brightness in m_lastPos so that switching on again restores it; m_lampMode and the IsLampOn and
 * IsLamp3200K status bits follow the mode.
 */
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.Simulation
{
    public class MTBSimPhxLamp : MTBSimPhxContMove
    {
        /// <summary>
        /// Unit names reported by sub 0x8 and compared with the unit string of a sub 0x9 request;
        /// any other string gets result 10.
        /// </summary>
        protected const string voltUnit = "Volt";
        protected const string intensityUnit = "Intensity";
        /// <summary>
        /// Brightness position that mode 1 drives back to; it is saved from m_ActPos on switching
        /// off or to 3200K, but only while the lamp is lit.
        /// </summary>
        protected short m_lastPos;
        /// <summary>
        /// Current lamp mode, 0 off, 1 on, 2 the 3200K setting; it starts at 1 and is what the 0xA0
        /// sub 0x95 replies and queries report.
        /// </summary>
        protected byte m_lampMode;

        public MTBSimPhxLamp(MTBSimBaseCan29 CSBase, string CanID, string Motorization,
                            short MinPos, short MaxPos, short TypicalDeviation, short MaxDeviation) :
            base(CSBase, CanID, Motorization, MinPos, MaxPos, TypicalDeviation, MaxDeviation)
        {
            // Until the first switch-off or 3200K switch, mode 1 drives back to the position the
            // drive had at construction.
            m_lastPos = m_ActPos;
            m_lampMode = 1;
            // Replaces the status object built by the base constructor, so the lamp starts lit and
            // without the IsInLowerHWLimit flag the continuous drive starts with.
            MTBSimPhxStatusBits.PhxStatus initialStatus = MTBSimPhxStatusBits.PhxStatus.IsPresent | MTBSimPhxStatusBits.PhxStatus.IsInitialized | MTBSimPhxStatusBits.PhxStatus.IsSettled | MTBSimPhxStatusBits.PhxStatus.IsLampOn;
            if (Motorization == "1") initialStatus |= MTBSimPhxStatusBits.PhxStatus.IsCoded;
            if (Motorization == "2") initialStatus |= MTBSimPhxStatusBits.PhxStatus.IsMotorized;
            this.m_status = new MTBSimPhxStatusBits(this.m_CSBase, this.m_CanID, initialStatus, this.m_CmdNr);
            m_status.DoMonitoring =
                MTBSimPhxStatusBits.PhxStatus.IsPresent |
                MTBSimPhxStatusBits.PhxStatus.IsInitialized |
                MTBSimPhxStatusBits.PhxStatus.IsCoded |
                MTBSimPhxStatusBits.PhxStatus.IsMotorized |
                MTBSimPhxStatusBits.PhxStatus.HasButtons |
                MTBSimPhxStatusBits.PhxStatus.IsLocked |
                MTBSimPhxStatusBits.PhxStatus.res7 |
                MTBSimPhxStatusBits.PhxStatus.HasTrigger |
                MTBSimPhxStatusBits.PhxStatus.IsCalibrated |
                MTBSimPhxStatusBits.PhxStatus.IsInWorkPosition |
                MTBSimPhxStatusBits.PhxStatus.IsInLoadPosition |
                MTBSimPhxStatusBits.PhxStatus.IsInLowerSWLimit |
                MTBSimPhxStatusBits.PhxStatus.IsInUpperSWLimit |
                MTBSimPhxStatusBits.PhxStatus.IsInLowerHWLimit |
                MTBSimPhxStatusBits.PhxStatus.IsInUpperHWLimit |
                MTBSimPhxStatusBits.PhxStatus.IsInImmersionStop |
                MTBSimPhxStatusBits.PhxStatus.res17 |
                MTBSimPhxStatusBits.PhxStatus.IsLampOn |
                MTBSimPhxStatusBits.PhxStatus.IsLamp3200K |
                MTBSimPhxStatusBits.PhxStatus.IsHBOLevel1 |
                MTBSimPhxStatusBits.PhxStatus.IsHBOLevel2 |
                MTBSimPhxStatusBits.PhxStatus.res22 |
                MTBSimPhxStatusBits.PhxStatus.res23 |
                MTBSimPhxStatusBits.PhxStatus.res24 |
                MTBSimPhxStatusBits.PhxStatus.res25 |
                MTBSimPhxStatusBits.PhxStatus.res26 |
                MTBSimPhxStatusBits.PhxStatus.res27 |
                MTBSimPhxStatusBits.PhxStatus.res28 |
                MTBSimPhxStatusBits.PhxStatus.res29 |
                MTBSimPhxStatusBits.PhxStatus.res30 |
                MTBSimPhxStatusBits.PhxStatus.res31;
        }

        public override bool ProcessCommand(short DestAddr, short SourceAddr, short CmdClass, short CmdNr, short cmdSubNr, short procID,
                                            byte[] dataBytes)
        {
            // Requests whose first data byte is not this device's CAN id are left for other
            // components.
            if ((dataBytes == null) || (dataBytes.Length == 0) || (dataBytes[0] != m_CanID)) return false;
            short res = 0;
            if (CmdNr == m_CmdNr)
            {
                switch (cmdSubNr)
                {
                    // Overrides the base's sub 0x8 reply, which gives only the native unit: here a
                    // code-5 answer carries the native unit and a code-9 answer then carries Volt.
                    case 0x8:
                        {
                            if (CmdClass != 21) break;
                            m_CSBase.Can29Answer(5, this.m_CmdNr, cmdSubNr, procID, res, m_CanID, nativeUnit);
                            m_CSBase.Can29Answer(9, this.m_CmdNr, cmdSubNr, procID, res, m_CanID, voltUnit);
                            return true;
                        }
                    case 0x9:
                        {
                            if (CmdClass != 21) break;
                            // The unit is the string after the CAN id byte. Each scale point is a
                            // position and its value, sent as code-5 answers with the last one as
                            // code 9. For Volt, 1 maps to 0.0 and m_MaxPos to 12.3. For Intensity
                            // with m_MaxPos 1000, the points are 1 to 0, 250 to 12.5, 500 to 25,
                            // 750 to 50 and 1000 to 100.
                            string unit = MTBTool.ConvertCan29String(dataBytes, 1);
                            if (unit == voltUnit)
                            {
                                m_CSBase.Can29Answer(5, this.m_CmdNr, cmdSubNr, procID, res, m_CanID, (short)1, (float)0.0);
                                m_CSBase.Can29Answer(9, this.m_CmdNr, cmdSubNr, procID, res, m_CanID, m_MaxPos, 12.3f);
                            }
                            else if (unit == intensityUnit)
                            {
                                m_CSBase.Can29Answer(5, this.m_CmdNr, cmdSubNr, procID, res, m_CanID, (short)1, (float)0.0);
                                m_CSBase.Can29Answer(5, this.m_CmdNr, cmdSubNr, procID, res, m_CanID, (short)(m_MaxPos / 4), 12.5f);
                                m_CSBase.Can29Answer(5, this.m_CmdNr, cmdSubNr, procID, res, m_CanID, (short)(2 * m_MaxPos / 4), 25.0f);
                                m_CSBase.Can29Answer(5, this.m_CmdNr, cmdSubNr, procID, res, m_CanID, (short)(3 * m_MaxPos / 4), 50.0f);
                                m_CSBase.Can29Answer(9, this.m_CmdNr, cmdSubNr, procID, res, m_CanID, m_MaxPos, 100.0f);
                            }
                            else
                            {
                                // Parameter are not available
                                res = 10;
                                m_CSBase.Can29Answer(9, this.m_CmdNr, cmdSubNr, procID, res, m_CanID, (short)0, (float)0.0);
                            }
                            return true;
                        }
                }
            }
            else if (CmdNr == 0xA0)
            {
                // Lamp-mode commands come under command number 0xA0, not under this device's 0xA2.
                switch (cmdSubNr)
                {
                    case 0x95:
                        {
                            if ((CmdClass == 27) || (CmdClass == 25))
                            {
                                // The mode is the second data byte; the deep-sleep reply echoes
                                // this requested mode, while the normal reply below reports
                                // m_lampMode after the change.
                                byte mode = dataBytes[1];
                                if (m_CSBase.HibernationState > 0)
                                {
                                    res = 66;//The action cannot be executed because the system is in deep sleep mode.
                                    // proc_id EVENT is always sent regardless of cant response because of powersave mode
                                    if (CmdClass == 25)
                                        m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, res, m_CanID, mode);

                                    return true;
                                }
								// Sub 0x95 changes the mode only while the device is unlocked and
								// replies 20 otherwise; sub 0x96 is its counterpart, acting only
								// while locked and replying 35 otherwise.
								if (((PhxLockBits)(m_CSBase.Locks ?? new PhxLockBits()))[m_CanID])
                                {
                                    res = 20;
                                }
                                else
                                {
                                    // The result of SetLampMode, 0 or 10, becomes the reply code;
                                    // on 10 the mode stays as it was, so the reply shows the old
                                    // mode.
                                    res = SetLampMode(mode, CmdClass, cmdSubNr, procID, dataBytes);
                                }
                                // return "true" and the proc_id EVENT is always sent regardless of cant response
                                if (CmdClass == 25)
                                    m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, res, m_CanID, m_lampMode);
                                return true;
                            }
                            else if (CmdClass == 24)
                            {
                                // Class 24 is a query: code-8 reply with the current mode and no
                                // change.
                                m_CSBase.Can29Answer(8, CmdNr, cmdSubNr, procID, res, m_CanID, m_lampMode);
                                return true;
                            }
                            break;
                        }
                    case 0x96:
                        {
                            if ((CmdClass == 27) || (CmdClass == 25))
                            {
                                byte mode = dataBytes[1];
                                if (m_CSBase.HibernationState > 0)
                                {
                                    res = 66;//The action cannot be executed because the system is in deep sleep mode.
                                    // proc_id EVENT is always sent regardless of cant response because of powersave mode
                                    if (CmdClass == 25)
                                        m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, res, m_CanID, mode);

                                    return true;
                                }
								// Same flow as sub 0x95 with the lock test inverted; this sub has
								// no class-24 query branch.
								if (!((PhxLockBits)(m_CSBase.Locks ?? new PhxLockBits()))[m_CanID])
                                {
                                    res = 35;
                                }
                                else
                                {
                                    res = SetLampMode(mode, CmdClass, cmdSubNr, procID, dataBytes);
                                }
                                // return "true" and the proc_id EVENT is always sent regardless of cant response
                                if (CmdClass == 25)
                                    m_CSBase.Can29Answer(9, CmdNr, cmdSubNr, procID, res, m_CanID, m_lampMode);
                                return true;
                            }
                            break;
                        }
                }
            }
            // All other subcommands, including the moves 0x3 and 0x13 of command 0xA2, go to the
            // continuous-drive handling.
            return (base.ProcessCommand(DestAddr, SourceAddr, CmdClass, CmdNr, cmdSubNr, procID, dataBytes));
        }

        /// <summary>
        /// Turns a mode into an inherited MoveAbs with class 27, as the continuous-drive direction
        /// commands also do, and returns the code that the caller puts into its reply.
        /// </summary>
        protected short SetLampMode(byte mode, short CmdClass, short cmdSubNr, short procID, byte[] dataBytes)
        {
            short res = 0;
            if (mode == 0x00)
            {
                // Switching off saves the current brightness, unless already off, and then drives
                // to position 1.
                if (m_lampMode != 0) m_lastPos = m_ActPos;
                // Off is simulated as the lowest drive position, 1, after the lit brightness has
                // been saved.
                MoveAbs(1, 27, cmdSubNr, procID, dataBytes);
                m_lampMode = mode;
                m_status.Clear(MTBSimPhxStatusBits.PhxStatus.IsLampOn);
            }
            else if (mode == 0x01)
            {
                // Restores the saved brightness; for example, lit at 600, then off saves 600 and
                // drives to 1, and on drives back to 600.
                MoveAbs(m_lastPos, 27, cmdSubNr, procID, dataBytes);
                m_lampMode = mode;
                m_status.Modify(MTBSimPhxStatusBits.PhxStatus.IsLampOn, MTBSimPhxStatusBits.PhxStatus.IsLamp3200K);
            }
            else if (mode == 0x02)
            {
                // Saves only when leaving a lit mode. Lit at 600, then mode 2 saves 600 and drives
                // to the 3200K position; off then saves that position, so a later mode 1 returns
                // to it and not to 600.
                if (m_lampMode != 0) m_lastPos = m_ActPos;
                // 10.5 Volt is the Default for Simulation
                // only works if leftmost position is one
                short pos = (short)(10.5 * m_MaxPos / 12.3);
                MoveAbs(pos, 27, cmdSubNr, procID, dataBytes);
                m_lampMode = mode;
                m_status.Set(MTBSimPhxStatusBits.PhxStatus.IsLampOn | MTBSimPhxStatusBits.PhxStatus.IsLamp3200K);
            }
            else if (mode > 0x02) res = 10; // invalid parameter

            return res;
        }
    }
}
