// Stand-in for the Unity player loop: messages in Unity's order, coroutines, fixed steps, destruction and scene loads.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class Engine
    {
        internal static int suspended;
        internal static bool quitRequested;
        static readonly List<Object> destroyQueue = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        static float fixedTime;

        // Runs the start-up hooks and loads the first scene of the build list, as the Unity player does.
        internal static void Boot(params Assembly[] assemblies)
        {
            quitRequested = false;
            var hooks = assemblies.SelectMany(a => a.GetTypes()).SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(m => (method: m, attribute: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>())).Where(h => h.attribute != null).ToList();
            // Every hook whose load type is not AfterSceneLoad runs here in one pass, in
            // reflection order, whereas Unity runs the SubsystemRegistration,
            // AfterAssembliesLoaded, BeforeSplashScreen and BeforeSceneLoad stages one after
            // another.
            foreach (var hook in hooks.Where(h => h.attribute.loadType != RuntimeInitializeLoadType.AfterSceneLoad)) hook.method.Invoke(null, null);
            SceneManager.LoadScene(0);
            SceneManager.ProcessPendingLoad();
            foreach (var hook in hooks.Where(h => h.attribute.loadType == RuntimeInitializeLoadType.AfterSceneLoad)) hook.method.Invoke(null, null);
        }

        // Forgets every scene object and the clock; used before a fresh boot in the same process.
        internal static void Reset()
        {
            foreach (GameObject go in GameObject.live.ToArray()) go.destroyed = true;
            GameObject.live.Clear();
            GameObject.activeEpoch++;
            destroyQueue.Clear();
            Time.Reset(); fixedTime = 0; suspended = 0; quitRequested = false;
            SceneManager.Reset();
        }

        internal static void Frame()
        {
            Time.BeginFrame();
            InputSystem.InputHost.NewFrame();
            RunStarts();
            float step = Time.fixedDeltaTime;
            fixedTime += Time.deltaTime;
            while (step > 0 && fixedTime >= step)
            {
                fixedTime -= step;
                Time.inFixedStep = true;
                foreach (MonoBehaviour b in Running()) if (b.isActiveAndEnabled) Send(b, "FixedUpdate", null);
                Physics.Step(step);
                Time.inFixedStep = false;
            }
            RunStarts();
            foreach (MonoBehaviour b in Running()) if (b.isActiveAndEnabled) Send(b, "Update", null);
            foreach (MonoBehaviour b in Running()) foreach (Coroutine c in b.coroutines.ToArray()) if (!c.done && b.gameObject.activeInHierarchy) Step(c);
            foreach (MonoBehaviour b in Running()) if (b.isActiveAndEnabled) Send(b, "LateUpdate", null);
            while (destroyQueue.Count > 0)
            {
                var batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
            SceneManager.ProcessPendingLoad();
        }

        static List<MonoBehaviour> Running() =>
            GameObject.live.Where(g => !g.destroyed && g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>())
                .Where(b => b.started && !b.destroyed).OrderBy(b => Order(b.GetType())).ToList();

        static void RunStarts()
        {
            var waiting = GameObject.live.Where(g => !g.destroyed && g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>())
                .Where(b => !b.started && b.awoken && b.isActiveAndEnabled).OrderBy(b => Order(b.GetType())).ToList();
            foreach (MonoBehaviour b in waiting) if (!b.started && b.isActiveAndEnabled) { b.started = true; Send(b, "Start", null); }
        }

        static int Order(Type type)
        {
            if (!orders.TryGetValue(type, out int order))
                orders[type] = order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return order;
        }

        static MethodInfo Find(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; t != null && found == null; t = t.BaseType)
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length <= 1 && !m.IsGenericMethod);
            return methods[(type, name)] = found;
        }

        internal static void Send(MonoBehaviour target, string message, object arg)
        {
            MethodInfo method = Find(target.GetType(), message);
            if (method == null) return;
            try
            {
                object result = method.Invoke(target, method.GetParameters().Length == 0 ? null : new[] { arg });
                if (result is IEnumerator routine && message == "Start") target.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        // Unity's order on activation: each script gets Awake, then OnEnable when enabled; children after their parent.
        internal static void Activate(GameObject go)
        {
            if (suspended > 0 || go.isAsset || go.destroyed) return;
            foreach (Transform t in go.transform.SelfAndDescendants(false).ToList())
                foreach (Component c in t.gameObject.components.ToArray()) Activate(c);
        }

        internal static void Activate(Component c)
        {
            if (c is not MonoBehaviour b || b.destroyed || !b.gameObject.activeInHierarchy) return;
            if (!b.awoken) { b.awoken = true; Send(b, "Awake", null); }
            if (b.enabled && !b.onEnableSent && !b.destroyed && b.gameObject.activeInHierarchy) { b.onEnableSent = true; Send(b, "OnEnable", null); }
        }

        internal static void Deactivate(GameObject go)
        {
            if (go.isAsset) return;
            foreach (Transform t in go.transform.SelfAndDescendants(true).Where(t => !t.gameObject.activeInHierarchy).ToList())
                foreach (MonoBehaviour b in t.gameObject.components.OfType<MonoBehaviour>().ToArray())
                {
                    b.StopAllCoroutines();
                    if (b.onEnableSent) { b.onEnableSent = false; Send(b, "OnDisable", null); }
                }
        }

        internal static void SetEnabled(MonoBehaviour b, bool on)
        {
            if (on) Activate(b);
            else if (b.onEnableSent) { b.onEnableSent = false; Send(b, "OnDisable", null); }
        }

        internal static void QueueDestroy(Object o) { if (!o.destroyQueued) { o.destroyQueued = true; destroyQueue.Add(o); } }

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.components.ToArray()) DestroyComponent(c);
                go.transform.SetParentRaw(null);
                go.destroyed = true;
                GameObject.live.Remove(go);
                GameObject.activeEpoch++;
            }
            else if (o is Component c)
            {
                // Destroying a Transform destroys its whole GameObject here, whereas Unity refuses
                // and logs an error.
                if (c is Transform) DestroyNow(c.gameObject);
                else { DestroyComponent(c); c.gameObject.components.Remove(c); GameObject.activeEpoch++; }
            }
            else o.destroyed = true;
        }

        static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour b && !b.destroyed)
            {
                b.StopAllCoroutines();
                if (b.onEnableSent) { b.onEnableSent = false; Send(b, "OnDisable", null); }
                if (b.awoken) Send(b, "OnDestroy", null);
            }
            c.destroyed = true;
        }

        // Advances a coroutine until it yields something to wait for.
        internal static void Step(Coroutine c)
        {
            if (c.waitingFor != null)
            {
                if (!Ready(c.waitingFor)) return;
                c.waitingFor = null;
            }
            while (!c.done && c.stack.Count > 0)
            {
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.done = true; break; }
                if (!more) { c.stack.Pop(); continue; }
                object yielded = top.Current;
                if (yielded is IEnumerator nested) { c.stack.Push(nested); continue; }
                if (yielded is Coroutine || yielded is AsyncOperation) { if (!Ready(yielded)) { c.waitingFor = yielded; return; } continue; }
                // A yielded value that is none of the above, null or a yield instruction alike,
                // resumes on the next frame, unlike Unity, where instructions such as
                // WaitForFixedUpdate and WaitForEndOfFrame change when the coroutine goes on.
                return;
            }
            c.done = true;
            c.owner.coroutines.Remove(c);
        }

        static bool Ready(object waiting) => waiting switch
        {
            Coroutine other => other.done,
            AsyncOperation op => op.isDone,
            _ => true
        };
    }

    public static class Time
    {
        internal const float FrameSeconds = 1f / 60f;
        static float scaledTime, realTime, scale = 1f;
        internal static bool inFixedStep;
        public static float timeScale { get => scale; set => scale = Mathf.Max(0f, value); }
        /// <summary>
        /// Every frame lasts exactly one sixtieth of a second times the time scale, whatever the
        /// wall clock does, unlike Unity's measured frame time.
        /// </summary>
        public static float deltaTime => inFixedStep ? fixedDeltaTime : FrameSeconds * scale;
        /// <summary>
        /// Also fixed at one sixtieth of a second rather than measured.
        /// </summary>
        public static float unscaledDeltaTime => FrameSeconds;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// Inside a fixed step this still gives the frame's time, whereas Unity returns
        /// Time.fixedTime there.
        /// </summary>
        public static float time => scaledTime;
        public static float unscaledTime => realTime;
        public static int frameCount { get; private set; }
        internal static void BeginFrame() { frameCount++; scaledTime += FrameSeconds * scale; realTime += FrameSeconds; }
        internal static void Reset() { scaledTime = realTime = 0; scale = 1f; frameCount = 0; fixedDeltaTime = 0.02f; inFixedStep = false; }
    }

    public static class Application
    {
        /// <summary>
        /// Always true here, whatever the window's state, unlike Unity.
        /// </summary>
        public static bool isFocused => true;
        public static bool isPlaying => true;
        public static bool runInBackground { get; set; }
        // The host names the data folder, as a Unity project's product name would.
        public static string persistentDataPath { get; internal set; } = "";
        /// <summary>
        /// Only sets a flag, where a Unity player would begin shutting down.
        /// </summary>
        public static void Quit() => Engine.quitRequested = true;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        /// <summary>
        /// Both values are only stored and never touch the system cursor, unlike Unity.
        /// </summary>
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go to standard error with a prefix, not to Unity's console or player log.
        /// </summary>
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }
}
