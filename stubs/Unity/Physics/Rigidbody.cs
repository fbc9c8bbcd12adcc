// Stand-in for Unity's Rigidbody, without a solver: each fixed step a non-kinematic awake body takes its
// forces (and gravity with useGravity), turns by its angular velocity, moves by its velocity until the first
// solid surface (sliding along it, OnCollisionEnter on first touch), rests on grounded wheel colliders, and
// sleeps after resting for half a second.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public sealed class Rigidbody : Component
    {
        [SerializeField] float m_Mass = 1f, m_LinearDamping, m_AngularDamping = 0.05f, m_MaxAngularVelocity = 7f, m_MaxDepenetrationVelocity = 10f;
        [SerializeField] bool m_UseGravity = true, m_IsKinematic;
        [SerializeField] RigidbodyInterpolation m_Interpolation;
        [SerializeField] CollisionDetectionMode m_CollisionDetectionMode;
        [SerializeField] Vector3 m_CenterOfMass;
        /// <summary>
        /// This class only stores interpolation, collisionDetectionMode, the solver iteration
        /// counts and maxDepenetrationVelocity and never reads them, while Unity uses them in its
        /// simulation.
        /// </summary>
        [SerializeField] int m_SolverIterations = 6, m_SolverVelocityIterations = 1;
        Vector3 velocity, spinRate, acceleration, angularAcceleration;
        bool sleeping;
        float restTime, sleepCheck;
        static readonly ConditionalWeakTable<Rigidbody, Dictionary<Collider, float>> touching = new ConditionalWeakTable<Rigidbody, Dictionary<Collider, float>>();

        const float Skin = 0.005f, RestSpeed = 0.08f, RestSpin = 0.15f;

        public float mass { get => m_Mass; set => m_Mass = Math.Max(1e-7f, value); }
        public float linearDamping { get => m_LinearDamping; set => m_LinearDamping = value; }
        public float angularDamping { get => m_AngularDamping; set => m_AngularDamping = value; }
        public float maxAngularVelocity { get => m_MaxAngularVelocity; set => m_MaxAngularVelocity = value; }
        public float maxDepenetrationVelocity { get => m_MaxDepenetrationVelocity; set => m_MaxDepenetrationVelocity = value; }
        public bool useGravity { get => m_UseGravity; set => m_UseGravity = value; }
        public bool isKinematic { get => m_IsKinematic; set { if (m_IsKinematic && !value) WakeUp(); m_IsKinematic = value; } }
        public RigidbodyInterpolation interpolation { get => m_Interpolation; set => m_Interpolation = value; }
        public CollisionDetectionMode collisionDetectionMode { get => m_CollisionDetectionMode; set => m_CollisionDetectionMode = value; }
        /// <summary>
        /// The centre of mass defaults to the local origin and is never derived from the colliders,
        /// unlike Unity, which computes it from them until it is set.
        /// </summary>
        public Vector3 centerOfMass { get => m_CenterOfMass; set => m_CenterOfMass = value; }
        public int solverIterations { get => m_SolverIterations; set => m_SolverIterations = value; }
        public int solverVelocityIterations { get => m_SolverVelocityIterations; set => m_SolverVelocityIterations = value; }
        public Vector3 linearVelocity { get => velocity; set { velocity = value; if (sleeping && value.sqrMagnitude > 0f) WakeUp(); } }
        public Vector3 angularVelocity { get => spinRate; set { spinRate = value; if (sleeping && value.sqrMagnitude > 0f) WakeUp(); } }
        /// <summary>
        /// Reads and writes the transform at once, while Unity's Rigidbody.position moves the body
        /// and updates the transform only after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (m_IsKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: acceleration += force / m_Mass; break;
                case ForceMode.Acceleration: acceleration += force; break;
                case ForceMode.Impulse: velocity += force / m_Mass; break;
                default: velocity += force; break;
            }
            if (sleeping && force.sqrMagnitude > 0f) WakeUp();
        }

        /// <summary>
        /// This is private here, though public in Unity, and ForceMode.Force and Impulse divide the
        /// torque by mass instead of applying the inertia tensor as Unity does.
        /// </summary>
        void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (m_IsKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: angularAcceleration += torque / m_Mass; break;
                case ForceMode.Acceleration: angularAcceleration += torque; break;
                case ForceMode.Impulse: spinRate += torque / m_Mass; break;
                default: spinRate += torque; break;
            }
            if (sleeping && torque.sqrMagnitude > 0f) WakeUp();
        }

        public void AddRelativeTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => AddTorque(transform.rotation * torque, mode);

        public bool IsSleeping() => sleeping;
        public void WakeUp() { sleeping = false; restTime = 0f; }
        /// <summary>
        /// The body is empty here, while Unity recomputes the inertia tensor from the attached
        /// colliders.
        /// </summary>
        public void ResetInertiaTensor() { }

        internal void Simulate(float dt, List<Collider> live)
        {
            if (!gameObject.activeInHierarchy || m_IsKinematic) { acceleration = angularAcceleration = Vector3.zero; return; }
            var own = new List<Collider>(); var wheels = new List<WheelCollider>();
            foreach (var c in GetComponentsInChildren<Collider>())
                if (c.Live && c.attachedRigidbody == this) { if (c is WheelCollider w) wheels.Add(w); else if (!c.isTrigger) own.Add(c); }
            bool Obstacle(Collider c) => !c.isTrigger && c.attachedRigidbody != this;

            if (sleeping)
            {
                acceleration = angularAcceleration = Vector3.zero;
                if ((sleepCheck += dt) < 0.25f) return;
                sleepCheck = 0f;
                if (Supported(own, wheels, live)) return;
                WakeUp();
            }

            velocity += (acceleration + (m_UseGravity ? Physics.gravity : Vector3.zero)) * dt;
            spinRate += angularAcceleration * dt;
            acceleration = angularAcceleration = Vector3.zero;
            velocity /= 1f + Math.Max(0f, m_LinearDamping) * dt;
            spinRate /= 1f + Math.Max(0f, m_AngularDamping) * dt;
            if (spinRate.magnitude > m_MaxAngularVelocity) spinRate = spinRate.normalized * m_MaxAngularVelocity;

            var solids = Physics.Gather(live, Region(own).Grow(velocity.magnitude * dt + 0.3f), Obstacle);
            bool touched = false;
            var contacts = new List<(Collider mine, Collider other, Vector3 relative)>();

            // Turn, unless that would swing part of the body through a surface.
            if (spinRate.sqrMagnitude > 1e-10f)
            {
                Vector3 pos = transform.position; var rot = transform.rotation;
                var pivot = transform.TransformPoint(m_CenterOfMass);
                var turn = Quaternion.AngleAxis(spinRate.magnitude * dt * Mathf.Rad2Deg, spinRate.normalized);
                transform.SetPositionAndRotation(pivot + turn * (pos - pivot), turn * rot);
                if (Blocked(own, solids)) { transform.SetPositionAndRotation(pos, rot); spinRate = Vector3.zero; touched = true; }
            }

            // Move, sliding along what it meets.
            var move = velocity * dt;
            for (int i = 0; i < 3 && move.sqrMagnitude > 1e-14f; i++)
            {
                float length = move.magnitude; var dir = move / length;
                if (!Sweep(own, solids, dir, length + Skin, out float t, out var normal, out var mine, out var other))
                { transform.position += move; break; }
                float travel = Math.Max(0f, Math.Min(length, t - Skin));
                transform.position += dir * travel;
                touched = true;
                float into = Vector3.Dot(velocity, normal);
                if (into < 0f)
                {
                    var otherBody = other.attachedRigidbody;
                    contacts.Add((mine, other, (otherBody != null ? otherBody.velocity : Vector3.zero) - velocity));
                    velocity -= normal * into;
                    var slide = velocity - normal * Vector3.Dot(velocity, normal); float drag = 0.6f * -into;
                    velocity -= slide.magnitude > drag ? slide.normalized * drag : slide;
                    spinRate *= 0.5f;
                }
                if (t - Skin >= length) break;
                move = dir * (length - travel); move -= normal * Vector3.Dot(move, normal);
            }

            if (wheels.Count > 0 && Wheels(wheels, live, dt)) touched = true;

            var touches = touching.GetOrCreateValue(this);
            float now = Time.time;
            // Only OnCollisionEnter is sent, and it is sent again for a collider once more than
            // 0.25 seconds have passed since the last touch, while Unity also sends
            // OnCollisionStay and OnCollisionExit.
            foreach (var (mine, other, relative) in contacts)
            {
                bool fresh = !touches.TryGetValue(other, out float last) || now - last > 0.25f;
                touches[other] = now;
                if (!fresh) continue;
                gameObject.SendToBehaviours("OnCollisionEnter", new Collision(other, relative));
                var otherBody = other.attachedRigidbody; var target = otherBody != null ? otherBody.gameObject : other.gameObject;
                if (target != null && other != null) target.SendToBehaviours("OnCollisionEnter", new Collision(mine, -relative));
            }

            restTime = touched && velocity.magnitude < RestSpeed && spinRate.magnitude < RestSpin ? restTime + dt : 0f;
            if (restTime >= 0.5f && wheels.Count == 0) { sleeping = true; velocity = spinRate = Vector3.zero; sleepCheck = 0f; }
        }

        Aabb Region(List<Collider> own)
        {
            var p = transform.position; var box = new Aabb(p, p);
            foreach (var c in own) box = box.Union(c.WorldBox());
            return box;
        }

        static List<Probe> Probes(List<Collider> own)
        {
            var probes = new List<Probe>();
            foreach (var c in own) c.Probes(probes);
            return probes;
        }

        // Earliest surface the body's probes (box corners and face centres, spheres) meet along dir.
        static bool Sweep(List<Collider> own, List<Piece> solids, Vector3 dir, float max, out float best, out Vector3 normal, out Collider mine, out Collider other)
        {
            best = float.PositiveInfinity; normal = Vector3.up; mine = other = null;
            foreach (var probe in Probes(own))
            {
                var box = Aabb.Around(probe.p, probe.r).Union(Aabb.Around(probe.p + dir * max, probe.r));
                foreach (var p in solids)
                {
                    if (!p.box.Overlaps(box) || Physics.Ignored(probe.owner, p.owner)) continue;
                    int r = p.Cast(probe.p, dir, max, probe.r, out float t, out _, out var n);
                    if (r == 0) continue;
                    if (r == 2)
                    {
                        if (probe.r == 0f) continue;
                        p.Distance(probe.p, out _, out n);
                        if (Vector3.Dot(n, dir) >= 0f) continue;
                        t = 0f;
                    }
                    if (t < best) { best = t; normal = n; mine = probe.owner; other = p.owner; }
                }
            }
            return other != null;
        }

        // Would the segment from the body's centre to any probe cross a surface?
        bool Blocked(List<Collider> own, List<Piece> solids)
        {
            var centre = transform.TransformPoint(m_CenterOfMass);
            foreach (var probe in Probes(own))
            {
                var span = probe.p - centre; float length = span.magnitude;
                if (length < 1e-5f) continue;
                var dir = span / length; var box = new Aabb(centre, probe.p).Grow(probe.r);
                foreach (var p in solids)
                    if (p.box.Overlaps(box) && !Physics.Ignored(probe.owner, p.owner) && p.Cast(centre, dir, length + probe.r, 0f, out _, out _, out _) == 1) return true;
            }
            return false;
        }

        bool Supported(List<Collider> own, List<WheelCollider> wheels, List<Collider> live)
        {
            foreach (var w in wheels) if (w.Probe(live, out _, out _)) return true;
            var region = Region(own).Grow(0.1f);
            var solids = Physics.Gather(live, region, c => !c.isTrigger && c.attachedRigidbody != this);
            return Sweep(own, solids, Vector3.down, 0.03f, out _, out _, out _, out _);
        }

        // Grounded wheels hold the body at their suspension's rest height, align it with the ground,
        // stop sideways slip, apply motor and brake torque, and turn it by the steering angle.
        bool Wheels(List<WheelCollider> wheels, List<Collider> live, float dt)
        {
            int grounded = 0; var normal = Vector3.zero; float error = 0f;
            float frontZ = 0f, steer = 0f, motor = 0f, brake = 0f; int steering = 0;
            float rearZ = 0f; int rear = 0;
            foreach (var w in wheels)
            {
                float z = transform.InverseTransformPoint(w.Origin).z;
                if (Math.Abs(w.steerAngle) > 1e-3f) { steer += w.steerAngle; steering++; frontZ += z; } else { rearZ += z; rear++; }
                if (!w.Probe(live, out var hit, out float distance)) continue;
                grounded++; normal += hit.normal; error += w.RestDistance - distance;
                motor += w.motorTorque / Math.Max(0.01f, w.Radius); brake += Math.Abs(w.brakeTorque) / Math.Max(0.01f, w.Radius);
            }
            var up = transform.up;
            if (grounded > 0)
            {
                normal = normal.normalized; error /= grounded;
                if (error > 0f)
                {
                    transform.position += up * error;
                    float down = Vector3.Dot(velocity, up); if (down < 0f) velocity -= up * down;
                }
                var turn = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(up, normal), Math.Min(1f, 8f * dt));
                transform.rotation = turn * transform.rotation;
                var forward = Vector3.ProjectOnPlane(transform.forward, normal).normalized; var side = Vector3.Cross(normal, forward);
                velocity -= side * Vector3.Dot(velocity, side);
                float speed = Vector3.Dot(velocity, forward);
                float newSpeed = speed + motor / m_Mass * dt;
                float stop = brake / m_Mass * dt;
                newSpeed = Math.Abs(newSpeed) <= stop ? 0f : newSpeed - Math.Sign(newSpeed) * stop;
                velocity += forward * (newSpeed - speed);
                float yawRate = 0f;
                if (steering > 0 && rear > 0)
                {
                    float wheelbase = Math.Abs(frontZ / steering - rearZ / rear);
                    if (wheelbase > 0.05f) yawRate = newSpeed * (float)Math.Tan(steer / steering * Math.PI / 180.0) / wheelbase;
                }
                spinRate = normal * yawRate;
                foreach (var w in wheels)
                {
                    w.spin += newSpeed / Math.Max(0.01f, w.Radius) * dt * Mathf.Rad2Deg;
                }
            }
            return grounded > 0;
        }
    }
}
