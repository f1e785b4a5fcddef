// Stand-in for KeraLua's LuaType, LuaDebug and GCOptions (values are Lua 5.1's lua.h codes).
namespace KeraLua
{
	public enum LuaType
	{
		None = -1,
		Nil = 0,
		Boolean = 1,
		Number = 3,
		String = 4,
		Table = 5,
		Function = 6,
		UserData = 7,
	}

	// Only named by the unused LuaHook delegate.
	public struct LuaDebug
	{
	}

	public enum GCOptions
	{
		LUA_GCSTOP = 0,
		LUA_GCRESTART = 1,
		LUA_GCCOLLECT = 2,
	}
}
