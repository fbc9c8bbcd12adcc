/*
 * Drives the visuals of suit thrust. It finds the arm bones of the player body, builds one
 * particle jet per hand and two first-person arm meshes, and each LateUpdate poses the arms and
 * toggles the jets from OxygenReserve.Thrusting. A pose value eases between 0 and 1; it raises the
 * view arms, blends the bone aiming and is exposed as PresentationPose. While thrust is active,
 * the jet positions are also offered to the scene's AirFilterMission so the exhaust can push it.
 * Working in LateUpdate lets the bone rotations sit on top of the animated pose.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace MissionMoon
{
    /// <summary>
    /// Small rear nozzles mounted on the authored glove body, plus compact compressed-air
    /// jets that flow away from the palms. They activate only when a finite suit reserve
    /// actually accelerates the astronaut.
    /// </summary>
    [RequireComponent(typeof(OxygenReserve))]
    [DefaultExecutionOrder(20)]
    public sealed class PalmThrustEffects : MonoBehaviour
    {
        [SerializeField] private Material particleMaterial;
        [SerializeField] private Mesh leftViewMesh;
        [SerializeField] private Mesh rightViewMesh;

        private OxygenReserve oxygen;
        private AstronautPlayerVisual visual;
        private AirFilterMission filterMission;
        private Transform leftHand, rightHand;
        private Transform leftForearm, rightForearm, leftUpperArm, rightUpperArm;
        private Transform leftNozzle, rightNozzle, leftView, rightView;
        private Vector3 leftViewNozzle;
        private Vector3 rightViewNozzle;
        private ParticleSystem leftJet, rightJet;
        private float pose;
        private RightHandInventory inventory;
        private CharacterController playerCollider;
        public float PresentationPose => pose;

        private void Start()
        {
            oxygen = GetComponent<OxygenReserve>();
            inventory = GetComponent<RightHandInventory>();
            playerCollider = GetComponent<CharacterController>();
            visual = GetComponent<AstronautPlayerVisual>();
            filterMission = FindAnyObjectByType<AirFilterMission>();
            // Without the player visual, its body or a particle material, setup stops here and
            // every arm bone, nozzle, view arm and jet stays null. The later helpers each return
            // early on null.
            if (!visual || !visual.body || !particleMaterial) return;

            foreach (Transform bone in visual.body.bones)
            {
                // Bones are matched by exact name, and a name that is missing leaves its field
                // null.
                if (bone.name == "Hand.L") leftHand = bone; else if (bone.name == "Hand.R") rightHand = bone;
                else if (bone.name == "Forearm.L") leftForearm = bone; else if (bone.name == "Forearm.R") rightForearm = bone;
                else if (bone.name == "UpperArm.L") leftUpperArm = bone; else if (bone.name == "UpperArm.R") rightUpperArm = bone;
                else if (bone.name == "PalmNozzle.L") leftNozzle = bone; else if (bone.name == "PalmNozzle.R") rightNozzle = bone;
            }
            // A jet is built only when both the hand and the forearm exist, because UpdateJet's
            // fallback origin is computed from those two bones.
            if (leftHand && leftForearm) leftJet = CreateJet("Left Palm Jet");
            if (rightHand && rightForearm) rightJet = CreateJet("Right Palm Jet");
            leftView = CreateViewArm(leftViewMesh, "Left View Arm", out leftViewNozzle);
            rightView = CreateViewArm(rightViewMesh, "Right View Arm", out rightViewNozzle);
        }

        private Transform CreateViewArm(Mesh mesh, string name, out Vector3 nozzlePosition)
        {
            // This default point is kept when there is no mesh or no nozzle-material triangles to
            // measure.
            nozzlePosition = new Vector3(0, 0, .055f);
            if (!mesh) return null;
            GameObject viewArm = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            viewArm.transform.SetParent(visual.view.transform, false);
            viewArm.GetComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = viewArm.GetComponent<MeshRenderer>();
            renderer.sharedMaterials = visual.body.sharedMaterials;
            // The material index doubles as the submesh index, since a renderer draws submesh i
            // with material i. That submesh's triangles are the nozzle geometry.
            int nozzleMaterial = System.Array.FindIndex(renderer.sharedMaterials, m => m && m.name == "Palm_Nozzle_Core");
            if (nozzleMaterial >= 0)
            {
                int[] triangles = mesh.GetTriangles(nozzleMaterial); var vertices = mesh.vertices;
                if (triangles.Length > 0)
                {
                    // The nozzle point is the centre of the bounding box around every vertex the
                    // nozzle triangles use. It is in mesh-local space, which UpdateJet converts
                    // with TransformPoint.
                    Bounds b = new Bounds(vertices[triangles[0]], Vector3.zero);
                    foreach (int index in triangles) b.Encapsulate(vertices[index]);
                    nozzlePosition = b.center;
                }
            }
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            viewArm.SetActive(false);
            return viewArm.transform;
        }

        private ParticleSystem CreateJet(string name)
        {
            GameObject jetObject = new GameObject(name);
            jetObject.transform.SetParent(transform, false);
            ParticleSystem p = jetObject.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared at once so it sits idle; UpdateJet alone
            // decides when to Play it.
            p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = p.main;
            main.playOnAwake = false;
            main.loop = true;
            // Local simulation keeps emitted particles moving with the jet object as the hand
            // moves, instead of trailing behind in world space.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.startLifetime = new ParticleSystem.MinMaxCurve(.18f, .3f);
            // A lifetime of .18 to .3 s at 4.5 to 7 m/s gives a stream reaching roughly .8 to 2.1
            // m.
            main.startSpeed = new ParticleSystem.MinMaxCurve(4.5f, 7f);
            main.startSize = new ParticleSystem.MinMaxCurve(.028f, .065f);
            main.maxParticles = 80;
            // At 125 per second and at most .3 s of life, about 38 particles are alive at once,
            // well inside the cap of 80.
            var emission = p.emission; emission.rateOverTime = 125f;
            var shape = p.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            // A zero-angle cone with no random or spherical direction sends every particle
            // straight along the jet's forward axis.
            shape.angle = 0f;
            shape.radius = .012f;
            shape.randomDirectionAmount = 0f;
            shape.sphericalDirectionAmount = 0f;
            var color = p.colorOverLifetime;
            color.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(.44f, .79f, 1f), .55f) },
                new[] { new GradientAlphaKey(.9f, 0f), new GradientAlphaKey(.52f, .25f), new GradientAlphaKey(0f, 1f) });
            color.color = gradient;
            var size = p.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, .6f, 1f, 1.8f));
            ParticleSystemRenderer r = p.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = particleMaterial;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            return p;
        }

        private void LateUpdate()
        {
            if (!visual) return;
            // First person here means the animated body is active and the view is parented to the
            // eye transform.
            bool firstPerson = visual.animator.gameObject.activeInHierarchy && visual.view.transform.parent == visual.eye;
            bool canFire = firstPerson && oxygen.Thrusting;
            bool armsFree = !inventory || !inventory.BlocksThrustHands;
            bool fire = canFire && armsFree;
            // Pose eases at 6 per second, so raising or lowering the arms takes about 1/6 s.
            // Outside first person it snaps to zero.
            pose = firstPerson
                ? Mathf.MoveTowards(pose, fire ? 1f : 0f, Time.deltaTime * 6f)
                : 0f;
            bool viewArms = firstPerson && visual.IsFirstPerson && pose > .001f;
            PoseViewArm(leftView, -1f, viewArms);
            PoseViewArm(rightView, 1f, viewArms);
            if (pose > 0f)
            {
                // Keep both arms pointing cleanly away from the eyes. No torso twist,
                // no hidden-arm branch, and no neck-hand intersection.
                Vector3 aim = visual.eye.forward + visual.eye.up * .16f;
                // Each arm aims along the eye's forward direction, tilted up and spread a quarter
                // unit to its side, and turns at most 82% of the way there.
                AimArm(leftUpperArm, leftForearm, leftHand, aim - visual.eye.right * .25f, pose * .82f);
                AimArm(rightUpperArm, rightForearm, rightHand, aim + visual.eye.right * .25f, pose * .82f);
            }

            Vector3 exhaust = visual.eye.forward;
            // Visibility uses canFire rather than fire. In first person the jets show only while
            // the view arms are up, so blocked hands hide them once the arms lower; otherwise
            // thrust alone shows them.
            bool firingVisible = canFire && (!visual.IsFirstPerson || viewArms);
            UpdateJet(leftJet, leftHand, leftForearm, leftNozzle, viewArms ? leftView : null, leftViewNozzle, exhaust, firingVisible);
            UpdateJet(rightJet, rightHand, rightForearm, rightNozzle, viewArms ? rightView : null, rightViewNozzle, exhaust, firingVisible);
            // Only the first jet whose push succeeds counts. The eye position is tried last, once,
            // when both jets are missing or fail.
            if (canFire && filterMission)
            {
                // Try each actual jet, then the view fallback once.
                if (leftJet && filterMission.TryPushWithJet(leftJet.transform.position, exhaust, playerCollider, Time.deltaTime)) return;
                if (rightJet && filterMission.TryPushWithJet(rightJet.transform.position, exhaust, playerCollider, Time.deltaTime)) return;
                filterMission.TryPushWithJet(visual.eye.position, exhaust, playerCollider, Time.deltaTime);
            }
        }

        private void PoseViewArm(Transform arm, float side, bool visible)
        {
            if (!arm) return;
            arm.gameObject.SetActive(visible);
            if (!visible) return;
            // Anchor each first-person arm at its authored left/right shoulder.
            // Both share the same slightly reduced pitch; no depth offset re-angles
            // either arm relative to the eyes.
            float blend = Mathf.SmoothStep(0f, 1f, pose);
            // Height blends from -.58 to -.27 through SmoothStep of pose, so at pose .5 the arm
            // sits at -.425. The side value mirrors x, yaw and roll between left and right.
            arm.localPosition = new Vector3(side * .29f, Mathf.Lerp(-.58f, -.27f, blend), .58f);
            arm.localRotation = Quaternion.Euler(6, -side * 7f, side * 8f);
        }

        private static void AimArm(Transform upper, Transform forearm, Transform hand, Vector3 aim, float blend)
        {
            if (!upper || !forearm || !hand) return;
            // FromToRotation turns the current bone segment onto the aim. Slerping from identity
            // by blend applies only part of that turn, which is then pre-multiplied onto the
            // animated world rotation.
            Quaternion upperAim = Quaternion.FromToRotation(forearm.position - upper.position, aim);
            upper.rotation = Quaternion.Slerp(Quaternion.identity, upperAim, blend) * upper.rotation;
            // The forearm segment is measured after the upper arm has turned, so this step
            // corrects whatever direction is left.
            Quaternion handAim = Quaternion.FromToRotation(hand.position - forearm.position, aim);
            forearm.rotation = Quaternion.Slerp(Quaternion.identity, handAim, blend) * forearm.rotation;
        }

        private static void UpdateJet(ParticleSystem jet, Transform hand, Transform forearm, Transform nozzle,
            Transform viewArm, Vector3 viewNozzle, Vector3 exhaust, bool firing)
        {
            if (!jet) return;
            // The jet origin prefers the view-arm nozzle, then the nozzle bone, then a point 5.2
            // cm past the hand along the forearm-to-hand line.
            Vector3 p = viewArm ? viewArm.TransformPoint(viewNozzle)
                : nozzle ? nozzle.position
                : hand.position + (hand.position - forearm.position).normalized * .052f;
            // The jet is nudged 4 mm along the exhaust and faces it, so the cone's forward axis is
            // the exhaust direction.
            jet.transform.SetPositionAndRotation(p + exhaust * .004f, Quaternion.LookRotation(exhaust));
            // StopEmitting lets particles already in flight fade out. Both branches check
            // isEmitting, so the system is not restarted every frame.
            if (!firing) { if (jet.isEmitting) jet.Stop(false, ParticleSystemStopBehavior.StopEmitting); return; }
            if (!jet.isEmitting) jet.Play();
        }
    }
}
