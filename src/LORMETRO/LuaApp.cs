/*
 * Exposes game, inventory and key helpers to Lua scripts as native callbacks. Each callback reads
 * its self userdata from stack slot 1 and its arguments from the slots after it. It forwards them
 * to Lever, ExternalInterface or Globals.APP, then returns the count of values it pushed back to
 * Lua. Game's save calls take an options table whose name can first be resolved through autotext.
 * InventoryInit collects item definitions from Lua tables into a dictionary. Inventory answers
 * every field read and write through __index and __newindex, dispatching on the hash of the key
 * string.
 */
using static KeraLua.Lua;

namespace LORMETRO
{
	public partial class Lua
	{
		public partial class Game : GlobalAPI
		{
			/// <summary>
			/// Returns to Lua the bool from Lever.CGame.IsContinue for the save named in the table
			/// argument, called as Game:IsContinue{name = ..., useAutotext = ...}.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int IsContinue(System.IntPtr luaState)
			{
				Lua.Game game = Param.GetUD(luaState, "ND.Game", 1) as Lua.Game;
				KeraLua.Lua.LuaLArgCheck(luaState, KeraLua.Lua.LuaIsTable(luaState, 2), 2, "Game:IsContinue expects a table as a parameter");
				// Drops any arguments past the table, leaving the table on top of the stack.
				KeraLua.Lua.LuaSetTop(luaState, 2);

				string name = string.Empty;
				// name is required; without it the call raises a Lua error instead of returning a
				// result.
				if (!Table.GetString(luaState, "name", ref name)) return KeraLua.Lua.LuaLError(luaState, "Game:IsContinue input must have a 'name' field");

				// useAutotext starts as true and changes only if the table sets it; the result of
				// GetBool is ignored, so a missing field is not an error.
				bool resolveName = true;
				Table.GetBool(luaState, "useAutotext", ref resolveName);

				var saveName = name;
				// With autotext on, name is a key whose lookup gives the real save name. For
				// example, {name = "x", useAutotext = false} uses "x" as it is, while under the
				// default a null lookup for "x" raises an error.
				if (resolveName)
				{
					saveName = Lever.CAutotext.Lookup(name);
					if (saveName == null) return KeraLua.Lua.LuaLError(luaState, string.Format("Save game autotext reference '{0}' does not exist", name));
				}

				return Return.Bool(luaState, Lever.CGame.IsContinue(saveName));
			}

			/// <summary>
			/// Uses the same options table and name resolution as IsContinue, but loads the
			/// resolved save and pushes no result.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int Load(System.IntPtr luaState)
			{
				Lua.Game game = Param.GetUD(luaState, "ND.Game", 1) as Lua.Game;
				KeraLua.Lua.LuaLArgCheck(luaState, KeraLua.Lua.LuaIsTable(luaState, 2), 2, "Game:Load expects a table as a parameter");
				KeraLua.Lua.LuaSetTop(luaState, 2);

				// Save name
				string name = string.Empty;
				if (!Table.GetString(luaState, "name", ref name)) return KeraLua.Lua.LuaLError(luaState, "Game:Load input must have a 'name' field");

				bool resolveName = true;
				Table.GetBool(luaState, "useAutotext", ref resolveName);

				var saveName = name;
				if (resolveName)
				{
					saveName = Lever.CAutotext.Lookup(name);
					if (saveName == null) return KeraLua.Lua.LuaLError(luaState, "Save game autotext reference '" + name + "' does not exist");
				}

				Systems.Lever.Game.Load(saveName);

				return 0;
			}

			/// <summary>
			/// Takes the save name as a plain string in slot 2, with no options table and no
			/// autotext lookup.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int SaveExists(System.IntPtr luaState)
			{
				Lua.Game game = Param.GetUD(luaState, "ND.Game", 1) as Lua.Game;
				string saveName = Param.GetString(luaState,2);
				return Return.Bool(luaState, Systems.Lever.Game.SaveExists(saveName));
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int AllSaves(System.IntPtr luaState)
			{
				ExternalInterface.WriteDebug("DL_Game.AllSaves not implemented");
				return 0;
			}

			/// <summary>
			/// Passes the string in slot 2 to Lever.CGame.SetScriptNameFilter and returns nothing.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int SetScriptNameFilter(System.IntPtr luaState)
			{
				Lua.Game game = Param.GetUD(luaState, "ND.Game", 1) as Lua.Game;
				Lever.CGame.SetScriptNameFilter(Param.GetString(luaState, 2));
				return 0;
			}

			/// <summary>
			/// Returns a new Lua table of script file names for positions startIdx..endIdx of the
			/// filtered list. Each filtered entry is an index into
			/// ExternalInterface.GetScriptFileNameList().
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int GetScriptNameRange(System.IntPtr luaState)
			{
				Lua.Game game = Param.GetUD(luaState, "ND.Game", 1) as Lua.Game;
				int startIdx = (int)KeraLua.Lua.LuaLCheckInteger(luaState, 2);
				int endIdx = (int)LuaLCheckInteger(luaState, 3);

				var filteredScriptNames = Systems.Lever.Game.FilteredScriptNameIdxs();

				// Clamp to the filtered range
				startIdx = System.Math.Max(1, startIdx);
				// End is raised to at least start, then capped at the filtered count. With 4
				// filtered names, (0, 10) becomes 1..4, while (5, 3) becomes start 5, end 4, so
				// the loop never runs and an empty table comes back.
				endIdx = System.Math.Max(startIdx, endIdx);
				endIdx = System.Math.Min(endIdx, filteredScriptNames.Count);

				LuaNewTable(luaState);
				for (int i = startIdx; i <= endIdx; ++i)
				{
					// Lua position i reads filteredScriptNames[i-1], turning the 1-based index
					// into a 0-based one. The key stays i, so the keys run from startIdx: (3, 4)
					// gives keys 3 and 4, not 1 and 2.
					LuaPushInteger(luaState, (long)i);
					LuaPushString(luaState, ExternalInterface.GetScriptFileNameList()[filteredScriptNames[i-1]]);
					// The new table sits at -3, under the pushed key and value; LuaSetTable pops
					// both.
					LuaSetTable(luaState, -3);
				}

				return 1;
			}

			/// <summary>
			/// The purchase and trial-timer callbacks from here on only read the self userdata and
			/// call the matching ExternalInterface method, returning no values.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int PurchaseFullGame(System.IntPtr luaState)
			{
				Lua.Game game = Param.GetUD(luaState, "ND.Game", 1) as Lua.Game;
				ExternalInterface.PurchaseGame();
				return 0;
			}
			
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int RestorePurchase(System.IntPtr luaState)
			{
				Lua.Game game = Param.GetUD(luaState, "ND.Game", 1) as Lua.Game;
				ExternalInterface.RestorePurchase();
				return 0;
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int StartTrialTimer(System.IntPtr luaState)
			{
				Lua.Game game = Param.GetUD(luaState, "ND.Game", 1) as Lua.Game;
				ExternalInterface.StartTrialTimer();
				return 0;
			}
			
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int StopTrialTimer(System.IntPtr luaState)
			{
				Lua.Game game = Param.GetUD(luaState, "ND.Game", 1) as Lua.Game;
				ExternalInterface.StopTrialTimer();
				return 0;
			}
			
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int PauseTrialTimer(System.IntPtr luaState)
			{
				Lua.Game game = Param.GetUD(luaState, "ND.Game", 1) as Lua.Game;
				ExternalInterface.PauseTrialTimer();
				return 0;
			}
			
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int ResumeTrialTimer(System.IntPtr luaState)
			{
				Lua.Game game = Param.GetUD(luaState, "ND.Game", 1) as Lua.Game;
				ExternalInterface.ResumeTrialTimer();
				return 0;
			}

			/// <summary>
			/// Autosave permission is switched through ExternalInterface; these two keep no state
			/// of their own.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int AllowAutosaves(System.IntPtr luaState)
			{
				Lua.Game game = Param.GetUD(luaState, "ND.Game", 1) as Lua.Game;
				ExternalInterface.AllowAutosaves();
				return 0;
			}
			
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int PreventAutosaves(System.IntPtr luaState)
			{
				Lua.Game game = Param.GetUD(luaState, "ND.Game", 1) as Lua.Game;
				ExternalInterface.PreventAutosaves();
				return 0;
			}

			/// <summary>
			/// Copies the boolean in slot 2 into Globals.APP.showNav.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int ShowNavigation(System.IntPtr luaState)
			{
				Lua.Game game = Param.GetUD(luaState, "ND.Game", 1) as Lua.Game;
				bool navIsVisible = Param.GetBool(luaState, 2);
				Globals.APP.showNav = navIsVisible;
				return 0;
			}

			/// <summary>
			/// Forwards the boolean in slot 2 to ExternalInterface.ReachedEndGameSave.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int ReachedEndGameSave(System.IntPtr luaState)
			{
				Lua.Game game = Param.GetUD(luaState, "ND.Game", 1) as Lua.Game;
				bool reachedToc = Param.GetBool(luaState, 2);
				ExternalInterface.ReachedEndGameSave(reachedToc);
				return 0;
			}

			/// <summary>
			/// CreateStackingPuzzle passes a boolean flag from slot 2; DestroyStackingPuzzle below
			/// takes no argument.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int CreateStackingPuzzle(System.IntPtr luaState)
			{
				Lua.Game game = Param.GetUD(luaState, "ND.Game", 1) as Lua.Game;
				bool isToc = Param.GetBool(luaState, 2);
				ExternalInterface.CreateStackingPuzzle(isToc);
				return 0;
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int DestroyStackingPuzzle(System.IntPtr luaState)
			{
				Lua.Game game = Param.GetUD(luaState, "ND.Game", 1) as Lua.Game;
				ExternalInterface.DestroyStackingPuzzle();
				return 0;
			}

			/// <summary>
			/// Shows the string from slot 2 through ExternalInterface.ShowOnboardMessage.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int ShowOnboardScreen(System.IntPtr luaState)
			{
				Lua.Game game = Param.GetUD(luaState, "ND.Game", 1) as Lua.Game;
				string message = Param.GetString(luaState, 2);
				ExternalInterface.ShowOnboardMessage(message);
				return 0;
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int ShowHeadphonesScreen(System.IntPtr luaState)
			{
				Lua.Game game = Param.GetUD(luaState, "ND.Game", 1) as Lua.Game;
				ExternalInterface.ShowHeadphonesScreen();
				return 0;
			}

			/// <summary>
			/// EnteringAwardsMenu and LeavingAwardsMenu set and clear one flag with no counting, so
			/// a single leave clears it after any number of enters.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int EnteringAwardsMenu(System.IntPtr luaState)
			{
				Lua.Game game = Param.GetUD(luaState, "ND.Game", 1) as Lua.Game;

				Globals.APP.isAwardsMenuActive = true;

				return 0;
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int LeavingAwardsMenu(System.IntPtr luaState)
			{
				Lua.Game game = Param.GetUD(luaState, "ND.Game", 1) as Lua.Game;

				Globals.APP.isAwardsMenuActive = false;

				return 0;
			}

			/// <summary>
			/// Updates the in-memory flag and also persists it through SaveUiFrameRight on each
			/// call, keeping the two in step.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int SetUiFrameRight(System.IntPtr luaState)
			{
				Lua.Game game = Param.GetUD(luaState, "ND.Game", 1) as Lua.Game;
				bool isRight = Param.GetBool(luaState, 2);
				Globals.APP.uiFrameRight = isRight;
				ExternalInterface.SaveUiFrameRight(isRight);
				return 0;
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static bool GetUiFrameRight()
			{
				return Globals.APP.uiFrameRight;
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static bool IsKindle()
			{
				return ExternalInterface.IsKindle();
			}
		}

		/// <summary>
		/// Gathers inventory item definitions from Lua into invItems, keyed by item name with one
		/// string value per item. The constructor hands the name InventoryInit and the given scene
		/// to InstanceAPI.
		/// </summary>
		public class InventoryInit : InstanceAPI
		{
			public System.Collections.Generic.Dictionary<string, string> invItems = new System.Collections.Generic.Dictionary<string, string>();

			public InventoryInit(string argExposeScene) : base("InventoryInit", argExposeScene, typeof(Lua.InventoryInit)) {}

			/// <summary>
			/// Registers __index and Create only when NeedsInit returns true for ND.InventoryInit.
			/// </summary>
			public override void PushMetatable(KeraLua.LuaState luaState)
			{
				if (Lua.Metatable.NeedsInit(luaState, "ND.InventoryInit"))
				{
					Table.SetFunction(luaState, "__index", Metatable.OnIndex);
					Table.SetFunction(luaState, "Create", Create);
				}
			}

			/// <summary>
			/// Copies every key/value pair of the table in slot 2 into invItems as strings; called
			/// as initer:Create{...}.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int Create(System.IntPtr luaState)
			{
				Lua.InventoryInit initer = Param.GetUD(luaState, "ND.InventoryInit", 1) as Lua.InventoryInit;
				KeraLua.Lua.LuaLCheckType(luaState, 2, (int)KeraLua.LuaType.Table);
				// With the stack cut to the two arguments, the reads below take each key from slot
				// 3 and its value from slot 4.
				LuaSetTop(luaState, 2);
				Table.Iter invIter = new Table.Iter(luaState, 2, true);
				while (!invIter.IsDone())
				{
					// A key that is already present, from a second Create call, is a Lua error.
					if (initer.invItems.ContainsKey(Param.GetString(luaState, 3)))
						return KeraLua.Lua.LuaLError(luaState, "Inventory item " + Param.GetString(luaState, 3) + " is defined twice");
					// Dictionary.Add would throw on a duplicate key; the check above turns that
					// case into a Lua error first.
					initer.invItems.Add(Param.GetString(luaState, 3), Param.GetString(luaState, 4));
					invIter.Iterate();
				}
				return 0;
			}
		}

		/// <summary>
		/// Script-facing view of Lever.CInventory. It holds no Lua fields of its own, so every read
		/// and write goes through OnIndex and OnNewIndex.
		/// </summary>
		public class Inventory : GlobalAPI
		{
			public Inventory() : base("Inventory", typeof(Lua.Inventory)) { }

			// Exposed functions
			private static int AllHash = "All".GetHashCode();
			/// <summary>
			/// The name hashes are computed once, so each lookup compares one int per candidate
			/// rather than a string.
			/// </summary>
			private static int ExistsHash = "Exists".GetHashCode();
			private static int IsViewableHash = "IsViewable".GetHashCode();
			private static int SceneHash = "Scene".GetHashCode();
			private static int AddHash = "Add".GetHashCode();
			private static int RemoveHash = "Remove".GetHashCode();
			private static int ContainsHash= "Contains".GetHashCode();
			private static int ClearHash= "Clear".GetHashCode();

			// Exposed fields
			private static int currentHash = "current".GetHashCode();
			private static int currentChangeCountHash = "currentChangeCount".GetHashCode();
			private static int inHandHash = "inHand".GetHashCode();
			private static int inHandChangeCountHash = "inHandChangeCount".GetHashCode();

			/// <summary>
			/// Fills the metatable only when NeedsInit returns true for ND.Inventory.
			/// </summary>
			public override void PushMetatable(KeraLua.LuaState luaState)
			{
				if (Lua.Metatable.NeedsInit(luaState, "ND.Inventory"))
				{
					Table.SetFunction(luaState, "__index", OnIndex);
					Table.SetFunction(luaState, "__newindex", OnNewIndex);
				}
			}
			
			/// <summary>
			/// Resolves Inventory.&lt;name&gt;. Method names return a callback that must be called
			/// with colon syntax, because each reads the Inventory userdata from slot 1. Field
			/// names return live values from Lever.CInventory, and any other name raises a Lua
			/// error.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int OnIndex(System.IntPtr luaState)
			{
				Lua.Inventory inv = Param.GetUD(luaState, "ND.Inventory", 1) as Lua.Inventory;
				string index = Param.GetString(luaState, 2);
				int hash = index.GetHashCode();

				// Exposed functions
				if (hash == AllHash) return Return.Function(luaState, LuaAll);
				else if (hash == ExistsHash) return Return.Function(luaState, LuaExists);
				else if (hash == IsViewableHash) return Return.Function(luaState, LuaIsViewable);
				else if (hash == SceneHash) return Return.Function(luaState, LuaScene);
				else if (hash == AddHash) return Return.Function(luaState, LuaAdd);
				else if (hash == RemoveHash) return Return.Function(luaState, LuaRemove);
				else if (hash == ContainsHash) return Return.Function(luaState, LuaContains);
				else if (hash == ClearHash) return Return.Function(luaState, LuaClear);
				// Exposed fields
				else if (hash == currentChangeCountHash) return Return.Int(luaState, Lever.CInventory.CurrentChangeCount());
				else if (hash == inHandHash) return Return.String(luaState, Lever.CInventory.InHand());
				else if (hash == inHandChangeCountHash) return Return.Int(luaState, Lever.CInventory.InHandChangeCount());
				else if (hash == currentHash)
				{
					// current is rebuilt as a 1-based array on each read. Items ["key", "map"]
					// give {1 = "key", 2 = "map"}, and an empty inventory gives an empty table.
					LuaNewTable(luaState);
					int count = 1;
					var items = Lever.CInventory.Current();
					foreach (var item in items)
					{
						LuaPushInteger(luaState, (long)(count));
						LuaPushString(luaState, item);
						LuaSetTable(luaState, -3);
						++count;
					}
					return 1;
				}
				return KeraLua.Lua.LuaLError(luaState, "There is no inventory item " + index);
			}

			/// <summary>
			/// Only inHand can be assigned. Assigning nil stores an empty string, and setting any
			/// other field raises a Lua error.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int OnNewIndex(System.IntPtr luaState)
			{
				Lua.Inventory inv = Param.GetUD(luaState, "ND.Inventory", 1) as Lua.Inventory;
				string index = Param.GetString(luaState, 2);
				int hash = index.GetHashCode();

				if (hash == inHandHash)
				{
					if (LuaIsNil(luaState, 3)) { Lever.CInventory.SetInHand(string.Empty); }
					else Lever.CInventory.SetInHand(Param.GetString(luaState, 3));
				}
				else return KeraLua.Lua.LuaLError(luaState, "Inventory does not allow setting of field " + index);
				return 0;
			}

			/// <summary>
			/// Returns every item from Lever.CInventory.All() as a new 1-based array, built the
			/// same way as the current field.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int LuaAll(System.IntPtr luaState)
			{
				Lua.Inventory inv = Param.GetUD(luaState, "ND.Inventory", 1) as Lua.Inventory;
				
				LuaNewTable(luaState);
				int count = 1;
				var items = Lever.CInventory.All();
				foreach (var item in items)
				{
					LuaPushInteger(luaState, (long)(count));
					LuaPushString(luaState, item);
					LuaSetTable(luaState, -3);
					++count;
				}
				return 1;
			}

			/// <summary>
			/// LuaExists, LuaIsViewable and LuaContains each return a bool from Lever.CInventory
			/// for the item name in slot 2.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int LuaExists(System.IntPtr luaState)
			{
				Lua.Inventory inv = Param.GetUD(luaState, "ND.Inventory", 1) as Lua.Inventory;
				string itemName = Param.GetString(luaState, 2);
				return Return.Bool(luaState, Lever.CInventory.Exists(itemName));
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int LuaIsViewable(System.IntPtr luaState)
			{
				Lua.Inventory inv = Param.GetUD(luaState, "ND.Inventory", 1) as Lua.Inventory;
				string itemName = Param.GetString(luaState, 2);
				return Return.Bool(luaState, Lever.CInventory.IsViewable(itemName));
			}

			/// <summary>
			/// Passes the string in slot 2 to Lever.CInventory.Scene and returns its string result.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int LuaScene(System.IntPtr luaState)
			{
				Lua.Inventory inv = Param.GetUD(luaState, "ND.Inventory", 1) as Lua.Inventory;
				string sceneName = Param.GetString(luaState, 2);
				return Return.String(luaState, Lever.CInventory.Scene(sceneName));
			}

			/// <summary>
			/// LuaAdd and LuaRemove change the inventory by item name and push nothing.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int LuaAdd(System.IntPtr luaState)
			{
				Lua.Inventory inv = Param.GetUD(luaState, "ND.Inventory", 1) as Lua.Inventory;
				string itemName = Param.GetString(luaState, 2);
				Lever.CInventory.Add(itemName);
				return 0;
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int LuaRemove(System.IntPtr luaState)
			{
				Lua.Inventory inv = Param.GetUD(luaState, "ND.Inventory", 1) as Lua.Inventory;
				string itemName = Param.GetString(luaState, 2);
				Lever.CInventory.Remove(itemName);
				return 0;
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int LuaContains(System.IntPtr luaState)
			{
				Lua.Inventory inv = Param.GetUD(luaState, "ND.Inventory", 1) as Lua.Inventory;
				string itemName = Param.GetString(luaState, 2);
				return Return.Bool(luaState, Lever.CInventory.Contains(itemName));
			}

			/// <summary>
			/// Empties the current items through Lever.CInventory.ClearCurrent and returns nothing.
			/// </summary>
			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int LuaClear(System.IntPtr luaState)
			{
				Lua.Inventory inv = Param.GetUD(luaState, "ND.Inventory", 1) as Lua.Inventory;
				Lever.CInventory.ClearCurrent();
				return 0;
			}
		}

		/// <summary>
		/// Passes "Key" to GlobalAPI as its name, with a metatable holding only __index.
		/// </summary>
		public class KeyHelper : GlobalAPI
		{
			public KeyHelper() : base("Key", typeof(Lua.KeyHelper)) {}

			public override void PushMetatable(KeraLua.LuaState luaState)
			{
				if (Lua.Metatable.NeedsInit(luaState, MetatableNames.KeyHelper))
				{
					Table.SetFunction(luaState, "__index", Metatable.OnIndex);
				}
			}

			public static void Push(KeraLua.LuaState l, int i) {}
		}
	}
}
