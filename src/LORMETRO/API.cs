namespace LORMETRO
{
    /// <summary>
    /// API class - base class for C# API
    /// </summary>
    public abstract class API : Lua.ISerializeToLua
    {
        /// <summary>
        /// This function allows the API to expose itself in Lua as a global
        /// It pushes the object on the stack, attaches its Lua metatable
        /// and stores it as a global under exposeName
        /// </summary>
        public void Expose(KeraLua.LuaState luaState, string exposeName, System.Type type)
        {
            // The userdata is at the top of the stack; PushMetatable puts the table above it,
            // which is why the index is -2.
            Lua.Param.PushUD( luaState, this );

            PushMetatable( luaState );
            KeraLua.Lua.LuaSetMetatable(luaState, -2);
            // Pops the userdata and binds it to exposeName as a global.
            KeraLua.Lua.LuaSetGlobal( luaState, exposeName );
        }

        public abstract void PushMetatable( KeraLua.LuaState luaState );
    }
}
