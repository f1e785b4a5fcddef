/*
 * A colour with four float channels in a, r, g, b order, where 255 is full intensity, as
 * WhiteOpaque and MakeOpaque use.
 */
namespace LORMETRO
{
    public class NancyColor : Lua.ISerializeToLua
    {
        public float a;
        public float r;
        public float g;
        public float b;

        public NancyColor(float a, float r, float g, float b)
        {
            this.a = a;
            this.r = r;
            this.g = g;
            this.b = b;
        }

        public static NancyColor WhiteOpaque = new NancyColor(255f, 255f, 255f, 255f);

        /// <summary>
        /// Copies r, g and b from the colour b and replaces only alpha with a.
        /// </summary>
        public static NancyColor Combine(float a, NancyColor b)
        {
            return new NancyColor(a, b.r, b.g, b.b);
        }

        public static NancyColor MakeOpaque(NancyColor color)
        {
            return new NancyColor(255f, color.r, color.g, color.b);
        }

        /// <summary>
        /// Colours are equal when all four channels are.
        /// </summary>
        public override bool Equals(object obj)
        {
            NancyColor c = obj as NancyColor;
            return c != null && c.a == a && c.r == r && c.g == g && c.b == b;
        }

        /// <summary>
        /// Each channel is truncated to int and shifted into its own byte, so colours that differ
        /// only in fractions share a hash while Equals still tells them apart. This keeps
        /// NancyColor usable as a Dictionary key.
        /// </summary>
        public override int GetHashCode()
        {
            return ((int)a << 24) ^ ((int)r << 16) ^ ((int)g << 8) ^ (int)b;
        }

        /// <summary>
        /// Each channel is cast to byte, which drops the fraction, so 200.7 becomes 200.
        /// </summary>
        public static void Separate(NancyColor color, ref byte ra, ref byte rr, ref byte rg, ref byte rb)
        {
            ra = (byte)color.a;
            rr = (byte)color.r;
            rg = (byte)color.g;
            rb = (byte)color.b;
        }
    }
}
