using System;
using System.Collections.Generic;
using KeraLua;

namespace LORMETRO
{
	public partial class Lua
	{
		/// <summary>
		/// Holds environment key and value strings collected from one Lua Create call.
		/// </summary>
		public class EnvInit : InstanceAPI
		{
			public Dictionary<string, string> envs = new Dictionary<string, string>();

			public EnvInit(string argExposeScene)
				: base("EnvInit", argExposeScene, typeof(EnvInit))
			{ }

			// here we initialize the metatable and establish our metamethods
			public override void PushMetatable(KeraLua.LuaState luaState)
			{
				if (Metatable.NeedsInit(luaState, "ND.EnvInit"))
				{
					Table.SetFunction(luaState, "__index", Metatable.OnIndex, -1);
					Table.SetFunction(luaState, "Create", Create, -1);
				}
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int Create(IntPtr luaState)
			{
				// Unlike the other Create methods, this one does no table type check or stack
				// trim, so it relies on the table being at 2 and nothing beyond it.
				EnvInit p = Param.GetUD(luaState, "ND.EnvInit", 1) as EnvInit;

				// iterate over tables
				Table.Iter iter = new Table.Iter(luaState, 2, true);
				while (!iter.IsDone())
				{
					// key at Lua stack -2
					string key = Param.GetString(luaState, 3);
					// value at Lua stack -1
					string value = Param.GetString(luaState, 4);

					// Lua table keys are already unique, but repeated Create calls on the same
					// instance can still collide, which is a Lua error.
					if (p.envs.ContainsKey(key))
						return KeraLua.Lua.LuaLError(luaState, "Environment " + key + " is defined twice");
					p.envs.Add(key, value);

					iter.Iterate();
				}
				return 0;
			}
		}
	}
}
