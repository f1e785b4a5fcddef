/*
 * Keeps a table of named numeric values. A Lua script lists the keys, each stored in AcroToUpper
 * form with the value 0.0, and then values saved under "Vars" overwrite matching keys. Values are
 * held as double but pass through float on Set, on Get and in storage. Set accepts only defined
 * keys and rewrites the whole table to storage. The controller's Load needs an empty table, so
 * Clear must run between loads.
 */
using System.Collections.Generic;

namespace LORMETRO
{
    public partial class Lever
    {
        public class CVars
        {
            static private string saveKey = "Vars";
            /// <summary>
            /// These are static, so every CVars instance shares one table.
            /// </summary>
            static private Dictionary<string, double> vars = new Dictionary<string, double>();
            static private Lua.VarTable scriptInterface = null;

            static private void LoadDefinitions()
            {
                ErrHand.ASSERT(vars.Count == 0);

                Lua.VarTableInit table = new Lua.VarTableInit("Vars_SC");
                // If the script fails to load, Error is raised and the table stays empty.
                if (!Systems.Lever.Log.LoadAndCheck("Vars", "Vars_SC"))
                    return;
                foreach (string key in table.vars)
                {
                    // A key must end in "_VT". A key shorter than three characters throws
                    // ArgumentOutOfRangeException from Substring, and a badly tagged key is still
                    // added.
                    if (key.Substring(key.Length - 3, 3) != "_VT")
                        Systems.Lever.Log.Error("Vars", "Var " + key + " is not properly tagged");

                    string upperKey = key.AcroToUpper();
                    // Names that normalize to the same form count as one key; the second one is
                    // reported as a duplicate.
                    if (!vars.ContainsKey(upperKey))
                        vars[upperKey] = 0.0;
                    else
                        Systems.Lever.Log.Error("Vars", "Var " + upperKey + " is specified twice (check case)");
                }
            }

            static private void SaveToStorage()
            {
                OutputBuffer buffer = new OutputBuffer(saveKey);
                buffer.Write(vars.Count);
                foreach (KeyValuePair<string, double> entry in vars)
                {
                    buffer.Write(entry.Key);
                    // Writing as float loses precision: a stored 0.1 reads back as about
                    // 0.100000001490116.
                    buffer.Write((float)entry.Value);
                }
                Systems.Lever.Storage.Add(saveKey, buffer);
            }

            static private void LoadFromStorage()
            {
                OutputBuffer buffer = Systems.Lever.Storage.Find(saveKey);
                if (buffer == null)
                    return;
                buffer.InitIterator();
                // Reads the count and then key/float pairs in the order SaveToStorage wrote them.
                // Unknown keys are only logged, and missing ones stay 0.0.
                int count = buffer.GetNextInt();
                for (int i = 0; i < count; i++)
                {
                    string key = buffer.GetNextString();
                    float val = buffer.GetNextFloat();
                    if (vars.ContainsKey(key))
                        vars[key] = val;
                    else
                        Systems.Lever.Log.Info("Vars::Load", "Var " + key + " was loaded but it is not defined");
                }
            }

            public bool Contains(string name)
            {
                return vars.ContainsKey(name.AcroToUpper());
            }

            public float Get(string name)
            {
                string entry = name.AcroToUpper();
                if (vars.ContainsKey(entry))
                    return (float)vars[entry];
                // An unknown name trips the assert and, if execution continues, yields 0.
                ErrHand.ASSERT(false);
                return 0;
            }

            public void Set(string name, float val)
            {
                string entry = name.AcroToUpper();
                if (vars.ContainsKey(entry))
                {
                    vars[entry] = val;
                    // Every successful Set writes all entries again, and nothing is written while
                    // storage is locked.
                    SaveToStorage();
                }
                else
                    ErrHand.ASSERT(false);
            }

            public Dictionary<string, double> All()
            {
                // Returns the live dictionary, so changes made through it skip SaveToStorage.
                return vars;
            }

            public CForController ForController;
            public CVars()
            {
                ForController = new CForController(this);
            }
            public class CForController
            {
                private CVars parent;
                public CForController(CVars vars)  // clear, load
                {
                    parent = vars;
                }

                public void Clear()
                {
                    CVars.vars.Clear();
                    // Without a prior Load, scriptInterface is null and this throws
                    // NullReferenceException.
                    CVars.scriptInterface.ManualDestructor();
                    CVars.scriptInterface = null;
                }

                public void Load()
                {
                    CVars.LoadDefinitions();
                    // The script interface is created once definitions exist, before saved values
                    // are applied.
                    CVars.scriptInterface = new Lua.VarTable();
                    CVars.LoadFromStorage();
                }
            }
        }
    }
}
