using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
	/// <summary>
	/// Runs the start (the example program) on a copy of the boot data in src/Resources with the test's own
	/// scripts and files laid on top, feeding it commands and returning what it printed. The core keeps its
	/// state in statics, as a game process does, so every run is a process of its own; runs over the same
	/// folder share the saved PlayerPrefs, as two starts of the program do.
	/// </summary>
	public sealed class GameRun : IDisposable
	{
		public readonly string Root;

		public GameRun(Dictionary<string, string> scripts = null, Dictionary<string, string> files = null)
		{
			Root = Path.Combine(Path.GetTempPath(), "gametest-" + Guid.NewGuid().ToString("N"));
			CopyDir(Path.Combine(RepoRoot, "src", "Resources"), Root);
			if (scripts != null)
				foreach (KeyValuePair<string, string> s in scripts)
					Write("LuaScripts/" + s.Key + ".lua", s.Value);
			if (files != null)
				foreach (KeyValuePair<string, string> f in files)
					Write(f.Key, f.Value);
		}

		public void Write(string path, string text)
		{
			string p = Path.Combine(Root, path);
			Directory.CreateDirectory(Path.GetDirectoryName(p));
			File.WriteAllText(p, text);
		}

		/// <summary>Adds the scene piece name: Prefabs/name.prefab holding the text, listed in CSV/Prefabs.</summary>
		public void AddPiece(string name, string prefab)
		{
			Write("Prefabs/" + name + ".prefab", prefab);
			File.AppendAllText(Path.Combine(Root, "CSV", "Prefabs.csv"), name + ",Prefabs/" + name + "\n");
		}

		/// <summary>The output cut at each printed screen: [0] is what came before the first.</summary>
		public static string[] Screens(string output)
		{
			return output.Split("--- screen ---");
		}

		public string PrefsFile { get { return Path.Combine(Root, "prefs.txt"); } }

		/// <summary>Screen size of the next starts as "WxH"; null is the start's own 1024x768.</summary>
		public string Size;

		/// <summary>Device model of the next starts; null is the stand-in's own.</summary>
		public string Device;

		/// <summary>Starts the program, runs the commands (one a line) and returns its output.</summary>
		public string Start(params string[] commands)
		{
			string cmds = Path.Combine(Root, "commands.txt");
			File.WriteAllLines(cmds, commands);
			string config = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent.Name;
			string exe = Path.Combine(RepoRoot, "example", "bin", config, "net10.0", "Example.dll");
			ProcessStartInfo psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
			foreach (string a in new[] { exe, "--resources", Root, "--prefs", PrefsFile, cmds })
				psi.ArgumentList.Add(a);
			if (Size != null)
				foreach (string a in new[] { "--size", Size })
					psi.ArgumentList.Add(a);
			if (Device != null)
				foreach (string a in new[] { "--device", Device })
					psi.ArgumentList.Add(a);
			using (Process p = Process.Start(psi))
			{
				var err = p.StandardError.ReadToEndAsync();
				var output = p.StandardOutput.ReadToEndAsync();
				bool ended = p.WaitForExit(60000);
				if (!ended)
					p.Kill(true);
				Assert.True(ended, "the program did not end");
				return output.Result + err.Result;
			}
		}

		public void Dispose()
		{
			Directory.Delete(Root, true);
		}

		public static readonly string RepoRoot = FindRoot();

		static string FindRoot()
		{
			string dir = AppContext.BaseDirectory;
			while (!File.Exists(Path.Combine(dir, "Game.sln")))
				dir = Path.GetDirectoryName(dir);
			return dir;
		}

		static void CopyDir(string from, string to)
		{
			foreach (string d in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
				Directory.CreateDirectory(d.Replace(from, to));
			Directory.CreateDirectory(to);
			foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
				File.Copy(f, f.Replace(from, to));
		}
	}
}
