using System.Collections.Generic;

namespace LORMETRO
{
    public partial class Lever
    {
        /// <summary>
        /// Requests (crash, exit, new game, load) are only flagged here; CController.OnTick serves
        /// and clears them on its next tick. Game time lives in the "Game" storage buffer while it
        /// is saved or torn down, and a save file's metadata holds the isContinue flag.
        /// </summary>
        public class CGame
        {
            static private string saveKey = "Game";
            static private string metaKey = "Metadata";

            static private bool crashed = false;
            static private bool exitRequested = false;
            static private bool newRequested = false;
            static private string loadRequest = string.Empty;
            static private double time = 0.0;
            static private string buildNumber = string.Empty;
            static private int restarts = 0;
            static private bool cheatMode = false;
            static private bool diags = false;
            static private string debugControl = string.Empty;
            static private string scriptNameFilter = string.Empty;

            public CForController ForController;
            public CForEventManager ForEventManager;
            public CForLog ForLog;

            public CGame()
            {
                ForController = new CForController();
                ForEventManager = new CForEventManager();
                ForLog = new CForLog();
            }

            /// <summary>
            /// Time is saved as float, like the vars, so it loses precision beyond float on a save
            /// and load round trip.
            /// </summary>
            static private void SaveToStorage()
            {
                OutputBuffer buffer = new OutputBuffer(saveKey);
                buffer.Write((float)time);
                Systems.Lever.Storage.Add(saveKey, buffer);
            }

            /// <summary>
            /// Storage without a "Game" buffer (a new game) starts the time at 0.
            /// </summary>
            static private void LoadFromStorage()
            {
                time = 0.0;
                OutputBuffer buffer = Systems.Lever.Storage.Find(saveKey);
                if (buffer == null)
                    return;
                buffer.InitIterator();
                time = buffer.GetNextFloat();
            }

            public bool IsCrashed()                                         { return crashed; }
            public void Exit()                                              { exitRequested = true; }
            public static void StartOver()                                  { newRequested = true; restarts++; }
            public static double Time()                                     { return time; }
            public static string BuildNumber()                              { return buildNumber; }
            public static int Restarts()                                    { return restarts; }

            public static bool CheatMode()                                  { return cheatMode; }
            public static void SetCheatMode(bool val)                       { cheatMode = val; }
            public static bool Diags()                                      { return diags; }
            public static void SetDiags(bool val)                           { diags = val; }
            public static string DebugControl()                             { return debugControl; }
            public static void SetDebugControl(string val)                  { debugControl = val; }

            /// <summary>
            /// The request is served on the next tick, which replaces Storage with the save and
            /// reloads every system from it.
            /// </summary>
            public void Load(string name)                                   { loadRequest = name; }
            public bool SaveExists(string name)                             { return Globals.CLOADSAVE.SaveFileExists(name); }
            public void DeleteSave(string name)                             { Globals.CLOADSAVE.DeleteSaveFile(name); }

            /// <summary>
            /// Scripts get OnSave first, so what they store reaches Storage before it is written;
            /// the inventory and the game time are then stored, and the whole Storage list goes
            /// out with a metadata buffer holding isContinue.
            /// </summary>
            public void Save(string name, bool isContinue)
            {
                Systems.Event.Manager.ForGame.Save(name);
                Systems.Lever.Inventory.ForGame.Save();
                SaveToStorage();

                OutputBuffer metadata = new OutputBuffer(metaKey);
                metadata.Write(isContinue);
                Globals.CLOADSAVE.SaveFile(name, metadata, CStorage.CForController.GetList());
                // What Storage holds is now on file.
                Systems.Lever.Storage.ForController.ClearNeedsSave();
            }

            /// <summary>
            /// Reads the isContinue flag that Save wrote into the save's metadata (LoadSave keeps it
            /// as buffer 0 of the "-meta" record). A missing save gives false.
            /// </summary>
            public static bool IsContinue(string name)
            {
                string data = ExternalInterface.LoadDataString(name + "-meta", "BufData0");
                if (data == null)
                    return false;
                OutputBuffer metadata = new OutputBuffer(metaKey);
                metadata.DeserializeFromString(data);
                metadata.InitIterator();
                return metadata.GetNextBool();
            }

            /// <summary>
            /// Indexes (0-based) into ExternalInterface.GetScriptFileNameList() of the names that
            /// contain the filter, compared upper-cased. An empty filter keeps every name.
            /// </summary>
            static private List<int> FilterScriptNames()
            {
                List<int> idxs = new List<int>();
                List<string> names = ExternalInterface.GetScriptFileNameList();
                string filter = scriptNameFilter.AcroToUpper();
                for (int i = 0; i < names.Count; i++)
                {
                    if (names[i].AcroToUpper().Contains(filter))
                        idxs.Add(i);
                }
                return idxs;
            }

            public static void SetScriptNameFilter(string filter)          { scriptNameFilter = filter; }
            public List<int> FilteredScriptNameIdxs()                       { return FilterScriptNames(); }

            /// <summary>
            /// Position (0-based) in the filtered list of the name equal to the filter, else of the
            /// first name starting with it, else 0.
            /// </summary>
            public static int ClosestFilteredMatch()
            {
                List<int> idxs = FilterScriptNames();
                List<string> names = ExternalInterface.GetScriptFileNameList();
                string filter = scriptNameFilter.AcroToUpper();
                int closest = -1;
                for (int i = 0; i < idxs.Count; i++)
                {
                    string name = names[idxs[i]].AcroToUpper();
                    if (name == filter)
                        return i;
                    if (closest == -1 && name.StartsWith(filter))
                        closest = i;
                }
                return closest == -1 ? 0 : closest;
            }

            public class CForController
            {
                public void ClearCrashed()                                  { crashed = false; }
                public bool IsExitRequested()                               { return exitRequested; }
                public void ClearExitRequest()                              { exitRequested = false; }
                public bool IsNewRequested()                                { return newRequested; }
                public void ClearNewRequest()                               { newRequested = false; }
                public bool IsLoadRequested()                               { return loadRequest != string.Empty; }
                public string LoadRequested()                               { return loadRequest; }
                public void ClearLoadRequest()                              { loadRequest = string.Empty; }

                /// <summary>
                /// Called after the requested save has replaced Storage.
                /// </summary>
                public void LoadTime()                                      { CGame.LoadFromStorage(); }

                /// <summary>
                /// Keeps the game time in Storage across a refresh teardown.
                /// </summary>
                public void StoreLatest()                                   { CGame.SaveToStorage(); }

                public void Clear()
                {
                    buildNumber = string.Empty;
                }

                /// <summary>
                /// Runs after the scene manager has loaded; the time comes from Storage, so a new
                /// game starts at 0 and a loaded or refreshed one goes on from its stored time.
                /// </summary>
                public void Load()
                {
                    Lua.BuildNumber build = new Lua.BuildNumber("BuildNumber_SC");
                    if (Systems.Lever.Log.LoadAndCheck("Game", "BuildNumber_SC") && build.loadedID != null)
                        buildNumber = build.loadedID;
                    CGame.LoadFromStorage();
                }
            }

            public class CForEventManager
            {
                public void UpdateTime(float elapsed)                       { time += elapsed; }
            }

            public class CForLog
            {
                /// <summary>
                /// Every logged error lands here; the controller tears down on its next tick.
                /// </summary>
                public void Crash()                                         { crashed = true; }
            }
        }
    }
}
