/*
 * Exposes NancyTRS values to Lua. The global Matrix table builds identity, translation, scaling
 * and z-rotation values, and Push wraps each result as userdata whose ND.Matrix metatable adds
 * multiplication, equality, Inverse and point and direction transforms. Pull unwraps such userdata
 * from the stack, so the instance callbacks read their receiver with Pull on index 1 and return
 * new values through Push. Serialize and Deserialize write and read the sixteen affine entries in
 * one fixed order. The id that Push stores in each value lets the __gc handler release it.
 */
using LuaApi = KeraLua.Lua;

namespace LORMETRO
{
    public partial class Lua
    {
        public class MatrixHelper : GlobalAPI
        {
            public MatrixHelper() : base("Matrix", typeof(MatrixHelper)) {}

            public override void PushMetatable(KeraLua.LuaState luaState)
            {
                // __index routes field reads on the Matrix table to HelperOnIndex, so
                // Matrix.identity works as a property.
                if (Metatable.NeedsInit(luaState, "ND.MatrixHelper"))
                {
                    Table.SetFunction(luaState, "__index", HelperOnIndex);
                    Table.SetFunction(luaState, "New", New);
                    Table.SetFunction(luaState, "Translation", Translation);
                    // Each builder is registered under two names, so Translate and Translation run
                    // the same callback; the same pairing holds for Scale, RotateAxis and
                    // RotateAngle.
                    Table.SetFunction(luaState, "Translate", Translation);
                    Table.SetFunction(luaState, "Scaling", Scaling);
                    Table.SetFunction(luaState, "Scale", Scaling);
                    Table.SetFunction(luaState, "RotationAxis", RotationAxis);
                    Table.SetFunction(luaState, "RotateAxis", RotationAxis);
                    Table.SetFunction(luaState, "RotationAngle", RotationAngle);
                    Table.SetFunction(luaState, "RotateAngle", RotationAngle);
                    Table.SetFunction(luaState, "LookAt", LookAt);
                    Table.SetFunction(luaState, "Orthographic", Orthographic);
                    Table.SetFunction(luaState, "Perspective", Perspective);
                }
            }
            
            public static void Serialize(KeraLua.LuaState luaState, int stackIdx, OutputBuffer output)
            {
                output.Write("ND.Matrix");
                var value = Pull(luaState, stackIdx);

                output.Write(value.affine.m00);
                output.Write(value.affine.m01);
                output.Write(value.affine.m02);
                output.Write(value.affine.m03);
                output.Write(value.affine.m10);
                output.Write(value.affine.m11);
                output.Write(value.affine.m12);
                output.Write(value.affine.m13);
                output.Write(value.affine.m20);
                output.Write(value.affine.m21);
                output.Write(value.affine.m22);
                output.Write(value.affine.m23);
                output.Write(value.affine.m30);
                output.Write(value.affine.m31);
                output.Write(value.affine.m32);
                output.Write(value.affine.m33);
            }
            
            public static void Deserialize(KeraLua.LuaState luaState, OutputBuffer input)
            {
                // Every entry is overwritten in the order Serialize wrote them, m00 through m33;
                // reading them in any other order would scramble the matrix. The ND.Matrix tag is
                // not read here, so the buffer must already be past it.
                var value = new NancyTRS();
                value.affine.m00 = input.GetNextFloat();
                value.affine.m01 = input.GetNextFloat();
                value.affine.m02 = input.GetNextFloat();
                value.affine.m03 = input.GetNextFloat();
                value.affine.m10 = input.GetNextFloat();
                value.affine.m11 = input.GetNextFloat();
                value.affine.m12 = input.GetNextFloat();
                value.affine.m13 = input.GetNextFloat();
                value.affine.m20 = input.GetNextFloat();
                value.affine.m21 = input.GetNextFloat();
                value.affine.m22 = input.GetNextFloat();
                value.affine.m23 = input.GetNextFloat();
                value.affine.m30 = input.GetNextFloat();
                value.affine.m31 = input.GetNextFloat();
                value.affine.m32 = input.GetNextFloat();
                value.affine.m33 = input.GetNextFloat();

                Push(luaState, value);
            }

            
            [MonoPInvokeCallback(typeof(LuaCallback))]
            static int HelperOnIndex(System.IntPtr luaState)
            {
                // Index 2 holds the key. Matrix.identity pushes a new userdata holding
                // NancyTRS.identity on each access, and any other key is handed to
                // Return.StaticData.
                var helper = Param.GetUD(luaState, "ND.MatrixHelper") as MatrixHelper;

                var field = Param.GetString(luaState, 2);
                if (field == "identity")
                    return Push(luaState, NancyTRS.identity);

                return Return.StaticData(luaState, true);
            }
            
            [MonoPInvokeCallback(typeof(LuaCallback))]
            static int New(System.IntPtr luaState)
            {
                var helper = Param.GetUD(luaState, "ND.MatrixHelper") as MatrixHelper;    
                
                // Subtracting one skips the helper at index 1, so Matrix:New(m) counts as one
                // argument. That form returns a new userdata built from m through Pull and Push.
                // Sixteen arguments and unlisted counts raise a Lua error with the count in the
                // message.
                int nArgs = LuaApi.LuaGetTop(luaState) - 1;
                if (nArgs == 16)
                    return LuaApi.LuaLError(luaState, "1 matrix nowadays, not " + nArgs + " parameters.");
                else if (nArgs == 4)
                {
                    ErrHand.ASSERT(false);// I removed the Column support
                    return 0;
                }
                else if (nArgs == 1)
                {
                    var matrix = MatrixHelper.Pull(luaState, 2);
                    return Push(luaState, matrix);
                }
                else
                    return LuaApi.LuaLError(luaState, "Matrices can only be made from 16 numbers, 4 vectors or 1 matrix, not " + nArgs + " parameters.");
            }
            
            [MonoPInvokeCallback(typeof(LuaCallback))]
            static int Translation(System.IntPtr luaState)
            {
                var helper = Param.GetUD(luaState, "ND.MatrixHelper") as MatrixHelper;               

                // Arguments 2 to 4 must be numbers, or LuaLCheckNumber raises a Lua error naming
                // the bad argument. Each double is narrowed to float before NancyTRS.T builds the
                // value.
                var matrix = NancyTRS.T((float)LuaApi.LuaLCheckNumber(luaState, 2), (float)LuaApi.LuaLCheckNumber(luaState, 3), (float)LuaApi.LuaLCheckNumber(luaState, 4));

                return Push(luaState, matrix);
            }
            
            [MonoPInvokeCallback(typeof(LuaCallback))]
            static int Scaling(System.IntPtr luaState)
            {
                var helper = Param.GetUD(luaState, "ND.MatrixHelper") as MatrixHelper;

                
                // Same argument rules as Translation, with the three values passed to NancyTRS.S.
                var matrix = NancyTRS.S((float)LuaApi.LuaLCheckNumber(luaState, 2), (float)LuaApi.LuaLCheckNumber(luaState, 3), (float)LuaApi.LuaLCheckNumber(luaState, 4));

                return Push(luaState, matrix);
            }
            
            [MonoPInvokeCallback(typeof(LuaCallback))]
            static int RotationAxis(System.IntPtr luaState)
            {
                return LuaApi.LuaLError(luaState, "Rotation Axis? Seriously? Gaahhhhhhh.");
            }
            [MonoPInvokeCallback(typeof(LuaCallback))]
            static int RotationAngle(System.IntPtr luaState)
            {
                var helper = Param.GetUD(luaState, "ND.MatrixHelper") as MatrixHelper;   
                // The axis letter is compared case-insensitively, so Z and z both reach NancyTRS.R
                // with the angle narrowed to float. x and y raise a Lua error, and any other
                // string raises an argument error on argument 2.
                string axis = Param.GetString(luaState, 2);
                float angle = (float)LuaApi.LuaLCheckNumber(luaState, 3);
                NancyTRS matrix;

                if (axis.Equals("x", System.StringComparison.InvariantCultureIgnoreCase))
                    return LuaApi.LuaLError(luaState, "we don't support rotation around x");// I removed X and Y support because we wont use them.
                else if (axis.Equals("y", System.StringComparison.InvariantCultureIgnoreCase))
                    return LuaApi.LuaLError(luaState, "we don't support rotation around y");
                else if (axis.Equals("z", System.StringComparison.InvariantCultureIgnoreCase))
                    matrix = NancyTRS.R(angle);
                else
                    return LuaApi.LuaLArgError(luaState, 2, "Axis must be x, y or z. And x and y aren't supported :-)");

                return Push(luaState, matrix);
            }
            
            [MonoPInvokeCallback(typeof(LuaCallback))]
            static int LookAt(System.IntPtr luaState)
            {
                return LuaApi.LuaLError(luaState, "LookAt? Seriously? Gaahhhhhhh.");
            }
            
            [MonoPInvokeCallback(typeof(LuaCallback))]
            static int Orthographic(System.IntPtr luaState)
            {
                return LuaApi.LuaLError(luaState, "Orthographic? Seriously? Gaahhhhhhh.");
            }
            
            [MonoPInvokeCallback(typeof(LuaCallback))]
            static int Perspective(System.IntPtr luaState)
            {
                return LuaApi.LuaLError(luaState, "Perspective? Seriously? Gaahhhhhhh.");
            }
            
            public static int Push(KeraLua.LuaState luaState, NancyTRS m)
            {
                // PushValueTypeUD leaves the new userdata on top of the stack. Its returned id is
                // stored in uniqueLuaID, which ACRO_OnGc later hands to DestroyValueTypeUD.
                m.uniqueLuaID = Param.PushValueTypeUD(luaState, m);

                // NeedsInit leaves the ND.Matrix metatable above the userdata and fills it only on
                // first use. LuaSetMetatable(-2) then attaches that metatable and pops it, so only
                // the matrix remains, matching the return of 1.
                if (Metatable.NeedsInit(luaState, "ND.Matrix"))
                {
                    Table.SetFunction(luaState, "__index", InstanceOnIndex);
                    Table.SetFunction(luaState, "__newindex", InstanceOnNewIndex);

                    Table.SetFunction(luaState, "__mul", OnMultiply);
                    Table.SetFunction(luaState, "__eq", OnIsEqual);

                    Table.SetFunction(luaState, "__gc", ACRO_OnGc);

                    Table.SetFunction(luaState, "Inverse", Inverse);
                    Table.SetFunction(luaState, "Transpose", Transpose);
                    Table.SetFunction(luaState, "TransformCoord", TransformCoord);
                    Table.SetFunction(luaState, "TransformNormal", TransformNormal);
                }

                LuaApi.LuaSetMetatable(luaState, -2);
                return 1;
            }
            
            public static NancyTRS Pull(KeraLua.LuaState luaState, int stackIdx)
            {
                return (NancyTRS)Param.GetUD(luaState, "ND.Matrix", stackIdx);
            }
            
            [MonoPInvokeCallback(typeof(LuaCallback))]
            static int ACRO_OnGc(System.IntPtr luaState)
            {
                // Runs when Lua collects a matrix userdata and releases the entry under the id
                // recorded by Push; it returns no values.
                var data = (NancyTRS)Param.GetUD(luaState, "ND.Matrix");
                Param.DestroyValueTypeUD(data.uniqueLuaID);
                return 0;
            }
            
            [MonoPInvokeCallback(typeof(LuaCallback))]
            public static int InstanceOnIndex(System.IntPtr luaState)
            {
                var m = MatrixHelper.Pull(luaState, 1);
                
                // A numeric key such as m[1] raises a Lua error; every other key goes to
                // Return.StaticData.
                if (LuaApi.LuaIsNumber(luaState, 2))
                {
                    return LuaApi.LuaLError(luaState, "Accessing matrix (now TRS) by numbered field is not supported");                   
                }

                return Return.StaticData(luaState, true);
            }
            
            [MonoPInvokeCallback(typeof(LuaCallback))]
            public static int InstanceOnNewIndex(System.IntPtr luaState)
            {
                // Assigning any field of a matrix raises a Lua error, whatever the key.
                return LuaApi.LuaLError(luaState, "Accessing matrix (now TRS) by numbered field is not supported");
            }

            [MonoPInvokeCallback(typeof(LuaCallback))]
            public static int OnMultiply(System.IntPtr luaState)
            {
                // Lua passes the left operand at index 1 and the right at index 2, so a * b in a
                // script multiplies in that same order, which matters because matrix products do
                // not commute. Both operands must be matrix userdata, and the product is pushed as
                // a new one.
                var a = MatrixHelper.Pull(luaState, 1);
                var b = MatrixHelper.Pull(luaState, 2);
                return Push(luaState, a * b);
            }
            
            [MonoPInvokeCallback(typeof(LuaCallback))]
            public static int OnIsEqual(System.IntPtr luaState)
            {
                // Lua calls __eq only when both operands are userdata and not the same object; the
                // answer comes from NancyTRS == on the two values.
                var a = MatrixHelper.Pull(luaState, 1);
                var b = MatrixHelper.Pull(luaState, 2);
                return Return.Bool(luaState, a == b);
            }

            [MonoPInvokeCallback(typeof(LuaCallback))]
            public static int Inverse(System.IntPtr luaState)
            {
                var m = MatrixHelper.Pull(luaState, 1);
                return MatrixHelper.Push(luaState, NancyTRS.Inverse(m));
            }
            
            [MonoPInvokeCallback(typeof(LuaCallback))]
            public static int Transpose(System.IntPtr luaState)
            {
                return LuaApi.LuaLError(luaState, "Transpose? Seriously? Gaahhhhhhh.");
            }
            
            [MonoPInvokeCallback(typeof(LuaCallback))]
            public static int TransformCoord(System.IntPtr luaState)
            {
                // The point starts at argument 2 and is read into x and y by Param.GetXY. The
                // vector gets z = 0 and w = 1, the homogeneous form of a position, before going
                // through NancyVector.TransformCoord; the result goes back through
                // VectorHelper.Push.
                var m = Pull(luaState, 1);
                double x = 0, y = 0;
                Param.GetXY(luaState, ref x, ref y, 2, true);
                var v = new NancyVector((float)x, (float)y, 0, 1);
                NancyVector r = NancyVector.TransformCoord(v, m);
                VectorHelper.Push(luaState, r);
                return 1;
            }
            [MonoPInvokeCallback(typeof(LuaCallback))]
            public static int TransformNormal(System.IntPtr luaState)
            {
                var m = Pull(luaState, 1);
                double x = 0, y = 0;
                Param.GetXY(luaState, ref x, ref y, 2, true);
                // Unlike TransformCoord, the vector gets w = 0, the homogeneous form of a
                // direction, and goes through NancyVector.TransformNormal.
                var v = new NancyVector((float)x, (float)y, 0, 0);
                VectorHelper.Push(luaState, NancyVector.TransformNormal(v, m));
                return 1;
            }
        }
    }
}
