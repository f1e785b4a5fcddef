// Stand-in for KeraLua's static Lua class: the Lua 5.1 C API over Debian's liblua5.1.so.0, with lua.h/lauxlib.h macros in C#.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace KeraLua
{
	public static class Lua
	{
		private const string LIB = "liblua5.1.so.0";
		private const int LUA_REGISTRYINDEX = -10000;
		private const int LUA_GLOBALSINDEX = -10002;

		public delegate int LuaWriterCallback(IntPtr luaState, IntPtr p, int sz, IntPtr ud);

		// The native shape of lua_Writer: int (*)(lua_State*, const void*, size_t, void*).
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate int NativeWriter(IntPtr luaState, IntPtr p, nuint sz, IntPtr ud);

		#region native
		// Strings go in as NUL-terminated UTF-8 byte arrays (pinned, not copied), so nothing leaks
		// when Lua longjmps out of a call.
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr luaL_newstate();
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern void luaL_openlibs(IntPtr L);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern void lua_close(IntPtr L);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern int lua_gc(IntPtr L, int what, int data);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern int lua_gettop(IntPtr L);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern void lua_settop(IntPtr L, int idx);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern void lua_insert(IntPtr L, int idx);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern void lua_remove(IntPtr L, int idx);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern void lua_pushvalue(IntPtr L, int idx);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern void lua_pushnil(IntPtr L);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern void lua_pushnumber(IntPtr L, double n);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern void lua_pushinteger(IntPtr L, nint n);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern void lua_pushlstring(IntPtr L, byte[] s, nuint len);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern void lua_pushboolean(IntPtr L, int b);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern void lua_pushcclosure(IntPtr L, IntPtr fn, int n);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern void lua_pushlightuserdata(IntPtr L, IntPtr p);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr lua_newuserdata(IntPtr L, nuint size);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr lua_touserdata(IntPtr L, int idx);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern double lua_tonumber(IntPtr L, int idx);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern nint lua_tointeger(IntPtr L, int idx);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr lua_tolstring(IntPtr L, int idx, out nuint len);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern int lua_toboolean(IntPtr L, int idx);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern int lua_type(IntPtr L, int idx);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern int lua_isnumber(IntPtr L, int idx);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern int lua_isstring(IntPtr L, int idx);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern int lua_iscfunction(IntPtr L, int idx);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern int lua_isuserdata(IntPtr L, int idx);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern int lua_rawequal(IntPtr L, int idx1, int idx2);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern nuint lua_objlen(IntPtr L, int idx);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern void lua_createtable(IntPtr L, int narr, int nrec);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern void lua_gettable(IntPtr L, int idx);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern void lua_settable(IntPtr L, int idx);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern void lua_getfield(IntPtr L, int idx, byte[] k);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern void lua_setfield(IntPtr L, int idx, byte[] k);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern int lua_getmetatable(IntPtr L, int idx);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern int lua_setmetatable(IntPtr L, int idx);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern int lua_next(IntPtr L, int idx);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern int lua_pcall(IntPtr L, int nargs, int nresults, int errfunc);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern int lua_dump(IntPtr L, NativeWriter writer, IntPtr data);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern int luaL_loadbuffer(IntPtr L, byte[] buff, nuint sz, byte[] name);
		// Variadic in C; always called as luaL_error(L, "%s", msg).
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern int luaL_error(IntPtr L, byte[] fmt, byte[] msg);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern int luaL_argerror(IntPtr L, int narg, byte[] extramsg);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern double luaL_checknumber(IntPtr L, int narg);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern nint luaL_checkinteger(IntPtr L, int narg);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern void luaL_checktype(IntPtr L, int narg, int t);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr luaL_checkudata(IntPtr L, int ud, byte[] tname);
		[DllImport(LIB, CallingConvention = CallingConvention.Cdecl)] private static extern int luaL_newmetatable(IntPtr L, byte[] tname);
		#endregion

		private static readonly byte[] PercentS = { (byte)'%', (byte)'s', 0 };

		private static byte[] Z(string s)
		{
			byte[] bytes = new byte[Encoding.UTF8.GetByteCount(s) + 1];
			Encoding.UTF8.GetBytes(s, 0, s.Length, bytes, 0);
			return bytes;
		}

		#region state
		public static IntPtr LuaLNewState() { return luaL_newstate(); }
		public static void LuaLOpenLibs(IntPtr L) { luaL_openlibs(L); }
		public static void LuaClose(IntPtr L) { lua_close(L); }
		public static int LuaGC(IntPtr L, int what, int data) { return lua_gc(L, what, data); }
		#endregion

		#region stack
		public static int LuaGetTop(IntPtr L) { return lua_gettop(L); }
		public static void LuaSetTop(IntPtr L, int idx) { lua_settop(L, idx); }
		public static void LuaPop(IntPtr L, int n) { lua_settop(L, -n - 1); }
		public static void LuaInsert(IntPtr L, int idx) { lua_insert(L, idx); }
		public static void LuaRemove(IntPtr L, int idx) { lua_remove(L, idx); }
		public static void LuaPushValue(IntPtr L, int idx) { lua_pushvalue(L, idx); }
		#endregion

		#region push
		public static void LuaPushNil(IntPtr L) { lua_pushnil(L); }
		public static void LuaPushNumber(IntPtr L, double n) { lua_pushnumber(L, n); }
		// lua_Integer is ptrdiff_t; long covers the int and the (long) callers.
		public static void LuaPushInteger(IntPtr L, long n) { lua_pushinteger(L, (nint)n); }
		public static void LuaPushBoolean(IntPtr L, int b) { lua_pushboolean(L, b); }
		public static void LuaPushLightUserData(IntPtr L, IntPtr p) { lua_pushlightuserdata(L, p); }

		public static void LuaPushString(IntPtr L, string s)
		{
			// As lua_pushstring(L, NULL): nil.
			if (s == null)
			{
				lua_pushnil(L);
				return;
			}
			byte[] bytes = Encoding.UTF8.GetBytes(s);
			lua_pushlstring(L, bytes, (nuint)bytes.Length);
		}

		public static IntPtr LuaNewUserData(IntPtr L, int size) { return lua_newuserdata(L, (nuint)size); }
		#endregion

		#region C functions
		// Lua may call a pushed function for as long as the state lives, so every function handed
		// over stays referenced here (once per method and target, since callers make a new delegate
		// on every push).
		private readonly struct FunctionKey : IEquatable<FunctionKey>
		{
			private readonly MethodInfo method;
			private readonly object target;

			public FunctionKey(Delegate d)
			{
				method = d.Method;
				target = d.Target;
			}

			public bool Equals(FunctionKey other) { return method == other.method && ReferenceEquals(target, other.target); }
			public override bool Equals(object obj) { return obj is FunctionKey other && Equals(other); }
			public override int GetHashCode() { return method.GetHashCode() ^ RuntimeHelpers.GetHashCode(target); }
		}

		/// <summary>
		/// KeraLua keeps no reference to a delegate handed to LuaPushCFunction, so there the caller
		/// must keep it alive; this stub holds each one in this static table for the life of the
		/// process, whatever Lua state it was pushed into.
		/// </summary>
		private static readonly Dictionary<FunctionKey, LuaNativeFunction> s_functions = new Dictionary<FunctionKey, LuaNativeFunction>();

		public static void LuaPushCFunction(IntPtr L, LuaNativeFunction function)
		{
			FunctionKey key = new FunctionKey(function);
			LuaNativeFunction guarded;
			if (!s_functions.TryGetValue(key, out guarded))
			{
				guarded = Guard(function);
				s_functions.Add(key, guarded);
			}
			// The thunk lives as long as the delegate, and the same delegate gives the same pointer.
			IntPtr fn = Marshal.GetFunctionPointerForDelegate(guarded);
			lua_pushcclosure(L, fn, 0);
		}

		// A managed exception must not unwind into native Lua (the process would die), so it is
		// caught and raised as a Lua error once the catch block is left.
		private static LuaNativeFunction Guard(LuaNativeFunction function)
		{
			// KeraLua passes the delegate straight to lua_pushcclosure without such a wrapper, so
			// in the library an exception thrown by a pushed function is not caught here; in this
			// stub it becomes a Lua error carrying the exception's full text.
			return luaState =>
			{
				string error;
				try
				{
					return function(luaState);
				}
				catch (Exception e)
				{
					error = e.ToString();
				}
				return luaL_error(luaState, PercentS, Z(error));
			};
		}
		#endregion

		#region read
		public static IntPtr LuaToUserData(IntPtr L, int idx) { return lua_touserdata(L, idx); }
		public static double LuaToNumber(IntPtr L, int idx) { return lua_tonumber(L, idx); }
		public static int LuaToInteger(IntPtr L, int idx) { return (int)lua_tointeger(L, idx); }
		public static int LuaToBoolean(IntPtr L, int idx) { return lua_toboolean(L, idx); }

		public static IntPtr LuaToLString(IntPtr L, int idx, out uint len)
		{
			nuint size;
			IntPtr p = lua_tolstring(L, idx, out size);
			len = (uint)size;
			return p;
		}

		public static string LuaToString(IntPtr L, int idx)
		{
			nuint size;
			IntPtr p = lua_tolstring(L, idx, out size);
			return p == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(p, (int)size);
		}

		public static int LuaObjLen(IntPtr L, int idx) { return (int)lua_objlen(L, idx); }
		#endregion

		#region type checks
		public static int LuaType(IntPtr L, int idx) { return lua_type(L, idx); }
		public static bool LuaIsNumber(IntPtr L, int idx) { return lua_isnumber(L, idx) != 0; }
		public static int LuaIsString(IntPtr L, int idx) { return lua_isstring(L, idx); }
		public static bool LuaIsCFunction(IntPtr L, int idx) { return lua_iscfunction(L, idx) != 0; }
		public static bool LuaIsUserData(IntPtr L, int idx) { return lua_isuserdata(L, idx) != 0; }
		public static bool LuaIsNil(IntPtr L, int idx) { return lua_type(L, idx) == (int)KeraLua.LuaType.Nil; }
		public static bool LuaIsBoolean(IntPtr L, int idx) { return lua_type(L, idx) == (int)KeraLua.LuaType.Boolean; }
		public static bool LuaIsTable(IntPtr L, int idx) { return lua_type(L, idx) == (int)KeraLua.LuaType.Table; }
		public static bool LuaIsFunction(IntPtr L, int idx) { return lua_type(L, idx) == (int)KeraLua.LuaType.Function; }
		public static bool LuaIsNoneOrNil(IntPtr L, int idx) { return lua_type(L, idx) <= 0; }
		public static bool LuaRawEqual(IntPtr L, int idx1, int idx2) { return lua_rawequal(L, idx1, idx2) != 0; }
		#endregion

		#region tables
		public static void LuaNewTable(IntPtr L) { lua_createtable(L, 0, 0); }
		public static void LuaGetTable(IntPtr L, int idx) { lua_gettable(L, idx); }
		public static void LuaSetTable(IntPtr L, int idx) { lua_settable(L, idx); }
		public static void LuaGetField(IntPtr L, int idx, string k) { lua_getfield(L, idx, Z(k)); }
		public static void LuaSetField(IntPtr L, int idx, string k) { lua_setfield(L, idx, Z(k)); }
		public static void LuaGetGlobal(IntPtr L, string name) { lua_getfield(L, LUA_GLOBALSINDEX, Z(name)); }
		public static void LuaSetGlobal(IntPtr L, string name) { lua_setfield(L, LUA_GLOBALSINDEX, Z(name)); }
		public static int LuaGetMetatable(IntPtr L, int idx) { return lua_getmetatable(L, idx); }
		public static int LuaSetMetatable(IntPtr L, int idx) { return lua_setmetatable(L, idx); }
		public static int LuaNext(IntPtr L, int idx) { return lua_next(L, idx); }
		#endregion

		#region load and call
		public static int LuaPCall(IntPtr L, int nargs, int nresults, int errfunc = 0) { return lua_pcall(L, nargs, nresults, errfunc); }

		public static int LuaLLoadBuffer(IntPtr L, byte[] buff, int len, string name)
		{
			return luaL_loadbuffer(L, buff, (nuint)len, Z(name));
		}

		public static int LuaDump(IntPtr L, LuaWriterCallback writer, IntPtr data)
		{
			NativeWriter native = (luaState, p, sz, ud) => writer(luaState, p, (int)sz, ud);
			int status = lua_dump(L, native, data);
			GC.KeepAlive(native);
			return status;
		}
		#endregion

		#region auxiliary
		public static int LuaLError(IntPtr L, string message) { return luaL_error(L, PercentS, Z(message)); }
		public static int LuaLArgError(IntPtr L, int narg, string extramsg) { return luaL_argerror(L, narg, Z(extramsg)); }

		public static void LuaLArgCheck(IntPtr L, bool cond, int narg, string extramsg)
		{
			if (!cond)
				luaL_argerror(L, narg, Z(extramsg));
		}

		public static double LuaLCheckNumber(IntPtr L, int narg) { return luaL_checknumber(L, narg); }
		public static int LuaLCheckInteger(IntPtr L, int narg) { return (int)luaL_checkinteger(L, narg); }
		public static void LuaLCheckType(IntPtr L, int narg, int t) { luaL_checktype(L, narg, t); }
		public static IntPtr LuaLCheckUData(IntPtr L, int ud, string tname) { return luaL_checkudata(L, ud, Z(tname)); }
		public static int LuaLNewMetatable(IntPtr L, string tname) { return luaL_newmetatable(L, Z(tname)); }
		public static void LuaLGetMetaTable(IntPtr L, string tname) { lua_getfield(L, LUA_REGISTRYINDEX, Z(tname)); }
		#endregion
	}
}
