// The start: plays Unity's part for the game. It builds the scene objects the code finds but never
// creates, runs frames and feeds the mouse, reading one command a line from a file or standard input.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Hosting;

static class Program
{
	/// <summary>
	/// Printed for -h or --help and after an unknown command; the commands half lists what the loop
	/// in Main accepts, one per line.
	/// </summary>
	const string Usage =
		"usage: Example [--resources DIR] [--prefs FILE] [--size WxH] [--device MODEL] [COMMANDS-FILE]\n" +
		"commands: frames N | mouse X Y | press|release|click left|right | clickobj NAME |\n" +
		"          type TEXT | pause | resume | screen | quit";

	/// <summary>
	/// Options are read in order before the scene exists, each taking the next argument. Any other
	/// argument is opened as the commands file, so with several the last one wins, and with none
	/// commands come from standard input. Returns 0 on help, quit or end of input.
	/// </summary>
	static int Main(string[] args)
	{
		Host.ResourcesPath = "src/Resources";
		int width = 1024, height = 768;
		TextReader input = Console.In;
		for (int i = 0; i < args.Length; i++)
		{
			switch (args[i])
			{
				case "--resources": Host.ResourcesPath = args[++i]; break;
				case "--prefs": Host.PrefsPath = args[++i]; break;
				case "--size":
					// WxH, e.g. 800x600 gives width 800 and height 600.
					string[] wh = args[++i].Split('x');
					width = int.Parse(wh[0]); height = int.Parse(wh[1]);
					break;
				case "--device": Host.DeviceModel = args[++i]; break;
				case "-h": case "--help": Console.WriteLine(Usage); return 0;
				default: input = new StreamReader(args[i]); break;
			}
		}
		// Applied after all options, so --size takes effect before any scene object is made.
		Host.SetScreen(width, height);

		// The scene: one object holding the game's components, and the background camera.
		GameObject game = new GameObject("Game");
		game.AddComponent<UnitySound>();
		game.AddComponent<UnityText>();
		game.AddComponent<UnityAchievements>();
		UnityIAPs iaps = game.AddComponent<UnityIAPs>();
		// Inspector references of the real scene, made from prefabs when the resources have them: the purchase
		// menus (hidden) and the headphone screen.
		iaps.nagMenu = SceneObject("Prefabs/IAP/NagMenu", game);
		iaps.expiredMenu = SceneObject("Prefabs/IAP/ExpiredMenu", game);
		iaps.waitIcon = SceneObject("Prefabs/IAP/WaitIcon", game);
		iaps.errorMenu = SceneObject("Prefabs/IAP/ErrorMenu", game);
		game.AddComponent<UnityGame>().headphonesScreen = Resources.Load("Prefabs/UI_Headphones_OVL") as GameObject;
		new GameObject("CAM_Background").AddComponent<Camera>();

		string line;
		while ((line = input.ReadLine()) != null)
		{
			// At most two parts: the command word and the rest of the line, so "type hello world"
			// gives arg "hello world". Blank lines and lines starting with # are skipped.
			string[] w = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
			if (w.Length == 0 || w[0].StartsWith("#"))
				continue;
			string arg = w.Length > 1 ? w[1] : "";
			switch (w[0])
			{
				case "frames": Frames(int.Parse(arg)); break;
				case "mouse":
					// X and Y separated by one space, e.g. "mouse 120 45".
					string[] xy = arg.Split(' ');
					Host.SetMouse(float.Parse(xy[0]), float.Parse(xy[1]));
					break;
				// Each button change runs one frame so the game sees the new state; click
				// therefore spans two frames, pressed then released.
				case "press": Host.SetButton(Button(arg), true); Frames(1); break;
				case "release": Host.SetButton(Button(arg), false); Frames(1); break;
				case "click":
					Host.SetButton(Button(arg), true); Frames(1);
					Host.SetButton(Button(arg), false); Frames(1);
					break;
				case "clickobj":
					// Host.Click reports whether an object of that name was found; a frame runs
					// either way.
					if (!Host.Click(arg)) Console.WriteLine("no object " + arg);
					Frames(1);
					break;
				case "type": Host.Type(arg); Frames(1); break;
				case "pause": Host.Pause(true); break;
				case "resume": Host.Pause(false); break;
				case "screen": PrintScreen(); break;
				// Quits at once, leaving the rest of the input unread.
				case "quit": Host.Quit(); return 0;
				default: Console.WriteLine("unknown command: " + line + "\n" + Usage); break;
			}
		}
		// End of input quits the same way as the quit command.
		Host.Quit();
		return 0;
	}

	// A hidden scene object made from the prefab at path, named as the prefab, its IAPMenuButtons sending to
	// receiver; null when there is no such prefab.
	static GameObject SceneObject(string path, GameObject receiver)
	{
		UnityEngine.Object prefab = Resources.Load(path);
		if (prefab == null)
			return null;
		GameObject o = UnityEngine.Object.Instantiate(prefab) as GameObject;
		o.name = prefab.name;
		foreach (IAPMenuButton b in o.GetComponentsInChildren<IAPMenuButton>())
			b.eventReceiver = receiver;
		o.SetActive(false);
		return o;
	}

	static void Frames(int n)
	{
		for (int i = 0; i < n; i++)
			Host.Frame();
	}

	static int Button(string name)
	{
		// Only "right" maps to button 1; "left" and any other word map to 0.
		return name == "right" ? 1 : 0;
	}

	static void PrintScreen()
	{
		Console.WriteLine("--- screen ---");
		// Only active objects are listed, in Host's order. Colour and alpha appear only when the
		// material value has that type, rotation only when w is below 1 (an unrotated object has w
		// = 1), and texture offset only when it is nonzero.
		foreach (GameObject o in Host.Objects.Where(o => o.active))
		{
			Vector3 p = o.transform.position, s = o.transform.localScale;
			object c = Host.MaterialValue(o, "_Color"), a = Host.MaterialValue(o, "_Alpha");
			Quaternion q = o.transform.localRotation;
			Vector2 t = o.renderer != null ? o.renderer.material.mainTextureOffset : new Vector2(0f, 0f);
			Console.WriteLine("object {0} at ({1:0.##}, {2:0.##}, {3:0.##}) scale ({4:0.##}, {5:0.##}, {6:0.##}){7}{8}{9}{10}", o.name, p.x, p.y, p.z, s.x, s.y, s.z,
				c is Color k ? string.Format(" color ({0:0.##}, {1:0.##}, {2:0.##})", k.r, k.g, k.b) : "", a is float f ? string.Format(" alpha {0:0.##}", f) : "",
				q.w < 1f ? string.Format(" rotation ({0:0.##}, {1:0.##}, {2:0.##}, {3:0.##})", q.x, q.y, q.z, q.w) : "",
				t.x != 0f || t.y != 0f ? string.Format(" texture offset ({0:0.###}, {1:0.###})", t.x, t.y) : "");
		}
		// Sorted by name, so the listing comes out in the same order on every run.
		foreach (string name in Host.ShaderGlobalNames.OrderBy(n => n))
		{
			object v = Host.ShaderGlobal(name);
			Console.WriteLine("shader global {0} = {1}", name, v is Color g ? string.Format("({0:0.##}, {1:0.##}, {2:0.##}, {3:0.##})", g.r, g.g, g.b, g.a) : string.Format("{0:0.##}", v));
		}
		// Kinds and rects as Host recorded them, with rect values rounded to whole numbers; only
		// Label entries add their colour.
		foreach (Drawn d in Host.Drawn)
			Console.WriteLine("{0} ({1:0}, {2:0}, {3:0}, {4:0}) \"{5}\"{6}", d.Kind, d.Rect.x, d.Rect.y, d.Rect.width, d.Rect.height, d.Text,
				d.Kind == "Label" ? string.Format(" color ({0:0.##}, {1:0.##}, {2:0.##}, {3:0.##})", d.Color.r, d.Color.g, d.Color.b, d.Color.a) : "");
		Console.WriteLine("--------------");
	}
}
