/*
 * Turns a Lua-defined table into a clickable screen region and relays the region's mouse and drag
 * callbacks to Lua handler overrides. LoadFromLua copies the table's fields into the HotspotHub
 * and decides whether a navigation arrow or an interaction spark is drawn for it. OnIndex and
 * OnNewIndex then serve Lua reads and writes of those fields, with errors for the read-only ones.
 * A left or right button release runs Done, which may change scene and sets isDone so NewFrame
 * stops calling BaseRun. Reset clears isDone so the object can run and finish again.
 */
using System;
using KeraLua;

namespace LORMETRO
{
	public partial class Lever
	{
		public partial class CAR
		{
			public partial class Hotspot : Base
			{
				/// <summary>
				/// Created in the constructor and destroyed in ManualDestructor; every Lua-visible
				/// mouse, cursor, reference and tooltip field is read from or written to this hub.
				/// </summary>
				public HotspotHub hotspot;
				
				/// <summary>
				/// Stream and scene for the scene change in Done; an empty sceneName means a
				/// release changes no scene, and an empty streamName means the parent instance's
				/// stream is used.
				/// </summary>
				private string streamName = string.Empty;
				private string sceneName = string.Empty;
				private int frame;
				/// <summary>
				/// Set by Done and cleared by Reset; while true, NewFrame skips BaseRun.
				/// </summary>
				private bool isDone = false;
				
				private bool renderable;
				private NancyRect renderSrc;
				private NancyRect renderDest;
				private string ovl;
				private NancyColor navColor;
				
				private bool isUI;
				
				/// <summary>
				/// True only for the interaction cursor names; it makes Render draw the spark
				/// through its own branch, gated by allowVfx instead of the navigation settings.
				/// </summary>
				private bool hasVfx;
				
				private bool allowVfx = true;
				
				/// <summary>
				/// Field names are compared by string hash in OnIndex and OnNewIndex, so each name
				/// must match the Lua key exactly.
				/// </summary>
				int sceneHash = "scene".GetHashCode();
				int streamHash = "stream".GetHashCode();
				int frameHash = "frame".GetHashCode();
				int onScreenHash = "onScreen".GetHashCode();
				int mouseOverHash = "mouseOver".GetHashCode();
				int cursorHash = "cursor".GetHashCode();
				int startCursorHash = "startCursor".GetHashCode();
				int downCursorHash = "downCursor".GetHashCode();
				int dragOnCursorHash = "dragOnCursor".GetHashCode();
				int dragOffCursorHash = "dragOffCursor".GetHashCode();
				int downHash = "down".GetHashCode();
				int refHash = "ref".GetHashCode();
				int refColorHash = "refColor".GetHashCode();
				int sourceHash = "source".GetHashCode();
				int watchLeftHash = "watchLeft".GetHashCode();
				int watchRightHash = "watchRight".GetHashCode();
				int doneHash = "done".GetHashCode();
				int tooltipHash = "tooltip".GetHashCode();
				int tooltipManagerHash = "tooltipManager".GetHashCode();
				int ResetHash = "Reset".GetHashCode();
				int ResetInactiveHash = "ResetInactive".GetHashCode();
				int RestartHash = "Restart".GetHashCode();
				int allowVfxHash = "allowVfx".GetHashCode();
				
				int UIModeHash = "UIMode".GetHashCode();
				
				public Hotspot(KeraLua.LuaState luaState, string localName, Lever.CScene.CInstance parent, Event.CHub parentHub)
					: base("ND.Hotspot", luaState, localName, parent, parentHub)
				{
					hub.SetNewFrame(NewFrame);
					hub.SetRender(Render);
					
					// Every hub callback is routed to a method that forwards to the Lua override
					// of the same name; the two button-up handlers also finish the hotspot.
					hotspot = HotspotHub.ForHotspotAR_Create(hub);
					hotspot.leftDown = OnLeftDown;
					hotspot.rightDown = OnRightDown;
					hotspot.leftUp = OnLeftUp;
					hotspot.rightUp = OnRightUp;
					hotspot.mouseOver = OnMouseOver;
					hotspot.mouseLeave = OnMouseLeave;
					hotspot.loseMouseFocus = OnLoseMouseFocus;
					hotspot.dragEnter = OnDragEnter;
					hotspot.dragLeave = OnDragLeave;
					hotspot.dragDrop = OnDragDrop;
					hotspot.extraReceive = BaseReceive;
				}
				
				public override void ManualDestructor()
				{
					base.ManualDestructor();
	
					
					// The callbacks are cleared before the hub is destroyed, so the hub holds no
					// delegates that point back to this object.
					hotspot.leftDown = null;
					hotspot.rightDown = null;
					hotspot.leftUp = null;
					hotspot.rightUp = null;
					hotspot.mouseOver = null;
					hotspot.mouseLeave = null;
					hotspot.loseMouseFocus = null;
					hotspot.dragEnter = null;
					hotspot.dragLeave = null;
					hotspot.dragDrop = null;
					hotspot.extraReceive = null;	
					hotspot.ManualDestructor();
					
				}
				
				//can build composite members here if necessary
				//Must at least be able to load propagating versions of any thunks you create!
				public override void LoadFromLua() 
				{
					// These are the same keys that OnNewIndex rejects with an error; they are
					// registered before BaseLoad runs.
					cantLoadFields.Add("mouseOver");
					cantLoadFields.Add("down");
					cantLoadFields.Add("done");
					cantLoadFields.Add("Reset");
					cantLoadFields.Add("ResetInactive");
					cantLoadFields.Add("Restart");
					
					BaseLoad();
					
					// Fields missing from the table keep their defaults: empty scene and stream
					// names, and frame 0.
					Lua.Table.GetString(luaState, "scene", ref sceneName, -1);
					Lua.Table.GetInt(luaState, "frame", ref frame, -1);
					Lua.Table.GetString(luaState, "stream", ref streamName, -1);
	
					
					NancyRect onScreen = new NancyRect();
					Lua.Table.GetRect(luaState, "onScreen", ref onScreen, -1);
					
					
					string cursor = string.Empty;
					string downCursor = string.Empty;
					string dragOnCursor = string.Empty;
					string dragOffCursor = string.Empty;
					// A single 'cursor' key wins: it is used for the start and down states and
					// leaves both drag cursors empty. Without it, 'startCursor' is read into the
					// same variable and each of the other three cursors is read separately.
					if (Lua.Table.GetString(luaState, "cursor", ref cursor, -1))
					{
						downCursor = cursor;
						dragOnCursor = string.Empty;
						dragOffCursor = string.Empty;
					}
					else
					{
						Lua.Table.GetString(luaState, "startCursor", ref cursor, -1);
						Lua.Table.GetString(luaState, "downCursor", ref downCursor, -1);
						Lua.Table.GetString(luaState, "dragOnCursor", ref dragOnCursor, -1);
						Lua.Table.GetString(luaState, "dragOffCursor", ref dragOffCursor, -1);
					}
					
					string refName = String.Empty;
					bool watchAlpha = true;
					NancyColor refColor = NancyColor.WhiteOpaque;
					NancyRect source = new NancyRect();
					Lua.Table.GetString(luaState, "ref", ref refName, -1);
					// Giving 'refColor' turns off alpha watching, so the reference test uses that
					// color rather than the alpha channel.
					if (Lua.Table.GetColor(luaState, "refColor", ref refColor, -1)) { watchAlpha = false; }
					Lua.Table.GetRect(luaState, "source", ref source, -1);

					
					// Only the left button is watched unless the table says otherwise.
					bool left = true;
					bool right = false;
					Lua.Table.GetBool(luaState, "watchLeft", ref left, -1);
					Lua.Table.GetBool(luaState, "watchRight", ref right, -1);
					
					string tooltip = string.Empty;
					string tooltipManager = string.Empty;
					Lua.Table.GetString(luaState, "tooltip", ref tooltip, -1);
					Lua.Table.GetString(luaState, "tooltipManager", ref tooltipManager, -1);

					Lua.Table.GetBool(luaState, "allowVfx", ref allowVfx, -1);
					
					Lua.Table.GetBool(luaState, "UIMode", ref isUI, -1);
					hotspot.SetIsUI(isUI);
					
					// Navigation cursor names get an arrow drawn from the cursor graphics with a
					// 0.6f tint. Render copies pixels one to one, so the asserts check that the
					// source and destination rectangles are the same size.
					if (cursor == "Up" || cursor == "Down" || cursor == "Left" || cursor == "Right"
					|| cursor == "Back" || cursor == "Forward" || cursor == "ForwardRight"
					|| cursor == "ForwardLeft" || cursor == "RotateRight" || cursor == "RotateLeft"
					|| cursor == "RightNode" || cursor == "LeftNode" || cursor == "RightCorner"
					|| cursor == "LeftCorner" || cursor == "Uturn")
					{
						ovl = ExternalInterface.CreateGraphics("UI_Cursors_OVL", string.Empty, 0, 0, false);
						renderable = true;
						navColor = new NancyColor(0.6f, 255, 255, 255);
						renderSrc = GetRenderSrc(cursor);
						renderDest = GetRenderDest(renderSrc, onScreen);
						
						ErrHand.ASSERT(NancyRect.Width(renderSrc) == NancyRect.Width(renderDest));
						ErrHand.ASSERT(NancyRect.Height(renderSrc) == NancyRect.Height(renderDest));
						hub.SetMouseZ(0);
						hub.SetKeyZ(0);
					}
					
					
					// None of these names appears in the list above, so at most one of the two
					// branches sets ovl and renderSrc.
					if (cursor == "Manipulate" || cursor == "ManipulateHot"
					|| cursor == "UseInventory" || cursor == "UseInventoryHot"
					|| cursor == "Inventory" || cursor == "InventoryHot"
					|| cursor == "MagGlassHot"
					|| cursor == "Grab" || cursor == "GrabHot")
					{
						hasVfx = true;
						ovl = ExternalInterface.CreateGraphics("VFX_Spark", string.Empty, 0, 0, false);
						renderable = true;
						navColor = new NancyColor(1.0f, 255, 255, 255);
						renderSrc = GetRenderSrc(cursor);
						renderDest = GetRenderDest(renderSrc, onScreen);
					}
					
					// Hubs whose name contains 'VIEWABLEINV' but not 'INV_DIGITAL' draw at a fixed
					// rectangle in place of the one built from onScreen.
					if (hub.Name().Contains("VIEWABLEINV") && !hub.Name().Contains("INV_DIGITAL"))
					{
						renderDest = new NancyRect(491, 621, 533, 659);
					}
					
					hotspot.SetDest(onScreen);
					hotspot.SetOverNotFocusedNotDragCursor(cursor);
					hotspot.SetOverFocusedCursor(downCursor);
					hotspot.SetOverNotFocusedDragCursor(dragOnCursor);
					hotspot.SetNotOverFocusedCursor(dragOffCursor);
					
					hotspot.SetRef(refName);
					hotspot.SetWatchAlpha(watchAlpha);
					hotspot.SetColor(refColor);
					hotspot.SetSource(source);
					
					hotspot.SetWatchLeft(left);
					hotspot.SetWatchRight(right);
					
					hotspot.SetTooltip(tooltip);
					// The tooltip is always set, even when empty, but a manager is set only when
					// one was given.
					if (!tooltipManager.Equals(string.Empty))
					{
						hotspot.SetTooltipManager(tooltipManager);
					}
				}
	
				//any fields that were not in the table when loading should throw a localized error
				public override bool OnIndex(string key)
				{
					// Returns false for keys it does not know, so the caller can handle them
					// elsewhere; any other key pushes one value and returns true.
					int fieldHash = key.GetHashCode();
					
					if (fieldHash == sceneHash)
					{
						Lua.Return.String(luaState, sceneName);
					}
					else if (fieldHash == streamHash)
					{
						Lua.Return.String(luaState, streamName);
					}
					else if (fieldHash == frameHash)
					{
						Lua.Return.Int(luaState, frame);
					}
					else if (fieldHash == onScreenHash)
					{
						Lua.RectHelper.Push(luaState, hotspot.Dest());
					}
					else if (fieldHash == cursorHash)
					{
						// Reading 'cursor' gives the focused (down) cursor, the same value as
						// 'downCursor'.
						Lua.Return.String(luaState, hotspot.OverFocusedCursor());
					}
					else if (fieldHash == startCursorHash)
					{
						Lua.Return.String(luaState, hotspot.OverNotFocusedNotDragCursor());
					}
					else if (fieldHash == downCursorHash)
					{
						Lua.Return.String(luaState, hotspot.OverFocusedCursor());
					}
					else if (fieldHash == dragOnCursorHash)
					{
						Lua.Return.String(luaState, hotspot.OverNotFocusedDragCursor());
					}
					else if (fieldHash == dragOffCursorHash)
					{
						Lua.Return.String(luaState, hotspot.NotOverFocusedCursor());
					}
					else if (fieldHash == mouseOverHash)
					{
						// 'mouseOver' and 'down' are read live from the hub state; 'done' reflects
						// isDone.
						Lua.Return.Bool(luaState, hotspot.IsOver());
					}
					else if (fieldHash == downHash)
					{
						Lua.Return.Bool(luaState, hotspot.IsFocused());
					}
					else if (fieldHash == refColorHash)
					{
						Lua.ColorHelper.Push(luaState, hotspot.Color());
					}
					else if (fieldHash == sourceHash)
					{
						Lua.RectHelper.Push(luaState, hotspot.Source());
					}
					else if (fieldHash == watchLeftHash)
					{
						Lua.Return.Bool(luaState, hotspot.WatchLeft());
					}
					else if (fieldHash == watchRightHash)
					{
						Lua.Return.Bool(luaState, hotspot.WatchRight());
					}
					else if (fieldHash == refHash)
					{
						Lua.Return.String(luaState, hotspot.RefName());
					}
					else if (fieldHash == doneHash)
					{
						Lua.Return.Bool(luaState, isDone);
					}
					else if (fieldHash == tooltipHash)
					{
						Lua.Return.String(luaState, hotspot.Tooltip());
					}
					else if (fieldHash == tooltipManagerHash)
					{
						Lua.Return.String(luaState, hotspot.TooltipManager());
					}
					else if (fieldHash == ResetHash)
					{
						Lua.Return.Function(luaState, LuaReset);
					}
					else if (fieldHash == ResetInactiveHash)
					{
						Lua.Return.Function(luaState, LuaResetInactive);
					}
					else if (fieldHash == RestartHash)
					{
						Lua.Return.Function(luaState, LuaRestart);
					}
					else if (fieldHash == allowVfxHash)
					{
						Lua.Return.Bool(luaState, allowVfx);
					}
					else
					{
						return false;
					}
					return true;
				}
	
				public override bool OnNewIndex(string key) //returns false if fell through to end
				{
					int fieldHash = key.GetHashCode();
					
					if (fieldHash == sceneHash)
					{
						// Index 3 is the value being assigned, after the table and the key.
						sceneName = Lua.Param.GetString(luaState, 3);
					}
					else if (fieldHash == streamHash)
					{
						streamName = Lua.Param.GetString(luaState, 3);
					}
					else if (fieldHash == frameHash)
					{
						frame = KeraLua.Lua.LuaLCheckInteger(luaState, 3);
					}
					else if (fieldHash == watchLeftHash)
					{
						hotspot.SetWatchLeft(Lua.Param.GetBool(luaState, 3));
					}
					else if (fieldHash == watchRightHash)
					{
						hotspot.SetWatchRight(Lua.Param.GetBool(luaState, 3));
					}
					else if (fieldHash == onScreenHash)
					{
						hotspot.SetDest(Lua.RectHelper.Pull(luaState, 3));
					}
					else if (fieldHash == refHash)
					{
						hotspot.SetRef(Lua.Param.GetString(luaState, 3));
					}
					else if (fieldHash == refColorHash)
					{
						hotspot.SetColor(Lua.ColorHelper.Pull(luaState, 3));
					}
					else if (fieldHash == sourceHash)
					{
						hotspot.SetSource(Lua.RectHelper.Pull(luaState, 3));
					}
					else if (fieldHash == startCursorHash)
					{
						hotspot.SetOverNotFocusedNotDragCursor(Lua.Param.GetString(luaState, 3));
					}
					else if (fieldHash == downCursorHash)
					{
						hotspot.SetOverFocusedCursor(Lua.Param.GetString(luaState, 3));
					}
					else if (fieldHash == dragOnCursorHash)
					{
						hotspot.SetOverNotFocusedDragCursor(Lua.Param.GetString(luaState, 3));
					}
					else if (fieldHash == dragOffCursorHash)
					{
						hotspot.SetNotOverFocusedCursor(Lua.Param.GetString(luaState, 3));
					}
					else if (fieldHash == mouseOverHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set 'mouseOver' field of a hotspot");
					}
					else if (fieldHash == downHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set 'down' field of a hotspot");
					}
					else if (fieldHash == doneHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set 'done' field of a hotspot");
					}
					else if (fieldHash == tooltipHash)
					{
						// Assigning nil to 'tooltip' or 'tooltipManager' stores an empty string
						// and does not raise an error.
						if (KeraLua.Lua.LuaIsNil(luaState, 3))
						{
							hotspot.SetTooltip(string.Empty);
						}
						else
						{
							hotspot.SetTooltip(Lua.Param.GetString(luaState, 3));
						}
					}
					else if (fieldHash == tooltipManagerHash)
					{
						if (KeraLua.Lua.LuaIsNil(luaState, 3))
						{
							hotspot.SetTooltipManager(string.Empty);
						}
						else
						{
							hotspot.SetTooltipManager(Lua.Param.GetString(luaState, 3));
						}
					}
					else if (fieldHash == ResetHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set 'Reset' field of a hotspot");
					}
					else if (fieldHash == ResetInactiveHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set 'ResetInactive' field of a hotspot");
					}
					else if (fieldHash == RestartHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set 'Restart' field of a hotspot");
					}
					else if (fieldHash == cursorHash)
					{
						// Writing 'cursor' matches the single-cursor case of LoadFromLua: the
						// start and down states get the new cursor and both drag cursors are
						// cleared.
						string cursor = Lua.Param.GetString(luaState, 3);
						
						hotspot.SetOverNotFocusedNotDragCursor(cursor);
						hotspot.SetOverFocusedCursor(cursor);
						hotspot.SetNotOverFocusedCursor(string.Empty);
						hotspot.SetOverNotFocusedDragCursor(string.Empty);
					}		
					else
					{
						return false;
					}
					return true;
				}
				
				private void NewFrame()
				{
					// Once Done has run, the per-frame base logic stops until Reset clears isDone.
					if (!isDone)
					{
						BaseRun();
					}
				}
				
				private void OnLeftDown()
				{
					CallOverride("OnLeftDown");
				}
				
				private void OnRightDown()
				{
					CallOverride("OnRightDown");
				}
				
				private void OnLeftUp()
				{
					CallOverride("OnLeftUp");
					// A release finishes the hotspot after the Lua handler runs, so the handler
					// still sees isDone as false.
					Done();
				}
				
				private void OnRightUp()
				{
					CallOverride("OnRightUp");
					Done();
				}
				
				private void OnMouseOver()
				{
					CallOverride("OnMouseOver");
				}
				
				private void OnMouseLeave()
				{
					CallOverride("OnMouseLeave");
				}
				
				private void OnLoseMouseFocus()
				{
					CallOverride("OnLoseMouseFocus");
				}
				
				private void OnDragEnter(string dragSource)
				{
					// The drag source name is pushed onto the Lua stack, and the count 1 passes it
					// to the override as an extra value.
					KeraLua.Lua.LuaPushString(luaState, dragSource);
					CallOverride("OnDragEnter",1);
				}
				
				private void OnDragLeave(string dragSource)
				{
					KeraLua.Lua.LuaPushString(luaState, dragSource);
					CallOverride("OnDragLeave",1);
				}
				
				private void OnDragDrop(string dragSource)
				{
					KeraLua.Lua.LuaPushString(luaState, dragSource);
					CallOverride("OnDragDrop",1);
				}
				
				private void Render()
				{	
					if (hub.Visible())
					{
						// The spark of an interactable hotspot is drawn only by its own branch below.
						if (ovl != null && !hasVfx && Globals.APP.showNav)
						{
							// A size mismatch is logged and nothing is drawn; for example, a 40x40
							// source with a 42x40 destination draws no arrow.
							if (NancyRect.Width(renderSrc) != NancyRect.Width(renderDest)
							|| NancyRect.Height(renderSrc) != NancyRect.Height(renderDest))
							{
								Systems.Lever.Log.Error("Overlay::Render", "In " + hub.Name() + " , source and dest are not the same size\r\n"
									+ "source: " + NancyRect.ToString(renderSrc) + " \r\ndest: " + NancyRect.ToString(renderDest));
								return;
							}
							// With onlyShowInvNav set, only hubs whose name contains 'VIEWABLEINV'
							// draw navigation arrows.
							if (Globals.APP.onlyShowInvNav && !hub.Name().Contains("VIEWABLEINV"))
							{
								return;
							}
							
							// Draws at the hub's mouse Z, reading from the source rectangle's
							// top-left corner in the overlay into renderDest.
							ExternalInterface.RenderGraphics(ovl, navColor, hub.Transform(), (float)hub.MouseZ(), renderSrc.left, renderSrc.top, renderDest);
						}
					}
					
					// The spark is drawn whenever the hub is visible and allowVfx is true; showNav
					// does not affect it.
					if (hasVfx && hub.Visible() && allowVfx)
					{
						ExternalInterface.RenderGraphics(ovl, navColor, hub.Transform(), (float)hub.MouseZ(), renderSrc.left, renderSrc.top, renderDest);
					}
				}

				private void Done()
				{
					// Done must not run twice without a Reset between the calls.
					ErrHand.ASSERT(!isDone);
					
					if (sceneName != string.Empty)
					{
						if (streamName == string.Empty)
						{
							// With no stream given, the scene is looked up in the parent
							// instance's current stream.
							CScene.CManager.Change(parent.GetStream().Name(), sceneName, frame);
						}
						else
						{
							CScene.CManager.Change(streamName, sceneName, frame);
						}
					}
					// isDone is set after the scene change has been requested and before BaseDone
					// runs.
					isDone = true;
					BaseDone();
				}
				

				/// <summary>
				/// Clears the done state so NewFrame runs BaseRun again and a later release may
				/// call Done without tripping its assert. The flag chooses between the active and
				/// the inactive base reset.
				/// </summary>
				private void Reset(bool active)
				{
					isDone = false;
					if (active)
					{
						BaseReset();
					}
					else
					{
						BaseResetInactive();
					}
				}
			}
		}
	}
}
