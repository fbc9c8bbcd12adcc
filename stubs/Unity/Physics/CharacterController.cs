// Stand-in for Unity's CharacterController: an upright capsule that Move slides along solid colliders
// (up, sideways, down passes; steps up to stepOffset; walkable below slopeLimit), reporting CollisionFlags,
// isGrounded and velocity, and sending OnTriggerEnter to the triggers it enters.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public sealed class CharacterController : Collider
    {
        [SerializeField] Vector3 m_Center;
        /// <summary>
        /// skinWidth is stored but Move never reads it, whereas in Unity it keeps a gap between the
        /// capsule and the colliders it touches.
        /// </summary>
        [SerializeField] float m_Height = 2f, m_Radius = 0.5f, m_SlopeLimit = 45f, m_StepOffset = 0.3f, m_SkinWidth = 0.08f;
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float height { get => m_Height; set => m_Height = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        public float slopeLimit { get => m_SlopeLimit; set => m_SlopeLimit = value; }
        public float stepOffset { get => m_StepOffset; set => m_StepOffset = value; }
        public float skinWidth { get => m_SkinWidth; set => m_SkinWidth = value; }
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }
        internal CollisionFlags collisionFlags { get; private set; }

        static readonly ConditionalWeakTable<CharacterController, HashSet<Collider>> inside = new ConditionalWeakTable<CharacterController, HashSet<Collider>>();
        List<Piece> solids;
        List<Collider> triggers;
        HashSet<Collider> touched;

        // World capsule: centres of its bottom and top spheres and their radius.
        internal void Capsule(out Vector3 bottom, out Vector3 top, out float r)
        {
            var s = transform.lossyScale; var c = transform.TransformPoint(m_Center);
            r = Math.Abs(m_Radius) * Math.Max(Math.Abs(s.x), Math.Abs(s.z));
            float half = Math.Max(0f, Math.Abs(m_Height * s.y) * 0.5f - r);
            bottom = c - Vector3.up * half; top = c + Vector3.up * half;
        }
        internal override Aabb WorldBox() { Capsule(out var a, out var b, out float r); return new Aabb(a, b).Grow(r); }
        internal override void Pieces(Aabb region, List<Piece> into)
        {
            Capsule(out var a, out var b, out float r);
            var p = Own(Piece.Capsule(a, b, r)); if (p.box.Overlaps(region)) into.Add(p);
        }
        internal override void Probes(List<Probe> into)
        {
            Capsule(out var a, out var b, out float r);
            into.Add(new Probe { p = a, r = r, owner = this }); into.Add(new Probe { p = b, r = r, owner = this });
        }

        /// <summary>
        /// There is no minMoveDistance here, so even tiny motions are applied, and no
        /// OnControllerColliderHit is sent for solids the capsule hits; Unity does both.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            if (!Live) return CollisionFlags.None;
            var start = transform.position;
            Capsule(out var bottom, out var top, out float r);
            float reach = motion.magnitude + m_StepOffset + r + 0.1f;
            var region = new Aabb(bottom, top).Grow(reach);
            var live = Physics.LiveColliders();
            solids = Physics.Gather(live, region, c => !c.isTrigger && Foreign(c));
            triggers = new List<Collider>();
            foreach (var c in live) if (c.isTrigger && Foreign(c) && c.WorldBox().Overlaps(region)) triggers.Add(c);
            touched = new HashSet<Collider>();

            bool step = isGrounded && m_StepOffset > 0f && motion.x * motion.x + motion.z * motion.z > 1e-10f;
            var flags = Attempt(motion, step, bottom, top, r, out var delta);
            if (step && (flags & CollisionFlags.Below) == 0)
            {
                touched.Clear();
                flags = Attempt(motion, false, bottom, top, r, out delta);
            }
            transform.position = start + delta;
            collisionFlags = flags; isGrounded = (flags & CollisionFlags.Below) != 0;
            velocity = Time.deltaTime > 0f ? delta / Time.deltaTime : Vector3.zero;

            var now = new HashSet<Collider>();
            foreach (var c in triggers) if (Touches(c, bottom + delta, top + delta, r)) now.Add(c);
            var before = inside.GetOrCreateValue(this);
            inside.AddOrUpdate(this, now);
            var entered = new List<Collider>(touched);
            solids = null; triggers = null; touched = null;
            foreach (var c in entered)
                if (!before.Contains(c) && c != null && c.Live) c.gameObject.SendToBehaviours("OnTriggerEnter", this);
            return flags;
        }

        bool Foreign(Collider c) => c != this && !c.transform.IsChildOf(transform) && !Physics.Ignored(this, c);

        bool Touches(Collider trigger, Vector3 bottom, Vector3 top, float r)
        {
            var pieces = new List<Piece>(); trigger.Pieces(new Aabb(bottom, top).Grow(r), pieces);
            foreach (var p in pieces)
                foreach (var c in Spheres(bottom, top, r))
                    if (p.Distance(c, out _, out _) <= r) return true;
            return false;
        }

        static List<Vector3> Spheres(Vector3 bottom, Vector3 top, float r)
        {
            float length = (top - bottom).magnitude;
            int n = Math.Max(1, (int)Math.Ceiling(length / Math.Max(0.01f, r * 0.5f)));
            var list = new List<Vector3>(n + 1);
            for (int i = 0; i <= n; i++) list.Add(Vector3.Lerp(bottom, top, i / (float)n));
            return list;
        }

        CollisionFlags Attempt(Vector3 motion, bool step, Vector3 bottom, Vector3 top, float r, out Vector3 delta)
        {
            var flags = CollisionFlags.None; delta = Vector3.zero;
            float lift = step ? m_StepOffset : 0f;
            Sweep(ref delta, Vector3.up * (Math.Max(0f, motion.y) + lift), 0, bottom, top, r, ref flags);
            Sweep(ref delta, new Vector3(motion.x, 0f, motion.z), 1, bottom, top, r, ref flags);
            Sweep(ref delta, Vector3.down * (Math.Max(0f, -motion.y) + lift), 2, bottom, top, r, ref flags);
            return flags;
        }

        // Moves in substeps short enough that no surface is crossed, pushing out of solids after each.
        void Sweep(ref Vector3 delta, Vector3 move, int phase, Vector3 bottom, Vector3 top, float r, ref CollisionFlags flags)
        {
            float length = move.magnitude;
            int n = Math.Max(1, (int)Math.Ceiling(length / Math.Max(0.005f, r * 0.3f)));
            var spheres = Spheres(bottom, top, r);
            float walkable = (float)Math.Cos(Math.Clamp(m_SlopeLimit, 0f, 90f) * Math.PI / 180.0) - 1e-4f;
            for (int s = 0; s < n; s++)
            {
                delta += move / n;
                for (int iteration = 0; iteration < 4; iteration++)
                {
                    bool pushed = false;
                    foreach (var local in spheres)
                    {
                        var box = Aabb.Around(local + delta, r);
                        foreach (var p in solids)
                        {
                            if (!p.box.Overlaps(box)) continue;
                            float d = p.Distance(local + delta, out _, out var normal);
                            if (d >= r - 1e-5f) continue;
                            float depth = r - d; Vector3 push;
                            if (normal.y >= walkable || phase == 2 && normal.y > 0.05f && !p.Face(normal))
                            { flags |= CollisionFlags.Below; push = Vector3.up * Math.Min(depth / normal.y, r); }
                            else if (normal.y <= -0.5f) { flags |= CollisionFlags.Above; push = normal * depth; }
                            else
                            {
                                flags |= CollisionFlags.Sides;
                                var flat = new Vector3(normal.x, 0f, normal.z); float m = flat.magnitude;
                                push = phase == 1 && m > 0.2f ? flat / m * Math.Min(depth / m, 2f * r) : normal * depth;
                            }
                            delta += push; box = Aabb.Around(local + delta, r); pushed = true;
                        }
                    }
                    if (!pushed) break;
                }
                foreach (var c in triggers)
                    if (!touched.Contains(c) && Touches(c, bottom + delta, top + delta, r)) touched.Add(c);
            }
        }
    }
}
