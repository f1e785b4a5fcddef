/*
 * Calls the core's event hubs and its rect, maths and transform helpers straight from the test
 * process, with no game booted. Each test pins down one group of rules with small worked values:
 * which mouse handler wins by z and by order of adding, how rect edges round and compare, how the
 * numeric helpers round, clamp and flag errors, and how a scale, rotate and translate product
 * splits back into its parts.
 */
using System;
using LORMETRO;
using Xunit;

namespace Game.Tests
{
	/// <summary>Rules of the core's rect, maths and transform code.</summary>
	public class CoreRulesTests
	{
		/// <summary>
		/// Compares all four edges as one tuple, so a failure shows the whole rect at once.
		/// </summary>
		static void Rect(int l, int t, int r, int b, NancyRect rect)
		{
			Assert.Equal((l, t, r, b), (rect.left, rect.top, rect.right, rect.bottom));
		}

		[Fact]
		public void MouseHandlersAreAskedByZThenByTheLaterAddAfterManyAdds()
		{
			Event.CHub root = Event.CHub.CreateRoot("ZORDER");
			Event.CHub high = root.CreateLeaf("HIGH", 2), filler = root.CreateLeaf("FILLER", 0);
			high.SetMouseMove((ref string s) => { s = "HIGH"; return true; });
			Event.CHub.MouseMoveDel fill = (ref string s) => false;
			// The filler leaf's handler is set 1200 times before LOW and LATER exist, so the
			// ordering is checked after many adds. Its handler returns false and never writes the
			// name.
			for (int i = 0; i < 1200; i++)
				filler.SetMouseMove(fill);
			Event.CHub low = root.CreateLeaf("LOW", 1), later = root.CreateLeaf("LATER", 2);
			low.SetMouseMove((ref string s) => { s = "LOW"; return true; });
			string name = string.Empty;
			// LATER has no handler yet, so HIGH is the only z-2 leaf that can set the name, and it
			// beats LOW at z 1.
			root.DistributeMouseMove(ref name);
			Assert.Equal("HIGH", name);
			later.SetMouseMove((ref string s) => { s = "LATER"; return true; });
			// LATER now shares z 2 with HIGH but got its handler later, and the test expects it to
			// win that tie.
			root.DistributeMouseMove(ref name);
			Assert.Equal("LATER", name);
			// Leaves are torn down first and the root last.
			foreach (Event.CHub hub in new[] { high, filler, low, later, root })
				hub.ManualDestructor();
		}

		[Fact]
		public void RectRules()
		{
			NancyRect a = NancyRect.LTRB(0, 0, 10, 10);
			// A float corner at x 1.6 with width 1.6 has its right edge at 3.2. The test expects
			// left 1 and right 3, and a zero height gives top = bottom = 0.
			Rect(1, 0, 3, 0, NancyRect.LTWH(new NancyVector(1.6f, 0), new NancyVector(1.6f, 0)));
			// The centre stays a float: 10 + 5/2 = 12.5 and 0 + 4/2 = 2.
			Assert.Equal((12.5f, 2f), (NancyRect.Center(NancyRect.LTWH(10, 0, 5, 4)).x, NancyRect.Center(NancyRect.LTWH(10, 0, 5, 4)).y));
			// a ends at bottom 10 and the other rect starts at top 11, so a one-unit gap means no
			// intersection.
			Assert.False(NancyRect.Intersects(a, NancyRect.LTRB(0, 11, 10, 20)));
			// Moves the 10x10 rect so that its right-bottom corner sits at (0, 0), which gives
			// (-10, -10, 0, 0).
			Rect(-10, -10, 0, 0, NancyRect.RightBottomAt(a, 0, 0));
			// PtInRect takes the right and bottom edges in, IsIn takes either order of top and bottom.
			Assert.True(NancyRect.PtInRect(a, new NancyVector(10, 10)));
			Assert.True(new NancyVector(9.4f, 5).IsIn(a));
			Assert.True(new NancyVector(5, 5).IsIn(NancyRect.LTRB(0, 10, 10, 0)));
			NancyVector min, max;
			// A quarter turn maps (x, y) to (-y, x), so the corners (0,0), (4,0), (0,2), (4,2) go
			// to (0,0), (0,4), (-2,0), (-2,4). That gives min (-2, 0) and max (0, 4). The values
			// are rounded because the float cosine of pi/2 is not exactly 0.
			NancyRect.BoundsAfterTransform(NancyRect.LTWH(0, 0, 4, 2), NancyTRS.R((float)Math.PI / 2), out min, out max);
			Assert.Equal((-2f, 0f, 0f, 4f), ((float)Math.Round(min.x), (float)Math.Round(min.y), (float)Math.Round(max.x), (float)Math.Round(max.y)));
			NancyRect withId = a;
			withId.uniqueLuaID = 7;
			// The rects differ only in uniqueLuaID, yet == and EqualRect both hold, so rect
			// equality ignores that field.
			Assert.True(withId == a && NancyRect.EqualRect(withId, a) && a != NancyRect.Empty());
		}

		[Fact]
		public void MathRules()
		{
			// Halves round away from zero, so 2.5 gives 3 and -2.5 gives -3. Math.Round's default
			// would give 2 and -2.
			Assert.Equal((3, -3, 0, 0, 2), (NancyMath.ToInt32(2.5f), NancyMath.ToInt32(-2.5f), NancyMath.ToInt32(0.4f), NancyMath.ToInt32(-0.4f), NancyMath.ToInt32(1.6f)));
			// The argument order is (min, value, max): 12 clamps to 10 and -1 clamps to 0.
			Assert.Equal((10, 0, 5), (NancyMath.Clamp(0, 12, 10), NancyMath.Clamp(0, -1, 10), NancyMath.Clamp(0, 5, 10)));
			Assert.Equal(0.5f, NancyMath.Clamp(0f, 0.5f, 1f));
			// t is not clamped: 2 + (4 - 2) * 1.5 = 5. The Lerp of the vector stubs clamps t to
			// 0..1 instead.
			Assert.Equal(5f, NancyMath.Lerp(2f, 4f, 1.5f));
			// An integer divide by zero gives positive infinity rather than throwing.
			Assert.True(float.IsPositiveInfinity(NancyMath.DivideF(1, 0)));
			// NaN and negative infinity count as error codes, but a large finite value such as
			// 1e300 does not.
			Assert.True(NancyMath.IsErrorCode(double.NaN) && NancyMath.IsErrorCode(double.NegativeInfinity) && !NancyMath.IsErrorCode(1e300));
			NancyRect o = new NancyRect();
			// The overlap is left max(0, -5) = 0, top max(0, 3) = 3, right min(10, 4) = 4 and
			// bottom min(10, 20) = 10. The result goes out through ref, and the call returns true.
			Assert.True(NancyMath.IntersectRect(ref o, NancyRect.LTRB(0, 0, 10, 10), NancyRect.LTRB(-5, 3, 4, 20)));
			Rect(0, 3, 4, 10, o);
		}

		[Fact]
		public void TransformRules()
		{
			// A pure scale splits back into rotation 0 and scale (2, 3).
			NancyTRS.TRS s = NancyTRS.S(2, 3).GetTRS();
			Assert.Equal((0f, 2f, 3f), (s.r, s.s.x, s.s.y));
			// Scale is kept under rotation.
			NancyTRS.TRS sr = (NancyTRS.S(2, 2) * NancyTRS.R((float)Math.PI / 2) * NancyTRS.T(5, 7)).GetTRS();
			// R takes radians, but GetTRS reports the rotation in degrees, so pi/2 comes back as
			// 90. The translation comes out as an exact, unscaled and unrotated (5, 7), so in this
			// product S and R act before T.
			Assert.Equal((90.0, 2.0, 2.0, 5f, 7f), (Math.Round(sr.r, 3), Math.Round(sr.s.x, 3), Math.Round(sr.s.y, 3), sr.t.x, sr.t.y));
		}
	}
}
