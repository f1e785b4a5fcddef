/*
 * Manages character-scene prefabs driven by clip ids, creating them on demand and retiring them
 * once they stop being drawn. The constructor reads clip-to-prefab rows and clip lengths from
 * CSV/Clips, and clip redirections from CSV/XSEXCEPTIONS. Each frame expects PreUpdate, then
 * Render for each clip to show, then Update. Render sets shouldRender and drives the
 * AnimationControllers; UpdatePrefabs activates flagged objects, deactivates unflagged ones and
 * destroys those left unrendered too long. The frame helpers find the live summary by its current
 * clip and call Render to create it when it is missing.
 */
using System.Collections.Generic;
using UnityEngine;

public class AnimatedPrefabMan
{
	/// <summary>
	/// Cached state for one instantiated prefab, keyed in prefabs by its full resource path; clip
	/// is the clip id it is playing, or empty right after loading.
	/// </summary>
	private class Summary
	{
		public GameObject obj;
		public string prefabName;
		public string clip;
		public bool shouldRender;
		public int framesSinceLastRender;
		public AnimationController[] animationControllers;
		public bool paused;
	}
	/// <summary>
	/// Number of UpdatePrefabs calls a summary may go without being rendered before it is
	/// destroyed; Render also calls UpdatePrefabs, so the count can rise more than once per frame.
	/// </summary>
	private int THRESHOLD = 900;
	/// <summary>
	/// True only while Render is loading a new prefab, instantiating it and loading its
	/// controllers' clips.
	/// </summary>
	public static bool s_loading = false;
	float lastDisabledTime = 0;
	Dictionary<string,Summary> prefabs = new Dictionary<string, Summary>();
	/// <summary>
	/// Clip id to prefab name; clipLength holds the frame count from the same CSV row; both are
	/// keyed by the AcroToUpper form of the clip id.
	/// </summary>
	Dictionary<string,string> clipToPrefab = new Dictionary<string,string>();
	Dictionary<string,int> clipLength = new Dictionary<string, int>();
	/// <summary>
	/// Clip id to the replacement clip id that is played and searched for in its place.
	/// </summary>
	Dictionary<string,string> xsheetExceptions = new Dictionary<string,string>();

	float animationLoadDelay = 1.0f;

	int frame = 0;

	public AnimatedPrefabMan(){
		
		TextAsset txt = Resources.Load("CSV/Clips") as TextAsset;		
		// Splitting on both '\r' and '\n' with empty entries removed accepts either line ending
		// and skips blank lines.
		string[] lines = txt.text.Split(new char[]{'\n', '\r'}, System.StringSplitOptions.RemoveEmptyEntries);

		foreach(string line in lines) {
			string[] cols = line.Split(new char[]{','});
			
			// Rows are clip,length,prefab and other column counts are ignored; a repeated clip id
			// is logged and the first row kept. The row "a,120,b" maps clip a to prefab b with
			// length 120, and Convert.ToInt32 throws if the middle column is not an integer.
			if(cols.Length == 3) {
				if(clipToPrefab.ContainsKey(cols[0].AcroToUpper())) {
					Debug.Log("dupe " + cols[0].AcroToUpper());
				}
				else {
					clipToPrefab.Add(cols[0].AcroToUpper(), cols[2].AcroToUpper());
					clipLength.Add(cols[0].AcroToUpper(), System.Convert.ToInt32(cols[1]));	
				}		
			}
		}

		TextAsset txt2 = Resources.Load("CSV/XSEXCEPTIONS") as TextAsset;		
		lines = txt2.text.Split(new char[]{'\n', '\r'}, System.StringSplitOptions.RemoveEmptyEntries);
		
		foreach(string line in lines) {
			string[] cols = line.Split(new char[]{','});
			
			// Rows are clip,replacement; a repeated clip is logged and the first row kept.
			if(cols.Length == 2) {
				if(xsheetExceptions.ContainsKey(cols[0].AcroToUpper())) {
					Debug.Log("xsheetExceptions dupe " + cols[0].AcroToUpper());
				}
				else {
					xsheetExceptions.Add(cols[0].AcroToUpper(), cols[1].AcroToUpper());	
				}				
			}
		} 	
	}

	public void KillAllAnimatedPrefabsOnEnvironmentTransition()
	{
		Debug.Log("Killin!");
		// With true, UpdatePrefabs unloads clips and destroys every cached prefab whatever its
		// shouldRender flag.
		UpdatePrefabs(true);
	}

    /// <summary>
    /// Expects the id already in the AcroToUpper form used for keys; the redirection is applied
    /// first, and -1 means no length is known.
    /// </summary>
    public int GetClipLength(string id)
    {
		string useID = "";
		if(xsheetExceptions.ContainsKey(id))
		{
			useID = xsheetExceptions[id];
		}
		else
		{
			useID = id;
		}
				
		if(clipLength.ContainsKey(useID))
		{					
        	return clipLength[useID];
		}
		
		return -1;
    }

	public void Render(string id, bool paused)
	{
		// Taken before any early return; it becomes the object's z position below.
		float depth = DepthRender.GetNextRenderZ(true, false, false, false);
		
		
		// cut somehow, maybe make id include //
		id = id.Substring(0,id.Length - 3);
		
		// The id has lost its last three characters above, so "walk_xs" is searched as "walk"; an
		// id shorter than three characters makes Substring throw.
		Summary summary = null;
		
		// Matches the stripped id, before redirection, against each summary's current clip; a miss
		// goes on to resolve and, if needed, load the prefab.
		summary = _FindSumByClip(id);
		
		if(summary == null)
		{
			// not already in use //
			
			
			// first load prefab gameobject //
			string folderLoc = "Prefabs/CharacterScenes/";	
			
			// The 4:3 layout uses the first folder; otherwise uiFrameRight picks one of the two
			// 16x10 folders.
			if(!LORMETRO.Globals.APP.fourByThree)
			{
				if(LORMETRO.Globals.APP.uiFrameRight)
				{
					folderLoc = "Prefabs/16x10/CharacterScenes_Right/";
				}
				else
				{				
					folderLoc = "Prefabs/16x10/CharacterScenes/";
				}
			}
			
			string prefabName;
			
			// Falls back to the prefab of the redirected clip; an id in neither table is not
			// drawn, and a redirection to a clip with no Clips row throws KeyNotFoundException.
			if(!clipToPrefab.ContainsKey(id.AcroToUpper()))
			{		
				if(xsheetExceptions.ContainsKey(id.AcroToUpper()))
				{
					prefabName = folderLoc + clipToPrefab[xsheetExceptions[id.AcroToUpper()]];
				}
				else
				{				
					return;
				}
			}
			else
			{
				prefabName = folderLoc + clipToPrefab[id.AcroToUpper()];
			}	
			
			// One instance is shared per resource path, so several clips mapping to the same
			// prefab reuse it; an entry whose object is gone is not drawn.
			if(prefabs.ContainsKey(prefabName) )
			{
				summary = prefabs[prefabName];	
				
				if(summary.obj == null)
				{
					return;
				}				
			}
			else
			{				
				summary = new Summary();
				
				summary.obj = null;
				summary.animationControllers = null;			
				summary.framesSinceLastRender = 0;
				summary.prefabName = prefabName;			
				summary.clip = id;
				summary.paused = false;
			
				s_loading = true;
				GameObject goPrefab = Resources.Load(prefabName) as GameObject;
				
				summary.obj = GameObject.Instantiate(goPrefab) as GameObject;	
				
				// Play, fidget and pause calls below go to each AnimationController found under
				// the instance here.
				summary.animationControllers = summary.obj.GetComponentsInChildren<AnimationController>();
				
				foreach(AnimationController ac in summary.animationControllers)
				{
					ac.LoadAnimationClips();
				}
				
				if(summary.animationControllers.Length == 0)
				{
					Debug.LogError("no animation controller found for " + summary.obj.name);
				}
								
				// Clearing clip makes the comparison below see a change, so the first Render plays
				// the clip.
				summary.clip = string.Empty;
				
				s_loading = false;
				
				prefabs.Add(summary.prefabName, summary);
			}			
		}			
		
		if(summary.obj == null)
		{
			return;
		}
	
		string useID = _GetUseID(id);			
		
		// PlayClip restarts playback only when the clip differs from the current one or when a
		// paused prefab is being unpaused.
		if(summary.clip != useID || (!paused && summary.paused))
		{
			summary.clip = useID;
			foreach(AnimationController ac in summary.animationControllers)
			{
				ac.PlayClip(useID);
			}
		}
		
		foreach(AnimationController ac in summary.animationControllers)
		{
			ac.TurnOnFidget(useID);
		}
		
		
		// Marks the prefab as drawn for UpdatePrefabs and raises the global char3dInView flag.
		summary.shouldRender = true;					
		LORMETRO.Globals.APP.char3dInView = true;						
		if( paused)
		{
			foreach(AnimationController ac in summary.animationControllers)
			{
				ac.Pause(useID);
			}
			
			summary.paused = true;
		}
		else
		{
			foreach(AnimationController ac in summary.animationControllers)
			{
				ac.UnPause(useID);
			}
			
			summary.paused = false;
		}
		// Only z changes; x and y keep the prefab's own position.
		summary.obj.transform.position = new Vector3(summary.obj.transform.position.x , summary.obj.transform.position.y, depth);
		
		
		// Prefabs whose Render call comes later this frame are still unflagged at this point, so
		// this pass can deactivate them until their own call.
		UpdatePrefabs(false);
		
		// End-ish //
		foreach(AnimationController ac in summary.animationControllers)
		{
			ac.TurnOnFidget(useID);
		}
	}
	
	
	public void PreUpdate(){
		// PreUpdate clears every flag, even with no prefabs left, and Render sets them again for
		// whatever is drawn this frame. Anything not rendered is then deactivated by UpdatePrefabs.
		LORMETRO.Globals.APP.char3dInView = false;
		foreach(Summary summary in prefabs.Values)
		{
			summary.shouldRender = false;		
		}
	}
	
	public void Update(){
		UpdatePrefabs(false);
	}
	
	/// <summary>
	/// Without killThemAll, each object's active state is matched to shouldRender, the idle counter
	/// of rendered summaries is reset and the others' counters rise. A summary past THRESHOLD, or
	/// every summary under killThemAll, has its clips unloaded and its object destroyed. With
	/// THRESHOLD 900, an unflagged prefab is deactivated on the first call and destroyed on the
	/// call that raises its counter to 901.
	/// </summary>
	private void UpdatePrefabs(bool killThemAll)
	{		
		bool animationsLoadedAndDelayPassed = Time.timeSinceLevelLoad - lastDisabledTime > animationLoadDelay;
		animationsLoadedAndDelayPassed = true;
		
		bool somethingDisabledOrDestroyed = false;
		// Removals wait until after the loop because the Dictionary cannot change while its Values
		// are enumerated.
		List<string> summariesToDestroy = new List<string>();
		foreach(Summary summary in prefabs.Values)
		{			
			if(!killThemAll)
			{
				if(summary.shouldRender && !summary.obj.active && animationsLoadedAndDelayPassed)
				{
					summary.obj.SetActiveRecursively(true);
				}
				
				if(!summary.shouldRender && summary.obj.active)
				{
					summary.obj.SetActiveRecursively(false);		
					lastDisabledTime = Time.timeSinceLevelLoad;
					somethingDisabledOrDestroyed = true;
				}
			}
			
			if(summary.shouldRender && !killThemAll)
			{
				summary.framesSinceLastRender = 0;	
			}
			else
			{
				summary.framesSinceLastRender++;
				if(summary.framesSinceLastRender > THRESHOLD || killThemAll)
				{
					foreach(AnimationController ac in summary.animationControllers)
					{
						ac.UnloadAnimationClips();
					}

					GameObject.Destroy(summary.obj);
					summariesToDestroy.Add(summary.prefabName);
					somethingDisabledOrDestroyed = true;
				}
			}
		}
		
		foreach(string destroyableSummaryRef in summariesToDestroy)
		{
			prefabs.Remove(destroyableSummaryRef);
		}

		// UnityGame.Cleanup runs once per call, and only when something was deactivated or
		// destroyed.
		if(somethingDisabledOrDestroyed)
		{
			UnityGame.Cleanup();
		}
		
		frame++;
	}
	


	
	#region derp
    /// <summary>
    /// Reads the frame of the first controller. On a miss, Render is called with the redirected id
    /// plus "_xs", so Render strips the same suffix again, and the search is repeated.
    /// </summary>
    public int GetFrame(string id)
    {
		// cut somehow, maybe make id include //
		id = id.Substring(0,id.Length - 3);
		// Suffix already stripped above; redirection is applied before searching because summaries
		// store the redirected clip.
		id = _GetUseID(id);	

		Summary summary = _FindSumByClip(id);
		
		if(summary == null)
		{
			Render(id + "_xs", false);
			summary = _FindSumByClip(id);
		}		
		
		if(summary == null)
		{
			Debug.LogError("REALLY can't find " + id + " anywhere in summary list");
			return 0;
		}
		// Throws if the summary has no controllers.
		return summary.animationControllers[0].GetFrame();		
    }	
	
    /// <summary>
    /// Same lookup and create-on-miss as GetFrame, but the frame is set on each controller of the
    /// prefab; a failed lookup logs and changes nothing.
    /// </summary>
    public void SetFrame(string id, int frame)
    {
		// cut somehow, maybe make id include //
		id = id.Substring(0,id.Length - 3);		
		id = _GetUseID(id);	
		Summary summary = _FindSumByClip(id);
			
		if(summary == null)
		{
			Render(id + "_xs", false);
			summary = _FindSumByClip(id);			
		}

		if(summary == null)
		{
			Debug.LogError("REALLY can't find " + id + " anywhere in summary list");
			return;
		}		
		
		foreach(AnimationController ac in summary.animationControllers)
		{
			ac.SetFrame(id, frame);
		}		
    }
	
    /// <summary>
    /// Strips the suffix and normalizes case for GetClipLength, so an unknown clip gives -1.
    /// </summary>
    public int GetFrameCount(string id)
    {
		// cut somehow, maybe make id include //
		id = id.Substring(0,id.Length - 3);
		
        return GetClipLength(id.AcroToUpper());
    }
	
    /// <summary>
    /// A clip with no live summary counts as finished, and this never creates one; otherwise it is
    /// done when the first controller has stopped playing.
    /// </summary>
    public bool IsDone(string id)
    {		
		// cut somehow, maybe make id include //
		id = id.Substring(0,id.Length - 3);		
		id = _GetUseID(id);	
		
		Summary summary = _FindSumByClip(id);
		
		if(summary == null)
		{
			return true;
		}

		return !summary.animationControllers[0].isPlaying;
    }	

	
	
	#endregion
	
	/// <summary>
	/// Linear search by current clip; if several summaries share one clip, the first in enumeration
	/// order is returned.
	/// </summary>
	private Summary _FindSumByClip(string id)
	{
		foreach(Summary summary in prefabs.Values)
		{
			if(summary.clip == id)
			{
				return summary;
			}
		}
		
		return null;
	}
	
	
	/// <summary>
	/// Returns the redirection target if one exists, else the id unchanged and not case-normalized.
	/// </summary>
	private string _GetUseID(string id)
	{
		if(xsheetExceptions.ContainsKey(id.AcroToUpper()))
		{
			return xsheetExceptions[id.AcroToUpper()];
		}

		return id;
	}
}
