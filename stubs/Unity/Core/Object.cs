// Stand-in for Unity's UnityEngine.Object: instance ids, null-on-destroy, Destroy at the end of the frame,
// Instantiate (whole hierarchies, references remapped into the clone), Find*, assets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        static int lastId;
        internal static bool buildingAssets;
        /// <summary>
        /// Ids count up from 1 in creation order, whereas Unity hands out its own ids, often
        /// negative for objects made at run time.
        /// </summary>
        readonly int instanceId = ++lastId;
        internal bool destroyed, destroyQueued, isAsset = buildingAssets;
        string objectName = "";

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public int GetInstanceID() => instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;

        public static implicit operator bool(Object exists) => exists is not null && !exists.destroyed;
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = x is null || x.destroyed, yNull = y is null || y.destroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);

        // Objects made inside this scope are assets: no messages, not found by Find*, kept across scene loads.
        internal static IDisposable AssetScope() { bool was = buildingAssets; buildingAssets = true; return new Scope(() => buildingAssets = was); }
        sealed class Scope : IDisposable { readonly Action end; public Scope(Action end) { this.end = end; } public void Dispose() => end(); }

        public static void Destroy(Object obj) { if (obj && !obj.isAsset) Engine.QueueDestroy(obj); }
        public static void DestroyImmediate(Object obj) { if (obj) Engine.DestroyNow(obj); }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // A child object moves its whole root hierarchy here, whereas Unity warns and leaves a
            // non-root object alone.
            if (go) go.transform.root.gameObject.SetScene(SceneManagement.SceneManager.dontDestroyScene);
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).FirstOrDefault();
        public static T[] FindObjectsByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindObjectsByType<T>(findObjectsInactive, FindObjectsSortMode.None);
        // Results are kept until an object is made, destroyed, activated, moved in the hierarchy or given a component.
        static readonly Dictionary<(Type, FindObjectsInactive, FindObjectsSortMode), (int epoch, Array found)> findCache = new Dictionary<(Type, FindObjectsInactive, FindObjectsSortMode), (int, Array)>();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var key = (typeof(T), findObjectsInactive, sortMode);
            if (findCache.TryGetValue(key, out var cached) && cached.epoch == GameObject.activeEpoch) return (T[])cached.found.Clone();
            T[] result = Search<T>(findObjectsInactive, sortMode);
            findCache[key] = (GameObject.activeEpoch, result);
            return (T[])result.Clone();
        }

        static T[] Search<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.live)
            {
                if (go.destroyed || (findObjectsInactive == FindObjectsInactive.Exclude && !go.activeInHierarchy)) continue;
                if (go is T self) found.Add(self);
                foreach (Component c in go.components) if (c is T t && !c.destroyed) found.Add(t);
            }
            if (sortMode == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, (position, rotation));

        static Object Clone(Object original, Transform parent, (Vector3, Quaternion)? pose)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject asset)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(original.GetType(), true);
                CopyFields(asset, copy, new Dictionary<Object, Object>());
                copy.name = asset.name + "(Clone)";
                return copy;
            }
            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject root;
            Engine.suspended++;
            try
            {
                root = CloneTree(source, map);
                GameObject.activeEpoch++;
                foreach (var pair in map)
                    if (pair.Key is Component from && pair.Value is Component to && from is not Transform)
                        CopyFields(from, to, map);
                root.name = source.name + "(Clone)";
                Transform t = root.transform, s = source.transform;
                if (parent) t.SetParent(parent, false);
                if (pose.HasValue) t.SetPositionAndRotation(pose.Value.Item1, pose.Value.Item2);
                else if (!parent) t.SetPositionAndRotation(s.position, s.rotation);
                if (!parent) root.SetScene(SceneManagement.SceneManager.GetActiveScene());
            }
            finally { Engine.suspended--; }
            Engine.Activate(root);
            return map[original];
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, tag = source.tag, isStatic = source.isStatic };
            copy.activeSelfField = source.activeSelf;
            GameObject.activeEpoch++;
            map[source] = copy;
            copy.ReplaceTransform(source.transform is RectTransform);
            source.transform.CopyLocalTo(copy.transform);
            map[source.transform] = copy.transform;
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                clone.Init(copy);
                copy.components.Add(clone);
                map[c] = clone;
            }
            foreach (Transform child in source.transform.children.ToArray())
            {
                if (child.gameObject.destroyed) continue;
                CloneTree(child.gameObject, map).transform.SetParentRaw(copy.transform);
            }
            return copy;
        }

        // Unity copies what it serializes: public and [SerializeField] fields of scripts; built-in (stand-in) types keep all their state.
        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type type = from.GetType(); type != null && type != typeof(Object) && type != typeof(Component) && type != typeof(Behaviour) && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                bool builtIn = type.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!builtIn && !Serialized(field)) continue;
                    field.SetValue(to, CopyValue(field.GetValue(from), map, 0));
                }
            }
        }

        internal static bool Serialized(FieldInfo field) =>
            !field.IsInitOnly && !field.IsDefined(typeof(NonSerializedAttribute)) && (field.IsPublic || field.IsDefined(typeof(SerializeField)));

        static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                // A null stays null in the clone, whereas Unity's serializer turns a null array,
                // list or serializable class field into an empty or default instance.
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string: return value;
                case Delegate: return null;
                case Array array:
                    var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i);
                    return copy;
                case IList list when value.GetType().IsGenericType:
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    Type item = value.GetType().GetGenericArguments()[0];
                    if (!typeof(Delegate).IsAssignableFrom(item))
                        foreach (object element in list) newList.Add(CopyValue(element, map, depth + 1));
                    return newList;
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || depth > 8) return value;
            if (type.IsValueType && type.Assembly != typeof(Object).Assembly && !type.IsDefined(typeof(SerializableAttribute))) return value;
            // A non-serializable class instance is shared between original and clone here, whereas
            // Unity does not copy such a field, so its clone keeps its own initial value.
            if (!type.IsValueType && !type.IsDefined(typeof(SerializableAttribute)) && type.Assembly != typeof(Object).Assembly) return value;
            object clone = RuntimeHelpers.GetUninitializedObject(type);
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    field.SetValue(clone, CopyValue(field.GetValue(value), map, depth + 1));
            return clone;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            // Awake and OnEnable are never sent to the new instance, unlike Unity; marking it an
            // asset also makes Destroy ignore it, where Unity destroys it.
            var made = (ScriptableObject)Activator.CreateInstance(type, true);
            made.isAsset = true;
            return made;
        }
    }
}
