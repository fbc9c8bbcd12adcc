// Stand-in for Unity's physics value types and enums: RaycastHit, Collision, WheelHit, JointSpring,
// WheelFrictionCurve, ForceMode, CollisionFlags, QueryTriggerInteraction, RigidbodyInterpolation, CollisionDetectionMode.
namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    [System.Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }

    public struct RaycastHit
    {
        Collider m_Collider;
        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        { m_Collider = collider; this.point = point; this.normal = normal; this.distance = distance; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        public Transform transform
        {
            get { var body = rigidbody; return body != null ? body.transform : m_Collider != null ? m_Collider.transform : null; }
        }
    }

    public class Collision
    {
        internal Collision(Collider collider, Vector3 relativeVelocity) { this.collider = collider; this.relativeVelocity = relativeVelocity; }
        public Vector3 relativeVelocity { get; }
        public Collider collider { get; }
    }

    /// <summary>
    /// Unity's WheelHit also reports force, forward and sideways slip, and their directions; this
    /// stub carries only point, normal and collider.
    /// </summary>
    public struct WheelHit
    {
        public Vector3 point, normal;
        public Collider collider;
    }

    public struct JointSpring { public float spring, damper, targetPosition; }

    public struct WheelFrictionCurve { public float extremumSlip, extremumValue, asymptoteSlip, asymptoteValue, stiffness; }
}
