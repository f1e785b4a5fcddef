/*
 * Collects font boot entries from Lua into the static FontsBoot.files list, one FontBootData per
 * table in the argument, each holding a name, a file and a number.
 */
using System;
using System.Collections.Generic;
using KeraLua;

namespace LORMETRO
{
	public partial class Lua
	{
		public class FontsBoot : InstanceAPI
		{
			public class FontBootData
			{
				public string file;
				public string name;
				public int number;
			}

			/// <summary>
			/// Static, so it is shared by every FontsBoot instance and keeps growing with each Init
			/// call.
			/// </summary>
			public static List<FontBootData> files = new List<FontBootData>();

			public FontsBoot(string argExposeScene)
				: base("FontsBoot", argExposeScene, typeof(FontsBoot))
			{

			}

			// here we initialize the metatable and establish our metamethods
			public override void PushMetatable(KeraLua.LuaState luaState)
			{
				if (Metatable.NeedsInit(luaState, "ND.FontsBoot"))
				{
					Table.SetFunction(luaState, "__index", Metatable.OnIndex, -1);
					Table.SetFunction(luaState, "Init", Init, -1);
				}
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int Init(IntPtr luaState)
			{
				FontsBoot p = Param.GetUD(luaState, "ND.FontsBoot", 1) as FontsBoot;

				KeraLua.Lua.LuaLArgCheck(luaState, KeraLua.Lua.LuaIsTable(luaState, 2), 2,
					"Expected parameter to be a table");

				// iterate over tables
				Table.Iter iter = new Table.Iter(luaState, 2, true);
				while (!iter.IsDone())
				{
					// Every value in the argument table must itself be a table; the first one that
					// is not raises a Lua error.
					KeraLua.Lua.LuaLArgCheck(luaState, KeraLua.Lua.LuaIsTable(luaState, -1), -1,
						"Expected fields to be tables");

					FontBootData d = new FontBootData();
					if (!Table.GetString(luaState, "name", ref d.name, -1) ||
						!Table.GetString(luaState, "file", ref d.file, -1) ||
						!Table.GetInt(luaState,    "number", ref d.number, -1))
					{
						// LuaLError raises and does not return, so an incomplete entry never
						// reaches files.Add.
						KeraLua.Lua.LuaLError(luaState, "All fonts must have name, file and number as fields");
					}

					files.Add(d);

					iter.Iterate();
				}

				return 0;
			}

		}
	}
}
