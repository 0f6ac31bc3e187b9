// Stand-in for Unity engine (UnityEngine core): UnityEngine.Random, with only the members the mod uses.

namespace UnityEngine
{
    public static class Random
    {
        private static readonly System.Random Generator = new System.Random();

        // 0 to 1, both ends included.
        public static float value => (float)(Generator.Next(0, 16777217) / 16777216.0);

        // Uniform over the disc of radius 1.
        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = Generator.NextDouble() * 2.0 * Math.PI;
                double radius = Math.Sqrt(Generator.NextDouble());
                return new Vector2((float)(Math.Cos(angle) * radius), (float)(Math.Sin(angle) * radius));
            }
        }

        // Uniform over the ball of radius 1.
        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var p = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (p.sqrMagnitude <= 1f) return p;
                }
            }
        }

        // Both ends included.
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        // The maximum is excluded; equal ends give the minimum. With the ends swapped the result lies
        // above max and up to min, as in Unity.
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive > minInclusive) return Generator.Next(minInclusive, maxExclusive);
            if (maxExclusive == minInclusive) return minInclusive;
            return Generator.Next(maxExclusive + 1, minInclusive + 1);
        }
    }
}
