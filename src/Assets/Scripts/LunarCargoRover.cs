/*
 * Drives a six-wheeled rover on WheelColliders, applying its own constant downward gravity and
 * setting forward speed directly instead of using motor torque. Another component feeds input
 * through Board, Drive, UpdateView and PositionCamera, and then Exit. FixedUpdate turns the stored
 * inputs into velocity changes, brake torque, steering, airborne attitude torque and tread-mark
 * stamping. LateUpdate copies the wheel poses onto the visible wheels. The fields center, forward
 * and right are a flattened heading frame that FixedUpdate refreshes; the camera and the tread
 * marks read it, and ReturnToSafeRoute and ResetDrive rebuild it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace MissionMoon
{
    // Six-wheeled lunar cargo rover on wheel colliders under lunar gravity. The player boards it and drives with
    // direct speed control, steers the front wheels and trims the attitude while airborne. V switches between
    // the seat view and a chase view, and the rover leaves tyre marks on the terrain.
    [DefaultExecutionOrder(-30)]
    public sealed class LunarCargoRover : MonoBehaviour
    {
        [SerializeField] private Transform[] wheels;
        [SerializeField] private Material treadMaterial;
        [SerializeField] private MeshCollider terrain;
        [SerializeField] private Transform solarPanel;
        [SerializeField] private Transform seat;
        [SerializeField, Min(0.01f)] private float wheelRadius = 0.43f;
        private Mesh tracks;
        private Transform trackRoot;
        private Vector3 start, center, forward, right;
        private Quaternion startRotation;
        private Quaternion[] wheelRestRotations;
        private Vector3[] wheelMounts;
        private WheelCollider[] suspension;
        private Rigidbody body;
        /// <summary>
        /// Throttle and steering inputs are stored by Drive and read in FixedUpdate. markDistance
        /// is the horizontal distance driven since the last tread stamp. contactLostTime counts
        /// seconds with no wheel touching the ground.
        /// </summary>
        private float velocity, markDistance, throttleInput, steeringInput, contactLostTime;
        private Vector3 impactVelocity;
        private const float LunarGravity = 1.62f;
        private const float MarkSpacing = 0.17f;
        private const float DriveSpeed = 5f;
        private readonly List<Vector3> vertices = new List<Vector3>();
        private readonly List<int> triangles = new List<int>();
        private bool firstPerson = true;
        private float lookYaw, lookPitch;
        private AstronautPlayerVisual riderVisual;

        public bool Crashed { get; private set; }
        public bool Grounded { get; private set; }
        public bool Riding { get; private set; }
        internal bool IsFirstPersonView => firstPerson;
        public Transform SolarPanel => solarPanel;
        public Vector3 CrashVelocity => Crashed ? impactVelocity
            : body ? body.linearVelocity : Vector3.zero;

        private void Awake()
        {
            foreach (var child in GetComponentsInChildren<Transform>(true))
                if (child.name == "MM-06" || child.name == "MISSION MOON") child.gameObject.SetActive(false);
            // Without terrain, tread material or exactly six wheel transforms the component
            // disables itself, so Update, FixedUpdate and camera placement never run on a
            // half-built rover.
            if (!terrain || wheels == null || wheels.Length != 6 || !treadMaterial) { enabled = false; return; }
            start = center = transform.position; startRotation = transform.rotation;
            wheelMounts = new Vector3[wheels.Length];
            wheelRestRotations = new Quaternion[wheels.Length];
            suspension = new WheelCollider[wheels.Length];
            body = GetComponent<Rigidbody>(); if (!body) body = gameObject.AddComponent<Rigidbody>();
            // Built-in gravity is off because FixedUpdate applies LunarGravity itself as an
            // acceleration.
            body.mass = 300f; body.useGravity = false; body.interpolation = RigidbodyInterpolation.Interpolate;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            body.linearDamping = 0; body.angularDamping = 0.12f; body.maxAngularVelocity = 3f;
            body.solverIterations = 12; body.solverVelocityIterations = 6;
            // The main body parts get box colliders fitted to their meshes.
            foreach (var mesh in GetComponentsInChildren<MeshFilter>())
                if (mesh.name == "Armoured belly" || mesh.name == "Front bumper" || mesh.name == "Rear bumper" ||
                    mesh.name == "Cargo bed" || mesh.name == "Ivory electronics housing" || mesh.name == "Back frame")
                {
                    var box = mesh.gameObject.AddComponent<BoxCollider>();
                    box.center = mesh.sharedMesh.bounds.center; box.size = mesh.sharedMesh.bounds.size;
                }
            for (int i = 0; i < wheels.Length; i++)
            {
                // Mount points are stored in rover-local space, and rest rotations relative to the
                // body, so later poses can be rebuilt from them.
                wheelMounts[i] = transform.InverseTransformPoint(wheels[i].position);
                wheelRestRotations[i] = Quaternion.Inverse(transform.rotation) * wheels[i].rotation;
                var suspensionPart = new GameObject("Wheel suspension " + i);
                suspensionPart.transform.SetParent(transform, false);
                // Each collider sits 0.11 m above its visual mount. A targetPosition of 0.5 keeps
                // the wheel at mid-travel of the 0.22 m suspension at rest.
                suspensionPart.transform.localPosition = wheelMounts[i] + Vector3.up * 0.11f;
                var wheel = suspensionPart.AddComponent<WheelCollider>();
                suspension[i] = wheel;
                wheel.radius = wheelRadius; wheel.mass = 12; wheel.suspensionDistance = 0.22f;
                wheel.suspensionSpring = new JointSpring { spring = 1800f, damper = 550f, targetPosition = 0.5f };
                wheel.forceAppPointDistance = 0.1f;
                var side = wheel.sidewaysFriction; side.stiffness = 1.5f; wheel.sidewaysFriction = side;
                var drive = wheel.forwardFriction; drive.stiffness = 1.8f; wheel.forwardFriction = drive;
                wheel.ConfigureVehicleSubsteps(5f, 8, 12);
            }
            body.centerOfMass = new Vector3(0, 0.12f, 0);
            // Heading is projected onto the horizontal plane, so right is always level and
            // perpendicular to forward.
            forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            right = Vector3.Cross(Vector3.up, forward);
        }

        public bool IsNear(Vector3 position)
        {
            // A squared distance under 10 means the point is within about 3.16 m of the rover's
            // pivot.
            return enabled && !Crashed && (position - transform.position).sqrMagnitude < 10f;
        }

        public void Board(CharacterController player, FirstPersonPlayer rig)
        {
            if (!Application.isPlaying || Crashed || !body) return;
            Riding = true; firstPerson = true; lookYaw = lookPitch = 0f; riderVisual = rig.GetComponent<AstronautPlayerVisual>();
            riderVisual.SitInRover(seat ? seat : transform);
            // While disabled, the CharacterController no longer moves the player. From here on
            // PositionRider places the player on the seat each frame.
            player.enabled = false;
            PositionRider(player.transform);
        }

        public void Exit(CharacterController player, FirstPersonPlayer rig, Camera view)
        {
            if (!Riding) return;
            Riding = false; throttleInput = steeringInput = 0f;
            // Dismount point is 2.4 m to the rover's right. If neither side has ground below it,
            // the left-side point is used as it is, without being snapped to the terrain.
            var side = transform.position + transform.right * 2.4f;
            // Prefer the right side; fall back to the left when there is no ground there.
            if (!GroundAt(side, out var hit)) side = transform.position - transform.right * 2.4f;
            // The player is lifted 0.1 m above the terrain hit so they do not start inside the
            // collider.
            if (GroundAt(side, out hit)) side = hit.point + Vector3.up * 0.1f;
            rig.GetComponent<AstronautPlayerVisual>().StandFromRover();
            rig.Teleport(side);
            player.enabled = true;
            rig.Begin(forward); view.transform.localPosition = Vector3.zero; view.transform.localRotation = Quaternion.identity;
        }

        public void Drive(float throttle, float steering, float deltaTime, Transform rider)
        {
            if (!Application.isPlaying || !Riding || !body) return;
            // Drive only stores the clamped inputs. FixedUpdate turns them into forces, so several
            // Drive calls between physics steps keep only the last values.
            throttleInput = Mathf.Clamp(throttle, -1f, 1f); steeringInput = Mathf.Clamp(steering, -1f, 1f);
            PositionRider(rider);
        }

        private void FixedUpdate()
        {
            if (!body || Crashed) return;
            body.AddForce(Vector3.down * LunarGravity, ForceMode.Acceleration);
            Grounded = false; var groundNormal = Vector3.zero;
            foreach (var wheel in suspension)
                if (wheel.GetGroundHit(out var hit)) { Grounded = true; groundNormal += hit.normal; }
            // Airborne time restarts at zero on any wheel contact. The attitude control below
            // waits until it exceeds 0.12 s, so short bumps do not trigger it.
            contactLostTime = Grounded ? 0f : contactLostTime + Time.fixedDeltaTime;
            var surfaceForward = body.rotation * Vector3.forward;
            if (Grounded)
                surfaceForward = Vector3.ProjectOnPlane(surfaceForward, groundNormal.normalized).normalized;
            // Summed wheel-hit normals, once normalized, give an average ground normal. The
            // heading is tilted onto that surface, so the speed measured here follows the slope.
            velocity = Vector3.Dot(body.linearVelocity, surfaceForward);
            // Speed is moved directly toward the commanded target; friction and wheel slip still govern braking.
            if (Riding && Grounded && Mathf.Abs(throttleInput) > 0.01f)
            {
                // Reverse tops out at 2.6 m/s and forward at 5 m/s. Speed changes by at most 12
                // m/s² × dt. At a 0.02 s step from rest at full throttle, that is 0.24 m/s per
                // step.
                float target = throttleInput * (throttleInput < 0f ? 2.6f : DriveSpeed);
                float newSpeed = Mathf.MoveTowards(velocity, target, 12f * Time.fixedDeltaTime);
                // Compensate lunar gravity along the slope so the commanded speed holds on inclines.
                float slopeGravity = LunarGravity * surfaceForward.y * Time.fixedDeltaTime;
                // On a slope, surfaceForward.y is the sine of the climb angle. Adding LunarGravity
                // × y × dt cancels gravity's pull along the heading. On a 10° climb (y ≈ 0.174) at
                // 0.02 s, that adds about 0.0056 m/s per step.
                body.linearVelocity += surfaceForward * (newSpeed - velocity + slopeGravity);
            }
            foreach (var wheel in suspension)
            {
                // Motor torque stays zero because speed is set directly. With no throttle the
                // wheels brake at 12 while riding and at 30 when parked. Any throttle releases the
                // brakes.
                wheel.motorTorque = 0f; wheel.brakeTorque = Mathf.Abs(throttleInput) < 0.01f ? Riding ? 12 : 30 : 0;
                // Only wheels mounted more than 0.1 m ahead of the pivot steer, up to ±30°.
                wheel.steerAngle = wheel.transform.localPosition.z > 0.1f ? steeringInput * 30f : 0f;
            }
            if (Riding && !Grounded && contactLostTime > 0.12f)
            {
                // Mid-air the player can pitch with throttle and roll with steering at up to
                // 1.134464 rad/s, about 65°/s. Yaw is left alone.
                const float TurnRate = 1.134464f;
                var localVelocity = transform.InverseTransformDirection(body.angularVelocity);
                var command = new Vector3(throttleInput, 0f, -steeringInput);
                var commandedRate = command * TurnRate;
                var currentRate = new Vector3(localVelocity.x, 0f, localVelocity.z);
                // The angular acceleration is proportional to the rate error with gain 2, capped
                // at 2.5 rad/s². Example: full throttle from no spin gives an error of 1.134 and a
                // push of 2.27.
                var target = Vector3.ClampMagnitude((commandedRate - currentRate) * 2f, 2.5f);
                body.AddRelativeTorque(target, ForceMode.Acceleration);
            }
            var oldCenter = center; center = body.position;
            var nextForward = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
            // If the rover points almost straight up or down, the flattened forward vector is
            // nearly zero, so the previous heading is kept.
            if (nextForward.sqrMagnitude > 0.01f) forward = nextForward.normalized;
            right = Vector3.Cross(Vector3.up, forward);
            // Marks are only laid while grounded with a driver. A velocity of zero or more counts
            // as advancing, which picks the front wheel row.
            if (Grounded && Riding) AddTreadMarks(oldCenter, center, velocity >= 0);
        }

        private void LateUpdate()
        {
            if (!body || Crashed) return;
            for (int i = 0; i < wheels.Length; i++)
            {
                suspension[i].GetWorldPose(out var worldPosition, out var worldRotation);
                // The collider pose times the stored rest rotation keeps each visual wheel's own
                // mesh orientation while it follows suspension travel and steering.
                wheels[i].SetPositionAndRotation(worldPosition, worldRotation * wheelRestRotations[i]);
            }
            if (Riding && riderVisual) PositionRider(riderVisual.transform);
        }

        private void OnCollisionEnter(Collision collision)
        {
            // A collision only crashes the rover when it has a driver and is tipped more than 60°
            // from upright (up·world-up below 0.5).
            if (!Riding || Crashed || Vector3.Dot(transform.up, Vector3.up) >= 0.5f) return;
            impactVelocity = body.linearVelocity;
            Crashed = true; firstPerson = false; body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero;
            // The velocity is captured before zeroing. Making the body kinematic freezes the
            // wreck, and FixedUpdate and LateUpdate stop working on it.
            body.isKinematic = true;
        }

        private void PositionRider(Transform rider)
        {
            rider.GetComponent<AstronautPlayerVisual>().AlignRoverSeat(seat ? seat : transform);
        }

        // Recovery: carry loose cargo lying in the cargo bed along, then place the rover at the given pose.
        internal void ReturnToSafeRoute(Vector3 position, Quaternion rotation, Transform rider)
        {
            // delta is the rotation from the current pose to the target pose. Cargo is moved
            // rigidly with it: each item's offset from the old rover position is rotated by delta
            // and added to the new position.
            var before = transform.position; var delta = rotation * Quaternion.Inverse(transform.rotation);
            foreach (var bed in GetComponentsInChildren<MeshRenderer>())
                if (bed.name != "Cargo bed") continue;
                else
                {
                    // The search box is the cargo bed's world bounds, raised 0.85 m and grown by
                    // 0.25 m sideways and 1.8 m vertically, so it covers loose items stacked on
                    // the bed. Only the first renderer named "Cargo bed" is used, because of the
                    // break below.
                    var bounds = bed.bounds; bounds.center += Vector3.up * 0.85f; bounds.Expand(new Vector3(0.25f, 1.8f, .25f));
                    foreach (var item in Object.FindObjectsByType<CarryableItem>(FindObjectsSortMode.None))
                        if (!item.Stored && !item.transform.IsChildOf(transform) && bounds.Contains(item.transform.position))
                        {
                            var itemPosition = position + delta * (item.transform.position - before);
                            var itemRotation = delta * item.transform.rotation; item.transform.SetPositionAndRotation(itemPosition, itemRotation);
                            // The Rigidbody pose is written as well as the Transform. Velocities
                            // are only cleared on non-kinematic bodies.
                            var rb = item.GetComponent<Rigidbody>(); if (rb) { rb.position = itemPosition; rb.rotation = itemRotation; if (!rb.isKinematic) { rb.angularVelocity = rb.linearVelocity = Vector3.zero; } }
                        }
                    break;
                }
            // All drive state is cleared so that no leftover throttle, airborne timer or partial
            // mark spacing carries over to the new spot.
            throttleInput = steeringInput = contactLostTime = markDistance = velocity = 0f;
            body.linearVelocity = body.angularVelocity = Vector3.zero;
            body.position = position; body.rotation = rotation; transform.SetPositionAndRotation(position, rotation);
            center = position; forward = Vector3.ProjectOnPlane(rotation * Vector3.forward, Vector3.up).normalized; right = Vector3.Cross(Vector3.up, forward);
            // A seated driver moves with the rover.
            if (Riding) PositionRider(rider);
            // SyncTransforms pushes the moved transforms into the physics scene, so raycasts and
            // contacts before the next step see the new poses.
            Physics.SyncTransforms();
        }

        public void ResetDrive()
        {
            if (!body) return;
            if (Riding)
            {
                // A seated player is first dismounted through the MoonCrashDirector's player and
                // view, so the player is not left inside a rover that is teleported away.
                var director = FindAnyObjectByType<MoonCrashDirector>();
                if (director) Exit(director.player, director.player.GetComponent<FirstPersonPlayer>(), director.view);
            }
            var breakup = GetComponent<RoverBreakup>();
            if (breakup) breakup.ResetExplosion();
            Riding = Crashed = false; throttleInput = steeringInput = contactLostTime = markDistance = velocity = 0; impactVelocity = Vector3.zero;
            // Turning kinematic off undoes the crash freeze. The rover returns to the pose
            // captured in Awake.
            body.isKinematic = false; body.position = start; body.rotation = startRotation;
            body.angularVelocity = body.linearVelocity = Vector3.zero; body.ResetInertiaTensor(); center = start;
            forward = Vector3.ProjectOnPlane(startRotation * Vector3.forward, Vector3.up).normalized; right = Vector3.Cross(Vector3.up, forward);
            // Clearing the lists and the mesh erases all tread marks. The track object itself
            // stays and is reused by the next marks.
            vertices.Clear(); triangles.Clear(); if (tracks) tracks.Clear();
        }

        public void UpdateView(Keyboard keys)
        {
            if (keys == null) return;
            if (keys.vKey.wasPressedThisFrame) firstPerson = !firstPerson;
            const float LookRate = 0.095f, MaximumYaw = 100f, MinimumPitch = -60f, MaximumPitch = 65f;
            var mouse = Mouse.current == null ? Vector2.zero : Mouse.current.delta.ReadValue();
            // Mouse look is kept separately from the seat rotation: yaw is clamped to ±100° and
            // pitch to −60°…65°. Pitch subtracts mouse y, because a negative Euler x tilts the
            // view upward.
            lookYaw = Mathf.Clamp(lookYaw + mouse.x * LookRate, -MaximumYaw, MaximumYaw);
            lookPitch = Mathf.Clamp(lookPitch - mouse.y * LookRate, MinimumPitch, MaximumPitch);
        }

        public void PositionCamera(Camera view)
        {
            // In the seat view the rider's body only casts shadows, so it does not block the
            // camera but still shades the ground.
            if (riderVisual) riderVisual.body.shadowCastingMode = firstPerson
                ? ShadowCastingMode.ShadowsOnly : ShadowCastingMode.On;
            if (firstPerson)
            {
                var seatAnchor = seat ? seat : transform;
                view.transform.SetPositionAndRotation(seatAnchor.position + seatAnchor.up * 0.78f +
                    seatAnchor.forward * 0.12f, seatAnchor.rotation * Quaternion.Euler(lookPitch, lookYaw, 0f));
                return;
            }
            var anchor = transform.position + Vector3.up * 0.65f;
            // The chase camera sits behind and above; terrain in between pulls it closer.
            var offset = -forward * 5.3f + right * 1.1f + Vector3.up * 2.65f;
            // The unobstructed offset is about 6.03 m long. If terrain is hit first, the camera
            // moves to 0.18 m short of the hit, but no closer than 0.25 m. A hit at 4 m puts it at
            // 3.82 m.
            if (terrain.Raycast(new Ray(anchor, offset.normalized), out var blocker, offset.magnitude))
                offset = offset.normalized * Mathf.Max(0.25f, blocker.distance - 0.18f);
            view.transform.position = anchor + offset;
            view.transform.rotation = Quaternion.LookRotation(-offset, Vector3.up);
        }

        private void AddTreadMarks(Vector3 before, Vector3 after, bool advancing)
        {
            float distance = Vector3.ProjectOnPlane(after - before, Vector3.up).magnitude;
            // Vertical motion is ignored. Once 32000 vertices (8000 stamps) exist, no more marks
            // are added.
            if (distance <= 0 || vertices.Count >= 32000) return;
            // Short steps only build up distance until one MarkSpacing of 0.17 m has been driven.
            if (markDistance + distance < MarkSpacing) { markDistance += distance; return; }
            if (!tracks)
            {
                trackRoot = new GameObject("Rover • wheel tracks").transform;
                // The track mesh lives on a separate root at the start position, so marks stay in
                // the world while the rover moves. Vertices are stored relative to that root.
                trackRoot.position = start; tracks = new Mesh { name = "Lunar tyre impressions" }; tracks.MarkDynamic();
                trackRoot.gameObject.AddComponent<MeshFilter>().sharedMesh = tracks;
                var renderer = trackRoot.gameObject.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = treadMaterial;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
            }
            // at is how far into this step the next stamp falls. Example: markDistance 0.1 and a
            // 0.2 m step give one stamp at 0.07. The next would fall at 0.24, beyond the step, so
            // markDistance becomes 0.2 − 0.07 = 0.13.
            float at = MarkSpacing - markDistance;
            var leadingWheel = wheelMounts[advancing ? 0 : wheels.Length - 1];
            for (; at <= distance; at += MarkSpacing)
            {
                // Stamps sit under the leading row's fore-aft offset, at that wheel's lateral
                // distance to the left and right of the path.
                var primaryContact = Vector3.Lerp(before, after, at / distance) + forward * leadingWheel.z;
                AddStamp(primaryContact - right * Mathf.Abs(leadingWheel.x));
                AddStamp(primaryContact + right * Mathf.Abs(leadingWheel.x));
            }
            markDistance = distance - (at - MarkSpacing);
            // The whole mesh is rebuilt from the growing lists each time a stamp is added.
            tracks.SetVertices(vertices);
            tracks.SetTriangles(triangles, 0);
            tracks.RecalculateNormals();
        }

        // One tyre-width quad whose corners are projected onto the terrain collider.
        private void AddStamp(Vector3 center)
        {
            const float HalfTread = 0.145f, HalfLength = 0.117f;
            var tangent = right * HalfTread; var direction = forward * HalfLength;
            // The corners span the tread width and run from the contact point forward by
            // HalfLength (0.117 m), in the order back-left, back-right, front-left, front-right.
            var offsets=new[] { -tangent, tangent, -tangent+direction, tangent+direction};
            var hits = new RaycastHit[4];
            // Every corner must hit the terrain before any vertex is added. If one misses, the
            // whole stamp is skipped and the vertex and triangle lists stay in step.
            for (int i=0;i<4;i++) if(!GroundAt(center+offsets[i],out hits[i])) return;
            int first=vertices.Count;
            foreach (var hit in hits) AddPoint(hit);
            // Two triangles over the corner order (0,2,1) and (1,2,3) form the quad.
            triangles.Add(first); triangles.Add(first+2); triangles.Add(first+1);
            triangles.Add(first+1); triangles.Add(first+2); triangles.Add(first+3);
        }

        private void AddPoint(RaycastHit hit)
        {
            // Each point is raised 0.013 m along the surface normal so the mark does not z-fight
            // with the terrain.
            vertices.Add(hit.point + hit.normal * 0.013f - trackRoot.position);
        }

        private bool GroundAt(Vector3 point, out RaycastHit hit)
        {
            // The ray starts 7 m above the point and reaches 16 m, so ground from 7 m above to 9 m
            // below the point is found.
            return terrain.Raycast(new Ray(point + Vector3.up * 7f, Vector3.down), out hit, 16f);
        }

        private void OnDestroy()
        {
            // The track root is not parented to the rover, and the mesh was created at runtime, so
            // both are destroyed here.
            if (trackRoot) Destroy(trackRoot.gameObject); if (tracks) Destroy(tracks);
        }
    }
}
