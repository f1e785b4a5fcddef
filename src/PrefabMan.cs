/*
 * Creates Unity objects from prefab resources on demand, keyed by the AcroToUpper form of a name,
 * and places them each frame from Nancy transforms, colours and rectangles. Four CSV tables are
 * read at construction: prefab paths, movie lengths, animation exceptions, and an overlay map that
 * swaps a name for another depending on the source coordinates. A frame works as PreUpdate
 * clearing the render flags, Render and RenderRectangle marking and positioning objects, then
 * Update activating marked objects, hiding the rest and destroying any left inactive too long.
 * Same-name draws within one frame get extra "[n]"-prefixed instances, and rectangles come from a
 * reusable pool.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using LORMETRO;

public class PrefabMan
{
	public PrefabMan(AnimatedPrefabMan animatedPrefabMan)
	{
		// All four tables are filled before any Load call can use them; a missing CSV resource
		// makes the `as TextAsset` cast yield null, so reading its text throws and construction
		// fails.
		this.animatedPrefabMan = animatedPrefabMan;
		_LoadMovieLengths();
		_LoadPrefabPaths();
		_LoadAnimExceptions();
		_LoadMultisourceOverlayLookups();
	}
	
	/// <summary>
	/// Update destroys an inactive object once its counter exceeds this value, so on the 301st
	/// consecutive inactive Update.
	/// </summary>
	static int PURGE_THRESHOLD = 300;

	public void		PreUpdate()
	{
		// Clearing shouldRender means only objects that Render or RenderRectangle marks again this
		// frame stay visible; resetting renderCount lets the first draw of a name use the base
		// instance and later draws use duplicates.
		foreach(PrefabSummary sum in prefabs.Values)
		{
			sum.shouldRender = false;
			sum.renderCount = 0;
		}
		// The rectangle pool is reused from its first entry each frame.
		rectangleCount = 0;
	}
	
	public void		Update()
	{
		// Render skips CEL_Generator ids while this flag is set, so that suppression lasts until
		// the next Update.
		if(LORMETRO.Lever.CAR.Summary.firstFrameInNode)
		{
			LORMETRO.Lever.CAR.Summary.firstFrameInNode = false;
		}
		List<PrefabSummary> purge = new List<PrefabSummary>();
		foreach(PrefabSummary sum in prefabs.Values)
		{
			if(sum.obj.active)
			{
				// An active object nobody marked this frame is deactivated and pushed out to z
				// 1000.
				if(!sum.shouldRender)
				{
					sum.obj.SetActiveRecursively(false);
					sum.obj.transform.position = new Vector3(sum.obj.transform.position.x,
												             sum.obj.transform.position.y,
												             1000f);
				}
			}
			else
			{
				// A hidden object that was marked comes back on with its idle counter reset.
				if(sum.shouldRender)
				{
					sum.obj.SetActiveRecursively(true);
					sum.framesWithoutRendering = 0;
				}
			}
			// Checked after the toggles above, so an object deactivated in this Update already
			// counts its first idle frame.
			if(!sum.obj.active)
			{
				sum.framesWithoutRendering++;
				if(sum.framesWithoutRendering > PURGE_THRESHOLD)
				{
					purge.Add(sum);
				}
			}
		}
		// Doomed objects are gathered first because removing entries from prefabs while
		// enumerating its Values would throw.
		foreach(PrefabSummary sum in purge)
		{
			UnityEngine.Object.Destroy(sum.obj);
			// Removed under the AcroToUpper form of shortName, the same form used as key when Load
			// and RenderRectangle added it.
			prefabs.Remove(sum.shortName.AcroToUpper());
			// Purged rectangles also leave the pool so RenderRectangle never hands out a destroyed
			// object.
			if(rectangleList.Contains(sum))
			{
				rectangleList.Remove(sum);
			}
		}
	}
	
	void	_LoadMovieLengths()
	{
		TextAsset textAsset = Resources.Load("CSV/Movies") as TextAsset;
		// Each line is "name,frames"; lines without exactly two fields are skipped, a repeated
		// name makes Dictionary.Add throw and a non-numeric count makes Convert.ToInt32 throw.
		string[] lines = textAsset.text.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
		foreach(string line in lines)
		{
			string[] parts = line.Split(new char[] { ',' });
			if(parts.Length == 2)
			{
				lengths.Add(parts[0].AcroToUpper(), Convert.ToInt32(parts[1]));
			}
		}
	}
	
	void	_LoadAnimExceptions()
	{
		TextAsset textAsset = Resources.Load("CSV/ANIMEXCEPTIONS") as TextAsset;
		// Commas split too, so every field on every line becomes its own entry, later matched by
		// substring in Load.
		string[] lines = textAsset.text.Split(new char[] { '\n', '\r', ',' }, StringSplitOptions.RemoveEmptyEntries);
		animExceptions = new string[lines.Length];
		for(int i = 0; i < animExceptions.Length; i++)
		{
			animExceptions[i] = lines[i].AcroToUpper();
		}
	}
	
	void	_LoadPrefabPaths()
	{
		TextAsset textAsset = Resources.Load("CSV/Prefabs") as TextAsset;
		
		// Each line is "name,path"; unlike the movie table, the first entry for a name wins and
		// later duplicates are skipped.
		string[] lines = textAsset.text.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
		foreach(string line in lines)
		{
			string[] parts = line.Split(new char[] { ',' });
			if(parts.Length == 2)
			{
				if(paths.ContainsKey(parts[0].AcroToUpper()))
					continue;
				
				paths.Add(parts[0].AcroToUpper(), parts[1].AcroToUpper());
			}
		}
	}
	
	/// <summary>
	/// Holds parsed fields only while building the key; the dictionary stores just the integer key.
	/// </summary>
	class OverlayKey
	{
		public string oldName;
		public int x;
		public int y;
	}
	
	void 	_LoadMultisourceOverlayLookups()
	{
		TextAsset textAsset = Resources.Load("CSV/MultiSourceOverlayMap") as TextAsset;
		string content = textAsset.text;
		// Each line is "oldName,x,y,newName"; a line with fewer than four fields throws.
		// Int32.GetHashCode returns the value itself, so the key is the name hash plus x*10000
		// plus y, for example x=3, y=7 adds 30007. Load, Render and _GetSum compute the same sum,
		// so all four must stay identical. newName is stored as written.
		string[] lines = content.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
		foreach(string line in lines)
		{
			string[] parts = line.Split(new char[] { ',' });
			OverlayKey key = new OverlayKey();
			key.oldName = parts[0].AcroToUpper();
			key.x = Convert.ToInt32(parts[1]);
			key.y = Convert.ToInt32(parts[2]);
			multiOverlayLookup.Add(key.oldName.GetHashCode() + (key.x * 10000).GetHashCode() + key.y.GetHashCode(), parts[3]);
		}
	}

	/// <summary>
	/// Per-instance state of one created object, whether a prefab, a duplicate or a pooled
	/// rectangle.
	/// </summary>
	class PrefabSummary
	{
		public GameObject		obj;
		public bool				shouldRender;
		public int				framesWithoutRendering;
		public string			path;
		public MobileMovieTexture		movie;
		public string			shortName;
		public float			alpha;
		public bool				movieStarted;
		public float			xsize;
		public float			ysize;
		public int				renderCount;
		PrefabSummary			nextSummary;
		public bool				hasBeenModified;
	}
	
	/// <summary>
	/// Keys are the AcroToUpper form of shortName, duplicates and rectangles included.
	/// </summary>
	Dictionary<string, PrefabSummary>	prefabs = new Dictionary<string, PrefabSummary>();
	/// <summary>
	/// Pool entries in creation order; rectangleCount indexes into it during a frame.
	/// </summary>
	List<PrefabSummary>					rectangleList = new List<PrefabSummary>();
	
	/// <summary>
	/// Names already reported as missing, so each is logged once.
	/// </summary>
	List<string> thingsThatDontExist = new List<string>();
	
	// ================================
	public bool		Load(string shortname, int sourceX, int sourceY, int duplicateCount)
	{
		// Returns false for a null name or a path Resources cannot load, and true when the
		// instance already exists or when the name has no path entry, in which case nothing is
		// added and Render falls back to the animated manager.
		if(shortname == null)
			return false;
		
		int hash = shortname.AcroToUpper().GetHashCode() + (sourceX * 10000).GetHashCode() + sourceY.GetHashCode();
		if(multiOverlayLookup.ContainsKey(hash))
			shortname = multiOverlayLookup[hash];
		
		string nameToUse = shortname;
		// A count of 2 gives "[2]name"; the path still comes from the bare name, so a duplicate is
		// another copy of the same prefab.
		if(duplicateCount > 0)
			nameToUse = "[" + duplicateCount + "]" + shortname;
		
		if(prefabs.ContainsKey(nameToUse.AcroToUpper()))
			return true;
			
		if(!paths.ContainsKey(shortname.AcroToUpper()))
		{
			if(!thingsThatDontExist.Contains(shortname.AcroToUpper()))
			{
				thingsThatDontExist.Add(shortname.AcroToUpper());
				Debug.Log("can't find prefab for " + shortname + " at" + sourceX + "," + sourceY);
			}
			return true;
		}
		
		PrefabSummary sum = new PrefabSummary();
		sum.path = paths[shortname.AcroToUpper()];
		sum.shortName = nameToUse;
		
		
		// In the 16:10 layout with the frame on the right, names containing any exception entry
		// load from the right-hand character scenes folder instead of their table path.
		if(Globals.APP.uiFrameRight && !Globals.APP.fourByThree)
		{
			foreach(string exception in animExceptions)
			{
				if(shortname.AcroToUpper().Contains(exception))
				{
					sum.path = "PREFABS/16X10/CHARACTERSCENES_RIGHT/" + shortname.AcroToUpper();
				}
			}
		}
		UnityEngine.Object obj = Resources.Load(sum.path);
		if(obj == null)
		{
			if(!thingsThatDontExist.Contains(shortname))
			{
				thingsThatDontExist.Add(shortname);
				Debug.Log ("Can't instantiate " + shortname + " Resources does not contain '" + sum.path + "'");
			}
			return false;
		}
		sum.obj = GameObject.Instantiate(obj) as GameObject;
		// A random suffix from 0 to 999 is added to the object name; the name checks in
		// _UpdateUnityObjectUsingTRS use Contains, so the suffix does not affect them.
		sum.obj.name = nameToUse + UnityEngine.Random.Range(0, 1000);
		sum.obj.transform.position = new Vector3(sum.obj.transform.position.x,
										         sum.obj.transform.position.y,
										         1f);
		// New objects start hidden; Update shows them once Render marks them.
		sum.obj.SetActiveRecursively(false);
		sum.shouldRender = false;
		sum.framesWithoutRendering = 0;
		// -1 is no valid alpha, so the first Render always pushes its alpha to the material.
		sum.alpha = -1f;
		sum.movie = sum.obj.GetComponent<MobileMovieTexture>();
		sum.movieStarted = false;
		// The prefab's own scale is kept as base size, because later Render calls overwrite
		// localScale.
		sum.xsize = sum.obj.transform.localScale.x;
		sum.ysize = sum.obj.transform.localScale.y;
		if(prefabs.ContainsKey(nameToUse.AcroToUpper()))
			Debug.Log ("containskey" + nameToUse.AcroToUpper());

		prefabs.Add(nameToUse.AcroToUpper(), sum);
		return true;
	}

	public void Remove(string id, int sourceX, int sourceY)
	{
		// Uses the same overlay substitution as Render; an unknown id does nothing.
		PrefabSummary sum = _GetSum(id, sourceX, sourceY);
		if(sum == null)
		{
			return;
		}
		UnityEngine.Object.Destroy(sum.obj);
		prefabs.Remove(sum.shortName.AcroToUpper());
	}
	
	public void  	Render(string 					id,
					        LORMETRO.NancyColor 				color,
						    LORMETRO.NancyTRS				trs,
						    float 						z,
							int							sourceX,
							int							sourceY,
							LORMETRO.NancyRect overrideDest,
							bool						loopMovie = false,
						    bool 						isUI = false,
							bool 						isMovie = false,
							bool						invDrag = false)
	{
		// Skips CEL_Generator drawing until Update clears the first-frame flag.
		if(LORMETRO.Lever.CAR.Summary.firstFrameInNode && id != null && id.Contains("CEL_Generator"))
			return;

		
		if(id == null)
			return;
		
		// we have a lookup for overlays
		// this is used to allow the same name with multiple overlays and still draw correctly
		int hash = id.AcroToUpper().GetHashCode() + (sourceX * 10000).GetHashCode() + sourceY.GetHashCode();
		if(multiOverlayLookup.ContainsKey(hash))
			id = multiOverlayLookup[hash];
		// Objects are loaded lazily on first draw.
		if(!prefabs.ContainsKey(id.AcroToUpper()))
		{
			if(!Load(id, sourceX, sourceY, 0))
				return;
		}
		
		// Load returned true without creating anything because the name has no path entry, so the
		// draw goes to the animated manager with an "_xs" suffix.
		if(!prefabs.ContainsKey(id.AcroToUpper()))
		{
			animatedPrefabMan.Render(id + "_xs", false);
			return;
		}
		PrefabSummary sum = prefabs[id.AcroToUpper()];
		// Counts draws of the base name this frame: three Render calls for one id use the base
		// object, then "[2]ID", then "[3]ID", each keeping its own position.
		sum.renderCount++;
		if(sum.renderCount > 1)
		{
			string dupeKey = "[" + sum.renderCount + "]" + id.AcroToUpper();
			if(prefabs.ContainsKey(dupeKey.AcroToUpper()))
				sum = prefabs[dupeKey.AcroToUpper()];
			else
			{
				if(!Load(id, sourceX, sourceY, sum.renderCount))
					return;
				sum = prefabs[dupeKey.AcroToUpper()];
			}
		}
		// Material alpha is only written when it changes; movie objects never get it.
		if(color.a != sum.alpha)
		{
			sum.alpha = color.a;
			
			if(sum.movie == null)
			{
				if(sum.obj.renderer != null)
				{
					sum.obj.renderer.material.SetFloat("_Alpha", color.a);
				}
				else
				{
					// Without a root renderer, the first material of each direct child gets the
					// alpha; children lacking a renderer or materials are logged and skipped.
					for(int i = 0; i < sum.obj.transform.GetChildCount(); i++)
					{
						Transform child = sum.obj.transform.GetChild(i);
						MeshRenderer mesh = child.gameObject.GetComponent<MeshRenderer>();
						if(mesh == null)
						{
							Debug.Log("no mesh renderer with in children on " + sum.obj.name);
							continue;
						}
						if(mesh.materials == null)
						{
							Debug.Log("no mesh renderer with materials in children on " + sum.obj.name);
							continue;
						}
						if(mesh.materials[0] == null)
						{
							Debug.Log("no mesh renderer with materials[0] in children on " + sum.obj.name);
							continue;
						}
						mesh.materials[0].SetFloat("_Alpha", color.a);
					}
				}
			}
		}
		
		// Zero alpha leaves the object unmarked, so Update hides it.
		if(color.a == 0f)
		{
			sum.shouldRender = false;
		}
		else
			sum.shouldRender = true;
		
		// Loop follows each call, but Play runs once per object because movieStarted stays set;
		// RestartMovie is how it plays again.
		if(sum.movie != null)
		{
			sum.movie.Loop = loopMovie;
			if(!sum.movieStarted)
			{
				sum.movieStarted = true;
				sum.movie.Loop = loopMovie;
				sum.movie.Play();
			}
		}
		
		// invDrag is because we do the depth render functions all at once on demand
		// due to just how unique they are
		if(invDrag)
		{
			// Every branch of this chain assigns z, so the z argument is never used; the first
			// matching substring picks the depth layer.
			z = DepthRender.GetNextRenderZ(false, true, false, false);
		}
		else if(id.Contains("UI_Cursors") || id.Contains("VFX_Spark"))
		{
			z = DepthRender.GetNextRenderZ(false, true, false, false); // ui 
		}
		else if(id.Contains("ClaraCAL_Briefcase"))
		{
			z = -198f;
		}
		else if(id.Contains("UI_Menu") || id.Contains("UI_OptionsGame") || id.Contains("UI_Options") || id.Contains("UI_MainExtras"))
		{
			z = DepthRender.GetNextRenderZ(false, false, true, false); // menu 
		}
		else if(id.Contains("GTH_MetaAwards") || id.Contains("UI_Credits") || id.Contains("UI_Reset"))
		{
			z = DepthRender.GetNextRenderZ(false, false, false, true); // menu options
		}
		else if(id.Contains("UI_Frame_WIDE-02"))
		{
			z = DepthRender.GetNextRenderZ(true, false, false, false);
		}
		else if(id.Contains("UI_Frame_WIDE-18") || id.Contains("UI_Frame_WIDE-11"))
		{
			z = DepthRender.GetNextRenderZ(false, false, false, true); // menu options
		}
		else if(sum.obj.GetComponent<CinematicTimer>())
		{
			z = DepthRender.GetNextRenderZ(true, false, false, false);
		}
		else
		{
			z = DepthRender.GetNextRenderZ(false, false, false, false);
		}
		// These flags are chosen by substring of the id and only change the placement math below.
		bool hackTurnOffRotationMath = false;
		if(id.Contains("PAR_") || id.Contains("BED_"))
		{
			hackTurnOffRotationMath = true;
		}
		bool hackCottonGinScaledPegs = false;
		if(id.Contains("SHO_Combs_PUZ-02"))
		{
			hackCottonGinScaledPegs = true;
		}
		bool hackCodedNote = false;
		if(id.Contains("PAR_Route_BTM_PUZ_BG"))
		{
			hackCodedNote = true;
		}
		_UpdateUnityObjectUsingTRS(sum.obj.transform, trs, z, overrideDest, sum.xsize, sum.ysize, hackTurnOffRotationMath, hackCottonGinScaledPegs, hackCodedNote, isUI, sum.hasBeenModified, isMovie);
		// Set after the first placement, which makes later calls take the readback adjustment in
		// _UpdateUnityObjectUsingTRS.
		sum.hasBeenModified = true;
	}
	
	// the issue:
	// we're moving from a resolution that is about 1720x960
	// to a resolution that is about 1280x720
	// we need these changes to protect it from corrupting the state
	// objects still have raster origin widths that were for the larger resolution
	private void 	_UpdateUnityObjectUsingTRS(Transform 	transform,
											   LORMETRO.NancyTRS			matrix,
											   float		z,
											   LORMETRO.NancyRect overrideDest,
											   float		xsize,
											   float		ysize,
											   bool			hackTurnOffRotationMath,
											   bool			hackCottonGinScaledPegs,
											   bool			hackCodedNote,
											   bool			isUI,
											   bool			hasBeenModified,
											   bool			isMovie)
	{
		// When the x scale is not 1, the rectangle is scaled and shifted by its own size:
		// (100,50,140,70) with scale 0.5 becomes (50,25,70,35), size 20x10, then (60,30,90,45)
		// after the -10 and -5 nudges. pegSY is only used inside this branch.
		if(hackCottonGinScaledPegs)
		{
			//kludge for C02-26_PUZ_PriceMEditorSet
			LORMETRO.NancyTRS.TRS trs = matrix.GetTRS();
			float pegSX = trs.s.x;
			LORMETRO.NancyTRS.TRS pegTRS = matrix.GetTRS();
			float pegSY = pegTRS.s.y;
			if(pegSX != 1.0f)
			{
				LORMETRO.NancyRect dest = new LORMETRO.NancyRect((int) (overrideDest.left * pegSX), (int) (overrideDest.top * pegSY), (int) (overrideDest.right * pegSX), (int) (overrideDest.bottom * pegSY));
				int swidth = LORMETRO.NancyRect.Width(dest);
				int sheight = LORMETRO.NancyRect.Height(dest);
				int fXScreenDelta = -10;
				int fYScreenDelta = -5;
				overrideDest = new LORMETRO.NancyRect((dest.left + swidth + fXScreenDelta), (dest.top + sheight + fYScreenDelta), (dest.right + swidth), (dest.bottom + sheight));
			}
		}
			
		// the editor to nancy interop has gone through a couple of overhauls/revisions
		// we need the following kluge for a couple of corner cases though
		// this reliies on the concept that a null rectangle has no width or height
		float xoff = 0f;
		float yoff = 0f;
		// Any nonzero edge counts as a rectangle, and its centre gives the pixel offset: left 100
		// and right 300 give xoff 200.
		if(overrideDest.left != 0 || overrideDest.right != 0 || overrideDest.top != 0 || overrideDest.bottom != 0)
		{
			xoff = (overrideDest.left + overrideDest.right) / 2f;
			yoff = (overrideDest.top + overrideDest.bottom) / 2f;
		}
		else
		{
			// Otherwise the offset is read back from the current position, inverting the
			// pixel-to-world formula further down: x 100.5 with z above 0 gives
			// (100.5-100+5.12)*100 = 562.
			float sep = 100f;
			if(z <= 0f)
			{
				sep = 300f;
			}
			
			// On a repeat placement in 16:10, this mirrors the widescreen step at the end of the
			// method, subtracting p and dividing by the same factor, so the position read back is
			// in unscaled space.
			if(!Globals.APP.fourByThree && hasBeenModified) //duct tape 'fix' for the ui overlays
			{
				Vector3 p = new Vector3(-1.28f, 0.16f, 0f);
				if (isMovie)
				{
					p = new Vector3(0f, 0f, 0f);
				}
				float sepOffsetFactor = 1.0f;
				
				if (!isUI)
				{
					if (Globals.APP.uiFrameRight)
					{
						p = new Vector3(-0.462f, -0.935f, 0f);
					}
					else
					{
						p = new Vector3(0.462f, -0.935f, 0f);
					}
					
					sepOffsetFactor = 1.16f;
				}
				Vector3 sepOffset;
				if(z <= 0f)
				{
					sepOffset = new Vector3(300f, 0f, 0f);
				}
				else
				{
					sepOffset = new Vector3(100f, 0f, 0f);
				}
				
				transform.position -= p;
				
				Vector3 r = transform.position - sepOffset;
				r /= sepOffsetFactor;
				r += sepOffset;
				
				transform.position = new Vector3(r.x, r.y, transform.position.z);
			}
			
			xoff = (transform.position.x - sep + 5.12f) * 100f;
			yoff = (-transform.position.y + 6.9f) * 100f;
		}
		
		
		// The Vector4 converts implicitly to Vector3, dropping w.
		Vector3 off = new Vector4(xoff, yoff, 0f, 0f);
		
		LORMETRO.NancyTRS.TRS trs2 = matrix.GetTRS();
		// Yikes... you need another kluge to help it overwrite the math when you need to turn off rotation (from the editor to nancy interop)
		bool diffSep = false;
		// When the transform has both a translation and a rotation, the rectangle or readback
		// offset is dropped and the position comes only from the TRS translation; PAR_ and BED_
		// ids keep the offset.
		if(trs2.t.x != 0f || trs2.t.y != 0f)
		{
			if(trs2.r != 0f)
			{
				diffSep = true;
			}
		}
		if(hackTurnOffRotationMath)
		{
			diffSep = false;
		}
		if(diffSep)
		{
			off = new Vector4(0f, 0f, 0f, 0f);
		}
		
		
		Vector3 position = new Vector3(off.x + trs2.t.x,
										  off.y + trs2.t.y,
										  off.z + trs2.t.z);
		
		// Pixels become world units: x/100 plus the 300 or 100 depth lane minus 5.12, and y as 6.9
		// minus y/100, so pixel (562,200) with z above 0 gives (100.5, 4.9).
		float cx = position.x / 100f;
		float cy = 6.9f - position.y / 100f;

		if(z <= 0f)
		{
			cx += 300f;
		}
		else
		{
			cx += 100f;
		}
		cx -= 5.12f;

		// Rotation is applied about z with its sign negated.
		transform.rotation = Quaternion.Euler(0.0f, 0.0f, -trs2.r);
		Quaternion q = Quaternion.Euler(0.0f, 0.0f, -trs2.r);
		Quaternion rq = Quaternion.Euler(0.0f, 0.0f, +trs2.r + 90f);
		float sx = trs2.s.x;
		float sy = trs2.s.y;
		
		bool isFlip = false;
		int affineX = 0;
		int affineR = 0;
		int affineL = 0;
		int affineB = 0;
		
		// Each affine entry becomes -1, 0 or +1, with values within 0.02 of zero counted as 0.
		// m00=-1, m11=1 (mirror in x) or an off-diagonal swap sets isFlip; m00=1, m11=-1 moves the
		// object down by its height instead; any other pattern leaves isFlip false.
		if(matrix.affine.m00 < -0.02f)
		{
			affineX = -1;
		}
		if(matrix.affine.m00 > 0.02f)
		{
			affineX = +1;
		}
		if(matrix.affine.m01 < -0.02f)
		{
			affineR = -1;
		}
		if(matrix.affine.m01 > 0.02f)
		{
			affineR = +1;
		}
		if(matrix.affine.m10 < -0.02f)
		{
			affineL = -1;
		}
		if(matrix.affine.m10 > 0.02f)
		{
			affineL = +1;
		}
		if(matrix.affine.m11 < -0.02f)
		{
			affineB = -1;
		}
		if(matrix.affine.m11 > 0.02f)
		{
			affineB = +1;
		}
		
		if(affineX == 0 && affineR == -1 && affineL == -1 && affineB == 0)
		{
			isFlip = true;
		}
		
		if(affineX == 1 && affineR == 0 && affineL == 0 && affineB == -1)
		{
			isFlip = false;
			cy += ysize;
		}
		
		if(affineX == 0 && affineR == 1 && affineL == 1 && affineB == 0)
		{
			isFlip = true;
		}
		
		if(affineX == -1 && affineR == 0 && affineL == 0 && affineB == 1)
		{
			isFlip = true;
		}
		
		float newSX = xsize, newSY = ysize;
		// All four edges must be nonzero here, which is stricter than the centre test above. STAND
		// frames, and WIDE frames in 16:10, take their size from the rectangle: 200x100 pixels
		// gives 2 by 1.
		if(overrideDest.left != 0 && overrideDest.right != 0 && overrideDest.bottom != 0 && overrideDest.top != 0)
		{
			// this happend for STAND pictures.  The origin of the item is in the wrong corner
			// we should undo this at the root, but we're trying to be safe about certain GUI sprite intnros
			// here
			if (transform.gameObject.name.Contains("UI_Frame_STAND"))
			{
				newSX = (overrideDest.right - overrideDest.left) * 0.01f; 
				newSY = (overrideDest.bottom - overrideDest.top) * 0.01f; 
			}
			
			//16:10 changes
			
			if(!Globals.APP.fourByThree && transform.gameObject.name.Contains("UI_Frame_WIDE"))
			{
				newSX = (overrideDest.right - overrideDest.left) * 0.01f; 
				newSY = (overrideDest.bottom - overrideDest.top) * 0.01f; 
			}
		}
		
		if(isFlip)
		{
			// Only the half sizes used for the pivot math are negated here; the x scale is
			// mirrored separately on the next line.
			xsize = -xsize;
			ysize = -ysize;
		}

		// Final scale is TRS scale times base size.
		transform.localScale = new Vector3(sx*newSX*(isFlip ? -1f : 1f), sy*newSY, 1f);
		
		float rx = xsize / 2f;
		float ry = ysize / 2f;
		float lx = -rx, ly = ry;
		Vector3 l = new Vector3(lx, ly) * (isFlip ? -1f : 1f);
		Vector3 lp = q * l;
		// With rotation, the rotated top-left corner vector is subtracted from the target; a
		// flipped object also adds its scaled height rotated by r+90 with y mirrored.
		if (diffSep)
		{
			Vector3 rp;
			if(isFlip)
			{
				rp = rq * new Vector3(-Mathf.Abs(transform.localScale.y), 0f, 0f);
				rp.y = -rp.y;
			}
			else
			{
				rp = Vector3.zero;
			}
			
			transform.position = new Vector3(cx, cy, z) + rp - lp;
		}
		else
		{
			// Without rotation, the position shifts by (1-scale) times the half size: sx 0.5 and
			// xsize 2 move x by -0.5.
			lx = (1f - sx) * -rx;
			ly = (1f - sy) * -ry;
			transform.position = new Vector3(cx + lx, cy - ly, z);
		}
		// In 16:10, the distance from the depth lane is multiplied by 1.16 for non-UI objects and
		// then shifted by p; UI uses factor 1 and its own shift, and movies get no shift. Non-UI x
		// 102 with lane 100 becomes 102.32 before the shift.
		if(!Globals.APP.fourByThree)
		{
			Vector3 p = new Vector3(-1.28f, 0.16f, 0f);
			if (isMovie)
			{
				p = new Vector3(0f, 0f, 0f);
			}
			
			float sepOffsetFactor = 1.0f;
			
			if (!isUI)
			{
				if (Globals.APP.uiFrameRight)
				{
					p = new Vector3(-0.462f, -0.935f, 0f);
				}
				else
				{
					p = new Vector3(0.462f, -0.935f, 0f);
				}
				sepOffsetFactor = 1.16f;
			}
			
			Vector3 sepOffset;
			if(z <= 0f)
			{
				sepOffset = new Vector3(300f, 0f, 0f);
			}
			else
			{
				sepOffset = new Vector3(100f, 0f, 0f);
			}
			
			Vector3 hackOffset = sepOffset;
			// Before the first placement the lane is taken as 100 even when z is 0 or below.
			if (!Globals.APP.fourByThree && !hasBeenModified)
			{
				hackOffset = new Vector3(100f, 0f, 0f);
			}
			
			Vector3 r = transform.position - hackOffset;
			r *= sepOffsetFactor;
			r += hackOffset;
			
			// For the coded note the x position is pinned to the 300 or 100 lane, chosen by
			// char3dInView.
			if (hackCodedNote && Globals.APP.char3dInView == true)
			{
				transform.position = new Vector3(300.0f, r.y, transform.position.z);
			}
			else if (hackCodedNote && Globals.APP.char3dInView == false)
			{
				transform.position = new Vector3(100.0f, r.y, transform.position.z);
			}
			else
			{
				transform.position = new Vector3(r.x, r.y, transform.position.z);
			}
			
			transform.localScale *= sepOffsetFactor;
			transform.localPosition += p;
		}
	}
	
	/// <summary>
	/// Keys and values are in AcroToUpper form.
	/// </summary>
	Dictionary<string, string> paths = new Dictionary<string, string>();
	Dictionary<string, int> lengths = new Dictionary<string, int>();
	/// <summary>
	/// Keyed by the name-and-coordinates sum described at the table loader.
	/// </summary>
	Dictionary<int, string> multiOverlayLookup = new Dictionary<int, string>();
	string[] animExceptions;
	/// <summary>
	/// Handles names that have no prefab path.
	/// </summary>
	AnimatedPrefabMan animatedPrefabMan;
	
	public int		GetMovieLength(string id)
	{
		// Loads and looks up with coordinates 0,0, so only overlay entries at (0,0) apply. A
		// CinematicTimer frame count wins; with no object the animated clip length is used, a
		// negative one becoming 0; otherwise the movie table gives the length, or 0 when the name
		// is missing.
		Load(id, 0, 0, 0);
		PrefabSummary sum = _GetSum(id, 0, 0);
		
		if(sum != null)
		{
			Debug.Log ("getting movie length for " + id);
			if(sum.obj.GetComponent<CinematicTimer>() != null)
				return sum.obj.GetComponent<CinematicTimer>().Frames;
		}

		if(sum == null)
		{
			if (id == null || animatedPrefabMan == null)
			{
				return 0;
			}

			int animLength = animatedPrefabMan.GetClipLength(id.AcroToUpper());
			if(animLength < 0)
			{
				Debug.Log ("can't get movie length for " + id + " -- there's no summary");
				return 0;
			}
			return animLength;
		}
		
		// The length is looked up by the name the piece was loaded under, which the overlay table
		// may have substituted.
		if(!lengths.ContainsKey(sum.shortName.AcroToUpper()))
		{
			return 0;
		}
		return lengths[sum.shortName.AcroToUpper()];
	}
	
	public int  RestartMovie(string id)
	{
		// Coordinates 0,0 select the object; the return value is 0 on every path.
		PrefabSummary sum = _GetSum(id, 0, 0);
		if(sum != null && sum.movie != null)
		{
			sum.movie.Play();
		}
		return 0;
	}
	
	// The piece's picture: the main texture of its renderer's material, or null.
	Texture2D	_GetTexture(PrefabSummary sum)
	{
		if(sum.obj.renderer == null)
			return null;
		return sum.obj.renderer.material.mainTexture as Texture2D;
	}
	
	// True when any pixel of the piece's picture is not fully opaque.
	public bool 	GetGraphicsHasAlpha(string id, int sourceX, int sourceY)
	{
		PrefabSummary sum = _GetSum(id, sourceX, sourceY);
		if(sum != null)
		{
			Texture2D tex = _GetTexture(sum);
			if(tex == null)
				return false;
			// Scans every pixel until one is below full alpha, so an opaque texture costs width
			// times height reads.
			for(int y = 0; y < tex.height; y++)
				for(int x = 0; x < tex.width; x++)
					if(tex.GetPixel(x, y).a < 1f)
						return true;
			return false;
		}
		
		Debug.Log ("GetGraphicsHasAlpha can't find " + id + "@" + sourceX + "," + sourceY);
		return false;
	}
	
	public LORMETRO.NancyColor    GetGraphicsColorAt(string id, int x, int y, int sourceX, int sourceY)
	{
		PrefabSummary sum = _GetSum(id, sourceX, sourceY);
		if(sum != null)
		{
			Texture2D tex = _GetTexture(sum);
			if(tex == null)
				return new LORMETRO.NancyColor(0f, 0f, 0f, 0f);
			// Callers count y from the top, while Texture2D counts from the bottom; channels go
			// back to the 0-255 scale.
			Color pixel = tex.GetPixel(x, tex.height - 1 - y);
			// Alpha is passed first in this constructor call.
			return new LORMETRO.NancyColor(Mathf.Round(pixel.a * 255f), Mathf.Round(pixel.r * 255f), Mathf.Round(pixel.g * 255f), Mathf.Round(pixel.b * 255f));
		}
		
		Debug.Log ("GetGraphicsColorAt can't find " + id + "@" + sourceX + "," + sourceY);
		return new LORMETRO.NancyColor(0f, 0f, 0f, 0f);
	}
	
	public int  GetGraphicsWidth(string id, int sourceX, int sourceY)
	{
		PrefabSummary sum = _GetSum(id, sourceX, sourceY);
		if(sum != null)
		{
			// Width comes from the current scale, so it reflects the last placement, widescreen
			// factor included: scale 2.5 gives 250.
			return (int) (sum.obj.transform.localScale.x * 100f);
		}
		
		Debug.Log ("GetGraphicsWidth can't find " + id + "@" + sourceX + "," + sourceY);
		return 0;
	}
	
	public int  GetGraphicsHeight(string id, int sourceX, int sourceY)
	{
		PrefabSummary sum = _GetSum(id, sourceX, sourceY);
		if(sum != null)
		{
			return (int) (sum.obj.transform.localScale.y * 100f);
		}
		
		Debug.Log ("GetGraphicsHeight can't find " + id + "@" + sourceX + "," + sourceY);
		return 0;
	}
	
	/// <summary>
	/// Only looks up after overlay substitution and never loads, so objects not yet drawn or loaded
	/// give null.
	/// </summary>
	PrefabSummary	_GetSum(string name, int sourceX, int sourceY)
	{
		if(name == null)
		{
			Debug.Log ("name is null");
			return null;
		}
		int hash = name.AcroToUpper().GetHashCode() + (sourceX * 10000).GetHashCode() + sourceY.GetHashCode();
		if(multiOverlayLookup.ContainsKey(hash))
			name = multiOverlayLookup[hash];
		if(prefabs.ContainsKey(name.AcroToUpper()))
			return prefabs[name.AcroToUpper()];
		
		return null;
	}
	
	/// <summary>
	/// Next pool slot this frame; reset in PreUpdate.
	/// </summary>
	int rectangleCount = 0;
	/// <summary>
	/// Static, so rectangle names stay unique across every PrefabMan.
	/// </summary>
	static int s_increasingNumber = 0;
	public void RenderRectangle(LORMETRO.NancyRect r, LORMETRO.NancyTRS trs, LORMETRO.NancyColor color, bool isUI)
	{
		// The rectangle is both the placement target and the size source: 200x50 pixels gives base
		// size 2 by 0.5. It is marked for drawing whatever its alpha, always on the menu depth
		// layer, and is also in prefabs, so Update hides and purges it like any object.
		PrefabSummary sum;
		if(rectangleCount >= rectangleList.Count)
		{
			sum = new PrefabSummary();
			sum.path = "Rectangle Path";
			sum.shortName = "Rectangle"+(s_increasingNumber++);
			UnityEngine.Object obj = Resources.Load("Lua/Rectangle");
			if(obj == null)
			{
				Debug.Log ("Can't instantiate debug rectangle from Resources/Lua/Rectangle");
				return;
			}
			sum.obj = GameObject.Instantiate(obj) as GameObject;
			sum.obj.name = sum.shortName + UnityEngine.Random.Range(0, 1000);
			sum.obj.transform.position = new Vector3(sum.obj.transform.position.x,
											         sum.obj.transform.position.y,
											         1000f);
			sum.obj.SetActiveRecursively(false);
			sum.shouldRender = false;
			sum.framesWithoutRendering = 0;
			sum.alpha = -1f;
			sum.movie = null;
			sum.movieStarted = false;
			prefabs.Add(sum.shortName.AcroToUpper(), sum);		
			rectangleList.Add (sum);
		}
		else
		{
			sum = rectangleList[rectangleCount];
		}
		if(color.a != sum.alpha)
		{
			sum.alpha = color.a;
			if(sum.obj.renderer != null)
			{
				sum.obj.renderer.material.SetFloat("_Alpha", color.a);
			}
		}
		// A pooled rectangle may come back with another colour at the same alpha; channels arrive on 0..255.
		if(sum.obj.renderer != null)
			sum.obj.renderer.material.SetColor("_Color", new Color(color.r / 255f, color.g / 255f, color.b / 255f));
		sum.shouldRender = true;
		float z = DepthRender.GetNextRenderZ(false, false, true, false);
		_UpdateUnityObjectUsingTRS(sum.obj.transform, trs, z, r, (LORMETRO.NancyRect.Width(r) / 100f), (LORMETRO.NancyRect.Height(r)/ 100f), false, false, false, isUI, sum.hasBeenModified, false);
		sum.hasBeenModified = true;
		rectangleCount++;
	}

	public static float ConvertRange(
	    float originalMin, float originalMax, float newMin, float newMax, float value)
	{
	    // Linear remap: (0,10,0,100,5) gives 50; equal original bounds divide by zero, which for
	    // floats yields infinity or NaN.
	    return newMin + (value - originalMin) * ((newMax - newMin) / (originalMax - originalMin));
	}	
}
