/*
 * Provides angle conversion helpers and a seeded pseudo-random generator. The generator fills its
 * 624-word state from the seed, regenerates the whole state whenever the read position wraps to
 * zero, and tempers each word it returns.
 */
using System;

namespace Solnevex.Utilities
{

    public static class Maths
    {

        public const float Pi = 3.1415927f;


        public static float DegreesToRadians(float angle)
        {

            return (angle * 0.017453292f);
        }


        public static float RadiansToDegrees(float angle)
        {

            return (angle * 57.295776f);
        }

    }


    [Serializable]
    public class MersenneTwister
    {
        private int index;
        private uint[] state = new uint[624];

        public MersenneTwister(uint seed)
        {

            state[0] = seed;

            for (uint i = 1; i < 624; ++i)
                state[i] = 1812433253 * (state[i - 1] ^ (state[i - 1] >> 30)) + i;
        }


        public int Next(int modulo)
        {

            // Throws DivideByZeroException when modulo is zero.
            return (int)(Next() % modulo);
        }


        public double NextDouble()
        {

            // Scales the full uint range into [0, 1), never reaching 1.
            return (Next() * 2.3283064370807974e-10);
        }


        public uint Next()
        {

            // Index starts at zero, so the first call fills the state, and it wraps back to zero
            // after every 624 outputs.
            if (index == 0)
            {
                GenerateNumbers();
            }

            uint y = state[index];
            y ^= y >> 11;
            y ^= (y << 7) & 2636928640;
            y ^= (y << 15) & 4022730752;
            y ^= y >> 18;

            index = (index + 1) % 624;
            return y;
        }


        void GenerateNumbers()
        {

            for (int i = 0; i < 624; ++i)
            {
                uint y = (state[i] & 0x80000000) | (state[(i + 1) % 624] & 0x7fffffff);
                state[i] = state[(i + 397) % 624] ^ (y >> 1);

                if ((y % 2) != 0) state[i] = (state[i]) ^ (2567483615);
            }
        }
    }
}
