/*
 * Drives a Lua-scripted overlay that animates by stepping through frames laid side by side in one
 * graphic. LoadFromLua reads the creation table, creates a graphics piece for each frame origin,
 * and sets the frame timer's range, rate and play count. Run then advances the timer on each
 * unpaused run. When the timer finishes, Run either pauses on the last frame or marks the AR done.
 * Render draws the current frame's piece into the onScreen rect with the hub's alpha and
 * transform, scripts read and write fields through OnIndex and OnNewIndex, and Reset,
 * ResetInactive and Restart start the animation over.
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
            /// <summary>
            /// An overlay that steps through frames laid side by side in its graphics: frame n is
            /// 'source' moved right by n source widths. The frame timer works as a movie's does.
            /// </summary>
            public class AnimOverlay : Base
            {
                /// <summary>
                /// Graphics file from the 'ovl' field, which OnIndex returns for 'ovl'; the ovl
                /// field below holds the created handle instead.
                /// </summary>
                string filename;

                string tree; // argument to ExternalInterface.CreateGraphics to specify overlay setup

                /// <summary>
                /// Source of frame 0.
                /// </summary>
                NancyRect src;
                NancyRect dest;

                /// <summary>
                /// Kept opaque both on load and on assignment from Lua; white when the script gives
                /// none.
                /// </summary>
                NancyColor modColor = NancyColor.WhiteOpaque;

                bool isUI;

                /// <summary>
                /// Handle from the last CreateGraphics call, null before load and after teardown;
                /// pieces are told apart by this handle together with each frame's source origin.
                /// </summary>
                string ovl;

                int frames = 1;

                /// <summary>
                /// Starts at 15 fps, which LoadFromLua keeps as the default when the script gives
                /// no 'fps'; its range and play count are replaced there.
                /// </summary>
                private AdvancedTimer timer = new AdvancedTimer(15d, 0, AdvancedTimer.INF_MAX_FRAME, 1,
                                                                AdvancedTimer.INF_PLAYS);
                private bool pauseOnLastFrame = false;
                /// <summary>
                /// Set once by Done and cleared only by Reset; while it is true, Run does nothing.
                /// </summary>
                private bool isDone = false;

                /// <summary>
                /// Hashes of the field names, compared in OnIndex and OnNewIndex against the hash
                /// of each key instead of the strings themselves.
                /// </summary>
                private int sourceHash = "source".GetHashCode();
                private int onScreenHash = "onScreen".GetHashCode();
                private int ovlHash = "ovl".GetHashCode();
                private int treeHash = "tree".GetHashCode();
                private int modColorHash = "modColor".GetHashCode();
                private int frameHash = "frame".GetHashCode();
                private int framesHash = "frames".GetHashCode();
                private int fpsHash = "fps".GetHashCode();
                private int pauseOnLastFrameHash = "pauseOnLastFrame".GetHashCode();
                private int doneHash = "done".GetHashCode();
                private int ResetHash = "Reset".GetHashCode();
                private int ResetInactiveHash = "ResetInactive".GetHashCode();
                private int RestartHash = "Restart".GetHashCode();

                /// <summary>
                /// The base registers the metatable name "ND.AnimOvlAR", the same name the Lua
                /// callbacks check their self argument against. Run and Render are hooked to the
                /// hub, and messages keep the base handling.
                /// </summary>
                public AnimOverlay(LuaState luaState, string localName, Lever.CScene.CInstance parent, Event.CHub parentHub)
                    : base("ND.AnimOvlAR", luaState, localName, parent, parentHub)
                {
                    ovl = null;

                    src = new NancyRect();
                    dest = new NancyRect();

                    // Event handlers
                    hub.SetRun(new Event.CHub.RunDel(this.Run));
                    hub.SetRender(new Event.CHub.RenderDel(this.Render));
                }

                public override void ManualDestructor()
                {
                    base.ManualDestructor();

                    // Nothing was created if load never ran or frames was 0, and ovl is then still
                    // null.
                    if (ovl != null)
                    {
                        // One piece was created for each frame origin.
                        for (int i = 0; i < frames; i++)
                        {
                            NancyRect frameSrc = FrameSrc(i);
                            ExternalInterface.RemoveGraphics(ovl, frameSrc.left, frameSrc.top);
                        }
                        ovl = null;
                    }
                    timer = null;
                }

                // Event delegates
                public override void LoadFromLua()
                {
                    // Computed fields and functions that BaseLoad must not copy into the store.
                    // 'source', 'onScreen' and the other fields OnIndex serves are still copied,
                    // but they are never read back from the store, because OnIndex answers them
                    // first.
                    cantLoadFields.Add("frame");
                    cantLoadFields.Add("done");
                    cantLoadFields.Add("Reset");
                    cantLoadFields.Add("ResetInactive");
                    cantLoadFields.Add("Restart");

                    // Must come after the names above are added, or they would be copied too.
                    BaseLoad();

                    // 'source', 'onScreen' and 'ovl' are required, as for an overlay.
                    if (!Lua.Table.GetRect(luaState, "source", ref src, -1)) { KeraLua.Lua.LuaLError(luaState, "AnimOverlay ARs must have a 'source' field"); }
                    if (!Lua.Table.GetRect(luaState, "onScreen", ref dest, -1)) { KeraLua.Lua.LuaLError(luaState, "AnimOverlay ARs must have an 'onScreen' field"); }

                    if (!Lua.Table.GetString(luaState, "ovl", ref filename, -1)) { KeraLua.Lua.LuaLError(luaState, "AnimOverlay ARs must have an 'ovl' field"); }

                    isUI = false;
                    Lua.Table.GetBool(luaState, "UIMode", ref isUI, -1);

                    Lua.Table.GetString(luaState, "tree", ref tree, -1);

                    Lua.Table.GetInt(luaState, "frames", ref frames, -1);

                    double fps = timer.GetFps();
                    Lua.Table.GetDouble(luaState, "fps", ref fps, -1);
                    Lua.Table.GetBool(luaState, "pauseOnLastFrame", ref pauseOnLastFrame, -1);

                    // Work out loop value: unlike a movie, an animation loops unless told otherwise.
                    int loop = AdvancedTimer.INF_PLAYS;
                    // Pushes the raw 'loop' value, and the pop below puts the table back at -1 for
                    // the reads that follow. true or absent gives unlimited plays, false gives a
                    // single play, a number gives that many plays (2.9 becomes 2), and any other
                    // type raises a Lua error.
                    KeraLua.Lua.LuaGetField(luaState, -1, "loop");
                    if (KeraLua.Lua.LuaIsBoolean(luaState, -1))
                    {
                        loop = (KeraLua.Lua.LuaToBoolean(luaState, -1) != 0) ? AdvancedTimer.INF_PLAYS : 1;
                    }
                    else if (KeraLua.Lua.LuaIsNumber(luaState, -1))
                    {
                        loop = (int)KeraLua.Lua.LuaToNumber(luaState, -1);
                    }
                    else if (!KeraLua.Lua.LuaIsNoneOrNil(luaState, -1))
                    {
                        KeraLua.Lua.LuaLError(luaState, "'loop' must be either a boolean or a number");
                    }
                    KeraLua.Lua.LuaPop(luaState, 1);

                    // Create an overlay instance for every frame
                    for (int i = 0; i < frames; i++)
                    {
                        // Each call returns a handle, and only the last one is kept in ovl. With
                        // frames 0 nothing is created and ovl stays null, so Render draws nothing.
                        NancyRect frameSrc = FrameSrc(i);
                        ovl = ExternalInterface.CreateGraphics(filename, tree, frameSrc.left, frameSrc.top);
                    }

                    Lua.Table.GetColor(luaState, "modColor", ref modColor, -1);
                    // Fading comes from hub.Alpha() at render time.
                    modColor = NancyColor.MakeOpaque(modColor);

                    // Frames 0 through frames - 1, e.g. 0 to 7 for 8 frames, stepping by 1 and
                    // played loop times; the rate is applied after the range.
                    timer.Reset(0, frames - 1, 1, loop);
                    timer.SetFps(fps);
                }

                public override bool OnNewIndex(string key)
                {
                    // Only onScreen, modColor, frame, fps and pauseOnLastFrame are writable. The
                    // other served names raise a Lua error, and any other key returns false, so
                    // the base fields and then the store take it.
                    int hash = key.GetHashCode();
                    if (hash == onScreenHash)
                    {
                        dest = Lua.RectHelper.Pull(luaState, 3);
                    }
                    else if (hash == modColorHash)
                    {
                        modColor = NancyColor.MakeOpaque(Lua.ColorHelper.Pull(luaState, 3));
                    }
                    else if (hash == frameHash)
                    {
                        // Jumps the timer to that frame; the value must be an integer.
                        timer.SetFrame(KeraLua.Lua.LuaLCheckInteger(luaState, 3));
                    }
                    else if (hash == fpsHash)
                    {
                        timer.SetFps(KeraLua.Lua.LuaLCheckNumber(luaState, 3));
                    }
                    else if (hash == pauseOnLastFrameHash)
                    {
                        // Only decides what happens the next time the timer finishes; a hub that
                        // is already paused stays paused.
                        pauseOnLastFrame = Lua.Param.GetBool(luaState, 3);
                    }
                    else if (hash == sourceHash) { KeraLua.Lua.LuaLError(luaState, "Cannot set field 'source' of an AnimOverlay AR"); }
                    else if (hash == ovlHash) { KeraLua.Lua.LuaLError(luaState, "Cannot set field 'ovl' of an AnimOverlay AR"); }
                    else if (hash == treeHash) { KeraLua.Lua.LuaLError(luaState, "Cannot set field 'tree' of an AnimOverlay AR"); }
                    else if (hash == framesHash) { KeraLua.Lua.LuaLError(luaState, "Cannot set field 'frames' of an AnimOverlay AR"); }
                    else if (hash == doneHash) { KeraLua.Lua.LuaLError(luaState, "Cannot set field 'done' of an AnimOverlay AR"); }
                    else if (hash == ResetHash) { KeraLua.Lua.LuaLError(luaState, "Cannot set field 'Reset' of an AnimOverlay AR"); }
                    else if (hash == ResetInactiveHash) { KeraLua.Lua.LuaLError(luaState, "Cannot set field 'ResetInactive' of an AnimOverlay AR"); }
                    else if (hash == RestartHash) { KeraLua.Lua.LuaLError(luaState, "Cannot set field 'Restart' of an AnimOverlay AR"); }
                    else return false;

                    return true;
                }

                public override bool OnIndex(string key)
                {
                    // Keys served here shadow any value of the same name in the store. Reset,
                    // ResetInactive and Restart come back as functions that expect the AR as their
                    // first argument, so scripts call them as anim:Reset().
                    int hash = key.GetHashCode();
                    if (hash == onScreenHash)
                    {
                        Lua.RectHelper.Push(luaState, dest);
                    }
                    else if (hash == sourceHash)
                    {
                        Lua.RectHelper.Push(luaState, src);
                    }
                    else if (hash == ovlHash)
                    {
                        Lua.Return.String(luaState, filename);
                    }
                    else if (hash == treeHash)
                    {
                        Lua.Return.String(luaState, tree);
                    }
                    else if (hash == modColorHash)
                    {
                        Lua.ColorHelper.Push(luaState, modColor);
                    }
                    else if (hash == frameHash)
                    {
                        Lua.Return.Int(luaState, timer.GetFrame());
                    }
                    else if (hash == framesHash)
                    {
                        Lua.Return.Int(luaState, frames);
                    }
                    else if (hash == fpsHash)
                    {
                        Lua.Return.Double(luaState, timer.GetFps());
                    }
                    else if (hash == pauseOnLastFrameHash)
                    {
                        Lua.Return.Bool(luaState, pauseOnLastFrame);
                    }
                    else if (hash == doneHash)
                    {
                        Lua.Return.Bool(luaState, isDone);
                    }
                    else if (hash == ResetHash)
                    {
                        Lua.Return.Function(luaState, LuaReset);
                    }
                    else if (hash == ResetInactiveHash)
                    {
                        Lua.Return.Function(luaState, LuaResetInactive);
                    }
                    else if (hash == RestartHash)
                    {
                        Lua.Return.Function(luaState, LuaRestart);
                    }
                    else return false;

                    return true;
                }

                /// <summary>
                /// Only left and right move: e.g. a 32-wide src at left 10 puts frame 2 at left 74,
                /// right 106.
                /// </summary>
                private NancyRect FrameSrc(int frame)
                {
                    int offset = frame * NancyRect.Width(src);
                    return new NancyRect(src.left + offset, src.top, src.right + offset, src.bottom);
                }

                private void Run()
                {
                    // A done AR skips everything, base blends included, until Reset clears isDone.
                    if (isDone) return;

                    // BaseRun checks the pause itself, so a paused AR neither runs RunOnce nor
                    // blends.
                    BaseRun();

                    if (hub.Paused()) return;

                    timer.Update(Event.CManager.ElapsedTime());

                    if (timer.GetDone())
                    {
                        // With pauseOnLastFrame the last frame stays up and the AR is never done.
                        if (pauseOnLastFrame)
                        {
                            // Pausing the hub stops Run at the check above, so the timer stays
                            // where it ended until a PLAY message or another unpause. OnPause
                            // receives only self.
                            hub.SetPaused(true);
                            CallOverride("OnPause", 0, 0);
                        }
                        else
                        {
                            this.Done();
                        }
                    }
                }

                private void Render()
                {
                    // Render to the overlay at alpha

                    if (hub.Visible() && ovl != null)
                    {
                        // Draws the piece at the current frame's origin into dest, coloured by the
                        // hub's alpha combined with modColor.
                        NancyRect frameSrc = FrameSrc(timer.GetFrame());
                        ExternalInterface.RenderGraphics(ovl, NancyColor.Combine(hub.Alpha(), modColor), hub.Transform(),
                                                         (float)hub.MouseZ(), frameSrc.left, frameSrc.top, dest,
                                                         false, isUI);
                    }
                }

                /// <summary>
                /// The assert requires a Reset between two Dones. isDone is set before BaseDone, so
                /// a script OnDone that restarts the AR clears it again rather than being
                /// overwritten.
                /// </summary>
                private void Done()
                {
                    ErrHand.ASSERT(!isDone);

                    isDone = true;

                    BaseDone();
                }

                /// <summary>
                /// Clears done and resets the timer before the base reset, so a reset AR can finish
                /// again.
                /// </summary>
                private void Reset(bool active)
                {
                    isDone = false;
                    timer.Reset();

                    if (active) BaseReset(); else BaseResetInactive();
                }

                [MonoPInvokeCallback(typeof(LuaCallback))]
                private static int LuaReset(IntPtr luaState)
                {
                    // Argument 1 must be userdata with the ND.AnimOvlAR metatable, which GetUD
                    // checks; the function returns no values.
                    AnimOverlay anim = Lua.Param.GetUD(luaState, "ND.AnimOvlAR", 1) as AnimOverlay;

                    anim.Reset(true);

                    return 0;
                }

                [MonoPInvokeCallback(typeof(LuaCallback))]
                private static int LuaResetInactive(IntPtr luaState)
                {
                    AnimOverlay anim = Lua.Param.GetUD(luaState, "ND.AnimOvlAR", 1) as AnimOverlay;

                    anim.Reset(false);

                    return 0;
                }

                [MonoPInvokeCallback(typeof(LuaCallback))]
                private static int LuaRestart(IntPtr luaState)
                {
                    AnimOverlay anim = Lua.Param.GetUD(luaState, "ND.AnimOvlAR", 1) as AnimOverlay;

                    // Done made the AR inactive, so Restart first reactivates it (shown, enabled
                    // and unpaused) and then resets it, keeping that state; ResetInactive instead
                    // leaves it hidden.
                    anim.SetActive(true);
                    anim.Reset(true);

                    return 0;
                }
            }
        }
    }
}
