// Stand-in for Unity's Mesh: vertices, uv and per-submesh triangles are kept; bounds are recomputed
// whenever vertices are set and on RecalculateBounds; normals are not computed.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        Vector2[] m_UV = new Vector2[0];
        readonly List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        Bounds m_Bounds;

        public Mesh() { }

        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }
        public int vertexCount => m_Vertices.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set { m_Vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone(); RecalculateBounds(); }
        }

        public Vector2[] uv
        {
            get => (Vector2[])m_UV.Clone();
            set => m_UV = value == null ? new Vector2[0] : (Vector2[])value.Clone();
        }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] sub in m_SubMeshes) all.AddRange(sub);
                return all.ToArray();
            }
            set { m_SubMeshes.Clear(); m_SubMeshes.Add(value == null ? new int[0] : (int[])value.Clone()); }
        }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                while (m_SubMeshes.Count > Mathf.Max(0, value)) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]);
            }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles?.ToArray(), submesh);

        public void SetTriangles(int[] triangles, int submesh)
        {
            // Unity rejects a submesh index at or past subMeshCount with an error, but this stub
            // grows subMeshCount to fit instead.
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            m_SubMeshes[submesh] = triangles == null ? new int[0] : (int[])triangles.Clone();
        }

        public int[] GetTriangles(int submesh) =>
            submesh >= 0 && submesh < m_SubMeshes.Count ? (int[])m_SubMeshes[submesh].Clone() : new int[0];

        public void Clear()
        {
            m_Vertices = new Vector3[0]; m_UV = new Vector2[0];
            m_SubMeshes.Clear(); m_SubMeshes.Add(new int[0]); m_Bounds = default;
        }

        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = default; return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (Vector3 v in m_Vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            m_Bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>
        /// This does nothing in the stub, which stores no normals; Unity computes vertex normals
        /// from the triangles.
        /// </summary>
        public void RecalculateNormals() { }
    }
}
