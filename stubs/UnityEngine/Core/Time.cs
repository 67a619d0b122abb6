// Stand-in for Unity's Time: a simulated clock that each frame advances by a fixed step.
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static double realtimeSinceStartupAsDouble => realtimeSinceStartup;
        public static double timeAsDouble => time;
        public static float timeSinceLevelLoad => time - s_LevelLoad;
        public static float fixedTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledTime => fixedTime;
        public static float smoothDeltaTime => deltaTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static bool inFixedTimeStep { get; private set; }
        static float s_LevelLoad, s_SavedDelta;

        internal static void Reset()
        {
            time = deltaTime = unscaledTime = unscaledDeltaTime = realtimeSinceStartup = fixedTime = 0f;
            timeScale = 1f;   // frameCount keeps counting, so a value stamped with a frame number before a reset is never fresh after it fixedDeltaTime = 0.02f; s_LevelLoad = 0f;
        }
        internal static void LevelLoaded() => s_LevelLoad = time;
        internal static void BeginFrame(float step)
        {
            frameCount++;
            unscaledDeltaTime = step;
            unscaledTime += step;
            realtimeSinceStartup += step;
            deltaTime = step * timeScale;
            time += deltaTime;
        }
        internal static void BeginFixed() { inFixedTimeStep = true; s_SavedDelta = deltaTime; deltaTime = fixedDeltaTime; fixedTime += fixedDeltaTime; }
        internal static void EndFixed() { inFixedTimeStep = false; deltaTime = s_SavedDelta; }
    }
}
