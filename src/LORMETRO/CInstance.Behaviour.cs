/*
 * Runs one scene's Lua script and owns the ARs that script creates. ForStream_Create builds the
 * instance under a parent hub. ForStream_Load then opens its own Lua state, registers it in the
 * static disambiguator map, publishes the instance as the global AR, and runs the standard files
 * followed by the scene file. The static Lua callbacks reached through AR create ARs of each kind,
 * and whenever the hub runs, Run copies the summary AR's desired frame into the instance and calls
 * hub.DistributeRun. ForStream_Unload expects ForStream_Load to have run, since it closes the Lua
 * state and releases the helper that Load creates.
 */
using System.Collections.Generic;
using LuaNativeFunction = KeraLua.LuaNativeFunction;
using KeraLua;

namespace LORMETRO {
  public partial class Lever {
    public partial class CScene {
      public partial class CInstance : Lua.ISerializeToLua {
        /// <summary>
        /// Must already be in its AcroToUpper form (asserted in ForStream_Create); it names the hub
        /// node, the Lua state, the ref helper and the script file that is loaded.
        /// </summary>
        string name;
        /// <summary>
        /// The current scene frame; it is set at creation and then replaced in Run whenever the
        /// summary AR asks for a different frame.
        /// </summary>
        int frame;
        CScene.CStream stream;
        Event.CHub hub;
        CAR.Summary summary;
        FrequencyTimer timer;
        /// <summary>
        /// The last value Run read from Event.CManager.ElapsedTime(), which ElapsedTime() returns.
        /// </summary>
        double lastElapsedTime;
        LuaState luaState;
        Lua.RefHelper refHelper;
        /// <summary>
        /// ARs created by the script; Summary takes its AR from the last entry right after
        /// creation, and ForStream_Unload calls OnDie and ManualDestructor on every entry.
        /// </summary>
        List<CAR.BaseI> ars = new List<CAR.BaseI>();
        /// <summary>
        /// AcroToUpper forms of names already passed to Include, so each file is loaded at most
        /// once per instance.
        /// </summary>
        Dictionary<string, bool> includes = new Dictionary<string, bool>();

        public CInstance() {
          hub = null;
          summary = null;
          stream = null;
          frame = 0;
          luaState = null;
          // Time() reads its elapsed time from this timer, which Run advances.
          timer = new FrequencyTimer(15.0, FrequencyTimer.INF_MAX_FRAME);
          lastElapsedTime = 0;
          refHelper = null;
        }

        /// <summary>
        /// Shared by all instances and maps each open Lua state to the instance that owns it, so
        /// code holding only a state pointer can find that instance through Disambiguate.
        /// </summary>
        static Dictionary<System.IntPtr, CInstance> disambiguator
          = new Dictionary<System.IntPtr, CInstance>();

        #region public

        public CScene.CStream GetStream() {
          return stream;
        }

        public string Name() {
          return name;
        }

        public int Frame() {
          return frame;
        }

        public double Time() {
          return timer.GetElapsedTime();
        }

        public double ElapsedTime() {
          return lastElapsedTime;
        }

        /// <summary>
        /// Only the creation step: it makes the hub node and stores the name and frame, while the
        /// Lua state is made later by ForStream_Load; a name not in its AcroToUpper form trips the
        /// assert.
        /// </summary>
        public static CInstance ForStream_Create(Lever.CScene.CStream parent
            , Event.CHub parentHub, string name, int frame) {
          ErrHand.ASSERT(name == name.AcroToUpper());

          CInstance ret = new CInstance();
          ret.hub = parentHub.CreateNode(name, 0.0);
          ErrHand.ASSERT(ret.hub.LocalName() == name);
          // Hooks Run into this hub's run callback.
          ret.hub.SetRun(ret.Run);
          ret.stream = parent;
          ret.name = name;
          ret.frame = frame;
          return ret;
        }

        public void ForStream_Load() {
          string err = string.Empty;

          refHelper = new Lua.RefHelper(name);
          luaState = Lua.State.Create(name);
          // Registration comes before any script runs, so the state can be mapped back to this
          // instance while scripts execute; ForStream_Unload removes it again.
          Match(luaState, this);

          // Automatic collection stays stopped for the state's whole life, so collection happens
          // only when LuaGC is called.
          KeraLua.Lua.LuaGC(luaState, (int)GCOptions.LUA_GCSTOP, 0);
          ExposeSelf();

          // On any failure below, the method logs and returns with the state still open and
          // registered and summary still null, so ForStream_Unload is still needed to release it.
          if (!Lua.State.AddStandardFiles(luaState, ref err, string.Empty)) {
            Systems.Lever.Log.Error("Scene::Instance::LoadScript",
                err);
            return;
          }
          if (!Lua.State.AddFile(name, luaState, ref err, string.Empty)) {
            Systems.Lever.Log.Error("Scene::Instance::LoadScript",
                err);
            return;
          }
          // Runs the loaded chunk with no arguments and no results; during this call the script's
          // calls on AR create the ARs and set summary.
          if (!Lua.Call.Function(luaState, 0, 0, ref err)) {
            Systems.Lever.Log.Error("Scene::Instance::LoadScript",
                "Failed initial run-through of script " + name + " " + err);
            KeraLua.Lua.LuaSetTop(luaState, 0); // necessary to prevent removal
                                                // of ARs when the instance was
                                                // created externally
            return;
          }

          // Without a summary the error is logged but the instance stays loaded, and Run then
          // skips frame syncing.
          if (summary == null)
            Systems.Lever.Log.Error("Scene::Instance::LoadScript",
                "No summary AR specified");
          else {
            // Pushes the creation frame into the summary, then hands the summary's environment to
            // the scene manager under the stream's name.
            summary.SetFrame(frame);
            Systems.Lever.Scene.Manager.ForInstance
              .NewEnv(this.stream.Name(), summary.Env());
          }
        }

        /// <summary>
        /// Leaves the stack as it found it: the userdata is pushed, the ND.AR metatable sits on top
        /// while it is filled, lua_setmetatable pops the table, and lua_setglobal pops the userdata
        /// into the global AR.
        /// </summary>
        void ExposeSelf() {
          Lua.Param.PushUD(luaState, this);
          
          // Functions are added only when the ND.AR metatable still needs setting up; in either
          // case the code below relies on that metatable being on top of the stack.
          if (Lua.Metatable.NeedsInit(luaState, "ND.AR")) {
            // __index goes to Lua.Metatable.OnIndex, and the named entries are the AR functions
            // scripts call with AR as the first argument, which is why Summary reads the instance
            // from argument 1.
            Lua.Table.SetFunction(luaState, "__index"
                , Lua.Metatable.OnIndex, -1);

            Lua.Table.SetFunction(luaState, "Hotspot", Hotspot, -1);
            Lua.Table.SetFunction(luaState, "Summary", Summary, -1);
            Lua.Table.SetFunction(luaState, "Overlay", Overlay, -1);
            Lua.Table.SetFunction(luaState, "Movie", Movie, -1);
            Lua.Table.SetFunction(luaState, "Sound", Sound, -1);
            Lua.Table.SetFunction(luaState, "Xsheet", Xsheet, -1);
            Lua.Table.SetFunction(luaState, "Override", Override, -1);
            Lua.Table.SetFunction(luaState, "Particle", Particle, -1);
            Lua.Table.SetFunction(luaState, "Physics", Physics, -1);
            Lua.Table.SetFunction(luaState, "AnimOverlay", AnimOverlay, -1);
            Lua.Table.SetFunction(luaState, "Transformer", Transformer, -1);
            Lua.Table.SetFunction(luaState, "Timer", Timer, -1);
            Lua.Table.SetFunction(luaState, "Text", Text, -1);
            Lua.Table.SetFunction(luaState, "Sink", Sink, -1);
            Lua.Table.SetFunction(luaState, "Button", Button, -1);
            Lua.Table.SetFunction(luaState, "EditBox", EditBox, -1);
            Lua.Table.SetFunction(luaState, "RadioButton", RadioButton, -1);
            Lua.Table.SetFunction(luaState, "CheckBox", CheckBox, -1);
            Lua.Table.SetFunction(luaState, "Slider", Slider, -1);

            Lua.Table.SetFunction(luaState, "GetActualField"
              , GetActualField, -1);
          }

          KeraLua.Lua.LuaSetMetatable(luaState, -2);
          KeraLua.Lua.LuaSetGlobal(luaState, "AR");
        }

        /// <summary>
        /// Every AR gets OnDie before any AR is destroyed; OnDie is skipped for all ARs once the
        /// game has crashed, but the destructors still run.
        /// </summary>
        public void ForStream_Unload() {
          foreach (CAR.BaseI ar in ars)
            if (!Systems.Lever.Game.IsCrashed())
              ar.OnDie();
          foreach (CAR.BaseI ar in ars)
            ar.ManualDestructor();
          ars = new List<CAR.BaseI>();
          // The state is unregistered and closed only after all ARs are destroyed, and then the
          // hub, the ref helper and the instance's userdata binding are released.
          Unmatch(luaState, this);
          KeraLua.Lua.LuaClose(luaState);
          luaState = null;
          hub.ManualDestructor();
          hub = null;
          refHelper.ManualDestructor();
          refHelper = null;
          Lua.Param.DestroyUD(this);
        }

        /// <summary>
        /// Called for an AR to attach its hub under this instance's hub node.
        /// </summary>
        public void ForAR_SetParent(Event.CHub arHub) {
          arHub.SetParent(hub);
        }

        #region lua
        /// <summary>
        /// Each creator below follows one pattern: ARCreator builds the AR with the given
        /// constructor, and returning 1 tells Lua to take the top stack value as the call's result.
        /// </summary>
        [MonoPInvokeCallback(typeof(LuaCallback))]
        static int Hotspot(System.IntPtr luaState) {
          ARCreator<Lever.CAR.Hotspot>.CreateAR(luaState,
              (state, localName, parent, parentHub) =>
              new Lever.CAR.Hotspot(state, localName, parent, parentHub)
          );
          return 1;
        }

        [MonoPInvokeCallback(typeof(LuaCallback))]
        static int Overlay(System.IntPtr luaState) {
          ARCreator<Lever.CAR.Overlay>.CreateAR(luaState,
              (state, localName, parent, parentHub) =>
              new Lever.CAR.Overlay(state, localName, parent, parentHub)
          );
          return 1;
        }

        [MonoPInvokeCallback(typeof(LuaCallback))]
        static int Movie(System.IntPtr luaState) {
          ARCreator<Lever.CAR.Movie>.CreateAR(luaState,
              (state, localName, parent, parentHub) =>
              new Lever.CAR.Movie(state, localName, parent, parentHub)
          );
          return 1;
        }

        [MonoPInvokeCallback(typeof(LuaCallback))]
        static int Sound(System.IntPtr luaState) {
          ARCreator<Lever.CAR.Sound>.CreateAR(luaState,
              (state, localName, parent, parentHub) =>
              new Lever.CAR.Sound(state, localName, parent, parentHub)
          );
          return 1;
        }

        [MonoPInvokeCallback(typeof(LuaCallback))]
        static int Xsheet(System.IntPtr luaState) {
          ARCreator<Lever.CAR.XSheet>.CreateAR(luaState,
              (state, localName, parent, parentHub) =>
              new Lever.CAR.XSheet(state, localName, parent, parentHub)
          );
          return 1;
        }

        [MonoPInvokeCallback(typeof(LuaCallback))]
        static int Override(System.IntPtr luaState) {
          ARCreator<Lever.CAR.Override>.CreateAR(luaState,
              (state, localName, parent, parentHub) =>
              new Lever.CAR.Override(state, localName, parent, parentHub)
          );
          return 1;
        }


        [MonoPInvokeCallback(typeof(LuaCallback))]
        static int Particle(System.IntPtr luaState) {
          ARCreator<Lever.CAR.Particle>.CreateAR(luaState,
              (state, localName, parent, parentHub) =>
              new Lever.CAR.Particle(state, localName, parent, parentHub)
          );
          return 1;
        }

        [MonoPInvokeCallback(typeof(LuaCallback))]
        static int Physics(System.IntPtr luaState) {
          ARCreator<Lever.CAR.Physics>.CreateAR(luaState,
              (state, localName, parent, parentHub) =>
              new Lever.CAR.Physics(state, localName, parent, parentHub)
          );
          return 1;
        }

        [MonoPInvokeCallback(typeof(LuaCallback))]
        static int AnimOverlay(System.IntPtr luaState) {
          ARCreator<Lever.CAR.AnimOverlay>.CreateAR(luaState,
              (state, localName, parent, parentHub) =>
              new Lever.CAR.AnimOverlay(state, localName, parent, parentHub)
          );
          return 1;
        }

        [MonoPInvokeCallback(typeof(LuaCallback))]
        static int Transformer(System.IntPtr luaState) {
          ARCreator<Lever.CAR.Transformer>.CreateAR(luaState,
              (state, localName, parent, parentHub) =>
              new Lever.CAR.Transformer(state, localName, parent, parentHub)
          );
          return 1;
        }

        [MonoPInvokeCallback(typeof(LuaCallback))]
        static int Timer(System.IntPtr luaState) {
          ARCreator<Lever.CAR.Timer>.CreateAR(luaState,
              (state, localName, parent, parentHub) =>
              new Lever.CAR.Timer(state, localName, parent, parentHub)
          );
          return 1;
        }

        [MonoPInvokeCallback(typeof(LuaCallback))]
        static int Text(System.IntPtr luaState) {
          ARCreator<Lever.CAR.Text>.CreateAR(luaState,
              (state, localName, parent, parentHub) =>
              new Lever.CAR.Text(state, localName, parent, parentHub)
          );
          return 1;
        }

        [MonoPInvokeCallback(typeof(LuaCallback))]
        static int Sink(System.IntPtr luaState) {
          ARCreator<Lever.CAR.Sink>.CreateAR(luaState,
              (state, localName, parent, parentHub) =>
              new Lever.CAR.Sink(state, localName, parent, parentHub)
          );
          return 1;
        }

        [MonoPInvokeCallback(typeof(LuaCallback))]
        static int Button(System.IntPtr luaState) {
          ARCreator<Lever.CAR.Button>.CreateAR(luaState,
              (state, localName, parent, parentHub) =>
              new Lever.CAR.Button(state, localName, parent, parentHub)
          );
          return 1;
        }

        [MonoPInvokeCallback(typeof(LuaCallback))]
        static int EditBox(System.IntPtr luaState) {
          ARCreator<Lever.CAR.EditBox>.CreateAR(luaState,
              (state, localName, parent, parentHub) =>
              new Lever.CAR.EditBox(state, localName, parent, parentHub)
          );
          return 1;
        }

        [MonoPInvokeCallback(typeof(LuaCallback))]
        static int RadioButton(System.IntPtr luaState) {
          ARCreator<Lever.CAR.RadioButton>.CreateAR(luaState,
              (state, localName, parent, parentHub) =>
              new Lever.CAR.RadioButton(state, localName, parent, parentHub)
          );
          return 1;
        }

        [MonoPInvokeCallback(typeof(LuaCallback))]
        static int CheckBox(System.IntPtr luaState) {
          ARCreator<Lever.CAR.CheckBox>.CreateAR(luaState,
              (state, localName, parent, parentHub) =>
              new Lever.CAR.CheckBox(state, localName, parent, parentHub)
          );
          return 1;
        }

        [MonoPInvokeCallback(typeof(LuaCallback))]
        static int Slider(System.IntPtr luaState) {
          ARCreator<Lever.CAR.Slider>.CreateAR(luaState,
              (state, localName, parent, parentHub) =>
              new Lever.CAR.Slider(state, localName, parent, parentHub)
          );
          return 1;
        }

        /// <summary>
        /// Works like the other creators, except that only one summary is allowed per instance; a
        /// second call raises a Lua error through luaL_error.
        /// </summary>
        [MonoPInvokeCallback(typeof(LuaCallback))]
        static int Summary(System.IntPtr luaState) {
          CInstance thisAR = Lua.Param.GetUD(luaState, "ND.AR"
              , 1)
              as CInstance;
          if (thisAR.summary != null)
            return KeraLua.Lua.LuaLError(luaState
                , "There can be only one summary AR per scene");

          ARCreator<Lever.CAR.Summary>.CreateAR(luaState,
              (state, localName, parent, parentHub) =>
              new Lever.CAR.Summary(state, localName, parent, parentHub)
          );
          // Relies on CreateAR having added the new AR as the last entry of ars.
          thisAR.summary = (thisAR.ars[thisAR.ars.Count - 1] as Lever.CAR
              .Summary);
          return 1;
        }

        /// <summary>
        /// Argument 1 is the instance (checked as ND.AR), argument 2 is any AR userdata (unchecked
        /// and used through BaseI), and argument 3 is the field name; Persist.Retrieve looks the
        /// field up by that AR's persist id, and the value it leaves on the stack is the single
        /// result.
        /// </summary>
        [MonoPInvokeCallback(typeof(LuaCallback))]
        static int GetActualField(System.IntPtr luaState) {
          CInstance thisAR = Lua.Param.GetUD(luaState, "ND.AR"
              , 1) as CInstance;
          CAR.BaseI proxyAR = Lua.Param.UncheckedGetUD(luaState, 2)
              as CAR.BaseI;
          string luaField = Lua.Param.GetString(luaState, 3);
          Lua.Persist.Retrieve(luaState
              , proxyAR.GetUniqueIDUsedForThePersistStuff()
              , luaField);
          return 1;
        }
        #endregion lua


        /// <summary>
        /// Turns collection on just long enough for a full cycle, then stops it again to keep the
        /// stopped state set in ForStream_Load.
        /// </summary>
        public void LuaGC() {
          KeraLua.Lua.LuaGC(luaState, (int)GCOptions.LUA_GCRESTART, 0);
          KeraLua.Lua.LuaGC(luaState, (int)GCOptions.LUA_GCCOLLECT, 0);
          KeraLua.Lua.LuaGC(luaState, (int)GCOptions.LUA_GCSTOP, 0);
        }
        #endregion public

        #region local
        /// <summary>
        /// The timer is updated even after a crash; only the frame sync and hub.DistributeRun are
        /// skipped.
        /// </summary>
        void Run() {
          lastElapsedTime = Event.CManager.ElapsedTime();

          timer.Update(lastElapsedTime);

          if (Systems.Lever.Game.IsCrashed())
            return;

          // update the summary
          if (summary != null && summary.DesiredFrame() != summary.Frame()) {
            frame = summary.DesiredFrame();
            summary.SetFrame(frame);
            stream.ForInstance_FrameChanged();
          }

          hub.DistributeRun();
        }

        /// <summary>
        /// Keys are AcroToUpper forms, so names that map to the same form load only once. The key
        /// is stored before the file runs, so a failing file is not retried, and an include of the
        /// same file from inside it returns at once.
        /// </summary>
        public void Include(string name) {
          string uppercase = name.AcroToUpper();
          if (includes.ContainsKey(uppercase)) return;
          includes[uppercase] = true;

          string err = string.Empty;
          if (!Lua.State.AddAndRunFile(name, luaState, ref err, string.Empty))
            Systems.Lever.Log.Error("Scene::Instance::Include", err);
        }

        /// <summary>
        /// Each Lua state may map to only one instance; a second Match on the same state trips the
        /// assert.
        /// </summary>
        void Match(LuaState luaState, CInstance scene) {
          ErrHand.ASSERT(!disambiguator.ContainsKey(luaState));
          disambiguator[luaState] = scene;
        }

        /// <summary>
        /// Unmatching a state that was never matched trips the assert rather than throwing.
        /// </summary>
        void Unmatch(LuaState luaState, CInstance scene) {
          if (disambiguator.ContainsKey(luaState))
            disambiguator.Remove(luaState);
          else
            ErrHand.ASSERT(false);
        }

        /// <summary>
        /// Returns the instance that owns luaState; when none is registered, the assert fires and
        /// null is returned.
        /// </summary>
        public static CInstance Disambiguate(LuaState luaState) {
          if (disambiguator.ContainsKey(luaState))
            return disambiguator[luaState];

          ErrHand.ASSERT(false);
          return null;
        }
        #endregion local
      }
    }
  }
}
