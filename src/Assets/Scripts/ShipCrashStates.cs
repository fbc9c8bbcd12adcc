/*
 * Poses a ship's parts between an intact state and a crashed state, with the landing gear folding
 * and repairs grouped five ways. Each Part stores its rest pose, an optional gear pivot, damage
 * offsets and intact and damaged meshes and materials. Apply rebuilds every part's transform from
 * these fields, so the result depends only on its arguments and the repair flags. EvaluateIntro
 * turns a timeline position into the three Apply inputs. FindRepair maps a hit to a repair group,
 * and Repair sets that group's flag and applies again; Group's numbering links parts, exposed
 * equipment, debris and ground fragments to the flags.
 */
using System;
using UnityEngine;

namespace MissionMoon
{
    public sealed class ShipCrashStates : MonoBehaviour
    {
        [System.Serializable]
        public sealed class Part
        {
            public Transform target;
            /// <summary>
            /// position, rotation and scale are the rest local pose. pivot is the local point the
            /// gear turns about: its x sign picks the side, and its z sign picks the fold
            /// direction.
            /// </summary>
            public Vector3 position, scale, pivot;
            public Quaternion rotation;
            public bool landingGear, brokenGear;
            public MeshFilter filter; public Mesh intactMesh, damagedMesh;
            public Renderer renderer; public Material[] intactMaterials, damagedMaterials;
            public Vector3 damageOffset; public Vector3 damageAngles;
            public bool hasLandedPose;
            /// <summary>
            /// Set by CaptureLandedGearPose; Apply blends damaged gear toward this pose.
            /// </summary>
            public Vector3 landedPosition, landedScale; public Quaternion landedRotation;
        }
        [Range(0f, 1f)] public float deployment = 1f;
        [Range(0f, 1f)] public float damage;
        public Part[] parts;
        public Transform debris;
        public Vector3 debrisAttachedPosition, debrisLandedPosition;
        public Quaternion debrisAttachedRotation, debrisLandedRotation;
        public GameObject exposedEquipment, groundFragments;
        // Reset manual repairs for a restart.
        public void ResetRepairs() => Array.Clear(repaired, 0, repaired.Length);

        // Zero is the left broken gear, one is the right broken gear, two is the engines and
        // vents, three is the tanks, and four is everything else.
        public static int Group(Part part)
        {
            // Unbroken gear returns -1 and so can never be repaired; broken gear with a negative
            // pivot x is group 0.
            if (part.landingGear)
                return !part.brokenGear ? -1 : part.pivot.x < 0f ? 0 : 1;
            // Non-gear parts read target, so callers must check target first, as Apply and
            // FindRepair do.
            string name = part.target.name;
            if (name.StartsWith("Engine ") ||
                name == "Hull inset equipment housing.001" || name == "Vent slot.002" ||
                name == "Vent slot.003") return 2;
            if (name.StartsWith("Tank ")) return 3;
            return 4;
        }

        // Returns -1 when the hit is not repairable.
        public int FindRepair(Transform hit, Vector3 point, out Bounds bounds)
        {
            foreach (Part part in parts)
            {
                if (!part.target || hit != part.target || !part.renderer) continue;
                // Hitting unrepairable gear stops the part search and falls through to the
                // abrasion check.
                int group = Group(part); if (group < 0) break;
                bounds = part.renderer.bounds;
                // Broken gear widens the bounds to every part in the same group, so a whole leg is
                // highlighted.
                if (part.landingGear) foreach (Part other in parts)
                    if (other.target && other.renderer && Group(other) == group)
                        bounds.Encapsulate(other.renderer.bounds);
                return group;
            }
            // Hit only the impact abrasions, not every exposed cable.
            Transform abrasion = exposedEquipment ? exposedEquipment.transform.Find("Impact abrasion") : null;
            // Both failure paths return an empty bounds.
            bounds = default;
            if (!abrasion) return -1;
            bool first = true;
            foreach (Renderer scar in abrasion.GetComponentsInChildren<Renderer>(true))
                if (first) { bounds = scar.bounds; first = false; } else bounds.Encapsulate(scar.bounds);
            // Expanding by 0.4 adds 0.2 on each side. Only the point is tested, not the hit
            // transform, and without any scar renderers the result is -1.
            Bounds grab = bounds; grab.Expand(0.4f);
            return first || !grab.Contains(point) ? -1 : 4;
        }

        // Stores the current pose of each gear part as its landed pose.
        public void CaptureLandedGearPose()
        {
            // Setting hasLandedPose is what enables the landed-pose blend in Apply.
            foreach (Part part in parts) if (part.landingGear && part.target)
                { part.landedPosition = part.target.localPosition; part.landedRotation = part.target.localRotation;
                  part.landedScale = part.target.localScale; part.hasLandedPose = true; }
        }

        public void Apply(float gear, float crash, float debrisTravel = 1f)
        {
            deployment = Mathf.Clamp01(gear); damage = Mathf.Clamp01(crash);
            foreach (Part part in parts)
            {
                if (!part.target) continue;
                // A repaired group gets zero damage; unbroken gear (group -1) always takes full
                // damage.
                float amount = IsRepaired(Group(part)) ? 0f : damage;
                Vector3 position = part.position; Quaternion rotation = part.rotation;
                bool damagedGeometry;
                if (part.landingGear)
                {
                    // Gear folds about its pivot; broken legs sag further with damage.
                    Quaternion gearRotation = Quaternion.AngleAxis(Mathf.Sign(part.pivot.z) * 125f * (1f - deployment), Vector3.right);
                    position = part.pivot + gearRotation * (position - part.pivot);
                    rotation = gearRotation * rotation;
                    // Gear is hidden once it is almost fully retracted.
                    part.target.gameObject.SetActive(deployment > 0.015f);
                    if (part.brokenGear)
                    {
                        // Broken legs also pitch 38° and roll −12° about the pivot, scaled by
                        // damage.
                        Quaternion sag = Quaternion.Euler(38f * amount, 0f, -12f * amount);
                        position = part.pivot + sag * (position - part.pivot); rotation = sag * rotation;
                    }
                }
                part.target.localPosition = position + part.damageOffset * amount;
                part.target.localRotation = Quaternion.Euler(part.damageAngles * amount) * rotation;
                part.target.localScale = part.scale;
                // The landed pose overrides the computed pose in proportion to damage: at amount 1
                // the leg sits exactly in its captured pose.
                if (part.landingGear && part.hasLandedPose)
                {
                    part.target.localPosition = Vector3.Lerp(part.target.localPosition, part.landedPosition, amount);
                    part.target.localRotation = Quaternion.Slerp(part.target.localRotation, part.landedRotation, amount);
                    part.target.localScale = Vector3.Lerp(part.scale, part.landedScale, amount);
                }
                // 0.03 is the same threshold the scenery toggles below use.
                damagedGeometry = amount > 0.03f;
                if (part.filter && part.damagedMesh) {
                    Mesh expected = damagedGeometry ? part.damagedMesh : part.intactMesh;
                    // Meshes are assigned only when they change, and a MeshCollider on the target
                    // follows the visible mesh.
                    if (part.filter.sharedMesh != expected) { part.filter.sharedMesh = expected;
                        if (part.target.TryGetComponent(out MeshCollider collider)) collider.sharedMesh = expected; }
                }
                if (part.renderer && part.damagedMaterials != null && part.damagedMaterials.Length > 0)
                    part.renderer.sharedMaterials = damagedGeometry ? part.damagedMaterials : part.intactMaterials;
            }
            // Ground fragments need the debris nearly landed and the engine group unrepaired.
            if (groundFragments) groundFragments.SetActive(damage > .03f && debrisTravel > .75f && !IsRepaired(2));
            // The equipment root stays on while either group 2 or group 4 is unrepaired. Each
            // child then follows its own group: Impact abrasion follows group 4 and the rest
            // follow group 2.
            if (exposedEquipment) { exposedEquipment.SetActive(damage > .03f && (!IsRepaired(2) || !IsRepaired(4)));
                foreach (Transform child in exposedEquipment.transform) child.gameObject.SetActive(damage > .03f && !IsRepaired(child.name == "Impact abrasion" ? 4 : 2)); }
            if (debris)
            {
                // The shard arcs from the hull to the ground and is lifted so its lowest point
                // rests on it.
                debris.gameObject.SetActive(damage > .03f && !IsRepaired(2));
                // The arc peaks at the midpoint: at travel 0.5 the shard is 1.8 m above the
                // straight path and spun 140° about z.
                float travel = Mathf.Clamp01(debrisTravel);
                debris.localPosition = Vector3.Lerp(debrisAttachedPosition, debrisLandedPosition, travel)
                    + Vector3.up * (Mathf.Sin(travel * Mathf.PI) * 1.8f);
                debris.localRotation = Quaternion.Slerp(debrisAttachedRotation, debrisLandedRotation, travel)
                    * Quaternion.Euler(0, 0, Mathf.Sin(travel * Mathf.PI) * 140f);
                // Over the last 30% of travel the shard is eased upward so its lowest point
                // reaches world height 0.025; at travel 0.85 half of that correction is applied.
                if (travel > .7f && debris.TryGetComponent(out Renderer debrisRenderer))
                    debris.position += Vector3.up * ((0.025f - debrisRenderer.bounds.min.y) *
                        Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.7f, 1f, travel)));
            }
        }

        // Timeline: gear deploys 7-9.5s, crash damage 10-10.65s, debris travels 10-12.1s.
        public void EvaluateIntro(float seconds)
        {
            float gear = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(7f, 9.5f, seconds));
            float crash = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(10f, 10.65f, seconds));
            // Before 7 s the gear is fully retracted and hidden, with no damage applied.
            Apply(gear, crash, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(10f, 12.1f, seconds)));
        }

        /// <summary>
        /// Repair flags are left as they are.
        /// </summary>
        public void RestoreShip() => Apply(1f, 0f);
        private readonly bool[] repaired = new bool[5];
        /// <summary>
        /// All five flags are counted, including groups with no matching parts.
        /// </summary>
        public int RepairCount { get { int count = 0; foreach (bool state in repaired) if (state) count++; return count; } }
        public bool AllRepaired => RepairCount == repaired.Length;
        /// <summary>
        /// Out-of-range groups, including -1, count as unrepaired.
        /// </summary>
        public bool IsRepaired(int group) => group >= 0 && group < repaired.Length && repaired[group];
        public void Repair(int group)
        {
            if (group < 0 || group >= repaired.Length) return;
            // The Apply that follows uses full deployment and debris travel, so a repair during
            // the intro jumps those to their final states.
            repaired[group] = true;
            // Repaired scarring vanishes.
            Apply(1f, damage, 1f);
        }
    }
}
