/*
 * Exposes the flag store Systems.Lever.Flags to Lua as a Flags object: reading a field returns
 * that flag as a boolean, writing stores argument 3 as a boolean, and All returns a table of every
 * flag. Names go through AcroToUpper before lookup, and unknown names raise a Lua error.
 */
using KeraLua;
using System;

namespace LORMETRO
{
	public partial class Lua
	{
		public class Flags : GlobalAPI
		{
			public Flags()
				: base("Flags", typeof(Flags))
			{ }

			// here we initialize the metatable and establish our metamethods
			public override void PushMetatable(KeraLua.LuaState luaState)
			{
				if (Metatable.NeedsInit(luaState, "ND.Flags"))
				{
					Table.SetFunction(luaState, "__index", OnIndex, -1);
					Table.SetFunction(luaState, "__newindex", OnNewIndex, -1);
				}
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int OnIndex(IntPtr luaState)
			{
				Flags fl = Param.GetUD(luaState, "ND.Flags", 1) as Flags;
				string fstr = Param.GetString(luaState, 2);

				string fUpper = fstr.AcroToUpper();

				// The flag store is checked before the ALL name, so a flag whose normalised name
				// is ALL would be read as a boolean and the All function would not be returned.
				if (Systems.Lever.Flags.Contains(fUpper))
				{
					KeraLua.Lua.LuaPushBoolean(luaState, Systems.Lever.Flags.Get(fUpper) ? 1 : 0);
					return 1;
				}
				else if (fUpper == "ALL")
				{
					return Return.Function(luaState, LuaAll);
				}

				else
				{
					return KeraLua.Lua.LuaLError(luaState, "There is no flag " + fstr);
				}
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int OnNewIndex(IntPtr luaState)
			{
				Flags fl = Param.GetUD(luaState, "ND.Flags", 1) as Flags;
				string fstr = Param.GetString(luaState, 2);

				string fUpper = fstr.AcroToUpper();

				if (Systems.Lever.Flags.Contains(fUpper))
				{
					Systems.Lever.Flags.Set(fUpper, Param.GetBool(luaState, 3));
					return 1;
				}
				else
				{
					return KeraLua.Lua.LuaLError(luaState, "There is no flag " + fstr);
				}
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int LuaAll(IntPtr luaState)
			{
				Flags fl = Param.GetUD(luaState, "ND.Flags", 1) as Flags;

				KeraLua.Lua.LuaNewTable(luaState);
				foreach (var kvp in Systems.Lever.Flags.GetAll())
				{
					KeraLua.Lua.LuaPushString(luaState, kvp.Key);
					KeraLua.Lua.LuaPushBoolean(luaState, kvp.Value ? 1 : 0);
					// Key and value sit at -2 and -1 above the new table at -3; LuaSetTable pops
					// both, leaving the table on top for the next pair and for the single return
					// value.
					KeraLua.Lua.LuaSetTable(luaState, -3);
				}
				return 1;
			}
		}
	}

}
