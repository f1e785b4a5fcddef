/*
 * Builds small puzzle scenes in Lua and checks their log lines and screen dumps in order. Scene
 * wraps S0 and gives the rectangle prefab and the named overlays a renderer. InOrder checks that
 * expected lines appear in sequence. Stacking assembles the stacking puzzle's prefab text and its
 * piece prefabs, then starts from S0. Several tests split output at the dump separator, where each
 * part holds the log lines before a dump and the dump itself.
 */
using System.Collections.Generic;
using Xunit;

namespace Game.Tests
{
	/// <summary>
	/// Puzzles and scripted mini-games: slider, radio button, button, check box, transformer, sink,
	/// override, physics, particles and the stacking puzzle, each run from the start with a scene S0
	/// of the test's own. Mouse commands are screen pixels from the bottom-left: game y = 768 - Y.
	/// </summary>
	public class PuzzleTests
	{
		/// <summary>S0 with the named overlays drawn by a blank prefab that has a renderer (so colour and alpha print).</summary>
		static GameRun Scene(string s0, params string[] ovls)
		{
			// The second dictionary supplies extra files to the run. Here it gives the rectangle
			// prefab a MeshRenderer, so shapes drawn by AR:Override print their colour and alpha.
			GameRun run = new GameRun(new Dictionary<string, string> { { "S0", "AR:Summary{ env = \"START\" }\n" + s0 } },
				new Dictionary<string, string> { { "Lua/Rectangle.prefab", "MeshRenderer\n" } });
			foreach (string o in ovls)
				run.AddPiece(o, "MeshRenderer\n");
			return run;
		}

		/// <summary>
		/// Each search starts at the previous match's position, so the lines must appear in the
		/// order given. A missing line makes IndexOf return -1 and fails the assert.
		/// </summary>
		static void InOrder(string output, params string[] lines)
		{
			int at = 0;
			foreach (string l in lines)
			{
				at = output.IndexOf(l, at);
				Assert.True(at >= 0, "missing, or out of order: " + l);
			}
		}

		[Fact]
		public void SliderKnobFollowsTheDragAndItsHotspotStaysReadable()
		{
			// The press is 10 px into the knob at game x 110. Dragging to x 200 puts the knob's
			// left at 190, 90 into the 180 px of travel (200 area minus 20 knob), giving percent
			// 0.5. x 400 clamps to 180 and 1.
			using (GameRun run = Scene(@"
local hs = AR:Hotspot{ onScreen = Rect:LTWH(100, 100, 200, 20) }
local knob = AR:Overlay{ ovl = 'KNOB', source = Rect:LTWH(0, 0, 20, 20), onScreen = Rect:LTWH(100, 100, 20, 20) }
slider = AR:Slider{ hs = hs, knobOvl = knob, knobArea = Rect:LTWH(100, 100, 200, 20),
  OnKnobMoved = function(self) Log:Write('knob ' .. self.knobPos.x .. ' ' .. self.percent.x) end }
Log:Write('hs at ' .. slider.hs.onScreen.left)", "KNOB"))
			{
				string output = run.Start("frames 3", "mouse 110 658", "press left", "mouse 200 658", "frames 2", "mouse 400 658",
					"frames 2", "release left", "mouse 150 658", "frames 2", "quit");
				InOrder(output, "hs at 100", "knob 90 0.5", "knob 180 1");
				// After release, moving to x 150 would place the knob at 40 if it still followed,
				// so that line must never appear.
				Assert.DoesNotContain("knob 40", output);
			}
		}

		[Fact]
		public void RadioGroupSelectsOneButtonPressesAndCheckBoxToggles()
		{
			// Screen y 658 is game y 110, inside every row below. Clicking A twice must select it
			// only once. Selecting B logs A's deselect before B's select.
			using (GameRun run = Scene(@"
local function radio(name, l)
  return AR:RadioButton{ hs = AR:Hotspot{ onScreen = Rect:LTWH(l, 100, 40, 20) }, groupName = 'COLOURS',
    OnSelect = function(self) Log:Write('radio ' .. name .. ' selected ' .. tostring(self.isSelected)) end,
    OnDeselect = function(self) Log:Write('radio ' .. name .. ' deselected') end }
end
radio('A', 100)
radio('B', 200)
AR:Button{ hs = AR:Hotspot{ onScreen = Rect:LTWH(300, 100, 40, 20) },
  OnDown = function() Log:Write('button down') end, OnClicked = function() Log:Write('button clicked') end }
AR:CheckBox{ hs = AR:Hotspot{ onScreen = Rect:LTWH(400, 100, 40, 20) },
  OnCheck = function(self) Log:Write('box checked ' .. tostring(self.isChecked)) end,
  OnUncheck = function(self) Log:Write('box unchecked ' .. tostring(self.isChecked)) end }"))
			{
				string output = run.Start("frames 3", "mouse 120 658", "click left", "click left", "mouse 220 658", "click left",
					"mouse 320 658", "click left", "mouse 420 658", "click left", "click left", "quit");
				InOrder(output, "radio A selected true", "radio A deselected", "radio B selected true", "button down",
					"button clicked", "box checked true", "box unchecked false");
				// The colon pins the full log line, so a second select of A would add a match.
				Assert.Single(System.Text.RegularExpressions.Regex.Matches(output, "radio A selected true: "));
			}
		}

		[Fact]
		public void TransformerMovesScalesFadesRotatesAndClipsItsGroupWhileAnotherHubHasTheMouse()
		{
			// Only INSIDE lies in the clip rect. The hotspot at game (600, 600) holds the mouse
			// (screen 650, 118), and the group must still animate.
			using (GameRun run = Scene(@"
local inside = AR:Overlay{ ovl = 'INSIDE', source = Rect:LTWH(0, 0, 40, 20), onScreen = Rect:LTWH(110, 110, 40, 20) }
local outside = AR:Overlay{ ovl = 'OUTSIDE', source = Rect:LTWH(0, 0, 40, 20), onScreen = Rect:LTWH(450, 110, 40, 20) }
group = AR:Transformer{ clip = Rect:LTWH(100, 100, 300, 300),
  OnBlendDone = function(self, stage) Log:Write('done ' .. stage .. ' rotation ' .. self.rotation) end }
group:Attach(inside, outside)
AR:Hotspot{ onScreen = Rect:LTWH(600, 600, 100, 100) }
AR:Timer{ duration = 0.1, OnDone = function()
  group:Blend('translation', Point:New(10, 20), 0.2); group:Blend('scale', Point:New(2, 2), 0.2); group:Blend('alpha', 0.5, 0.2) end }
AR:Timer{ duration = 1, OnDone = function() group:Blend('rotation', 90, 0.1) end }", "INSIDE", "OUTSIDE"))
			{
				// The first dump comes before the blends start, and the second comes after they
				// finish. The rotation blend begins at 1 s and ends within the last 30 frames.
				string output = run.Start("mouse 650 118", "frames 2", "screen", "frames 14", "screen", "frames 30", "quit");
				InOrder(output, "object INSIDE", "scale (1, 1, 1) alpha 1", "done translation", "object INSIDE",
					"at (96.78, 5, 199) scale (2, 2, 1) alpha 0.5", "done rotation rotation 90");
				// OUTSIDE lies outside the clip rect at x 450, so it must never be drawn.
				Assert.DoesNotContain("object OUTSIDE", output);
			}
		}

		[Fact]
		public void SinkSwallowsClicksOnTheHotspotBelowUntilItMoves()
		{
			// The sink covers the hotspot until the timer moves it away after 0.5 s. Twenty frames
			// later the second click reaches the hotspot.
			using (GameRun run = Scene(@"
AR:Hotspot{ onScreen = Rect:LTWH(100, 100, 100, 100), OnLeftDown = function() Log:Write('hotspot pressed') end }
sink = AR:Sink{ onScreen = Rect:LTWH(50, 50, 200, 200) }
AR:Timer{ duration = 0.5, OnDone = function() Log:Write('sink moved'); sink.onScreen = Rect:LTWH(500, 500, 10, 10) end }"))
			{
				string output = run.Start("mouse 150 618", "frames 3", "click left", "frames 20", "click left", "quit");
				// A missing "hotspot pressed" gives IndexOf -1, which also fails this check.
				Assert.True(output.IndexOf("hotspot pressed") > output.IndexOf("sink moved"), "the hotspot below was pressed through the sink");
			}
		}

		[Fact]
		public void OverrideRunsDrawsRectanglesInItsColourAndTakesTheMouse()
		{
			// A hotspot covering the whole screen sits below the Override. Because OnLeftDown
			// returns true, the test expects the hotspot never to see the press.
			using (GameRun run = Scene(@"
AR:Hotspot{ onScreen = Rect:LTWH(0, 0, 1024, 768), OnLeftDown = function() Log:Write('hotspot below pressed') end }
colour = Color:New(255, 255, 0, 0)
AR:Override{
  Run = function(self, time, elapsed) if not ran then ran = true; Log:Write('run ' .. time .. ' ' .. elapsed) end end,
  Render = function(self)
    self:DrawRect(Rect:LTWH(10, 20, 100, 50), colour)
    self:DrawTri(Point:New(0, 0), Point:New(10, 0), Point:New(0, 10), colour)
    self:DrawCircle(Point:New(50, 50), 10, colour)
    self:DrawLine(Point:New(0, 0), Point:New(10, 10), colour)
  end,
  OnLeftDown = function(self) Log:Write('left down'); colour = Color:New(255, 0, 0, 255); return true end,
  OnRightUp = function(self) self:Done(); return true end,
  OnDone = function(self) Log:Write('override done ' .. tostring(self.done)) end }"))
			{
				// Dumps come before the click, after it, and after the right click that calls
				// Done.
				string output = run.Start("mouse 150 618", "frames 2", "screen", "click left", "screen", "click right", "frames 1",
					"screen", "quit");
				// The first Run gets time 0.0333, one frame at 30 per second. The blue rectangle
				// is drawn after the left down, and the final dump follows OnDone.
				InOrder(output, "run 0.0333", "object Rectangle", "scale (1, 0.5, 1) color (1, 0, 0) alpha 1", "left down",
					"object Rectangle", "color (0, 0, 1) alpha 1", "override done true", "--- screen ---");
				// Once the Override is done it draws nothing, so no rectangle may follow its
				// OnDone line.
				Assert.DoesNotContain("object Rectangle", output.Substring(output.IndexOf("override done true")));
				Assert.DoesNotContain("hotspot below pressed", output);
			}
		}

		[Fact]
		public void PhysicsTakesItsSettingsAndStepsAtItsOwnRate()
		{
			// FastForward(0.25) with timeStep 0.1 must run steps 1 and 2 before the next line
			// logs. Later steps come from frames at 0.1 each.
			using (GameRun run = Scene(@"
steps = 0
world = AR:Physics{ bounds = Vector:New(0, 0, 1024, 768), gravity = Vector:New(0, 10), timeStep = 0.1, iterationCount = 5,
  OnStep = function(self, dt) steps = steps + 1; Log:Write('step ' .. steps .. ' dt ' .. dt) end }
Log:Write('iterationCount ' .. world.iterationCount .. ' timeStep ' .. world.timeStep)
world:FastForward(0.25)
Log:Write('fast forwarded')"))
			{
				string output = run.Start("frames 8", "quit");
				InOrder(output, "iterationCount 5 timeStep 0.1", "step 1 dt 0.1", "step 2 dt 0.1", "fast forwarded", "step 3 dt 0.1");
			}
		}

		[Fact]
		public void ParticleCreationRaisesAnErrorTheSceneCanCatch()
		{
			// pcall turns the error raised by AR:Particle into ok = false. The test expects
			// "ASSERT FAILED" in the first 60 characters of the message, and the scene keeps
			// running.
			using (GameRun run = Scene(@"
local ok, err = pcall(function() return AR:Particle{ ovl = 'SPARK', frequency = 10, life = 1 } end)
Log:Write('particle ' .. tostring(ok) .. ' ' .. tostring(err):sub(1, 60))
Log:Write('scene goes on')"))
			{
				string output = run.Start("frames 2", "quit");
				InOrder(output, "particle false", "ASSERT FAILED", "scene goes on");
			}
		}

		const string StackingPrefab = @"StackingPuzzle
  leftPost = @LeftPost
  rightPost = @RightPost
  objectButtons = @ObjectButtons
  board.physicsObject = Prefabs/Stacking/Board
  board.maxAvailableJR = 1
  board.maxAvailableSR = 1
  board.spawnerButton = @BoardButton
  rectBox.physicsObject = Prefabs/Stacking/RectBox
  rectBox.maxAvailableJR = 1
  rectBox.maxAvailableSR = 2
  rectBox.spawnerButton = @RectBoxButton
  squareBox.physicsObject = Prefabs/Stacking/SquareBox
  squareBox.maxAvailableJR = 2
  squareBox.maxAvailableSR = 2
  squareBox.spawnerButton = @SquareBoxButton
  circle.physicsObject = Prefabs/Stacking/Circle
  circle.maxAvailableJR = 1
  circle.maxAvailableSR = 1
  circle.spawnerButton = @CircleButton
  triangle.physicsObject = Prefabs/Stacking/Triangle
  triangle.maxAvailableJR = 1
  triangle.maxAvailableSR = 1
  triangle.spawnerButton = @TriangleButton
[LeftPost]
[RightPost]
";

		/// <summary>The stacking prefabs StackMan loads, with spawn buttons at x -2..2 (y 3) and, below the view, FallButton.</summary>
		static GameRun Stacking(string s0)
		{
			// The sound file and its audio dictionary row give StackAllStacked_SFX a file to load.
			var files = new Dictionary<string, string> { { "Sounds/Stacked.wav", "RIFF" },
				{ "CSV/AudioDictionary.csv", "StackAllStacked_SFX,Sounds/Stacked\n" } };
			string prefab = StackingPrefab;
			string[] kinds = { "Board", "RectBox", "SquareBox", "Circle", "Triangle" };
			// Button i sits at x i - 2, so Board is at -2 and Triangle at 2, all at y 3. Each one
			// sends Spawn plus its kind to the puzzle.
			for (int i = 0; i < kinds.Length; i++)
			{
				files["Prefabs/Stacking/" + kinds[i] + ".prefab"] = "StackablePhysicsObject\n  kind = " + kinds[i] + "\nRigidbody2D\n";
				prefab += "[" + kinds[i] + "Button]\nTransform\n  localPosition = " + (i - 2) + " 3 0\nStackingButton\n  eventReceiver = @\n  eventName = Spawn" + kinds[i] + "\n";
			}
			// FallButton spawns a triangle at y -6, and ObjectButtons gets Left, Right and Drop
			// buttons sending On…ButtonPressed.
			prefab += "[FallButton]\nTransform\n  localPosition = 3 -6 0\nStackingButton\n  eventReceiver = @\n  eventName = SpawnTriangle\n[ObjectButtons]\n";
			foreach (string b in new[] { "Left", "Right", "Drop" })
				prefab += "[ObjectButtons/" + b + "Button]\nStackingButton\n  eventReceiver = @\n  eventName = On" + b + "ButtonPressed\n";
			files["Prefabs/Stacking/StackingPuzzle.prefab"] = prefab;
			return new GameRun(new Dictionary<string, string> { { "S0", "AR:Summary{ env = \"START\" }\n" + s0 } }, files);
		}

		[Fact]
		public void StackingPuzzleSpawnsMovesDropsRemovesFallenPiecesAndIsWonOnceThePileRests()
		{
			using (GameRun run = Stacking(@"
Game:CreateStackingPuzzle(false)
AR:Override{ Run = function(self)
  if destroyed then Log:Write('after destroy ' .. tostring(Game.isStackingPuzzleComplete)); self:Done()
  elseif Game.isStackingPuzzleComplete then Log:Write('stacking complete'); Game:DestroyStackingPuzzle(); destroyed = true end
end }"))
			{
				// Board reaches its limit of 1, so its button hides. The board is moved and
				// dropped. A triangle from FallButton is dropped and must be removed, which brings
				// its button back. The remaining pieces are then spawned and dropped.
				string output = run.Start("frames 3", "clickobj BoardButton", "clickobj LeftButton", "clickobj LeftButton",
					"clickobj RightButton", "screen", "clickobj DropButton", "clickobj FallButton", "clickobj DropButton", "frames 2",
					"screen", "clickobj RectBoxButton", "clickobj DropButton", "clickobj SquareBoxButton", "clickobj DropButton",
					"clickobj SquareBoxButton", "clickobj DropButton", "clickobj CircleButton", "clickobj DropButton",
					"clickobj TriangleButton", "clickobj DropButton", "frames 15", "screen", "frames 30", "screen", "quit");
				// Four dumps give five parts, and each of the first four ends with its dump.
				string[] screens = output.Split("--------------\n");
				Assert.Equal(5, screens.Length);
				Assert.Contains("object DropButton at (-2.07, 3, -1)", screens[0]);
				Assert.Contains("object Board(Clone) at (-2.07, 3, 0)", screens[0]);
				Assert.DoesNotContain("object BoardButton", screens[0]);
				Assert.DoesNotContain("Triangle(Clone)", screens[1]);
				Assert.DoesNotContain("DropButton", screens[1]);
				Assert.Contains("object TriangleButton", screens[1]);
				Assert.Contains("object Triangle(Clone) at (2, 3, 0)", screens[2]);
				Assert.DoesNotContain("stacking complete", screens[2]);
				// The Override destroys the puzzle on the frame completion is seen. On the next
				// frame the flag reads false and no clones remain.
				InOrder(screens[3], "stacking complete", "after destroy false");
				Assert.DoesNotContain("(Clone)", screens[3].Substring(screens[3].IndexOf("after destroy")));
			}
		}

		[Fact]
		public void SeniorStackingHidesThePostsUsesItsOwnLimitsAndSpawnsOnlyWhenNothingIsHeld()
		{
			// true selects the SR limits, under which RectBox allows 2. The Circle press while a
			// RectBox is held must spawn nothing.
			using (GameRun run = Stacking("Game:CreateStackingPuzzle(true)"))
			{
				string output = run.Start("frames 2", "clickobj RectBoxButton", "clickobj CircleButton", "screen",
					"clickobj DropButton", "clickobj RectBoxButton", "screen", "quit");
				string[] screens = output.Split("--------------\n");
				Assert.DoesNotContain("Post", output);
				Assert.Contains("object RectBoxButton", screens[0]);
				Assert.DoesNotContain("Circle(Clone)", screens[0]);
				Assert.DoesNotContain("object RectBoxButton", screens[1]);
				// After the second RectBox the limit of 2 is reached, so its button hides.
				Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(screens[1], "RectBox\\(Clone\\)").Count);
			}
		}
	}
}
