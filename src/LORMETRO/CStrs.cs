/*
 * Keeps a table of named string values. A Lua script lists the keys; each key is stored in
 * AcroToUpper form with an empty value, and then values saved under "Strs" overwrite matching
 * keys. Get, Contains and Set normalize names the same way. Set accepts only defined keys and
 * rewrites the whole table to storage. The controller's Load requires an empty table, so Clear
 * must run between two loads.
 */
using System.Collections.Generic;

namespace LORMETRO
{
    public partial class Lever
    {
        public class CStrs
        {
            static private string saveKey = "Strs";
            /// <summary>
            /// These are static, so every CStrs instance shares one table.
            /// </summary>
            static private Dictionary<string, string> strs = new Dictionary<string, string>();
            static private Lua.StrTable scriptInterface = null;

            static private void LoadDefinitions()
            {
                ErrHand.ASSERT(strs.Count == 0);

                Lua.StrTableInit table = new Lua.StrTableInit("Strs_SC");
                // If the script fails to load, Error is raised and no keys are defined.
                if (!Systems.Lever.Log.LoadAndCheck("Strs", "Strs_SC"))
                    return;
                foreach (string key in table.strs)
                {
                    // A key must end in "_ST": "Title_ST" passes and "Title" is reported. A key
                    // shorter than three characters throws ArgumentOutOfRangeException. A badly
                    // tagged key is still added below.
                    if (key.Substring(key.Length - 3, 3) != "_ST")
                        Systems.Lever.Log.Error("Strs", "Str " + key + " is not properly tagged");

                    string upperKey = key.AcroToUpper();
                    // Duplicates are checked after normalization, so two spellings that differ
                    // only in case collide here.
                    if (!strs.ContainsKey(upperKey))
                        strs[upperKey] = string.Empty;
                    else
                        Systems.Lever.Log.Error("Strs", "Str " + upperKey + " is specified twice (check case)");
                }
            }

            static private void SaveToStorage()
            {
                // The layout is the count and then key/value pairs. Two entries give 2, key1,
                // val1, key2, val2, which LoadFromStorage reads back in the same order.
                OutputBuffer buffer = new OutputBuffer(saveKey);
                buffer.Write(strs.Count);
                foreach (KeyValuePair<string, string> entry in strs)
                {
                    buffer.Write(entry.Key);
                    buffer.Write(entry.Value);
                }
                Systems.Lever.Storage.Add(saveKey, buffer);
            }

            static private void LoadFromStorage()
            {
                OutputBuffer buffer = Systems.Lever.Storage.Find(saveKey);
                if (buffer == null)
                    return;
                buffer.InitIterator();
                // Stored keys are already normalized, so they are looked up as read. Unknown keys
                // are skipped, and defined keys missing from the save keep the empty value.
                int count = buffer.GetNextInt();
                for (int i = 0; i < count; i++)
                {
                    string key = buffer.GetNextString();
                    string val = buffer.GetNextString();
                    if (strs.ContainsKey(key))
                        strs[key] = val;
                    else
                        Systems.Lever.Log.Info("Strs::Load", "Str " + key + " was loaded but it is not defined");
                }
            }

            public bool Contains(string name)
            {
                return strs.ContainsKey(name.AcroToUpper());
            }

            public string Get(string name)
            {
                string entry = name.AcroToUpper();
                if (strs.ContainsKey(entry))
                    return strs[entry];
                // An unknown name trips the assert and, if execution continues, yields an empty
                // string.
                ErrHand.ASSERT(false);
                return string.Empty;
            }

            public void Set(string name, string val)
            {
                string entry = name.AcroToUpper();
                if (strs.ContainsKey(entry))
                {
                    strs[entry] = val;
                    // Each successful Set re-serializes every entry, and the write is dropped
                    // while storage is locked.
                    SaveToStorage();
                }
                else
                    ErrHand.ASSERT(false);
            }

            public Dictionary<string, string> All()
            {
                // Returns the live dictionary; edits made through it bypass SaveToStorage.
                return strs;
            }

            public CForController ForController;
            public CStrs()
            {
                ForController = new CForController(this);
            }

            public class CForController
            {
                private CStrs parent;
                public CForController(CStrs parent)  // clear, load
                {
                    this.parent = parent;
                }

                public void Clear()
                {
                    CStrs.strs.Clear();
                    // This dereferences scriptInterface without a check, so Clear before Load
                    // throws NullReferenceException.
                    CStrs.scriptInterface.ManualDestructor();
                    CStrs.scriptInterface = null;
                }

                public void Load()
                {
                    CStrs.LoadDefinitions();
                    // The script interface is created after the keys exist and before saved values
                    // are applied.
                    CStrs.scriptInterface = new Lua.StrTable();
                    CStrs.LoadFromStorage();
                }
            }
        }
    }
}
