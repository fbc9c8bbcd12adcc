// Stand-in for Unity's Renderer, MeshRenderer, SkinnedMeshRenderer and MeshFilter: they keep their
// materials, meshes and property blocks and draw nothing; bounds come from the mesh in world space
// (empty, at the origin, while the object is inactive, as Unity gives them).
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled = true;
        public bool forceRenderingOff;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        [SerializeField] Material[] m_Materials = new Material[0];
        MaterialPropertyBlock[] blocks = new MaterialPropertyBlock[0];

        public Material sharedMaterial
        {
            get => m_Materials != null && m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials == null || m_Materials.Length == 0) m_Materials = new[] { value };
                else { m_Materials = (Material[])m_Materials.Clone(); m_Materials[0] = value; }
            }
        }

        public Material[] sharedMaterials
        {
            get => m_Materials == null ? new Material[0] : (Material[])m_Materials.Clone();
            set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public Bounds bounds => gameObject.activeInHierarchy ? WorldBounds() : new Bounds(Vector3.zero, Vector3.zero);

        internal virtual Bounds WorldBounds()
        {
            Mesh mesh = BoundsMesh();
            return mesh ? ToWorld(transform, mesh.bounds) : new Bounds(transform.position, Vector3.zero);
        }

        internal virtual Mesh BoundsMesh()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            return filter ? filter.sharedMesh : null;
        }

        internal static Bounds ToWorld(Transform t, Bounds local)
        {
            Vector3 min = local.min, max = local.max;
            Bounds world = new Bounds(t.TransformPoint(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                world.Encapsulate(t.TransformPoint(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
            return world;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetBlock(-1, properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetBlock(materialIndex, properties);
        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetBlock(-1, properties);
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => GetBlock(materialIndex, properties);

        // Slot 0 holds the whole renderer's block, slot i + 1 the block of material i.
        void SetBlock(int index, MaterialPropertyBlock properties)
        {
            MaterialPropertyBlock copy = null;
            if (properties != null && !properties.isEmpty) { copy = new MaterialPropertyBlock(); copy.CopyFrom(properties); }
            if (index + 1 >= blocks.Length) System.Array.Resize(ref blocks, index + 2);
            blocks[index + 1] = copy;
        }

        void GetBlock(int index, MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (index + 1 < blocks.Length && blocks[index + 1] != null) properties.CopyFrom(blocks[index + 1]);
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];

        internal override Mesh BoundsMesh() => sharedMesh;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }
}
