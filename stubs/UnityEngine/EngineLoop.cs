/* Stand-in for the Unity player loop (stand-in-only EngineLoop: Step runs one frame, Reset gives a fresh world),
   with Time, Input (stand-in-only Press/Release), Debug and the coroutine runner. */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, float at)> s_delayedDestroys = new List<(Object, float)>();

        /// <summary>True while Step runs a frame (Object.Destroy then waits for the frame's end).</summary>
        public static bool InFrame { get; private set; }

        /// <summary>Raised by Reset after every object is destroyed, so other stand-ins clear their statics.</summary>
        public static event Action OnReset;

        /// <summary>Runs one frame of deltaTime seconds: Time moves; due Starts; FixedUpdate; Update; LateUpdate of
        /// live enabled behaviours on active objects; coroutines; the canvases' layout; then the frame's destroys; then
        /// key edges clear.</summary>
        public static void Step(float deltaTime)
        {
            InFrame = true;
            try
            {
                Time.Advance(deltaTime);
                foreach (var (obj, at) in s_delayedDestroys.Where(d => d.at <= Time.time).ToList())
                {
                    s_delayedDestroys.Remove((obj, at));
                    Object.Destroy(obj);
                }
                foreach (MonoBehaviour b in Running())
                    if (!b.m_started && b.isActiveAndEnabled) { b.m_started = true; CallStart(b); }
                foreach (MonoBehaviour b in Running()) if (b.m_started) Call(b, "FixedUpdate");
                ResumeCoroutines(w => w is WaitForFixedUpdate);
                foreach (MonoBehaviour b in Running()) if (b.m_started) Call(b, "Update");
                ResumeCoroutines(w => !(w is WaitForFixedUpdate));
                foreach (MonoBehaviour b in Running()) if (b.m_started) Call(b, "LateUpdate");
                UI.LayoutRebuilder.RebuildCanvases();
                Object.RunPendingDestroys();
            }
            finally
            {
                InFrame = false;
                Input.EndFrame();
            }
        }

        /// <summary>Destroys every object, resets Time, Input, Random and the other engine statics, then raises OnReset.</summary>
        public static void Reset()
        {
            InFrame = false;
            s_coroutines.Clear();
            s_delayedDestroys.Clear();
            Object.DestroyAll();
            s_coroutines.Clear();
            Time.Reset();
            Input.Reset();
            Random.InitState(0);
            Debug.Lines.Clear();
            OnReset?.Invoke();
        }

        /// <summary>A snapshot of the behaviours to call this phase, each checked again just before its call.</summary>
        private static IEnumerable<MonoBehaviour> Running() =>
            Object.s_behaviours.ToList().Where(b => b.isActiveAndEnabled && b.m_awoken);

        internal static void DestroyLater(Object obj, float t) => s_delayedDestroys.Add((obj, Time.time + t));

        private static void CallStart(MonoBehaviour b)
        {
            MethodInfo m = Find(b.GetType(), "Start");
            if (m == null) return;
            object result = Invoke(b, m);
            if (result is IEnumerator routine) StartCoroutine(b, routine);
        }

        /// <summary>Calls the parameterless instance method of that name (any visibility, the most derived one);
        /// an exception is logged and the frame goes on, as in Unity.</summary>
        internal static void Call(Object target, string method)
        {
            MethodInfo m = Find(target.GetType(), method);
            if (m != null) Invoke(target, m);
        }

        private static object Invoke(Object target, MethodInfo m)
        {
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
        }

        private static MethodInfo Find(Type type, string name)
        {
            if (s_methods.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType)
            {
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            s_methods[(type, name)] = found;
            return found;
        }

        // ---- Coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            s_coroutines.Add(co);
            Advance(co);
            return co;
        }

        private static void ResumeCoroutines(Func<object, bool> waitingOn)
        {
            foreach (Coroutine co in s_coroutines.ToList())
            {
                if (!s_coroutines.Contains(co)) continue;
                if (co.m_owner == null || !co.m_owner.gameObject.activeInHierarchy) { s_coroutines.Remove(co); continue; }
                if (co.m_frame == Time.frameCount || !waitingOn(co.m_wait)) continue;
                Advance(co);
            }
        }

        private static void Advance(Coroutine co)
        {
            co.m_frame = Time.frameCount;
            while (co.m_stack.Count > 0)
            {
                IEnumerator top = co.m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); break; }
                if (!more) { co.m_stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) { co.m_stack.Push(nested); continue; }
                co.m_wait = top.Current;
                return;
            }
            s_coroutines.Remove(co);
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>One FixedUpdate runs per frame here, so it covers the frame's time.</summary>
        public static float fixedDeltaTime { get; private set; } = 0.02f;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            fixedDeltaTime = deltaTime;
            time += deltaTime;
            frameCount++;
        }

        internal static void Reset()
        {
            time = deltaTime = unscaledDeltaTime = 0f;
            fixedDeltaTime = 0.02f;
            frameCount = 0;
            timeScale = 1f;
        }
    }

    /// <summary>Key state. Stand-in-only Press/Release set it; GetKeyDown/GetKeyUp stay true until the end of the
    /// next frame that runs.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_up = new HashSet<KeyCode>();
        public static Vector3 mousePosition { get; set; }

        public static void Press(KeyCode key) { if (s_held.Add(key)) s_down.Add(key); }
        public static void Release(KeyCode key) { if (s_held.Remove(key)) s_up.Add(key); }

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);

        internal static void EndFrame() { s_down.Clear(); s_up.Clear(); }
        internal static void Reset() { s_held.Clear(); EndFrame(); mousePosition = Vector3.zero; }
    }

    /// <summary>The engine's log: printed to standard error and kept in Lines (cleared by EngineLoop.Reset).</summary>
    public static class Debug
    {
        public static readonly List<string> Lines = new List<string>();
        private static void Write(string level, object message)
        {
            string line = $"[{level}] {message}";
            Lines.Add(line);
            System.Console.Error.WriteLine(line);
        }
        public static void Log(object message) => Write("Info", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        public static void LogException(Exception exception) => Write("Exception", exception);
    }
}
