// Stand-in for Unity's Time (advanced by the player loop): see README.
namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float step)
        {
            deltaTime = step * timeScale;
            time += deltaTime;
            unscaledDeltaTime = step;
            unscaledTime += step;
            // In Unity fixedDeltaTime is a separate fixed setting, but here it tracks each scaled
            // step.
            fixedDeltaTime = deltaTime;
            frameCount++;
        }
    }
}
