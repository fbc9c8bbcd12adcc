/*
 * Moves a pickup between three states: resting in the world, stored in an inventory (deactivated,
 * kinematic, collider off), and dropped or thrown as a dynamic body. Awake snapshots the spawn
 * pose, parent, model and charge so that ResetItem can restore them. Throw makes the thrower's
 * colliders ignore the item. FixedUpdate undoes this after a quarter second, or Store, Drop,
 * ResetItem or OnDisable undo it earlier. SetCharge swaps between empty and filled visuals by
 * cloning a prefab beside the base model.
 */
using UnityEngine;

namespace MissionMoon {
    /// <summary>A loose mesh that can be picked up, moved between slots, and returned to its spawn.</summary>
    public sealed class CarryableItem : MonoBehaviour {
        public string displayName;
        public bool canMineIron;
        public IronMaterial material;
        public SupplyItemId supplyItem;
        [Range(0, 1)] public float charge;
        public GameObject emptyVisual, filledVisual;
        GameObject baseModel, chargeVisual, chargeSource;
        float initialCharge;
        public Vector3 grip;
        public GameObject gripModel;
        public Vector3 heldEuler;
        public GameObject model;
        public Vector3 gripAxis = Vector3.up;
        public Vector3 palmDirection = Vector3.left;
        public float gloveScale = 1;
        public Vector3 wrist = new Vector3(0, -0.14f, -0.05f);
        /// <summary>
        /// Used when there is no collider. Otherwise Awake replaces it with the bounds'
        /// half-diagonal, clamped to 0.06..0.25.
        /// </summary>
        float releaseRadius = .12f;
        public float heldScale = 1;
        public Vector3 viewPosition = new Vector3(0.29f, -0.25f, 0.6f);
        Vector3 originalPosition;
        Quaternion originalRotation;
        Rigidbody body;
        Collider collision;
        Transform worldParent;
        Collider[] ignoredOwners;
        float restoreCollisionAt, nextImpactSound;
        public bool Stored { get; private set; }
        public float ReleaseRadius => releaseRadius;

        void Awake() {
            baseModel = model;
            initialCharge = charge;
            // Records which visual the current charge matches, so SetCharge spawns a clone only
            // once the charge crosses 0.001.
            chargeSource = charge > 0.001f ? filledVisual : emptyVisual;
            originalPosition = transform.position;
            originalRotation = transform.rotation;
            worldParent = transform.parent;
            body = GetComponent<Rigidbody>();
            collision = GetComponent<Collider>();
            if (collision) releaseRadius = Mathf.Clamp(collision.bounds.extents.magnitude, .06f, .25f);
        }

        public void Store(Transform inventory) {
            // The pickup cue plays only on the transition into storage.
            if (!Stored) GameAudio.Play(AudioCue.Pickup);
            RestoreOwnerCollisions();
            Stored = true;
            if (body) {
                // Velocities are cleared only while the body is dynamic, since Unity rejects
                // setting them on kinematic bodies. Detection returns to Discrete because
                // kinematic bodies don't support the ContinuousDynamic mode that Throw sets.
                if (!body.isKinematic) {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
                body.collisionDetectionMode = CollisionDetectionMode.Discrete;
                body.isKinematic = true;
            }
            if (collision) collision.enabled = false;
            transform.SetParent(inventory, true);
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Places the item upright at the point as a dynamic body under its original parent, first
        /// ending any ignore left over from a throw.
        /// </summary>
        public void Drop(Vector3 position) {
            RestoreOwnerCollisions();
            Stored = false;
            transform.SetParent(worldParent, true);
            transform.SetPositionAndRotation(position, Quaternion.identity);
            gameObject.SetActive(true);
            if (collision) collision.enabled = true;
            if (body) body.isKinematic = false;
        }

        public void Throw(Vector3 center, Quaternion rotation, Vector3 velocity, Collider[] ownerColliders) {
            Drop(center);
            transform.rotation = rotation;
            if (!body) body = gameObject.AddComponent<Rigidbody>();
            if (!collision) collision = GetComponent<Collider>();
            if (collision) {
                // Syncing makes the bounds reflect the pose just set, so the shift puts the
                // collider's centre, not the pivot, on 'center'. Example: bounds centred 0.1 above
                // the pivot move the object 0.1 down.
                Physics.SyncTransforms();
                transform.position += center - collision.bounds.center;
            }
            // Built-in gravity is off, and FixedUpdate supplies the downward pull.
            body.useGravity = false;
            body.isKinematic = false;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            body.linearVelocity = velocity;
            // The spin is a fixed local vector rotated into world space, so every throw tumbles
            // the same way relative to the hand.
            body.angularVelocity = rotation * new Vector3(2.3f, 1.1f, .7f);
            body.WakeUp();
            // Keeps the item from striking its thrower as it leaves. The item's own collider is
            // skipped.
            if (collision && ownerColliders != null) {
                ignoredOwners = ownerColliders;
                foreach (var owner in ignoredOwners)
                    if (owner && owner != collision) Physics.IgnoreCollision(collision, owner, true);
                restoreCollisionAt = Time.time + .25f;
            }
        }

        void RestoreOwnerCollisions() {
            if (collision && ignoredOwners != null) {
                foreach (var owner in ignoredOwners)
                    if (owner && owner != collision) Physics.IgnoreCollision(collision, owner, false);
            }
            ignoredOwners = null;
        }

        void OnDisable() => RestoreOwnerCollisions();

        void OnCollisionEnter(Collision hit) {
            // Throttled to one sound per 0.4 s, and hits slower than 0.35 are ignored. The last
            // argument is speed / 3 clamped to 0.25..1, so a hit at 1.5 gives 0.5.
            if (Stored || Time.time < nextImpactSound || hit.relativeVelocity.magnitude < .35f) return;
            nextImpactSound = Time.time + .4f;
            GameAudio.Play(AudioCue.Drop, transform.position, Mathf.Clamp(hit.relativeVelocity.magnitude / 3f, .25f, 1f));
        }

        /// <summary>
        /// The charge is stored even when no swap happens. A swap destroys any earlier clone,
        /// copies the base model's local transform onto the new one, hides the base model and
        /// points model at the clone. Example: an item starting empty spawns a filled clone on
        /// SetCharge(0.5), and SetCharge(0.8) then returns early.
        /// </summary>
        public void SetCharge(float value) {
            charge = Mathf.Clamp01(value);
            var visual = charge > .001f ? filledVisual : emptyVisual;
            if (!visual || !baseModel || visual == chargeSource) return;
            chargeSource = visual;
            if (chargeVisual) Destroy(chargeVisual);
            chargeVisual = Instantiate(visual, baseModel.transform.parent);
            chargeVisual.transform.localPosition = baseModel.transform.localPosition;
            chargeVisual.transform.localRotation = baseModel.transform.localRotation;
            chargeVisual.transform.localScale = baseModel.transform.localScale;
            chargeVisual.SetActive(true);
            baseModel.SetActive(false);
            model = chargeVisual;
        }

        /// <summary>
        /// Unlike Drop, this leaves the item kinematic at its spawn pose, with the base model and
        /// initial charge restored.
        /// </summary>
        public void ResetItem() {
            if (chargeVisual) Destroy(chargeVisual);
            chargeVisual = null;
            model = baseModel;
            if (model) model.SetActive(true);
            charge = initialCharge;
            chargeSource = charge > .001f ? filledVisual : emptyVisual;
            RestoreOwnerCollisions();
            Stored = false;
            transform.SetParent(worldParent, true);
            transform.SetPositionAndRotation(originalPosition, originalRotation);
            gameObject.SetActive(true);
            if (collision) collision.enabled = true;
            if (body) {
                if (!body.isKinematic) {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
                body.collisionDetectionMode = CollisionDetectionMode.Discrete;
                body.isKinematic = true;
            }
        }

        /// <summary>
        /// Owner collisions return once the throw's 0.25 s window passes. The Moon's 1.62 m/s² pull
        /// is added only to dynamic, awake bodies, so resting items aren't woken by the force.
        /// </summary>
        void FixedUpdate() {
            if (ignoredOwners != null && Time.time >= restoreCollisionAt) RestoreOwnerCollisions();
            if (body && !body.isKinematic && !body.IsSleeping())
                body.AddForce(Vector3.down * 1.62f, ForceMode.Acceleration);
        }
    }
}
