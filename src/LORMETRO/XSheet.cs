/*
 * An AR that plays a 3D animation file through ExternalInterface, stepping its frame with a frame
 * timer and pausing at the last frame. Lua reads and writes of frame, lastFrame, xsheet, Reset and
 * Restart are dispatched in OnIndex and OnNewIndex by comparing string hash codes. LoadFromLua,
 * RunOnce and writes to xsheet call Initialize, which sets the timer up again only when the file
 * name has changed. Each hub run advances the timer and, once the timer is done, pauses the hub
 * and calls the script's OnPause override. Render draws the file and counts paused renders in a
 * counter shared by every XSheet.
 */
using System.Collections.Generic;
using KeraLua;

namespace LORMETRO {
  public partial class Lever {
    #region XSheet
    public partial class CAR {
      public partial class XSheet : Base {
        FrequencyTimer freqTimer;
        /// <summary>
        /// Hash codes of the field names that OnIndex and OnNewIndex accept, computed once per AR
        /// so that each lookup hashes only the incoming key.
        /// </summary>
        int frameHash = "frame".GetHashCode();
        int lastFrameHash = "lastFrame".GetHashCode();
        int xsheetHash = "xsheet".GetHashCode();
        int ResetHash = "Reset".GetHashCode();
        int RestartHash = "Restart".GetHashCode();
        /// <summary>
        /// xsheetFile is the requested animation and loadedXsheetFile is the one Initialize last
        /// set the timer up for; Initialize does nothing while the two match.
        /// </summary>
        string xsheetFile = string.Empty;
        string loadedXsheetFile = string.Empty;
        public XSheet(LuaState luaState, string localName, CScene.CInstance parent
            , Event.CHub parentHub) : base("ND.XsheetAR", luaState, localName, parent
            , parentHub) {
          xsheetFile = string.Empty;
          loadedXsheetFile = string.Empty;

          Clear();
          hub.SetRun(Run);
          hub.SetRender(Render);
          hub.SetReceive(Receive);
          freqTimer = new FrequencyTimer(1.0, 0);
        }

        /// <summary>
        /// Static, so it is shared by all XSheet ARs: it counts consecutive paused renders, and any
        /// visible, unpaused XSheet render sets it back to 0.
        /// </summary>
        static int pausedRenderCount = 0;
        public override void ManualDestructor() {
          Clear();
          base.ManualDestructor();
        }

        /// <summary>
        /// frame, lastFrame, Reset and Restart are computed values or functions, so BaseLoad is
        /// told not to load them from the script's table; xsheet is required to be a string.
        /// </summary>
        public override void LoadFromLua() {
          cantLoadFields.Add("frame");
          cantLoadFields.Add("lastFrame");
          cantLoadFields.Add("Reset");
          cantLoadFields.Add("Restart");
          BaseLoad();

          if (!Lua.Table.GetString(luaState, "xsheet", ref xsheetFile, -1))
            KeraLua.Lua.LuaLError(luaState, "Field 'xsheet' must be a string");

          Initialize();
        }

        /// <summary>
        /// Returns true after pushing the value for a key it owns, and false when the key is not
        /// one of its own.
        /// </summary>
        public override bool OnIndex(string key) {
          int hash = key.GetHashCode();
          if (hash == frameHash) {
            Lua.Return.Int(luaState, freqTimer.GetFrame());
          } else if (hash == lastFrameHash) {
            Lua.Return.Int(luaState, freqTimer.GetMaxFrame());
          } else if (hash == xsheetHash) {
            Lua.Return.String(luaState, xsheetFile);
          } else if (hash == ResetHash) {
            Lua.Return.Function(luaState, LuaReset);
          } else if (hash == RestartHash) {
            Lua.Return.Function(luaState, LuaRestart);
          } else { return false; }
          return true;
        }

        public override bool OnNewIndex(string key) {
          int hash = key.GetHashCode();
          if (hash == frameHash) {
            int prevFrame = freqTimer.GetFrame();
            // The new value is in stack slot 3 (userdata, key, value); the external animation is
            // moved to the timer's frame only when that frame actually changed.
            freqTimer.SetFrame(KeraLua.Lua.LuaLCheckInteger(luaState, 3));
            int curFrame = freqTimer.GetFrame();
            if (prevFrame != curFrame)
              SetFrame(curFrame);
          } else if (hash == xsheetHash) {
            xsheetFile = Lua.Param.GetString(luaState, 3);
            // Before the AR has run, the new file is set up at once; otherwise it is only stored
            // here.
            if (!HasRun()) Initialize();
          } else if (hash == lastFrameHash) {
            KeraLua.Lua.LuaLError(luaState, "Cannot set field 'lastFrame' of an Xsheet AR");
          } else if (hash == ResetHash) {
            KeraLua.Lua.LuaLError(luaState, "Cannot set field 'Reset' of an Xsheet AR");
          } else if (hash == RestartHash) {
            KeraLua.Lua.LuaLError(luaState, "Cannot set field 'Restart' of an Xsheet AR");
          } else { return false; }
          return true;
        }

        public override void RunOnce() {
          Initialize();
        }

        #region local
        void Run() {
          BaseRun();
          if (hub.Paused()) return;

          freqTimer.Update(Event.CManager.ElapsedTime());

          // check done
          if (freqTimer.GetDone() && !hub.Paused()) {
            // Once paused, Run returns early above, so OnPause fires only once until something
            // unpauses the hub, as Reset does.
            hub.SetPaused(true);
            CallOverride("OnPause", 0, 0);
          }
        }

        void Render() {
          if (!hub.Visible())
            return;
          // The flag is read before the count is incremented, so it is true from the second
          // consecutive paused render on: the first paused render passes false and raises the
          // count from 0 to 1, and the second passes true.
          ExternalInterface.Render3DAnimation(
            xsheetFile,
            pausedRenderCount > 0
          );
          if (hub.Paused())
            ++pausedRenderCount;
          else
            pausedRenderCount = 0;
        }

        void Receive(string sender, string action, LuaState msgState) {
          BaseReceive(sender, action, msgState);
        }

        /// <summary>
        /// Rewinds both the timer and the external animation to frame 0 and unpauses; Initialize
        /// reloads only if the file has changed.
        /// </summary>
        void Reset() {
          freqTimer.SetFrame(0);
          SetFrame(0);
          hub.SetPaused(false);
          Initialize();
          BaseReset();
        }

        /// <summary>
        /// Resets the shared paused-render count on every call, even when the file is unchanged or
        /// empty and nothing else happens.
        /// </summary>
        void Initialize() {
          pausedRenderCount = 0;
          if (loadedXsheetFile.CompareTo(xsheetFile) == 0
            || xsheetFile == string.Empty)
            return;

          freqTimer.SetFps(15f);

          // Passes the frame count minus one, which OnIndex later reports as lastFrame; a 40-frame
          // animation gives 39.
          freqTimer.Reset(
            ExternalInterface.Get3DAnimationFrameCount(xsheetFile) - 1);
          Clear();
          loadedXsheetFile = xsheetFile;
        }

        void SetFrame(int frame) {
          ExternalInterface.Set3DAnimationFrame(xsheetFile, frame);
        }

        void Clear() {
        }
        #endregion local

        #region lua
        [MonoPInvokeCallback(typeof(LuaCallback))]
        static int LuaReset(System.IntPtr luaState) {
          XSheet thisAR = Lua.Param.GetUD(luaState, "ND.XsheetAR"
              , 1) as XSheet;
          thisAR.Reset();
          return 0;
        }

        /// <summary>
        /// Differs from LuaReset only in activating the AR first; both return no values to Lua.
        /// </summary>
        [MonoPInvokeCallback(typeof(LuaCallback))]
        static int LuaRestart(System.IntPtr luaState) {
          XSheet thisAR = Lua.Param.GetUD(luaState, "ND.XsheetAR"
              , 1) as XSheet;
          thisAR.SetActive(true);
          thisAR.Reset();
          return 0;
        }
        #endregion lua
      }
    }
    #endregion XSheet
  }
}
