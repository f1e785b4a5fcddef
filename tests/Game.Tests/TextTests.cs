using System.Collections.Generic;
using System.Linq;
using LORMETRO;
using LORMETRO.Text;
using UnityEngine;
using UnityEngine.Hosting;
using Xunit;

namespace Game.Tests
{
	public class TextTests
	{
		// Font 4 (the one text has without a <f> tag) is Tahoma20: 10 px a glyph, 24 px a line on the stand-in;
		// font 0 is Arial18: 6.5 px, 16 px a line. Colour 0 white, colour 1 red.
		static GameRun Run(string scene, string autotext = "")
		{
			return new GameRun(new Dictionary<string, string> {
				{ "Fonts_SC", "FontsBoot:Init{ { name = \"Arial18\", file = \"Arial\", number = 0 }, { name = \"Tahoma20\", file = \"Tahoma\", number = 4 } }\n" +
					"FontColorsInit:Create{ [0] = Color:New(255, 255, 255, 255), [1] = Color:New(255, 255, 0, 0) }" },
				{ "AutotextBoot_SC", "AutotextBoot:Load{ \"Texts_SC\" }" },
				{ "Texts_SC", "AutotextInit:Create{ " + autotext + " }" },
				{ "S0", "AR:Summary{ env = \"START\", bg = \"S0_BG\" }\n" + scene } });
		}

		const string Hello = "HELLO = \"<b>Hi</b> there<n><hc>Mid <c1>red\"";

		[Fact]
		public void AutotextMarkupIsLaidOutInItsRectWithBootFontsAndColours()
		{
			using (GameRun run = Run("AR:Text{ text = \"ALL\", onScreen = Rect:LTRB(100, 100, 300, 200) }\n" +
				"AR:Text{ text = \"BOT\", onScreen = Rect:LTRB(400, 100, 600, 200) }",
				"ALL = \"<bg-box><vc><i>Box</i> <f0>small<n><hr><c1>right\", BOT = \"<vb>bottom\""))
			{
				string output = run.Start("frames 3", "screen", "quit");
				Assert.Contains("Box (95, 134, 100, 25) \"\"", output);
				Assert.Contains("Label (100, 134, 90, 24) \"Box small\" color (1, 1, 1, 1)", output);
				Assert.Contains("Label (268, 154, 33, 16) \"right\" color (1, 0, 0, 1)", output);
				Assert.Contains("Label (400, 180, 60, 24) \"bottom\"", output);
			}
		}

		[Fact]
		public void LinesWrapOnTrueWordWidthsAndAlignByTheirOwnParagraph()
		{
			using (GameRun run = Run("AR:Text{ text = \"WRAP\", onScreen = Rect:LTRB(0, 300, 70, 400) }\n" +
				"AR:Text{ text = \"TITLE\", onScreen = Rect:LTRB(600, 10, 800, 200) }",
				"WRAP = \"ab cde\", TITLE = \"<hc>Title<n><hl>left text\""))
			{
				string output = run.Start("frames 3", "screen", "quit");
				Assert.Contains("Label (0, 300, 60, 24) \"ab cde\"", output);
				Assert.Contains("Label (600, 30, 90, 24) \"left text\"", output);
			}
		}

		[Fact]
		public void RenderStartIdxAndRenderLenDrawOnlyTheirCharactersInPlace()
		{
			using (GameRun run = Run("AR:Text{ text = \"HELLO\", onScreen = Rect:LTRB(100, 10, 300, 200), renderLen = 5 }\n" +
				"q = AR:Text{ text = \"HELLO\", onScreen = Rect:LTRB(400, 10, 600, 200) }\nq.renderStartIdx = 3\nq.renderLen = 8\n" +
				"AR:Text{ text = \"HELLO\", onScreen = Rect:LTRB(400, 500, 600, 600), renderLen = 0 }", Hello))
			{
				string output = run.Start("frames 3", "screen", "quit");
				string[] labels = output.Split('\n').Where(l => l.StartsWith("Label")).ToArray();
				Assert.Equal(new[] { "Label (100, 10, 80, 24) \"Hi th\"", "Label (430, 10, 80, 24) \"there\"", "Label (433, 30, 70, 24) \"Mi\"" },
					labels.Select(l => l.Substring(0, l.IndexOf(" color"))));
			}
		}

		[Fact]
		public void TextFadesWithItsHub()
		{
			using (GameRun run = Run("f = AR:Text{ text = \"HELLO\", onScreen = Rect:LTRB(0, 300, 200, 400) }\nf:Blend(\"alpha\", 0, 1)", Hello))
			{
				string output = run.Start("frames 16", "screen", "frames 30", "screen", "quit");
				Assert.Contains("\"Hi there\" color (1, 1, 1, 0.47)", output);
				Assert.Contains("\"Hi there\" color (1, 1, 1, 0)", output);
			}
		}

		[Fact]
		public void TextWithoutAutotextIsShownAsWritten()
		{
			using (GameRun run = Run("AR:Text{ text = \"HELLO\", useAutotext = false, onScreen = Rect:LTRB(600, 500, 800, 600) }", Hello))
			{
				string output = run.Start("frames 3", "screen", "quit");
				Assert.Contains("Label (600, 500, 50, 24) \"HELLO\"", output);
				Assert.DoesNotContain("Hi there", output);
			}
		}

		const string Box = "AR:EditBox{ onScreen = Rect:LTRB(100, 200, 300, 230),\n" +
			"  OnEdit = function(self) Log:Write(\"OnEdit [\" .. self.enteredString .. \"]\") end,\n" +
			"  OnClicked = function(self) Log:Write(\"OnClicked\") end }";

		[Fact]
		public void EditBoxDrawsItsAreaAndReportsTypingAndClicks()
		{
			using (GameRun run = Run(Box))
			{
				string output = run.Start("frames 3", "type hello", "frames 1", "screen", "mouse 150 553", "click left", "type", "frames 1", "screen", "quit");
				Assert.Contains("OnEdit [hello]", output);
				Assert.Contains("TextArea (100, 200, 200, 30) \"hello\"", output);
				Assert.Contains("Label (100, 200, 33, 16) \"hello\"", output);
				int clicked = output.IndexOf("OnClicked");
				Assert.True(clicked > 0 && output.IndexOf("OnEdit []") > clicked, output);
				Assert.Contains("TextArea (100, 200, 200, 30) \"\"", output.Substring(clicked));
			}
		}

		[Fact]
		public void EditBoxAreaIsScaledToTheScreenAsItsTextIs()
		{
			using (GameRun run = Run(Box))
			{
				run.Size = "2048x1536";
				string output = run.Start("frames 3", "type hi", "frames 1", "screen", "quit");
				Assert.Contains("Label (200, 400, 26, 31) \"hi\"", output);
				Assert.Contains("TextArea (200, 400, 400, 60) \"hi\"", output);
				run.Size = "1920x1080";
				output = run.Start("frames 3", "type hi", "frames 1", "screen", "quit");
				Assert.Contains("Label (231, 270, 18, 21) \"hi\"", output);
				Assert.Contains("TextArea (231, 270, 270, 41) \"hi\"", output);
			}
		}

		// In process: the parsers measure with the font the text layer registers for id 4 (Tahoma20, 10 px a
		// glyph, 20 high) and colour 0, added through the slots UnityText registers when it starts.
		static void RegisterFont()
		{
			new GameObject("text").AddComponent<UnityText>();
			Host.Frame();
			ExternalInterface.AddFont(4, "Tahoma20");
			ExternalInterface.AddFontColor(0, new NancyColor(255, 255, 255, 255));
		}

		[Fact]
		public void MarkupParserTurnsTagsIntoTextAndStyles()
		{
			MarkupParser m = new MarkupParser("<b>Hi</b> there<n><HC>Mid");
			Assert.Equal("Hi there\nMid", m.OutText().Substring(0, m.OutTextLen()));
			Assert.True(m.BoldAt(0));
			Assert.False(m.BoldAt(2));
			Assert.Equal(HorzAlign.Left, m.HorzAlignAt(8));
			Assert.Equal(HorzAlign.Center, m.HorzAlignAt(9));
			Assert.Equal(4u, m.FontAt(0));
			Assert.Equal(VertAlign.Top, m.VertAlign());

			m = new MarkupParser("<bg-box>ab<f200>c<c3>d <F2><i>e<vb>");
			Assert.Equal("abcd e", m.OutText().Substring(0, m.OutTextLen()));
			Assert.Equal(127u, m.FontAt(2));
			Assert.Equal(3u, m.ColorAt(3));
			Assert.Equal(2u, m.FontAt(5));
			Assert.True(m.ItalicAt(5));
			Assert.True(m.BackgroundBoxAt(0));
			Assert.False(m.BackgroundBoxAt(1));
			Assert.Equal(VertAlign.Bottom, m.VertAlign());

			// Symbols are text as punctuation is.
			m = new MarkupParser("Cost: $5 + 2 = 7 #1 <b|c>~^");
			Assert.Equal("Cost: $5 + 2 = 7 #1 <b|c>~^", m.OutText().Substring(0, m.OutTextLen()));

			m = new MarkupParser("");
			Assert.Equal(0, m.OutTextLen());
			Assert.Equal(4u, m.FontAt(5));
		}

		[Fact]
		public void DelimiterParserSplitsWordsWhitespaceAndParagraphs()
		{
			DelimiterParser d = new DelimiterParser(new MarkupParser("well-known  fact<n><hr>next $5+2"));
			Assert.Equal(new[] { "0,5,Word", "5,5,Word", "10,2,Whitespace", "12,4,Word", "17,4,Word", "21,1,Whitespace", "22,4,Word" },
				d.WordTags().Select(w => w.startIdx + "," + w.len + "," + w.type));
			Assert.Equal(new[] { "0,4,Left", "4,3,Right" }, d.ParagraphTags().Select(p => p.startIdx + "," + p.len + "," + p.hAlign));
		}

		[Fact]
		public void WordSizesLineWrapAndLayout()
		{
			RegisterFont();
			MarkupParser m = new MarkupParser("aa bb cc");
			DelimiterParser d = new DelimiterParser(m);
			WordSizeParser w = new WordSizeParser(m, d);
			Assert.Equal(new float[] { 20, 10, 20, 10, 20 }, w.Widths());
			Assert.Equal(w.Widths(), w.Advances());
			Assert.Equal(new float[] { 20, 20, 20, 20, 20 }, w.Heights());
			Assert.Equal(10f, w.LetterOffsets()[1]);

			// A word that would reach the width goes to the next line; whitespace hangs at the end of its line.
			LineSizeParser l = new LineSizeParser(d, w, 55);
			Assert.Equal(new[] { "0,4", "4,1" }, l.Lines().Select(t => t.startIdx + "," + t.len));
			Assert.Equal(new float[] { 20, 20 }, l.Heights());

			m = new MarkupParser("<hr><vc>ab cd");
			d = new DelimiterParser(m);
			w = new WordSizeParser(m, d);
			LayoutParser layout = new LayoutParser(m, d, w, NancyRect.LTRB(0, 0, 200, 100));
			Assert.Equal(new[] { "150,40", "170,40", "180,40" }, layout.WordStarts().Select(v => v.x + "," + v.y));
			NancyRect b = layout.Bounds();
			Assert.Equal("150,40,200,60", b.left + "," + b.top + "," + b.right + "," + b.bottom);

			// A rect of no size: no wrap, left aligned, top aligned.
			layout = new LayoutParser(m, d, w, NancyRect.LTRB(10, 5, 10, 5));
			Assert.Equal(new[] { "10,5", "30,5", "40,5" }, layout.WordStarts().Select(v => v.x + "," + v.y));
		}
	}
}
