/*
 * Registers font colors from a Lua table keyed by integer: each entry's value is read as a color
 * and passed straight to ExternalInterface.AddFontColor instead of being kept on the instance.
 */
using System;
using System.Collections.Generic;
using KeraLua;

namespace LORMETRO
{
	public partial class Lua
	{
		public class FontColorsInit : InstanceAPI
		{
			public Dictionary<int, NancyColor> colors;

			public FontColorsInit(string argExposeScene)
				: base("FontColorsInit", argExposeScene, typeof(FontColorsInit))
			{

			}

			// here we initialize the metatable and establish our metamethods
			public override void PushMetatable(KeraLua.LuaState luaState)
			{
				if (Metatable.NeedsInit(luaState, "ND.FontColorsInit"))
				{
					Table.SetFunction(luaState, "__index", Metatable.OnIndex, -1);
					Table.SetFunction(luaState, "Create", Create, -1);
				}
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int Create(IntPtr luaState)
			{
				FontColorsInit p = Param.GetUD(luaState, "ND.FontColorsInit", 1) as FontColorsInit;

				KeraLua.Lua.LuaLArgCheck(luaState, KeraLua.Lua.LuaIsTable(luaState, 2), 2,
					"Expected parameter to be a table");

				// iterate over tables
				Table.Iter iter = new Table.Iter(luaState, 2, true);
				// Each pass reads the key at -2 as an integer, raising a Lua error for any other
				// key, and the value at -1 as a color; entries handled before a failing one stay
				// registered.
				while (!iter.IsDone())
				{
					// key at Lua stack -2
					int key = KeraLua.Lua.LuaLCheckInteger(luaState, -2);
					// value at Lua stack -1
					NancyColor newCol = ColorHelper.Pull(luaState, -1);

					ExternalInterface.AddFontColor(key, newCol);

					iter.Iterate();
				}

				return 0;
			}

		}
	}
}
