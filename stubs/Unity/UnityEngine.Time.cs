// Stand-in for Unity engine (UnityEngine core): UnityEngine.Time, with only the members the mod uses.

namespace UnityEngine
{
    // Game time starts at 0 and moves only with EngineLoop.Step; realtimeSinceStartup is wall-clock time.
    public static class Time
    {
        private static readonly System.Diagnostics.Stopwatch s_clock = System.Diagnostics.Stopwatch.StartNew();

        public static float deltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;
        public static double timeAsDouble { get; private set; }
        // FixedUpdate runs once a frame with the frame's dt.
        public static float fixedDeltaTime { get; set; } = 0.02f;

        internal static void Advance(float dt)
        {
            deltaTime = dt;
            fixedDeltaTime = dt;
            timeAsDouble += dt;
            time = (float)timeAsDouble;
            unscaledTime = time;
            frameCount++;
        }
    }
}
