// Stand-in for Unity's Physics: ray, sphere and box queries over the enabled colliders of active scene
// objects (layer mask, triggers, sorted by distance), ignored collision pairs, and the fixed step hook.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        const int AllLayers = ~0;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        /// <summary>
        /// This is a fixed constant here, while in Unity Physics.queriesHitTriggers is a settable
        /// public property that is true by default.
        /// </summary>
        const bool queriesHitTriggers = true;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        /// <summary>
        /// Here RaycastAll, SphereCastAll and the NonAlloc variants return hits sorted by distance,
        /// where Unity leaves the order of these results undefined.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Cast(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction), results);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, maxDistance, Math.Max(0f, radius), layerMask, queryTriggerInteraction).ToArray();

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Cast(origin, direction, maxDistance, Math.Max(0f, radius), layerMask, queryTriggerInteraction), results);

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var box = Piece.Box(center, orientation, new Vector3(Math.Abs(halfExtents.x), Math.Abs(halfExtents.y), Math.Abs(halfExtents.z)));
            var found = new List<Collider>(); var pieces = new List<Piece>();
            foreach (var c in LiveColliders())
            {
                if (!Passes(c, layerMask, queryTriggerInteraction) || !c.WorldBox().Overlaps(box.box)) continue;
                pieces.Clear(); c.Pieces(box.box, pieces);
                foreach (var p in pieces) if (p.Overlaps(box)) { found.Add(c); break; }
            }
            return found.ToArray();
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null) return;
            if (ignore) ignored.Add(Pair(collider1, collider2)); else ignored.Remove(Pair(collider1, collider2));
        }

        /// <summary>
        /// The body is empty here, while Unity pushes pending Transform changes into the physics
        /// scene.
        /// </summary>
        public static void SyncTransforms() { }

        // The player loop (Engine.Frame) calls this after each FixedUpdate pass.
        internal static void Step(float dt)
        {
            if (dt <= 0f) return;
            var live = LiveColliders();
            foreach (var body in Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
                if (body != null) body.Simulate(dt, live);
        }

        static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();
        static (int, int) Pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }
        internal static bool Ignored(Collider a, Collider b) => ignored.Count > 0 && a != null && b != null && ignored.Contains(Pair(a, b));

        internal static float Finite(float distance) => float.IsNaN(distance) || distance > 1e6f ? 1e6f : distance;

        // Enabled colliders of active scene objects, wheel colliders left out.
        internal static List<Collider> LiveColliders()
        {
            var all = Object.FindObjectsByType<Collider>(FindObjectsSortMode.None);
            var list = new List<Collider>(all.Length);
            foreach (var c in all) if (c != null && !(c is WheelCollider) && c.Live) list.Add(c);
            return list;
        }

        static bool Passes(Collider c, int mask, QueryTriggerInteraction q) =>
            (mask & (1 << c.gameObject.layer)) != 0 &&
            (!c.isTrigger || q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);

        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, float radius, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f || maxDistance < 0f) return hits;
            var d = direction.normalized; float max = Finite(maxDistance); var pieces = new List<Piece>();
            foreach (var c in LiveColliders())
                if (Passes(c, mask, q) && CastCollider(c, origin, d, max, radius, pieces, out var hit)) hits.Add(hit);
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int n = Math.Min(hits.Count, results == null ? 0 : results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        // Nearest hit of a ray (radius 0, which does not see a collider it starts inside) or a sphere
        // sweep (a sphere overlapping at the start hits at distance 0 with the normal against the sweep).
        internal static bool CastCollider(Collider c, Vector3 o, Vector3 d, float max, float rad, List<Piece> pieces, out RaycastHit hit)
        {
            hit = default;
            if (!c.WorldBox().Grow(rad + 1e-3f).RayRange(o, d, max, out float t0, out float t1)) return false;
            pieces.Clear(); c.PiecesAlong(o, d, t0, t1, rad, pieces);
            float best = float.PositiveInfinity;
            foreach (var p in pieces)
            {
                int r = p.Cast(o, d, max, rad, out float t, out var point, out var normal);
                if (r == 0 || r == 2 && rad == 0f) continue;
                if (r == 2) { t = 0f; point = Vector3.zero; normal = -d; }
                if (t < best) { best = t; hit = new RaycastHit(c, point, normal, t); }
            }
            return best < float.PositiveInfinity;
        }

        // Pieces of the given colliders near a region, for the character controller and rigidbodies.
        internal static List<Piece> Gather(List<Collider> colliders, Aabb region, Func<Collider, bool> keep)
        {
            var pieces = new List<Piece>();
            foreach (var c in colliders)
                if (c != null && c.Live && keep(c) && c.WorldBox().Overlaps(region)) c.Pieces(region, pieces);
            return pieces;
        }
    }
}
