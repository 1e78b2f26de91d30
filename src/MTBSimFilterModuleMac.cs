/*
 * Simulates a filter and shutter module on a MAC controller. Shutter open and close commands set
 * or clear bits in a status byte, and a query with code 115 returns that byte. On MAC6000
 * controllers it also answers busy polls for the second filter wheel at an alternate address. Init
 * picks the type and module codes by controller type, links filter changers with index 1 or 2, and
 * hands each changer this module. Busy checks and stop requests go to those linked wheels, and
 * base-class handling gets each command first.
 */
using System;
using System.Windows.Forms;
using ZENLELIO.MTB;

namespace ZENLELIO.MTB.Simulation
{
    public class MTBSimFilterModuleMac : MTBSimModuleMac
    {
        //Shutter commands
        private class ShutterCommands
        {
            public readonly byte cmdOpen;
            public readonly byte cmdClose;
            public readonly byte cmdLoadExposureTime;
            public readonly byte cmdExpose;

            public ShutterCommands(byte cmdOpen, byte cmdClose, byte cmdLoadExposureTime, byte cmdExpose)
            {
                this.cmdOpen = cmdOpen;
                this.cmdClose = cmdClose;
                this.cmdLoadExposureTime = cmdLoadExposureTime;
                this.cmdExpose = cmdExpose;
            }
        }

        /// <summary>
        /// A row's position picks its status bit, index + 2: row 0 maps to mask 4 and row 2 to mask
        /// 16. Only the open and close codes are read by ProcessLowLevelCommand.
        /// </summary>
        private static ShutterCommands[] shutterCommands = new ShutterCommands[] {
            new ShutterCommands(74, 75, 84, 88),
            new ShutterCommands(76, 77, 85, 89),
            new ShutterCommands(79, 80, 0, 0)};

        /// <summary>
        /// Only bits 2 to 4 are changed here, so the status answer never has bits 0 or 1 set by
        /// this class.
        /// </summary>
        private byte ShutterStatus = 0;

        /// <summary>
        /// Assigned only in Init and left null when no changer with the matching index exists,
        /// which every use checks for.
        /// </summary>
        private MTBSimFilterChangerMac Filterwheel1;
        private MTBSimFilterChangerMac Filterwheel2;

        public MTBSimFilterModuleMac(MTBSimDeviceMac CSDeviceMac, short devAddr)
            : base(CSDeviceMac, devAddr)
        {
            ModuleId = "EFILS";
            ModuleDate = new DateTime(2009, 3, 9);
            Version = 45;
            Switches = 0;              /* no switches available */
            ShutterStatus = 0;
        }

        public override bool ProcessLowLevelCommand(MacLowLevelCommand command, Int16 procID)
        {
            if (base.ProcessLowLevelCommand(command, procID))
                return true;
            if (command.DeviceAddress == devAddr)
            {
                // Commands that expect no answer are checked against every shutter row. For
                // example, code 77 matches row 1's close code and clears bit 3 (mask 8). A code
                // with no match falls through to return false.
                if (command.AnswerLength == 0)
                {
                    for (int index = 0; index < shutterCommands.Length; index++)
                    {
                        if (command.CommandCode == shutterCommands[index].cmdOpen)
                        {
                            this.ShutterStatus |= (byte)(1 << (index + 2));
                            return true;
                        }
                        if (command.CommandCode == shutterCommands[index].cmdClose)
                        {
                            this.ShutterStatus &= (byte)~(1 << (index + 2));
                            return true;
                        }
                    }
                }
                else
                {
                    switch (command.CommandCode)
                    {
                        case 115:
                            {
                                // Replies with the shutter status byte as a one-byte unsigned
                                // answer.
                                CSDeviceMac.UIntAnswer(this.ShutterStatus, 1, procID);
                                return true;
                            }
                    }
                }
            }
            /* If there is a 2nd filter wheel module then it's command address is 10 higher*/
            else if (command.DeviceAddress == this.altDevAddr && CSDeviceMac.ControllerType == "MAC6000")
            {
                switch (command.CommandCode) 
                {
                    case 63:    // '?'
                        {
                            // Only the short form gets a reply, but the long form is still
                            // reported as handled.
                            if (command.IsShort)
                            {
                                // Sends 0x42 while wheel 2 is busy and 0x62 otherwise, including
                                // when no wheel 2 is linked.
                                CSDeviceMac.UIntAnswer((uint)((Filterwheel2 != null && Filterwheel2.IsBusy()) ? 0x42 : 0x62), 1, procID);
                            }
                            return true;
                        }
                }
            }
            // False means neither this module nor its base claimed the command.
            return false;
        }


        /// <summary>
        /// The module counts as busy while either linked wheel is moving; unlinked wheels count as
        /// idle.
        /// </summary>
        public override bool IsBusy()
        {
            return 
                (Filterwheel1 != null && Filterwheel1.IsBusy()) ||
                (Filterwheel2 != null && Filterwheel2.IsBusy());
        }


        public override void StopMotorMove()
        {
            if (Filterwheel1 != null)
            {
                Filterwheel1.Stop();
            }
            if (Filterwheel2 != null)
            {
                Filterwheel2.Stop();
            }
        }

        public override void Init()
        {
            base.Init();
            if (CSDeviceMac.ControllerType == "MAC6000")
            {
                TypeCode = 10;
                ModuleCode = 0x51;      /* EFILS_CODE */
                // The alternate address is set only for MAC6000, and the command branch that uses
                // it also checks the controller type.
                this.altDevAddr = (short)(devAddr + 10);
            }
            else
            {
                TypeCode = 9;
                ModuleCode = 0x50;      /* EFIL_CODE */
            }
            // A later changer with the same index replaces an earlier one, and InitFromModule runs
            // for every filter changer found, whatever its index.
            foreach (MTBSimMacComponent_Ludl comp in CSDeviceMac.Components)
            {
                if (comp is MTBSimFilterChangerMac)
                {
                    MTBSimFilterChangerMac fc = (MTBSimFilterChangerMac)comp;
                    if (fc.FilterwheelIndex == 1)
                    {
                        this.Filterwheel1 = fc;
                    }
                    else if (fc.FilterwheelIndex == 2)
                    {
                        this.Filterwheel2 = fc;
                    }
                    fc.InitFromModule(this);
                }
            }
        }
    }
}
