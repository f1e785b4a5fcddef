/*
 * Translates between the channel names used by Lua and CSound channel numbers, and between type
 * names and ChannelType values. DefineChannels fills two static maps, one from name to number and
 * one from number to name. Convert, Pull, Push and GetChannelName read those maps, and CSound's
 * constructor fills them first. GetFirstChannel and GetLastChannel expand a group code such as
 * SS_FX into a half-open range of channels, and treat a single channel as a range of one.
 */
using System;
using System.Collections.Generic;
using System.Text;
using KeraLua;


namespace LORMETRO
{
    public class SoundChannel
    {
        public SoundChannel()
        {
        }

        public enum TYPE
        {
            /// <summary>
            /// Ambience and Sfx share the effects value, so both map to the same type.
            /// </summary>
            Ambience = (int)CSound.ChannelType.SPECIAL_EFFECTS_CHANNEL,
            Sfx = (int)CSound.ChannelType.SPECIAL_EFFECTS_CHANNEL,
            Music = (int)CSound.ChannelType.MUSIC_CHANNEL,
            DefaultSound = (int)CSound.ChannelType.UNDEFINED_CHANNEL
        }

        /// <summary>
        /// Keys are the upper-case names written in DefineChannels; Convert and Pull apply
        /// AcroToUpper to the name before looking it up.
        /// </summary>
        static Dictionary<string, int> channelNames = new Dictionary<string, int>();
        static Dictionary<int, string> channelNumbers = new Dictionary<int, string>();

        /// <summary>
        /// Returns the inclusive start of the range, while GetLastChannel returns its exclusive
        /// end. SS_FX gives 11 to 26, so a loop covers 11..25; channel 7 gives 7 to 8, which is
        /// channel 7 alone.
        /// </summary>
        public static int GetFirstChannel(int channel)
        {
            switch (channel)
            {
                case (int)CSound.Channels.SS_ALL: return (int)CSound.Channels.FIRST_SS_CHAN;
                case (int)CSound.Channels.SS_ALL_EXCEPT_THEME: return (int)CSound.Channels.UI_MUSIC_CHAN;
                case (int)CSound.Channels.SS_MUSIC: return (int)CSound.Channels.MUSIC_CHANNEL_BEGIN;
                case (int)CSound.Channels.SS_FX: return (int)CSound.Channels.FX_CHANNEL_BEGIN;
                case (int)CSound.Channels.SS_AMBIENT: return (int)CSound.Channels.AMB_CHANNEL_BEGIN;
                case (int)CSound.Channels.SS_VOICE: return (int)CSound.Channels.VOICE_CHANNEL_BEGIN;
                default: return channel;
            }
        }

        public static int GetLastChannel(int channel)
        {
            switch (channel)
            {
                // SS_ALL ends at LAST_SS_CHAN, 30, so a range over it covers 0..29 and leaves out
                // SILENCE_CHANNEL.
                case (int)CSound.Channels.SS_ALL: return (int)CSound.Channels.LAST_SS_CHAN;
                case (int)CSound.Channels.SS_ALL_EXCEPT_THEME: return (int)CSound.Channels.LAST_SS_CHAN;
                case (int)CSound.Channels.SS_MUSIC: return (int)CSound.Channels.MUSIC_CHANNEL_END;
                case (int)CSound.Channels.SS_FX: return (int)CSound.Channels.FX_CHANNEL_END;
                case (int)CSound.Channels.SS_AMBIENT: return (int)CSound.Channels.AMB_CHANNEL_END;
                // Ends at 30, the same value as VOICE_CHANNEL_END.
                case (int)CSound.Channels.SS_VOICE: return (int)CSound.Channels.LAST_SS_CHAN;
                default: return channel + 1;
            }
        }

        public static int PullAndConvert(IntPtr luaState, int stackIdx)
        {
            // Pull returns either a defined name in AcroToUpper form or an empty string, and
            // Convert then maps that string to its number.
            return Convert(Pull(luaState, stackIdx));
        }

        /// <summary>
        /// Pushes one string, either the channel's name or an empty string, and returns 1 as the
        /// count of values pushed for the Lua caller.
        /// </summary>
        public static int Push(IntPtr luaState, int channel)
        {
            if (channelNumbers.ContainsKey(channel))
            {
                KeraLua.Lua.LuaPushString(luaState, channelNumbers[channel]);
            }
            else
            {
                KeraLua.Lua.LuaPushString(luaState, String.Empty);
            }

            return 1;
        }

        public static int Convert(String name)
        {
            var upperName = name.AcroToUpper();
            // A name that is not defined gives SS_NO_CHANNEL, -1, which lies outside 0..31.
            return channelNames.ContainsKey(upperName) ? channelNames[upperName] : (int)CSound.Channels.SS_NO_CHANNEL;
        }

        public static string Pull(IntPtr luaState, int stackIdx)
        {
            var upperName = Lua.Param.GetString(luaState, stackIdx).AcroToUpper();
            // Returns the AcroToUpper form of the argument when it names a channel, so the caller
            // can look it up again.
            return channelNames.ContainsKey(upperName) ? upperName : String.Empty;
        }

        public static int TypeToInt(string channelType)
        {
            String channel = channelType.AcroToUpper();

            // Accepts the three words that TypeToStr produces; anything else, such as "AMBIENT",
            // gives UNDEFINED_CHANNEL.
            if (channel == "VOICE") return (int)CSound.ChannelType.VOICE_CHANNEL;
            else if (channel == "EFFECTS") return (int)CSound.ChannelType.SPECIAL_EFFECTS_CHANNEL;
            else if (channel == "MUSIC") return (int)CSound.ChannelType.MUSIC_CHANNEL;
            else return (int)CSound.ChannelType.UNDEFINED_CHANNEL;
        }

        public static string TypeToStr(int channelType)
        {
            if (channelType == (int)CSound.ChannelType.VOICE_CHANNEL) return "VOICE";
            if (channelType == (int)CSound.ChannelType.SPECIAL_EFFECTS_CHANNEL) return "EFFECTS";
            if (channelType == (int)CSound.ChannelType.MUSIC_CHANNEL) return "MUSIC";
            // UNDEFINED_CHANNEL and any other value give an empty string.
            return string.Empty;
        }

        public static string GetChannelName(int channel)
        {
            return channelNumbers.ContainsKey(channel) ? channelNumbers[channel] : String.Empty;
        }

        /// <summary>
        /// Must run only once per process, because DefineChannel uses Dictionary.Add, which throws
        /// on a name or number already present. The group codes come first, then each single
        /// channel.
        /// </summary>
        public static void DefineChannels()
        {
            DefineChannel("ALL", (int)CSound.Channels.SS_ALL);
            DefineChannel("ALLEXCEPTTHEME", (int)CSound.Channels.SS_ALL_EXCEPT_THEME);
            DefineChannel("ALLMUSIC", (int)CSound.Channels.SS_MUSIC);
            DefineChannel("ALLFX", (int)CSound.Channels.SS_FX);
            DefineChannel("ALLAMBIENT", (int)CSound.Channels.SS_AMBIENT);
            DefineChannel("ALLVOICE", (int)CSound.Channels.SS_VOICE);

            // SS_CHANNELS
            DefineChannel("THEME", (int)CSound.Channels.SS_THEME_CHAN0);
            DefineChannel("UIMUSIC", (int)CSound.Channels.UI_MUSIC_CHAN);
            DefineChannel("ENGINEMUSIC", (int)CSound.Channels.ENGINE_MUSIC_CHAN);
            DefineChannel("AMBIENT1", (int)CSound.Channels.SS_AMB_CHAN0);
            DefineChannel("AMBIENT2", (int)CSound.Channels.SS_AMB_CHAN1);
            DefineChannel("AMBIENT3", (int)CSound.Channels.SS_AMB_CHAN2);
            DefineChannel("AMBIENT4", (int)CSound.Channels.SS_AMB_CHAN3);
            DefineChannel("AMBIENT5", (int)CSound.Channels.SS_AMB_CHAN4);
            DefineChannel("AMBIENT6", (int)CSound.Channels.SS_AMB_CHAN5);
            DefineChannel("AMBIENT7", (int)CSound.Channels.SS_AMB_CHAN6);
            DefineChannel("AMBIENT8", (int)CSound.Channels.SS_AMB_CHAN7);
            DefineChannel("FX1", (int)CSound.Channels.SS_SPEC_EFFECT_CHAN0);
            DefineChannel("FX2", (int)CSound.Channels.SS_SPEC_EFFECT_CHAN1);
            DefineChannel("FX3", (int)CSound.Channels.SS_SPEC_EFFECT_CHAN2);
            DefineChannel("FX4", (int)CSound.Channels.SS_SPEC_EFFECT_CHAN3);
            DefineChannel("FX5", (int)CSound.Channels.SS_SPEC_EFFECT_CHAN4);
            DefineChannel("FX6", (int)CSound.Channels.SS_SPEC_EFFECT_CHAN5);
            DefineChannel("FX7", (int)CSound.Channels.SS_SPEC_EFFECT_CHAN6);
            DefineChannel("FX8", (int)CSound.Channels.SS_SPEC_EFFECT_CHAN7);
            DefineChannel("INVFX", (int)CSound.Channels.INV_FX_CHAN);
            DefineChannel("PHONEFX", (int)CSound.Channels.PHONE_FX_CHAN0);
            DefineChannel("PHONEFX2", (int)CSound.Channels.PHONE_FX_CHAN1);
            DefineChannel("PHONEFX3", (int)CSound.Channels.PHONE_FX_CHAN2);
            DefineChannel("PHONEFX4", (int)CSound.Channels.PHONE_FX_CHAN3);
            DefineChannel("UIFX", (int)CSound.Channels.UI_FX_CHAN);
            DefineChannel("ENGINEFX", (int)CSound.Channels.ENGINE_FX_CHAN);
            DefineChannel("NPCVOICE", (int)CSound.Channels.SS_NPC_VOICE);
            DefineChannel("PLAYERVOICE", (int)CSound.Channels.SS_PLAYER_VOICE);
            DefineChannel("UIVOICE", (int)CSound.Channels.UI_VOICE_CHAN);
            DefineChannel("ENGINEVOICE", (int)CSound.Channels.ENGINE_VOICE_CHAN);
        }

        /// <summary>
        /// Keeps the two maps exact inverses; every name and every number passed in is distinct.
        /// </summary>
        private static void DefineChannel(string name, int number)
        {
            channelNames.Add(name, number);
            channelNumbers.Add(number, name);
        }
    }
}
