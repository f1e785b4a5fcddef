/*
 * Exposes game subsystems to Lua scripts as KeraLua userdata: achievements, autotext, brain flags,
 * build number, colours and cursor setup. Global objects resolve keys in their own __index
 * callbacks, returning either a bound C# function or a value read from a Lever system. Init
 * objects instead gather data from Lua tables into public fields (files, texts, elements,
 * loadedID, cursors) for C# code to read afterwards. Each PushMetatable fills its named metatable
 * only when Metatable.NeedsInit reports it is not yet set up for that state. The callbacks read
 * their receiver from stack index 1 and return how many values they leave on the Lua stack.
 */
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System;
using KeraLua;

namespace LORMETRO
{
    public partial class Lua
    {
        public Lua() {
        }
        private static string LOADSAVEHEADER = "jnkjnksad79ujo2bn3 js823 djkkjop";

        #region Achievements
        /// <summary>
        /// Global Lua object "Achievements": indexing Unlock, ClearAll, InitIDs or GetIDs yields
        /// that function, and indexing any other name yields whether the achievement with that ID
        /// is unlocked.
        /// </summary>
        public class Achievements : GlobalAPI
        {
			public Achievements() : base("Achievements", typeof( Lua.Achievements ))
            {

            }
            
            /// <summary>
            /// Hashes are computed once so OnIndex compares integers; keys are matched by hash
            /// alone, not by comparing the strings.
            /// </summary>
            private static int UnlockHash = "Unlock".GetHashCode();
            private static int ClearAllHash = "ClearAll".GetHashCode();
            private static int InitIDsHash = "InitIDs".GetHashCode();
            private static int GetIDsHash = "GetIDs".GetHashCode();
            
            public override void PushMetatable( KeraLua.LuaState luaState )
            {
                // The metatable is built once per state under "ND.Achievements"; later pushes
                // reuse it unchanged.
                if (Metatable.NeedsInit( luaState, "ND.Achievements" ))
                {
                    Table.SetFunction( luaState, "__index", OnIndex );
                }
            }

            [MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int OnIndex( System.IntPtr luaState )	
            {
                Achievements achievements = Param.GetUD( luaState, "ND.Achievements", 1 ) as Achievements;
                string key = Param.GetString( luaState, 2 );
                // Hashed in the same process as the static fields, so equal strings give equal
                // hashes here.
                int keyHash = key.GetHashCode();
                if (keyHash == UnlockHash)
                {
                    return Lua.Return.Function(luaState, Unlock); //the only place you'll see a call to these in the whole file :D
                }

                if (keyHash == ClearAllHash)
                {
                    return Lua.Return.Function(luaState, ClearAll); 
                }

                if (keyHash == InitIDsHash)
                {
                    return Lua.Return.Function(luaState, InitIDs);
                }

                if (keyHash == GetIDsHash)
                {
                    return Lua.Return.Function(luaState, GetIDs);
                }

                // Any key other than the four function names is taken as an achievement ID, so an
                // achievement whose ID equals one of those names cannot be queried this way.
                return Lua.Return.Bool( luaState, Lever.CAchievements.IsUnlocked( key ) ); //We use IsUnlcoked here!
            }

            [MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int Unlock( System.IntPtr luaState )
            {
                // The ID is read from index 2, so Lua must call this with colon syntax
                // (Achievements:Unlock(id)), which puts the object at index 1.
                Achievements achievements = Param.GetUD( luaState, "ND.Achievements", 1 ) as Achievements;
                string achievementID = Param.GetString( luaState, 2 );

                Lever.CAchievements.Unlock( achievementID );

                // Nothing is returned to Lua.
                return 0;
            }

            [MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int ClearAll( System.IntPtr luaState )
            {
                Achievements achievements = Param.GetUD( luaState, "ND.Achievements", 1 ) as Achievements;
                Lever.CAchievements.ClearAll();
                return 0;
            }

            //called to initialize the achievments with a table
            [MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int InitIDs( System.IntPtr luaState )
            {
                Achievements achievements = Param.GetUD( luaState, "ND.Achievements", 1 ) as Achievements;
                // IDs are gathered first and handed over in one call, so the system receives the
                // whole set at once.
                List<string> allAchievementIDs = new List<string>();
                //passes the achievements from Lua to the system via table, and then initializes
                Table.Iter iter = new Table.Iter( luaState, 2, true ); //2nd param is the one holding the table passed
                // At each step the value on top of the stack (index -1) is read as one achievement
                // ID.
                while (!iter.IsDone())
                {
                    allAchievementIDs.Add( Param.GetString( luaState, -1 ) );
                    iter.Iterate();
                }
                // InitIDs reports false when IDs were already set; that raises a Lua error in the
                // calling script instead of returning.
                if (!Lever.CAchievements.InitIDs( allAchievementIDs ))
                {
                    KeraLua.Lua.LuaLError( luaState, "Achievements are already loaded" );
                }
                return 0;
            }

            [MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int GetIDs( System.IntPtr luaState )
            {
                Achievements achievements = Param.GetUD( luaState, "ND.Achievements", 1 ) as Achievements;

                // IDs come from Systems.Lever.Achievements and are returned to Lua as a fresh
                // array table.
                List<string> returnIDs = Systems.Lever.Achievements.GetIDs();

                //sends the achievements from the achievements system to Lua
                KeraLua.Lua.LuaNewTable( luaState ); //pushes an empty table onto the stack
                //fill it up from C#! (instead of reverse as above)
                int position = 1;
                // For each ID the key and value are pushed and LuaSetTable(-3) stores
                // table[position] = id and pops both, leaving the table on top; ["A","B"] becomes
                // {[1]="A",[2]="B"}, and an empty list gives an empty table.
                foreach ( string id in returnIDs )
                {
                    KeraLua.Lua.LuaPushNumber( luaState, position );
                    KeraLua.Lua.LuaPushString( luaState, id );
                    KeraLua.Lua.LuaSetTable( luaState, -3 );
                    ++position;
                }
                return 1; //number of ret items
            }
        }
        #endregion

        #region AutoText
		/// <summary>
		/// Boot-time object whose Load method appends the strings of a Lua table to files.
		/// </summary>
		public class AutotextBoot : InstanceAPI
        {
		    /// <summary>
		    /// Filled by Load; every call adds to the list, nothing here clears it.
		    /// </summary>
		    public List<string> files = new List<string>();
			public AutotextBoot( string argExposeScene ) : base ( "AutotextBoot", argExposeScene, typeof( Lua.AutotextBoot ) )
            {

            }
            
            public override void PushMetatable( KeraLua.LuaState luaState )
            {
                if ( Metatable.NeedsInit( luaState, "ND.AutotextBoot" ) )
                {
                    Table.SetFunction( luaState, "__index", Metatable.OnIndex );
                    Table.SetFunction( luaState, "Load", Load );
                }
            }

            [MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int Load( System.IntPtr luaState )	
            {
                AutotextBoot autotext = Param.GetUD( luaState, "ND.AutotextBoot", 1 ) as AutotextBoot;
                // Raises a Lua argument error unless argument 2 is a table.
                KeraLua.Lua.LuaLArgCheck( luaState, KeraLua.Lua.LuaIsTable( luaState, 2 ), 2, "Expected parameter to be a table" );
                Table.Iter iter = new Table.Iter( luaState, 2, true );
                while (!iter.IsDone())
                {
                    // Reads stack slot 4, the slot AutotextInit.Create also reads as the entry's
                    // value, with the key at 3.
                    autotext.files.Add( Param.GetString( luaState, 4 ) );
                    iter.Iterate();
                }

                return 0;
            }
        }

		/// <summary>
		/// Init object whose Create method copies a Lua table of key/text pairs into texts.
		/// </summary>
		public class AutotextInit : InstanceAPI
        {
		    /// <summary>
		    /// Keyed by the Lua table's keys; read by C# after Create has run.
		    /// </summary>
		    public Dictionary<string, string> texts = new Dictionary<string, string>();
			public AutotextInit( string argExposeScene ) : base ( "AutotextInit", argExposeScene, typeof( Lua.AutotextInit ) )
            {

            }
            
            public override void PushMetatable( KeraLua.LuaState luaState )
            {
                if ( Metatable.NeedsInit( luaState, "ND.AutotextInit" ) )
                {
                    Table.SetFunction( luaState, "__index", Metatable.OnIndex );
                    Table.SetFunction( luaState, "Create", Create );
                }
            }

            [MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int Create( System.IntPtr luaState )	
            {
                AutotextInit autotext = Param.GetUD( luaState, "ND.AutotextInit", 1 ) as AutotextInit;
                KeraLua.Lua.LuaLArgCheck( luaState, KeraLua.Lua.LuaIsTable( luaState, 2 ), 2, "Expected parameter to be a table" );
                Table.Iter iter = new Table.Iter( luaState, 2, true );
                while (!iter.IsDone())
                {
                    // Key from slot 3, text from slot 4; the indexer overwrites, so a key seen
                    // again in a later Create call replaces the earlier text.
                    autotext.texts[Param.GetString( luaState, 3 )] = Param.GetString( luaState, 4 );
                    iter.Iterate();
                }

                return 0;
            }
        }

        /// <summary>
        /// Global Lua object "Autotext": reading a field returns the looked-up text for that key,
        /// or nil.
        /// </summary>
        public class Autotext : GlobalAPI
        {
			public Autotext() : base("Autotext", typeof( Lua.Autotext ) )
            {

            }
            
            public override void PushMetatable( KeraLua.LuaState luaState )
            {
                if (Metatable.NeedsInit( luaState, "ND.Autotext" ))
                {
                    Table.SetFunction( luaState, "__index", OnIndex );
                    // The metatable also carries a newline field holding "<n>".
                    Table.SetString( luaState, "newline", "<n>" );  // Push the newline constant onto this metatable
                }
            }

            [MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int OnIndex( System.IntPtr luaState )	
            {
                Autotext autotext = Param.GetUD( luaState, "ND.Autotext", 1 ) as Autotext;
                
                string key = Param.GetString( luaState, 2 );

                // StaticData is consulted first; when it returns 1 its pushed value is returned
                // and no text lookup is done.
                int isCheckingStaticVariable = Return.StaticData( luaState, false );

                if ( isCheckingStaticVariable == 1)
                    return 1;

                string val = Lever.CAutotext.Lookup( key );
                // A key with no text gives nil rather than a Lua error.
                if ( val == null )
                    return Return.Nil( luaState );

                return Return.String( luaState, val );
            }
        }
        #endregion

        #region Brain
        /// <summary>
        /// One flag record read by CBrainInit.Create. Defaults mark it writable, cached and live,
        /// with byteStoreIndex -1 meaning no byte store; only non-writable entries get a store
        /// index.
        /// </summary>
        public class SerializedBrainElement
        {
            public string guid;
            public string name;
            public bool isWritable;
            public bool isCached;
            public int byteStoreIndex;
            public string logic;
            public bool isDeleted;

            public SerializedBrainElement() {
                isWritable = true;
                isCached = true;
                isDeleted = false;
                byteStoreIndex = -1;
            }
        }


        /// <summary>
        /// Init object whose Create reads a Lua table of flag entries into elements on the shared
        /// singleton.
        /// </summary>
        public class CBrainInit : InstanceAPI
        {
            public List<SerializedBrainElement> elements;
            public string exposeScene;

            /// <summary>
            /// Set by the string constructor and cleared by Destroy; Create writes through it, so
            /// one must exist when Create runs.
            /// </summary>
            static CBrainInit s_singleton = null;
            public CBrainInit(string argExposeScene) : base("BrainInit", argExposeScene, typeof(Lua.CBrainInit))
            {
                s_singleton = this;
                elements = new List<SerializedBrainElement>();

            }

            /// <summary>
            /// This constructor neither registers the singleton nor allocates elements, which stays
            /// null.
            /// </summary>
            public CBrainInit(): base("BrainInit", null, typeof(Lua.CBrainInit))
            {
                //exposeScene is suppose to be empty for this version of the constructor
                m_argExposeScene = exposeScene;
            }

            //Clears the singleton and destroys the instance
            public void Destroy()
            {
                // Cleared before the base teardown so Create can no longer reach this instance
                // through the singleton.
                s_singleton = null;
                base.Destroy();
            }



            //Coping over the data from another instance
            public void Copy(CBrainInit src)
            {
                // Shares the list reference: later additions through either instance show up in
                // both.
                elements = src.elements;

                exposeScene = src.exposeScene;
            }

            public override void PushMetatable(KeraLua.LuaState luaState)
            {
                if (Metatable.NeedsInit(luaState, "ND.BrainInit"))
                {
                    Table.SetFunction(luaState, "__index", Metatable.OnIndex);
                    Table.SetFunction(luaState, "Create", Create);
                }
            }

            [MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int Create(System.IntPtr luaState)
            {
                // The receiver's list and scene are copied onto the singleton first, so the
                // appended elements land in the receiver's list as well.
                s_singleton.Copy( (Param.GetUD(luaState, "ND.BrainInit", 1) as CBrainInit) );
                int nElementsToGet = 0;
                // Raises a Lua error unless argument 2 is a table.
                KeraLua.Lua.LuaLCheckType(luaState, 2, (int) (KeraLua.LuaType.Table) );
                // Drops any extra arguments so the table stays at index 2 and the iteration slots
                // above it are fixed.
                KeraLua.Lua.LuaSetTop(luaState, 2);

                Table.Iter iter = new Table.Iter(luaState, 2, true);
                while (!iter.IsDone())
                {
                    SerializedBrainElement sbe = new SerializedBrainElement();
                    // Each entry is a positional table: field 1 guid, 2 presence check, 3 name, 5
                    // writable, 6 cached, 7 a function, 8 logic.
                    Table.GetString(luaState, 1, ref sbe.guid);

                    // An entry with no field 2 is recorded as deleted, carrying only its guid.
                    bool deletedCheck = Table.HasField(luaState, 2, false);

                    if (deletedCheck == false)
                    {
                        sbe.isDeleted = true;
                    } else
                    {
                        sbe.isDeleted = false;
                        Table.GetString(luaState, 3, ref sbe.name);
                        Table.GetBool(luaState, 5, ref sbe.isWritable);
                        Table.GetBool(luaState, 6, ref sbe.isCached);
                        Table.GetString(luaState, 8, ref sbe.logic);
                        if (sbe.isWritable == false)
                        {
                            // Passing true leaves field 7 on the stack, so LuaDump below finds the
                            // function on top.
                            Table.HasField(luaState, 7, true);
                            // Each non-writable element gets its own byte store, named after the
                            // element, to receive the dumped bytecode.
                            sbe.byteStoreIndex = LuaByteStore.NewLuaByteStore(sbe.name);
                            // The store index goes into a 4-byte unmanaged block passed as the
                            // writer's user data, so LuaByteStore.LuaWriter knows which store to
                            // fill.
                            IntPtr ptr = Marshal.AllocHGlobal(4);
                            Marshal.WriteInt32(ptr, sbe.byteStoreIndex);
                            KeraLua.Lua.LuaDump(luaState, LuaByteStore.LuaWriter, ptr);
                            // The function pushed by the field 7 check is popped whatever the
                            // dump returned.
                            KeraLua.Lua.LuaPop(luaState, 1);
                            // The block is freed only after LuaDump returns, since the writer
                            // reads it during the dump.
                            Marshal.FreeHGlobal(ptr);
                        }
                    }
                        
                    // Deleted entries are added too, marked by isDeleted.
                    s_singleton.elements.Add(sbe);
                    iter.Iterate();
                    ++nElementsToGet;
                }
                return 0;
            }
        }

		/// <summary>
		/// Global Lua object "Brain": reading a flag name gives its boolean value, assigning sets a
		/// writable flag, and a few method names return functions.
		/// </summary>
		public class CBrain : GlobalAPI
		{
            
            static CBrain s_singleton = null;

            /// <summary>
            /// Method names are stored in AcroToUpper form and compared with AcroToUpper of the key
            /// in OnIndex.
            /// </summary>
            static string AllNamesUpper = ExtensionMethods.AcroToUpper("AllNames");
            static string IsCachedUpper = ExtensionMethods.AcroToUpper("IsCached");
            static string IsWritableUpper = ExtensionMethods.AcroToUpper("IsWritable");
            static string LogicUpper = ExtensionMethods.AcroToUpper("Logic");
            static string UpdateUpper = ExtensionMethods.AcroToUpper("Update");
            static string OverrideFromCheatUpper = ExtensionMethods.AcroToUpper("OverrideFromCheat");

            public CBrain() : base( "Brain", typeof( Lua.CBrain ) )
			{
                s_singleton = this;
			}

			public override void PushMetatable( KeraLua.LuaState luaState )
			{
                if ( Metatable.NeedsInit( luaState, "ND.Brain" ) )
				{
					Table.SetFunction( luaState, "__index", OnIndex );
					Table.SetFunction( luaState, "__newindex", OnNewIndex );
				}
			}

			[MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
			private static int OnIndex( System.IntPtr luaState )	
			{
                // Each callback reassigns the singleton to the receiver it was called on.
                s_singleton = Param.GetUD(luaState, "ND.Brain", 1) as CBrain;
                string key = Param.GetString(luaState, 2);
                string keyAcroUpper = ExtensionMethods.AcroToUpper(key);

				// Flag names are checked first, with the raw key, so a flag whose name matches a
				// method name hides that method.
				if ( Systems.Lever.Brain.Contains(key) )
				{
                    // The flag's value is pushed as a Lua boolean.
                    KeraLua.Lua.LuaPushBoolean(luaState, ((Systems.Lever.Brain.Get(key) == true) ? 1 : 0) );
					return 1;
				}

                if (keyAcroUpper.CompareTo(AllNamesUpper) == 0)
                {
                    return Return.Function( luaState, LuaAllNames );
                } else if (keyAcroUpper.CompareTo(IsCachedUpper) == 0)
                {
                    return Return.Function( luaState, LuaIsCached );
                }
                else if (keyAcroUpper.CompareTo(IsWritableUpper) == 0)
                {
                    return Return.Function( luaState, LuaIsWritable );
                }
                else if (keyAcroUpper.CompareTo(LogicUpper) == 0)
                {
                    return Return.Function( luaState, LuaLogic );
                }
                else if (keyAcroUpper.CompareTo(UpdateUpper) == 0)
                {
                    return Return.Function( luaState, LuaUpdate );
                }
                else if (keyAcroUpper.CompareTo(OverrideFromCheatUpper) == 0)
                {
                    return Return.Function( luaState, LuaOverrideFromCheat );
                }


                // A key that is neither a flag nor a method raises a Lua error.
                return KeraLua.Lua.LuaLError(luaState, string.Format("There is no flag named {0}", key));
			}
            

			[MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int OnNewIndex(System.IntPtr luaState)
			{
                s_singleton = Param.GetUD(luaState, "ND.Brain", 1) as CBrain;
                string key = Param.GetString(luaState, 2); //Gets 'key' from *someTable*.key (BrainInit.*).key

                // Only existing flags can be assigned; unknown names raise a Lua error.
                if (!Systems.Lever.Brain.Contains(key))
                {
                    return KeraLua.Lua.LuaLError(luaState, string.Format("There is no flag named {0}", key));
                }

                // Non-writable flags are refused here; they change only through Update or
                // OverrideFromCheat.
                if (!Systems.Lever.Brain.IsWritable(key))
                {
                    return KeraLua.Lua.LuaLError(luaState, string.Format("Flag {0} is not writable", key));
                }

                // The assigned value at index 3 is read as a boolean.
                Systems.Lever.Brain.Set( key, Param.GetBool(luaState, 3) );

                return 0;
			}

            [MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int LuaAllNames(System.IntPtr luaState)
            {
                s_singleton = Param.GetUD( luaState, "ND.Brain", 1 ) as CBrain;
                // Names are returned as an array table built the same way as Achievements GetIDs.
                List<string> returnNames = Systems.Lever.Brain.GetNames();

                //sends the flag names from the brain system to Lua
                KeraLua.Lua.LuaNewTable( luaState ); //pushes an empty table onto the stack
                int position = 1;
                foreach ( string name in returnNames )
                {
                    KeraLua.Lua.LuaPushNumber( luaState, position );
                    KeraLua.Lua.LuaPushString( luaState, name );
                    KeraLua.Lua.LuaSetTable( luaState, -3 );
                    ++position;
                }
                return 1; //number of ret items
            }

            [MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int LuaIsCached( System.IntPtr luaState )
            {
                s_singleton = Param.GetUD( luaState, "ND.Brain", 1 ) as CBrain;
                string flagName = Param.GetString( luaState, 2 );

                if ( !Systems.Lever.Brain.Contains( flagName ) )
                {
                    return KeraLua.Lua.LuaLError( luaState, string.Format( "There is no flag named {0}", flagName ) );
                }

                // Unknown names raise an error rather than returning false.
                return Return.Bool( luaState, Systems.Lever.Brain.IsCached( flagName ) );
            }

            [MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int LuaIsWritable( System.IntPtr luaState )
            {
                s_singleton = Param.GetUD( luaState, "ND.Brain", 1 ) as CBrain;
                string flagName = Param.GetString( luaState, 2 );

                if ( !Systems.Lever.Brain.Contains( flagName ) )
                {
                    return KeraLua.Lua.LuaLError( luaState, string.Format( "There is no flag named {0}", flagName ) );
                }

                return Return.Bool( luaState, Systems.Lever.Brain.IsWritable( flagName ) );
            }

            [MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int LuaLogic( System.IntPtr luaState )
            {
                s_singleton = Param.GetUD( luaState, "ND.Brain", 1 ) as CBrain;
                string flagName = Param.GetString( luaState, 2 );

                if ( !Systems.Lever.Brain.Contains( flagName ) )
                {
                    return KeraLua.Lua.LuaLError( luaState, string.Format( "There is no flag named {0}", flagName ) );
                }

                // Returns the flag's logic string.
                return Return.String( luaState, Systems.Lever.Brain.Logic( flagName ) );
            }

            [MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int LuaUpdate( System.IntPtr luaState )
            {
                s_singleton = Param.GetUD( luaState, "ND.Brain", 1 ) as CBrain;
                string flagName = Param.GetString( luaState, 2 );

                if ( !Systems.Lever.Brain.Contains( flagName ) )
                {
                    return KeraLua.Lua.LuaLError( luaState, string.Format( "There is no flag named {0}", flagName ) );
                }

                // Update applies only to flags that are non-writable and cached; the checks run in
                // this order, so a writable uncached flag reports "is writable".
                if (Systems.Lever.Brain.IsWritable(flagName))
                {
                    return KeraLua.Lua.LuaLError( luaState, string.Format( "Flag {0} is writable", flagName ) );
                }

                if ( !Systems.Lever.Brain.IsCached( flagName ) )
                {
                    return KeraLua.Lua.LuaLError( luaState, string.Format( "Flag {0} is not cached", flagName ) );
                }

                // Runs only after all three checks pass.
                Systems.Lever.Brain.Update( flagName );

                return 0;
            }

            [MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int LuaOverrideFromCheat( System.IntPtr luaState )
            {
                s_singleton = Param.GetUD( luaState, "ND.Brain", 1 ) as CBrain;
                string flagName = Param.GetString( luaState, 2 );
                // The override value is read before the flag checks run.
                bool overrideVal = Param.GetBool( luaState, 3 );

                if ( !Systems.Lever.Brain.Contains( flagName ) )
                {
                    return KeraLua.Lua.LuaLError( luaState, string.Format( "There is no flag named {0}", flagName ) );
                }

                // Same conditions as LuaUpdate: the flag must exist, be non-writable and be
                // cached.
                if ( Systems.Lever.Brain.IsWritable( flagName ) )
                {
                    return KeraLua.Lua.LuaLError( luaState, string.Format( "Flag {0} is writable", flagName ) );
                }

                if ( !Systems.Lever.Brain.IsCached( flagName ) )
                {
                    return KeraLua.Lua.LuaLError( luaState, string.Format( "Flag {0} is not cached", flagName ) );
                }

                Systems.Lever.Brain.Override( flagName, overrideVal );

                return 0;
            }
            
        }
        #endregion

        #region Build Number
        /// <summary>
        /// Init object whose Define method stores a build ID string; the metatable is registered as
        /// "ND.BuildNumberBoot".
        /// </summary>
        public class BuildNumber : InstanceAPI
        {
            public string loadedID;
            public BuildNumber(string argExposeScene) : base("BuildNumberInit", argExposeScene, typeof(Lua.BuildNumber))
            {

            }

            public override void PushMetatable(KeraLua.LuaState luaState)
            {
                if (Metatable.NeedsInit(luaState, "ND.BuildNumberBoot"))
                {
                    Table.SetFunction(luaState, "__index", Metatable.OnIndex);
                    Table.SetFunction(luaState, "Define", Define);
                }
            }

            [MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int Define(System.IntPtr luaState)
            {
                BuildNumber build = Param.GetUD(luaState, "ND.BuildNumberBoot", 1) as BuildNumber;
                // Each call overwrites the previous ID.
                build.loadedID = Param.GetString(luaState, 2);
                return 0;
            }
        }
        #endregion

        #region Color
		/// <summary>
		/// Global Lua object "Color" with a New constructor; colour values are userdata under the
		/// "ND.Color" metatable with r, g, b, a and number fields.
		/// </summary>
		public class ColorHelper : GlobalAPI
        {
			public ColorHelper() : base("Color", typeof( Lua.ColorHelper ))
            {

            }

            /// <summary>
            /// Writes the "ND.Color" tag, then the channels in a, r, g, b order.
            /// </summary>
            public static void Serialize(LuaState luaState, int stackIdx, OutputBuffer output)
            {
                output.Write("ND.Color");
                NancyColor color = Pull(luaState, stackIdx);
                output.Write(color.a);
                output.Write(color.r);
                output.Write(color.g);
                output.Write(color.b);
            }

            /// <summary>
            /// Reads only the four channels, in the order Serialize writes them after the tag.
            /// </summary>
            public static void Deserialize(LuaState luaState, OutputBuffer input)
            {
                float a = input.GetNextFloat();
                float r = input.GetNextFloat();
                float g = input.GetNextFloat();
                float b = input.GetNextFloat();
                NancyColor color = new NancyColor(a, r, g, b);
                Push(luaState, color);
            }
            
            public override void PushMetatable( KeraLua.LuaState luaState )
            {
                if ( Metatable.NeedsInit( luaState, "ND.ColorHelper" ) )
                {
                    Table.SetFunction( luaState, "__index", Metatable.OnIndex );
                    Table.SetFunction( luaState, "New", New );
                }
            }

            [MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int New( System.IntPtr luaState )	
            {
                ColorHelper colorHelper = Param.GetUD( luaState, "ND.ColorHelper", 1 ) as ColorHelper;
                NancyColor ncolor;
                // Two-argument form: a number is taken as packed 0xAARRGGBB, anything else as a
                // colour to copy.
                if (KeraLua.Lua.LuaGetTop(luaState) == 2)
                {
                    if (KeraLua.Lua.LuaIsNumber(luaState, 2))
                    {
                        long color = (long)KeraLua.Lua.LuaLCheckNumber(luaState, 2);
                        // 0x80FF0000 gives a=128, r=255, g=0, b=0.
                        ncolor = new NancyColor((color & 0xFF000000L) >> 24,
                                                (color & 0x00FF0000) >> 16,
                                                (color & 0x0000FF00) >> 8,
                                                (color & 0x000000FF));
                    }
                    else
                    {
                        NancyColor src = Pull(luaState, 2);
                        // A new object is built so the result does not share the source colour.
                        ncolor = new NancyColor(src.a, src.r, src.g, src.b);
                    }
                }
                else
                {
                    // Otherwise four integers are read as a, r, g, b, raising a Lua error if any
                    // is missing or not an integer.
                    ncolor = new NancyColor(KeraLua.Lua.LuaLCheckInteger(luaState, 2), KeraLua.Lua.LuaLCheckInteger(luaState, 3),
                                            KeraLua.Lua.LuaLCheckInteger(luaState, 4), KeraLua.Lua.LuaLCheckInteger(luaState, 5));
                }
                return Push(luaState, ncolor);
            }

            public static NancyColor Pull( LuaState luaState, int stackIdx )
            {
                return Param.GetUD( luaState, "ND.Color", stackIdx ) as NancyColor;
            }

            [MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int ACRO_OnGc( System.IntPtr luaState )
            {
                NancyColor color = Param.GetUD( luaState, "ND.Color", 1 ) as NancyColor;
                Param.CollectUD( color );
                return 0;
            }

            public static int Push( LuaState luaState, NancyColor color )
            {
                // The userdata is pushed first; NeedsInit then leaves the "ND.Color" metatable
                // above it.
                Param.PushUD( luaState, color );

                if ( Metatable.NeedsInit( luaState, "ND.Color" ) )
                {
                    Table.SetFunction( luaState, "__index", InstanceOnIndex );
                    Table.SetFunction( luaState, "__newindex", InstanceOnNewIndex );
                    Table.SetFunction( luaState, "__eq", OnIsEqual );
                    // Garbage collection of the Lua value releases the held colour through
                    // Param.CollectUD.
                    Table.SetFunction( luaState, "__gc", ACRO_OnGc );
                }

                // Attaches the metatable to the userdata at -2 and pops it, leaving the userdata
                // as the single return value.
                KeraLua.Lua.LuaSetMetatable( luaState, -2 );

                return 1;
            }

            [MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int InstanceOnIndex( System.IntPtr luaState )	
            {
                NancyColor color = Pull( luaState, 1 );
                string key = Param.GetString( luaState, 2 );

                byte r = 0;
                byte g = 0;
                byte b = 0;
                byte a = 0;
                // Splits the colour into byte channels for the single-channel keys.
                NancyColor.Separate( color, ref a, ref r, ref g, ref b );

                if ( key.Equals( "r", StringComparison.InvariantCultureIgnoreCase ) )
                    return Return.Double( luaState, r );
                if ( key.Equals( "g", StringComparison.InvariantCultureIgnoreCase ) )
                    return Return.Double( luaState, g );
                if ( key.Equals( "b", StringComparison.InvariantCultureIgnoreCase ) )
                    return Return.Double( luaState, b );
                if ( key.Equals( "a", StringComparison.InvariantCultureIgnoreCase ) )
                    return Return.Double(luaState, a);
                if ( key.Equals( "number", StringComparison.InvariantCultureIgnoreCase ) )
                {
                    int color_a = (int)color.a;
                    int color_r = (int)color.r;
                    int color_g = (int)color.g;
                    int color_b = (int)color.b;
                    // Alpha is widened to long before shifting so an alpha of 128 or more stays
                    // positive: a=255, r=16, g=32, b=48 gives 0xFF102030 = 4279246896.
                    double number = ((long)color_a << 24) + (color_r << 16) + (color_g << 8) + color_b;
                    return Return.Double( luaState, number );
                }
                
                // Other keys fall through to StaticData, which resolves or rejects them.
                return Return.StaticData( luaState, true );
            }

            [MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int InstanceOnNewIndex( System.IntPtr luaState )	
            {
                NancyColor color = Pull( luaState, 1 );
                string key = Param.GetString( luaState, 2 );

               
                
                // The assigned value must be a number; otherwise Lua raises an argument error.
                double value = KeraLua.Lua.LuaLCheckNumber( luaState, 3 );

                byte r = 0;
                byte g = 0;
                byte b = 0;
                byte a = 0;
                NancyColor.Separate( color, ref a, ref r, ref g, ref b );
               
               
                // Only the named channel is replaced; the others keep the values Separate
                // returned.
                if ( key.Equals( "r", StringComparison.InvariantCultureIgnoreCase ) )
                    color = new NancyColor( a, (byte)value, g, b );
                else if ( key.Equals( "g", StringComparison.InvariantCultureIgnoreCase ) )
                    color = new NancyColor( a, r, (byte)value, b );
                else if ( key.Equals( "b", StringComparison.InvariantCultureIgnoreCase ) )
                    color = new NancyColor( a, r, g, (byte)value );
                else if ( key.Equals( "a", StringComparison.InvariantCultureIgnoreCase ) )
                    color = new NancyColor((byte)value, r, g, b);
                else if (key.Equals("number", StringComparison.InvariantCultureIgnoreCase))
                {
                    long number = (long)value;
                    // Unpacks 0xAARRGGBB the same way New does: 0x80FF0000 gives a=128, r=255,
                    // g=0, b=0.
                    color = new NancyColor((number >> 24) & 0xFF, (number >> 16) & 0xFF, (number >> 8) & 0xFF, number & 0xFF);
                }
                else
                {
                    // Unknown fields raise a Lua error and leave the colour unchanged.
                    return KeraLua.Lua.LuaLError( luaState, string.Format( "color does not have {0} as a field", key ) );
                }
                
                // The new colour takes the old one's place behind this userdata; whoever holds
                // the old object (an AR, another colour) keeps it unchanged.
                Param.UpdateUD( Pull( luaState, 1 ), color );
                return 0;
            }

            [MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
            private static int OnIsEqual( System.IntPtr luaState )	
            {
                NancyColor lhs = Pull( luaState, 1 );
                NancyColor rhs = Pull( luaState, 2 );
                
                // Lua's == on two colours uses NancyColor.Equals.
                return Return.Bool( luaState, lhs.Equals( rhs ) );
            }
        }
        #endregion

        #region Cursor
        /// <summary>
        /// One cursor definition; source starts as an empty rect, the other fields at their
        /// defaults.
        /// </summary>
        public class CursorData
        {
            public string ovlName;
            public NancyRect source;
            public NancyVector activePt;

            public CursorData()
            {
                source = NancyRect.Empty();
            }
        }

		public partial class CursorInit : InstanceAPI
        {
			/// <summary>
			/// Cursor definitions keyed by name; the node cursor fields hold names and default to
			/// empty strings.
			/// </summary>
			public Dictionary< string, CursorData > cursors;
            public string defaultCursor = string.Empty;
            public string rightNodeCursor = string.Empty;
            public string leftNodeCursor = string.Empty;
            public string uturnNodeCursor = string.Empty;
			public CursorInit( string argExposeScene ) : base( "CursorInit", argExposeScene, typeof( Lua.CursorInit ) )
            {
                cursors = new Dictionary< string, CursorData >();
            }
            
            public override void PushMetatable( KeraLua.LuaState luaState )
            {
                // Registers Create on the "ND.CursorInit" metatable the first time it is pushed
                // for a state.
                if ( Metatable.NeedsInit( luaState, "ND.CursorInit" ) )
                {
                    Table.SetFunction( luaState, "__index", Metatable.OnIndex );
                    Table.SetFunction( luaState, "Create", Create );
                }
            }
        }
        #endregion
    }
}
