using UnityEngine;

/// <summary>
/// Plays the clips of a 3-D character prefab for AnimatedPrefabMan. A clip runs at the xsheet
/// rate of 15 frames a second for the length that CSV/Clips gives it, and then stops on its last
/// frame.
/// </summary>
public class AnimationController : MonoBehaviour
{
	const float FPS = 15f;

	/// <summary>
	/// Number of controllers that have their clips loaded. While any has, assets are not unloaded.
	/// </summary>
	private static int s_loadedCount = 0;

	public static bool IsConversationActive
	{
		get
		{
			return s_loadedCount > 0;
		}
	}

	/// <summary>
	/// Stays true while the clip is only paused; false once it reached its last frame.
	/// </summary>
	public bool isPlaying;

	private bool clipsLoaded;

	private string currentClip = string.Empty;

	private int frameCount;

	private float clipFrame;

	private bool paused;

	public void LoadAnimationClips()
	{
		if(!clipsLoaded)
		{
			clipsLoaded = true;
			s_loadedCount++;
		}
	}

	public void UnloadAnimationClips()
	{
		if(clipsLoaded)
		{
			clipsLoaded = false;
			s_loadedCount--;
		}
	}

	/// <summary>
	/// Starts the clip from its first frame. Its length is looked up by its upper-cased id.
	/// </summary>
	public void PlayClip(string clipId)
	{
		currentClip = clipId;
		frameCount = FindObjectOfType<UnityGame>().AnimatedPrefabman.GetClipLength(clipId.AcroToUpper());
		clipFrame = 0;
		isPlaying = frameCount > 0;
	}

	/// <summary>
	/// Called on every render; fidgeting is not played here.
	/// </summary>
	public void TurnOnFidget(string clipId)
	{
	}

	public void Pause(string clipId)
	{
		paused = true;
	}

	public void UnPause(string clipId)
	{
		paused = false;
	}

	public int GetFrame()
	{
		return (int)clipFrame;
	}

	/// <summary>
	/// Moves to a frame of the clip, switching to that clip first if another one is playing.
	/// </summary>
	public void SetFrame(string clipId, int frame)
	{
		if(clipId != currentClip)
		{
			PlayClip(clipId);
		}
		clipFrame = frame;
	}

	private void Update()
	{
		if(isPlaying && !paused)
		{
			clipFrame += Time.deltaTime * FPS;

			if(GetFrame() >= frameCount - 1)
			{
				// Stops on the last frame, e.g. frame 29 of a 30-frame clip.
				clipFrame = frameCount - 1;
				isPlaying = false;
			}
		}
	}
}
