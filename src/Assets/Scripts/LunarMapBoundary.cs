/*
 * Keeps the player, or the rover they ride, inside the horizontal extent of a crater-field ground
 * collider. Start finds that collider and the director, then builds a ring of cliff copies along
 * the edges, an overlay canvas with haze, banner and blackout images, and a dust particle system.
 * Each Update measures how close the subject is to the nearest edge, records a grounded position
 * well inside as the safe point, and strengthens haze and dust as the edge nears. Inside the inner
 * zone a ten-second countdown runs; when it ends or the edge is very close, a blackout fade starts
 * and Return moves the subject back at its midpoint.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MissionMoon
{
    /// <summary>
    /// Order 500 makes this Update run after scripts with lower order values in each frame.
    /// </summary>
    [DefaultExecutionOrder(500)]
    public sealed class LunarMapBoundary : MonoBehaviour
    {
        private MoonCrashDirector director;
        private MeshCollider ground;
        private LunarCargoRover rover;
        private Bounds bounds;
        private Vector3 safePlayer, safeRover;
        private Quaternion safeRotation;
        private bool safe, safeVehicle;
        /// <summary>
        /// remaining is the countdown in seconds; transition is elapsed fade time, with -1 meaning
        /// no fade is running.
        /// </summary>
        private float remaining = 10f, nextNotice, transition = -1f;
        private CanvasGroup banner;
        private TextMeshProUGUI warning;
        private Image veil, blackout;
        private ParticleSystem dust;
        private Material dustMaterial;
        private GameObject scenery;

        private void Start()
        {
            director = GetComponent<MoonCrashDirector>();
            rover = Object.FindAnyObjectByType<LunarCargoRover>();
            // The first collider matching by object name or mesh name wins.
            foreach (MeshCollider c in Object.FindObjectsByType<MeshCollider>(FindObjectsSortMode.None))
                if (c.sharedMesh && (c.name == "Moon • crater field" || c.sharedMesh.name == "Lunar crater field")) { ground = c; break; }
            // Disabling here stops Update from running without the ground or the director.
            if (!ground || !director) { enabled = false; return; }
            bounds = ground.bounds;
            BuildRim();
            BuildUI();
            BuildDust();
        }

        /// <summary>
        /// Smallest horizontal distance to any side of the bounds, negative once outside. With x
        /// and z each spanning 0 to 1000, the point (50, y, 400) gives min(50, 950, 400, 600) = 50.
        /// </summary>
        private float Edge(Vector3 p) { return Mathf.Min(p.x - bounds.min.x, bounds.max.x - p.x, p.z - bounds.min.z, bounds.max.z - p.z); }

        private void Update()
        {
            if (!director || !ground || !banner) return;
            ShipDeparture departure = director.GetComponent<ShipDeparture>();
            // Outside normal control, overlays and dust are cleared, but the countdown and safe
            // point are left as they are.
            if (!director.InControl || director.PlayerFailed || MissionIntroSequence.Running || (departure && departure.Active))
            {
                banner.alpha = 0f; veil.color = Color.clear; blackout.color = Color.clear; SetDust(0f); return;
            }
            // While paused, the overlays keep their last state.
            if (PauseMenu.IsPaused) return;
            bool riding = rover && rover.Riding && !rover.Crashed;
            Vector3 subject = riding ? rover.transform.position : director.player.transform.position;
            float distance = Edge(subject);
            if (transition >= 0f)
            {
                transition += Time.deltaTime;
                // Alpha rises from 0 to 1 over 0.3 s, then falls back to 0 by 0.75 s.
                blackout.color = new Color(0,0,0, transition<.3f?transition/.3f:1f-(transition-.3f)/.45f);
                // Fires once, in the frame that crosses 0.3 s, while the screen is fully black.
                if (transition >= .3f && transition - Time.deltaTime < .3f) Return(riding);
                if (transition >= .75f) { transition = -1f; blackout.color = Color.clear; }
                return;
            }
            // A safe point is stored only when grounded and more than 125 units from every edge.
            // The player position is stored even while riding.
            if (distance > 125f && (riding ? rover.Grounded : director.player.isGrounded))
            {
                safePlayer = director.player.transform.position; safe = true;
                if (riding) { safeRover = rover.transform.position; safeRotation = rover.transform.rotation; safeVehicle = true; }
            }
            // Hazard is 0 at 110 units or more and 1 at 30 or less. At 70 it is (110 - 70) / 80 =
            // 0.5, which gives haze alpha 0.28 and a dust rate of 115.
            float hazard = Mathf.Clamp01((110f - distance) / 80f);
            SetDust(hazard);
            veil.color = new Color(.43f,.4f,.34f,hazard*.56f);
            banner.alpha = distance < 110f ? 1f : 0f;
            // Between 85 and 110 units only the caution text shows, and the countdown stays full.
            if (distance >= 85f) { remaining = 10f; warning.text = "ВПЕРЕДИ НЕСТАБИЛЬНЫЙ ГРУНТ\nПокиньте опасную зону"; }
            else
            {
                remaining = Mathf.Max(0f,remaining-Time.deltaTime);
                warning.text = $"ОПАСНАЯ ЗОНА · ВОЗВРАТ ЧЕРЕЗ {Mathf.CeilToInt(remaining):00}\nРазвернитесь и вернитесь на безопасный маршрут";
                // The fade starts when the countdown runs out or the subject comes within 8 units
                // of the edge.
                if (remaining <= 0f || distance < 8f) transition = 0f;
            }
            // The notification repeats at most once every 12 seconds.
            if (distance < 110f && Time.time >= nextNotice) { director.GetComponent<LunarEconomy>()?.Notify("Впереди нестабильный грунт. Покиньте опасную зону"); nextNotice=Time.time+12f; }
        }

        private void Return(bool riding)
        {
            if (riding)
            {
                // Without a stored rover pose, the spawn point offset by 10 on x and z is used.
                Vector3 position = safeVehicle ? safeRover : director.spawn.position + new Vector3(10f,0,10f);
                position = Surface(position) + Vector3.up*.8f;
                Quaternion rotation = safeVehicle ? safeRotation : Quaternion.identity;
                // Keeps only the yaw, so the rover is placed upright.
                rotation = Quaternion.Euler(0f, rotation.eulerAngles.y, 0f);
                rover.ReturnToSafeRoute(position, rotation, director.player.transform);
            }
            else director.player.GetComponent<FirstPersonPlayer>().Teleport(safe ? safePlayer + Vector3.up*.1f : director.spawn.position+Vector3.up*.1f);
            // Resetting here keeps the countdown full for the next approach.
            remaining=10f; banner.alpha=0f; veil.color=Color.clear; SetDust(0f);
            director.GetComponent<LunarEconomy>()?.Notify("Аварийный возврат на безопасный маршрут");
        }

        private Vector3 Surface(Vector3 point)
        {
            // Casts down from 100 above the top of the bounds; on a miss, the point is returned
            // unchanged.
            if (!ground.Raycast(new Ray(new Vector3(point.x,bounds.max.y+100f,point.z),Vector3.down),out RaycastHit hit,500f)) return point;
            return hit.point;
        }

        private void BuildRim()
        {
            MeshFilter source=null;
            foreach(MeshFilter f in Object.FindObjectsByType<MeshFilter>(FindObjectsSortMode.None))
                if(f.name.Contains("Basalt")&&f.name.EndsWith("LOD1")&&f.GetComponent<MeshRenderer>()){source=f;break;}
            if(!source)return;
            scenery=new GameObject("Map perimeter • impassable cliffs");
            // A fixed seed gives the same cliff rotations and heights on every run.
            System.Random rand=new System.Random(9417);
            for(int edge=0;edge<4;edge++)
            for(float f=0f;f<=1f;f+=0.027777777f)
            {
                // Edges 0 and 1 run along x at the low and high z, and edges 2 and 3 run along z
                // at the low and high x, all inset 16 units.
                float x=Mathf.Lerp(bounds.min.x+16,bounds.max.x-16,f),z=edge<2?(edge==0?bounds.min.z+16:bounds.max.z-16):Mathf.Lerp(bounds.min.z+16,bounds.max.z-16,f);
                if(edge>=2)x=edge==2?bounds.min.x+16:bounds.max.x-16;
                GameObject c=new GameObject("Boundary cliff",typeof(MeshFilter),typeof(MeshRenderer),typeof(BoxCollider));
                c.transform.SetParent(scenery.transform,false);c.GetComponent<MeshFilter>().sharedMesh=source.sharedMesh;
                MeshRenderer r=c.GetComponent<MeshRenderer>();r.sharedMaterials=source.GetComponent<MeshRenderer>().sharedMaterials;
                c.transform.rotation=Quaternion.Euler(0f,(float)rand.NextDouble()*360f,0f)*source.transform.rotation;
                c.transform.localScale=source.transform.lossyScale;
                // Rescales by the ratio of the wanted height to the current rendered height, so
                // each cliff ends up 24 to 41 units tall.
                float wanted=24f+(float)rand.NextDouble()*17f;c.transform.localScale*=wanted/Mathf.Max(.01f,r.bounds.size.y);
                // Moves the cliff so a point 12% of its height above its base sits on the surface,
                // sinking the base into the ground.
                Vector3 tip=Surface(new Vector3(x,0,z));c.transform.position+=tip-new Vector3(r.bounds.center.x,r.bounds.min.y+wanted*.12f,r.bounds.center.z);
                // The box matches the mesh's local bounds, so it scales with the transform.
                BoxCollider col=c.GetComponent<BoxCollider>();col.center=source.sharedMesh.bounds.center;col.size=source.sharedMesh.bounds.size;c.isStatic=true;
            }
        }

        private void BuildUI()
        {
            GameObject canvas=new GameObject("Map boundary warning",typeof(Canvas),typeof(CanvasScaler));canvas.transform.SetParent(transform,false);
            canvas.GetComponent<Canvas>().renderMode=RenderMode.ScreenSpaceOverlay;canvas.GetComponent<Canvas>().sortingOrder=75;
            CanvasScaler scaler=canvas.GetComponent<CanvasScaler>();scaler.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize;scaler.referenceResolution=new Vector2(1920,1080);scaler.matchWidthOrHeight=.5f;
            // Children are created in order haze, banner, blackout, so the blackout draws over the
            // others.
            veil=Image("Boundary dust haze",canvas.transform);
            GameObject p=new GameObject("Boundary warning plate",typeof(RectTransform),typeof(CanvasGroup),typeof(HudPlateGraphic));
            RectTransform r=p.GetComponent<RectTransform>();r.SetParent(canvas.transform,false);r.anchorMin=r.anchorMax=new Vector2(.5f,1f);r.pivot=new Vector2(.5f,1f);r.anchoredPosition=new Vector2(0,-250);r.sizeDelta=new Vector2(920,112);
            p.GetComponent<HudPlateGraphic>().color=new Color(.075f,.055f,.035f,.95f);p.GetComponent<HudPlateGraphic>().raycastTarget=false;
            banner=p.GetComponent<CanvasGroup>();banner.alpha=0f;banner.blocksRaycasts=false;
            warning=new GameObject("Boundary countdown",typeof(RectTransform),typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            RectTransform t=warning.rectTransform;t.SetParent(r,false);t.anchorMin=Vector2.zero;t.anchorMax=Vector2.one;t.offsetMin=new Vector2(24,14);t.offsetMax=new Vector2(-24,-14);
            warning.font=director.status.font;warning.fontSize=25;warning.alignment=TextAlignmentOptions.Center;warning.color=new Color32(0xff,0xbf,0x69,0xff);warning.raycastTarget=false;
            blackout=Image("Emergency return fade",canvas.transform);
        }

        /// <summary>
        /// Creates a transparent, screen-filling image that ignores raycasts.
        /// </summary>
        private static Image Image(string name,Transform parent)
        {
            Image i=new GameObject(name,typeof(RectTransform),typeof(Image)).GetComponent<Image>();RectTransform r=i.rectTransform;r.SetParent(parent,false);r.anchorMin=Vector2.zero;r.anchorMax=Vector2.one;r.offsetMin=r.offsetMax=Vector2.zero;
            i.color=Color.clear;i.raycastTarget=false;return i;
        }

        private void BuildDust()
        {
            // Emission starts at zero, so no dust appears until SetDust raises the rate.
            GameObject g=new GameObject("Boundary blowing dust");g.transform.SetParent(transform,false);dust=g.AddComponent<ParticleSystem>();dust.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule m=dust.main;m.playOnAwake=false;m.simulationSpace=ParticleSystemSimulationSpace.World;m.startLifetime=2;m.startSpeed=8;m.startSize=new ParticleSystem.MinMaxCurve(.5f,2);m.startColor=new Color(.61f,.59f,.54f,.12f);m.maxParticles=600;
            ParticleSystem.ShapeModule s=dust.shape;s.shapeType=ParticleSystemShapeType.Box;s.scale=new Vector3(30,10,3);ParticleSystem.EmissionModule e=dust.emission;e.rateOverTime=0;
            // The copied material belongs to this component and is destroyed in OnDestroy.
            dustMaterial=new Material(director.dust.GetComponent<ParticleSystemRenderer>().sharedMaterial);g.GetComponent<ParticleSystemRenderer>().sharedMaterial=dustMaterial;dust.Play();
        }

        private void SetDust(float strength)
        {
            if(!dust)return;
            // The emitter sits 12 units toward -x from the view and faces +x, so dust blows across
            // the view.
            dust.transform.SetPositionAndRotation(director.view.transform.position-Vector3.right*12f,Quaternion.LookRotation(Vector3.right));
            // Emission rate is 230 times the strength; at zero, particles still in flight are
            // cleared.
            ParticleSystem.EmissionModule e=dust.emission;e.rateOverTime=strength*230f;if(strength<=0)dust.Clear();
        }

        /// <summary>
        /// Removes the cliff root and the copied dust material.
        /// </summary>
        private void OnDestroy(){if(scenery)Destroy(scenery);if(dustMaterial)Destroy(dustMaterial);}
    }
}
