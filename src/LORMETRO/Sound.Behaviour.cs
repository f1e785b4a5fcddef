/*
 * Plays one sound, picked from a list, on a numbered host sound channel and exposes its settings
 * to Lua scripts as an AR object. LoadFromLua reads the AR table and picks a random sound, and
 * RunOnce starts playback. The Run callback registered with the hub then polls each tick: it
 * pauses or resumes the channel and ends the AR through Done once the channel stops or is
 * preempted. Reset and the Lua methods pick a new sound and, for an active reset, set restarted so
 * that Run replays it. All Sound instances share the static channelOwners map, through which a
 * newly playing AR marks the previous AR on that channel as preempted.
 */
using System;
using System.Collections.Generic;
using KeraLua;

namespace LORMETRO
{
	public partial class Lever
	{
		public partial class CAR
		{
			public partial class Sound : CAR.Base
			{
				/// <summary>
				/// Upper-cased sound names, filled by LoadFromLua and by assigning 'sounds'. Each
				/// reset picks playingSound from this list at random, so the list must not be empty
				/// when Reset runs.
				/// </summary>
				protected List<string> sounds = new List<string>();

				/// <summary>
				/// Hashes of the Lua keys and message names, computed once per instance. OnIndex,
				/// OnNewIndex and Receive match incoming strings by comparing their GetHashCode
				/// with these values.
				/// </summary>
				protected int channelHash = "channel".GetHashCode();
				protected int channelTypeHash = "channelType".GetHashCode();
				protected int volumeHash = "volume".GetHashCode();
				protected int loopHash = "loop".GetHashCode();
				protected int useCCHash = "useCC".GetHashCode();
				protected int endTimeHash = "endTime".GetHashCode();
				protected int preemptedHash = "preempted".GetHashCode();
				protected int durationHash = "duration".GetHashCode();
				protected int soundsHash = "sounds".GetHashCode();
				protected int doneHash = "done".GetHashCode();
				protected int StopIfPlayingHash = "StopIfPlaying".GetHashCode();
				protected int ResetHash = "Reset".GetHashCode();
				protected int ResetInactiveHash = "ResetInactive".GetHashCode();
				protected int RestartHash = "Restart".GetHashCode();
				protected int DiagnosticsHash = "Diagnostics".GetHashCode();
				protected int GetStateHash = "GetState".GetHashCode();

				public Sound(LuaState state,
				             string arName,
				             CScene.CInstance scene,
				             Event.CHub parentHub)
					: base("ND.SoundAR", state, arName, scene, parentHub)
				{
					// Defaults used before LoadFromLua: channel 11 with the ambience type, full
					// volume, a single play and captions on. SetDuration replaces the timer's rate
					// once a sound is chosen.
					channel = 11;
					channelType = (int)SoundChannel.TYPE.Ambience;
					volume = 1.0;
					loop = false;
					useCC = true;
					startTime = 0.0;
					timer = new FrequencyTimer(15.0, 0);
					preempted = false;
					ccID = (-1);
					isDone = false;
					// From here on, the hub calls Run each tick and calls Receive for messages
					// sent to this AR.
					hub.SetRun(Run);
					hub.SetReceive(Receive);
				}

				/// <summary>
				/// Maps a channel number to the type used when channelType is DefaultSound: 0–2 are
				/// music, 3–25 ambience and 26–29 sfx. Any other number, including a negative one,
				/// gets the default sound type. For example, channel 27 plays as sfx and channel 11
				/// as ambience.
				/// </summary>
				private int GetDefaultType(int channel)
				{
					if (26 <= channel && channel < 30)
					{
						return (int)SoundChannel.TYPE.Sfx;
					}
					else if (3 <= channel && channel < 26)
					{
						return (int)SoundChannel.TYPE.Ambience;
					}
					else if (0 <= channel && channel < 3)
					{
						return (int)SoundChannel.TYPE.Music;
					}
					else
					{
						return (int)SoundChannel.TYPE.DefaultSound;
					}
				}

				/// <summary>
				/// Tears down in the same order as Done: Diagnostics deregistration, then captions,
				/// then channel ownership, all before the base destructor runs.
				/// </summary>
				public override void ManualDestructor()
				{
					if (hub != null)
					{
						hub.TrySendAsAlias(hub.UniqueAlias(),
						                   "Diagnostics",
						                   "DeregisterSound");
					}
					ClearCC();
					ReleaseChannel();
					base.ManualDestructor();
				}

				/// <summary>
				/// Reads the AR table, which is expected at stack index -1. Each GetField here is
				/// paired with a pop, so the table is back at -1 for the next read.
				/// </summary>
				public override void LoadFromLua()
				{
					// These names are read-only fields or methods in OnNewIndex, and they are
					// added to cantLoadFields before BaseLoad runs.
					cantLoadFields.Add("StopIfPlaying");
					cantLoadFields.Add("Reset");
					cantLoadFields.Add("ResetInactive");
					cantLoadFields.Add("Restart");
					cantLoadFields.Add("duration");
					cantLoadFields.Add("endTime");
					cantLoadFields.Add("done");

					BaseLoad();

					// Get channel field, which CANT be nil
					KeraLua.Lua.LuaGetField(luaState, -1, "channel");
					channel = SoundChannel.PullAndConvert(luaState, -1);
					KeraLua.Lua.LuaPop(luaState, 1);

					Lua.Table.GetDouble(luaState, "volume", ref volume, -1);
					Lua.Table.GetBool(luaState, "useCC", ref useCC, -1);
					Lua.Table.GetBool(luaState, "loop", ref loop, -1);

					// Channel type is sfx if nil
					KeraLua.Lua.LuaGetField(luaState, -1, "channelType");
					// A missing channelType loads as sfx here. Assigning nil later through
					// OnNewIndex gives DefaultSound instead, and GetDefaultType then picks the
					// real type from the channel.
					if (KeraLua.Lua.LuaIsNoneOrNil(luaState, -1))
					{
						channelType = (int)SoundChannel.TYPE.Sfx;
					}
					else
					{
						string channelTypeStr = Lua.Param.GetString(luaState, -1);
						channelType = SoundChannel.TypeToInt(channelTypeStr);
					}
					KeraLua.Lua.LuaPop(luaState, 1);

					KeraLua.Lua.LuaGetField(luaState, -1, "sounds");
					if (KeraLua.Lua.LuaIsTable(luaState, -1))
					{
						// Each value of the table is taken as a sound name; a non-string value
						// reaches Param.GetString as it stands. The iterator pops "sounds" at the end.
						Lua.Table.Iter it = new Lua.Table.Iter(luaState, -1, true);
						for (; !it.IsDone(); it.Iterate())
						{
							sounds.Add(Lua.Param.GetString(luaState, -1).AcroToUpper());
						}
					}
					else
					{
						// A non-table value is read as a single sound name and popped here,
						// because only the iterator in the other branch pops the value itself.
						sounds.Add(Lua.Param.GetString(luaState, -1).AcroToUpper());
						KeraLua.Lua.LuaPop(luaState, 1);
					}

					// An empty 'sounds' table raises a Lua error before the modulo below, which
					// would otherwise divide by zero.
					if (sounds.Count == 0)
					{
						KeraLua.Lua.LuaLError(luaState, "'sounds' table must have one or more fields in its table");
					}

					// Picks one sound at random. For example, with three names and a random value
					// of 7, 7 % 3 = 1 selects the second name. SetDuration then sizes the timer to
					// that sound.
					playingSound = sounds[NancyRand.GetRandomInt() % sounds.Count];
					SetDuration();
				}

				/// <summary>
				/// Handles Lua reads of AR fields. Plain values are pushed directly, and the four
				/// methods are returned as static callbacks. Any key not handled here returns
				/// false.
				/// </summary>
				public override bool OnIndex(string key)
				{
					int hash = key.GetHashCode();
					if (hash == channelHash)
					{
						SoundChannel.Push(luaState, channel);
					}
					else if (hash == channelTypeHash)
					{
						Lua.Return.String(luaState,
						                  SoundChannel.TypeToStr(channelType));
					}
					else if (hash == volumeHash)
					{
						Lua.Return.Double(luaState, volume);
					}
					else if (hash == loopHash)
					{
						Lua.Return.Bool(luaState, loop);
					}
					else if (hash == useCCHash)
					{
						Lua.Return.Bool(luaState, useCC);
					}
					else if (hash == endTimeHash)
					{
						// A looping sound reports 1e8 as its end time. Otherwise the end time is
						// the start time plus the timer's duration; for example, a start at 12.0
						// with a 3.5 s sound gives 15.5.
						Lua.Return.Double(luaState,
						                  loop ? 1e8 : timer.GetDuration() + startTime);
					}
					else if (hash == preemptedHash)
					{
						Lua.Return.Bool(luaState, preempted);
					}
					else if (hash == durationHash)
					{
						Lua.Return.Double(luaState, timer.GetDuration());
					}
					else if (hash == doneHash)
					{
						Lua.Return.Bool(luaState, isDone);
					}
					else if (hash == StopIfPlayingHash)
					{
						Lua.Return.Function(luaState, LuaStopIfPlaying);
					}
					else if (hash == ResetHash)
					{
						Lua.Return.Function(luaState, LuaReset);
					}
					else if (hash == ResetInactiveHash)
					{
						Lua.Return.Function(luaState, LuaResetInactive);
					}
					else if (hash == RestartHash)
					{
						Lua.Return.Function(luaState, LuaRestart);
					}
					else if (hash == soundsHash)
					{
						// Mirrors the load format: a single sound comes back as a string, and
						// several come back as a 1-based array table built entry by entry.
						if (sounds.Count == 1)
						{
							KeraLua.Lua.LuaPushString(luaState, sounds[0]);
						}
						else
						{
							KeraLua.Lua.LuaNewTable(luaState);
							for (int i = 0; i < sounds.Count; ++i)
							{
								KeraLua.Lua.LuaPushInteger(luaState, i + 1);
								KeraLua.Lua.LuaPushString(luaState, sounds[i]);
								KeraLua.Lua.LuaSetTable(luaState, -3);
							}
						}
					}
					else
					{
						return false;
					}
					return true;
				}

				/// <summary>
				/// Handles Lua writes to AR fields. Writing a computed field or a method raises a
				/// Lua error. Volume, useCC, loop, channel, channelType and sounds are stored, and
				/// any other key returns false.
				/// </summary>
				public override bool OnNewIndex(string key)
				{
					int hash = key.GetHashCode();
					if (hash == volumeHash)
					{
						// A new volume reaches the host channel at once only while this AR owns
						// the channel. Otherwise it applies from the next Play call.
						volume = KeraLua.Lua.LuaLCheckNumber(luaState, -1);
						if (OwnsChannel())
						{
							Globals.SOUND.SetVolume(channel, volume, volume);
						}
					}
					else if (hash == useCCHash)
					{
						useCC = Lua.Param.GetBool(luaState, -1);
					}
					else if (hash == loopHash)
					{
						loop = Lua.Param.GetBool(luaState, -1);
					}
					else if (hash == endTimeHash)
					{
						KeraLua.Lua.LuaLError(luaState,
						                      "Field 'endTime' of sound AR is not settable");
					}
					else if (hash == preemptedHash)
					{
						KeraLua.Lua.LuaLError(luaState,
						                      "Field 'preempted' of sound AR is not settable");
					}
					else if (hash == durationHash)
					{
						KeraLua.Lua.LuaLError(luaState,
						                      "Field 'duration' of sound AR is not settable");
					}
					else if (hash == doneHash)
					{
						KeraLua.Lua.LuaLError(luaState,
						                      "Field 'done' of sound AR is not settable");
					}
					else if (hash == StopIfPlayingHash)
					{
						KeraLua.Lua.LuaLError(luaState,
						                      "Field 'StopIfPlaying' of sound AR is not settable");
					}
					else if (hash == ResetHash)
					{
						KeraLua.Lua.LuaLError(luaState,
						                      "Field 'Reset' of sound AR is not settable");
					}
					else if (hash == ResetInactiveHash)
					{
						KeraLua.Lua.LuaLError(luaState,
						                      "Field 'ResetInactive' of sound AR is not settable");
					}
					else if (hash == RestartHash)
					{
						KeraLua.Lua.LuaLError(luaState,
						                      "Field 'Restart' of sound AR is not settable");
					}
					else if (hash == channelHash)
					{
						// Ownership is released on the old channel before the field changes,
						// because ReleaseChannel looks up the current channel number.
						ReleaseChannel();
						channel = SoundChannel.PullAndConvert(luaState, -1);
					}
					else if (hash == channelTypeHash)
					{
						if (KeraLua.Lua.LuaIsNoneOrNil(luaState, -1))
						{
							channelType = (int)SoundChannel.TYPE.DefaultSound;
						}
						else
						{
							string channelTypeStr = Lua.Param.GetString(luaState, -1);
							channelType = SoundChannel.TypeToInt(channelTypeStr);
						}
					}
					else if (hash == soundsHash)
					{
						// Replaces the list but not playingSound, so the new names are used from
						// the next Reset. Unlike the iterator in LoadFromLua, this one is created
						// without the pop flag.
						sounds.Clear();
						if (KeraLua.Lua.LuaIsTable(luaState, -1))
						{
							Lua.Table.Iter it = new Lua.Table.Iter(luaState, -1, false);
							for (; !it.IsDone(); it.Iterate())
							{
								sounds.Add(Lua.Param.GetString(luaState, -1).AcroToUpper());
							}
						}
						else
						{
							sounds.Add(Lua.Param.GetString(luaState, -1).AcroToUpper());
						}

						if (sounds.Count == 0)
						{
							KeraLua.Lua.LuaLError(luaState, "'sounds' must have one or more fields in its table");
						}
					}
					else
					{
						return false;
					}
					return true;
				}

				/// <summary>
				/// Starts playback when the AR begins, unless a reset has already set restarted, in
				/// which case Run plays the sound instead. Volume becomes a percentage (0.75 → 75),
				/// and a looping sound asks the host for infinite loops.
				/// </summary>
				public override void RunOnce()
				{
					startTime = parent.Time();
					int loopAmount = (loop ? CSound.LOOP_INFINITE : 1);
					short percentVolume = (short)(volume * 100);
					int type = (channelType == (int)SoundChannel.TYPE.DefaultSound ? GetDefaultType(channel) : channelType);
					if (!restarted)
					{
						// On success, this AR claims the channel, sets captions and registers with
						// Diagnostics. Play also updates preempted through its ref argument.
						if (Globals.SOUND.Play(playingSound, channel, type, loopAmount,
											   percentVolume, true, ref preempted))
						{
							TakeChannel();
							SetCC();
							hub.TrySendAsAlias(hub.UniqueAlias(),
							                   "Diagnostics",
							                   "RegisterSound");
						}
						else
						{
							// When Play fails, the timer is fed one second more than the sound's
							// duration.
							timer.Update(timer.GetDuration() + 1.0);
						}
					}
				}

				// AR internals

				protected void Run()
				{
					// Per-tick update. Once Done has run, nothing more happens until a reset
					// clears isDone.
					if (isDone)
					{
						return;
					}

					BaseRun();

					// Only the owning AR drives the channel. While the hub is paused the channel
					// is paused; otherwise the timer advances by the frame's elapsed time and the
					// channel is resumed.
					if (OwnsChannel())
					{
						if (hub.Paused())
						{
							Globals.SOUND.PauseChannel(channel);
						}
						else
						{
							timer.Update(Event.CManager.ElapsedTime());
							Globals.SOUND.ResumeChannel(channel);
						}
					}

					// "Reset" cue
					if (restarted)
					{
						// Replays the sound after an active Reset. restarted stays set until Play
						// succeeds, so the play is retried on every tick until then.
						int loopAmount = (loop ? CSound.LOOP_INFINITE : 1);
						short percentVolume = (short)(volume * 100);
						int type = (channelType == (int)SoundChannel.TYPE.DefaultSound ? GetDefaultType(channel) : channelType);
						if (Globals.SOUND.Play(playingSound, channel, type, loopAmount,
											   percentVolume, true, ref preempted))
						{
							TakeChannel();
							SetCC();
							hub.TrySendAsAlias(hub.UniqueAlias(),
							                   "Diagnostics",
							                   "RegisterSound");
							restarted = false;
						}
					}

					// && binds tighter than ||, so the AR finishes when it is preempted, or when
					// the channel is silent while the hub is not paused. A pause alone never ends
					// it.
					if (!Globals.SOUND.IsPlaying(channel) && !hub.Paused() || preempted)
					{
						Done();
					}
				}

				/// <summary>
				/// Answers the Diagnostics GetState query by pushing four values onto msgState: the
				/// sound name, the channel, the volume and the timer's elapsed time. Other messages
				/// go to the base handler.
				/// </summary>
				protected void Receive(string sender, string action, LuaState msgState)
				{
					int senderHash = sender.GetHashCode();
					int actionHash = action.GetHashCode();
					if (senderHash == DiagnosticsHash &&
					    actionHash == GetStateHash)
					{
						KeraLua.Lua.LuaPushString(msgState, playingSound);
						SoundChannel.Push(msgState, channel);
						KeraLua.Lua.LuaPushNumber(msgState, volume);
						KeraLua.Lua.LuaPushNumber(msgState, timer.GetElapsedTime());
					}
					else
					{
						BaseReceive(sender, action, msgState);
					}
				}

				// Helpers

				private void Done()
				{
					// Deregisters, clears captions and gives up the channel, then sets isDone so
					// that Run returns at once from then on.
					hub.TrySendAsAlias(hub.UniqueAlias(),
					                   "Diagnostics",
					                   "DeregisterSound");
					ClearCC();
					ReleaseChannel();
					isDone = true;
					BaseDone();
				}

				private void Reset(bool active)
				{
					// Prepares a replay with a fresh random sound and its duration, clears
					// captions and preemption, and releases the channel. restarted is set only for
					// an active reset, so Run replays the sound; an inactive reset starts nothing
					// here.
					isDone = false;
					timer.Reset();
					playingSound = sounds[NancyRand.GetRandomInt() % sounds.Count];
					ReleaseChannel();
					SetDuration();
					ClearCC();
					preempted = false;
					restarted = active;
					if (active)
					{
						BaseReset();
					}
					else
					{
						BaseResetInactive();
					}
				}

				private void SetDuration()
				{
					// Sets the timer's rate to one cycle per sound length; for example, a 4 s
					// sound gives 0.25. The 0.00001 floor keeps the division finite when Duration
					// returns 0 or less.
					double seconds = Math.Max(0.00001,
					                          Globals.SOUND.Duration(playingSound));
					timer.SetFps(1.0 / seconds);
				}

				private void SetCC()
				{
					// Captions are sent or cleared only while useCC is set. SetCC sends the
					// current sound name to the CC receiver.
					if (!useCC)
					{
						return;
					}

					LuaState ls = Event.CHub.GetEmptyLuaState();
					KeraLua.Lua.LuaPushString(ls, playingSound);
					hub.TrySend("CC", "SetIfExists", ls);
				}

				private void ClearCC()
				{
					if (!useCC)
					{
						return;
					}

					if (hub != null)
					{
						hub.TrySend("CC", "Clear");
					}
				}

				/// <summary>
				/// The AR that played last on each channel. The host keeps only the value of the
				/// owner's flag, so the owner is told apart from other ARs on the channel here.
				/// </summary>
				private static Dictionary<int, Sound> channelOwners = new Dictionary<int, Sound>();

				private bool OwnsChannel()
				{
					Sound owner;
					// Ownership needs both this map naming this AR and the host confirming the
					// channel. The host call also refreshes preempted.
					return channelOwners.TryGetValue(channel, out owner) && owner == this &&
					       Globals.SOUND.OwnsChannel(channel, ref preempted);
				}

				/// <summary>
				/// Called once this AR plays on its channel: the previous owner is preempted, and is
				/// done on its next run.
				/// </summary>
				private void TakeChannel()
				{
					Sound owner;
					if (channelOwners.TryGetValue(channel, out owner) && owner != this)
					{
						owner.preempted = true;
					}
					channelOwners[channel] = this;
				}

				/// <summary>
				/// Only the owner's release frees the channel, so another AR's reset or end leaves
				/// the owner's registration alone.
				/// </summary>
				private void ReleaseChannel()
				{
					Sound owner;
					if (channelOwners.TryGetValue(channel, out owner) && owner == this)
					{
						channelOwners.Remove(channel);
						Globals.SOUND.Unregister(channel, ref preempted);
					}
				}

				/// <summary>
				/// Each Lua method takes the AR as argument 1, as in sound:Reset(), and returns no
				/// values to Lua.
				/// </summary>
				[MonoPInvokeCallback(typeof(LuaCallback))]
				private static int LuaStopIfPlaying(IntPtr luaState)
				{
					Sound sound = Lua.Param.GetUD(luaState, "ND.SoundAR", 1) as Sound;
					// Only a playing channel is stopped and released. The AR is not marked done
					// here; its next Run finds the channel silent and calls Done, provided the hub
					// is not paused.
					if (Globals.SOUND.IsPlaying(sound.channel))
					{
						Globals.SOUND.StopChannel(sound.channel);
						sound.ReleaseChannel();
					}

					return 0;
				}

				[MonoPInvokeCallback(typeof(LuaCallback))]
				private static int LuaReset(IntPtr luaState)
				{
					Sound sound = Lua.Param.GetUD(luaState, "ND.SoundAR", 1) as Sound;
					sound.Reset(true);

					return 0;
				}

				[MonoPInvokeCallback(typeof(LuaCallback))]
				private static int LuaResetInactive(IntPtr luaState)
				{
					Sound sound = Lua.Param.GetUD(luaState, "ND.SoundAR", 1) as Sound;
					sound.Reset(false);

					return 0;
				}

				[MonoPInvokeCallback(typeof(LuaCallback))]
				private static int LuaRestart(IntPtr luaState)
				{
					Sound sound = Lua.Param.GetUD(luaState, "ND.SoundAR", 1) as Sound;
					// Re-activates the AR before the active reset, so that Run replays the sound.
					sound.SetActive(true);
					sound.Reset(true);

					return 0;
				}
			}
		}
	}
}
