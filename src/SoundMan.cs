/*
 * Plays sound through a fixed set of channels. Each channel is an AudioSource on its own child
 * GameObject of the given UnitySound, wrapped in a UnitySoundChannel. The constructor reads
 * CSV/AudioDictionary, which maps sound names to Resources paths, and then creates
 * CSound.CHANNEL_COUNT channels. LoadSound resolves a name through that map, empties the channel
 * and hands it the loaded clip. Most other methods forward to the wrapper at the given index,
 * which must lie in 0..CHANNEL_COUNT-1.
 */
using System.Collections.Generic;
using UnityEngine;
using System;

[Serializable]
public class SoundMan
{
	private UnitySoundChannel[] soundChannels;
	
	/// <summary>
	/// Keys are the AcroToUpper form of the first CSV column; values are Resources paths used as
	/// given.
	/// </summary>
	Dictionary<string, string> audioDictionary = new Dictionary<string, string>();

	public SoundMan(UnitySound unitySound)
	{
		// A repeated name makes Dictionary.Add throw, and the catch only logs it: rows read before
		// the repeat stay loaded, later rows are dropped, and channel creation below still runs.
		try
		{
			TextAsset audioTxt = Resources.Load("CSV/AudioDictionary", typeof(TextAsset)) as TextAsset;
			
			if (audioTxt != null)
			{
				string[] audioLines = audioTxt.text.Split(new char[]{'\n', '\r'}, System.StringSplitOptions.RemoveEmptyEntries);
		
				foreach(string line in audioLines)
				{
					string[] cols = line.Split(new char[]{','});
					
					if(cols.Length == 2)
					{
						audioDictionary.Add(cols[0].AcroToUpper(), cols[1]);
					}
				}
			}
			else
			{
				Debug.LogError("Unable to load Audio Dictionary!");
			}
		}
		catch (Exception)
		{
			Debug.LogError("Unable to load Audio Dictionary!");
		}
		
		//Create Channels (each with its own game object)
		soundChannels = new UnitySoundChannel[LORMETRO.CSound.CHANNEL_COUNT];
		
		for (int i = 0; i < LORMETRO.CSound.CHANNEL_COUNT; i++)
		{
			// The object name is the channel index, a space, then the channel name from
			// GetChannelName.
			GameObject go = new GameObject(i.ToString() +" "+ LORMETRO.SoundChannel.GetChannelName(i));
			go.transform.parent = unitySound.transform;

			AudioSource source = go.gameObject.AddComponent<AudioSource>();
			
			soundChannels[i] = new UnitySoundChannel(source, i); 
		}
	}
	
	public void UpdateChannel(int channel)
	{
		soundChannels[channel].Update();
	}

	public bool LoadSound(string file, int channel, int numLoops, int volume)
	{		
		// An unknown name returns false before unloading, so the channel keeps what it had.
		if(audioDictionary.ContainsKey(file.AcroToUpper()) == false)
		{		
			Debug.LogError("Cannot find file '"+file+"'!");
			return false;
		}

		UnitySoundChannel source = soundChannels[channel];
		// The channel is emptied before the new clip loads, so a failed Resources.Load leaves it
		// with nothing.
		UnloadChannel(channel);

		AudioClip ac = Resources.Load(audioDictionary[file.AcroToUpper()], typeof(AudioClip)) as AudioClip;

		if (ac != null)
		{
			return source.Load(ac, numLoops, volume);
		}
		else
		{
			Debug.LogError("Cannot load audio file: '" +file+ "'!");
			return false;
		}
	}

	public void UnloadChannel(int channel)
	{
		soundChannels[channel].Unload();
	}

	public bool PlaySound(int channel, bool restart)
	{		
		// Plays only when restart is true; otherwise nothing happens and false is returned.
		if (restart)
			return soundChannels[channel].Play();

		return false;
	}

	public float GetSoundDuration(string fileName)
	{				
		// A clip already loaded on a channel is measured there first; otherwise it is loaded by
		// name, and an unknown or unloadable name logs and returns 0.
		for(int i = 0; i < LORMETRO.CSound.CHANNEL_COUNT; i++)
		{			
			if(soundChannels[i].GetClipName().AcroToUpper() == fileName.AcroToUpper())
			{
				return soundChannels[i].GetDuration();
			}
		}		
		if (audioDictionary.ContainsKey(fileName.AcroToUpper()))
		{
			AudioClip ac = Resources.Load(audioDictionary[fileName.AcroToUpper()], typeof(AudioClip)) as AudioClip;

			if (ac != null)
			{
				return ac.length;
			}
		}
		Debug.LogError("Unable to get length of clip '" + fileName + "'!");
		return 0;
	}

	public bool IsChannelPlaying(int channel)
	{
		return soundChannels[channel].IsPlaying();
	}

	public bool IsChannelPlaying(int channel, string file)
	{
		return soundChannels[channel].IsPlaying(file);
	}

	public void SetChannelVolume(int channel, float leftVol, float rightVol, float masterVolume)
	{
		soundChannels[channel].SetVolume(leftVol, rightVol, masterVolume);
	}

	public float GetChannelVolume(int channel)
	{
		return soundChannels[channel].GetVolume();
	}

	public void SaveAndStopChannel(int channel)
	{
		soundChannels[channel].SaveAndStop();
	}

	public void RestoreChannel(int channel)
	{
		soundChannels[channel].Restore();
	}

	public void PauseChannel(int channel)
	{
		soundChannels[channel].Pause();
	}

	public void ResumeChannel(int channel)
	{
		soundChannels[channel].Resume();
	}

	public void PauseAllSound()
	{
		for(int i = 0; i < soundChannels.Length; i++)
			soundChannels[i].Pause();
	}

	public void PauseAbandonedChannel(int channel)
	{
		soundChannels[channel].PauseAbandoned();
	}

	public void UnpauseAbandonedChannel(int channel)
	{
		soundChannels[channel].UnpauseAbandoned();
	}

	public bool? GetPreempt(int channel)
	{
		return soundChannels[channel].GetPreempt();
	}

	public void SetPreempt(int channel, bool? preempt)
	{
		soundChannels[channel].SetPreempt(preempt);
	}

	public void MuteChannel(int channel, bool mute)
	{
		soundChannels[channel].Mute(mute);
	}

	public bool IsChannelMuted(int channel)
	{
		return soundChannels[channel].IsMuted();
	}

	public bool IsChannelPaused(int channel)
	{
		return soundChannels[channel].IsPaused();
	}

	public bool IsChannelActive(int channel)
	{
		return soundChannels[channel].IsActive();
	}

	public bool IsChannelSilenced(int channel)
	{
		return soundChannels[channel].IsSilenced();
	}

	public bool OwnsChannel(int channel, ref bool preempt)
	{
		return soundChannels[channel].OwnsChannel(ref preempt);
	}

	public void UnregisterChannel(int channel, ref bool preempt)
	{
		soundChannels[channel].Unregister(ref preempt);
	}

	public void StopChannel(int channel)
	{
		soundChannels[channel].Stop();
	}
}
