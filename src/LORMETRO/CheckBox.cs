using System;
using LuaState=KeraLua.LuaState;

namespace LORMETRO
{
	public partial class Lever
	{
		public partial class CAR
		{
			/// <summary>
			/// Check box made like a button, with a checked overlay shown while it is checked.
			/// Releasing a mouse button over it toggles it and calls OnCheck or OnUncheck.
			/// </summary>
			public class CheckBox : CAR.Base
			{
				private CAR.Hotspot hs;

				private CAR.Overlay baseOvl;
				private CAR.Overlay upOvl;
				private CAR.Overlay downOvl;
				private CAR.Overlay overOvl;

				private CAR.Overlay checkedOvl;

				private CAR.Text text;
				private NancyColor baseColor;
				private NancyColor disabledColor;

				private bool isChecked;
				private readonly NancyColor DefaultBaseColor     = new NancyColor( 255, 255, 255, 255 );
				private readonly NancyColor DefaultDisabledColor = new NancyColor( 255, 127, 127, 127 );

				//Fields
				private int hsHash            = "hs".GetHashCode();
				private int baseOvlHash       = "baseOvl".GetHashCode();
				private int upOvlHash         = "upOvl".GetHashCode();
				private int downOvlHash       = "downOvl".GetHashCode();
				private int overOvlHash       = "overOvl".GetHashCode();
				private int textHash          = "text".GetHashCode();
				private int baseColorHash     = "baseColor".GetHashCode();
				private int disabledColorHash = "disabledColor".GetHashCode();
				private int checkedOvlHash    = "checkedOvl".GetHashCode();
				private int isCheckedHash     = "isChecked".GetHashCode();

				//Messages
				private int CHECKHash   = "CHECK".GetHashCode();
				private int UNCHECKHash = "UNCHECK".GetHashCode();

				#region Constructor + Destructor

				public CheckBox(LuaState luaState, string localName, CScene.CInstance parent, Event.CHub parentHub)
					: base("ND.CheckBox", luaState, localName, parent, parentHub)
				{
					hs = null;
					baseOvl = null;
					upOvl = null;
					downOvl = null;
					overOvl = null;
					checkedOvl = null;
					text = null;
					baseColor = DefaultBaseColor;
					disabledColor = DefaultDisabledColor;
					isChecked = false;

					// The parts' hubs go under this one, so events are passed on to them.
					hub.RegisterAllDefaults();
					hub.SetNewFrame(NewFrame);
					hub.SetRender(Render);
					hub.SetReceive(Receive);
				}

				public override void ManualDestructor()
				{
					hs = null;
					baseOvl = null;
					upOvl = null;
					downOvl = null;
					overOvl = null;
					checkedOvl = null;
					text = null;
					base.ManualDestructor();
				}

				#endregion

				#region Init Functions

				/// <summary>
				/// 'hs' is required; the overlays and the text are optional.
				/// </summary>
				public override void LoadFromLua()
				{
					BaseLoad();

					Lua.Table.GetColor(luaState, "baseColor", ref baseColor, -1);
					Lua.Table.GetColor(luaState, "disabledColor", ref disabledColor, -1);

					// Load hotspot
					if(!Lua.Table.HasField(luaState, "hs", true, -1))
					{
						KeraLua.Lua.LuaLError((IntPtr)luaState, "CheckBox AR must have an 'hs' field");
						return;
					}
					hs = Lua.Param.GetUD(luaState, "ND.Hotspot", -1) as CAR.Hotspot;
					KeraLua.Lua.LuaPop(luaState, 1); // 1 ret var

					if(Lua.Table.HasField(luaState, "upOvl", true, -1))
					{
						upOvl = Lua.Param.GetUD(luaState, "ND.Overlay", -1) as CAR.Overlay;
						KeraLua.Lua.LuaPop(luaState, 1); // 1 ret var
					}

					if(Lua.Table.HasField(luaState, "downOvl", true, -1))
					{
						downOvl = Lua.Param.GetUD(luaState, "ND.Overlay", -1) as CAR.Overlay;
						KeraLua.Lua.LuaPop(luaState, 1); // 1 ret var
					}

					if(Lua.Table.HasField(luaState, "baseOvl", true, -1))
					{
						baseOvl = Lua.Param.GetUD(luaState, "ND.Overlay", -1) as CAR.Overlay;
						KeraLua.Lua.LuaPop(luaState, 1); // 1 ret var
					}

					if(Lua.Table.HasField(luaState, "overOvl", true, -1))
					{
						overOvl = Lua.Param.GetUD(luaState, "ND.Overlay", -1) as CAR.Overlay;
						KeraLua.Lua.LuaPop(luaState, 1); // 1 ret var
					}

					if(Lua.Table.HasField(luaState, "checkedOvl", true, -1))
					{
						checkedOvl = Lua.Param.GetUD(luaState, "ND.Overlay", -1) as CAR.Overlay;
						KeraLua.Lua.LuaPop(luaState, 1); // 1 ret var
					}

					if(Lua.Table.HasField(luaState, "text", true, -1))
					{
						text = Lua.Param.GetUD(luaState, "ND.TextAR", -1) as CAR.Text;
						KeraLua.Lua.LuaPop(luaState, 1); // 1 ret var
					}

					bool initiallyChecked = false;
					Lua.Table.GetBool(luaState, "initiallyChecked", ref initiallyChecked, -1);

					Prepare(hs);
					Prepare(upOvl);
					Prepare(baseOvl);
					Prepare(downOvl);
					Prepare(overOvl);
					Prepare(checkedOvl);
					Prepare(text);

					// Nil these out so the base class won't keep them around
					ClearField("hs");
					ClearField("upOvl");
					ClearField("downOvl");
					ClearField("baseOvl");
					ClearField("overOvl");
					ClearField("checkedOvl");
					ClearField("text");

					// Base overlay below the state overlays, text on top.
					if(baseOvl != null)
					{
						baseOvl.SetActive(true);
						baseOvl.SetMouseZ(-1.0);
					}

					if(text != null)
					{
						text.SetActive(true);
						text.SetMouseZ(2.0);
					}

					if(checkedOvl != null)
					{
						checkedOvl.SetMouseZ(1.0);
					}

					hs.SetActive(true);
					// Both mouse buttons press and release the button; drags and messages of the
					// hotspot are not used.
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

					if(initiallyChecked)
					{
						Check();
					}
				}

				#endregion

				#region Lua connection functions

				public override bool OnIndex(string key)
				{
					int keyHash = key.GetHashCode();

					if(keyHash == hsHash)
					{
						hs.PushSelf();
					}
					else if(keyHash == upOvlHash)
					{
						PushPart(upOvl);
					}
					else if(keyHash == baseOvlHash)
					{
						PushPart(baseOvl);
					}
					else if(keyHash == downOvlHash)
					{
						PushPart(downOvl);
					}
					else if(keyHash == overOvlHash)
					{
						PushPart(overOvl);
					}
					else if(keyHash == checkedOvlHash)
					{
						PushPart(checkedOvl);
					}
					else if(keyHash == textHash)
					{
						PushPart(text);
					}
					else if(keyHash == baseColorHash)
					{
						Lua.ColorHelper.Push(luaState, baseColor);
					}
					else if(keyHash == disabledColorHash)
					{
						Lua.ColorHelper.Push(luaState, disabledColor);
					}
					else if(keyHash == isCheckedHash)
					{
						KeraLua.Lua.LuaPushBoolean((IntPtr)luaState, isChecked ? 1 : 0);
					}
					else
					{
						return false;
					}
					return true;
				}

				public override bool OnNewIndex(string key)
				{
					int keyHash = key.GetHashCode();

					if(keyHash == hsHash)
					{
						KeraLua.Lua.LuaLError((IntPtr)luaState, "Cannot set field 'hs' of a check box AR");
					}
					else if(keyHash == upOvlHash)
					{
						KeraLua.Lua.LuaLError((IntPtr)luaState, "Cannot set field 'upOvl' of a check box AR");
					}
					else if(keyHash == baseOvlHash)
					{
						KeraLua.Lua.LuaLError((IntPtr)luaState, "Cannot set field 'baseOvl' of a check box AR");
					}
					else if(keyHash == downOvlHash)
					{
						KeraLua.Lua.LuaLError((IntPtr)luaState, "Cannot set field 'downOvl' of a check box AR");
					}
					else if(keyHash == overOvlHash)
					{
						KeraLua.Lua.LuaLError((IntPtr)luaState, "Cannot set field 'overOvl' of a check box AR");
					}
					else if(keyHash == checkedOvlHash)
					{
						KeraLua.Lua.LuaLError((IntPtr)luaState, "Cannot set field 'checkedOvl' of a check box AR");
					}
					else if(keyHash == textHash)
					{
						KeraLua.Lua.LuaLError((IntPtr)luaState, "Cannot set field 'text' of a check box AR");
					}
					else if(keyHash == baseColorHash)
					{
						baseColor = Lua.ColorHelper.Pull(luaState, -1);
					}
					else if(keyHash == disabledColorHash)
					{
						disabledColor = Lua.ColorHelper.Pull(luaState, -1);
					}
					else if(keyHash == isCheckedHash)
					{
						// Any truthy Lua value checks, while nil or false unchecks.
						if(KeraLua.Lua.LuaToBoolean((IntPtr)luaState, -1) != 0)
						{
							Check();
						}
						else
						{
							Uncheck();
						}
					}
					else
					{
						return false;
					}
					return true;
				}

				#endregion

				#region Hub functions

				void NewFrame()
				{
					BaseRun();
					ChooseState();
					// Forward along
					hub.DistributeNewFrame();
				}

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
				/// Actions are matched without regard to case; every action also reaches
				/// BaseReceive.
				/// </summary>
				void Receive(
					String sender,
					String action,
					KeraLua.LuaState msgState)
				{
					int actionHash = action.AcroToUpper().GetHashCode();

					if(actionHash == CHECKHash)
					{
						Check();
					}
					else if(actionHash == UNCHECKHash)
					{
						Uncheck();
					}

					BaseReceive(sender, action, msgState);
				}

				#endregion

				#region Hotspot functions

				void Down()
				{
					ChooseState();
					CallOverride("OnDown");
				}

				/// <summary>
				/// The hotspot calls this only when the button is released over it.
				/// </summary>
				void Up()
				{
					if(isChecked)
					{
						Uncheck();
					}
					else
					{
						Check();
					}
				}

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

				private void PushPart(CAR.Base ar)
				{
					if(ar != null)
					{
						ar.PushSelf();
					}
					else
					{
						KeraLua.Lua.LuaPushNil((IntPtr)luaState);
					}
				}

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
				/// Down wins over over, and over wins over up; exactly one of the three is active.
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

					if(checkedOvl != null)
					{
						checkedOvl.SetActive(isChecked);
					}
				}

				/// <summary>
				/// The base overlay keeps its own colour.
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
					if(checkedOvl != null)
					{
						checkedOvl.SetModColor(useColor);
					}
					if(text != null)
					{
						text.SetModColor(useColor);
					}
				}

				private void Check()
				{
					if(isChecked)
					{
						return;
					}
					isChecked = true;
					ChooseState();
					CallOverride("OnCheck");
				}

				private void Uncheck()
				{
					if(!isChecked)
					{
						return;
					}
					isChecked = false;
					ChooseState();
					CallOverride("OnUncheck");
				}
				#endregion
			}
		}
	}
}
