/*
 * Runs a Lua-scripted movie actor whose frame position comes from its own timer rather than from
 * the movie itself. LoadFromLua reads the actor's Lua table, takes a movie from the shared
 * Globals.ACTIVEMOVIES registry, and sets the timer's frame range, loop count and rate. After
 * that, each Run call advances the timer by the elapsed time and has the movie show the timer's
 * frame. When the timer finishes, the actor either pauses on the last frame or marks itself done.
 * OnIndex and OnNewIndex expose the fields and functions to Lua, and Receive answers diagnostics
 * queries and Play/Pause/Show/Hide messages. LoadFromLua must run before Run, Render, OnIndex or
 * Receive, because until then movie is null.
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
            public class Movie : Base
            {
                // Playback state types

                public static int FIRST_FRAME = -1;
                public static int LAST_FRAME = -2;

                public static int LOOP_INFINITE;

                /// <summary>
                /// Used in two places: to build the timer below, and as the framerate when the Lua
                /// table has no 'framerate' field.
                /// </summary>
                private static double defaultFramerate = 15d;

                /// <summary>
                /// Null until LoadFromLua obtains it from ACTIVEMOVIES; ManualDestructor hands it
                /// back with Release.
                /// </summary>
                private LORMETRO.Movie movie = null;
                private string movieName;

                /// <summary>
                /// Combined with the hub's alpha on every Render; without a Lua 'modColor' it stays
                /// white opaque.
                /// </summary>
                private NancyColor modColor = NancyColor.WhiteOpaque;

                /// <summary>
                /// Holds placeholder settings only; LoadFromLua replaces them with Reset(first,
                /// last, 1, loop) and SetFps(framerate).
                /// </summary>
                private AdvancedTimer timer = new AdvancedTimer(defaultFramerate, 0, FrequencyTimer.INF_MAX_FRAME, 1,
                                                        FrequencyTimer.INF_PLAYS);
                /// <summary>
                /// Decides what happens when the timer finishes: true pauses the hub and calls the
                /// OnPause override, false calls Done.
                /// </summary>
                private bool pauseOnLastFrame = false;
                /// <summary>
                /// Set only by Done and cleared only by Reset; while it is true, Run returns before
                /// doing anything, BaseRun included.
                /// </summary>
                private bool isDone = false;

                /// <summary>
                /// Read from the Lua field 'UIMode' and passed to movie.Render.
                /// </summary>
                private bool isUI;

                /// <summary>
                /// Each name is hashed once per instance, so OnIndex, OnNewIndex and Receive can
                /// compare key.GetHashCode() against these fields; both sides are computed in the
                /// same process.
                /// </summary>
                private int sourceHash = "source".GetHashCode();
                private int onScreenHash = "onScreen".GetHashCode();
                private int pauseOnLastFrameHash = "pauseOnLastFrame".GetHashCode();
                private int movieHash = "movie".GetHashCode();
                private int frameHash = "frame".GetHashCode();
                private int firstFrameHash = "firstFrame".GetHashCode();
                private int lastFrameHash = "lastFrame".GetHashCode();
                private int framerateHash = "framerate".GetHashCode();
                private int framesHash = "frames".GetHashCode();
                private int modColorHash = "modColor".GetHashCode();
                private int volumeHash = "volume".GetHashCode();
                private int doneHash = "done".GetHashCode();
                private int ResetHash = "Reset".GetHashCode();
                private int ResetInactiveHash = "ResetInactive".GetHashCode();
                private int RestartHash = "Restart".GetHashCode();
                /// <summary>
                /// The capitalised hashes further on are matched against Receive's sender
                /// ("Diagnostics") and action ("GetState", "Play", "Pause", "Show", "Hide").
                /// </summary>
                private int DiagnosticsHash = "Diagnostics".GetHashCode();
                private int GetStateHash = "GetState".GetHashCode();
                private int PlayHash = "Play".GetHashCode();
                private int PauseHash = "Pause".GetHashCode();
                private int ShowHash = "Show".GetHashCode();
                private int HideHash = "Hide".GetHashCode();
                private int UIModeHash = "UIMode".GetHashCode();

                /// <summary>
                /// Only hooks Run, Render and Receive into the hub; nothing is read from Lua until
                /// LoadFromLua runs.
                /// </summary>
                public Movie(LuaState luaState, string localName, Lever.CScene.CInstance parent, Event.CHub parentHub)
                    : base("ND.Movie", luaState, localName, parent, parentHub)
                {
                    // Event handlers
                    hub.SetRun(new Event.CHub.RunDel(this.Run));
                    hub.SetRender(new Event.CHub.RenderDel(this.Render));
                    hub.SetReceive(new Event.CHub.ReceiveDel(this.Receive));
                }

                public override void ManualDestructor()
                {
                    // The reference is taken before base teardown runs and released afterwards, so
                    // the registry gets back exactly the movie this actor loaded.
                    LORMETRO.Movie tmp = movie;

                    base.ManualDestructor();

                    if (tmp != null)
                    {
                        Globals.ACTIVEMOVIES.Release(tmp);
                        tmp = null;
                    }

                    movie = null;

                    // After this, Run, Render and OnIndex would dereference null, so the
                    // destructor has to be the last call on the actor.
                    timer = null;
                }

                // Event delegates

                public override void LoadFromLua()
                {
                    // These names are runtime values or functions rather than settings; they are
                    // added before BaseLoad runs.
                    cantLoadFields.Add("frame");
                    cantLoadFields.Add("frames");
                    cantLoadFields.Add("done");
                    cantLoadFields.Add("Reset");
                    cantLoadFields.Add("ResetInactive");
                    cantLoadFields.Add("Restart");

                    BaseLoad();

                    // Defaults: volume 0.85, a single play, the default framerate, and
                    // INF_MAX_FRAME as a marker meaning no frame was given, which is checked after
                    // the movie is loaded.
                    double volume = 0.85;
                    int firstFrame = FrequencyTimer.INF_MAX_FRAME;
                    int lastFrame = FrequencyTimer.INF_MAX_FRAME;
                    int loop = 1;
                    double framerate = defaultFramerate;

                    // Each read looks in the table at stack index -1; the preset values above are
                    // what remain for a read that doesn't set them.
                    Lua.Table.GetInt(luaState, "firstFrame", ref firstFrame, -1);
                    Lua.Table.GetInt(luaState, "lastFrame", ref lastFrame, -1);
                    Lua.Table.GetDouble(luaState, "volume", ref volume, -1);
                    Lua.Table.GetDouble(luaState, "framerate", ref framerate, -1);
                    Lua.Table.GetBool(luaState, "pauseOnLastFrame", ref pauseOnLastFrame, -1);

                    NancyRect src = new NancyRect();
                    Lua.Table.GetRect(luaState, "source", ref src, -1);

                    NancyRect dest = new NancyRect();
                    // 'onScreen' is required; without it LuaLError raises a Lua error and loading
                    // stops here.
                    if (!Lua.Table.GetRect(luaState, "onScreen", ref dest, -1)) { KeraLua.Lua.LuaLError(luaState, "Movie AR must be created with an 'onScreen' parameter"); }

                    // Work out loop value
                    KeraLua.Lua.LuaGetField(luaState, -1, "loop");
                    loop = 1;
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
                    // Pops the 'loop' value so the table is back at index -1 for the reads that
                    // follow.
                    KeraLua.Lua.LuaPop(luaState, 1);

                    // Work out movie
                    if (!Lua.Table.GetString(luaState, "movie", ref movieName, -1))
                    {
                        KeraLua.Lua.LuaLError(luaState, "Movie AR must be created with a 'movie' parameter");
                    }

                    // Any loop count other than 1 asks for a looping movie; for example, loop 3
                    // and INF_PLAYS both pass true.
                    movie = Globals.ACTIVEMOVIES.Load(movieName, src, dest, loop != 1, FIRST_FRAME, LAST_FRAME);

                    // Announces the movie to the "Diagnostics" hub; later GetState queries from
                    // that sender are answered in Receive.
                    hub.TrySendAsAlias(hub.UniqueAlias(), "Diagnostics", "RegisterMovie");

                    // Has to come after Load, because SetVolume does nothing while movie is null.
                    SetVolume(volume);

                    // Work out mod color
                    if (Lua.Table.HasField(luaState, "modColor", true, -1))
                    {
                        // HasField leaves the value on the stack for Pull at -1, and the pop
                        // brings the table back to -1.
                        modColor = Lua.ColorHelper.Pull(luaState, -1);
                        KeraLua.Lua.LuaPop(luaState, 1);
                    }

                    isUI = false;
                    Lua.Table.GetBool(luaState, "UIMode", ref isUI, -1);

                    // Unset bounds take the movie's own first and last frames.
                    if (firstFrame == FrequencyTimer.INF_MAX_FRAME) { firstFrame = movie.GetFirstFrame(); }
                    if (lastFrame == FrequencyTimer.INF_MAX_FRAME) { lastFrame = movie.GetLastFrame(); }

                    // Clamps both bounds into 0..movie's last frame, and keeps last at or after
                    // first. Example with a last frame of 99: first -5 becomes 0, last 200 becomes
                    // 99, and first 50 with last 10 gives last 50.
                    firstFrame = Math.Max(0, Math.Min(firstFrame, movie.GetLastFrame()));
                    lastFrame = Math.Max(firstFrame, Math.Min(lastFrame, movie.GetLastFrame()));

                    timer.Reset(firstFrame, lastFrame, /* step */ 1, /* play */ loop);
                    timer.SetFps(framerate);
                }

                /// <summary>
                /// Handles Lua assignments, with the new value at stack index 3. Returns true when
                /// the key was handled and false to leave other keys to the caller. Runtime and
                /// function keys raise errors. 'volume' can be written here but can't be read in
                /// OnIndex.
                /// </summary>
                public override bool OnNewIndex(string key)
                {
                    int hash = key.GetHashCode();
                    if (hash == volumeHash)
                    {
                        SetVolume(KeraLua.Lua.LuaLCheckNumber(luaState, 3));
                    }
                    else if (hash == sourceHash)
                    {
                        // 'source' and 'onScreen' each replace one rectangle and keep the movie's
                        // current value for the other.
                        movie.SetRects(Lua.RectHelper.Pull(luaState, 3), movie.GetDest());
                    }
                    else if (hash == onScreenHash)
                    {
                        movie.SetRects(movie.GetSrc(), Lua.RectHelper.Pull(luaState, 3));
                    }
                    else if (hash == pauseOnLastFrameHash)
                    {
                        pauseOnLastFrame = Lua.Param.GetBool(luaState, 3);
                    }
                    else if (hash == frameHash)
                    {
                        // SyncFrame runs straight after the seek so a visible movie shows the new
                        // frame without waiting for Run.
                        timer.SetFrame(KeraLua.Lua.LuaLCheckInteger(luaState, 3));
                        SyncFrame();
                    }
                    else if (hash == modColorHash)
                    {
                        modColor = Lua.ColorHelper.Pull(luaState, 3);
                    }
                    else if (hash == framerateHash)
                    {
                        // The new rate applies from the next timer.Update in Run.
                        timer.SetFps(KeraLua.Lua.LuaLCheckNumber(luaState, 3));
                    }
                    else if (hash == movieHash) { KeraLua.Lua.LuaLError(luaState, "Cannot set field 'movie' of a movie AR"); }
                    else if (hash == firstFrameHash) { KeraLua.Lua.LuaLError(luaState, "Cannot set field 'firstFrame' of a movie AR"); }
                    else if (hash == lastFrameHash) { KeraLua.Lua.LuaLError(luaState, "Cannot set field 'lastFrame' of a movie AR"); }
                    else if (hash == framesHash) { KeraLua.Lua.LuaLError(luaState, "Cannot set field 'frames' of a movie AR"); }
                    else if (hash == doneHash) { KeraLua.Lua.LuaLError(luaState, "Cannot set field 'done' of a movie AR"); }
                    else if (hash == ResetHash) { KeraLua.Lua.LuaLError(luaState, "Cannot set field 'Reset' of a movie AR"); }
                    else if (hash == ResetInactiveHash) { KeraLua.Lua.LuaLError(luaState, "Cannot set field 'ResetInactive' of a movie AR"); }
                    else if (hash == RestartHash) { KeraLua.Lua.LuaLError(luaState, "Cannot set field 'Restart' of a movie AR"); }
                    else return false;

                    return true;
                }

                /// <summary>
                /// Pushes the value for a Lua read. Frame fields come from the timer, so firstFrame
                /// and lastFrame report the clamped range set in LoadFromLua. Reset, ResetInactive
                /// and Restart return functions that take the actor as their first argument, as in
                /// m:Reset(). Unknown keys return false.
                /// </summary>
                public override bool OnIndex(string key)
                {
                    int hash = key.GetHashCode();
                    if (hash == sourceHash)
                    {
                        Lua.RectHelper.Push(luaState, movie.GetSrc());
                    }
                    else if (hash == onScreenHash)
                    {
                        Lua.RectHelper.Push(luaState, movie.GetDest());
                    }
                    else if (hash == pauseOnLastFrameHash)
                    {
                        Lua.Return.Bool(luaState, pauseOnLastFrame);
                    }
                    else if (hash == movieHash)
                    {
                        Lua.Return.String(luaState, movieName);
                    }
                    else if (hash == frameHash)
                    {
                        Lua.Return.Int(luaState, timer.GetFrame());
                    }
                    else if (hash == firstFrameHash)
                    {
                        Lua.Return.Int(luaState, timer.GetMinFrame());
                    }
                    else if (hash == lastFrameHash)
                    {
                        Lua.Return.Int(luaState, timer.GetMaxFrame());
                    }
                    else if (hash == framesHash)
                    {
                        Lua.Return.Int(luaState, timer.GetFrames());
                    }
                    else if (hash == framerateHash)
                    {
                        Lua.Return.Double(luaState, timer.GetFps());
                    }
                    else if (hash == modColorHash)
                    {
                        Lua.ColorHelper.Push(luaState, modColor);
                    }
                    else if (hash == volumeHash) { KeraLua.Lua.LuaLError(luaState, "Cannot get field 'volume' of a movie AR"); }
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
                /// Checks that this actor holds the only registry reference to its movie; a shared
                /// movie is logged as an error but keeps running.
                /// </summary>
                public override void RunOnce()
                {
                    if (Globals.ACTIVEMOVIES.RefCount(movie) != 1)
                    {
                        Systems.Lever.Log.Error("Movie::RunOnce",
                                  "Movie " + movie.GetID() + " is referred to by " +
                                  Globals.ACTIVEMOVIES.RefCount(movie) + " AR's, but movies can only be referred to by one AR");
                    }
                }

                /// <summary>
                /// The done check comes before BaseRun, so a finished movie skips base processing
                /// as well. The pause check comes after it, so base work goes on while paused but
                /// the timer doesn't advance.
                /// </summary>
                private void Run()
                {
                    if (isDone) return;

                    BaseRun();

                    if (hub.Paused()) return;

                    // Update the timer
                    timer.Update(Event.CManager.ElapsedTime());

                    // Adjust frame to match
                    SyncFrame();

                    // With pauseOnLastFrame the hub is paused and isDone stays false, so later Run
                    // calls return right after BaseRun; otherwise Done runs once and later Run
                    // calls return at once.
                    if (timer.GetDone())
                    {
                        if (pauseOnLastFrame)
                        {
                            hub.SetPaused(true);
                            // Send the message, nobody cares about the result
                            CallOverride("OnPause", 0, 0);
                        }
                        else
                        {
                            this.Done();
                        }
                    }
                }

                // Rendering totally passed off to the movie
                public void Render()
                {
                    // Hidden movies draw nothing; SyncFrame also skips seeking while the hub is
                    // hidden.
                    if (!hub.Visible()) return;

                    NancyRect src = movie.GetSrc();
                    NancyRect dest = movie.GetDest();

                    // Depth is set from the hub before each draw.
                    movie.SetZ((float)hub.MouseZ());

                    movie.Render(NancyColor.Combine(hub.Alpha(), modColor), hub.Transform(), isUI);
                }

                // Local

                private void Receive(string sender, string action, LuaState msgState)
                {
                    // A GetState query from "Diagnostics" pushes four values onto msgState: the
                    // movie id, visibility, the current frame, and the last frame index (100
                    // frames gives 99). That query isn't passed on to BaseReceive. All other
                    // messages are matched on action alone, whatever the sender, and are then
                    // forwarded to BaseReceive.
                    int senderHash = sender.GetHashCode();
                    int actionHash = action.GetHashCode();
                    if (senderHash == DiagnosticsHash && actionHash == GetStateHash)
                    {
                        // This should never fail
                        ErrHand.ASSERT(movie != null);

                        KeraLua.Lua.LuaPushString(msgState, movie.GetID());
                        KeraLua.Lua.LuaPushBoolean(msgState, hub.Visible() ? 1 : 0);
                        KeraLua.Lua.LuaPushInteger(msgState, timer.GetFrame());
                        KeraLua.Lua.LuaPushInteger(msgState, timer.GetFrames() - 1);
                    }
                    else
                    {
                        if (actionHash == PlayHash)
                        {
                            hub.SetPaused(false);
                        }
                        else if (actionHash == PauseHash)
                        {
                            hub.SetPaused(true);
                        }
                        else if (actionHash == ShowHash)
                        {
                            hub.SetVisible(true);
                        }
                        else if (actionHash == HideHash)
                        {
                            hub.SetVisible(false);
                        }

                        BaseReceive(sender, action, msgState);
                    }
                }

                /// <summary>
                /// Scales by the special-effects channel's master volume when the value is set, so
                /// 0.85 at a master of 0.5 gives 0.425. A later change to the master volume has no
                /// effect until SetVolume runs again.
                /// </summary>
                private void SetVolume(double percent)
                {
                    if (movie != null)
                    {
                        movie.SetVolume(percent * Globals.SOUND.MasterVolume[(int)CSound.ChannelType.SPECIAL_EFFECTS_CHANNEL]);
                    }
                }

                // Support

                private void SyncFrame()
                {
                    // Seeks only when visible and the frame differs, so a hidden movie picks up
                    // the timer's frame on the first Run after it is shown again.
                    if (hub.Visible() && movie.GetCurFrame() != timer.GetFrame())
                    {
                        movie.GotoAndShow(timer.GetFrame());
                    }
                }

                private void Done()
                {
                    // Done must not be called twice; Run guarantees this by returning early when
                    // isDone is set.
                    ErrHand.ASSERT(!isDone);

                    isDone = true;

                    BaseDone();
                }

                /// <summary>
                /// Clears isDone, calls timer.Reset() with no arguments, and syncs the shown frame
                /// before raising the base active or inactive reset event.
                /// </summary>
                private void Reset(bool active)
                {
                    isDone = false;
                    timer.Reset();
                    SyncFrame();

                    // Call base event
                    if (active) BaseReset(); else BaseResetInactive();
                }

                [MonoPInvokeCallback(typeof(LuaCallback))]
                private static int LuaReset(IntPtr luaState)
                {
                    // Argument 1 must be userdata of type "ND.Movie", the type name this class
                    // passes to its base. The callback returns no Lua values.
                    Lever.CAR.Movie movie = Lua.Param.GetUD(luaState, "ND.Movie", 1) as Lever.CAR.Movie;

                    movie.Reset(true);

                    return 0;
                }

                [MonoPInvokeCallback(typeof(LuaCallback))]
                private static int LuaResetInactive(IntPtr luaState)
                {
                    Lever.CAR.Movie movie = Lua.Param.GetUD(luaState, "ND.Movie", 1) as Lever.CAR.Movie;

                    movie.Reset(false);

                    return 0;
                }

                [MonoPInvokeCallback(typeof(LuaCallback))]
                private static int LuaRestart(IntPtr luaState)
                {
                    Lever.CAR.Movie movie = Lua.Param.GetUD(luaState, "ND.Movie", 1) as Lever.CAR.Movie;

                    movie.Reset(true);
                    // Resets first and then marks the actor active.
                    movie.SetActive(true);

                    return 0;
                }
            }
        }
    }
}
