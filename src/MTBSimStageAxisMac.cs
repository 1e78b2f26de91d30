/*
 * Simulates one stage axis. Low-level commands set the ramp, start speed, top speed, target
 * position and coordinate offset, query status and position, and start motion. 'G', handled by the
 * base module, runs a trapezoidal move to the target, while '/' runs at constant speed toward a
 * point beyond a limit. Each move is a MoveControl that computes its phase end times once and then
 * derives position and speed from the current UTC time whenever UpdateStatus is called. The axis
 * copies that position and those status bits back, and drops the move once Moving clears. Init
 * chooses which limit bits mark the upper and lower ends.
 */
using System;
using System.Xml;

namespace ZENLELIO.MTB.Simulation
{
  public class MTBSimStageAxisMac : MTBSimModuleMac
  {
    /// <summary>
    /// Limit bits are active-low. CheckLimits sets a limit bit while the position is inside that
    /// limit and clears it once the position passes it.
    /// </summary>
    public MotorStatusBits StatusBits;
    private MotorStatusBits UpperLimitBit;
    private MotorStatusBits LowerLimitBit;

    // Acceleration property is reversed. The smaller the value the faster the speed increases
    public byte RampingTime;

    /// <summary>
    /// This is a speed code: the speed in counts per second is 5529600 / (65536 - code). For
    /// example, 0xd4cd (54477) gives 5529600/11059, about 500.
    /// </summary>
    public ushort StartSpeed;

    /// <summary>
    /// This uses the same code as StartSpeed. For example, 65260 gives 5529600/276, about 20035
    /// counts per second.
    /// </summary>
    public ushort TopSpeed;

    private int Position;
    private int TargetPosition;

    /// <summary>
    /// A range of 1350000 puts the limits at -675000 and +675000.
    /// </summary>
    private int TravelRange;
    private int UpperLimit;
    private int LowerLimit;

    [Flags]
    public enum MotorStatusBits : byte
    {
      Moving = 1,
      ServoOn=2,
      PhasesOn=4,
      JoystickEnabled=8,
      RampingOn=16,
      RampingDown=32,
      CWLimit=64,
      CCWLimit=128
    }

    // Motion Control class
    private class MoveControl
    {
      #region move variables
      private double StartSpeed;
      /// <summary>
      /// Acceleration in counts/s², derived from the ramping time.
      /// </summary>
      private double Acceleration;
      private double ContinualSpeed;

      public int UpperLimit;
      public int LowerLimit;
      private MotorStatusBits UpperLimitBit;
      private MotorStatusBits LowerLimitBit;
      // timesexplained
      // -------> x
      // 0  Mstart      Aend   Dstart     Med
      // |---s->---acc---|-----s>-----dec-|
      // |-------Astart--|----Aacc------Adec--|
      // |--------------Dstart----------------|

      private int StartPosition; // x-values
      private System.DateTime MoveStartTime; // time values

      /// <summary>
      /// The distance needed to accelerate from 0 to StartSpeed, which is v²/(2a). For example,
      /// 500²/(2*71400) is about 1.75.
      /// </summary>
      private double StartSpeedDistance; // v(MStart) => deltaX => x =MStart +deltaX

      private System.DateTime AccelEndTime; //time is sum of acceleration_speed/acceleration time and
      private double AccelerationDistance; // x of Aend = x(MStart) + x(AStart) + x(Aacc)

      private System.DateTime DecelStartTime; //time is sum of constant_speed time and  
      private double DecelStartDistance; // x of Dstart = x(Mstart)+x(AStart)

      private System.DateTime MoveEndTime; // time = sum of decelerating time
      private int TargetPosition; // Dstart+x(Adec) = x(Mend)
      #endregion

      // current values
      public int Position; // x

      public MotorStatusBits StatusBits; // according to t

      public double CurrentSpeed;
      private double RampStartSpeed; // speed at MoveStartTime, from which the ramp rises
      /// <summary>
      /// +1 or -1 during a move, and 0 until the first move is planned.
      /// </summary>
      private int Direction;

      public MoveControl(int StartPosition,
        ushort uStartSpeed, byte RampingTime, int UpperLimit, int LowerLimit, MotorStatusBits UpperLimitBit, MotorStatusBits LowerLimitBit)
      {
        Position = StartPosition;

        this.UpperLimit = UpperLimit;
        this.LowerLimit = LowerLimit;
        this.UpperLimitBit = UpperLimitBit;
        this.LowerLimitBit = LowerLimitBit;

        Direction = 0;

        // A ramping time of 0 gives the same acceleration as 1, and larger values ramp more
        // slowly. For example, 5600*255/20 gives 71400 counts/s².
        if (RampingTime == 0)
          Acceleration = 0x15e0 * 255.0; // range 0x1-0xff
        else
          Acceleration = 0x15e0 * 255.0 / RampingTime;
        StartSpeed = 5529600.0 / (0x10000 - uStartSpeed);

        StartSpeedDistance = StartSpeed * StartSpeed / 2 / Acceleration;

        CurrentSpeed = 0;
        StatusBits = 0;
        // This sets the limit bits for the starting position before any move begins.
        CheckLimits();
      }

      /// <summary>
      /// A position past a limit is clamped to at most this far beyond it.
      /// </summary>
      private const int LimitRange = 2000;

      /// <summary>
      /// move to absolute position
      /// </summary>
      /// <param name="TargetPosition"></param>
      /// <param name="TopSpeed"></param>
      public void MoveToPosition(int TargetPosition, ushort TopSpeed)
      {
        // Worked example: from 0 to 100000 with vs 500, vc 20035 and a 71400. The ramp distance is
        // 20035²/142800 - 1.75, about 2809. Deceleration starts at 97191. Each ramp takes about
        // 0.274 s and the constant segment about 4.71 s.
        MoveStartTime = System.DateTime.UtcNow;
        StartPosition = Position;
        this.TargetPosition = TargetPosition;
        ContinualSpeed = 5529600.0 / (0x10000 - TopSpeed);
        if (ContinualSpeed < StartSpeed)
          ContinualSpeed = StartSpeed;
        CurrentSpeed = StartSpeed;
        RampStartSpeed = StartSpeed;

        // get the travelranges
        int TravelRange = TargetPosition - StartPosition;
        if (TravelRange >= 0) // direction of motion
        {
          Direction = 1;
        }
        else
        {
          Direction = -1;
          TravelRange = -TravelRange;
        }
        // calculate the acceleration distance: constant acceleration ~ linear increase of speed (v = v0 + a*deltaT) 
        // => x = x0 + v0*deltaT + 1/2*a*deltaT
        // speed distance: x = s = vs^2/(2*a)           (heights of the parabolic curve v(t)) 
        // acceleration distance: x = s_max - x0 = vc^2/(2*a) - vs^2/(2*a) = vc^2/(2*a) - s    
        double accStart = ContinualSpeed * ContinualSpeed / 2 / Acceleration;
        this.AccelerationDistance = accStart - StartSpeedDistance;

        // do we reach the continual speed ?
        if (2*AccelerationDistance > TravelRange)
        {
          AccelerationDistance = TravelRange / 2.0;
          this.DecelStartDistance = AccelerationDistance;
          double acc = AccelerationDistance + StartSpeedDistance;
          this.ContinualSpeed = Math.Sqrt(acc*2*Acceleration);

        }
        else
        {
          DecelStartDistance = TravelRange - AccelerationDistance;
        }

        // calculate time segments :
        // start ---- acc ----- decstart ------ dec ---- end
        double timeAcc = (ContinualSpeed - StartSpeed) / Acceleration;
        this.AccelEndTime = MoveStartTime.Add(TimeSpan.FromSeconds(timeAcc));

        double timestill = (DecelStartDistance - AccelerationDistance) / ContinualSpeed;
        this.DecelStartTime = AccelEndTime.Add(TimeSpan.FromSeconds(timestill));
        this.MoveEndTime = DecelStartTime.Add(TimeSpan.FromSeconds(timeAcc));

        StatusBits = MotorStatusBits.Moving;

        // Calling UpdateStatus at once sets the phase bits, usually Moving with RampingOn.
        UpdateStatus();
      }

      public void MoveBySpeed(int RotatingSpeed)
      {
        UpdateStatus();
        // A speed code of 0 or 0x800000 stops the axis at its current position.
        if (RotatingSpeed == 0 || RotatingSpeed==0x800000)
        {
          CurrentSpeed = 0;
          StatusBits &= MotorStatusBits.ServoOn | MotorStatusBits.PhasesOn |
            MotorStatusBits.JoystickEnabled | MotorStatusBits.CWLimit | MotorStatusBits.CCWLimit;
          return;
        }
        // On a reversal the speed drops to zero, so the new ramp starts from standstill. A speed
        // change in the same direction keeps CurrentSpeed and ramps on from there.
        if ((StatusBits & MotorStatusBits.Moving) != 0)
          if ((Direction > 0 && RotatingSpeed < 0) || (Direction < 0 && RotatingSpeed > 0))
          {
            CurrentSpeed = 0;
            StatusBits &= MotorStatusBits.ServoOn | MotorStatusBits.PhasesOn |
              MotorStatusBits.JoystickEnabled | MotorStatusBits.CWLimit | MotorStatusBits.CCWLimit;
          }

        StartPosition = Position;

        if (RotatingSpeed > 0)
        {
          Direction = 1;
          // The code is a 24-bit signed value. For example, 0x7FFF00 gives 5529600/256 = 21600
          // counts per second, and -0x7FFF00 gives the same speed in the negative direction.
          ContinualSpeed = 5529600.0 / (0x800000 - RotatingSpeed);
          // The target lies one full travel range beyond the limit, so the move is normally ended
          // by CheckLimits at the limit rather than by reaching the target. With limits of ±675000
          // the target is 2025000.
          TargetPosition = 2 * UpperLimit - LowerLimit;
        }
        else
        {
          Direction = -1;
          ContinualSpeed = 5529600.0 / (0x800000 + RotatingSpeed);
          TargetPosition = 2 * LowerLimit - UpperLimit;
        }
        int TravelRange = (TargetPosition - StartPosition) * Direction;

        if (ContinualSpeed < StartSpeed)
          ContinualSpeed = StartSpeed;

        MoveStartTime = System.DateTime.UtcNow;
        RampStartSpeed = CurrentSpeed;

        double timeAcc;
        // If the current speed is already above the new speed, there is no ramp and the axis
        // switches straight to the new speed.
        if (ContinualSpeed > CurrentSpeed)
        {
          // calculate acceleration neccessary to reach destinátion speed
          timeAcc = (ContinualSpeed - CurrentSpeed) / Acceleration;

          double accEnd = ContinualSpeed * ContinualSpeed / 2 / Acceleration;
          double accStart = CurrentSpeed * CurrentSpeed / 2 / Acceleration;
          this.AccelerationDistance = accEnd - accStart;
          this.AccelEndTime = MoveStartTime.Add(TimeSpan.FromSeconds(timeAcc));
        }
        else
        {
          AccelerationDistance = 0;
          AccelEndTime = MoveStartTime;
        }
        DecelStartDistance = TravelRange;
        double timestill = (DecelStartDistance - AccelerationDistance) / ContinualSpeed;
        this.DecelStartTime = AccelEndTime.Add(TimeSpan.FromSeconds(timestill));
        // There is no deceleration phase here: constant speed lasts until the target distance is
        // covered or a limit stops the move.
        this.MoveEndTime = DecelStartTime;

        StatusBits = MotorStatusBits.Moving;

        UpdateStatus();
      }

      public void Stop()
      {
        UpdateStatus();
        CurrentSpeed = 0;
        StatusBits &= MotorStatusBits.ServoOn | MotorStatusBits.PhasesOn |
            MotorStatusBits.JoystickEnabled | MotorStatusBits.CWLimit | MotorStatusBits.CCWLimit;
      }

      public void UpdateStatus()
      {
        // When no move is active, the position and bits stay frozen. Stop and the limit checks
        // rely on this after they clear Moving.
        if ((StatusBits & MotorStatusBits.Moving) == 0)
          return;

        System.DateTime now = System.DateTime.UtcNow;
        if (now.CompareTo(AccelEndTime) < 0) // we are in acceleration phase
        {
          // The status is overwritten rather than OR-ed, and CheckLimits at the end restores the
          // limit bits.
          StatusBits = MotorStatusBits.Moving | MotorStatusBits.RampingOn; // we are moving
          TimeSpan ts = now.Subtract(MoveStartTime); //time since move start
          CurrentSpeed = RampStartSpeed + Acceleration * ts.TotalSeconds; // elapsed speed distance  v = Astart * accMove
          double d = (CurrentSpeed * CurrentSpeed - RampStartSpeed * RampStartSpeed) / 2 / Acceleration;
          Position = StartPosition + Direction * (int)d; // elapsed distance since move start
         }
        else if (now.CompareTo(DecelStartTime) < 0) // we are in constant speed phase
        {
          StatusBits = MotorStatusBits.Moving;
          TimeSpan ts = now.Subtract(AccelEndTime);
          double d= AccelerationDistance + ts.TotalSeconds * ContinualSpeed;
          Position = StartPosition + Direction*(int)d;
          CurrentSpeed = ContinualSpeed;
        }
        else if (now.CompareTo(MoveEndTime) < 0) // we are in deceleration phase
        {
          StatusBits = MotorStatusBits.Moving | MotorStatusBits.RampingOn | MotorStatusBits.RampingDown;
          // Speed is computed backward from MoveEndTime, so it falls to StartSpeed exactly at the
          // end. The remaining distance is v²/(2a) minus StartSpeedDistance.
          TimeSpan ts = MoveEndTime.Subtract(now);
          CurrentSpeed = StartSpeed + Acceleration * ts.TotalSeconds;
          double d = CurrentSpeed*CurrentSpeed/2/Acceleration - StartSpeedDistance;

          Position = TargetPosition - Direction*(int)d;
          // Moving is cleared early only when the truncated remaining distance reaches exactly
          // zero.
          if (Position == TargetPosition)
          {
            StatusBits &= MotorStatusBits.ServoOn | MotorStatusBits.PhasesOn |
              MotorStatusBits.JoystickEnabled | MotorStatusBits.CWLimit | MotorStatusBits.CCWLimit;
          }
        }
        else
        { // move end reached
          StatusBits &= MotorStatusBits.ServoOn | MotorStatusBits.PhasesOn |
            MotorStatusBits.JoystickEnabled | MotorStatusBits.CWLimit | MotorStatusBits.CCWLimit;
               // move ended
          Position = TargetPosition;
          CurrentSpeed = 0;
        }
        CheckLimits();
      }

      private void CheckLimits()
      {
        if (Position > UpperLimit)
        {
          if ((StatusBits & MotorStatusBits.Moving) != 0 && Direction > 0)
          {
            StatusBits &= MotorStatusBits.ServoOn | MotorStatusBits.PhasesOn |
              MotorStatusBits.JoystickEnabled | MotorStatusBits.CWLimit | MotorStatusBits.CCWLimit;
          }

          // Clearing the configured bit signals that the limit has been reached, and the motion
          // bits were dropped just above if the axis was heading into it.
          StatusBits = (MotorStatusBits)((byte)StatusBits & ~(byte)UpperLimitBit);
          if (Position > UpperLimit + LimitRange)
          {
            Position = UpperLimit + LimitRange;
          }
          CurrentSpeed = 0;
        }
        else
        {
          // Limit bits stay 0 until the axis Init assigns them, so before that this OR changes
          // nothing.
          StatusBits |= UpperLimitBit;
        }
        if (Position < LowerLimit)
        {
          if ((StatusBits & MotorStatusBits.Moving) != 0 && Direction < 0)
          {
            StatusBits &= MotorStatusBits.ServoOn | MotorStatusBits.PhasesOn |
              MotorStatusBits.JoystickEnabled | MotorStatusBits.CWLimit | MotorStatusBits.CCWLimit;
          }
          StatusBits = (MotorStatusBits)((byte)StatusBits & ~(byte)LowerLimitBit);
          if (Position < LowerLimit - LimitRange)
          {
            Position = LowerLimit - LimitRange;
          }
          CurrentSpeed = 0;
        }
        else
        {
          StatusBits |= LowerLimitBit;
        }
      }
    }

    /// <summary>
    /// This is null when idle. StartMotorMove replaces it, MoveBySpeed creates it when missing, and
    /// UpdateStatus clears it once Moving drops.
    /// </summary>
    private MoveControl CurrentMove;

    public MTBSimStageAxisMac(MTBSimDeviceMac CSDeviceMac, short devAddr) : base(CSDeviceMac, devAddr)
    {

      ModuleId = "EMOT";
      ModuleDate = new System.DateTime(2009, 12, 1);
      Version = 0x60;
      // Bit 0x10 of Switches makes Init map the upper limit to the first bit chosen for the
      // controller type.
      Switches = 0x10;
      TypeCode = 1;
      ModuleCode = 50;
      StatusBits = MotorStatusBits.PhasesOn | MotorStatusBits.JoystickEnabled |
          MotorStatusBits.CWLimit | MotorStatusBits.CCWLimit;
      RampingTime = 20;
      StartSpeed = 0xd4cd;
      TopSpeed = 65260;
      Position = 0;
      TargetPosition = 0;
      TravelRange = 1350000;
      LowerLimit = -TravelRange / 2;
      UpperLimit = TravelRange / 2;
    }

    public override void InitFromXML(System.Xml.XmlNode node)
    {
    }

    /// <summary>
    /// For MAC6000 with switch 0x10, the upper limit is CCWLimit and the lower limit is CWLimit.
    /// Other types swap them, and clearing the switch swaps them again.
    /// </summary>
    public override void Init()
    {
      base.Init();
      MotorStatusBits firstBit, secondBit;
      if (CSDeviceMac.ControllerType == "MAC6000")
      {
        firstBit = MotorStatusBits.CCWLimit;
        secondBit = MotorStatusBits.CWLimit;
      }
      else
      {
        firstBit = MotorStatusBits.CWLimit;
        secondBit = MotorStatusBits.CCWLimit;
      }
      if ((Switches & 0x10) != 0)
      {
        UpperLimitBit = firstBit;
        LowerLimitBit = secondBit;
      }
      else
      {
        UpperLimitBit = secondBit;
        LowerLimitBit = firstBit;
      }
    }

    public override bool ProcessLowLevelCommand(MacLowLevelCommand command, short procID)
    {
      // The base class first handles '?', 'B', 'G' and 'i' for this address.
      if (base.ProcessLowLevelCommand(command, procID))
        return true;

      if (command.DeviceAddress != devAddr)
        return false;
      byte[] data = command.Data;
      switch (command.CommandCode)
      {
        case (byte)'Q':     // ramp change
          // A setter whose payload has the wrong length changes nothing but still reports the
          // command as handled, so no later component sees it.
          if (data != null && data.Length == 1)
          {
            RampingTime = data[0];
          }
          return true;
        case (byte)'q':
          if (command.AnswerLength == 1)
          {
            CSDeviceMac.UIntAnswer((byte)RampingTime, 1, procID);
          }
          return true;
        case (byte)'R':     // StartSpeed change
          if (data != null && data.Length == 2)
          {
            // The data is little-endian, so bytes 0xCD, 0xD4 give 0xD4CD.
            StartSpeed = (ushort)command.UInt32Value;
          }
          return true;
        case (byte)'r':
          if (command.AnswerLength == 2)
          {
            CSDeviceMac.UIntAnswer(StartSpeed, 2, procID);
          }
          return true;
        case (byte)'S':     // TopSpeed change
          if (data != null && data.Length == 2)
          {
            TopSpeed = (ushort)command.UInt32Value;
          }
          return true;
        case (byte)'s':
          if (command.AnswerLength == 2)
          {
            CSDeviceMac.UIntAnswer(TopSpeed, 2, procID);
          }
          return true;
        // joystick control
        case (byte)'J':
          StatusBits |= MotorStatusBits.JoystickEnabled;
          return true;
        case (byte)'K':
          // The mask keeps every bit except JoystickEnabled.
          StatusBits &= MotorStatusBits.Moving | MotorStatusBits.ServoOn | MotorStatusBits.PhasesOn |
            MotorStatusBits.RampingOn | MotorStatusBits.RampingDown |
            MotorStatusBits.CWLimit | MotorStatusBits.CCWLimit;
          return true;
        // coordinate system move
        case (byte)'A':
          if (data != null && data.Length == 3)
          {
            int Pos = command.Int32Value;
            MoveCoordinateSystem(Pos);
          }
          return true;
        // return current status byte and position
        case (byte)'l':
          if (command.AnswerLength == 4)
          {
            UpdateStatus();
            // Bytes 0 to 2 carry the low 24 bits of the position, and byte 3 is replaced by the
            // status byte. For example, position -1 gives FF FF FF and then the status.
            byte[] answer = MacLowLevelCommand.MakeIntResponse(Position, 4);
            answer[3] = (byte)StatusBits;
            CSDeviceMac.AnswerLowLevel(answer, procID);
          }
          return true;
        // return current position
        case (byte)'a':
          if (command.AnswerLength == 3)
          {
            UpdateStatus();
            CSDeviceMac.IntAnswer(Position, 3, procID);
          }
          return true;
        // set target position
        case (byte)'T':
          if (data != null && data.Length == 3)
          {
            // This only stores the target. Motion starts when a 'G' frame arrives.
            TargetPosition = command.Int32Value;
          }
          return true;
        // return target position
        case (byte)'t':
          if (command.AnswerLength == 3)
          {
            CSDeviceMac.IntAnswer(TargetPosition, 3, procID);
          }
          return true;
        // move by RotSpeed
        case (byte)'/':
          if (data != null && data.Length == 3)
          {
            int rot = command.Int32Value;
            MoveBySpeed(rot);
          }
          return true;
        // return current status byte 
        case (byte)'~':
          if (command.AnswerLength == 1)
          {
            UpdateStatus();
            CSDeviceMac.UIntAnswer((byte)StatusBits, 1, procID);
          }
          return true;
      }
      return false;
    }

    public override bool IsBusy()
    {
      // The status is refreshed first, so the '?' reply reflects the time that has passed since
      // the move started.
      UpdateStatus();
      return (StatusBits & MotorStatusBits.Moving) != 0;
    }

    public override void StartMotorMove()
    {
      // The old move is stopped and the status refreshed so that Position holds where it halted. A
      // new move is then built from there using the current speed and ramp settings.
      if (CurrentMove != null)
        CurrentMove.Stop();
      UpdateStatus();

      CurrentMove = new MoveControl(Position, StartSpeed, RampingTime, UpperLimit, LowerLimit,
        UpperLimitBit, LowerLimitBit);

      CurrentMove.MoveToPosition(TargetPosition, TopSpeed);
    }

    public override void StopMotorMove()
    {
      if (CurrentMove != null)
        CurrentMove.Stop();
      UpdateStatus();
    }

    private void MoveCoordinateSystem(int NewPosition)
    {
      // Stopping first lets UpdateStatus drop CurrentMove, so no later update overwrites the new
      // position.
      StopMotorMove();

      int delta = NewPosition - Position;
      Position = NewPosition;

      // The limits shift by the same amount so they stay at the same physical place. For example,
      // moving from 1000 to 0 turns ±675000 into -676000 and 674000.
      UpperLimit += delta;
      LowerLimit += delta;
    }


    private void MoveBySpeed(int RotatingSpeed)
    {
      UpdateStatus();
      // A running move is reused, so a new speed ramps from the current speed and its recorded
      // direction.
      if (CurrentMove == null)
      {
        CurrentMove = new MoveControl(Position, StartSpeed, RampingTime, UpperLimit, LowerLimit,
          UpperLimitBit, LowerLimitBit);
      }
      CurrentMove.MoveBySpeed(RotatingSpeed);
    }

    private void UpdateStatus()
    {
      if (CurrentMove != null)
      {
        CurrentMove.UpdateStatus();
        Position = CurrentMove.Position;
        // keep the phases and joystick bits set by the controller
        StatusBits = (StatusBits & (MotorStatusBits.PhasesOn | MotorStatusBits.JoystickEnabled)) |
                      CurrentMove.StatusBits;
        // Dropping a finished move fixes Position, and the next command builds a fresh
        // MoveControl.
        if ((StatusBits & MotorStatusBits.Moving) == 0)
          CurrentMove = null;
      }
    }
  }
}
