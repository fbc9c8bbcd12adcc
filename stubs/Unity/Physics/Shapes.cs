// Stand-in for the inside of Unity's physics engine: world-space shape pieces (oriented boxes, spheres,
// capsules, triangles) with closest points, ray and sphere sweeps and overlap tests. Not Unity API.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal struct Aabb
    {
        public Vector3 min, max;
        public Aabb(Vector3 a, Vector3 b)
        {
            min = new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
            max = new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        }
        public static Aabb Around(Vector3 c, float r) => new Aabb(c - new Vector3(r, r, r), c + new Vector3(r, r, r));
        public Aabb Grow(float d) => new Aabb(min - new Vector3(d, d, d), max + new Vector3(d, d, d));
        public Aabb Add(Vector3 p) => Union(new Aabb(p, p));
        public Aabb Union(Aabb o) => new Aabb(
            new Vector3(Math.Min(min.x, o.min.x), Math.Min(min.y, o.min.y), Math.Min(min.z, o.min.z)),
            new Vector3(Math.Max(max.x, o.max.x), Math.Max(max.y, o.max.y), Math.Max(max.z, o.max.z)));
        public bool Overlaps(Aabb o) => min.x <= o.max.x && max.x >= o.min.x && min.y <= o.max.y && max.y >= o.min.y && min.z <= o.max.z && max.z >= o.min.z;
        public Bounds ToBounds() => new Bounds((min + max) * 0.5f, max - min);

        // The part [t0, t1] of the ray o + d t, 0 <= t <= max, inside this box.
        public bool RayRange(Vector3 o, Vector3 d, float max, out float t0, out float t1)
        {
            t0 = 0f; t1 = max;
            return Slab(o.x, d.x, min.x, this.max.x, ref t0, ref t1) && Slab(o.y, d.y, min.y, this.max.y, ref t0, ref t1)
                && Slab(o.z, d.z, min.z, this.max.z, ref t0, ref t1);
        }
        static bool Slab(float o, float d, float lo, float hi, ref float t0, ref float t1)
        {
            if (Math.Abs(d) < 1e-9f) return o >= lo && o <= hi;
            float a = (lo - o) / d, b = (hi - o) / d;
            if (a > b) (a, b) = (b, a);
            t0 = Math.Max(t0, a); t1 = Math.Min(t1, b);
            return t0 <= t1;
        }
    }

    internal enum ShapeKind { Box, Sphere, Capsule, Triangle }

    // A convex piece of a collider in world space. Box: a = centre, ax/ay/az axes, half extents.
    // Sphere: a, r. Capsule: segment a-b, r. Triangle: a, b, c, az = face normal.
    internal struct Piece
    {
        public ShapeKind kind;
        public Vector3 a, b, c, ax, ay, az, half;
        public float r;
        public Aabb box;
        public Collider owner;

        public static Piece Box(Vector3 center, Quaternion rotation, Vector3 half)
        {
            var p = new Piece { kind = ShapeKind.Box, a = center, ax = rotation * Vector3.right, ay = rotation * Vector3.up, az = rotation * Vector3.forward, half = half };
            var e = new Vector3(Ext(p, 0), Ext(p, 1), Ext(p, 2));
            p.box = new Aabb(center - e, center + e);
            return p;
        }
        static float Ext(Piece p, int i)
        {
            float Co(Vector3 v) => i == 0 ? v.x : i == 1 ? v.y : v.z;
            return Math.Abs(Co(p.ax)) * p.half.x + Math.Abs(Co(p.ay)) * p.half.y + Math.Abs(Co(p.az)) * p.half.z;
        }
        public static Piece Sphere(Vector3 center, float r) => new Piece { kind = ShapeKind.Sphere, a = center, r = r, box = Aabb.Around(center, r) };
        public static Piece Capsule(Vector3 a, Vector3 b, float r) => new Piece { kind = ShapeKind.Capsule, a = a, b = b, r = r, box = new Aabb(a, b).Grow(r) };
        public static bool Triangle(Vector3 a, Vector3 b, Vector3 c, out Piece p)
        {
            var n = Vector3.Cross(b - a, c - a);
            p = new Piece { kind = ShapeKind.Triangle, a = a, b = b, c = c, box = new Aabb(a, b).Add(c) };
            if (n.sqrMagnitude < 1e-14f) return false;
            p.az = n.normalized;
            return true;
        }

        public Vector3[] Corners()
        {
            if (kind == ShapeKind.Triangle) return new[] { a, b, c };
            var list = new Vector3[8];
            for (int i = 0; i < 8; i++)
                list[i] = a + ax * ((i & 1) != 0 ? half.x : -half.x) + ay * ((i & 2) != 0 ? half.y : -half.y) + az * ((i & 4) != 0 ? half.z : -half.z);
            return list;
        }

        public static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            var ab = b - a; float l = ab.sqrMagnitude;
            if (l < 1e-12f) return a;
            return a + ab * Math.Clamp(Vector3.Dot(p - a, ab) / l, 0f, 1f);
        }

        static Vector3 OnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b; float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c; float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float den = 1f / (va + vb + vc);
            return a + ab * (vb * den) + ac * (vc * den);
        }

        // Signed distance from p to the surface (negative inside a solid piece), the nearest surface point q
        // and the outward normal n there (pointing towards p when p is outside).
        public float Distance(Vector3 p, out Vector3 q, out Vector3 n)
        {
            switch (kind)
            {
                case ShapeKind.Box:
                {
                    var d = p - a;
                    float x = Vector3.Dot(d, ax), y = Vector3.Dot(d, ay), z = Vector3.Dot(d, az);
                    float cx = Math.Clamp(x, -half.x, half.x), cy = Math.Clamp(y, -half.y, half.y), cz = Math.Clamp(z, -half.z, half.z);
                    if (cx == x && cy == y && cz == z)
                    {
                        float fx = half.x - Math.Abs(x), fy = half.y - Math.Abs(y), fz = half.z - Math.Abs(z);
                        float f; if (fx <= fy && fx <= fz) { f = fx; n = ax * (x < 0 ? -1 : 1); }
                        else if (fy <= fz) { f = fy; n = ay * (y < 0 ? -1 : 1); }
                        else { f = fz; n = az * (z < 0 ? -1 : 1); }
                        q = p + n * f; return -f;
                    }
                    q = a + ax * cx + ay * cy + az * cz;
                    return Away(p, q, ax, out n);
                }
                case ShapeKind.Sphere:
                    return Away(p, a, Vector3.up, out n) - r + Set(out q, a + n * r);
                case ShapeKind.Capsule:
                {
                    var s = OnSegment(p, a, b);
                    return Away(p, s, Vector3.up, out n) - r + Set(out q, s + n * r);
                }
                default:
                    q = OnTriangle(p, a, b, c);
                    return Away(p, q, Vector3.Dot(p - a, az) < 0 ? -az : az, out n);
            }
        }
        static float Set(out Vector3 q, Vector3 v) { q = v; return 0f; }
        static float Away(Vector3 p, Vector3 q, Vector3 fallback, out Vector3 n)
        {
            var v = p - q; float l = v.magnitude;
            n = l > 1e-7f ? v / l : fallback;
            return l;
        }

        // Sweeps a sphere of radius rad (0: a ray) from o along unit d up to max.
        // 0: miss; 1: hit at t with contact point q and surface normal n; 2: overlapping at the start.
        public int Cast(Vector3 o, Vector3 d, float max, float rad, out float t, out Vector3 q, out Vector3 n)
        {
            t = 0f; q = o; n = -d;
            if (kind == ShapeKind.Sphere)
            {
                float R = r + rad; var m = o - a; float bb = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - R * R;
                if (cc < 0f) return 2;
                if (bb > 0f) return 0;
                float disc = bb * bb - cc; if (disc < 0f) return 0;
                t = Math.Max(0f, -bb - (float)Math.Sqrt(disc)); if (t > max) return 0;
                n = (o + d * t - a).normalized; q = a + n * r; return 1;
            }
            if (rad == 0f && kind == ShapeKind.Triangle)
            {
                Vector3 e1 = b - a, e2 = c - a, pv = Vector3.Cross(d, e2); float det = Vector3.Dot(e1, pv);
                if (Math.Abs(det) < 1e-12f) return 0;
                float inv = 1f / det; var tv = o - a; float u = Vector3.Dot(tv, pv) * inv;
                if (u < -1e-6f || u > 1f + 1e-6f) return 0;
                var qv = Vector3.Cross(tv, e1); float v = Vector3.Dot(d, qv) * inv;
                if (v < -1e-6f || u + v > 1f + 1e-6f) return 0;
                t = Vector3.Dot(e2, qv) * inv;
                if (t < -1e-5f || t > max) return 0;
                t = Math.Max(0f, t); q = o + d * t; n = Vector3.Dot(d, az) > 0f ? -az : az; return 1;
            }
            if (rad == 0f && kind == ShapeKind.Box)
            {
                var lo = o - a; var axes = new[] { ax, ay, az }; var h = new[] { half.x, half.y, half.z };
                float t0 = float.NegativeInfinity, t1 = float.PositiveInfinity; int face = 0; float sign = 1f; bool inside = true;
                for (int i = 0; i < 3; i++)
                {
                    float po = Vector3.Dot(lo, axes[i]), pd = Vector3.Dot(d, axes[i]);
                    if (Math.Abs(po) > h[i]) inside = false;
                    if (Math.Abs(pd) < 1e-9f) { if (Math.Abs(po) > h[i]) return 0; continue; }
                    float ta = (-h[i] - po) / pd, tb = (h[i] - po) / pd, s = -1f;
                    if (ta > tb) { (ta, tb) = (tb, ta); s = 1f; }
                    if (ta > t0) { t0 = ta; face = i; sign = s; }
                    t1 = Math.Min(t1, tb);
                    if (t0 > t1) return 0;
                }
                if (inside) return 2;
                if (t0 < 0f || t0 > max) return 0;
                t = t0; q = o + d * t; n = axes[face] * sign; return 1;
            }
            // Conservative advancement on the exact distance.
            for (int i = 0; i < 64; i++)
            {
                float dist = Distance(o + d * t, out q, out n) - rad;
                if (dist <= 1e-4f) return i == 0 && dist < 0f ? 2 : 1;
                t += dist;
                if (t > max) return 0;
            }
            return 0;
        }

        // Is n the normal of a flat face of this piece (rather than of an edge or corner)?
        public bool Face(Vector3 n) => kind == ShapeKind.Triangle ? Math.Abs(Vector3.Dot(n, az)) > 0.995f
            : kind != ShapeKind.Box || Math.Max(Math.Abs(Vector3.Dot(n, ax)), Math.Max(Math.Abs(Vector3.Dot(n, ay)), Math.Abs(Vector3.Dot(n, az)))) > 0.995f;

        // Does this piece overlap the given box piece?
        public bool Overlaps(Piece box)
        {
            if (!this.box.Overlaps(box.box)) return false;
            switch (kind)
            {
                case ShapeKind.Sphere: return box.Distance(a, out _, out _) <= r;
                case ShapeKind.Capsule:
                {
                    var p = (a + b) * 0.5f;
                    for (int i = 0; i < 6; i++) { if (box.Distance(p, out var q, out _) <= 0f) return true; p = OnSegment(q, a, b); }
                    return box.Distance(p, out _, out _) <= r;
                }
                default:
                {
                    var axes = new List<Vector3> { box.ax, box.ay, box.az };
                    Vector3[] mine = Corners(), theirs = box.Corners();
                    Vector3[] edges = kind == ShapeKind.Box ? new[] { ax, ay, az } : new[] { b - a, c - b, a - c };
                    if (kind == ShapeKind.Box) axes.AddRange(edges); else axes.Add(az);
                    foreach (var e in edges) { axes.Add(Vector3.Cross(e, box.ax)); axes.Add(Vector3.Cross(e, box.ay)); axes.Add(Vector3.Cross(e, box.az)); }
                    foreach (var axis in axes)
                    {
                        if (axis.sqrMagnitude < 1e-10f) continue;
                        Project(mine, axis, out float a0, out float a1); Project(theirs, axis, out float b0, out float b1);
                        if (a1 < b0 || b1 < a0) return false;
                    }
                    return true;
                }
            }
        }
        static void Project(Vector3[] points, Vector3 axis, out float lo, out float hi)
        {
            lo = float.PositiveInfinity; hi = float.NegativeInfinity;
            foreach (var p in points) { float v = Vector3.Dot(p, axis); lo = Math.Min(lo, v); hi = Math.Max(hi, v); }
        }
    }

    // World triangles of a mesh collider, bucketed in a grid over x and z; rebuilt when mesh or pose change.
    internal sealed class TriangleSet
    {
        Mesh mesh; Vector3 pos, scale, extents; Quaternion rot; int count;
        Piece[] tris = Array.Empty<Piece>();
        public Aabb box;
        float cell; int nx, nz; List<int>[] cells; int[] stamp; int mark;

        static bool Same(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public bool Matches(Mesh m, Transform t)
        {
            if (!ReferenceEquals(m, mesh)) return false;
            if (m != null && (m.vertexCount != count || !Same(m.bounds.extents, extents))) return false;
            var r = t.rotation;
            return Same(t.position, pos) && Same(t.lossyScale, scale) && r.x == rot.x && r.y == rot.y && r.z == rot.z && r.w == rot.w;
        }

        public TriangleSet(Mesh m, Transform t)
        {
            mesh = m; pos = t.position; rot = t.rotation; scale = t.lossyScale;
            if (m != null) { count = m.vertexCount; extents = m.bounds.extents; }
            var list = new List<Piece>();
            if (m != null)
            {
                var v = m.vertices; var idx = m.triangles;
                var w = new Vector3[v.Length];
                for (int i = 0; i < v.Length; i++) w[i] = t.TransformPoint(v[i]);
                for (int k = 0; k + 2 < idx.Length; k += 3)
                    if (Piece.Triangle(w[idx[k]], w[idx[k + 1]], w[idx[k + 2]], out var p)) list.Add(p);
            }
            tris = list.ToArray(); stamp = new int[tris.Length];
            box = tris.Length > 0 ? tris[0].box : new Aabb(pos, pos);
            foreach (var p in tris) box = box.Union(p.box);
            if (tris.Length < 64) return;
            float sx = box.max.x - box.min.x, sz = box.max.z - box.min.z;
            cell = Math.Max(0.25f, (float)Math.Sqrt(Math.Max(sx * sz, 1e-4f) / (tris.Length * 0.5f)));
            nx = Math.Min(512, (int)(sx / cell) + 1); nz = Math.Min(512, (int)(sz / cell) + 1);
            cell = Math.Max(sx / nx, sz / nz) + 1e-4f;
            cells = new List<int>[nx * nz];
            for (int i = 0; i < tris.Length; i++)
            {
                Range(tris[i].box, out int x0, out int x1, out int z0, out int z1);
                for (int x = x0; x <= x1; x++) for (int z = z0; z <= z1; z++) (cells[x * nz + z] ??= new List<int>()).Add(i);
            }
        }

        void Range(Aabb b, out int x0, out int x1, out int z0, out int z1)
        {
            x0 = Math.Clamp((int)((b.min.x - box.min.x) / cell), 0, nx - 1); x1 = Math.Clamp((int)((b.max.x - box.min.x) / cell), 0, nx - 1);
            z0 = Math.Clamp((int)((b.min.z - box.min.z) / cell), 0, nz - 1); z1 = Math.Clamp((int)((b.max.z - box.min.z) / cell), 0, nz - 1);
        }

        public void Query(Aabb region, List<Piece> into, Collider owner, bool fresh = true)
        {
            if (!region.Overlaps(box)) return;
            if (fresh) mark++;
            if (cells == null)
            {
                for (int i = 0; i < tris.Length; i++) if (tris[i].box.Overlaps(region)) Add(i, into, owner);
                return;
            }
            Range(region, out int x0, out int x1, out int z0, out int z1);
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                {
                    var list = cells[x * nz + z]; if (list == null) continue;
                    foreach (int i in list) if (stamp[i] != mark && tris[i].box.Overlaps(region)) Add(i, into, owner);
                }
        }
        void Add(int i, List<Piece> into, Collider owner) { stamp[i] = mark; var p = tris[i]; p.owner = owner; into.Add(p); }

        public void Along(Vector3 o, Vector3 d, float t0, float t1, float rad, List<Piece> into, Collider owner)
        {
            mark++;
            float chunk = cells == null ? float.PositiveInfinity : cell * 2f;
            for (float ta = t0; ta <= t1; ta += chunk)
            {
                float tb = Math.Min(t1, ta + chunk);
                Query(new Aabb(o + d * ta, o + d * tb).Grow(rad + 1e-3f), into, owner, false);
                if (tb >= t1) break;
            }
        }
    }
}
