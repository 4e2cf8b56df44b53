// Stand-in for the engine's Random: a generator with a fixed seed, so runs repeat.
namespace UnityEngine
{
    public static class Random
    {
        static System.Random generator = new System.Random(0);

        public static void InitState(int seed) => generator = new System.Random(seed);

        // 0 inclusive, 1 inclusive.
        public static float value => (float)generator.NextDouble();

        // min inclusive, max inclusive.
        public static float Range(float min, float max) => min + (float)generator.NextDouble() * (max - min);
        // min inclusive, max exclusive (min when max <= min).
        public static int Range(int min, int max) => max <= min ? min : generator.Next(min, max);
    }
}
