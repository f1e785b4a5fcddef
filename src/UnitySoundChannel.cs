/*
 * Wraps one AudioSource as a numbered sound channel and tracks its lifecycle through an int state
 * (unloaded, active, stopped, silenced) together with pause, restore and preempt flags. Load
 * assigns a clip, computes volume and looping, and marks the channel active; Play then starts it.
 * Per-frame Update unloads a channel once it has sat idle with a clip for five seconds.
 * SaveAndStop and Restore pause and resume a channel for muting, PauseAbandoned and
 * UnpauseAbandoned do the same for channels left behind, and the nullable preempt flag records
 * which caller owns the channel.
 */
using System;
using UnityEngine;

/// <summary>
/// A channel that holds an AudioSource and an AudioClip
/// </summary>
[Serializable]
public class UnitySoundChannel
{
	/// <summary>
	/// Stored in the int field state by casting, so comparisons throughout cast these values to
	/// int.
	/// </summary>
	private enum ChannelState
	{
		kUnloaded = 0,
		kActive = 1,
		kStopped = 2,
		kSilenced = 3
	}

	public bool needsCleanup = false;

	private AudioSource audioSource = null;
	private AudioClip clip = null;
	private int state = 0;
	private int index = 0;
	/// <summary>
	/// Null means no caller holds the channel; OwnsChannel and Unregister match only a non-null
	/// flag.
	/// </summary>
	private bool? preemptFlag = null;
	private bool restoreThisChannel = false;
	private bool isPaused = false;
	private bool forcedStop = false;
	/// <summary>
	/// While true, Resume refuses to restart the source.
	/// </summary>
	private bool isLostFocusPaused = false;
	private bool playOneShot = false;
	private bool allowCleanup = false;
	private float cleanupTimer = 0f;

	public UnitySoundChannel(AudioSource _audioSource, int _index)
	{
		audioSource = _audioSource;
		index = _index;

		// Keeps the source silent until Play is called explicitly.
		audioSource.playOnAwake = false;
		audioSource.loop = false;

		state = (int)ChannelState.kUnloaded;
		restoreThisChannel = false;
		isPaused = false;
		preemptFlag = null;
		// Channels 11 to 18 use PlayOneShot, so repeated plays overlap instead of restarting; a
		// looping clip is played as on any other channel, since PlayOneShot ignores loop.
		if
		(
			(index >= (int)LORMETRO.CSound.Channels.SS_SPEC_EFFECT_CHAN0) &&
			(index <= (int)LORMETRO.CSound.Channels.SS_SPEC_EFFECT_CHAN7)
		)
		{
			playOneShot = true;
		}
	}

	public void Update()
	{
		// Cleanup counts only while the source holds a clip, is not playing and is not paused. For
		// example, at 0.02 s per frame it unloads after about 250 idle frames; Play and Unload
		// reset the timer.
		allowCleanup = !IsPlaying() && !isPaused && audioSource.clip != null;
		if (allowCleanup)
		{
			cleanupTimer += Time.deltaTime;
			if (cleanupTimer >= 5f)
			{
				Unload();
			}
		}
	}

	public string GetClipName()
	{
		if (clip != null)
		{
			return clip.name;
		}
		else
		{
			return string.Empty;
		}
	}
	#region Acronym SoundMan Wrapper

	public bool Load(AudioClip _audioClip, int _numLoops, int _volume)
	{
		if (audioSource != null)
		{
			clip = _audioClip;
			audioSource.clip = _audioClip;
			// The requested volume and the absolute volume for this channel's type are both
			// percentages multiplied together; for example, 80 and 50 give 0.8 * 0.5 = 0.4.
			int absVol = global::LORMETRO.Globals.SOUND.GetVolumeAbsolute(global::LORMETRO.CSound.ChannelToType(index));
			audioSource.volume = _volume * 0.01f * (absVol * 0.01f);

			state = (int)ChannelState.kActive;

			// Only LOOP_INFINITE turns looping on; any other loop count plays the clip once per
			// Play.
			if (_numLoops == global::LORMETRO.CSound.LOOP_INFINITE)
			{
				audioSource.loop = true;
	}
			else
			{
				audioSource.loop = false;
			}

			return true;
		}

		return false;
	}

	/// <summary>
	/// Returns the channel to its empty state and clears the preempt owner, so after this call any
	/// caller can claim the channel.
	/// </summary>
	public void Unload()
	{
		cleanupTimer = 0f;
		allowCleanup = false;
		audioSource.Stop();
		clip = null;
		audioSource.clip = null;
		state = (int)ChannelState.kUnloaded;
		restoreThisChannel = false;
		forcedStop = false;
		isPaused = false;
		isLostFocusPaused = false;
		preemptFlag = null;
	}

	public bool Play()
	{
		if (audioSource != null)
		{
			// One-shot plays the clip field and leaves audioSource.clip as it is, so overlapping
			// copies can sound together.
			if (playOneShot && !audioSource.loop)
			{
				audioSource.PlayOneShot(clip);
				cleanupTimer = 0f;
				state = (int)ChannelState.kActive;
				isPaused = false;
				forcedStop = false;
				return true;
			}
			else
			{
				// The normal path needs a loaded clip and returns false otherwise.
				if (audioSource.clip != null)
				{
					cleanupTimer = 0f;
					state = (int)ChannelState.kActive;
					isPaused = false;
					forcedStop = false;
					audioSource.Play();
	
					return true;
				}
			}
		}

		return false;
	}

	public bool IsPlaying()
	{
		if (audioSource != null)
		{
			return audioSource.isPlaying;
		}

		return false;
	}

	public bool IsPlaying(string file)
	{
		if ((audioSource != null) && (audioSource.clip != null))
		{
			// Both names are uppercased, so "Door" matches "DOOR"; the file argument is compared
			// against the clip's name.
			return audioSource.isPlaying && audioSource.clip.name.AcroToUpper() == file.AcroToUpper();
		}

		return false;
	}

	public void SetVolume(float leftVol, float rightVol, float masterVolume)
	{
		// Volume is the average of both sides times master, and pan is right minus left; for
		// example, left 1, right 0.5 and master 0.8 give volume 0.6 and pan -0.5.
		float volume = (leftVol + rightVol) * 0.5f;
		volume *= masterVolume;

		if (audioSource != null)
		{
			audioSource.volume = volume;
			audioSource.pan = -leftVol + rightVol;
		}
	}

	public float GetVolume()
	{
		if (audioSource != null)
		{
			return audioSource.volume;
		}

		return 0f;
	}

	/// <summary>
	/// Pauses rather than stops so Restore can continue playback; a channel that is not playing is
	/// left untouched and will not be marked for restore.
	/// </summary>
	public void SaveAndStop()
	{
		if (audioSource != null)
		{
			if (audioSource.isPlaying)
			{
				restoreThisChannel = true;
				isLostFocusPaused = false;
				audioSource.Pause();
				isPaused = true;
				state = (int)ChannelState.kStopped;
			}
		}
	}

	public void Restore()
	{
		// Acts only on a channel that SaveAndStop left stopped and flagged.
		if ((restoreThisChannel) && (state == (int)ChannelState.kStopped))
		{
			if (audioSource != null)
			{
				audioSource.Play();
				isPaused = false;
				isLostFocusPaused = false;
				forcedStop = false;
				state = (int)ChannelState.kActive;
				restoreThisChannel = false;
			}
		}
	}

	/// <summary>
	/// Does nothing if the channel is already paused or not playing.
	/// </summary>
	public void Pause()
	{
		if ((audioSource != null) && (!isPaused) && (audioSource.isPlaying))
		{
			isPaused = true;
			isLostFocusPaused = false;
			audioSource.Pause();
		}
	}

	public void Resume()
	{
		if ((audioSource != null) && (isPaused) && (!isLostFocusPaused) && (!audioSource.isPlaying))
		{
			isPaused = false;
			isLostFocusPaused = false;
			forcedStop = false;
			audioSource.Play();
		}
	}

	/// <summary>
	/// The first call pauses an active channel; a second call while it is still paused unloads it.
	/// </summary>
	public void PauseAbandoned()
	{
		if (state == (int)ChannelState.kActive)
		{
			if (isPaused)
			{
				Unload();
			}
			else
			{
				Pause();
			}
		}
	}

	public void UnpauseAbandoned()
	{
		if ((state == (int)ChannelState.kActive) && (isPaused))
		{
			Resume();
		}
	}

	public bool? GetPreempt()
	{
		return preemptFlag;
	}

	public void SetPreempt(bool? preempt)
	{
		preemptFlag = preempt;
	}

	/// <summary>
	/// Muting pauses the channel through SaveAndStop, so IsMuted stays true until Restore or Unload
	/// clears restoreThisChannel.
	/// </summary>
	public void Mute(bool mute)
	{
		if (audioSource != null)
		{
			if (mute)
			{
				SaveAndStop();
			}
			else
			{
				Restore();
			}
		}
	}

	public bool IsMuted()
	{
		return restoreThisChannel;
	}

	public bool IsPaused()
	{
		return isPaused;
	}

	public bool IsActive()
	{
		return state == (int)ChannelState.kActive;
	}

	public bool IsSilenced()
	{
		return state == (int)ChannelState.kSilenced;
	}

	/// <summary>
	/// True only when the flag is set and equals the caller's value; a flag of true with a preempt
	/// of true gives true, while a null flag always gives false.
	/// </summary>
	public bool OwnsChannel(ref bool preempt)
	{
		return (preemptFlag == preempt) && (preemptFlag != null);
	}

	public void Unregister(ref bool preempt)
	{
		if ((preemptFlag == preempt) && (preemptFlag != null))
		{
			preemptFlag = null;
		}
	}

	/// <summary>
	/// Acts only on active channels; setting the state after Unload leaves the channel stopped
	/// rather than unloaded, and because the restore flag is cleared, Restore will not restart it.
	/// </summary>
	public void Stop()
	{
		if (state == (int)ChannelState.kActive)
		{
			if (preemptFlag != null)
			{
				preemptFlag = true;
			}

			if (audioSource != null)
			{
				audioSource.Stop();
			}

			Unload();

			state = (int)ChannelState.kStopped;
		}
	}

	#endregion

	/// <summary>
	/// Returns 0 when no clip is loaded.
	/// </summary>
	public float GetDuration()
	{
		if ((audioSource != null) && (audioSource.clip != null))
		{
			return audioSource.clip.length;
		}

		return 0.0f;
	}

}
