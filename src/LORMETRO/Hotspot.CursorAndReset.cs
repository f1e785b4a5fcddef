/*
 * Helpers for the hotspot actor. GetRenderSrc maps a cursor name to a fixed source rectangle.
 * GetRenderDest centres a rectangle of that size inside the hotspot's onScreen area, shifting it
 * down when the app isn't in four-by-three mode. Three Lua callbacks reset or restart the hotspot
 * passed as their first argument.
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
            public partial class Hotspot : Base
            {
                /// <summary>
                /// Names are matched exactly and case-sensitively; any other name, null included,
                /// gives NancyRect.Empty().
                /// </summary>
                NancyRect GetRenderSrc(string cursorName)
                {
                    NancyRect src = NancyRect.Empty();

                    if (cursorName == "Up") { src = NancyRect.LTRB(2, 47, 35, 83); }
                    else if (cursorName == "Down") { src = NancyRect.LTRB(37, 47, 70, 83); }
                    else if (cursorName == "Left") { src = NancyRect.LTRB(72, 47, 109, 81); }
                    else if (cursorName == "Right") { src = NancyRect.LTRB(111, 47, 148, 81); }
                    else if (cursorName == "Back") { src = NancyRect.LTRB(267, 88, 309, 126); }
                    else if (cursorName == "Forward") { src = NancyRect.LTRB(116, 88, 151, 125); }
                    else if (cursorName == "ForwardRight") { src = NancyRect.LTRB(153, 88, 199, 122); }
                    else if (cursorName == "ForwardLeft") { src = NancyRect.LTRB(68, 88, 114, 122); }
                    else if (cursorName == "RotateRight") { src = NancyRect.LTRB(232, 47, 271, 86); }
                    else if (cursorName == "RotateLeft") { src = NancyRect.LTRB(273, 47, 312, 86); }
                    else if (cursorName == "RightNode") { src = NancyRect.LTRB(150, 47, 189, 86); }
                    else if (cursorName == "LeftNode") { src = NancyRect.LTRB(191, 47, 230, 86); }
                    else if (cursorName == "RightCorner") { src = NancyRect.LTRB(201, 88, 265, 118); }
                    else if (cursorName == "LeftCorner") { src = NancyRect.LTRB(2, 88, 66, 118); }
                    else if (cursorName == "Uturn") { src = NancyRect.LTRB(311, 88, 361, 128); }
                    else if (cursorName == "Point") { src = NancyRect.LTRB(311, 88, 361, 128); }

                    return src;
                }

                /// <summary>
                /// Centres using integer division. Example: if onScreen starts at left 100 and its
                /// width is 200, and the source width is 33, then left = 100 - 16 + 100 = 184 and
                /// right = 217. Top and bottom are worked out the same way from the heights.
                /// </summary>
                NancyRect GetRenderDest(NancyRect renderSrc, NancyRect onScreen)
                {
                    int left = NancyRect.Width(onScreen) / 2 - NancyRect.Width(renderSrc) / 2 + onScreen.left;
                    int right = left + NancyRect.Width(renderSrc);

                    int top = NancyRect.Height(onScreen) / 2 - NancyRect.Height(renderSrc) / 2 + onScreen.top;
                    int bottom = top + NancyRect.Height(renderSrc);

                    // Only the vertical position moves; the height stays that of renderSrc.
                    if (!Globals.APP.fourByThree)
                    {
                        // Move the cursor down 16 steps
                        top += 16;
                        bottom += 16;
                    }

                    return NancyRect.LTRB(left, top, right, bottom);
                }

                [MonoPInvokeCallback(typeof(LuaCallback))]
                public static int LuaReset(IntPtr luaState)
                {
                    // Argument 1 must be userdata of type "ND.Hotspot"; the callback returns no
                    // Lua values.
                    Lever.CAR.Hotspot hotspot = Lua.Param.GetUD(luaState, "ND.Hotspot", 1) as Lever.CAR.Hotspot;

                    hotspot.Reset(true);

                    return 0;
                }

                [MonoPInvokeCallback(typeof(LuaCallback))]
                public static int LuaResetInactive(IntPtr luaState)
                {
                    Lever.CAR.Hotspot hotspot = Lua.Param.GetUD(luaState, "ND.Hotspot", 1) as Lever.CAR.Hotspot;

                    hotspot.Reset(false);

                    return 0;
                }

                [MonoPInvokeCallback(typeof(LuaCallback))]
                public static int LuaRestart(IntPtr luaState)
                {
                    Lever.CAR.Hotspot hotspot = Lua.Param.GetUD(luaState, "ND.Hotspot", 1) as Lever.CAR.Hotspot;

                    // Activates the hotspot before resetting it.
                    hotspot.SetActive(true);
                    hotspot.Reset(true);

                    return 0;
                }
            }
        }
    }
}
