/*
 * Builds an AR object for a Lua call. It takes the instance userdata and a single table argument,
 * reads the table's optional localName field, and passes both to the factory delegate. The result
 * is registered with the instance, loads itself from the table and pushes itself.
 */
using System;
using KeraLua;
using UnityEngine;

namespace LORMETRO
{
	public partial class Lever
	{
		public partial class CScene
		{
			public partial class CInstance : Lua.ISerializeToLua
			{
				#region lua my args object
				
				private static class ARCreator<T>
				{
					public static void CreateAR(LuaState luaState, Func<LuaState, string, CInstance, Event.CHub, T> del)
					{
						CInstance instance = Lua.Param.GetUD(luaState, "ND.AR", 1) as CInstance;
						// Dropping the userdata and trimming the stack to one slot puts the table
						// at index 1, so the field read below lands at index 2.
						KeraLua.Lua.LuaRemove(luaState, 1);
						KeraLua.Lua.LuaSetTop(luaState, 1);
						KeraLua.Lua.LuaLArgCheck(luaState, KeraLua.Lua.LuaIsTable(luaState, 1), 1, "Expected a table as the parameter");
						string name = string.Empty;
						KeraLua.Lua.LuaGetField(luaState, 1, "localName");
						if (KeraLua.Lua.LuaIsString(luaState, 2) != 0)
						{
							name = KeraLua.Lua.LuaToString(luaState, 2);
						}
						KeraLua.Lua.LuaPop(luaState, 1);
						ErrHand.ASSERT(KeraLua.Lua.LuaGetTop(luaState) == 1); // should only be the table

						T ar = del(luaState, name, instance, instance.hub);
						CAR.BaseI iar = ar as CAR.BaseI;
						ErrHand.ASSERT(iar != null);
						instance.ars.Add(iar);
						iar.LoadFromLua();
						iar.PushSelf();
					}
				}

				#endregion
			}
		}
	}
}
