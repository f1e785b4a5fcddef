/*
 * Gives Lua a global Path table whose New takes an array of waypoint tables, such as
 * Path:New{{time = 0, x = 1}, {time = 2, x = 5}}, and returns a Path built from them as userdata.
 */
using LuaApi = KeraLua.Lua;

namespace LORMETRO
{
    public partial class Lua
    {
        public class PathHelper : GlobalAPI
        {
            public PathHelper() : base("Path", typeof(PathHelper)) { }

            public override void PushMetatable(KeraLua.LuaState luaState)
            {
                if (Metatable.NeedsInit(luaState, "ND.PathHelper"))
                {
                    Table.SetFunction(luaState, "__index", Metatable.OnIndex);

                    Table.SetFunction(luaState, "New", New);
                }
            }
            [MonoPInvokeCallback(typeof(LuaCallback))]
            static int New(System.IntPtr luaState)
            {
                var helper = Param.GetUD(luaState, "ND.PathHelper") as PathHelper;

                if (!LuaApi.LuaIsTable(luaState, 2))
                    return LuaApi.LuaLError(luaState, "Path:New must be fed a table as its sole parameter");

                var path = new Path();
                path.PushSelf(luaState); //Table is at stack, index -2

                // Each element i that HasField leaves on top sits just above the path, where
                // Path.AddWaypoint expects it. It is popped afterwards, so the path is on top
                // again for the return.
                for (int i = 1; Table.HasField(luaState, i, true, 2); i++)
                {
                    Path.AddWaypoint(luaState);
                    LuaApi.LuaPop(luaState, 1);
                }

                return 1;
            }
        }
    }
}
