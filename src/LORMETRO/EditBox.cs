using System;
using System.Collections.Generic;
using System.Text;
using KeraLua;

#region ARDOC


/*
ND.EditBoxAR
	onScreen			rect. This is where the text will appear.  If there is no baseOvl, this also specifies where pixels are detected.
	
	optional parameters --------------------------------------------------------
	baseOvl 			ovl. If nil, no ovl will be rendered and the text will be rendered directly onto backgorund.  If not nil, this specifies the pixels (instead of the text) that determine whether the mouse is over the editbox.  Think of the baseOvl as specifying the shape of the edit box.  The edit box will appear at its 'onscreen' destination.
	cursor				string.  Cursor to display when mouse is over box.
	fontIdx 			int. Font for entered text.  Defaults to whatever the engine defaults to when no font is set (probably 0).
	
	caretColor 			color.  Hash: |FFFFFF|
	
	selectionBgColor		color.  Hash: |3F3F3F|

	disabledSelectionBgColor	color.  Color of selection behind text when ar is disabled.  Hash: |3F3F3F|
	
	selectedColor	 	int.  Base color of all text (before actual string colors).  Color of text under selection. Defaults to black
	unselectedColor		int. Color of text not under selection. Defaults to white
	disabledSelectedColor	int. Base color of all text (before actual string colors). Color of text under selection when ar is disabled. Defaults to '|C0C0C0|' (75% brightness grayscale);
	disabledUnselectedColor		int. Color of text not under selection when ar is disabled. Defaults to  '|C0C0C0|'
	
	enteredString	initial string to show in the box.  (This is normally determined by player input.) Defaults to empty string.  Just like other objects it does not FireEvents or call thunks, but it _will_ call OnEdit when the text changes due to the player typing (like other objects).

	
	
	

	Dynamic parameters ---------------------------------
	.enteredString	string. field to set when player enters text, or get the current player-entered string.
	
	:EndSelection()	Deselect any selected text. Has no effect if text does not contain a selection.
	
	
	
	Thunks ---------------------------------------
	these override the defaults from the class (when loading the object, just set the members directly)		

	OnFocus()
	OnRemoveFocus()
	OnMouseOver()
	OnMouseLeave()
	OnCharacter(key) - should return true if this object consumes the key. (the key is a string.)
	OnClicked()
	OnEdit()
	
*/
#endregion

namespace LORMETRO
{
	public partial class Lever
	{
		public partial class CAR
		{
			public partial class EditBox : Base
			{
				private NancyColor DefaultSelectionBgColor = new NancyColor(255, 63, 63, 63);
				private NancyColor DefaultDisabledSelectionBgColor = new NancyColor(255, 63, 63, 63);
				private NancyColor DefaultCaretColor = new NancyColor(255, 255, 255, 255);
				string enteredString = string.Empty;
				
				int onScreenHash = "onScreen".GetHashCode();
				int baseOvlHash = "baseOvl".GetHashCode();
				int cursorHash = "cursor".GetHashCode();
				int fontIdxHash = "fontIdx".GetHashCode();
				int caretColorHash = "caretColor".GetHashCode();
				int selectionBgColorHash = "selectionBgColor".GetHashCode();
				int disabledSelectionBgColorHash = "disabledSelectionBgColor".GetHashCode();
				int selectedColorHash = "selectedColor".GetHashCode();
				int unselectedColorHash = "unselectedColor".GetHashCode();
				int disabledSelectedColorHash = "disabledSelectedColor".GetHashCode();
				int disabledUnselectedColorHash = "disabledUnselectedColor".GetHashCode();
				int enteredStringHash = "enteredString".GetHashCode();
				
				int SelectAllHash = "SelectAll".GetHashCode();
				int EndSelectionHash = "EndSelection".GetHashCode();
				int DISABLEHash = "DISABLE".GetHashCode();
				int ENABLEHash = "ENABLE".GetHashCode();
				int SHOWHash = "SHOW".GetHashCode();
				int HIDEHash = "HIDE".GetHashCode();
				
				List<uint> absorbKeys = new List<uint>();
				
				public EditBox(KeraLua.LuaState luaState, string localName, Lever.CScene.CInstance parent, Event.CHub parentHub)
					: base("ND.EditBoxAR", luaState, localName, parent, parentHub)
				{
					baseOvl = null;
					
					caretPos = 0;
					selectionPos = NoSelection;
					
					selectionBgColor = DefaultSelectionBgColor;
					disabledSelectionBgColor = DefaultDisabledSelectionBgColor;
					caretColor = DefaultCaretColor;
					selectedColor = DefaultSelectedColor;
					unselectedColor = DefaultUnselectedColor;
					disabledSelectedColor = DefaultDisabledSelectedColor;
					disabledUnselectedColor = DefaultDisabledUnselectedColor;
					
					blinkTimer = new FrequencyTimer(CaretFPS, 1);
					
					fontIdx = DefaultFontIdx;
					
					lastEnabled = true;
					
					// Creating the text hub with autotext off means the string is rendered exactly
					// as formatted by UpdateTextHub.
					textHub = hub.CreateText("output", 0);
					textHub.SetUseAutotext(false);
					
					// The selection background leaf is created at -1 so that it sits beneath the
					// text at 0.
					additionalRenderHub = hub.CreateLeaf("selectionBg", -1);
					additionalRenderHub.SetRender(RenderSelectionBg);
				
					hotspotHub = hub.CreateHotspot("click", 0);
					
					hotspotHub.leftDown = MouseStart;
					hotspotHub.whileFocused = MouseUpdate;
					
					hub.RegisterAllDefaults();
					
					hub.SetNewFrame(NewFrame);
					hub.SetRender(Render);
				}
				
				/// <summary>
				/// The base class is torn down first, and then the child hubs this box created are
				/// destroyed.
				/// </summary>
				public override void ManualDestructor()
				{
					base.ManualDestructor();
					
					textHub.ManualDestructor();
					hotspotHub.ManualDestructor();
					
					additionalRenderHub.ManualDestructor();
				}
				
				private bool IsLeaf()
				{
					// The count of 4 is the number of child hubs this box has when nothing else
					// has been attached to it.
					return (hub.ChildCount() == 4);
				}
				
				//can build composite members here if necessary
				//Must at least be able to load propagating versions of any thunks you create!
				public override void LoadFromLua()
				{
					// These two names are methods served by OnIndex, so BaseLoad must not treat
					// them as loadable table fields.
					cantLoadFields.Add("SelectAll");
					cantLoadFields.Add("EndSelection");
					
					BaseLoad();
					
					// Some stuff can be overridden after a certain point...
			
					Lua.Table.GetInt(luaState, "fontIdx", ref fontIdx, -1);
					Lua.Table.GetInt(luaState, "selectedColor", ref selectedColor, -1);
					Lua.Table.GetInt(luaState, "unselectedColor", ref unselectedColor, -1);
					Lua.Table.GetInt(luaState, "disabledSelectedColor", ref disabledSelectedColor, -1);
					Lua.Table.GetInt(luaState, "disabledUnselectedColor", ref disabledUnselectedColor, -1);
					Lua.Table.GetColor(luaState, "caretColor", ref caretColor, -1);
					Lua.Table.GetColor(luaState, "selectionBgColor", ref selectionBgColor, -1);
					Lua.Table.GetColor(luaState, "disabledSelectionBgColor", ref disabledSelectionBgColor, -1);
					
					// The caret goes to the end of the initial string. Loading runs neither
					// SetText nor OnEdit, so a preset string does not fire the edit thunk.
					if (Lua.Table.GetString(luaState, "enteredString", ref enteredString, -1))
					{
						UpdateTextHub(enteredString);
						caretPos = enteredString.Length;
					}
					
					NancyRect onScreen = new NancyRect();
					// onScreen is required. LuaLError raises a Lua error and does not return
					// normally; the return after it only covers the case where it does.
					if (!Lua.Table.GetRect(luaState, "onScreen", ref onScreen, -1))  
					{
						KeraLua.Lua.LuaLError(luaState, "EditBox AR must have an 'onScreen' field");
						return;
					}
					hotspotHub.SetDest(onScreen);
					// Holds the hotspot's true right edge, because the line below overwrites
					// onScreen.right before the rectangle goes to the text hub.
					actualRightBound = onScreen.right;
					// Collapsing the text rectangle to zero width makes the text destination
					// extend without limit, so long entries never wrap onto a second line. The
					// real right edge is kept in actualRightBound.
					onScreen.right = onScreen.left;  //text has infinitely extended destination rectangle to prevent wraparound
					textHub.SetDest(onScreen);
					
					string cursor = string.Empty;
					if (Lua.Table.GetString(luaState, "cursor", ref cursor, -1))
					{
						hotspotHub.SetOverFocusedCursor(cursor);
						hotspotHub.SetOverNotFocusedNotDragCursor(cursor);
					}
					
					// When a baseOvl is present, it determines the mouse-over shape instead of the
					// text. It is enslaved to this box and parented to its hub, and its mouse Z of
					// -2 places it relative to the box's other children.
					if (Lua.Table.HasField(luaState, "baseOvl", true, -1))
					{
						//must enslave, set active, set parent
						baseOvl = Lua.Param.GetUD(luaState, "ND.Overlay", -1) as Overlay;
						// Pops the overlay that HasField left on the Lua stack, which keeps the
						// stack balanced for the reads that follow.
						KeraLua.Lua.LuaPop(luaState, 1);
						
						baseOvl.Enslave();
						baseOvl.SetActive(true);
						baseOvl.SetMouseZ(-2);
						baseOvl.SetParentHub(hub);
					}
				}
	
				//any fields that were not in the table when loading should throw a localized error
				public override bool OnIndex(string key) //returns false if fell through to end
				{
					int hash = key.GetHashCode();
					
					if (hash == onScreenHash)
					{
						Lua.RectHelper.Push(luaState, hotspotHub.Dest());
					}
					else if (hash == baseOvlHash)
					{
						if (baseOvl != null)
						{
							baseOvl.PushSelf();
						}
						else
						{
							KeraLua.Lua.LuaPushNil(luaState);
						}
					}
					else if (hash == cursorHash)
					{
						KeraLua.Lua.LuaPushString(luaState, hotspotHub.OverFocusedCursor());
					}
					else if (hash == fontIdxHash)
					{
						KeraLua.Lua.LuaPushInteger(luaState, fontIdx);
					}
					else if (hash == caretColorHash)
					{
						Lua.ColorHelper.Push(luaState, caretColor);
					}
					else if (hash == selectionBgColorHash)
					{
						Lua.ColorHelper.Push(luaState, selectionBgColor);
					}
					else if (hash == disabledSelectionBgColorHash)
					{
						Lua.ColorHelper.Push(luaState, disabledSelectionBgColor);
					}
					else if (hash == selectedColorHash)
					{
						KeraLua.Lua.LuaPushInteger(luaState, selectedColor);
					}
					else if (hash == unselectedColorHash)
					{
						KeraLua.Lua.LuaPushInteger(luaState, unselectedColor);
					}
					else if (hash == disabledSelectedColorHash)
					{
						KeraLua.Lua.LuaPushInteger(luaState, disabledSelectedColor);
					}
					else if (hash == disabledUnselectedColorHash)
					{
						KeraLua.Lua.LuaPushInteger(luaState, disabledUnselectedColor);
					}
					else if (hash == enteredStringHash)
					{
						KeraLua.Lua.LuaPushString(luaState, enteredString);
					}
					else if (hash == SelectAllHash)
					{
						KeraLua.Lua.LuaPushCFunction(luaState, LuaSelectAll);
					}
					else if (hash == EndSelectionHash)
					{
						KeraLua.Lua.LuaPushCFunction(luaState, LuaEndSelection);
					}
					else
					{
						return false;
					}
					
					return true;
				}
				
				public override bool OnNewIndex(string key) //returns false if fell through to end
				{
					int hash = key.GetHashCode();
					
					if (hash == onScreenHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set field 'onScreen' of an edit box");
					}
					else if (hash == baseOvlHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set field 'baseOvl' of an edit box");
					}
					else if (hash == cursorHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set field 'cursor' of an edit box");
					}
					else if (hash == fontIdxHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set field 'fontIdx' of an edit box");
					}
					else if (hash == caretColorHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set field 'caretColor' of an edit box");
					}
					else if (hash == selectionBgColorHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set field 'selectionBgColor' of an edit box");
					}
					else if (hash == disabledSelectionBgColorHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set field 'disabledSelectionBgColor' of an edit box");
					}
					else if (hash == selectedColorHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set field 'selectedColor' of an edit box");
					}
					else if (hash == unselectedColorHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set field 'unselectedColor' of an edit box");
					}
					else if (hash == disabledSelectedColorHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set field 'disabledSelectedColor' of an edit box");
					}
					else if (hash == disabledUnselectedColorHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set field 'disabledUnselectedColor' of an edit box");
					}
					else if (hash == enteredStringHash)
					{
						// The selection is cleared before the text is replaced, so an old
						// selection range never refers to the new string. After that, SetText
						// fires OnEdit and the caret moves to the end.
						EndSelection();
						
						SetText(Lua.Param.GetString(luaState, -1));
						// SetCaret clamps to the range 0 to Length and restarts the blink only
						// when the position actually changes.
						SetCaret(enteredString.Length);
					}
					else if (hash == SelectAllHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set field 'SelectAll' of an edit box");
					}
					else if (hash == EndSelectionHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set field 'EndSelection' of an edit box");
					}
					else
					{
						return false;
					}
					
					return true;
				}
				
				private void NewFrame()
				{
					BaseRun();
					
					hub.DistributeNewFrame();
				}
				
				private void Render()
				{
					if (!hub.Visible()) { return; }
					
					NancyRect dest = (baseOvl != null) ? baseOvl.Dest() : hotspotHub.Dest();
					
					// While the box is visible, the external text box is driven every frame. Its
					// callback reports the string as it currently is.
					ExternalInterface.TextBox(dest, enteredString, _EditBoxCallback);
					
					hub.DistributeRender();
				}
				
				#region External interface callbacks
				private void _EditBoxCallback(string s)
				{
					// Comparing first means OnEdit fires only when the player's text really
					// changed, not on every frame's callback.
					if (s != enteredString)
					{
						enteredString = s;
						SetText(enteredString);
						
						UpdateTextHub(enteredString);
					}
				}
				#endregion
				
				private void RenderSelectionBg()
				{
				}
				
				private void GainKeyFocus()
				{
					blinkTimer.Reset();
				}
	
				private void CharPressed(int key)
				{
				}
				
				[MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
				private static int LuaSelectAll(System.IntPtr luaState)
				{
					EditBox box = Lua.Param.GetUD(luaState, "ND.EditBoxAR", 1) as EditBox;
					
					return 0;
				}
				
				[MonoPInvokeCallbackAttribute(typeof(LuaCallback))]
				private static int LuaEndSelection(System.IntPtr luaState)
				{
					EditBox box = Lua.Param.GetUD(luaState, "ND.EditBoxAR", 1) as EditBox;
					
					// An empty string cannot hold a selection, so the clear and the redraw are
					// skipped in that case.
					if (box.enteredString.Length > 0)
					{
						box.EndSelection();
						box.UpdateTextHub(box.enteredString);
					}
					
					return 0;
				}
				
				/// <summary>
				/// Marks selectionPos as having no active selection, since valid positions run from
				/// 0 to the text length.
				/// </summary>
				static int NoSelection = -1;
				
				public bool KeyPressed(int key)
				{
					ErrHand.ASSERT(false);
					return false;
				}
				
				private void MouseStart()
				{
					CallOverride("OnClicked");
				}
				
				private void MouseUpdate()
				{
				}
				
				private void SetText(string newText)
				{
					UpdateTextHub(newText);
					enteredString = newText;
					CallOverride("OnEdit");
				}
				
				private void UpdateTextHub(string unformattedText)
				{
					// Colours are picked when the text is formatted, so changing the enabled state
					// has no visible effect until the text is formatted again.
					int selectedColorIdx = hub.Enabled() ? selectedColor : disabledSelectedColor;
					int unselectedColorIdx = hub.Enabled() ? unselectedColor : disabledUnselectedColor;
					// The text hub receives "<f{fontIdx}><c{color}>" followed by the raw text. For
					// example, with fontIdx 2 and colour 7, "hi" becomes "<f2><c7>hi". The colour
					// tag uses the unselected (or disabled unselected) colour, and selectedColorIdx is
					// computed but never written into the string.
					string formattedText = "<f" + fontIdx + ">" + "<c" + unselectedColorIdx + ">" + unformattedText;
					textHub.SetText(formattedText);
				}
				
				private void SetCaret(int newPos)
				{
					// Keeps the caret between 0 and the text length. For example, a request of 10
					// on a 4-character string gives 4, and -3 gives 0.
					int adjustedPos = NancyMath.Clamp(0, newPos, enteredString.Length);
					
					if (adjustedPos != caretPos)
					{
						caretPos = adjustedPos;
						
						blinkTimer.Reset();
					}
				}
				
				//AR-specific utility for internal use
				public NancyRect PosToPixel(int idx)
				{
					ErrHand.ASSERT(false);
					return new NancyRect(0, 0, 0, 0);
				}
				
				private int PixelToPos(NancyVector pt)
				{
					return 0;
				}
				
				private void TryStartSelection()
				{
				}
				
				private void UpdateSelection()
				{
				}
				
				private void EndSelection()
				{
					selectionPos = NoSelection;
				}
				
				private int MinSelection()
				{
					ErrHand.ASSERT(false);
					return 0;
				}
				
				private int MaxSelection()
				{
					ErrHand.ASSERT(false);
					return 0;
				}
				
				
				public bool FromClipboard(string text)
				{
					ErrHand.ASSERT(false);
					return false;
				}
				
				private void ToClipboard(string text)
				{
					ErrHand.ASSERT(false);
				}
			}
		}
	}
}
