/*
 * Wraps an image loaded through ExternalInterface and reads its pixels. Create keys a static cache
 * by file name and tree, so repeated requests for the same pair share one Ref until Release drops
 * it. At maps coordinates into the image by wrapping or clamping, then asks the host for the
 * colour. SampleArea counts colours over a rectangle, and Difference compares two images pixel by
 * pixel in regions picked out by marker colours.
 */
using System;
using System.Collections.Generic;

namespace LORMETRO
{
    public class Ref
    {
        int ref_src_x;
        int ref_src_y;
        string name;
        int width;
        int height;
        bool hasAlpha;
        string ovlID;

        /// <summary>
        /// Filled only through Create. The public constructor bypasses it, so a Ref built directly
        /// is not shared.
        /// </summary>
        static Dictionary<string, Ref> refList = new Dictionary<string, Ref>();

        public enum SampleMode
        {
            Wrap,
            Clamp
        }

        /// <summary>
        /// Loads an image from the given cif directory
        /// </summary>
        /// <param name="fileName">filename and relative path to cif</param>
        /// <param name="treeName">cif tree directory</param>
        public static Ref Create(string fileName, string treeName)
        {
            // see if it already exists, and just return that ref
            string Id = fileName + ":" + treeName;
            if (refList.ContainsKey(Id))
            {
                return refList[Id];
            }

            // Otherwise create new one
            Ref r = new Ref(fileName, treeName);
            refList.Add(Id, r);
            return r;
        }

        // puts all the pixels in a rect into color map - simple sampling function 
        public void SampleArea(NancyRect rect, Ref.SampleMode mode, Dictionary<NancyColor, int> colorMap)
        {
            int y = rect.top;
            while (y < rect.bottom)
            {
                int testX = rect.left;
                while (testX < rect.right)
                {
                    NancyColor curColor = this.At(testX, y, mode);

                    if (colorMap.ContainsKey(curColor))
                    {
                        colorMap[curColor]++;
                    }
                    else
                    {
                        colorMap.Add(curColor, 1);
                    }
                    ++testX;
                }
                ++y;
            }
        }

        public class DiffResults
        {
            public int beforePass;
            public int beforeFail;
            public int afterPass;
            public int afterFail;
            public DiffResults()
            {
                beforePass = 0;
                beforeFail = 0;
                afterPass = 0;
                afterFail = 0;
            }
        }

        // Tests differences between two images, with special colors flags for before and after.
        // Tolerance is a value between 0 and 765
        public DiffResults Difference(NancyRect source,
                                                NancyRect beforeRect, Ref beforeRef, NancyColor chooseBeforeColor,
                                                NancyRect afterRect, Ref afterRef, NancyColor chooseAfterColor,
                                                int tolerance)
        {
            // source, beforeRect and afterRect are walked in step from their left-top corners, and
            // only source sets how far the walk goes. Every read clamps, so offsets past an image
            // edge repeat its border pixels.
            DiffResults diffs = new DiffResults();

            int testY = source.top;
            int beforeY = beforeRect.top;
            int afterY = afterRect.top;
            while (testY < source.bottom)
            {
                int testX = source.left;
                int beforeX = beforeRect.left;
                int afterX = afterRect.left;
                while (testX < source.right)
                {
                    NancyColor curColor = this.At(testX, testY, Ref.SampleMode.Clamp);
                    NancyColor beforeColor = beforeRef.At(beforeX, beforeY, Ref.SampleMode.Clamp);
                    NancyColor afterColor = afterRef.At(afterX, afterY, Ref.SampleMode.Clamp);

                    // The distance is the sum of absolute r, g and b differences, 0 to 765 for 0
                    // to 255 channels, and alpha is ignored. For example, (10,20,30) against
                    // (13,18,30) gives 5, which passes at tolerance 5.
                    int difference = Math.Abs((int)beforeColor.r - (int)afterColor.r) + Math.Abs((int)beforeColor.g - (int)afterColor.g) + Math.Abs((int)beforeColor.b - (int)afterColor.b);

                    bool pixelFailed = (difference > tolerance);

                    int passAdd = pixelFailed ? 0 : 1;
                    int failAdd = 1 - passAdd;

                    // Markers are matched on r, g and b only. A pixel that matches neither marker
                    // counts nowhere.
                    if (curColor.r == chooseBeforeColor.r && curColor.g == chooseBeforeColor.g && curColor.b == chooseBeforeColor.b)
                    {
                        diffs.beforePass += passAdd;
                        diffs.beforeFail += failAdd;
                    }
                    else if (curColor.r == chooseAfterColor.r && curColor.g == chooseAfterColor.g && curColor.b == chooseAfterColor.b)
                    {
                        // For after-marked pixels pass and fail are swapped, so afterPass counts
                        // pixels whose difference exceeds the tolerance.
                        diffs.afterPass += failAdd;
                        diffs.afterFail += passAdd;
                    }

                    ++testX;
                    ++beforeX;
                    ++afterX;
                }
                ++testY;
                ++beforeY;
                ++afterY;
            }

            return diffs;
        }

        /// <summary>
        /// Finds the entry by reference, not by key, and removes only the first match. A later
        /// Create for the same pair then builds a new Ref.
        /// </summary>
        public static void Release(Ref parmRef)
        {
            if (parmRef != null)
            {
                foreach (KeyValuePair<string, Ref> kvp in refList)
                {
                    if (kvp.Value == parmRef)
                    {
                        refList.Remove(kvp.Key);
                        break;
                    }
                }
            }
        }

        public static void ClearLeftovers()
        {
        }

        public int Width()
        {
            return width;
        }
        public int Height()
        {
            return height;
        }

        public string GetId()
        {
            return name;
        }


        /// <summary>
        /// ref_src_x and ref_src_y are passed by value, so they stay 0 in every host call. The
        /// width, height and alpha flag all come from the host for the ovlID it returns.
        /// </summary>
        public Ref(string fileName, string treeName)
        {
            width = 0;
            height = 0;
            hasAlpha = false;
            name = fileName;

            // clear out these members, since we're going to be re-using them to get sizes
            ref_src_x = 0;
            ref_src_y = 0;
            ovlID = ExternalInterface.CreateGraphics(fileName, treeName, ref_src_x, ref_src_y, false);
            width = ExternalInterface.GetGraphicsWidth(ovlID, ref_src_x, ref_src_y);
            height = ExternalInterface.GetGraphicsHeight(ovlID, ref_src_x, ref_src_y);
            hasAlpha = ExternalInterface.GetGraphicsHasAlpha(ovlID, 0, 0);
        }

        public NancyColor At(int x, int y, Ref.SampleMode mode)
        {
            // Wrap needs a non-zero size because x % width divides by width. For example, with
            // width 10, x = -3 becomes 7 and x = 23 becomes 3.
            if (mode == SampleMode.Wrap)
            {
                while (x < 0) x += width;
                while (y < 0) y += height;
                x = x % width;
                y = y % height;
            }
            else // clamp - clamps all values to within range of image so that they wont wrap to weird spot
            {
                // With width 10, -5 becomes 0 and 12 becomes 9. For a zero width the upper bound
                // is -1, so x ends as -1.
                x = Math.Min(Math.Max(x, 0), this.width - 1);
                y = Math.Min(Math.Max(y, 0), this.height - 1);
            }

            if (hasAlpha)
            {
                return ExternalInterface.GetGraphicsColorAt(ovlID, x, y, ref_src_x, ref_src_y);
            }
            else
            {
                return ExternalInterface.GetGraphicsColorAt(ovlID, x, y, ref_src_x, ref_src_y);
            }
        }

        public bool IsAt(int x, int y, Ref.SampleMode mode, NancyColor testColor)
        {
            NancyColor atColor = this.At(x, y, mode);
            // NancyColor.Equals is exact on all four channels, alpha included.
            return atColor.Equals(testColor);
        }

        public bool IsOpaqueAt(int x, int y, Ref.SampleMode mode)
        {
            NancyColor atColor = this.At(x, y, mode);
            // Any non-zero alpha counts as opaque, even 1.
            return (atColor.a != 0.0f);
        }
    }
}
