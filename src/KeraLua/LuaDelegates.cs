/*
 * Declares two Lua delegate types: a debug hook, and a Cdecl native function that takes the raw
 * state pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace KeraLua
{
	public delegate void LuaHook(LuaState l, LuaDebug ar);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	public delegate int LuaNativeFunction(IntPtr luaState);
}
