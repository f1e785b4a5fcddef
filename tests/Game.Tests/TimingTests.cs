/*
 * Checks the game's timers, movies, overlays, character clips and paths. Scripted scenes run
 * through GameRun, and the small timer and path classes are also exercised directly. Each scene
 * test builds S0 from a shared head that counts ticks at 30 per second. It registers the named
 * prefabs and drives the run with "frames N", "screen" and "quit" commands. The asserts then
 * search the returned text for Log lines and for drawn objects.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using LORMETRO;
using Xunit;

namespace Game.Tests
{
	public class TimingTests
	{
		// Scene S0 starts with a summary and a tick counter; ARs made after it read the count of the current tick.
		const string Head = "AR:Summary{ env = \"START\", bg = \"S0_BG\" }\nticks = 0\n" +
			"AR:Timer{ lastFrame = 100000, fps = 30, Run = function(self) ticks = ticks + 1 end }\n";

		/// <summary>Scene S0 (and a plain S1), plus prefabs given as "Name=component" listed in CSV/Prefabs.</summary>
		static GameRun Run(string s0, string prefabs = null, Dictionary<string, string> files = null)
		{
			// S0 gets Head first so every script can read ticks. S1 is a bare scene that exists
			// only as a target for Scene:Change.
			GameRun run = new GameRun(new Dictionary<string, string> { { "S0", Head + s0 }, { "S1", "AR:Summary{ env = \"START\", bg = \"S0_BG\" }" } }, files);
			// A null prefab list becomes an empty string and so adds no pieces. RemoveEmptyEntries
			// skips repeated spaces.
			foreach (string p in (prefabs ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
			{
				// "O1=" gives an empty kv[1], so that piece's content is only the newline added
				// below.
				string[] kv = p.Split('=');
				run.AddPiece(kv[0], kv[1] + "\n");
			}
			return run;
		}

		[Fact]
		public void TimerARRunsByDurationRandomRangeAndFramesAndRestarts()
		{
			using (GameRun run = Run(@"local n, again = 0, false
AR:Timer{ duration = 0.5, Run = function(self, total, dt) n = n + 1 end,
  OnDone = function(self) Log:Write('T1 done after runs ' .. n .. ' elapsed ' .. string.format('%.3f', self.elapsed) .. ' active ' .. tostring(self.active)) end }
AR:Timer{ minDuration = 0.2, maxDuration = 0.4,
  OnDone = function(self) Log:Write('T2 done elapsed ' .. string.format('%.3f', self.elapsed) .. ' range ' .. self.minDuration .. '-' .. self.maxDuration) end }
AR:Timer{ lastFrame = 14, maxPlays = 1,
  OnDone = function(self) Log:Write('T3 done frame ' .. self.frame .. ' first ' .. self.firstFrame .. ' elapsed ' .. string.format('%.3f', self.elapsed)) end }
AR:Timer{ firstFrame = 5, lastFrame = 9, maxPlays = 2, fps = 10,
  OnDone = function(self) Log:Write('T4 done frame ' .. self.frame .. ' plays ' .. self.plays .. ' at tick ' .. ticks)
    if not again then again = true; self:Restart(); Log:Write('T4 restart ' .. self.firstFrame .. '-' .. self.lastFrame) end end }
AR:Timer{ lastFrame = 1, fps = 200 }"))
			{
				// 65 ticks is enough for T4's second finish at tick 60.
				string output = run.Start("frames 65", "quit");
				// 0.5 s at the head's 30 fps is 15 ticks, so Run is called 15 times before OnDone,
				// and the timer is already inactive inside OnDone.
				Assert.Contains("T1 done after runs 15 elapsed 0.500 active false", output);
				// InvariantCulture makes the '.' in the logged number parse the same on any
				// locale.
				double t2 = double.Parse(Regex.Match(output, @"T2 done elapsed ([0-9.]+) range 0.2-0.4").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
				// The upper bound is 0.04 above maxDuration, so a finish slightly past 0.4 still
				// passes.
				Assert.InRange(t2, 0.2, 0.44);
				// Frames 0 to 14 taking exactly 1.000 s means a timer without fps runs at 15
				// frames a second.
				Assert.Contains("T3 done frame 14 first 0 elapsed 1.000", output);
				// Frames 5 to 9 are 5 frames, and two plays are 10 frames. At fps 10 that is 1 s,
				// or 30 head ticks. The Restart in OnDone repeats the same span, hence tick 60.
				Assert.Contains("T4 done frame 9 plays 2 at tick 30", output);
				Assert.Contains("T4 restart 5-9", output);
				Assert.Contains("T4 done frame 9 plays 2 at tick 60", output);
				Assert.DoesNotContain("ASSERT", output);
			}
		}

		[Fact]
		public void MovieARAndSummaryBackgroundPlayLoopPauseFinishAndGoAway()
		{
			using (GameRun run = Run(@"AR:Movie{ movie = 'M1', onScreen = Rect:LTWH(0, 0, 100, 100),
  OnDone = function(self) Log:Write('M1 done at tick ' .. ticks .. ' frame ' .. self.frame .. ' last ' .. self.lastFrame .. ' frames ' .. self.frames) end }
AR:Movie{ movie = 'M2', onScreen = Rect:LTWH(0, 0, 100, 100), loop = true }
AR:Movie{ movie = 'M3', onScreen = Rect:LTWH(0, 0, 100, 100), pauseOnLastFrame = true,
  OnPause = function(self) Log:Write('M3 paused at tick ' .. ticks .. ' frame ' .. self.frame) end }
AR:Timer{ duration = 1.8, OnDone = function(self) Scene:Change('S1') end }
m4 = AR:Movie{ localName = 'Buoy', movie = 'M4', loop = true, source = Rect:LTWH(0, 0, 50, 40), onScreen = Rect:LTWH(100, 100, 300, 250) }
m4.onScreen = Rect:LTWH(10, 20, 300, 250)
Log:Write('M4 ' .. tostring(m4.source) .. ' ' .. tostring(m4.onScreen))
AR:Timer{ duration = 0.2, OnDone = function(self) Message:Send('/Game/VP/Main/S0/Buoy', 'Pause') Log:Write('M4 paused at ' .. m4.frame) end }
AR:Timer{ duration = 0.6, OnDone = function(self) Log:Write('M4 still at ' .. m4.frame) Message:Send('/Game/VP/Main/S0/Buoy', 'Play') end }
AR:Timer{ duration = 1.0, OnDone = function(self) Log:Write('M4 on at ' .. m4.frame) end }",
				"M1=MobileMovieTexture M2=MobileMovieTexture M3=MobileMovieTexture M4=MobileMovieTexture S0_BG=MobileMovieTexture",
				new Dictionary<string, string> { { "CSV/Movies.csv", "M1,10\nM2,10\nM3,10\nM4,10\n" } }))
			{
				// 50 frames stays before the 1.8 s (54 tick) scene change; the next 10 cross it.
				string[] screens = GameRun.Screens(run.Start("frames 50", "screen", "frames 10", "screen", "quit"));
				// The ten frames come from CSV/Movies.csv. Frames 0 to 9 ending at tick 20 is 15
				// frames a second against 30 ticks.
				Assert.Contains("M1 done at tick 20 frame 9 last 9 frames 10", screens[0]);
				Assert.Contains("M3 paused at tick 20 frame 9", screens[0]);
				// tostring prints a rect as (left,top,right,bottom) and then its size. Setting
				// onScreen to 10,20 with 300x250 gives a right and bottom of 310,270.
				Assert.Contains("M4 (0,0,50,40) - 50x40 (10,20,310,270) - 300x250", screens[0]);
				// A message from a script reaches the movie by its full name: Pause stops its frames, Play goes on.
				Assert.Contains("M4 paused at 3", screens[0]);
				// At 15 fps, 0.2 s is frame 3, and the movie is still there at 0.6 s while paused.
				Assert.Contains("M4 still at 3", screens[0]);
				// Play resumes from 3. Another 0.4 s adds 6 frames, giving 9.
				Assert.Contains("M4 on at 9", screens[0]);
				// The looping movie starts once when first shown and again each time it comes round to frame 0.
				Assert.Equal(3, Regex.Matches(screens[0], @"movie M2\d* plays, loop True").Count);
				Assert.DoesNotMatch(@"movie M2\d* plays, loop False", screens[0]);
				Assert.Single(Regex.Matches(screens[0], @"movie S0_BG\d* plays, loop False"));
				// After the first 50 frames M1 has finished and gone, the looping M2 remains, and
				// M3 holds its last frame.
				Assert.DoesNotMatch("object M1", screens[1]);
				Assert.Matches("object M2", screens[1]);
				Assert.Matches("object M3", screens[1]);
				// After the change to S1 the S0 movies are gone and only the background shows.
				Assert.DoesNotMatch("object M[23]", screens[2]);
				Assert.Matches("object S0_BG", screens[2]);
			}
		}

		[Fact]
		public void OverlayAndAnimOverlayAreDrawnMovedSwitchedAndHidden()
		{
			using (GameRun run = Run(@"drawing = false
o1 = AR:Overlay{ ovl = 'O1', source = Rect:LTWH(0, 0, 100, 50), onScreen = Rect:LTWH(200, 100, 100, 50), modColor = Color:New(128, 10, 20, 30) }
Log:Write('modColor a ' .. o1.modColor.a .. ' r ' .. o1.modColor.r)
AR:AnimOverlay{ ovl = 'A1', source = Rect:LTWH(0, 0, 40, 40), onScreen = Rect:LTWH(500, 300, 40, 40), frames = 3, loop = 2,
  OnDone = function(self) Log:Write('A1 done at tick ' .. ticks .. ' frame ' .. self.frame) end }
AR:Timer{ lastFrame = 100000, Run = function(self) if drawing then o1:Draw{ onScreen = Rect:LTWH(600, 100, 100, 50) } end end }
AR:Timer{ duration = 0.1, OnDone = function(self) o1.onScreen = Rect:LTWH(300, 400, 100, 50); o1.source = Rect:LTWH(100, 0, 100, 50) end }
AR:Timer{ duration = 0.3, OnDone = function(self) o1.active = false end }
AR:Timer{ duration = 0.5, OnDone = function(self) o1.active = true; o1.ovl = 'O2'; drawing = true end }",
				"O1= O1_B= O2= A1_F0= A1_F1= A1_F2=",
				new Dictionary<string, string> { { "CSV/MultiSourceOverlayMap.csv", "A1,0,0,A1_F0\nA1,40,0,A1_F1\nA1,80,0,A1_F2\nO1,100,0,O1_B\n" } }))
			{
				// Screens are taken after 1, 3, 5, 10 and 20 frames in all, so each one falls
				// around a timer edge: 0.1 s is 3 ticks, 0.3 s is 9 and 0.5 s is 15.
				string[] screens = GameRun.Screens(run.Start("frames 1", "screen", "frames 2", "screen", "frames 2", "screen", "frames 5", "screen", "frames 10", "screen", "quit"));
				// The overlay's colour is opaque; its alpha comes from the hub.
				Assert.Contains("modColor a 255 r 10", screens[0]);
				Assert.Matches(@"object O1\d* at \(97.38, 5.65,", screens[1]);
				Assert.Matches("object A1_F0", screens[1]);
				// A1 steps one picture per two ticks, taking the pieces that
				// CSV/MultiSourceOverlayMap.csv lists for its source offsets.
				Assert.Matches("object A1_F1", screens[2]);
				// Moved and switched to the piece its new source maps to.
				Assert.Matches(@"object O1_B\d* at \(98.38, 2.65,", screens[3]);
				Assert.DoesNotMatch(@"object O1\d", screens[3]);
				Assert.Matches("object A1_F2", screens[3]);
				// Setting active false at 0.3 s hides O1 by the fourth screen.
				Assert.DoesNotMatch("object O1", screens[4]);
				// Three frames played twice is six frames. Ending at tick 12 means two ticks per
				// frame.
				Assert.Contains("A1 done at tick 12 frame 2", screens[4]);
				Assert.DoesNotMatch("object A1", screens[5]);
				// Draw draws the new ovl at once where its table says and moves the AR there, which draws it again.
				Assert.Matches(@"object O2\d* at \(101.38, 5.65,", screens[5]);
				Assert.Matches(@"object \[2\]O2\d* at \(101.38, 5.65,", screens[5]);
			}
		}

		[Fact]
		public void XsheetPlaysTheCharacterClipAt15FpsAndRestarts()
		{
			using (GameRun run = Run(@"local again = false
AR:Xsheet{ xsheet = 'Jane_Wave2_xs',
  OnPause = function(self) Log:Write('X1 paused at tick ' .. ticks .. ' frame ' .. self.frame .. ' last ' .. self.lastFrame)
    if not again then again = true; self:Restart() else self.active = false end end }",
				null,
				new Dictionary<string, string> {
					{ "CSV/Clips.csv", "Jane_Wave,20,Jane\n" }, { "CSV/XSEXCEPTIONS.csv", "Jane_Wave2,Jane_Wave\n" },
					{ "Prefabs/CharacterScenes/Jane.prefab", "AnimationController\n" } }))
			{
				// The first screen comes after 60 frames, between the two pauses. The second comes
				// after 90, past the second pause.
				string[] screens = GameRun.Screens(run.Start("frames 60", "screen", "frames 30", "screen", "quit"));
				// Jane_Wave2 resolves through CSV/XSEXCEPTIONS.csv to Jane_Wave, which has 20
				// frames. Frames 0 to 19 end at tick 40, so the clip plays at 15 frames a second
				// against 30 ticks.
				Assert.Contains("X1 paused at tick 40 frame 19 last 19", screens[0]);
				Assert.Matches(@"object Jane\(Clone\)", screens[1]);
				Assert.Contains("X1 paused at tick 80 frame 19 last 19", screens[1]);
				// On the second pause OnPause sets active false, which removes the character's
				// clone.
				Assert.DoesNotMatch("object Jane", screens[2]);
			}
		}

		[Fact]
		public void LuaPathInterpolatesBetweenTheWaypointsAroundTheTime()
		{
			using (GameRun run = Run(@"local p = Path:New{ {time = 0, x = 0}, {time = 2, x = 10, y = 5}, {time = 6, x = 10} }
local out = 'P ' .. p.count .. ' ' .. p.time
for _, c in ipairs{ {1, false}, {3, false}, {-1, true}, {7, true} } do
  local v = p:GetInterpolants(c[1], c[2])
  out = out .. ' t=' .. c[1] .. ':' .. tostring(v.x) .. ',' .. tostring(v.y)
end
Log:Write(out)"))
			{
				// At t=1, x is halfway from 0 to 10 and y is 5 even though the first waypoint has
				// no y. So a key missing from one end takes the other end's value. With looping,
				// -1 and 7 wrap into the 6-second span as 5 and 1.
				Assert.Contains("P 3 6 t=1:5,5 t=3:10,5 t=-1:10,5 t=7:5,5", run.Start("frames 2", "quit"));
			}
		}

		[Fact]
		public void AdvancedTimerRules()
		{
			// An endless timer starts on frame 0.
			AdvancedTimer endless = new AdvancedTimer(15, 0, AdvancedTimer.INF_MAX_FRAME, 1, AdvancedTimer.INF_PLAYS);
			// INF_MAX_FRAME with first frame 0 gives a minimum frame of 0 as well.
			Assert.Equal(0, endless.GetMinFrame());
			Assert.Equal(0, endless.GetFrame());

			// A frame longer than a play goes round as many plays as it spans.
			AdvancedTimer loop = new AdvancedTimer(10, 0, 4, 1, AdvancedTimer.INF_PLAYS);
			// Frames 0 to 4 at 10 fps are 0.5 s a play. 1.25 s is 12.5 frames: two full plays,
			// then frame 2 of the third.
			loop.Update(1.25);
			Assert.Equal(3, loop.GetCurPlay());
			Assert.Equal(2, loop.GetFrame());
			AdvancedTimer limited = new AdvancedTimer(10, 0, 4, 1, 2);
			// Three seconds is 30 frames, far past two plays of 5, so the timer stops.
			limited.Update(3);
			Assert.True(limited.GetDone());
			// When done, it holds the last play and the last frame rather than wrapping.
			Assert.Equal(new[] { 2, 4 }, new[] { limited.GetCurPlay(), limited.GetFrame() });
		}

		[Fact]
		public void FrequencyTimerRules()
		{
			FrequencyTimer t = new FrequencyTimer(10, 4);
			t.Update(0.25);
			// 0.25 s at 10 fps is 2.5 frames. GetFrame truncates to 2, and GetFrameF keeps the
			// fraction.
			Assert.Equal(2, t.GetFrame());
			Assert.Equal(2.5, t.GetFrameF(), 6);
			t.Update(0.3);
			// A further 0.3 s brings it to 5.5 frames, which is capped at the last frame 4 and
			// marks the timer done.
			Assert.Equal(4, t.GetFrame());
			Assert.True(t.GetDone());
			t.Reset();
			t.SetFrameF(3.4);
			Assert.Equal(3, t.GetFrame());
			// The 0.4 of a frame left over from 3.4 is 0.04 s at 10 fps.
			Assert.Equal(0.04, t.leftoverTime, 6);
			t.SetFps(0);
			t.Update(1);
			// At fps 0 a whole second adds no frames.
			Assert.Equal(3, t.GetFrame());
		}

		[Fact]
		public void PathRules()
		{
			Lua.Path path = new Lua.Path();
			// An empty path yields an empty set of values.
			Assert.Empty(path.GetInterpolants(1, false));
			path.AddWaypoint(2, new Dictionary<string, double> { { "y", 200 } });
			// With a single waypoint its value holds at any time, including before it.
			Assert.Equal(200, path.GetInterpolants(1, false)["y"]);
			path.AddWaypoint(3, new Dictionary<string, double> { { "y", 500 } });
			path.AddWaypoint(1, new Dictionary<string, double> { { "y", 600 } });
			// Before the first waypoint its values hold, after the last (without looping) the last's.
			Assert.Equal(new double[] { 600, 500 }, Array.ConvertAll(new double[] { 0, 5 }, t => path.GetInterpolants(t, false)["y"]));
		}
	}
}
