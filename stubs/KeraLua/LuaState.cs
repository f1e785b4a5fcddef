// Stand-in for KeraLua's LuaState: a lua_State* handle, interchangeable with IntPtr (IntPtr.Zero is null).
using System;

namespace KeraLua
{
	public class LuaState
	{
		private readonly IntPtr handle;

		private LuaState(IntPtr handle)
		{
			this.handle = handle;
		}

		public static implicit operator LuaState(IntPtr handle)
		{
			return handle == IntPtr.Zero ? null : new LuaState(handle);
		}

		public static implicit operator IntPtr(LuaState luaState)
		{
			return ReferenceEquals(luaState, null) ? IntPtr.Zero : luaState.handle;
		}

		// Two wrappers of the same lua_State* are the same state.
		public static bool operator ==(LuaState a, LuaState b)
		{
			return (IntPtr)a == (IntPtr)b;
		}

		public static bool operator !=(LuaState a, LuaState b)
		{
			return (IntPtr)a != (IntPtr)b;
		}

		public override bool Equals(object obj)
		{
			return obj is LuaState other && other.handle == handle;
		}

		public override int GetHashCode()
		{
			return handle.GetHashCode();
		}
	}
}
