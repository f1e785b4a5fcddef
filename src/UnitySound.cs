/*
 * Connects sound requests from ExternalInterface to a SoundMan instance and keeps per-group volume
 * settings in PlayerPrefs. Awake creates the SoundMan, passing this component, and then registers
 * one private handler per operation, so the SoundMan exists before any handler can be called.
 * Nearly every handler forwards its arguments unchanged to the matching SoundMan method. Update
 * ticks each channel once per frame. The saved-volume pair reads and writes a PlayerPrefs float
 * keyed by group number, treating a value at or below zero as muted, and adjusts the group's
 * working level field to match.
 */
using UnityEngine;

/// <summary>
/// Interface between the Monobehavior and the SoundMan class
/// </summary>
public class UnitySound : MonoBehaviour
{
	/// <summary>
	/// Fallback levels that _GetSavedVolume returns when a group has no stored PlayerPrefs entry.
	/// </summary>
	private const float ACRONYM_VOICE_VOLUME = 1.0f;
	private const float ACRONYM_MUSIC_VOLUME = 0.75f;
	private const float ACRONYM_SFX_VOLUME = 0.45f;
	private const float ACRONYM_AMBIENT_VOLUME = 0.45f;

	/// <summary>
	/// Group numbers used as PlayerPrefs key suffixes; _GetSavedVolume treats any other number as
	/// ambient, while _SetSavedVolume stores it but changes no level field.
	/// </summary>
	private const int SOUND_GROUP_VOICE = 0;
	private const int SOUND_GROUP_MUSIC = 1;
	private const int SOUND_GROUP_SFX = 2;

	private SoundMan soundMan;
	/// <summary>
	/// Working levels per group, zeroed when a group is muted and set to fixed values when it is
	/// unmuted by the saved-volume methods.
	/// </summary>
	private float volumeVoice = 0.77777f;
	private float volumeMusic = 0.88888f;
	private float volumeSFX = 0.999999f;
	private float volumeAmbient = 0.66666f;

	void Awake()
	{
		soundMan = new SoundMan(this);

		_InitExternalInterface();
	}

	/// <summary>
	/// Runs every frame and visits each channel index from 0 up to DS_MAXCHANNELS - 1, so
	/// per-channel timers advance even on idle channels.
	/// </summary>
	void Update()
	{
		for (int i = 0; i < LORMETRO.CSound.DS_MAXCHANNELS; ++i)
		{
			soundMan.UpdateChannel(i);
		}
	}

	/// <summary>
	/// After this runs, calls made through ExternalInterface reach the private handlers below;
	/// Awake calls it only after soundMan is assigned.
	/// </summary>
	private void _InitExternalInterface()
	{
		ExternalInterface.RegisterLoadSound(new ExternalInterface.LoadSoundDelegate(_LoadSound));
		ExternalInterface.RegisterUnloadChannel(new ExternalInterface.UnloadChannelDelegate(_UnloadChannel));
		ExternalInterface.RegisterPlaySound(new ExternalInterface.PlaySoundDelegate(_PlaySound));
		ExternalInterface.RegisterGetSoundDuration(new ExternalInterface.GetSoundDurationDelegate(_GetSoundDuration));
		ExternalInterface.RegisterIsChannelPlaying(new ExternalInterface.IsChannelPlayingDelegate(_IsChannelPlaying));
		ExternalInterface.RegisterIsChannelPlayingFile(new ExternalInterface.IsChannelPlayingFileDelegate(_IsChannelPlayingFile));
		ExternalInterface.RegisterSetChannelVolume(new ExternalInterface.SetChannelVolumeDelegate(_SetChannelVolume));
		ExternalInterface.RegisterGetChannelVolume(new ExternalInterface.GetChannelVolumeDelegate(_GetChannelVolume));
		ExternalInterface.RegisterSaveAndStopChannel(new ExternalInterface.SaveAndStopChannelDelegate(_SaveAndStopChannel));
		ExternalInterface.RegisterRestoreChannel(new ExternalInterface.RestoreChannelDelegate(_RestoreChannel));
		ExternalInterface.RegisterPauseChannel(new ExternalInterface.PauseChannelDelegate(_PauseChannel));
		ExternalInterface.RegisterResumeChannel(new ExternalInterface.ResumeChannelDelegate(_ResumeChannel));
		ExternalInterface.RegisterPauseAllSound(new ExternalInterface.PauseAllSoundDelegate(_PauseAllSound));
		ExternalInterface.RegisterPauseAbandonedChannel(new ExternalInterface.PauseAbandonedChannelDelegate(_PauseAbandonedChannel));
		ExternalInterface.RegisterUnpauseAbandonedChannel(new ExternalInterface.UnpauseAbandonedChannelDelegate(_UnpauseAbandonedChannel));
		ExternalInterface.RegisterGetPreemptFlag(new ExternalInterface.GetPreemptFlagDelegate(_GetPreempt));
		ExternalInterface.RegisterSetPreemptFlag(new ExternalInterface.SetPreemptFlagDelegate(_SetPreempt));
		ExternalInterface.RegisterMuteChannel(new ExternalInterface.MuteChannelDelegate(_MuteChannel));
		ExternalInterface.RegisterIsChannelPaused(new ExternalInterface.IsChannelPausedDelegate(_IsChannelPaused));
		ExternalInterface.RegisterIsChannelActive(new ExternalInterface.IsChannelActiveDelegate(_IsChannelActive));
		ExternalInterface.RegisterIsChannelSilenced(new ExternalInterface.IsChannelSilencedDelegate(_IsChannelSilenced));
		ExternalInterface.RegisterIsChannelMuted(new ExternalInterface.IsChannelMutedDelegate(_IsChannelMuted));
		ExternalInterface.RegisterOwnsChannel(new ExternalInterface.OwnsChannelDelegate(_OwnsChannel));
		ExternalInterface.RegisterUnregisterChannel(new ExternalInterface.UnregisterChannelDelegate(_UnregisterChannel));
		ExternalInterface.RegisterStopChannel(new ExternalInterface.StopChannelDelegate(_StopChannel));
		ExternalInterface.RegisterGetSavedVolume(new ExternalInterface.GetSavedVolumeDelegate(_GetSavedVolume));
		ExternalInterface.RegisterSetSavedVolume(new ExternalInterface.SetSavedVolumeDelegate(_SetSavedVolume));
	}

	private bool _LoadSound(string file, int channel, int numLoops, int volume)
	{
		return soundMan.LoadSound(file, channel, numLoops, volume);
	}

	private void _UnloadChannel(int channel)
	{
		soundMan.UnloadChannel(channel);
	}

	private bool _PlaySound(int channel, bool restart)
	{
		return soundMan.PlaySound(channel, restart);
	}

	/// <summary>
	/// Returns 0 when no SoundMan has been created yet, so a duration query made before Awake
	/// yields zero.
	/// </summary>
	private float _GetSoundDuration(string fileName)
	{
		float length = 0f;

		if (soundMan != null)
			length = soundMan.GetSoundDuration(fileName);

		return length;
	}

	private bool _IsChannelPlaying(int channel)
	{
		return soundMan.IsChannelPlaying(channel);
	}

	/// <summary>
	/// Routes to the SoundMan overload that also takes a file name, as opposed to the channel-only
	/// check above.
	/// </summary>
	private bool _IsChannelPlayingFile(int channel, string file)
	{
		return soundMan.IsChannelPlaying(channel, file);
	}

	private void _SetChannelVolume(int channel, float leftVol, float rightVol, float masterVolume)
	{
		soundMan.SetChannelVolume(channel, leftVol, rightVol, masterVolume);
	}

	private float _GetChannelVolume(int channel)
	{
		return soundMan.GetChannelVolume(channel);
	}

	private void _SaveAndStopChannel(int channel)
	{
		soundMan.SaveAndStopChannel(channel);
	}

	private void _RestoreChannel(int channel)
	{
		soundMan.RestoreChannel(channel);
	}

	private void _PauseChannel(int channel)
	{
		soundMan.PauseChannel(channel);
	}

	private void _ResumeChannel(int channel)
	{
		soundMan.ResumeChannel(channel);
	}

	private void _PauseAllSound()
	{
		soundMan.PauseAllSound();
	}

	private void _PauseAbandonedChannel(int channel)
	{
		soundMan.PauseAbandonedChannel(channel);
	}

	private void _UnpauseAbandonedChannel(int channel)
	{
		soundMan.UnpauseAbandonedChannel(channel);
	}

	private bool? _GetPreempt(int channel)
	{
		return soundMan.GetPreempt(channel);
	}

	private void _SetPreempt(int channel, bool? preempt)
	{
		soundMan.SetPreempt(channel, preempt);
	}

	private void _MuteChannel(int channel, bool mute)
	{
		soundMan.MuteChannel(channel, mute);
	}

	private bool _IsChannelPaused(int channel)
	{
		return soundMan.IsChannelPaused(channel);
	}

	private bool _IsChannelActive(int channel)
	{
		return soundMan.IsChannelActive(channel);
	}

	private bool _IsChannelSilenced(int channel)
	{
		return soundMan.IsChannelSilenced(channel);
	}

	private bool _IsChannelMuted(int channel)
	{
		return soundMan.IsChannelMuted(channel);
	}

	/// <summary>
	/// The preempt value is passed by reference straight through, so any change SoundMan makes
	/// reaches the caller.
	/// </summary>
	private bool _OwnsChannel(int channel, ref bool preempt)
	{
		return soundMan.OwnsChannel(channel, ref preempt);
	}

	private void _UnregisterChannel(int channel, ref bool preempt)
	{
		soundMan.UnregisterChannel(channel, ref preempt);
	}

	private void _StopChannel(int channel)
	{
		soundMan.StopChannel(channel);
	}

	//Deal with channel volumes
	//sets the channel to zero if its saved volume is zero
    private float _GetSavedVolume(int channelGroup)
    {
        // GetFloat falls back to 1 when the key is missing, so only a stored value at or below
        // zero counts as muted. For example, group 1 with 0 stored sets volumeMusic to 0 and
        // returns 0.
        bool isMuted = PlayerPrefs.GetFloat(string.Concat("SavedChannelGroupVolume", channelGroup), 1f) <= 0f;
		if (isMuted)
		{
			switch (channelGroup)
			{
				case SOUND_GROUP_VOICE:
					volumeVoice = 0f;
					break;
				case SOUND_GROUP_MUSIC:
					volumeMusic = 0f;
					break;
				case SOUND_GROUP_SFX:
					volumeSFX = 0f;
					break;
				// Catches ambient as well as any unrecognised group number.
				default:
					volumeAmbient = 0f;
					break;
			}

			return 0f;
		}
		else
		{
			// An unmuted group gets its stored level; a group never saved gets its fixed default.
			if (PlayerPrefs.HasKey(string.Concat("SavedChannelGroupVolume", channelGroup)))
				return PlayerPrefs.GetFloat(string.Concat("SavedChannelGroupVolume", channelGroup));
			// For example, group 1 with no stored key reads as 1 above, is not muted, has no key,
			// and returns 0.75.
			switch (channelGroup)
			{
				case SOUND_GROUP_VOICE:
					return ACRONYM_VOICE_VOLUME;
				case SOUND_GROUP_MUSIC:
					return ACRONYM_MUSIC_VOLUME;
				case SOUND_GROUP_SFX:
					return ACRONYM_SFX_VOLUME;
				default:
					return ACRONYM_AMBIENT_VOLUME;
			}
		}
	}

    /// <summary>
    /// Group numbers outside the three named cases are still stored but leave every level field
    /// unchanged.
    /// </summary>
    private void _SetSavedVolume(int channelGroup, float volume)
    {
        // The stored value keeps the group's level between sessions; zero or below means muted.
        PlayerPrefs.SetFloat(string.Concat("SavedChannelGroupVolume", channelGroup), volume);
		bool mutevol = volume <= 0f;
		if (mutevol)
		{
			switch (channelGroup)
			{
				// Muting SFX also zeroes the ambient level, so the two share a single saved
				// setting.
				case SOUND_GROUP_SFX:
					this.volumeSFX = 0f;
					this.volumeAmbient = 0f;
					break;
				case SOUND_GROUP_MUSIC:
					this.volumeMusic = 0f;
					break;
				case SOUND_GROUP_VOICE:
					this.volumeVoice = 0f;
					break;
			}
		}
		else
		{
			// Unmuting restores fixed levels rather than the passed volume; for example, passing
			// 0.3 for group 1 stores 0.3 but sets volumeMusic to 0.65.
			switch (channelGroup)
			{
				case SOUND_GROUP_SFX:
					this.volumeSFX = 0.5f;
					this.volumeAmbient = 1f;
					break;
				case SOUND_GROUP_MUSIC:
					this.volumeMusic = 0.65f;
					break;
				case SOUND_GROUP_VOICE:
					this.volumeVoice = ACRONYM_VOICE_VOLUME;
					break;
			}
		}
	}
}
