// Stand-in for Unity's Rect: a screen rectangle from its x, y corner with width and height.
namespace UnityEngine
{
    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        // Setting xMin moves the left edge and keeps xMax where it was; setting xMax changes width only.
        public float xMin
        {
            get { return x; }
            set { float oldMax = xMax; x = value; width = oldMax - x; }
        }

        public float xMax
        {
            get { return x + width; }
            set { width = value - x; }
        }
    }
}
