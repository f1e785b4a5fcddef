/*
 * Hands the LORMETRO core its platform services through ExternalInterface delegates, which Start
 * registers before the game is created and before the rendering, reference and animation managers
 * exist. Once prefabMan is set, each Update clears the per-frame text boxes, runs the managers'
 * PreUpdate, forwards mouse input unless locked, runs the game driver, runs the managers' Update
 * and then checks the autosave timer. OnGUI draws and edits the text boxes the game registers
 * through _TextBox. Save data lives in PlayerPrefs under prefixed keys, and the pause hook opens
 * an in-game menu.
 */
using UnityEngine;
using System.Collections.Generic;
using LORMETRO;

/// <summary>
/// Bridges the LORMETRO game core to Unity. It registers engine callbacks, feeds mouse input, drives
/// per-frame updates, autosaves and stores saves in PlayerPrefs.
/// </summary>
public class UnityGame : MonoBehaviour
{

	#region UI Inspector Properties
	public GameObject headphonesScreen;
	#endregion
	
	#region Constants
	string AUTOSAVE_FILENAME = "Autosave";
	/// <summary>
	/// Seconds allowed between two presses of the same mouse button for the second to count as a
	/// double click.
	/// </summary>
	float DOUBLE_CLICK_THRESHOLD = 0.4f;
	#endregion
	
	#region Member Variables
	LORMETRO.Game			theGame;
	PrefabMan			prefabMan;
	/// <summary>
	/// This field is static so the static EnvironmentChange can reach it; every UnityGame shares
	/// it, and the last Start to run sets it.
	/// </summary>
	static AnimatedPrefabMan	animatedPrefabMan;
	RefMan				refMan;
	LuaMan				luaMan;
	StackMan			stackMan;
	OnboardMan			onboardMan;
	UnityIAPs			iaps;
	/// <summary>
	/// When true, mouse input is not forwarded and RunDriver receives true; LockGame and
	/// _ShowHeadphonesScreen set it.
	/// </summary>
	public bool         isLockedByIAPsMenu = false;
	/// <summary>
	/// The list is cleared at the start of each Update, so a box stays on screen only while the
	/// game registers it again through _TextBox.
	/// </summary>
	List<TextBoxInfo>	textBoxes = new List<TextBoxInfo>();
	class TextBoxInfo
	{
		public Rect					r;
		public string				s;
		public ExternalInterface.TextBoxCallback cb;

		public TextBoxInfo(NancyRect r, string s, ExternalInterface.TextBoxCallback cb)
		{
			// Converts left/top/right/bottom in game units into Unity's x, y, width, height in screen
			// pixels, scaled as UnityText scales text. For example, at 1024x768 LTRB(10,20,110,70)
			// becomes Rect(10,20,100,50).
			bool wide = !LORMETRO.Globals.APP.fourByThree;
			float sy = Screen.height / (wide ? 800f : UnityText.baseScreenSize.y);
			float sx = wide ? sy : Screen.width / UnityText.baseScreenSize.x;
			// In wide mode the 1280x800 layout is scaled by height and centred horizontally: at
			// 1920x1080, sy = sx = 1.35 and dx = (1920 - 1728) / 2 = 96.
			float dx = wide ? (Screen.width - 1280 * sy) / 2 : 0f;
			this.r = new Rect(r.left * sx + dx, r.top * sy, NancyRect.Width(r) * sx, NancyRect.Height(r) * sy);
			this.s = s;
			this.cb = cb;
		}
	}

	bool hasShownHeadphonesScreen = false;

	int autosaveCount = 0;
    bool logged_waiting_for_prefabman = false;
	#endregion

	public AnimatedPrefabMan AnimatedPrefabman
	{
		get { return animatedPrefabMan; }
	}

	#region External Interface

	void OnGUI()
	{
		foreach (TextBoxInfo tbi in textBoxes)
		{
			// tbi.s is not changed here; the edit reaches the game only through the callback, and
			// the area shows the new text next frame only if the game passes it back.
			string ns = GUI.TextArea(tbi.r, tbi.s);
			if (ns != tbi.s)
			{
				tbi.cb(ns);
			}
		}
		// Shows the last message given to _VisualDebug in a fixed 200x25 field at the top-left.
		GUI.TextField(new Rect(0, 0, 200, 25), m_visualDebug);
	}

	public static short[] WillYouCrash(System.IntPtr luaState, System.IntPtr ud, int sz)
	{
		return null;
	}

	#endregion

	#region Built-In Unity Hooks

	void Start ()
	{
		// Delegates are registered first, so they are in place before the game is created and
		// initialised.
		_InitExternalInterface();
		luaMan = new LuaMan();
		stackMan = new StackMan();
		onboardMan = new OnboardMan(this);
		theGame = new LORMETRO.Game();
		theGame.InitInstance();
		theGame.InitAfterWindowCreation();
		animatedPrefabMan = new AnimatedPrefabMan();
		prefabMan = new PrefabMan(animatedPrefabMan);
		refMan = new RefMan();
		// The purchase component is found in the scene rather than created; _Autosave and
		// OnApplicationPause use it.
		iaps = FindObjectOfType(typeof(UnityIAPs)) as UnityIAPs;
	}

	void Update()
	{
        // Update does nothing while prefabMan is null, which holds until Start reaches the
        // PrefabMan construction; the waiting message is logged once.
        if (prefabMan == null)
        {
            if (!logged_waiting_for_prefabman)
            {
                logged_waiting_for_prefabman = true;
                Debug.Log("waiting for prefabman");
            }
            return;
        }
        
        textBoxes.Clear();
		// The managers' PreUpdate calls come before input and the driver, their Update calls come
		// after it, and _Autosave runs last.
		DepthRender.PreUpdate();
		prefabMan.PreUpdate();
		animatedPrefabMan.PreUpdate();
		if (!isLockedByIAPsMenu) {
			_DoMouseCallbacks();
		}
		theGame.RunDriver(isLockedByIAPsMenu);
		prefabMan.Update();
		animatedPrefabMan.Update();
		_Autosave();
	}
	
	public void LockGame(bool shouldLock)
	{
		isLockedByIAPsMenu = shouldLock;
	}
	
	#endregion

	#region ExternalInterface implementation

	void _InitExternalInterface()
	{
		ExternalInterface.RegisterTextBox									(new ExternalInterface.TextBoxDelegate								(this._TextBox));
		ExternalInterface.RegisterGetScriptFileNameList						(new ExternalInterface.GetScriptFileNameListDelegate				(this._GetScriptFileNameList));
		ExternalInterface.RegisterDoesSaveFileExist							(new ExternalInterface.DoesSaveFileExistDelegate					(this._DoesSaveFileExist));
		ExternalInterface.RegisterDeleteSaveDataString						(new ExternalInterface.DeleteSaveDataStringDelegate					(this._DeleteSaveDataString));
		ExternalInterface.RegisterSaveDataString							(new ExternalInterface.SaveDataStringDelegate						(this._SaveDataString));
		ExternalInterface.RegisterLoadDataString							(new ExternalInterface.LoadDataStringDelegate						(this._LoadDataString));
		ExternalInterface.RegisterLoadINIFile								(new ExternalInterface.LoadINIFileDelegate							(this._LoadINIFile));
		ExternalInterface.RegisterWriteDebug								(new ExternalInterface.WriteDebugDelegate							(this._WriteDebug));
		ExternalInterface.RegisterGetTime									(new ExternalInterface.GetTimeDelegate								(this._GetTime));
		ExternalInterface.RegisterGetDeltaTime								(new ExternalInterface.GetDeltaTimeDelegate							(this._GetDeltaTime));
		ExternalInterface.RegisterDoesFileExist								(new ExternalInterface.DoesFileExistDelegate						(this._DoesFileExist));
		ExternalInterface.RegisterGetFileContents							(new ExternalInterface.GetFileContentsDelegate						(this._GetFileContents));
		ExternalInterface.RegisterGetCompiledFileContents					(new ExternalInterface.GetCompiledFileContentsDelegate				(this._GetCompiledFileContents));
		ExternalInterface.RegisterVisualDebug								(new ExternalInterface.VisualDebugDelegate							(this._VisualDebug));
		ExternalInterface.RegisterGetScreenRect								(new ExternalInterface.GetScreenRectDelegate						(this._GetScreenRect));
		ExternalInterface.RegisterCreateGraphics							(new ExternalInterface.CreateGraphicsDelegate						(this._CreateGraphics));
		ExternalInterface.RegisterRenderGraphics							(new ExternalInterface.RenderGraphicsDelegate						(this._RenderGraphics));
		ExternalInterface.RegisterRemoveGraphics							(new ExternalInterface.RemoveGraphicsDelegate						(this._RemoveGraphics));
		ExternalInterface.RegisterRestartMovie								(new ExternalInterface.RestartMovieDelegate							(this._RestartMovie));
		ExternalInterface.RegisterExtractCIF								(new ExternalInterface.ExtractCIFDelegate							(this._ExtractCIF));
		ExternalInterface.RegisterGetMovieLength							(new ExternalInterface.GetMovieLengthDelegate						(this._GetMovieLength));
		ExternalInterface.RegisterGetGraphicsHeight							(new ExternalInterface.GetGraphicsHeightDelegate					(this._GetGraphicsHeight));
		ExternalInterface.RegisterGetGraphicsWidth							(new ExternalInterface.GetGraphicsWidthDelegate						(this._GetGraphicsWidth));
		ExternalInterface.RegisterGetGraphicsColorAt						(new ExternalInterface.GetGraphicsColorAtDelegate					(this._GetGraphicsColorAt));
		ExternalInterface.RegisterGetGraphicsHasAlpha						(new ExternalInterface.GetGraphicsHasAlphaDelegate					(this._GetGraphicsHasAlpha));
		ExternalInterface.RegisterGet3DAnimationFrame						(new ExternalInterface.Get3DAnimationFrameDelegate					(this._Get3DAnimationFrame));
		ExternalInterface.RegisterSet3DAnimationFrame						(new ExternalInterface.Set3DAnimationFrameDelegate					(this._Set3DAnimationFrame));
		ExternalInterface.RegisterGet3DAnimationFrameCount					(new ExternalInterface.Get3DAnimationFrameCountDelegate				(this._Get3DAnimationFrameCount));
		ExternalInterface.RegisterIs3DAnimationDone							(new ExternalInterface.Is3DAnimationDoneDelegate					(this._Is3DAnimationDone));
		ExternalInterface.RegisterRender3DAnimation							(new ExternalInterface.Render3DAnimationDelegate					(this._Render3DAnimation));
		ExternalInterface.RegisterRenderRectangle							(new ExternalInterface.RenderRectangleDelegate						(this._RenderRectangle));
		ExternalInterface.RegisterAllowAutosaves							(new ExternalInterface.AllowAutosavesDelegate						(this._AllowAutosaves));
		ExternalInterface.RegisterPreventAutosaves							(new ExternalInterface.PreventAutosavesDelegate						(this._PreventAutosaves));
		ExternalInterface.RegisterReachedEndGameSave						(new ExternalInterface.ReachedEndGameSaveDelegate					(this._ReachedEndGameSave));
		ExternalInterface.RegisterLoadRef									(new ExternalInterface.LoadRefDelegate								(this._LoadRef));
		ExternalInterface.RegisterDoesRefPixelMatchColor					(new ExternalInterface.DoesRefPixelMatchColorDelegate				(this._DoesRefPixelMatchColor));
		ExternalInterface.RegisterIsRefOpaqueAt								(new ExternalInterface.IsRefOpaqueAtDelegate						(this._IsRefOpaqueAt));
		ExternalInterface.RegisterShowHeadphonesScreen						(new ExternalInterface.VoidNoParamsDelegate							(this._ShowHeadphonesScreen));
		ExternalInterface.RegisterSetOrthoCamerasSize						(new ExternalInterface.SetOrthoCamerasSizeDelegate					(this._SetOrthoCamerasSize));
		ExternalInterface.RegisterIsHeadphoneScreenDone						(new ExternalInterface.IsHeadphoneScreenDoneDelegate				(this._IsHeadphoneScreenDone));
		ExternalInterface.RegisterSaveUiFrameRight							(new ExternalInterface.SaveUiFrameRightDelegate						(this._SaveUiFrameRight));
		ExternalInterface.RegisterGetUiFrameRight							(new ExternalInterface.GetUiFrameRightDelegate						(this._GetUiFrameRight));
		ExternalInterface.RegisterIsKindle									(new ExternalInterface.IsKindleDelegate								(this._IsKindle));
	}

	private byte[] _ExtractCIF(string treeName, string fileName)
	{
		// The resource comes from "BINARY Cif Data/<fileName>.cif"; treeName is not used. A
		// missing resource returns null without logging, while one that is not a TextAsset logs an
		// error and pauses the editor through Debug.Break.
		string full_name = "BINARY Cif Data/"+fileName+".cif";
		UnityEngine.Object o = Resources.Load(full_name);
		if (o == null)
		{
            return null;        //has no CIF
		}

		TextAsset ta = o as TextAsset;
		if (ta == null)
		{
			Debug.LogError("File "+full_name+" is not bytes");
			Debug.Break();
			return null;
		}

		// The first 48 bytes are a header and are dropped, so a 1048-byte asset yields 1000 bytes.
		// An asset shorter than 48 bytes gives a negative size, and the array allocation throws.
		int header_size = 48;
		int size = ta.bytes.Length - header_size;
		byte[] c = new byte[size];

		for (int i=0;i<size;i++)
		{
			c[i] = ta.bytes[i+header_size];
		}

		return c;
	}

	string _LoadINIFile()
	{
		return string.Empty;
	}

	void _WriteDebug(string output)
	{
		Debug.Log(output);
	}

	float _GetTime()
	{
		return Time.time;
	}

	float _GetDeltaTime()
	{
		return Time.deltaTime;
	}

	bool _DoesFileExist(string filename)
	{
		// Reports every file name as present.
		return true;
	}

	byte[] _GetCompiledFileContents(string filename)
	{
		// Compiled scripts come from "COMPILED LuaScripts/<filename>.lua" and are returned whole,
		// with no header stripped, unlike _ExtractCIF.
		string full_name = "COMPILED LuaScripts/"+filename+".lua";
		UnityEngine.Object o = Resources.Load(full_name);
		if (o == null)
		{
            return null;
		}

		TextAsset ta = o as TextAsset;
		if (ta == null)
		{
			Debug.LogError("File "+full_name+" is not bytes");
			Debug.Break();
			return null;
		}

		return ta.bytes;
	}

	string _GetFileContents(string filename)
	{
		if (luaMan != null)
		{
			return luaMan.GetFileContents(filename);
		}
		Debug.LogError("LuaMan is null!");
		return null;
	}

	string m_visualDebug = string.Empty;
	void _VisualDebug(string message)
	{
		m_visualDebug = message;
	}

	NancyRect _GetScreenRect()
	{
		return NancyRect.LTRB(0, 0, Screen.width, Screen.height);
	}

	string _CreateGraphics(string filename, string tree, int sourceX, int sourceY, bool loopingMovie)
	{
		// On success the file name itself becomes the id the game passes to the other graphics
		// calls; tree and loopingMovie are not used, and 0 is passed as Load's last argument.
		if (prefabMan.Load(filename, sourceX, sourceY, 0))
		{
			return filename;
		}
		return null;
	}

	void _RenderGraphics(
		string id,
		NancyColor color,
		NancyTRS trs,
		float z,
		int sourceX, int sourceY,
		NancyRect overrideDest,
		bool loopingMovie,
		bool isUI,
		bool isMovie,
		bool invDrag)
	{
		prefabMan.Render(id, color, trs, z, sourceX, sourceY, overrideDest, loopingMovie, isUI, isMovie, invDrag);
	}

	void _RestartMovie(string id)
	{
		prefabMan.RestartMovie(id);
	}

	void _RemoveGraphics(string id, int sourceX, int sourceY)
	{
		prefabMan.Remove(id, sourceX, sourceY);
	}
	
	int _GetMovieLength(string id)
	{
		return prefabMan.GetMovieLength(id);
	}

	/// <summary>
	/// Times of the last press of each button, compared with Time.time to detect double clicks;
	/// both start at 0.
	/// </summary>
	private float m_lastLButtonDownTime;
	private float m_lastRButtonDownTime;
	private Vector3 m_lastMousePos;
	void _DoMouseCallbacks()
	{
		// For each button the up event is sent before the down event. A second press within
		// DOUBLE_CLICK_THRESHOLD sends the down event and then the double click, so presses at
		// 10.0 and 10.3 seconds qualify but 10.0 and 10.5 do not. The stored times start at 0, so
		// a first press within 0.4 seconds of startup also counts.
		if (Input.GetMouseButtonUp(0))
		{
			ExternalInterface.Callback_LeftMouseUp();
		}
		if (Input.GetMouseButtonDown(0))
		{
			ExternalInterface.Callback_LeftMouseDown();
			if (Time.time - m_lastLButtonDownTime < DOUBLE_CLICK_THRESHOLD)
			{
				ExternalInterface.Callback_LeftMouseDoubleClick();
			}
			m_lastLButtonDownTime = Time.time;
		}
		if (Input.GetMouseButtonUp(1))
		{
			ExternalInterface.Callback_RightMouseUp();
		}
		if (Input.GetMouseButtonDown(1))
		{
			ExternalInterface.Callback_RightMouseDown();
			if (Time.time - m_lastRButtonDownTime < DOUBLE_CLICK_THRESHOLD)
			{
				ExternalInterface.Callback_RightMouseDoubleClick();
			}
			m_lastRButtonDownTime = Time.time;
		}

		// A move is reported only when the pixel position changes; m_lastMousePos starts at zero,
		// so the first position away from the origin is always reported.
		if (Input.mousePosition != m_lastMousePos)
		{
			// Maps pixels into a virtual 1024x768 space: x is scaled to 0..1024, then stretched
			// about 512 by the screen aspect relative to 4:3, and y is flipped because Unity's
			// mouse origin is bottom-left. At 1920x1080, x 960 gives 512 and x 1920 gives 512 +
			// 512 * 1.333, about 1194.7; y 1080 gives 0.
			float virtualMouseX = ((1024.0f * Input.mousePosition.x) / Screen.width);
			float screenAspect = (float)Screen.width / (float)Screen.height;
			virtualMouseX -= 512.0f;
			float xFactor = screenAspect / (1024.0f / 768.0f);
			virtualMouseX *= xFactor;
			virtualMouseX += 512.0f;
			float virtualMouseY = 768.0f - (768.0f * Input.mousePosition.y / Screen.height);
			ExternalInterface.Callback_MouseMove(new NancyVector(virtualMouseX, virtualMouseY));
			m_lastMousePos = Input.mousePosition;
		}
	}

	int _GetGraphicsHeight(string id, int sourceX, int sourceY)
	{
		return prefabMan.GetGraphicsHeight(id, sourceX, sourceY);
	}
	int _GetGraphicsWidth(string id, int sourceX, int sourceY)
	{
		return prefabMan.GetGraphicsWidth(id, sourceX, sourceY);
	}

	bool _GetGraphicsHasAlpha(string id, int sourceX, int sourceY)
	{
		return prefabMan.GetGraphicsHasAlpha(id, sourceX, sourceY);
	}

	NancyColor _GetGraphicsColorAt(string id, int x, int y, int sourceX, int sourceY)
	{
		return prefabMan.GetGraphicsColorAt(id, x, y, sourceX, sourceY);
	}

	int _Get3DAnimationFrame(string id)
	{
		return animatedPrefabMan.GetFrame(id);
	}

	void _Set3DAnimationFrame(string id, int frame)
	{
		animatedPrefabMan.SetFrame(id, frame);
	}

	int _Get3DAnimationFrameCount(string id)
	{
		return animatedPrefabMan.GetFrameCount(id);
	}

	bool _Is3DAnimationDone(string id)
	{
		return animatedPrefabMan.IsDone(id);
	}

	void _Render3DAnimation(string id, bool paused)
	{
		animatedPrefabMan.Render(id, paused);
	}

	void _RenderRectangle(NancyRect r, NancyTRS trs, NancyColor color, bool isUI)
	{
		prefabMan.RenderRectangle(r, trs, color, isUI);
	}

	void _TextBox(NancyRect r, string s, ExternalInterface.TextBoxCallback cb)
	{
		textBoxes.Add(new TextBoxInfo(r, s, cb));
	}

	void _SetOrthoCamerasSize(float size)
	{
		// Every orthographic camera found in the scene gets the same size; other cameras are left
		// alone.
		Camera[] cameras = FindObjectsOfType(typeof(Camera)) as Camera[];
		foreach (Camera c in cameras)
		{
			if (c.isOrthoGraphic)
			{
				c.orthographicSize = size;
			}
		}
	}
	
	bool _IsHeadphoneScreenDone()
	{
		return LORMETRO.Globals.APP.isHeadphoneScreenDone;
	}
	
	bool _IsKindle()
	{
		Debug.Log ("------------------- DEVICE MODEL: " + SystemInfo.deviceModel);
		// String.Contains is case-sensitive, and the device model is logged on every call,
		// including each call made from _GetUiFrameRight.
		if (SystemInfo.deviceModel.Contains("Amazon"))
		{
			return true;
		}
		
		return false;
	}

	bool _GetUiFrameRight()
	{
		string key = "IsUiFrameRight";
		// With no stored value the default is 0 on devices _IsKindle matches and 1 elsewhere; any
		// stored value other than 1 reads as false.
		int defaultVal = _IsKindle() ? 0 : 1;
		if ( PlayerPrefs.GetInt(key, defaultVal) == 1 ) {
			return true;
		}
		return false;
	}
	
	void _SaveUiFrameRight(bool b) {
		PlayerPrefs.SetInt("IsUiFrameRight", b ? 1 : 0);
	}

    List<string> m_scriptFileNameList = null;
	List<string> _GetScriptFileNameList()
	{
        // The list is fetched from luaMan on the first call and kept for the life of this object.
        if (m_scriptFileNameList == null)
            m_scriptFileNameList = luaMan.GetFileNameList();

		return m_scriptFileNameList;
	}
	
	public static void EnvironmentChange()
	{
		// Animated prefabs are killed before UnloadUnusedAssets runs; the two Lua collections and
		// the .NET collection follow.
		animatedPrefabMan.KillAllAnimatedPrefabsOnEnvironmentTransition();
		Resources.UnloadUnusedAssets();
		LORMETRO.Lever.CScene.CManager.LuaGC();
		LORMETRO.Event.CHub.LuaGC();
		System.GC.Collect();
	}

	public static void Cleanup()
	{
		// Asset unloading is skipped while a conversation is active, but the collections still
		// run. _Autosave calls this on every autosave tick.
		if (!AnimationController.IsConversationActive) 
		{
			Resources.UnloadUnusedAssets();
		}
		
		LORMETRO.Lever.CScene.CManager.LuaGC();
		LORMETRO.Event.CHub.LuaGC();
		System.GC.Collect();
	}

	public void MemoryWarning(string dummy)
	{
		// The string argument is ignored.
		Debug.Log("Received memory warning from OS -- forcing a GC");
		Cleanup();
	}

	bool _DoesSaveFileExist(string file)
	{
		string s = "GOTH_SAVE_Filename"+file;
		if(PlayerPrefs.HasKey(s))
		{
			return true;
		}
		
		return false;
	}
	
	void _SaveDataString(string file, string key, string value)
	{
		string s = "GOTH_SAVE_Filename"+file;
		if(!PlayerPrefs.HasKey(s))
		{
			PlayerPrefs.SetString(s, "Exists");
		}

		// Each value has its own key: file "Autosave" with key "Level" is stored under
		// "GOTH_SAVE_Autosave:Level". PlayerPrefs writes these to disk on PlayerPrefs.Save, which
		// _Autosave calls periodically, or on quit.
		string k = "GOTH_SAVE_" + file + ":" + key;
		if(PlayerPrefs.HasKey(k))
		{
			PlayerPrefs.DeleteKey(k);
		}
		PlayerPrefs.SetString(k, value);
	}

	void _DeleteSaveDataString(string file, string key)
	{
		// Removes the file's marker along with the one named key, so _DoesSaveFileExist then
		// reports false while the file's other keys remain and _LoadDataString can still read
		// them.
		string s = "GOTH_SAVE_Filename"+file;
		if(PlayerPrefs.HasKey(s))
		{
			PlayerPrefs.DeleteKey(s);
		}

		string k = "GOTH_SAVE_" + file + ":" + key;
		if(PlayerPrefs.HasKey(k))
		{
			PlayerPrefs.DeleteKey(k);
		}
	}

	string _LoadDataString(string file, string key)
	{
		// Reads the value key directly without checking the marker, and returns null when the key
		// is absent.
		string k = "GOTH_SAVE_" + file + ":" + key;
		
		if(PlayerPrefs.HasKey(k))
		{
			return PlayerPrefs.GetString(k);
		}
		return null;
	}

	/// <summary>
	/// Time.time at which the next autosave may run; starting at 0 makes the first eligible frame
	/// save at once.
	/// </summary>
	float m_autosaveTimer = 0.0f;

	public float AUTOSAVE_FREQUENCY = 1f; //AutoSave Call Per Second, Save Write Per 60 AutoSave calls

	void _Autosave()
	{
		// Autosaving needs _AllowAutosaves to have been called and no end-game flag set;
		// m_canAutosave starts false.
		if (m_canAutosave == true && m_hasReachedEndGame == false)
		{
			if (Time.time > m_autosaveTimer)
			{
				Cleanup();
				m_autosaveTimer = Time.time + AUTOSAVE_FREQUENCY;
				LORMETRO.Systems.Lever.Game.Save(AUTOSAVE_FILENAME, false);
				iaps.Save();
				autosaveCount++;
				// Disk writes are batched: with AUTOSAVE_FREQUENCY 1, PlayerPrefs.Save runs on
				// every 60th autosave, and with 0.5 on every 120th.
				if (autosaveCount * AUTOSAVE_FREQUENCY >= 60f) // approx 60f interval
				{
					autosaveCount = 0;
					PlayerPrefs.Save();
				}
			}
		}
	}
	
	bool m_canAutosave = false;
	void _AllowAutosaves()
	{
		m_canAutosave = true;
	}
	
	void _PreventAutosaves()
	{
		m_canAutosave = false;
	}
	
	bool m_hasReachedEndGame = false;
	void _ReachedEndGameSave(bool b)
	{
		// True stops _Autosave until false is passed again; the value is mirrored into
		// Globals.APP.
		m_hasReachedEndGame = b;
		LORMETRO.Globals.APP.hasReachedEndGameSave = m_hasReachedEndGame;
		if (b == true)
			Debug.Log("Reached End Game: " + b + ", auto-saving / Saving Disabled...");
		else
			Debug.Log("Reached End Game: " + b + ", auto-saving / Saving Enabled");
	}
	
	string _LoadRef(string name)
	{
		return refMan.Load(name);
	}
	
	bool _DoesRefPixelMatchColor(string id, int x, int y, NancyColor color)
	{
		return refMan.DoesRefPixelMatchColor(id, x, y, color);
	}
	
	bool _IsRefOpaqueAt(string id, int x, int y)
	{
		return refMan.IsRefOpaqueAt(id, x, y);
	}
	
	void _ShowHeadphonesScreen()
	{
		// The screen is shown at most once per UnityGame; it also sets isLockedByIAPsMenu, which
		// stays set until LockGame(false) is called.
		if(!hasShownHeadphonesScreen){
				hasShownHeadphonesScreen = true;
				isLockedByIAPsMenu = true;
				Instantiate(headphonesScreen);
		}
	}

	bool foundUI()
	{
		// True when any object tagged "InGameTag" exists, which the pause handler takes to mean
		// gameplay is on screen.
		return GameObject.FindGameObjectWithTag("InGameTag")? true : false;
	}

	void OnApplicationPause(bool paused)
	{
		if (paused == true)
		{
			//test to see if this is pause during gameplay
			if (foundUI())
			{
				bool canDoStuff = true;
				// No popup is opened while the awards, purchase or onboarding menus are active or
				// input is locked.
				if (LORMETRO.Globals.APP.isAwardsMenuActive == true || iaps.menuIsActive == true || LORMETRO.Globals.APP.isOnboardingActive == true || isLockedByIAPsMenu == true)
				{
					canDoStuff = false;
				}
				if (canDoStuff)
				{
					// The trial timer is paused only when the full game is not unlocked; autosaves
					// are stopped in every case that reaches this point.
					if (ExternalInterface.IsFullGameUnlocked() == false) ExternalInterface.PauseTrialTimer();
					ExternalInterface.PreventAutosaves();
					// If a MainMenuPopup stream already exists, nothing more is started.
					bool isPopUpStreamStarting = (LORMETRO.Lever.CScene.CManager.StreamGet("MainMenuPopup") != null);
					if (!isPopUpStreamStarting)
					{
						List<string> s = LORMETRO.Lever.CScene.CManager.GetStreams();
						// zmax ends strictly above the z of every counted stream, skipping
						// MANAGER, CHEAT and streams whose InVP() is true: streams at z 2, 5 and 3
						// give 6, and with none counted it stays 0, so the popup is placed on top.
						double zmax = 0.0;
						foreach (string name in s)
						{
							LORMETRO.Lever.CScene.CStream stream = LORMETRO.Lever.CScene.CManager.StreamGet(name);
							LORMETRO.ErrHand.ASSERT(stream != null);
							bool excluded = (stream.Name() == "MANAGER" || stream.Name() == "CHEAT");
							if (!excluded && stream.InVP() == false && zmax <= stream.Z())
							{
								zmax = stream.Z() + 1.0;
							}
						}
						LORMETRO.Lever.CScene.CManager.Start("MainMenuPopup", "UI_Menu_SC", false, false, false, zmax);
					}
				}
			}
		}
	}

	/// <summary>
	/// The driver's unload writes the attic storage ("Attic.hia") that the next start loads.
	/// </summary>
	void OnApplicationQuit()
	{
		LORMETRO.Systems.Lever.Controller.ForDriver.OnUnload();
	}

	#endregion
}
