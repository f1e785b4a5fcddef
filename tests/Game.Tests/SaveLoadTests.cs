using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using LORMETRO;
using Xunit;

namespace Game.Tests
{
	public class SaveLoadTests
	{
		// S0 as the main scene, running body on its second frame.
		static string Scene(string body)
		{
			// n counts Run calls, so a body gated on n == 2 runs once, on the second frame.
			return "AR:Summary{ env = \"START\", bg = \"S0_BG\" }\nlocal n = 0\n" +
				"AR:Override{ Run = function(self)\n  n = n + 1\n" + body + "\nend }";
		}

		static Dictionary<string, string> Defs(string s0)
		{
			return new Dictionary<string, string> {
				{ "Vars_SC", "VarTableInit:Create{ \"X_VT\" }" },
				{ "Strs_SC", "StrTableInit:Create{ \"N_ST\" }" },
				{ "Flags_SC", "FlagsInit:Create{ \"F1\" }" },
				{ "Brain_SC", "BrainInit:Create{ { \"g1\", true, \"B1\", nil, true, false, nil, \"\" } }" },
				{ "InventoryInit_SC", "InventoryInit:Create{ ITEM = \"\", KEY = \"\" }" },
				{ "SIDE_SC", "AR:Summary{ env = \"UI\" }" },
				{ "S0", Scene(s0) } };
		}

		[Fact]
		public void SaveIsFoundAndLoadedBackOnTheNextStart()
		{
			Dictionary<string, string> scripts = Defs(
				"if n ~= 2 then return end\n" +
				"if Game:SaveExists(\"slot1\") then\n" +
				"  Log:Write(\"FOUND continue=\" .. tostring(Game:IsContinue{ name = \"slot1\", useAutotext = false }))\n" +
				"  Game:Load{ name = \"slot1\", useAutotext = false }\n" +
				"else\n" +
				"  Save:Data(\"T\", { v = 0.1, big = 123456789 })\n" +
				"  Scene:BeginStream{ stream = \"SIDE\", scene = \"SIDE_SC\", save = true, inVP = false }\n" +
				"  Scene:Change(\"S1\")\n" +
				"end");
			// The save is taken in S1, so a load has to bring the main stream back there.
			scripts["S1"] = Scene(
				"if n ~= 2 then return end\n" +
				"if not Game:SaveExists(\"slot1\") then Game:Save{ name = \"slot1\", useAutotext = false } return end\n" +
				"local d = Load:Data(\"T\")\n" +
				"Log:Write(\"LOADED\" ..\n" +
				"  \" side=\" .. tostring(Scene:IsStreamRunning(\"SIDE\")) .. \" v=\" .. tostring(d.v == 0.1) .. \" big=\" .. tostring(d.big))");
			using (GameRun run = new GameRun(scripts))
			{
				// The first start only saves. The second start finds the save and loads it.
				Assert.DoesNotContain("LOADED", run.Start("frames 10", "quit"));
				string output = run.Start("frames 10", "quit");
				Assert.Contains("FOUND continue=true", output);
				// The saving stream is kept in the scene manager's list, Lua numbers as doubles; the game's
				// values through a save and a second start are GameStateTests' part.
				Assert.Contains("LOADED side=true v=true big=123456789", output);
			}
		}

		[Fact]
		public void AStreamEndedByAnEarlierStreamWhileALoadBringsItBackEnds()
		{
			Dictionary<string, string> scripts = Defs(
				"if n ~= 2 then return end\n" +
				"if Game:SaveExists(\"slot1\") then Game:Load{ name = \"slot1\", useAutotext = false }\n" +
				"else Scene:BeginStream{ stream = \"SIDE\", scene = \"SIDE_SC\", save = true, inVP = false } Scene:Change(\"S1\") end");
			// The main stream is loaded before SIDE, so S1 ends SIDE while it is still loading.
			scripts["S1"] = "if Game:SaveExists(\"slot1\") then Scene:EndStream(\"SIDE\") end\n" + Scene(
				"if n ~= 2 then return end\n" +
				"if not Game:SaveExists(\"slot1\") then Game:Save{ name = \"slot1\", useAutotext = false } return end\n" +
				"Log:Write(\"LOADED side=\" .. tostring(Scene:IsStreamRunning(\"SIDE\")))");
			using (GameRun run = new GameRun(scripts))
			{
				run.Start("frames 10", "quit");
				string output = run.Start("frames 10", "quit");
				Assert.Contains("LOADED side=false", output);
				Assert.DoesNotContain("Exception", output);
			}
		}

		[Fact]
		public void SaveLoadsIntoTheSameVarsAndInventoryAndDeleteSaveRemovesIt()
		{
			using (GameRun run = new GameRun(Defs(
				"if n ~= 2 then return end\n" +
				"if VarTable.X_VT == 3 then\n" +
				"  Log:Write(\"LOADED KEY=\" .. tostring(Inventory:Contains(\"KEY\")))\n" +
				"  Game:DeleteSave{ name = \"slot1\", useAutotext = false }\n" +
				"  Log:Write(\"DELETED exists=\" .. tostring(Game:SaveExists(\"slot1\")))\n" +
				"else\n" +
				"  VarTable.X_VT = 3  Inventory:Add(\"KEY\")\n" +
				"  Game:Save{ name = \"slot1\", useAutotext = false }\n" +
				"  Log:Write(\"SAVED exists=\" .. tostring(Game:SaveExists(\"slot1\")))\n" +
				"  VarTable.X_VT = 4  Inventory:Remove(\"KEY\")\n" +
				"  Game:Load{ name = \"slot1\", useAutotext = false }\n" +
				"end")))
			{
				string output = run.Start("frames 10", "quit");
				Assert.Contains("SAVED exists=true", output);
				Assert.Contains("LOADED KEY=true", output);
				Assert.Contains("DELETED exists=false", output);
				// Deleting the save removes every trace of slot1 from the prefs file.
				Assert.DoesNotContain("slot1", File.ReadAllText(run.PrefsFile));
			}
		}

		[Fact]
		public void AutosaveReachesDiskAndStopsWhenPreventedOrAtTheEndGame()
		{
			using (GameRun run = new GameRun(Defs("")))
			{
				// S0 is written only after the run exists, because it needs the prefs file's path.
				run.Write("LuaScripts/S0.lua", Scene(
					"if n == 2 then Game:AllowAutosaves()\n" +
					"elseif n == 1900 then\n" +
					"  local f = io.open([[" + run.PrefsFile + "]])\n" +
					"  Log:Write(\"ONDISK \" .. tostring(f ~= nil))\n" +
					"  Game:PreventAutosaves()  Log:Write(\"MARK prevented\")\n" +
					"elseif n == 1950 then Game:AllowAutosaves()  Game:ReachedEndGameSave(true)\n" +
					"elseif n == 2050 then Log:Write(\"MARK end\") end"));
				string output = run.Start("frames 2050", "quit");
				Assert.Contains("ONDISK true", output);
				Assert.Contains("Attempting to save game 'Autosave'", output);
				// Singleline lets . span lines. No autosave may be tried between preventing them
				// and the end mark, and that holds even after autosaves are allowed again, because
				// the end game save is reached first.
				Assert.DoesNotMatch(new Regex("MARK prevented.*'Autosave'.*MARK end", RegexOptions.Singleline), output);
				Assert.Contains("MARK end", output);
			}
		}

		[Fact]
		public void AtticDataIsWrittenOnQuitAndReadOnTheNextStart()
		{
			using (GameRun run = new GameRun(new Dictionary<string, string> { { "S0",
				"AR:Summary{ env = \"START\", bg = \"S0_BG\" }\nlocal a = Load:Attic(\"seen\")\n" +
				"Log:Write(\"ATTIC \" .. tostring(a))\nSave:Attic(\"seen\", (a or 0) + 1)" } }))
			{
				Assert.Contains("ATTIC nil", run.Start("frames 3", "quit"));
				// Attic data survives a quit, so the second start reads what the first stored.
				Assert.Contains("ATTIC 1", run.Start("frames 3", "quit"));
			}
		}

		[Fact]
		public void NewGameClearsTheGameAndGoesBackToTheStartStreams()
		{
			Dictionary<string, string> scripts = Defs(
				"if n ~= 2 then return end\n" +
				"Log:Write(\"S0 X=\" .. VarTable.X_VT .. \" KEY=\" .. tostring(Inventory:Contains(\"KEY\")) .. \" streams=\" .. table.concat(Scene:GetStreams(), \",\"))\n" +
				"if not Load:Attic(\"renewed\") then\n" +
				"  VarTable.X_VT = 5  Inventory:Add(\"KEY\")\n" +
				"  Scene:BeginStream{ stream = \"SIDE\", scene = \"SIDE_SC\", save = true, inVP = false }\n" +
				"  Scene:Change(\"S1\")\n" +
				"end");
			// The attic flag survives Game:New, so S0 does not set everything up again on the
			// second pass.
			scripts["S1"] = Scene("if n == 2 then Log:Write(\"S1 X=\" .. VarTable.X_VT)  Save:Attic(\"renewed\", true)  Game:New() end");
			using (GameRun run = new GameRun(scripts))
			{
				string output = run.Start("frames 20", "quit");
				Assert.Contains("S1 X=5", output);
				string after = output.Substring(output.IndexOf("S1 X=5"));
				// After New, the variable is back to 0, the item is gone, and SIDE has ended.
				Assert.Contains("S0 X=0 KEY=false streams=MANAGER,CHEAT,MAIN,UI", after);
			}
		}

		[Fact]
		public void SavedFloatsReadBackUnderAnotherCulture()
		{
			CultureInfo was = CultureInfo.CurrentCulture;
			try
			{
				OutputBuffer buffer = new OutputBuffer("T");
				// de-DE writes 1.5 with a decimal comma. Reading it under en-US must still give
				// 1.5.
				CultureInfo.CurrentCulture = new CultureInfo("de-DE");
				buffer.Write(1.5f);
				CultureInfo.CurrentCulture = new CultureInfo("en-US");
				buffer.InitIterator();
				Assert.Equal(1.5f, buffer.GetNextFloat());
			}
			finally
			{
				CultureInfo.CurrentCulture = was;
			}
		}
	}
}
