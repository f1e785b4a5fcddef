/*
 * Exposes a particle emitter element to Lua through index and new-index hooks that match keys by
 * string hash. LoadFromLua reads the creation table: ovl, frequency and life are required and
 * raise a Lua error when they are missing or the wrong type, and an optional perspective matrix
 * sets hasPerspectiveM. Reading frequency, timestep or count gives 0, reading ovl, life or
 * perspective raises an error, and each method name gives a static callback that expects the
 * instance as argument 1. Writing frequency is accepted silently, while writing any other listed
 * name raises an error. The hub runs only BaseRun each frame and draws through Render.
 */
using System;
using static KeraLua.Lua;
using static LORMETRO.Lua;
using System.Text;
using LuaState = KeraLua.LuaState;


namespace LORMETRO {
  public partial class Lever {
    public partial class CAR {
      public class Particle : CAR.Base {
        /// <summary>
        /// Set from the creation table's perspective field when it is present; hasPerspectiveM
        /// records whether that happened.
        /// </summary>
        private NancyTRS perspective;
        private NancyTRS unproject;
        private bool hasPerspectiveM;

        //Fields
        private int ovlHash         = "ovl".GetHashCode();
        /// <summary>
        /// These hashes of the Lua-visible field names are computed once per instance. They are
        /// compared only with key.GetHashCode() in the same process, so per-process string hash
        /// randomization does not affect matching.
        /// </summary>
        private int frequencyHash   = "frequency".GetHashCode();
        private int lifeHash        = "life".GetHashCode();
        private int perspectiveHash = "perspective".GetHashCode();
        private int timestepHash    = "timestep".GetHashCode();
        private int countHash       = "count".GetHashCode();

        //Functions
        private int FastForwardHash             = "FastForward".GetHashCode();
        /// <summary>
        /// Hashes of the method names that OnIndex maps to static callbacks.
        /// </summary>
        private int AddAngleHash                = "AddAngle".GetHashCode();
        private int AddColorHash                = "AddColor".GetHashCode();
        private int AddDragHash                 = "AddDrag".GetHashCode();
        private int AddFadeHash                 = "AddFade".GetHashCode();
        private int AddForceHash                = "AddForce".GetHashCode();
        private int AddPlaneCollisionHash       = "AddPlaneCollision".GetHashCode();
        private int AddPositionHash             = "AddPosition".GetHashCode();
        private int AddPositionPerspectiveHash  = "AddPositionPerspective".GetHashCode();
        private int AddRevolveHash              = "AddRevolve".GetHashCode();
        private int AddScaleHash                = "AddScale".GetHashCode();
        private int AddScriptHash               = "AddScript".GetHashCode();
        private int AddSourcesHash              = "AddSources".GetHashCode();
        private int AddTurbulenceHash           = "AddTurbulence".GetHashCode();
        private int AddVelocityHash             = "AddVelocity".GetHashCode();
        private int AddPathHash                 = "AddPath".GetHashCode();
        
        

        public Particle (
              LuaState luaState
          ,   string localName
          ,   LORMETRO.Lever.CScene.CInstance parent
          ,   LORMETRO.Event.CHub parentHub
        )
            : base( "ND.ParticleAR", luaState, localName, parent, parentHub ) {

          // Starts false; only LoadFromLua sets it, and only when a perspective field is found.
          hasPerspectiveM = false;
          ErrHand.ASSERT( false );
          // Run is wired straight to BaseRun, so each frame does only the base work. Rendering
          // goes through Render, which returns early while the hub is hidden.
          hub.SetRun( BaseRun );
          hub.SetRender( Render );
        }

        public override void LoadFromLua () {
          // The read-only timestep and count and every method name go into cantLoadFields before
          // BaseLoad is called, so the list is complete whenever BaseLoad reads it. ovl,
          // frequency, life and perspective are not listed; they are read below.
          cantLoadFields.Add( "timestep" );
          cantLoadFields.Add( "count" );
          cantLoadFields.Add( "FastForward" );
          cantLoadFields.Add( "AddAngle" );
          cantLoadFields.Add( "AddColor" );
          cantLoadFields.Add( "AddDrag" );
          cantLoadFields.Add( "AddFade" );
          cantLoadFields.Add( "AddForce" );
          cantLoadFields.Add( "AddPlaneCollision" );
          cantLoadFields.Add( "AddPosition" );
          cantLoadFields.Add( "AddPositionPerspective" );
          cantLoadFields.Add( "AddRevolve" );
          cantLoadFields.Add( "AddScale" );
          cantLoadFields.Add( "AddScript" );
          cantLoadFields.Add( "AddSources" );
          cantLoadFields.Add( "AddTurbulence" );
          cantLoadFields.Add( "AddVelocity" );
          cantLoadFields.Add( "AddPath" );
          BaseLoad();
          //OVL
          string ovlName = string.Empty;
          // GetString returns false when the field is absent or not a string, and that raises a
          // Lua error naming the field; frequency and life below follow the same pattern with
          // numbers.
          if (!Table.GetString( luaState, "ovl", ref ovlName )) {
            LuaLError( luaState, "Particle AR requires field 'ovl' to be a string" );
          }
          //FREQUENCY
          double frequency = 0;
          if (!Table.GetDouble( luaState, "frequency", ref frequency )) {
            LuaLError( luaState, "Particle AR requires field 'frequency' to be a number" );
          }
          //LIFE
          double life = 0;
          if (!Table.GetDouble( luaState, "life", ref life )) {
            LuaLError( luaState, "Particle AR requires field 'life' to be a number" ); 
          }
          //PERSPECTIVE
          if (Table.HasField( luaState, "perspective", true, -1 )) {
            hasPerspectiveM = true;
            perspective = Lua.MatrixHelper.Pull( luaState, -1 );
            LuaPop( luaState, 1 ); //PERSPECTIVE
          }
        }
        public override bool OnIndex( string key ) {
          // Each path that does not raise an error returns true, including keys that match no
          // branch. frequency, timestep and count read as the number 0.
          int hash = key.GetHashCode();
          //Is a field
          if (hash == frequencyHash) {
            Return.Double( luaState, 0 );
            ErrHand.ASSERT( false );
          } else if (hash == timestepHash) {
            Return.Double( luaState, 0 );
            ErrHand.ASSERT( false );
          } else if (hash == countHash) {
            Return.Double( luaState, 0 );
            ErrHand.ASSERT( false );
          //Is a function
          } else if (hash == FastForwardHash) {
            // Each method key pushes its static callback; Lua then calls it with the particle as
            // argument 1, as the callbacks below expect.
            Return.Function( luaState, LuaFastForward );
          } else if (hash == AddAngleHash) {
            Return.Function( luaState, LuaAddAngle );
          } else if (hash == AddColorHash) {
            Return.Function( luaState, LuaAddColor );
          } else if (hash == AddDragHash) {
            Return.Function( luaState, LuaAddDrag );
          } else if (hash == AddFadeHash) {
            Return.Function( luaState, LuaAddFade );
          } else if (hash == AddForceHash) {
            Return.Function( luaState, LuaAddForce );
          } else if (hash == AddPlaneCollisionHash) {
            Return.Function( luaState, LuaAddPlaneCollision );
          } else if (hash == AddPositionHash) {
            Return.Function( luaState, LuaAddPosition );
          } else if (hash == AddPositionPerspectiveHash) {
            Return.Function( luaState, LuaAddPositionPerspective );
          } else if (hash == AddRevolveHash) {
            Return.Function( luaState, LuaAddRevolve );
          } else if (hash == AddScaleHash) {
            Return.Function( luaState, LuaAddScale );
          } else if (hash == AddScriptHash) {
            Return.Function( luaState, LuaAddScript );
          } else if (hash == AddSourcesHash) {
            Return.Function( luaState, LuaAddSources );
          } else if (hash == AddTurbulenceHash) {
            Return.Function( luaState, LuaAddTurbulence );
          } else if (hash == AddVelocityHash) {
            Return.Function( luaState, LuaAddVelocity );
          } else if (hash == AddPathHash) {
            Return.Function( luaState, LuaAddPath );
          } else if (hash == ovlHash) {
            // ovl, life and perspective are only used at load time; reading any of them raises a
            // Lua error.
            LuaLError( luaState, "Cannot get field 'ovl' of a particle AR" );
          } else if (hash == lifeHash) {
            LuaLError( luaState, "Cannot get field 'life' of a particle AR" );
          } else if (hash == perspectiveHash) {
            LuaLError( luaState, "Cannot get field 'perspective' of a particle AR" );
          }
          return true;
        }

        public override bool OnNewIndex( string key ) {
          // frequency has an empty branch, so assigning it succeeds without storing anything. Each
          // other listed name raises an error, and unlisted names fall through to return true.
          int hash = key.GetHashCode();
          //Is a field
          if (hash == frequencyHash) {
          } else if (hash == ovlHash) {
            LuaLError( luaState, "Cannot set field 'ovl' of a particle AR" );
          } else if (hash == lifeHash) {
            LuaLError( luaState, "Cannot set field 'life' of a particle AR" );
          } else if (hash == perspectiveHash) {
            LuaLError( luaState, "Cannot set field 'perspective' of a particle AR" );
          } else if (hash == timestepHash) {
            LuaLError( luaState, "Cannot set field 'timestep' of a particle AR" );
          } else if (hash == countHash) {
            LuaLError( luaState, "Cannot set field 'count' of a particle AR" );
          //Is a function
          } else if (hash == FastForwardHash) {
            LuaLError( luaState, "Cannot set field 'FastForward' of a particle AR" );
          } else if (hash == AddAngleHash) {
            LuaLError( luaState, "Cannot set field 'AddAngle' of a particle AR" );
          } else if (hash == AddColorHash) {
            LuaLError( luaState, "Cannot set field 'AddColor' of a particle AR" );
          } else if (hash == AddDragHash) {
            LuaLError( luaState, "Cannot set field 'AddDrag' of a particle AR" );
          } else if (hash == AddFadeHash) {
            LuaLError( luaState, "Cannot set field 'AddFade' of a particle AR" );
          } else if (hash == AddForceHash) {
            LuaLError( luaState, "Cannot set field 'AddForce' of a particle AR" );
          } else if (hash == AddPlaneCollisionHash) {
            LuaLError( luaState, "Cannot set field 'AddPlaneCollision' of a particle AR" );
          } else if (hash == AddPositionHash) {
            LuaLError( luaState, "Cannot set field 'AddPosition' of a particle AR" );
          } else if (hash == AddPositionPerspectiveHash) {
            LuaLError( luaState, "Cannot set field 'AddPositionPerspective' of a particle AR" );
          } else if (hash == AddRevolveHash) {
            LuaLError( luaState, "Cannot set field 'AddRevolve' of a particle AR" );
          } else if (hash == AddScaleHash) {
            LuaLError( luaState, "Cannot set field 'AddScale' of a particle AR" );
          } else if (hash == AddScriptHash) {
            LuaLError( luaState, "Cannot set field 'AddScript' of a particle AR" );
          } else if (hash == AddSourcesHash) {
            LuaLError( luaState, "Cannot set field 'AddSources' of a particle AR" );
          } else if (hash == AddTurbulenceHash) {
            LuaLError( luaState, "Cannot set field 'AddTurbulence' of a particle AR" );
          } else if (hash == AddVelocityHash) {
            LuaLError( luaState, "Cannot set field 'AddVelocity' of a particle AR" );
          } else if (hash == AddPathHash) {
            LuaLError( luaState, "Cannot set field 'AddPath' of a particle AR" );
          }
          return true;
        }
        //Separate Lua Definitions
        [MonoPInvokeCallback( typeof( LuaCallback ) )]
        private static int LuaFastForward (IntPtr luaState) {
          // Argument 1 must be the particle userdata and argument 2 a number; LuaLCheckNumber
          // raises a Lua error if it is not. No values are returned to Lua.
          Particle self = Lua.Param.GetUD (luaState, "ND.ParticleAR", 1) as Particle;
          double dt = LuaLCheckNumber(luaState, 2);
          return 0;
        }

        [MonoPInvokeCallback( typeof( LuaCallback ) )]
        private static int LuaAddAngle (IntPtr luaState) {
          // This and every other Add* callback calls ErrHand.ASSERT and returns no values to Lua.
          ErrHand.ASSERT(false);
          return 0;
        }

        [MonoPInvokeCallback( typeof( LuaCallback ) )]
        private static int LuaAddColor (IntPtr luaState) {
          ErrHand.ASSERT(false);
          return 0;
        }
        
        [MonoPInvokeCallback( typeof( LuaCallback ) )]
        private static int LuaAddDrag (IntPtr luaState) {
          ErrHand.ASSERT(false);
          return 0;
        }

        [MonoPInvokeCallback( typeof( LuaCallback ) )]
        private static int LuaAddFade (IntPtr luaState) {
          ErrHand.ASSERT(false);
          return 0;
        }

        [MonoPInvokeCallback( typeof( LuaCallback ) )]
        private static int LuaAddForce (IntPtr luaState) {
          ErrHand.ASSERT(false);
          return 0;
        }
        [MonoPInvokeCallback( typeof( LuaCallback ) )]
        private static int LuaAddPath (IntPtr luaState) {
          ErrHand.ASSERT(false);
          return 0;
        }

        [MonoPInvokeCallback( typeof( LuaCallback ) )]
        private static int LuaAddPlaneCollision (IntPtr luaState) {
          ErrHand.ASSERT(false);
          return 0;
        }

        [MonoPInvokeCallback( typeof( LuaCallback ) )]
        private static int LuaAddPosition (IntPtr luaState) {
          ErrHand.ASSERT(false);
          return 0;
        }
        
        [MonoPInvokeCallback( typeof( LuaCallback ) )]
        private static int LuaAddPositionPerspective (IntPtr luaState) {
          ErrHand.ASSERT(false);
          return 0;
        }

        [MonoPInvokeCallback( typeof( LuaCallback ) )]
        private static int LuaAddRevolve (IntPtr luaState) {
          ErrHand.ASSERT(false);
          return 0;
        }

        [MonoPInvokeCallback( typeof( LuaCallback ) )]
        private static int LuaAddScale (IntPtr luaState) {
          ErrHand.ASSERT(false);
          return 0;
        }

        [MonoPInvokeCallback( typeof( LuaCallback ) )]
        private static int LuaAddScript (IntPtr luaState) {
          ErrHand.ASSERT(false);
          return 0;
        }

        [MonoPInvokeCallback( typeof( LuaCallback ) )]
        private static int LuaAddSources (IntPtr luaState) {
          ErrHand.ASSERT(false);
          return 0;
        }
        
        [MonoPInvokeCallback( typeof( LuaCallback ) )]
        private static int LuaAddTurbulence (IntPtr luaState) {
          ErrHand.ASSERT(false);
          return 0;
        }

        [MonoPInvokeCallback( typeof( LuaCallback ) )]
        private static int LuaAddVelocity (IntPtr luaState) {
          ErrHand.ASSERT(false);
          return 0;
        }



        private void Render () {
          // A hidden hub returns before reaching the ErrHand.ASSERT call.
          if(!hub.Visible()) { return; }
          ErrHand.ASSERT( false );
        }
      }
    }
  }
}
