/*
 * Routes hub frame and input events to Lua override functions for an override actor. The
 * constructor registers its handlers with the hub, and each shown handler calls CallOverride with
 * an event name. Input handlers run only while the actor isn't done and the hub is enabled, and
 * they turn the Lua function's result into the boolean the hub receives. LoadFromLua marks the
 * runtime and function names as not loadable, and OnNewIndex rejects any assignment to them.
 */
using System;
using KeraLua;
using LORMETRO;

namespace LORMETRO
{
    public partial class Lever
    {
        public partial class CAR
        {
            public partial class Override : Base
            {
                /// <summary>
                /// Once set, all shown handlers return early: input ones with false, ExitRequest
                /// and NewFrame without calling Lua.
                /// </summary>
                private bool isDone;

                /// <summary>
                /// "done" and "Done" are separate keys and get separate hashes, because string
                /// hashing is case-sensitive.
                /// </summary>
                private int doneHash = "done".GetHashCode();
                private int DoneHash = "Done".GetHashCode();
                private int DrawRectHash = "DrawRect".GetHashCode();
                private int DrawLineHash = "DrawLine".GetHashCode();
                private int DrawTriHash = "DrawTri".GetHashCode();
                private int DrawCircleHash = "DrawCircle".GetHashCode();
                private int ResetHash = "Reset".GetHashCode();
                private int ResetInactiveHash = "ResetInactive".GetHashCode();
                private int RestartHash = "Restart".GetHashCode();

                public Override(LuaState luaState, string localName, Lever.CScene.CInstance parent, Event.CHub parentHub)
                    : base("ND.OverrideAR", luaState, localName, parent, parentHub)
                {
                    isDone = false;

                    // Event handlers
                    hub.SetExitRequest(new Event.CHub.ExitRequestDel(ExitRequest));
                    hub.SetNewFrame(new Event.CHub.NewFrameDel(NewFrame));
                    hub.SetMouseMove(new Event.CHub.MouseMoveDel(MouseMove));
                    hub.SetChangeCursor(new Event.CHub.ChangeCursorDel(ChangeCursor));
                    hub.SetLeftDown(new Event.CHub.LeftDownDel(LeftDown));
                    hub.SetLeftUp(new Event.CHub.LeftUpDel(LeftUp));
                    hub.SetRightDown(new Event.CHub.RightDownDel(RightDown));
                    hub.SetRightUp(new Event.CHub.RightUpDel(RightUp));
                    hub.SetMouseScroll(new Event.CHub.MouseScrollDel(MouseScroll));
                    hub.SetKeyMove(new Event.CHub.KeyMoveDel(KeyMove));
                    hub.SetKeyDown(new Event.CHub.KeyDownDel(KeyDown));
                    hub.SetChar(new Event.CHub.CharDel(Char));
                    hub.SetRun(new Event.CHub.RunDel(Run));
                    hub.SetRender(new Event.CHub.RenderDel(Render));
                    hub.SetSave(new Event.CHub.SaveDel(Save));
                }

                private static int circleVertCount = 20;

                public override void LoadFromLua()
                {
                    cantLoadFields.Add("done");
                    cantLoadFields.Add("Done");
                    cantLoadFields.Add("DrawRect");
                    cantLoadFields.Add("DrawLine");
                    cantLoadFields.Add("DrawTri");
                    cantLoadFields.Add("DrawCircle");
                    cantLoadFields.Add("Reset");
                    cantLoadFields.Add("ResetInactive");
                    cantLoadFields.Add("Restart");

                    BaseLoad();
                }

                /// <summary>
                /// Every key handled here raises a Lua error; any other key returns false so the
                /// caller can handle it.
                /// </summary>
                public override bool OnNewIndex(string key)
                {
                    int hash = key.GetHashCode();
                    if (hash == doneHash) { KeraLua.Lua.LuaLError(luaState, "Cannot set field 'done' of an override AR"); }
                    else if (hash == DoneHash) { KeraLua.Lua.LuaLError(luaState, "Cannot set field 'Done' of an override AR"); }
                    else if (hash == DrawRectHash) { KeraLua.Lua.LuaLError(luaState, "Cannot set field 'DrawRect' of an override AR"); }
                    else if (hash == DrawLineHash) { KeraLua.Lua.LuaLError(luaState, "Cannot set field 'DrawLine' of an override AR"); }
                    else if (hash == DrawTriHash) { KeraLua.Lua.LuaLError(luaState, "Cannot set field 'DrawTri' of an override AR"); }
                    else if (hash == DrawCircleHash) { KeraLua.Lua.LuaLError(luaState, "Cannot set field 'DrawCircle' of an override AR"); }
                    else if (hash == ResetHash) { KeraLua.Lua.LuaLError(luaState, "Cannot set field 'Reset' of an override AR"); }
                    else if (hash == ResetInactiveHash) { KeraLua.Lua.LuaLError(luaState, "Cannot set field 'ResetInactive' of an override AR"); }
                    else if (hash == RestartHash) { KeraLua.Lua.LuaLError(luaState, "Cannot set field 'Restart' of an override AR"); }
                    else return false;

                    return true;
                }

                // If not done, and the hub is enabled, process input
                bool CanProcessInputEvent()
                {
                    return !isDone && hub.Enabled();
                }

                void ExitRequest()
                {
                    // Exit requests check only isDone, not whether the hub is enabled or paused.
                    if (isDone) return;

                    CallOverride("OnExitRequest");
                }

                void NewFrame()
                {
                    // Frame ticks skip a paused hub, unlike input events, which check Enabled
                    // instead.
                    if (isDone || hub.Paused()) return;

                    CallOverride("OnNewFrame");
                }

                /// <summary>
                /// Calls the override with no arguments and one result. A false from CallOverride
                /// is returned as not consumed, without touching the stack. Otherwise the result is
                /// read with Lua truthiness, so nil and false give false and any other value gives
                /// true, and then it is popped.
                /// </summary>
                bool ProcessEvent(string eventName)
                {
                    if (!CanProcessInputEvent()) return false;

                    if (!CallOverride(eventName, 0, 1)) return false;

                    // Return the return from the function
                    bool consume = (KeraLua.Lua.LuaToBoolean(luaState, -1) != 0);
                    KeraLua.Lua.LuaPop(luaState, 1);
                    return consume;
                }

                bool ProcessEvent(string eventName, int key)
                {
                    if (!CanProcessInputEvent()) return false;

                    // The key is pushed before the call and becomes the override's single
                    // argument, which is why CallOverride gets 1 as its argument count.
                    Lua.KeyHelper.Push(luaState, key);

                    if (!CallOverride(eventName, /* push onto stack */ 1, 1)) return false;

                    // Return the return from the function
                    bool consume = (KeraLua.Lua.LuaToBoolean(luaState, -1) != 0);
                    KeraLua.Lua.LuaPop(luaState, 1);
                    return consume;
                }

                bool MouseMove(ref string hubName)
                {
                    return ProcessEvent("OnMouseMove");
                }

                /// <summary>
                /// A string result replaces the cursor through the ref parameter and returns true.
                /// Lua also reports numbers as strings here, so they are converted too. Any other
                /// result is popped, leaves the cursor as it was, and returns false.
                /// </summary>
                bool ChangeCursor(ref string hubName, ref string cursor)
                {
                    if (!CanProcessInputEvent()) return false;

                    if (!CallOverride("ChangeCursor", 0, 1)) return false;

                    if (KeraLua.Lua.LuaIsString(luaState, -1) != 0)
                    {
                        string newCursor = Lua.Param.GetString(luaState, -1);
                        KeraLua.Lua.LuaPop(luaState, 1);

                        cursor = newCursor;
                        return true;
                    }
                    else
                    {
                        KeraLua.Lua.LuaPop(luaState, 1);

                        return false;
                    }
                }

                bool LeftDown(ref string hubName)
                {
                    return ProcessEvent("OnLeftDown");
                }

                bool LeftUp(ref string hubName)
                {
                    return ProcessEvent("OnLeftUp");
                }

                bool RightDown(ref string hubName)
                {
                    return ProcessEvent("OnRightDown");
                }

                bool RightUp(ref string hubName)
                {
                    return ProcessEvent("OnRightUp");
                }
            }
        }
    }
}
