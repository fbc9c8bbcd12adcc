/*
 * Swaps an intact rover for loose physics fragments and can swap it back. Awake records which
 * child renderers, colliders and lights are enabled. Explode builds one rigidbody fragment per
 * usable piece under a separate scene root, flings it away from a point just above the rover, and
 * then disables the intact components. FixedUpdate applies each fragment's own gravity and caps
 * its speed. Update shrinks fragments near the end of their lifetime, removes expired ones and
 * deletes the root once none remain; ResetExplosion clears everything and restores the recorded
 * enabled states.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MissionMoon
{
    public sealed class RoverBreakup : MonoBehaviour
    {
        [System.Serializable]
        public sealed class Piece
        {
            public Transform anchor; public Mesh mesh; public Material[] materials;
            /// <summary>
            /// Point in the anchor's local space where the fragment is placed, converted with
            /// TransformPoint when the rover explodes.
            /// </summary>
            public Vector3 localCenter;
        }

        public Piece[] pieces = System.Array.Empty<Piece>();
        public bool Exploded { get; private set; }
        /// <summary>
        /// Counts fragments still tracked; it falls as Update removes expired or destroyed ones.
        /// </summary>
        public int ActivePieces => flying.Count;
        private Renderer[] intactRenderers; private Collider[] intactColliders; private Light[] intactLights;
        /// <summary>
        /// Each array is parallel by index to the matching intact component array.
        /// </summary>
        private bool[] rendererStates, colliderStates, lightStates;
        private readonly List<FlyingPiece> flying = new List<FlyingPiece>(); private GameObject debrisRoot;
        /// <summary>
        /// scale is the spawn scale that the fade shrinks from, born is Time.time at spawn, and
        /// gravity is the downward acceleration FixedUpdate applies in place of Rigidbody gravity.
        /// </summary>
        private sealed class FlyingPiece { public Rigidbody body; public Collider collider; public Vector3 scale; public float born, lifetime, gravity; }

        private void Awake() { CaptureIntact(); }

        private void CaptureIntact()
        {
            // Explode also calls this, so the guard keeps the capture to a single run; it must run
            // while the rover is intact, because ResetExplosion restores exactly these values.
            if (intactRenderers != null) return;
            intactRenderers = GetComponentsInChildren<Renderer>(true); intactColliders = GetComponentsInChildren<Collider>(true);
            intactLights = GetComponentsInChildren<Light>(true); rendererStates = new bool[intactRenderers.Length];
            colliderStates = new bool[intactColliders.Length]; lightStates = new bool[intactLights.Length];
            for (int i = 0; i < rendererStates.Length; i++) rendererStates[i] = intactRenderers[i].enabled;
            for (int i = 0; i < colliderStates.Length; i++) colliderStates[i] = intactColliders[i].enabled;
            for (int i = 0; i < lightStates.Length; i++) lightStates[i] = intactLights[i].enabled;
        }

        public void Explode(CharacterController player, Vector3 inheritedVelocity)
        {
            // Repeat calls do nothing until ResetExplosion clears the flag.
            if (Exploded) return;
            // The root has no parent, so fragments do not move with the rover after the blast.
            CaptureIntact(); Exploded = true; debrisRoot = new GameObject("Rover • flying wreckage");
            Vector3 blast = transform.position + Vector3.up * 0.65f;
            for (int i = 0; i < pieces.Length; i++)
            {
                // Skipped pieces still use up an index, which affects fragment names and the
                // every-fourth rule below.
                Piece piece = pieces[i]; if (piece.anchor == null || piece.mesh == null) continue;
                // Layer 2 is Unity's built-in Ignore Raycast layer.
                GameObject fragment = new GameObject("Rover fragment " + i); fragment.layer = 2;
                fragment.transform.SetParent(debrisRoot.transform, false);
                fragment.transform.SetPositionAndRotation(piece.anchor.TransformPoint(piece.localCenter), piece.anchor.rotation);
                // Copying the world scale keeps the fragment's size, because the debris root is
                // unscaled.
                fragment.transform.localScale = piece.anchor.lossyScale;
                fragment.AddComponent<MeshFilter>().sharedMesh = piece.mesh;
                fragment.AddComponent<MeshRenderer>().sharedMaterials = piece.materials;
                BoxCollider box = fragment.AddComponent<BoxCollider>();
                box.center = piece.mesh.bounds.center;
                Vector3 size = piece.mesh.bounds.size;
                // Each box side is at least 0.03, so flat meshes still collide; bounds of (0.5, 0,
                // 0.2) give a box of (0.5, 0.03, 0.2).
                box.size = new Vector3(Mathf.Max(0.03f, size.x), Mathf.Max(0.03f, size.y), Mathf.Max(0.03f, size.z));
                if (player != null) Physics.IgnoreCollision(box, player, true);
                Rigidbody body = fragment.AddComponent<Rigidbody>();
                // Mass is the world box diagonal times 0.08, clamped to 0.025–0.35: a 2 m diagonal
                // gives 0.16, and a 10 m diagonal hits the 0.35 cap.
                body.useGravity = false; body.mass = Mathf.Clamp(box.bounds.size.magnitude * 0.08f, 0.025f, 0.35f);
                body.maxDepenetrationVelocity = 1.5f;
                body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                body.linearDamping = 0.04f; body.angularDamping = 0.08f;
                // Every fourth piece drifts longer under weaker gravity so the blast spreads out.
                Vector3 blastDir = fragment.transform.position - blast; blastDir.y = Mathf.Max(0.15f, blastDir.y * 0.3f);
                // The vertical part of the push is scaled down to 0.3 and kept at least 0.15, so
                // fragments fly mostly sideways and never start downward; an offset of (1, -0.5,
                // 0) gets y = 0.15.
                Vector3 escape = (blastDir.normalized + Random.insideUnitSphere * 0.25f).normalized;
                // Indices 0, 4, 8 and so on are the long drifters.
                bool longDrift = i % 4 == 0;
                // Speed is 2.2–4.5 outward plus 1–2.7 upward plus 30% of the inherited velocity
                // capped at 5, so inheritance adds at most 1.5 m/s; FixedUpdate later caps the
                // total at 6.
                body.linearVelocity = escape * Random.Range(2.2f, 4.5f) + Vector3.up * Random.Range(1f, 2.7f) +
                                      Vector3.ClampMagnitude(inheritedVelocity, 5f) * 0.3f;
                body.angularVelocity = Random.insideUnitSphere * Random.Range(2.5f, 7f);
                flying.Add(new FlyingPiece { body = body, collider = box, scale = fragment.transform.localScale,
                    born = Time.time, lifetime = longDrift ? Random.Range(9f, 13f) : Random.Range(4.5f, 8f),
                    gravity = longDrift ? 0.35f : 1.62f });
            }
            // Intact parts are hidden only after the fragments exist; the truthiness checks skip
            // components that have since been destroyed.
            foreach (Renderer renderer in intactRenderers) if (renderer) renderer.enabled = false;
            foreach (Collider collider in intactColliders) if (collider) collider.enabled = false;
            foreach (Light light in intactLights) if (light) light.enabled = false;
        }

        private void FixedUpdate()
        {
            foreach (FlyingPiece piece in flying)
            {
                // Bodies that are destroyed or made kinematic get no extra gravity or speed cap.
                if (!piece.body || piece.body.isKinematic) continue;
                piece.body.AddForce(Vector3.down * piece.gravity, ForceMode.Acceleration);
                piece.body.linearVelocity = Vector3.ClampMagnitude(piece.body.linearVelocity, 6.0f);
            }
        }

        private void Update()
        {
            // Walking backwards lets Remove call RemoveAt without skipping entries.
            for (int i = flying.Count - 1; i >= 0; i--)
            {
                FlyingPiece piece = flying[i];
                float age = Time.time - piece.born;
                // During the last 1.4 s the scale falls linearly to zero; with a lifetime of 6 and
                // an age of 5.3, the scale is 0.7 / 1.4 = 0.5 of the original.
                if (!piece.body || age >= piece.lifetime) Remove(i);
                else if (age > piece.lifetime - 1.4f) piece.body.transform.localScale = piece.scale * Mathf.Clamp01((piece.lifetime - age) / 1.4f);
            }
            // Once the last fragment is gone, the now-empty root is deleted.
            if (flying.Count == 0 && debrisRoot) { Destroy(debrisRoot); debrisRoot = null; }
        }

        private void Remove(int index)
        {
            FlyingPiece piece = flying[index];
            // Deactivating hides the fragment at once, since Destroy only takes effect at the end
            // of the frame.
            if (piece.body) { piece.body.gameObject.SetActive(false); Destroy(piece.body.gameObject); }
            flying.RemoveAt(index);
        }

        // Discards flung pieces and restores the intact rover's captured enabled states.
        public void ResetExplosion()
        {
            for (int i = flying.Count - 1; i >= 0; i--) Remove(i);
            if (debrisRoot) { Destroy(debrisRoot); debrisRoot = null; }
            // States are restored only if a capture has happened.
            if (intactRenderers != null)
            {
                for (int i = 0; i < intactRenderers.Length; i++) if (intactRenderers[i]) intactRenderers[i].enabled = rendererStates[i];
                for (int i = 0; i < intactColliders.Length; i++) if (intactColliders[i]) intactColliders[i].enabled = colliderStates[i];
                for (int i = 0; i < intactLights.Length; i++) if (intactLights[i]) intactLights[i].enabled = lightStates[i];
            }
            // Clearing the flag allows Explode to run again.
            Exploded = false;
        }

        /// <summary>
        /// The debris root is not a child of the rover, so it is removed here explicitly.
        /// </summary>
        private void OnDestroy() { if (debrisRoot) Destroy(debrisRoot); }
    }
}
