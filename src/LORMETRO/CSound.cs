/*
 * Models volume per channel and per type for 32 sound channels, while ExternalInterface does all
 * real playback. Channel numbers come from the Channels enum, and ChannelToType maps each one to a
 * type. MasterVolume holds one 0..1 level per type, which is read from and written back to the
 * saved settings. Play checks the preemption flag, then calls Load, which refuses busy channels
 * and empties the channel for silence names; it then records the channel's level and starts
 * playback. Steps that act on the whole system, such as stop, restore, unload and resume, loop
 * over every channel index.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORMETRO
{
    public class CSound
    {
        /// <summary>
        /// Covers channel indices 0 to 31, including SILENCE_CHANNEL, and bounds channelVolume and
        /// every loop here.
        /// </summary>
        public const int DS_MAXCHANNELS = 32;
        public static int LOOP_INFINITE;

        public enum ChannelState {
            INACTIVE_CHANNEL = 0,
            ACTIVE_CHANNEL = 1,
            STOPPED_CHANNEL = 2,
            SILENCED_CHANNEL = 3
        } 

        public enum ChannelType {
            VOICE_CHANNEL = 0,
            MUSIC_CHANNEL = 1,
            SPECIAL_EFFECTS_CHANNEL = 2,
            UNDEFINED_CHANNEL = 3,
            NUM_CHANNELTYPES = 4  
        } //ChannelType

        /// <summary>
        /// Values 0 to 31 are real channels. Each BEGIN/END pair is half-open, so an END equals the
        /// next group's BEGIN. Group codes such as SS_ALL lie outside that range, and
        /// SoundChannel.GetFirstChannel and GetLastChannel expand them.
        /// </summary>
        public enum Channels {
            /// <summary>
            /// Negative, so it cannot collide with a channel index; GetFirstChannel starts this
            /// group at UI_MUSIC_CHAN, which skips the theme channel.
            /// </summary>
            SS_ALL_EXCEPT_THEME = -2,
/*33*/            SS_ALL = 33,
/*34*/            SS_MUSIC = 34,
/*35*/            SS_FX = 35,
/*36*/            SS_AMBIENT = 36,
/*37*/            SS_VOICE = 37,
            SS_NO_CHANNEL = -1,
        
/*0*/            FIRST_SS_CHAN = 0,
        
/*0*/            MUSIC_CHANNEL_BEGIN = 0,
/*0*/            SS_THEME_CHAN0 = 0,
/*1*/            UI_MUSIC_CHAN = 1,
/*2*/            ENGINE_MUSIC_CHAN = 2,
/*3*/            MUSIC_CHANNEL_END = 3,
        
/*3*/            AMBFX_CHANNEL_BEGIN = 3,
        
/*3*/            AMB_CHANNEL_BEGIN = 3,
/*3*/            SS_AMB_CHAN0 = 3,
/*4*/            SS_AMB_CHAN1 = 4,
/*5*/            SS_AMB_CHAN2 = 5,
/*6*/            SS_AMB_CHAN3 = 6,
/*7*/            SS_AMB_CHAN4 = 7,
/*8*/            SS_AMB_CHAN5 = 8,
/*9*/            SS_AMB_CHAN6 = 9,
/*10*/            SS_AMB_CHAN7 = 10,
/*11*/            AMB_CHANNEL_END = 11,
        
/*11*/            FX_CHANNEL_BEGIN = 11,
/*11*/            SS_SPEC_EFFECT_CHAN0 = 11,
/*12*/            SS_SPEC_EFFECT_CHAN1 = 12,
/*13*/            SS_SPEC_EFFECT_CHAN2 = 13,
/*14*/            SS_SPEC_EFFECT_CHAN3 = 14,
/*15*/            SS_SPEC_EFFECT_CHAN4 = 15,
/*16*/            SS_SPEC_EFFECT_CHAN5 = 16,
/*17*/            SS_SPEC_EFFECT_CHAN6 = 17,
/*18*/            SS_SPEC_EFFECT_CHAN7 = 18,
/*19*/            INV_FX_CHAN = 19,
/*20*/            PHONE_FX_CHAN0 = 20,
/*21*/            PHONE_FX_CHAN1 = 21,
/*22*/            PHONE_FX_CHAN2 = 22,
/*23*/            PHONE_FX_CHAN3 = 23,
/*24*/            UI_FX_CHAN = 24,
/*25*/            ENGINE_FX_CHAN = 25,
/*26*/            FX_CHANNEL_END = 26,
        
/*26*/            AMBFX_CHANNEL_END = 26,
        
/*26*/            VOICE_CHANNEL_BEGIN = 26,
/*26*/            SS_NPC_VOICE = 26,
/*27*/            SS_PLAYER_VOICE = 27,
/*28*/            UI_VOICE_CHAN = 28,
/*29*/            ENGINE_VOICE_CHAN = 29,
/*30*/            VOICE_CHANNEL_END = 30,
        
/*30*/            LAST_SS_CHAN = 30,
/*31*/            SILENCE_CHANNEL = 31
        } // SS_CHANNELS

        /// <summary>
        /// Caches durations by the AcroToUpper form of the file name, so ExternalInterface is asked
        /// about each file only once.
        /// </summary>
        private Dictionary<string, float> durations = new Dictionary<string, float>();

        /// <summary>
        /// Only the keys are read. A file name that matches one of them after AcroToUpper stands
        /// for silence in Load and Duration.
        /// </summary>
        Dictionary<string, int> silenceNames = new Dictionary<string, int>()
        {
            { "SILENCE", 1},
            { "SILENCE_SFX", 1 }
        };
        /// <summary>
        /// Indexed by ChannelType value, with one 0..1 level for each of the four types, including
        /// UNDEFINED_CHANNEL.
        /// </summary>
        public float[] MasterVolume = new float[(int)ChannelType.NUM_CHANNELTYPES];
        // Each channel's own level, 0 to 1, before the master volume of its type is applied.
        private double[] channelVolume = Enumerable.Repeat(1.0, DS_MAXCHANNELS).ToArray();

        /// <summary>
        /// Channel names are defined before anything else; InitSoundSystem then loads the saved
        /// master levels and applies them to all channels.
        /// </summary>
        public CSound()
        {
            SoundChannel.DefineChannels();
            this.InitSoundSystem();
        }

        public static int CHANNEL_COUNT = DS_MAXCHANNELS;

        /// <summary>
        /// Each saved level makes a round trip: a saved 0.73 reads back as 73 and becomes 0.73
        /// here. SetVolumeAbsolute(73) then stores it again and pushes it to that type's channels.
        /// The voice call also sets UNDEFINED_CHANNEL to the same value. Always returns true.
        /// </summary>
        public bool InitSoundSystem()
        {
            MasterVolume[(int)ChannelType.VOICE_CHANNEL] = GetVolumeAbsolute((int)ChannelType.VOICE_CHANNEL) * 0.01f;
            MasterVolume[(int)ChannelType.MUSIC_CHANNEL] = GetVolumeAbsolute((int)ChannelType.MUSIC_CHANNEL) * 0.01f;
            MasterVolume[(int)ChannelType.SPECIAL_EFFECTS_CHANNEL] = GetVolumeAbsolute((int)ChannelType.SPECIAL_EFFECTS_CHANNEL) * 0.01f;

            SetVolumeAbsolute((int)Math.Round(MasterVolume[(int)ChannelType.VOICE_CHANNEL] * 100f), (int)ChannelType.VOICE_CHANNEL);
            SetVolumeAbsolute((int)Math.Round(MasterVolume[(int)ChannelType.MUSIC_CHANNEL] * 100f), (int)ChannelType.MUSIC_CHANNEL);
            SetVolumeAbsolute((int)Math.Round(MasterVolume[(int)ChannelType.SPECIAL_EFFECTS_CHANNEL] * 100f), (int)ChannelType.SPECIAL_EFFECTS_CHANNEL);
            return true;
        }

        public void CloseSoundSystem()
        {
            for (int i = 0; i < DS_MAXCHANNELS; ++i)
            {
                UnloadChannel(i);
            }
        }

        public void StopSceneSpecificSounds()
        {
            //we have no special treatment of scene sounds, so we just stop them 
            for (int i = 0; i < DS_MAXCHANNELS; ++i)
            {
                // StartSceneSpecificSounds calls RestoreChannel on the same indices to undo this
                // step.
                SaveAndStopChannel(i);
            }
        }

        public void ClearLeftovers()
        {
            for (int i = 0; i < DS_MAXCHANNELS; ++i)
            {
                UnloadChannel(i);
            }
        }

        public void StartSceneSpecificSounds()
        {
            //resume all channels
            for (int i = 0; i < DS_MAXCHANNELS; ++i)
            {
                RestoreChannel(i);
            }
        }

        public void RestoreChannel(int channel)
        {
            ExternalInterface.RestoreChannel(channel);
        }

        private void SaveAndStopChannel(int channel)
        {
            ExternalInterface.SaveAndStopChannel(channel);
        }

        /// <summary>
        /// Returns false when the channel is already playing and no restart was asked for. Silence
        /// names empty the channel and return false, so nothing plays on it.
        /// </summary>
        private bool Load(string file, int channel, int numLoops, int volume, bool restart)
        {
            //Load sound file by file name (includes full address) 
            //into a buffer associated with a channel

            if (!restart && IsPlaying(channel)) return false;
            // Each silence key is compared after AcroToUpper on both sides, so any file name with
            // the same AcroToUpper form counts as silence.
            string upperName = file.AcroToUpper();
            foreach (var k in this.silenceNames.Keys)
            {
                if (upperName == k.AcroToUpper()) { UnloadChannel(channel); return false; }
            }
            // Reached only for a free channel, or a restart, with a real sound; Play uses this
            // result to decide whether to start playback.
            return ExternalInterface.LoadSound(file, channel, numLoops, volume);
        } //Load

        private void UnloadChannel(int channel)
        {
            ExternalInterface.UnloadChannel(channel);
        }

        private void PauseAllSound()
        {
            ExternalInterface.PauseAllSound();
        }

        private void UnpauseAllSound()
        {
            // Resumes channel by channel, whereas PauseAllSound is a single call.
            for (int i = 0; i < DS_MAXCHANNELS; ++i)
            {
                ResumeChannel(i);
            }
        }

        public void PauseAbandoned()
        {
            for (int i = 0; i < DS_MAXCHANNELS; ++i)
            {
                ExternalInterface.PauseAbandonedChannel(i);
            }
        }

        public void UnpauseAbandoned()
        {
            for (int i = 0; i < DS_MAXCHANNELS; ++i)
            {
                ExternalInterface.UnpauseAbandonedChannel(i);
            }
        }

        private void MuteChannel(short channel, bool mute)
        {
            ExternalInterface.MuteChannel(channel, mute);
        }

        private bool IsMuted(short channel)
        {
            return ExternalInterface.IsChannelMuted(channel);
        }

        private bool IsPaused(short channel)
        {
            return ExternalInterface.IsChannelPaused(channel);
        }

        private bool IsActive(short channel)
        {
            return ExternalInterface.IsChannelActive(channel);
        }

        private bool IsSilenced(short channel)
        {
            return ExternalInterface.IsChannelSilenced(channel);
        }

        public float GetVolume(short channel)
        {
            return ExternalInterface.GetChannelVolume(channel);
        } //GetVolume

        private void SetVolume(short channel, double leftVol, double rightVol)
        {
            // The cast to int sends the call to the public overload rather than back into this
            // one.
            SetVolume((int)channel, leftVol, rightVol);
        }

        private int LogVolumeFromLinear(float linearVol)
        {
            // Not needed
            return 0;
        }

        /// <summary>
        /// Stores the average of the two sides as the channel's own level, which SetVolume(int
        /// soundtype) later applies to both sides. For example, 0.4 and 0.8 give 0.6. The channel
        /// index must be 0..31, or the array write throws.
        /// </summary>
        public void SetVolume(int channel, double leftVol, double rightVol)
        {
            channelVolume[channel] = (leftVol + rightVol) * 0.5;
            ExternalInterface.SetChannelVolume(channel, (float)leftVol, (float)rightVol, this.MasterVolume[ChannelToType(channel)]);
        }

        /// <summary>
        /// Clamps the master volume for one type to 0..1, then reapplies every channel of that
        /// type. Each channel keeps its own level on both sides.
        /// </summary>
        private void SetVolume(int soundtype)
        {
            MasterVolume[soundtype] = Math.Min(Math.Max(0.0f, MasterVolume[soundtype]), 1.0f);

            for (int i = 0; i < DS_MAXCHANNELS; i++)
            {
                // Walks every channel; for example, changing the effects master reapplies channels
                // 3 to 25 with their stored levels.
                if (ChannelToType(i) == soundtype) SetVolume(i, channelVolume[i], channelVolume[i]);
            }
        }

        /// <summary>
        /// Takes a whole percent: 80 sets that type's master to 0.8, saves 0.8 and reapplies that
        /// type's channels.
        /// </summary>
        public void SetVolumeAbsolute(int WholeMasterVolume, int channelGroup)
        {
            ExternalInterface.WriteDebug("WholeMasterVolume: " + WholeMasterVolume + ", Channel Group: " + channelGroup);
            MasterVolume[channelGroup] = (WholeMasterVolume / 100.0f);
            ExternalInterface.SetSavedVolume(channelGroup, WholeMasterVolume / 100f);
            SetVolume(channelGroup);
            // Voice levels are copied to UNDEFINED_CHANNEL, so channels 30 and 31, which
            // ChannelToType gives that type, follow the voice setting.
            if (channelGroup == (int)ChannelType.VOICE_CHANNEL) {
                SetVolumeAbsolute(WholeMasterVolume, (int)ChannelType.UNDEFINED_CHANNEL);
            }
        }

        /// <summary>
        /// Converts the saved fraction to a rounded percent; for example, 0.456 becomes 46.
        /// </summary>
        public int GetVolumeAbsolute(int channelGroup)
        {
            return (int)Math.Round(ExternalInterface.GetSavedVolume(channelGroup) * 100);
        }

        private int GetDebugList(string[] strs)
        {
            // We don't use, not going to do
            return 0;
        }

        private void DebugListHelper(string[] strs, short channel, string chanName)
        {
        }

        /// <summary>
        /// Ambient and effects channels 3 to 25 are effects; the silence channel falls outside these
        /// ranges and returns the undefined type.
        /// </summary>
        public static int ChannelToType(int channel)
        {
            // The ranges do not overlap, so the order of the tests does not change the result.
            // Channel 12 falls in 3..25 and gives effects, while channel 30 passes no test and
            // gives undefined.
            if (channel >= (int)Channels.VOICE_CHANNEL_BEGIN && channel < (int)Channels.VOICE_CHANNEL_END) return (int)ChannelType.VOICE_CHANNEL;
            if (channel >= (int)Channels.AMBFX_CHANNEL_BEGIN && channel < (int)Channels.AMBFX_CHANNEL_END) return (int)ChannelType.SPECIAL_EFFECTS_CHANNEL;
            if (channel >= (int)Channels.MUSIC_CHANNEL_BEGIN && channel < (int)Channels.MUSIC_CHANNEL_END) return (int)ChannelType.MUSIC_CHANNEL;

            return (int)ChannelType.UNDEFINED_CHANNEL;
        }

        public void Update()
        {
            return;
        }

        public bool OwnsChannel(int channel, ref bool preemptFlag)
        {
            return ExternalInterface.OwnsChannel(channel, ref preemptFlag);
        }

        public void Unregister(int channel, ref bool preemptFlag)
        {
            ExternalInterface.UnregisterChannel(channel, ref preemptFlag);
        }

        /// <summary>
        /// Returns true only when Load succeeded and ExternalInterface started playback. The
        /// caller's preempt flag is stored on the channel after the attempt, whether or not the
        /// sound played.
        /// </summary>
        public bool Play(string file, int channel, int type, int numLoops, int volume, bool restart, ref bool preemptFlag)
        {
            bool toReturn;
            
            // When the channel already has a recorded flag that differs from the caller's, the
            // flag is set to true for the duration of the load.
            if (ExternalInterface.GetPreemptFlag(channel) != null)
            {
                if (ExternalInterface.GetPreemptFlag(channel) != preemptFlag)
                {
                    ExternalInterface.SetPreemptFlag(channel, true);
                }
            }

            if (Load(file, channel, numLoops, volume, restart))
            {
                // A volume of 80 is kept as 0.8, the level that later master changes reapply.
                channelVolume[channel] = volume * 0.01;
                toReturn = ExternalInterface.PlaySound(channel, restart);
            }
            else toReturn = false;

            // Replaces any true set above with the caller's own value.
            ExternalInterface.SetPreemptFlag(channel, preemptFlag);

            return toReturn;
        }

        public void PauseChannel(int channel)
        {
            ExternalInterface.PauseChannel(channel);
        }

        public void ResumeChannel(int channel)
        {
            ExternalInterface.ResumeChannel(channel);
        }

        /// <summary>
        /// A cached name returns at once. Silence names give 0 and are not cached. Any other name
        /// is asked for once and then added; the ContainsKey test before it keeps Add from meeting
        /// a duplicate key.
        /// </summary>
        public float Duration(string fileName)
        {
            var upperName = fileName.AcroToUpper();
            if (this.durations.ContainsKey(upperName)) {
                return this.durations[upperName];
            }
            foreach (var k in this.silenceNames.Keys)
            {
                if (upperName == k.AcroToUpper())
                    return 0.0f;
            }

            float duration = ExternalInterface.GetSoundDuration(fileName);
            this.durations.Add(upperName, duration);
            return duration;
        } //Duration

        public bool IsPlaying(int channel)
        {
            return ExternalInterface.IsChannelPlaying(channel);
        }

        public bool IsPlaying(int channel, string file)
        {
            return ExternalInterface.IsChannelPlaying(channel, file);
        }

        public void StopChannel(int channel)
        {
            ExternalInterface.StopChannel(channel);
        }
    }
}
