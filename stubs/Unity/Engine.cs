/*
 * Stand-in for Unity's player loop and its clock. The engine isn't here, so the host calls
 * Engine.RunFrame once a frame: Time.frameCount goes up, every active MonoBehaviour gets Start (once)
 * and Update, then LateUpdate, and then the frame's input is cleared.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Engine
    {
        // Every MonoBehaviour that was made, in creation order; destroyed ones are dropped each frame.
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();

        public static void RunFrame()
        {
            Time.frameCount++;
            behaviours.RemoveAll(behaviour => behaviour.destroyed);
            MonoBehaviour[] snapshot = behaviours.ToArray();
            foreach (MonoBehaviour behaviour in snapshot)
            {
                if (Runs(behaviour))
                {
                    if (!behaviour.started)
                    {
                        behaviour.started = true;
                        Messages.Send(behaviour, "Start");
                    }
                    if (Runs(behaviour))
                    {
                        Messages.Send(behaviour, "Update");
                    }
                }
            }
            foreach (MonoBehaviour behaviour in snapshot)
            {
                if (Runs(behaviour) && behaviour.started)
                {
                    Messages.Send(behaviour, "LateUpdate");
                }
            }
            Input.EndFrame();
        }

        private static bool Runs(MonoBehaviour behaviour) => !behaviour.destroyed && behaviour.awoken && behaviour.isActiveAndEnabled;
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
    }
}
