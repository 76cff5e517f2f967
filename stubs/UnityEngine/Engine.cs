// Stand-in for Unity's player loop: Engine steps frames and calls the scripts' messages by name (Start, FixedUpdate at
// a fixed 0.02 s step with the physics after it, Update, coroutines, LateUpdate, Camera.onPreCull, end-of-frame
// destruction); also Time, coroutines and their yield instructions, Camera, Input and Application.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal enum Phase { Start, Fixed, Update, EndOfFrame }

        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Coroutine> Routines = new List<Coroutine>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<KeyValuePair<Object, float>> doomed = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        internal static bool InFixed;

        /// <summary>Every root object of the scene (the host's hierarchy view).</summary>
        public static GameObject[] Roots() { return Objects.Where(g => g && g.transform.parent == null).ToArray(); }

        /// <summary>Steps whole frames of dt seconds until the given game time has passed.</summary>
        public static void Run(float seconds, float dt = 1f / 60f)
        {
            float end = Time.frameTime + seconds - dt * 0.5f;
            while (Time.frameTime < end) Step(dt);
        }

        /// <summary>One frame: fixed steps with physics, Start, Update, coroutines, LateUpdate, pre-cull, end of frame.</summary>
        public static void Step(float dt)
        {
            Time.unscaledDeltaTime = dt;
            Time.frameDeltaTime = dt;
            Time.unscaledTimeValue += dt;
            Time.frameTime += dt;
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.frameTime + 1e-5f)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                InFixed = true;
                try
                {
                    RunStarts();
                    foreach (MonoBehaviour mb in Live()) if (mb.isActiveAndEnabled) Message(mb, "FixedUpdate", null);
                    Physics.Simulate(Time.fixedDeltaTime);
                    Resume(Phase.Fixed);
                }
                finally { InFixed = false; }
            }
            RunStarts();
            foreach (MonoBehaviour mb in Live()) if (mb.isActiveAndEnabled) Message(mb, "Update", null);
            Resume(Phase.Update);
            foreach (MonoBehaviour mb in Live()) if (mb.isActiveAndEnabled) Message(mb, "LateUpdate", null);
            foreach (Camera cam in Camera.allCameras)
                if (Camera.onPreCull != null)
                    try { Camera.onPreCull(cam); } catch (Exception ex) { LogException(ex); }
            Resume(Phase.EndOfFrame);
            DestroyDue();
            Time.frameCount++;
        }

        static List<MonoBehaviour> Live()
        {
            behaviours.RemoveAll(b => b.destroyed);
            return behaviours.ToList();
        }

        static void RunStarts()
        {
            foreach (MonoBehaviour mb in Live())
                if (!mb.started && mb.awoken && mb.isActiveAndEnabled) { mb.started = true; Message(mb, "Start", null); }
        }

        static void Resume(Phase phase)
        {
            foreach (Coroutine c in Routines.ToArray()) c.Step(phase);
            Routines.RemoveAll(c => c.Done);
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            doomed.Add(new KeyValuePair<Object, float>(obj, Time.frameTime + delay));
        }

        static void DestroyDue()
        {
            var due = doomed.Where(d => d.Value <= Time.frameTime + 1e-5f).ToList();
            doomed.RemoveAll(d => d.Value <= Time.frameTime + 1e-5f);
            foreach (var d in due) if (d.Key) d.Key.DestroyNow();
        }

        internal static void Register(MonoBehaviour mb)
        {
            var attr = (DefaultExecutionOrder)Attribute.GetCustomAttribute(mb.GetType(), typeof(DefaultExecutionOrder), false);
            mb.order = attr == null ? 0 : attr.order;
            int i = behaviours.Count;
            while (i > 0 && behaviours[i - 1].order > mb.order) i--;
            behaviours.Insert(i, mb);
        }

        // The component has become part of an active hierarchy: Awake once, then OnEnable if it is enabled.
        internal static void Activate(Component c)
        {
            if (!(c is MonoBehaviour mb) || mb.destroyed) return;
            if (!mb.awoken) { mb.awoken = true; Message(mb, "Awake", null); }
            if (!mb.destroyed && mb.enabledFlag && mb.gameObject.activeInHierarchy) Message(mb, "OnEnable", null);
        }

        internal static void Deactivate(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            if (mb.awoken && mb.enabledFlag) Message(mb, "OnDisable", null);
            foreach (Coroutine r in mb.routines.ToArray()) r.Stop();
        }

        internal static void ActivationChanged(GameObject g, bool nowActive)
        {
            foreach (Component c in g.components.ToArray()) if (nowActive) Activate(c); else Deactivate(c);
            foreach (Transform child in g.transform.children.ToArray()) if (child.gameObject.activeSelf) ActivationChanged(child.gameObject, nowActive);
        }

        internal static void Message(MonoBehaviour mb, string name, object arg)
        {
            MethodInfo m = Method(mb.GetType(), name);
            if (m == null) return;
            try
            {
                object result = m.Invoke(mb, m.GetParameters().Length == 0 ? null : new[] { arg });
                if (result is IEnumerator routine && mb.gameObject.activeInHierarchy) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException ex) { LogException(ex.InnerException); }
        }

        static MethodInfo Method(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out MethodInfo cached)) return cached;
            MethodInfo found = null;
            for (Type t = type; t != null && found == null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && m.GetParameters().Length <= 1 && !m.IsGenericMethod) { found = m; break; }
            methods[(type, name)] = found;
            return found;
        }

        /// <summary>
        /// Script exceptions only go to standard output in this stub, whereas Unity reports them
        /// through its own log and Console window.
        /// </summary>
        internal static void LogException(Exception ex) { Console.WriteLine("[Error  : Unity] " + ex); }
    }

    public static class Time
    {
        internal static float frameTime, frameDeltaTime, unscaledTimeValue;
        public static float time { get { return Engine.InFixed ? fixedTime : frameTime; } }
        public static float deltaTime { get { return Engine.InFixed ? fixedDeltaTime : frameDeltaTime; } }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        public static float unscaledTime { get { return unscaledTimeValue; } }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public class YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object waitFor;
        float resumeAt;
        internal readonly IEnumerator Root;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; Root = routine; stack.Push(routine); }

        internal void Stop() { Done = true; owner.routines.Remove(this); }

        bool Ready(Engine.Phase phase)
        {
            if (phase == Engine.Phase.Start) return true;
            switch (waitFor)
            {
                case WaitForFixedUpdate _: return phase == Engine.Phase.Fixed;
                case WaitForEndOfFrame _: return phase == Engine.Phase.EndOfFrame;
                case WaitForSeconds _: return phase == Engine.Phase.Update && Time.time >= resumeAt;
                case Coroutine other: return phase == Engine.Phase.Update && other.Done;
                default: return phase == Engine.Phase.Update;
            }
        }

        internal void Step(Engine.Phase phase)
        {
            if (Done) return;
            if (!owner || !owner.gameObject.activeInHierarchy) { Stop(); return; }
            if (!Ready(phase)) return;
            while (stack.Count > 0)
            {
                bool more;
                try { more = stack.Peek().MoveNext(); }
                catch (Exception ex) { Engine.LogException(ex); Stop(); return; }
                if (!more) { stack.Pop(); continue; }
                object current = stack.Peek().Current;
                if (current is IEnumerator nested) { stack.Push(nested); continue; }
                waitFor = current;
                if (current is WaitForSeconds w) resumeAt = Time.time + w.seconds;
                return;
            }
            Stop();
        }
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public static Camera main { get { return allCameras.FirstOrDefault(c => c.CompareTag("MainCamera")); } }
        public static Camera[] allCameras { get { return Object.FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled).ToArray(); } }
    }

    /// <summary>
    /// Only None and Escape exist in this stub, while Unity's KeyCode has a value for every key and
    /// button.
    /// </summary>
    public enum KeyCode { None = 0, Escape = 27 }

    public static class Input
    {
        // No keyboard here: no key is ever pressed.
        public static bool GetKeyDown(KeyCode key) { return false; }
    }

    /// <summary>
    /// Debug has no members in this stub, unlike Unity's Debug, which offers Log, LogWarning,
    /// LogError and more.
    /// </summary>
    public static class Debug { }

    public static class Application
    {
        /// <summary>
        /// This stub always returns the same fixed string, where Unity reports the version of the
        /// running engine.
        /// </summary>
        public static string unityVersion { get { return "stand-in"; } }
        /// <summary>
        /// This stub only prints the URL to the console, while Unity hands it to the operating
        /// system to open, for example in the default browser.
        /// </summary>
        public static void OpenURL(string url) { Console.WriteLine("[Application] OpenURL " + url); }
    }
}
