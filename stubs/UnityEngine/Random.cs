// Stand-in for UnityEngine.Random, a type of the Unity engine: random numbers from one seeded generator.
namespace UnityEngine
{
    public static partial class Random
    {
        static System.Random s_rng = new System.Random();

        public static void InitState(int seed) => s_rng = new System.Random(seed);

        // 0..1, both ends included.
        public static float value => (float)(s_rng.Next(0, 16777217) / 16777216.0);

        // Float range: both ends included.
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        // Int range: max is excluded; an empty range gives min.
        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive > minInclusive ? s_rng.Next(minInclusive, maxExclusive) : minInclusive;

        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = s_rng.NextDouble() * System.Math.PI * 2.0, radius = System.Math.Sqrt(s_rng.NextDouble());
                return new Vector2((float)(System.Math.Cos(angle) * radius), (float)(System.Math.Sin(angle) * radius));
            }
        }
    }
}
