/*
 * Models a lunar power grid with three behaviours. PowerCable draws a sagging procedural tube
 * between two PowerPorts and keeps it above the terrain. PowerDevice reports solar generation,
 * from raycast exposure of its panels, or furnace demand, and keeps stored energy between zero and
 * capacity. PowerPort finds its socket anchor, exposes a position and outward direction, and
 * drives its signal lamps. Initialize must run on a cable before Preview or Complete, because it
 * creates the mesh and plug mounts. A completed cable checks its ports every LateUpdate, rebuilds
 * when they move, and asks the network to disconnect it when a port becomes unavailable or the
 * cable grows too long.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MissionMoon
{
    public sealed class PowerCable : MonoBehaviour
    {
        private LunarPowerNetwork network; private Mesh mesh; private MeshRenderer tube;
        /// <summary>
        /// matingOffset is the mating point's position in plug A's local space; it is subtracted
        /// when fitting so the mating point, not the plug origin, lands on the port anchor.
        /// </summary>
        private Transform plugA, plugB, exitA, exitB; private Vector3 matingOffset;
        /// <summary>
        /// Endpoint positions at the last rebuild, compared each frame to detect movement.
        /// </summary>
        private MaterialPropertyBlock properties; private Vector3 lastA, lastB;
        /// <summary>
        /// Only completed cables follow their ports and can disconnect themselves; previews are
        /// driven from outside.
        /// </summary>
        private bool completed;
        private readonly List<Vector3> route = new();
        public PowerPort Output { get; private set; }
        public PowerPort Input { get; private set; }
        public float Length { get; private set; }
        public IReadOnlyList<Vector3> Route => route;

        internal void Initialize(LunarPowerNetwork owner)
        {
            network = owner;
            mesh = new Mesh { name = "Procedural power cable" }; mesh.MarkDynamic();
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            tube = gameObject.AddComponent<MeshRenderer>(); tube.sharedMaterial = owner.cableMaterial;
            plugA = new GameObject("Plug A mount").transform; plugB = new GameObject("Plug B mount").transform;
            plugA.SetParent(transform, false); plugB.SetParent(transform, false);
            Instantiate(owner.plugPrefab, plugA); Instantiate(owner.plugPrefab, plugB);
            Transform anchor = Find(plugA, "PlugMatingPoint");
            // Measured on plug A only, which works because both mounts hold the same prefab.
            // Without a mating point, it falls back to 0.107 behind the plug origin.
            matingOffset = anchor ? plugA.InverseTransformPoint(anchor.position) : Vector3.back * 0.107f;
            exitA = Find(plugA, "CableExit") ?? plugA; exitB = Find(plugB, "CableExit") ?? plugB;
        }
        /// <summary>
        /// Searches inactive children too and returns the first name match, or null.
        /// </summary>
        private static Transform Find(Transform root, string name) => root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
        private void Fit(Transform plug, Vector3 anchor, Vector3 outward)
        {
            // When outward is almost vertical (|y| >= 0.95), up is switched to forward, because
            // LookRotation is degenerate when both vectors are parallel.
            plug.rotation = Quaternion.LookRotation(outward, Mathf.Abs(outward.y) < 0.95f ? Vector3.up : Vector3.forward);
            plug.position = anchor - plug.rotation * matingOffset;
        }
        internal void Preview(PowerPort start, PowerPort target, Vector3 looseEnd)
        {
            Output = start; Input = target;
            Vector3 end = target ? target.Position : looseEnd;
            // A loose plug faces back toward the start port.
            Vector3 endOut = target ? target.Outward : (start.Position - end).normalized;
            // If the loose end sits on the start, the normalized vector is zero, so a fixed
            // direction is used instead.
            if (endOut.sqrMagnitude < .1f) endOut = Vector3.back;
            Fit(plugA, start.Position, start.Outward); Fit(plugB, end, endOut);
            Rebuild(start.Outward, endOut);
        }
        internal void Complete(PowerPort output, PowerPort input)
        {
            // Clearing the property block drops any preview tint.
            completed = true; Preview(output, input, input.Position); tube.SetPropertyBlock(null);
            lastA = output.Position; lastB = input.Position;
        }
        internal void Tint(bool valid, bool hasTarget)
        {
            properties ??= new MaterialPropertyBlock();
            // Green means a valid connection, red a target that is refused, and tan no target yet.
            Color color = valid ? new Color(.34f,.85f,.58f) : hasTarget ? new Color(.95f,.24f,.15f) : new Color(.65f,.58f,.37f);
            properties.SetColor("_BaseColor", color); tube.SetPropertyBlock(properties);
        }
        private void LateUpdate()
        {
            if (!completed) return;
            // Unity's bool check also catches destroyed ports.
            if (!Output || !Input || !Output.Available || !Input.Available) { network.Disconnect(this); return; }
            // The summed squared displacement of both ends must reach 1e-5, so about 3 mm of
            // movement at one end triggers a rebuild.
            if ((lastA - Output.Position).sqrMagnitude + (lastB - Input.Position).sqrMagnitude >= .00001f)
            {
                Preview(Output, Input, Input.Position); lastA = Output.Position; lastB = Input.Position;
                // Allows 5 cm of tolerance over the network's maximum length.
                if (Length > network.maximumCableLength + .05f) network.Disconnect(this);
            }
        }
        private void Rebuild(Vector3 outwardA, Vector3 outwardB)
        {
            // Route order: exit A, a point 8 cm out from A, sampled waypoints, a point 8 cm out
            // from B, then exit B.
            route.Clear(); Vector3 a = exitA.position, b = exitB.position; route.Add(a);
            Vector3 start = a + outwardA * .08f, end = b + outwardB * .08f; route.Add(start);
            // Without a planned route, a straight two-point path is used. Waypoint heights do not
            // matter, because each sample's y is recomputed below.
            Vector3[] waypoints = network.PlanRoute(start, end, Output, Input) ?? new[]{ new Vector3(start.x,0,start.z), new Vector3(end.x,0,end.z) };
            float horizontalLength = 0; for (int i=1;i<waypoints.Length;i++) horizontalLength += Vector2.Distance(new Vector2(waypoints[i-1].x,waypoints[i-1].z), new Vector2(waypoints[i].x,waypoints[i].z));
            // The sag grows with horizontal span. For example, 2 m gives an arc of 2*0.35+0.15 =
            // 0.85 m at mid-span.
            float arc = horizontalLength * .35f + .15f; float walked = 0;
            for (int i=1;i<waypoints.Length;i++)
            {
                // One step per 16 cm, clamped to 2..80. For example, a 1 m segment gets ceil(6.25)
                // = 7 steps.
                float measured = Vector3.Distance(waypoints[i-1], waypoints[i]); int steps = Mathf.Clamp(Mathf.CeilToInt(measured / .16f), 2, 80);
                for (int step=1; step<=steps; step++)
                {
                    // The very last sample would repeat the end point, which is added after the
                    // loop.
                    if (i==waypoints.Length-1 && step==steps) break;
                    float t = Mathf.Clamp01((walked + measured*step/steps)/Mathf.Max(.001f,horizontalLength));
                    Vector3 p = Vector3.Lerp(waypoints[i-1], waypoints[i], (float)step/steps);
                    // Height goes linearly from start to end, minus a sine sag that is zero at
                    // both ends and largest at t = 0.5.
                    p.y = Mathf.Lerp(start.y,end.y,t) - Mathf.Sin(t*Mathf.PI)*arc;
                    // Keeps the cable at least 2.4 cm above the surface.
                    p.y = Mathf.Max(p.y, network.SurfaceHeight(p, Output, Input) + .024f);
                    route.Add(p);
                }
                walked += measured;
            }
            route.Add(end); route.Add(b);
            // Length covers the whole polyline, including the plug exits.
            Length = 0; for (int i=1;i<route.Count;i++) Length += (route[i]-route[i-1]).magnitude;

            // Each route point gets a ring of sides+1 vertices; the duplicated seam vertex lets u
            // run from 0 to 1.
            const int sides = 8; Vector3[] vertices = new Vector3[route.Count*(sides+1)]; Vector2[] uvs = new Vector2[vertices.Length];
            int[] indices = new int[(route.Count-1)*sides*6]; float distance = 0;
            for (int r=0;r<route.Count;r++)
            {
                // Central difference inside the route, one-sided at the two ends.
                Vector3 tangent = (route[Mathf.Min(r+1,route.Count-1)] - route[Mathf.Max(0,r-1)]).normalized;
                // For a near-vertical tangent the cross with up vanishes, so right is used
                // instead.
                Vector3 x = Vector3.Cross(tangent, Vector3.up).normalized; if (x.sqrMagnitude<.1f) x=Vector3.Cross(tangent,Vector3.right).normalized;
                Vector3 y = Vector3.Cross(tangent,x).normalized;
                if (r>0) distance += Vector3.Distance(route[r-1],route[r]);
                for (int s=0;s<=sides;s++)
                {
                    float angle = s/(float)sides*Mathf.PI*2; int i=r*(sides+1)+s;
                    // Tube radius is 1.5 cm. Points are converted to local space because the mesh
                    // renders with this transform.
                    vertices[i] = transform.InverseTransformPoint(route[r] + (x*Mathf.Cos(angle) + y*Mathf.Sin(angle)) * .015f);
                    // v is cumulative world distance, so the texture repeats once per metre of
                    // cable.
                    uvs[i] = new Vector2(s/(float)sides, distance);
                    if (r<route.Count-1 && s!=sides)
                    {
                        // Two triangles join ring r to ring r+1 for each side.
                        int q=(r*sides+s)*6,i0=i,i1=i+1,i2=i+sides+1,i3=i2+1;
                        indices[q]=i0;indices[q+1]=i1;indices[q+2]=i2;indices[q+3]=i1;indices[q+4]=i3;indices[q+5]=i2;
                    }
                }
            }
            mesh.Clear(); mesh.vertices=vertices; mesh.uv=uvs; mesh.triangles=indices; mesh.RecalculateNormals(); mesh.RecalculateBounds();
        }
        /// <summary>
        /// Meshes created at runtime are not destroyed with the GameObject, so it is released here.
        /// </summary>
        private void OnDestroy() { if (mesh) Destroy(mesh); }
    }
    public sealed class PowerDevice : MonoBehaviour
    {
        public PowerDeviceKind kind;
        public bool switchedOn = true;
        [Min(0)] public float solarRate = 5;
        [Min(1)] public float capacity=100;
        [Min(0)] public float transferRate=5;
        [Min(0)] public float furnaceRate=3;
        [SerializeField] private float storedEnergy;
        private float sunlight = 1;
        private PlacedSupply furnace; private float nextExposureCheck;
        internal int DemandOrder; internal bool WasDemanding;
        public float Energy => storedEnergy; public bool Powered { get; internal set; }
        public float NetworkGeneration { get; internal set; }
        public float NetworkConsumption { get; internal set; }
        public LunarPowerNetwork Network { get; private set; }
        public ChargingStation Station { get; internal set; }
        public float Sunlight => sunlight;
        /// <summary>
        /// Only a switched-on, active solar device generates, scaled by the last sunlight sample.
        /// </summary>
        public float Generation => kind==PowerDeviceKind.Solar && switchedOn && isActiveAndEnabled ? solarRate * sunlight : 0;
        public float Demand => kind==PowerDeviceKind.Furnace && switchedOn && Furnace && Furnace.Processing ? furnaceRate : 0;
        /// <summary>
        /// Looks up the PlacedSupply once and caches it.
        /// </summary>
        private PlacedSupply Furnace => furnace ? furnace : furnace = GetComponent<PlacedSupply>();
        private void OnEnable() { Network = FindAnyObjectByType<LunarPowerNetwork>(); if (Network) Network.Register(this); if (kind == PowerDeviceKind.Solar) RefreshSunlight(); }
        /// <summary>
        /// Solar exposure is recomputed at most every 0.2 s.
        /// </summary>
        private void Update() { if (kind != PowerDeviceKind.Solar || Time.time < nextExposureCheck) return; nextExposureCheck = Time.time + .2f; RefreshSunlight(); }
        public void RefreshSunlight()
        {
            LunarDayNight day = LunarDayNight.Instance;
            if (!day) { sunlight = 1; return; }
            sunlight = 0;
            // No light when the sun is hidden or below the horizon.
            if (day.SunVisibility <= .001f || day.SunDirection.y <= 0) return;
            int cells = 0; float focus = 0;
            foreach (MeshFilter filter in GetComponentsInChildren<MeshFilter>())
            {
                if (!filter.name.StartsWith("Solar cell", StringComparison.Ordinal) || !filter.sharedMesh) continue;
                Bounds bounds = filter.sharedMesh.bounds;
                Vector3 size = bounds.size;
                // A cell's normal is taken as its thinnest mesh axis. For example, bounds of (1,
                // 0.02, 0.5) give up.
                Vector3 normal = size.x<size.y && size.x<size.z ? Vector3.right : size.y<size.z ? Vector3.up : Vector3.forward;
                normal = filter.transform.TransformDirection(normal).normalized;
                // Flipped to point upward, since the sun is known to be above the horizon here.
                if (normal.y < 0) normal = -normal;
                // The ray starts 4 cm off the cell so that it clears the panel surface.
                Vector3 start=filter.transform.TransformPoint(bounds.center)+normal*.04f; bool blocked = false;
                foreach (RaycastHit hit in Physics.RaycastAll(start, day.SunDirection, 2000, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                    if (!hit.transform.IsChildOf(transform)) { blocked=true; break; }
                if (!blocked) focus += Mathf.Max(0, Vector3.Dot(normal, day.SunDirection));
                cells++;
            }
            // Averaged over all cells, with shaded cells counting zero. Four cells with two lit at
            // a dot of 0.8 give 1.6/4 = 0.4 times visibility.
            sunlight = cells > 0 ? day.SunVisibility * focus / cells : 0;
        }
        private void OnDisable() { Powered = false; if (Network) Network.Unregister(this); }
        /// <summary>
        /// Stored energy stays within 0..capacity, whatever the sign of amount.
        /// </summary>
        internal void ChangeEnergy(float amount) { storedEnergy = Mathf.Clamp(storedEnergy + amount, 0, capacity); }
        internal void ResetEnergy() { storedEnergy=0; Powered=false; NetworkGeneration=NetworkConsumption=0; }
        internal void RestoreEnergy(float amount) { storedEnergy=Mathf.Clamp(amount,0,capacity); }
    }
    public sealed class PowerPort : MonoBehaviour
    {
        public PowerDevice device;
        public PowerPortDirection direction;
        public string displayName;
        public Transform anchor, outward;
        private Renderer[] lamps;
        private MaterialPropertyBlock properties;
        public PowerCable Cable { get; internal set; }
        public Vector3 Position => anchor ? anchor.position : transform.position;
        /// <summary>
        /// Direction from the anchor to the outward marker. Without both, it falls back to the
        /// port's back direction.
        /// </summary>
        public Vector3 Outward => outward && anchor ? (outward.position-anchor.position).normalized : -transform.forward;
        /// <summary>
        /// True only while the device and the port are both active and enabled.
        /// </summary>
        public bool Available => device && device.isActiveAndEnabled && isActiveAndEnabled;
        internal void Initialize(PowerDevice owner, PowerPortDirection flow, string title)
        {
            device = owner; direction = flow; displayName = title;
            Transform[] all = GetComponentsInChildren<Transform>(true);
            // Without a SocketConnect child, the port transform itself is the anchor.
            anchor = all.FirstOrDefault(t => t.name == "SocketConnect") ?? transform;
            outward = all.FirstOrDefault(t => t.name == "SocketOutward");
            // Lamps are the renderers with any material whose name contains "Signal".
            lamps = GetComponentsInChildren<Renderer>(true).Where(r => r.sharedMaterials.Any(m => m && m.name.Contains("Signal"))).ToArray();
            // A 10 cm trigger sphere 3.5 cm in front of the socket gives aim raycasts a target.
            GameObject target = new("Port aim target"); target.transform.SetParent(transform,false); target.transform.position=Position+Outward*.035f;
            SphereCollider area = target.AddComponent<SphereCollider>(); area.isTrigger=true; area.radius=.1f;
        }
        internal void SetIndicator(Color? highlight = null)
        {
            // Gathers lamps lazily in case SetIndicator runs before Initialize.
            if (lamps == null) lamps = GetComponentsInChildren<Renderer>(true).Where(r => r.sharedMaterials.Any(m => m && m.name.Contains("Signal"))).ToArray();
            // An explicit highlight wins; otherwise lamps show green when the device is powered
            // and grey when it is not.
            Color color = highlight ?? (device && device.Powered ? new Color(.35f,1,.74f) : new Color(.32f,.38f,.38f));
            properties ??= new MaterialPropertyBlock();
            // Reading each lamp's block first keeps its other property overrides.
            foreach (Renderer lamp in lamps) { lamp.GetPropertyBlock(properties); properties.SetColor("_BaseColor", color); properties.SetColor("_EmissionColor", color*1.2f); lamp.SetPropertyBlock(properties); }
        }
    }
}
