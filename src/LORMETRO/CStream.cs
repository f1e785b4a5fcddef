/*
 * Manages one scene stream: a hub node under the manager's VP or UI hub, at most one scene
 * instance, and a small state machine. Change and ForManager_Unload only record the request and
 * the state. Maintenance does the actual swap: it unloads the old instance, creates and loads the
 * next one, settles the state and saves. Saving streams mirror themselves to a storage record
 * under stream<name>, which ForManager_Load(saveKey) reads back; Receive handles enable, pause and
 * lock messages.
 */
using KeraLua;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace LORMETRO
{
	public partial class Lever
	{
		public partial class CScene
		{
			public partial class CStream
			{
				/// <summary>
				/// Loading and Changing wait for Maintenance to build the next scene, Unloading
				/// waits for it to drop the scene, and the manager destroys Unloaded streams.
				/// </summary>
				private enum StreamState
				{
					Loading,
					Loaded,
					Changing,
					Unloading,
					Unloaded
				}

				/// <summary>
				/// Caps how many scene changes one Maintenance call chains when a scene requests
				/// another change or an end during the same pass.
				/// </summary>
				private int MaxMaintenanceRecursion = 10;
				private string name;
				private string saveKey;
				private FrequencyTimer timer;
				private bool isInVP;
				private bool isProtected;
				private bool save;
				private StreamState state;
				/// <summary>
				/// Scene and frame to load on the next maintenance; reset once the state settles.
				/// </summary>
				private string nextScene;
				private int nextFrame;
				private Event.CHub hub;
				private CInstance scene;
				public CStream()
				{
					isInVP = true;
					isProtected = false;

					state = StreamState.Loading;
					nextFrame = 0;

					timer = new FrequencyTimer(15, FrequencyTimer.INF_MAX_FRAME);

					hub = null;
					scene = null;
				}

				public static string MainName = "MAIN";
				public static string EnvName = "ENV";
				/// <summary>
				/// Hashes of the normalised action names matched in Receive.
				/// </summary>
				private static int ENABLEHash = "ENABLE".GetHashCode();
				private static int DISABLEHash = "DISABLE".GetHashCode();
				private static int PLAYHash = "PLAY".GetHashCode();
				private static int PAUSEHash = "PAUSE".GetHashCode();
				private static int ISPAUSEDHash = "ISPAUSED".GetHashCode();
				private static int LOCKHash = "LOCK".GetHashCode();
				private static int UNLOCKHash = "UNLOCK".GetHashCode();


				///////////////////////////////////////////////////////////////////
				////// Public functions
				public string Name()
				{
					return name;
				}

				public double Z()
				{
					return hub.MouseZ();
				}

				public bool InVP()
				{
					return isInVP;
				}

				public NancyTRS Transform()
				{
					return hub.LocalTransform();
				}

				public void SetTransform(NancyTRS m)
				{
					hub.SetTransform(m);
				}

				public CInstance Instance()
				{
					return scene;
				}

				///////////////////////////////////////////////////////////////////
				////// CForManager functions
				public string ForManager_SaveKey()
				{
					return saveKey;
				}

				public bool ForManager_IsActive()
				{
					// Loading, Loaded and Changing all count as active.
					return state != StreamState.Unloading && state != StreamState.Unloaded;
				}

				public bool ForManager_IsUnloaded()
				{
					return state == StreamState.Unloaded;
				}

				public bool ForManager_IsProtected()
				{
					return isProtected;
				}

				public bool ForManager_DoesSave()
				{
					return save;
				}

				public bool ForManager_Change(string sceneName, int frame, bool force)
				{
					return Change(sceneName, frame, force);
				}

				public void ManualDestructor()
				{
					if (scene != null)
					{
						scene.ForStream_Unload();
					}

					hub.ManualDestructor();
				}

				public void ForManager_Maintenance(bool processNew)
				{
					Maintenance(processNew, 0);
				}


				public static CStream ForManager_Load(string name, string scene, bool isInVP, bool isProtected, bool save, double z)
				{
					// The manager passes normalised names; the name also becomes the hub node name
					// and its alias.
					ErrHand.ASSERT(name == name.AcroToUpper());

					CStream newStrm = new CStream();

					newStrm.name = name;
					newStrm.isInVP = isInVP;
					newStrm.isProtected = isProtected;
					newStrm.save = save;
					newStrm.nextScene = scene;
					newStrm.nextFrame = 0;
					newStrm.InitAfterConstruction(z);

					return newStrm;
				}

				/// <summary>
				/// Restores a stream from its record; the field order must match Save and the
				/// record writers below. A stream restored this way always saves, and its scene
				/// starts as pending.
				/// </summary>
				public static CStream ForManager_Load(string saveKey)
				{
					OutputBuffer buffer = Systems.Lever.Storage.Find(saveKey);
					if (buffer == null)
					{
						ErrHand.Fatal("Stream::ForManager_Load", "There is no save data at " + saveKey);
					}

					CStream newStrm = new CStream();
					buffer.InitIterator();
					// z is stored as a float and widened here.
					double z = buffer.GetNextFloat();
					newStrm.name = buffer.GetNextString();
					newStrm.isInVP = buffer.GetNextBool();
					newStrm.isProtected = buffer.GetNextBool();
					newStrm.nextScene = buffer.GetNextString();
					newStrm.nextFrame = buffer.GetNextInt();
					newStrm.save = true;
					newStrm.InitAfterConstruction(z);

					return newStrm;
				}

				private void InitAfterConstruction(double z)
				{
					saveKey = SaveKeyFromName(name);

					// Needs the manager's hubs to exist. The stream's run and message callbacks
					// are bound to its node, and the alias lets messages address it by name.
					Event.CHub managerHub = Systems.Lever.Manager.ForStream.Hub(isInVP);
					hub = managerHub.CreateNode(name, z);
					ErrHand.ASSERT(hub.LocalName() == name);
					hub.SetRun(Run);
					hub.SetReceive(Receive);

					bool added = hub.RegisterAlias(name);
					ErrHand.ASSERT(added);
				}

				private static string SaveKeyFromName(string name)
				{
					return "stream<" + name + ">";
				}

				/// <summary>
				/// Writes the four records a new game starts from. MANAGER and CHEAT are
				/// non-viewport streams at z 10, MAIN is a viewport stream at z 0 on scene S0, and
				/// UI is a non-viewport stream at z 0. All four are protected and start at frame 0,
				/// and their keys are appended for the manager record.
				/// </summary>
				public static void ForManager_SaveStartingStreams(List<string> saveKeys)
				{
					OutputBuffer buffer = null;

					string name = "MANAGER";
					string key = SaveKeyFromName(name);
					saveKeys.Add(key);
					buffer = new OutputBuffer(key);
					buffer.Write((float)10);
					buffer.Write(name);
					buffer.Write(false);
					buffer.Write(true);
					buffer.Write("MANAGER_MAIN_SC");
					buffer.Write(0);
					Systems.Lever.Storage.Add(key, buffer);

					name = "CHEAT";
					key = SaveKeyFromName(name);
					saveKeys.Add(key);
					buffer = new OutputBuffer(key);
					buffer.Write((float)10);
					buffer.Write(name);
					buffer.Write(false);
					buffer.Write(true);
					buffer.Write("CHEAT_MAIN_SC");
					buffer.Write(0);
					Systems.Lever.Storage.Add(key, buffer);

					name = MainName;
					key = SaveKeyFromName(name);
					saveKeys.Add(key);
					buffer = new OutputBuffer(key);
					buffer.Write((float)0);
					buffer.Write(name);
					buffer.Write(true);
					buffer.Write(true);
					buffer.Write("S0");
					buffer.Write(0);
					Systems.Lever.Storage.Add(key, buffer);

					name = "UI";
					key = SaveKeyFromName(name);
					saveKeys.Add(key);
					buffer = new OutputBuffer(key);
					buffer.Write((float)0);
					buffer.Write(name);
					buffer.Write(false);
					buffer.Write(true);
					buffer.Write("UI_MAIN_SC");
					buffer.Write(0);
					Systems.Lever.Storage.Add(key, buffer);
				}

				/// <summary>
				/// Uses the same layout for a start still waiting in the queue, so a load restores
				/// it as a regular saving stream at frame 0.
				/// </summary>
				public static string ForManager_SaveDelayedStream(string name, string scene, bool isInVP, bool isProtected, double z)
                {
					OutputBuffer buffer = null;
					string key = SaveKeyFromName(name);
					buffer = new OutputBuffer(key);
					buffer.Write((float)z);
					buffer.Write(name);
					buffer.Write(isInVP);
					buffer.Write(isProtected);
					buffer.Write(scene);
					buffer.Write(0);
					Systems.Lever.Storage.Add(key, buffer);

				return key;
				}

				private void Save()
				{
					if (save == false)
					{
						return;
					}

					// Ended streams overwrite their record with null, and the manager record no
					// longer lists them either.
					if (state == StreamState.Unloading || state == StreamState.Unloaded)
					{
						Systems.Lever.Storage.Add(saveKey, null);
						return;
					}

					OutputBuffer buffer = new OutputBuffer(saveKey);
					buffer.Write((float)hub.MouseZ());
					buffer.Write(name);
					buffer.Write(isInVP);
					buffer.Write(isProtected);

					// While a scene is pending, the pending scene and frame are stored, so a
					// reload lands where the change was heading.
					if (state == StreamState.Changing || state == StreamState.Loading)
					{
						buffer.Write(nextScene);
						buffer.Write(nextFrame);
					}
					else
					{
						buffer.Write(scene.Name());
						buffer.Write(scene.Frame());
					}
					Systems.Lever.Storage.Add(saveKey, buffer);
				}

				private void Maintenance(bool processNew, int recursionDepth)
				{
					// A Loaded stream whose timer reports elapsed time has nothing pending and
					// returns. A Loaded stream with no elapsed time falls through unchanged, so
					// its hub still runs when processNew is set.
					bool elapsed = timer.GetElapsedTime() > 0;
					if (((state == StreamState.Loaded) && elapsed) ||
						(state == StreamState.Unloaded))
					{
						// nothing to do
						return;
					}

					StreamState prevState = state;
					// It can happen that manual changing messages within the Maintenance() loop. A
					// stream ended while still Loading has no scene yet.
					if ((state == StreamState.Changing || state == StreamState.Unloading) && scene != null)
					{
						scene.ForStream_Unload();
						scene = null;
					}

					if (state == StreamState.Changing || state == StreamState.Loading)
					{
						scene = CInstance.ForStream_Create(this, hub, nextScene, nextFrame);
						scene.ForStream_Load();
					}

					if (state == StreamState.Changing || state == StreamState.Loading)
					{
						state = StreamState.Loaded;
					}
					else if (state == StreamState.Unloading)
					{
						state = StreamState.Unloaded;
					}
					else if (state != StreamState.Loaded)
					{
						ErrHand.Fatal("Stream::Maintenance", "Unexpected state " + state);
					}

					// A completed transition clears the pending target and saves. The save stores
					// the loaded scene's name and frame, or null after an unload.
					if (prevState != state)
					{
						nextScene = string.Empty;
						nextFrame = 0;
						Save();
					}

					if (processNew)
					{
						hub.DistributeRun();
					}

					// A scene run by DistributeRun above may already have requested a change or an
					// end. It is handled at once, up to MaxMaintenanceRecursion nested calls; past
					// that an error is logged and the request waits for a later pass.
					if (state == StreamState.Changing || state == StreamState.Unloading)
					{
						if (recursionDepth >= MaxMaintenanceRecursion)
						{
							Systems.Lever.Log.Error("Stream::Maintenance", "Too many housekeeping scenes in a row. Infinite scene change loop suspected");
							return;
						}

						Systems.Lever.Log.Info("Stream::Maintenance", "Stream performing immediate change from housekeeping scene " + scene.Name() + " to " + nextScene);
						Maintenance(processNew, recursionDepth + 1);
					}
				}

				private void Receive(string sender, string action, LuaState msgState)
				{
					// Actions are matched by the hash of the normalised text; unknown actions are
					// ignored.
					int actionHash = action.AcroToUpper().GetHashCode();
					if (actionHash == ENABLEHash)
					{
						Systems.Lever.Log.Info("Stream::Receive", sender + " asked stream " + name + " to enable");
						hub.SetEnabled(true);
					}
					else if (actionHash == DISABLEHash)
					{
						Systems.Lever.Log.Info("Stream::Receive", sender + " asked stream " + name + " to disable");
						hub.SetEnabled(false);
					}
					else if (actionHash == PLAYHash)
					{
						Systems.Lever.Log.Info("Stream::Receive", sender + " asked stream " + name + " to play");
						hub.SetPaused(false);
					}
					else if (actionHash == PAUSEHash)
					{
						Systems.Lever.Log.Info("Stream::Receive", sender + " asked stream " + name + "to pause");
						hub.SetPaused(true);
					}

					else if (actionHash == LOCKHash)
					{
						// Lock pauses and disables together; unlock reverses both.
						Systems.Lever.Log.Info("Stream::Receive", sender + " asked stream " + name + "to lock");
						hub.SetPaused(true);
						hub.SetEnabled(false);
					}
					else if (actionHash == UNLOCKHash)
					{
						Systems.Lever.Log.Info("Stream::Receive", sender + "asked stream " + name + "to unlock");
						hub.SetPaused(false);
						hub.SetEnabled(true);
					}
					else if (actionHash == ISPAUSEDHash)
					{
						// ISPAUSED answers by pushing a boolean onto the message's Lua stack.
						KeraLua.Lua.LuaPushBoolean(msgState, hub.LocalPaused() ? 1 : 0);
					}
				}

				private void Run()
				{
					// Ticks the timer with the event clock before the run is distributed through
					// the hub.
					double now = LORMETRO.Event.CManager.ElapsedTime();
					timer.Update(now);
					hub.DistributeRun();
				}

				private bool Change(string sceneName, int frame, bool force)
				{
					if (state == StreamState.Unloading || state == StreamState.Unloaded)
					{
						Systems.Lever.Log.Info("Stream::Change", "Cannot change stream '" + name + "' to scene '" + sceneName + "' because it's ended");
						return false;
					}

					// A forced change may replace a pending one; changes during Loading are
					// refused.
					if (state == StreamState.Changing)
					{
						if (force == false)
						{
							Systems.Lever.Log.Info("Stream::Change", "Cannot change stream '" + name + "' to scene '" + sceneName + "' because it's already changing to '" + nextScene + "'");
							return false;
						}
					}
					else if (state == StreamState.Loading)
					{
						Systems.Lever.Log.Info("Stream::Change", "Cannot change stream '" + name + "' because it's initializing");
						ErrHand.ASSERT(false);
						return false;
					}

					// The target must be loadable in Lua before the request is recorded.
					if (Lua.State.IsLoadable(sceneName) == false)
					{
						Systems.Lever.Log.Warn("Stream::Change", "Cannot change stream '" + name + "' to scene '" + sceneName + "' because that scene does not exist");
						return false;
					}

					state = StreamState.Changing;
					nextScene = sceneName;
					nextFrame = frame;
					Save();
					return true;
				}

				public void ForManager_Unload()
				{
					if (state == StreamState.Unloaded)
					{
						return;
					}
					state = StreamState.Unloading;
					nextScene = string.Empty;
					Save();
				}

				/// <summary>
				/// Saving on every frame change keeps the stored frame current for a Loaded stream.
				/// </summary>
				public void ForInstance_FrameChanged()
				{
					Save();
				}
			}
		}
	}
}
