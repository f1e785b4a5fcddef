/*
 * Writes a Lua value to an output buffer as its Lua type code followed by a payload for that type,
 * recursing into tables. Tables become key and value pairs ended by a None code, and userdata goes
 * through Serialize. Types outside the listed cases raise a Lua error.
 */
using LuaApi = KeraLua.Lua;

namespace LORMETRO
{
    public partial class Lua
    {
        public partial class Save : GlobalAPI
        {

            void Recurse(KeraLua.LuaState luaState, OutputBuffer output, int stackIdx)
            {
                var type = LuaApi.LuaType(luaState, stackIdx);
                output.Write(type);
                switch (type)
                {
                    case (int)KeraLua.LuaType.None:
                    case (int)KeraLua.LuaType.Nil:
                        break;
                    case (int)KeraLua.LuaType.Boolean:
                        output.Write(Param.GetBool(luaState, stackIdx));
                        break;
                    case (int)KeraLua.LuaType.Number:
                        // R keeps enough digits to read the exact double back, and the invariant
                        // culture fixes the decimal separator whatever the locale.
                        output.Write(LuaApi.LuaToNumber(luaState, stackIdx).ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                        break;
                    case (int)KeraLua.LuaType.String:
                        output.Write(LuaApi.LuaToString(luaState, stackIdx));
                        break;
                    case (int)KeraLua.LuaType.Table:
                        var iter = new Table.Iter(luaState, stackIdx, false);
                        while (!iter.IsDone())
                        {
                            // Table.Iter leaves the current key at -2 and the value at -1, so each
                            // pair is written key first. A nested table is written in full before
                            // the next pair.
                            this.Recurse(luaState, output, -2);
                            this.Recurse(luaState, output, -1);
                            iter.Iterate();
                        }
                        // No table key can have type None, so this code marks where the pairs end.
                        output.Write((int)KeraLua.LuaType.None);
                        break;
                    case (int)KeraLua.LuaType.UserData:
                        if (!Serialize(luaState, stackIdx, output))
                            LuaApi.LuaLError(luaState, "Save:Data doesn't know that userdata type");
                        break;
                    default:
                        LuaApi.LuaLError(luaState, "Save:Data can only save tables, numbers, booleans, strings and nils");
                        break;
                }
            }
        }
    }
}
