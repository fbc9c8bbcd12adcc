// Stand-in for Unity's Material, MaterialPropertyBlock and Shader: property values are kept by id,
// nothing is drawn. Shader.Find gives a shader of that name; PropertyToID is stable per name.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        public static Shader Find(string name)
        {
            if (name == null) return null;
            // Any non-null name yields a shader here, made on first request and then reused,
            // whereas Unity's Shader.Find gives null for a shader it cannot find.
            if (!shaders.TryGetValue(name, out Shader shader) || !shader) shaders[name] = shader = new Shader { name = name };
            return shader;
        }

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }
    }

    public sealed class Material : Object
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

        public Shader shader;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var pair in source.values) values[pair.Key] = pair.Value;
        }

        /// <summary>
        /// This stub always uses _BaseColor, whatever the shader; Unity's color uses the shader's
        /// main colour, which is _Color unless the shader marks another property.
        /// </summary>
        public Color color { get => GetColor(BaseColor); set => SetColor(BaseColor, value); }

        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => values.TryGetValue(nameID, out object v) && v is Color c ? c : default;
        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public bool isEmpty => values.Count == 0;
        public void Clear() => values.Clear();
        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public Color GetColor(int nameID) => values.TryGetValue(nameID, out object v) && v is Color c ? c : default;
        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
        public void SetTexture(string name, Texture value) => values[Shader.PropertyToID(name)] = value;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            foreach (var pair in other.values) values[pair.Key] = pair.Value;
        }
    }
}
