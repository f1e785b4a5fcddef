/*
 * Exposes NancyVector and NancyRect values to Lua as userdata types named ND.Point and ND.Rect,
 * and manages ND.Ref objects through RefHelper. Both value types follow one pattern. Push stores
 * the value with Param.PushValueTypeUD, keeps the returned id in uniqueLuaID, fills the type's
 * metatable on first need and attaches it. Pull fetches the value back by type name and stack
 * index, __newindex handlers write changes back with UpdateValueTypeUD, and __gc releases the
 * stored entry by id. Most callbacks Pull their operands, compute with NancyVector or NancyRect,
 * and Push a fresh result; RectHelper returns points and vectors through PointHelper and
 * VectorHelper. RefHelper keeps every RefObj it creates in refs so that its ManualDestructor can
 * tear them down.
 */
using System;
using System.Collections.Generic;
using KeraLua;

#region namespace LORMETRO

namespace LORMETRO
{
	public partial class Lua
	{
		#region public class PointHelper : GlobalAPI

		/// <summary>
		/// ND.Point
		/// </summary>
		public partial class PointHelper : GlobalAPI
		{
			#region MCS Methods

			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int New(IntPtr luaState)
			{
				// Note: in the lua idiom, this is a static function
				// where the first parameter, generally called 'self'
				// is the ugly static class itself, which is sometimes
				// called the metatable.  So we need to pull the instance
				// away from the static class first.
				PointHelper instance = Param.GetUD(luaState, "ND.PointHelper", 1) as PointHelper;

				// Starts at (0, 0), and every accepted branch overwrites both components before
				// Push.
				NancyVector pt = new NancyVector(0f, 0f);

				// LuaGetTop counts the helper at index 1, so subtracting one gives the caller's
				// argument count. Example: ND.Point:New(3, 4) leaves helper, 3, 4 on the stack,
				// GetTop is 3, top is 2, and the two-number branch runs.
				int top = KeraLua.Lua.LuaGetTop(luaState) - 1;

				// A single argument is read by Param.GetXY starting at index 2, which lets one
				// vector or point supply both coordinates; the doubles are then narrowed to float.
				if (top == 1)
				{
					double x = 0.0;
					double y = 0.0;
					Param.GetXY(luaState, ref x, ref y, 2, false);
					pt.x = (float) x;
					pt.y = (float) y;
				}
				else if (top == 2)
				{
					// LuaLCheckNumber raises a Lua error if either argument is not a number, so
					// the two-number form needs no further checks.
					pt.x = (float) KeraLua.Lua.LuaLCheckNumber(luaState, 2);
					pt.y = (float) KeraLua.Lua.LuaLCheckNumber(luaState, 3);
				}
				else
				{
					// Zero arguments, or three or more, are rejected; LuaLError raises the error
					// inside Lua, so the returned int only satisfies the callback signature.
					return KeraLua.Lua.LuaLError(luaState, "Points can only be made from 2 numbers or a vector or point, " + top + " parameters.");
				}

				// The result goes through Push so it carries the ND.Point metatable like every
				// other point.
				return Push(luaState, pt);
			}

			#endregion MCS Methods

			#region Static Methods

			/// <summary>
			/// The id returned by PushValueTypeUD is kept in uniqueLuaID; __gc and __newindex use
			/// it to release or update the stored value.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			public static int Push(LuaState luaState, NancyVector pt)
			{
				// push the instance
				pt.uniqueLuaID = Param.PushValueTypeUD(luaState, pt);

				// push the metatable
				if (Metatable.NeedsInit(luaState, "ND.Point"))
				{
					// These entries are set only when NeedsInit returns true. The arithmetic
					// metamethods map Lua's +, -, *, /, unary minus, == and tostring onto
					// NancyVector operators, and Rounded and Floored are added as named methods.
					Table.SetFunction(luaState, "__gc", ACRO_OnGc);

					Table.SetFunction(luaState, "__index", InstanceOnIndex);
					Table.SetFunction(luaState, "__newindex", InstanceOnNewIndex);

					Table.SetFunction(luaState, "__eq", OnIsEqual);
					Table.SetFunction(luaState, "__add", OnAdd);
					Table.SetFunction(luaState, "__mul", OnMultiply);
					Table.SetFunction(luaState, "__div", OnDivide);
					Table.SetFunction(luaState, "__sub", OnSubtract);
					Table.SetFunction(luaState, "__unm", OnNegate);
					Table.SetFunction(luaState, "__tostring", OnToString);

					Table.SetFunction(luaState, "Rounded", Rounded);
					Table.SetFunction(luaState, "Floored", Floored);
				}

				// Link to its metatable
				KeraLua.Lua.LuaSetMetatable(luaState, -2);

				// not counting the metatable, we placed 1 thing on the lua stack (the instance)
				return 1;
			}

			/// <summary>
			/// Overload for callers that hold raw coordinates, such as RectHelper's corner fields.
			/// </summary>
			public static int Push(LuaState luaState, float x, float y)
			{
				NancyVector pt = new NancyVector(x, y);

				return Push(luaState, pt);
			}

			/// <summary>
			/// Looks the value up by the ND.Point type name at stackIdx and casts it to NancyVector
			/// directly, with no type check of its own.
			/// </summary>
			public static NancyVector Pull(LuaState luaState, int stackIdx)
			{
				return (NancyVector)Param.GetUD(luaState, "ND.Point", stackIdx);
			}

			#endregion Static Methods

			#region MonoPInvokeCallback Methods

			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int ACRO_OnGc(IntPtr luaState)
			{
				// Runs when Lua collects a point; it releases the stored value by the id that Push
				// recorded and returns no Lua results.
				Param.DestroyValueTypeUD(((NancyVector) Param.GetUD(luaState, "ND.Point", 1)).uniqueLuaID);
				return 0;
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int InstanceOnIndex(IntPtr luaState)
			{
				NancyVector pt = Pull(luaState, 1);
				string field = Param.GetString(luaState, 2);

				// Only the keys x and y are answered here, widened to double for Lua.
				if (field.CompareTo("x") == 0)
				{
					return Return.Double(luaState, pt.x);
				}
				else if (field.CompareTo("y") == 0)
				{
					return Return.Double(luaState, pt.y);
				}

				// Not found on instance, defer to static metatable for inherited methods.
				return Return.StaticData(luaState, true);
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int InstanceOnNewIndex(IntPtr luaState)
			{
				NancyVector pt = Pull(luaState, 1);
				string field = Param.GetString(luaState, 2);

				// Each assignment reads the new value with LuaLCheckNumber, stores it as float,
				// then writes the whole point back under its uniqueLuaID through
				// UpdateValueTypeUD; any key other than x or y raises an error.
				if (field.CompareTo("x") == 0)
				{
					pt.x = (float) KeraLua.Lua.LuaLCheckNumber(luaState, 3);
					Param.UpdateValueTypeUD(pt.uniqueLuaID, pt);
					return 0;
				}
				else if (field.CompareTo("y") == 0)
				{
					pt.y = (float) KeraLua.Lua.LuaLCheckNumber(luaState, 3);
					Param.UpdateValueTypeUD(pt.uniqueLuaID, pt);
					return 0;
				}

				return KeraLua.Lua.LuaLError(luaState, "Object ND.Point does not have field '" + field + "'");
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int OnIsEqual(IntPtr luaState)
			{
				NancyVector pt1 = Pull(luaState, 1);
				NancyVector pt2 = Pull(luaState, 2);

				// Both operands are pulled as points, and equality is decided by NancyVector's ==
				// operator.
				return Return.Bool(luaState, pt1 == pt2);
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int OnAdd(IntPtr luaState)
			{
				NancyVector pt1 = Pull(luaState, 1);
				NancyVector pt2 = Pull(luaState, 2);

				// Both operands are pulled as points, so unlike * there is no number branch for +
				// or -.
				return Push(luaState, pt1 + pt2);
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int OnMultiply(IntPtr luaState)
			{
				NancyVector pt1 = new NancyVector(0, 0);
				NancyVector pt2 = new NancyVector(0, 0);
				float n;

				// Either side of * may be a plain number, which is broadcast into both components
				// before NancyVector's * operator runs. Example: 2 * ND.Point:New(4, 5) makes pt1
				// (2, 2) and pt2 (4, 5). LuaIsNumber also accepts strings convertible to numbers.
				if (KeraLua.Lua.LuaIsNumber(luaState, 1))
				{
					n = (float) KeraLua.Lua.LuaToNumber(luaState, 1);
					pt1.y = n;
					pt1.x = n;
				}
				else
				{
					pt1 = Pull(luaState, 1);
				}

				if (KeraLua.Lua.LuaIsNumber(luaState, 2))
				{
					n = (float) KeraLua.Lua.LuaToNumber(luaState, 2);
					pt2.y = n;
					pt2.x = n;
				}
				else
				{
					pt2 = Pull(luaState, 2);
				}

				return Push(luaState, pt1 * pt2);
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int OnDivide(IntPtr luaState)
			{
				NancyVector pt1 = new NancyVector(0, 0);
				NancyVector pt2 = new NancyVector(0, 0);

				// The left operand of / is always pulled as a point; only the divisor may be a
				// number, broadcast into both components, so p / 2 divides by (2, 2), while 2 / p
				// has no number branch.
				pt1 = Pull(luaState, 1);

				if (KeraLua.Lua.LuaIsNumber(luaState, 2))
				{
					pt2.x = pt2.y = (float) KeraLua.Lua.LuaToNumber(luaState, 2);
				}
				else
				{
					pt2 = Pull(luaState, 2);
				}

				return Push(luaState, pt1 / pt2);
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int OnSubtract(IntPtr luaState)
			{
				NancyVector pt1 = Pull(luaState, 1);
				NancyVector pt2 = Pull(luaState, 2);

				return Push(luaState, pt1 - pt2);
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int OnNegate(IntPtr luaState)
			{
				NancyVector pt = Pull(luaState, 1);

				// Unary minus uses NancyVector's negation operator and pushes the result as a new
				// ND.Point.
				return Push(luaState, -pt);
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int OnToString(IntPtr luaState)
			{
				NancyVector pt = Pull(luaState, 1);
				// The text comes from NancyVector.ToString, so changes there change what Lua's
				// tostring shows.
				return Return.String(luaState, NancyVector.ToString(pt));
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int Rounded(IntPtr luaState)
			{
				// Round is called on newPT, and that rounded value is what Push receives as the
				// new point.
				NancyVector pt = Pull(luaState, 1);
				NancyVector newPT = pt;
				newPT.Round();

				return Push(luaState, newPT);
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int Floored(IntPtr luaState)
			{
				// Same as Rounded but with Floor, so (1.7, -1.2) would be floored component by
				// component before being pushed.
				NancyVector pt = Pull(luaState, 1);
				NancyVector newPT = pt;
				newPT.Floor();

				return Push(luaState, newPT);
			}

			#endregion MonoPInvokeCallback Methods
		}

		#endregion public class PointHelper : GlobalAPI

		#region public class RectHelper : GlobalAPI

		/// <summary>
		/// ND.Rect
		/// </summary>
		public class RectHelper : GlobalAPI
		{
			/// <summary>
			/// Registers the helper with GlobalAPI under the name "Rect".
			/// </summary>
			public RectHelper()
				: base("Rect", typeof(RectHelper))
			{
			}

			/// <summary>
			/// The field-name hashes are computed once when the class loads. InstanceOnIndex and
			/// InstanceOnNewIndex hash the requested key and compare it against these, so a new
			/// field needs both a hash here and a branch there.
			/// </summary>
			private static int leftHash = "left".GetHashCode();
			private static int rightHash = "right".GetHashCode();
			private static int topHash = "top".GetHashCode();
			private static int bottomHash = "bottom".GetHashCode();
			private static int widthHash = "width".GetHashCode();
			private static int heightHash = "height".GetHashCode();
			private static int centerHash = "center".GetHashCode();
			private static int centerVHash = "centerV".GetHashCode();
			private static int sizeHash = "size".GetHashCode();
			private static int leftTopHash = "leftTop".GetHashCode();
			private static int rightTopHash = "rightTop".GetHashCode();
			private static int leftBottomHash = "leftBottom".GetHashCode();
			private static int rightBottomHash = "rightBottom".GetHashCode();


			/// <summary>
			/// The PushLTRB and PushLTWH overloads build the rect with NancyRect.LTRB or
			/// NancyRect.LTWH and push it; LTRB takes opposite corners, while LTWH takes a corner
			/// plus a size.
			/// </summary>
			private static int PushLTRB(LuaState luaState, int left, int top, int right, int bottom)
			{
				return Push(luaState, NancyRect.LTRB(left, top, right, bottom));
			}

			private static int PushLTRB(LuaState luaState, NancyVector leftTop, NancyVector rightBottom)
			{
				return Push(luaState, NancyRect.LTRB(leftTop, rightBottom));
			}

			private static int PushLTWH(LuaState luaState, int left, int top, int width, int height)
			{
				return Push(luaState, NancyRect.LTWH(left, top, width, height));
			}

			private static int PushLTWH(LuaState luaState, NancyVector leftTop, NancyVector size)
			{
				return Push(luaState, NancyRect.LTWH(leftTop, size));
			}

			private void ManualDestructor()
			{
				base.ManualDestructor();
			}

			/// <summary>
			/// Writes the tag "ND.Rect" followed by left, top, right and bottom as separate writes.
			/// </summary>
			public static void Serialize(LuaState luaState, int stackIdx, OutputBuffer output)
			{
				output.Write("ND.Rect");
				NancyRect rect = Pull(luaState, stackIdx);
				output.Write(rect.left);
				output.Write(rect.top);
				output.Write(rect.right);
				output.Write(rect.bottom);
			}

			/// <summary>
			/// Reads the four ints back in the same order Serialize wrote them and does not read
			/// the tag, so both methods must change together.
			/// </summary>
			public static void Deserialize(LuaState luaState, OutputBuffer input)
			{
				NancyRect rect = new NancyRect();

				rect.left = input.GetNextInt();
				rect.top = input.GetNextInt();
				rect.right = input.GetNextInt();
				rect.bottom = input.GetNextInt();

				Push(luaState, rect);
			}

			/// <summary>
			/// Only the helper table is filled here: __index for the empty constant and its
			/// fallback, plus the New, LTRB and LTWH constructors. Instance metatables are built in
			/// Push.
			/// </summary>
			public override void PushMetatable(LuaState luaState)
			{
				// push the helper
				if (Metatable.NeedsInit(luaState, "ND.RectHelper"))
				{
					Table.SetFunction(luaState, "__index", HelperOnIndex);
					Table.SetFunction(luaState, "New", New);

					Table.SetFunction(luaState, "LTRB", LTRB);
					Table.SetFunction(luaState, "LTWH", LTWH);
				}
			}

			#region MonoPInvokeCallback Methods

			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int HelperOnIndex(IntPtr luaState)
			{
				RectHelper _this = Param.GetUD(luaState, "ND.RectHelper", 1) as RectHelper;
				string fieldName = Param.GetString(luaState, 2);

				// "empty" yields a default-constructed NancyRect, pushed as a fresh ND.Rect on
				// each read.
				if (fieldName == "empty")
				{
					return Push(luaState, new NancyRect());
				}

				// Not found on instance, defer to static metatable for inherited methods.
				return Return.StaticData(luaState, true);
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int New(IntPtr luaState)
			{
				RectHelper helper = Param.GetUD(luaState, "ND.RectHelper", 1) as RectHelper;

				// As in PointHelper.New, one is subtracted for the helper at index 1. One argument
				// copies an existing rect; four go to LTRB, which then sees GetTop 5 and takes its
				// integer branch.
				int top = KeraLua.Lua.LuaGetTop(luaState) - 1;
				if (top == 1)
				{
					return Push(luaState, Pull(luaState, 2));
				}
				else if (top == 4)
				{
					return LTRB(luaState);
				}
				else
				{
					return KeraLua.Lua.LuaLError(luaState, "Rectangles can only be made from 4 numbers or 1 rectangle, not " + top + " parameters.");
				}
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int LTRB(IntPtr luaState)
			{
				RectHelper helper = Param.GetUD(luaState, "ND.RectHelper", 1) as RectHelper;

				// Here GetTop includes the helper, so 3 means the helper plus two points (left-top
				// and right-bottom). Any other count is read as four integers at indexes 2 to 5,
				// each checked by LuaLCheckInteger. Example: ND.Rect:LTRB(0, 0, 10, 20) gives left
				// 0, top 0, right 10, bottom 20.
				if (KeraLua.Lua.LuaGetTop(luaState) == 3)
				{
					return PushLTRB(
						luaState,
						PointHelper.Pull(luaState, 2),
						PointHelper.Pull(luaState, 3)
					);
				}
				else
				{
					return PushLTRB(
						luaState,
						KeraLua.Lua.LuaLCheckInteger(luaState, 2),
						KeraLua.Lua.LuaLCheckInteger(luaState, 3),
						KeraLua.Lua.LuaLCheckInteger(luaState, 4),
						KeraLua.Lua.LuaLCheckInteger(luaState, 5)
					);
				}
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int LTWH(IntPtr luaState)
			{
				RectHelper helper = Param.GetUD(luaState, "ND.RectHelper", 1) as RectHelper;

				// Same argument rules as LTRB, but the second point or the last two integers give
				// width and height rather than the right-bottom corner. Example: ND.Rect:LTWH(5,
				// 5, 10, 20) passes left 5, top 5, width 10, height 20 to NancyRect.LTWH.
				if (KeraLua.Lua.LuaGetTop(luaState) == 3)
				{
					return PushLTWH(
						luaState,
						PointHelper.Pull(luaState, 2),
						PointHelper.Pull(luaState, 3)
					);
				}
				else
				{
					return PushLTWH(
						luaState,
						KeraLua.Lua.LuaLCheckInteger(luaState, 2),
						KeraLua.Lua.LuaLCheckInteger(luaState, 3),
						KeraLua.Lua.LuaLCheckInteger(luaState, 4),
						KeraLua.Lua.LuaLCheckInteger(luaState, 5)
					);
				}
			}

			#endregion MonoPInvokeCallback Methods

			#region Static Methods

			/// <summary>
			/// Same pattern as PointHelper.Push: store with PushValueTypeUD, keep the id in
			/// uniqueLuaID, set the ND.Rect entries only when NeedsInit returns true, then attach
			/// the metatable to the instance below it.
			/// </summary>
			public static int Push(LuaState luaState, NancyRect r)
			{
				// Push the new rect on the stack
				r.uniqueLuaID = Param.PushValueTypeUD(luaState, r);

				// push the metatable
				if (Metatable.NeedsInit(luaState, "ND.Rect"))
				{
					Table.SetFunction(luaState, "__index", InstanceOnIndex);
					Table.SetFunction(luaState, "__newindex", InstanceOnNewIndex);

					Table.SetFunction(luaState, "__eq", OnIsEqual);
					// Print is registered both as __tostring and as a named method, so tostring(r)
					// and r:Print() give the same text.
					Table.SetFunction(luaState, "__tostring", Print);
					Table.SetFunction(luaState, "__gc", ACRO_OnGc);

					Table.SetFunction(luaState, "Contains", Contains);
					Table.SetFunction(luaState, "Offset", Offset);
					Table.SetFunction(luaState, "Expand", Expand);
					Table.SetFunction(luaState, "Intersect", Intersect);
					Table.SetFunction(luaState, "Transform", Transform);
					Table.SetFunction(luaState, "Clamp", Clamp);

					Table.SetFunction(luaState, "CenterSet", CenterSet);
					Table.SetFunction(luaState, "LeftTopSet", LeftTopSet);
					Table.SetFunction(luaState, "RightTopSet", RightTopSet);
					Table.SetFunction(luaState, "LeftBottomSet", LeftBottomSet);
					Table.SetFunction(luaState, "RightBottomSet", RightBottomSet);

					Table.SetFunction(luaState, "Print", Print);
				}

				// Link to its metatable
				KeraLua.Lua.LuaSetMetatable(luaState, -2);

				// not counting the metatable, we placed 1 thing on the lua stack (the instance)
				return 1;
			}

			public static NancyRect Pull(LuaState luaState, int stackIdx)
			{
				// non-safe style val.  NullReferenceException if it's wrong type.
				return (NancyRect) Param.GetUD(luaState, "ND.Rect", stackIdx);
			}

			#endregion Static Methods

			#region MonoPInvokeCallback Methods

			/// <summary>
			/// Releases the stored rect by its uniqueLuaID when Lua collects it, returning no Lua
			/// results.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int ACRO_OnGc(IntPtr luaState)
			{
				// Get userdata
				Param.DestroyValueTypeUD(((NancyRect) Param.GetUD(luaState, "ND.Rect", 1)).uniqueLuaID);
				return 0;
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int InstanceOnIndex(IntPtr luaState)
			{
				// Edge and size keys return integers, with width and height computed by
				// NancyRect.Width and Height. center, size and the four corner keys return new
				// ND.Point values, while centerV returns a vector through VectorHelper.
				NancyRect rect = Pull(luaState, 1);
				int fieldHash = Param.GetString(luaState, 2).GetHashCode();

				if (fieldHash == leftHash)
				{
					return Return.Int(luaState, rect.left);
				}
				else if (fieldHash == rightHash)
				{
					return Return.Int(luaState, rect.right);
				}
				else if (fieldHash == topHash)
				{
					return Return.Int(luaState, rect.top);
				}
				else if (fieldHash == bottomHash)
				{
					return Return.Int(luaState, rect.bottom);
				}
				else if (fieldHash == widthHash)
				{
					return Return.Int(luaState, NancyRect.Width(rect));
				}
				else if (fieldHash == heightHash)
				{
					return Return.Int(luaState, NancyRect.Height(rect));
				}
				else if (fieldHash == centerHash)
				{
					return PointHelper.Push(luaState, NancyRect.Center(rect));
				}
				else if (fieldHash == centerVHash)
				{
					return VectorHelper.Push(luaState, NancyRect.CenterV(rect));
				}
				else if (fieldHash == sizeHash)
				{
					return PointHelper.Push(luaState, NancyRect.SizeF(rect));
				}
				else if (fieldHash == leftTopHash)
				{
					return PointHelper.Push(luaState, (float) rect.left, (float) rect.top);
				}
				else if (fieldHash == rightTopHash)
				{
					return PointHelper.Push(luaState, (float) rect.right, (float) rect.top);
				}
				else if (fieldHash == leftBottomHash)
				{
					return PointHelper.Push(luaState, (float) rect.left, (float) rect.bottom);
				}
				else if (fieldHash == rightBottomHash)
				{
					return PointHelper.Push(luaState, (float) rect.right, (float) rect.bottom);
				}

				// Not found on instance, defer to static metatable for inherited methods.
				return Return.StaticData(luaState, true);
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int InstanceOnNewIndex(IntPtr luaState)
			{
				// left, top, right and bottom are set directly, while width and height go through
				// UpdateWidth and UpdateHeight, whose result replaces the local rect. Every
				// accepted branch writes back under uniqueLuaID. Derived keys such as center or
				// leftTop are not settable and raise the unknown-field error.
				NancyRect rect = Pull(luaState, 1);
				string field = Param.GetString(luaState, 2);
				int fieldHash = field.GetHashCode();

				if (fieldHash == leftHash)
				{
					rect.left = KeraLua.Lua.LuaLCheckInteger(luaState, 3);
					Param.UpdateValueTypeUD(rect.uniqueLuaID, rect);
				}
				else if (fieldHash == rightHash)
				{
					rect.right = KeraLua.Lua.LuaLCheckInteger(luaState, 3);
					Param.UpdateValueTypeUD(rect.uniqueLuaID, rect);
				}
				else if (fieldHash == topHash)
				{
					rect.top = KeraLua.Lua.LuaLCheckInteger(luaState, 3);
					Param.UpdateValueTypeUD(rect.uniqueLuaID, rect);
				}
				else if (fieldHash == bottomHash)
				{
					rect.bottom = KeraLua.Lua.LuaLCheckInteger(luaState, 3);
					Param.UpdateValueTypeUD(rect.uniqueLuaID, rect);
				}
				else if (fieldHash == widthHash)
				{
					rect = rect.UpdateWidth(rect, KeraLua.Lua.LuaLCheckInteger(luaState, 3));
					Param.UpdateValueTypeUD(rect.uniqueLuaID, rect);
				}
				else if (fieldHash == heightHash)
				{
					rect = rect.UpdateHeight(rect, KeraLua.Lua.LuaLCheckInteger(luaState, 3));
					Param.UpdateValueTypeUD(rect.uniqueLuaID, rect);
				}
				else
				{
					return KeraLua.Lua.LuaLError(luaState, "Object ND.Rect does not have field '" + field + "'");
				}
				// Reached only after a successful assignment; __newindex returns no Lua values.
				return 0;
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int OnIsEqual(IntPtr luaState)
			{
				NancyRect rect1 = Pull(luaState, 1);
				NancyRect rect2 = Pull(luaState, 2);
				// Both operands are pulled as rects and compared with NancyRect's == operator.
				return Return.Bool(luaState, rect1 == rect2);
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int Contains(IntPtr luaState)
			{
				NancyRect rect = Pull(luaState, 1);

				double x = 0.0;
				double y = 0.0;
				// GetXY reads the point starting at index 2; the coordinates are narrowed to float
				// and tested with NancyVector.IsIn.
				Param.GetXY(luaState, ref x, ref y, 2, true);

				return Return.Bool(luaState, new NancyVector((float) x, (float) y).IsIn(rect));
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int Offset(IntPtr luaState)
			{
				NancyRect rect = Pull(luaState, 1);

				double x = 0.0;
				double y = 0.0;
				Param.GetXY(luaState, ref x, ref y, 2, true);

				// The int casts truncate toward zero, so Offset(1.9, -1.9) moves the rect by (1,
				// -1).
				return Push(luaState, NancyRect.Offset(rect, (int) x, (int) y));
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int Expand(IntPtr luaState)
			{
				NancyRect rect = Pull(luaState, 1);

				// The expansion amount must be an integer, and NancyRect.Expand produces the new
				// rect.
				int expandBy = KeraLua.Lua.LuaLCheckInteger(luaState, 2);

				return Push(luaState, NancyRect.Expand(rect, expandBy));
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int Intersect(IntPtr luaState)
			{
				NancyRect r1 = Pull(luaState, 1);
				NancyRect r2 = Pull(luaState, 2);

				// Returns two Lua values in order: whether the rects intersect, then the rect from
				// IntersectionOf, which is pushed even when the boolean is false.
				KeraLua.Lua.LuaPushBoolean(luaState, NancyRect.Intersects(r1, r2) ? 1 : 0);
				Push(luaState, NancyRect.IntersectionOf(r1, r2));

				return 2;
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int CenterSet(IntPtr luaState)
			{
				NancyRect rect = Pull(luaState, 1);

				double x = 0.0;
				double y = 0.0;
				Param.GetXY(luaState, ref x, ref y, 2, true);

				// The center keeps float precision, unlike the corner setters below, which
				// truncate x and y to int.
				return Push(luaState, NancyRect.CenterAt(rect, new NancyVector((float) x, (float) y)));
			}

			/// <summary>
			/// Each corner setter pushes the rect returned by NancyRect's matching At method; no
			/// UpdateValueTypeUD call is made, so the result is a separate ND.Rect.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int LeftTopSet(IntPtr luaState)
			{
				NancyRect rect = Pull(luaState, 1);

				double x = 0.0;
				double y = 0.0;
				Param.GetXY(luaState, ref x, ref y, 2, true);

				return Push(luaState, NancyRect.LeftTopAt(rect, (int) x, (int) y));
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int RightTopSet(IntPtr luaState)
			{
				NancyRect rect = Pull(luaState, 1);

				double x = 0.0;
				double y = 0.0;
				Param.GetXY(luaState, ref x, ref y, 2, true);

				return Push(luaState, NancyRect.RightTopAt(rect, (int) x, (int) y));
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int LeftBottomSet(IntPtr luaState)
			{
				NancyRect rect = Pull(luaState, 1);

				double x = 0.0;
				double y = 0.0;
				Param.GetXY(luaState, ref x, ref y, 2, true);

				return Push(luaState, NancyRect.LeftBottomAt(rect, (int) x, (int) y));
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int RightBottomSet(IntPtr luaState)
			{
				NancyRect rect = Pull(luaState, 1);

				double x = 0.0;
				double y = 0.0;
				Param.GetXY(luaState, ref x, ref y, 2, true);

				return Push(luaState, NancyRect.RightBottomAt(rect, (int) x, (int) y));
			}


			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int Print(IntPtr luaState)
			{
				NancyRect rect = Pull(luaState, 1);
				return Return.String(luaState, NancyRect.ToString(rect));
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int Transform(IntPtr luaState)
			{
				// Reads the rect with a direct GetUD cast instead of Pull; the matrix comes from
				// MatrixHelper.Pull at index 2.
				NancyRect rect = (NancyRect) Param.GetUD(luaState, "ND.Rect", 1);
				NancyTRS matrix = Lua.MatrixHelper.Pull(luaState, 2);
				NancyVector transformedMin, transformedMax;

				// BoundsAfterTransform fills both out vectors, which are pushed min first, then
				// max, as two Lua results.
				NancyRect.BoundsAfterTransform(rect, matrix, out transformedMin, out transformedMax);

				Lua.VectorHelper.Push(luaState, transformedMin);
				Lua.VectorHelper.Push(luaState, transformedMax);
				return 2;
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int Clamp(IntPtr luaState)
			{
				NancyRect rect = (NancyRect) Param.GetUD(luaState, "ND.Rect", 1);

				double x = 0.0, y = 0.0;
				Param.GetXY(luaState, ref x, ref y, 2, true);

				// x and y are truncated to int before clamping, so 12.7 becomes 12 and -0.5
				// becomes 0; the clamped point is returned as a vector, not an ND.Point.
				NancyVector transformedPoint = NancyRect.Clamp(rect, (int) x, (int) y);

				return Lua.VectorHelper.Push(luaState, transformedPoint);
			}

			#endregion MonoPInvokeCallback Methods
		}

		#endregion public class RectHelper : GlobalAPI

		#region public class RefHelper : InstanceAPI

		/// <summary>
		/// ND.RefHelper
		/// Creates an instance of the ND.Ref class
		/// </summary>
		public class RefHelper : InstanceAPI
		{
			/// <summary>
			/// Registers with InstanceAPI under the name "Ref", passing the scene name through.
			/// </summary>
			public RefHelper(string argExposeScene)
				: base("Ref", argExposeScene, typeof(RefHelper))
			{ }

			// keep track of our references
			public List<RefObj> refs = new List<RefObj>();

			/// <summary>
			/// Calls ManualDestructor on each RefObj that New collected in refs, empties the list,
			/// then releases this helper's own userdata through Param.DestroyUD.
			/// </summary>
			public void ManualDestructor()
			{
				foreach (RefObj obj in refs)
				{
					obj.ManualDestructor();
				}

				refs.Clear();

				Param.DestroyUD(this);
			}

			public override void PushMetatable(LuaState luaState)
			{
				// push the helper
				if (Metatable.NeedsInit(luaState, "ND.RefHelper"))
				{
					// When an instance is created, the instances are derived from the static class (the metatable)
					// where indexing the instance will index the class
					Table.SetFunction(luaState, "__index", Metatable.OnIndex);

					// New is the only constructor; other lookups go through the generic
					// Metatable.OnIndex.
					Table.SetFunction(luaState, "New", New);
				}
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			private static int New(IntPtr luaState)
			{
				// Options are read by key through Table.GetString and Table.GetColor, and every
				// key is optional; the mode defaults to Clamp.
				RefHelper _this = Param.GetUD(luaState, "ND.RefHelper", 1) as RefHelper;

				// read in the optional parameters
				Ref.SampleMode mode = Ref.SampleMode.Clamp;

				string modeStr = string.Empty;
				if (Table.GetString(luaState, "mode", ref modeStr))
				{
					// The mode is compared after AcroToUpper, so "wrap" and "Wrap" both select
					// Wrap; any other text raises an argument error naming argument 2.
					string upperStr = modeStr.AcroToUpper();

					if (upperStr == "CLAMP")
					{
						mode = Ref.SampleMode.Clamp;
					}
					else if (upperStr == "WRAP")
					{
						mode = Ref.SampleMode.Wrap;
					}
					else
					{
						return KeraLua.Lua.LuaLArgError(luaState, 2, "Ref mode '" + modeStr + "' unrecognized");
					}
				}

				// Default border colour, replaced only when a borderColor entry is present.
				NancyColor borderColor = new NancyColor(127, 255, 255, 255);
				Table.GetColor(luaState, "borderColor", ref borderColor);


				// create the object to return
				RefObj ourObj = new RefObj(mode, borderColor);

				// push a reference to this object for management
				_this.refs.Add(ourObj);

				// The new RefObj is already in refs here, so RefHelper.ManualDestructor reaches it
				// whether or not a ref entry follows. When ref is given, tree is optional and
				// defaults to the empty string, and the entry is added with a default NancyRect.
				string refStr = string.Empty;
				if (Table.GetString(luaState, "ref", ref refStr))
				{
					string tree = string.Empty;
					Table.GetString(luaState, "tree", ref tree);

					ourObj.Add(refStr, tree, new NancyRect());
				}

				// PushSelf places the RefObj on the Lua stack, and its return value becomes the
				// callback's result count.
				return ourObj.PushSelf(luaState);
			}
		}

		#endregion public class RefHelper : InstanceAPI

		#region public class RefObj

		public partial class RefObj
		{
			/// <summary>
			/// mode and borderColor are fixed by the constructor, while tiles holds the RefTile
			/// entries.
			/// </summary>
			Ref.SampleMode mode;
			NancyColor borderColor;

			List<RefTile> tiles = new List<RefTile>();

			public RefObj(Ref.SampleMode argMode, NancyColor argBorderColor)
			{
				mode = argMode;
				borderColor = argBorderColor;
			}

			/// <summary>
			/// Teardown delegates to Cleanup; RefHelper.ManualDestructor calls this for every
			/// object it tracks.
			/// </summary>
			public void ManualDestructor()
			{
				Cleanup();
			}
		}

		#endregion public class RefObj
	}
}

#endregion namespace LORMETRO
