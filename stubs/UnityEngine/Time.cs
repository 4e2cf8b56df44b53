// Stand-in for the engine's Time: a fixed step of 1/60 s per frame, so every run repeats exactly.
namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime => 1f / 60f;
        public static int frameCount { get; private set; }
        public static float time => frameCount * deltaTime;
        public static float realtimeSinceStartup => time;
        public static float timeScale { get; set; } = 1f;

        internal static void Advance() => frameCount++;
    }
}
