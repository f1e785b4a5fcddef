/*
 * Shows a background movie as a summary scene and, when the scene is a node, lets the player turn
 * between the movie's frames. LoadFromLua derives swipe thresholds from the screen size and reads
 * the AR table. It then loads the movie and, for nodes, creates left, right and U-turn hotspots
 * from the static rects that ForController_LoadHotspots fills. Each tick, Run restores a
 * navigation bar that RunOnce hid and turns mouse drags into swipes. Swipes and hotspots change
 * only desiredFrame; curFrame and the shown cel change through SetFrame, and Render draws the
 * movie tinted by modColor and the hub's alpha.
 */
using System;
using KeraLua;

namespace LORMETRO
{
	public partial class Lever
	{
		public partial class CAR
		{
			public partial class Summary : CAR.Base
			{
				/// <summary>
				/// Delay used by Run's hotspot timing: spinDelay normally, and fastSpinDelay while
				/// the right button is held on a rotate hotspot.
				/// </summary>
				private double curDelay;
				private static double spinDelay = 0.5;
				private static double fastSpinDelay = 0.2;

				/// <summary>
				/// Hashes compared against GetHashCode of incoming Lua keys and message names.
				/// </summary>
				private int envHash = "env".GetHashCode();
				private int bgHash = "bg".GetHashCode();
				private int isNodeHash = "isNode".GetHashCode();
				private int nodeFramesHash = "nodeFrames".GetHashCode();
				private int wrapHash = "wrap".GetHashCode();
				private int frameHash = "frame".GetHashCode();
				private int onScreenHash = "onScreen".GetHashCode();
				private int modColorHash = "modColor".GetHashCode();
				private int enableUturnHash = "enableUturn".GetHashCode();
				private int DiagnosticsHash = "Diagnostics".GetHashCode();
				private int GetStateHash = "GetState".GetHashCode();
				private int UIModeHash = "UIMode".GetHashCode();

				public bool IsNode()
				{
					return isNode;
				}
				public int Frame()
				{
					return curFrame;
				}
				/// <summary>
				/// The target set by turns and U-turns. It can differ from Frame() until SetFrame
				/// is called.
				/// </summary>
				public int DesiredFrame()
				{
					return desiredFrame;
				}
				public string Env()
				{
					return env;
				}

				public Summary(LuaState luaState,
				               string localName,
				               CScene.CInstance parent,
				               Event.CHub parentHub)
					: base("ND.Summary", luaState, localName, parent, parentHub)
				{
					// Defaults used until LoadFromLua: no movie, frame 0 of 0, not a node,
					// wrapping on and an opaque white tint. The hotspots stay null unless the AR
					// is a node.
					curDelay = spinDelay;
					bg = null;

					curFrame = 0;
					desiredFrame = 0;
					totalFrames = 0;

					curTime = 0.0;
					overHotspotStart = 0.0;

					isNode = false;
					wrapNode = true;

					modColor = NancyColor.WhiteOpaque;

					rotateLeft = null;
					rotateRight = null;
					uturn = null;

					// The mouse depth and mouse defaults are registered before the callbacks.
					// OnKeyDown never consumes a key.
					hub.SetMouseZ(-10.0);
					hub.RegisterMouseDefaults();
					hub.SetKeyDown(OnKeyDown);

					hub.SetRun(Run);
					hub.SetRender(Render);
					hub.SetReceive(Receive);
				}

				/// <summary>
				/// Destroys any hotspots, then deregisters and releases the movie, all before the
				/// base destructor runs. Each field is set to null, so a second call skips it.
				/// </summary>
				public override void ManualDestructor()
				{
					if (rotateLeft != null)
					{
						rotateLeft.ManualDestructor();
					}
					rotateLeft = null;

					if (rotateRight != null)
					{
						rotateRight.ManualDestructor();
					}
					rotateRight = null;

					if (uturn != null)
					{
						uturn.ManualDestructor();
					}
					uturn = null;

					if (bg != null)
					{
						hub.TrySend("Diagnostics",
						            "DeregisterMovie");
						Globals.ACTIVEMOVIES.Release(bg);
						bg = null;
					}

					base.ManualDestructor();
				}

				/// <summary>
				/// A leaf has no children other than, for a node, its three hotspots.
				/// </summary>
				private bool IsLeaf()
				{
					if (isNode)
					{
						// 1 child for $hot, $hotTop and $hotMid
						return hub.ChildCount() == 3;
					}
					else
					{
						return hub.ChildCount() == 0;
					}
				}

				/// <summary>
				/// Computes the three shared hotspot rects from the screen: two side strips 47 wide
				/// above an 80-high bottom band, with that band as the U-turn area. On 1024x768
				/// this gives left 0,0–47,688, right 977,0–1024,688 and U-turn 0,688–1024,768. It
				/// must run before any node's LoadFromLua, which gives these rects to its hotspots.
				/// </summary>
				public static void ForController_LoadHotspots()
				{
					int w = 47;     // width of hotspot (+8 control visible)
					int h = 80;     // height of hotspot (+32 inv visible)
					int screenWidth = NancyRect.Width(ExternalInterface.GetScreenRect());
					int screenHeight = NancyRect.Height(ExternalInterface.GetScreenRect());

					leftHotspot = NancyRect.LTRB(0, 0, w, screenHeight - h);
					rightHotspot = NancyRect.LTRB(screenWidth - w, 0,
					                              screenWidth, screenHeight - h);
					uturnHotspot = NancyRect.LTRB(0, screenHeight - h,
					                              screenWidth, screenHeight);
				}

				public override void LoadFromLua()
				{
					// Swipe thresholds come from the screen diagonal. A 1024x768 screen rect gives
					// a diagonal of 1280, and 5% of it squared gives sqrMinSwipeLength = 64² =
					// 4096. The bottom band scales with inventoryHeight, so it is 120 px on a
					// screen 768 high.
					screenDiagonal = (float)Math.Sqrt(ExternalInterface.GetScreenRect().right * ExternalInterface.GetScreenRect().right
													  + ExternalInterface.GetScreenRect().bottom * ExternalInterface.GetScreenRect().bottom);
					sqrMinSwipeLength = screenDiagonal * minSwipeLength * (screenDiagonal * minSwipeLength);
					// The height of the bottom, where the inventory black box is
					noSwipeAreaHeight = ExternalInterface.GetScreenRect().bottom * (inventoryHeight / 768);

					// If not 4x3 then ignore previous
					if (!Globals.APP.fourByThree)
					{
						// On screens that are not 4:3, a swipe may start at any height.
						noSwipeAreaHeight = 0;
					}

					// frame and onScreen are computed from the movie, so they are added to
					// cantLoadFields before BaseLoad.
					cantLoadFields.Add("frame");
					cantLoadFields.Add("onScreen");

					BaseLoad();

					// env is required. bg, wrap, isNode, nodeFrames, enableUturn, modColor and
					// UIMode keep their defaults when absent.
					if (!Lua.Table.GetString(luaState, "env", ref env, -1))
					{
						KeraLua.Lua.LuaLError(luaState, "No environment specified");
					}

					Lua.Table.GetString(luaState, "bg", ref bgFilename, -1);
					Lua.Table.GetBool(luaState, "wrap", ref wrapNode, -1);
					Lua.Table.GetBool(luaState, "isNode", ref isNode, -1);
					// nodeFrames must be read before the SetFrame call below, which accepts only
					// frames below totalFrames.
					Lua.Table.GetInt(luaState, "nodeFrames", ref totalFrames, -1);

					bool enableUturn = true;
					Lua.Table.GetBool(luaState, "enableUturn", ref enableUturn, -1);

					// HasField with true leaves the value pushed, so the value is pulled from -1
					// and popped to bring the table back to -1.
					if (Lua.Table.HasField(luaState, "modColor", true, -1))
					{
						modColor = Lua.ColorHelper.Pull(luaState, -1);
						KeraLua.Lua.LuaPop(luaState, 1);
					}

					isUI = false;
					Lua.Table.GetBool(luaState, "UIMode", ref isUI, -1);

					// An empty bg loads no movie and leaves bg null, and Render, onScreen and
					// SetFrame then skip the movie. Otherwise the movie is loaded and SetFrame
					// shows curFrame, normally 0.
					if (bgFilename != string.Empty)
					{
						bg = Globals.ACTIVEMOVIES.Load(bgFilename,
						                               ExternalInterface.GetScreenRect(),
						                               new NancyRect(0, 0, 0, 0),
						                               false,
						                               Movie.FIRST_FRAME,
						                               Movie.LAST_FRAME);
						bg.SetRects(new NancyRect(0, 0, 0, 0), bg.GetSrc());
						SetFrame(curFrame);
					}
					// A node gets three hotspots. The side ones turn the view and switch to the
					// fast spin delay while the right button is held, returning to the slow delay
					// on release or on loss of focus. The U-turn hotspot acts on left-button
					// release and can be disabled through enableUturn.
					if (isNode)
					{
						rotateLeft = hub.CreateHotspot("rotateLeft", 0.0);
						rotateLeft.SetDest(leftHotspot);
						rotateLeft.SetWatchRight(true);

						rotateLeft.SetOverFocusedCursor(CCursor.ForSummaryAR.LeftNodeCursor());
						rotateLeft.SetOverNotFocusedNotDragCursor(CCursor.ForSummaryAR.LeftNodeCursor());

						rotateLeft.rightDown = SpinFast;
						rotateLeft.rightUp = SpinSlow;
						rotateLeft.loseMouseFocus = SpinSlow;

						rotateRight = hub.CreateHotspot("rotateRight", 0.0);
						rotateRight.SetDest(rightHotspot);
						rotateRight.SetWatchRight(true);

						rotateRight.SetOverFocusedCursor(CCursor.ForSummaryAR.RightNodeCursor());
						rotateRight.SetOverNotFocusedNotDragCursor(CCursor.ForSummaryAR.RightNodeCursor());

						rotateRight.rightDown = SpinFast;
						rotateRight.rightUp = SpinSlow;
						rotateRight.loseMouseFocus = SpinSlow;

						uturn = hub.CreateHotspot("uturn", 0.0);
						uturn.SetDest(uturnHotspot);

						uturn.SetOverFocusedCursor(CCursor.ForSummaryAR.UturnNodeCursor());
						uturn.SetOverNotFocusedNotDragCursor(CCursor.ForSummaryAR.UturnNodeCursor());

						uturn.SetEnabled(enableUturn);

						uturn.leftUp = Uturn;
					}
				}

				/// <summary>
				/// Handles Lua writes. onScreen moves the movie to a rect taken from stack index 3,
				/// the value argument of the assignment, and modColor is stored. Writing frame,
				/// wrap, env, bg or enableUturn raises a Lua error, and other keys return false.
				/// </summary>
				public override bool OnNewIndex(string key)
				{
					int hash = key.GetHashCode();
					if (hash == onScreenHash)
					{
						NancyRect onScreen = Lua.RectHelper.Pull(luaState, 3);
						// Without a movie, the rect is still read but then discarded.
						if (bg != null)
						{
							bg.SetRects(new NancyRect(0, 0, 0, 0), onScreen);
						}
					}
					else if (hash == modColorHash)
					{
						modColor = Lua.ColorHelper.Pull(luaState, -1);
					}
					else if (hash == onScreenHash)
					{
						KeraLua.Lua.LuaLError(luaState,
						                      "Cannot set the onScreen field of a summary AR");
					}
					else if (hash == frameHash)
					{
						KeraLua.Lua.LuaLError(luaState,
						                      "Cannot set the frame field of a summary AR");
					}
					else if (hash == wrapHash)
					{
						KeraLua.Lua.LuaLError(luaState,
						                      "Cannot set the wrap field of a summary AR");
					}
					else if (hash == envHash)
					{
						KeraLua.Lua.LuaLError(luaState,
						                      "Cannot set the env field of a summary AR");
					}
					else if (hash == bgHash)
					{
						KeraLua.Lua.LuaLError(luaState,
						                      "Cannot set the bg field of a summary AR");
					}
					else if (hash == enableUturnHash)
					{
						KeraLua.Lua.LuaLError(luaState,
						                      "Cannot set the enableUturn field of a summary AR");
					}
					else
					{
						return false;
					}
					return true;
				}

				/// <summary>
				/// Handles Lua reads of frame, modColor and onScreen. An AR without a movie reports
				/// an empty onScreen rect.
				/// </summary>
				public override bool OnIndex(string key)
				{
					int hash = key.GetHashCode();
					if (hash == frameHash)
					{
						Lua.Return.Int(luaState, curFrame);
					}
					else if (hash == modColorHash)
					{
						Lua.ColorHelper.Push(luaState, modColor);
					}
					else if (hash == onScreenHash)
					{
						NancyRect onScreen = new NancyRect();
						if (bg != null)
						{
							onScreen = bg.GetDest();
						}
						Lua.RectHelper.Push(luaState, onScreen);
					}
					else
					{
						return false;
					}
					return true;
				}

				/// <summary>
				/// When a node starts, it hides the navigation bar if the bar is shown and records
				/// this in didTurnOffNav, so that Run can restore the bar on its second enabled
				/// tick. firstFrameInNode is static, so every Summary sees it.
				/// </summary>
				public override void RunOnce()
				{
					if (isNode)
					{
						isFirstRenderFrame = true;
						firstFrameInNode = true;

						// Turn off the navbar for a few frames.
						ExternalInterface.WriteDebug("showNav: " + Globals.APP.showNav);
						if (Globals.APP.showNav)
						{
							ExternalInterface.WriteDebug("showNav: " + Globals.APP.showNav);
							Globals.APP.showNav = false;
							didTurnOffNav = true;
						}
					}
					// Each movie may belong to only one AR, so a reference count other than 1 is
					// fatal. The movie is then registered with Diagnostics, matching the
					// deregistration in ManualDestructor.
					if (bg != null && Globals.ACTIVEMOVIES.RefCount(bg) != 1)
					{
						ErrHand.Fatal("AR::Summary::RunOnce",
						              "Movie " + bgFilename + "is referred to by " + Globals.ACTIVEMOVIES.RefCount(bg) + "AR's, but movies can only be referred to by one AR");
					}

					if (bg != null)
					{
						hub.TrySend("Diagnostics", "RegisterMovie");
					}
				}

				// CAR internals
				private void Run()
				{
					// Non-nodes and disabled nodes stop after the base update, so the hotspots,
					// which exist only for nodes, are used only here.
					BaseRun();

					if (!isNode || !hub.Enabled())
					{
						return;
					}

					// Has the slight delay (turn off navbar for a few frames).
					if (didTurnOffNav && isFirstRenderFrame)
					{
						// The first tick after RunOnce only clears isFirstRenderFrame. The next
						// tick restores showNav and clears didTurnOffNav, so the bar stays hidden
						// for one full tick.
						ExternalInterface.WriteDebug("didTurnOffNav && isFirstRenderFrame");
						isFirstRenderFrame = false;
					}
					else if (didTurnOffNav && !isFirstRenderFrame)
					{
						ExternalInterface.WriteDebug("didTurnOffNav && !isFirstRenderFrame");
						didTurnOffNav = false;
						Globals.APP.showNav = true;
					}

					// Spin hotspots.
					curTime = parent.Time();
					// Once curDelay has passed since the last turn or check, the timing restarts
					// from now. Each rotation also restarts it.
					if (overHotspotStart + curDelay <= curTime)
					{
						overHotspotStart = curTime;
						if (rotateRight.IsOver())
						{
						}
						else if (rotateLeft.IsOver())
						{
						}
					}

					// Swipes
					NancyVector pt = Event.CManager.MousePt();

					// The reference resolution is 1024x768 on 4:3 screens and 1280x800 otherwise.
					NancyRect currentScreenResolution = NancyRect.LTWH(0, 0, Globals.APP.fourByThree ? 1024 : 1280, Globals.APP.fourByThree ? 768 : 800);
					// In UI mode on a screen that is not 4:3, the mouse point is scaled down and
					// shifted 12 px right; for example, (640, 400) becomes about (587, 359.4).
					if (!Globals.APP.fourByThree && isUI)
					{
						float scaleToNewRes = 1.113043f;  //1280/1150
						pt.x /= scaleToNewRes;
						pt.y /= scaleToNewRes;

						float offset = 12.0f;
						float yOffset = 0.0f;
						pt.x += offset;
						pt.y += yOffset;

					}

					// Drags count only above the bottom no-swipe band; with the default 120 px
					// band on a 1024x768 4:3 screen, that means above y 648.
					if (pt.y < currentScreenResolution.bottom - noSwipeAreaHeight)
					{
						if (Event.CManager.IsLeftDown())
						{
							// The press position is recorded only on the first tick the button is
							// down, so it remains the drag's start point.
							if (!mouseDown)
							{
								mouseDownPos = new NancyVector(pt.x, pt.y);
							}

							mouseDown = true;
							if (firstSwipe)
							{
								firstSwipe = true;
							}
						}

						// Releasing the button ends the drag and clears firstSwipe.
						if (Event.CManager.IsLeftDown() == false && mouseDown == true)
						{
							mouseDownPos = new NancyVector(0.0f, 0.0f);
							mouseDown = false;
							firstSwipe = false;
						}

						if (mouseDown == true)
						{
							// The delta runs from the current point back to the start, so it
							// points opposite to the drag. Its angle in degrees is normalized
							// before GetSwipeDirection classifies it.
							NancyVector deltaDragVector = mouseDownPos - pt;

							if (firstSwipe)
							{
								// With the 4096 threshold from a 1024x768 screen, this branch
								// needs a squared length over 204.8 (about 14 px), while the
								// branch below needs over 4096 (64 px). In both, a Left result
								// calls TryRotateFrameRight and a Right result calls
								// TryRotateFrameLeft. The start point then moves to the current
								// point, so a long drag turns again after another full threshold.
								if (NancyVector.LengthSq(deltaDragVector) > sqrMinSwipeLength * minSwipeLength)
								{
									float angle = NormalizeAngle((float)Math.Atan2(deltaDragVector.y, deltaDragVector.x) * NancyMath.Rad2Deg());

									SwipeDirection swipeDirection = GetSwipeDirection(angle);
									if (swipeDirection == SwipeDirection.Left)
									{
										TryRotateFrameRight();
										mouseDownPos = new NancyVector(pt.x, pt.y);
									}
									else if (swipeDirection == SwipeDirection.Right)
									{
										TryRotateFrameLeft();
										mouseDownPos = new NancyVector(pt.x, pt.y);
									}

									// firstSwipe is cleared once the threshold is passed, whether
									// or not a direction matched.
									firstSwipe = false;
								}
							}
							else
							{
								if (NancyVector.LengthSq(deltaDragVector) > sqrMinSwipeLength)
								{
									float angle = NormalizeAngle((float)Math.Atan2(deltaDragVector.y, deltaDragVector.x) * NancyMath.Rad2Deg());

									SwipeDirection swipeDirection = GetSwipeDirection(angle);
									if (swipeDirection == SwipeDirection.Left)
									{
										TryRotateFrameRight();
										mouseDownPos = new NancyVector(pt.x, pt.y);
									}
									else if (swipeDirection == SwipeDirection.Right)
									{
										TryRotateFrameLeft();
										mouseDownPos = new NancyVector(pt.x, pt.y);
									}
								}
							}
						}
					}
				}

				/// <summary>
				/// Draws only while the hub is visible and a movie is loaded. The tint combines the
				/// hub's alpha with modColor, and isUI is passed through to the movie.
				/// </summary>
				private void Render()
				{
					// If not visible, don't render
					if (!hub.Visible())
					{
						return;
					}
					if (bg != null)
					{
						bg.Render(NancyColor.Combine(hub.Alpha(), modColor), hub.Transform(), isUI);
					}
				}

				/// <summary>
				/// The Diagnostics GetState query pushes the movie ID, visibility as 1 or 0,
				/// curFrame and the last frame index (35 for a 36-frame movie). It asserts that a
				/// movie is loaded. Other messages go to the base handler.
				/// </summary>
				private void Receive(string sender, String action, LuaState msgState)
				{
					int senderHash = sender.GetHashCode();
					int actionHash = action.GetHashCode();
					if (senderHash == DiagnosticsHash &&
					    actionHash == GetStateHash)
					{
						ErrHand.ASSERT(bg != null);
						KeraLua.Lua.LuaPushString(msgState, bg.GetID());
						KeraLua.Lua.LuaPushBoolean(msgState, (hub.Visible()) ? (1) : (0));
						KeraLua.Lua.LuaPushInteger(msgState, curFrame);
						KeraLua.Lua.LuaPushInteger(msgState, bg.GetNumFrames() - 1);
					}
					else
					{
						BaseReceive(sender, action, msgState);
					}
				}

				/// <summary>
				/// Returning false leaves every key unhandled.
				/// </summary>
				private bool OnKeyDown(int nChar)
				{
					return false;
				}

				/// <summary>
				/// Targets the next frame counted from curFrame, not from desiredFrame, so several
				/// turns before a SetFrame call still move only one step. Without wrapping it stops
				/// at totalFrames - 1, and overHotspotStart is reset to now in either case.
				/// </summary>
				private void TryRotateFrameLeft()
				{
					overHotspotStart = curTime;
					if (wrapNode || (!wrapNode && curFrame < totalFrames - 1))
					{
						int totFrames = Math.Max(totalFrames, 1);
						// Wraps forward, for example with 8 frames 7 → 0. A node without nodeFrames
						// counts as one frame and stays on it.
						desiredFrame = (curFrame + 1) % totFrames;
					}
				}
				/// <summary>
				/// Targets the previous frame. Adding totFrames keeps the modulo non-negative; for
				/// example, with 8 frames, frame 0 gives (0 - 1 + 8) % 8 = 7. Without wrapping, the
				/// frame stays at 0.
				/// </summary>
				private void TryRotateFrameRight()
				{
					overHotspotStart = curTime;
					if (wrapNode || (!wrapNode && curFrame > 0))
					{
						int totFrames = Math.Max(totalFrames, 1);
						desiredFrame = (curFrame - 1 + totFrames) % totFrames;
					}
				}
				/// <summary>
				/// Moves half the frames on from desiredFrame: with 8 frames 3 → 7, and with 5
				/// frames 1 → 3, since 5 / 2 is 2. It does not check wrapNode.
				/// </summary>
				private void Uturn()
				{
					int totFrames = Math.Max(totalFrames, 1);
					desiredFrame = (desiredFrame + totFrames / 2) % totFrames;
				}

				private void SpinFast()
				{
					curDelay = fastSpinDelay;
				}
				private void SpinSlow()
				{
					curDelay = spinDelay;
				}

				/// <summary>
				/// Shows frame newFrame and makes it both the current and the desired frame. Calls
				/// without a movie are ignored, as are frames outside 0 to totalFrames - 1 (every
				/// frame when nodeFrames is 0). bg.filename must have at least 10 characters, or
				/// Substring throws.
				/// </summary>
				public void SetFrame(int newFrame)
				{
					if (bg == null)
					{
						return;
					}
					if (newFrame >= 0 && newFrame <= totalFrames - 1)
					{
						desiredFrame = curFrame = newFrame;

						// Now using named node 0 cels.
						string frameString = string.Empty;
						// Frame numbers are padded to two digits, so 3 becomes "03" and 12 stays
						// "12".
						if (curFrame <= 9)
						{
							frameString = "0" + newFrame.ToString();
						}
						else
						{
							frameString = newFrame.ToString();
						}

						// Get the first 10 characters in "b02_30_SUMg.mve"
						string moveName = bg.filename.Substring(0, 10);

						// Display cel name "b02_30_SUM00_BG"
						bg.GotoAndShowNode(newFrame, moveName + frameString + "_BG");
					}
				}

				/// <summary>
				/// Brings an angle into 0–360 by whole turns; for example, -90 becomes 270. Atan2
				/// in degrees lies within ±180, so at most one pass of a loop runs.
				/// </summary>
				private float NormalizeAngle(float angle)
				{
					while (angle > 360.0f)
					{
						angle -= 360;
					}
					while (angle < 0.0f)
					{
						angle += 360;
					}
					return angle;
				}

				/// <summary>
				/// Drag state for Run: whether the left button is held inside the swipe area, and
				/// where the current swipe began.
				/// </summary>
				private bool mouseDown = false;
				private NancyVector mouseDownPos = new NancyVector(0, 0);
				private float minSwipeLength = 0.05f;     // fraction of screen diagonal
				private float swipeVariance = 15.0f;
				private float inventoryHeight = 120.0f;         // This is if the screen is 1024x768 (default)

				private string env;
				/// <summary>
				/// Stays empty when the table has no bg, and then no movie is loaded.
				/// </summary>
				private string bgFilename = string.Empty;
				private LORMETRO.Movie bg;

				private bool wrapNode;
				private bool isNode;
				private bool isUI;
				private NancyColor modColor;

				/// <summary>
				/// curFrame is the frame shown and changes only in SetFrame. desiredFrame is the
				/// target of turns, and totalFrames comes from nodeFrames.
				/// </summary>
				private int curFrame;
				private int desiredFrame;
				private int totalFrames;

				private double curTime;
				private double overHotspotStart;

				// Hotspots
				private static NancyRect leftHotspot;
				private static NancyRect rightHotspot;
				private static NancyRect uturnHotspot;
				/// <summary>
				/// Created only for nodes in LoadFromLua and null otherwise; Run reaches them only
				/// for nodes.
				/// </summary>
				private HotspotHub rotateLeft;
				private HotspotHub rotateRight;
				private HotspotHub uturn;

				// Booleans to keep track if we turned off the navbar
				bool didTurnOffNav = false;
				/// <summary>
				/// Set in RunOnce for nodes and cleared by Run one tick later.
				/// </summary>
				bool isFirstRenderFrame = false;

				/// <summary>
				/// Selects the lower first-swipe threshold in Run; it is cleared once a threshold
				/// is passed or the button is released.
				/// </summary>
				bool firstSwipe = true;
				private float sqrMinSwipeLength;
				private float screenDiagonal;
				private float noSwipeAreaHeight;
				/// <summary>
				/// Set true by RunOnce whenever a node starts. Because it is static, every Summary
				/// shares it.
				/// </summary>
				public static bool firstFrameInNode = false;
			}
		}
	}
}
