/*
 * Keeps a suit-air amount clamped between zero and capacity and turns it into movement.
 * UpdateReserve records pressurization and refills or drains the tank. ApplyThrust converts air
 * into velocity and reads the Pressurized flag that UpdateReserve last stored, so calling
 * UpdateReserve first in a frame keeps that flag current. The reset, leak and vent methods
 * overwrite the amount directly and clear the thrust direction.
 */
using UnityEngine;

namespace MissionMoon
{
    /// <summary>Finite suit-air reserve. Refills while pressurized and drains faster with a suit leak.</summary>
    public sealed class OxygenReserve : MonoBehaviour
    {
        [Min(1f)] public float capacity = 100f;
        [Min(0f)] public float breathingPerSecond = .8f;
        [Min(0f)] public float refillPerSecond = 18f;
        [Min(.01f)] public float thrustPerSecond = 8f;
        [Min(0f)] public float thrustAcceleration = 5f;
        [Min(.1f)] public float maxAirSpeed = 5f;
        public float Amount { get; private set; }
        public bool SuitLeak { get; private set; }
        public void StartSuitLeak()
        { SuitLeak = true; Amount = 0f; StopThrust(); }
        public bool Pressurized { get; private set; }
        public bool InsideCabin { get; set; }
        public bool Thrusting => ThrustDirection.sqrMagnitude > 0f;
        public Vector3 ThrustDirection { get; private set; }
        public void ResetReserve(float fraction = 1f)
        { SuitLeak = false; Amount = capacity * Mathf.Clamp01(fraction); Pressurized = true; InsideCabin = true; StopThrust(); }
        public void UpdateReserve(bool pressurized, float deltaTime, bool refillEnabled = true)
        {
            Pressurized = pressurized;
            if (InsideCabin || pressurized) StopThrust();
            // When pressurized, the tank refills at refillPerSecond, or at zero when refill is
            // off. Otherwise it drains, and a leak adds 2.5 per second, so the default .8 becomes
            // 3.3 per second.
            float rate = pressurized ? (refillEnabled ? refillPerSecond : 0f) : -(breathingPerSecond + (SuitLeak ? 2.5f : 0f));
            Amount = Mathf.Clamp(Amount + rate * deltaTime, 0f, capacity);
            // A leak clears only after a pressurized refill has brought the tank back to full
            // capacity.
            if (pressurized && refillEnabled && Amount >= capacity) SuitLeak = false;
        }
        /// <summary>Adds exactly an authored supply amount without unrelated drain this frame.</summary>
        public void AddReserve(float amount)
        { Amount = Mathf.Min(capacity, Amount + Mathf.Max(0f, amount)); }
        public void StopThrust()
        { ThrustDirection = Vector3.zero; }
        internal void VentForDeparture(float remainingFraction)
        { Amount = capacity * Mathf.Clamp01(remainingFraction); StopThrust(); }
        public Vector3 ApplyThrust(Vector3 velocity, Vector3 direction, float deltaTime)
        {
            if (InsideCabin || Pressurized || Amount <= 0f || deltaTime <= 0f) return velocity;
            if (direction.sqrMagnitude < .0001f || thrustAcceleration <= 0f) return velocity;
            direction.Normalize();
            // Firing time is capped by the air left. With 2 units at 8 per second, the jets fire
            // for only .25 s even if the frame is longer.
            float firedSeconds = Mathf.Min(deltaTime, Amount / thrustPerSecond);
            float speedBudget = Mathf.Max(0f, maxAirSpeed - Vector3.Dot(velocity, direction));
            float deltaSpeed = Mathf.Min(thrustAcceleration * firedSeconds, speedBudget);
            if (deltaSpeed <= .0001f) return velocity;
            // Air is charged only for the speed actually gained. At defaults, adding .5 m/s costs
            // 8*.5/5 = .8 units; if the speed cap trims the gain to .2 m/s, the cost drops to .32.
            Amount = Mathf.Max(0f, Amount - thrustPerSecond * deltaSpeed / thrustAcceleration);
            ThrustDirection = direction;
            return velocity + direction * deltaSpeed;
        }
    }
}
