using System.Collections.Generic;

namespace LORMETRO
{
    public partial class Lever
    {
        public partial class CEnvs
        {
            public partial class CForController
            {
                public CForController(CEnvs parent)
                {
                    this.parent = parent;
                }

                /// <summary>
                /// Envs_SC maps environment names to the scene the ENV stream runs for them. Keys
                /// are stored upper-cased, the form SceneForEnv looks them up in.
                /// </summary>
                public void Load()
                {
                    Lua.EnvInit init = new Lua.EnvInit("Envs_SC");
                    if (!Systems.Lever.Log.LoadAndCheck("Envs", "Envs_SC"))
                        return;
                    foreach (KeyValuePair<string, string> env in init.envs)
                    {
                        string key = env.Key.AcroToUpper();
                        if (Lever.EnvExists(key))
                            Systems.Lever.Log.Error("Envs", "Env " + key + " is specified twice (check case)");
                        else
                            Lever.envs.Add(key, env.Value);
                    }
                }

                public void Clear()
                {
                    Lever.envs.Clear();
                }
            }
        }
    }
}
