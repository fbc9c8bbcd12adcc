// Stand-in for Unity's WheelCollider: a ray down from the wheel by radius plus suspension distance finds
// the ground (GetGroundHit, GetWorldPose); the owning Rigidbody rests on, is driven and steered by its wheels.
// Queries never hit wheels.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class WheelCollider : Collider
    {
        [SerializeField] float m_Radius = 0.5f, m_SuspensionDistance = 0.3f, m_Mass = 20f, m_ForceAppPointDistance;
        [SerializeField] JointSpring m_Spring = new JointSpring { spring = 35000f, damper = 4500f, targetPosition = 0.5f };
        [SerializeField] WheelFrictionCurve m_Forward = new WheelFrictionCurve { extremumSlip = 0.4f, extremumValue = 1f, asymptoteSlip = 0.8f, asymptoteValue = 0.5f, stiffness = 1f };
        [SerializeField] WheelFrictionCurve m_Sideways = new WheelFrictionCurve { extremumSlip = 0.2f, extremumValue = 1f, asymptoteSlip = 0.5f, asymptoteValue = 0.75f, stiffness = 1f };
        public float radius { get => m_Radius; set => m_Radius = value; }
        public float suspensionDistance { get => m_SuspensionDistance; set => m_SuspensionDistance = value; }
        public float mass { get => m_Mass; set => m_Mass = value; }
        public float forceAppPointDistance { get => m_ForceAppPointDistance; set => m_ForceAppPointDistance = value; }
        public JointSpring suspensionSpring { get => m_Spring; set => m_Spring = value; }
        public WheelFrictionCurve forwardFriction { get => m_Forward; set => m_Forward = value; }
        public WheelFrictionCurve sidewaysFriction { get => m_Sideways; set => m_Sideways = value; }
        public float motorTorque { get; set; }
        public float brakeTorque { get; set; }
        public float steerAngle { get; set; }
        internal float spin;

        public void ConfigureVehicleSubsteps(float speedThreshold, int stepsBelowThreshold, int stepsAboveThreshold) { }

        public bool GetGroundHit(out WheelHit hit) => Probe(Physics.LiveColliders(), out hit, out _);

        public void GetWorldPose(out Vector3 pos, out Quaternion quat)
        {
            float travel = Probe(Physics.LiveColliders(), out _, out float distance) ? Math.Max(0f, distance - Radius) : m_SuspensionDistance;
            pos = Origin + Down * Math.Min(travel, m_SuspensionDistance);
            quat = transform.rotation * Quaternion.Euler(0f, steerAngle, 0f) * Quaternion.Euler(spin, 0f, 0f);
        }

        internal Vector3 Origin => transform.position;
        internal Vector3 Down => -transform.up;
        internal float Radius => Math.Abs(m_Radius) * Math.Abs(transform.lossyScale.y);
        // Ground distance at which the suspension sits at its target position.
        internal float RestDistance => m_SuspensionDistance * (1f - Math.Clamp(m_Spring.targetPosition, 0f, 1f)) + Radius;

        // Casts down from the wheel by suspension distance plus radius, past its own rigidbody; distance is from the mount.
        internal bool Probe(List<Collider> live, out WheelHit hit, out float distance)
        {
            hit = default; distance = 0f;
            if (!Live || Down.y > -0.2f) return false; // a wheel on its side or upside down touches nothing
            // The ray starts a radius above the mount so that ground risen past the mount still holds the wheel.
            var body = attachedRigidbody; var d = Down; var o = Origin - d * Radius; float max = m_SuspensionDistance + 2f * Radius;
            var pieces = new List<Piece>(); float best = float.PositiveInfinity;
            foreach (var c in live)
            {
                if (c == null || !c.Live || c.isTrigger || c is WheelCollider || Physics.Ignored(this, c)) continue;
                if (!Physics.CastCollider(c, o, d, max, 0f, pieces, out var h) || h.distance >= best) continue;
                if (body != null && c.attachedRigidbody == body) continue;
                best = h.distance;
                hit = new WheelHit { point = h.point, normal = h.normal, collider = c };
            }
            distance = best - Radius;
            return best < float.PositiveInfinity;
        }

        internal override Aabb WorldBox() => Aabb.Around(Origin + Down * m_SuspensionDistance, Radius);
    }
}
