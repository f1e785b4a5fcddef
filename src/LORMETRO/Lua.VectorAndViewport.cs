/*
 * Exposes script objects to Lua through KeraLua: a variable table backed by Systems.Lever.Vars, a
 * vector type with arithmetic metamethods and helper methods, a viewport query object, a
 * window-init singleton, Z-depth helpers, and a store that collects bytes handed to a Lua writer
 * callback. Each API class registers its callbacks in a metatable only when Metatable.NeedsInit
 * reports that it must be built. The callbacks then fetch their receiver with Param.GetUD and read
 * arguments from stack index 2 onward. Vectors travel as value-type userdata: Push stores one and
 * attaches the ND.Vector metatable, Pull reads it back, field writes go through UpdateValueTypeUD,
 * and the __gc handler releases the entry by its uniqueLuaID. Vectors can also be written to and
 * rebuilt from an OutputBuffer in a fixed field order.
 */
using UnityEngine;
using KeraLua;

using System;
using System.Collections.Generic;
using System.Text;

using u8 = System.Byte;
using u16 = System.UInt16;
using u32 = System.UInt32;
using u64 = System.UInt64;

using s8 = System.SByte;
using s16 = System.Int16;
using s32 = System.Int32;
using s64 = System.Int64;

using f32 = System.Single; // yes, this is a typedef, sorry for confusion
using f64 = System.Double;

namespace LORMETRO
{
	public partial class Lua
	{
		/// <summary>
		/// Matches VectorHelper.Serialize and Deserialize: the serializer gets the stack slot of
		/// the value to write, while the deserializer reads from the buffer and leaves its result
		/// on the Lua stack.
		/// </summary>
		private delegate void SerializeCallback(LuaState luaState, int stackIdx, OutputBuffer output);
		private delegate void DeserializeCallback(LuaState luaState, OutputBuffer input);

		public partial class VarTableInit : InstanceAPI
		{
			/// <summary>
			/// Appends the string value of each entry of the table at argument 2 to self.vars, in
			/// the order the iterator visits them. A non-table argument raises a Lua error before
			/// anything is added.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int Create(System.IntPtr luaState)
			{
				VarTableInit self = Param.GetUD(luaState, "ND.VarTableInit") as VarTableInit;
				KeraLua.Lua.LuaLCheckType(luaState, 2, (int)LuaType.Table);

				// Dropping extra arguments leaves exactly the receiver and the table on the stack,
				// so the iterator's slots sit at fixed indexes and index 4 can be read as the
				// current entry's value on every step.
				KeraLua.Lua.LuaSetTop(luaState, 2);
				Table.Iter iterator = new Table.Iter(luaState, 2, true);
				while (iterator.IsDone() == false)
				{
					self.vars.Add(Param.GetString(luaState, 4));
					iterator.Iterate();
				}
				return 0;
			}
		}

		/// <summary>
		/// Lets scripts read and write Systems.Lever.Vars as if they were fields. Each name is
		/// passed through AcroToUpper before lookup.
		/// </summary>
		public class VarTable : GlobalAPI
		{
			public VarTable() : base("VarTable", typeof(VarTable)) { }

			public override void PushMetatable(LuaState luaState)
			{
				if (Metatable.NeedsInit(luaState, "ND.VarTable"))
				{
					Table.SetFunction(luaState, "__index", OnIndex);
					Table.SetFunction(luaState, "__newindex", OnNewIndex);
				}
			}

			#region Script Functions
			/// <summary>
			/// The normalized key is checked against Vars first, and only the raw key is compared
			/// with "All", so a variable always takes precedence over the All function. Unknown
			/// keys raise a Lua error that names the normalized key.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int OnIndex(System.IntPtr luaState)
			{
				VarTable self = Param.GetUD(luaState, "ND.VarTable") as VarTable;
				string key = Param.GetString(luaState, 2);
				string sKey = key.AcroToUpper();

				if (Systems.Lever.Vars.Contains(sKey) == true)
				{
					return Return.Double(luaState, Systems.Lever.Vars.Get(sKey));
				}
				else if (key.CompareTo("All") == 0)
				{
					return Return.Function(luaState, LuaAll);
				}
				else
				{
					return KeraLua.Lua.LuaLError(luaState, "VarTable does not have variable " + sKey);
				}
			}
			/// <summary>
			/// Only existing variables can be assigned; a new name is rejected rather than created.
			/// The value must be a number and is narrowed to float before it is stored.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int OnNewIndex(System.IntPtr luaState)
			{
				VarTable self = Param.GetUD(luaState, "ND.VarTable") as VarTable;
				string key = Param.GetString(luaState, 2);
				string sKey = key.AcroToUpper();

				if (Systems.Lever.Vars.Contains(sKey))
				{
					Systems.Lever.Vars.Set(sKey, (float)KeraLua.Lua.LuaLCheckNumber(luaState, 3));
					return 0;
				}
				return KeraLua.Lua.LuaLError(luaState, "VarTable does not have variable " + sKey);
			}

			/// <summary>
			/// Builds a fresh plain Lua table that maps each variable name to its current value, so
			/// later edits to that table do not reach Vars.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int LuaAll(System.IntPtr luaState)
			{
				VarTable self = Param.GetUD(luaState, "ND.VarTable") as VarTable;
				KeraLua.Lua.LuaNewTable(luaState);
				foreach (KeyValuePair<string, double> kvp in Systems.Lever.Vars.All())
				{
					KeraLua.Lua.LuaPushString(luaState, kvp.Key);
					KeraLua.Lua.LuaPushNumber(luaState, kvp.Value);
					// The table sits at -3 beneath the pushed key and value; LuaSetTable pops
					// both, which puts the table back on top for the next pair and for the single
					// return value.
					KeraLua.Lua.LuaSetTable(luaState, -3);
				}
				return 1;
			}
			#endregion
		}

		/// <summary>
		/// Global Vector object: scripts call New to build vectors and read origin from it, while
		/// Push attaches the instance metamethods below to every vector it creates.
		/// </summary>
		public class VectorHelper : GlobalAPI
		{
			public VectorHelper() : base("Vector", typeof(VectorHelper)) { }

			/// <summary>
			/// Field names are matched by string hash, computed once here, so indexing hashes the
			/// key once and then does integer comparisons. The pairs x/r, y/g, z/b and w/a each
			/// name the same component.
			/// </summary>
			static int xHash = "x".GetHashCode();
			static int yHash = "y".GetHashCode();
			static int zHash = "z".GetHashCode();
			static int wHash = "w".GetHashCode();
			static int rHash = "r".GetHashCode();
			static int gHash = "g".GetHashCode();
			static int bHash = "b".GetHashCode();
			static int aHash = "a".GetHashCode();
			static int lenHash = "len".GetHashCode();
			static int lengthHash = "length".GetHashCode();
			static int lenSqHash = "lenSq".GetHashCode();
			static int lengthSqHash = "lengthSq".GetHashCode();

			/// <summary>
			/// Writes the tag, then the dimension, then all four components whatever the dimension,
			/// so every record has the same layout after the tag.
			/// </summary>
			public static void Serialize(LuaState luaState, int stackIdx, OutputBuffer output)
			{
				output.Write("ND.Vector");

				NancyVector v = Pull(luaState, stackIdx);
				output.Write(v.dimension);
				output.Write(v.x);
				output.Write(v.y);
				output.Write(v.z);
				output.Write(v.w);
			}

			/// <summary>
			/// Reads fields in the order Serialize writes them after its tag. Dimensions 2, 3 and 4
			/// select the matching constructor; any other value fails the assertion and returns
			/// without pushing anything.
			/// </summary>
			public static void Deserialize(LuaState luaState, OutputBuffer input)
			{
				int dimension = input.GetNextInt();
				float x = input.GetNextFloat();
				float y = input.GetNextFloat();
				float z = input.GetNextFloat();
				float w = input.GetNextFloat();

				NancyVector v;
				if (dimension == 2)
				{
					v = new NancyVector(x, y);
				}
				else if (dimension == 3)
				{
					v = new NancyVector(x, y, z);
				}
				else if (dimension == 4)
				{
					v = new NancyVector(x, y, z, w);
				}
				else
				{
					ErrHand.ASSERT(false);
					return;
				}
				Push(luaState, v);
			}

			public override void PushMetatable(LuaState luaState)
			{
				if (Metatable.NeedsInit(luaState, "ND.VectorHelper"))
				{
					Table.SetFunction(luaState, "__index", HelperOnIndex);
					Table.SetFunction(luaState, "New", New);
				}
			}

			#region Script Functions
			/// <summary>
			/// origin yields a new vector (0, 0, 0, 1) on each access. Every other key falls
			/// through to Return.StaticData.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int HelperOnIndex(System.IntPtr luaState)
			{
				VectorHelper helper = Param.GetUD(luaState, "ND.VectorHelper") as VectorHelper;
				string key = Param.GetString(luaState, 2);

				if (key == "origin")
				{
					return Push(luaState, 0.0f, 0.0f);
				}
				return Return.StaticData(luaState, true);
			}

			/// <summary>
			/// Argument 1 is the helper itself, so argCount leaves it out. One argument either
			/// copies an existing vector or reads an x/y pair through Param.GetXY. Two or three
			/// numbers get w = 1, plus z = 0 when z is missing, and four numbers set every
			/// component. Example: Vector:New(3, 4) makes top 3 and argCount 2, giving (3, 4, 0,
			/// 1).
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int New(System.IntPtr luaState)
			{
				VectorHelper self = Param.GetUD(luaState, "ND.VectorHelper") as VectorHelper;
				int stackTop = KeraLua.Lua.LuaGetTop(luaState);
				int argCount = stackTop - 1;
				if (argCount < 1 || argCount > 4)
				{
					return KeraLua.Lua.LuaLError(luaState, "Only 2D, 3D and 4D vectors are supported");
				}

				NancyVector v;
				if (argCount == 1)
				{
					if (Metatable.CheckNoFail(luaState, "ND.Vector", 2))
					{ 
						v = Pull(luaState, 2);
					}
					else
					{
						double x = 0.0, y = 0.0;
						Param.GetXY(luaState, ref x, ref y, 2, false);
						v = new NancyVector((float)x, (float)y, 0.0f);
					}
				}
				else if (argCount == 2)
				{
					v = new NancyVector((float)KeraLua.Lua.LuaLCheckNumber(luaState, 2), (float)KeraLua.Lua.LuaLCheckNumber(luaState, 3), 0.0f, 1.0f);
				}
				else if (argCount == 3)
				{
					v = new NancyVector(
						(float)KeraLua.Lua.LuaLCheckNumber(luaState, 2),
						(float)KeraLua.Lua.LuaLCheckNumber(luaState, 3),
						(float)KeraLua.Lua.LuaLCheckNumber(luaState, 4),
						1.0f
					);
				}
				else
				{
					v = new NancyVector(
						(float)KeraLua.Lua.LuaLCheckNumber(luaState, 2),
						(float)KeraLua.Lua.LuaLCheckNumber(luaState, 3),
						(float)KeraLua.Lua.LuaLCheckNumber(luaState, 4),
						(float)KeraLua.Lua.LuaLCheckNumber(luaState, 5)
					);
				}

				return Push(luaState, v);
			}

			/// <summary>
			/// Every vector handed to Lua passes through here, so each one gets the full ND.Vector
			/// metatable. The id returned by PushValueTypeUD is kept in uniqueLuaID, which
			/// InstanceOnNewIndex and the __gc handler use to reach the stored entry.
			/// </summary>
			public static int Push(LuaState luaState, NancyVector v)
			{
				v.uniqueLuaID = Param.PushValueTypeUD(luaState, v);
				// The metatable is filled only on first use. In either case it ends up above the
				// new userdata, so LuaSetMetatable(-2) pops it and attaches it to that userdata,
				// leaving the vector on top as the one return value.
				if (Metatable.NeedsInit(luaState, "ND.Vector"))
				{
					Table.SetFunction(luaState, "__index", InstanceOnIndex);
					// InstanceOnNewIndex writes back through UpdateValueTypeUD, so a field
					// assignment from a script reaches the stored value.
					Table.SetFunction(luaState, "__newindex", InstanceOnNewIndex);

					Table.SetFunction(luaState, "__add", OnAdd);
					Table.SetFunction(luaState, "__sub", OnSubtract);
					Table.SetFunction(luaState, "__mul", OnMultiply);
					Table.SetFunction(luaState, "__div", OnDivide);
					Table.SetFunction(luaState, "__unm", OnNegate);
					Table.SetFunction(luaState, "__eq", OnIsEqual);
					Table.SetFunction(luaState, "__tostring", OnToString);
					Table.SetFunction(luaState, "__gc", ACRO_OnGc);

					// Methods share the metatable with the metamethods. Norm and Normalize are two
					// names for the same callback.
					Table.SetFunction(luaState, "Dot", ScriptDot);
					Table.SetFunction(luaState, "Cross", ScriptCross);
					Table.SetFunction(luaState, "Norm", ScriptNormalize);
					Table.SetFunction(luaState, "Normalize", ScriptNormalize);
					Table.SetFunction(luaState, "Lerp", ScriptLerp);
					Table.SetFunction(luaState, "Reflect", ScriptReflect);
					Table.SetFunction(luaState, "TransformCoord", TransformCoord);
					Table.SetFunction(luaState, "TransformNormal", TransformNormal);
				}

				KeraLua.Lua.LuaSetMetatable(luaState, -2);
				return 1;
			}
			public static int Push(LuaState luaState, float x, float y)
			{
				NancyVector v = new NancyVector(x, y, 0.0f, 1.0f);
				return Push(luaState, v);
			}
			public static int Push(LuaState luaState, float x, float y, float z)
			{
				NancyVector v = new NancyVector(x, y, z, 1.0f);
				return Push(luaState, v);
			}
			public static int Push(LuaState luaState, float x, float y, float z, float w)
			{
				NancyVector v = new NancyVector(x, y, z, w);
				return Push(luaState, v);
			}
			public static NancyVector Pull(LuaState luaState, int stackIdx)
			{
				return (NancyVector)Param.GetUD(luaState, "ND.Vector", stackIdx);
			}

			/// <summary>
			/// Runs when Lua collects a vector userdata and releases the stored entry that belongs
			/// to its id.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int ACRO_OnGc(System.IntPtr luaState)
			{
				NancyVector v = (NancyVector)Param.GetUD(luaState, "ND.Vector");
				Param.DestroyValueTypeUD(v.uniqueLuaID);
				return 0;
			}

			/// <summary>
			/// Numeric keys 1 to 4 map to x, y, z and w; any other number raises an argument error.
			/// String keys accept len/length and lenSq/lengthSq as computed values, plus the xyzw
			/// and rgba component names. Any other key, such as a method name like Dot, goes to
			/// Return.StaticData.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int InstanceOnIndex(System.IntPtr luaState)
			{
				NancyVector v = Pull(luaState, 1);

				// Numbers are tested before strings. LuaIsNumber also accepts numeric strings, so
				// v["2"] reads y just as v[2] does.
				if (KeraLua.Lua.LuaIsNumber(luaState, 2))
				{
					int index = KeraLua.Lua.LuaLCheckInteger(luaState, 2);
					switch (index)
					{
						case 1: return Return.Float(luaState, v.x);
						case 2: return Return.Float(luaState, v.y);
						case 3: return Return.Float(luaState, v.z);
						case 4: return Return.Float(luaState, v.w);
					}
					return KeraLua.Lua.LuaLArgError(luaState, 2, "Number must be [1, 4]");
				}

				string key = Param.GetString(luaState, 2);
				int hash = key.GetHashCode();
				if (hash == lenHash || hash == lengthHash)
				{
					return Return.Float(luaState, NancyVector.Length(v));
				}
				else if (hash == lenSqHash || hash == lengthSqHash)
				{
					return Return.Float(luaState, NancyVector.LengthSq(v));
				}
				else if (hash == xHash || hash == rHash)
				{
					return Return.Float(luaState, v.x);
				}
				else if (hash == yHash || hash == gHash)
				{
					return Return.Float(luaState, v.y);
				}
				else if (hash == zHash || hash == bHash)
				{
					return Return.Float(luaState, v.z);
				}
				else if (hash == wHash || hash == aHash)
				{
					return Return.Float(luaState, v.w);
				}
				return Return.StaticData(luaState, true);
			}

			/// <summary>
			/// The value is checked first, so a non-number value is rejected before the key is
			/// examined. Keys mirror InstanceOnIndex, except that len, length, lenSq and lengthSq
			/// cannot be assigned and raise the field error.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int InstanceOnNewIndex(System.IntPtr luaState)
			{
				NancyVector v = Pull(luaState, 1);
				float value = (float)KeraLua.Lua.LuaLCheckNumber(luaState, 3);

				if (KeraLua.Lua.LuaIsNumber(luaState, 2))
				{
					int index = KeraLua.Lua.LuaLCheckInteger(luaState, 2);
					switch (index)
					{
						case 1: v.x = value; break;
						case 2: v.y = value; break;
						case 3: v.z = value; break;
						case 4: v.w = value; break;
						default: return KeraLua.Lua.LuaLArgError(luaState, 2, "Number must be [1, 4]");
					}
				}
				else if (KeraLua.Lua.LuaIsString(luaState, 2) != 0)
				{
					string key = Param.GetString(luaState, 2);
					int hash = key.GetHashCode();
					if (hash == xHash || hash == rHash)
					{
						v.x = value;
					}
					else if (hash == yHash || hash == gHash)
					{
						v.y = value;
					}
					else if (hash == zHash || hash == bHash)
					{
						v.z = value;
					}
					else if (hash == wHash || hash == aHash)
					{
						v.w = value;
					}
					else
					{
						return KeraLua.Lua.LuaLArgError(luaState, 2, "Field must be one of: x, y, z, w, r, g, b, a");
					}
				}
				else
				{
					return KeraLua.Lua.LuaLArgError(luaState, 2, "key must be a string or a number");
				}

				// Reached only after a successful assignment, because every error path returns
				// before the stored entry is touched.
				Param.UpdateValueTypeUD(v.uniqueLuaID, v);
				return 0;
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int OnNewIndex(System.IntPtr luaState)
			{
				NancyVector v = Pull(luaState, 1);
				float value = (float)KeraLua.Lua.LuaLCheckNumber(luaState, 3);

				if (KeraLua.Lua.LuaIsNumber(luaState, 2))
				{
					int index = KeraLua.Lua.LuaLCheckInteger(luaState, 2);
					switch (index)
					{
						case 1: v.x = value; break;
						case 2: v.y = value; break;
						case 3: v.z = value; break;
						case 4: v.w = value; break;
						default: return KeraLua.Lua.LuaLArgError(luaState, 2, "Number must be [1, 4]");
					}
				}
				else if (KeraLua.Lua.LuaIsString(luaState, 2) != 0)
				{
					string key = Param.GetString(luaState, 2);
					int hash = key.GetHashCode();
					if (hash == xHash || hash == rHash)
					{
						v.x = value;
					}
					else if (hash == yHash || hash == gHash)
					{
						v.y = value;
					}
					else if (hash == zHash || hash == bHash)
					{
						v.z = value;
					}
					else if (hash == wHash || hash == aHash)
					{
						v.w = value;
					}
					else
					{
						return KeraLua.Lua.LuaLArgError(luaState, 2, "Field must be one of: x, y, z, w, r, g, b, a");
					}
				}
				else
				{
					return KeraLua.Lua.LuaLArgError(luaState, 2, "key must be a string or a number");
				}
				return 0;
			}

			/// <summary>
			/// Each arithmetic metamethod pushes its result as a new vector userdata and leaves
			/// both operands' stored entries unchanged.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int OnAdd(System.IntPtr luaState)
			{
				NancyVector left = Pull(luaState, 1);
				NancyVector right = Pull(luaState, 2);
				return Push(luaState, left + right);
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int OnSubtract(System.IntPtr luaState)
			{
				NancyVector left = Pull(luaState, 1);
				NancyVector right = Pull(luaState, 2);
				return Push(luaState, left - right);
			}

			/// <summary>
			/// Lua calls __mul when either operand is a vector, so both sides are checked. Vector
			/// times vector uses the vector product operator. A number on either side scales the
			/// vector, and both orders use scalar * v, so 2 * v and v * 2 give the same result.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int OnMultiply(System.IntPtr luaState)
			{
				bool leftIsVector = Metatable.CheckNoFail(luaState, "ND.Vector", 1);
				bool rightIsVector = Metatable.CheckNoFail(luaState, "ND.Vector", 2);

				if (leftIsVector && rightIsVector)
				{
					NancyVector left = Pull(luaState, 1);
					NancyVector right = Pull(luaState, 2);
					return Push(luaState, left * right);
				}
				else if (leftIsVector && !rightIsVector)
				{
					NancyVector v = Pull(luaState, 1);
					float scalar = (float)KeraLua.Lua.LuaLCheckNumber(luaState, 2);
					return Push(luaState, scalar * v);
				}
				else if (!leftIsVector && rightIsVector)
				{
					float scalar = (float)KeraLua.Lua.LuaLCheckNumber(luaState, 1);
					NancyVector v = Pull(luaState, 2);
					return Push(luaState, scalar * v);
				}

				// Reached only when neither operand carries the ND.Vector metatable.
				ErrHand.ASSERT(false);
				return 0;
			}

			/// <summary>
			/// Vector / vector and vector / number are supported. A number on the left falls
			/// through to the Lua error, because there is no scalar-by-vector form.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int OnDivide(System.IntPtr luaState)
			{
				bool leftIsVector = Metatable.CheckNoFail(luaState, "ND.Vector", 1);
				bool rightIsVector = Metatable.CheckNoFail(luaState, "ND.Vector", 2);

				if (leftIsVector && rightIsVector)
				{
					NancyVector left = Pull(luaState, 1);
					NancyVector right = Pull(luaState, 2);
					return Push(luaState, left / right);
				}
				else if (leftIsVector && !rightIsVector)
				{
					NancyVector v = Pull(luaState, 1);
					float scalar = (float)KeraLua.Lua.LuaLCheckNumber(luaState, 2);
					return Push(luaState, v / scalar);
				}

				return KeraLua.Lua.LuaLError(luaState, "Cannot divide a scalar by a vector");
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int OnNegate(System.IntPtr luaState)
			{
				NancyVector v = Pull(luaState, 1);
				return Push(luaState, -v);
			}

			/// <summary>
			/// Equality is decided by NancyVector's == operator on the pulled values, not by
			/// userdata identity.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int OnIsEqual(System.IntPtr luaState)
			{
				NancyVector left = Pull(luaState, 1);
				NancyVector right = Pull(luaState, 2);
				return Return.Bool(luaState, left == right);
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int OnToString(System.IntPtr luaState)
			{
				NancyVector v = Pull(luaState, 1);
				return Return.String(luaState, NancyVector.ToString(v));
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int ScriptDot(System.IntPtr luaState)
			{
				NancyVector left = Pull(luaState, 1);
				NancyVector right = Pull(luaState, 2);
				return Return.Float(luaState, NancyVector.Dot(left, right));
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int ScriptCross(System.IntPtr luaState)
			{
				NancyVector left = Pull(luaState, 1);
				NancyVector right = Pull(luaState, 2);
				return Push(luaState, NancyVector.Cross(left, right));
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int ScriptNormalize(System.IntPtr luaState)
			{
				NancyVector v = Pull(luaState, 1);
				return Push(luaState, NancyVector.Norm(v));
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int ScriptLerp(System.IntPtr luaState)
			{
				NancyVector from = Pull(luaState, 1);
				NancyVector to = Pull(luaState, 2);
				float t = (float)KeraLua.Lua.LuaLCheckNumber(luaState, 3);
				return Push(luaState, NancyVector.Lerp(from, to, t));
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int ScriptReflect(System.IntPtr luaState)
			{
				NancyVector v = Pull(luaState, 1);
				NancyVector normal = Pull(luaState, 2);
				return Push(luaState, NancyVector.Reflect(v, normal));
			}

			/// <summary>
			/// Treats the vector as a 2D point: z is forced to 0 and w to 1 before the transform,
			/// and only the resulting x and y are kept. Example: (3, 4, 9, 2) is transformed as (3,
			/// 4, 0, 1).
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int TransformCoord(System.IntPtr luaState)
			{
				NancyVector v = Pull(luaState, 1);
				NancyVector point = new NancyVector(v.x, v.y, 0.0f, 1.0f);
				NancyTRS matrix = MatrixHelper.Pull(luaState, 2);
				NancyVector transformed = NancyVector.TransformCoord(point, matrix);
				return Push(luaState, new NancyVector(transformed.x, transformed.y));
			}

			/// <summary>
			/// Unlike TransformCoord, this passes the full vector to NancyVector.TransformNormal
			/// and pushes its result unchanged.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int TransformNormal(System.IntPtr luaState)
			{
				NancyVector v = Pull(luaState, 1);
				NancyTRS matrix = MatrixHelper.Pull(luaState, 2);
				return Push(luaState, NancyVector.TransformNormal(v, matrix));
			}
			#endregion
		}

		/// <summary>
		/// Read-only global; no __newindex is registered for it.
		/// </summary>
		public class Viewport : GlobalAPI
		{
			public Viewport() : base("Viewport", typeof(Viewport)) { }

			public override void PushMetatable(LuaState luaState)
			{
				if (Metatable.NeedsInit(luaState, "ND.Viewport"))
				{
					Table.SetFunction(luaState, "__index", OnIndex);
				}
			}

			#region Script Functions
			/// <summary>
			/// size, location, uiLocation and windowSize each return the current screen rect from
			/// ExternalInterface. uiSize is a fixed rect at the origin: 1024 by 768 when
			/// Globals.APP.fourByThree is set, otherwise 1280 by 800.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int OnIndex(System.IntPtr luaState)
			{
				Viewport self = Param.GetUD(luaState, "ND.Viewport") as Viewport;
				string key = Param.GetString(luaState, 2);

				if (key == "size")
				{
					return RectHelper.Push(luaState, ExternalInterface.GetScreenRect());
				}
				else if (key == "uiSize")
				{
					return RectHelper.Push(luaState, NancyRect.LTWH(0, 0,
						(Globals.APP.fourByThree) ? 1024 : 1280, (Globals.APP.fourByThree) ? 768 : 800));
				}
				else if (key == "location")
				{
					return RectHelper.Push(luaState, ExternalInterface.GetScreenRect());
				}
				else if (key == "uiLocation")
				{
					return RectHelper.Push(luaState, ExternalInterface.GetScreenRect());
				}
				else if (key == "windowSize")
				{
					return RectHelper.Push(luaState, ExternalInterface.GetScreenRect());
				}
				return Return.StaticData(luaState, true);
			}
			#endregion
		}

		/// <summary>
		/// Only one instance built with an expose-scene argument may exist at a time. That
		/// constructor asserts s_singleton is empty and registers itself, and Destroy clears the
		/// slot so another instance can be made.
		/// </summary>
		public class WindowInit : InstanceAPI
		{
			public static WindowInit s_singleton = null;

			public string title;
			public string exposeScene;

			public WindowInit() : base("WindowInit", null, typeof(WindowInit))
			{
				m_argExposeScene = exposeScene;
			}

			public WindowInit(string argExposeScene) : base("WindowInit", argExposeScene, typeof(WindowInit))
			{
				ErrHand.ASSERT(s_singleton == null);
				s_singleton = this;

				title = String.Empty;
			}

			public void Copy(WindowInit src)
			{
				title = src.title;
				exposeScene = src.exposeScene;
			}

			public void Destroy()
			{
				s_singleton = null;
				base.Destroy();
			}

			public override void PushMetatable(LuaState luaState)
			{
				if (Metatable.NeedsInit(luaState, "ND.WindowInit"))
				{
					Table.SetFunction(luaState, "__index", Metatable.OnIndex);
					Table.SetFunction(luaState, "Create", Create);
				}
			}

			#region Script Functions
			/// <summary>
			/// Requires the singleton, so the argument constructor must have run before scripts
			/// call Create. It copies title and exposeScene from the receiver userdata into the
			/// singleton, then overwrites title from a 'title' field read through Table.GetString.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			public static int Create(System.IntPtr luaState)
			{
				s_singleton.Copy(Param.GetUD(luaState, "ND.WindowInit") as WindowInit);
				if (Table.GetString(luaState, "title", ref s_singleton.title) == false)
				{
					KeraLua.Lua.LuaLError(luaState, "Input table must have a 'title' field");
				}
				return 0;
			}
			#endregion
		}

		/// <summary>
		/// Z-depth helpers in which larger values are closer. Closer adds the magnitude of the
		/// amount and Farther subtracts it, so the amount's sign never changes the direction.
		/// </summary>
		public class ZHelper : GlobalAPI
		{
			public ZHelper() : base("Z", typeof(ZHelper)) { }

			public override void PushMetatable(LuaState luaState)
			{
				if (Metatable.NeedsInit(luaState, "ND.ZHelper"))
				{
					Table.SetFunction(luaState, "__index", OnIndex);
					Table.SetFunction(luaState, "Closer", Closer);
					Table.SetFunction(luaState, "Farther", Farther);
				}
			}

			/// <summary>
			/// Example: Closer(-2, 5) gives 5 + 2 = 7, and Farther(-2, 5) gives 3.
			/// </summary>
			private static double Closer(double amount, double from)
			{
				return from + NancyMath.Abs(amount);
			}
			private static double Farther(double amount, double from)
			{
				return from - NancyMath.Abs(amount);
			}

			#region Script Functions
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int OnIndex(System.IntPtr luaState)
			{
				ZHelper self = Param.GetUD(luaState, "ND.ZHelper") as ZHelper;
				string key = Param.GetString(luaState, 2);

				// middle is the reference depth 0, which is also where Closer and Farther start
				// when no depth is passed.
				if (key.CompareTo("middle") == 0)
				{
					return Return.Double(luaState, 0.0);
				}
				return Return.StaticData(luaState, true);
			}

			/// <summary>
			/// The starting depth is optional. With only the receiver and the amount on the stack,
			/// top is 2 and begin stays 0. Example: Z:Closer(3) returns 3, and Z:Closer(3, 10)
			/// returns 13.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int Closer(System.IntPtr luaState)
			{
				ZHelper self = Param.GetUD(luaState, "ND.ZHelper") as ZHelper;
				double amount = KeraLua.Lua.LuaLCheckNumber(luaState, 2);
				double begin = 0.0;
				if (KeraLua.Lua.LuaGetTop(luaState) > 2)
				{
					begin = KeraLua.Lua.LuaLCheckNumber(luaState, 3);
				}
				return Return.Double(luaState, Closer(amount, begin));
			}
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int Farther(System.IntPtr luaState)
			{
				ZHelper self = Param.GetUD(luaState, "ND.ZHelper") as ZHelper;
				double amount = KeraLua.Lua.LuaLCheckNumber(luaState, 2);
				double begin = 0.0;
				if (KeraLua.Lua.LuaGetTop(luaState) > 2)
				{
					begin = KeraLua.Lua.LuaLCheckNumber(luaState, 3);
				}
				return Return.Double(luaState, Farther(amount, begin));
			}
			#endregion
		}
	}

	/// <summary>
	/// Holds a Ref together with the NancyRect area given to the constructor.
	/// </summary>
	class RefTile
	{
		public Ref myRef;
		public NancyRect area;

		public RefTile(Ref argRef, NancyRect argArea)
		{
			myRef = argRef;
			area = argArea;
		}
	}

	/// <summary>
	/// Accumulates bytes from a Lua writer callback, with one buffer per id. A caller gets an id
	/// from NewLuaByteStore, passes a pointer to that int as the writer's user data, and reads the
	/// collected bytes with GetByteData. Nothing here removes a store from the static dictionary.
	/// </summary>
	public class LuaByteStore
	{
		private string name;
		private byte[] data;

		private static Dictionary<int, LuaByteStore> s_stores = new Dictionary<int, LuaByteStore>();
		/// <summary>
		/// Ids count up from 0 and nothing here resets the counter, so each call to NewLuaByteStore
		/// gets a distinct key.
		/// </summary>
		private static int s_index = 0;

		public static int NewLuaByteStore(string name)
		{
			var store = new LuaByteStore();
			store.name = name;
			store.data = new byte[0];
			int result = s_index++;
			s_stores.Add(result, store);
			return result;
		}

		/// <summary>
		/// Follows the lua_Writer convention: returning 0 tells Lua to continue, and empty chunks
		/// are skipped. Each chunk is appended by allocating an array of the old length plus sz and
		/// copying both parts, so chunks of 10 and 6 bytes give arrays of 10 and then 16. An id
		/// missing from s_stores makes the dictionary lookup throw KeyNotFoundException.
		/// </summary>
		[MonoPInvokeCallback(typeof(LuaWriterCallback))]
		public static int LuaWriter(IntPtr luaState, IntPtr p, int sz, IntPtr ud)
		{
			if (sz == 0)
			{
				return 0;
			}

			// ud points to a 32-bit store id, not to the store itself.
			int index = System.Runtime.InteropServices.Marshal.ReadInt32(ud);
			var store = s_stores[index];
			var data = new byte[store.data.Length + sz];
			Buffer.BlockCopy(store.data, 0, data, 0, store.data.Length);
			System.Runtime.InteropServices.Marshal.Copy(p, data, store.data.Length, sz);
			s_stores[index].data = data;
			return 0;
		}

		/// <summary>
		/// Returns the stored array itself, so the caller sees every byte written so far. An
		/// unknown index throws KeyNotFoundException.
		/// </summary>
		public static byte[] GetByteData(int index)
		{
			return s_stores[index].data;
		}
	}
}
