/*
 * An invisible input sink: a rectangle, by default the whole screen, that takes mouse events while
 * the pointer is inside it, and takes keyboard events whenever its hub is enabled and handleKeys
 * is set. The constructor registers its handlers on the hub, and each handler returns true to
 * consume its event. Whether the pointer is inside is cached in mouseIsOverDest; MouseMove and
 * RightDown recompute it, and the other mouse handlers reuse it. Lua can read and write
 * handleMouse, handleKeys, cursor and onScreen.
 */
using System;

namespace LORMETRO
{
	public partial class Lever
	{
		public partial class CAR
		{
			public class Sink : CAR.Base
			{
				NancyRect dest;
				bool mouseIsOverDest;
				bool handleMouse;
				bool handleKeys;
				string cursor;
				bool isUI;

				// Strings
				int 
					handleMouseHash = "handleMouse".GetHashCode(),
					handleKeysHash = "handleKeys".GetHashCode(),
					cursorHash = "cursor".GetHashCode(),
					onScreenHash = "onScreen".GetHashCode(),
					UIModeHash = "UIMode".GetHashCode();

				#region Constructor + Desctructor

				/// <summary>
				/// With the defaults, a new sink covers the screen, consumes mouse and key input
				/// and shows the MagGlass cursor, until LoadFromLua replaces them. Run is BaseRun
				/// itself, with no per-frame work of its own.
				/// </summary>
				public Sink(KeraLua.LuaState luaState, string localName, CScene.CInstance parent, Event.CHub parentHub) : 
                    base("ND.SinkAR", luaState, localName, parent, parentHub)
                {
					handleMouse = true;
					handleKeys = true;
					cursor = "MagGlass";
					dest = ExternalInterface.GetScreenRect();
					mouseIsOverDest = false;

					hub.SetMouseMove(MouseMove);
					hub.SetMouseBlock(MouseBlock);
					hub.SetLeftDown(LeftDown);
					hub.SetLeftUp(LeftUp);
					hub.SetRightDown(RightDown);
					hub.SetRightUp(RightUp);
					hub.SetChangeCursor(ChangeCursor);
					hub.SetMouseScroll(MouseScroll);
					hub.SetKeyMove(KeyMove);
					hub.SetKeyDown(KeyDown);
					hub.SetChar(Char);
					hub.SetRun(BaseRun);
				}

				#endregion

				#region Init
				/// <summary>
				/// onScreen is read into dest, which UpdateMouseIsOver compares with the mouse
				/// point after mapping that point into hub space. isUI is set to false first, so UI
				/// mode is off unless the table sets UIMode.
				/// </summary>
				public override void LoadFromLua()
				{
					BaseLoad();

					// Load handleMouse
					Lua.Table.GetBool(
						luaState,
						"handleMouse",
						ref handleMouse,
						-1);

					// Load handleKeys
					Lua.Table.GetBool(
						luaState,
						"handleKeys",
						ref handleKeys,
						-1);

					// Load cursor
					Lua.Table.GetString(
						luaState,
						"cursor",
						ref cursor,
						-1);

					// Load onScreen
					Lua.Table.GetRect(
						luaState,
						"onScreen",
						ref dest,
						-1);

					isUI = false;
					Lua.Table.GetBool(
						luaState,
						"UIMode",
						ref isUI,
						- 1);
				}
				#endregion
				
				#region Lua Index

				/// <summary>
				/// UIMode can only be given at load: it is neither readable nor writable here, so
				/// that key returns false.
				/// </summary>
				public override bool OnIndex(string key)
				{
					// *************************************
					// Strings
					int keyHash = key.GetHashCode();
					if(keyHash == handleMouseHash)
					{
						Lua.Return.Bool(
							luaState,
							handleMouse);
					}
					else if(keyHash == handleKeysHash)
					{
						Lua.Return.Bool(
							luaState,
							handleKeys);
					}
					else if(keyHash == cursorHash)
					{
						Lua.Return.String(
							luaState,
							cursor);
					}
					else if(keyHash == onScreenHash)
					{
						Lua.RectHelper.Push(
							luaState,
							dest);
					}
					else
					{
						return false;
					}
					return true;
				}

				/// <summary>
				/// Each write takes the value at the stack top. A new onScreen or handleMouse only
				/// counts once MouseMove or RightDown recomputes mouseIsOverDest.
				/// </summary>
				public override bool OnNewIndex(string key)
				{
					// *************************************
					// Strings
					int keyHash = key.GetHashCode();
					if(keyHash == handleMouseHash)
					{
						handleMouse = Lua.Param.GetBool(
							luaState,
							-1);
					}
					else if(keyHash == handleKeysHash)
					{
						handleKeys = Lua.Param.GetBool(
							luaState,
							-1);
					}
					else if(keyHash == cursorHash)
					{
						cursor = Lua.Param.GetString(
							luaState,
							-1);
					}
					else if(keyHash == onScreenHash)
					{
						dest = Lua.RectHelper.Pull(
							luaState,
							-1);
					}
					else
					{
						return false;
					}
					return true;
				}
			#endregion

				#region Private Methods
				/// <summary>
				/// In UI mode the test rectangle moves 128 left and 16 up and keeps its size: dest
				/// (200,100)-(400,300) becomes left 72, top 84, 200 by 200. The mouse point is
				/// mapped into hub space with the inverse transform. If handleMouse is false or the
				/// hub is disabled, the result is false and no hit test runs.
				/// </summary>
				private void UpdateMouseIsOver()
				{
					NancyRect useDest;
					if(isUI)
					{
						useDest = NancyRect.LTWH(
							dest.left - 128,
							dest.top - 16,
							dest.right - dest.left,
							dest.bottom - dest.top);
					}
					else
					{
						useDest = dest;
					}


					mouseIsOverDest =
						handleMouse &&
						hub.Enabled() &&
						Event.CManager.MousePt().Transform(hub.InvTransform()).IsIn( useDest );
				}
				#endregion

				#region Event functions

				/// <summary>
				/// Refreshes the cached hit, then consumes the move with an empty hub name when the
				/// pointer is inside.
				/// </summary>
				public bool MouseMove(ref string hubName)
				{
					UpdateMouseIsOver();
					if(mouseIsOverDest)
					{
						hubName = String.Empty;
						return true;
					}
					return false;
				}

				/// <summary>
				/// Uses the hit cached by the last refresh, and gives this hub's own name rather
				/// than an empty one.
				/// </summary>
				public bool MouseBlock(ref string hubName)
				{
					if(mouseIsOverDest)
					{
						hubName = hub.Name();
						return true;
					}
					return false;
				}

				/// <summary>
				/// Left presses, left releases and right releases rely on the hit cached by the
				/// last MouseMove or RightDown.
				/// </summary>
				public bool LeftDown(ref string hubName)
				{
					// But automatically eat the receiver
					if(mouseIsOverDest)
					{
						hubName = String.Empty;
						return true;
					}
					return false;
				}

				public bool LeftUp(ref string hubName)
				{
					// But automatically eat the receiver
					if(mouseIsOverDest)
					{
						hubName = String.Empty;
						return true;
					}
					return false;
				}

				public bool RightDown(ref string hubName)
				{
					// Recalculate manually because many AR's don't take right clicks properly
					UpdateMouseIsOver();
					if(mouseIsOverDest)
					{
						hubName = String.Empty;
						return true;
					}
					return false;
				}

				public bool RightUp(ref string hubName)
				{
					// But automatically eat the receiver
					if(mouseIsOverDest)
					{
						hubName = String.Empty;
						return true;
					}
					return false;
				}

				/// <summary>
				/// The cursor parameter shadows the field, so this.cursor is the sink's configured
				/// cursor, copied out to the caller.
				/// </summary>
				public bool ChangeCursor(
					ref string hubName,
					ref string cursor)
				{
					// But automatically eat the receiver
					if(mouseIsOverDest)
					{
						hubName = String.Empty;
						cursor = this.cursor;
						return true;
					}
					return false;
				}

				/// <summary>
				/// Wheel input is swallowed while the pointer is inside; delta is not used.
				/// </summary>
				public bool MouseScroll(int delta)
				{
					// Automatically eat the event
					if(mouseIsOverDest)
					{
						return true;
					}
					return false;
				}

				/// <summary>
				/// Key handlers ignore the pointer position and handleMouse: an enabled hub with
				/// handleKeys set consumes every key event.
				/// </summary>
				public bool KeyMove(string hubName)
				{
					if(hub.Enabled() && handleKeys)
					{
						hubName = String.Empty;
						return true;
					}
					return false;
				}

				public bool KeyDown(int key)
				{
					if(hub.Enabled() && handleKeys)
					{
						return true;
					}
					return false;
				}

				public bool Char(int key)
				{
					if(hub.Enabled() && handleKeys)
					{
						return true;
					}
					return false;
				}
				#endregion
				
			}
		}
	}
}
