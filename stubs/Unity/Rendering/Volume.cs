// Stand-in for the SRP core volume framework (UnityEngine.Rendering): volumes, profiles, components
// and parameters keep their values; VolumeManager.Update resolves the enabled global volumes on the
// mask by priority into a stack (overridden parameters win, no blending weights, no local volumes).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public abstract class VolumeParameter
    {
        public bool overrideState;
        internal abstract void Take(VolumeParameter other);
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        public T value;
        public VolumeParameter(T value, bool overrideState) { this.value = value; this.overrideState = overrideState; }
        internal override void Take(VolumeParameter other) { if (other is VolumeParameter<T> p) value = p.value; }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        /// <summary>
        /// Only public fields are gathered here, while SRP core's parameter lookup also takes
        /// non-public VolumeParameter fields, so parameters kept in private fields are never
        /// resolved in this stub.
        /// </summary>
        internal IEnumerable<(string name, VolumeParameter parameter)> Parameters() =>
            GetType().GetFields(BindingFlags.Instance | BindingFlags.Public)
                .Where(f => typeof(VolumeParameter).IsAssignableFrom(f.FieldType))
                .Select(f => (f.Name, (VolumeParameter)f.GetValue(this)))
                .Where(p => p.Item2 != null);
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (components.Any(c => c is T)) throw new InvalidOperationException("Component already exists in the volume");
            T component = ScriptableObject.CreateInstance<T>();
            if (overrides) foreach (var p in component.Parameters()) p.parameter.overrideState = true;
            components.Add(component);
            return component;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;
    }

    public sealed class VolumeStack : IDisposable
    {
        internal readonly Dictionary<Type, VolumeComponent> components = new Dictionary<Type, VolumeComponent>();

        internal VolumeComponent Get(Type type)
        {
            if (!components.TryGetValue(type, out VolumeComponent component))
                components[type] = component = (VolumeComponent)Activator.CreateInstance(type);
            return component;
        }

        public T GetComponent<T>() where T : VolumeComponent => (T)Get(typeof(T));
        public void Dispose() => components.Clear();
    }

    public sealed class VolumeManager
    {
        public static VolumeManager instance { get; } = new VolumeManager();
        public bool isInitialized => true;

        public VolumeStack CreateStack() => new VolumeStack();
        public void DestroyStack(VolumeStack stack) => stack?.Dispose();

        public void Update(VolumeStack stack, Transform trigger, LayerMask layerMask)
        {
            // Clearing the stack hands out new component instances on each Update, so a component
            // taken from GetComponent earlier keeps stale values; SRP core keeps the stack's
            // instances and resets them in place.
            stack.components.Clear();
            var volumes = Object.FindObjectsByType<Volume>(FindObjectsSortMode.None)
                .Where(v => v && v.isActiveAndEnabled && v.isGlobal && v.weight > 0f && v.sharedProfile
                    && (layerMask.value & (1 << v.gameObject.layer)) != 0)
                .OrderBy(v => v.priority);
            foreach (Volume volume in volumes)
                foreach (VolumeComponent source in volume.sharedProfile.components)
                {
                    if (!source || !source.active) continue;
                    var target = stack.Get(source.GetType()).Parameters().ToDictionary(p => p.name, p => p.parameter);
                    foreach (var (name, parameter) in source.Parameters())
                        if (parameter.overrideState && target.TryGetValue(name, out VolumeParameter into)) into.Take(parameter);
                }
        }
    }
}
