using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Hosting;
using Xunit;

namespace Game.Tests
{
	public class FrontEndTests
	{
		// S0 with a background and the scene's own lines; files are laid on top of the boot data.
		static GameRun Run(string s0, Dictionary<string, string> files = null, Dictionary<string, string> scripts = null)
		{
			// Any S0 the caller put in scripts is overwritten, so every test's S0 starts with the
			// START summary and the S0_BG background.
			scripts = scripts ?? new Dictionary<string, string>();
			scripts["S0"] = "AR:Summary{ env = \"START\", bg = \"S0_BG\" }\n" + s0;
			return new GameRun(scripts, files);
		}

		/// <summary>
		/// A hotspot covering the default 1024x768 screen that logs on a left-button release, so it
		/// shows whether a click got through to the scene.
		/// </summary>
		const string ClickLogger = "AR:Hotspot{ onScreen = Rect:LTWH(0, 0, 1024, 768), OnLeftUp = function(self) Log:Write(\"clicked\") end }\n";

		[Fact]
		public void AchievementsUnlockAndClearAllAreKeptInPlayerPrefsOverStarts()
		{
			// The ids are given as Gold and Silver and read back as GOLD, SILVER and by any
			// casing. The first start finds gold locked and unlocks it. The second finds it
			// unlocked from prefs and clears everything.
			using (GameRun run = Run("Achievements:InitIDs{ \"Gold\", \"Silver\" }\n" +
				"Log:Write(\"ids \" .. table.concat(Achievements:GetIDs(), \",\") .. \" gold \" .. tostring(Achievements.Gold) .. \" silver \" .. tostring(Achievements.silver))\n" +
				"if Achievements.Gold then Achievements:ClearAll() else Achievements:Unlock(\"gold\") end\n" +
				"Log:Write(\"now gold \" .. tostring(Achievements.GOLD))"))
			{
				string first = run.Start("frames 2", "quit");
				Assert.Contains("ids GOLD,SILVER gold false silver false", first);
				Assert.Contains("now gold true", first);
				string second = run.Start("frames 2", "quit");
				Assert.Contains("gold true silver false", second);
				Assert.Contains("now gold false", second);
				// After ClearAll, the prefs entry is still written, with the value 0.
				Assert.Contains("AchievementUnlockedGOLD\t0", File.ReadAllText(run.PrefsFile));
			}
		}

		[Fact]
		public void PurchaseAgainstTheBillingStandInFailsIntoTheErrorMenuAndTheTrialCountsDown()
		{
			using (GameRun run = Run("Game:AllowAutosaves()\nGame:StartTrialTimer()\nn = 0\n" +
				"AR:Override{ Run = function(self) n = n + 1\n if n == 10 then Game:PurchaseFullGame() end\n" +
				" if n == 14 then Log:Write(\"unlocked after purchase \" .. tostring(Game.isFullGameUnlocked)) end end }"))
			{
				// screens[1] follows 15 frames, by which time the purchase at the 10th Run has
				// failed. screens[2] follows the ErrorClose click and 60 more frames.
				string output = run.Start("frames 15", "screen", "clickobj ErrorClose", "frames 60", "screen", "quit");
				string[] screens = GameRun.Screens(output);
				Assert.Contains("unlocked after purchase false", output);
				Assert.Contains("object ErrorMenu", screens[1]);
				Assert.Contains("\"Purchase not completed: no payment (billing stand-in)\" color (1, 1, 1, 1)", screens[1]);
				Assert.DoesNotContain("ErrorMenu", screens[2]);
				// The pattern accepts 3590 to 3599 with a fraction, so the saved trial time had
				// run down by less than ten seconds from at most 3600.
				Assert.Matches("TrialTimeRemaining\t359[0-9][.]", File.ReadAllText(run.PrefsFile));
			}
		}

		[Fact]
		public void TrialNagsThenExpiresAndAnEmptyRestoreKeepsTheExpiredMenuLocking()
		{
			// A hotspot takes one click; the left one is clicked after the nag, the right one after the restore.
			using (GameRun run = Run("Game:StartTrialTimer()\n" +
				"AR:Hotspot{ onScreen = Rect:LTWH(0, 0, 512, 768), OnLeftUp = function(self) Log:Write(\"left clicked\") end }\n" +
				"AR:Hotspot{ onScreen = Rect:LTWH(512, 0, 512, 768), OnLeftUp = function(self) Log:Write(\"right clicked\") end }"))
			{
				// Written after the copy and before Start, so the run begins with 2 seconds of
				// trial left and one nag remaining.
				run.Write("prefs.txt", "f\tTrialTimeRemaining\t2\ni\tTrialNagsRemaining\t1\n");
				// At 1/30 s a frame, 70 frames is about 2.33 s, which is past the 2 s left. The
				// ExpiredMenu is up when the restore fails, and it must stop the right hotspot
				// from firing on both later clicks.
				string output = run.Start("frames 3", "screen", "clickobj NagClose", "mouse 100 400", "click left", "frames 70", "screen",
					"clickobj ExpiredRestore", "frames 3", "mouse 900 400", "click left", "clickobj ErrorClose", "click left", "quit");
				string[] screens = GameRun.Screens(output);
				Assert.Contains("object NagMenu", screens[1]);
				Assert.DoesNotContain("ExpiredMenu", screens[1]);
				Assert.Contains("left clicked", screens[1]);
				Assert.Contains("object ExpiredMenu", screens[2]);
				Assert.Contains("error: There are no valid purchases to restore.", output);
				Assert.DoesNotContain("right clicked", output);
			}
		}

		[Fact]
		public void AppPauseInGameStartsThePopupStreamAndPausesTheTrialUntilResumed()
		{
			using (GameRun run = Run("AR:Overlay{ ovl = \"INGAME\", source = Rect:LTWH(0, 0, 50, 50), onScreen = Rect:LTWH(0, 0, 50, 50) }\nGame:StartTrialTimer()",
				null, new Dictionary<string, string> { { "UI_Menu_SC", "AR:Summary{ env = \"UI\" }\nLog:Write(\"popup in \" .. Scene.streamName)\n" +
					"AR:Hotspot{ onScreen = Rect:LTWH(0, 0, 1024, 768), OnLeftUp = function(self) Game:ResumeTrialTimer() end }" } }))
			{
				// The overlay's piece carries InGameTag; with it present, pause is expected to
				// start the popup stream.
				run.AddPiece("INGAME", "tag = InGameTag");
				run.Write("prefs.txt", "f\tTrialTimeRemaining\t1\ni\tTrialNagsRemaining\t0\n");
				// 60 frames is 2 s while paused, yet the trial of 1 s has not expired. After
				// resume, the click lands on the popup's full-screen hotspot, which calls
				// Game:ResumeTrialTimer. 40 frames (about 1.33 s) then runs the trial out.
				string[] screens = GameRun.Screens(run.Start("frames 5", "pause", "frames 60", "screen", "resume", "mouse 500 400", "click left", "frames 40", "screen", "quit"));
				// screens[0] is the output before the first screen dump, which is where the popup
				// logged its stream.
				Assert.Contains("popup in MAINMENUPOPUP", screens[0]);
				Assert.DoesNotContain("ExpiredMenu", screens[1]);
				Assert.Contains("object ExpiredMenu", screens[2]);
			}
		}

		[Fact]
		public void HeadphoneScreenLocksTheGameFadesOnAClickAndReportsDone()
		{
			using (GameRun run = Run("Game:ShowHeadphonesScreen()\n" + ClickLogger +
				"local done = false\nAR:Override{ Run = function(self) if Game.isHeadphoneScreenDone ~= done then done = true Log:Write(\"headphones done\") end end }"))
			{
				string output = run.Start("frames 3", "screen", "mouse 500 400", "click left", "frames 10", "screen", "frames 20", "screen", "click left", "quit");
				string[] screens = GameRun.Screens(output);
				// The label is centred: 205 + 614/2 = 512 across 1024, and 346 + 77/2 = 384.5 down
				// 768.
				Assert.Contains("Label (205, 346, 614, 77) \"Headphones recommended\" color (1, 1, 1, 1)", screens[1]);
				Assert.Contains("\"Headphones recommended\" color (1, 1, 1, 0.63)", screens[2]);
				Assert.Contains("headphones done", screens[2]);
				Assert.DoesNotContain("UI_Headphones_OVL", screens[3]);
				// Only one click reaches the full-screen hotspot: the one after the headphone
				// screen has gone. The click that starts the fade is taken by that screen.
				Assert.Single(Regex.Matches(output, "clicked: clicked"));
				Assert.DoesNotContain("clicked", screens[1]);
			}
		}

		[Fact]
		public void OnboardMessageShowsOnceUntilANewGame()
		{
			using (GameRun run = Run("Game:ShowOnboardScreen(\"OB_Tasklist\")\nn = 0\n" +
				"AR:Override{ Run = function(self) n = n + 1\n if n == 10 then Game:ShowOnboardScreen(\"OB_Tasklist\") end\n if n == 20 then Game:New() end end }",
				new Dictionary<string, string> { { "Prefabs/Onboarding/OB_Tasklist.prefab", "" } }))
			{
				// The first click dismisses the message. The second ShowOnboardScreen, at the 10th
				// Run, must not bring it back, but after Game:New at the 20th Run it is expected
				// on screen again.
				string[] screens = GameRun.Screens(run.Start("frames 3", "screen", "click left", "frames 10", "screen", "frames 12", "screen", "quit"));
				Assert.Contains("object OB_Tasklist(Clone)", screens[1]);
				Assert.DoesNotContain("OB_Tasklist", screens[2]);
				Assert.Contains("object OB_Tasklist(Clone)", screens[3]);
			}
		}

		[Fact]
		public void InteractionSparkleShowsTheSparkOnboardMessageAfterItsBurst()
		{
			using (GameRun run = Run("AR:Overlay{ ovl = \"SPARKLY\", source = Rect:LTWH(0, 0, 50, 50), onScreen = Rect:LTWH(100, 100, 50, 50) }",
				new Dictionary<string, string> { { "Prefabs/VFX/vfx_interaction.prefab", "[Burst]\nParticleSystem" }, { "Prefabs/Onboarding/OB_SPARK.prefab", "" } }))
			{
				// The sparkle piece runs the interaction effect at a manual rate. The test expects
				// OB_SPARK only after the burst effect has been on screen.
				run.AddPiece("SPARKLY", "VfxInteractionScript\n  useManualRate = true");
				string[] screens = GameRun.Screens(run.Start("frames 20", "screen", "frames 30", "screen", "quit"));
				Assert.Contains("object vfx_interaction(Clone)", screens[1]);
				Assert.DoesNotContain("OB_SPARK", screens[1]);
				Assert.Contains("object OB_SPARK(Clone)", screens[2]);
			}
		}

		[Fact]
		public void UiFrameSideDefaultsPerDeviceIsKeptAndLaysOutTheNextStart()
		{
			using (GameRun run = Run("Log:Write(\"frame right \" .. tostring(Game.uiFrameRight) .. \", kindle \" .. tostring(Game.IsKindle))\n" +
				"AR:Hotspot{ onScreen = Rect:LTWH(0, 0, 1024, 768), OnLeftUp = function(self) Game:SetUiFrameRight(false) end }"))
			{
				// Size is kept for all three starts below, and only Device changes.
				run.Size = "1280x800";
				run.Device = "Amazon KFTT";
				Assert.Contains("frame right false, kindle true", run.Start("frames 2", "quit"));
				run.Device = null;
				string right = run.Start("frames 3", "screen", "mouse 500 400", "click left", "quit");
				Assert.Contains("frame right true, kindle false", right);
				Assert.Matches("object S0_BG[0-9]+ at \\(-16.46,", right);
				string left = run.Start("frames 3", "screen", "quit");
				Assert.Contains("frame right false", left);
				// With the frame on the left, the background sits 0.92 further right than in the
				// right-frame layout, at -15.54 against -16.46.
				Assert.Matches("object S0_BG[0-9]+ at \\(-15.54,", left);
			}
		}

		[Fact]
		public void ColourControlsScrollTextureAndStepRotationSetTheirValuesEachFrame()
		{
			using (GameRun run = Run("AR:Overlay{ ovl = \"GRADE\", source = Rect:LTWH(0, 0, 50, 50), onScreen = Rect:LTWH(0, 0, 50, 50) }"))
			{
				run.AddPiece("GRADE",
					"BackgroundColorControls\n  Brightness = 0.1\n  Tint = 1 0.5 0.25 1\nCharacterColorControls\n  Contrast = 1.2\n" +
					"GlobalColorControls\n  InGamma = 0.9\nMovieColorControls\n  OutGamma = 1.1\n  Tint = 0 1 0 1\n" +
					"[Water]\nMeshRenderer\nScrollTexture\n  scrollSpeed = 50 10\n[Hand]\nIncrementalRotation\n  degreesToRotate = 30\n  rotationTick = 0.4");
				string output = run.Start("frames 32", "screen", "quit");
				// _bgContrast is expected at 1 although no control sets it.
				foreach (string s in new[] { "_bgBrightness = 0.1", "_bgTint = (1, 0.5, 0.25, 1)", "_bgContrast = 1", "_charContrast = 1.2",
					"_inGamma = 0.9", "_movOutGamma = 1.1", "_movTint = (0, 1, 0, 1)" })
					Assert.Contains("shader global " + s + "\n", output);
				// 31 updates of 1/30 s: the texture moves 0.5 and 0.1 a second, the hand turns 30 degrees every 0.4 s.
				Assert.Contains("texture offset (0.517, 0.103)", output);
				// About 1.03 s holds two full 0.4 s ticks, so the hand has turned 60 degrees.
				// About z that is (0, 0, sin(-30°), cos 30°) = (0, 0, -0.5, 0.87), where the minus
				// sign is a clockwise turn.
				Assert.Contains("rotation (0, 0, -0.5, 0.87)", output);
			}
		}

		// The one test that boots the game in this process: only here can a test's own call tell the billing
		// stand-in that the full game was bought.
		[Fact]
		public void InProcess_APurchaseBillingReportsUnlocksTheFullGameAndStopsTheTrial()
		{
			using (GameRun run = Run("Game:StartTrialTimer()\nn = 0\nAR:Override{ Run = function(self) n = n + 1 if n == 10 then Game:PurchaseFullGame() end end }"))
			{
				// Host state lives in statics, so it is reset before the run's resources folder
				// and prefs file are pointed at.
				Host.Reset();
				Host.ResourcesPath = run.Root;
				Host.PrefsPath = run.PrefsFile;
				try
				{
					GameObject game = new GameObject("Game");
					game.AddComponent<UnitySound>();
					game.AddComponent<UnityText>();
					game.AddComponent<UnityAchievements>();
					UnityIAPs iaps = game.AddComponent<UnityIAPs>();
					// Must match the SKU that SetPurchasedForTest marks below.
					iaps.fullGameSKU = "full_game";
					game.AddComponent<UnityMetrics>();
					game.AddComponent<UnityGame>();
					new GameObject("CAM_Background").AddComponent<Camera>();
					for (int i = 0; i < 5; i++)
						Host.Frame();
					GoogleIAB.SetPurchasedForTest("full_game");
					// The purchase is marked but not yet asked for, because PurchaseFullGame is
					// called only at the 10th Run.
					Assert.False(ExternalInterface.IsFullGameUnlocked());
					// Five frames have already counted the trial down below 3600.
					Assert.True(iaps.GetTimeRemaining() < 3600f);
					for (int i = 0; i < 10; i++)
						Host.Frame();
					Assert.True(ExternalInterface.IsFullGameUnlocked());
					float left = iaps.GetTimeRemaining();
					Host.Frame();
					// Exact equality: once the game is unlocked, one more frame leaves the trial
					// time where it was.
					Assert.Equal(left, iaps.GetTimeRemaining());
				}
				finally
				{
					// The game exits, which empties the core's systems for in-process tests that follow.
					LORMETRO.Systems.Lever.Game.Exit();
					Host.Frame();
					// The test's purchase is cleared so that a later in-process run does not start
					// with the full game already bought.
					GoogleIAB.ClearPurchasesForTest();
					Host.Reset();
				}
			}
		}
	}
}
