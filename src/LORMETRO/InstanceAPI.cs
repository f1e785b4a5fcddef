using KeraLua;
using System;
using System.Collections.Generic;

namespace LORMETRO {
    public abstract class InstanceAPI : API {
        private bool removeOnExpose = true;
        protected string m_argExposeScene;
        private Key m_key;
        /// <summary>
        /// Key does not override Equals or GetHashCode, so dictionary lookups compare references.
        /// Only the instance stored in m_key can remove its own entry, and two APIs with the same
        /// name and scene get separate entries.
        /// </summary>
        private class Key {
            public string name = string.Empty;
            public string scene = string.Empty;

            public Key(string name, string scene)
            {
                this.name = name;
                this.scene = scene;
            }
        }

        public abstract override void PushMetatable(LuaState luaState);
        public InstanceAPI(string argExposeName, string argExposeScene, Type type) : this (argExposeName, argExposeScene, true, type)
        {
            // Nothing
        }

        public InstanceAPI(string argExposeName, string argExposeScene, bool argRemoveOnExpose, Type type) {
            Key key = new Key (argExposeName, argExposeScene);
            this.removeOnExpose = argRemoveOnExpose;
            InstanceAPIEntry sAPI = new InstanceAPIEntry(this, argExposeName, type);
            // With a null scene the entry is never stored, and Destroy then removes nothing.
            if (argExposeScene != null) { //If exposeScene is set to null, then don't add it to the expose
                InstanceAPI.instanceAPIs.Add(key, sAPI);
            }
            m_key = key;
            m_argExposeScene = argExposeScene;
        }
        /// <summary>
        /// Key is the expose name and scene, Value is the API entry
        /// </summary>
        static private Dictionary<Key, InstanceAPIEntry> instanceAPIs = new Dictionary<Key, InstanceAPIEntry>();

        // Remove this object from the expose list
        public void Destroy()
        {
            instanceAPIs.Remove(m_key);
        }

        public static void Init(LuaState luaState, string argSceneName) {
            List<Key> removalKeys = new List<Key>();
            // Only entries whose scene matches argSceneName exactly are exposed; others wait for
            // their own scene.
            foreach (KeyValuePair<Key, InstanceAPIEntry> kv in instanceAPIs) { 
                if (kv.Key.scene == argSceneName) {
                    kv.Value.api.Expose(luaState, kv.Value.name, kv.Value.type);

                    // If we need to remove it from the efficient map
                    if (kv.Value.api.removeOnExpose)
                    {
                        removalKeys.Add(kv.Key);
                    }
                }
            }

            // Remove all from this map
            foreach (Key key in removalKeys)
            {
                instanceAPIs.Remove(key);
            }
        }
    }
}
