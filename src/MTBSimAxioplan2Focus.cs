/*
 * Simulates a motorized focus axis driven by command strings. ProcessCommand parses each command,
 * changes the target, limits or speed, and sets RunSetPosThread to wake SetPosFunction.
 * SetPosFunction is a background thread started by the constructor; it steps ActPos toward NewPos
 * each millisecond and clears the flag on arrival. Positions cross the interface as six hex digits
 * in 24-bit two's complement. The ZGI2 reference run and the ZW load/work moves use the same flag
 * and target, and the mover thread completes their state transitions.
 */
using System;
using System.Xml;
using System.Threading;

namespace ZENLELIO.MTB.Simulation
{
  public class MTBSimAxioplan2Focus : IMTBSimCan11Component
  {
    private MTBSimBaseCan11 CSBase;
    private long ActPos;
    private long NewPos;
    private long MinPos;
    private long MaxPos;
    private long FocusPos;

    private long ActVel;

    private long ZVVel;
    
    private long ZIVVel;
    private long ZJVVel;
    /// <summary>
    /// With the default ZVVel of 20, ActVel is 80 position units per millisecond.
    /// </summary>
    private const long VelFactor = 4;// Einheit: 1/ms
    
    private long ActAcc;
    /// <summary>
    /// 1 means work position. ZW0 sets 3 and the mover changes it to 4 on arrival; ZW1 sets 6 and
    /// the mover changes it back to 1.
    /// </summary>
    private long LoadWorkState;

    private Thread SetPosThread;
    /// <summary>
    /// Commands set it to start a move and the mover clears it on arrival, so it also serves as the
    /// busy flag that pollers wait on.
    /// </summary>
    private bool RunSetPosThread;
    
    /// <summary>
    /// ZGI2 sets 3 on the way down, 11 on the way back and 1 when the run is complete.
    /// </summary>
    private int ZGIState = 0; // Unknown

    public MTBSimAxioplan2Focus(MTBSimBaseCan11 CSBase)
    {
      this.CSBase = CSBase;
      ActPos = 0;
      FocusPos = 0;
      NewPos = 0;
      MinPos = -(15 * 16000);
      MaxPos = 260000;

      ZVVel = 20;
      ZIVVel = 0;
      ZJVVel = 200;

      ActVel = VelFactor*ZVVel;

      ActAcc = 10;
      LoadWorkState = 1;

      ZGIState = 0;

      RunSetPosThread = false;
      SetPosThread = new Thread(new ThreadStart(SetPosFunction));
      SetPosThread.IsBackground = true;
      SetPosThread.Name = "MTBSimAxioplan2Focus:SetPosThread";
      SetPosThread.Start();
    }

    public void Dispose()
    {
      SetPosThread.Abort();
    }

    public void InitFromXML(XmlNode node) 
    {
    }
 
    private long Pos2Long(string pos)
    {
      // Treats six hex digits as 24-bit two's complement: FFFFFF is above 0x7FFFFF, so 0x1000000
      // is subtracted, giving -1. Text that is not hex throws.
      long value = long.Parse(pos, System.Globalization.NumberStyles.HexNumber);
      if (value > 0x7FFFFF)
        value -= 0x1000000;
      return value;
    }

    private string Long2Pos(long l)
    {
      // Keeps the last six of sixteen hex digits, which are the low 24 bits, so this is the
      // inverse of Pos2Long: 260000 gives 03F7A0 and -1 gives FFFFFF.
      string s = l.ToString("X16").Substring(10,6);
      return s;
    }

    /// <summary>
    /// Arguments are read from cmd, not from param. Two-letter commands read their argument from
    /// the third character on, three-letter ones from the fourth. Unknown commands and commands
    /// shorter than two characters return false.
    /// </summary>
    public bool ProcessCommand(string cmd, string param, Int16 procID)
    {
      string Command="";
      string Param="";
      string ExCommand="";
      string ExParam="";
      if (cmd.Length >= 2) Command=cmd.Substring(0,2);
      if (cmd.Length >= 3) { Param=cmd.Substring(2);
                             ExCommand=cmd.Substring(0,3);
                           }
      if (cmd.Length >  3) ExParam=cmd.Substring(3);

      // The target is clamped into the current range, so ZT0F4240 (1000000) becomes 260000 with
      // the initial limits.
      if ( (Command == "ZT") || (Command == "ZC") ) {
        NewPos = Pos2Long(Param);
        if (NewPos < MinPos)
          NewPos = MinPos;
        if (NewPos > MaxPos)
          NewPos = MaxPos;
        ActVel = ZVVel*VelFactor;
        RunSetPosThread=true;
        return true;
      }  
      if (Command == "Zp") {
        CSBase.Can11Answer(Long2Pos(ActPos), procID);
        return true;
      }  
      // Shifts position, target and both limits by the same amount. No motion starts, the
      // remaining distance is unchanged and the range keeps its width.
      if (Command == "ZP") {
        long l = Pos2Long(Param);
        long diff = ActPos - l;
        NewPos -= diff;
        ActPos -= diff;
        MinPos -= diff;
        MaxPos -= diff;
        return true;
      }  
      // The sign picks the limit and the magnitude times VelFactor gives the speed: ZIV-5 drives
      // toward MinPos at 20 per ms, and ZIV0 holds the current position. short.Parse throws on
      // text outside -32768..32767.
      if (ExCommand == "ZIV") {
        ZIVVel = short.Parse(ExParam);
        if (ZIVVel > 0)
          NewPos = MaxPos;
        else if (ZIVVel < 0)
          NewPos = MinPos;
        else
          NewPos = ActPos;
        ActVel = Math.Abs(ZIVVel)*VelFactor;
        RunSetPosThread=true;
        return true;
      }  
      // Only stores the speed; it takes effect on the next ZT, ZC, ZW or ZGI2 move.
      if (Command == "ZV") {
        ZVVel = short.Parse(Param);
        return true;
      }  
      if (Command == "Zv") {
        CSBase.Can11Answer(ZVVel.ToString(), procID);
        return true;
      }  
      if (Command == "ZA") {
        ActAcc = short.Parse(Param);
        return true;
      }  
      if (Command == "Za") {
        CSBase.Can11Answer(ActAcc.ToString(), procID);
        return true;
      }  
      // The ZJV and ZJv checks must come before ZJ, because they share its two-letter prefix.
      if (ExCommand == "ZJV") {
        ZJVVel = short.Parse(ExParam);
        return true;
      }  
      if (ExCommand == "ZJv") {
        CSBase.Can11Answer(ZJVVel.ToString(), procID);
        return true;
      }  
      if (Command == "ZJ") {
        long l = Pos2Long(Param);
        if (l > 0)
          NewPos = MaxPos;
        else if (l < 0)
          NewPos = MinPos;
        else
          NewPos = ActPos;
        // A larger ZJVVel gives a slower jog: 5 gives 3 per ms and the default 200 gives 1 per ms.
        if (Math.Abs(ZJVVel) < 4)
          ActVel = 4;
        else if (Math.Abs(ZJVVel) < 9)
          ActVel = 3;
        else if (Math.Abs(ZJVVel) < 14)
          ActVel = 2;
        else
          ActVel = 1;
        RunSetPosThread=true;
        return true;
      }  
      // The mover stops as soon as ActPos equals the new target and then clears the flag.
      if (Command == "ZS") {
        ZIVVel = 0;
        NewPos = ActPos;
        return true;
      }  
      // Only acts from state 1: it remembers the current position as the focus and lowers by
      // 200000, clamped to MinPos.
      if (ExCommand == "ZW0") {
        if (LoadWorkState == 1) {
          FocusPos = ActPos;
          NewPos = FocusPos - 200000;
          if (NewPos < MinPos)
            NewPos = MinPos;
          ActVel = ZVVel*VelFactor;
          LoadWorkState = 3;
          RunSetPosThread = true;
        }
        return true;
      }  
      // Accepted in any state other than 1, including while the lowering move is still running.
      if (ExCommand == "ZW1") {
        if (LoadWorkState != 1) {
          NewPos = FocusPos;
            ActVel = ZVVel*VelFactor;
          LoadWorkState = 6;
          RunSetPosThread = true;
        }
        return true;
      }  
      if (Command == "Zw") {
        CSBase.Can11Answer(LoadWorkState.ToString(), procID);
        return true;
      }  
      // Zm11 shares this three-character prefix, so it is excluded here and answered separately
      // below.
      if (ExCommand == "Zm1" && cmd != "Zm11") {
        // Statusbyte 1 für Z-Achse (Axioplan 2)
        int j = ((RunSetPosThread)?0x01:0) + ((ActPos == MaxPos)?0x02:0) + ((ActPos == MinPos)?0x04:0) + ((ZGIState == 1)?0x10:0);
        CSBase.Can11Answer(j.ToString(), procID);
        return true;
      }  
      if (cmd == "Zm11") {
        CSBase.Can11Answer(ZGIState.ToString(), procID);
        return true;
      }  
      if (Command == "Zn") {
        CSBase.Can11Answer("32", procID);
        return true;
      }  
      // The reference run goes on its own thread, so the command returns at once while the run
      // waits for each move.
      if (cmd == "ZGI2") {
        Thread t = new Thread(new ThreadStart(ZGIFunction));
        t.IsBackground = true;
        t.Name = "Simulation:MTBSimAxioplan2Focus:ZGIThread";
        t.Start();
        return true;
      }  
      return false;
    }

    /// <summary>
    /// Drives to MinPos, makes that point 0 and returns to the start. From 0 with limits -240000
    /// and 260000, the limits become 0 and 500000 and the return target becomes 240000. The second
    /// leg keeps the current ActVel.
    /// </summary>
    private void ZGIFunction()
    {
      long SavePos = ActPos;
      ZGIState = 3;
      ActVel = ZVVel * VelFactor;
      NewPos = MinPos;
      RunSetPosThread = true;
      while (RunSetPosThread)
        Thread.Sleep(1);

      long diff = ActPos;
      NewPos -= diff;
      ActPos -= diff;
      MinPos -= diff;
      MaxPos -= diff; 
      SavePos -= diff;
      
      NewPos = SavePos;
      ZGIState = 11;
      RunSetPosThread = true;
      while (RunSetPosThread)
        Thread.Sleep(1);
      ZGIState = 1;

    }
    
    /// <summary>
    /// Each pass moves ActPos by ActVel per elapsed whole millisecond and clamps at NewPos. A pass
    /// shorter than 1 ms moves nothing because the time is truncated. For example, from 0 toward
    /// 100 at 80 per ms, the position goes to 80 and then to 100.
    /// </summary>
    private void SetPosFunction()
    {
      while (true)
      {
        while (ActPos != NewPos)
        {
          DateTime StartTime = DateTime.UtcNow;
          Thread.Sleep(1);
          TimeSpan d = DateTime.UtcNow.Subtract(StartTime);
          if (ActPos < NewPos)
          {
            ActPos += ActVel * (long)d.TotalMilliseconds;
            if (ActPos > NewPos)
              ActPos = NewPos;
          }
          else
          {
            ActPos -= ActVel * (long)d.TotalMilliseconds;
            if (ActPos < NewPos)
              ActPos = NewPos;
          }
        }
        // Completes the ZW transitions before clearing the flag, so a poller that sees the flag
        // false also sees the final state.
        if (LoadWorkState == 3)
          LoadWorkState = 4;
        else if (LoadWorkState == 6)
          LoadWorkState = 1;
        RunSetPosThread = false;
        // Only the flag resumes the loop; changing NewPos alone starts no motion.
        while (!RunSetPosThread)
          Thread.Sleep(10);
      }
   }

  }
}
