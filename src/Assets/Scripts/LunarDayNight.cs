/*
 * Moves a directional light and an unlit sun disk along a path around the direction from the
 * observer camera to Earth, driven by a 0–1 phase. The phase advances only while the
 * MoonCrashDirector reports InControl. Each Evaluate finds how much of the sun's angular disk
 * Earth covers. It scales the light intensity and blends the ambient colours by that visibility.
 * Awake records the starting light intensity and ambient colour as the full-daylight values,
 * builds the disk and hands this component to a LunarDustStorm.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace MissionMoon
{
    // Sunlight and the Sun's disk follow the same sun direction, which circles around the direction to Earth.
    // Sunlight fades while Earth's visible disk covers the Sun.
    [DefaultExecutionOrder(-100)]
    public sealed class LunarDayNight : MonoBehaviour
    {
        private MoonCrashDirector director;
        public Light sun;
        public Transform earth;
        public Camera observer;
        [Min(30f)] public float cycleSeconds = 720f;
        [Header("Surface lighting")]
        public bool useArtDirectedAmbient;
        public Color daySky = new Color(0.25f, 0.30f, 0.39f);
        public Color dayEquator = new Color(0.13f, 0.17f, 0.24f);
        public Color dayGround = new Color(0.055f, 0.065f, 0.085f);
        public Color eclipseSky = new Color(0.14f, 0.17f, 0.23f);
        public Color eclipseEquator = new Color(0.08f, 0.095f, 0.13f);
        public Color eclipseGround = new Color(0.04f, 0.047f, 0.06f);
        [Range(0f,1f)] public float phase = 0.15f;

        /// <summary>
        /// The most recently awakened instance; it is cleared in OnDestroy if it is still this one.
        /// </summary>
        public static LunarDayNight Instance { get; private set; }
        public float SunVisibility { get; private set; } = 1f;
        /// <summary>
        /// The light shines along its forward axis, so the negated forward points toward the sun.
        /// </summary>
        public Vector3 SunDirection => sun ? -sun.transform.forward : Vector3.up;
        private Mesh diskMesh; private Material diskMaterial; private Transform disk;
        private float daylightIntensity; private Color ambientDay;

        private void Awake()
        {
            Instance = this; director = FindAnyObjectByType<MoonCrashDirector>();
            // Intensity and ambient colour are read before Evaluate changes them, so they stay the
            // full-sun reference values.
            daylightIntensity = sun.intensity; ambientDay = RenderSettings.ambientLight;
            CreateDisk(); Evaluate();
            var storm = GetComponent<LunarDustStorm>(); if (!storm) storm = gameObject.AddComponent<LunarDustStorm>();
            storm.Initialize(this, director);
        }

        private void Update()
        {
            // With the default 720 s cycle, phase advances by 1/720 per second. Any cycle shorter
            // than 30 s is treated as 30 s here too.
            if (director && director.InControl) phase = Mathf.Repeat(phase + Time.deltaTime / Mathf.Max(30f, cycleSeconds), 1f);
            Evaluate();
        }

        public void Evaluate()
        {
            if (!sun || !earth || !observer) return;
            var toEarth = earth.position - observer.transform.position; float distanceMetres = Mathf.Max(1f, toEarth.magnitude);
            var axis = toEarth / distanceMetres;
            // East and north form a basis perpendicular to the Earth direction, in which the sun's
            // offset is built.
            var orbitalEast = Vector3.Cross(Vector3.up, axis).normalized; var orbitalNorth = Vector3.Cross(axis, orbitalEast).normalized;
            // Most of the cycle sweeps one full turn; the rest passes slowly around the direction to Earth.
            float angle = phase < 0.6f
                ? Mathf.Lerp(0.1f, 6.1831856f, phase / 0.6f) : Mathf.Lerp(6.1831856f, 6.3831854f, (phase - 0.6f) / 0.4f);
            // At angle 0 the sun lies exactly behind Earth. At π/2 it is offset 0.8 east and 0.2
            // north of Earth, about 40° away. The sun always stays on Earth's side of the sky.
            var sunDirection = (axis + orbitalEast * (Mathf.Sin(angle) * 0.8f) + orbitalNorth * ((1f - Mathf.Cos(angle)) * 0.2f)).normalized;
            sun.transform.rotation = Quaternion.LookRotation(-sunDirection, orbitalNorth);
            // Earth's renderer bounds give the radius of the occluding disk.
            float earthRadius = earth.GetComponent<Renderer>().bounds.extents.magnitude / Mathf.Sqrt(3f);
            float earthAngularRadius = Mathf.Asin(Mathf.Clamp01(earthRadius / distanceMetres));
            float incidenceRadians = Vector3.Angle(sunDirection, axis) * Mathf.Deg2Rad;
            float rimSoftening = 0.009f;
            // Visibility eases from 0 to 1 as the sun's angle from Earth's centre crosses Earth's
            // angular radius ± 0.009 rad. With a radius of 0.05 rad and the sun at 0.05 rad,
            // InverseLerp gives 0.5 and SmoothStep gives 0.5.
            SunVisibility = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(
                Mathf.Max(0f, earthAngularRadius - rimSoftening), earthAngularRadius + rimSoftening, incidenceRadians));
            sun.intensity = daylightIntensity * SunVisibility;
            if (useArtDirectedAmbient)
            {
                // Art-directed mode switches to trilight ambient and blends each band between its
                // eclipse and day colour. Otherwise the flat ambient colour fades toward a fixed
                // dark blue.
                RenderSettings.ambientMode = AmbientMode.Trilight;                RenderSettings.ambientSkyColor = Color.Lerp(eclipseSky, daySky, SunVisibility);
                RenderSettings.ambientEquatorColor = Color.Lerp(eclipseEquator, dayEquator, SunVisibility);
                RenderSettings.ambientGroundColor = Color.Lerp(eclipseGround, dayGround, SunVisibility);
            }
            else RenderSettings.ambientLight = Color.Lerp(new Color(.025f,.035f,.065f), ambientDay, SunVisibility);
            if (disk)
            {
                // Place the disk 100 metres beyond Earth and scale it to keep a fixed angular size.
                float visualDistance = distanceMetres + earthRadius + 100f;
                disk.position = observer.transform.position + sunDirection * visualDistance;
                disk.rotation = Quaternion.LookRotation(-sunDirection, orbitalNorth);
                // The disk mesh has unit radius. Scaling it by tan(0.009) × distance keeps a 0.009
                // rad angular radius, the same as the rim-softening band.
                disk.localScale = Vector3.one * (Mathf.Tan(0.009f) * visualDistance);
            }
        }

        private void CreateDisk()
        {
            var part = new GameObject("Sun • visible disk"); part.transform.SetParent(transform, false); disk = part.transform;
            // Vertex 0 stays at the origin as the fan centre, and 64 rim vertices follow. The 192
            // indices make 64 triangles.
            var vertices = new Vector3[65]; var triangles = new int[192];
            for (int i = 0; i < 64; i++)
            {
                float a = i * Mathf.PI * 2f / 64f; vertices[i + 1] = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0);
                // (i + 1) % 64 + 1 wraps the last triangle back to rim vertex 1, closing the fan.
                triangles[i * 3] = 0; triangles[i * 3 + 1] = i + 1; triangles[i * 3 + 2] = (i + 1) % 64 + 1;
            }
            diskMesh = new Mesh { name = "Solar disk" }; diskMesh.vertices = vertices; diskMesh.triangles = triangles; diskMesh.RecalculateBounds();
            part.AddComponent<MeshFilter>().sharedMesh = diskMesh;
            diskMaterial = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            // An intentionally over-bright HDR colour survives camera tone mapping as a white disk.
            diskMaterial.SetColor("_BaseColor", new Color(8f, 6f, 3f));
            // Culling off, so the disk shows from either side.
            diskMaterial.SetFloat("_Cull", 0f);
            var renderer = part.AddComponent<MeshRenderer>(); renderer.sharedMaterial = diskMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
        }
        private void OnDestroy()
        {
            // The runtime mesh and material are destroyed explicitly.
            if (Instance == this) Instance = null; if (diskMesh) Destroy(diskMesh); if (diskMaterial) Destroy(diskMaterial);
        }
    }
}
