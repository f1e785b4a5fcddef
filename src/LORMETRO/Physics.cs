/*
 * Drives a Lua-scripted fixed-step simulation element. On each unpaused frame, Run feeds the
 * manager's elapsed time into a FrequencyTimer and calls the script's OnStep hook once for each
 * timer frame that passed, passing the fixed step length. The step rate starts at 60 per second
 * and is set from a timeStep period in seconds, either at load or later through the timeStep
 * field. iterationCount is a plain integer that can be set and read the same way. LoadFromLua
 * requires bounds and also reads gravity and inactiveSleep, and FastForward lets a script advance
 * the steps by an explicit time.
 */
using System;
using static KeraLua.Lua;
using static LORMETRO.Lua;
using LuaState = KeraLua.LuaState;


namespace LORMETRO {
  public partial class Lever {
    public partial class CAR {
      public class Physics : CAR.Base {

        /// <summary>
        /// Defaults to 10; the creation table and writes to iterationCount overwrite it.
        /// </summary>
        private int iterationCount;
        /// <summary>
        /// Holds the step rate and the frame counter; InternalRun compares the frame count before
        /// and after Update to know how many steps to run.
        /// </summary>
        private FrequencyTimer freqTimer;

        //Fields
        //Functions
        private int CreateBodyHash    = "CreateBody".GetHashCode();
        private int DestroyBodyHash   = "DestroyBody".GetHashCode();
        private int CreateJointHash   = "CreateJoint".GetHashCode();
        private int DestroyJointHash  = "DestroyJoint".GetHashCode();
        private int FastForwardHash   = "FastForward".GetHashCode();
        private int timeStepHash       = "timeStep".GetHashCode();
        private int iterationCountHash= "iterationCount".GetHashCode();
        private int boundsHash        = "bounds".GetHashCode();
        private int gravityHash       = "gravity".GetHashCode();
        private int inactiveSleepHash = "inactiveSleep".GetHashCode();

        public Physics (
              LuaState luaState
          ,   string localName
          ,   LORMETRO.Lever.CScene.CInstance parent
          ,   LORMETRO.Event.CHub parentHub
        )
            : base( "ND.PhysicsAR", luaState, localName, parent, parentHub ) {
          //INIT
          freqTimer = new FrequencyTimer( 60, FrequencyTimer.INF_MAX_FRAME );
          iterationCount = 10;
          // Only Run is registered with the hub; this element installs no render handler.
          hub.SetRun( Run );
        }

        public override void LoadFromLua () {
          // Method names are listed before BaseLoad so the list is complete when BaseLoad reads
          // it.
          cantLoadFields.Add("CreateBody"); cantLoadFields.Add("DestroyBody");
          cantLoadFields.Add("CreateJoint"); cantLoadFields.Add("DestroyJoint");
          cantLoadFields.Add("FastForward");
          BaseLoad();
          //BOUNDS
          NancyVector bounds = new NancyVector(0,0,0,0);
          // bounds is required: a missing field raises a Lua error. When present, the vector is
          // read from the stack top and popped.
          if (Lua.Table.HasField( luaState, "bounds", true, -1 )) {
            bounds = Lua.VectorHelper.Pull( luaState, -1 ); 
            LuaPop( luaState, 1 ); //BOUNDS
          } else {
            LuaLError( luaState, "Physics AR must be created with a 'bounds' parameter" );
          }
          //GRAVITY
          NancyVector g = new NancyVector(0f,0f,0f,0f );
          // gravity is optional and stays at zero when absent.
          if (Lua.Table.HasField( luaState, "gravity", true, -1 )) {
            g = Lua.VectorHelper.Pull( luaState, -1 ); 
            LuaPop( luaState, 1 ); //GRAVITY
          }
          //HIBERNATION
          bool inactiveSleep = true;
          // inactiveSleep stays true unless the table sets it.
          Table.GetBool( luaState, "inactiveSleep", ref inactiveSleep, -1 );
          //TIMESTEP
          double timeStep = 0;
          // timeStep is a period turned into a rate: 0.02 gives 1 / 0.02 = 50 steps per second.
          // Without the field the rate stays at 60.
          if (Table.GetDouble( luaState, "timeStep", ref timeStep, -1 )) {
            freqTimer.SetFps(  1f / timeStep );
          }
          //ITERATION COUNT
          Table.GetInt(luaState, "iterationCount", ref iterationCount, -1);
        }
      
        /// <summary>
        /// timeStep reads back as the inverse of the current rate, so 60 per second gives about
        /// 0.0167. Unknown keys return false.
        /// </summary>
        public override bool OnIndex( string key ) {
          int hash = key.GetHashCode();
          if (hash == CreateBodyHash) {
            Return.Function( luaState, LuaCreateBody );
          } else if (hash == DestroyBodyHash) {
            Return.Function( luaState, LuaDestroyBody );
          } else if (hash == CreateJointHash) {
            Return.Function( luaState, LuaCreateJoint );
          } else if (hash == DestroyJointHash) {
            Return.Function( luaState, LuaDestroyJoint );
          } else if (hash == FastForwardHash) {
            Return.Function( luaState, LuaFastForward );
          } else if (hash == timeStepHash) {
            Return.Double( luaState, 1/freqTimer.GetFps() );
          } else if (hash == iterationCountHash) {
            Return.Int( luaState, iterationCount ); 
          } else if (hash == boundsHash) {
            LuaLError( luaState, "Physics AR does not allow read access to field 'bounds'" );
          } else if (hash == gravityHash) {
            LuaLError( luaState, "Physics AR does not allow read access to field 'gravity'" );
          } else if (hash == inactiveSleepHash) {
            LuaLError( luaState, "Physics AR does not allow read access to field 'inactiveSleep'" );
          } else { return false; }
          return true;
        }

        public override bool OnNewIndex( string key ) {
          int hash = key.GetHashCode();
          if (hash == timeStepHash) {
            // The value must be a number, or LuaLCheckNumber raises an error. It is stored as a
            // rate: 0.01 becomes 100 steps per second.
            freqTimer.SetFps( 1 / LuaLCheckNumber( luaState, -1) );
          } else if (hash == iterationCountHash) {
            // LuaToInteger gives 0 for a value Lua cannot convert to an integer.
            iterationCount = LuaToInteger(luaState, -1);
          } else if (hash == CreateBodyHash) {
            LuaLError( luaState, "Physics AR does not allow write access to field 'CreateBody'" );
          } else if (hash == DestroyBodyHash) {
            LuaLError( luaState, "Physics AR does not allow write access to field 'DestroyBody'" );
          } else if (hash == CreateJointHash) {
            LuaLError( luaState, "Physics AR does not allow write access to field 'CreateJoint'" );
          } else if (hash == DestroyJointHash) {
            LuaLError( luaState, "Physics AR does not allow write access to field 'DestroyJoint'" );
          } else if (hash == FastForwardHash) {
            LuaLError( luaState, "Physics AR does not allow write access to field 'FastForward'" );
          } else if (hash == boundsHash) {
            LuaLError( luaState, "Physics AR does not allow write access to field 'bounds'" );
          } else if (hash == gravityHash) {
            LuaLError( luaState, "Physics AR does not allow write access to field 'gravity'" );
          } else if (hash == inactiveSleepHash) {
            LuaLError( luaState, "Physics AR does not allow write access to field 'inactiveSleep'" );
          } else { return false; }
          return true;
        }

        private void Run () {
          // BaseRun runs on every frame; only the stepping is skipped while the hub is paused.
          BaseRun();
          //DO SOME MATHS!
          if (!hub.Paused()) {
            InternalRun( Event.CManager.ElapsedTime());
          }
        }

        private void InternalRun (double elapsedTime) {
          // The loop runs from the frame count before Update, so each frame that Update adds gives
          // one OnStep call. For example, if Update moves the count from 3 to 6 at 60 per second,
          // OnStep runs three times with dt = 1/60.
          int lastFrame = freqTimer.GetFrame();
          freqTimer.Update( elapsedTime );
          float dt = (float)(1.0/freqTimer.GetFps());
          for (; lastFrame < freqTimer.GetFrame(); ++lastFrame ) {
            LuaPushNumber( luaState, dt );
            CallOverride("OnStep", 1, 0);
          }
        }

        //Separate Lua Definitions
        [MonoPInvokeCallback( typeof( LuaCallback ) )]
        private static int LuaFastForward (IntPtr luaState) {
          // Steps by the time given in argument 2 without checking hub.Paused, so a script can
          // advance the simulation while the hub is paused.
          Physics self = Lua.Param.GetUD (luaState, "ND.PhysicsAR", 1) as Physics;
          double dt = LuaLCheckNumber(luaState, 2);
          self.InternalRun( dt );
          return 0;
        }

        [MonoPInvokeCallback( typeof( LuaCallback ) )]
        private static int LuaCreateBody (IntPtr luaState) {
          // Like the other body and joint callbacks, this calls ErrHand.ASSERT and returns no
          // values.
          ErrHand.ASSERT(false);
          return 0;
        }

        [MonoPInvokeCallback( typeof( LuaCallback ) )]
        private static int LuaCreateJoint (IntPtr luaState) {
          ErrHand.ASSERT(false);
          return 0;
        }

        [MonoPInvokeCallback( typeof( LuaCallback ) )]
        private static int LuaDestroyBody (IntPtr luaState) {
          ErrHand.ASSERT(false);
          return 0;
        }
        
        [MonoPInvokeCallback( typeof( LuaCallback ) )]
        private static int LuaDestroyJoint (IntPtr luaState) {
          ErrHand.ASSERT(false);
          return 0;
        }
      }
    }
  }
}
