// Stands in for the Unity engine's frame loop and its Time class. One Step is one frame: Time
// advances, Start runs once for each behaviour before its first frame, LateUpdate runs for every live
// behaviour, and the objects handed to Object.Destroy during the frame are destroyed at its end.
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal static readonly List<MonoBehaviour> ms_behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> ms_pending_destroy = new List<Object>();

        public static void Step(float delta_time)
        {
            Time.deltaTime = delta_time;
            Time.frameCount++;

            // Behaviours added during this frame wait for the next one, as in the engine.
            MonoBehaviour[] live = ms_behaviours.ToArray();
            foreach (MonoBehaviour mb in live)
            {
                if (mb && !mb.m_started && mb.gameObject.activeInHierarchy)
                {
                    mb.m_started = true;
                    mb.SendMessageByName("Start");
                }
            }
            foreach (MonoBehaviour mb in live)
            {
                if (mb && mb.m_started && mb.gameObject.activeInHierarchy)
                {
                    mb.SendMessageByName("LateUpdate");
                }
            }

            Object[] pending = ms_pending_destroy.ToArray();
            ms_pending_destroy.Clear();
            foreach (Object o in pending)
            {
                Object.DestroyImmediate(o);
            }
        }
    }

    public static class Time
    {
        static readonly Stopwatch ms_clock = Stopwatch.StartNew();

        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup { get { return (float)ms_clock.Elapsed.TotalSeconds; } }
    }
}
