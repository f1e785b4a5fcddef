/*
 * Drives hotspots, streams, environments, panorama nodes and AR fields with Lua scenes keyed by
 * name. Each test checks the log lines and screen dumps that GameRun.Start returns. Scene S1 is a
 * shared destination that logs the stream it loaded into, so a scene change can be confirmed.
 * Screen dumps are read through GameRun.Screens, and the first dump is screens[1].
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Xunit;

namespace Game.Tests
{
	/// <summary>
	/// Mouse on hotspots, drag and drop, scripted streams and messages, environments, panorama and
	/// the AR base, each run from the start. Mouse commands are screen pixels with the origin at the
	/// bottom left, so game y = 768 - screen y.
	/// </summary>
	public class MouseAndSceneTests
	{
		/// <summary>
		/// Loaded by hotspots with scene = "S1"; the test expects the stream name in capitals,
		/// MAIN.
		/// </summary>
		const string S1 = "AR:Summary{ env = \"START\" }\nLog:Write(\"S1 loaded in \" .. Scene.streamName)";

		/// <summary>
		/// Screen (150, 618) is game (150, 150), inside A. Two clicks in a row make the second down
		/// report leftDouble true, and A must answer that second click after OnDone restarts it.
		/// Moving to game (350, 150) leaves A and enters B. watchRight lets B's right click fire
		/// its handlers and then load S1 into MAIN.
		/// </summary>
		[Fact]
		public void ClickRunsHotspotOverridesDoubleClickAndRightClickChangesScene()
		{
			string s0 = @"AR:Summary{ env = ""START"" }
AR:Hotspot{ onScreen = Rect:LTWH(100, 100, 100, 100),
  OnMouseOver = function(self) Log:Write(""A over"") end,
  OnMouseLeave = function(self) Log:Write(""A leave"") end,
  OnLeftDown = function(self) Log:Write(""A down double="" .. tostring(Cursor.leftDouble)) end,
  OnLeftUp = function(self) Log:Write(""A up"") end,
  OnDone = function(self) self:Restart() end }
AR:Hotspot{ onScreen = Rect:LTWH(300, 100, 100, 100), watchRight = true, scene = ""S1"",
  OnRightDown = function(self) Log:Write(""B right down double="" .. tostring(Cursor.rightDouble)) end,
  OnRightUp = function(self) Log:Write(""B right up"") end }";
			using (GameRun run = new GameRun(new Dictionary<string, string> { { "S0", s0 }, { "S1", S1 } }))
			{
				// Twenty frames let S0 finish loading before the first mouse command.
				string output = run.Start("frames 20", "mouse 150 618", "click left", "click left", "frames 20",
					"mouse 350 618", "click right", "frames 3", "quit");
				Assert.Contains("A over", output);
				Assert.Contains("A down double=false", output);
				Assert.Contains("A down double=true", output);
				Assert.Contains("A up", output);
				Assert.Contains("A leave", output);
				Assert.Contains("B right down double=false", output);
				Assert.Contains("B right up", output);
				Assert.Contains("S1 loaded in MAIN", output);
				Assert.DoesNotContain("Error", output);
			}
		}

		/// <summary>
		/// The press lands on A, and the drag moves over B (enter), out to x 500 (leave), back over
		/// B (enter) and releases there (drop). A sees the down but never its up, because the
		/// button is released over B.
		/// </summary>
		[Fact]
		public void DraggingOneHotspotOntoAnotherSendsEnterLeaveAndDropWithTheSource()
		{
			string s0 = @"AR:Summary{ env = ""START"" }
AR:Hotspot{ onScreen = Rect:LTWH(100, 100, 100, 100),
  OnLeftDown = function(self) Log:Write(""A down"") end,
  OnLeftUp = function(self) Log:Write(""A up"") end }
AR:Hotspot{ onScreen = Rect:LTWH(300, 100, 100, 100),
  OnDragEnter = function(self, src) Log:Write(""B enter "" .. src) end,
  OnDragLeave = function(self, src) Log:Write(""B leave "" .. src) end,
  OnDragDrop = function(self, src) Log:Write(""B drop "" .. src) end }";
			using (GameRun run = new GameRun(new Dictionary<string, string> { { "S0", s0 } }))
			{
				string output = run.Start("frames 3", "mouse 150 618", "frames 1", "press left",
					"mouse 350 618", "frames 2", "mouse 500 618", "frames 2", "mouse 350 618", "frames 2", "release left", "frames 2", "quit");
				// The source hotspot's generated name (Hub plus digits) is taken from the first
				// enter, and leave and drop must report that same name.
				Match enter = Regex.Match(output, "B enter (Hub[0-9]+)");
				Assert.True(enter.Success, output);
				string source = enter.Groups[1].Value;
				Assert.Contains("B leave " + source, output);
				Assert.Contains("B drop " + source, output);
				Assert.Contains("A down", output);
				Assert.DoesNotContain("A up", output);
			}
		}

		[Fact]
		public void ScriptedStreamsChangeAndEndAndMixedCaseMessagesReachThem()
		{
			// Popup runs POP1 in its own stream, outside the viewport, capturing input. Tip starts
			// inactive and is named as the lamp's tooltip manager by its path under S0.
			string s0 = @"AR:Summary{ env = ""START"" }
Scene:BeginStream{ stream = ""Popup"", scene = ""POP1"", inVP = false, captureInput = true }
local tip = AR:Overlay{ localName = ""Tip"", ovl = ""S0_BG"", source = Rect:LTWH(0, 0, 50, 50), onScreen = Rect:LTWH(0, 0, 50, 50) }
tip.active = false
AR:Hotspot{ onScreen = Rect:LTWH(600, 300, 100, 100), tooltip = ""A lamp"", tooltipManager = ""/Game/VP/Main/S0/Tip"" }
AR:Hotspot{ onScreen = Rect:LTWH(200, 0, 100, 100), OnLeftUp = function(self)
    Message:Send(""Popup"", ""Pause"")
    Log:Write(""popup paused "" .. tostring((Message:Send(""Popup"", ""IsPaused""))))
  end }";
			// Changes its own stream's scene to POP2 after 0.1 s. Ten frames at 30 per second pass
			// before the clicks, so POP2 is up by then.
			string pop1 = @"AR:Summary{ env = ""UI"" }
Log:Write(""POP1 in "" .. Scene.streamName)
AR:Timer{ duration = 0.1, OnDone = function(self) Scene:Change(""POP2"") end }";
			// Its hotspot spans game y 700 to 768. Screen (50, 20) is game (50, 748), so that
			// click ends Popup and sends Main to S1.
			string pop2 = @"AR:Summary{ env = ""UI"" }
Log:Write(""POP2 in "" .. Scene.streamName)
AR:Hotspot{ onScreen = Rect:LTWH(0, 700, 100, 68), OnLeftUp = function(self)
    Scene:EndStream(""Popup"")
    Scene:Change(""Main"", ""S1"")
  end }";
			// S1 lists the streams still running and asks two managers whether they are paused;
			// the VP path gives nil.
			string s1 = "AR:Summary{ env = \"START\" }\nLog:Write(\"streams \" .. table.concat(Scene:GetStreams(), \",\"))\n" +
				"Log:Write(\"manager in UI \" .. tostring((Message:Send(\"/GAME/UI/MANAGER\", \"IsPaused\"))) .. \" in VP \" .. tostring((Message:Send(\"/GAME/VP/MANAGER\", \"IsPaused\"))))";
			using (GameRun run = new GameRun(new Dictionary<string, string> { { "S0", s0 }, { "POP1", pop1 }, { "POP2", pop2 }, { "S1", s1 } }))
			{
				// Screen (250, 718) is game (250, 50), the pause hotspot. Screen (650, 418) is
				// game (650, 350), over the lamp, for the first dump. Screen (850, 418) moves off
				// it for the second.
				string output = run.Start("frames 10", "mouse 250 718", "click left", "mouse 650 418", "frames 2", "screen",
					"mouse 850 418", "frames 2", "screen", "mouse 50 20", "click left", "frames 3", "quit");
				Assert.Contains("POP1 in POPUP", output);
				Assert.Contains("POP2 in POPUP", output);
				Assert.Contains("popup paused true", output);
				// The overlay named as tooltip manager is shown over the lamp and hidden after.
				string[] screens = GameRun.Screens(output);
				Assert.Matches("object S0_BG[0-9]* at", screens[1]);
				Assert.DoesNotMatch("object S0_BG[0-9]* at", screens[2]);
				// The trailing colon ends the list, so Popup must be gone after EndStream.
				Assert.Contains("streams MANAGER,CHEAT,MAIN,UI:", output);
				Assert.Contains("manager in UI false in VP nil", output);
			}
		}

		[Fact]
		public void AStreamThatALaterStreamsSceneEndsAndBeginsAgainStartsOnTheNextTick()
		{
			// S1 loads in a maintenance pass, so its starts are queued; B's scene then ends and begins A.
			using (GameRun run = new GameRun(new Dictionary<string, string> {
				{ "S0", "AR:Summary{ env = \"START\" }\nAR:Timer{ duration = 0.05, OnDone = function(self) Scene:Change(\"S1\") end }" },
				{ "S1", "AR:Summary{ env = \"START\" }\nScene:BeginStream{ stream = \"A\", scene = \"A_SC\", inVP = false }\n" +
					"Scene:BeginStream{ stream = \"B\", scene = \"B_SC\", inVP = false }" },
				{ "A_SC", "AR:Summary{ env = \"UI\" }\nLog:Write(\"A loaded\")" },
				{ "B_SC", "AR:Summary{ env = \"UI\" }\nScene:EndStream(\"A\")\nScene:BeginStream{ stream = \"A\", scene = \"A_SC\", inVP = false }" } }))
			{
				string output = run.Start("frames 6", "quit");
				// A_SC logs once when S1 begins A and once more after B_SC ends A and begins it
				// again.
				Assert.Equal(2, Regex.Matches(output, "A loaded:").Count);
			}
		}

		[Fact]
		public void EnvStreamRunsTheSceneTheEnvironmentTableNames()
		{
			// Double braces are literal braces under string.Format. {0} is the next scene and {1}
			// the tag in the stream list logged 0.1 s after load.
			string hop = "AR:Hotspot{{ onScreen = Rect:LTWH(0, 0, 100, 100), scene = \"{0}\" }}\n" +
				"AR:Timer{{ duration = 0.1, OnDone = function(self) Log:Write(\"{1} streams \" .. table.concat(Scene:GetStreams(), \",\")) end }}";
			// Environment names match scene env values without regard to case: City serves CITY
			// and PARK serves park. START maps to an empty scene, which adds no ENV stream.
			using (GameRun run = new GameRun(new Dictionary<string, string> {
				{ "Envs_SC", "EnvInit:Create{ START = \"\", City = \"CityAmb\", PARK = \"PARKAMB\" }" },
				{ "S0", "AR:Summary{ env = \"START\" }\n" + string.Format(hop, "S1", "S0") },
				{ "S1", "AR:Summary{ env = \"CITY\" }\n" + string.Format(hop, "S2", "S1") },
				{ "S2", "AR:Summary{ env = \"park\" }\n" + string.Format(hop, "S3", "S2") },
				{ "S3", "AR:Summary{ env = \"START\" }\n" + string.Format(hop, "S0", "S3") },
				{ "CITYAMB", "AR:Summary{ env = \"UI\" }\nLog:Write(\"CITYAMB in \" .. Scene.streamName)" },
				{ "PARKAMB", "AR:Summary{ env = \"UI\" }\nLog:Write(\"PARKAMB in \" .. Scene.streamName)" } }))
			{
				// Screen (50, 718) is game (50, 50), inside each scene's hop hotspot, so each
				// click moves S0 to S1, S2 and then S3.
				string output = run.Start("frames 5", "mouse 50 718", "click left", "frames 5", "click left", "frames 5",
					"click left", "frames 5", "quit");
				Assert.Contains("S0 streams MANAGER,CHEAT,MAIN,UI:", output);
				Assert.Contains("CITYAMB in ENV", output);
				// ENV joins the list only while the current environment names a scene. Returning
				// to START in S3 removes it again.
				Assert.Contains("S1 streams MANAGER,CHEAT,MAIN,UI,ENV:", output);
				Assert.Contains("PARKAMB in ENV", output);
				Assert.Contains("S3 streams MANAGER,CHEAT,MAIN,UI:", output);
			}
		}

		[Fact]
		public void PanoramaSwipesUturnsAndShowsNavigationArrows()
		{
			// Doubled braces survive string.Format. The timer restarts itself every 0.05 s and
			// logs the node frame only when it changes.
			string timer = "local last = -1\nAR:Timer{{ duration = 0.05, OnDone = function(self)\n" +
				"  if Scene.frame ~= last then last = Scene.frame; Log:Write(\"{0} frame \" .. last) end\n  self:Restart() end }}\n";
			string s0 = "AR:Summary{ env = \"START\", bg = \"NODEA_SUMX\", isNode = true, nodeFrames = 4 }\nGame:ShowNavigation(true)\n" +
				string.Format(timer, "S0") +
				"AR:Hotspot{ onScreen = Rect:LTWH(400, 300, 100, 100), cursor = \"Left\", scene = \"S1\" }\n" +
				"AR:Hotspot{ onScreen = Rect:LTWH(600, 300, 100, 100), OnLeftUp = function(self) Game:ShowNavigation(false) end }\n" +
				"AR:Hotspot{ onScreen = Rect:LTWH(100, 100, 50, 50), cursor = \"Manipulate\", allowVfx = false }";
			// A node without nodeFrames: swipes and U-turns keep frame 0.
			string s1 = "AR:Summary{ env = \"START\", bg = \"NODEA_SUMX\", isNode = true }\n" + string.Format(timer, "S1");
			using (GameRun run = new GameRun(new Dictionary<string, string> { { "S0", s0 }, { "S1", s1 } }))
			{
				// Registers each piece with empty content, so the background frames, the cursor
				// overlay and the spark can be drawn.
				foreach (string n in new[] { "NODEA_SUMX", "NODEA_SUMX00_BG", "NODEA_SUMX01_BG", "NODEA_SUMX02_BG", "NODEA_SUMX03_BG", "UI_Cursors_OVL", "VFX_Spark" })
					run.AddPiece(n, "");
				// Two drags across game y 400, first leftward and then rightward, then a click at
				// game (500, 748). The same sequence runs on S0 and later on S1.
				string[] swipes = { "mouse 600 368", "press left", "mouse 400 368", "frames 2", "release left", "frames 3",
					"mouse 400 368", "press left", "mouse 700 368", "frames 2", "release left", "frames 3",
					"mouse 500 20", "click left", "frames 3" };
				List<string> cmds = new List<string> { "frames 10", "screen" };
				cmds.AddRange(swipes);
				// The click at game (650, 350) turns navigation off before the second dump. The
				// click at game (450, 350) goes to S1.
				cmds.AddRange(new[] { "mouse 650 418", "click left", "frames 2", "screen", "mouse 450 418", "click left", "frames 5" });
				cmds.AddRange(swipes);
				cmds.Add("quit");
				string output = run.Start(cmds.ToArray());
				// S0 must log frame 0, then 3, then 0, then 2, in that order, across the two drags
				// and the click.
				Assert.Matches("S0 frame 0(.|\n)*S0 frame 3(.|\n)*S0 frame 0(.|\n)*S0 frame 2", output);
				string[] screens = GameRun.Screens(output);
				Assert.Matches("object UI_Cursors_OVL[0-9]* at", screens[1]);
				// The arrows show; an interactable hotspot's spark is its own switch's, off here.
				Assert.DoesNotMatch("object VFX_Spark", screens[1]);
				Assert.DoesNotMatch("object UI_Cursors_OVL[0-9]* at", screens[2]);
				// S1 sets no nodeFrames, so the same swipes never move it past frame 0.
				Assert.Contains("S1 frame 0", output);
				Assert.DoesNotContain("S1 frame 1", output);
				Assert.DoesNotContain("Exception", output);
			}
		}

		[Fact]
		public void ArFieldsAndOverridesAreReachedThroughTheBase()
		{
			// Adds fields the AR types don't define (note, tag) next to built-in ones. It changes
			// two of them after creation, and logs them along with a field that was never set.
			string s0 = @"AR:Summary{ env = ""START"" }
local h = AR:Hotspot{ onScreen = Rect:LTWH(10, 20, 30, 40), note = ""door"", scene = ""S1"",
  OnDie = function(self) Log:Write(""hotspot dies "" .. self.note) end }
local o = AR:Overlay{ ovl = ""S0_BG"", source = Rect:LTWH(0, 0, 50, 50), onScreen = Rect:LTWH(0, 0, 50, 50), tag = 7,
  OnDie = function(self) Log:Write(""overlay dies "" .. self.tag) end }
local t = AR:Timer{ duration = 0.1, count = 3,
  OnDone = function(self) Log:Write(""timer done "" .. self.count .. "" active "" .. tostring(self.active)) end }
h.note = h.note .. ""s""
t.count = t.count + 1
Log:Write(""fields "" .. h.note .. "" "" .. h.scene .. "" "" .. h.onScreen.top .. "" "" .. o.tag .. "" "" .. o.ovl .. "" "" .. o.onScreen.width .. "" "" .. t.count .. "" "" .. tostring(t.active) .. "" "" .. tostring(t.missing))";
			using (GameRun run = new GameRun(new Dictionary<string, string> { { "S0", s0 }, { "S1", S1 } }))
			{
				// Screen (20, 738) is game (20, 30), inside h (x 10 to 40, y 20 to 60), so the
				// click loads S1.
				string output = run.Start("frames 10", "mouse 20 738", "click left", "frames 3", "quit");
				// count reads 4 because t.count was raised from 3 before the log, and t.missing
				// reads nil.
				Assert.Contains("fields doors S1 20 7 S0_BG 50 4 true nil", output);
				Assert.Contains("timer done 4 active false", output);
				// Both OnDie handlers must run before S1's load line, with the changed note still
				// "doors".
				Assert.Matches("hotspot dies doors(.|\n)*overlay dies 7(.|\n)*S1 loaded in MAIN", output);
			}
		}
	}
}
