/*
 * Simulates the ApoTome part of a CAN11 device. It answers text commands for trigger settings, a
 * phase wobbler and two macro tables, and it drives the focus and phase drives it is given.
 * ProcessCommand matches a command string, then either stores a setting or answers through the
 * base's Can11Answer with the caller's procID. A background thread started in the constructor
 * reads the wobble settings every 30 ms and, while the speed is nonzero, sweeps the phase drive
 * back and forth. The XX command steps through the phase macro table, and steps the focus table
 * each time the phase table wraps.
 */
using System.Globalization;
using System.Xml;

namespace ZENLELIO.MTB.Simulation
{
    using System;
    using System.Threading;

    /// <summary>
    /// Simulation der ApoTome-Einstellungen
    /// </summary>
    public class MTBSimApoTome : IMTBSimCan11Component, IMTBSimComponent
    {
        private MTBSimBaseCan11 m_CSBase;

        /// <summary>
        /// Trigger settings stored by CB9/CB10 and returned by the Cb10/Cb11 queries; both start at
        /// 1.
        /// </summary>
        private short m_XTriggerSourceSelect;
        private short m_XTriggerEdgeSelect;

        // Wobbler
        private short m_WobbleSpeed;
        /// <summary>
        /// Sweep range used by the wobble thread; the constructor sets it to 0 through 4095.
        /// </summary>
        private short m_WobbleMin;
        private short m_WobbleMax;
        /// <summary>
        /// Phase position taken when wobbling starts, and restored when CW1 sets the speed back to
        /// 0.
        /// </summary>
        private short m_WobbleStartPosition;

        // Fokus- und Phasensteller
        private MTBSimCan11ContMove m_Focus;
        private MTBSimCan11ContMove m_Phase;

        // Phasenmacros
        private System.Threading.Thread m_WobbleThread;
        /// <summary>
        /// Macro tables filled by AG commands (focus, 16 entries) and AY commands (phase, 128
        /// entries).
        /// </summary>
        private short[] m_FocusMacroValues;
        private short[] m_PhaseMacroValues;
        /// <summary>
        /// Index of the entry flagged as the last one, or -1 while no entry has been flagged.
        /// </summary>
        private int m_FocusMacroMaxIndex;
        private int m_PhaseMacroMaxIndex;
        /// <summary>
        /// Entry the next XX command sends; Ag4/Ay4 set it and XX advances it.
        /// </summary>
        private int m_FocusMacroPointer;
        private int m_PhaseMacroPointer;

        public MTBSimApoTome(MTBSimBaseCan11 CSBase, MTBSimCan11ContMove Focus, MTBSimCan11ContMove Phase)
        {
            this.m_CSBase = CSBase;

            this.m_Focus = Focus;
            this.m_Phase = Phase;

            this.m_XTriggerSourceSelect = 1;
            this.m_XTriggerEdgeSelect = 1;

            this.m_WobbleSpeed = 0;
            this.m_WobbleMin = 0;
            this.m_WobbleMax = 4095;

            this.m_FocusMacroValues = new short[16];
            this.m_PhaseMacroValues = new short[128];
            this.m_FocusMacroMaxIndex = -1;
            this.m_PhaseMacroMaxIndex = -1;
            this.m_FocusMacroPointer = 0;
            this.m_PhaseMacroPointer = 0;

            // The wobble thread runs for the object's whole life as a background thread, but only
            // acts while m_WobbleSpeed is nonzero.
            this.m_WobbleThread = new System.Threading.Thread(WobbleFunction);
            this.m_WobbleThread.IsBackground = true;
            this.m_WobbleThread.Name = "MTBSimApoTome:WobbleThread";
            this.m_WobbleThread.Start();
        }

        #region IMTBSimCan11Component Member

        public void Dispose()
        {
            // Aborting is what ends the endless wobble loop.
            this.m_WobbleThread.Abort();
        }

        /// <summary>
        /// Empty, so all ApoTome settings come from commands and none from the XML node.
        /// </summary>
        public void InitFromXML(XmlNode node)
        {
        }

        /// <summary>
        /// Returns true when the command was handled here and false otherwise; the query commands
        /// answer through Can11Answer, and among them only Ag4/Ay4 change state.
        /// </summary>
        public bool ProcessCommand(string cmd, string param, short procID)
        {
            if (cmd == "CB9")
            {
                this.m_XTriggerSourceSelect = System.Int16.Parse(param);
                return true;
            }
            if (cmd == "CB10")
            {
                // Any nonzero value is stored as 1, so the edge setting only ever holds 0 or 1.
                this.m_XTriggerEdgeSelect = (System.Int16.Parse(param) == 0) ? (short)0 : (short)1;
                return true;
            }
            if (cmd == "Cb8")
            {
                // Cb8 and Cb9 always answer a fixed 1.
                this.m_CSBase.Can11Answer("1", procID);
                return true;
            }
            if (cmd == "Cb9")
            {
                this.m_CSBase.Can11Answer("1", procID);
                return true;
            }
            if (cmd == "Cb10")
            {
                this.m_CSBase.Can11Answer(this.m_XTriggerSourceSelect.ToString(), procID);
                return true;
            }
            if (cmd == "Cb11")
            {
                this.m_CSBase.Can11Answer(this.m_XTriggerEdgeSelect.ToString(), procID);
                return true;
            }

            if (cmd == "CW1")
            {
                // Only a change between zero and nonzero matters: starting records the phase
                // position, and stopping sends the phase back to it with CS1. Going from one
                // nonzero speed to another leaves the position alone.
                short oldSpeed = this.m_WobbleSpeed;
                this.m_WobbleSpeed = System.Int16.Parse(param);
                if ((oldSpeed == 0) && (this.m_WobbleSpeed != 0))
                {
                    this.m_WobbleStartPosition = this.m_Phase.ActualPosition;
                }
                if ((this.m_WobbleSpeed == 0) && (oldSpeed != 0))
                {
                    this.m_Phase.ProcessCommand("CS1", this.m_WobbleStartPosition.ToString(), 0);
                }
                return true;
            }

            // A set or go command zeroes the wobble speed, so the wobble thread stops sweeping on
            // its next tick; returning false reports the command as not handled here.
            if ((cmd == "CS1") || (cmd == "CG1"))
            {
                this.m_WobbleSpeed = 0;
                return false;
            }

            if (cmd == "CW2")
            {
                this.m_WobbleMin = System.Int16.Parse(param);
                return true;
            }
            if (cmd == "CW3")
            {
                this.m_WobbleMax = System.Int16.Parse(param);
                return true;
            }
            if (cmd == "Cw1")
            {
                this.m_CSBase.Can11Answer(this.m_WobbleSpeed.ToString(), procID);
                return true;
            }
            if (cmd == "Cw2")
            {
                this.m_CSBase.Can11Answer(this.m_WobbleMin.ToString(), procID);
                return true;
            }
            if (cmd == "Cw3")
            {
                this.m_CSBase.Can11Answer(this.m_WobbleMax.ToString(), procID);
                return true;
            }

            // The match is case-sensitive, so the lower-case Ag and Ay queries below are not
            // caught here; the rest of the string is the hex payload that SetMacroValues decodes.
            if (cmd.Substring(0, 2) == "AG")
            {
                this.SetMacroValues(cmd, ref this.m_FocusMacroValues, ref this.m_FocusMacroPointer, ref this.m_FocusMacroMaxIndex);
                return true;
            }
            if (cmd.Substring(0, 2) == "AY")
            {
                this.SetMacroValues(cmd, ref this.m_PhaseMacroValues, ref this.m_PhaseMacroPointer, ref this.m_PhaseMacroMaxIndex);
                return true;
            }
            if (cmd == "Ag1")
            {
                this.m_CSBase.Can11Answer(this.m_FocusMacroPointer.ToString(), procID);
                return true;
            }
            if (cmd == "Ag2")
            {
                // Answers the number of entries up to the flagged last one, which is 0 while none
                // is flagged.
                this.m_CSBase.Can11Answer((this.m_FocusMacroMaxIndex + 1).ToString(), procID);
                return true;
            }
            if (cmd == "Ag3")
            {
                int index = System.Int32.Parse(param);
                this.m_CSBase.Can11Answer(this.m_FocusMacroValues[index].ToString(), procID);
                return true;
            }
            if (cmd == "Ag4")
            {
                int index = System.Int32.Parse(param);
                // Only indices from 0 to the flagged maximum are accepted; the answer is 1 on
                // success and 0 otherwise, and on 0 the pointer stays where it was.
                if ((index >= 0) && (index <= this.m_FocusMacroMaxIndex))
                {
                    this.m_FocusMacroPointer = index;
                    this.m_CSBase.Can11Answer("1", procID);
                }
                else
                {
                    this.m_CSBase.Can11Answer("0", procID);
                }
                return true;
            }
            if (cmd == "Ay1")
            {
                this.m_CSBase.Can11Answer(this.m_PhaseMacroPointer.ToString(), procID);
                return true;
            }
            if (cmd == "Ay2")
            {
                this.m_CSBase.Can11Answer((this.m_PhaseMacroMaxIndex + 1).ToString(), procID);
                return true;
            }
            if (cmd == "Ay3")
            {
                int index = System.Int32.Parse(param);
                this.m_CSBase.Can11Answer(this.m_PhaseMacroValues[index].ToString(), procID);
                return true;
            }
            if (cmd == "Ay4")
            {
                int index = System.Int32.Parse(param);
                if ((index >= 0) && (index <= this.m_PhaseMacroMaxIndex))
                {
                    this.m_PhaseMacroPointer = index;
                    this.m_CSBase.Can11Answer("1", procID);
                }
                else
                {
                    this.m_CSBase.Can11Answer("0", procID);
                }
                return true;
            }
            if (cmd == "XX")
            {
                // Sends the current phase and focus entries, each plus 1, to the phase (CS1) and
                // focus (CS16) drives, then advances like an odometer: phase first, focus when
                // phase wraps. With phase max 2 and focus max 1 the pointers go (0,0), (1,0),
                // (2,0), (0,1) and so on back to (0,0); with no flagged maximum both stay at 0.
                this.m_Phase.ProcessCommand("CS1", (this.m_PhaseMacroValues[this.m_PhaseMacroPointer] + 1).ToString(), 0);
                this.m_Focus.ProcessCommand("CS16", (this.m_FocusMacroValues[this.m_FocusMacroPointer] + 1).ToString(), 0);
                this.m_PhaseMacroPointer++;
                if (this.m_PhaseMacroPointer > this.m_PhaseMacroMaxIndex)
                {
                    this.m_PhaseMacroPointer = 0;
                    this.m_FocusMacroPointer++;
                    if (this.m_FocusMacroPointer > this.m_FocusMacroMaxIndex)
                    {
                        this.m_FocusMacroPointer = 0;
                    }
                }
                this.m_CSBase.Can11Answer("1", procID);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Decodes a 24-bit hex payload: bit 23 flags the entry as the last one, bit 22 requests a
        /// reset, bits 12 to 21 hold the index and bits 0 to 11 the value. For AY801234 the value
        /// is 0x801234, giving the last-entry flag, index 1 and value 0x234 (564), so entry 1
        /// becomes 564 and the max index becomes 1.
        /// </summary>
        private void SetMacroValues(string cmd, ref short[] values, ref int pointer, ref int maxindex)
        {
            long value = System.Int64.Parse(cmd.Substring(2), System.Globalization.NumberStyles.HexNumber);
            bool isMaxIndex = ((value & 0x800000) > 0);
            bool isInit = ((value & 0x400000) > 0);
            int index = (int)((value & 0x3ff000) >> 12);
            short value2 = (short)(value & 0xfff);
            // A reset ignores the index and value: it fills the table with -1, rewinds the pointer
            // and clears the max index.
            if (isInit)
            {
                pointer = 0;
                maxindex = -1;
                for (int i = 0; i < values.Length; i++)
                {
                    values[i] = -1;
                }
            }
            else
            {
                values[index] = value2;
                // Only the flagged entry sets the max index; entries stored beyond it stay in the
                // table, but XX wraps before reaching them and Ag4/Ay4 reject them.
                if (isMaxIndex)
                {
                    maxindex = index;
                }
            }
        }

        /// <summary>
        /// Keeps its sweep position and direction in locals. A value of -1 means not wobbling, so
        /// each new start begins at the middle of the range.
        /// </summary>
        private void WobbleFunction()
        {
            int value = -1;
            int dir = 1;
            while (true)
            {
                if (this.m_WobbleSpeed == 0)
                {
                    value = -1;
                }
                else
                {
                    if (value < 0)
                    {
                        // Integer midpoint: with 0 and 4095 the sweep starts at 2047.
                        value = (this.m_WobbleMax + this.m_WobbleMin) / 2;
                        this.m_WobbleStartPosition = this.m_Phase.ActualPosition;
                    }
                    this.m_Phase.ProcessCommand("CS1", value.ToString(), 0);
                    // Each 30 ms tick moves by speed times 24 and is clamped at the range ends,
                    // where the direction flips. At speed 1 from 2047 that gives 2071, 2095 and so
                    // on, until it stops at 4095 and turns back.
                    value += (dir * this.m_WobbleSpeed * 24);
                    if (value > this.m_WobbleMax)
                    {
                        value = this.m_WobbleMax;
                        dir = -1;
                    }
                    if (value < this.m_WobbleMin)
                    {
                        value = this.m_WobbleMin;
                        dir = 1;
                    }
                }
                System.Threading.Thread.Sleep(30);
            }
        }

        #endregion
    }
}
