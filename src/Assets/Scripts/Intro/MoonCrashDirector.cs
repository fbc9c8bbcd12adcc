/*
 * Runs a scripted crash-landing intro on an eighteen-second timeline, then the per-frame on-foot
 * loop that decides which game system gets keyboard and mouse input each frame. Start finds or
 * adds the sibling and scene components, and RestartIntro resets all of them before evaluating
 * time zero. Update advances Elapsed through Evaluate, which poses the ship, camera, lights, audio
 * and overlay text for any given second, until BeginControl attaches the camera to the player's
 * eye. After that, PlayerUpdate collects interaction prompts in priority order, advances oxygen
 * and hypoxia, latches progress flags, and passes the HUD the objective that GetMissionObjective
 * picks. Seek, ResumeCheckpoint and the narrated-intro hooks let outside callers jump the timeline
 * or restore saved flags.
 */
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace MissionMoon
{
    public sealed class MoonCrashDirector : MonoBehaviour
    {
        public Transform ship;
        public Transform visual;
        public Transform cockpit;
        public Transform cockpitLook;
        public Transform spawn;
        public Transform exitPoint;
        public Camera view;
        public CharacterController player;
        public AnimationClip hatchClip;
        public ParticleSystem dust;
        public ParticleSystem thruster;
        /// <summary>
        /// Optional, and null-checked at every use. It plays only when the hatch animation finishes
        /// closing while the player is inside the cabin bounds.
        /// </summary>
        [SerializeField] ParticleSystem hatchPurge;
        public Light warningLight;
        public Light engineLight;
        public AudioSource engineAudio;
        public AudioSource alarmAudio;
        public AudioSource impactAudio;
        public Image fade;
        public TextMeshProUGUI subtitle;
        public TextMeshProUGUI status;
        public TextMeshProUGUI hint;
        public TextMeshProUGUI chapter;
        public GameObject bars;
        /// <summary>
        /// Optional. When it is missing, landing fitting, gear capture, repairs and the final
        /// repair objective are all skipped.
        /// </summary>
        public ShipCrashStates crashStates;
        public AirFilterMission airFilterMission;

        /// <summary>
        /// Resolved in Start. Most of these may stay null, so each use tests them with Unity's
        /// object truthiness first; oxygen, checkpoint and shipRepair are added when missing.
        /// </summary>
        OxygenReserve oxygen;
        LunarCargoRover rover;
        ShipPowerMission shipPower;
        RightHandInventory equipment;
        MissionHud hud;
        SupplyTablet tablet;
        ShipRepair shipRepair;
        LunarEconomy economy;
        SupplyPlacement placement;
        LunarPowerNetwork powerNetwork;
        MethaneMine mine;
        MissionCheckpoint checkpoint;

        /// <summary>
        /// One-way progress latches that gameplay only ever sets to true. RestartIntro clears them
        /// and ResumeCheckpoint overwrites them; Seek leaves them alone. Their order here matches
        /// the array from CaptureMissionFlags.
        /// </summary>
        bool airRestored, roverAtBase, panelRecovered, panelInstalledOnce;
        bool batteryCharged, drillPrepared, expeditionReady, reachedLake, methaneDelivered;
        /// <summary>
        /// Time.time at which UpdateMissionProgress next rescans the scene. This limits the
        /// FindObjectsByType scans to about one per second.
        /// </summary>
        float nextPlatformCheck;
        /// <summary>
        /// Results of the last scene scan. They are rebuilt from scratch each scan, so removing an
        /// item clears its flag within a second.
        /// </summary>
        bool hasPlatform, hasFurnace, hasChargingStation, hasDrill, hasOxygenTank, oxygenTankFull, hasMethaneTank, hasHammer;
        /// <summary>
        /// The drill with the highest charge found in the last scan, or null if there is none.
        /// </summary>
        CarryableItem drillFound;
        /// <summary>
        /// The return-to-cabin subtitle shows while Time.time is below this value. BeginControl
        /// sets it to zero.
        /// </summary>
        float oxygenReturnMessageUntil;
        bool playerFailed;
        /// <summary>
        /// Runs from 0 to 1. It drives both the on-foot camera sway in LateUpdate and the grey
        /// screen veil at the end of PlayerUpdate.
        /// </summary>
        float hypoxia;
        Light suitAlarmLight;
        /// <summary>
        /// The explosion object spawned by PlayRoverExplosion, kept here so RestartIntro can remove
        /// it.
        /// </summary>
        GameObject roverBurst;
        /// <summary>
        /// The timeline second at which the ship touches down. Evaluate uses it to split the
        /// descent phases from the settle, bounce and quake phases.
        /// </summary>
        const float RescueSeconds = 10f;
        /// <summary>
        /// Hatch animation progress, where 0 is closed and 1 is open. It moves by deltaTime / 2.8,
        /// so a full swing takes 2.8 seconds.
        /// </summary>
        float hatch;
        /// <summary>
        /// Free-look offsets used during the intro, in degrees. Yaw wraps into [-180, 180) and
        /// pitch is clamped to ±65.
        /// </summary>
        float introYaw, introPitch;
        bool captured;
        /// <summary>
        /// Start replaces these defaults with the ship's pose in the scene, and FitLandingToGround
        /// can change landing.y afterwards.
        /// </summary>
        Vector3 landing = new Vector3(0, -.15f, 0);
        Quaternion landedRotation = LandedRotation;

        internal bool PlayerFailed => playerFailed;

        /// <summary>
        /// Hands the scene off to something else. Disabling this component stops Update and
        /// LateUpdate and triggers OnDisable to release the cursor. The camera is unparented but
        /// keeps its world pose, and the player and status canvas are hidden.
        /// </summary>
        internal void EnterDeparture()
        {
            ResetTablet();
            InControl = false;
            enabled = false;
            view.transform.SetParent(null, true);
            player.gameObject.SetActive(false);
            status.GetComponentInParent<Canvas>().enabled = false;
        }

        /// <summary>
        /// Uses the rover's own camera mode while riding. Otherwise it is true when seated as
        /// pilot, or when the avatar visual reports first person.
        /// </summary>
        internal bool FirstPersonView => rover && rover.Riding ? rover.IsFirstPersonView :
            shipPower && shipPower.PilotSeated || player.GetComponent<AstronautPlayerVisual>().IsFirstPerson;

        /// <summary>
        /// Index order must stay in step with the nine assignments in ResumeCheckpoint.
        /// </summary>
        internal bool[] CaptureMissionFlags() => new[]
        {
            airRestored, roverAtBase, panelRecovered, panelInstalledOnce, batteryCharged,
            drillPrepared, expeditionReady, reachedLake, methaneDelivered
        };

        /// <summary>
        /// Jumps the timeline to its end and starts control before it restores the flags, so
        /// BeginControl's resets run first. An array of any length other than nine, including null
        /// from FinishNarratedIntro, leaves the current flags unchanged.
        /// </summary>
        internal void ResumeCheckpoint(bool[] flags)
        {
            // Seek first leaves any pilot seat or rover and clamps to 18. BeginControl then snaps
            // the ship to its landed pose and gives the player full oxygen.
            Seek(18f);
            BeginControl();
            if (flags != null && flags.Length == 9)
            {
                airRestored = flags[0];
                roverAtBase = flags[1];
                panelRecovered = flags[2];
                panelInstalledOnce = flags[3];
                batteryCharged = flags[4];
                drillPrepared = flags[5];
                expeditionReady = flags[6];
                reachedLake = flags[7];
                methaneDelivered = flags[8];
            }
            // Setting hatch to zero directly skips the closing animation. UpdateHatch then sees a
            // previous value of zero, so the hatch purge does not fire.
            HatchOpen = false;
            hatch = 0;
            // Evaluate(18) leaves the closing engine and alarm volumes at zero, but the sources
            // may still be playing, so they are stopped outright.
            player.GetComponent<FirstPersonPlayer>().ResetLegInjury();
            engineAudio.Stop();
            alarmAudio.Stop();
            impactAudio.Stop();
        }

        /// <summary>
        /// PlayerUpdate recomputes these three flags every frame, and ResetTablet clears them.
        /// Other components can read them to tell whether an overlay currently owns input.
        /// </summary>
        internal bool WiringInUse { get; private set; }
        internal bool PlacementInUse { get; private set; }
        internal bool TabletInUse { get; private set; }
        internal string FailureReason { get; private set; } = "Попытка завершена";
        /// <summary>
        /// Set only by GetMissionObjective, from 1 to 13, according to the first unmet step in its
        /// chain.
        /// </summary>
        public int CurrentMissionNumber { get; private set; } = 1;

        /// <summary>
        /// Intro timeline position in seconds, always kept between 0 and 18.
        /// </summary>
        public float Elapsed { get; private set; }
        public bool InControl { get; private set; }
        public bool HatchOpen { get; private set; }
        /// <summary>
        /// Latched the first time Evaluate runs past RescueSeconds. Only RestartIntro clears it, so
        /// seeking backwards does not replay the impact dust or sound.
        /// </summary>
        public bool HasImpacted { get; private set; }

        public static Quaternion LandedRotation => Quaternion.Euler(2.5f, 180, 14);
        Keyboard Keys => Keyboard.current;

        /// <summary>
        /// Order matters here. Subsystems must be found before RestartIntro resets them. The
        /// landing pose must be read from the ship before RestartIntro's Evaluate(0) moves the ship
        /// onto the descent path. The checkpoint is initialized only after the intro state exists.
        /// </summary>
        void Start()
        {
            player.GetComponent<FirstPersonPlayer>().CreateJumpMeter(hint.GetComponentInParent<Canvas>());
            if (!player.TryGetComponent(out oxygen)) oxygen = player.gameObject.AddComponent<OxygenReserve>();
            economy = GetComponent<LunarEconomy>();
            shipRepair = GetComponent<ShipRepair>();
            if (!shipRepair) shipRepair = gameObject.AddComponent<ShipRepair>();
            placement = player.GetComponent<SupplyPlacement>();
            powerNetwork = GetComponent<LunarPowerNetwork>();
            mine = FindAnyObjectByType<MethaneMine>();
            hud = MissionHud.Create(status);
            tablet = SupplyTablet.Create(view, status.font);
            rover = FindAnyObjectByType<LunarCargoRover>();
            shipPower = GetComponent<ShipPowerMission>();
            equipment = player.GetComponent<RightHandInventory>();
            // Keeps the timeline running when the window loses focus. Keyboard and mouse handling
            // throughout checks Application.isFocused instead.
            Application.runInBackground = true;
            if (crashStates) crashStates.CaptureLandedGearPose();
            // Taken after the gear pose is captured and before any Evaluate call moves the ship.
            landing = ship.position; landedRotation = ship.rotation;
            RestartIntro();
            checkpoint = GetComponent<MissionCheckpoint>();
            if (!checkpoint) checkpoint = gameObject.AddComponent<MissionCheckpoint>();
            checkpoint.Initialize(this);
            if (!GetComponent<LunarMapBoundary>()) gameObject.AddComponent<LunarMapBoundary>();
        }

        /// <summary>
        /// Places the ship at the origin with the default landed tilt and applies the crash states
        /// with all arguments at 1. It then measures the lowest landing-gear renderer bound and
        /// lifts landing so that point sits at 0.025. For example, a lowest bound of -1.2 gives
        /// landing.y = 1.225. Only y changes, and if no gear renderer exists, landing keeps its
        /// previous value.
        /// </summary>
        public void FitLandingToGround()
        {
            if (!crashStates) return;
            ship.SetPositionAndRotation(Vector3.zero, LandedRotation);
            landedRotation = LandedRotation;
            crashStates.Apply(1, 1, 1);
            float lowest = float.PositiveInfinity;
            foreach (var part in crashStates.parts)
                if (part.landingGear && part.renderer) lowest = Mathf.Min(lowest, part.renderer.bounds.min.y);
            if (!float.IsInfinity(lowest)) landing.y = .025f - lowest;
            ship.position = landing;
        }

        /// <summary>
        /// Full reset back to time zero. It clears every flag and scan cache, resets each optional
        /// subsystem, detaches the camera, restarts the thruster and intro audio, and evaluates the
        /// first frame.
        /// </summary>
        public void RestartIntro()
        {
            airRestored = roverAtBase = panelRecovered = panelInstalledOnce = false;
            batteryCharged = drillPrepared = expeditionReady = reachedLake = methaneDelivered = false;
            hasPlatform = hasFurnace = hasChargingStation = hasDrill = hasOxygenTank = hasMethaneTank = hasHammer = false;
            oxygenTankFull = false; drillFound = null; nextPlatformCheck = 0;
            if (crashStates) crashStates.ResetRepairs();
            if (shipRepair) shipRepair.Clear();
            // Deactivating first hides the burst at once, because Destroy only takes effect at the
            // end of the frame.
            if (roverBurst) { roverBurst.SetActive(false); Destroy(roverBurst); roverBurst = null; }
            playerFailed = false; hypoxia = 0;
            if (suitAlarmLight) suitAlarmLight.enabled = false;
            ResetTablet();
            // The player leaves the rover before its drive state is reset, so rover.Exit runs
            // against the rover's current state.
            if (rover) { rover.Exit(player, player.GetComponent<FirstPersonPlayer>(), view); rover.ResetDrive(); }
            if (powerNetwork) powerNetwork.ResetState();
            if (mine) mine.ResetState();
            WiringInUse = false;
            if (shipPower) shipPower.ResetMission();
            if (placement) placement.Cancel();
            PlacementInUse = false;
            if (economy) economy.ResetState();
            if (equipment) equipment.ResetInventory();
            // Inactive rocks are included so that rocks hidden during play are reset as well.
            foreach (var rock in FindObjectsByType<LunarRock>(FindObjectsInactive.Include)) rock.ResetMining();
            Elapsed = 0;
            InControl = false;
            HasImpacted = HatchOpen = false;
            hatch = 0; introYaw = introPitch = 0;
            player.GetComponent<FirstPersonPlayer>().ResetLegInjury();
            player.GetComponent<FirstPersonPlayer>().EndVisual();
            if (hud) hud.gameObject.SetActive(false);
            if (airFilterMission) airFilterMission.ResetMission();
            player.enabled = false;
            view.transform.SetParent(null);
            bars.SetActive(true);
            if (hatchPurge) hatchPurge.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            dust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            thruster.Play();
            engineAudio.Play();
            alarmAudio.Play();
            // Grabs the cursor only if the window has focus; otherwise the cursor stays free until
            // a click in IntroLookUpdate.
            Capture(Application.isFocused);
            Evaluate(0);
            // While a narrated intro sequence is active, that sequence controls the intro audio,
            // so the sounds just started are stopped again.
            if (MissionIntroSequence.Running)
            {
                engineAudio.Stop(); alarmAudio.Stop(); impactAudio.Stop();
            }
        }

        /// <summary>
        /// Moves the intro timeline to a chosen second, clamped to 0–18. If the player is in
        /// control, it first leaves the pilot seat and rover and returns to cinematic mode. Mission
        /// flags are kept. Seeking to 18 leaves InControl false until the next Update, which
        /// reaches 18 and calls BeginControl.
        /// </summary>
        public void Seek(float seconds)
        {
            playerFailed = false; hypoxia = 0;
            if (suitAlarmLight) suitAlarmLight.enabled = false;
            ResetTablet();
            if (InControl && shipPower && shipPower.PilotSeated) shipPower.LeavePilot();
            if (InControl && rover) rover.Exit(player, player.GetComponent<FirstPersonPlayer>(), view);
            // A crashed rover is reset even when the player is not in control.
            if (rover && rover.Crashed) rover.ResetDrive();
            if (InControl)
            {
                InControl = false;
                player.GetComponent<FirstPersonPlayer>().EndVisual();
                if (hud) hud.gameObject.SetActive(false);
                player.enabled = false;
                view.transform.SetParent(null);
                bars.SetActive(true);
            }
            Elapsed = Mathf.Clamp(seconds, 0, 18);
            Evaluate(Elapsed);
        }

        /// <summary>
        /// Closes any tablet or wiring session so no overlay keeps input after a seek, restart,
        /// failure or departure.
        /// </summary>
        void ResetTablet()
        {
            TabletInUse = false;
            if (powerNetwork) powerNetwork.Cancel();
            WiringInUse = false;
            if (tablet) tablet.ResetView();
        }

        public void SetHatch(bool open) => HatchOpen = open;

        /// <summary>
        /// Hands timeline control to an external narrated sequence. Disabling this component stops
        /// Update from advancing Elapsed. The hatch clip is sampled at 4.16, which is the same time
        /// UpdateHatch uses for a fully closed hatch.
        /// </summary>
        internal void PrepareNarratedIntro()
        {
            enabled = false;
            engineAudio.Stop();
            alarmAudio.Stop();
            impactAudio.Stop();
            hatchClip.SampleAnimation(visual.gameObject, 4.16f);
        }

        /// <summary>
        /// Driven by the narrated sequence with its own clock. The volume scaling runs after
        /// Evaluate has set this frame's volumes, so it always applies to fresh values. For
        /// example, at t = 5 the engine volume is .22 + .18 × .5 = .31, which becomes about .17.
        /// </summary>
        internal void TickNarratedIntro(float seconds)
        {
            IntroLookUpdate();
            Elapsed = Mathf.Clamp(seconds, 0f, 18f);
            Evaluate(Elapsed);
            engineAudio.volume *= .55f;
            alarmAudio.volume *= .5f;
        }

        /// <summary>
        /// Passing null keeps whatever flags are already set.
        /// </summary>
        internal void FinishNarratedIntro() => ResumeCheckpoint(null);

        void Update()
        {
            // Nothing here runs while failed, including the R restart. A restart after failure
            // must come from another caller.
            if (PauseMenu.BlocksGameplayInput || playerFailed) return;
            if (Application.isFocused && Keys != null && Keys.rKey.wasPressedThisFrame)
            {
                // R prefers checkpoint recovery and falls back to a full restart only if no
                // checkpoint component exists.
                if (checkpoint) checkpoint.Recover();
                else RestartIntro();
                return;
            }
            if (!InControl)
            {
                IntroLookUpdate();
                // Space jumps to 17.9 rather than 18, so the last tenth of a second still plays.
                // At 60 fps that is about six frames before BeginControl.
                if (Application.isFocused && Keys != null && Keys.spaceKey.wasPressedThisFrame) Elapsed = 17.9f;
                Elapsed = Mathf.Min(18f, Elapsed + Time.deltaTime);
                Evaluate(Elapsed);
                // Control begins on the frame Elapsed reaches 18, after that frame's Evaluate has
                // run.
                if (Elapsed >= 18f) BeginControl();
            }
            else PlayerUpdate();
        }

        /// <summary>
        /// Losing focus or pressing Escape releases the cursor, and a left click grabs it again.
        /// Mouse movement changes the intro look only while the cursor is captured.
        /// </summary>
        void IntroLookUpdate()
        {
            if (!Application.isFocused) { if (captured) Capture(false); return; }
            if (Keys != null && Keys.escapeKey.wasPressedThisFrame) Capture(false);
            if (!captured && Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame) Capture(true);
            if (captured && Mouse.current != null) AddIntroLook(Mouse.current.delta.ReadValue());
        }

        /// <summary>
        /// Applies 0.095 degrees per unit of mouse delta. The yaw wrap works like this: 175 plus a
        /// delta of 100 gives 184.5, and Repeat(364.5, 360) − 180 = −175.5.
        /// </summary>
        public void AddIntroLook(Vector2 delta)
        {
            introYaw = Mathf.Repeat(introYaw + delta.x * .095f + 180, 360) - 180;
            introPitch = Mathf.Clamp(introPitch - delta.y * .095f, -65, 65);
        }

        /// <summary>
        /// Runs after Update, so the hatch pose, crash states and vehicle cameras use this frame's
        /// state. While in control, crash states are held at timeline second 18.
        /// </summary>
        void LateUpdate()
        {
            if (PauseMenu.IsPaused) return;
            UpdateHatch(Time.deltaTime);
            if (crashStates) crashStates.EvaluateIntro(InControl ? 18 : Elapsed);
            if (InControl && rover && rover.Riding) rover.PositionCamera(view);
            if (InControl && shipPower && shipPower.PilotSeated) shipPower.ViewPilot(view);
            // The hypoxia sway applies only when the camera sits on the player's eye in first
            // person, on foot and not piloting. Vehicle cameras place the view themselves.
            if (InControl && view.transform.parent == player.GetComponent<FirstPersonPlayer>().eye &&
                (!rover || !rover.Riding) && (!shipPower || !shipPower.PilotSeated) &&
                player.GetComponent<AstronautPlayerVisual>().IsFirstPerson)
            {
                // Sway grows with the square of hypoxia. At hypoxia .5 the intensity is .25, which
                // gives up to about .014 m of offset and 1.25° of roll. The local pose is
                // rewritten every frame, so at zero hypoxia it returns to identity.
                float time = Time.time * 4f;
                float intensity = hypoxia * hypoxia;
                view.transform.localPosition = new Vector3(
                    Mathf.Sin(time), Mathf.Sin(time * 1.7f), 0f) * (.055f * intensity);
                view.transform.localRotation = Quaternion.Euler(
                    Mathf.Sin(time * .8f) * 2f * intensity, 0, Mathf.Sin(time) * 5f * intensity);
            }
        }

        /// <summary>
        /// The hatch moves toward open only while HatchOpen is set and the player is in control;
        /// otherwise it closes. The clip runs backwards: hatch 0 samples time 4.16 and hatch 1
        /// samples time 0.
        /// </summary>
        void UpdateHatch(float deltaTime)
        {
            float previous = hatch;
            hatch = Mathf.MoveTowards(hatch, HatchOpen && InControl ? 1 : 0, deltaTime / 2.8f);
            if (hatchClip) hatchClip.SampleAnimation(visual.gameObject, Mathf.Lerp(4.16f, 0, hatch));
            // The purge fires only on the one frame the hatch reaches fully closed with the player
            // inside the cabin.
            if (hatchPurge && InControl && previous > 0 && hatch == 0 && !HatchOpen && IsInsideCabin())
                hatchPurge.Play();
        }

        /// <summary>
        /// Poses the whole intro as a function of t alone, plus the intro look angles and the
        /// landing pose, so seeking to any second gives the same frame. The ship moves through a
        /// descent from 0 to 8.5 s, a final drop from 8.5 to 10 s, and then a settle with a
        /// decaying bounce.
        /// </summary>
        public void Evaluate(float t)
        {
            Vector3 desired, look;
            float fall = t < 8.5f ? t / 8.5f : t < RescueSeconds ? (t - 8.5f) / 1.5f : 1;
            if (t < 8.5f)
            {
                ship.position = Vector3.Lerp(new Vector3(-70f, 75f, 150f), new Vector3(-8f, 10f, 32f), fall);
                ship.rotation = Quaternion.Euler(10f + 4f * Mathf.Sin(t * 1.5f), 180, 8 * Mathf.Sin(t * 2.2f));
            }
            else if (t < RescueSeconds)
            {
                float rescueFall = (t - 8.5f) / 1.5f;
                // The drop ends .08 above landing height at a fixed point. The settle phase then
                // eases from that point onto the actual landing pose.
                ship.position = Vector3.Lerp(new Vector3(-8f, 10f, 32f), new Vector3(0, landing.y + .08f, 14), rescueFall);
                ship.rotation = Quaternion.Euler(Mathf.Lerp(14f, 0, rescueFall), 180, Mathf.Lerp(6f, 0, rescueFall));
            }
            else
            {
                float settle = Mathf.Clamp01((t - RescueSeconds) / 2f);
                // This is an ease-out curve, 1 − (1 − s)². At t = 11, settle is .5, so the ship is
                // 75% of the way to landing.
                ship.position = Vector3.Lerp(new Vector3(0, landing.y + .08f, 14), landing, 1 - (1 - settle) * (1 - settle));
                // The bounce decays as e^(−3Δ) and oscillates at 17 rad/s. Its absolute value is
                // used, so the hull only hops upward, by at most .22.
                float bounce = Mathf.Exp(-(t - RescueSeconds) * 3f) * Mathf.Sin((t - RescueSeconds) * 17f);
                ship.position += Vector3.up * Mathf.Abs(bounce) * .22f;
                // Over 1.3 s the rotation eases from level to the landed tilt, with the bounce
                // adding small pitch and roll on top.
                float upright = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(RescueSeconds, RescueSeconds + 1.3f, t));
                ship.rotation = Quaternion.Slerp(Quaternion.Euler(0, 180, 0), landedRotation, upright) *
                                Quaternion.Euler(bounce * 2.5f, 0, bounce * 3f);
                // The dust follows the ship until 10.85 s and then stays where the ship settled.
                if (t < 10.85f || !HasImpacted) dust.transform.position = ship.position + Vector3.up * .7f;
                if (!HasImpacted) { HasImpacted = true; dust.Play(); impactAudio.Play(); }
            }
            // Shake is a constant .055 during descent, then decays from .22 at touchdown.
            float shake = t < RescueSeconds ? .055f : Mathf.Exp(-(t - RescueSeconds) * 2.4f) * .22f;
            // There are four camera shots: the cockpit until 3.2 s, a chase offset until 8.2 s, a
            // sweeping exterior until 12.5 s, then the cockpit again.
            if (t < 3.2f) { desired = cockpit.position; look = cockpitLook.position; view.fieldOfView = 68; }
            else if (t < 8.2f) { desired = ship.position + new Vector3(12f, 5.5f, -15f); look = ship.position + Vector3.up * 2.5f; view.fieldOfView = 46; }
            else if (t < 12.5f)
            {
                desired = Vector3.Lerp(new Vector3(16f, 4.8f, 2f), new Vector3(12f, 4.3f, -11f), Mathf.SmoothStep(0, 1, Mathf.InverseLerp(8.2f, 12.5f, t)));
                look = ship.position + Vector3.up * 2.4f; view.fieldOfView = 49;
            }
            else { desired = cockpit.position; look = cockpitLook.position; view.fieldOfView = 68; }
            float sinceImpact = t - RescueSeconds;
            // Active only in the first 1.7 s after touchdown. At half a second it is e^(−1.65),
            // about .19.
            float quakeFade = sinceImpact >= 0 && sinceImpact < 1.7f ? Mathf.Exp(-sinceImpact * 3.3f) : 0;
            bool exteriorShot = t >= 3.2f && t < 12.5f;
            if (exteriorShot)
            {
                // Exterior shots orbit the camera around the look point by the intro pitch and
                // yaw, and its height never drops below 0.65.
                desired = look + Quaternion.Euler(introPitch, introYaw, 0) * (desired - look);
                desired.y = Mathf.Max(.65f, desired.y);
            }
            view.transform.position = desired;
            if (exteriorShot)
                view.transform.position += new Vector3(Mathf.Sin(t * 49f), Mathf.Sin(t * 37f), 0) * shake;
            // Interior shots use the ship's up vector, so the cockpit view rolls with the hull.
            // The look angles are then applied as a head turn on top.
            view.transform.rotation = Quaternion.LookRotation(look - view.transform.position, exteriorShot ? Vector3.up : ship.up);
            if (!exteriorShot) view.transform.rotation *= Quaternion.Euler(introPitch, introYaw, 0);
            if (exteriorShot && quakeFade > 0)
            {
                Vector3 tremor = new Vector3(Mathf.Sin(sinceImpact * 43f + .6f) * .47f,
                    Mathf.Cos(sinceImpact * 53f) * .54f, Mathf.Sin(sinceImpact * 36f) * .29f);
                view.transform.position += view.transform.rotation * (tremor * quakeFade);
                view.transform.rotation *= Quaternion.Euler(tremor.y * 10f * quakeFade,
                    tremor.x * 9f * quakeFade, tremor.x * 13f * quakeFade);
            }
            // The warning light switches between bright and dim on the sign of sin(9t), a period
            // of about 0.7 s, then stays steady after touchdown.
            warningLight.intensity = t < RescueSeconds ? (Mathf.Sin(t * 9) > 0 ? 5 : .3f) : 1.1f;
            engineLight.intensity = t < RescueSeconds ? 8 + 4 * Mathf.Sin(t * 28) : 0;
            // The thruster stops at touchdown, and RestartIntro plays it again.
            if (t >= RescueSeconds && thruster.isPlaying) thruster.Stop();
            // Engine volume rises from .22 to .40 during descent. After touchdown it fades from
            // .25 to 0 over 1.5 s and stays at 0, because Lerp clamps its factor.
            engineAudio.volume = t < RescueSeconds ? .22f + .18f * (t / RescueSeconds) : Mathf.Lerp(.25f, 0, (t - RescueSeconds) / 1.5f);
            alarmAudio.volume = t < RescueSeconds ? .2f : Mathf.Lerp(.15f, 0, (t - RescueSeconds) / 1.4f);
            // The screen fades to black between 12.5 and 13.5 s, holds until 14.6 s, then clears
            // over two seconds. For example, t = 15.6 gives .5.
            float fadeAmount = t < 12.5f ? 0 : t < 13.5f ? t - 12.5f : t < 14.6f ? 1 : 1 - Mathf.Clamp01((t - 14.6f) / 2f);
            fade.color = new Color(0, 0, 0, Mathf.Clamp01(fadeAmount));
            chapter.text = t < RescueSeconds ? "МИССИЯ ЛУНА  /  АВАРИЙНОЕ СНИЖЕНИЕ" : "МИССИЯ ЛУНА  /  ПОВЕРХНОСТЬ";
            status.text = t < RescueSeconds ? "ТЯГА НЕСТАБИЛЬНА    •    ПОТЕРЯ ВЫСОТЫ" : "ДВИГАТЕЛЬ ОТКЛЮЧЁН    •    СВЯЗЬ ПОТЕРЯНА";
            subtitle.text = t < 3.2f ? "Отказ основного двигателя. Приготовиться к удару." :
                           t < 8.2f ? "Резервная тяга. Держим корпус над поверхностью." :
                           t < RescueSeconds ? "Контакт через три… два…" :
                           t < 12.5f ? "" : t < 15 ? "" : "Корпус герметичен. Резерв кислорода ограничен.";
            hint.text = captured ? "МЫШЬ — ОБЗОР    ПРОБЕЛ — ПРОПУСТИТЬ    ESC — КУРСОР" : "ЩЕЛЧОК — ОБЗОР МЫШЬЮ    ПРОБЕЛ — ПРОПУСТИТЬ";
            if (crashStates) crashStates.EvaluateIntro(t);
            // Before control begins, the player is pinned at the spawn point, facing the ship's
            // yaw.
            if (!InControl) player.transform.SetPositionAndRotation(spawn.position + Vector3.up * .03f, Quaternion.Euler(0, ship.eulerAngles.y, 0));
        }

        /// <summary>
        /// The camera's forward is read before reparenting, so the player starts facing wherever
        /// the intro camera was pointing. Then the ship snaps to its landed pose, the camera is
        /// zeroed on the eye, oxygen is refilled, the intro overlays are cleared, and the HUD
        /// starts on slot 2.
        /// </summary>
        void BeginControl()
        {
            Vector3 facing = view.transform.forward;
            InControl = true;
            ship.position = landing; ship.rotation = landedRotation;
            player.transform.position = spawn.position + Vector3.up * 0.03f;
            var look = player.GetComponent<FirstPersonPlayer>();
            view.transform.SetParent(look.eye, false);
            view.transform.localPosition = Vector3.zero;
            view.transform.localRotation = Quaternion.identity;
            look.Begin(facing);
            if (oxygen) oxygen.ResetReserve(1f);
            oxygenReturnMessageUntil = 0;
            player.enabled = true; bars.SetActive(false);
            fade.color = Color.clear; subtitle.text = chapter.text = status.text = hint.text = "";
            hud.gameObject.SetActive(true); hud.SelectSlot(2); Capture(true);
        }

        /// <summary>
        /// The player's own look capture is restored only if that component is active.
        /// </summary>
        internal void RecaptureCursor()
        {
            Capture(true);
            FirstPersonPlayer look = player.GetComponent<FirstPersonPlayer>();
            if (look.isActiveAndEnabled) look.Capture(true);
        }

        void Capture(bool on)
        {
            captured = on;
            Cursor.lockState = on ? CursorLockMode.Locked : CursorLockMode.None;
            Cursor.visible = !on;
        }

        /// <summary>
        /// Each frame, input passes through these systems in priority order. Setting keys to null
        /// is how a system marks the keyboard as used up, so the remaining systems see no keyboard
        /// input this frame. The prompts are then merged, oxygen and hypoxia advance, and the HUD
        /// and veil are refreshed.
        /// </summary>
        void PlayerUpdate()
        {
            FirstPersonPlayer look = player.GetComponent<FirstPersonPlayer>();
            oxygen.InsideCabin = IsInsideCabin();
            // When the window is unfocused, keys is null from the start, so no system reacts to
            // keys.
            Keyboard keys = Application.isFocused ? Keys : null;
            bool driving = rover && rover.Riding || shipPower && shipPower.PilotSeated;
            bool tabletWasOpen = tablet && tablet.IsOpen;
            // The tablet accepts input only when not driving. While it is open, the avatar is
            // forced into first person.
            TabletInUse = tablet && tablet.ReadInput(keys, keys != null && !driving);
            if (TabletInUse) player.GetComponent<AstronautPlayerVisual>().ForceFirstPerson();
            // Closing the tablet recaptures the cursor for the player's look.
            if (tabletWasOpen && !tablet.IsOpen && keys != null && !driving) look.Capture(true);
            // Wiring is enabled only when the tablet and placement are idle. Placement, in turn,
            // is blocked by the tablet and wiring, and the mine by all three.
            bool wiringActive = powerNetwork && powerNetwork.HandleInput(
                keys, Mouse.current,
                keys != null && !driving && !TabletInUse && (!placement || !placement.Active));
            WiringInUse = powerNetwork && powerNetwork.Active;
            PlacementInUse = placement && placement.ReadInput(
                keys, Mouse.current, keys != null && !driving && !TabletInUse && !WiringInUse && !wiringActive);
            bool mineBusy = mine && mine.ProcessInput(keys, keys != null && !TabletInUse && !PlacementInUse && !WiringInUse && !wiringActive && !driving);
            // Fueling is possible only on foot inside the cabin, next to the pilot seat, with an
            // unfueled ship, while holding a methane tank charged to at least .999, and with no
            // overlay busy.
            bool pilotFueling = shipPower && !shipPower.MethaneFueled && !driving && oxygen.InsideCabin &&
                shipPower.NearPilot(player.transform.position) && equipment && equipment.VisibleItem &&
                equipment.VisibleItem.supplyItem == SupplyItemId.MethaneTank && equipment.VisibleItem.charge >= .999f &&
                !TabletInUse && !PlacementInUse && !WiringInUse && !wiringActive && !mineBusy;
            // A successful fuel uses up this E press, so no later handler acts on it.
            if (pilotFueling && keys != null && keys.eKey.wasPressedThisFrame && shipPower.TryFuel(equipment.VisibleItem))
            {
                equipment.RefreshHeldVisual();
                if (economy) economy.Notify("КОРАБЛЬ ЗАПРАВЛЕН МЕТАНОМ");
                keys = null;
            }
            // Using a portable item also uses up the E press.
            if (!mineBusy && keys != null && !TabletInUse && !PlacementInUse && !WiringInUse && !wiringActive && !driving &&
                keys.eKey.wasPressedThisFrame && economy && economy.UsePortable(equipment.VisibleItem)) keys = null;
            if (TabletInUse) keys = null;
            if (keys != null && !TabletInUse && !PlacementInUse && !WiringInUse && !wiringActive && !mineBusy && keys.eKey.wasPressedThisFrame)
            {
                if (shipPower && shipPower.PilotSeated)
                {
                    // A dot product above .7 means the view is within about 45.6° of the seat's
                    // forward direction, which counts as facing the controls and starts the
                    // engine. Any other view direction leaves the seat.
                    if (Vector3.Dot(view.transform.forward, shipPower.pilotSeat.forward) > .7f) shipPower.AttemptStart();
                    else shipPower.LeavePilot();
                    keys = null;
                }
                else
                {
                    // The pilot seat is entered only when the air filter can't be installed at the
                    // player's position, so in that spot E installs the filter instead.
                    if (shipPower && shipPower.NearPilot(player.transform.position) && oxygen.InsideCabin &&
                        (!airFilterMission || !airFilterMission.CanInstallAt(
                            player.transform.TransformPoint(player.center), true)))
                    { shipPower.EnterPilot(); }
                    else if (rover && rover.Riding) { if (rover.Grounded && !rover.Crashed) rover.Exit(player, look, view); }
                    else if (rover && rover.IsNear(player.transform.position)) rover.Board(player, look);
                }
                // If boarding or leaving changed the driving state, keys is cleared so the same
                // press does nothing else.
                if (driving != (rover && rover.Riding || shipPower && shipPower.PilotSeated)) keys = null;
            }
            bool riding = rover && rover.Riding;
            if (riding)
            {
                rover.UpdateView(keys);
                oxygen.StopThrust();
                // W and S pressed together cancel out to zero, and the same goes for A and D.
                float throttle = keys == null ? 0 : (keys.wKey.isPressed ? 1 : 0) - (keys.sKey.isPressed ? 1 : 0);
                float turn = keys == null ? 0 : (keys.dKey.isPressed ? 1 : 0) - (keys.aKey.isPressed ? 1 : 0);
                rover.Drive(throttle, turn, Time.deltaTime, player.transform);
                // The crash velocity is read before Exit so the breakup inherits it. The crash
                // then injures the player, starts a suit leak and triggers the explosion.
                if (rover.Crashed)
                {
                    Vector3 inheritedVelocity = rover.CrashVelocity;
                    rover.Exit(player, look, view);
                    look.ApplyCrashInjury();
                    oxygen.StartSuitLeak();
                    PlayRoverExplosion(inheritedVelocity);
                    riding = false;
                }
            }
            else if (TabletInUse) { look.CancelJumpCharge(); look.MovePlayer(Vector2.zero, false, Time.deltaTime, 0, false); }
            else if (wiringActive && keys != null && keys.escapeKey.wasPressedThisFrame)
                look.MovePlayer(Vector2.zero, false, Time.deltaTime, 0, false);
            else if (!shipPower || !shipPower.PilotSeated) look.Tick();
            // The F key toggles the hatch from within 7 m of the exit point, but only on foot with
            // no overlay open.
            bool nearHatch = !riding && (!shipPower || !shipPower.PilotSeated) && !TabletInUse && !PlacementInUse && !WiringInUse &&
                Vector3.Distance(player.transform.position, exitPoint.position) < 7f;
            if (nearHatch && keys != null && keys.fKey.wasPressedThisFrame) { HatchOpen = !HatchOpen; keys = null; }
            // Checked again because this frame's movement may have carried the player across the
            // cabin bounds.
            oxygen.InsideCabin = IsInsideCabin();
            bool use = keys != null && keys.eKey.wasPressedThisFrame && !mineBusy && !wiringActive && !WiringInUse && !PlacementInUse;
            bool heldBeforeShip = shipPower && shipPower.Carrying;
            string shipInteraction = shipPower && !riding ? shipPower.Interact(player.transform.TransformPoint(player.center), oxygen.InsideCabin, use, keys) : "";
            // If the ship system picked something up or put it down, or its prompt starts with E,
            // that press belongs to the ship. The air filter then gets the press as not used.
            bool pickupConsumedUse = shipPower && heldBeforeShip != shipPower.Carrying || !string.IsNullOrEmpty(shipInteraction) && shipInteraction.StartsWith("E", System.StringComparison.Ordinal);
            string interaction = airFilterMission && !riding && (!shipPower || !shipPower.PilotSeated) ?
                airFilterMission.UpdateInteraction(player.transform.TransformPoint(player.center), oxygen.InsideCabin,
                    use && !pickupConsumedUse) : "";
            bool pressurized = oxygen.SuitLeak || !airFilterMission || airFilterMission.Installed;
            // Oxygen refills only inside the cabin with the hatch flag clear and the animation
            // less than .02 open.
            oxygen.UpdateReserve(oxygen.InsideCabin && !HatchOpen && hatch < .02f,
                               Time.deltaTime, pressurized);
            // This condition is a leak with no pressure and 1% oxygen or less. Hypoxia then climbs
            // at .1 per second, taking ten seconds from zero to failure; otherwise it falls at .45
            // per second.
            bool unrecoverableLeak = oxygen.SuitLeak && !oxygen.Pressurized && oxygen.Amount <= .01f;
            hypoxia = Mathf.MoveTowards(hypoxia, unrecoverableLeak ? 1 : 0,
                Time.deltaTime * (unrecoverableLeak ? .1f : .45f));
            UpdateSuitAlarm(look.eye);
            if (unrecoverableLeak && hypoxia >= 1) FailMission("Кислород закончился");
            else if (!oxygen.SuitLeak && oxygen.Amount <= 0) FailMission("Кислород закончился");
            // The ship's prompt wins when there is no filter prompt, or whenever the player is
            // seated as pilot.
            if (!string.IsNullOrEmpty(shipInteraction) && (string.IsNullOrEmpty(interaction) || shipPower && shipPower.PilotSeated))
                interaction = shipInteraction;
            string portableInteraction = economy && !riding && !TabletInUse && !PlacementInUse && string.IsNullOrEmpty(interaction) &&
                string.IsNullOrEmpty(shipInteraction) ? economy.Interact(use) : "";
            if (!string.IsNullOrEmpty(portableInteraction)) interaction = portableInteraction;
            // The held item prompts only when nothing else has. Holding the left mouse mines with
            // the tool, and the tool's message replaces the item prompt when the item can mine
            // iron.
            if (equipment && !riding && !PlacementInUse && !WiringInUse && !wiringActive && string.IsNullOrEmpty(shipInteraction) && string.IsNullOrEmpty(interaction))
            {
                interaction = equipment.Interact(player.transform.TransformPoint(player.center), use);
                if (keys != null && !use)
                {
                    string toolMessage = equipment.MineAt(view, Mouse.current?.leftButton.isPressed ?? false);
                    if (!string.IsNullOrEmpty(toolMessage) &&
                        (string.IsNullOrEmpty(interaction) || equipment.VisibleItem && equipment.VisibleItem.canMineIron))
                        interaction = toolMessage;
                }
            }
            if (shipRepair)
            {
                // The repair state is cleared every frame and ticked again only when the player is
                // on foot, free of overlays and not thrusting.
                shipRepair.Clear();
                if (!riding && !TabletInUse && !PlacementInUse && !WiringInUse && !wiringActive && !oxygen.Thrusting)
                {
                    string repair = shipRepair.TickRepair(equipment,
                        keys != null && Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame);
                    if (!string.IsNullOrEmpty(repair)) interaction = repair;
                }
            }
            // Fallback prompts follow. The fueling prompt overrides everything before it, and
            // placement, wiring and riding override last.
            if (mine && !string.IsNullOrEmpty(mine.Hint) && string.IsNullOrEmpty(interaction)) interaction = mine.Hint;
            if (pilotFueling && shipPower && !shipPower.MethaneFueled) interaction = "E — ЗАПРАВИТЬ КОРАБЛЬ МЕТАНОМ";
            if (string.IsNullOrEmpty(interaction) && equipment.VisibleItem)
            {
                var item = equipment.VisibleItem;
                if (item.supplyItem == SupplyItemId.Furnace || item.supplyItem == SupplyItemId.Platform ||
                    item.supplyItem == SupplyItemId.ChargingStation)
                    interaction = "E — УСТАНОВИТЬ";
                else if (item.supplyItem == SupplyItemId.Medkit)
                    interaction = look.LegsInjured ? "E — ВЫЛЕЧИТЬ НОГИ" : "АПТЕЧКА · НОГИ ЗДОРОВЫ";
                else if (item.supplyItem == SupplyItemId.OxygenTank || item.supplyItem == SupplyItemId.MethaneTank ||
                         item.supplyItem == SupplyItemId.Battery)
                    interaction = $"E — ИСПОЛЬЗОВАТЬ / ЗАПРАВИТЬ · {item.charge * 100:0}%";
            }
            if (PlacementInUse) interaction = placement.Hint;
            if (wiringActive && !string.IsNullOrEmpty(powerNetwork.Hint)) interaction = powerNetwork.Hint;
            if (riding) interaction = "WASD — УПРАВЛЕНИЕ    V — КАМЕРА    E — ВЫЙТИ";
            else if (string.IsNullOrEmpty(interaction) && rover && rover.IsNear(player.transform.position))
                interaction = "E — СЕСТЬ В ЛУНОХОД";
            if (hud.BodyStatus)
            {
                // PingPong(3t, 1) makes the leg damage pulse from 0 to 1 and back every two-thirds
                // of a second.
                float legDamage = look.LegsInjured ? Mathf.PingPong(Time.time * 3f, 1f) : 0f;
                hud.BodyStatus.SetDamage(AstronautStatusGraphic.BodyPart.LeftLeg, legDamage);
                hud.BodyStatus.SetDamage(AstronautStatusGraphic.BodyPart.RightLeg, legDamage);
                hud.BodyStatus.SetDamage(AstronautStatusGraphic.BodyPart.Torso,
                    look.BodyInjured ? .55f + Mathf.PingPong(Time.time * 2f, .45f) : 0f);
            }
            // Progress is latched before the objective is chosen, so the HUD shows a step change
            // on the same frame it happens.
            UpdateMissionProgress();
            GetMissionObjective(out string missionTitle, out string missionStep, out Transform target, out string targetName);
            hud.Refresh(oxygen, airFilterMission, riding ? view.transform : look.eye, keys, nearHatch && !TabletInUse, HatchOpen, pressurized,
                TabletInUse ? "" : interaction, exitPoint, target, shipPower, equipment,
                missionTitle, missionStep, targetName);
            // The veil is built in three bands. A light cover reaches .23 by hypoxia .34, strain
            // rises between .27 and .72, and tunnel vision rises from .65. With zero hypoxia every
            // term is zero and the veil is clear. Alpha is capped at .88.
            float contactVeil = Mathf.SmoothStep(0, .23f, Mathf.InverseLerp(0, .34f, hypoxia));
            float strain = Mathf.SmoothStep(0, .36f, Mathf.InverseLerp(.27f, .72f, hypoxia));
            float tunnelVision = Mathf.SmoothStep(0, .37f, Mathf.InverseLerp(.65f, 1, hypoxia));
            float rhythm = Mathf.Sin(Time.time * Mathf.Lerp(4f, 9f, hypoxia)) * strain * .14f;
            float alpha = Mathf.Min(.88f, contactVeil + strain + tunnelVision + rhythm * (1 - hypoxia));
            // The colour darkens from light grey to slate as tunnel vision approaches its maximum
            // of .37.
            fade.color = Color.Lerp(new Color(.68f, .74f, .77f, alpha),
                new Color(.21f, .25f, .29f, alpha), tunnelVision / .37f);
            subtitle.text = playerFailed ? "" :
                oxygen.SuitLeak && !oxygen.Pressurized ? "РАЗГЕРМЕТИЗАЦИЯ СКАФАНДРА    •    ВЕРНИСЬ В КАБИНУ" :
                Time.time < oxygenReturnMessageUntil ? "КИСЛОРОД ЗАКОНЧИЛСЯ    •    ВОЗВРАТ В КАБИНУ" : "";
            // Falling below −20 returns the player to spawn, unless the mine reports that depth as
            // safe.
            if (player.transform.position.y < -20f)
            {
                if (!mine || !mine.ContainsSafeDepth(player.transform.position)) look.Teleport(spawn.position + Vector3.up * .1f);
            }
        }

        /// <summary>
        /// Latches progress from the current world state. The rover counts as returned only while
        /// it is ridden, uncrashed, within 25 m of the ship. Methane counts as delivered once the
        /// ship is fueled, or when a full tank in any of the three slots is within 25 m of the
        /// ship.
        /// </summary>
        void UpdateMissionProgress()
        {
            if (airFilterMission && airFilterMission.Installed) airRestored = true;
            if (rover && rover.Riding && !rover.Crashed && ship && Vector3.Distance(rover.transform.position, ship.position) <= 25) roverAtBase = true;
            if (shipPower && (shipPower.Carrying || shipPower.PanelInstalled)) panelRecovered = true;
            if (shipPower && shipPower.PanelInstalled) panelInstalledOnce = true;
            if (mine && mine.NearLake(player.transform.position)) reachedLake = true;
            if (shipPower && shipPower.MethaneFueled) methaneDelivered = true;
            for (int slot = 0; slot < 3 && equipment; slot++)
            {
                CarryableItem item = equipment.SlotItem(slot);
                if (item && item.supplyItem == SupplyItemId.MethaneTank && item.charge >= .999f &&
                    ship && Vector3.Distance(player.transform.position, ship.position) <= 25f)
                    methaneDelivered = true;
            }
            if (Time.time >= nextPlatformCheck)
            {
                nextPlatformCheck = Time.time + 1f;
                hasPlatform = hasFurnace = hasChargingStation = false;
                // Any placed platform, furnace or charging station anywhere in the scene sets its
                // flag.
                foreach (var placed in FindObjectsByType<PlacedSupply>(FindObjectsSortMode.None))
                {
                    if (placed.kind == SupplyItemId.Platform) hasPlatform = true;
                    else if (placed.kind == SupplyItemId.Furnace) hasFurnace = true;
                    else if (placed.kind == SupplyItemId.ChargingStation) hasChargingStation = true;
                }
                hasHammer = hasDrill = hasOxygenTank = hasMethaneTank = false;
                oxygenTankFull = false; drillFound = null;
                // Inactive objects are included, so items that are currently hidden still count.
                foreach (var collectible in FindObjectsByType<CarryableItem>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (collectible.supplyItem == SupplyItemId.Drill)
                    {
                        hasDrill = true;
                        // Keeps the drill with the most charge, so one charged drill is enough.
                        if (!drillFound || collectible.charge > drillFound.charge) drillFound = collectible;
                    }
                    else if (collectible.supplyItem == SupplyItemId.OxygenTank)
                    {
                        hasOxygenTank = true;
                        if (collectible.charge >= .99f) oxygenTankFull = true;
                    }
                    else if (collectible.supplyItem == SupplyItemId.MethaneTank) hasMethaneTank = true;
                    else if (collectible.supplyItem == SupplyItemId.Hammer) hasHammer = true;
                }
            }
            // Any drill holding charge also proves the battery was charged, so both flags latch
            // together.
            if (drillFound && drillFound.charge > 0)
            {
                drillPrepared = true;
                batteryCharged = true;
            }
            // A prepared drill, at least one oxygen tank charged to .99 or more, and any methane
            // tank make the expedition ready.
            if (drillPrepared && oxygenTankFull && hasMethaneTank) expeditionReady = true;
        }

        /// <summary>
        /// Called from outside when a battery is charged, so the flag can latch between the
        /// once-per-second scans.
        /// </summary>
        internal void RecordChargedBattery() => batteryCharged = true;

        internal void RecordPreparedDrill()
        {
            drillPrepared = true;
            batteryCharged = true;
        }

        /// <summary>
        /// Walks the progress flags in a fixed order, and the first unmet one sets the mission
        /// number, title, step and marker. A missing rover, ship-power or mine component skips its
        /// step. Target stays null whenever a step has no marker.
        /// </summary>
        void GetMissionObjective(out string title, out string step, out Transform target, out string targetName)
        {
            target = null; targetName = "";
            if (!airRestored)
            {
                CurrentMissionNumber = 1;
                title = "ВОССТАНОВИТЬ ВОЗДУХ";
                step = airFilterMission && airFilterMission.Installed ?
                    (HatchOpen ? "Закрой люк и пополни кислород" : "Пополняй кислород в кабине") :
                    airFilterMission ? airFilterMission.HudStep(HatchOpen) : "Установи воздушный фильтр";
                // While carrying the filter, the marker points at the capsule exit; before pickup
                // it points at the filter.
                if (airFilterMission && airFilterMission.Carrying) { target = exitPoint; targetName = "КАПСУЛА"; return; }
                if (airFilterMission && !airFilterMission.Installed && airFilterMission.recoveryFilter)
                {
                    target = airFilterMission.recoveryFilter.transform;
                    targetName = "ФИЛЬТР";
                    return;
                }
            }
            else if (!roverAtBase && rover)
            {
                CurrentMissionNumber = 2;
                title = "ВЕРНУТЬ ЛУНОХОД";
                step = rover.Riding ? "Привези луноход к кораблю" : "Найди луноход и сядь за руль";
                target = rover.Riding ? exitPoint : rover.transform;
                targetName = rover.Riding ? "КАПСУЛА" : "ЛУНОХОД";
                return;
            }
            else if (!panelRecovered && shipPower)
            {
                CurrentMissionNumber = 3;
                title = "НАЙТИ СОЛНЕЧНУЮ ПАНЕЛЬ";
                step = "Доберись до панели и забери её";
                target = shipPower.NavigationTarget;
                targetName = "ПАНЕЛЬ";
                return;
            }
            else if (shipPower && !panelInstalledOnce)
            {
                CurrentMissionNumber = 4;
                title = "УСТАНОВИТЬ СОЛНЕЧНУЮ ПАНЕЛЬ";
                step = !shipPower.Carrying ? "Подними солнечную панель" :
                    hasPlatform ? "Установи панель на свободную площадку" : "Добудь руду и закажи площадку в планшете";
                // While the panel is carried, no marker is set.
                if (!shipPower.Carrying) { target = shipPower.NavigationTarget; targetName = "ПАНЕЛЬ"; return; }
            }
            else if (economy && economy.TotalIngotsCollected == 0)
            {
                CurrentMissionNumber = 5;
                title = "ПЕРЕПЛАВИТЬ РУДУ";
                step = !hasFurnace ? "Закажи печь и установи её на площадку" : "Подключи печь к панели и переплавь руду";
                return;
            }
            else if (!batteryCharged)
            {
                CurrentMissionNumber = 6;
                title = "ЗАРЯДИТЬ АККУМУЛЯТОР";
                step = !hasChargingStation ? "Закажи и установи зарядную станцию на площадку" :
                    "Подключи станцию к панели и заряди аккумулятор";
                return;
            }
            else if (!expeditionReady)
            {
                CurrentMissionNumber = 7;
                title = "ПОДГОТОВИТЬСЯ К ПЕЩЕРЕ";
                step = !hasDrill ? "Закажи дрель" : !drillPrepared ? "Вставь заряженный аккумулятор в дрель" :
                    !hasOxygenTank ? "Закажи кислородный баллон" :
                    !oxygenTankFull ? "Наполни кислородный баллон в герметичной кабине" :
                    "Закажи баллон для метана";
                return;
            }
            else if (!reachedLake && mine)
            {
                CurrentMissionNumber = 8;
                title = "ДОБРАТЬСЯ ДО ОЗЕРА";
                step = "Расчисти завал дрелью и перелети через пропасть";
                target = mine.transform;
                targetName = "ПЕЩЕРА";
                return;
            }
            else if (!methaneDelivered && mine)
            {
                CurrentMissionNumber = 9;
                title = "ДОБЫТЬ МЕТАН";
                bool carriesTank = false;
                // Checks all three slots for a full methane tank; a partly filled one does not
                // count.
                for (int slot = 0; slot < 3 && equipment; slot++)
                {
                    CarryableItem item = equipment.SlotItem(slot);
                    if (item && item.supplyItem == SupplyItemId.MethaneTank && item.charge >= .999f)
                        carriesTank = true;
                }
                step = carriesTank ? "Верни полный баллон к кораблю" :
                    !hasMethaneTank ? "Закажи баллон для метана" : "Наполни баллон у озера и вернись к кораблю";
                target = carriesTank ? exitPoint : mine.transform;
                targetName = carriesTank ? "КАПСУЛА" : "ОЗЕРО";
                return;
            }
            else if (crashStates && !crashStates.AllRepaired)
            {
                CurrentMissionNumber = 10;
                title = "ПОЧИНИТЬ КОРАБЛЬ";
                // The repair count shown is out of five.
                step = !hasHammer ? "Закажи молоток за слиток" :
                    "Почини повреждения молотком · " + crashStates.RepairCount + "/5";
                target = exitPoint;
                targetName = "КОРАБЛЬ";
                return;
            }
            else if (shipPower && !shipPower.MethaneFueled)
            {
                CurrentMissionNumber = 11;
                title = "ЗАПРАВИТЬ КОРАБЛЬ";
                bool carriesFullTank=false;
                for(int slot=0;slot<3 && equipment;slot++)
                { CarryableItem item=equipment.SlotItem(slot); if(item && item.supplyItem==SupplyItemId.MethaneTank && item.charge>=.999f)carriesFullTank=true; }
                step=carriesFullTank?"С баллоном метана подойди к креслу пилота":
                    "Возьми полный баллон метана или наполни его у озера";
                target=carriesFullTank||!mine?exitPoint:mine.transform;
                targetName=carriesFullTank||!mine?"КОРАБЛЬ":"ОЗЕРО";
                return;
            }
            else if (shipPower && !shipPower.FinalSystemsChecked)
            {
                CurrentMissionNumber = 12;
                title = "ПРОВЕРИТЬ КОРАБЛЬ";
                step = HatchOpen ? "Закрой люк и проверь двигатель" : "Сядь в кресло пилота и проверь двигатель";
                target = exitPoint;
                targetName = "КОРАБЛЬ";
                return;
            }
            else
            {
                CurrentMissionNumber = 13;
                title = "ВЕРНУТЬСЯ ДОМОЙ";
                step = "Из кресла пилота нажми E — запуск";
                target = exitPoint;
                targetName = "КОРАБЛЬ";
                return;
            }
        }

        /// <summary>
        /// The darker fill is set after FailMission. PlayerUpdate no longer runs once failed, so
        /// this colour stays.
        /// </summary>
        public void EndCaveFall()
        {
            FailMission("Падение в пропасть");
            fade.color = new Color(.12f,.14f,.17f,.88f);
        }

        /// <summary>
        /// Repeated calls do nothing, so the first failure reason is the one kept.
        /// </summary>
        void FailMission(string reason)
        {
            if (playerFailed) return;
            playerFailed = true;
            FailureReason = reason;
            ResetTablet();
            player.GetComponent<FirstPersonPlayer>().CancelJumpCharge();
            if (oxygen) oxygen.StopThrust();
            subtitle.text = "";
        }

        /// <summary>
        /// The red suit light is created once as a child of the eye and then reused. Its intensity
        /// pulses between .35 and 2 every two-thirds of a second while the suit leaks.
        /// </summary>
        void UpdateSuitAlarm(Transform eye)
        {
            if (!oxygen.SuitLeak)
            {
                if (suitAlarmLight) suitAlarmLight.enabled = false;
                return;
            }
            if (!suitAlarmLight)
            {
                GameObject source = new GameObject("Suit emergency light");
                source.transform.SetParent(eye, false);
                source.transform.localPosition = new Vector3(.2f, -.32f, .3f);
                suitAlarmLight = source.AddComponent<Light>();
                suitAlarmLight.type = LightType.Point;
                suitAlarmLight.color = new Color(1, .06f, .025f);
                suitAlarmLight.range = 2.6f;
            }
            suitAlarmLight.enabled = true;
            suitAlarmLight.intensity = Mathf.Lerp(.35f, 2f, Mathf.PingPong(Time.time * 3f, 1f));
        }

        /// <summary>
        /// Breaks the rover apart with the velocity passed in, then spawns a one-off burst of 64
        /// particles that destroys itself when it stops and borrows the dust renderer's material.
        /// </summary>
        void PlayRoverExplosion(Vector3 inheritedVelocity)
        {
            RoverBreakup breakup = rover.GetComponent<RoverBreakup>();
            if (breakup) breakup.Explode(player, inheritedVelocity);

            GameObject source = new GameObject("Rover explosion");
            roverBurst = source;
            source.transform.position = rover.transform.position;
            var burst = source.AddComponent<ParticleSystem>();
            // Stopped and cleared right away so it emits only after the settings below are applied
            // and Play is called.
            burst.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = burst.main;
            main.loop = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(.35f, .95f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(3f, 8f);
            main.startSize = new ParticleSystem.MinMaxCurve(.3f, 1.1f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1,.2f,.02f), new Color(1,.8f,.25f));
            main.stopAction = ParticleSystemStopAction.Destroy;
            var emission = burst.emission;
            emission.rateOverTime = 0;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0, 64) });
            var shape = burst.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = .5f;
            burst.GetComponent<ParticleSystemRenderer>().sharedMaterial =
                dust.GetComponent<ParticleSystemRenderer>().sharedMaterial;
            burst.Play();
            GameAudio.Play(AudioCue.Explosion, burst.transform.position);
        }

        /// <summary>
        /// Bounds in the ship visual's local space. With this default, x runs from −3.55 to 3.25
        /// and y from 1.7 to 4.7.
        /// </summary>
        [SerializeField] Bounds oxygenCabin = new Bounds(new Vector3(-.15f,3.2f,0), new Vector3(6.8f,3,3.35f));
        bool IsInsideCabin()
        {
            Vector3 astronautCenter = player.transform.TransformPoint(player.center);
            return oxygenCabin.Contains(visual.InverseTransformPoint(astronautCenter));
        }
        /// <summary>
        /// Counts as shelter only inside the cabin bounds with the hatch flag clear, even while the
        /// hatch animation is still closing.
        /// </summary>
        internal bool InStormShelter => IsInsideCabin() && !HatchOpen;

        /// <summary>
        /// Also runs when EnterDeparture or PrepareNarratedIntro disables the component, so the
        /// cursor is released at those hand-offs.
        /// </summary>
        void OnDisable() { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
    }
}
