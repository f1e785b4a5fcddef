/*
 * Static registry of scene streams and the hubs they hang from. Start, Change and End act on
 * streams by normalised name, and rewrite the manager's save record when a saving stream is
 * affected. InternalMaintenance advances every stream and destroys unloaded ones. Any start
 * requested during the pass goes into delayedStarts and is replayed afterwards; a start for a name
 * whose stream is still unloading is deferred the same way. ForEventManager.Add must build the
 * hubs before any stream is created, since new streams create their node under them.
 */
using System;
using System.Collections.Generic;

namespace LORMETRO
{
	public partial class Lever
	{
		public partial class CScene
		{
			public partial class CManager
			{
				public CForController ForController;
				public CForEventManager ForEventManager;
				public CForStream ForStream;
				public CForInstance ForInstance;
				public CManager()
				{
					ForController = new CForController(this);
					ForEventManager = new CForEventManager(this);
					ForStream = new CForStream(this);
					ForInstance = new CForInstance(this);
				}

				/// <summary>
				/// Arguments of a Start call held back until it can run.
				/// </summary>
				private struct DelayedStart
				{
					public string name;
					public string scene;
					public bool isInVP;
					public bool isProtected;
					public bool save;
					public double z;
					public DelayedStart(string argName, string argScene, bool argIsInVP, bool argIsProtected, bool argSave, double argZ)
					{
						name = argName;
						scene = argScene;
						isInVP = argIsInVP;
						isProtected = argIsProtected;
						save = argSave;
						z = argZ;
					}
				}

				private static Event.CHub allHub = null;
				private static Event.CHub vpHub = null;
				private static Event.CHub uiHub = null;

				private static List<CStream> streams = new List<CStream>();
				/// <summary>
				/// Last env reported by the MAIN stream; CForInstance.NewEnv compares against it
				/// after normalisation.
				/// </summary>
				private static string currentEnv = string.Empty;
				private static string saveKey = "SceneManager";
				/// <summary>
				/// True while InternalMaintenance iterates streams, so InternalStart queues instead
				/// of adding to the list being enumerated.
				/// </summary>
				private static bool delayStarts = false;
				private static List<DelayedStart> delayedStarts = new List<DelayedStart>();
				/// <summary>
				/// Streams whose start sets APP.onlyShowInvNav and whose end clears it.
				/// </summary>
				private static string[] onlyShowInvNavStrings = new string[] {"VIEWABLEINV", "CELLPHONESTREAM"};

				#region private helper methods for public functions

				private static CStream GetStream(string name)
				{
					foreach (CStream stream in streams)
					{
						if (stream.Name() == name)
						{
							return stream;
						}
					}
					return null;
				}

				private static CStream GetActiveStream(string name)
				{
					CStream stream = GetStream(name);
					if (stream != null && stream.ForManager_IsActive())
					{
						return stream;
					}
					return null;
				}

				/// <summary>
				/// Manager record: stream count, then each stream's save key, read back in this
				/// order by CForController.Load.
				/// </summary>
				private void Save(List<string> streamSaveKeys)
				{
					OutputBuffer buffer = new OutputBuffer(saveKey);
					buffer.Write(streamSaveKeys.Count);
					foreach (string key in streamSaveKeys)
					{
						buffer.Write(key);
					}
					Systems.Lever.Storage.Add(saveKey, buffer);
				}

				/// <summary>
				/// Collects the keys of saving active streams plus saving delayed starts, which get
				/// their own records so a save taken before they run still restores them, and
				/// rewrites the manager record with them.
				/// </summary>
				private static void Save()
				{
					List<string> streamSaveKeys = new List<string>();
					foreach (CStream stream in streams)
					{
						if (stream.ForManager_IsActive() &&
							stream.ForManager_DoesSave())
						{
							streamSaveKeys.Add(stream.ForManager_SaveKey());
						}
					}

					foreach (DelayedStart delay in delayedStarts)
					{
						if (delay.save)
						{
							string strmSaveKey = CStream.ForManager_SaveDelayedStream(delay.name, delay.scene, delay.isInVP, delay.isProtected, delay.z);
							streamSaveKeys.Add(strmSaveKey);
						}
					}
					// The static method reaches the instance overload through the global manager.
					Systems.Lever.Scene.Manager.Save(streamSaveKeys);
				}

				private static void QueueDelayedStart(string name, string scene, bool isInVP, bool isProtected, bool save, double z)
				{
					// Have to ensure that no delayed starts with the same name exist
					foreach (DelayedStart delayed in delayedStarts)
					{
						if (delayed.name.AcroToUpper() == name.AcroToUpper())
						{
							return;
						}
					}

					// No delayed starts with the same name: check to make sure that a stream with the same name doesn't exist
					CStream strm = GetActiveStream(name.AcroToUpper());
					if (strm != null)
					{
						return;
					}

					// No streams either, contine
					delayedStarts.Add(new DelayedStart(name, scene, isInVP, isProtected, save, z));
				}

				private static void InternalStart(string name, string scene, bool isInVP, bool isProtected, bool save, double z, bool processNew)
				{
					string shortName = name.AcroToUpper();
					// The flag is set before any other check, so it stays set even if the start is
					// then queued or refused.
					for (int i = 0; i < onlyShowInvNavStrings.Length; i++)
					{
						if (onlyShowInvNavStrings[i] == shortName)
						{
							Globals.APP.onlyShowInvNav = true;
						}
					}

					if (delayStarts)
					{
						QueueDelayedStart(name, scene, isInVP, isProtected, save, z);
						return;
					}

					string sName = name.AcroToUpper();
					string sScene = scene.AcroToUpper();

					CStream strm = GetActiveStream(sName);
					if (strm != null)
					{
						Systems.Lever.Log.Info("SceneManager::Start", "Cannot start stream " + sName + " because it already exists");
						return;
					}

					// A stream of this name still exists but is unloading. The start waits in
					// delayedStarts until maintenance destroys that stream, and the save records
					// the pending start meanwhile.
					strm = GetStream(sName);
					if (strm != null)
					{
						DelayedStart delayedStart = new DelayedStart(name, scene, isInVP, isProtected, save, z);
						delayedStarts.Add(delayedStart);
						if (save)
						{
							Save();
						}
						return;
					}

					strm = CStream.ForManager_Load(sName, sScene, isInVP, isProtected, save, z);
					streams.Add(strm);
					// The new stream is maintained at once, so its scene is created and loaded
					// within this call rather than at the next pass.
					strm.ForManager_Maintenance(processNew);
					if (save)
					{
						Save();
					}
				}

				private void EnactDelayedStarts(bool processNew)
				{
					ErrHand.ASSERT(delayStarts == false);

					// Only the starts queued so far are replayed; those that queue again wait for
					// the next maintenance.
					for (int count = delayedStarts.Count; count > 0; count--)
					{
						// Taking from the front keeps the order in which starts were requested.
						DelayedStart delayed = delayedStarts[0];
						delayedStarts.RemoveAt(0);
						InternalStart(delayed.name, delayed.scene, delayed.isInVP, delayed.isProtected, delayed.save, delayed.z, processNew);
					}
				}

				private void InternalMaintenance(bool processNew)
				{
					delayStarts = true;

					foreach (CStream strm in streams)
					{
						strm.ForManager_Maintenance(processNew);
					}

					bool done;
					do
					{
						done = true;

						// Destroys one unloaded stream per scan and restarts the scan, because
						// removing from the list ends the foreach; the loop stops after a scan
						// with no removal.
						foreach (CStream strm in streams)
						{
							if (strm.ForManager_IsUnloaded())
							{
								strm.ManualDestructor();
								done = false;
								streams.Remove(strm);
								break;
							}
						}
					} while (done == false);

					// Cleared before the replay so replayed starts run instead of queueing again.
					delayStarts = false;
					EnactDelayedStarts(processNew);
				}

				public static void LuaGC()
				{
					// Calls LuaGC on the scene instance of each active stream; names come from
					// GetStreams, so each lookup should find an active stream.
					List<string> allStrms = GetStreams();
					foreach (string streamName in allStrms)
					{
						string name = streamName.AcroToUpper();
						CStream strm = GetActiveStream(name);
						ErrHand.ASSERT(strm != null);
						CInstance instance = strm.Instance();
						if (instance != null)
						{
							instance.LuaGC();
						}
					}
				}

				private static bool InternalChange(string streamName, string sceneName, int frame, bool force)
				{
					string sName = streamName.AcroToUpper();
					string sScene = sceneName.AcroToUpper();

					CStream strm = GetActiveStream(sName);
					if (strm == null)
					{
						Systems.Lever.Log.Info("SceneManager::Change", "Cannot change stream " + sName + " to scene " + sScene + " because the stream is not active");
						return false;
					}

					bool changed = strm.ForManager_Change(sScene, frame, force);
					if (changed)
					{
						// Only saving streams trigger UnityGame.Cleanup and a fresh manager
						// record.
						if (strm.ForManager_DoesSave())
						{
							UnityGame.Cleanup();
							Save();
						}
					}
					return changed;
				}
				#endregion

				#region Public functions under the manager
				public static string Env()
				{
					return currentEnv;
				}

				/// <summary>
				/// Passes processNew false, so the new stream's hub does not distribute a run
				/// during this call.
				/// </summary>
				public static void Start(string name, string scene, bool isInVP, bool isProtected, bool save, double z)
				{
					InternalStart(name, scene, isInVP, isProtected, save, z, false);
				}

				/// <summary>
				/// Not forced, so the change is refused while the stream already has a change
				/// pending.
				/// </summary>
				public static bool Change(string streamName, string sceneName, int frame)
				{
					return InternalChange(streamName, sceneName, frame, false);
				}

				public static void End(string name)
				{
					string shortName = name.AcroToUpper();
					for (int i = 0; i < onlyShowInvNavStrings.Length; i++)
					{
						if (onlyShowInvNavStrings[i] == shortName)
						{
							Globals.APP.onlyShowInvNav = false;
						}
					}

					string sName = name.AcroToUpper();

					CStream strm = GetActiveStream(sName);
					if (strm == null || strm.ForManager_IsProtected())
					{
						Systems.Lever.Log.Info("SceneManager::End", "Cannot end stream " + name);
						return;
					}

					// Protected streams never reach this point. The stream stays in the list as
					// Unloading until the next maintenance destroys it.
					strm.ForManager_Unload();
					if (strm.ForManager_DoesSave())
					{
						Save();
					}
				}

				/// <summary>
				/// Lists active streams only; unloading ones are skipped.
				/// </summary>
				public static List<string> GetStreams()
				{
					List<string> strms = new List<string>();
					foreach (CStream strm in streams)
					{
						if (strm.ForManager_IsActive())
						{
							strms.Add(strm.Name());
						}
					}
					return strms;
				}

				public static CStream StreamGet(string name)
				{
					string sName = name.AcroToUpper();
					return GetActiveStream(sName);
				}
				#endregion
			}
		}
	}
}
