/*
 * Turns drill impacts on rubble rocks into stone dust and short-lived rock chips. Awake builds one
 * world-space particle system with emission off, so dust appears only through EmitCut's explicit
 * Emit calls. Each chip is a small dynamic copy of the struck rock's mesh, kept in a list capped
 * at 72. FixedUpdate applies lunar gravity and a speed limit, and Update ages chips out over six
 * seconds. ResetState and OnDisable destroy every chip, and ResetState also resets the rocks and
 * restarts the dust.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MissionMoon
{
    /// <summary>Soft stone drill blocks. Each impact emits stone dust and spawns small rock chips
    /// with their own colliders.</summary>
    public sealed class CaveRubbleBarrier : MonoBehaviour
    {
        public Material dustMaterial;
        public MoonCrashDirector director;

        ParticleSystem dust;
        /// <summary>
        /// Chips are appended, so the list runs oldest first and index 0 is the oldest.
        /// </summary>
        readonly List<Chip> debris = new();

        sealed class Chip
        {
            public Rigidbody body;
            public Vector3 scale;
            public float born;
        }

        void Awake()
        {
            var particleObject = new GameObject("Drill • stone dust");
            particleObject.transform.SetParent(transform, false);
            dust = particleObject.AddComponent<ParticleSystem>();
            dust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = dust.main;
            main.loop = true;
            main.playOnAwake = false;
            // World simulation leaves emitted dust where it spawned if the barrier moves. Alpha
            // fades from 0.6 to 0 over each particle's 0.25–0.75 s life.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(.25f, .75f);
            main.startSize = new ParticleSystem.MinMaxCurve(.035f, .12f);
            main.maxParticles = 240;
            main.gravityModifier = .025f;
            var emission = dust.emission;
            // With emission and shape off, Emit calls alone place particles. Play is still needed
            // so those particles simulate.
            emission.enabled = false;
            var shape = dust.shape;
            shape.enabled = false;
            var fade = dust.colorOverLifetime;
            fade.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(.6f, 0), new GradientAlphaKey(0, 1) });
            fade.color = gradient;
            var dustRenderer = particleObject.GetComponent<ParticleSystemRenderer>();
            dustRenderer.sharedMaterial = dustMaterial;
            dustRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            dust.Play();
        }

        internal void EmitCut(CaveRubbleRock rock, Vector3 point, Vector3 normal, bool broken)
        {
            // Each dust particle is the rock's _BaseColor blended 40% toward a fixed grey-brown. A
            // breaking hit gives 36 particles and 7 chips, and any other hit gives 12 and 2.
            var color = rock.GetComponent<MeshRenderer>().sharedMaterial.GetColor("_BaseColor");
            if (dust)
            {
                for (int i = 0; i < (broken ? 36 : 12); i++)
                {
                    var p = new ParticleSystem.EmitParams
                    {
                        position = point + normal * .06f + Random.insideUnitSphere * .045f,
                        velocity = normal * Random.Range(.25f, .8f) + Random.insideUnitSphere * .45f + Vector3.up * .15f,
                        startColor = Color.Lerp(color, new Color(.65f, .59f, .55f), .4f)
                    };
                    dust.Emit(p, 1);
                }
            }

            int chips = broken ? 7 : 2;
            for (int i = 0; i < chips; i++)
            {
                // Destroys the oldest chip before adding a new one once 72 exist.
                if (debris.Count >= 72) RemoveChip(0);
                var chip = new GameObject("Drill • loose rock chip");
                // Layer 2 is Unity's built-in Ignore Raycast layer.
                chip.layer = 2;
                chip.transform.SetParent(transform, true);
                chip.transform.position = point + normal * .14f + Random.insideUnitSphere * .16f;
                chip.transform.rotation = Random.rotation;
                float s = broken ? Random.Range(.11f, .22f) : Random.Range(.045f, .09f);
                chip.transform.localScale = Vector3.one * s;
                chip.AddComponent<MeshFilter>().sharedMesh = rock.GetComponent<MeshFilter>().sharedMesh;
                chip.AddComponent<MeshRenderer>().sharedMaterial = rock.GetComponent<MeshRenderer>().sharedMaterial;
                var sphere = chip.AddComponent<SphereCollider>();
                // The radius is in local units, so under an unscaled parent a chip scaled 0.1
                // collides as a sphere of about 0.085.
                sphere.radius = .85f;
                if (director) Physics.IgnoreCollision(sphere, director.player, true);
                var body = chip.AddComponent<Rigidbody>();
                body.useGravity = false;
                body.mass = .08f;
                // The capped depenetration keeps chips spawned inside the rock from being pushed
                // out violently.
                body.maxDepenetrationVelocity = 1f;
                body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                body.linearVelocity = normal * Random.Range(.5f, 1.1f) + Random.insideUnitSphere * .55f + Vector3.up * .25f;
                body.angularVelocity = Random.insideUnitSphere * 4f;
                debris.Add(new Chip { body = body, scale = chip.transform.localScale, born = Time.time });
            }
        }

        void FixedUpdate()
        {
            foreach (var item in debris)
            {
                if (!item.body || item.body.isKinematic) continue;
                item.body.AddForce(Vector3.down * 1.62f, ForceMode.Acceleration);
                // Applies lunar gravity and caps the speed at 2.4 so chips drift rather than fly.
                item.body.linearVelocity = Vector3.ClampMagnitude(item.body.linearVelocity, 2.4f);
            }
        }

        void Update()
        {
            // Walks backwards because RemoveChip shifts later entries. The collider turns off
            // after 2 s, the chip shrinks linearly from 4.5 s and is removed after 6 s. At age
            // 5.25 the scale is half.
            for (int i = debris.Count - 1; i >= 0; i--)
            {
                var item = debris[i];
                float age = Time.time - item.born;
                if (!item.body || age > 6f) { RemoveChip(i); continue; }
                if (age > 4.5f)
                    item.body.transform.localScale = item.scale * Mathf.Clamp01((6f - age) / 1.5f);
                if (age > 2f && item.body.GetComponent<Collider>() is Collider c && c) c.enabled = false;
            }
        }

        void RemoveChip(int index)
        {
            var item = debris[index];
            // Deactivating first hides the chip and pulls it out of physics at once, since Destroy
            // only takes effect at the end of the frame.
            if (item.body) { item.body.gameObject.SetActive(false); Destroy(item.body.gameObject); }
            debris.RemoveAt(index);
        }

        public void ResetState()
        {
            for (int i = debris.Count - 1; i >= 0; i--) RemoveChip(i);
            foreach (var rock in rocks) if (rock) rock.ResetRock();
            // Clearing drops the existing dust, and Play resumes the system so later Emit calls
            // still show.
            if (dust) { dust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); dust.Play(); }
        }

        void OnDisable()
        {
            for (int i = debris.Count - 1; i >= 0; i--) RemoveChip(i);
            if (dust) dust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        public CaveRubbleRock[] rocks = System.Array.Empty<CaveRubbleRock>();
        public int DebrisCount => debris.Count;
        public int BrokenCount
        {
            // Counts only rocks that still exist and report Broken.
            get { int n = 0; foreach (var rock in rocks) if (rock && rock.Broken) n++; return n; }
        }
    }
}
