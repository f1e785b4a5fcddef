/*
 * A two-state check box built on the button: isChecked is the only state, and Check and Uncheck
 * are the only methods that change it. It can be toggled by a release over the hotspot (Up), by
 * CHECK or UNCHECK hub messages, by a Lua write to isChecked, or by initiallyChecked at load. Each
 * change refreshes the visuals through ChooseState, which shows or hides checkedOvl, and then
 * calls the script's OnCheck or OnUncheck.
 */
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
			public class CheckBox : CAR.Button
			{
				/// <summary>
				/// Null when the Lua table has no checkedOvl field, so every use checks for null.
				/// </summary>
				private CAR.Overlay checkedOvl;

				private bool isChecked;

				//Fields
				private int checkedOvlHash    = "checkedOvl".GetHashCode();
				/// <summary>
				/// Names are hashed once so OnIndex and OnNewIndex compare ints rather than
				/// strings.
				/// </summary>
				private int isCheckedHash     = "isChecked".GetHashCode();

				//Messages
				private int CHECKHash   = "CHECK".GetHashCode();
				/// <summary>
				/// Compared against the action after AcroToUpper, so the message's case does not
				/// matter.
				/// </summary>
				private int UNCHECKHash = "UNCHECK".GetHashCode();

				#region Constructor + Destructor

				public CheckBox(LuaState luaState, string localName, CScene.CInstance parent, Event.CHub parentHub)
					: base("ND.CheckBox", "CheckBox", "check box", luaState, localName, parent, parentHub)
				{
					checkedOvl = null;
					isChecked = false;

					hub.SetReceive(Receive);
				}

				public override void ManualDestructor()
				{
					checkedOvl = null;
					base.ManualDestructor();
				}

				#endregion

				#region Init Functions

				/// <summary>
				/// As a button; 'checkedOvl' and 'initiallyChecked' are optional.
				/// </summary>
				public override void LoadFromLua()
				{
					base.LoadFromLua();

					ClearField("checkedOvl");

					if(checkedOvl != null)
					{
						checkedOvl.SetMouseZ(1.0);
					}

					bool initiallyChecked = false;
					// Reads the table on top of the stack; a missing or non-boolean field leaves
					// it false.
					Lua.Table.GetBool(luaState, "initiallyChecked", ref initiallyChecked, -1);
					if(initiallyChecked)
					{
						// Runs after the base load, so OnCheck already fires during loading.
						Check();
					}
				}

				protected override void LoadMoreParts()
				{
					if(Lua.Table.HasField(luaState, "checkedOvl", true, -1))
					{
						// HasField left the field's value on top of the stack; GetUD reads it
						// there and the pop restores the stack.
						checkedOvl = Lua.Param.GetUD(luaState, "ND.Overlay", -1) as CAR.Overlay;
						KeraLua.Lua.LuaPop(luaState, 1); // 1 ret var
					}
				}

				protected override void PrepareMoreParts()
				{
					Prepare(checkedOvl);
				}

				#endregion

				#region Lua connection functions

				public override bool OnIndex(string key)
				{
					int keyHash = key.GetHashCode();

					if(keyHash == checkedOvlHash)
					{
						PushPart(checkedOvl);
					}
					else if(keyHash == isCheckedHash)
					{
						KeraLua.Lua.LuaPushBoolean(luaState, isChecked ? 1 : 0);
					}
					else
					{
						return base.OnIndex(key);
					}
					return true;
				}

				public override bool OnNewIndex(string key)
				{
					int keyHash = key.GetHashCode();

					if(keyHash == checkedOvlHash)
					{
						// Raises a Lua error, so scripts can read checkedOvl but never replace it.
						KeraLua.Lua.LuaLError(luaState, "Cannot set field 'checkedOvl' of a check box AR");
					}
					else if(keyHash == isCheckedHash)
					{
						// Any truthy Lua value checks, while nil or false unchecks.
						if(KeraLua.Lua.LuaToBoolean(luaState, -1) != 0)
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
						return base.OnNewIndex(key);
					}
					return true;
				}

				#endregion

				#region Hub functions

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

					// Reached for every action, including CHECK and UNCHECK after they are
					// handled.
					BaseReceive(sender, action, msgState);
				}

				#endregion

				#region Hotspot functions

				/// <summary>
				/// The hotspot calls this only when the button is released over it.
				/// </summary>
				protected override void Up()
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

				#endregion

				#region Helper Functions

				protected override void ChooseState()
				{
					base.ChooseState();

					if(checkedOvl != null)
					{
						// The base state is chosen first; the overlay is then visible exactly
						// while checked.
						checkedOvl.SetActive(isChecked);
					}
				}

				protected override NancyColor ChooseModColor()
				{
					NancyColor useColor = base.ChooseModColor();

					if(checkedOvl != null)
					{
						// The overlay is tinted the same colour as the button.
						checkedOvl.SetModColor(useColor);
					}
					return useColor;
				}

				private void Check()
				{
					// A repeat call does nothing, so OnCheck fires once per real change; a CHECK
					// message to a checked box is ignored.
					if(isChecked)
					{
						return;
					}
					isChecked = true;
					// The visuals update before the script callback runs, so OnCheck sees the new
					// look.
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
