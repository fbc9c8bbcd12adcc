/*
 * Drives a first-person character on a CharacterController under low gravity. Tick polls keyboard
 * and mouse, updates the look angles and a hold-to-charge jump, then passes the input to
 * MovePlayer, which can also be called directly with synthetic input. MovePlayer combines walking,
 * charged leaps, oxygen-powered thrust and decaying storm gusts into one Move per frame. It then
 * uses the collision flags and a ground check to clip momentum, detect landings and injure legs
 * after long drops or gust landings. Begin sets the look angles and caches the oxygen and
 * astronaut components before Tick runs; Teleport and Begin clear carried velocities and the fall
 * peak.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
namespace MissionMoon
{
    [RequireComponent(typeof(CharacterController))]
    public sealed class FirstPersonPlayer : MonoBehaviour
    {
        public float moveSpeed = 2.2f;
        /// <summary>
        /// Downward acceleration in units per second squared, subtracted from fallSpeed every
        /// frame; the leap formula floors it at 0.01.
        /// </summary>
        public float gravity = 1.62f;
        [Min(0f)] public float jumpHeight = 0.45f;
        [Min(0f)] public float chargedJumpHeight = 3.6f;
        [Min(0.05f)] public float jumpChargeTime = 1.15f;
        public float sensitivity = 0.095f;
        public Transform eye;
        /// <summary>
        /// A drop of at least LegInjuryDrop from the highest airborne point to the landing point
        /// injures the legs; injured walking runs at 2.2 × 0.3 = 0.66 with the defaults.
        /// </summary>
        const float LegInjuryDrop = 18f, InjuredWalkMultiplier = .3f;
        /// <summary>
        /// fallSpeed is vertical velocity with positive meaning upward; airbornePeak at negative
        /// infinity means no airborne height is being tracked.
        /// </summary>
        float yaw, pitch, fallSpeed, airbornePeak = float.NegativeInfinity;
        /// <summary>
        /// Horizontal gust push added to every Move and decayed toward zero afterwards.
        /// </summary>
        Vector3 stormVelocity;
        bool stormLandingInjury;
        /// <summary>
        /// groundVelocity is the smoothed walking velocity while supported; airVelocity is the
        /// horizontal momentum kept once the player leaves the ground.
        /// </summary>
        Vector3 groundVelocity, airVelocity;
        OxygenReserve oxygen;
        bool captured, chargingJump;
        float jumpChargeSeconds;
        [SerializeField] RectTransform jumpMeter, jumpFill;
        AstronautPlayerVisual astronaut;
        public bool LegsInjured { get; private set; }
        public bool BodyInjured { get; private set; }

        /// <summary>
        /// Clears only the leg flag; ResetLegInjury also clears BodyInjury.
        /// </summary>
        public void HealLegs() => LegsInjured = false;
        public void ResetLegInjury()
        {
            LegsInjured = false;
            BodyInjured = false;
        }
        public void ApplyCrashInjury()
        {
            BodyInjured = true;
            GetComponent<AstronautPlayerVisual>().ForceFirstPerson();
        }
        CharacterController Controller => GetComponent<CharacterController>();

        /// <summary>
        /// Returns false and changes nothing while the controller is disabled or the object is
        /// inactive. Example: impulse (9, 5, 12) has horizontal length 15, clamped to 12, giving
        /// (7.2, 0, 9.6); the 5 only raises fallSpeed if it is currently lower.
        /// </summary>
        internal bool ApplyStormGust(Vector3 impulse)
        {
            if (!Controller.enabled || !gameObject.activeInHierarchy) return false;
            stormVelocity = Vector3.ClampMagnitude(
                new Vector3(impulse.x, 0f, impulse.z),
                12f);
            fallSpeed = Mathf.Max(fallSpeed, impulse.y);
            stormLandingInjury = true;
            CancelJumpCharge();
            return true;
        }
        void InjureLegs()
        {
            // The bone sound and the economy notice fire only on the first injury, and the notice
            // only when a gust arms the injury.
            bool first = !LegsInjured;
            LegsInjured = true; if (first) GameAudio.Play(AudioCue.Bones);
            if (astronaut) astronaut.ForceFirstPerson();
            if (first && stormLandingInjury)
            {
                var economy = FindAnyObjectByType<LunarEconomy>();
                if (economy) economy.Notify("ТРАВМА НОГ · НУЖНА АПТЕЧКА");
            }
        }
        public void Teleport(Vector3 position)
        {
            var controller = Controller;
            bool was = controller.enabled;
            // A CharacterController overrides direct transform moves while enabled, so it is
            // switched off for the jump and then restored to its previous state.
            controller.enabled = false;
            transform.position = position;
            fallSpeed = 0f;
            controller.enabled = was;
            groundVelocity = Vector3.zero;
            airVelocity = Vector3.zero;
            stormVelocity = Vector3.zero;
            stormLandingInjury = false;
            airbornePeak = float.NegativeInfinity;
            CancelJumpCharge();
        }
        public void Begin(Vector3 direction)
        {
            // Yaw comes from the horizontal components and pitch is the negated arcsine of y,
            // because positive x rotation looks down; e.g. y = 0.5 gives pitch -30 (looking up).
            // Clamping y keeps Asin defined for slightly unnormalized vectors.
            yaw = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
            pitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(direction.y, -1f, 1f)) * Mathf.Rad2Deg, -80f, 80f);
            fallSpeed = 0f;
            ApplyLook();
            // The cursor is locked only if the window has focus.
            Capture(Application.isFocused);
            groundVelocity = Vector3.zero; airVelocity = Vector3.zero; stormVelocity = Vector3.zero; stormLandingInjury = false;
            airbornePeak = float.NegativeInfinity;
            oxygen = GetComponent<OxygenReserve>();
            astronaut = GetComponent<AstronautPlayerVisual>();
            if (astronaut) astronaut.Begin(Controller);
        }
        public void EndVisual()
        {
            CancelJumpCharge();
            var visual = GetComponent<AstronautPlayerVisual>();
            if (visual) visual.End();
        }
        /// <summary>
        /// Releasing capture also drops any jump charge in progress.
        /// </summary>
        internal void Capture(bool value)
        { captured = value; Cursor.lockState = value ? CursorLockMode.Locked : CursorLockMode.None; Cursor.visible = !value; if (!value) CancelJumpCharge(); }

        public void CreateJumpMeter(Canvas canvas)
        {
            // Builds the meter once: the meter is skipped if there is no canvas or one already
            // exists. It sits bottom-centre, 158 px up, and the fill is inset 2 px and sized
            // through anchorMax.x.
            if (!canvas || jumpMeter) return;
            jumpMeter = MakeMeterImage("Jump Charge", canvas.transform, new Color(.035f, .055f, .07f, .92f));
            jumpMeter.anchorMin = jumpMeter.anchorMax = new Vector2(.5f, 0f);
            jumpMeter.anchoredPosition = new Vector2(0f, 158f);
            jumpMeter.sizeDelta = new Vector2(250f, 12f);
            jumpFill = MakeMeterImage("Charge Fill", jumpMeter, new Color(1f, .63f, .2f, 1f));
            jumpFill.anchorMin = Vector2.zero; jumpFill.offsetMin = new Vector2(2f, 2f);
            jumpFill.offsetMax = new Vector2(-2f, -2f);
            CancelJumpCharge();
        }
        internal static RectTransform MakeMeterImage(string name, Transform parent, Color color)
        {
            var target = new GameObject(name, typeof(RectTransform), typeof(Image));
            var rect = (RectTransform)target.transform; rect.SetParent(parent, false);
            // raycastTarget is off so the meter never blocks clicks on other UI.
            var image = target.GetComponent<Image>(); image.color = color; image.raycastTarget = false;
            return rect;
        }
        internal void CancelJumpCharge()
        {
            chargingJump = false;
            jumpChargeSeconds = 0f;
            if (jumpMeter) jumpMeter.gameObject.SetActive(false);
        }
        void UpdateJumpCharge(bool pressed, bool held, bool released, float deltaTime,
            out bool jump, out float charge)
        {
            jump = false; charge = 0f;
            // Charging needs capture and ground support; leaving the ground cancels it, so a
            // charge can't be carried into the air.
            if (!captured || !HasGroundSupport(Controller)) { CancelJumpCharge(); return; }
            if (pressed) { chargingJump = true; jumpChargeSeconds = 0f; }
            if (!chargingJump) return;
            if (held) jumpChargeSeconds += deltaTime;
            // Example: with jumpChargeTime 1.15, holding for 0.575 s gives charge 0.5. On the
            // release frame, held is false, so no time is added, and jump reports the charge
            // reached so far.
            charge = Mathf.Clamp01(jumpChargeSeconds / Mathf.Max(.05f, jumpChargeTime));
            if (released) { jump = true; CancelJumpCharge(); return; }
            // Neither held nor released, such as a press lost to focus, abandons the charge.
            if (!held) { CancelJumpCharge(); return; }
            if (jumpMeter)
            {
                jumpMeter.gameObject.SetActive(true); jumpFill.gameObject.SetActive(charge > 0f);
                jumpFill.anchorMax = new Vector2(charge, 1f);
            }
        }
        void ApplyLook() { transform.rotation = Quaternion.Euler(0f, yaw, 0f); eye.localRotation = Quaternion.Euler(pitch, 0f, 0f); }
        public void Tick()
        {
            // Without focus the cursor is freed but MovePlayer still runs with no input, so
            // gravity and landings continue.
            if (!Application.isFocused)
            {
                if (captured) Capture(false);
                MovePlayer(Vector2.zero, false, Time.deltaTime);
                return;
            }
            var keyboard = Keyboard.current; var mouse = Mouse.current;
            // Escape releases the cursor and a left click recaptures it.
            if (keyboard?.escapeKey.wasPressedThisFrame == true) Capture(false);
            if (!captured && mouse?.leftButton.wasPressedThisFrame == true) Capture(true);
            if (captured && mouse != null)
            {
                Vector2 mouseDelta = mouse.delta.ReadValue();
                yaw += mouseDelta.x * sensitivity;
                // Moving the mouse up lowers pitch, which looks up; the ±80 clamp stops the view
                // flipping over.
                pitch = Mathf.Clamp(pitch - mouseDelta.y * sensitivity, -80f, 80f);
                ApplyLook();
            }
            Vector2 input = Vector2.zero;
            // Each axis is +1, -1 or 0 from D/A and W/S; opposing keys cancel out.
            if (captured && keyboard != null)
                input = new Vector2((keyboard.dKey.isPressed?1:0)-(keyboard.aKey.isPressed?1:0), (keyboard.wKey.isPressed?1:0)-(keyboard.sKey.isPressed?1:0));
            var spaceKey = keyboard?.spaceKey;
            UpdateJumpCharge(spaceKey != null && spaceKey.wasPressedThisFrame,
                spaceKey != null && spaceKey.isPressed,
                spaceKey != null && spaceKey.wasReleasedThisFrame,
                Time.deltaTime, out bool jump, out float charge);
            // Mission Moon binds jetpack thrust to Shift. Unlike space-bar
            // charging, holding Shift may thrust whenever the helmet has O₂.
            bool thrust = captured && keyboard != null &&
                (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed);
            MovePlayer(input, jump, Time.deltaTime, charge, thrust);
        }
        /// <summary>Testable controller integration independent from hardware input polling.</summary>
        public void MovePlayer(Vector2 input, bool jump, float deltaTime, float charge = 0f,
            bool thrust = false)
        {
            // A diagonal of (1, 1) is cut to about (0.707, 0.707), so it is no faster than a
            // straight move.
            input = Vector2.ClampMagnitude(input, 1f);
            var controller = Controller;
            bool hadGround = HasGroundSupport(controller);
            // Thrust works only outside the cabin, unpressurized, with oxygen left.
            bool propelled = thrust && oxygen && !oxygen.InsideCabin && !oxygen.Pressurized
                && oxygen.Amount > 0f;
            // Example: jumpHeight 0.45, chargedJumpHeight 3.6 and charge 0.5 give 2.025; the Max
            // keeps a charged leap from going below the base height.
            float chargedHeight = Mathf.Lerp(jumpHeight, Mathf.Max(jumpHeight, chargedJumpHeight), Mathf.Clamp01(charge));
            bool leapingNow = jump && hadGround && chargedHeight > 0f;
            float jumpFlightTime = 0f;
            // Holding fallSpeed at -1 on the ground keeps the capsule pressed down; thrusting uses
            // 0 so the jet can lift off.
            if (hadGround && fallSpeed < 0f)
                fallSpeed = propelled ? 0f : -1f;
            if (leapingNow)
            {
                float safeGravity = Mathf.Max(.01f, gravity);
                // v = √(2gh): with g 1.62 and h 0.45, v ≈ 1.21 and the flight time 2v/g ≈ 1.49 s,
                // which goes to the astronaut animation.
                fallSpeed = Mathf.Sqrt(2f * safeGravity * chargedHeight);
                jumpFlightTime = 2f * fallSpeed / safeGravity;
            }
            fallSpeed -= gravity * deltaTime;
            float walkSpeed = LegsInjured ? moveSpeed * InjuredWalkMultiplier
                : moveSpeed;
            Vector3 targetVelocity = (transform.right * input.x +
                transform.forward * input.y) * walkSpeed;
            if (hadGround)
            {
                // Walking slows down twice as fast as it speeds up; while propelled, an
                // exponential blend at rate 2.5 makes ground control sluggish instead.
                float responsiveness = input.sqrMagnitude > 0f ? 14f : 28f;
                groundVelocity = propelled
                    ? Vector3.Lerp(groundVelocity, targetVelocity,
                        1f - Mathf.Exp(-2.5f * deltaTime))
                    : Vector3.MoveTowards(groundVelocity, targetVelocity,
                        responsiveness * deltaTime);
                // Copying into airVelocity lets momentum carry over when the player walks or jumps
                // off an edge.
                airVelocity = groundVelocity;
            }
            if (oxygen)
            {
                oxygen.StopThrust();
                if (propelled)
                {
                    // Thrust gets the full velocity and a direction opposite the eye's forward;
                    // the result is split back into fallSpeed and horizontal airVelocity.
                    Vector3 adjusted = oxygen.ApplyThrust(airVelocity +
                            Vector3.up * fallSpeed,
                        -eye.forward, deltaTime);
                    fallSpeed = adjusted.y;
                    airVelocity = new Vector3(adjusted.x, 0f, adjusted.z);
                    if (hadGround) groundVelocity = airVelocity;
                }
            }
            // In the air the player keeps momentum when an oxygen component exists outside the
            // cabin; otherwise walking input steers directly.
            Vector3 movementVelocity = hadGround ? groundVelocity
                : (oxygen && !oxygen.InsideCabin
                    ? airVelocity
                    : targetVelocity);
            Vector3 start = transform.position;
            var flags = controller.Move((movementVelocity + stormVelocity +
                Vector3.up * fallSpeed) * deltaTime);
            // CharacterController reports only collisions from this movement call.
            // Decay before checking them so wind can never stick a player to a wall.
            stormVelocity = Vector3.MoveTowards(stormVelocity, Vector3.zero,
                (hadGround ? 10f : 1.4f) * deltaTime);
            // Hitting a wall cuts the remaining gust to a quarter.
            if ((flags & CollisionFlags.Sides) != 0)
                stormVelocity *= .25f;
            // A head bump ends the rise but leaves a fall alone.
            if ((flags & CollisionFlags.Above) != 0 && fallSpeed > 0f)
                fallSpeed = 0f;
            // The deltaTime check avoids dividing by zero; the replacement speed is capped at the
            // previous airVelocity magnitude.
            if ((!hadGround || propelled) && (flags & CollisionFlags.Sides) != 0 && deltaTime > 0f)
            {
                Vector3 rejected = transform.position - start; rejected.y = 0f;
                // Never retain velocity the capsule could not actually complete
                // after colliding with scenery or yet-to-be-opened dome doors.
                airVelocity = Vector3.ClampMagnitude(rejected / deltaTime, airVelocity.magnitude);
                if (hadGround) groundVelocity = airVelocity;
            }
            bool hasGround = HasGroundSupport(controller);
            if (stormLandingInjury)
            {
                // Count both touching down and being thrown against a wall.
                if (hasGround || (flags & CollisionFlags.Sides) != 0)
                {
                    InjureLegs(); stormLandingInjury = false;
                }
            }
            // The peak covers frames in the air plus the takeoff and landing frames, using both
            // endpoint heights.
            if (!hadGround || !hasGround)
                airbornePeak = Mathf.Max(airbornePeak, Mathf.Max(start.y, transform.position.y));
            if (hasGround)
            {
                if (!hadGround)
                {
                    // Landing volume scales with impact: falling at 3 plays at 0.5, and 6 or more
                    // at full volume.
                    if (fallSpeed < -1.5f) GameAudio.Play(AudioCue.Landing, null, Mathf.Clamp01(-fallSpeed / 6f));
                    groundVelocity = Vector3.zero;
                    // Example: a peak of 20 and a landing at 1 is a drop of 19, which is at least
                    // 18, so the legs are hurt.
                    if (airbornePeak - transform.position.y >= LegInjuryDrop) InjureLegs();
                }
                airbornePeak = float.NegativeInfinity;
            }
            if (astronaut)
            {
                // Animation uses the actual horizontal displacement in local space, so blocked
                // movement animates as less motion.
                Vector3 delta = transform.position - start; delta.y = 0f;
                Vector3 local = transform.InverseTransformDirection(delta);
                astronaut.Animate(jumpFlightTime, hadGround, hasGround,
                new Vector2(local.x, local.z), deltaTime, oxygen && oxygen.Thrusting);
            }
        }
        bool HasGroundSupport(CharacterController controller)
        {
            // A rising player is never supported, even if isGrounded is still true from the
            // takeoff frame.
            if (fallSpeed > 0f) return false;
            if (controller.isGrounded) return true;
            // A small fixed raycast closes the brief CharacterController stale
            // "isGrounded" window after a jump; steep overhangs remain unsupported.
            if (!Physics.Raycast(transform.TransformPoint(controller.center -
                    Vector3.up * (controller.height * .5f)) + Vector3.up * .12f,
                    Vector3.down, out var hit, .18f, ~(1 << 2), QueryTriggerInteraction.Ignore))
                return false;
            return hit.collider != controller && hit.normal.y >=
                Mathf.Cos(controller.slopeLimit * Mathf.Deg2Rad);
        }
        /// <summary>
        /// The cursor is released when the component is disabled.
        /// </summary>
        void OnDisable() => Capture(false);
    }
}
