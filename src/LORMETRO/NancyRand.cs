/*
 * Shares one System.Random across the process: ints come from Next, and floats come from
 * NextDouble cast to float.
 */
using System;

namespace LORMETRO
{

    public static class NancyRand
    {
        private static System.Random rand = new System.Random();

        public static int GetRandomInt()
        {
            return NancyRand.rand.Next();
        }

        public static float GetNumberBetweenZeroAndOne()
        {
            return (float)rand.NextDouble();
        }
    }
}
