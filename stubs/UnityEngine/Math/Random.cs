// Stand-in for UnityEngine.Random: engine-wide random numbers from one System.Random with a fixed seed (runs repeat).
using System;

namespace UnityEngine
{
    public static class Random
    {
        /// <summary>
        /// The fixed seed makes every run produce the same sequence. Unity seeds its generator
        /// differently at each start unless Random.InitState is called.
        /// </summary>
        static readonly System.Random rng = new System.Random(12345);

        // 0..1, both ends included.
        public static float value => rng.Next(0, 16777217) / 16777216f;

        // min..max, both ends included.
        public static float Range(float min, float max) => min + (max - min) * value;

        // min..max-1; with max below min, max+1..min.
        public static int Range(int min, int max)
        {
            if (min == max) return min;
            return min < max ? rng.Next(min, max) : rng.Next(max, min) + 1;
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 v = insideUnitSphere;
                    float sq = v.sqrMagnitude;
                    if (sq > 1e-4f) return v / MathF.Sqrt(sq);
                }
            }
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                while (true)
                {
                    var v = new Vector2(Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }

        // Uniformly distributed rotation.
        public static Quaternion rotation
        {
            get
            {
                float u1 = value, u2 = value * 2f * MathF.PI, u3 = value * 2f * MathF.PI;
                float s1 = MathF.Sqrt(1f - u1), s2 = MathF.Sqrt(u1);
                return new Quaternion(s1 * MathF.Sin(u2), s1 * MathF.Cos(u2), s2 * MathF.Sin(u3), s2 * MathF.Cos(u3));
            }
        }
    }
}
