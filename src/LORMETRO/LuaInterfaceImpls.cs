/*
 * Exposes a tiled image-reference collection, scene and stream control, and sound volume controls
 * to Lua scripts as userdata objects with metatables. Each metatable's functions are registered
 * once per metatable name through Metatable.NeedsInit. The callbacks read their arguments from the
 * Lua stack, call into the engine, and push their results back. Most of them first unwrap the
 * receiver userdata from stack slot 1. RefObj keeps a list of tiles that Add never lets intersect,
 * and each tile owns a Ref that is released on Remove, Cleanup or garbage collection.
 */
using System;
using System.Collections.Generic;
using KeraLua;

namespace LORMETRO
{
    public partial class Lua
    {

        public partial class RefObj
        {
            /// <summary>
            /// Pushes this object as userdata, then gets the "ND.Ref" metatable from NeedsInit,
            /// which fills it only the first time. LuaSetMetatable(-2) attaches the metatable on
            /// top to the userdata just below it and pops it, so the userdata is the single return
            /// value.
            /// </summary>
            public int PushSelf(IntPtr luaState)
            {
                Param.PushUD(luaState, this);
                if (Metatable.NeedsInit(luaState, "ND.Ref"))
                {
                    Table.SetFunction(luaState, "__index", Metatable.OnIndex);
                    Table.SetFunction(luaState, "__gc", OnGc);
                    // These entries map to the static callbacks, which unwrap Lua arguments and
                    // forward to the instance Add and Remove overloads.
                    Table.SetFunction(luaState, "Add", Lua.RefObj.Add);
                    Table.SetFunction(luaState, "Remove", Lua.RefObj.Remove);
                    Table.SetFunction(luaState, "At", At);
                    Table.SetFunction(luaState, "IsAt", IsAt);
                    Table.SetFunction(luaState, "IsOpaqueAt", IsOpaqueAt);
                    Table.SetFunction(luaState, "SampleArea", SampleArea);
                    Table.SetFunction(luaState, "Difference", Difference);
                }
                KeraLua.Lua.LuaSetMetatable(luaState, -2);
                return 1;
            }


            /// <summary>
            /// Only tiles whose area exactly equals the given rect are removed; a rect that merely
            /// overlaps a tile matches nothing. Matches are gathered first and removed afterwards
            /// because removing from tiles inside its own foreach would invalidate the enumerator.
            /// </summary>
            public bool Remove(NancyRect area)
            {
                List<RefTile> tilesToRemove = new List<RefTile>();
                foreach (RefTile tile in tiles)
                    if (NancyRect.EqualRect(tile.area, area))
                    {
                        // The tile's Ref is released before the tile is dropped, because the tile
                        // list is the only place that still holds it here.
                        Ref.Release(tile.myRef);
                        tilesToRemove.Add(tile);
                    }
                foreach (RefTile tile in tilesToRemove)
                    tiles.Remove(tile);

                // True when at least one tile was removed.
                return tilesToRemove.Count > 0;
            }
            /// <summary>
            /// Releases every tile's Ref and empties the list. The __gc handler calls it. A second
            /// call finds an empty list and releases nothing.
            /// </summary>
            public void Cleanup()
            {
                foreach (RefTile tile in tiles)
                    Ref.Release(tile.myRef);
                tiles.Clear();
            }
            /// <summary>
            /// Returns the first tile whose area contains the point, or null when the point lies
            /// outside every tile; callers then fall back to borderColor. Because Add rejects
            /// intersecting areas, at most one tile can claim a point.
            /// </summary>
            private RefTile Resolve(double x, double y)
            {
                NancyVector vec = new NancyVector((float)x, (float)y);
                foreach (RefTile tile in tiles)
                    if (NancyRect.PtInRect(tile.area, vec))
                        return tile;
                return null;
            }

            /// <summary>
            /// Runs when Lua collects the userdata, so the tiles' Refs are released together with
            /// the script object.
            /// </summary>
            [AOT.MonoPInvokeCallback(typeof(LuaCallback))]
            private static int OnGc(IntPtr luaState)
            {
                RefObj refobj = Param.GetUD(luaState, "ND.Ref", 1) as RefObj;
                refobj.Cleanup();
                return 0;
            }
            [AOT.MonoPInvokeCallback(typeof(LuaCallback))]
            private static int Add(IntPtr luaState)
            {
                RefObj refobj = Param.GetUD(luaState, "ND.Ref", 1) as RefObj;
                string name = Param.GetString(luaState, 2);
                string tree = Param.GetString(luaState, 3);
                NancyRect area = RectHelper.Pull(luaState, 4);
                return Return.Bool(luaState, refobj.Add(name, tree, area));
            }
            /// <summary>
            /// The Ref is created before the overlap test, so a rejected area must release it again
            /// to avoid leaking it.
            /// </summary>
            public bool Add(string filename, string treename, NancyRect area)
            {
                Ref newRef = Ref.Create(filename, treename);

                // An empty area means "use the whole image at the origin". For example, a 64x32
                // image gets left 0, top 0, right 64, bottom 32.
                if (NancyRect.IsEmpty(area))
                {
                    area.top = area.left = 0;
                    area.right = newRef.Width();
                    area.bottom = newRef.Height();
                }
                // Rejects any area that intersects an existing tile. This keeps tiles disjoint,
                // which Resolve and the pixel counting in SampleArea both rely on.
                foreach (RefTile tile in tiles)
                    if (NancyRect.Intersects(tile.area, area))
                    {
                        Ref.Release(newRef);
                        return false;
                    }
                RefTile newTile = new RefTile(newRef, area);

                tiles.Add(newTile);
                return true;
            }

            [AOT.MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int Remove(IntPtr luaState)
            {
                RefObj refobj = Param.GetUD(luaState, "ND.Ref", 1) as RefObj;
                NancyRect area = RectHelper.Pull(luaState, 2);
                return Return.Bool(luaState, refobj.Remove(area));
            }
            [AOT.MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int At(IntPtr luaState)
            {
                RefObj refobj = Param.GetUD(luaState, "ND.Ref", 1) as RefObj;
                double x = 0, y = 0;
                Param.GetXY(luaState, ref x, ref y, 2, false);
                RefTile tile = refobj.Resolve(x, y);
                if (tile == null)
                {
                    return ColorHelper.Push(luaState, refobj.borderColor);
                }
                return ColorHelper.Push(luaState, tile.myRef.At((int)x - tile.area.left, (int)y - tile.area.top, refobj.mode));
            }
            [AOT.MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int IsAt(IntPtr luaState)
            {
                RefObj refobj = Param.GetUD(luaState, "ND.Ref", 1) as RefObj;
                double x = 0, y = 0;
                Param.GetXY(luaState, ref x, ref y, 2, false);
                NancyColor color = ColorHelper.Pull(luaState, 3);
                RefTile tile = refobj.Resolve(x, y);
                if (tile == null)
                {
                    return Return.Bool(luaState, refobj.borderColor.Equals(color));
                }
                return Return.Bool(luaState, tile.myRef.IsAt((int)x - tile.area.left, (int)y - tile.area.top, refobj.mode, color));
            }
            [AOT.MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int IsOpaqueAt(IntPtr luaState)
            {
                RefObj refobj = Param.GetUD(luaState, "ND.Ref", 1) as RefObj;
                double x = 0, y = 0;
                Param.GetXY(luaState, ref x, ref y, 2, false);
                RefTile tile = refobj.Resolve(x, y);
                if (tile == null)
                {
                    // This fallback applies only when Resolve finds no tile; inside a tile the Ref
                    // decides opacity.
                    return Return.Bool(luaState, refobj.borderColor.r != 0 || refobj.borderColor.g != 0 || refobj.borderColor.b != 0);
                }
                return Return.Bool(luaState, tile.myRef.IsOpaqueAt((int)x - tile.area.left, (int)y - tile.area.top, refobj.mode));
            }
            [AOT.MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int SampleArea(IntPtr luaState)
            {
                RefObj refobj = Param.GetUD(luaState, "ND.Ref", 1) as RefObj;
                NancyRect area = RectHelper.Pull(luaState, 2);
                Dictionary<NancyColor, int> colors = new Dictionary<NancyColor, int>();
                foreach (RefTile tile in refobj.tiles)
                    if (NancyRect.Intersects(tile.area, area))
                    {
                        NancyRect drawbox = NancyRect.IntersectionOf(tile.area, area);
                        // The overlap is shifted into tile-local coordinates. For example, the
                        // overlap (110,60)-(120,70) on a tile with left 100 and top 50 becomes
                        // (10,10)-(20,20).
                        drawbox = NancyRect.Offset(drawbox, -tile.area.left, -tile.area.top);
                        tile.myRef.SampleArea(drawbox, refobj.mode, colors);
                    }
                // The part of the area that no tile covered is the rect's pixel count minus
                // everything counted so far. For example, a 10x10 area with 70 counted pixels
                // leaves 30, which is credited to borderColor.
                int totalsum = (NancyRect.Width(area) * NancyRect.Height(area));
                foreach (int counter in colors.Values)
                    totalsum -= counter;
                // If the counts reach or exceed the area size, nothing is credited to the border.
                if (totalsum > 0)
                {
                    if (!colors.ContainsKey(refobj.borderColor))
                        colors.Add(refobj.borderColor, totalsum);
                    else
                        colors[refobj.borderColor] += totalsum;
                }

                // Result table: each key is the pushed color value and each value is its count.
                // LuaSetTable(-3) sees the key at -2 and the count at -1, so the table sits at -3.
                KeraLua.Lua.LuaNewTable(luaState);
                foreach (KeyValuePair<NancyColor, int> kvp in colors)
                {
                    ColorHelper.Push(luaState, kvp.Key);
                    KeraLua.Lua.LuaPushInteger(luaState, kvp.Value);
                    KeraLua.Lua.LuaSetTable(luaState, -3);
                }
                return 1;
            }
            [AOT.MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int Difference(IntPtr luaState)
            {
                RefObj thisref = Param.GetUD(luaState, "ND.Ref", 1) as RefObj;
                NancyRect beforeRect = new NancyRect();
                if (!Table.GetRect(luaState, "beforeRect", ref beforeRect, 2))
                    return KeraLua.Lua.LuaLArgError(luaState, 2, "Table must have an 'beforeRect' field that is a Rect");
                NancyRect afterRect = new NancyRect();
                if (!Table.GetRect(luaState, "afterRect", ref afterRect, 2))
                    return KeraLua.Lua.LuaLArgError(luaState, 2, "Table must have an 'afterRect' field that is a Rect");
                NancyRect source = new NancyRect();
                if (!Table.GetRect(luaState, "source", ref source, 2))
                    return KeraLua.Lua.LuaLArgError(luaState, 2, "Table must have an 'source' field that is a Rect");

                if (!Table.HasField(luaState, "before", true, 2))
                    return KeraLua.Lua.LuaLArgError(luaState, 2, "Table must have a 'before' field that is a Ref");
                // HasField with true leaves the field's value on the stack, so it is read at -1
                // and then popped. This keeps the stack balanced before the next field lookup.
                RefObj refBefore = Param.GetUD(luaState, "ND.Ref", -1) as RefObj;
                KeraLua.Lua.LuaPop(luaState, 1);

                if (!Table.HasField(luaState, "after", true, 2))
                    return KeraLua.Lua.LuaLArgError(luaState, 2, "Table must have an 'after' field that is a Ref");
                RefObj refAfter = Param.GetUD(luaState, "ND.Ref", -1) as RefObj;
                KeraLua.Lua.LuaPop(luaState, 1);

                NancyColor beforeColor = new NancyColor(0, 0, 0, 0);
                if (!Table.GetColor(luaState, "beforeColor", ref beforeColor, 2))
                    return KeraLua.Lua.LuaLArgError(luaState, 2, "Table must have a 'beforeColor' field that is a Color");
                NancyColor afterColor = new NancyColor(0, 0, 0, 0);
                if (!Table.GetColor(luaState, "afterColor", ref afterColor, 2))
                    return KeraLua.Lua.LuaLArgError(luaState, 2, "Table must have an 'afterColor' field that is a Color");
                int thr = 0;
                if (!Table.GetInt(luaState, "tolerance", ref thr, 2))
                    return KeraLua.Lua.LuaLArgError(luaState, 2, "Table must have a 'tolerance' field that is a number");

                // All three rects must have identical width and height.
                if (NancyRect.Width(source) != NancyRect.Width(beforeRect) || NancyRect.Height(source) != NancyRect.Height(beforeRect)
                    || NancyRect.Width(source) != NancyRect.Width(afterRect) || NancyRect.Height(source) != NancyRect.Height(afterRect))
                    return KeraLua.Lua.LuaLArgError(luaState, 2, "source, beforeRect and afterRect rects must have same width/height");
                // Each of the three Ref objects must hold exactly one tile whose area contains its
                // rect on all four edges. The rects are then passed to Ref.Difference without any
                // offset by the tile position.
                if (thisref.tiles.Count != 1 || thisref.tiles[0].area.left > source.left || thisref.tiles[0].area.right < source.right
                    || thisref.tiles[0].area.top > source.top || thisref.tiles[0].area.bottom < source.bottom)
                    return KeraLua.Lua.LuaLArgError(luaState, 2, "Ref object must have one tile that contains the source rect");
                if (refBefore.tiles.Count != 1 || refBefore.tiles[0].area.left > beforeRect.left || refBefore.tiles[0].area.right < beforeRect.right
                    || refBefore.tiles[0].area.top > beforeRect.top || refBefore.tiles[0].area.bottom < beforeRect.bottom)
                    return KeraLua.Lua.LuaLArgError(luaState, 2, "'before' ref object must have one tile that contains the beforeRect rect");
                if (refAfter.tiles.Count != 1 || refAfter.tiles[0].area.left > afterRect.left || refAfter.tiles[0].area.right < afterRect.right
                    || refAfter.tiles[0].area.top > afterRect.top || refAfter.tiles[0].area.bottom < afterRect.bottom)
                    return KeraLua.Lua.LuaLArgError(luaState, 2, "'after' ref object must have one tile that contains the afterRect rect");


                Ref refme = thisref.tiles[0].myRef;
                Ref refbefore = refBefore.tiles[0].myRef;
                Ref refafter = refAfter.tiles[0].myRef;
                Ref.DiffResults results = refme.Difference(source, beforeRect, refbefore, beforeColor, afterRect, refafter, afterColor, thr);

                KeraLua.Lua.LuaNewTable(luaState);
                Table.SetInt(luaState, "beforePass", results.beforePass);
                Table.SetInt(luaState, "beforeFail", results.beforeFail);
                Table.SetInt(luaState, "afterPass", results.afterPass);
                Table.SetInt(luaState, "afterFail", results.afterFail);
                return 1;
            }
        }
        /// <summary>
        /// Lua global named "Scene", registered under the "ND.Scene" metatable. Its callbacks act
        /// either on the calling scene instance or on a stream looked up by name.
        /// </summary>
        public class SceneInterface : GlobalAPI
        {
            public SceneInterface()
                : base("Scene", typeof(SceneInterface))
            {
            }
            /// <summary>
            /// "Change" and "ChangeScene" are aliases for the same callback.
            /// </summary>
            public override void PushMetatable(LuaState luaState)
            {
                if (Metatable.NeedsInit(luaState, "ND.Scene"))
                {
                    Table.SetFunction(luaState, "__index", OnIndex);
                    Table.SetFunction(luaState, "BeginStream", BeginStream);
                    Table.SetFunction(luaState, "EndStream", EndStream);
                    Table.SetFunction(luaState, "Change", ChangeScene);
                    Table.SetFunction(luaState, "ChangeScene", ChangeScene);
                    Table.SetFunction(luaState, "Include", Include);
                    Table.SetFunction(luaState, "Attach", Attach);
                    Table.SetFunction(luaState, "IsStreamRunning", IsStreamRunning);
                    Table.SetFunction(luaState, "GetStreamZ", GetStreamZ);
                    Table.SetFunction(luaState, "GetStreamScene", GetStreamScene);
                    Table.SetFunction(luaState, "GetStreamFrame", GetStreamFrame);
                    Table.SetFunction(luaState, "GetStreamTime", GetStreamTime);
                    Table.SetFunction(luaState, "GetStreams", GetStreams);
                    Table.SetFunction(luaState, "GetStreamTransform", GetStreamTransform);
                    Table.SetFunction(luaState, "SetStreamTransform", SetStreamTransform);
                }
            }
            [AOT.MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int OnIndex(IntPtr luaState)
            {
                Lever.CScene.CInstance cinstance = Lever.CScene.CInstance.Disambiguate(luaState);
                ErrHand.ASSERT(cinstance != null);
                SceneInterface scene = Param.GetUD(luaState, "ND.Scene", 1) as SceneInterface;
                string key = Param.GetString(luaState, 2);
                switch (key)
                {
                    case "name": return Return.String(luaState, cinstance.Name());
                    case "time": return Return.Double(luaState, cinstance.Time());
                    case "elapsedTime": return Return.Double(luaState, cinstance.ElapsedTime());
                    case "frame": return Return.Int(luaState, cinstance.Frame());
                    case "streamName": return Return.String(luaState, cinstance.GetStream().Name());
                    default: return Return.StaticData(luaState, true);
                }
            }

            [AOT.MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int BeginStream(IntPtr luaState)
            {
                SceneInterface scene = Param.GetUD(luaState, "ND.Scene", 1) as SceneInterface;
                KeraLua.Lua.LuaLArgCheck(luaState, KeraLua.Lua.LuaIsTable(luaState, 2), 2, "Parameter must be a table");
                KeraLua.Lua.LuaSetTop(luaState, 2);
                string nameStr = string.Empty;
                string sceneStr = string.Empty;
                // "stream" and "scene" are required. "captureInput" defaults to false, "inVP" and
                // "save" default to true, and "z" defaults to 0.
                if (!Table.GetString(luaState, "stream", ref nameStr, -1))
                    return KeraLua.Lua.LuaLArgError(luaState, -1, "Table must have 'stream' field");
                if (!Table.GetString(luaState, "scene", ref sceneStr, -1))
                    return KeraLua.Lua.LuaLArgError(luaState, -1, "Table must have 'scene' field");
                bool captureControls = false;
                Table.GetBool(luaState, "captureInput", ref captureControls, -1);
                bool inVP = true;
                Table.GetBool(luaState, "inVP", ref inVP, -1);
                bool saveStream = true;
                Table.GetBool(luaState, "save", ref saveStream, -1);
                // Always passed to Start as false.
                bool requeueStreams = false;
                double z = 0d;
                Table.GetDouble(luaState, "z", ref z, -1);
                // With captureInput, z is raised above every other stream that has the same inVP
                // flag, skipping MANAGER and CHEAT. Because z only grows, the loop order does not
                // matter. For example, streams at z 3 and 5 turn a requested 0 into 6.
                if (captureControls)
                {
                    List<string> streamNames = Lever.CScene.CManager.GetStreams();
                    foreach (string streamname in streamNames)
                    {
                        Lever.CScene.CStream stream = Lever.CScene.CManager.StreamGet(streamname);
                        ErrHand.ASSERT(stream != null);
                        bool noRequeue = stream.Name() == "MANAGER" || stream.Name() == "CHEAT";
                        if (!noRequeue && inVP == stream.InVP() && z <= stream.Z())
                            z = stream.Z() + 1;
                    }
                }
                Lever.CScene.CManager.Start(nameStr, sceneStr, inVP, requeueStreams, saveStream, z);
                return 0;
            }
            [AOT.MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int EndStream(IntPtr luaState)
            {
                SceneInterface scene = Param.GetUD(luaState, "ND.Scene", 1) as SceneInterface;
                string stream = Param.GetString(luaState, 2);
                Lever.CScene.CManager.End(stream);
                return 0;
            }
            [AOT.MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int ChangeScene(System.IntPtr luaState)
            {
                SceneInterface scene = Param.GetUD(luaState, "ND.Scene", 1) as SceneInterface;
                Lever.CScene.CInstance currInstance = Lever.CScene.CInstance.Disambiguate(luaState);
                ErrHand.ASSERT(currInstance != null);
                string stream = currInstance.GetStream().Name();
                string sceneStr;
                int gotoLabel = 0;
                if (KeraLua.Lua.LuaGetTop(luaState) == 2)
                {
                    sceneStr = Param.GetString(luaState, 2);
                }
                else if (KeraLua.Lua.LuaGetTop(luaState) == 3)
                {
                    if (KeraLua.Lua.LuaType(luaState, 3) == (int)KeraLua.LuaType.String)
                    {
                        stream = Param.GetString(luaState, 2);
                        sceneStr = Param.GetString(luaState, 3);
                    }
                    else
                    {
                        sceneStr = Param.GetString(luaState, 2);
                        gotoLabel = KeraLua.Lua.LuaLCheckInteger(luaState, 3);
                    }
                }
                else
                {
                    stream = Param.GetString(luaState, 2);
                    sceneStr = Param.GetString(luaState, 3);
                    gotoLabel = KeraLua.Lua.LuaLCheckInteger(luaState, 4);
                }
                // Returns Change's boolean result to Lua.
                return Return.Bool(luaState, Lever.CScene.CManager.Change(stream, sceneStr, gotoLabel));
            }
            [AOT.MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int Include(IntPtr luaState)
            {
                SceneInterface scene = Param.GetUD(luaState, "ND.Scene", 1) as SceneInterface;
                string sceneStr = Param.GetString(luaState, 2);
                Lever.CScene.CInstance currInstance = Lever.CScene.CInstance.Disambiguate(luaState);
                ErrHand.ASSERT(currInstance != null);
                currInstance.Include(sceneStr);
                return 0;
            }
            [AOT.MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int Attach(IntPtr luaState)
            {
                SceneInterface scene = Param.GetUD(luaState, "ND.Scene", 1) as SceneInterface;
                Lever.CAR.Base thing = Param.UncheckedGetUD(luaState, 2) as Lever.CAR.Base;
                thing.ResetParentHub();
                return 0;
            }

            [AOT.MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int IsStreamRunning(IntPtr luaState)
            {
                SceneInterface scene = Param.GetUD(luaState, "ND.Scene", 1) as SceneInterface;
                string stream = Param.GetString(luaState, 2);
                Lever.CScene.CStream clstream = Lever.CScene.CManager.StreamGet(stream);
                return Return.Bool(luaState, clstream != null);
            }
            [AOT.MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int GetStreamZ(IntPtr luaState)
            {
                SceneInterface scene = Param.GetUD(luaState, "ND.Scene", 1) as SceneInterface;
                string stream = Param.GetString(luaState, 2);
                Lever.CScene.CStream clstream = Lever.CScene.CManager.StreamGet(stream);
                return Return.Double(luaState, clstream != null ? clstream.Z() : 0);
            }
            [AOT.MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int GetStreamScene(IntPtr luaState)
            {
                SceneInterface scene = Param.GetUD(luaState, "ND.Scene", 1) as SceneInterface;
                string stream = Param.GetString(luaState, 2);
                Lever.CScene.CStream clstream = Lever.CScene.CManager.StreamGet(stream);
                Lever.CScene.CInstance clscene = clstream != null ? clstream.Instance() : null;
                return Return.String(luaState, clscene != null ? clscene.Name() : string.Empty);
            }
            [AOT.MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int GetStreamFrame(IntPtr luaState)
            {
                SceneInterface scene = Param.GetUD(luaState, "ND.Scene", 1) as SceneInterface;
                string stream = Param.GetString(luaState, 2);
                Lever.CScene.CStream clstream = Lever.CScene.CManager.StreamGet(stream);
                Lever.CScene.CInstance clscene = clstream != null ? clstream.Instance() : null;
                return Return.Int(luaState, clscene != null ? clscene.Frame() : 0);
            }
            [AOT.MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int GetStreamTime(IntPtr luaState)
            {
                SceneInterface scene = Param.GetUD(luaState, "ND.Scene", 1) as SceneInterface;
                string stream = Param.GetString(luaState, 2);
                Lever.CScene.CStream clstream = Lever.CScene.CManager.StreamGet(stream);
                Lever.CScene.CInstance clscene = clstream != null ? clstream.Instance() : null;
                return Return.Double(luaState, clscene != null ? clscene.Time() : 0d);
            }
            [AOT.MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int GetStreams(IntPtr luaState)
            {
                SceneInterface scene = Param.GetUD(luaState, "ND.Scene", 1) as SceneInterface;
                List<string> streamNames = Lever.CScene.CManager.GetStreams();
                KeraLua.Lua.LuaNewTable(luaState);
                int i = 1;
                foreach (string stream in streamNames)
                {
                    Table.SetString(luaState, i, stream);
                    ++i;
                }
                return 1;
            }
            [AOT.MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int GetStreamTransform(IntPtr luaState)
            {
                SceneInterface scene = Param.GetUD(luaState, "ND.Scene", 1) as SceneInterface;
                string name = Param.GetString(luaState, 2);
                Lever.CScene.CStream clstream = Lever.CScene.CManager.StreamGet(name);
                NancyTRS transform = clstream != null ? clstream.Transform() : NancyTRS.identity;
                return MatrixHelper.Push(luaState, transform);
            }
            [AOT.MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int SetStreamTransform(IntPtr luaState)
            {
                SceneInterface scene = Param.GetUD(luaState, "ND.Scene", 1) as SceneInterface;
                string stream = Param.GetString(luaState, 2);
                Lever.CScene.CStream clstream = Lever.CScene.CManager.StreamGet(stream);
                if (clstream != null)
                    clstream.SetTransform(MatrixHelper.Pull(luaState, -1));
                return 0;
            }
        }
        public partial class Sound : GlobalAPI
        {
            public Sound()
                : base("Sound", typeof(Sound))
            {
            }
            public override void PushMetatable(LuaState luaState)
            {
                if (Metatable.NeedsInit(luaState, "ND.Sound"))
                {
                    Table.SetFunction(luaState, "__index", Metatable.OnIndex);
                    Table.SetFunction(luaState, "SetGroupVolume", SetGroupVolume);
                    Table.SetFunction(luaState, "GetGroupVolume", GetGroupVolume);
                    Table.SetFunction(luaState, "SetVolume", SetVolume);
                    Table.SetFunction(luaState, "Stop", Stop);
                    Table.SetFunction(luaState, "GetVolume", GetVolume);
                    Table.SetFunction(luaState, "Duration", Duration);
                    Table.SetFunction(luaState, "PauseAbandoned", PauseAbandoned);
                    Table.SetFunction(luaState, "UnpauseAbandoned", UnpauseAbandoned);
                }
            }
            [AOT.MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int SetGroupVolume(IntPtr luaState)
            {
                string grouptype = Param.GetString(luaState, 2);
                double volume = KeraLua.Lua.LuaLCheckNumber(luaState, 3);
                // Scripts use a 0..1 scale while the engine uses integer percent, rounded to
                // the nearest, so 0.29 stays 29.
                Globals.SOUND.SetVolumeAbsolute((int)Math.Round(volume * 100), SoundChannel.TypeToInt(grouptype));
                return 0;
            }
            [AOT.MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int GetGroupVolume(IntPtr luaState)
            {
                string grouptype = Param.GetString(luaState, 2);
                return Return.Double(luaState, Globals.SOUND.GetVolumeAbsolute(SoundChannel.TypeToInt(grouptype)) / 100d);
            }

            [AOT.MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int SetVolume(IntPtr luaState)
            {
                Sound sound = Param.GetUD(luaState, "ND.Sound", 1) as Sound;
                int channel = SoundChannel.PullAndConvert(luaState, 2);
                double volume = KeraLua.Lua.LuaLCheckNumber(luaState, 3);
                if (channel == -1)
                    return KeraLua.Lua.LuaLError(luaState, "Channel " + KeraLua.Lua.LuaToString(luaState, 2) + " does not exist!");
                for (int i = SoundChannel.GetFirstChannel(channel); i < SoundChannel.GetLastChannel(channel); i++)
                    Globals.SOUND.SetVolume(i, volume, volume);
                return 0;

            }
            [AOT.MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int Stop(IntPtr luaState)
            {
                Sound sound = Param.GetUD(luaState, "ND.Sound", 1) as Sound;
                int channel = SoundChannel.PullAndConvert(luaState, 2);
                if (channel == -1)
                    return KeraLua.Lua.LuaLError(luaState, "Channel " + KeraLua.Lua.LuaToString(luaState, 2) + " does not exist!");
                for (int i = SoundChannel.GetFirstChannel(channel); i < SoundChannel.GetLastChannel(channel); i++)
                    Globals.SOUND.StopChannel(i);
                return 0;
            }
        }
    }
}
