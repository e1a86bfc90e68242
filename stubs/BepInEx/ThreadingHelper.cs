/* Stand-in for BepInEx's ThreadingHelper: a behaviour on the chainloader's manager object whose Update runs the
   actions queued with StartSyncInvoke (on the engine's thread, in the frame after they were queued at the latest). */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx
{
    public sealed class ThreadingHelper : MonoBehaviour
    {
        private static ThreadingHelper _instance;
        private readonly object _lock = new object();
        private List<Action> _queue = new List<Action>();

        /// <summary>The helper on the manager object, made there when first asked for.</summary>
        public static ThreadingHelper Instance
        {
            get
            {
                if (_instance == null) _instance = Bootstrap.Chainloader.Manager().AddComponent<ThreadingHelper>();
                return _instance;
            }
        }

        public void StartSyncInvoke(Action action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            lock (_lock) _queue.Add(action);
        }

        private void Update()
        {
            List<Action> run;
            lock (_lock)
            {
                if (_queue.Count == 0) return;
                run = _queue;
                _queue = new List<Action>();
            }
            foreach (Action action in run)
            {
                try { action(); }
                catch (Exception e) { Logging.Logger.Write(Logging.LogLevel.Error, "BepInEx", e); }
            }
        }
    }
}
