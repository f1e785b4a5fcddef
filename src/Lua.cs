/*
 * Declares internal delegates for raw-pointer Lua callbacks: a plain function, a reader and a
 * writer.
 */
using System;
using System.Security;

internal delegate int LuaCallback(IntPtr luaState);
internal delegate IntPtr LuaReaderCallback(IntPtr luaState, IntPtr ud, int sz);
internal delegate int LuaWriterCallback(IntPtr luaState, IntPtr p, int sz, IntPtr ud);
