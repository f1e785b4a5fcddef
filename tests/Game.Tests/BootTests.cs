/*
 * Boots the program with a one-line S0 scene, then checks that S0 ran in stream MAIN, that the
 * printed screen shows the "Adventure" title and an S0_BG object, and that nothing printed
 * "Error".
 */
using System.Collections.Generic;
using Xunit;

namespace Game.Tests
{
	public class BootTests
	{
		[Fact]
		public void BootsToFirstSceneInStreamMainAndDrawsTheTitle()
		{
			using (GameRun run = new GameRun(new Dictionary<string, string> {
				{ "S0", "AR:Summary{ env = \"START\", bg = \"S0_BG\" }\nLog:Write(\"S0 running in \" .. Scene.streamName)" } }))
			{
				string output = run.Start("frames 5", "screen", "quit");
				Assert.Contains("S0 running in MAIN", output);
				Assert.Contains("\"Adventure\"", output);
				Assert.Matches("object S0_BG[0-9]* at", output);
				Assert.DoesNotContain("Error", output);
			}
		}
	}
}
