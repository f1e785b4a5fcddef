/*
 * Runs the game through GameRun with Lua scenes supplied by name, then checks the log lines and
 * screen dumps it prints. Each test maps script names to Lua source, starts the game with a list
 * of driver commands and asserts on the returned text. The tests cover inventory, the item in hand
 * drawn as the cursor, save and load across two starts, hit tests against a reference image,
 * script errors and font boot. Mouse y values are converted as game y = 768 - screen y.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Game.Tests
{
	public class GameStateTests
	{
		/// <summary>
		/// Prefix shared by every S0 here. The S0_BG background shows up in screen dumps, so the
		/// crash test can tell from its absence that the scene no longer draws.
		/// </summary>
		const string Bg = "AR:Summary{ env = \"START\", bg = \"S0_BG\" }\n";

		/// <summary>
		/// Fails the test when marker is absent. Otherwise it returns the text from the marker's
		/// first occurrence to the end, so later assertions look only at what came after it.
		/// </summary>
		static string After(string output, string marker)
		{
			int i = output.IndexOf(marker);
			Assert.True(i >= 0, "no " + marker);
			return output.Substring(i);
		}

		/// <summary>
		/// Inventory names are matched without regard to case. "key" and "KEY" make one entry, and
		/// "nosuch" is not in InventoryInit, so all=2 with items stored upper case in add order.
		/// Removing the item in hand empties inHand. Only PHOTO names a scene, so only it is
		/// viewable, and that scene runs in the stream named VIEWABLEINV.
		/// </summary>
		[Fact]
		public void InventoryScriptsAndAnItemViewedInItsScene()
		{
			using (GameRun run = new GameRun(new Dictionary<string, string> {
				{ "InventoryInit_SC", "InventoryInit:Create{ KEY = \"\", PHOTO = \"ViewPhoto\" }" },
				{ "S0", Bg +
					"local function list(t) local s = \"\" for _, v in ipairs(t) do s = s .. v .. \",\" end return s end\n" +
					"Inventory:Add(\"key\") Inventory:Add(\"Photo\") Inventory:Add(\"nosuch\") Inventory:Add(\"KEY\")\n" +
					"Log:Write(\"all=\" .. #Inventory:All() .. \" current=\" .. list(Inventory.current) .. \" has=\" .. tostring(Inventory:Contains(\"Key\")) .. tostring(Inventory:Contains(\"nosuch\")))\n" +
					"Inventory.inHand = \"key\" local h = Inventory.inHand Inventory:Remove(\"key\")\n" +
					"Log:Write(\"hand=\" .. h .. \" removed=[\" .. Inventory.inHand .. \"] current=\" .. list(Inventory.current))\n" +
					"AR:Hotspot{ onScreen = Rect:LTWH(0, 0, 60, 60), OnLeftUp = function(self) if Inventory:IsViewable(\"photo\") and not Inventory:IsViewable(\"key\") then\n" +
					"  Scene:BeginStream{ stream = \"ViewableInv\", scene = Inventory:Scene(\"photo\"), captureInput = true } end end }" },
				{ "ViewPhoto", "AR:Summary{ env = \"UI\" }\nInventory.inHand = \"photo\" Inventory:Clear()\n" +
					"Log:Write(\"viewing in \" .. Scene.streamName .. \" left=\" .. #Inventory.current .. \" hand=[\" .. Inventory.inHand .. \"]\")" } }))
			{
				// "mouse 30 738" is game point (30, 30), inside the 60 by 60 hotspot at the
				// origin, so the click reaches OnLeftUp.
				string output = run.Start("frames 3", "mouse 30 738", "frames 1", "click left", "frames 3", "quit");
				Assert.Contains("all=2 current=KEY,PHOTO, has=truefalse", output);
				Assert.Contains("hand=KEY removed=[] current=PHOTO,", output);
				Assert.Contains("viewing in VIEWABLEINV left=0 hand=[]", output);
			}
		}

		[Fact]
		public void TheItemInHandIsDrawnAsTheCursorAndDroppedOntoAHotspot()
		{
			// Inserts a KEY cursor entry before every newline followed by a closing brace in the
			// repository's cursor script, so the item has a cursor image.
			string cursors = File.ReadAllText(Path.Combine(GameRun.RepoRoot, "src", "Resources", "LuaScripts", "Cursors_SC.lua"))
				.Replace("\n}", "\n\tKEY = { source = Rect:LTWH(0, 32, 32, 32), activePt = Point:New(16, 16), ovl = \"UI_Cursors\" },\n}");
			using (GameRun run = new GameRun(new Dictionary<string, string> {
				{ "Cursors_SC", cursors },
				{ "InventoryInit_SC", "InventoryInit:Create{ KEY = \"\" }" },
				{ "S0", Bg + "Inventory:Add(\"key\")\n" +
					"AR:Hotspot{ onScreen = Rect:LTWH(0, 700, 60, 60), OnLeftDown = function(self) Inventory.inHand = \"key\" end }\n" +
					"AR:Hotspot{ onScreen = Rect:LTWH(400, 300, 100, 100), OnDragDrop = function(self, src)\n" +
					"  Log:Write(\"dropped \" .. Inventory.inHand .. \" from \" .. src) Inventory:Remove(Inventory.inHand) end }" } }))
			{
				// Screen y 38 is game y 730, inside the pickup hotspot (y 700 to 760), and
				// pressing there puts KEY in hand. Screen (450, 418) is game (450, 350), inside
				// the drop target, so releasing there fires OnDragDrop.
				string output = run.Start("frames 3", "mouse 30 38", "frames 1", "screen", "press left", "mouse 200 300", "frames 1", "screen",
					"mouse 450 418", "frames 2", "release left", "frames 2", "screen", "quit");
				// The three screen commands are checked as screens[1] to [3]. The drop line is
				// printed between the second and third dumps, so it falls in screens[2].
				string[] screens = GameRun.Screens(output);
				// The arrow is drawn at the mouse; the item in hand is drawn at twice its size.
				Assert.Matches(@"object UI_Cursors\d* at \([0-9.-]+, [0-9.-]+, -600\) scale \(1, 1, 1\)", screens[1]);
				Assert.DoesNotContain("scale (2, 2, 1)", screens[1]);
				Assert.Matches(@"object UI_Cursors\d* at \([0-9.]+, [0-9.]+, -600\) scale \(2, 2, 1\)", screens[2]);
				Assert.Matches(@"dropped KEY from Hub\d+", screens[2]);
				Assert.DoesNotContain("scale (2, 2, 1)", screens[3]);
			}
		}

		/// <summary>
		/// Two starts of one GameRun share the save. Start one finds no save, sets the values and
		/// saves. Start two first shows the fresh defaults, then loads, which reruns S0 with
		/// DOOR_OPEN true, so "loaded" is shown. S0 then empties the inventory, marks "cleared" and
		/// saves and loads again, reaching "cleared". Flag and table names are matched without
		/// regard to case.
		/// </summary>
		[Fact]
		public void FlagsBrainVarsStrsAndInventoryComeBackFromASaveInASecondStart()
		{
			string show = "local function show(tag) Log:Write(tag .. \" door=\" .. tostring(Flags.door_open) .. \" lamp=\" .. tostring(Flags.LAMP_ON)\n" +
				" .. \" count=\" .. VarTable.COUNT_VT .. \" name=\" .. StrTable.NAME_ST .. \" met=\" .. tostring(Brain.MET_GUARD) .. \" enter=\" .. tostring(Brain.CAN_ENTER)\n" +
				" .. \" hand=[\" .. Inventory.inHand .. \"] items=\" .. #Inventory.current) end\n";
			using (GameRun run = new GameRun(new Dictionary<string, string> {
				{ "Flags_SC", "FlagsInit:Create{ \"Door_Open\", \"LAMP_ON\" }" },
				{ "Vars_SC", "VarTableInit:Create{ \"Count_VT\" }" },
				{ "Strs_SC", "StrTableInit:Create{ \"Name_ST\" }" },
				{ "Brain_SC", "BrainInit:Create{ { \"g1\", true, \"Met_Guard\", nil, true, false, nil, \"\" },\n" +
					"  { \"g2\", true, \"Can_Enter\", nil, false, false, function() return Flags.DOOR_OPEN and VarTable.COUNT_VT > 2 end, \"\" } }" },
				{ "InventoryInit_SC", "InventoryInit:Create{ KEY = \"\", PHOTO = \"\" }" },
				{ "S0", Bg + show +
					"if not Game:SaveExists(\"slot\") then\n" +
					"  Inventory:Add(\"key\") Inventory:Add(\"photo\") Inventory.inHand = \"photo\"\n" +
					"  Flags.Door_Open = true VarTable.Count_VT = 2.5 StrTable.Name_ST = \"Nancy\" Brain.Met_Guard = true\n" +
					"  show(\"set\") Game:Save{ name = \"slot\", useAutotext = false }\n" +
					"elseif not Flags.DOOR_OPEN then show(\"new\") Game:Load{ name = \"slot\", useAutotext = false }\n" +
					"elseif not Load:Data(\"cleared\") then show(\"loaded\")\n" +
					"  Inventory:Clear() Save:Data(\"cleared\", true) Game:Save{ name = \"slot\", useAutotext = false } Game:Load{ name = \"slot\", useAutotext = false }\n" +
					"else show(\"cleared\") end" } }))
			{
				// enter=true comes from g2's function: DOOR_OPEN is true and COUNT_VT is 2.5,
				// which is greater than 2.
				Assert.Contains("set door=true lamp=false count=2.5 name=Nancy met=true enter=true hand=[PHOTO] items=2", run.Start("frames 3", "quit"));
				string output = run.Start("frames 6", "quit");
				Assert.Contains("new door=false lamp=false count=0 name= met=false enter=false hand=[] items=0", output);
				Assert.Contains("loaded door=true lamp=false count=2.5 name=Nancy met=true enter=true hand=[PHOTO] items=2", output);
				Assert.Contains("cleared door=true lamp=false count=2.5 name=Nancy met=true enter=true hand=[] items=0", output);
			}
		}

		/// <summary>
		/// Each hotspot covers game x and y 100 to 116. The alpha one has no refColor and takes
		/// hits on opaque pixels. The red one takes hits where the image matches red. Blue matches
		/// no pixel, so it never logs.
		/// </summary>
		[Fact]
		public void AHotspotWithAReferenceImageIsHitOnlyOnItsOpaquePixels()
		{
			// The image is 16x16 red, its top 8 rows opaque and the bottom 8 transparent.
			string leave = "OnMouseLeave = function(self) Log:Write(\"left %1 \" .. Cursor.activePoint.y) end, " +
				"OnMouseOver = function(self) Log:Write(\"over %1 \" .. Cursor.activePoint.y) end }\n";
			using (GameRun run = new GameRun(new Dictionary<string, string> {
				{ "S0", Bg +
					"AR:Hotspot{ onScreen = Rect:LTWH(100, 100, 16, 16), ref = \"RefTopHalfOpaque\", " + leave.Replace("%1", "alpha") +
					"AR:Hotspot{ onScreen = Rect:LTWH(300, 100, 16, 16), ref = \"RefTopHalfOpaque\", refColor = Color:New(255, 255, 0, 0), " + leave.Replace("%1", "red") +
					"AR:Hotspot{ onScreen = Rect:LTWH(500, 100, 16, 16), ref = \"RefTopHalfOpaque\", refColor = Color:New(255, 0, 0, 255), " + leave.Replace("%1", "blue") } }))
			{
				// The image is copied into the run's REFS folder before Start, so the scene can
				// find RefTopHalfOpaque when it loads.
				Directory.CreateDirectory(Path.Combine(run.Root, "REFS"));
				File.Copy(Path.Combine(GameRun.RepoRoot, "tests", "Game.Tests", "Resources", "RefTopHalfOpaque.png"), Path.Combine(run.Root, "REFS", "RefTopHalfOpaque.png"));
				// Screen y 661 is game y 107, the last opaque row; 660 is row 8, the first transparent one.
				string output = run.Start("frames 2", "mouse 105 665", "frames 2", "mouse 105 661", "frames 2", "mouse 105 660", "frames 2",
					"mouse 305 661", "frames 2", "mouse 305 660", "frames 2", "mouse 505 665", "frames 2", "quit");
				// The first move, to screen y 665, is game y 103, an opaque row, so the over event
				// reports y 103.
				Assert.Contains("over alpha 103", output);
				Assert.Contains("left alpha 108", output);
				Assert.Contains("over red 107", output);
				Assert.Contains("left red 108", output);
				Assert.DoesNotContain("blue", output);
			}
		}

		/// <summary>
		/// The Override logs every frame, and clicking the hotspot (game (120, 128)) raises "boom".
		/// After that the test expects no more frames or clicks, and a final screen dump with no
		/// background in it.
		/// </summary>
		[Fact]
		public void AScriptErrorCrashesTheGameAndTheDriverStops()
		{
			using (GameRun run = new GameRun(new Dictionary<string, string> {
				{ "S0", Bg + "local n = 0\nAR:Override{ Run = function(self) n = n + 1 Log:Write(\"run \" .. n) end }\n" +
					"AR:Hotspot{ onScreen = Rect:LTWH(100, 100, 50, 50), OnLeftUp = function(self) Log:Write(\"clicked\") error(\"boom\") end }" } }))
			{
				string output = run.Start("frames 3", "mouse 120 640", "frames 1", "click left", "frames 3", "click left", "frames 3", "screen", "quit");
				// The three frames before the click give "run 3". Everything after "boom" must
				// lack further runs, a second "clicked" and the background.
				Assert.Contains("run 3", output);
				string after = After(output, "boom");
				Assert.DoesNotContain("run ", after);
				Assert.DoesNotContain("clicked", after);
				Assert.DoesNotContain("S0_BG", after);
			}
		}

		/// <summary>
		/// S0 saves and then loads exactly once, guarded by the "done" save data, so Fonts_SC runs
		/// at boot and again on the load.
		/// </summary>
		[Fact]
		public void EachFontOfTheFontsBootFileIsAddedOncePerLoad()
		{
			using (GameRun run = new GameRun(new Dictionary<string, string> {
				{ "Fonts_SC", "FontsBoot:Init{ { name = \"Bogus\", file = \"x\", number = 0 }, { name = \"Tahoma18\", file = \"Tahoma\", number = 1 } }\n" +
					"FontColorsInit:Create{ [0] = Color:New(255, 255, 255, 255) }" },
				{ "S0", Bg + "AR:Text{ onScreen = Rect:LTWH(100, 100, 300, 50), text = \"<f1>Hello there\", useAutotext = false }\n" +
					"if not Load:Data(\"done\") then Save:Data(\"done\", true) Game:Save{ name = \"s\", useAutotext = false } Game:Load{ name = \"s\", useAutotext = false } end" } }))
			{
				string output = run.Start("frames 5", "screen", "quit");
				// Fonts_SC loads at boot and again on the load: one unknown-font report each.
				Assert.Equal(2, Regex.Matches(output, "Received unknown font: Bogus").Count);
				// The <f1> tag selects Tahoma18 (number 1), and the printed label keeps the
				// onScreen left and top.
				Assert.Contains("Label (100, 100, 99, 22) \"Hello there\"", output);
			}
		}
	}
}
