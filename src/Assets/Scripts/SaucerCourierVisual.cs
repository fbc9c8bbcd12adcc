/*
 * Plays a short courier visit over a drop site, driven by an external clock. Initialize hides the
 * cargo renderers, measures the beam against the authored clip and picks warp entry and exit
 * points relative to the camera. It also builds the flash quads, streak and spotlight and hides
 * the model, so it must run before Evaluate. Each call to Evaluate then places the craft from age
 * and dropAt: it jumps in, hovers while the clip is scrubbed through its stages, stretches and
 * lights the beam, then jumps out with flashes and a streak at each jump. Evaluate returns true
 * once the whole visit and its trailing flash have finished.
 */
using UnityEngine;

namespace MissionMoon
{
    public sealed class SaucerCourierVisual : MonoBehaviour
    {
        /// <summary>
        /// Length in seconds of the arrival jump and of the departure jump.
        /// </summary>
        private const float JumpSeconds = 0.14f;
        private Transform model, beam;
        private AnimationClip effects;
        private Camera view;
        private Vector3 incoming, outgoing;
        private Renderer skyFlash, nearFlash;
        private LineRenderer streak;
        private Light cargoLight;
        /// <summary>
        /// beamLength keeps 2.5 unless a clip and beam renderers let Initialize measure it;
        /// beamDepth is the beam's z scale before any sampling.
        /// </summary>
        private float beamLength = 2.5f, hoverHeight, beamDepth;
        private Mesh flashMesh;
        private MaterialPropertyBlock properties;
        private AudioSource propulsion;

        internal void Initialize(Transform housing, AnimationClip authoredEffects,
            Material warpMaterial, Camera camera, Vector3 site, float height)
        {
            // The hover height is at least 4 m above the site.
            hoverHeight = Mathf.Max(4.0f, height);
            propulsion = GameAudio.CourierEngine(transform);
            model = housing;
            // Supply parcel and canister renderers on the housing stay hidden.
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
                if (renderer.name.StartsWith("Supply parcel", System.StringComparison.Ordinal) ||
                    renderer.name.StartsWith("Supply canister", System.StringComparison.Ordinal))
                    renderer.forceRenderingOff = true;
            effects = authoredEffects; view = camera;
            // The first transform whose name starts with CARGO_LIGHT becomes the beam; with none,
            // every beam step below is skipped.
            beam = System.Linq.Enumerable.FirstOrDefault(model.GetComponentsInChildren<Transform>(true), t => t.name.StartsWith("CARGO_LIGHT"));
            if (beam != null) beamDepth = beam.localScale.z;
            if (effects != null)
            {
                // The model is posed at clip time 2.2 s before the beam's reach is measured.
                effects.SampleAnimation(model.gameObject, 2.2f);
                if (beam != null)
                {
                    // Measure the mesh bounds rather than trusting localScale.
                    Renderer[] beamRenderers = beam.GetComponentsInChildren<Renderer>(true);
                    if (beamRenderers.Length > 0)
                    {
                        float beamTop = beam.position.y;
                        float beamBottom = System.Linq.Enumerable.Min(beamRenderers, r => r.bounds.min.y);
                        // The length is the vertical span from the beam pivot down to the lowest
                        // point of its renderers, at least 0.1.
                        beamLength = Mathf.Max(0.1f, beamTop - beamBottom);
                    }
                }
            }
            // Enter high along the player→site ray so the rare spectacle remains visible from
            // the ground before its final hover above the site.
            Vector3 direction = Vector3.ProjectOnPlane(site - camera.transform.position, Vector3.up).normalized;
            // When the camera is directly above or below the site, the projected direction has no
            // length, so forward is used instead.
            if (direction.sqrMagnitude < 0.1f) direction = Vector3.forward;
            Vector3 right = Vector3.Cross(Vector3.up, direction);
            // The craft enters 80 m beyond the hover point, 36 m to the left and 45 m up, and
            // leaves 110 m beyond, 48 m to the right and 60 m up, so it crosses the view.
            incoming = direction * 80f - right * 36f + Vector3.up * 45f;
            outgoing = direction * 110f + right * 48f + Vector3.up * 60f;
            // Without a warp material no flashes or streak exist, and Evaluate checks skyFlash
            // before using them.
            if (warpMaterial != null)
            {
                flashMesh = new Mesh { name = "Warp flash quad" };
                // This is a unit quad centred on the origin, with two triangles covering UV 0–1.
                flashMesh.vertices = new[] { new Vector3(-0.5f,-0.5f,0), new Vector3(.5f,-.5f,0), new Vector3(.5f,.5f,0), new Vector3(-.5f,.5f,0) };
                flashMesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
                flashMesh.triangles = new[] { 0,1,2,0,2,3 }; flashMesh.RecalculateBounds();
                skyFlash = MakeFlash("Warp sky blink", warpMaterial);
                nearFlash = MakeFlash("Warp arrival flash", warpMaterial);
                GameObject line = new GameObject("Warp light streak"); line.transform.SetParent(transform, false);
                streak = line.AddComponent<LineRenderer>(); streak.sharedMaterial = warpMaterial; streak.useWorldSpace = true;
                streak.positionCount = 2; streak.widthMultiplier = .24f; streak.numCapVertices = 4;
                streak.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; streak.receiveShadows = false; streak.enabled = false;
            }
            GameObject beamLight = new GameObject("Cargo beam illumination"); beamLight.transform.SetParent(transform, false);
            cargoLight = beamLight.AddComponent<Light>(); cargoLight.type = LightType.Spot;
            cargoLight.color = new Color(.35f, .8f, 1f);
            // The cone spans a 1.5 m radius on the ground.
            cargoLight.spotAngle = 2f * Mathf.Atan(1.5f / Mathf.Max(1f, hoverHeight - 1.13f)) * Mathf.Rad2Deg;
            cargoLight.range = hoverHeight + 2f; cargoLight.shadows = LightShadows.None; cargoLight.enabled = false;
            // The model stays hidden until Evaluate decides it is visible.
            model.gameObject.SetActive(false);
        }

        private Renderer MakeFlash(string name, Material material)
        {
            // Both flashes share flashMesh, so it must be built before this is called.
            GameObject flash = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            flash.transform.SetParent(transform, false);
            flash.GetComponent<MeshFilter>().sharedMesh = flashMesh;
            MeshRenderer quad = flash.GetComponent<MeshRenderer>();
            quad.sharedMaterial = material; quad.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            quad.receiveShadows = false; quad.enabled = false; return quad;
        }

        internal bool Evaluate(float age, float dropAt, Vector3 site)
        {
            float start = dropAt - 3f; float end = dropAt + 2.5f;
            Vector3 hover = site + Vector3.up * hoverHeight;
            Vector3 arrivalWarp = hover + incoming;
            Vector3 departureWarp = hover + outgoing;
            float arriving = age - start; float departing = age - end;
            // With dropAt 10, the craft is visible from age 7 until 12.64, which includes the
            // departure jump.
            bool visible = (arriving >= 0f && departing < JumpSeconds);
            model.gameObject.SetActive(visible);
            if (propulsion)
            {
                propulsion.volume = visible ? 0.24f : 0f;
                if (visible && !propulsion.isPlaying) propulsion.Play();
                else if (!visible && propulsion.isPlaying) propulsion.Stop();
            }
            if (visible)
            {
                // The arrival uses a cubic ease-out: halfway through the jump (arriving 0.07) it
                // has covered 1 − 0.5³ = 87.5% of the way.
                if (arriving < JumpSeconds)
                    transform.position = Vector3.Lerp(arrivalWarp, hover, 1f - Mathf.Pow(1f - Mathf.Clamp01(arriving / JumpSeconds), 3f));
                else if (departing >= 0f) transform.position = Vector3.Lerp(hover, departureWarp, Mathf.Pow(Mathf.Clamp01(departing / JumpSeconds), 2f));
                else transform.position = hover + Vector3.up * (Mathf.Sin(age * 2f) * .06f);
                // The craft turns 18° per second about the vertical axis.
                transform.rotation = Quaternion.Euler(0f, age * 18f, 0f);
                // Clip time goes from 0 to 2 until one second before the drop, from 2 to 3.4
                // across the drop, and from 3.4 to 5 until the end; with dropAt 10, age 10 samples
                // clip time 2.7.
                float timelineAge = age < dropAt - 1f ? Mathf.Lerp(0f, 2f, Mathf.InverseLerp(start + JumpSeconds, dropAt - 1f, age))
                    : age < dropAt + 1f ? Mathf.Lerp(2f, 3.4f, Mathf.InverseLerp(dropAt - 1f, dropAt + 1f, age))
                    : Mathf.Lerp(3.4f, 5f, Mathf.InverseLerp(dropAt + 1f, end, age));
                // Resetting z before sampling keeps the stretch below from building up over frames
                // whenever the clip does not key z itself.
                if (beam != null) beam.localScale = new Vector3(beam.localScale.x, beam.localScale.y, beamDepth);
                if (effects != null) effects.SampleAnimation(model.gameObject, timelineAge);
                if (beam != null)
                {
                    // With the beam 6 m above the site and a measured length of 2.5, z is
                    // multiplied by 2.4.
                    Vector3 localScale = beam.localScale;
                    // The clip's x scale on the beam also serves as the light's brightness,
                    // limited to 0–1.
                    float surfaceBrightness = Mathf.Clamp01(localScale.x);
                    // Stretch the beam so it reaches the ground below.
                    localScale.z *= Mathf.Max(0.1f, beam.position.y - site.y) / beamLength;
                    beam.localScale = localScale;
                    // The spotlight sits at the beam and points straight down.
                    cargoLight.transform.SetPositionAndRotation(beam.position, Quaternion.LookRotation(Vector3.down));
                    // Intensity grows with the square of the hover height.
                    cargoLight.intensity = 5f * Mathf.Pow(hoverHeight / 6f, 2f) * surfaceBrightness;
                    cargoLight.enabled = surfaceBrightness > 0.01f;
                }
            }
            else cargoLight.enabled = false;
            if (skyFlash != null)
            {
                // At arrival, the sky flash starts at the warp point when the jump begins and the
                // near flash starts at the hover point when the jump ends. At departure the order
                // is reversed. Before the visit both ages are negative, so nothing shows.
                bool departingNow = departing >= 0; Vector3 flashAt = departingNow ? departureWarp : arrivalWarp;
                ShowFlash(skyFlash, flashAt, departingNow ? departing - JumpSeconds : arriving, .5f, 9f);
                ShowFlash(nearFlash, hover, departingNow ? departing : arriving - JumpSeconds, .3f, 4f);
                // The streak lasts 0.23 s from the start of each jump, and its alpha fades from
                // 0.8 to 0.
                float streakAge = departingNow ? departing : arriving; streak.enabled = streakAge >= 0f && streakAge < .23f;
                if (streak.enabled)
                {
                    streak.SetPosition(0, departingNow ? hover : arrivalWarp);
                    streak.SetPosition(1, departingNow ? departureWarp : hover);
                    SetLight(streak, 0f, (1f - streakAge / .23f) * .8f);
                }
            }
            // The extra 0.75 s covers the departure sky flash, which runs until 0.64 s after the
            // end.
            return age >= end + .75f;
        }

        private void ShowFlash(Renderer renderer, Vector3 position, float age, float duration, float size)
        {
            // The flash is shown only while age is in [0, duration).
            renderer.enabled = age >= 0f && age < duration; if (!renderer.enabled) return;
            // Copying the camera's rotation makes the quad face the view; it grows from 0.55 to
            // 1.3 times size as its alpha falls as (1 − l)².
            float l = age / duration; renderer.transform.SetPositionAndRotation(position, view.transform.rotation);
            renderer.transform.localScale = Vector3.one * size * Mathf.Lerp(0.55f, 1.3f, l);
            SetLight(renderer, 1f, Mathf.Pow(1f - l, 2f));
        }

        private void SetLight(Renderer renderer, float flare, float alpha)
        {
            // One block is shared by all three renderers and cleared each time, so each renderer
            // gets exactly these two values.
            properties ??= new MaterialPropertyBlock(); properties.Clear();
            properties.SetFloat("_Flare", flare); properties.SetColor("_BaseColor", new Color(0.65f, 0.9f, 1.5f, alpha));
            renderer.SetPropertyBlock(properties);
        }

        /// <summary>
        /// The runtime mesh is not owned by any asset, so it is destroyed with the component.
        /// </summary>
        private void OnDestroy() { if (flashMesh != null) Destroy(flashMesh); }
    }
}
