/*
 * Turns an Event.CHub into a mouse hotspot. Connect registers the private handlers as the hub's
 * mouse-move, mouse-block, cursor, button and receive callbacks, and the hub's event system then
 * drives them. MouseMove hit-tests the mouse against dest, and in ref modes also against pixels of
 * a loaded image, and reports a hit by writing the hub's alias. Receive handles named actions such
 * as MouseOver, GainMouseFocus and DragEnter by setting or clearing bits in state. The cursor,
 * block and button handlers read those bits and fire the public delegate fields. ForHub_Create
 * gives the wrapper ownership of the hub; ForHotspotAR_Create does not.
 */
using System;
namespace LORMETRO
{
	public class HotspotHub
	{
		public delegate void MouseOverDel();
		public delegate void MouseLeaveDel();
		public delegate void WhileFocusedDel();
		public delegate void LoseMouseFocusDel();
		public delegate void DownDel();
		public delegate void UpDel();

		/// <summary>
		/// The drag delegates receive the drag source, which Receive reads as a string from index 1
		/// of the incoming Lua state.
		/// </summary>
		public delegate void DragEnterDel(string dragSource);
		public delegate void DragLeaveDel(string dragSource);
		public delegate void DragDropDel(string dragSource);

		/// <summary>
		/// Public callback slots; null means no callback, and each one is checked for null before
		/// it is called.
		/// </summary>
		public MouseOverDel     mouseOver = null;
		public MouseLeaveDel    mouseLeave = null;
		public LoseMouseFocusDel loseMouseFocus = null;
		public WhileFocusedDel  whileFocused = null;
		public DownDel  leftDown = null, rightDown = null;
		public UpDel    leftUp = null, rightUp = null;
		public DragEnterDel     dragEnter = null;
		public DragLeaveDel     dragLeave = null;
		public DragDropDel      dragDrop = null;
		/// <summary>
		/// Receives every action that Receive does not match against one of the hashes below.
		/// </summary>
		public Event.CHub.ReceiveDel extraReceive = null;

		/// <summary>
		/// Hashes of the action names Receive dispatches on, computed once per instance so that
		/// Receive hashes only the incoming action and compares integers.
		/// </summary>
		private int LoseMouseFocusHash = "LoseMouseFocus".GetHashCode();
		private int GainMouseFocusHash = "GainMouseFocus".GetHashCode();
		private int MouseOverHash      = "MouseOver".GetHashCode();
		private int MouseLeaveHash     = "MouseLeave".GetHashCode();
		private int IsEnabledHash      = "IsEnabled".GetHashCode();
		private int DragEnterHash      = "DragEnter".GetHashCode();
		private int DragLeaveHash      = "DragLeave".GetHashCode();
		private int DragDropHash       = "DragDrop".GetHashCode();

		/// <summary>
		/// Every accessor and handler dereferences hub, so the object is usable only after
		/// InternalCreate has set it and before ManualDestructor nulls it.
		/// </summary>
		private Event.CHub hub = null;
		/// <summary>
		/// When true, ManualDestructor also destroys the wrapped hub.
		/// </summary>
		private bool ownsHub = true;
		/// <summary>
		/// Selects the hit test MouseMove runs; DetermineMode recomputes it from myRefID and
		/// refWatchAlpha.
		/// </summary>
		private HotspotMode mode = HotspotMode.NoRef;
		/// <summary>
		/// Bit set of HotspotState flags, changed only by Receive.
		/// </summary>
		private int state = (int)HotspotState.None;
		/// <summary>
		/// Tooltip Show and Hide messages go to the manager named here; an empty manager or an
		/// empty tooltip turns both messages off.
		/// </summary>
		private string DefaultTooltipManager = "Tooltip";
		private string tooltip = string.Empty;
		private string tooltipManager;
		private bool isUI;
		private NancyRect dest = new NancyRect();
		/// <summary>
		/// Sets which buttons the down and up handlers respond to; by default only the left one.
		/// </summary>
		private bool watchLeft = true, watchRight = false;
		/// <summary>
		/// ChangeCursor picks one of these by the Over, Focused and Drag bits; an empty name means
		/// this hotspot sets no cursor in that case.
		/// </summary>
		private string overNotFocusedDragCursor = string.Empty,
			overNotFocusedNotDragCursor = string.Empty,
			overFocusedCursor = string.Empty,
			notOverFocusedCursor = string.Empty;
		private Ref myRef = null;
		private bool refWatchAlpha = false;
		/// <summary>
		/// Id returned by ExternalInterface.LoadRef; a non-empty id selects one of the ref-based
		/// modes.
		/// </summary>
		private string myRefID = string.Empty;
		private string refName;
		private NancyColor refColor = NancyColor.WhiteOpaque;
		/// <summary>
		/// Rectangle of the ref image that lines up with dest; its top-left is added to the
		/// dest-relative mouse point to find the pixel to test.
		/// </summary>
		private NancyRect refSource = new NancyRect();

		/// <summary>
		/// Leaves hub null, so a bare instance can't handle events; the static factories set the
		/// hub and connect it.
		/// </summary>
		public HotspotHub()
		{
			hub = null;
			ownsHub = true;

			mode = HotspotMode.NoRef;
			state = (int)HotspotState.None;

			dest = new NancyRect();
			watchLeft = true;
			watchRight = false;

			myRef = null;
			refWatchAlpha = false;
			refColor = NancyColor.WhiteOpaque;
			refSource = new NancyRect();

			tooltipManager = DefaultTooltipManager;
		}
		private enum HotspotMode { NoRef, AlphaRef, ColoredRef, InvalidRectSizeRef }
		/// <summary>
		/// Flags combine: for example, over and focused together give state 0x03.
		/// </summary>
		private enum HotspotState { None = 0x0, Focused = 0x01, Over = 0x02, Drag = 0x04 }

		public bool IsFocused()
		{
			return (state & (int)HotspotState.Focused) != 0;
		}
		public bool IsOver()
		{
			return (state & (int)HotspotState.Over) != 0;
		}
		public bool DragActive()
		{
			return (state & (int)HotspotState.Drag) != 0;
		}
		/// <summary>
		/// ReleaseMouse and HideTooltip both use hub.UniqueAlias, so they must run before hub is
		/// nulled. The ref is released once and then nulled.
		/// </summary>
		public virtual void ManualDestructor()
		{
			ReleaseMouse();
			HideTooltip();
			if (ownsHub)
				hub.ManualDestructor();
			hub = null;
			if (myRef != null)
			{
				Ref.Release(myRef);
				myRef = null;
			}
		}

		public static HotspotHub ForHub_Create(Event.CHub hub)
		{
			return InternalCreate(hub, true);
		}
		public static HotspotHub ForHotspotAR_Create(Event.CHub hub)
		{
			return InternalCreate(hub, false);
		}
		/// <summary>
		/// Connect calls into the hub, so it runs only after the hub field has been assigned.
		/// </summary>
		static private HotspotHub InternalCreate(Event.CHub hub, bool ownsHub)
		{
			var result = new HotspotHub();
			result.hub = hub;
			result.ownsHub = ownsHub;
			result.Connect();
			return result;
		}
		private void Connect()
		{
			hub.SetMouseMove(MouseMove);
			hub.SetMouseBlock(MouseBlock);
			hub.SetChangeCursor(ChangeCursor);
			hub.SetLeftDown(LeftDown);
			hub.SetLeftUp(LeftUp);
			hub.SetRightDown(RightDown);
			hub.SetRightUp(RightUp);
			hub.SetReceive(Receive);
		}
		private void Disconnect()
		{
			hub.SetMouseMove(null);
			hub.SetMouseBlock(null);
			hub.SetChangeCursor(null);
			hub.SetLeftDown(null);
			hub.SetLeftUp(null);
			hub.SetRightDown(null);
			hub.SetRightUp(null);
			hub.SetReceive(null);            
		}

		/// <summary>
		/// Pushes the tooltip text, then dest, then the hub's transform onto a fresh Lua state, and
		/// sends "Show" to the tooltip manager under the hub's alias.
		/// </summary>
		private void ShowTooltip()
		{
			if (tooltip == string.Empty || tooltipManager == string.Empty)
				return;

			var luaState = Event.CHub.GetEmptyLuaState();

			KeraLua.Lua.LuaPushString(luaState, tooltip);
			Lua.RectHelper.Push(luaState, dest);
			Lua.MatrixHelper.Push(luaState, hub.Transform());
			hub.TrySendAsAlias(hub.UniqueAlias(), tooltipManager, "Show", luaState);
		}
		/// <summary>
		/// Has the same empty-string guard as ShowTooltip, so it sends nothing once the tooltip
		/// text is empty.
		/// </summary>
		private void HideTooltip()
		{
			if (tooltip == string.Empty || tooltipManager == string.Empty)
				return;

			hub.TrySendAsAlias(hub.UniqueAlias(), tooltipManager, "Hide");
		}

		public NancyRect Dest() { return dest; }
		public string OverNotFocusedNotDragCursor() { return overNotFocusedNotDragCursor; }
		public string OverNotFocusedDragCursor() { return overNotFocusedDragCursor; }
		public string OverFocusedCursor() { return overFocusedCursor; }
		public string NotOverFocusedCursor() { return notOverFocusedCursor; }
		public bool WatchLeft() { return watchLeft; }
		public bool WatchRight() { return watchRight; }
		public NancyTRS Transform() { return hub.Transform(); }
		public NancyTRS InvTransform() { return hub.InvTransform(); }
		public NancyTRS LocalTransform() { return hub.LocalTransform(); }
		public double Z() { return hub.MouseZ(); }

		public bool Enabled() { return hub.Enabled(); }
		public bool LocalEnabled() { return hub.LocalEnabled(); }
		public string Name() { return hub.Name(); }
		public string LocalName() { return hub.LocalName(); }

		public string RefName() { return refName; }
		public bool WatchAlpha() { return refWatchAlpha; }
		public NancyColor Color() { return refColor; }
		public NancyRect Source() { return refSource; }
		public string Tooltip() { return tooltip; }
		public string TooltipManager() { return tooltipManager; }

		public void SetDest(NancyRect arg) { dest = arg; DetermineMode(); }

		public void SetOverNotFocusedNotDragCursor(string arg)
		{
			overNotFocusedNotDragCursor = arg;
			CheckCursorValidity("overNotFocusedNotDrag", arg);
		}
		public void SetOverNotFocusedDragCursor(string arg)
		{
			overNotFocusedDragCursor = arg;
			CheckCursorValidity("overNotFocusedDrag", arg);
		}
		public void SetOverFocusedCursor(string arg)
		{
			overFocusedCursor = arg;
			CheckCursorValidity("overFocused", arg);

		}
		public void SetNotOverFocusedCursor(string arg)
		{
			notOverFocusedCursor = arg;
			CheckCursorValidity("notOverFocused", arg);
		}
		public void SetWatchLeft(bool arg) { watchLeft = arg; }
		public void SetWatchRight(bool arg) { watchRight = arg; }
		public void SetTransform(NancyTRS arg) { hub.SetTransform(arg); }
		public void SetZ(double arg) { hub.SetMouseZ(arg); }
		public void SetEnabled(bool arg) { hub.SetEnabled(arg); }

		/// <summary>
		/// Loads the ref before calling DetermineMode, because the mode depends on the id that
		/// LoadRef returns; an empty id leaves the hotspot in NoRef.
		/// </summary>
		public void SetRef(string arg)
		{
			refName = arg;
			ReloadRef();
			DetermineMode();
		}
		public void SetWatchAlpha(bool arg)
		{
			refWatchAlpha = arg;
			DetermineMode();
		}
		/// <summary>
		/// Doesn't recompute the mode; the colour is read only during the ColoredRef hit test.
		/// </summary>
		public void SetColor(NancyColor arg) { refColor = arg; }
		public void SetSource(NancyRect arg)
		{
			refSource = arg;
			DetermineMode();
		}
		/// <summary>
		/// Hides before clearing, because after the assignment HideTooltip would see an empty
		/// tooltip and send nothing. A new text while hovered re-sends Show so the display updates.
		/// </summary>
		public void SetTooltip(string arg)
		{
			if (arg == string.Empty)
				HideTooltip();
			tooltip = arg;
			if (IsOver())
				ShowTooltip();
		}
		/// <summary>
		/// Hides at the old manager before switching, so the old manager doesn't keep showing the
		/// tooltip, then shows at the new one if the mouse is over.
		/// </summary>
		public void SetTooltipManager(string arg)
		{
			HideTooltip();
			tooltipManager = arg;
			if (IsOver())
				ShowTooltip();
		}

		private void CheckCursorValidity(string which, string cursor)
		{
			if (cursor == string.Empty || !Systems.Lever.Cursor.Exists(cursor))
				return;
		}
		/// <summary>
		/// Asks the event manager to clear only the over and focus claims that the state bits say
		/// this hotspot holds.
		/// </summary>
		private void ReleaseMouse()
		{
			if (IsOver())
				Systems.Event.Manager.ForHotspotHub.ClearMouseOver(hub.UniqueAlias());
			if (IsFocused())
				Systems.Event.Manager.ForHotspotHub.ClearMouseFocus(hub.UniqueAlias());
		}
		/// <summary>
		/// A loaded ref with alpha watching tests pixel opacity, a loaded ref without it tests
		/// pixel colour, and no ref tests the rectangle alone.
		/// </summary>
		private void DetermineMode()
		{
			if (myRefID != string.Empty)
			{
				if (refWatchAlpha)
					mode = HotspotMode.AlphaRef;
				else
					mode = HotspotMode.ColoredRef;
			} else
				mode = HotspotMode.NoRef;

		}
		private void ReloadRef()
		{
			myRefID = ExternalInterface.LoadRef(refName);
		}

		public void SetIsUI(bool isui) {
			isUI = isui;
		}
		/// <summary>
		/// Returns true and writes the hub's alias into hubName on a hit. A disabled hub drops its
		/// over and focus claims and reports no hit. whileFocused fires on every move while
		/// focused, before any hit test, so it fires even when the mouse is outside.
		/// </summary>
		private bool MouseMove(ref string hubName)
		{
			if (!hub.Enabled())
			{
				ReleaseMouse();
				return false;
			}
			if (IsFocused() && whileFocused != null)
				whileFocused();

			if (mode == HotspotMode.InvalidRectSizeRef)
			{
				Systems.Lever.Log.Error("HotspotHub::MouseMove", "Source " + NancyRect.ToString(refSource) + " and dest " + NancyRect.ToString(dest) + " are not the same size");            
				return false;
			}
			if (mode == HotspotMode.AlphaRef) {

				var currentMousePt = Event.CManager.MousePt();

				// Outside fourByThree both coordinates are divided by a fixed scale and x gets a
				// fixed offset; for example, without the right frame, x 557 becomes 557 /
				// 1.1130434 ≈ 500.4, then 512.4.
				if (!Globals.APP.fourByThree) {

					float mouseScale = 1.1130434f;
					currentMousePt.x /= mouseScale;
					currentMousePt.y /= mouseScale;

					float offsetX = 12;
					float offsetY = 0;

					// With the UI frame on the right the horizontal offset is 93 instead of offsetX
					// (12); offsetY is 0, so y only gets the divide by mouseScale.
					if (Globals.APP.uiFrameRight)
						currentMousePt.x += 93;
					else
						currentMousePt.x += offsetX;

					currentMousePt.y += offsetY;
				}

				// The point is brought into the hub's local space with the inverse transform and
				// rounded to whole pixels for the image lookup.
				var ptXfmd = currentMousePt.Transform(hub.InvTransform());
				int curX = NancyMath.ToInt32(ptXfmd.x), curY = NancyMath.ToInt32(ptXfmd.y);

				// Maps the local point to an image pixel; for example, dest.left 100,
				// refSource.left 20 and local x 130 give pixel x 50.
				curX -= dest.left;
				curY -= dest.top;
				curX += refSource.left;
				curY += refSource.top;

				// Both tests must pass: the unrounded point inside dest, and an opaque ref pixel
				// at the mapped position.
				if (ptXfmd.IsIn(dest) && ExternalInterface.IsRefOpaqueAt(myRefID,curX,curY))
				{
					hubName = hub.UniqueAlias();
					return true;
				}
				return false;
			}
			// Uses the same point adjustment and pixel mapping as AlphaRef, but hits when the ref
			// pixel matches refColor.
			if (mode == HotspotMode.ColoredRef) {
				var currentMousePt = Event.CManager.MousePt();

				if (!Globals.APP.fourByThree) {

					float mouseScale = 1.1130434f;
					currentMousePt.x /= mouseScale;
					currentMousePt.y /= mouseScale;

					float offsetX = 12;
					float offsetY = 0;

					if (Globals.APP.uiFrameRight)
						currentMousePt.x += 93;
					else
						currentMousePt.x += offsetX;

					currentMousePt.y += offsetY;
				}

				var ptXfmd = currentMousePt.Transform(hub.InvTransform());
				int curX = NancyMath.ToInt32(ptXfmd.x), curY = NancyMath.ToInt32(ptXfmd.y);

				int refImageX = curX - dest.left + refSource.left;
				int refImageY = curY - dest.top + refSource.top;
				if (ptXfmd.IsIn(dest) && ExternalInterface.DoesRefPixelMatchColor(myRefID, refImageX, refImageY, refColor))
				{
					hubName = hub.UniqueAlias();
					return true;
				}
				return false;
			}
			if (mode == HotspotMode.NoRef)
			{
                // UI hotspots outside fourByThree use a different adjustment: add 100 to x, then
                // scale both axes up with no division. For example, x 400 becomes 500, then ≈
                // 522.9.
                if (!Globals.APP.fourByThree && isUI) {
                  
					var currentMousePt = Event.CManager.MousePt();

                    float mouseOffsetX = 100f;
                    float mouseOffsetY = 0f;

                    currentMousePt.x += mouseOffsetX;
                    currentMousePt.y += mouseOffsetY;

				    float widthScale = 1.0457517f;
				    float heightScale = 1.0416666f;

				    currentMousePt.x *= widthScale;
				    currentMousePt.y *= heightScale;

                    if (currentMousePt.Transform(hub.InvTransform()).IsIn(dest))
                    {
                        hubName = hub.UniqueAlias();
                        return true;
                    }
                    return false;
				}
				// Non-UI hotspots without refs get the same scale and offset as the ref modes.
				if (!Globals.APP.fourByThree && !isUI) {

					var currentMousePt = Event.CManager.MousePt();

					float mouseScale = 1.1130434f;
					currentMousePt.x /= mouseScale;
					currentMousePt.y /= mouseScale;

					float offsetX = 12;
					float offsetY = 0;

					if (Globals.APP.uiFrameRight)
						currentMousePt.x += 93;
					else
						currentMousePt.x += offsetX;

					currentMousePt.y += offsetY;

					if (currentMousePt.Transform(hub.InvTransform()).IsIn(dest))
					{
						hubName = hub.UniqueAlias();
						return true;
					}
					return false;
				} else {
                    // In fourByThree the raw mouse point is used.
                    if (Event.CManager.MousePt().Transform(hub.InvTransform()).IsIn(dest)) {
                    	hubName = hub.UniqueAlias();
                    	return true;
                    }
                    return false;
                }            
			}

			// Logs any mode value not matched above and reports no hit.
			Systems.Lever.Log.Error("HotspotHub::MouseMove", "Unknown mode "+mode+" encountered");
			return false;

		}
		/// <summary>
		/// An enabled, focused hotspot claims the block wherever the mouse is; no position test is
		/// done.
		/// </summary>
		private bool MouseBlock(ref string hubName)
		{
			if (!hub.Enabled())
				return false;
			if (IsFocused())
			{
				hubName = hub.UniqueAlias();
				return true;
			}
			return false;
		}
		/// <summary>
		/// Checks four cases in order, and the first one with a non-empty cursor wins. For example,
		/// over, not focused and dragging, with an empty drag cursor, matches nothing, because the
		/// later cases need focus, so it returns false.
		/// </summary>
		private bool ChangeCursor(ref string hubName, ref string cursor)
		{
			if (!hub.Enabled())
				return false;
			if (IsOver() && !IsFocused() && !DragActive() && overNotFocusedNotDragCursor != string.Empty)
			{
				hubName = hub.UniqueAlias();
				cursor = overNotFocusedNotDragCursor;
				return true;                
			}
			if (IsOver() && !IsFocused() && DragActive() && overNotFocusedDragCursor != string.Empty)
			{
				hubName = hub.UniqueAlias();
				cursor = overNotFocusedDragCursor;
				return true;                
			}
			if (IsOver() && IsFocused() && overFocusedCursor != string.Empty)
			{
				hubName = hub.UniqueAlias();
				cursor = overFocusedCursor;
				return true;
			}
			if (!IsOver() && IsFocused() && notOverFocusedCursor != string.Empty)
			{
				hubName = hub.UniqueAlias();
				cursor = notOverFocusedCursor;
				return true;                
			}

			return false;

		}
		/// <summary>
		/// Claims the press only when the left button is watched and the mouse is over; leftDown
		/// fires before the alias is reported.
		/// </summary>
		private bool LeftDown(ref string hubName)
		{
			if (!hub.Enabled())
				return false;
			if (watchLeft && IsOver())
			{
				if(leftDown != null)
					leftDown();
				hubName = hub.UniqueAlias();
				return true;

			}
			return false;
		}
		/// <summary>
		/// The claim depends on focus rather than position, but leftUp fires only if the release is
		/// over the hotspot. Pressing, moving off and releasing claims the release without firing
		/// leftUp.
		/// </summary>
		private bool LeftUp(ref string hubName)
		{
			if (!hub.Enabled())
				return false;
			if (watchLeft && IsFocused())
			{
				if (leftUp != null && IsOver())
					leftUp();
				hubName = hub.UniqueAlias();
				return true;
			}
			return false;
		}
		/// <summary>
		/// Mirrors LeftDown for the right button, gated by watchRight.
		/// </summary>
		private bool RightDown(ref string hubName)
		{
			if (!hub.Enabled())
				return false;
			if (watchRight && IsOver())
			{
				if (rightDown != null)
					rightDown();
				hubName = hub.UniqueAlias();
				return true;
			}
			return false;
		}
		private bool RightUp(ref string hubName)
		{
			if (!hub.Enabled())
				return false;
			if (watchRight && IsFocused())
			{
				if (rightUp != null && IsOver())
					rightUp();
				hubName = hub.UniqueAlias();
				return true;
			}
			return false;
		}

		/// <summary>
		/// Each branch asserts the state it expects before the action, updates the bit, then shows
		/// or hides the tooltip and fires the callback.
		/// </summary>
		private void Receive(string sender, string action, KeraLua.LuaState luaState)
		{
			int actionHash = action.GetHashCode();

			if (actionHash == LoseMouseFocusHash)
			{
				ErrHand.ASSERT(IsFocused());
				state &= ~(int)HotspotState.Focused;
				// After focus is lost, loseMouseFocus fires only if the mouse is no longer over
				// the hotspot.
				if (loseMouseFocus != null && !IsOver())
					loseMouseFocus();
			}
			else if (actionHash == GainMouseFocusHash)
			{
				// Focus is expected only while the mouse is over.
				ErrHand.ASSERT(IsOver() && !IsFocused());
				state |= (int)HotspotState.Focused;
			}
			else if (actionHash == MouseOverHash)
			{
				ErrHand.ASSERT(!IsOver());
				state |= (int)HotspotState.Over;
				ShowTooltip();
				if (mouseOver != null)
					mouseOver();
			}
			else if (actionHash == MouseLeaveHash)
			{
				ErrHand.ASSERT(IsOver());
				state &= ~(int)HotspotState.Over;
				HideTooltip();
				if (mouseLeave != null)
					mouseLeave();
			}
			else if (actionHash == IsEnabledHash)
			{
				// Answers the query by pushing 1 or 0 onto the caller's Lua state instead of
				// changing state.
				KeraLua.Lua.LuaPushBoolean(luaState, hub.Enabled() ? 1 : 0);
			}
			else if (actionHash == DragEnterHash)
			{
				ErrHand.ASSERT(!DragActive());
				state |= (int)HotspotState.Drag;
				ErrHand.ASSERT(KeraLua.Lua.LuaIsString(luaState, 1) != 0);
				if (dragEnter != null)
					dragEnter(KeraLua.Lua.LuaToString(luaState, 1));
			}
			else if (actionHash == DragLeaveHash)
			{
				// DragLeave and DragDrop clear the drag bit without asserting that it was set.
				state &= ~(int)HotspotState.Drag;
				if (dragLeave != null)
					dragLeave(KeraLua.Lua.LuaToString(luaState, 1));
			}
			else if (actionHash == DragDropHash)
			{
				state &= ~(int)HotspotState.Drag;
				if (dragDrop != null)
					dragDrop(KeraLua.Lua.LuaToString(luaState, 1));
			}

			else if (extraReceive != null)
			{
				// Unmatched actions are ignored when extraReceive is null.
				extraReceive(sender, action, luaState);
			}
		}
	}
}
