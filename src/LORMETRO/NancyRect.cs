/*
 * An integer rectangle in left, top, right, bottom form, with static helpers to build, measure,
 * move, intersect and compare rectangles. Width is right minus left and height is bottom minus
 * top, and no helper checks their order, so a reversed rectangle gives negative sizes. The helpers
 * take rectangles by value and return new ones, leaving the caller's copy untouched. The
 * four-argument constructor sets uniqueLuaID to -1, while the default constructor leaves it at 0.
 */
namespace LORMETRO
{
    public struct NancyRect
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
        public int uniqueLuaID;


        public NancyRect(int left, int top, int right, int bottom)
        {
            this.left = left;
            this.top = top;
            this.right = right;
            this.bottom = bottom;
            this.uniqueLuaID = -1;
        }
        /// <summary>
        /// Declared without override, so only a call on a NancyRect-typed value reaches this text;
        /// formatting through object uses the inherited ToString.
        /// </summary>
        public string ToString()
        {
            return "{ " + left + ", " + top + ", " + right + ", " + bottom + " }";
        }

        public static int Width(NancyRect rect)
        {
            return rect.right - rect.left;
        }

        public static int Height(NancyRect rect)
        {
            return rect.bottom - rect.top;
        }

        /// <summary>
        /// Both sizes must be zero, so a 0x10 rectangle is not empty here.
        /// </summary>
        public static bool IsEmpty(NancyRect r)
        {
            return Width(r) == 0 && Height(r) == 0;
        }

        /// <summary>
        /// Creates a NancyRect with left, top, width, and height.
        /// </summary>
        public static NancyRect LTWH(int left, int top, int width, int height)
        {
            return new NancyRect( left, top, left+width, top+height );
        }

        /// <summary>
        /// Creates a NancyRect with left, top, width, and height.
        /// </summary>
        public static NancyRect LTWH(NancyVector leftTop, NancyVector size)
        {
            // Each edge is truncated after adding. For example, left-top (1.6, 0) with size (1.6,
            // 0) gives left 1 and right 3.
            return new NancyRect((int)leftTop.x, (int)leftTop.y, (int)(leftTop.x + size.x), (int)(leftTop.y + size.y));
        }

        /// <summary>
        /// Creates a NancyRect with left, top, right, and bottom.
        /// </summary>
        public static NancyRect LTRB(int left, int top, int right, int bottom)
        {
            return new NancyRect( left, top, right, bottom );
        }

        public static NancyRect LTRB(NancyVector leftTop, NancyVector rightBottom)
        {
            // Each coordinate is truncated toward zero separately, so fractions are dropped before
            // any size is known.
            return new NancyRect((int)leftTop.x, (int)leftTop.y, (int)rightBottom.x, (int)rightBottom.y);
        }

        /// <summary>
        /// Returns a nancyrect with 0 width and height
        /// </summary>
        public static NancyRect Empty()
        {
            // All five fields are zero, including uniqueLuaID.
            return new NancyRect();
        }

        /// <summary>
        /// Returns true if the widths and heights of R1 and R2 are the same.
        /// </summary>
        public static bool AreSameSize(NancyRect r1, NancyRect r2)
        {
            return Width(r1) == Width(r2) && Height(r1) == Height(r2);
        }

        public static string ToString(NancyRect rect)
        {
            // Appends the size. For example, (10,20,110,70) gives "(10,20,110,70) - 100x50".
            return "(" + rect.left + "," + rect.top + "," + rect.right + "," + rect.bottom + ") - " + (rect.right - rect.left) + "x" + (rect.bottom - rect.top);
        }

        /// <summary>
        /// Center function
        /// </summary>
        public static NancyVector Center(NancyRect r)
        {
            // Uses float halves, so (0,0,5,5) is centred at (2.5, 2.5).
            return new NancyVector(r.left + 0.5f * Width(r), r.top + 0.5f * Height(r));
        }

        public static NancyVector CenterV(NancyRect r)
        {
            return Center(r);
        }

        public static NancyVector SizeF(NancyRect r)
        {
            return new NancyVector(Width(r), Height(r));
        }

        /// <summary>
        /// Updates the width of r
        /// </summary>
        public NancyRect UpdateWidth(NancyRect r, int width)
        {
            // An instance method that does not use this: it changes only the copy r, keeping its
            // left edge, and returns that copy.
            r.right = r.left + width;
            return r;
        }

        /// <summary>
        /// Updates the height of r
        /// </summary>
        public NancyRect UpdateHeight(NancyRect r, int height)
        {
            r.bottom = r.top + height;
            return r;
        }

        // Returns the rectangle r, displaced by (x,y).
        public static NancyRect Offset(NancyRect r, int x, int y)
        {
            return new NancyRect(r.left + x, r.top + y, r.right + x, r.bottom + y);
        }

        public static NancyRect Expand(NancyRect r, int amount)
        {
            // A negative amount shrinks the rectangle, and nothing stops left from passing right.
            return new NancyRect(r.left - amount, r.top - amount, r.right + amount, r.bottom + amount);
        }

        //---------------------------------------------------------------------------

        public static NancyVector Clamp(NancyRect r, int x, int y)
        {
            int retX = NancyMath.Clamp(r.left, x, r.right);
            int retY = NancyMath.Clamp(r.top, y, r.bottom);
            return new NancyVector(retX, retY);
        }

        /// <summary>
        /// Axis-aligned min and max corners of the four corners of r transformed by m.
        /// </summary>
        public static void BoundsAfterTransform(NancyRect r, NancyTRS m, out NancyVector min, out NancyVector max)
        {
            // All four corners are transformed because the transform can move any corner to an
            // extreme; the per-axis min and max give the enclosing box.
            NancyVector a = new NancyVector(r.left, r.top).Transform(m);
            NancyVector b = new NancyVector(r.right, r.top).Transform(m);
            NancyVector c = new NancyVector(r.left, r.bottom).Transform(m);
            NancyVector d = new NancyVector(r.right, r.bottom).Transform(m);
            min = new NancyVector(System.Math.Min(System.Math.Min(a.x, b.x), System.Math.Min(c.x, d.x)), System.Math.Min(System.Math.Min(a.y, b.y), System.Math.Min(c.y, d.y)));
            max = new NancyVector(System.Math.Max(System.Math.Max(a.x, b.x), System.Math.Max(c.x, d.x)), System.Math.Max(System.Math.Max(a.y, b.y), System.Math.Max(c.y, d.y)));
        }

        //---------------------------------------------------------------------------

        public static bool Intersects(NancyRect r1, NancyRect r2)
        {
            // Only the boolean result from NancyMath.IntersectRect is used, and the rectangle it
            // computes goes into a throwaway.
            NancyRect discard = new NancyRect();
            return NancyMath.IntersectRect(ref discard, r1, r2);
        }

        public static NancyRect IntersectionOf(NancyRect r1, NancyRect r2)
        {
            NancyRect result = new NancyRect();
            // result starts as the all-zero rectangle and the success flag is dropped, so the
            // caller gets whatever IntersectRect writes into result.
            NancyMath.IntersectRect(ref result, r1, r2);
            return result;
        }

        /// <summary>
        /// Offsets r such that its center is at (x,y).
        /// </summary>
        public static NancyRect CenterAt(NancyRect r, NancyVector pt)
        {
            NancyVector center = Center(r);
            // The offset is truncated toward zero, so an odd size lands half a pixel off. For
            // example, (0,0,5,5) centred at (10,10) has centre 2.5, moves by 7 and becomes
            // (7,7,12,12).
            return Offset(r, (int)(pt.x - center.x), (int)(pt.y - center.y));
        }
        /// <summary>
        /// Creates a copy of r at (x,y) such that r.left=x and r.top=y
        /// </summary>
        public static NancyRect LeftTopAt(NancyRect r, int x, int y)
        {
            return LTWH(x, y, Width(r), Height(r));
        }

        public static NancyRect RightTopAt(NancyRect r, int x, int y)
        {
            // x becomes the right edge and y the top edge, and the size is kept.
            return LTWH((x - Width(r)), y, Width(r), Height(r));
        }

        public static NancyRect LeftBottomAt(NancyRect r, int x, int y)
        {
            return LTWH(x, (y - Height(r)), Width(r), Height(r));
        }

        public static NancyRect RightBottomAt(NancyRect r, int x, int y)
        {
            // (x,y) becomes the right-bottom corner. For example, a 100x50 rectangle placed at
            // (300,200) gives (200,150,300,200).
            return LTRB((x - Width(r)), (y - Height(r)), x, y);
        }

        public static bool EqualRect(NancyRect a, NancyRect b)
        {
            // Compares the four edges only, like operator ==, so uniqueLuaID is ignored.
            if (a.left ==  b.left && a.right == b.right && a.top == b.top && a.bottom == b.bottom)
                return true;
            return false;
        }

        public static bool PtInRect( NancyRect r, NancyVector p )
        {
            // Edges are inclusive on all four sides, so the point (10,10) lies in (0,0,10,10).
            if ( ( p.x >= r.left ) && ( p.x <= r.right ) && ( p.y >= r.top ) && ( p.y <= r.bottom ) )
                return true;
            return false;
        }

        //================
        // Operator

        public static bool operator == (NancyRect r1, NancyRect r2)
        {
            if ((object)r1 == null && (object)r2 == null)
                return true;
            if ((object)r1 == null || (object)r2 == null)
                return false;

            // Equality uses the four edges only and ignores uniqueLuaID.
            if (r1.left == r2.left && r1.top == r2.top && r1.right == r2.right && r1.bottom == r2.bottom)
                return true;
            return false;
        }

        public static bool operator != (NancyRect r1, NancyRect r2)
        {
            if (r1 == r2)
                return false;
            return true;
        }
    }
}
