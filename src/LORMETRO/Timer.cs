/*
 * Wraps an AdvancedTimer as a Lua-scriptable timer that advances on each run step and signals done
 * once. In duration mode minDuration and maxDuration are set, and SetDuration picks a random
 * length between them and runs a single frame at 1/length fps. In frame mode the range, plays and
 * fps come from the table. InternalLoad chooses the mode from the table, both at load and when
 * Reset is given a table. Run updates the timer, passes the total and step times to the script's
 * Run override, and calls Done when the timer finishes. isDone then stops further runs until a
 * reset.
 */
using System;
using KeraLua;

namespace LORMETRO {
public partial class Lever {
public partial class CAR {

public class Timer : Base {
   private AdvancedTimer timer;
   /// <summary>
   /// Marks an unset duration bound; when both bounds equal it, the timer is in frame mode.
   /// </summary>
   private double NO_DURATION = -1;
   private double minDuration;
   private double maxDuration;
   private bool isDone;

   private int durationHash    = "duration".GetHashCode();
   private int minDurationHash = "minDuration".GetHashCode();
   private int maxDurationHash = "maxDuration".GetHashCode();
   private int firstFrameHash  = "firstFrame".GetHashCode();
   private int lastFrameHash   = "lastFrame".GetHashCode();
   private int maxPlaysHash    = "maxPlays".GetHashCode();
   private int fpsHash         = "fps".GetHashCode();
   private int tHash         = "t".GetHashCode();
   private int elapsedHash     = "elapsed".GetHashCode();
   private int frameHash       = "frame".GetHashCode();
   private int playsHash       = "plays".GetHashCode();
   private int doneHash        = "done".GetHashCode();
   private int ResetHash          = "Reset".GetHashCode();
   private int ResetInactiveHash  = "ResetInactive".GetHashCode();
   private int RestartHash        = "Restart".GetHashCode();


   public Timer(LuaState luaState, string localName, Lever.CScene.CInstance parent, Event.CHub parentHub) :
   base("ND.TimerAR", luaState, localName, parent, parentHub) {

       //15 frames per second
       timer      = new AdvancedTimer(15, 0, AdvancedTimer.INF_MAX_FRAME, 1,
                                      AdvancedTimer.INF_PLAYS);
       // Both bounds start unset, so InDurationMode is false until a duration is loaded.
       minDuration = NO_DURATION;
       maxDuration = NO_DURATION;
       isDone      = false;
       hub.SetRun(Run);
   }

   /// <summary>
   /// True if either bound is set; every loader sets or clears both together.
   /// </summary>
   private bool InDurationMode() {
      return minDuration != NO_DURATION || maxDuration != NO_DURATION;
   }

   public override void LoadFromLua() {
       // Derived and method fields cannot be loaded from the table.
       cantLoadFields.Add("t");
       cantLoadFields.Add("elapsed");
       cantLoadFields.Add("done");
       cantLoadFields.Add("Reset");
       cantLoadFields.Add("ResetInactive");
       cantLoadFields.Add("Restart");
       BaseLoad();
       InternalLoad();
   }

   private void InternalLoad() {
       // Priority is duration, then the min/max pair, then lastFrame; minDuration without
       // maxDuration falls through. Example: {duration = 2} gives min = max = 2, so SetDuration
       // always picks 2 seconds.
       if (Lua.Table.HasField(luaState, "duration", false)) {
           Lua.Table.GetDouble(luaState, "duration", ref minDuration);
           maxDuration = minDuration;
           SetDuration();

       } else if (Lua.Table.HasField(luaState, "minDuration", false) &&
                  Lua.Table.HasField(luaState, "maxDuration", false)) {
           Lua.Table.GetDouble(luaState, "minDuration", ref minDuration);
           Lua.Table.GetDouble(luaState, "maxDuration", ref maxDuration);
           SetDuration();

       } else if (Lua.Table.HasField(luaState, "lastFrame", false)) {
           // Frame mode starts from the timer's current values, so a missing field keeps them;
           // frame defaults to the timer's previous first frame, not the loaded one, and plays
           // defaults to 1.
           double fps       = timer.GetFps();
           int    firstFrame = timer.GetMinFrame();
           int    curFrame   = firstFrame;
           int    maxPlays   = timer.GetMaxPlays();
           int    curPlay    = 1;
           int    lastFrame  = timer.GetMaxFrame();
           Lua.Table.GetInt(luaState, "firstFrame", ref firstFrame);
           Lua.Table.GetInt(luaState, "lastFrame", ref lastFrame);
           Lua.Table.GetInt(luaState, "plays", ref curPlay);
           Lua.Table.GetInt(luaState, "maxPlays", ref maxPlays);
           Lua.Table.GetInt(luaState, "frame", ref curFrame);
           Lua.Table.GetDouble(luaState, "fps", ref fps);

           // Clearing both bounds leaves duration mode, so a later Reset without a table takes the
           // timer.Reset() path.
           minDuration = maxDuration = NO_DURATION;
           timer.Reset(firstFrame, lastFrame, curPlay, maxPlays);
           timer.SetFps(fps);
           timer.SetFrame(curFrame);

       } else {
          // A table matching none of the three forms raises a Lua error.
          KeraLua.Lua.LuaLError(luaState, "Timer must have (A) duration, (B) minDuration and "+
                          "maxDuration or (C) lastFrame");
       }
   }

   public override bool OnIndex(string key) {
       int hash = key.GetHashCode();
       if (hash == durationHash) {
           Lua.Return.Double(luaState, timer.GetDuration());
       } else if (hash == firstFrameHash) {
           Lua.Return.Int(luaState, timer.GetMinFrame());

       } else if (hash == lastFrameHash) {
           Lua.Return.Int(luaState, timer.GetMaxFrame());

       } else if (hash == maxPlaysHash) {
           Lua.Return.Int(luaState, timer.GetMaxPlays());

       } else if (hash == fpsHash) {
           Lua.Return.Double(luaState, timer.GetFps());

       } else if (hash == elapsedHash) {
           Lua.Return.Double(luaState, timer.GetElapsedTime());

       } else if (hash == frameHash) {
           Lua.Return.Int(luaState, timer.GetFrame());

       } else if (hash == playsHash) {
           Lua.Return.Int(luaState, timer.GetCurPlay());

       } else if (hash == doneHash) {
           Lua.Return.Bool(luaState, isDone);

       } else if (hash == ResetHash) {
           // Hands Lua the static callback, which expects the timer userdata at slot 1.
           Lua.Return.Function(luaState, LuaReset);
       } else if (hash == ResetInactiveHash) {
           Lua.Return.Function(luaState, LuaResetInactive);

       } else if (hash == RestartHash) {
           Lua.Return.Function(luaState, LuaRestart);

       } else if (hash == minDurationHash) {
          // In frame mode both minDuration and maxDuration report the timer's own duration.
          if (InDurationMode()) { Lua.Return.Double(luaState, minDuration);
          } else { Lua.Return.Double(luaState, timer.GetDuration()); }
       } else if (hash == maxDurationHash) {
          if (InDurationMode()) { Lua.Return.Double(luaState, maxDuration);
          } else { Lua.Return.Double(luaState, timer.GetDuration()); }

       } else if (hash == tHash) {
          //If inf frames, just return zero
          if (timer.GetMaxFrame() == AdvancedTimer.INF_MAX_FRAME) {
            Lua.Return.Double(luaState, 0.0);
          } else {
             // t is progress through the frame range, clamped to 0..1. Example: GetFrameF 7.5 out
             // of GetFrames 15 gives 0.5.
             double t = timer.GetFrameF()/(1.0*timer.GetFrames());
             Lua.Return.Double(luaState, NancyMath.Clamp(0.0f, (float)t, 1.0f));
          }
       } else { return false; }
       return true;
   }

   public override bool OnNewIndex(string key) {
       int hash = key.GetHashCode();
       if (hash == fpsHash) {
           // Only fps, frame and plays are assignable; the int casts truncate toward zero, so
           // frame = 2.9 sets 2.
           timer.SetFps(KeraLua.Lua.LuaLCheckNumber(luaState,  3));
       } else if (hash == frameHash) {
           timer.SetFrame((int)KeraLua.Lua.LuaLCheckNumber(luaState,  3));
       } else if (hash == playsHash) {
           timer.SetCurPlay((int)KeraLua.Lua.LuaLCheckNumber(luaState,  3));

       } else if (hash == durationHash) {
          // Range and duration settings change only through a table passed to Reset or Restart,
          // which reruns InternalLoad.
          KeraLua.Lua.LuaLError(luaState, "duration may only be set in a Reset or Restart call");
       } else if (hash == minDurationHash) {
          KeraLua.Lua.LuaLError(luaState, "minDuration may only be set in a Reset or Restart call");
       } else if (hash == maxDurationHash) {
          KeraLua.Lua.LuaLError(luaState, "maxDuration may only be set in a Reset or Restart call");
       } else if (hash == maxPlaysHash) {
          KeraLua.Lua.LuaLError(luaState, "maxPlays may only be set in a Reset or Restart call");
       } else if (hash == firstFrameHash) {
          KeraLua.Lua.LuaLError(luaState, "firstFrame may only be set in a Reset or Restart call");
       } else if (hash == lastFrameHash) {
          KeraLua.Lua.LuaLError(luaState, "lastFrame may only be set in a Reset or Restart call");
       } else if (hash == tHash) {
          KeraLua.Lua.LuaLError(luaState, "Field 't' of a timer AR is not settable");
       } else if (hash == elapsedHash) {
          KeraLua.Lua.LuaLError(luaState, "Field 'elapsed' of a timer AR is not settable");
       } else if (hash == doneHash) {
          KeraLua.Lua.LuaLError(luaState, "Field 'done' of a timer AR is not settable");
       } else if (hash == ResetHash) {
          KeraLua.Lua.LuaLError(luaState, "Field 'Reset' of a timer AR is not settable");
       } else if (hash == ResetInactiveHash) {
          KeraLua.Lua.LuaLError(luaState, "Field 'ResetInactive' of a timer AR is not settable");
       } else if (hash == RestartHash) {
          KeraLua.Lua.LuaLError(luaState, "Field 'Restart' of a timer AR is not settable");

       } else { return false; }
       return true;
   }

   /// <summary>
   /// isDone is checked first, so a finished timer neither runs its base step nor calls Done again.
   /// A paused hub still gets BaseRun but does not advance.
   /// </summary>
   private void Run() {
       if (isDone) { return; }
       BaseRun();
       if (hub.Paused()) { return; }
       double elapsedTime = Event.CManager.ElapsedTime();
       timer.Update(elapsedTime);

       //Send signal to indicate run.
       KeraLua.Lua.LuaPushNumber(luaState, timer.GetElapsedTime());
       KeraLua.Lua.LuaPushNumber(luaState, elapsedTime);
       // Calls the script's Run override with two arguments (total elapsed time, then this step's
       // time) and expects no results.
       CallOverride("Run", 2, 0);

       //Do we need to signal 'done'?
       if (timer.GetDone()) { Done(); }
   }

   /// <summary>
   /// Run returns early once isDone is set, so Done runs at most once per reset.
   /// </summary>
   private void Done() {
       ErrHand.ASSERT(!isDone);
       isDone = true;
       BaseDone();
   }

   /// <summary>
   /// A table at slot 2 reloads settings through InternalLoad, with the stack trimmed to two so
   /// that table is on top for the Lua.Table getters. Otherwise duration mode draws a new random
   /// duration, and frame mode restarts the timer's current range.
   /// </summary>
   private void Reset(bool active) {
       isDone = false;
       if (KeraLua.Lua.LuaGetTop(luaState) > 1 && KeraLua.Lua.LuaIsTable(luaState, 2)) {
          KeraLua.Lua.LuaSetTop(luaState, 2);
          InternalLoad();
       } else if (InDurationMode()) {
           SetDuration();
       } else {
           timer.Reset();
       }

       // The base reset variant matching active runs last; Restart sets the object active before
       // calling this.
       if (active) { BaseReset();
       } else { BaseResetInactive(); }

   }

   /// <summary>
   /// Sets a single frame 0..0 with one play, then picks dur between min and max by a random factor
   /// in 0..1. Example: min 1, max 3, factor 0.5 gives dur 2, so fps 0.5 and the frame lasts 2
   /// seconds. A zero duration moves the frame to 1 instead of dividing by zero.
   /// </summary>
   private void SetDuration() {
      timer.Reset(0,0, 1,1);
      double dur = NancyMath.Lerp((float)minDuration, (float)maxDuration, NancyRand.GetNumberBetweenZeroAndOne());
      if (dur == 0.0) {
         timer.SetFrame(1);
      } else {
         timer.SetFps(1.0/dur);
      }
   }

   [MonoPInvokeCallback(typeof(LuaCallback))]
   public static int LuaReset(IntPtr luaState) {
       Timer timer = Lua.Param.GetUD(luaState, "ND.TimerAR", 1) as Timer;
       timer.Reset(true);
       return 0;
   }

   [MonoPInvokeCallback(typeof(LuaCallback))]
   public static int LuaResetInactive(IntPtr luaState) {
       Timer timer = Lua.Param.GetUD(luaState, "ND.TimerAR", 1) as Timer;
       timer.Reset(false);
       return 0;
   }

   [MonoPInvokeCallback(typeof(LuaCallback))]
   public static int LuaRestart(IntPtr luaState) {
       Timer timer = Lua.Param.GetUD(luaState, "ND.TimerAR", 1) as Timer;
       timer.SetActive(true);
       timer.Reset(true);
       return 0;
   }
}//class Timer : Base

}//class CAR
}//class Lever
}//namespace LORMETRO
