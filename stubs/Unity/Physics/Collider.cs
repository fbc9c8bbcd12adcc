// Stand-in for Unity's Collider, BoxCollider, SphereCollider and MeshCollider: shapes the stand-in's
// queries, character controller and rigidbodies test (boxes and spheres oriented, meshes by their triangles).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal struct Probe { public Vector3 p; public float r; public Collider owner; }

    public class Collider : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] bool m_IsTrigger;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>
        /// This returns the shape's world box even when the collider is disabled or its object is
        /// inactive, whereas Unity returns an empty Bounds in those cases.
        /// </summary>
        public Bounds bounds => WorldBox().ToBounds();

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return Live && Physics.CastCollider(this, ray.origin, ray.direction.normalized, Physics.Finite(maxDistance), 0f, new List<Piece>(), out hitInfo);
        }

        internal bool Live => this != null && m_Enabled && gameObject.activeInHierarchy;
        internal virtual Aabb WorldBox() { var p = transform.position; return new Aabb(p, p); }
        internal virtual void Pieces(Aabb region, List<Piece> into) { }
        internal virtual void PiecesAlong(Vector3 o, Vector3 d, float t0, float t1, float rad, List<Piece> into) =>
            Pieces(new Aabb(o + d * t0, o + d * t1).Grow(rad + 1e-3f), into);
        internal virtual void Probes(List<Probe> into) { }
        internal Piece Own(Piece p) { p.owner = this; return p; }
    }

    public sealed class BoxCollider : Collider
    {
        [SerializeField] Vector3 m_Center;
        [SerializeField] Vector3 m_Size = new Vector3(1f, 1f, 1f);
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }

        int worldStamp = -1; Vector3 stampCenter, stampSize; Piece world;
        internal Piece World()
        {
            var t = transform; int stamp = t.WorldVersion;
            if (stamp == worldStamp && stampCenter.Equals(m_Center) && stampSize.Equals(m_Size)) return world;
            var s = t.lossyScale;
            var half = new Vector3(Math.Abs(m_Size.x * s.x), Math.Abs(m_Size.y * s.y), Math.Abs(m_Size.z * s.z)) * 0.5f;
            worldStamp = stamp; stampCenter = m_Center; stampSize = m_Size;
            return world = Own(Piece.Box(t.TransformPoint(m_Center), t.rotation, half));
        }
        internal override Aabb WorldBox() => World().box;
        internal override void Pieces(Aabb region, List<Piece> into) { var p = World(); if (p.box.Overlaps(region)) into.Add(p); }
        internal override void Probes(List<Probe> into)
        {
            var p = World();
            foreach (var corner in p.Corners()) into.Add(new Probe { p = corner, owner = this });
            Vector3[] faces = { p.ax * p.half.x, p.ay * p.half.y, p.az * p.half.z };
            foreach (var f in faces) { into.Add(new Probe { p = p.a + f, owner = this }); into.Add(new Probe { p = p.a - f, owner = this }); }
        }
    }

    /// <summary>
    /// There is no center offset, so the sphere always sits at the transform's position, whereas
    /// Unity's SphereCollider has a center property.
    /// </summary>
    public sealed class SphereCollider : Collider
    {
        [SerializeField] float m_Radius = 0.5f;
        public float radius { get => m_Radius; set => m_Radius = value; }

        internal Piece World()
        {
            var t = transform; var s = t.lossyScale;
            return Own(Piece.Sphere(t.position, Math.Abs(m_Radius) * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)))));
        }
        internal override Aabb WorldBox() => World().box;
        internal override void Pieces(Aabb region, List<Piece> into) { var p = World(); if (p.box.Overlaps(region)) into.Add(p); }
        internal override void Probes(List<Probe> into) { var p = World(); into.Add(new Probe { p = p.a, r = p.r, owner = this }); }
    }

    public sealed class MeshCollider : Collider
    {
        [SerializeField] Mesh m_Mesh;
        static readonly ConditionalWeakTable<MeshCollider, TriangleSet> sets = new ConditionalWeakTable<MeshCollider, TriangleSet>();
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }

        internal TriangleSet Triangles()
        {
            var mesh = m_Mesh != null ? m_Mesh : null;
            if (sets.TryGetValue(this, out var set) && set.Matches(mesh, transform)) return set;
            set = new TriangleSet(mesh, transform);
            sets.AddOrUpdate(this, set);
            return set;
        }
        internal override Aabb WorldBox() => Triangles().box;
        internal override void Pieces(Aabb region, List<Piece> into) => Triangles().Query(region, into, this);
        internal override void PiecesAlong(Vector3 o, Vector3 d, float t0, float t1, float rad, List<Piece> into) =>
            Triangles().Along(o, d, t0, t1, rad, into, this);
        internal override void Probes(List<Probe> into)
        {
            if (m_Mesh == null) return;
            var b = m_Mesh.bounds;
            for (int i = 0; i < 8; i++)
                into.Add(new Probe { owner = this, p = transform.TransformPoint(b.center + new Vector3(
                    (i & 1) != 0 ? b.extents.x : -b.extents.x, (i & 2) != 0 ? b.extents.y : -b.extents.y, (i & 4) != 0 ? b.extents.z : -b.extents.z)) });
        }
    }
}
