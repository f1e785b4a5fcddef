using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace Game.Tests
{
	/// <summary>
	/// Sound through the start: Sound ARs and the Lua Sound API over CSound, the host's sound slots,
	/// SoundMan and the stand-in's AudioSource. Clips: Beep 1 s, Tone 2 s, Music 3 s.
	/// </summary>
	public class SoundTests
	{
		static GameRun Run(string s0, string ui = null, Dictionary<string, string> files = null)
		{
			Dictionary<string, string> scripts = new Dictionary<string, string> {
				{ "S0", "AR:Summary{ env = \"START\", bg = \"S0_BG\" }\n" + s0 } };
			if (ui != null)
				scripts["UI_MAIN_SC"] = "AR:Summary{ env = \"UI\" }\n" + ui;
			files = files ?? new Dictionary<string, string>();
			files["CSV/AudioDictionary.csv"] = "Beep,Audio/Beep\nTone,Audio/Tone\nMusic,Audio/Music\n";
			GameRun run = new GameRun(scripts, files);
			Wav(run, "Beep", 1);
			Wav(run, "Tone", 2);
			Wav(run, "Music", 3);
			return run;
		}

		// 8-bit mono PCM at 100 bytes a second.
		static void Wav(GameRun run, string name, int seconds)
		{
			int n = 100 * seconds;
			MemoryStream ms = new MemoryStream();
			BinaryWriter w = new BinaryWriter(ms);
			w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + n);
			w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16);
			w.Write((short)1); w.Write((short)1); w.Write(100); w.Write(100); w.Write((short)1); w.Write((short)8);
			w.Write(Encoding.ASCII.GetBytes("data")); w.Write(n); w.Write(new byte[n]);
			Directory.CreateDirectory(Path.Combine(run.Root, "Audio"));
			File.WriteAllBytes(Path.Combine(run.Root, "Audio", name + ".wav"), ms.ToArray());
		}

		[Fact]
		public void SoundArPlaysOnItsChannelLoopsAndRunsOnDoneWhenItStops()
		{
			using (GameRun run = Run(@"
s = AR:Sound{ sounds = 'Beep', channel = 'AMBIENT1', volume = 0.8,
  OnDone = function(self) Log:Write(string.format('beep done %.1f', Scene.time)) end }
l = AR:Sound{ sounds = 'Beep', channel = 'AMBIENT2', loop = true }
fx = AR:Sound{ sounds = 'Beep', channel = 'FX1', loop = true }
AR:Timer{ duration = 0.5, OnDone = function(self)
  Log:Write(string.format('half %s %.2f', tostring(s.done), Sound:GetVolume('AMBIENT1'))) end }
AR:Timer{ duration = 2.5, OnDone = function(self)
  Log:Write('loops playing ' .. tostring(not l.done) .. ' ' .. tostring(not fx.done)) end }"))
			{
				string output = run.Start("frames 90", "quit");
				Assert.Contains("half false 0.36", output);   // 0.8 x effects group 0.45
				Assert.Contains("beep done 1.0", output);
				Assert.Contains("loops playing true true", output);   // FX1 plays one-shots, but a loop loops
			}
		}

		[Fact]
		public void SoundArPicksOneOfItsSoundsAtRandom()
		{
			using (GameRun run = Run(@"
picked = {}
for i = 1, 8 do
  for _, ch in ipairs{ 'AMBIENT' .. i, 'FX' .. i } do
    picked[AR:Sound{ sounds = { 'Beep', 'Tone' }, channel = ch }.duration] = true
  end
end
Log:Write('picked ' .. tostring(picked[1]) .. ' ' .. tostring(picked[2]))
r = AR:Sound{ sounds = { 'Beep', 'Tone' }, channel = 'NPCVOICE',
  OnDone = function(self) Log:Write(string.format('%s done %.0f after %.0f', table.concat(self.sounds, ','), Scene.time, self.duration)) end }"))
			{
				string output = run.Start("frames 80", "quit");
				Assert.Contains("picked true true", output);
				Assert.Matches("BEEP,TONE done (1 after 1|2 after 2)", output);
			}
		}

		[Fact]
		public void SoundArOwnsItsChannelSoVolumeAndPauseReachIt()
		{
			using (GameRun run = Run(@"
s = AR:Sound{ sounds = 'Beep', channel = 'AMBIENT1', volume = 0.8,
  OnDone = function(self) Log:Write(string.format('beep done %.1f', Scene.time)) end }
AR:Sound{ sounds = 'Tone', channel = 'AMBIENT1', active = false }   -- not started: owns nothing
AR:Timer{ duration = 0.3, OnDone = function(self)
  s.volume = 0.5
  Log:Write(string.format('volume %.3f', Sound:GetVolume('AMBIENT1'))) end }", @"
AR:Timer{ duration = 0.4, OnDone = function(self) Message:Send('MAIN', 'Pause') end }
AR:Timer{ duration = 2.4, OnDone = function(self) Message:Send('MAIN', 'Play') end }"))
			{
				string output = run.Start("frames 120", "quit");
				Assert.Contains("volume 0.225", output);
				// 0.4 s played, 2 s paused, the rest after: not done on resume at 2.4.
				Assert.Contains("beep done 3.1", output);
			}
		}

		[Fact]
		public void ASoundWhoseChannelAnotherArTakesIsPreemptedAndDone()
		{
			using (GameRun run = Run(@"
a = AR:Sound{ sounds = 'Music', channel = 'THEME',
  OnDone = function(self) Log:Write(string.format('music done %.1f preempted %s', Scene.time, tostring(self.preempted))) end }
b = AR:Sound{ sounds = 'Tone', channel = 'THEME', active = false }
AR:Timer{ duration = 1, OnDone = function(self) b.active = true end }
AR:Timer{ duration = 1.2, OnDone = function(self)
  a.volume = 0.2
  Log:Write(string.format('tone %.2f', Sound:GetVolume('THEME'))) end }"))
			{
				string output = run.Start("frames 40", "quit");
				Assert.Contains("music done 1.1 preempted true", output);
				Assert.Contains("tone 0.75", output);   // the music's volume no longer reaches the channel
			}
		}

		[Fact]
		public void SilenceStopsWhatTheChannelPlays()
		{
			using (GameRun run = Run(@"
v = AR:Sound{ sounds = 'Tone', channel = 'NPCVOICE',
  OnDone = function(self) Log:Write(string.format('voice done %.1f', Scene.time)) end }
sil = AR:Sound{ sounds = 'Silence', channel = 'NPCVOICE', active = false,
  OnDone = function(self) Log:Write(string.format('silence done %.1f', Scene.time)) end }
AR:Timer{ duration = 1, OnDone = function(self) sil:Restart() end }"))
			{
				string output = run.Start("frames 100", "quit");
				Assert.Contains("silence done 1.0", output);
				Assert.Contains("voice done 1.1", output);
			}
		}

		[Fact]
		public void EffectsGroupHoldsEffectsChannelsAndMasterVolumeDoesNotCompound()
		{
			using (GameRun run = Run(@"
AR:Sound{ sounds = 'Music', channel = 'THEME', loop = true }
AR:Sound{ sounds = 'Beep', channel = 'FX2', loop = true }
AR:Sound{ sounds = 'Beep', channel = 'NPCVOICE', loop = true }
function vols(tag)
  Log:Write(string.format('%s theme %.2f fx2 %.2f voice %.2f', tag, Sound:GetVolume('THEME'), Sound:GetVolume('FX2'), Sound:GetVolume('NPCVOICE')))
end
AR:Timer{ duration = 0.2, OnDone = function(self)
  vols('start')
  Sound:SetGroupVolume('EFFECTS', 0)
  Sound:SetGroupVolume('MUSIC', 0)
  Sound:SetGroupVolume('MUSIC', 0.5)
  Sound:SetGroupVolume('MUSIC', 0.5)
  vols('after')
end }"))
			{
				string output = run.Start("frames 10", "quit");
				Assert.Contains("start theme 0.75 fx2 0.45 voice 1.00", output);
				Assert.Contains("after theme 0.50 fx2 0.00 voice 1.00", output);
			}
		}

		[Fact]
		public void GroupVolumesAreKeptBetweenRuns()
		{
			using (GameRun run = Run(@"
Log:Write(string.format('groups %.2f %.2f %.2f', Sound:GetGroupVolume('VOICE'), Sound:GetGroupVolume('MUSIC'), Sound:GetGroupVolume('EFFECTS')))
AR:Sound{ sounds = 'Music', channel = 'THEME', loop = true }
AR:Timer{ duration = 0.2, OnDone = function(self)
  Log:Write(string.format('theme %.2f', Sound:GetVolume('THEME')))
  Sound:SetGroupVolume('MUSIC', 0.29)
  Sound:SetGroupVolume('EFFECTS', 0)
end }"))
			{
				string first = run.Start("frames 10", "quit");
				Assert.Contains("groups 1.00 0.75 0.45", first);
				Assert.Contains("theme 0.75", first);
				string second = run.Start("frames 10", "quit");
				Assert.Contains("groups 1.00 0.29 0.00", second);
				Assert.Contains("theme 0.29", second);
				Assert.Contains("groups 1.00 0.29 0.00", run.Start("frames 2", "quit"));
			}
		}

		[Fact]
		public void StackingButtonPlaysItsClickSoundOnFx1()
		{
			using (GameRun run = Run(@"
Game:CreateStackingPuzzle(false)
AR:Timer{ duration = 1, OnDone = function(self) Log:Write(string.format('fx1 %.4f', Sound:GetVolume('FX1'))) end }",
				files: new Dictionary<string, string> { { "Prefabs/Stacking/StackingPuzzle.prefab", @"StackingPuzzle
  leftPost = @LeftPost
  rightPost = @RightPost
  objectButtons = @Buttons
[LeftPost]
[RightPost]
[Buttons]
[DropButton]
StackingButton
  eventReceiver = @
  eventName = OnDropButtonPressed
  clickSound = Beep
" } }))
			{
				string output = run.Start("frames 10", "clickobj DropButton", "frames 30", "quit");
				Assert.Contains("fx1 0.3825", output);   // loaded at 85 % x effects group 0.45
				Assert.DoesNotContain("Cannot", output);
			}
		}
	}
}
