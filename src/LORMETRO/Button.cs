using System;
using LuaState=KeraLua.LuaState;

namespace LORMETRO
{
	public partial class Lever
	{
		public partial class CAR
		{
			/// <summary>
			/// Push button made of a hotspot and optional up, down, over and base overlays and a
			/// text, all enslaved to it. Releasing a mouse button over it calls OnClicked.
			/// CheckBox derives from it.
			/// </summary>
			public class Button : CAR.Base
			{
				private CAR.Hotspot hs;

				private CAR.Overlay baseOvl;
				private CAR.Overlay upOvl;
				private CAR.Overlay downOvl;
				private CAR.Overlay overOvl;

				private CAR.Text text;
				private NancyColor baseColor;
				private NancyColor disabledColor;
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

				// For the error messages: "Button" and "button", or the derived kind's names.
				private string kindName;
				private string kindText;

				#region Constructor + Destructor

				public Button(LuaState luaState, string localName, CScene.CInstance parent, Event.CHub parentHub)
					: this("ND.ButtonAR", "Button", "button", luaState, localName, parent, parentHub)
				{
				}

				protected Button(string typeName, string kindName, string kindText, LuaState luaState, string localName, CScene.CInstance parent, Event.CHub parentHub)
					: base(typeName, luaState, localName, parent, parentHub)
				{
					this.kindName = kindName;
					this.kindText = kindText;
					hs = null;
					baseOvl = null;
					upOvl = null;
					downOvl = null;
					overOvl = null;
					text = null;
					baseColor = DefaultBaseColor;
					disabledColor = DefaultDisabledColor;

					// The parts' hubs go under this one, so events are passed on to them.
					hub.RegisterAllDefaults();
					hub.SetNewFrame(NewFrame);
					hub.SetRender(Render);
				}

				public override void ManualDestructor()
				{
					hs = null;
					baseOvl = null;
					upOvl = null;
					downOvl = null;
					overOvl = null;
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
						KeraLua.Lua.LuaLError(luaState, kindName + " AR must have an 'hs' field");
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

					if(Lua.Table.HasField(luaState, "text", true, -1))
					{
						text = Lua.Param.GetUD(luaState, "ND.TextAR", -1) as CAR.Text;
						KeraLua.Lua.LuaPop(luaState, 1); // 1 ret var
					}

					LoadMoreParts();

					Prepare(hs);
					Prepare(upOvl);
					Prepare(baseOvl);
					Prepare(downOvl);
					Prepare(overOvl);
					PrepareMoreParts();
					Prepare(text);

					// Nil these out so the base class won't keep them around
					ClearField("hs");
					ClearField("upOvl");
					ClearField("downOvl");
					ClearField("baseOvl");
					ClearField("overOvl");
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
				}

				/// <summary>
				/// Reads a derived kind's own fields, after the parts above and before any is
				/// prepared.
				/// </summary>
				protected virtual void LoadMoreParts()
				{
				}

				/// <summary>
				/// Prepares a derived kind's own parts, after the state overlays and before the
				/// text, so the parts' hubs keep this order under this one.
				/// </summary>
				protected virtual void PrepareMoreParts()
				{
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
						KeraLua.Lua.LuaLError(luaState, "Cannot set field 'hs' of a " + kindText + " AR");
					}
					else if(keyHash == upOvlHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set field 'upOvl' of a " + kindText + " AR");
					}
					else if(keyHash == baseOvlHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set field 'baseOvl' of a " + kindText + " AR");
					}
					else if(keyHash == downOvlHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set field 'downOvl' of a " + kindText + " AR");
					}
					else if(keyHash == overOvlHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set field 'overOvl' of a " + kindText + " AR");
					}
					else if(keyHash == textHash)
					{
						KeraLua.Lua.LuaLError(luaState, "Cannot set field 'text' of a " + kindText + " AR");
					}
					else if(keyHash == baseColorHash)
					{
						baseColor = Lua.ColorHelper.Pull(luaState, -1);
					}
					else if(keyHash == disabledColorHash)
					{
						disabledColor = Lua.ColorHelper.Pull(luaState, -1);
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
				protected virtual void Up()
				{
					ChooseState();
					CallOverride("OnClicked");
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

				#region Helper Functions

				protected void PushPart(CAR.Base ar)
				{
					if(ar != null)
					{
						ar.PushSelf();
					}
					else
					{
						KeraLua.Lua.LuaPushNil(luaState);
					}
				}

				protected void Prepare(CAR.Base ar)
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
				protected virtual void ChooseState()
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
				}

				/// <summary>
				/// The base overlay keeps its own colour. Returns the colour set, for a derived
				/// kind's own parts.
				/// </summary>
				protected virtual NancyColor ChooseModColor()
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
					if(text != null)
					{
						text.SetModColor(useColor);
					}
					return useColor;
				}
				#endregion
			}
		}
	}
}
