/*
 * Connects a Lua-scripted element to the host's input, frame, render and save events. Each private
 * handler pushes its arguments onto the shared Lua stack and calls CallOverride with a hook name,
 * an argument count and a result count. One isDone flag gates Run and Render: Done sets it and
 * Reset clears it. Lua reaches both through the callbacks that OnIndex hands out by string hash,
 * and each callback gets the instance back from the userdata in argument 1.
 */
using System;
using static KeraLua.Lua;
using LuaState=KeraLua.LuaState;

namespace LORMETRO {
  public partial class Lever {
    public partial class CAR {
      public partial class Override : CAR.Base {

        //Overrides
        private bool MouseScroll (int delta) {
          // Returns before anything is pushed, so an ignored event leaves the Lua stack untouched.
          if (!CanProcessInputEvent()) { return false; }
          LuaPushInteger(luaState, delta);
          // The hook takes one argument and must leave one result; if the call reports failure, no
          // result is read.
          if (!CallOverride("OnMouseScroll", 1, 1)) { return false; }
          // Any Lua value other than nil or false counts as true; the pop then restores the stack
          // height.
          bool retVal = LuaToBoolean(luaState, -1) != 0;
          LuaPop(luaState, 1);
          return retVal;
        }

        private bool KeyMove (string hubName) {
          return ProcessEvent ("OnKeyMove");
        }

        private bool KeyDown (int key) {
          return ProcessEvent ("OnKeyDown", key);
        }

        private bool Char (int key) {
          return ProcessEvent ("OnChar", key);
        }

        private void Run () {
          // A done element does no work, but a paused one still runs BaseRun before skipping the
          // script. The hook gets the parent's Time and ElapsedTime as two numbers and returns
          // nothing.
          if (isDone) { return; }
          BaseRun();
          if (hub.Paused()) { return; }
          LuaPushNumber      (luaState, parent.Time());
          LuaPushNumber      (luaState, parent.ElapsedTime());
          CallOverride("Run", 2, 0);
        }

        private void Render () {
          // Nothing is drawn once the element is done or while the hub is hidden.
          if (isDone || !hub.Visible()) { return; }
          CallOverride("Render", 0, 0);
        }

        private void Save (string name) {
          LuaPushString(luaState, name);
          CallOverride("OnSave", 1, 0);
        }

        private void Done () {
          // The flag is set first, so Run and Render stop from here on whatever BaseDone does.
          isDone = true;
          BaseDone();
        }
        private void Reset (bool active) {
          // Clearing isDone turns Run and Render back on; active chooses BaseReset, otherwise
          // BaseResetInactive.
          isDone = false;
          if (active) BaseReset();
          else BaseResetInactive();
        }

        public override bool OnIndex( string key ) {
          // Lowercase "done" returns the flag as a boolean, while "Done" returns the LuaDone
          // function. Unknown keys return false.
          int hash = key.GetHashCode();
          //Is a field
          if (hash == doneHash) {
            Lua.Return.Bool( luaState, isDone);
          } else if (hash == DoneHash) {
            Lua.Return.Function(luaState, LuaDone);
          } else if (hash == DrawRectHash) {
            Lua.Return.Function(luaState, LuaDrawRect);
          } else if (hash == DrawLineHash) {
            Lua.Return.Function(luaState, LuaDrawLine);
          } else if (hash == DrawTriHash) {
            Lua.Return.Function(luaState, LuaDrawTri);
          } else if (hash == DrawCircleHash) {
            Lua.Return.Function(luaState, LuaDrawCircle);
          } else if (hash == ResetHash) {
            Lua.Return.Function(luaState, LuaReset);
          } else if (hash == ResetInactiveHash) {
            Lua.Return.Function(luaState, LuaResetInactive);
          } else if (hash == RestartHash) {
            Lua.Return.Function(luaState, LuaRestart);
          } else { return false; }
          return true;
        }
     
       
        //Separate Lua Definitions
        [MonoPInvokeCallback( typeof( LuaCallback ) )]
        private static int LuaDone (IntPtr luaState) {
          Override self = Lua.Param.GetUD (luaState, "ND.OverrideAR", 1) as Override;
          // A second Done call does nothing, so BaseDone runs only once until the next reset.
          if (self.isDone) return 0;
          self.Done();
          return 0;
        }

        [MonoPInvokeCallback( typeof( LuaCallback ) )]
        private static int LuaReset (IntPtr luaState) {
          Override self = Lua.Param.GetUD (luaState, "ND.OverrideAR", 1) as Override;
          self.Reset( true );
          return 0;
        }
        [MonoPInvokeCallback( typeof( LuaCallback ) )]
        private static int LuaResetInactive (IntPtr luaState) {
          Override self = Lua.Param.GetUD (luaState, "ND.OverrideAR", 1) as Override;
          self.Reset( false );
          return 0;
        }
        [MonoPInvokeCallback( typeof( LuaCallback ) )]
        private static int LuaRestart (IntPtr luaState) {
          Override self = Lua.Param.GetUD (luaState, "ND.OverrideAR", 1) as Override;
          // The element is activated before Reset(true) runs.
          self.SetActive( true );
          self.Reset( true );
          return 0;
        }

        [MonoPInvokeCallback( typeof( LuaCallback ) )]
        private static int LuaDrawRect (IntPtr luaState) {
          Override self = Lua.Param.GetUD (luaState, "ND.OverrideAR", 1) as Override;
          
          NancyRect rect = Lua.RectHelper.Pull (luaState, 2);
          NancyColor color = Lua.ColorHelper.Pull (luaState, 3);
          // Argument 2 is a rect and argument 3 a colour. Alpha is scaled from 0–255 to a fraction
          // and multiplied by the hub alpha; for example a = 204 with hub alpha 0.5 gives 0.8 ×
          // 0.5 = 0.4. r, g and b pass through unchanged.
          color = new NancyColor (color.a/255f * self.hub.Alpha(), color.r, color.g, color.b);
          // RenderRectangle's last argument is true unless the app is in fourByThree mode.
          if(!Globals.APP.fourByThree)
          {
            ExternalInterface.RenderRectangle (rect, self.hub.Transform(), color, true);
          }
          else
          {
            ExternalInterface.RenderRectangle (rect, self.hub.Transform(), color, false);
          }
          return 0;
        }

        [MonoPInvokeCallback( typeof( LuaCallback ) )]
        private static int LuaDrawTri (IntPtr luaState) {
          // Like LuaDrawCircle and LuaDrawLine, this takes the instance from argument 1 and
          // returns no values.
          Override self = Lua.Param.GetUD (luaState, "ND.OverrideAR", 1) as Override;
          return 0;
        }

        [MonoPInvokeCallback( typeof( LuaCallback ) )]
        private static int LuaDrawCircle (IntPtr luaState) {
          Override self = Lua.Param.GetUD (luaState, "ND.OverrideAR", 1) as Override;
          return 0;
        }

        [MonoPInvokeCallback( typeof( LuaCallback ) )]
        private static int LuaDrawLine (IntPtr luaState) {
          Override self = Lua.Param.GetUD (luaState, "ND.OverrideAR", 1) as Override;
          return 0;
        }


      }
    }
  }
}
