/*
 * Gives Lua scripts a read-only Cursor object: __index returns the mouse point for activePoint,
 * adjusted when Globals.APP.fourByThree is false, and double-click state for leftDouble and
 * rightDouble, while any other read and every write raise a Lua error.
 */
using KeraLua;
using System;

namespace LORMETRO
{
	public partial class Lua
	{
		public class Cursor : GlobalAPI
		{
			public Cursor()
				: base("Cursor", typeof(Cursor))
			{ }

			// here we initialize the metatable and establish our metamethods
			public override void PushMetatable(KeraLua.LuaState luaState)
			{
				if (Metatable.NeedsInit(luaState, "ND.Cursor"))
				{
					Table.SetFunction(luaState, "__index", OnIndex, -1);
					Table.SetFunction(luaState, "__newindex", OnNewIndex, -1);
				}
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int OnIndex(IntPtr luaState)
			{
				Cursor cu = Param.GetUD(luaState, "ND.Cursor", 1) as Cursor;
				string fstr = Param.GetString(luaState, 2);

				if (fstr.CompareTo("activePoint") == 0)
				{
					NancyVector pt = Event.CManager.MousePt();

					// Example with uiFrameRight false: a mouse point (100, 200) becomes
					// (100*0.90061563+11, 200*0.8984375), about (101.06, 179.69); with
					// uiFrameRight true the x offset is 93 instead of 11, and y is only ever
					// scaled.
					if (!Globals.APP.fourByThree)
					{
						float correctPercentW = 0.90061563f;
						float correctPercentH = 0.8984375f;

						pt.x *= correctPercentW;
						pt.y *= correctPercentH;

						float shiftX = 11;
						float shiftY = 0;

						if (Globals.APP.uiFrameRight)
							pt.x += 93;
						else
							pt.x += shiftX;

						pt.y += shiftY;
					}


					return PointHelper.Push(luaState, pt);
				}

				if (fstr.CompareTo("leftDouble") == 0)
				{
					return Return.Bool(luaState, Event.CManager.IsLeftDouble());
				}

				if (fstr.CompareTo("rightDouble") == 0)
				{
					return Return.Bool(luaState, Event.CManager.IsRightDouble());
				}

				// Any other key ends here, so a misspelled field fails loudly in the script
				// instead of reading as nil.
				return KeraLua.Lua.LuaLError(luaState, "Cannot get field " + fstr + " of Cursor");
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int OnNewIndex(IntPtr luaState)
			{
				Cursor cu = Param.GetUD(luaState, "ND.Cursor", 1) as Cursor;
				string fstr = Param.GetString(luaState, 2);


				return KeraLua.Lua.LuaLError(luaState, "Cannot set field " + fstr + " of Cursor");
			}
		}
	}

}
