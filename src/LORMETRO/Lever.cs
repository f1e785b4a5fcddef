/*
 * Holds one instance of each game subsystem and drives their lifetime from a per-frame driver. The
 * constructor only creates the subsystems. CController.CForDriver.OnTick tears down and reloads
 * them in a fixed order whenever a refresh, new game, load or exit is requested, then forwards the
 * tick to Systems.Event.Manager. Each subsystem hands out nested accessor objects (ForController,
 * ForEventManager, ForSceneManager, ForSummaryAR) that hold a back-reference to it, so each caller
 * sees only the calls meant for it. Subsystems reach each other through Systems.Lever and share
 * data through static tables such as envs and the autotext maps.
 */
using System;
using System.Collections.Generic;

namespace LORMETRO
{
    public partial class Lever
    {
        /// <summary>
        /// One field per subsystem. The constructor fills every field, and the code below reaches
        /// them through Systems.Lever rather than through a Lever reference.
        /// </summary>
        public CAchievements    Achievements;
        public CAutotext        Autotext;
        public CBrain           Brain;
        public CController      Controller;
        public CCursor          Cursor;
        public CEnvs            Envs;
        public CFlags           Flags;
        public CFonts           Fonts;
        public CGame            Game;
        public CAR              AR;
        public CScene.CManager  Manager;
        public CScene           Scene;
        public CInventory       Inventory;
        public CLog             Log;
        public CScript          Script;
        public CStorage         Storage;
        public CStrs            Strs;
        public CVars            Vars;

        /// <summary>
        /// Only creates the objects. The constructors shown here just build their accessor objects;
        /// data is read later by each ForController.Load, which OnTick calls on the first tick and
        /// on every reload.
        /// </summary>
        public Lever()
        {
            Brain          = new CBrain();
            Storage        = new CStorage();
            Controller     = new CController();
            Flags          = new CFlags();
            Vars           = new CVars();
            Strs           = new CStrs();
            Fonts          = new CFonts();
            Inventory      = new CInventory();
            Cursor         = new CCursor();
            Envs           = new CEnvs();
            Autotext       = new CAutotext();
            Script         = new CScript();
            Achievements   = new CAchievements();
            Scene          = new CScene();
            Game           = new CGame();
            Log            = new CLog();
            AR             = new CAR();
            Manager        = new CScene.CManager();
        }
        
        // Names to scene names.
        static Dictionary<string, string> envs = new Dictionary<string, string>();
        /// <summary>
        /// Matches the name exactly, with no AcroToUpper, while SceneForEnv normalizes its argument
        /// first, so callers here must pass an already normalized name. The table is static, so
        /// every Lever instance shares it.
        /// </summary>
        static bool                       EnvExists(string name) { if (envs.ContainsKey(name)) { return true; } return false; }
    
        /// <summary>
        /// Achievement state lives behind ExternalInterface. Every member except GetIDs is static
        /// and passes its argument straight through.
        /// </summary>
        public class CAchievements
        {
            public CForController ForController;

            public CAchievements()
            {
                ForController = new CForController(this);
            }
            
            public static void                   SaveToStorage()           { ExternalInterface.SaveToStorage(); }
            static void                          LoadFromStorage(List<string> ids) { ExternalInterface.LoadFromStorage(ids); }
            
            /// <summary>
            /// Always returns true after handing the ids to LoadFromStorage, so a caller cannot
            /// tell from the result whether loading worked.
            /// </summary>
            public static bool                   InitIDs(List<string> ids) { LoadFromStorage(ids); return true; }
            
            public List<string>                  GetIDs()                  { return ExternalInterface.GetIDs(); }
            
            static bool                          Contains(string id)       { return ExternalInterface.Contains(id); }
            public static void                   Unlock(string id)         { ExternalInterface.Unlock(id); }
            public static bool                   IsUnlocked(string id)     { return ExternalInterface.IsUnlocked(id); }
            
            public static void                   ClearAll()                { ExternalInterface.ClearAll(); }
            
            /// <summary>
            /// Load and Clear have empty bodies, so the reload in OnTick leaves achievement state
            /// held by ExternalInterface untouched.
            /// </summary>
            public class CForController
            {
                CAchievements parent;
                
                public CForController(CAchievements parent) { this.parent = parent; }
                
                public void Load()
                {
                }
                
                public void Clear()
                {
                }
            }
        }

        /// <summary>
        /// Keeps two static maps so text can be found in both directions: normalized key to
        /// TextData, and display text back to key. Because they are static, they hold their data
        /// until CForController.Clear empties them.
        /// </summary>
        public class CAutotext
        {
            public CForController ForController;

            public CAutotext()
            {
                ForController = new CForController(this);
            }

            // This is populated on load of this system
            static Dictionary<string, TextData>  strs = new Dictionary<string, TextData>();
            /// <summary>
            /// Reverse map from display text to normalized key. Only non-empty texts are entered.
            /// If two keys share the same text, the later AddDefinition overwrites the entry, so
            /// LookupKey returns the last key loaded.
            /// </summary>
            static Dictionary<string, string>    keys = new Dictionary<string, string>();
            /// <summary>
            /// Created by CForController.Load after the definitions are read, and destroyed by
            /// Clear.
            /// </summary>
            public static Lua.Autotext             scriptInterface = null;
            
            // The load is this:
            //   AutotextBoot_SC - references another file
            //     -> AutotextInit(SC_XX) - Has a table of "Key" = "Display text"
            //         -> Store this in a backwards table, with the "Display text" as key names

            static void LoadDefinitions()
            {
                // The boot object is built first and the log is checked afterwards. When
                // LoadAndCheck reports false, no definitions are added.
                Lua.AutotextBoot boot = new Lua.AutotextBoot("AutotextBoot_SC");    // SC file listing enumerated files
				if(!Systems.Lever.Log.LoadAndCheck("AutotextBoot", "AutotextBoot_SC"))
					return;

                foreach(string file in boot.files)                                  // Walk the enumerated files
                {
                    // File names from the boot list are passed through AcroToUpper before each
                    // file is loaded.
                    string lang_file = file.AcroToUpper();
                    Lua.AutotextInit init = new Lua.AutotextInit(lang_file);
					// A failing file stops the whole walk. Files loaded before it keep their
					// definitions, and files after it are never read.
					if(!Systems.Lever.Log.LoadAndCheck("AutotextInit", lang_file))
						return;
					
                    foreach(KeyValuePair<string, string> element in init.texts)     // Walk the {key, texts}
                    {
                        // Entries with a null or empty key are dropped here, before AddDefinition
                        // normalizes the key.
                        if(!string.IsNullOrEmpty(element.Key))
                            AddDefinition(element.Key, element.Value);              // Store the key->text
                    }
                }
            }
            
            /// <summary>
            /// The first definition of a normalized key wins. A later one, even from another file,
            /// is logged as an error and ignored. For example, adding "intro" and then "INTRO"
            /// keeps the first text when both normalize alike. An empty text is still stored under
            /// its key, but with a warning and no reverse entry.
            /// </summary>
            public static void   AddDefinition(string key, string text)
            {
                key = key.AcroToUpper();
                
                if(!strs.ContainsKey(key))
                {
                    strs[key] = new TextData(text);
                    if(!string.IsNullOrEmpty(text))
                        keys[text] = key;
                    else
                        Systems.Lever.Log.Warn("Autotext", "String was empty for key " + key);
                }
                else
                    Systems.Lever.Log.Error("Autotext", "Key " + key + " is defined more than once between the files");
            }
            
            /// <summary>
            /// Normalizes the key the same way AddDefinition does, then returns the raw stored
            /// text. A key that was never defined gives null.
            /// </summary>
            public static string Lookup(string key)
            {
                string upper = key.AcroToUpper();
                if(strs.ContainsKey(upper))
                    return strs[upper].text;
                return null;
            }
            
            /// <summary>
            /// The text must match exactly, since no normalization is done. The result is the key
            /// in its normalized form, or null when no key has that text.
            /// </summary>
            public static string LookupKey(string text)
            {
                if(keys.ContainsKey(text))
                    return keys[text];
                return null;
            }
            
            /// <summary>
            /// Builds the parsers lazily on first request and caches them on the stored TextData.
            /// The order matters: the delimiter parser is built from the markup parser, and the
            /// word-size parser from both. The instance returned is the one held in strs, so every
            /// caller shares the same cached parsers.
            /// </summary>
            public static TextData LookupParsedData(string key)
            {
                string upper = key.AcroToUpper();
                if(strs.ContainsKey(upper))
                {
                    TextData data = strs[upper];
                    if(data.markup == null)
                        data.markup = new Text.MarkupParser(data.text);
                    if(data.delimiter == null)
                        data.delimiter = new Text.DelimiterParser(data.markup);
                    if(data.wordSize == null)
                        data.wordSize = new Text.WordSizeParser(data.markup, data.delimiter);
                    return data;
                }
                return null;

            }
            
            /// <summary>
            /// One autotext entry: the raw text plus the parser results LookupParsedData fills in
            /// on demand.
            /// </summary>
            public class TextData
            {
                public string                   text;
                public Text.MarkupParser        markup;
                public Text.DelimiterParser     delimiter;
                public Text.WordSizeParser      wordSize;
                
                public TextData()               { markup = null; delimiter = null; wordSize = null; text = null; }
                public TextData(string arg)     { markup = null; delimiter = null; wordSize = null; text = arg; }
            }
            
            public class CForController
            {
                CAutotext parent;
                
                public CForController(CAutotext parent) { this.parent = parent; }
                
                /// <summary>
                /// Definitions are loaded before the script interface is created.
                /// </summary>
                public void Load()
                {
                    LoadDefinitions();
                    scriptInterface = new Lua.Autotext();
                }
                
                /// <summary>
                /// Drops each entry's parser references before emptying both maps. Calling
                /// ManualDestructor needs scriptInterface, so Clear expects Load to have run first.
                /// </summary>
                public void Clear()
                {
                    foreach(KeyValuePair<string, TextData> v in strs)
                    {
                        v.Value.markup = null;
                        v.Value.delimiter = null;
                        v.Value.wordSize = null;
                    }
                    strs.Clear();
                    keys.Clear();
                    scriptInterface.ManualDestructor();
                    scriptInterface = null;
                }
            }
        }

        /// <summary>
        /// Named boolean elements. Writable elements hold a value given by Set. The others are
        /// computed by running a compiled Lua chunk kept in persistent storage under the hash of
        /// the element's name. Cached elements keep their computed result and are written to
        /// storage.
        /// </summary>
        public class CBrain
        {
            /// <summary>
            /// Uninitialized marks an element whose value has not been computed or loaded yet.
            /// ToBool asserts that it never sees this state.
            /// </summary>
            public enum         ElementState { False = 0, True = 1, Uninitialized };
            /// <summary>
            /// Storage key under which SaveToStorage writes and LoadFromStorage reads the element
            /// values.
            /// </summary>
            const string        saveKey = "Brains";

            /// <summary>
            /// Maps the hash of each normalized name to its element, so every lookup must apply
            /// AcroToUpper and GetHashCode the same way.
            /// </summary>
            Dictionary<int, ElementData>    elements;
            Lua.CBrain                        scriptInterface;
            /// <summary>
            /// Holds the address of the one-byte block allocated in CForController.Load. Only the
            /// address is used, as the key for Persist.Store, Retrieve and Clear; the byte itself
            /// is never read.
            /// </summary>
            IntPtr                             scriptInterfaceUniquePointer;

            public CForController ForController;

            public CBrain()
            {
                ForController = new CForController(this);
            }
            
            /// <summary>
            /// Converts True and False to bool. Passing Uninitialized trips the assertion.
            /// </summary>
            public bool ToBool(ElementState state)
            {
                ErrHand.ASSERT(state != ElementState.Uninitialized);
                return state == ElementState.True ? true : false;
            }
            
            public ElementState ToState(bool val)
            {
                return val ? ElementState.True : ElementState.False;
            }
            
            /// <summary>
            /// Rebuilds the table from Brain_SC. It walks the entries from last to first and
            /// records each kept guid, so when several entries share a guid only the last kept one
            /// is used. Deleted entries are skipped before their guid is recorded. For example,
            /// with entries [A (guid g), B (guid g, deleted)], B is skipped and A is still kept.
            /// </summary>
            public void LoadDefinitions()
            {
                elements = new Dictionary<int, ElementData>();
                
                ErrHand.ASSERT(scriptInterface != null);
                // As with autotext, the init object is built before the log is checked. On failure
                // the table is left empty.
                Lua.CBrainInit init = new Lua.CBrainInit("Brain_SC");
                if(!Systems.Lever.Log.LoadAndCheck("Brain", "Brain_SC"))
                    return;

                List<string> ignores               = new List<string>();
                // All chunks are compiled and stored using the shared empty Lua state.
                KeraLua.LuaState emptyState = Event.CHub.GetEmptyLuaState();
                for(int i = init.elements.Count - 1; i >= 0; --i)
                {
                    Lua.SerializedBrainElement ser = init.elements[i];

                    bool skip = ignores.Contains(ser.guid);
                    if(skip || ser.isDeleted)
                        continue;

                    // Elements are keyed by the hash of the upper-cased name; the save holds the
                    // name. Two kept entries whose names hash alike make elements.Add throw.
                    int hash = ser.name.AcroToUpper().GetHashCode();


                    // The stored name keeps its original case for saving and for GetNames; only
                    // the key is normalized.
                    ElementData newElement = new ElementData(ser.isWritable, ser.isCached, ser.name, ser.logic);
                    // Writable elements start as False rather than Uninitialized, so Get and
                    // SaveToStorage always have a defined value for them.
                    if(newElement.isWritable)
                        newElement.cachedValue = ToState(false);
                    else
                    {
                        ErrHand.ASSERT(ser.byteStoreIndex != -1);
                        // Computed elements have no writable value. Their bytecode is fetched from
                        // the byte store and compiled under the element's name, which leaves a
                        // function on the stack.
                        byte[] logic = LuaByteStore.GetByteData(ser.byteStoreIndex);

                        int err = KeraLua.Lua.LuaLLoadBuffer(emptyState, logic, logic.Length, ser.name);
                        ErrHand.ASSERT(err == 0);

                        // Pushes the hash and moves it beneath the function, so the stack holds
                        // hash and then function when Persist.Store runs. InternalUpdate pushes
                        // the same hash before Persist.Retrieve to get the function back.
                        KeraLua.Lua.LuaPushNumber(emptyState, hash);
                        KeraLua.Lua.LuaInsert(emptyState, -2);
                        Lua.Persist.Store(emptyState, scriptInterfaceUniquePointer);
                    }

                    ignores.Add(ser.guid);
                    // Only kept entries get here. A guid that appears again further back in the
                    // list is skipped above.
                    elements.Add(hash, newElement);
                }
            }
            
            /// <summary>
            /// Removes every function stored under the pointer key, then empties the table. The
            /// pointer itself is freed by CForController.Clear.
            /// </summary>
            public void ClearDefinitions()
            {
                ErrHand.ASSERT(scriptInterface != null);
                KeraLua.LuaState emptyState = Event.CHub.GetEmptyLuaState();
                Lua.Persist.Clear(emptyState, scriptInterfaceUniquePointer);
                elements.Clear();
            }
            
            /// <summary>
            /// Saves only values that differ from what a fresh load gives. A writable element is
            /// saved only while True, because False is its starting value. A cached element is
            /// saved once it has any value. For example, writable X=True, writable Y=False and
            /// cached Z=False give two entries: X true and Z false.
            /// </summary>
            public void SaveToStorage()
            {
                Dictionary<string, bool> vals = new Dictionary<string,bool>();
                foreach(KeyValuePair<int, ElementData> kvp in elements)
                {
                    bool isWrittenAndTrue = kvp.Value.isWritable && kvp.Value.cachedValue == ElementState.True;
                    bool isCachedAndSet = kvp.Value.isCached && kvp.Value.cachedValue != ElementState.Uninitialized;
                    if(isWrittenAndTrue || isCachedAndSet)
                    {
                        vals.Add(kvp.Value.name, ToBool(kvp.Value.cachedValue));
                    }
                }
                
                // Layout is an int count, then a name and a bool for each entry. Two entries
                // give: 2, name, bool, name, bool.
                OutputBuffer buffer = new OutputBuffer(saveKey);
                // The count comes first because LoadFromStorage reads exactly that many name and
                // bool pairs.
                buffer.Write(vals.Count);
                foreach(KeyValuePair<string, bool> kvp in vals)
                {
                    buffer.Write(kvp.Key);
                    buffer.Write(kvp.Value);
                }

                // The whole set is rebuilt on each call, and Set, Override and InternalUpdate call
                // this after every change.
                Systems.Lever.Storage.Add(saveKey, buffer);
            }
            
            /// <summary>
            /// Does nothing when there is no saved buffer, so elements keep their defaults. Saved
            /// names are re-hashed after AcroToUpper. Names not in the table, and elements that are
            /// neither cached nor writable, are ignored. This must run after LoadDefinitions, which
            /// recreates the table.
            /// </summary>
            public void LoadFromStorage()
            {
                OutputBuffer buffer = Systems.Lever.Storage.Find(saveKey);
                if(buffer == null)
                    return;
                    
                buffer.InitIterator();
                int count = buffer.GetNextInt();
                for(int i = 0; i < count; ++i)
                {
                    int hash = buffer.GetNextString().AcroToUpper().GetHashCode();
                    bool val = buffer.GetNextBool();
                    
                    ElementData element; elements.TryGetValue(hash, out element);
                    if(element != null)
                        if(element.isCached || element.isWritable)
                            element.cachedValue = ToState(val);
                }
            }
                    
            /// <summary>
            /// Runs the element's stored function with no arguments and one result, then stores the
            /// result's truth value. On a failed call the error is logged and cachedValue is left
            /// as it was. Cached elements trigger a save after each successful computation.
            /// </summary>
            void InternalUpdate(string upperName, ElementData element)
            {
                ErrHand.ASSERT(element != null);
                ErrHand.ASSERT(upperName == upperName.AcroToUpper());
                ErrHand.ASSERT(!element.isWritable);
                ErrHand.ASSERT(scriptInterface != null);
                KeraLua.LuaState emptyState = Event.CHub.GetEmptyLuaState();
                // This hash must equal the one used when the chunk was stored, which is why the
                // name has to be normalized already.
                KeraLua.Lua.LuaPushNumber(emptyState, upperName.GetHashCode());
                Lua.Persist.Retrieve(emptyState, scriptInterfaceUniquePointer);
                string error = string.Empty;
                if(!Lua.Call.Function(emptyState, 0, 1, ref error))
                {
                    Systems.Lever.Log.Error("Brain", "Function for" + upperName + "failed: " + error);
                    return;
                }
                // Reads the single result at the top of the stack, then pops it so the shared
                // state is left as it was found.
                int conditional = KeraLua.Lua.LuaToBoolean(emptyState, -1);
                element.cachedValue = ToState(conditional == 1 ? true : false);
                KeraLua.Lua.LuaPop(emptyState, 1);
                
                if(element.isCached)
                    SaveToStorage();
            }
            
            /// <summary>
            /// Normalizes and hashes the name just as LoadDefinitions keyed it.
            /// </summary>
            public bool Contains(string name)
            {
                return elements.ContainsKey(name.AcroToUpper().GetHashCode());
            }
            
            /// <summary>
            /// Unknown names give false. A computed element without caching is run on every Get. A
            /// cached one runs only while it is still Uninitialized. If that run fails, cachedValue
            /// stays Uninitialized when ToBool is reached.
            /// </summary>
            public bool Get(string name)
            {
                if(!Contains(name))
                    return false;

                string upper = name.AcroToUpper();
                ElementData element = elements[upper.GetHashCode()];
                if(element == null)
                    return false;

                if(!element.isWritable)
                    if(!element.isCached || element.cachedValue == ElementState.Uninitialized)
                        InternalUpdate(upper, element);

                return ToBool(element.cachedValue);
            }
            
            /// <summary>
            /// Changes only writable elements. Unknown or computed names are ignored without a
            /// message. Each successful Set saves the whole table.
            /// </summary>
            public void Set(string name, bool val)
            {
                string upper = name.AcroToUpper();
                ElementData element; elements.TryGetValue(upper.GetHashCode(), out element);
                if(element == null || !element.isWritable)
                    return;
                element.cachedValue = ToState(val);
                SaveToStorage();
            }
            
            /// <summary>
            /// Both give false for unknown names instead of throwing.
            /// </summary>
            public bool IsCached(string name)           { string upper = name.AcroToUpper(); ElementData element; elements.TryGetValue(upper.GetHashCode(), out element); return element != null && element.isCached; }
            public bool IsWritable(string name)         { string upper = name.AcroToUpper(); ElementData element; elements.TryGetValue(upper.GetHashCode(), out element); return element != null && element.isWritable; }
            
            /// <summary>
            /// Returns the logic text with every backtick already replaced by a comma in the
            /// ElementData constructor, or an empty string for an unknown name.
            /// </summary>
            public string Logic(string name)            { string upper = name.AcroToUpper(); ElementData element; elements.TryGetValue(upper.GetHashCode(), out element); return element == null ? string.Empty : element.logic; }

            /// <summary>
            /// Returns the original stored names, not the normalized keys, sorted with the default
            /// string comparer.
            /// </summary>
            public List<string> GetNames()
            {
                List<string> names = new List<string>();
                foreach(ElementData data in elements.Values)
                {
                    names.Add(data.name);
                }
    
                names.Sort();
                return names;
            }

            /// <summary>
            /// Forces a recomputation whether or not the element is cached. Writable and unknown
            /// names are ignored.
            /// </summary>
            public void                          Update(string name)                                    { string upper = name.AcroToUpper(); ElementData element; elements.TryGetValue(upper.GetHashCode(), out element); if(element != null && !element.isWritable) InternalUpdate(upper, element); }
            /// <summary>
            /// Sets the value of any known element except a writable one that is not cached. For a
            /// computed element that is not cached, the forced value only lasts until the next Get,
            /// because Get runs the function again.
            /// </summary>
            public void                          Override(string name, bool val)                       { string upper = name.AcroToUpper(); ElementData element; elements.TryGetValue(upper.GetHashCode(), out element); if(element == null) return; if(!element.isCached && element.isWritable) return; element.cachedValue = ToState(val); SaveToStorage(); }

            class ElementData
            {
                public string       name;
                public bool         isWritable;
                public bool         isCached;
                public ElementState cachedValue;
                public string       logic;

                public ElementData()                    { isWritable = true; isCached = false; cachedValue = ElementState.Uninitialized; name = string.Empty; logic = string.Empty; }
                public ElementData(bool argIsWritable, bool argIsCached, string argName, string argLogic)
                {
                    isWritable   = argIsWritable;
                    isCached     = argIsCached;
                    name         = argName;
                    logic        = argLogic;
                    cachedValue  = ElementState.Uninitialized;
                    // Replaces backticks with commas in the logic text after all fields are
                    // assigned.
                    logic = logic.Replace("`", ",");
                }
            }
            
            public class CForController
            {
                CBrain brain;
                
                public CForController(CBrain brain) { this.brain = brain; }
                
                /// <summary>
                /// Order matters: the key block and scriptInterface must exist before
                /// LoadDefinitions, which asserts scriptInterface and stores chunks under the key.
                /// LoadFromStorage comes last so saved values overlay the fresh defaults.
                /// </summary>
                public void Load()
                {
                    brain.scriptInterfaceUniquePointer = System.Runtime.InteropServices.Marshal.AllocHGlobal(1);
                    brain.scriptInterface = new Lua.CBrain();
                    brain.LoadDefinitions();
                    brain.LoadFromStorage();
                }
                
                public void Clear()
                {
                    // Does nothing if Load never ran, so repeated Clear calls are harmless.
                    if(brain.scriptInterface != null)
                    {
                        brain.ClearDefinitions();
                        brain.scriptInterface.ManualDestructor();
                        brain.scriptInterface = null;
                        // The key block Load allocated is freed with the functions stored under it.
                        System.Runtime.InteropServices.Marshal.FreeHGlobal(brain.scriptInterfaceUniquePointer);
                    }
                }
            }
        }

        /// <summary>
        /// Routes host callbacks into the subsystems. isGameRunning records whether the subsystems
        /// are currently loaded.
        /// </summary>
        public class CController
        {
            public CForDriver ForDriver;
    
            public CController()
            {
                ForDriver = new CForDriver(this);
            }
            
            bool isGameRunning;
            
            /// <summary>
            /// Clears the crash flag and marks the game as not running, so OnTick skips event ticks
            /// until a reload sets the flag again. Logged messages are shown at once.
            /// </summary>
            void                    HandleCrash()                                                            { Systems.Lever.Game.ForController.ClearCrashed(); isGameRunning = false; Systems.Lever.Log.ForController.ShowMessages(); }
            
            public class CForDriver
            {
                CController parent;
                /// <summary>
                /// Once set, OnTick returns immediately and IsDone reports true.
                /// </summary>
                bool hasExited = false;
                /// <summary>
                /// True only until the end of the first OnTick, which loads every subsystem even
                /// with no request pending.
                /// </summary>
                bool initialTick = true;
                
                public CForDriver(CController parent) { this.parent = parent; }
            
                /// <summary>
                /// OnUnload reverses OnLoad's order: storage is set up first on load and shut down
                /// last on unload.
                /// </summary>
                public void             OnLoad()                                                        { Systems.Lever.Storage.ForController.OnDriverLoad(); Systems.Event.Manager.ForController.OnDriverLoad(); }
                public void             OnUnload()                                                      { Systems.Event.Manager.ForController.OnDriverUnload(); Systems.Lever.Storage.ForController.OnDriverUnload(); }
                
                public void             OnLostFocus()                                                   { Systems.Event.Manager.ForController.OnLostFocus(); }
                public void             OnGainedFocus()                                                 { Systems.Event.Manager.ForController.OnGainedFocus(); }

                public void             OnLostMouseFocus()                                              { Systems.Event.Manager.ForController.OnLostMouseFocus(); }
                public void             OnGainedMouseFocus()                                            { Systems.Event.Manager.ForController.OnGainedMouseFocus(); }
                
                /// <summary>
                /// While the game is running, the request goes to the event manager. Otherwise
                /// Game.Exit is called directly.
                /// </summary>
                public void             OnExitRequest()                                                 { if(parent.isGameRunning) Systems.Event.Manager.ForController.OnExitRequest(); else Systems.Lever.Game.Exit(); }
                
                public void             OnMouseMove(NancyVector pt)                                     { Systems.Event.Manager.ForController.OnMouseMove(pt); }
                public void             OnLeftMouseDown()                                               { Systems.Event.Manager.ForController.OnLeftMouseDown(); }
                public void             OnLeftMouseDoubleDown()                                         { Systems.Event.Manager.ForController.OnLeftMouseDoubleDown(); }
                public void             OnLeftMouseUp()                                                 { Systems.Event.Manager.ForController.OnLeftMouseUp(); }
                public void             OnRightMouseDown()                                              { Systems.Event.Manager.ForController.OnRightMouseDown(); }
                public void             OnRightMouseDoubleDown()                                        { Systems.Event.Manager.ForController.OnRightMouseDoubleDown(); }
                public void             OnRightMouseUp()                                                { Systems.Event.Manager.ForController.OnRightMouseUp(); }
                public void             OnMouseScroll(int delta)                                        { Systems.Event.Manager.ForController.OnMouseScroll(delta); }
                
                public void             OnKeyDown(int key)                                              { Systems.Event.Manager.ForController.OnKeyDown(key); }
                public void             OnKeyUp(int key)                                                { Systems.Event.Manager.ForController.OnKeyUp(key);  }
                
                public void             OnChar(int key)                                                 { Systems.Event.Manager.ForController.OnChar(key); }
                
                /// <summary>
                /// The per-frame step. It tears the subsystems down if a reload or exit is due,
                /// handles exit, crash, load and new-game requests, and reloads the subsystems when
                /// needed. Only then, while the game is running, does it tick events and show log
                /// messages.
                /// </summary>
                public void             OnTick(bool gameisPausedFromIAP = false)
                {
                    if(hasExited) return;
                    // A refresh stores the latest game state before anything is cleared.
                    bool mustRefresh = Globals.CIF.NeedsRefresh();
                    if(mustRefresh) Systems.Lever.Game.ForController.StoreLatest();
                    
                    // Refresh, new-game and load requests all lead to a full reload further down.
                    // Exit and crash only need the teardown.
                    bool ranFromQuery = mustRefresh || Systems.Lever.Game.ForController.IsNewRequested() || Systems.Lever.Game.ForController.IsLoadRequested();
                    bool exitedFromFailureOrLeave = Systems.Lever.Game.IsCrashed() || Systems.Lever.Game.ForController.IsExitRequested();
                    // Systems a crash has already torn down are not torn down again.
                    if((ranFromQuery || exitedFromFailureOrLeave) && parent.isGameRunning)
                    {
                        // Storage stays locked only around a refresh's teardown, and is unlocked
                        // before the sound and movie leftovers are cleared.
                        if(mustRefresh) Systems.Lever.Storage.ForController.Lock();
                        Systems.Lever.Scene.Manager.ForController.Clear();
                        Systems.Lever.Brain.ForController.Clear();
                        Systems.Lever.Flags.ForController.Clear();
                        Systems.Lever.Vars.ForController.Clear();
                        Systems.Lever.Strs.ForController.Clear();
                        Systems.Lever.Inventory.ForController.Clear();
                        Systems.Lever.Cursor.ForController.Clear();
                        Systems.Lever.Envs.ForController.Clear();
                        Systems.Lever.Autotext.ForController.Clear();
                        Systems.Lever.Script.ForController.Clear();
                        Systems.Lever.Game.ForController.Clear();
                        Systems.Lever.Achievements.ForController.Clear();
                        Systems.Event.Manager.ForController.Clear();
                        if(mustRefresh) Systems.Lever.Storage.ForController.Unlock();
                        Globals.SOUND.ClearLeftovers();
                        Globals.ACTIVEMOVIES.ClearLeftovers();
                    }
                    
                    // Exit returns before any reload, and hasExited stops every later tick.
                    if(Systems.Lever.Game.ForController.IsExitRequested())
                    {
                        hasExited = true;
                        Systems.Lever.Game.ForController.ClearExitRequest();
                        return;
                    }
                    
                    // With DebugFlag set, a crash does not end ticking. isGameRunning is false, so
                    // a later load or new-game request still triggers a full reload.
                    if(Systems.Lever.Game.IsCrashed())
                    {
                        parent.HandleCrash();
                        if(!Globals.APP.DebugFlag)
                            hasExited = true;
                    }
                    
                    // Storage is emptied and refilled from the requested save before the
                    // subsystems load, so each subsystem's LoadFromStorage reads the loaded data.
                    if(Systems.Lever.Game.ForController.IsLoadRequested())
                    {
                        Systems.Lever.Storage.ForController.Clear();
                        Systems.Lever.Storage.ForController.Load(Systems.Lever.Game.ForController.LoadRequested());
                        Systems.Lever.Game.ForController.LoadTime();
                        Systems.Lever.Game.ForController.ClearLoadRequest();
                        ExternalInterface.AllowAutosaves();
                    }
                    
                    // The start-of-game info is stored on the first tick, and again on a new game
                    // after storage is cleared.
                    if(initialTick)
                        Systems.Lever.Scene.Manager.ForController.StoreStartGameInfo();
                    if(Systems.Lever.Game.ForController.IsNewRequested())
                    {
                        Systems.Lever.Storage.ForController.Clear();
                        Systems.Lever.Scene.Manager.ForController.StoreStartGameInfo();
                        Systems.Lever.Game.ForController.ClearNewRequest();
                    }
                    // Loads every subsystem in a fixed order: events and scripts first, then
                    // Flags, Vars, Strs and Brain, with scene manager, game and achievements last.
                    // A crash raised while loading is handled straight away.
                    if(ranFromQuery || initialTick)
                    {
                        Globals.CIF.Refresh();
                        parent.isGameRunning = true;
                        Systems.Event.Manager.ForController.Load();
                        Lever.CAR.Summary.ForController_LoadHotspots();
                        Systems.Lever.Script.ForController.Load();
                        Systems.Lever.Flags.ForController.Load();
                        Systems.Lever.Vars.ForController.Load();
                        Systems.Lever.Strs.ForController.Load();
                        Systems.Lever.Brain.ForController.Load();
                        Systems.Lever.Fonts.ForController.Load();
                        Systems.Lever.Inventory.ForController.Load();
                        Systems.Lever.Cursor.ForController.Load();
                        Systems.Lever.Envs.ForController.Load();
                        Systems.Lever.Autotext.ForController.Load();
                        Systems.Lever.Scene.Manager.ForController.Load();
                        Systems.Lever.Game.ForController.Load();
                        Systems.Lever.Achievements.ForController.Load();
                        
                        if(Systems.Lever.Game.IsCrashed())
                            parent.HandleCrash();
                        
                        Systems.Lever.Storage.ForController.ClearNeedsSave();
                    }

                    // From here on, only requests cause a reload.
                    initialTick = false;

                    // After a crash, no events are ticked until something reloads the game.
                    if(!parent.isGameRunning)
                        return;

                    Systems.Event.Manager.ForController.OnTick(gameisPausedFromIAP);
                    Systems.Lever.Log.ForController.ShowMessages();
                }
                
                /// <summary>
                /// Running means the event manager has focus and the driver has not exited.
                /// </summary>
                public bool             IsRunning()                                                     { return (Systems.Event.Manager.ForController.HasFocus() && !hasExited); }
                public bool             HasFocus()                                                      { return Systems.Event.Manager.ForController.HasFocus(); }
                public bool             IsDone()                                                        { return hasExited; }
            }
        }

        /// <summary>
        /// Draws the mouse cursor, plus the cursor for the inventory item in hand, on a hub leaf
        /// created by CForEventManager.Add. Cursor definitions come from Cursors_SC and are keyed
        /// by normalized name.
        /// </summary>
        public class CCursor
        {
            /// <summary>
            /// One loaded cursor: a source rectangle, an active point, and a graphics handle
            /// created when it is constructed.
            /// </summary>
            class CursorData
            {
                public NancyRect        source;
                public NancyVector      activePt;
                public string           ovlID;
                
                public CursorData(Lua.CursorData bootData)
                {
                    source = bootData.source;
                    activePt = bootData.activePt;
                    ovlID = ExternalInterface.CreateGraphics(bootData.ovlName, string.Empty, bootData.source.left, bootData.source.top, false);
                }
            }

            public CForController         ForController;
            public CForEventManager       ForEventManager;
            public static CForSummaryAR   ForSummaryAR;
            /// <summary>
            /// Updated by UpdateMousePos in the hub's local space and read by RenderCursor.
            /// </summary>
            NancyVector                   lastMousePt;
            Dictionary<string, CursorData>cursors = new Dictionary<string, CursorData>();
            string                        defaultCursor = string.Empty;
            string                        leftNodeCursor = string.Empty;
            string                        rightNodeCursor = string.Empty;
            string                        uturnNodeCursor = string.Empty;
            string                        currentCursor = string.Empty;
            /// <summary>
            /// Set by CForEventManager.Add and cleared by Remove. UpdateMousePos and RenderCursor
            /// both use it.
            /// </summary>
            Event.CHub                    hub;
    
            public CCursor()
            {
                ForController = new CForController(this);
                ForEventManager = new CForEventManager(this);
                ForSummaryAR = new CForSummaryAR(this);
            }
            
            bool                          CursorExists(string name)                 { string upper = name.AcroToUpper(); return cursors.ContainsKey(upper); }
            
            /// <summary>
            /// Maps the raw mouse point into the hub's space through its inverse transform. When
            /// fourByThree is off, the point is first shifted and then scaled; for example, a raw
            /// (0, 0) becomes about (104.58, 0) before the transform. The method always returns
            /// false.
            /// </summary>
            bool                          UpdateMousePos(ref string hubName)
        	{
                if(!Globals.APP.fourByThree)
                {
                    NancyVector mouse = Event.CManager.MousePt();
                    float horiz = 100.0f;
                    float vert = 0.0f;
                    mouse.x += horiz;
                    mouse.y += vert;
                    float horizTrans = 1.0457517f;
                    float vertTrans = 1.0416666f;
                    mouse.x *= horizTrans;
                    mouse.y *= vertTrans;
            		lastMousePt = mouse.Transform(hub.InvTransform());
                }
                else
        		    lastMousePt = Event.CManager.MousePt().Transform(hub.InvTransform());
        	    return false;
        	}
            
        	/// <summary>
        	/// Returns the normalized name of the item in hand, but only when a cursor is defined
        	/// for it. It returns an empty string when MAIN answers true to IsPaused or when
        	/// nothing is in hand.
        	/// </summary>
        	string                        CurrentInvCursor()
        	{
        	    // Return no inventory cursor if our scene is playing a movie or paused or something like that
        		KeraLua.LuaState pL = Event.CHub.GetEmptyLuaState();
        		// The reply is read from stack index 1 of the shared empty state.
        		hub.TrySend("MAIN", "IsPaused", pL);
        		if(KeraLua.Lua.LuaToBoolean(pL, 1) != 0)
        			return string.Empty;
        		
                string inHand = Lever.CInventory.InHand();
                
                if(inHand == string.Empty)
                    return string.Empty;
                
                if(CursorExists(inHand))
                    return inHand.AcroToUpper();
                
                return string.Empty;
        	}
            
        	/// <summary>
        	/// Draws the inventory cursor first, so the current cursor is drawn over it. Each
        	/// cursor's top-left corner is the mouse point minus its active point. For example, a
        	/// mouse at (300, 200) and an active point of (8, 4) give a rectangle starting at (292,
        	/// 196).
        	/// </summary>
        	void                          RenderCursor()
        	{
        		CursorData invData = null;
        		string invCursor = CurrentInvCursor();
        		if(invCursor != string.Empty)
        		{
        			invData = this.cursors[invCursor];
        			
                    // Active point means THIS point of the inventory cursor is the point on the screen
        			NancyRect pos = NancyRect.LTWH
        			(
        				(int)(this.lastMousePt.x - invData.activePt.x),
        				(int)(this.lastMousePt.y - invData.activePt.y),
        				NancyRect.Width (invData.source),
        				NancyRect.Height (invData.source)
        			);
        			
        			// Only the inventory cursor uses the hub transform scaled by 2. The current
        			// cursor below uses the plain hub transform.
        			NancyTRS transform = this.hub.Transform();
        			float scaleFactor = 2.0f;     // Make the cursor bigger
        			transform *= NancyTRS.S (scaleFactor, scaleFactor);
                    
        			bool interactive = false;
        			bool flip = false;
                    // An overlay id containing "GTH_Inventory" is drawn with the interactive and
                    // flip options on.
                    if(invData.ovlID.Contains("GTH_Inventory"))
                    {
                        interactive = true;
                        flip = true;
                    }
                    ExternalInterface.RenderGraphics(invData.ovlID, NancyColor.Combine (this.hub.Alpha(), NancyColor.WhiteOpaque), transform, 0.0f, invData.source.left, invData.source.top, pos, false, interactive, false, flip);
        		}
                // A default that Cursors_SC does not define leaves no cursor to draw.
                if(!CursorExists(currentCursor))
                    return;
                // Reached only when currentCursor names a loaded cursor.
                CursorData data = cursors[currentCursor];
                NancyRect bounds = NancyRect.LTWH
                (
    				(int)(this.lastMousePt.x - data.activePt.x),
    				(int)(this.lastMousePt.y - data.activePt.y),
    				NancyRect.Width(data.source),
    				NancyRect.Height(data.source)
    			);
                ExternalInterface.RenderGraphics(data.ovlID, NancyColor.Combine(this.hub.Alpha(), NancyColor.WhiteOpaque), this.hub.Transform(), 0.0f, data.source.left, data.source.top, bounds);
            }
            
            /// <summary>
            /// Callers may pass any case, because the name is normalized before the lookup.
            /// </summary>
            public bool                   Exists(string cursor)                             { return CursorExists(cursor); }
            
            public class CForController
            {
                CCursor parent;
                
                public CForController(CCursor parent) { this.parent = parent; }
                
                /// <summary>
                /// Keys are normalized. A duplicate is logged and the first definition kept. The
                /// default and the node cursors are normalized and checked; missing ones are logged
                /// but kept as names. The current cursor starts as the default.
                /// </summary>
                public void Load()
                {
                    Lua.CursorInit init = new Lua.CursorInit("Cursors_SC");
                    if(!Systems.Lever.Log.LoadAndCheck("Cursor", "Cursors_SC"))
                        return;

                    foreach(KeyValuePair<string, Lua.CursorData> kvp in init.cursors)
                    {
                        string key = kvp.Key.AcroToUpper();
                        if(parent.CursorExists(key))
                            Systems.Lever.Log.Error("Cursor ", key + "is defined twice");
                        else
                            parent.cursors.Add(key, new CursorData(kvp.Value));
                    }
                    
                    parent.defaultCursor = init.defaultCursor.AcroToUpper();
                    parent.leftNodeCursor = init.leftNodeCursor.AcroToUpper();
                    parent.rightNodeCursor = init.rightNodeCursor.AcroToUpper();
                    parent.uturnNodeCursor = init.uturnNodeCursor.AcroToUpper();

                    if(!parent.CursorExists(parent.defaultCursor))
                        Systems.Lever.Log.Error("Cursor", "Default '" + parent.defaultCursor + "' does not exist");
                    if(!parent.CursorExists(parent.defaultCursor))
                        Systems.Lever.Log.Error("Cursor", "Default '" + parent.defaultCursor + "' does not exist");
                    if(!parent.CursorExists(parent.leftNodeCursor))
                        Systems.Lever.Log.Error("Cursor", "Default '" + parent.leftNodeCursor + "' does not exist");
                    if(!parent.CursorExists(parent.rightNodeCursor))
                        Systems.Lever.Log.Error("Cursor", "Default '" + parent.rightNodeCursor + "' does not exist");
                    if(!parent.CursorExists(parent.uturnNodeCursor))
                        Systems.Lever.Log.Error("Cursor", "Default '" + parent.uturnNodeCursor + "' does not exist");

                    parent.currentCursor = parent.defaultCursor;
                }
                
                /// <summary>
                /// Once the names are reset to empty, CursorExists fails for every name until the
                /// next Load, so RenderCursor draws nothing.
                /// </summary>
                public void Clear()
                {
                    parent.cursors.Clear();
                
                    parent.defaultCursor = string.Empty;
                    parent.leftNodeCursor = string.Empty;
                    parent.rightNodeCursor = string.Empty;
                    parent.uturnNodeCursor = string.Empty;
                    parent.currentCursor = string.Empty;
                }
            }
            
            public class CForEventManager
            {
                CCursor parent;
                
                public CForEventManager(CCursor parent) { this.parent = parent; }
                
                public string DefaultCursor()                                                   { return parent.defaultCursor; }
                /// <summary>
                /// A name with no loaded cursor is ignored and the current cursor stays as it was.
                /// </summary>
                public void   SetCurrent(string cursor)                                         { if(parent.CursorExists(cursor)) parent.currentCursor = cursor.AcroToUpper(); }
                
                /// <summary>
                /// Creates the "CURSOR" leaf at depth z under the given hub and connects rendering
                /// and mouse moves to this cursor. The parameter hides the field of the same name,
                /// hence this.parent.
                /// </summary>
                public void   Add(double z, Event.CHub parent)
                {
                    this.parent.hub = parent.CreateLeaf("CURSOR", z);
                    ErrHand.ASSERT(this.parent.hub.LocalName() == "CURSOR");
                    this.parent.hub.SetRender(new Event.CHub.RenderDel(this.parent.RenderCursor));
                    this.parent.hub.SetMouseMove(new Event.CHub.MouseMoveDel(this.parent.UpdateMousePos));
                }
                
                /// <summary>
                /// After this, RenderCursor and UpdateMousePos must not be called until Add runs
                /// again.
                /// </summary>
                public void   Remove()                                                          { parent.hub = null; }
                
            }
            
            /// <summary>
            /// ForSummaryAR is static and is replaced by each CCursor constructor, so it refers to
            /// the most recently created cursor system.
            /// </summary>
            public class CForSummaryAR
            {
                CCursor parent;
                
                public CForSummaryAR(CCursor parent) { this.parent = parent; }
                
                public string LeftNodeCursor()                                                   { return parent.leftNodeCursor; }
                public string RightNodeCursor()                                                  { return parent.rightNodeCursor; }
                public string UturnNodeCursor()                                                  { return parent.uturnNodeCursor; }
            }
        }

        public partial class CEnvs
        {
            /// <summary>
            /// Accessor objects created once in the constructor, each holding a back-reference to
            /// this instance.
            /// </summary>
            public CForController ForController;
            public CForSceneManager ForSceneManager;

            public CEnvs()
            {
                ForController = new CForController(this);
                ForSceneManager = new CForSceneManager(this);
            }

            public class CForSceneManager
            {
                CEnvs parent;

                public CForSceneManager(CEnvs parent) { this.parent = parent; }

                /// <summary>
                /// Normalizes the name and looks it up in the static Lever.envs table. It returns
                /// an empty string when the name is not found.
                /// </summary>
                public string       SceneForEnv(string env)                                                 { if(Lever.envs.ContainsKey(env.AcroToUpper())) return Lever.envs[env.AcroToUpper()]; return string.Empty; }
            }
            
            public partial class CForController
            {
                /// <summary>
                /// Back-reference to the owning CEnvs.
                /// </summary>
                CEnvs parent;
            }
        }
    }
}
