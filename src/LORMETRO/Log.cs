/*
 * Gives Lua scripts a global Log table whose Write and Warn pass a message to Systems.Lever.Log at
 * info or warning level. Both read the message from argument 2 and an optional argument 3. When no
 * non-empty tag string is given, the full message becomes the tag, and file is cut to the text
 * after its last backslash.
 */
using LuaApi = KeraLua.Lua;

namespace LORMETRO
{
    public partial class Lua
    {
        public class Log : GlobalAPI
        {
            public Log() : base("Log", typeof(Log)) {}

            public override void PushMetatable(KeraLua.LuaState luaState)
            {
                if (Metatable.NeedsInit(luaState, "ND.Log"))
                {
                    Table.SetFunction(luaState, "__index", Metatable.OnIndex);
                    Table.SetFunction(luaState, "Write", Write);
                    Table.SetFunction(luaState, "Warn", Warn);
                }
            }
            [MonoPInvokeCallback(typeof(LuaCallback))]
            static int Write(System.IntPtr luaState)
            {
                // Index 1 holds the Log object itself, so the message is argument 2.
                var log = Param.GetUD(luaState, "ND.Log") as Log;
                
                string file = Param.GetString(luaState, 2);
                string tag = string.Empty;
                int priority = 1;
                if (LuaApi.LuaGetTop(luaState) > 2 && (KeraLua.LuaType)LuaApi.LuaType(luaState, 3) == KeraLua.LuaType.String)
                {
                    tag = Param.GetString(luaState, 3);
                }
                else if (LuaApi.LuaGetTop(luaState) > 2 && (KeraLua.LuaType)LuaApi.LuaType(luaState, 3) == KeraLua.LuaType.Number)
                {
                    priority = LuaApi.LuaLCheckInteger(luaState, 3);
                }

                if (tag.Equals(string.Empty))
                {
                    tag = file;
                    file = file.Substring(file.LastIndexOf('\\') + 1);
                }
                Systems.Lever.Log.Info(file, tag);
                return 0;
            }
            [MonoPInvokeCallback(typeof(LuaCallback))]
            static int Warn(System.IntPtr luaState)
            {
                var log = Param.GetUD(luaState, "ND.Log") as Log;

                string file = Param.GetString(luaState, 2);
                string tag = string.Empty;
                int priority = 1;
                // LuaIsString is also true for numbers, so unlike Write, a numeric argument 3 is
                // taken as the tag here, not as the priority.
                if (LuaApi.LuaGetTop(luaState) > 2 && LuaApi.LuaIsString(luaState, 3) != 0)
                {
                    tag = Param.GetString(luaState, 3);
                }
                else if (LuaApi.LuaGetTop(luaState) > 2 && LuaApi.LuaIsNumber(luaState, 3))
                {
                    priority = LuaApi.LuaLCheckInteger(luaState, 3);
                }

                if (tag.Equals(string.Empty))
                {
                    tag = file;
                    file = file.Substring(file.LastIndexOf('\\') + 1);
                }

                Systems.Lever.Log.Warn(file, tag);
                return 0;
            }
        }
    }
}
