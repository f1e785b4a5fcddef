/*
 * Keeps one static set of flags that every CFlags instance shares, defined by Flags_SC and
 * mirrored into the "Flags" storage buffer. CForController.Load reads the definitions, creates the
 * Lua interface, then applies saved values. Clear empties the set and disposes the interface. Set
 * rewrites the whole buffer on every change.
 */
using System.Collections.Generic;

namespace LORMETRO
{
    public partial class Lever
    {
        /// <summary>
        /// Named booleans from Flags_SC, all false until set. Names are stored upper-cased through
        /// AcroToUpper, so lookups with any case reach the same entry.
        /// </summary>
        public class CFlags
        {
            static private string saveKey = "Flags";
            static private Dictionary<string, bool> flags = new Dictionary<string, bool>();
            static private Lua.Flags scriptInterface = null;

            static private void LoadDefinitions()
            {
                // Definitions are only added, never replaced, so Load expects the empty set that
                // Clear leaves.
                ErrHand.ASSERT(flags.Count == 0);

                Lua.FlagsInit table = new Lua.FlagsInit("Flags_SC");
                // If Flags_SC fails to load or check, no flags are defined, and every later Get or
                // Set asserts.
                if (!Systems.Lever.Log.LoadAndCheck("Flags", "Flags_SC"))
                    return;
                foreach (string key in table.flags)
                {
                    // FlagsInit has upper-cased the names already.
                    if (!flags.ContainsKey(key))
                        flags[key] = false;
                    else
                        Systems.Lever.Log.Error("Flags", "Flag " + key + " is specified twice (check case)");
                }
            }

            static private void SaveToStorage()
            {
                OutputBuffer buffer = new OutputBuffer(saveKey);
                // The layout is the count, then a key and value per flag, which LoadFromStorage
                // reads back in the same order; two flags give int 2, string, bool, string, bool.
                buffer.Write(flags.Count);
                foreach (KeyValuePair<string, bool> entry in flags)
                {
                    buffer.Write(entry.Key);
                    buffer.Write(entry.Value);
                }
                Systems.Lever.Storage.Add(saveKey, buffer);
            }

            static private void LoadFromStorage()
            {
                OutputBuffer buffer = Systems.Lever.Storage.Find(saveKey);
                // Without a buffer, as in a new game, every flag keeps its false default.
                if (buffer == null)
                    return;
                buffer.InitIterator();
                int count = buffer.GetNextInt();
                for (int i = 0; i < count; i++)
                {
                    string key = buffer.GetNextString();
                    bool val = buffer.GetNextBool();
                    // Saved names that Flags_SC no longer defines are logged and dropped, and
                    // defined names missing from the save stay false.
                    if (flags.ContainsKey(key))
                        flags[key] = val;
                    else
                        Systems.Lever.Log.Info("Flags::Load", "Flag " + key + " was loaded but it is not defined");
                }
            }

            public bool Contains(string name)
            {
                return flags.ContainsKey(name.AcroToUpper());
            }

            public bool Get(string name)
            {
                string entry = name.AcroToUpper();
                if (flags.ContainsKey(entry))
                    return flags[entry];
                // An undefined name asserts and reads as false.
                ErrHand.ASSERT(false);
                return false;
            }

            public void Set(string name, bool val)
            {
                string entry = name.AcroToUpper();
                if (flags.ContainsKey(entry))
                {
                    flags[entry] = val;
                    // The whole set is written on each change, so Storage always holds the current
                    // values of every flag.
                    SaveToStorage();
                }
                else
                    ErrHand.ASSERT(false);
            }

            /// <summary>
            /// This returns the live dictionary, not a copy.
            /// </summary>
            public Dictionary<string, bool> GetAll()
            {
                return flags;
            }

            public CForController ForController;
            public CFlags()
            {
                ForController = new CForController();
            }

            public class CForController
            {
                public void Clear()
                {
                    CFlags.flags.Clear();
                    // This must follow Load, since scriptInterface is only created there.
                    CFlags.scriptInterface.ManualDestructor();
                    CFlags.scriptInterface = null;
                }

                /// <summary>
                /// Definitions come first so that saved values only overwrite names that Flags_SC
                /// defines.
                /// </summary>
                public void Load()
                {
                    CFlags.LoadDefinitions();
                    // The interface is created once the definitions exist and before saved values
                    // overwrite them.
                    CFlags.scriptInterface = new Lua.Flags();
                    CFlags.LoadFromStorage();
                }
            }
        }
    }
}
