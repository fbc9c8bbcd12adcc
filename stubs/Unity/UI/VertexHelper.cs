// Stand-in for Unity's UnityEngine.UI VertexHelper and UnityEngine.UIVertex: keeps the vertices and triangles a graphic emits.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// AddVert and AddTriangle append to VertexHelper's two lists, which only Clear empties.
    /// </summary>
    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector4 uv0;

        public static UIVertex simpleVert = new UIVertex { position = Vector3.zero, color = new Color32(255, 255, 255, 255), uv0 = Vector4.zero };
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        internal readonly List<UIVertex> vertices = new List<UIVertex>();
        internal readonly List<int> indices = new List<int>();

        public int currentVertCount => vertices.Count;

        public void Clear() { vertices.Clear(); indices.Clear(); }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
            => vertices.Add(new UIVertex { position = position, color = color, uv0 = uv0 });

        public void AddVert(UIVertex v) => vertices.Add(v);

        public void AddTriangle(int idx0, int idx1, int idx2) { indices.Add(idx0); indices.Add(idx1); indices.Add(idx2); }
    }
}
