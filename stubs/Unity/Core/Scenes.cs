// Stand-in for Unity's UnityEngine.SceneManagement: a build list the host registers, loads at the end of the frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal int handle;
        internal Scene(int handle) { this.handle = handle; }
        public int buildIndex => SceneManager.BuildIndexOf(handle);
        public string path => buildIndex >= 0 ? SceneManager.build[buildIndex].path : handle == -1 ? "DontDestroyOnLoad" : "";
        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
    }

    public static class SceneManager
    {
        internal static readonly List<(string path, Action build)> build = new List<(string, Action)>();
        static readonly Dictionary<int, int> indexOfHandle = new Dictionary<int, int>();
        internal static readonly Scene dontDestroyScene = new Scene(-1);
        static Scene active;
        static int lastHandle;
        static (int index, AsyncOperation operation)? pending;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        internal static void AddToBuild(string path, Action builder) => build.Add((path, builder));
        internal static int BuildIndexOf(int handle) => indexOfHandle.TryGetValue(handle, out int i) ? i : -1;
        internal static void Reset() { active = default; pending = null; sceneLoaded = null; indexOfHandle.Clear(); }

        /// <summary>
        /// Before any load has run, this returns a default Scene with handle 0, build index -1 and
        /// an empty path, whereas in Unity a scene is always loaded and active.
        /// </summary>
        public static Scene GetActiveScene() => active;
        public static void LoadScene(int sceneBuildIndex) => Queue(sceneBuildIndex);
        public static void LoadScene(string sceneName) => Queue(IndexOf(sceneName));
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => Queue(sceneBuildIndex);

        static int IndexOf(string nameOrPath) =>
            build.FindIndex(s => s.path == nameOrPath || Path.GetFileNameWithoutExtension(s.path) == nameOrPath);

        static AsyncOperation Queue(int index)
        {
            if (index < 0 || index >= build.Count) { Debug.LogError("Scene " + index + " couldn't be loaded: it is not in the build list."); return null; }
            var operation = new AsyncOperation();
            pending = (index, operation);
            return operation;
        }

        // At the end of the frame: the old scene's objects go (but DontDestroyOnLoad ones), the new ones wake, then sceneLoaded.
        internal static void ProcessPendingLoad()
        {
            if (pending == null) return;
            var (index, operation) = pending.Value;
            pending = null;
            foreach (GameObject go in GameObject.live.Where(g => g.transform.parent == null && g.scene != dontDestroyScene).ToArray())
                Engine.DestroyNow(go);
            active = new Scene(++lastHandle);
            indexOfHandle[active.handle] = index;
            var before = new HashSet<GameObject>(GameObject.live);
            Engine.suspended++;
            try { build[index].build(); }
            finally { Engine.suspended--; }
            foreach (GameObject go in GameObject.live.Where(g => !before.Contains(g) && g.transform.parent == null).ToArray()) Engine.Activate(go);
            operation.Finish();
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }

    public static class SceneUtility
    {
        public static int GetBuildIndexByScenePath(string scenePath) => SceneManager.build.FindIndex(s => s.path == scenePath);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; private set; }
        /// <summary>
        /// progress stays 0 until the end-of-frame load sets it to 1, whereas Unity raises it in
        /// steps while the scene loads.
        /// </summary>
        public float progress { get; private set; }
        internal void Finish() { isDone = true; progress = 1f; }
    }
}
