/*
 * Runs the spare air filter recovery: the filter can start wedged at a jammed point, a jet aimed
 * at it pushes it loose, it falls under a custom lunar gravity, and once at rest it can be picked
 * up and installed at a cabin socket. Progress is held in the trap state (Jammed, Falling, Free)
 * and then in Carrying and Installed. HUD text, interaction prompts and the blinking install zone
 * are all derived from that state. The Rigidbody and BoxCollider exist only when Awake found both
 * jetTarget and recoveryFilter, and only then can ResetMission start the jammed stage.
 */
using UnityEngine;

namespace MissionMoon
{
    public sealed class AirFilterMission : MonoBehaviour
    {
        /// <summary>
        /// Advances only forward: Jammed to Falling when the jet releases the filter, Falling to
        /// Free once it rests on the ground.
        /// </summary>
        private enum TrapState { Jammed, Falling, Free }
        public GameObject recoveryFilter;
        public Transform socket;
        public GameObject installedFilter;
        public GameObject installZone;
        public Transform jammedPoint;
        public Transform landingPoint;
        public float interactionRange = 1.8f;
        public Collider jetTarget;
        public bool Carrying { get; private set; }
        public bool Installed { get; private set; }
        private Light installLight;
        private Renderer[] installGhost;
        private MaterialPropertyBlock installGlow;
        private float blinkElapsed;
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        private TrapState trap;
        /// <summary>
        /// Seconds of unblocked jet contact needed to release the filter.
        /// </summary>
        private const float ReleaseTime = 0.4f;
        private float pushTime;
        /// <summary>
        /// Applied by hand in FixedUpdate because the added Rigidbody has useGravity turned off.
        /// </summary>
        private const float LunarGravity = 1.62f;
        /// <summary>
        /// Preallocated hit buffer, so at most 16 obstructions are examined per push.
        /// </summary>
        private readonly RaycastHit[] jetObstructions = new RaycastHit[16];
        private Rigidbody filterBody;
        private BoxCollider filterSolid;

        /// <summary>
        /// Always sets the trap to Free, so a restored checkpoint never returns to the jammed
        /// stage. The loose filter and its solid collider are shown only when it is neither carried
        /// nor installed.
        /// </summary>
        internal void RestoreCheckpoint(bool carrying, bool installed, Vector3 position, Quaternion rotation)
        {
            Carrying = carrying;
            Installed = installed;
            trap = TrapState.Free;
            recoveryFilter.transform.SetPositionAndRotation(position, rotation);
            recoveryFilter.SetActive(!carrying && !installed);
            installedFilter.SetActive(installed);
            if (jetTarget) jetTarget.enabled = false;
            if (filterSolid) filterSolid.enabled = !carrying && !installed;
            if (installZone) installZone.SetActive(false);
        }

        private void Awake()
        {
            if (jetTarget && recoveryFilter)
            {
                // Kinematic until release, so the filter stays exactly where ResetMission and the
                // jet push place it.
                filterBody = recoveryFilter.AddComponent<Rigidbody>();
                filterBody.isKinematic = true;
                filterBody.useGravity = false;
                filterBody.interpolation = RigidbodyInterpolation.Interpolate;
                filterSolid = recoveryFilter.AddComponent<BoxCollider>();
                filterSolid.size = new Vector3(0.54f,0.39f,0.38f);
                // Kept off until release so the wedged filter does not collide with its
                // surroundings.
                filterSolid.enabled = false;
            }
            // Without an install zone, installLight stays null and Update never animates a glow.
            if (!installZone) return;
            installLight = installZone.GetComponentInChildren<Light>(true);
            installGhost = installZone.GetComponentsInChildren<Renderer>(true);
            installGlow = new MaterialPropertyBlock();
        }

        private void Update()
        {
            if (!Carrying || !installLight)
            {
                return;
            }
            blinkElapsed += Time.deltaTime;
            // Cosine pulse with a 0.9 s period. At 0 s glow is 1 (intensity 0.85), and at 0.45 s
            // glow is 0 (intensity 0.22).
            float glow = 0.5f + 0.5f * Mathf.Cos(blinkElapsed * Mathf.PI * 2f / 0.9f);
            installLight.intensity = Mathf.Lerp(0.22f, 0.85f, glow);
            foreach (Renderer ghost in installGhost)
            {
                // Read, modify and write each renderer's block so other per-renderer overrides are
                // kept.
                ghost.GetPropertyBlock(installGlow);
                installGlow.SetColor(BaseColor, new Color(0.14f,1f,0.38f, Mathf.Lerp(0.28f,0.53f, glow)));
                ghost.SetPropertyBlock(installGlow);
            }
        }

        public string HudStep(bool hatchOpen)
        {
            // Checked from most to least advanced stage, so the first matching state decides the
            // text.
            if (Installed) return hatchOpen ? "Закрой люк для пополнения" : "Подача воздуха восстановлена";
            if (Carrying) return "Установи фильтр в кабине";
            if (trap == TrapState.Falling) return "Дождись падения фильтра";
            return trap == TrapState.Free ? "Подбери запасной фильтр" : "Освободи фильтр из камней за кратером";
        }

        public void ResetMission()
        {
            Carrying = Installed = false;
            // Starts jammed only when all three references are set; otherwise the filter is
            // immediately free where it stands.
            trap = jammedPoint && landingPoint && jetTarget ? TrapState.Jammed : TrapState.Free;
            pushTime = 0f;
            if (filterBody)
            {
                // Velocities are cleared while the body is still dynamic, before it is switched
                // back to kinematic.
                if (!filterBody.isKinematic)
                {
                    filterBody.linearVelocity = Vector3.zero;
                    filterBody.angularVelocity = Vector3.zero;
                }
                filterBody.isKinematic = true;
                filterSolid.enabled = false;
            }
            if (trap == TrapState.Jammed) recoveryFilter.transform.SetPositionAndRotation(jammedPoint.position, jammedPoint.rotation);
            if (jetTarget) jetTarget.enabled = trap == TrapState.Jammed;
            recoveryFilter.SetActive(true);
            installedFilter.SetActive(false);
            if (installZone) installZone.SetActive(false);
        }

        /// <summary>
        /// Returns true on each call in which the jet reaches the jammed filter. The target must be
        /// within 6 m and within about 20° of direction (dot ≥ 0.94), which reads as a cosine only
        /// if direction is unit length.
        /// </summary>
        public bool TryPushWithJet(Vector3 origin, Vector3 direction, Collider source, float deltaTime)
        {
            if (trap != TrapState.Jammed || deltaTime <= 0f) return false;
            Vector3 toTarget = jetTarget.bounds.center - origin;
            float distance = toTarget.magnitude;
            if (distance > 6f || distance < 0.001f || Vector3.Dot(direction, toTarget / distance) < 0.94f) return false;
            int hitCount = Physics.RaycastNonAlloc(origin, toTarget / distance, jetObstructions, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            // Any non-trigger collider along the line other than source cancels this call's push.
            for (int i = 0; i < hitCount; i++) if (jetObstructions[i].collider != source) return false;
            Vector3 pushDirection = direction.normalized;
            pushTime += deltaTime;
            // The filter slides out gradually. For example, pushTime 0.2 s gives 0.2/0.4 = 0.5, an
            // offset of 0.09 m.
            recoveryFilter.transform.position = jammedPoint.position + pushDirection * (0.18f * Mathf.Clamp01(pushTime / ReleaseTime));
            if (pushTime >= ReleaseTime)
            {
                trap = TrapState.Falling;
                jetTarget.enabled = false;
                filterSolid.enabled = true;
                // On release the filter jumps to 0.82 m out. SyncTransforms makes physics see that
                // position before the body turns dynamic and is launched along the push with a
                // small upward lift and a tumbling spin.
                recoveryFilter.transform.position = jammedPoint.position + pushDirection * 0.82f;
                Physics.SyncTransforms();
                filterBody.isKinematic = false;
                filterBody.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                filterBody.linearVelocity = pushDirection * 2.4f + Vector3.up * 0.36f;
                filterBody.angularVelocity = Vector3.Cross(Vector3.up, pushDirection) * 1.8f;
            }
            return true;
        }

        private void FixedUpdate()
        {
            // Only a released, active, dynamic filter is simulated here.
            if (!filterBody || filterBody.isKinematic || !recoveryFilter.activeInHierarchy) return;
            if (filterBody.IsSleeping())
            {
                // A sleeping body counts as landed. Returning before AddForce means the added
                // gravity does not disturb it.
                if (trap == TrapState.Falling) trap = TrapState.Free;
                return;
            }
            // Also counts as landed when slow (speed under about 0.12 m/s, spin under 0.3 rad/s)
            // and ground lies within 8 cm below the collider's bottom.
            if (trap == TrapState.Falling && filterBody.linearVelocity.sqrMagnitude < 0.015f
                && filterBody.angularVelocity.sqrMagnitude < 0.09f && Physics.Raycast(filterSolid.bounds.center,
                Vector3.down, filterSolid.bounds.extents.y + 0.08f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                trap = TrapState.Free;
            filterBody.AddForce(Vector3.down * LunarGravity, ForceMode.Acceleration);
        }

        /// <summary>
        /// The filter reappears at the transform it had when picked up, since pickup only hides it.
        /// </summary>
        public void ReturnCarriedFilter()
        {
            if (!Carrying) return;
            Carrying = false;
            recoveryFilter.SetActive(true);
            if (installZone) installZone.SetActive(false);
        }

        public bool CanInstallAt(Vector3 reach, bool insideCabin)
        {
            // Requires socket to be assigned. Installing is allowed only inside the cabin and
            // within interactionRange of the socket.
            return Carrying && !Installed && insideCabin && Vector3.Distance(reach, socket.position) <= interactionRange;
        }

        /// <summary>
        /// Called each frame with the interact press. Returns prompt text, or an empty string when
        /// there is nothing to show. Pickup and install happen only on a frame where interact is
        /// true.
        /// </summary>
        public string UpdateInteraction(Vector3 reach, bool insideCabin, bool interact)
        {
            if (Installed) return "";
            if (trap != TrapState.Free)
            {
                // The jammed or falling prompt shows within 5 m, wider than interactionRange.
                if (Vector3.Distance(reach, recoveryFilter.transform.position) > 5f) return "";
                return trap == TrapState.Jammed ? "    SHIFT — ВЫТОЛКНУТЬ ФИЛЬТР СТРУЁЙ" : "    ФИЛЬТР ПАДАЕТ";
            }
            if (Carrying)
            {
                if (!CanInstallAt(reach, insideCabin)) return "";
                if (!interact) return "    E — УСТАНОВИТЬ ФИЛЬТР";
                Carrying = false;
                Installed = true;
                installedFilter.SetActive(true);
                if (installZone) installZone.SetActive(false);
                return "";
            }
            if (Vector3.Distance(reach, recoveryFilter.transform.position) <= interactionRange)
            {
                if (!interact) return "    E — ВЗЯТЬ ФИЛЬТР";
                // Resetting blinkElapsed makes the install glow start at its brightest.
                Carrying = true;
                blinkElapsed = 0f;
                recoveryFilter.SetActive(false);
                if (installZone) installZone.SetActive(true);
            }
            return "";
        }
    }
}
