// Stand-in of the Unity engine (not Unity): the frame loop that calls the game's
// components (Awake, OnEnable, Start, Update, coroutines, LateUpdate, OnGUI, destroys) on a
// simulated clock, and the clock, the log and the application itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float until;
        public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting { get { return Time.realtimeSinceStartup < until; } }
    }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public void Reset() { }
    }
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        public float progress { get; internal set; }
    }

    /// A running coroutine: a stack of enumerators, the top one running, with what it waits for.
    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object wait;
        float until;
        int frame;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        internal bool Ready(bool endOfFrame)
        {
            if (done) return false;
            if (wait is WaitForEndOfFrame) return endOfFrame;
            if (endOfFrame || Time.frameCount <= frame) return false;
            if (wait is WaitForSeconds) return Time.time >= until;
            if (wait is Coroutine c) return c.done;
            if (wait is AsyncOperation op) return op.isDone;
            return true;
        }

        internal void Step()
        {
            while (!done && stack.Count > 0)
            {
                var top = stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(); return; }
                if (!moved) { stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested) { stack.Push(nested); continue; }
                wait = y;
                frame = Time.frameCount;
                if (y is WaitForSeconds w) until = Time.time + w.seconds;
                return;
            }
            Finish();
        }

        void Finish() { done = true; owner.routines.Remove(this); }
    }

    /// The engine's player loop, run by the start program one frame at a time.
    internal static class Headless
    {
        internal class Invocation { public string method; public float at; }

        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Behaviour> behaviours = new List<Behaviour>();
        static readonly List<KeyValuePair<Object, float>> doomed = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> messages = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        internal const float Step = 1f / 30f;
        internal static bool quitRequested;

        internal static void Register(GameObject g) { objects.Add(g); }
        internal static IEnumerable<GameObject> AllObjects() { return objects.Where(g => Object.Alive(g)).ToArray(); }

        /// The component's own method of that name taking these arguments (none by default),
        /// looked up once per type.
        internal static MethodInfo Message(Type t, string name, params Type[] args)
        {
            if (!messages.TryGetValue(t, out var d)) messages[t] = d = new Dictionary<string, MethodInfo>();
            if (d.TryGetValue(name, out var m)) return m;
            for (var bt = t; bt != null && m == null && bt != typeof(MonoBehaviour); bt = bt.BaseType)
                m = bt.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, args, null);
            d[name] = m;
            return m;
        }

        internal static bool Send(Behaviour b, string name)
        {
            var m = Message(b.GetType(), name);
            if (m == null) return false;
            try
            {
                var r = m.Invoke(b, null);
                if (r is IEnumerator e && b is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return true;
        }

        internal static void Added(Component c)
        {
            if (!(c is Behaviour b)) return;
            behaviours.Add(b);
            if (b.gameObject.activeInHierarchy) Wake(b);
        }

        static void Wake(Behaviour b)
        {
            if (!b.awoken) { b.awoken = true; Send(b, "Awake"); }
            if (b.enabled && !b.enabledCalled && Object.Alive(b) && b.gameObject.activeInHierarchy) { b.enabledCalled = true; Send(b, "OnEnable"); }
        }

        static void Sleep(Behaviour b)
        {
            if (b.enabledCalled) { b.enabledCalled = false; Send(b, "OnDisable"); }
        }

        internal static void Activate(GameObject g)
        {
            if (!g.activeInHierarchy) return;
            foreach (var b in g.GetComponentsInChildren<Behaviour>()) { if (!behaviours.Contains(b)) behaviours.Add(b); Wake(b); }
        }

        internal static void ActiveChanged(GameObject g, bool nowActive)
        {
            foreach (var b in g.GetComponentsInChildren<Behaviour>(true))
            {
                if (nowActive) { if (b.gameObject.activeInHierarchy) Wake(b); }
                else if (!b.gameObject.activeInHierarchy)
                {
                    Sleep(b);
                    if (b is MonoBehaviour mb) mb.StopAllCoroutines();
                }
            }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!b.gameObject.activeInHierarchy) return;
            if (b.enabled) Wake(b); else Sleep(b);
        }

        internal static void QueueDestroy(Object o, float t) { doomed.Add(new KeyValuePair<Object, float>(o, Time.time + t)); }

        internal static void DestroyNow(Object o)
        {
            if (!Object.Alive(o)) return;
            if (o is GameObject g)
            {
                foreach (var child in g.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (var c in g.components.ToArray()) if (!(c is Transform)) DestroyNow(c);
                g.transform.Detach();
                g.transform.destroyed = true;
                g.destroyed = true;
                objects.Remove(g);
                return;
            }
            if (o is Transform) { DestroyNow(((Transform)o).gameObject); return; }
            if (o is Behaviour b)
            {
                Sleep(b);
                if (b is MonoBehaviour mb) mb.StopAllCoroutines();
                if (b.awoken) Send(b, "OnDestroy");
                behaviours.Remove(b);
            }
            if (o is Component comp) comp.gameObject.components.Remove(comp);
            o.destroyed = true;
        }

        static IEnumerable<Behaviour> Live()
        {
            return behaviours.Where(b => Object.Alive(b) && b.enabled && b.gameObject.activeInHierarchy).ToArray();
        }

        /// Calls the RuntimeInitializeOnLoadMethod methods of the given assemblies.
        internal static void RunInitializers(IEnumerable<Assembly> assemblies, RuntimeInitializeLoadType when)
        {
            foreach (var a in assemblies)
                foreach (var t in a.GetTypes())
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        var at = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (at == null || at.loadType != when) continue;
                        try { m.Invoke(null, null); }
                        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                    }
        }

        /// One frame: Start, Update, Invoke, coroutines, LateUpdate, OnGUI, end of frame, destroys.
        internal static void Frame()
        {
            // Each frame advances the clock by a fixed thirtieth of a second, whatever real time
            // has passed, and the loop sends no FixedUpdate. In Unity, frame time is measured and
            // FixedUpdate runs on its own step.
            Time.Advance(Step);
            Input.BeginFrame();
            foreach (var b in Live())
                if (!b.started && b.enabled && Object.Alive(b)) { b.started = true; Send(b, "Start"); }
            foreach (var b in Live()) if (b.started) Send(b, "Update");
            foreach (var b in Live())
                foreach (var inv in b.invokes.ToArray())
                    if (Time.time >= inv.at) { b.invokes.Remove(inv); Send(b, inv.method); }
            RunCoroutines(false);
            foreach (var b in Live()) if (b.started) Send(b, "LateUpdate");
            MixAudio();
            GUI.Frame(Live().Where(b => Message(b.GetType(), "OnGUI") != null).ToList());
            RunCoroutines(true);
            foreach (var d in doomed.ToArray())
                if (d.Value <= Time.time) { doomed.Remove(d); DestroyNow(d.Key); }
            Input.EndFrame();
        }

        /// The mixer's filter call, once a frame, on the components beside the listener: the
        /// frame's share of the output, stereo, silent, as nothing is played here.
        static void MixAudio()
        {
            foreach (var b in Live())
            {
                var m = Message(b.GetType(), "OnAudioFilterRead", typeof(float[]), typeof(int));
                if (m == null || b.GetComponent<AudioListener>() == null) continue;
                try { m.Invoke(b, new object[] { new float[AudioSettings.outputSampleRate / 30 * 2], 2 }); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (var b in behaviours.ToArray())
            {
                if (!(b is MonoBehaviour mb) || !Object.Alive(b) || !b.gameObject.activeInHierarchy) continue;
                foreach (var c in mb.routines.ToArray()) if (c.Ready(endOfFrame)) c.Step();
            }
        }

        internal static void Quit()
        {
            foreach (var b in behaviours.ToArray()) if (Object.Alive(b)) Send(b, "OnApplicationQuit");
        }
    }

    public static class Time
    {
        static float scale = 1f;
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// Both realtime values return the simulated unscaled clock, not the wall clock that Unity
        /// uses.
        /// </summary>
        public static float realtimeSinceStartup { get { return unscaledTime; } }
        public static double realtimeSinceStartupAsDouble { get { return unscaledTime; } }
        public static int frameCount { get; private set; }
        public static float timeScale { get { return scale; } set { scale = Math.Max(0f, value); } }

        internal static void Advance(float step)
        {
            frameCount++;
            unscaledDeltaTime = step;
            unscaledTime += step;
            deltaTime = step * scale;
            time += deltaTime;
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        static readonly object gate = new object();
        static void Write(string prefix, object message, LogType type)
        {
            string text = message == null ? "Null" : message.ToString();
            lock (gate) Console.Out.WriteLine(prefix + text);
            Application.Raise(text, type == LogType.Exception ? Environment.StackTrace : "", type);
        }
        public static void Log(object message) { Write("log: ", message, LogType.Log); }
        public static void LogWarning(object message) { Write("warn: ", message, LogType.Warning); }
        public static void LogError(object message) { Write("error: ", message, LogType.Error); }
        public static void LogException(Exception e) { Write("error: ", e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace, LogType.Exception); }
    }

    public enum RuntimePlatform { WindowsPlayer, LinuxPlayer, OSXPlayer }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;

        public static string persistentDataPath
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("PLAYER_DATA");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "headless-player");
                Directory.CreateDirectory(dir);
                return dir.Replace('\\', '/');
            }
        }
        public static string dataPath { get { return Path.Combine(AppContext.BaseDirectory, "Data").Replace('\\', '/'); } }
        /// <summary>
        /// This is a fixed string in this stub, whereas Unity returns the version set in the
        /// project.
        /// </summary>
        public static string version { get { return "1.0.0"; } }
        public static bool isEditor { get { return false; } }
        public static bool isBatchMode { get { return false; } }
        /// <summary>
        /// Always LinuxPlayer in this stub, whatever the host system is, unlike Unity, which
        /// reports the platform it is running on.
        /// </summary>
        public static RuntimePlatform platform { get { return RuntimePlatform.LinuxPlayer; } }

        public static void Quit() { Headless.quitRequested = true; }
        /// <summary>
        /// This stub only logs the address; Unity opens it in the system's browser or handler.
        /// </summary>
        public static void OpenURL(string url) { Debug.Log("OpenURL " + url); }

        internal static void Raise(string text, string stack, LogType type)
        {
            var h = logMessageReceived;
            if (h != null) h(text, stack, type);
        }
    }
}
