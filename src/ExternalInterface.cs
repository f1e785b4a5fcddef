/*
 * Provides a single static hub through which the rest of the program reaches functions supplied
 * from outside it: platform and device queries, file and save data access, graphics, movie, 3D
 * animation and text rendering, mouse events, onboard messages, key/value unlock storage, sound
 * channels, purchase and trial timing, a stacking puzzle and a few UI flags. Each capability has a
 * delegate type, a private static field, a Register method that stores a delegate in that field,
 * and a public static method that forwards its arguments and returns the delegate's result
 * unchanged. The only shared state is these static fields, so every Register call must happen
 * before the matching forwarding method is first used. Calling a forwarding method before
 * registration invokes a null delegate and throws NullReferenceException. Registering again
 * replaces the previous delegate rather than adding to it.
 */
using System;
using System.Collections.Generic;

/*
* Handles all external interface functions.
*/
internal static class ExternalInterface
{
	/// <summary>
	/// The delegate types below are the contracts an outside implementation must match exactly; a
	/// method with a different parameter list, a missing ref, or a plain bool where bool? is
	/// declared cannot be registered into the matching slot.
	/// </summary>
	public delegate string DevicePlatformDelegate();
	public delegate List<string> GetScriptFileNameListDelegate();
	/// <summary>
	/// Takes a reference id, a pixel position and a color and yields a bool; the class adds no
	/// bounds or id checking, so out-of-range coordinates or unknown ids are handled, or not,
	/// entirely by the registered implementation.
	/// </summary>
	public delegate bool DoesRefPixelMatchColorDelegate(string id, int x, int y, LORMETRO.NancyColor color);
	public delegate bool IsRefOpaqueAtDelegate(string id, int x, int y);
	public delegate string LoadRefDelegate(string file);
	public delegate void AllowAutosavesDelegate();
	public delegate void PreventAutosavesDelegate();
	public delegate void ReachedEndGameSaveDelegate(bool condition);
	public delegate bool DoesSaveFileExistDelegate(string file);
	public delegate void DeleteSaveDataStringDelegate(string file, string key);
	public delegate void SaveDataStringDelegate(string file, string key, string value);
	public delegate string LoadDataStringDelegate(string file, string key);
	/// <summary>
	/// Passed as the third argument to TextBoxDelegate, so the registered text box implementation
	/// receives it and decides when and with what string to call it back; this class never invokes
	/// it itself.
	/// </summary>
	public delegate void TextBoxCallback(string s);
	/// <summary>
	/// The rectangle, initial string and callback flow straight through TextBox to the registered
	/// delegate, so any result of the text box arrives only through the callback, not as a return
	/// value.
	/// </summary>
	public delegate void TextBoxDelegate(LORMETRO.NancyRect r, string s, TextBoxCallback cb);
	public delegate string LoadINIFileDelegate();
	public delegate void WriteDebugDelegate(string data);
	public delegate float GetTimeDelegate();
	public delegate float GetDeltaTimeDelegate();
	public delegate bool DoesFileExistDelegate(string filename);
	public delegate string GetFileContentsDelegate(string filename);
	/// <summary>
	/// This signature backs the GetFileByteContents forwarding method, whose public name differs
	/// from the delegate and field names; anyone searching for where raw bytes come from must
	/// follow that pairing.
	/// </summary>
	public delegate byte[] GetCompiledFileContentsDelegate(string filename);
	public delegate void VisualDebugDelegate(string message);
	/// <summary>
	/// Returns a string id that the graphics, movie and removal delegates below all take as their
	/// first argument, so the id produced here is the handle later calls rely on.
	/// </summary>
	public delegate string CreateGraphicsDelegate(string filename, string tree, int sourceX, int sourceY, bool loopingMovie);
	/// <summary>
	/// The eleven parameters are forwarded in the same order by RenderGraphics, whose last four
	/// bool flags carry default values of false there but not in this delegate type, so the
	/// registered method always receives all eleven.
	/// </summary>
	public delegate void RenderGraphicsDelegate(string id, LORMETRO.NancyColor color, LORMETRO.NancyTRS trs, float z, int sourceX, int sourceY, LORMETRO.NancyRect overrideDest, bool loopMovie, bool isUI, bool isMovie, bool invDrag);
	public delegate void RestartMovieDelegate(string id);
	public delegate LORMETRO.NancyRect GetScreenRectDelegate();
	public delegate byte[] ExtractCIFDelegate(string treeName, string fileName);
	public delegate void RenderTextDelegate(LORMETRO.TextHub text, LORMETRO.NancyVector tran, int overrideColor, LORMETRO.NancyColor modColor);
	public delegate void AddFontDelegate(int number, string name);
	public delegate void AddFontColorDelegate(int idx, LORMETRO.NancyColor color);
	public delegate LORMETRO.NancyColor GetGraphicsColorAtDelegate(string id, int x, int y, int sourceX, int sourceY);
	public delegate int GetGraphicsWidthDelegate(string id, int sourceX, int sourceY);
	public delegate int GetGraphicsHeightDelegate(string id, int sourceX, int sourceY);
	public delegate bool GetGraphicsHasAlphaDelegate(string id, int sourceX, int sourceY);
	/// <summary>
	/// Carries a native pointer as an IntPtr; the value passes through unchanged and is only
	/// meaningful to whatever registered code interprets it.
	/// </summary>
	public delegate void DebugDumpLuaStackDelegate(System.IntPtr luaState);
	public delegate void PauseMovieDelegate(string id);
	public delegate void UnpauseMovieDelegate(string id);
	public delegate bool IsMoviePlayingDelegate(string id);
	public delegate int GetMovieLengthDelegate(string id);
	public delegate void RemoveGraphicsDelegate(string id, int sourceX, int sourceY);
	public delegate int Get3DAnimationFrameDelegate(string id);
	public delegate void Set3DAnimationFrameDelegate(string id, int frame);
	public delegate int Get3DAnimationFrameCountDelegate(string id);
	public delegate bool Is3DAnimationDoneDelegate(string id);
	public delegate void Render3DAnimationDelegate(string id, bool paused);
	public delegate void RenderRectangleDelegate(LORMETRO.NancyRect r, LORMETRO.NancyTRS trs, LORMETRO.NancyColor color, bool isUI);
	public delegate void SetOrthoCamerasSizeDelegate(float size);
	public delegate void Callback_LeftMouseUp_Delegate();
	public delegate void Callback_LeftMouseDown_Delegate();
	public delegate void Callback_LeftMouseDoubleClick_Delegate();
	public delegate void Callback_RightMouseUp_Delegate();
	public delegate void Callback_RightMouseDown_Delegate();
	public delegate void Callback_RightMouseDoubleClick_Delegate();
	public delegate void Callback_MouseMove_Delegate(LORMETRO.NancyVector pos);
	public delegate void ShowOnboardMessageDelegate(string name);
	/// <summary>
	/// Shared by many unrelated slots in this class (storage save and clear, onboard reset,
	/// headphones screen, purchase and trial timer actions, puzzle destruction), so the type system
	/// cannot catch a parameterless method wired into the wrong one of these slots.
	/// </summary>
	public delegate void VoidNoParamsDelegate();
	public delegate void LoadFromStorageDelegate(List<string> ids);
	/// <summary>
	/// The type name is used as spelled by both m_getIDs and RegisterGetIDs, so renaming it means
	/// changing all three together.
	/// </summary>
	public delegate List<string> GetIDsDelegte();
	public delegate bool ContainsDelegate(string id);
	public delegate void UnlockDelegate(string id);
	public delegate bool IsUnlockedDelegate(string id);
	public delegate bool LoadSoundDelegate(string file, int channel, int numLoops, int volume);
	public delegate void UnloadChannelDelegate(int channel);
	public delegate bool PlaySoundDelegate(int channel, bool restart);
	public delegate float GetSoundDurationDelegate(string fileName);
	public delegate bool IsChannelPlayingDelegate(int channel);
	public delegate bool IsChannelPlayingFileDelegate(int channel, string file);
	public delegate void SetChannelVolumeDelegate(int channel, float leftVol, float rightVol, float masterVol);
	public delegate float GetChannelVolumeDelegate(int channel);
	public delegate void SaveAndStopChannelDelegate(int channel);
	public delegate void RestoreChannelDelegate(int channel);
	public delegate void PauseChannelDelegate(int channel);
	public delegate void ResumeChannelDelegate(int channel);
	public delegate void PauseAllSoundDelegate();
	public delegate void PauseAbandonedChannelDelegate(int channel);
	public delegate void UnpauseAbandonedChannelDelegate(int channel);
	/// <summary>
	/// Returns a nullable bool, giving three distinct results (true, false, null) that callers of
	/// GetPreemptFlag must handle separately; SetPreemptFlagDelegate likewise accepts null as a
	/// value.
	/// </summary>
	public delegate bool? GetPreemptFlagDelegate(int channel);
	public delegate void SetPreemptFlagDelegate(int channel, bool? preempt);
	public delegate void MuteChannelDelegate(int channel, bool mute);
	public delegate bool IsChannelPausedDelegate(int channel);
	public delegate bool IsChannelActiveDelegate(int channel);
	public delegate bool IsChannelSilencedDelegate(int channel);
	public delegate bool IsChannelMutedDelegate(int channel);
	/// <summary>
	/// The preempt argument is passed by reference, so the registered implementation can both read
	/// the caller's value and write a new one back into the caller's variable.
	/// </summary>
	public delegate bool OwnsChannelDelegate(int channel, ref bool preempt);
	/// <summary>
	/// Like OwnsChannelDelegate, this takes preempt by ref, letting the implementation report a
	/// flag back while returning nothing.
	/// </summary>
	public delegate void UnregisterChannelDelegate(int channel, ref bool preempt);
	public delegate void StopChannelDelegate(int channel);
	public delegate float GetSavedVolumeDelegate(int channelGroup);
	public delegate void SetSavedVolumeDelegate(int channelGroup, float volume);
	public delegate void SetTrialTimeRemainingDelegate(float timeRemaining);
	public delegate float GetTrialTimeRemainingDelegate();
	public delegate bool IsFullGameUnlockedDelegate();
	public delegate bool IsStackingPuzzleCompleteDelegate();
	public delegate void CreateStackingPuzzleDelegate(bool isSenior);
	public delegate bool IsHeadphoneScreenDoneDelegate();
	public delegate void SaveUiFrameRightDelegate(bool b);
	public delegate bool GetUiFrameRightDelegate();
	public delegate bool IsKindleDelegate();

	/// <summary>
	/// Each field holds the single delegate for one capability; static fields default to null, so a
	/// slot stays null until its Register method is called.
	/// </summary>
	private static IsRefOpaqueAtDelegate m_isRefOpaqueAt;
	private static LoadRefDelegate m_loadRef;
	private static AllowAutosavesDelegate m_allowAutosaves;
	private static PreventAutosavesDelegate m_preventAutosaves;
	private static ReachedEndGameSaveDelegate m_reachedEndGameSave;
	private static DoesSaveFileExistDelegate m_doesSaveFileExist;
	private static DeleteSaveDataStringDelegate m_deleteSaveDataString;
	private static SaveDataStringDelegate m_saveDataString;
	private static LoadDataStringDelegate m_loadDataString;
	private static TextBoxDelegate m_textBox;
	private static GetScriptFileNameListDelegate m_getScriptFileNameList;
	private static LoadINIFileDelegate m_loadINIFile;
	private static WriteDebugDelegate m_writeDebug;
	private static GetTimeDelegate m_getTime;
	private static GetDeltaTimeDelegate m_getDeltaTime;
	private static DoesFileExistDelegate m_doesFileExist;
	private static GetFileContentsDelegate m_getFileContents;
	private static GetCompiledFileContentsDelegate m_getCompiledFileContents;
	private static VisualDebugDelegate m_visualDebug;
	private static CreateGraphicsDelegate m_createGraphics;
	private static RenderGraphicsDelegate m_renderGraphics;
	private static RestartMovieDelegate m_restartMovie;
	private static RemoveGraphicsDelegate m_removeGraphics;
	private static GetScreenRectDelegate m_getScreenRect;
	private static ExtractCIFDelegate m_extractCIF;
	private static RenderTextDelegate m_renderText;
	private static AddFontDelegate m_addFont;
	private static AddFontColorDelegate m_addFontColor;
	private static GetGraphicsColorAtDelegate m_getGraphicsColorAt;
	private static GetGraphicsWidthDelegate m_getGraphicsWidth;
	private static GetGraphicsHeightDelegate m_getGraphicsHeight;
	private static GetGraphicsHasAlphaDelegate m_getGraphicsHasAlpha;
	private static DebugDumpLuaStackDelegate m_debugDumpLuaStack;
	private static PauseMovieDelegate m_pauseMovie;
	private static UnpauseMovieDelegate m_unpauseMovie;
	private static IsMoviePlayingDelegate m_isMoviePlaying;
	private static GetMovieLengthDelegate m_getMovieLength;
	private static Get3DAnimationFrameDelegate m_get3DAnimationFrame;
	private static Set3DAnimationFrameDelegate m_set3DAnimationFrame;
	private static Get3DAnimationFrameCountDelegate m_get3DAnimationFrameCount;
	private static Is3DAnimationDoneDelegate m_is3DAnimationDone;
	private static Render3DAnimationDelegate m_render3DAnimation;
	private static RenderRectangleDelegate m_renderRectangle;
	private static Callback_LeftMouseUp_Delegate m_callback_leftMouseUp;
	private static Callback_LeftMouseDown_Delegate m_callback_leftMouseDown;
	private static Callback_LeftMouseDoubleClick_Delegate m_callback_leftMousedoubleClick;
	private static Callback_RightMouseUp_Delegate m_callback_rightMouseUp;
	private static Callback_RightMouseDown_Delegate m_callback_rightMouseDown;
	private static Callback_RightMouseDoubleClick_Delegate m_callback_rightMousedoubleClick;
	private static Callback_MouseMove_Delegate m_callback_mouseMove;
	private static SetOrthoCamerasSizeDelegate m_setOrthoCamerasSize;
	private static DevicePlatformDelegate m_devicePlatform;
	/// <summary>
	/// The explicit null initializer has the same effect as the default for a static reference
	/// field, so this slot behaves exactly like the others before registration.
	/// </summary>
	private static DoesRefPixelMatchColorDelegate m_doesRefPixelMatchColor = null;
	/// <summary>
	/// Every Register method is a plain assignment: the most recent call wins, earlier delegates
	/// are discarded, and passing null empties the slot so the next forwarding call throws
	/// NullReferenceException.
	/// </summary>
	public static void RegisterGetScriptFileNameList(GetScriptFileNameListDelegate del) { m_getScriptFileNameList = del; }
	public static void RegisterIsRefOpaqueAt(IsRefOpaqueAtDelegate del) { m_isRefOpaqueAt = del; }
	public static void RegisterDoesRefPixelMatchColor(DoesRefPixelMatchColorDelegate del) { m_doesRefPixelMatchColor = del; }
	public static void RegisterLoadRef(LoadRefDelegate del) { m_loadRef = del; }
	public static void RegisterAllowAutosaves(AllowAutosavesDelegate del) { m_allowAutosaves = del; }
	public static void RegisterPreventAutosaves(PreventAutosavesDelegate del) { m_preventAutosaves = del; }
	public static void RegisterReachedEndGameSave(ReachedEndGameSaveDelegate del) { m_reachedEndGameSave = del; }
	public static void RegisterDoesSaveFileExist(DoesSaveFileExistDelegate del) { m_doesSaveFileExist = del; }
	public static void RegisterDeleteSaveDataString(DeleteSaveDataStringDelegate del) { m_deleteSaveDataString = del; }
	public static void RegisterSaveDataString(SaveDataStringDelegate del) { m_saveDataString = del; }
	public static void RegisterLoadDataString(LoadDataStringDelegate del) { m_loadDataString = del; }
	public static void RegisterTextBox(TextBoxDelegate del) { m_textBox = del; }
	public static void RegisterLoadINIFile(LoadINIFileDelegate del) { m_loadINIFile = del; }
	public static void RegisterWriteDebug(WriteDebugDelegate del) { m_writeDebug = del; }
	public static void RegisterGetTime(GetTimeDelegate del) { m_getTime = del; }
	public static void RegisterGetDeltaTime(GetDeltaTimeDelegate del) { m_getDeltaTime = del; }
	public static void RegisterDoesFileExist(DoesFileExistDelegate del) { m_doesFileExist = del; }
	public static void RegisterGetFileContents(GetFileContentsDelegate del) { m_getFileContents = del; }
	public static void RegisterGetCompiledFileContents(GetCompiledFileContentsDelegate del) { m_getCompiledFileContents = del; }
	public static void RegisterVisualDebug(VisualDebugDelegate del) { m_visualDebug = del; }
	public static void RegisterGetScreenRect(GetScreenRectDelegate del) { m_getScreenRect = del; }
	public static void RegisterCreateGraphics(CreateGraphicsDelegate del) { m_createGraphics = del; }
	public static void RegisterRenderGraphics(RenderGraphicsDelegate del) { m_renderGraphics = del; }
	public static void RegisterRestartMovie(RestartMovieDelegate del) { m_restartMovie = del; }
	public static void RegisterExtractCIF(ExtractCIFDelegate del) { m_extractCIF = del; }
	public static void RegisterRenderText(RenderTextDelegate del) { m_renderText = del; }
	public static void RegisterAddFont(AddFontDelegate del) { m_addFont = del; }
	public static void RegisterAddFontColor(AddFontColorDelegate del) { m_addFontColor = del; }
	public static void RegisterGetGraphicsColorAt(GetGraphicsColorAtDelegate del) { m_getGraphicsColorAt = del; }
	public static void RegisterGetGraphicsWidth(GetGraphicsWidthDelegate del) { m_getGraphicsWidth = del; }
	public static void RegisterGetGraphicsHeight(GetGraphicsHeightDelegate del) { m_getGraphicsHeight = del; }
	public static void RegisterGetGraphicsHasAlpha(GetGraphicsHasAlphaDelegate del) { m_getGraphicsHasAlpha = del; }
	public static void RegisterDebugDumpLuaStack(DebugDumpLuaStackDelegate del) { m_debugDumpLuaStack = del; }
	public static void RegisterPauseMovie(PauseMovieDelegate del) { m_pauseMovie = del; }
	public static void RegisterUnpauseMovie(UnpauseMovieDelegate del) { m_unpauseMovie = del; }
	public static void RegisterIsMoviePlaying(IsMoviePlayingDelegate del) { m_isMoviePlaying = del; }
	public static void RegisterGetMovieLength(GetMovieLengthDelegate del) { m_getMovieLength = del; }
	public static void RegisterRemoveGraphics(RemoveGraphicsDelegate del) { m_removeGraphics = del; }
	public static void RegisterGet3DAnimationFrame(Get3DAnimationFrameDelegate del) { m_get3DAnimationFrame = del; }
	public static void RegisterSet3DAnimationFrame(Set3DAnimationFrameDelegate del) { m_set3DAnimationFrame = del; }
	public static void RegisterGet3DAnimationFrameCount(Get3DAnimationFrameCountDelegate del) { m_get3DAnimationFrameCount = del; }
	public static void RegisterIs3DAnimationDone(Is3DAnimationDoneDelegate del) { m_is3DAnimationDone = del; }
	public static void RegisterRender3DAnimation(Render3DAnimationDelegate del) { m_render3DAnimation = del; }
	public static void RegisterRenderRectangle(RenderRectangleDelegate del) { m_renderRectangle = del; }
	public static void RegisterSetOrthoCamerasSize(SetOrthoCamerasSizeDelegate del) { m_setOrthoCamerasSize = del; }
	public static void Register_Callback_LeftMouseUp(Callback_LeftMouseUp_Delegate del) { m_callback_leftMouseUp = del; }
	public static void Register_Callback_LeftMouseDown(Callback_LeftMouseDown_Delegate del) { m_callback_leftMouseDown = del; }
	public static void Register_Callback_LeftMouseDoubleClick(Callback_LeftMouseDoubleClick_Delegate del) { m_callback_leftMousedoubleClick = del; }
	public static void Register_Callback_RightMouseUp(Callback_RightMouseUp_Delegate del) { m_callback_rightMouseUp = del; }
	public static void Register_Callback_RightMouseDown(Callback_RightMouseDown_Delegate del) { m_callback_rightMouseDown = del; }
	public static void Register_Callback_RightMouseDoubleClick(Callback_RightMouseDoubleClick_Delegate del) { m_callback_rightMousedoubleClick = del; }
	public static void Register_Callback_MouseMove(Callback_MouseMove_Delegate del) { m_callback_mouseMove = del; }
	/// <summary>
	/// Register methods perform no validation or locking, so registering from one thread while
	/// another thread calls a forwarding method is not coordinated by this class.
	/// </summary>
	public static void RegisterDevicePlatform(DevicePlatformDelegate del) { m_devicePlatform = del; }

	/// <summary>
	/// Forwarding methods invoke the stored delegate directly with no null check; for example,
	/// calling DevicePlatform before RegisterDevicePlatform throws NullReferenceException instead
	/// of returning a default string.
	/// </summary>
	public static string DevicePlatform() { return m_devicePlatform(); }
	public static List<string> GetScriptFileNameList() { return m_getScriptFileNameList(); }
	/// <summary>
	/// The color value and coordinates are handed on unchanged; the bool returned is exactly what
	/// the registered delegate returns.
	/// </summary>
	public static bool DoesRefPixelMatchColor(string id, int x, int y, LORMETRO.NancyColor color) { return m_doesRefPixelMatchColor(id, x, y, color); }
	public static bool IsRefOpaqueAt(string id, int x, int y) { return m_isRefOpaqueAt(id, x, y); }
	public static string LoadRef(string file) { return m_loadRef(file); }
	/// <summary>
	/// AllowAutosaves and PreventAutosaves use separate slots, so each must be registered on its
	/// own; registering one does not make the other callable.
	/// </summary>
	public static void AllowAutosaves() { m_allowAutosaves(); }
	public static void PreventAutosaves() { m_preventAutosaves(); }
	public static void ReachedEndGameSave(bool condition) { m_reachedEndGameSave(condition); }
	public static bool DoesSaveFileExist(string file) { return m_doesSaveFileExist(file); }
	public static void DeleteSaveDataString(string file, string key) { m_deleteSaveDataString(file, key); }
	public static void SaveDataString(string file, string key, string value) { m_saveDataString(file, key, value); }
	/// <summary>
	/// Returns whatever string the registered loader produces for the file and key pair, including
	/// null if the implementation returns null; no default is substituted here.
	/// </summary>
	public static string LoadDataString(string file, string key) { return m_loadDataString(file, key); }
	public static void TextBox(LORMETRO.NancyRect r, string s, TextBoxCallback cb) { m_textBox(r, s, cb); }
	public static string LoadINIFile() { return m_loadINIFile(); }
	/// <summary>
	/// WriteDebug and VisualDebug go through separate slots, so registering only one leaves calls
	/// to the other throwing.
	/// </summary>
	public static void WriteDebug(string data) { m_writeDebug(data); }
	public static float GetTime() { return m_getTime(); }
	public static float GetDeltaTime() { return m_getDeltaTime(); }
	public static bool DoesFileExist(string filename) { return m_doesFileExist(filename); }
	public static string GetFileContents(string filename) { return m_getFileContents(filename); }
	/// <summary>
	/// Forwards to m_getCompiledFileContents, the slot set by RegisterGetCompiledFileContents, even
	/// though this method is named GetFileByteContents.
	/// </summary>
	public static byte[] GetFileByteContents(string filename) { return m_getCompiledFileContents(filename); }
	public static void VisualDebug(string message) { m_visualDebug(message); }
	/// <summary>
	/// loopingMovie defaults to false, so a two-coordinate call such as CreateGraphics(file, tree,
	/// 0, 0) passes false to the registered delegate.
	/// </summary>
	public static string CreateGraphics(string filename, string tree, int sourceX, int sourceY, bool loopingMovie = false) { return m_createGraphics(filename, tree, sourceX, sourceY, loopingMovie); }
	/// <summary>
	/// Callers may omit the four trailing flags, which then reach the delegate as false; the
	/// overrideDest rectangle has no default and must always be supplied.
	/// </summary>
	public static void RenderGraphics(string id, LORMETRO.NancyColor color, LORMETRO.NancyTRS trs, float z, int sourceX, int sourceY, LORMETRO.NancyRect overrideDest, bool loopMovie = false, bool isUI = false, bool isMovie = false, bool invDrag = false) { m_renderGraphics(id, color, trs, z, sourceX, sourceY, overrideDest, loopMovie, isUI, isMovie, invDrag); }
	public static void RestartMovie(string id) { m_restartMovie(id); }
	public static LORMETRO.NancyRect GetScreenRect() { return m_getScreenRect(); }
	public static byte[] ExtractCIF(string treeName, string fileName) { return m_extractCIF(treeName, fileName); }
	/// <summary>
	/// Text, translation, override color index and modulation color are all passed through
	/// untouched; this class does no layout or color resolution.
	/// </summary>
	public static void RenderText(LORMETRO.TextHub text, LORMETRO.NancyVector tran, int overrideColor, LORMETRO.NancyColor modColor) { m_renderText(text, tran, overrideColor, modColor); }
	/// <summary>
	/// AddFont and AddFontColor only forward their index and value; any table they fill lives in
	/// the registered implementation, not here.
	/// </summary>
	public static void AddFont(int number, string name) { m_addFont(number, name); }
	public static void AddFontColor(int idx, LORMETRO.NancyColor color) { m_addFontColor(idx, color); }
	/// <summary>
	/// The width, height, alpha and color queries each take the same id and source coordinates as
	/// CreateGraphics, and each goes through its own separately registered slot.
	/// </summary>
	public static LORMETRO.NancyColor GetGraphicsColorAt(string id, int x, int y, int sourceX, int sourceY) { return m_getGraphicsColorAt(id, x, y, sourceX, sourceY); }
	public static int GetGraphicsWidth(string id, int sourceX, int sourceY) { return m_getGraphicsWidth(id, sourceX, sourceY); }
	public static int GetGraphicsHeight(string id, int sourceX, int sourceY) { return m_getGraphicsHeight(id, sourceX, sourceY); }
	public static bool GetGraphicsHasAlpha(string id, int sourceX, int sourceY) { return m_getGraphicsHasAlpha(id, sourceX, sourceY); }
	/// <summary>
	/// The pointer is forwarded unchanged to the registered debug delegate; nothing here reads or
	/// owns the memory it points to.
	/// </summary>
	public static void DebugDumpLuaStack(IntPtr luaState) { m_debugDumpLuaStack(luaState); }
	public static void PauseMovie(string id) { m_pauseMovie(id); }
	public static void UnpauseMovie(string id) { m_unpauseMovie(id); }
	public static bool IsMoviePlaying(string id) { return m_isMoviePlaying(id); }
	public static int GetMovieLength(string id) { return m_getMovieLength(id); }
	/// <summary>
	/// RemoveGraphics takes the same id and source coordinates as the query methods, so the caller
	/// must pass the values used when the graphic was created for the implementation to match them.
	/// </summary>
	public static void RemoveGraphics(string id, int sourceX, int sourceY) { m_removeGraphics(id, sourceX, sourceY); }
	/// <summary>
	/// The four 3D animation accessors and Render3DAnimation are keyed by string id alone and share
	/// no state inside this class; frame numbers and counts are whatever the registered delegates
	/// report.
	/// </summary>
	public static int Get3DAnimationFrame(string id) { return m_get3DAnimationFrame(id); }
	public static void Set3DAnimationFrame(string id, int frame) { m_set3DAnimationFrame(id, frame); }
	public static int Get3DAnimationFrameCount(string id) { return m_get3DAnimationFrameCount(id); }
	public static bool Is3DAnimationDone(string id) { return m_is3DAnimationDone(id); }
	public static void Render3DAnimation(string id, bool paused) { m_render3DAnimation(id, paused); }
	/// <summary>
	/// isUI defaults to false, and the parameter named transform here maps to the delegate's trs
	/// parameter in the same position.
	/// </summary>
	public static void RenderRectangle(LORMETRO.NancyRect r, LORMETRO.NancyTRS transform, LORMETRO.NancyColor color, bool isUI = false) { m_renderRectangle(r, transform, color, isUI); }
	public static void SetOrthoCamerasSize(float size) { m_setOrthoCamerasSize(size); }
	/// <summary>
	/// Each mouse method forwards to its own callback slot with no arguments except the position
	/// for mouse move; both registration and invocation go through this class, so the invoking side
	/// never holds the delegate directly.
	/// </summary>
	public static void Callback_LeftMouseUp() { m_callback_leftMouseUp(); }
	public static void Callback_LeftMouseDown() { m_callback_leftMouseDown(); }
	/// <summary>
	/// The field names for the two double-click slots use a lowercase d in doubleClick, unlike the
	/// other callback fields, and must be matched exactly when edited.
	/// </summary>
	public static void Callback_LeftMouseDoubleClick() { m_callback_leftMousedoubleClick(); }
	public static void Callback_RightMouseUp() { m_callback_rightMouseUp(); }
	public static void Callback_RightMouseDown() { m_callback_rightMouseDown(); }
	public static void Callback_RightMouseDoubleClick() { m_callback_rightMousedoubleClick(); }
	public static void Callback_MouseMove(LORMETRO.NancyVector pos) { m_callback_mouseMove(pos); }

	//onboard messages
	private static ShowOnboardMessageDelegate m_showOnboardMessage;
	/// <summary>
	/// Stores the delegate used to show an onboard message by name; only one handler can be
	/// registered at a time.
	/// </summary>
	public static void RegisterShowOnboardMessage(ShowOnboardMessageDelegate del) { m_showOnboardMessage = del; }
	public static void ShowOnboardMessage(string name) { m_showOnboardMessage(name); }

	/// <summary>
	/// This slot shares the VoidNoParamsDelegate type with several others, so it must be registered
	/// through RegisterResetOnboardMessages specifically.
	/// </summary>
	private static VoidNoParamsDelegate m_resetOnboardMessages;
	public static void RegisterResetOnboardMessages(VoidNoParamsDelegate del) { m_resetOnboardMessages = del; }
	public static void ResetOnboardMessages() { m_resetOnboardMessages(); }

	//headphones screen
	private static VoidNoParamsDelegate m_showHeadphonesScreen;
	/// <summary>
	/// Shows the headphones screen through a parameterless slot; completion is queried separately
	/// through IsHeadphoneScreenDone, which has its own registration.
	/// </summary>
	public static void RegisterShowHeadphonesScreen(VoidNoParamsDelegate del) { m_showHeadphonesScreen = del; }
	public static void ShowHeadphonesScreen() { m_showHeadphonesScreen(); }

	//kv
	private static VoidNoParamsDelegate m_saveToStorage;
	/// <summary>
	/// The key/value slots below are independent: registering SaveToStorage does not make
	/// LoadFromStorage, GetIDs, Contains, Unlock, IsUnlocked or ClearAll callable.
	/// </summary>
	private static LoadFromStorageDelegate m_loadFromStorage;
	private static GetIDsDelegte m_getIDs;
	private static ContainsDelegate m_contains;
	private static UnlockDelegate m_unlock;
	private static IsUnlockedDelegate m_isUnlocked;
	private static VoidNoParamsDelegate m_clearAll;

	/// <summary>
	/// Two of these registrations (SaveToStorage and ClearAll) take VoidNoParamsDelegate, so
	/// swapping their arguments still compiles.
	/// </summary>
	public static void RegisterSaveToStorage(VoidNoParamsDelegate del) { m_saveToStorage = del; }
	public static void RegisterLoadFromStorage(LoadFromStorageDelegate del) { m_loadFromStorage = del; }
	public static void RegisterGetIDs(GetIDsDelegte del) { m_getIDs = del; }
	public static void RegisterContains(ContainsDelegate del) { m_contains = del; }
	public static void RegisterUnlock(UnlockDelegate del) { m_unlock = del; }
	public static void RegisterIsUnlocked(IsUnlockedDelegate del) { m_isUnlocked = del; }
	public static void RegisterClearAll(VoidNoParamsDelegate del) { m_clearAll = del; }

	public static void SaveToStorage() { m_saveToStorage(); }
	/// <summary>
	/// List&lt;string&gt; is a reference type, so the registered delegate receives the caller's own
	/// list object, and any changes it makes to that list are visible to the caller afterwards.
	/// </summary>
	public static void LoadFromStorage(List<string> ids) { m_loadFromStorage(ids); }
	/// <summary>
	/// Returns the list reference produced by the registered delegate as-is, so whether it is a
	/// fresh list or shared storage depends on that implementation.
	/// </summary>
	public static List<string> GetIDs() { return m_getIDs(); }
	public static bool Contains(string id) { return m_contains(id); }
	/// <summary>
	/// Unlock and IsUnlocked are separate slots; a value recorded through one is only visible
	/// through the other if the registered implementations share storage.
	/// </summary>
	public static void Unlock(string id) { m_unlock(id); }
	public static bool IsUnlocked(string id) { return m_isUnlocked(id); }
	public static void ClearAll() { m_clearAll(); }
	//sound
	private static LoadSoundDelegate m_loadSound;
	/// <summary>
	/// The sound slots are all keyed by an integer channel number except GetSoundDuration, which
	/// takes a file name, and the saved-volume pair, whose delegate parameter is named
	/// channelGroup.
	/// </summary>
	private static UnloadChannelDelegate m_unloadChannel;
	private static PlaySoundDelegate m_playSound;
	private static GetSoundDurationDelegate m_getSoundDuration;
	private static IsChannelPlayingDelegate m_isChannelPlaying;
	private static IsChannelPlayingFileDelegate m_isChannelPlayingFile;
	private static SetChannelVolumeDelegate m_setChannelVolume;
	private static GetChannelVolumeDelegate m_getChannelVolume;
	private static SaveAndStopChannelDelegate m_saveAndStopChannel;
	private static RestoreChannelDelegate m_restoreChannel;
	private static PauseChannelDelegate m_pauseChannel;
	private static ResumeChannelDelegate m_resumeChannel;
	private static PauseAllSoundDelegate m_pauseAllSound;
	private static PauseAbandonedChannelDelegate m_pauseAbandonedChannel;
	private static UnpauseAbandonedChannelDelegate m_unpauseAbandonedChannel;
	private static GetPreemptFlagDelegate m_getPreemptFlag;
	private static SetPreemptFlagDelegate m_setPreemptFlag;
	private static MuteChannelDelegate m_muteChannel;
	private static IsChannelPausedDelegate m_isChannelPaused;
	private static IsChannelActiveDelegate m_isChannelActive;
	private static IsChannelSilencedDelegate m_isChannelSilenced;
	private static IsChannelMutedDelegate m_isChannelMuted;
	private static OwnsChannelDelegate m_ownsChannel;
	private static UnregisterChannelDelegate m_unregisterChannel;
	private static StopChannelDelegate m_stopChannel;
	private static GetSavedVolumeDelegate m_getSavedVolume;
	private static SetSavedVolumeDelegate m_setSavedVolume;

	/// <summary>
	/// As elsewhere, each sound Register method overwrites its slot; for example, calling
	/// RegisterPlaySound twice leaves only the second delegate reachable through PlaySound.
	/// </summary>
	public static void RegisterLoadSound(LoadSoundDelegate del) { m_loadSound = del; }
	public static void RegisterUnloadChannel(UnloadChannelDelegate del) { m_unloadChannel = del; }
	public static void RegisterPlaySound(PlaySoundDelegate del) { m_playSound = del; }
	public static void RegisterGetSoundDuration(GetSoundDurationDelegate del) { m_getSoundDuration = del; }
	public static void RegisterIsChannelPlaying(IsChannelPlayingDelegate del) { m_isChannelPlaying = del; }
	public static void RegisterIsChannelPlayingFile(IsChannelPlayingFileDelegate del) { m_isChannelPlayingFile = del; }
	public static void RegisterSetChannelVolume(SetChannelVolumeDelegate del) { m_setChannelVolume = del; }
	public static void RegisterGetChannelVolume(GetChannelVolumeDelegate del) { m_getChannelVolume = del; }
	public static void RegisterSaveAndStopChannel(SaveAndStopChannelDelegate del) { m_saveAndStopChannel = del; }
	public static void RegisterRestoreChannel(RestoreChannelDelegate del) { m_restoreChannel = del; }
	public static void RegisterPauseChannel(PauseChannelDelegate del) { m_pauseChannel = del; }
	public static void RegisterResumeChannel(ResumeChannelDelegate del) { m_resumeChannel = del; }
	public static void RegisterPauseAllSound(PauseAllSoundDelegate del) { m_pauseAllSound = del; }
	public static void RegisterPauseAbandonedChannel(PauseAbandonedChannelDelegate del) { m_pauseAbandonedChannel = del; }
	public static void RegisterUnpauseAbandonedChannel(UnpauseAbandonedChannelDelegate del) { m_unpauseAbandonedChannel = del; }
	public static void RegisterGetPreemptFlag(GetPreemptFlagDelegate del) { m_getPreemptFlag = del; }
	public static void RegisterSetPreemptFlag(SetPreemptFlagDelegate del) { m_setPreemptFlag = del; }
	public static void RegisterMuteChannel(MuteChannelDelegate del) { m_muteChannel = del; }
	public static void RegisterIsChannelPaused(IsChannelPausedDelegate del) { m_isChannelPaused = del; }
	public static void RegisterIsChannelActive(IsChannelActiveDelegate del) { m_isChannelActive = del; }
	public static void RegisterIsChannelSilenced(IsChannelSilencedDelegate del) { m_isChannelSilenced = del; }
	public static void RegisterIsChannelMuted(IsChannelMutedDelegate del) { m_isChannelMuted = del; }
	public static void RegisterOwnsChannel(OwnsChannelDelegate del) { m_ownsChannel = del; }
	public static void RegisterUnregisterChannel(UnregisterChannelDelegate del) { m_unregisterChannel = del; }
	public static void RegisterStopChannel(StopChannelDelegate del) { m_stopChannel = del; }
	public static void RegisterGetSavedVolume(GetSavedVolumeDelegate del) { m_getSavedVolume = del; }
	public static void RegisterSetSavedVolume(SetSavedVolumeDelegate del) { m_setSavedVolume = del; }

	/// <summary>
	/// Returns the bool from the registered loader; the file, channel, loop count and integer
	/// volume are passed without range checks, so for example a negative loop count reaches the
	/// implementation unchanged.
	/// </summary>
	public static bool LoadSound(string file, int channel, int numLoops, int volume) { return m_loadSound(file, channel, numLoops, volume); }
	public static void UnloadChannel(int channel) { m_unloadChannel(channel); }
	/// <summary>
	/// The restart flag and the bool result pass straight through; this class keeps no record of
	/// which channels are playing.
	/// </summary>
	public static bool PlaySound(int channel, bool restart) { return m_playSound(channel, restart); }
	public static float GetSoundDuration(string fileName) { return m_getSoundDuration(fileName); }
	/// <summary>
	/// This overload and the next share a name but use different slots, m_isChannelPlaying and
	/// m_isChannelPlayingFile, so each must be registered separately.
	/// </summary>
	public static bool IsChannelPlaying(int channel) { return m_isChannelPlaying(channel); }
	public static bool IsChannelPlaying(int channel, string file) { return m_isChannelPlayingFile(channel, file); }
	/// <summary>
	/// Three float volumes go to the delegate unchanged, while GetChannelVolume returns a single
	/// float; how those relate is decided by the registered implementations.
	/// </summary>
	public static void SetChannelVolume(int channel, float leftVol, float rightVol, float masterVolume) { m_setChannelVolume(channel, leftVol, rightVol, masterVolume); }
	public static float GetChannelVolume(int channel) { return m_getChannelVolume(channel); }
	/// <summary>
	/// SaveAndStopChannel and RestoreChannel are separate slots; any state saved by one for the
	/// other to restore lives in the registered code.
	/// </summary>
	public static void SaveAndStopChannel(int channel) { m_saveAndStopChannel(channel); }
	public static void RestoreChannel(int channel) { m_restoreChannel(channel); }
	public static void PauseChannel(int channel) { m_pauseChannel(channel); }
	public static void ResumeChannel(int channel) { m_resumeChannel(channel); }
	public static void PauseAllSound() { m_pauseAllSound(); }
	/// <summary>
	/// The abandoned-channel pause and unpause methods are distinct slots from PauseChannel and
	/// ResumeChannel and must be registered independently.
	/// </summary>
	public static void PauseAbandonedChannel(int channel) { m_pauseAbandonedChannel(channel); }
	public static void UnpauseAbandonedChannel(int channel) { m_unpauseAbandonedChannel(channel); }
	/// <summary>
	/// Passes through the nullable result, so callers can receive null as well as true or false.
	/// </summary>
	public static bool? GetPreemptFlag(int channel) { return m_getPreemptFlag(channel); }
	/// <summary>
	/// Accepts null as a preempt value and forwards it without conversion.
	/// </summary>
	public static void SetPreemptFlag(int channel, bool? preempt) { m_setPreemptFlag(channel, preempt); }
	public static void MuteChannel(int channel, bool mute) { m_muteChannel(channel, mute); }
	public static bool IsChannelPaused(int channel) { return m_isChannelPaused(channel); }
	public static bool IsChannelActive(int channel) { return m_isChannelActive(channel); }
	public static bool IsChannelSilenced(int channel) { return m_isChannelSilenced(channel); }
	public static bool IsChannelMuted(int channel) { return m_isChannelMuted(channel); }
	/// <summary>
	/// preemptFlag is passed by ref to the delegate, so after the call the caller's variable holds
	/// whatever value the implementation wrote, alongside the bool result.
	/// </summary>
	public static bool OwnsChannel(int channel, ref bool preemptFlag) { return m_ownsChannel(channel, ref preemptFlag); }
	/// <summary>
	/// Returns nothing, so the by-ref flag is the only way the registered implementation can report
	/// a value back to the caller.
	/// </summary>
	public static void UnregisterChannel(int channel, ref bool preemptFlag) { m_unregisterChannel(channel, ref preemptFlag); }
	public static void StopChannel(int channel) { m_stopChannel(channel); }
	/// <summary>
	/// The parameter is named channel here but is passed to a delegate whose parameter is
	/// channelGroup; the value is the same integer either way.
	/// </summary>
	public static float GetSavedVolume(int channel) { return m_getSavedVolume(channel); }
	public static void SetSavedVolume(int channelGroup, float volume) { m_setSavedVolume(channelGroup, volume); }
	//iap
	private static VoidNoParamsDelegate m_purchaseGame;
	/// <summary>
	/// The purchase and trial slots include six that share VoidNoParamsDelegate, so each must be
	/// registered through its own named Register method.
	/// </summary>
	private static VoidNoParamsDelegate m_restorePurchase;
	private static VoidNoParamsDelegate m_startTrialTimer;
	private static VoidNoParamsDelegate m_stopTrialTimer;
	private static VoidNoParamsDelegate m_resumeTrialTimer;
	private static VoidNoParamsDelegate m_pauseTrialTimer;
	/// <summary>
	/// The trial time is a float passed in by SetTrialTimeRemaining and returned by
	/// GetTrialTimeRemaining; this class stores no copy, so the two agree only if the registered
	/// implementations share state.
	/// </summary>
	private static SetTrialTimeRemainingDelegate m_setTrialTimeRemaining;
	private static GetTrialTimeRemainingDelegate m_getTrialTimeRemaining;
	private static IsFullGameUnlockedDelegate m_isFullGameUnlocked;
	//iap
	public static void RegisterPurchaseGame(VoidNoParamsDelegate del) { m_purchaseGame = del; }
	/// <summary>
	/// RegisterPurchaseGame and RegisterRestorePurchase take the same delegate type, so swapping
	/// their arguments still compiles.
	/// </summary>
	public static void RegisterRestorePurchase(VoidNoParamsDelegate del) { m_restorePurchase = del; }
	public static void RegisterStartTrialTimer(VoidNoParamsDelegate del) { m_startTrialTimer = del; }
	public static void RegisterStopTrialTimer(VoidNoParamsDelegate del) { m_stopTrialTimer = del; }
	public static void RegisterResumeTrialTimer(VoidNoParamsDelegate del) { m_resumeTrialTimer = del; }
	public static void RegisterPauseTrialTimer(VoidNoParamsDelegate del) { m_pauseTrialTimer = del; }
	public static void RegisterSetTrialTimeRemaining(SetTrialTimeRemainingDelegate del) { m_setTrialTimeRemaining = del; }
	public static void RegisterGetTrialTimeRemaining(GetTrialTimeRemainingDelegate del) { m_getTrialTimeRemaining = del; }
	public static void RegisterIsFullGameUnlocked(IsFullGameUnlockedDelegate del) { m_isFullGameUnlocked = del; }

	/// <summary>
	/// Each purchase or trial method returns nothing except GetTrialTimeRemaining and
	/// IsFullGameUnlocked; any outcome of a purchase or restore must be read back through those or
	/// another channel.
	/// </summary>
	public static void PurchaseGame() { m_purchaseGame(); }
	public static void RestorePurchase() { m_restorePurchase(); }
	public static void StartTrialTimer() { m_startTrialTimer(); }
	public static void StopTrialTimer() { m_stopTrialTimer(); }
	public static void ResumeTrialTimer() { m_resumeTrialTimer(); }
	public static void PauseTrialTimer() { m_pauseTrialTimer(); }
	public static void SetTrialTimeRemaining(float timeRemaining) { m_setTrialTimeRemaining(timeRemaining); }
	public static float GetTrialTimeRemaining() { return m_getTrialTimeRemaining(); }
	public static bool IsFullGameUnlocked() { return m_isFullGameUnlocked(); }

	//boss stuff
	private static IsStackingPuzzleCompleteDelegate m_isStackingPuzzleComplete;
	/// <summary>
	/// Create, completion and destroy for the stacking puzzle are three independent slots; this
	/// class keeps no puzzle state and does not require any order between the calls.
	/// </summary>
	private static CreateStackingPuzzleDelegate m_createStackingPuzzle;
	private static VoidNoParamsDelegate m_destroyStackingPuzzle;
	//boss stuff
	public static void RegisterIsStackingPuzzleComplete(IsStackingPuzzleCompleteDelegate del) { m_isStackingPuzzleComplete = del; }
	/// <summary>
	/// The isSenior flag is forwarded as-is to the creation delegate.
	/// </summary>
	public static void RegisterCreateStackingPuzzle(CreateStackingPuzzleDelegate del) { m_createStackingPuzzle = del; }
	/// <summary>
	/// Destruction uses the shared parameterless delegate type, so the type alone does not tie it
	/// to the creation slot.
	/// </summary>
	public static void RegisterDestroyStackingPuzzle(VoidNoParamsDelegate del) { m_destroyStackingPuzzle = del; }

	/// <summary>
	/// Returns the bool reported by the registered completion check; nothing here caches or
	/// combines it.
	/// </summary>
	public static bool IsStackingPuzzleComplete() { return m_isStackingPuzzleComplete(); }
	public static void CreateStackingPuzzle(bool isSenior) { m_createStackingPuzzle(isSenior); }
	public static void DestroyStackingPuzzle() { m_destroyStackingPuzzle(); }

	//headphone screen
	private static IsHeadphoneScreenDoneDelegate m_isHeadphoneScreenDone;
	/// <summary>
	/// Completion of the headphones screen is read through this slot, separate from
	/// m_showHeadphonesScreen, so showing and checking need two registrations.
	/// </summary>
	public static void RegisterIsHeadphoneScreenDone(IsHeadphoneScreenDoneDelegate del) { m_isHeadphoneScreenDone = del; }
	public static bool IsHeadphoneScreenDone() { return m_isHeadphoneScreenDone(); }
	//ui
	private static SaveUiFrameRightDelegate m_saveUiFrameRight;
	/// <summary>
	/// The save and get UI frame slots are independent; a value passed to SaveUiFrameRight is only
	/// returned by GetUiFrameRight if the two registered delegates share storage.
	/// </summary>
	private static GetUiFrameRightDelegate m_getUiFrameRight;
	public static void RegisterSaveUiFrameRight(SaveUiFrameRightDelegate del) { m_saveUiFrameRight = del; }
	/// <summary>
	/// Forwards the single bool to the registered delegate; nothing is stored in this class.
	/// </summary>
	public static void SaveUiFrameRight(bool b) { m_saveUiFrameRight(b); }
	public static void RegisterGetUiFrameRight(GetUiFrameRightDelegate del) { m_getUiFrameRight = del; }
	public static bool GetUiFrameRight() { return m_getUiFrameRight(); }
	//kindle
	private static IsKindleDelegate m_isKindle;
	/// <summary>
	/// Returns the registered delegate's answer on every call; the result is not cached, so a
	/// different delegate registered later changes what later calls return.
	/// </summary>
	public static void RegisterIsKindle(IsKindleDelegate del) { m_isKindle = del; }
	public static bool IsKindle() { return m_isKindle(); }
}
