/*
 * Reads a cursor definition table from Lua into a CursorInit instance: four named cursor strings
 * are required, and every table-valued entry becomes a CursorData stored under its key normalised
 * by AcroToUpper.
 */
using System;
using KeraLua;

namespace LORMETRO
{
	public partial class Lua
	{
		public partial class CursorInit : InstanceAPI
		{
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int Create(System.IntPtr luaState)
			{
				CursorInit p = Param.GetUD(luaState, "ND.CursorInit", 1) as CursorInit;

				KeraLua.Lua.LuaLCheckType(luaState, 2, (int)LuaType.Table);

				// Dropping extra arguments leaves the definition table at index 2 and on top of
				// the stack, where the four lookups below read it.
				KeraLua.Lua.LuaSetTop(luaState, 2);

				// LuaLError raises the Lua error and does not return, so a missing field stops
				// Create before any later field is read.
				if (!Table.GetString(luaState, "default", ref p.defaultCursor))
					KeraLua.Lua.LuaLError(luaState, "CursorInit:Create fed with table that has no 'default' field");

				if (!Table.GetString(luaState, "rightNode", ref p.rightNodeCursor))
					KeraLua.Lua.LuaLError(luaState, "CursorInit:Create fed with table that has no 'rightNode' field");

				if (!Table.GetString(luaState, "leftNode", ref p.leftNodeCursor))
					KeraLua.Lua.LuaLError(luaState, "CursorInit:Create fed with table that has no 'leftNode' field");

				if (!Table.GetString(luaState, "uturnNode", ref p.uturnNodeCursor))
					KeraLua.Lua.LuaLError(luaState, "CursorInit:Create fed with table that has no 'uturnNode' field");

				// iterate over tables
				Table.Iter iter = new Table.Iter(luaState, 2, true);
				while (!iter.IsDone())
				{
					// value at Lua stack -1
					if (KeraLua.Lua.LuaIsTable(luaState, 4))
					{
						string cursorName = Param.GetString(luaState, 3).AcroToUpper();
						CursorData cursorData = new CursorData();

						// All three fields are required, and a missing source, activePt or ovl
						// raises the same error.
						if (!Table.GetRect(luaState, "source", ref cursorData.source, 4) ||
							!Table.GetPoint(luaState, "activePt", ref cursorData.activePt, 4) ||
							!Table.GetString(luaState, "ovl", ref cursorData.ovlName, 4))
						{
							return KeraLua.Lua.LuaLError(luaState, "Expecting fields source and activePt");
						}

						// Two keys that map to the same name after AcroToUpper, including two
						// spellings that differ only in case, are a Lua error.
						if (p.cursors.ContainsKey(cursorName))
							return KeraLua.Lua.LuaLError(luaState, "Cursor " + cursorName + " is defined twice");
						p.cursors.Add(cursorName, cursorData);
					}

					iter.Iterate();
				}
				return 0;
			}
		}
	}
}
