/*
 * A slider whose knob overlay moves inside knobArea. Lua writes to knobPos, the mouse wheel,
 * holding the hotspot, and dragging inside scrollArea all move it. knobPos is the knob's pixel
 * offset from knobMinDest, the knob rectangle at knobArea's top-left. SetPos keeps knobPos between
 * zero and knobMax, and only when it changes does it redraw the knob and call the Lua OnKnobMoved
 * override. LoadFromLua must call InitRange before any SetPos, because InitRange computes knobMax.
 * The hotspot's own callbacks are cleared, and NewFrame and MouseScroll poll it for hover and
 * focus instead.
 */
using System;

namespace LORMETRO
{
	public partial class Lever
	{
		public partial class CAR
		{
			public class Slider : CAR.Base
			{

				// For getmousescroll
				CAR.Hotspot hs;
				CAR.Overlay baseOvl, knobOvl;
				NancyColor baseColor, disabledColor;
				NancyRect scrollArea;
				/// <summary>
				/// Knob offset in pixels from knobMinDest; SetPos keeps each axis between 0 and
				/// knobMax.
				/// </summary>
				NancyVector knobPos = new NancyVector(0, 0);
				// Knobmax is width and height 
				NancyVector knobMax = new NancyVector(0, 0);

				// Important metrics on the overlay
				NancyVector scrollAmount = new NancyVector(0, 0);
				/// <summary>
				/// Scales drag deltas in NewFrame. While it is still (1,1), each drag re-derives it
				/// from the height of the scroll area.
				/// </summary>
				NancyVector scrollSpeedMod = new NancyVector(1, 1);

				// If mouse is down for dragging
				bool mouseDown;
				/// <summary>
				/// Mouse position from the previous drag frame. (0,0) means no drag is in progress,
				/// so the first drag frame has a zero delta.
				/// </summary>
				NancyVector lastMousePos;
				
				// Coordinates of the knob when at the topleft of the slider
				NancyRect knobMinDest;

				// For UI stuff
				bool isUI;
				/// <summary>
				/// The rectangle the knob moves in: baseOvl's dest unless the Lua table gives
				/// knobArea. It must not be empty.
				/// </summary>
				NancyRect knobArea;

				#region Caching & Hash Codes
				/// <summary>
				/// Lua keys and messages are matched by comparing the key's hash code with these
				/// precomputed values.
				/// </summary>
				private int
					hsHash = "hs".GetHashCode(),
					baseOvlHash = "baseOvl".GetHashCode(),
					knobOvlHash = "knobOvl".GetHashCode(),
					baseColorHash = "baseColor".GetHashCode(),
					disabledColorHash = "disabledColor".GetHashCode(),
					scrollAreaHash = "scrollArea".GetHashCode(),
					scrollAmountHash = "scrollAmount".GetHashCode(),
					knobPosHash = "knobPos".GetHashCode(),
					knobMaxHash = "knobMax".GetHashCode(),
					percentHash = "percent".GetHashCode(),
					knobAreaHash = "knobArea".GetHashCode(),
					UIModeHash = "UIMode".GetHashCode(), 
					scrollSpeedModHash = "scrollSpeedMod".GetHashCode();

				// Messages
				private int
					DISABLEHash = "DISABLE".GetHashCode(),
					ENABLEHash = "ENABLE".GetHashCode(),
					SHOWHash = "SHOW".GetHashCode(),
					HIDEHash = "HIDE".GetHashCode();



				// Color
				NancyColor
					DefaultBaseColor = new NancyColor(255, 255, 255, 255),
					DefaultDisabledColor = new NancyColor(255, 127, 127, 127);
				#endregion

				#region Constructor + Desctructor
                /// <summary>
                /// The four handlers are set after RegisterAllDefaults, so no default installed for
                /// the same slot can replace them. Child references stay null until LoadFromLua.
                /// </summary>
                public Slider(KeraLua.LuaState luaState, string localName, CScene.CInstance parent, Event.CHub parentHub) : 
                    base("ND.Slider", luaState, localName, parent, parentHub)
                {
					// Set caching and hashcodes

					hs = null;
					baseOvl = null;
					knobOvl = null;

					baseColor = DefaultBaseColor;
					disabledColor = DefaultDisabledColor;
					scrollArea = new NancyRect();
					knobMinDest = new NancyRect();
					knobArea = new NancyRect();


					hub.RegisterAllDefaults();
					hub.SetNewFrame(NewFrame);
					hub.SetMouseScroll(MouseScroll);
					hub.SetRender(Render);
					hub.SetReceive(Receive);
				}

				/// <summary>
				/// Base teardown runs first, then the child references are dropped.
				/// </summary>
				public override void ManualDestructor()
				{
					base.ManualDestructor();
					hs = null;
					baseOvl = null;
					knobOvl = null;
				}
				#endregion

				#region Init
				/// <summary>
				/// percent and knobMax are derived values, so they go into cantLoadFields before
				/// BaseLoad runs. The initial knobPos is read here but applied after InitRange,
				/// because SetPos clamps against knobMax, which stays (0,0) until then and would
				/// pin the knob to the corner.
				/// </summary>
				public override void LoadFromLua()
				{
					cantLoadFields.Add("percent");
					cantLoadFields.Add("knobMax");
					BaseLoad();

					// Load baseColor
					Lua.Table.GetColor(
						luaState,
						"baseColor",
						ref baseColor,
						-1);

					// Load disabledColor
					Lua.Table.GetColor(
						luaState,
						"disabledColor",
						ref disabledColor,
						-1);

					// Load scrollArea
					Lua.Table.GetRect(
						luaState,
						"scrollArea",
						ref scrollArea,
						-1);

					// Load scrollAmount
					Lua.Table.GetPoint(
						luaState,
						"scrollAmount",
						ref scrollAmount,
						-1);

					// Load initial knobPos
					NancyVector initialKnobPos = new NancyVector(0f, 0f, 0f, 0f);
					bool initialKnobPosGiven = Lua.Table.GetPoint(
						luaState,
						"knobPos",
						ref initialKnobPos,
						-1);
					

					// Load the hotspot
					if(!Lua.Table.HasField(luaState, "hs", true, -1))
					{
						KeraLua.Lua.LuaLError(luaState, "Slider AR must have an 'hs' field");
						return;
					}
                    hs = Lua.Param.GetUD(luaState, "ND.Hotspot", -1) as CAR.Hotspot;
					KeraLua.Lua.LuaPop(luaState, 1); // 1 ret var

					// Load the knob
					if(!Lua.Table.HasField(luaState, "knobOvl", true, -1))
					{
						KeraLua.Lua.LuaLError(luaState, "Slider AR must have a 'knobOvl' field");
						return;
					}
                    knobOvl = Lua.Param.GetUD(luaState, "ND.Overlay", -1) as CAR.Overlay;
					KeraLua.Lua.LuaPop(luaState, 1); // 1 ret var

					// Load the base overlay if present
					if(Lua.Table.HasField(luaState, "baseOvl", true, -1))
					{
						baseOvl = Lua.Param.GetUD(luaState, "ND.Overlay", -1) as CAR.Overlay;
						KeraLua.Lua.LuaPop(luaState, 1); // 1 ret var
						// The base overlay's dest becomes the default knobArea; a knobArea field
						// read next overrides it.
						knobArea = baseOvl.Dest();
					}

					// knobArea may be overwriten by manual specification
					Lua.Table.GetRect(
						luaState,
						"knobArea",
						ref knobArea,
						-1);
					
					// With neither source, knobArea stays as the constructor set it, and a Lua
					// error is raised.
					if(NancyRect.IsEmpty(knobArea))
					{
						KeraLua.Lua.LuaLError(luaState, "Slider AR must be given a baseOvl or a manually specified knobArea field");
					}

					// Load isUI
					isUI = false;
					Lua.Table.GetBool(luaState, "UIMode", ref isUI, -1);

					// Load scrollSpeedMod
					Lua.Table.GetPoint(
						luaState,
						"scrollSpeedMod",
						ref scrollSpeedMod,
						-1);

					// Prepare leaves all three children active at mouse Z 0; only baseOvl is then
					// moved below, to -1.
					Prepare(hs);
					Prepare(knobOvl);
					Prepare(baseOvl);
				
					// Nil these out so the base class won't keep them around
					ClearField("hs");
					ClearField("knobOvl");
					ClearField("baseOvl");

					// Mouse z
					if(baseOvl != null)
					{
						baseOvl.hub.SetMouseZ(-1.0);
					}

					InitRange();

					if(initialKnobPosGiven)
					{
						SetPos(initialKnobPos);
					}

					// Clear no longer necessary hotspot effects
					hs.hotspot.dragDrop = null;
					// Every press and hover callback is removed; the slider reads hs only through
					// IsOver and IsFocused.
					hs.hotspot.dragEnter = null;
					hs.hotspot.dragLeave = null;
					hs.hotspot.extraReceive = null;
					hs.hotspot.leftDown = null;
					hs.hotspot.leftUp = null;
					hs.hotspot.rightDown = null;
					hs.hotspot.rightUp = null;
					hs.hotspot.mouseOver = null;
					hs.hotspot.mouseLeave = null;
					hs.hotspot.loseMouseFocus = null;
				}
				#endregion

				#region Lua connection functions

				/// <summary>
				/// hs and knobOvl are pushed without a null check, because LoadFromLua requires
				/// both.
				/// </summary>
				public override bool OnIndex(string key)
				{
					int keyHash = key.GetHashCode();

					// *************************************
					// CAR system AR
					if(keyHash == hsHash)
					{
						hs.PushSelf();
					}
					else if(keyHash == knobOvlHash)
					{
						knobOvl.PushSelf();
					}
					else if(keyHash == baseOvlHash)
					{
						// Will either return the desired user data or a nil value
						if(baseOvl != null)
						{
							baseOvl.PushSelf();
						}
						else
						{
							KeraLua.Lua.LuaPushNil(luaState);
						}
					}
					// *************************************
					// Calculated stuff
					else if(keyHash == percentHash)
					{
						// Divides position by range on each axis: knobPos (90,0) over knobMax
						// (180,0) gives x 0.5, while y is zero divided by zero because the knob
						// fills the height. The quotient goes through ZeroErrorCodes before it is
						// pushed.
						NancyVector percent = knobPos / knobMax;
						Lua.PointHelper.Push(luaState, percent.ZeroErrorCodes());
					}
					// *************************************
					// Table params
					else if(keyHash == baseColorHash)
					{
						Lua.ColorHelper.Push(
							luaState,
							baseColor);
					}
					else if(keyHash == disabledColorHash)
					{
						Lua.ColorHelper.Push(
							luaState,
							disabledColor);
					}
					else if(keyHash == scrollAreaHash)
					{
						Lua.RectHelper.Push(
							luaState,
							scrollArea);
					}
					else if(keyHash == scrollAmountHash)
					{
						Lua.PointHelper.Push(
							luaState,
							scrollAmount);
					}
					else if(keyHash == knobPosHash)
					{
						Lua.PointHelper.Push(
							luaState,
							knobPos);
					}
					else if(keyHash == knobMaxHash)
					{
						Lua.PointHelper.Push(
							luaState,
							knobMax);
					}
					else if(keyHash == knobAreaHash)
					{
						Lua.RectHelper.Push(
							luaState,
							knobArea);
					}
					else
					{
						return false;
					}
					return true;
				}


				/// <summary>
				/// knobPos writes go through SetPos, so they are clamped and may fire OnKnobMoved.
				/// New scrollArea and scrollAmount values count from the next wheel event or frame.
				/// </summary>
				public override bool OnNewIndex(string key)
				{
					int keyHash = key.GetHashCode();

					// *************************************
					// Required stuff
					if(keyHash == hsHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set field 'hs' of a slider AR");
					}
					else if(keyHash == knobOvlHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set field 'knobOvl' of a slider AR");
					}
					// *************************************
					// Optional stuff
					else if(keyHash == baseOvlHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set field 'baseOvl' of a slider AR");
					}
					// *************************************
					// Calculated stuff
					else if(keyHash == percentHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set field 'percent' of a slider AR");
					}
					// *************************************
					// Table params
					else if(keyHash == baseColorHash)
					{
						baseColor = Lua.ColorHelper.Pull(
							luaState,
							-1);
					}
					else if(keyHash == disabledColorHash)
					{
						disabledColor = Lua.ColorHelper.Pull(
							luaState,
							-1);
					}
					else if(keyHash == scrollAreaHash)
					{
						scrollArea = Lua.RectHelper.Pull(
							luaState,
							-1);
					}
					else if(keyHash == scrollAmountHash)
					{
						scrollAmount = Lua.PointHelper.Pull(
							luaState,
							-1);
					}
					else if(keyHash == knobPosHash)
					{
						SetPos(Lua.PointHelper.Pull(
							luaState,
							-1));
					}
					else if(keyHash == knobMaxHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set field 'knobMax' of a slider AR");
					}
					else if(keyHash == knobAreaHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set field 'knobArea' of a slider AR");
					}
					else
					{
						return false;
					}
					return true;
				}
				#endregion

				#region Misc functions
				/// <summary>
				/// A disabled slider lets the wheel event pass. When the pointer is over scrollArea
				/// (in hub space) or over the hotspot, the knob moves by delta times scrollAmount:
				/// delta -2 with scrollAmount (0,15) takes 30 off y before clamping.
				/// </summary>
				public bool MouseScroll(int delta)
				{
					// Don't respond if disabled
					if(!hub.Enabled())
					{
						return false;
					}

					// Check if mouse is over the right place
					if(Event.CManager.MousePt().Transform(hub.InvTransform()).IsIn(scrollArea) ||
						hs.hotspot.IsOver())
					{
						SetPos(knobPos + (delta * scrollAmount));
						return true;
					}
					return false;
				}
				#endregion

				#region Hub Functions
				/// <summary>
				/// Children get the frame before the knob moves. While the hotspot holds focus, the
				/// knob jumps so that its centre follows the mouse.
				/// </summary>
				void NewFrame()
				{
					BaseRun();
					hub.DistributeNewFrame();

					// Put the knob wherever the mouse is
					// Only do so in a click and drag fashion
					if(hs.hotspot.IsFocused() &&
						hub.Enabled())
					{
						SetPos(PixelToPos(Event.CManager.MousePt()));
					}


					NancyRect useScrollArea = scrollArea;
					NancyVector mousePt = Event.CManager.MousePt();
					if(isUI)
					{
						float xOff = 107.4f + (mousePt.x / 1280.0f * 52.0f);
						float yOff = (mousePt.y / 800.0f * 32.0f);
						mousePt.x += xOff;
						mousePt.y += yOff;
						useScrollArea = new NancyRect(
							scrollArea.left,
							scrollArea.top,
							scrollArea.right,
							scrollArea.bottom);

					}
					// A drag needs the left button down inside scrollArea on an enabled hub. In UI
					// mode the test point is first shifted by an offset that grows with the mouse
					// position.
					mouseDown = Event.CManager.IsLeftDown() &&
						mousePt.Transform(hub.InvTransform()).IsIn(useScrollArea) &&
						hub.Enabled();

					if(mouseDown)
					{
						// How much to modify the speed of the slide based roughly on the wideness of the knob.
						// All knobs are vertical
						if(scrollSpeedMod == new NancyVector(1f, 1f))
						{
							// Scroll areas taller than 130 pixels get a quarter of the vertical
							// drag speed. (1,0.25) no longer equals (1,1), so for tall areas this
							// choice is made only once.
							if(useScrollArea.bottom - useScrollArea.top > 130)
							{
								scrollSpeedMod = new NancyVector(1f, 0.25f);
							}
							else
							{
								scrollSpeedMod = new NancyVector(1f, 1f);
							}
						}


						// Kind of fake-drag and drop here. We need to keep track of a delta
						if(lastMousePos == new NancyVector(0, 0))
						{
							lastMousePos = Event.CManager.MousePt();
						}

						// The delta uses the unshifted mouse point, and the knob moves against it:
						// a mouse step of (0,20) with speed (1,0.25) lowers knobPos.y by 5.
						NancyVector delta = Event.CManager.MousePt() - lastMousePos;
						lastMousePos = Event.CManager.MousePt();

						SetPos(knobPos - (delta * scrollSpeedMod));
					}
					else
					{
						// Going back to the (0,0) marker makes the next drag start with a zero
						// delta.
						lastMousePos = new NancyVector(0, 0);
					}
				}

				/// <summary>
				/// A hidden slider skips rendering its children. Otherwise only the knob's tint is
				/// set, from the enabled state, before the children draw.
				/// </summary>
				void Render()
				{
					if(!hub.Visible())
					{
						return;
					}
					ChooseModColor();
					hub.DistributeRender();
				}

				/// <summary>
				/// Handles ENABLE, DISABLE, SHOW and HIDE after AcroToUpper. BaseReceive gets every
				/// message with the original action text.
				/// </summary>
				void Receive(
					String sender,
					String action,
					KeraLua.LuaState msgState)
				{
					string actionUpper = action.AcroToUpper();

					int actionHash = actionUpper.GetHashCode();

					if(actionHash == ENABLEHash)
					{
						hub.SetEnabled(true);
					}
					else if(actionHash == DISABLEHash)
					{
						hub.SetEnabled(false);
					}
					else if(actionHash == SHOWHash)
					{
						hub.SetVisible(true);
					}
					else if(actionHash == HIDEHash)
					{
						hub.SetVisible(false);
					}

					BaseReceive(sender, action, msgState);
				}
				#endregion

				#region Private Helper Functions

				/// <summary>
				/// Each non-null child is enslaved, parented to this hub, left active so it draws
				/// at once, and given mouse Z 0.
				/// </summary>
				private void Prepare(CAR.Base ar)
				{
					if(ar == null)
					{
						return;
					}

					ar.Enslave();
					ar.SetParentHub(hub);
					ar.SetActive(true);
					// Enable mouse ignorance
					ar.hub.SetMouseZ(0.0);
				}

				/// <summary>
				/// Knob sizes come from knobOvl.Src. With knobArea 200 by 40 at (10,20) and a 20 by
				/// 40 knob, knobMinDest is 20 by 40 at (10,20) and knobMax is (180,0), so the knob
				/// moves only horizontally. A knob larger than the area is logged, and setup goes
				/// on.
				/// </summary>
				private void InitRange()
				{
					int knobWidth = NancyRect.Width(knobOvl.Src());
					int knobHeight = NancyRect.Height(knobOvl.Src());

					if((knobWidth > NancyRect.Width(knobArea)) ||
						(knobHeight > NancyRect.Height(knobArea)))
					{
						Systems.Lever.Log.Error("Slider.InitRange", 
							"Knob " + NancyRect.ToString(knobOvl.Src()) +
							" does not fit inside area " +
							NancyRect.ToString(knobArea));
					}

					knobMinDest = NancyRect.LTWH(
						knobArea.left,
						knobArea.top,
						knobWidth,
						knobHeight);

					knobMax.x = NancyRect.Width(knobArea) - knobWidth;
					knobMax.y = NancyRect.Height(knobArea) - knobHeight;

					// Immediately make sure the UI doesn't think it's somewhere wrong
					UpdateKnobDest();
				}

				/// <summary>
				/// Clamps each axis to the range 0 to knobMax: (250,-3) with knobMax (180,0)
				/// becomes (180,0). The dest update and OnKnobMoved run only when a coordinate
				/// actually changes, so repeated or fully clamped moves stay silent.
				/// </summary>
				private void SetPos(NancyVector newPos)
				{
					float newX = NancyMath.Clamp(0, newPos.x, knobMax.x);
					float newY = NancyMath.Clamp(0, newPos.y, knobMax.y);
					bool dirty = false;

					if(newX != knobPos.x)
					{
						knobPos.x = newX;
						dirty = true;
					}
					if(newY != knobPos.y)
					{
						knobPos.y = newY;
						dirty = true;
					}

					if(dirty)
					{
						UpdateKnobDest();
						CallOverride("OnKnobMoved");
					}
				}

				/// <summary>
				/// The knob's dest is knobMinDest offset by knobPos, with each coordinate converted
				/// by NancyMath.ToInt32.
				/// </summary>
				private void UpdateKnobDest()
				{
					knobOvl.SetDest(
						NancyRect.Offset(knobMinDest,
							NancyMath.ToInt32(knobPos.x),
							NancyMath.ToInt32(knobPos.y)));
				}

				/// <summary>
				/// Maps a screen point into hub space and subtracts the centre of knobMinDest. The
				/// result is not clamped; SetPos does that.
				/// </summary>
				public NancyVector PixelToPos(NancyVector pixel)
				{
					// Sets the position with the middle of the knob on the mouse
					NancyVector middleOffset = NancyRect.Center(knobMinDest);
					NancyVector tPixel = pixel.Transform(hub.InvTransform());
					return (tPixel - middleOffset);
				}


				private void ChooseModColor()
				{
					if(hub.Enabled())
					{
						knobOvl.SetModColor(baseColor);
					}
					else
					{
						knobOvl.SetModColor(disabledColor);
					}
				}
				#endregion
			}
		}
	}
}
