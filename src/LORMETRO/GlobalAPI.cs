using KeraLua;
using System;
using System.Collections.Generic;

namespace LORMETRO {
    public abstract class GlobalAPI : API {
        private string exposeName;
        public abstract override void PushMetatable(LuaState luaState);
        public GlobalAPI(string argExposeName, Type type)  {
            this.exposeName = argExposeName;
            // Names must be unique, since Dictionary.Add throws on a duplicate key; the assert
            // reports it first.
            ErrHand.ASSERT(!GlobalAPI.globalAPIs.ContainsKey(exposeName));
            GlobalAPIEntry sAPI = new GlobalAPIEntry(this, exposeName, type);
            GlobalAPI.globalAPIs.Add(exposeName, sAPI);
        }
        /// <summary>
        /// Key is the expose name, value is the api entry
        /// </summary>
        static private Dictionary<string, GlobalAPIEntry> globalAPIs = new Dictionary<string, GlobalAPIEntry>();
        /// <summary>
        /// Removes this api from the global list and destroys its Lua userdata.
        /// </summary>
        public void ManualDestructor() {
            // Removing the entry keeps later Init calls from exposing this api again.
            GlobalAPI.globalAPIs.Remove(exposeName);
            Lua.Param.DestroyUD(this);
        }
        /// <summary>
        /// Iterates through all global APIs and exposes them to Lua
        /// </summary>
        /// <param name="luaState"></param>
        public static void Init(LuaState luaState) {
            // Entries are never removed here, so every call to Init exposes all registered global
            // APIs again.
            foreach (GlobalAPIEntry sAPI in globalAPIs.Values) { 
                sAPI.api.Expose(luaState, sAPI.name, sAPI.type);
            }
        }
    }
}
