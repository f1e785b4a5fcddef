// Stand-in for UnityEngine.Random: the engine's shared random numbers.
namespace UnityEngine
{
    public static class Random
    {
        private static System.Random rng = new System.Random();

        // The maximum is excluded; equal bounds give min, and max < min gives a value in (max, min].
        public static int Range(int min, int max)
        {
            if (min < max) return rng.Next(min, max);
            if (max < min) return max + 1 + rng.Next(min - max);
            return min;
        }

        // Both ends are included.
        public static float Range(float min, float max)
        {
            float t = rng.Next(0x1000001) / (float)0x1000000;
            return min + (max - min) * t;
        }
    }
}
