/*
 * Drives a radio button described by a Lua table. LoadFromLua pulls in a required hotspot,
 * optional overlays and text, and a required group name, attaches them under this button's hub,
 * and wires the hotspot's mouse callbacks to this class. ChooseState shows at most one of the up,
 * over or down overlays, chosen from the hotspot's hover and focus, plus the selected overlay
 * while isSelected holds. Buttons in a group exclude each other through a hub alias named after
 * groupName: selecting sends Deselect to the alias holder and then takes the alias. Lua can read
 * most fields but may write only the two colors and isSelected.
 */
using System;

namespace LORMETRO
{
	public partial class Lever
	{
		public partial class CAR
		{
			public partial class RadioButton : CAR.Base
			{
				#region Init Functions

				/// <summary>
				/// Reads fields from the table at the top of the Lua stack. hs and groupName are
				/// required: if either is missing, a Lua error is raised and loading stops.
				/// </summary>
				public override void LoadFromLua()
				{
					BaseLoad();

					// Load color
					Lua.Table.GetColor(
						luaState,
						"baseColor",
						ref baseColor,
						-1);

					// Load disabled color
					Lua.Table.GetColor(
						luaState,
						"disabledColor",
						ref disabledColor,
						-1);

					// Load hotspot
					if(!Lua.Table.HasField(luaState, "hs", true, -1))
					{
						KeraLua.Lua.LuaLError(luaState, "RadioButton AR must have an 'hs' field");
						return;
					}
					// HasField leaves the found value on top of the stack, so it is read at -1 and
					// then popped; this puts the table back at -1 for the next lookup.
					hs = Lua.Param.GetUD(luaState, "ND.Hotspot", -1) as CAR.Hotspot;
					KeraLua.Lua.LuaPop(luaState, 1); // 1 ret var

					// Load upOvl
					if(Lua.Table.HasField(luaState, "upOvl", true, -1))
					{
						upOvl = Lua.Param.GetUD(luaState, "ND.Overlay", -1) as CAR.Overlay;
						KeraLua.Lua.LuaPop(luaState, 1); // 1 ret var
					}

					// Load downOvl
					if(Lua.Table.HasField(luaState, "downOvl", true, -1))
					{
						downOvl = Lua.Param.GetUD(luaState, "ND.Overlay", -1) as CAR.Overlay;
						KeraLua.Lua.LuaPop(luaState, 1); // 1 ret var
					}

					// Load baseOvl
					if(Lua.Table.HasField(luaState, "baseOvl", true, -1))
					{
						baseOvl = Lua.Param.GetUD(luaState, "ND.Overlay", -1) as CAR.Overlay;
						KeraLua.Lua.LuaPop(luaState, 1); // 1 ret var
					}

					// Load overOvl
					if(Lua.Table.HasField(luaState, "overOvl", true, -1))
					{
						overOvl = Lua.Param.GetUD(luaState, "ND.Overlay", -1) as CAR.Overlay;
						KeraLua.Lua.LuaPop(luaState, 1); // 1 ret var
					}

					// Load selectedOvl
					if(Lua.Table.HasField(luaState, "selectedOvl", true, -1))
					{
						selectedOvl = Lua.Param.GetUD(luaState, "ND.Overlay", -1) as CAR.Overlay;
						KeraLua.Lua.LuaPop(luaState, 1); // 1 ret var
					}

					// Load text
					if(Lua.Table.HasField(luaState, "text", true, -1))
					{
						text = Lua.Param.GetUD(luaState, "ND.TextAR", -1) as CAR.Text;
						KeraLua.Lua.LuaPop(luaState, 1); // 1 ret var
					}

					// Load group name
					if(!Lua.Table.GetString(
							luaState,
							"groupName",
							ref groupName,
							-1))
					{
						KeraLua.Lua.LuaLError(luaState, "RadioButton AR must have a 'groupName' field");
						return;
					}

					// Handle isSelected
					bool initiallySelected = false;
					Lua.Table.GetBool(luaState, "initiallySelected", ref initiallySelected, -1);

					// Prepare resets each child to inactive at mouse Z 0, so the activations and Z
					// values set below must come after it.
					Prepare(hs);
					Prepare(upOvl);
					Prepare(baseOvl);
					Prepare(downOvl);
					Prepare(overOvl);
					Prepare(selectedOvl);
					Prepare(text);

					// Nil these out so the base class won't keep them around
					ClearField("hs");
					ClearField("upOvl");
					ClearField("downOvl");
					ClearField("baseOvl");
					ClearField("overOvl");
					ClearField("selectedOvl");
					ClearField("text");

					// After preparation the mouse Z layering is: base overlay -1, other prepared
					// children 0, selected overlay 1, text 2.
					if(baseOvl != null)
					{
						baseOvl.SetActive(true);
						baseOvl.hub.SetMouseZ(-1.0);
					}

					if(text != null)
					{
						text.SetActive(true);
						text.SetMouseZ(2.0);
					}

					if(selectedOvl != null)
					{
						selectedOvl.SetMouseZ(1.0);
					}

					// Only hs is activated here; the up, over and down overlays stay hidden until
					// ChooseState picks one. Drag and extra-receive callbacks are removed. Left
					// and right buttons act the same: a press only refreshes the look, and a
					// release selects.
					hs.SetActive(true);
					hs.hotspot.dragDrop = null;
					hs.hotspot.dragEnter = null;
					hs.hotspot.dragLeave = null;
					hs.hotspot.extraReceive = null;
					hs.hotspot.leftDown = Down;
					hs.hotspot.leftUp = Up;
					hs.hotspot.rightDown = Down;
					hs.hotspot.rightUp = Up;
					hs.hotspot.mouseOver = MouseOver;
					hs.hotspot.mouseLeave = MouseLeave;
					hs.hotspot.loseMouseFocus = LoseMouseFocus;

					// Selection waits until the hotspot is set, because SelectSelf calls
					// ChooseState, which reads hs.
					if(initiallySelected)
					{
						SelectSelf();
					}
				}

				#endregion

				#region Lua connection functions

				/// <summary>
				/// Answers Lua reads by comparing the key's hash with cached field hashes. An
				/// absent optional child pushes nil. Each handled key leaves one value on the
				/// stack, and unknown keys return false so the caller can deal with them.
				/// </summary>
				public override bool OnIndex(string key)
				{
					int keyHash = key.GetHashCode();

					// *************************************
					// Strings
					if(keyHash == hsHash)
					{
						hs.PushSelf();
					}
					else if(keyHash == upOvlHash)
					{
						if(upOvl != null)
						{
							upOvl.PushSelf();
						}
						else
						{
							KeraLua.Lua.LuaPushNil(luaState);
						}
					}
					else if(keyHash == baseOvlHash)
					{
						if(baseOvl != null)
						{
							baseOvl.PushSelf();
						}
						else
						{
							KeraLua.Lua.LuaPushNil(luaState);
						}
					}
					else if(keyHash == downOvlHash)
					{
						if(downOvl != null)
						{
							downOvl.PushSelf();
						}
						else
						{
							KeraLua.Lua.LuaPushNil(luaState);
						}
					}
					else if(keyHash == overOvlHash)
					{
						if(overOvl != null)
						{
							overOvl.PushSelf();
						}
						else
						{
							KeraLua.Lua.LuaPushNil(luaState);
						}
					}
					else if(keyHash == selectedOvlHash)
					{
						if(selectedOvl != null)
						{
							selectedOvl.PushSelf();
						}
						else
						{
							KeraLua.Lua.LuaPushNil(luaState);
						}
					}
					else if(keyHash == textHash)
					{
						if(text != null)
						{
							text.PushSelf();
						}
						else
						{
							KeraLua.Lua.LuaPushNil(luaState);
						}
					}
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
					else if(keyHash == groupNameHash)
					{
						KeraLua.Lua.LuaPushString(luaState, groupName);
					}
					else if(keyHash == isSelectedHash)
					{
						KeraLua.Lua.LuaPushBoolean(luaState, isSelected ? 1 : 0);
					}
					else
					{
						return false;
					}
					return true;
				}

				/// <summary>
				/// Only baseColor, disabledColor and isSelected can be written, each taking its new
				/// value from the stack top; writes to child fields or groupName raise Lua errors.
				/// </summary>
				public override bool OnNewIndex(string key)
				{
					int keyHash = key.GetHashCode();

					// *************************************
					// Strings
					if(keyHash == hsHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set field 'hs' of a radio button AR");
					}
					else if(keyHash == upOvlHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set field 'upOvl' of a radio button AR");
					}
					else if(keyHash == baseOvlHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set field 'baseOvl' of a radio button AR");
					}
					else if(keyHash == downOvlHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set field 'downOvl' of a radio button AR");
					}
					else if(keyHash == overOvlHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set field 'overOvl' of a radio button AR");
					}
					else if(keyHash == selectedOvlHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set field 'selectedOvl' of a radio button AR");
					}
					else if(keyHash == textHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set field 'text' of a radio button AR");
					}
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
					else if(keyHash == groupNameHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set field 'groupName' of a radio button AR");
					}
					else if(keyHash == isSelectedHash)
					{
						// Any truthy Lua value selects, which also deselects the rest of the
						// group; false or nil deselects. If the state already matches, nothing
						// happens.
						if(KeraLua.Lua.LuaToBoolean(luaState, -1) != 0)
						{
							SelectSelf();
						}
						else
						{
							DeselectSelf();
						}
					}
					else
					{
						return false;
					}
					return true;
				}

				# endregion

				#region Hub functions

				/// <summary>
				/// ChooseState runs every frame, so the overlays follow hover and focus even when
				/// no hotspot callback fires. The frame then goes on to the children.
				/// </summary>
				void NewFrame()
				{
					BaseRun();
					ChooseState();
					// Forward along
					hub.DistributeNewFrame();
				}

				/// <summary>
				/// A hidden button returns before forwarding, so none of its children render.
				/// Otherwise the tint is refreshed first so the children draw with the current
				/// color.
				/// </summary>
				void Render()
				{
					if(!hub.Visible())
					{
						return;
					}
					ChooseModColor();
					// Forward along
					hub.DistributeRender();
				}

				/// <summary>
				/// The action is upper-cased with AcroToUpper before hashing so it can match the
				/// upper-case message hashes. Unmatched actions do nothing here, and BaseReceive
				/// gets every message, handled or not, with the original action text.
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
					else if(actionHash == SELECTHash)
					{
						SelectSelf();
					}
					else if(actionHash == DESELECTHash)
					{
						DeselectSelf();
					}

					BaseReceive(sender, action, msgState);
				}

				#endregion

				#region Hotspot functions

				/// <summary>
				/// A press only refreshes the overlays (the down overlay when the pointer is over
				/// and focused) and calls the Lua OnDown override; selection waits for the release
				/// in Up.
				/// </summary>
				void Down()
				{
					ChooseState();
					CallOverride("OnDown");
				}

				/// <summary>
				/// Releasing either button selects. An already selected button returns early, so
				/// OnSelect is not fired again.
				/// </summary>
				void Up()
				{
					SelectSelf();
				}

				/// <summary>
				/// Hover and focus changes only refresh the overlays and call the matching Lua
				/// override.
				/// </summary>
				void MouseOver()
				{
					ChooseState();
					CallOverride("OnMouseOver");
				}

				void MouseLeave()
				{
					ChooseState();
					CallOverride("OnMouseLeave");
				}

				void LoseMouseFocus()
				{
					ChooseState();
					CallOverride("OnLoseMouseFocus");
				}
				#endregion

				#region Private Helper Functions

				/// <summary>
				/// Null children are skipped so optional fields can be absent. Each child is
				/// enslaved, parented to this hub, hidden and put at mouse Z 0; LoadFromLua later
				/// raises the Z of some of them.
				/// </summary>
				private void Prepare(CAR.Base ar)
				{
					if(ar == null)
					{
						return;
					}
					ar.Enslave();
					ar.SetParentHub(hub);
					ar.SetActive(false);
					ar.hub.SetMouseZ(0.0);
				}

				/// <summary>
				/// The pick is down when the pointer is over and focused, over when it is only
				/// over, and up otherwise. Each non-null overlay of the three is active only if it
				/// is the pick, so if the pick is null (for example, hovering with no overOvl) none
				/// of them shows. selectedOvl follows isSelected on its own.
				/// </summary>
				private void ChooseState()
				{
					bool isOver = hs.hotspot.IsOver();
					bool isFocused = hs.hotspot.IsFocused();

					CAR.Overlay activeOvl = null;

					if(isOver && isFocused)
					{
						activeOvl = downOvl;
					}
					else if(isOver)
					{
						activeOvl = overOvl;
					}
					else
					{
						activeOvl = upOvl;
					}

					if(downOvl != null)
					{
						downOvl.SetActive(activeOvl == downOvl);
					}

					if(upOvl != null)
					{
						upOvl.SetActive(activeOvl == upOvl);
					}

					if(overOvl != null)
					{
						overOvl.SetActive(activeOvl == overOvl);
					}

					if(selectedOvl != null)
					{
						selectedOvl.SetActive(isSelected);
					}
				}

				/// <summary>
				/// Uses baseColor while the hub is enabled and disabledColor otherwise, applied to
				/// the down, up, over and selected overlays and the text; baseOvl is not tinted
				/// here.
				/// </summary>
				private void ChooseModColor()
				{
					NancyColor useColor;
					if(hub.Enabled())
					{
						useColor = baseColor;
					}
					else
					{
						useColor = disabledColor;
					}

					if(downOvl != null)
					{
						downOvl.SetModColor(useColor);
					}
					if(upOvl != null)
					{
						upOvl.SetModColor(useColor);
					}
					if(overOvl != null)
					{
						overOvl.SetModColor(useColor);
					}
					if(selectedOvl != null)
					{
						selectedOvl.SetModColor(useColor);
					}
					if(text != null)
					{
						text.SetModColor(useColor);
					}
				}

				/// <summary>
				/// Order matters. The current holder of the group alias gets Deselect first, which
				/// its Receive turns into DeselectSelf and the release of the alias. Only then does
				/// this button register the alias, and the assertion expects that to succeed.
				/// isSelected is set before ChooseState so the selected overlay appears.
				/// </summary>
				private void SelectSelf()
				{
					if(isSelected)
					{
						return;
					}
					hub.TrySend(groupName, "Deselect");
					bool regSuccess = hub.RegisterAlias(groupName);
					ErrHand.ASSERT(regSuccess);

					isSelected = true;
					ChooseState();
					CallOverride("OnSelect");
				}

				/// <summary>
				/// Releases the group alias so another button in the group can register it. Returns
				/// at once when not selected, so repeated Deselect messages have no effect.
				/// </summary>
				private void DeselectSelf()
				{
					if(!isSelected)
					{
						return;
					}
					hub.DeregisterAlias(groupName);
					isSelected = false;
					ChooseState();
					CallOverride("OnDeselect");
				}
				#endregion
			}
		}
	}
}
