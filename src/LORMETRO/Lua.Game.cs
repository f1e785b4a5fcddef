/*
 * Exposes game-wide state and actions to Lua as a Game object. OnIndex hashes the requested field
 * name and compares it with hashes computed once for each supported name: property names return a
 * value at once, and method names return a callback that the script then calls with Game as its
 * first argument, as in Game:Save{...}. OnNewIndex accepts writes only to cheatMode, diags and
 * DebugControl. Save and DeleteSave take a table with a name, by default resolved through
 * autotext, and act on the resulting save name.
 */
using KeraLua;
using System;
using static LORMETRO.Lever;

namespace LORMETRO
{

	public partial class Lua
	{
		public partial class Game : GlobalAPI
		{
			string debugControl = string.Empty;

			public Game()
				: base("Game", typeof(Game))
			{ }

			// We pre-hash all of the strings of internals of this. 
			// Our OnIndex function will be fairly optimized
			static int environmentHash = "environment".GetHashCode();
			/// <summary>
			/// Hashes come from exact strings, so names are case-sensitive: isWindowed is a
			/// property, SetWindowed a method, and iswindowed matches neither. They are computed in
			/// the same process that later hashes the looked-up names, so string.GetHashCode
			/// results agree even where the runtime randomises string hashing per process.
			/// </summary>
			static int isWindowedHash = "isWindowed".GetHashCode();
			static int timeHash = "time".GetHashCode();
			static int buildNumberHash = "buildNumber".GetHashCode();
			static int cheatModeHash = "cheatMode".GetHashCode();
			static int diagsHash = "diags".GetHashCode();
			static int needsSaveHash = "needsSave".GetHashCode();
			static int restartsHash = "restarts".GetHashCode();
			static int closestFilteredMatchHash = "closestFilteredMatch".GetHashCode();
			static int isFullGameUnlockedHash = "isFullGameUnlocked".GetHashCode();
			static int isStackingPuzzleCompleteHash = "isStackingPuzzleComplete".GetHashCode();

			/// <summary>
			/// Names from here on are mostly methods handed back as functions, though OnIndex
			/// returns plain values for DevicePlatform, isHeadphoneScreenDone, uiFrameRight,
			/// IsKindle and DebugControl.
			/// </summary>
			static int SetWindowedHash = "SetWindowed".GetHashCode();
			static int ShowLinkHash = "ShowLink".GetHashCode();
			static int ExitHash = "Exit".GetHashCode();
			static int NewHash = "New".GetHashCode();
			static int SaveHash = "Save".GetHashCode();
			static int DeleteSaveHash = "DeleteSave".GetHashCode();
			static int IsContinueHash = "IsContinue".GetHashCode();

			static int LoadHash = "Load".GetHashCode();
			static int SaveExistsHash = "SaveExists".GetHashCode();
			static int AllSavesHash = "AllSaves".GetHashCode();
			static int SetScriptNameFilterHash = "SetScriptNameFilter".GetHashCode();
			static int GetScriptNameRangeHash = "GetScriptNameRange".GetHashCode();
			static int PurchaseFullGameHash = "PurchaseFullGame".GetHashCode();
			static int RestorePurchaseHash = "RestorePurchase".GetHashCode();
			static int StartTrialTimerHash = "StartTrialTimer".GetHashCode();
			static int StopTrialTimerHash = "StopTrialTimer".GetHashCode();
			static int PauseTrialTimerHash = "PauseTrialTimer".GetHashCode();
			static int ResumeTrialTimerHash = "ResumeTrialTimer".GetHashCode();
			static int ShowNavigationHash = "ShowNavigation".GetHashCode();
			static int ReachedEndGameSaveHash = "ReachedEndGameSave".GetHashCode();
			static int CreateStackingPuzzleHash = "CreateStackingPuzzle".GetHashCode();
			static int DestroyStackingPuzzleHash = "DestroyStackingPuzzle".GetHashCode();
			static int ShowOnboardScreenHash = "ShowOnboardScreen".GetHashCode();
			static int ShowHeadphonesScreenHash = "ShowHeadphonesScreen".GetHashCode();
			static int EnteringAwardsMenuHash = "EnteringAwardsMenu".GetHashCode();
			static int LeavingAwardsMenuHash = "LeavingAwardsMenu".GetHashCode();
			static int DevicePlatformHash = "DevicePlatform".GetHashCode();
			static int isHeadphoneScreenDoneHash = "isHeadphoneScreenDone".GetHashCode();
			static int uiFrameRightHash = "uiFrameRight".GetHashCode();
			static int SetUiFrameRightHash = "SetUiFrameRight".GetHashCode();
			static int IsKindleHash = "IsKindle".GetHashCode();
			static int AllowAutosavesHash = "AllowAutosaves".GetHashCode();
			static int PreventAutosavesHash = "PreventAutosaves".GetHashCode();
			static int DebugControlHash = "DebugControl".GetHashCode();
			// here we initialize the metatable and establish our metamethods
			public override void PushMetatable(KeraLua.LuaState luaState)
			{
				if (Metatable.NeedsInit(luaState, "ND.Game"))
				{
					Table.SetFunction(luaState, "__index", OnIndex, -1);
					Table.SetFunction(luaState, "__newindex", OnNewIndex, -1);
				}
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int OnIndex(IntPtr luaState)
			{
				Game game = Param.GetUD(luaState, "ND.Game", 1) as Game;
				// Matching is on the hash alone, with no string comparison after a hit, and the
				// chain runs in the order written, so the first equal hash wins.
				string field = Param.GetString(luaState, 2);

				// compare against our prehashed fields, avoiding all unnecessary comparison
				int hash = field.GetHashCode();

				// We have some static calls 
				if (hash == ShowLinkHash)
				{
					// Returning a function rather than calling it is what allows method syntax:
					// Game:ShowLink() first indexes ShowLink here, then calls the result with Game
					// as argument 1, which the callback checks as ND.Game userdata.
					return Return.Function(luaState, ShowLink);
				}
				else if (hash == environmentHash)
				{
					// Property values are computed at each read from CScene, CGame, CStorage,
					// ExternalInterface and Globals.APP, not from fields of the Game instance.
					return Return.String(luaState, CScene.CManager.Env());
				}
				else if (hash == timeHash)
				{
					return Return.Double(luaState, CGame.Time());
				}
				else if (hash == ExitHash)
				{
					return Return.Function(luaState, Exit);
				}
				else if (hash == isWindowedHash)
				{
					return Return.Bool(luaState, false);
				}

				else if (hash == buildNumberHash)
				{
					return Return.String(luaState, CGame.BuildNumber());
				}
				else if (hash == cheatModeHash)
				{
					return Return.Bool(luaState, CGame.CheatMode());
				}
				else if (hash == diagsHash)
				{
					return Return.Bool(luaState, CGame.Diags());
				}
				else if (hash == needsSaveHash)
				{
					return Return.Bool(luaState, CStorage.NeedsSave());
				}
				else if (hash == restartsHash)
				{
					return Return.Int(luaState, CGame.Restarts());
				}

				else if (hash == closestFilteredMatchHash)
				{
					// Example: a C# result of 0 reaches the script as 1, and 3 as 4.
					return Return.Int(luaState, CGame.ClosestFilteredMatch() + 1);  // 1 based on the lua. CS is 0 based
				}

				else if (hash == SetWindowedHash)
				{
					return Return.Function(luaState, SetWindowed);
				}
				else if (hash == NewHash)
				{
					return Return.Function(luaState, New);
				}
				else if (hash == DeleteSaveHash)
				{
					return Return.Function(luaState, DeleteSave);
				}
				else if (hash == SaveHash)
				{
					return Return.Function(luaState, Save);
				}
				else if (hash == IsContinueHash)
				{
					return Return.Function(luaState, IsContinue);
				}

				else if (hash == LoadHash)
				{
					return Return.Function(luaState, Load);
				}
				else if (hash == SaveExistsHash)
				{
					return Return.Function(luaState, SaveExists);
				}
				else if (hash == AllSavesHash)
				{
					return Return.Function(luaState, AllSaves);
				}
				else if (hash == SetScriptNameFilterHash)
				{
					return Return.Function(luaState, SetScriptNameFilter);
				}
				else if (hash == ShowNavigationHash)
				{
					return Return.Function(luaState, ShowNavigation);
				}
				else if (hash == ReachedEndGameSaveHash)
				{
					return Return.Function(luaState, ReachedEndGameSave);
				}
				else if (hash == GetScriptNameRangeHash)
				{
					return Return.Function(luaState, GetScriptNameRange);
				}
				else if (hash == DebugControlHash)
				{
					// DebugControl is read from CGame here and is also one of the three names
					// OnNewIndex lets scripts set, so a write then a read goes through
					// CGame.SetDebugControl and CGame.DebugControl.
					return Return.String(luaState, CGame.DebugControl());
				}
				else if (hash == PurchaseFullGameHash)
				{
					return Return.Function(luaState, PurchaseFullGame);
				}
				else if (hash == RestorePurchaseHash)
				{
					return Return.Function(luaState, RestorePurchase);
				}
				else if (hash == StartTrialTimerHash)
				{
					return Return.Function(luaState, StartTrialTimer);
				}
				else if (hash == StopTrialTimerHash)
				{
					return Return.Function(luaState, StopTrialTimer);
				}
				else if (hash == ResumeTrialTimerHash)
				{
					return Return.Function(luaState, ResumeTrialTimer);
				}
				else if (hash == PauseTrialTimerHash)
				{
					return Return.Function(luaState, PauseTrialTimer);
				}
				else if (hash == isFullGameUnlockedHash)
				{
					// Purchase and trial state is read from ExternalInterface, while the matching
					// actions above are returned as functions for the script to call.
					return Return.Bool(luaState, ExternalInterface.IsFullGameUnlocked());
				}
				else if (hash == isHeadphoneScreenDoneHash)
				{
					return Return.Bool(luaState, ExternalInterface.IsHeadphoneScreenDone());
				}
				else if (hash == uiFrameRightHash)
				{
					return Return.Bool(luaState, GetUiFrameRight());
				}
				else if (hash == SetUiFrameRightHash)
				{
					return Return.Function(luaState, SetUiFrameRight);
				}
				else if (hash == IsKindleHash)
				{
					return Return.Bool(luaState, IsKindle());
				}
				else if (hash == AllowAutosavesHash)
				{
					return Return.Function(luaState, AllowAutosaves);
				}
				else if (hash == PreventAutosavesHash)
				{
					return Return.Function(luaState, PreventAutosaves);
				}
				else if (hash == isStackingPuzzleCompleteHash)
				{
					return Return.Bool(luaState, ExternalInterface.IsStackingPuzzleComplete());
				}
				else if (hash == CreateStackingPuzzleHash)
				{
					return Return.Function(luaState, CreateStackingPuzzle);
				}
				else if (hash == DestroyStackingPuzzleHash)
				{
					return Return.Function(luaState, DestroyStackingPuzzle);
				}
				else if (hash == ShowOnboardScreenHash)
				{
					return Return.Function(luaState, ShowOnboardScreen);
				}
				else if (hash == ShowHeadphonesScreenHash)
				{
					return Return.Function(luaState, ShowHeadphonesScreen);
				}
				else if (hash == EnteringAwardsMenuHash)
				{
					return Return.Function(luaState, EnteringAwardsMenu);
				}
				else if (hash == LeavingAwardsMenuHash)
				{
					return Return.Function(luaState, LeavingAwardsMenu);
				}
				else if (hash == DevicePlatformHash)
				{
					return Return.String(luaState, Globals.APP.devicePlatform);
				}
				// Any name not matched above goes to Return.StaticData, not to the LuaLError that
				// Cursor and Flags use for unknown names.
				return Return.StaticData(luaState, true);
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int OnNewIndex(IntPtr luaState)
			{
				Game game = Param.GetUD(luaState, "ND.Game", 1) as Game;
				string field = Param.GetString(luaState, 2);
				// Writes use the same exact-string hashing as OnIndex, so only the precise
				// spellings cheatMode, diags and DebugControl are settable.
				int hash = field.GetHashCode();
				// you can SET these
				if (hash == cheatModeHash)
				{
					// The new value is argument 3, the right-hand side of the assignment, read as
					// a boolean here and as a string for DebugControl.
					CGame.SetCheatMode(Param.GetBool(luaState, 3));
				}
				else if (hash == diagsHash)
				{
					CGame.SetDiags(Param.GetBool(luaState, 3));
				}
				else if (hash == DebugControlHash)
				{
					CGame.SetDebugControl(Param.GetString(luaState, 3));
				}
				else
				{
					// Every other name, including readable properties such as time or environment,
					// raises a Lua error on assignment.
					return KeraLua.Lua.LuaLError(luaState, "Field " + field + " is not settable on Game ");
				}

				// Lua discards the results of __newindex, so returning 0 pushes nothing.
				return 0;
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int ShowLink(IntPtr luaState)
			{
				Game game = Param.GetUD(luaState, "ND.Game", 1) as Game;
				// Scripts always get true back from ShowLink as its single result.
				KeraLua.Lua.LuaPushBoolean(luaState, 1);
				return 1;
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int Exit(IntPtr luaState)
			{
				return 0;
			}


			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int SetWindowed(IntPtr luaState)
			{
				return 0;
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int New(IntPtr luaState)
			{
				Game game = Param.GetUD(luaState, "ND.Game", 1) as Game;
				// Onboard messages are reset before CGame.StartOver runs, so the new game begins
				// with them already cleared.
				ExternalInterface.ResetOnboardMessages();
				CGame.StartOver();
				return 0;
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int DeleteSave(IntPtr luaState)
			{
				Game game = Param.GetUD(luaState, "ND.Game", 1) as Game;

				// The reset happens before the argument is checked, so it takes effect even when
				// the call then fails with a Lua error.
				ExternalInterface.ResetOnboardMessages();

				KeraLua.Lua.LuaLArgCheck(luaState, KeraLua.Lua.LuaIsTable(luaState, 2), 2,
					"Game:DeleteSave expects a table as a parameter");

				// Extra arguments are dropped so the table is on top of the stack, where the index
				// -1 lookups below read it.
				KeraLua.Lua.LuaSetTop(luaState, 2);

				string gameSaveAutotextReferenceName = string.Empty;
				if (!Table.GetString(luaState, "name", ref gameSaveAutotextReferenceName, -1))
					return KeraLua.Lua.LuaLError(luaState, "Game:Save input must have a 'name' field");

				bool useAutotext = true;
				// useAutotext starts true, so unless the table sets it the name is treated as an
				// autotext reference; isContinue is read the same way.
				Table.GetBool(luaState, "useAutotext", ref useAutotext, -1);

				bool isContinue = true;
				Table.GetBool(luaState, "isContinue", ref isContinue, -1);

				string saveName = gameSaveAutotextReferenceName;
				// Example: {name = "slot"} looks "slot" up with CAutotext.Lookup and deletes the
				// save it resolves to, while {name = "slot", useAutotext = false} uses "slot"
				// itself as the save name; a null lookup result raises a Lua error.
				if (useAutotext)
				{
					saveName = Lever.CAutotext.Lookup(gameSaveAutotextReferenceName);
					if (saveName == null)
					{
						return KeraLua.Lua.LuaLError(luaState, string.Format("Save game autotext reference '{0}' does not exist", gameSaveAutotextReferenceName));
					}
				}

				// A missing save is not an error: it only writes a debug line, which names the
				// reference given in the table and not the resolved save name.
				if (Systems.Lever.Game.SaveExists(saveName))
				{
					Systems.Lever.Game.DeleteSave(saveName);
				}
				else
				{
					ExternalInterface.WriteDebug("No save file " + gameSaveAutotextReferenceName + " to delete!");
				}
				return 0;
			}

			[MonoPInvokeCallback(typeof(LuaCallback))]
			static int Save(IntPtr luaState)
			{
				Game game = Param.GetUD(luaState, "ND.Game", 1) as Game;

				KeraLua.Lua.LuaLArgCheck(luaState, KeraLua.Lua.LuaIsTable(luaState, 2), 2,
					"Game:Save expects a table as a parameter");

				// As in DeleteSave, trimming to two arguments puts the table on top for the -1
				// lookups.
				KeraLua.Lua.LuaSetTop(luaState, 2);

				string gameSaveAutotextReferenceName = string.Empty;
				if (!Table.GetString(luaState, "name", ref gameSaveAutotextReferenceName, -1))
					return KeraLua.Lua.LuaLError(luaState, "Game:Save input must have a 'name' field");

				bool useAutotext = true;
				Table.GetBool(luaState, "useAutotext", ref useAutotext, -1);

				bool isContinue = true;
				// isContinue starts true and is passed with the resolved name to
				// Systems.Lever.Game.Save.
				Table.GetBool(luaState, "isContinue", ref isContinue, -1);

				string saveName = gameSaveAutotextReferenceName;
				if (useAutotext)
				{
					saveName = Lever.CAutotext.Lookup(gameSaveAutotextReferenceName);
					if (saveName == null)
					{
						return KeraLua.Lua.LuaLError(luaState, string.Format("Save game autotext reference '{0}' does not exist", gameSaveAutotextReferenceName));
					}
				}

				// Once Globals.APP.hasReachedEndGameSave is set, every Save call is skipped with
				// only a debug message, and the script gets no error and no return value either
				// way.
				if (!Globals.APP.hasReachedEndGameSave)
				{
					Systems.Lever.Game.Save(saveName, isContinue);
				}
				else
				{
					ExternalInterface.WriteDebug("Reached End Game, Saving disabled...");
				}
				return 0;
			}

		}
	}
}
