/*
 * Gives Lua a global Point table, where Point.origin yields a 2D point at (0, 0), and converts
 * NancyVector points to and from the save stream. Serialize writes a tag, the dimension and all
 * four components. Deserialize reads the dimension and the four floats back and rebuilds a vector
 * with that many components.
 */
namespace LORMETRO
{
    public partial class Lua
    {
        public partial class PointHelper : GlobalAPI
        {
            public PointHelper() : base("Point", typeof(PointHelper)) {}
            
            public static void Serialize(KeraLua.LuaState luaState, int stackIdx, OutputBuffer output)
            {
                output.Write("ND.Point");
                var value = Pull(luaState, stackIdx);

                // All four components are written even for 2D points, so Deserialize can always
                // read a fixed five values.
                output.Write(value.dimension);
                output.Write(value.x);
                output.Write(value.y);
                output.Write(value.z);
                output.Write(value.w);
            }

            public static void Deserialize(KeraLua.LuaState luaState, OutputBuffer input)
            {
                int dimension = input.GetNextInt();
                float x = input.GetNextFloat();
                float y = input.GetNextFloat();
                float z = input.GetNextFloat();
                float w = input.GetNextFloat();

                NancyVector returnValue;
                
                // Only the first dimension components are used, so a 2D point's stored z and w are
                // read and dropped. Any dimension other than 2, 3 or 4 pushes nothing.
                if (dimension == 2)
                    returnValue = new NancyVector(x, y);
                else if (dimension == 3)
                    returnValue = new NancyVector(x, y, z);
                else if (dimension == 4)
                    returnValue = new NancyVector(x, y, z, w);
                else
                {
                    ErrHand.ASSERT(false);
                    return;
                }

                Push(luaState, returnValue);
            }

            public override void PushMetatable(KeraLua.LuaState luaState)
            {
                if (Metatable.NeedsInit(luaState, "ND.PointHelper"))
                {
                    Table.SetFunction(luaState, "__index", HelperOnIndex);
                    Table.SetFunction(luaState, "New", New);
                }
            }
            
            [MonoPInvokeCallback(typeof(LuaCallback))]
            static int HelperOnIndex(System.IntPtr luaState)
            {
                var helper = Param.GetUD(luaState, "ND.PointHelper") as PointHelper;

                // Each access to Point.origin pushes a new point; other keys go to
                // Return.StaticData.
                var field = Param.GetString(luaState, 2);
                if (field.CompareTo("origin") == 0)
                {
                    NancyVector p = new NancyVector(0, 0);
                    return Push(luaState, p);
                }

                return Return.StaticData(luaState, true);
            }
        }
    }
}
