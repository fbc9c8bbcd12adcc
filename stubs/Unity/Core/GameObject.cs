// Stand-in for Unity's GameObject: components, activation, layers, tags, scenes and primitives.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfField = true;
        internal Scene sceneField;
        Transform transformField;

        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transformField = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            transformField.Init(this);
            this.components.Add(transformField);
            sceneField = SceneManager.GetActiveScene();
            if (!isAsset) { live.Add(this); activeEpoch++; }
            foreach (Type type in components) if (type != typeof(RectTransform) || !(transformField is RectTransform)) AddComponent(type);
        }

        public Transform transform => transformField;
        /// <summary>
        /// Layer and tag take any value here, whereas Unity rejects a layer outside 0 to 31 and
        /// throws for a tag not defined in the project.
        /// </summary>
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool isStatic { get; set; }
        public bool activeSelf => activeSelfField;
        internal static int activeEpoch;
        int activeCachedEpoch = -1;
        bool activeCached;
        public bool activeInHierarchy
        {
            get
            {
                if (activeCachedEpoch != activeEpoch)
                {
                    activeCached = activeSelfField && (transformField.parent == null || transformField.parent.gameObject.activeInHierarchy);
                    activeCachedEpoch = activeEpoch;
                }
                return activeCached;
            }
        }
        public Scene scene => transformField.root.gameObject.sceneField;
        public bool CompareTag(string tag) => this.tag == tag;

        internal void SetScene(Scene scene)
        {
            sceneField = scene;
            foreach (Transform child in transformField.children) child.gameObject.SetScene(scene);
        }

        public void SetActive(bool value)
        {
            if (activeSelfField == value) return;
            bool was = activeInHierarchy;
            activeSelfField = value;
            activeEpoch++;
            if (was && !activeInHierarchy) Engine.Deactivate(this);
            else if (!was && activeInHierarchy) Engine.Activate(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (NeedsRectTransform(componentType) && !(transformField is RectTransform)) ReplaceTransform(true);
            // Only the first type of each RequireComponent is added and no
            // DisallowMultipleComponent check is made; Unity also adds a second and third required
            // type and refuses a disallowed duplicate.
            foreach (RequireComponent need in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (need.m_Type0 != typeof(Transform) && GetComponent(need.m_Type0) == null)
                    if (need.m_Type0 == typeof(RectTransform)) ReplaceTransform(true); else AddComponent(need.m_Type0);
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.Init(this);
            components.Add(component);
            activeEpoch++;
            if (Engine.suspended == 0 && !isAsset && activeInHierarchy) Engine.Activate(component);
            return component;
        }

        static bool NeedsRectTransform(Type type) =>
            type == typeof(Canvas) || type == typeof(CanvasGroup) || typeof(UI.Graphic).IsAssignableFrom(type);

        internal void ReplaceTransform(bool rect)
        {
            if ((transformField is RectTransform) == rect) return;
            Transform old = transformField;
            Transform made = rect ? new RectTransform() : new Transform();
            made.Init(this);
            old.CopyLocalTo(made);
            made.parentField = old.parent; made.Touch();
            if (old.parent != null) old.parent.children[old.parent.children.IndexOf(old)] = made;
            made.children.AddRange(old.children);
            foreach (Transform child in made.children) child.parentField = made;
            components[components.IndexOf(old)] = made;
            transformField = made;
            activeEpoch++;
            old.destroyed = true;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transformField.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transformField.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => transformField.GetComponentInParent<T>(includeInactive);

        internal void SendToBehaviours(string method, object arg)
        {
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour b && b.isActiveAndEnabled) Engine.Send(b, method, arg);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Every primitive type gets the cube mesh and a BoxCollider, whereas Unity gives each
            // shape its own mesh and matching collider.
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = CubeMesh();
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            return go;
        }

        internal static Mesh CubeMesh()
        {
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++) corners[i] = new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f);
            var mesh = new Mesh { name = "Cube", vertices = corners };
            mesh.triangles = new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 };
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
