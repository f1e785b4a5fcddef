/*
 * Collects flag names from a Lua table's values into the flags list, normalising each with
 * AcroToUpper.
 */
using System;
using System.Collections.Generic;
using KeraLua;

namespace LORMETRO
{
	public partial class Lua
	{
		public class FlagsInit : InstanceAPI
		{
			public List<string> flags = new List<string>();

			public FlagsInit(string argExposeScene)
				: base("FlagsInit", argExposeScene, typeof(FlagsInit))
			{

			}

			// here we initialize the metatable and establish our metamethods
			public override void PushMetatable(KeraLua.LuaState luaState)
			{
				if (Metatable.NeedsInit(luaState, "ND.FlagsInit"))
				{
					Table.SetFunction(luaState, "__index", Metatable.OnIndex, -1);
					Table.SetFunction(luaState, "Create", Create, -1);
				}
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int Create(IntPtr luaState)
			{
				FlagsInit p = Param.GetUD(luaState, "ND.FlagsInit", 1) as FlagsInit;

				KeraLua.Lua.LuaLCheckType(luaState, 2, (int)LuaType.Table);

				// Extra arguments are dropped so that, during iteration, the key and value land at
				// indices 3 and 4.
				KeraLua.Lua.LuaSetTop(luaState, 2);

				// iterate over tables
				Table.Iter iter = new Table.Iter(luaState, 2, true);
				while (!iter.IsDone())
				{
					// value at Lua stack -1
					string flagName = Param.GetString(luaState, 4);
					// Only values are used; keys are ignored, and a name listed twice is added
					// twice because a List keeps duplicates.
					p.flags.Add(flagName.AcroToUpper());

					iter.Iterate();
				}
				return 0;
			}
		}
	}
}
