/*
 * Draws an overlay graphic for a Lua-scripted actor through ExternalInterface. LoadFromLua
 * requires 'source', 'onScreen' and 'ovl', reads the optional 'tree', 'UIMode', 'allowClipping'
 * and 'modColor' fields, and creates a graphics handle from the file name, tree and source origin.
 * Render draws that handle each frame if the hub is visible, source and destination are the same
 * size, and the transformed destination lies inside the first clip rectangle. Lua can change
 * fields through OnNewIndex or call Draw to re-read them and draw at once. ManualDestructor
 * removes the handle; Run only does base processing.
 */
using System;
using KeraLua;
using LORMETRO;
using System.Collections.Generic;

namespace LORMETRO
{
    public partial class Lever
    {
        public partial class CAR
        {
            public class Overlay : Base
            {
                /// <summary>
                /// Holds the value of the Lua field 'ovl'; the ovl field below holds the handle
                /// created from it.
                /// </summary>
                string filename;

                string tree; // argument to ExternalInterface.CreateGraphics to specify overlay setup

                /// <summary>
                /// src.left and src.top go with every CreateGraphics, RenderGraphics and
                /// RemoveGraphics call for the handle.
                /// </summary>
                NancyRect src;
                NancyRect dest;

                NancyColor modColor = NancyColor.WhiteOpaque;

                bool isUI;

                /// <summary>
                /// The handle returned by CreateGraphics; Render draws nothing while it is null.
                /// </summary>
                string ovl;

                /// <summary>
                /// When true, Render skips the whole overlay if any part of it lies outside the
                /// first clip rectangle.
                /// </summary>
                bool allowClipping = true;

                /// <summary>
                /// Hashed once per instance, so OnIndex and OnNewIndex can compare
                /// key.GetHashCode() against these fields.
                /// </summary>
                private int onScreenHash = "onScreen".GetHashCode();
                private int sourceHash = "source".GetHashCode();
                private int ovlHash = "ovl".GetHashCode();
                private int treeHash = "tree".GetHashCode();
                private int modColorHash = "modColor".GetHashCode();
                private int allowClippingHash = "allowClipping".GetHashCode();
                private int DrawHash = "Draw".GetHashCode();
                private int UIModeHash = "UIMode".GetHashCode();

                public Overlay(LuaState luaState, string localName, Lever.CScene.CInstance parent, Event.CHub parentHub)
                    : base("ND.Overlay", luaState, localName, parent, parentHub)
                {
                    ovl = null;

                    src = new NancyRect();
                    dest = new NancyRect();

                    // Event handlers
                    hub.SetRun(new Event.CHub.RunDel(this.BaseRun));
                    hub.SetRender(new Event.CHub.RenderDel(this.Render));
                }
                public NancyRect Src() { return src; }
                public NancyRect Dest() { return dest; }

                [MonoPInvokeCallback(typeof(LuaCallback))]
                protected static int LuaDraw(IntPtr luaState)
                {
                    // Re-reads source, onScreen and modColor through the overloads without a stack
                    // index, recreates the handle, and draws right away. This draw skips the size
                    // and clipping checks that Render makes.
                    Lever.CAR.Overlay overlay = Lua.Param.GetUD(luaState, "ND.Overlay", 1) as Lever.CAR.Overlay;

                    Lua.Table.GetRect(luaState, "source", ref overlay.src);
                    Lua.Table.GetRect(luaState, "onScreen", ref overlay.dest);
                    Lua.Table.GetColor(luaState, "modColor", ref overlay.modColor);

                    overlay.ovl = ExternalInterface.CreateGraphics(overlay.filename, overlay.tree, overlay.src.left, overlay.src.top);
                    ExternalInterface.RenderGraphics(overlay.ovl, NancyColor.Combine(overlay.hub.Alpha(), overlay.modColor),
                                                     overlay.hub.Transform(), (float)overlay.hub.MouseZ(), overlay.src.left,
                                                     overlay.src.top, overlay.dest);

                    return 0;
                }

                public override void ManualDestructor()
                {
                    base.ManualDestructor();

                    // Removal uses the current src origin, the same value passed to
                    // CreateGraphics.
                    if (ovl != null)
                    {
                        ExternalInterface.RemoveGraphics(ovl, src.left, src.top);
                        ovl = null;
                    }
                }

                // Event delegates
                public override void LoadFromLua()
                {
                    // 'Draw' is a function returned by OnIndex, not a setting, so it is excluded
                    // from loading.
                    cantLoadFields.Add("Draw");

                    BaseLoad();

                    // Each of the three required fields raises a Lua error if it is missing, so a
                    // loaded overlay always has a file name and both rectangles.
                    if (!Lua.Table.GetRect(luaState, "source", ref src)) { KeraLua.Lua.LuaLError(luaState, "Overlay ARs must have a 'source' field"); }
                    if (!Lua.Table.GetRect(luaState, "onScreen", ref dest)) { KeraLua.Lua.LuaLError(luaState, "Overlay ARs must have an 'onScreen' field"); }

                    if (!Lua.Table.GetString(luaState, "ovl", ref filename)) { KeraLua.Lua.LuaLError(luaState, "Overlay ARs must have an 'ovl' field"); }

                    isUI = false;
                    Lua.Table.GetBool(luaState, "UIMode", ref isUI);

                    Lua.Table.GetString(luaState, "tree", ref tree);

                    // Without an 'allowClipping' field, the clipping check in Render stays on.
                    bool clipped = true;

                    Lua.Table.GetBool(luaState, "allowClipping", ref clipped);
                    allowClipping = clipped;

                    // Create an overlay instance
                    ovl = ExternalInterface.CreateGraphics(filename, tree, src.left, src.top);

                    Lua.Table.GetColor(luaState, "modColor", ref modColor);
                    // Alpha is forced opaque here, so transparency comes only from hub.Alpha() at
                    // render time.
                    modColor = NancyColor.MakeOpaque(modColor);
                }

                /// <summary>
                /// Reads new values from the top of the stack (index -1); returns false for keys it
                /// doesn't handle.
                /// </summary>
                public override bool OnNewIndex(string key)
                {
                    int hash = key.GetHashCode();
                    if (hash == onScreenHash)
                    {
                        dest = Lua.RectHelper.Pull(luaState, -1);
                    }
                    else if (hash == sourceHash)
                    {
                        src = Lua.RectHelper.Pull(luaState, -1);
                        // Changing 'source' creates the graphics again at the new origin.
                        ovl = ExternalInterface.CreateGraphics(filename, tree, src.left, src.top);
                    }
                    else if (hash == modColorHash)
                    {
                        modColor = NancyColor.MakeOpaque(Lua.ColorHelper.Pull(luaState, -1));
                    }
                    else if (hash == DrawHash) { KeraLua.Lua.LuaLError(luaState, "Cannot set field 'Draw' of an overlay AR"); }
                    else if (hash == ovlHash)
                    {
                        filename = Lua.Param.GetString(luaState, -1);
                        // The new handle is created first, so the old one is removed only when the
                        // name differs.
                        string newOvl = ExternalInterface.CreateGraphics(filename, tree, src.left, src.top);
                        // The old piece, under another name, is removed before the new one is used
                        if (ovl != null && ovl != newOvl) ExternalInterface.RemoveGraphics(ovl, src.left, src.top);
                        ovl = newOvl;
                    }
                    else if (hash == treeHash)
                    {
                        // Only stored; the new tree is used the next time CreateGraphics runs,
                        // through 'source', 'ovl' or Draw.
                        tree = Lua.Param.GetString(luaState, -1);
                    }
                    else return false;

                    return true;
                }

                public override bool OnIndex(string key)
                {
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
                        // Lua's 'ovl' reads back the file name, not the handle.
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
                    else if (hash == DrawHash)
                    {
                        Lua.Return.Function(luaState, LuaDraw);
                    }
                    else return false;

                    return true;
                }

                private void Render()
                {
                    // Render to the overlay at alpha

                    if (hub.Visible() && ovl != null)
                    {
                        // No scaling happens: for example, a 64x32 source with a 128x32
                        // destination is logged and not drawn.
                        if (NancyRect.Width(src) != NancyRect.Width(dest) || NancyRect.Height(src) != NancyRect.Height(dest))
                        {
                            Systems.Lever.Log.Error("Overlay::Render", "In " + hub.Name() + ", source and dest are not the same size\r\n" +
                                      "source: " + NancyRect.ToString(src) + "dest: " + NancyRect.ToString(dest));
                            return;
                        }

                        // If this thing is being clipped, don't render it
                        if (allowClipping)
                        {
                            // Only the first clip rectangle is checked. The destination corners
                            // are transformed by the hub transform and truncated to int; for
                            // example, with extents 0,0,640,480, a transformed right edge of 650
                            // skips the whole overlay.
                            List<NancyRect> clipping = Lever.CAR.Transformer.ClipStack;
                            if (clipping.Count > 0)
                            {
                                NancyVector topLeft = new NancyVector(dest.left, dest.top);
                                NancyVector bottomRt = new NancyVector(dest.right, dest.bottom);

                                topLeft = topLeft.Transform(hub.Transform());
                                bottomRt = bottomRt.Transform(hub.Transform());

                                NancyRect transformedDest = NancyRect.LTRB((int)topLeft.x, (int)topLeft.y, (int)bottomRt.x, (int)bottomRt.y);
                                NancyRect extents = clipping[0];

                                if (transformedDest.left < extents.left || transformedDest.top < extents.top ||
                                    transformedDest.right > extents.right || transformedDest.bottom > extents.bottom)
                                {
                                    // If any part of this piece is partly off the visible area, don't render it
                                    return;
                                }
                            }
                        }

                        ExternalInterface.RenderGraphics(ovl, NancyColor.Combine(hub.Alpha(), modColor), hub.Transform(),
                                                         (float)hub.MouseZ(), src.left, src.top, dest,
                                                         false, isUI);
                    }
                }

                public void SetModColor(NancyColor arg)
                {
                    // Unlike the Lua paths, this stores the colour as given, without MakeOpaque.
                    modColor = arg;
                }

                public void SetDest(NancyRect arg)
                {
                    dest = arg;
                }
            }
        }
    }
}
