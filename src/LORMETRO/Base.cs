using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using KeraLua;

namespace LORMETRO
{
    public partial class Lever
    {
        public partial class CAR
        {
            /// <summary>
            /// Common part of every AR: its own leaf hub under the scene's hub, the Lua userdata with
            /// the type's metatable, a per-AR store of the fields the script gave or set, the script
            /// overrides kept in that store, active state, done/reset, and the transform stages.
            /// </summary>
            public abstract class Base : BaseI
            {
                /// <summary>
                /// The AR's own hub. Containers re-parent other ARs' hubs under it.
                /// </summary>
                public Event.CHub hub;

                protected LuaState luaState;
                protected Lever.CScene.CInstance parent;

                /// <summary>
                /// Names that BaseLoad must not copy from the creation table; each AR adds its
                /// computed fields and functions before it calls BaseLoad.
                /// </summary>
                protected List<string> cantLoadFields = new List<string>();

                /// <summary>
                /// The metatable name, e.g. "ND.Overlay"; Lua.Param.GetUD checks against it.
                /// </summary>
                private string typeName;

                /// <summary>
                /// Light userdata key of this AR's table in the registry (Lua.Persist). Allocated so
                /// that it is unique while the AR lives.
                /// </summary>
                private IntPtr persistID;

                private bool active;
                private bool hasRun;
                private bool enslaved;

                #region Transform stages
                private bool sinLerp;
                private RotationStage rotation;
                private TranslationStage translation;
                private AlphaStage alpha;
                private ScaleStage scale;
                private List<TransformStage> stages = new List<TransformStage>();
                #endregion

                private int activeHash = "active".GetHashCode();
                private int sinLerpHash = "sinLerp".GetHashCode();
                private int BlendHash = "Blend".GetHashCode();

                // Messages
                private int ENABLEHash = "ENABLE".GetHashCode();
                private int DISABLEHash = "DISABLE".GetHashCode();
                private int SHOWHash = "SHOW".GetHashCode();
                private int HIDEHash = "HIDE".GetHashCode();
                private int PLAYHash = "PLAY".GetHashCode();
                private int PAUSEHash = "PAUSE".GetHashCode();

                #region Constructor + Destructor
                public Base(string typeName, LuaState luaState, string localName, Lever.CScene.CInstance parent, Event.CHub parentHub)
                {
                    this.typeName = typeName;
                    this.luaState = luaState;
                    this.parent = parent;

                    // A leaf: an AR that holds other ARs registers the defaults itself. An empty
                    // local name gets a counter name from the hub.
                    hub = parentHub.CreateLeaf(localName, 0.0);
                    // Messages get the common handling unless the AR sets its own receiver.
                    hub.SetReceive(BaseReceive);

                    persistID = Marshal.AllocHGlobal(1);

                    active = true;
                    hasRun = false;
                    enslaved = false;

                    sinLerp = false;
                    rotation = new RotationStage("rotation", this);
                    translation = new TranslationStage("translation", this);
                    alpha = new AlphaStage("alpha", this);
                    scale = new ScaleStage("scale", this);
                    stages.Add(rotation);
                    stages.Add(translation);
                    stages.Add(alpha);
                    stages.Add(scale);
                }

                /// <summary>
                /// Drops the stored fields, the hub and the userdata. ARs that still need their hub
                /// in teardown use it before calling this.
                /// </summary>
                public virtual void ManualDestructor()
                {
                    Lua.Persist.Clear(luaState, persistID);
                    Marshal.FreeHGlobal(persistID);
                    persistID = IntPtr.Zero;

                    hub.ManualDestructor();
                    hub = null;

                    Lua.Param.DestroyUD(this);
                }
                #endregion

                #region BaseI
                public abstract void LoadFromLua();

                /// <summary>
                /// Leaves the AR's userdata on the stack, with the metatable of its type.
                /// </summary>
                public void PushSelf()
                {
                    Lua.Param.PushUD(luaState, this);

                    // The metatable is shared by name within the state, so it is filled only on its
                    // first creation.
                    if (Lua.Metatable.NeedsInit(luaState, typeName))
                    {
                        Lua.Table.SetFunction(luaState, "__index", LuaIndex, -1);
                        Lua.Table.SetFunction(luaState, "__newindex", LuaNewIndex, -1);
                    }
                    KeraLua.Lua.LuaSetMetatable(luaState, -2);
                }

                /// <summary>
                /// Called for every AR of a scene before any is destroyed.
                /// </summary>
                public virtual void OnDie()
                {
                    CallOverride("OnDie");
                }

                public virtual IntPtr GetUniqueIDUsedForThePersistStuff()
                {
                    return persistID;
                }
                #endregion

                #region Lua Index
                /// <summary>
                /// Keys the AR serves itself; false hands the key on to the base fields and then to
                /// the stored fields.
                /// </summary>
                public virtual bool OnIndex(string key)
                {
                    return false;
                }

                /// <summary>
                /// The assigned value is at 3 (and -1); false hands the key on.
                /// </summary>
                public virtual bool OnNewIndex(string key)
                {
                    return false;
                }

                private bool BaseIndex(string key)
                {
                    int hash = key.GetHashCode();
                    if (hash == activeHash)
                    {
                        Lua.Return.Bool(luaState, active);
                    }
                    else if (hash == sinLerpHash)
                    {
                        Lua.Return.Bool(luaState, sinLerp);
                    }
                    else if (hash == BlendHash)
                    {
                        Lua.Return.Function(luaState, LuaBlend);
                    }
                    else
                    {
                        TransformStage stage = FindStage(key);
                        if (stage == null)
                        {
                            return false;
                        }
                        stage.Get(luaState);
                    }
                    return true;
                }

                private bool BaseNewIndex(string key)
                {
                    int hash = key.GetHashCode();
                    if (hash == activeHash)
                    {
                        SetActive(Lua.Param.GetBool(luaState, 3));
                    }
                    else if (hash == sinLerpHash)
                    {
                        sinLerp = Lua.Param.GetBool(luaState, 3);
                    }
                    else if (hash == BlendHash)
                    {
                        KeraLua.Lua.LuaLError(luaState, "Cannot set field 'Blend' of an AR");
                    }
                    else
                    {
                        TransformStage stage = FindStage(key);
                        if (stage == null)
                        {
                            return false;
                        }
                        // Setting a stage jumps to the value and ends its blend.
                        stage.Set(luaState, 3);
                        ApplyTransform();
                    }
                    return true;
                }

                [MonoPInvokeCallback(typeof(LuaCallback))]
                private static int LuaIndex(IntPtr luaState)
                {
                    // Only userdata carrying an AR metatable reaches here.
                    Base ar = Lua.Param.UncheckedGetUD(luaState, 1) as Base;
                    string key = Lua.Param.GetString(luaState, 2);

                    if (ar.OnIndex(key) || ar.BaseIndex(key))
                    {
                        return 1;
                    }
                    // Anything else is what the script gave or set, overrides included; nil when
                    // absent.
                    Lua.Persist.Retrieve(luaState, ar.persistID, key);
                    return 1;
                }

                [MonoPInvokeCallback(typeof(LuaCallback))]
                private static int LuaNewIndex(IntPtr luaState)
                {
                    Base ar = Lua.Param.UncheckedGetUD(luaState, 1) as Base;
                    string key = Lua.Param.GetString(luaState, 2);

                    if (ar.OnNewIndex(key) || ar.BaseNewIndex(key))
                    {
                        return 0;
                    }
                    // The value on top is kept under the key, so a later CallOverride or read
                    // finds it.
                    Lua.Persist.Store(luaState, ar.persistID, key);
                    return 0;
                }

                /// <summary>
                /// self:Blend(stage, target, seconds) moves "rotation", "translation", "alpha" or
                /// "scale" to the target over the time; OnBlendDone(stage) follows.
                /// </summary>
                [MonoPInvokeCallback(typeof(LuaCallback))]
                private static int LuaBlend(IntPtr luaState)
                {
                    Base ar = Lua.Param.UncheckedGetUD(luaState, 1) as Base;
                    string stageName = Lua.Param.GetString(luaState, 2);
                    TransformStage stage = ar.FindStage(stageName);
                    if (stage == null)
                    {
                        return KeraLua.Lua.LuaLError(luaState, "AR has no transform stage '" + stageName + "'");
                    }
                    double seconds = KeraLua.Lua.LuaLCheckNumber(luaState, 4);
                    stage.StartBlend(seconds, luaState, 3);
                    return 0;
                }
                #endregion

                #region Load
                /// <summary>
                /// Copies the creation table (at -1) into this AR's store, less cantLoadFields, and
                /// reads the common fields: active, sinLerp and the transform stages.
                /// </summary>
                protected void BaseLoad()
                {
                    Lua.Table.Iter iter = new Lua.Table.Iter(luaState, -1, false);
                    while (!iter.IsDone())
                    {
                        // Key at -2, value at -1. The key is only read as a string when it is one,
                        // since converting it in place would upset the traversal.
                        if (KeraLua.Lua.LuaType(luaState, -2) != (int)KeraLua.LuaType.String
                            || !cantLoadFields.Contains(KeraLua.Lua.LuaToString(luaState, -2)))
                        {
                            KeraLua.Lua.LuaPushValue(luaState, -2);
                            KeraLua.Lua.LuaPushValue(luaState, -2);
                            Lua.Persist.Store(luaState, persistID);
                        }
                        iter.Iterate();
                    }

                    bool isActive = true;
                    if (Lua.Table.GetBool(luaState, "active", ref isActive, -1))
                    {
                        SetActive(isActive);
                    }
                    Lua.Table.GetBool(luaState, "sinLerp", ref sinLerp, -1);

                    bool moved = false;
                    foreach (TransformStage stage in stages)
                    {
                        if (Lua.Table.HasField(luaState, stage.name, true, -1))
                        {
                            stage.Set(luaState, -1);
                            KeraLua.Lua.LuaPop(luaState, 1);
                            moved = true;
                        }
                    }
                    if (moved)
                    {
                        ApplyTransform();
                    }
                }

                /// <summary>
                /// Drops a field from the store, for values the AR keeps itself.
                /// </summary>
                protected void ClearField(string name)
                {
                    KeraLua.Lua.LuaPushNil(luaState);
                    Lua.Persist.Store(luaState, persistID, name);
                }
                #endregion

                #region Run
                /// <summary>
                /// Per-frame base work: RunOnce on the first unpaused run (again after a reset), and
                /// the transform blends.
                /// </summary>
                protected void BaseRun()
                {
                    if (hub.Paused())
                    {
                        return;
                    }

                    if (!hasRun)
                    {
                        hasRun = true;
                        RunOnce();
                    }

                    double elapsedTime = Event.CManager.ElapsedTime();
                    bool moved = false;
                    foreach (TransformStage stage in stages)
                    {
                        if (stage.UpdateTime(elapsedTime))
                        {
                            moved = true;
                        }
                    }
                    if (moved)
                    {
                        ApplyTransform();
                    }
                }

                public virtual void RunOnce()
                {
                }

                public bool HasRun()
                {
                    return hasRun;
                }

                /// <summary>
                /// Calls the script function stored under name with self and the nargs values
                /// already pushed; nresults are left on success. The arguments are popped and false
                /// returned when there is no such function or the call fails.
                /// </summary>
                protected bool CallOverride(string name, int nargs = 0, int nresults = 0)
                {
                    Lua.Persist.Retrieve(luaState, persistID, name);
                    if (!KeraLua.Lua.LuaIsFunction(luaState, -1))
                    {
                        KeraLua.Lua.LuaPop(luaState, 1 + nargs);
                        return false;
                    }

                    // function, self, args...
                    KeraLua.Lua.LuaInsert(luaState, -(nargs + 1));
                    PushSelf();
                    KeraLua.Lua.LuaInsert(luaState, -(nargs + 1));

                    string err = string.Empty;
                    if (!Lua.Call.Function(luaState, nargs + 1, nresults, ref err))
                    {
                        KeraLua.Lua.LuaPop(luaState, 1);
                        Systems.Lever.Log.Error("AR::CallOverride", "In " + typeName + " " + name + ": " + err);
                        return false;
                    }
                    return true;
                }
                #endregion

                #region Messages
                /// <summary>
                /// Common actions, matched without regard to case; ARs with their own receiver pass
                /// every action on to here.
                /// </summary>
                protected void BaseReceive(string sender, string action, LuaState msgState)
                {
                    int hash = action.AcroToUpper().GetHashCode();
                    if (hash == ENABLEHash) { hub.SetEnabled(true); }
                    else if (hash == DISABLEHash) { hub.SetEnabled(false); }
                    else if (hash == SHOWHash) { hub.SetVisible(true); }
                    else if (hash == HIDEHash) { hub.SetVisible(false); }
                    else if (hash == PLAYHash) { hub.SetPaused(false); }
                    else if (hash == PAUSEHash) { hub.SetPaused(true); }
                }
                #endregion

                #region Done + Reset
                /// <summary>
                /// A done AR goes inactive, so it neither runs nor takes input again until Restart;
                /// the script's OnDone may restart it at once.
                /// </summary>
                protected void BaseDone()
                {
                    SetActive(false);
                    CallOverride("OnDone");
                }

                /// <summary>
                /// Leaves the active state as it is; RunOnce runs again on the next run.
                /// </summary>
                protected void BaseReset()
                {
                    hasRun = false;
                }

                protected void BaseResetInactive()
                {
                    SetActive(false);
                    hasRun = false;
                }

                /// <summary>
                /// Inactive is hidden, disabled and paused.
                /// </summary>
                public void SetActive(bool arg)
                {
                    active = arg;
                    hub.SetVisible(arg);
                    hub.SetEnabled(arg);
                    hub.SetPaused(!arg);
                }
                #endregion

                #region Hierarchy
                public void SetMouseZ(double z)
                {
                    hub.SetMouseZ(z);
                }

                /// <summary>
                /// Marks the AR as a part of another AR, which owns its hub from now on.
                /// </summary>
                public void Enslave()
                {
                    enslaved = true;
                }

                public void SetParentHub(Event.CHub newParent)
                {
                    hub.SetParent(newParent);
                }

                /// <summary>
                /// Puts the hub back directly under the scene's hub (Scene:Attach). A part of
                /// another AR stays where its owner put it.
                /// </summary>
                public void ResetParentHub()
                {
                    if (enslaved)
                    {
                        Systems.Lever.Log.Warn("AR::ResetParentHub", hub.Name() + " belongs to another AR");
                        return;
                    }
                    parent.ForAR_SetParent(hub);
                }
                #endregion

                #region ForTransformStage
                private TransformStage FindStage(string name)
                {
                    foreach (TransformStage stage in stages)
                    {
                        if (stage.name == name)
                        {
                            return stage;
                        }
                    }
                    return null;
                }

                /// <summary>
                /// Scale first, then rotation, then translation.
                /// </summary>
                private void ApplyTransform()
                {
                    hub.SetTransform(scale.transform * rotation.transform * translation.transform);
                }

                public bool ForTransformStage_SinLerp()
                {
                    return sinLerp;
                }

                public void ForTransformStage_DoneCallback(string name)
                {
                    KeraLua.Lua.LuaPushString(luaState, name);
                    CallOverride("OnBlendDone", 1);
                }

                public float ForTransformStage_GetAlpha()
                {
                    return hub.LocalAlpha();
                }

                public void ForTransformStage_SetAlpha(float arg)
                {
                    hub.SetAlpha(arg);
                }
                #endregion
            }
        }
    }
}
