// The MoonCrash_Intro scene, built in code as loading the saved Unity scene would: every object, component,
// serialized field and child name the game's scripts expect. Blank placeholder art (boxes, plain materials).
// Layout (world, metres; x = east, z = north): the lander at the origin facing south, hatch on its north side.
using System;
using System.Collections.Generic;
using MissionMoon;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace MissionMoon.Player
{
    /// <summary>
    /// Builds the whole mission scene from code in a fixed order: assets, ground and scenery, the
    /// lander, the camera and player, then the mission objects, and last the director components,
    /// which get references to all of them. Lander, CinematicUi and SolarParts only carry objects
    /// from one build step to the next.
    /// </summary>
    internal static class MoonCrashScene
    {
        // Where the mission objects lie (world). The README gives the same table.
        internal const float GroundHalfSize = 300f;
        /// <summary>
        /// The spare air filter lies about 35 m north-west of the lander.
        /// </summary>
        internal static readonly Vector3 FilterSite = new Vector3(-25f, 0f, 25f);
        /// <summary>
        /// All sites are world points on the y = 0 plane; the rover stands about 50 m north-east.
        /// </summary>
        internal static readonly Vector3 RoverSite = new Vector3(40f, 0f, 30f);
        /// <summary>
        /// The crater of the torn-off panel, about 92 m south-west, is the farthest site.
        /// </summary>
        internal static readonly Vector3 LoosePanelSite = new Vector3(-60f, 0f, -70f);
        /// <summary>
        /// The panel socket lies close beside the lander, about 9 m away.
        /// </summary>
        internal static readonly Vector3 PanelSocketSite = new Vector3(7f, 0f, 6f);
        /// <summary>
        /// BuildOreField spreads its rocks around this point, about 20 m south-east.
        /// </summary>
        internal static readonly Vector3 OreFieldSite = new Vector3(17f, 0f, -10f);
        internal static readonly Vector3 CaveSite = new Vector3(70f, 0f, -40f);       // the methane lake lies 32 m below
        /// <summary>
        /// Added to CaveSite, this puts the trench start at (25, 0, -40); BuildGround cuts its hole
        /// from there, and BuildCave starts its first ramp at the same cave-space point (-45, 0,
        /// 0).
        /// </summary>
        internal static readonly Vector3 CaveEntranceOffset = new Vector3(-45f, 0f, 0f); // trench start, from CaveSite
        /// <summary>
        /// Both the hatch clip's length and its sampler's time scale use this value, so the door
        /// reaches its closed spot exactly at the clip's end.
        /// </summary>
        const float HatchClosedTime = 4.16f;

        /// <summary>
        /// WorldText and Label take no font argument and use this instead; Build sets it before any
        /// helper that makes text runs.
        /// </summary>
        static TMP_FontAsset font;

        internal static void Build()
        {
            // Calling Register here makes the assets available even when this scene is built
            // without Game.Start; the built flag keeps it from building them twice.
            GameAssets.Register();
            font = GameAssets.Font;
            RenderSettings.ambientLight = new Color(.22f, .24f, .28f, 1f);
            RenderSettings.fog = false;

            // The one ground collider goes to the economy, the rover and the cave, and BuildCave
            // reads its mesh.
            MeshCollider ground = BuildGround();
            BuildScenery();

            // The lander, its cabin and crash states.
            var ship = new GameObject("Lander MM-01").transform;
            // A 180° turn about y points the lander's local +z, the cockpit, to world -z (south),
            // and the hatch at local -z to the north.
            ship.SetPositionAndRotation(Vector3.zero, Quaternion.Euler(0f, 180f, 0f));
            // Every lander part hangs under this node rather than the ship root; the air filter
            // socket is later found under it by name.
            var visual = Art.Node("Lander body", ship, Vector3.zero).transform;
            // Has to run before the player, the filter and the crash states, which use its spawn
            // point, its socket node and its collected parts.
            var lander = BuildLander(ship, visual);

            // Camera, player and the director's interface.
            Camera view = BuildCamera();
            // The spawn node lies at local (0, 0.3, -1) under the turned ship, which is world (0,
            // 0.3, 1): on top of the cabin floor, just behind its centre.
            var player = BuildPlayer(lander.spawn.position, view);
            var ui = BuildCinematicCanvas();

            // Mission objects.
            AirFilterMission filter = BuildAirFilter(visual);
            // The director object starts empty; its components are added only after the crash
            // states, filter and panel exist, so their fields can be filled in one pass.
            var director = new GameObject("Mission director");
            var crash = BuildCrashStates(ship, lander);
            var power = BuildSolarPanel();
            BuildRover(ground);
            BuildOreField();

            var d = director.AddComponent<MoonCrashDirector>();
            d.ship = ship; d.visual = visual; d.cockpit = lander.cockpit; d.cockpitLook = lander.cockpitLook;
            d.spawn = lander.spawn; d.exitPoint = lander.exitPoint; d.view = view;
            d.player = player.GetComponent<CharacterController>();
            // A fresh hatch clip is made on each Build.
            d.hatchClip = HatchClip();
            // hatchPurge is assigned through Art.Set by field name, unlike the public fields
            // around it.
            d.dust = lander.dust; d.thruster = lander.thruster; Art.Set(d, "hatchPurge", lander.hatchPurge);
            d.warningLight = lander.warningLight; d.engineLight = lander.engineLight;
            d.engineAudio = lander.engineAudio; d.alarmAudio = lander.alarmAudio; d.impactAudio = lander.impactAudio;
            d.fade = ui.fade; d.subtitle = ui.subtitle; d.status = ui.status; d.hint = ui.hint; d.chapter = ui.chapter; d.bars = ui.bars;
            d.crashStates = crash; d.airFilterMission = filter;
            // The box spans x -1.8..1.8, y 0.3..3.3 and z -3.4..3.4, the cabin interior in lander
            // space; being symmetric in x and z, it stays the same under the ship's 180° turn
            // about y.
            Art.Set(d, "oxygenCabin", new Bounds(new Vector3(0f, 1.8f, 0f), new Vector3(3.6f, 3f, 6.8f)));

            // The economy, ship power mission and power network all live on the director object
            // beside MoonCrashDirector.
            var economy = director.AddComponent<LunarEconomy>();
            Art.Set(economy, "catalog", GameAssets.Catalog);
            Art.Set(economy, "ground", ground);

            var shipPower = director.AddComponent<ShipPowerMission>();
            // The mission gets the loose, ghost and installed panel objects plus the cockpit seat,
            // the three displays and the lamp, all made by earlier steps.
            shipPower.loosePanel = power.loose; shipPower.installedPanel = power.installed; shipPower.panelGhost = power.ghost;
            shipPower.cable = power.cable; shipPower.panelSocket = power.socket; shipPower.pilotSeat = lander.pilotSeat;
            shipPower.powerDisplay = lander.powerDisplay; shipPower.oxygenDisplay = lander.oxygenDisplay;
            shipPower.engineDisplay = lander.engineDisplay; shipPower.powerLamp = lander.powerLamp;

            var network = director.AddComponent<LunarPowerNetwork>();
            // The network uses the same socket and plug prefabs and cable material that GameAssets
            // built.
            network.socketPrefab = GameAssets.SocketPrefab;
            network.plugPrefab = GameAssets.PlugPrefab;
            network.cableMaterial = GameAssets.CableMaterial;

            // The cave needs the director component, so it can only be built after that component
            // is added above.
            BuildCave(d, ground);
            BuildDayNight();
            BuildLandingSoil(d, visual);
            // The pause menu takes the player's FirstPersonPlayer from the object BuildPlayer
            // returned.
            BuildPauseMenu(player.GetComponent<FirstPersonPlayer>());
            // One event system serves the pause menu's buttons and slider.
            new GameObject("EventSystem", typeof(EventSystem));
        }

        static MeshCollider BuildGround()
        {
            // A flat grid with one hole: the trench that leads down into the methane cave.
            Vector3 hole0 = CaveSite + CaveEntranceOffset + new Vector3(0f, 0f, -2f);
            // hole0 is (25, 0, -42) and hole1 is (42, 0, -38), leaving an open rectangle 17 m long
            // and 4 m wide: the footprint of the first cave ramp, which runs from cave x -45 to
            // -28 and is 4 m wide.
            Vector3 hole1 = CaveSite + new Vector3(-28f, 0f, 2f);
            float h = GroundHalfSize;
            var vertices = new List<Vector3>(); var triangles = new List<int>();
            // Four grids tile everything around the hole: a full-width strip south of z = -42,
            // another north of z = -38, and between them a west piece up to x = 25 and an east
            // piece from x = 42.
            Grid(vertices, triangles, -h, h, -h, hole0.z);
            Grid(vertices, triangles, -h, h, hole1.z, h);
            Grid(vertices, triangles, -h, hole0.x, hole0.z, hole1.z);
            Grid(vertices, triangles, hole1.x, h, hole0.z, hole1.z);
            var mesh = new Mesh { name = "Lunar crater field" };
            // All four grids go into one mesh; the pieces meet along their edges but share no
            // vertices.
            mesh.vertices = vertices.ToArray(); mesh.triangles = triangles.ToArray();
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            var go = new GameObject("Moon • crater field", typeof(MeshFilter), typeof(MeshRenderer), typeof(MeshCollider));
            // The ground is marked static and is not moved after this.
            go.isStatic = true;
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            go.GetComponent<MeshRenderer>().sharedMaterial = Art.Material("MM_Regolith");
            var collider = go.GetComponent<MeshCollider>();
            // The renderer and the collider share the same mesh object.
            collider.sharedMesh = mesh;
            return collider;
        }

        /// <summary>
        /// Appends one flat grid at y = 0 covering x0..x1 by z0..z1, cut into cells no wider than
        /// 50 m.
        /// </summary>
        static void Grid(List<Vector3> vertices, List<int> triangles, float x0, float x1, float z0, float z1)
        {
            // At least one cell each way: the 600 m wide strips get ceil(600 / 50) = 12 columns,
            // and the 4 m deep pieces beside the hole get a single row.
            int nx = Mathf.Max(1, Mathf.CeilToInt((x1 - x0) / 50f)), nz = Mathf.Max(1, Mathf.CeilToInt((z1 - z0) / 50f));
            // Indices are offset by the vertices already in the list, so several grids can share
            // one mesh.
            int first = vertices.Count;
            // Vertices go row by row along x, nx + 1 per row, nz + 1 rows.
            for (int j = 0; j <= nz; j++)
                for (int i = 0; i <= nx; i++)
                    vertices.Add(new Vector3(Mathf.Lerp(x0, x1, i / (float)nx), 0f, Mathf.Lerp(z0, z1, j / (float)nz)));
            for (int j = 0; j < nz; j++)
                for (int i = 0; i < nx; i++)
                {
                    // a is a cell's corner at low x and z, b the next one along x, c the one a row
                    // further in z, and e the far corner.
                    int a = first + j * (nx + 1) + i, b = a + 1, c = a + nx + 1, e = c + 1;
                    // Both triangles wind so their normals point up (+y).
                    triangles.Add(a); triangles.Add(c); triangles.Add(b);
                    triangles.Add(b); triangles.Add(c); triangles.Add(e);
                }
        }

        static void BuildScenery()
        {
            var root = new GameObject("Scenery").transform;
            // Basalt boulders; LunarMapBoundary copies the first "…Basalt…LOD1" mesh into its perimeter cliffs.
            Art.Box("Basalt boulder LOD1", root, new Vector3(-9f, 0.8f, -14f), new Vector3(2.4f, 1.6f, 2.0f));
            // The basalt names carry LOD1, which LunarMapBoundary matches on; renaming them breaks
            // that lookup.
            Art.Box("Basalt boulder.001 LOD1", root, new Vector3(12f, 0.6f, 16f), new Vector3(1.8f, 1.2f, 1.6f));
            Art.Box("Basalt slab LOD1", root, new Vector3(-30f, 0.5f, -20f), new Vector3(3f, 1f, 2.2f));
            // The far crater where the solar panel came down.
            for (int i = 0; i < 6; i++)
            {
                // Six boxes 60° apart on a 7 m circle around the panel site.
                float a = i * Mathf.PI / 3f;
                // Turning each box by 90° minus its angle lays its 3 m long x axis along the
                // circle's tangent, so the boxes form a rim.
                Art.Box("Panel crater rim " + (i + 1), root, LoosePanelSite + new Vector3(Mathf.Cos(a) * 7f, 0.35f, Mathf.Sin(a) * 7f), new Vector3(3f, 0.7f, 1.2f))
                    .transform.rotation = Quaternion.Euler(0f, -a * Mathf.Rad2Deg + 90f, 0f);
            }
        }

        /// <summary>
        /// Holds what BuildLander makes, so later steps can hand it to the director, the crash
        /// states and the ship power mission.
        /// </summary>
        sealed class Lander
        {
            public Transform cockpit, cockpitLook, spawn, exitPoint, pilotSeat, socket;
            public ParticleSystem dust, thruster, hatchPurge;
            public Light warningLight, engineLight;
            public AudioSource engineAudio, alarmAudio, impactAudio;
            public TextMeshPro powerDisplay, oxygenDisplay, engineDisplay;
            public Renderer powerLamp;
            /// <summary>
            /// Filled by Part in call order; BuildCrashStates copies it into an array.
            /// </summary>
            public readonly List<ShipCrashStates.Part> parts = new List<ShipCrashStates.Part>();
            public GameObject exposed, fragments; public Transform debris;
        }

        // Lander space (local to `visual`): cabin x -1.8..1.8, y 0.3..3.3, z -3.4..3.4; the cockpit at +z (south in the
        // world), the hatch in the rear wall at -z (north) with a step down to the ground.
        static Lander BuildLander(Transform ship, Transform visual)
        {
            // Builds the cabin, cockpit, effects and crash parts under visual and returns them in
            // a Lander.
            var l = new Lander();
            Material hull = Art.Material("MM_Lander_Hull");
            // Local helper: a box under visual painted with the hull material, solid unless told
            // otherwise.
            GameObject Hull(string name, Vector3 at, Vector3 size, bool solid = true)
            {
                var go = Art.Box(name, visual, at, size, solid);
                go.GetComponent<MeshRenderer>().sharedMaterial = hull;
                return go;
            }
            // The floor's top is at 0.3 m and the roof's underside at 3.3 m; side walls at x =
            // ±1.9, 0.2 m thick, leave the inside ±1.8 m wide.
            Hull("Cabin floor", new Vector3(0f, 0.15f, 0f), new Vector3(4f, 0.3f, 7.2f));
            Hull("Cabin roof", new Vector3(0f, 3.4f, 0f), new Vector3(4f, 0.2f, 7.2f));
            Hull("Cabin wall.L", new Vector3(-1.9f, 1.8f, 0f), new Vector3(0.2f, 3.2f, 7.2f));
            Hull("Cabin wall.R", new Vector3(1.9f, 1.8f, 0f), new Vector3(0.2f, 3.2f, 7.2f));
            // The front wall only rises to 1.3 m; the windshield fills the space above it.
            Hull("Cabin wall.Front", new Vector3(0f, 0.8f, 3.5f), new Vector3(4f, 1f, 0.2f));
            Art.Box("Windshield", visual, new Vector3(0f, 2.3f, 3.5f), new Vector3(3.6f, 2f, 0.1f));
            // The two rear wall pieces reach from x = ±0.6 to ±2.0, leaving a 1.2 m doorway, as
            // wide as the hatch door; the lintel closes it above 2.5 m.
            Hull("Cabin wall.Rear.L", new Vector3(-1.3f, 1.85f, -3.5f), new Vector3(1.4f, 3.1f, 0.2f));
            Hull("Cabin wall.Rear.R", new Vector3(1.3f, 1.85f, -3.5f), new Vector3(1.4f, 3.1f, 0.2f));
            Hull("Hatch lintel", new Vector3(0f, 2.9f, -3.5f), new Vector3(1.2f, 0.8f, 0.2f));
            // HatchClip looks the door up by the name "Hatch door" and slides it from this
            // position, so the two have to stay in step.
            var door = Hull("Hatch door", new Vector3(0f, 1.4f, -3.45f), new Vector3(1.2f, 2.2f, 0.1f));
            door.GetComponent<MeshRenderer>().sharedMaterial = Art.Material("MM_Hatch");
            // The step lies 0.75 m out from the rear wall, 15 cm high.
            Hull("Hatch step", new Vector3(0f, 0.075f, -4.0f), new Vector3(1.4f, 0.15f, 0.8f));

            // Cockpit: seat, console, three displays and the power lamp.
            l.pilotSeat = Art.Node("Pilot seat", visual, new Vector3(0f, 0.62f, 2.3f)).transform;   // on the cushion, where the hips sit
            Art.Box("Pilot seat cushion", l.pilotSeat, new Vector3(0f, -0.07f, 0f), new Vector3(0.6f, 0.15f, 0.6f), false);
            Art.Box("Pilot seat back", l.pilotSeat, new Vector3(0f, 0.38f, -0.3f), new Vector3(0.6f, 0.8f, 0.1f), false);
            Hull("Cockpit console", new Vector3(0f, 0.8f, 3.1f), new Vector3(3.2f, 1f, 0.5f));
            // The display node is turned 180°, so a display at local x = 0.7 ends up at lander x =
            // -0.7 and the three displays' order is mirrored.
            var displays = Art.Node("Cockpit displays", visual, new Vector3(0f, 1.55f, 3.3f)).transform;
            displays.localRotation = Quaternion.Euler(0f, 180f, 0f);
            l.powerDisplay = WorldText("Power display", displays, new Vector3(0.7f, 0f, 0f), "НЕТ СЕТИ");
            l.oxygenDisplay = WorldText("Oxygen display", displays, new Vector3(0f, 0f, 0f), "НЕТ ФИЛЬТРА");
            l.engineDisplay = WorldText("Engine display", displays, new Vector3(-0.7f, 0f, 0f), "ОЖИДАНИЕ");
            var lamp = Art.Box("Power lamp", visual, new Vector3(1.25f, 1.4f, 3.32f), new Vector3(0.1f, 0.1f, 0.05f), false);
            lamp.GetComponent<MeshRenderer>().sharedMaterial = Art.Material("MM_Signal_Lamp");
            l.powerLamp = lamp.GetComponent<MeshRenderer>();
            // The cockpit camera point faces a target 7 m ahead, beyond the windshield at z = 3.5.
            l.cockpit = Art.Node("Cockpit camera", visual, new Vector3(0f, 1.4f, 2.1f)).transform;
            l.cockpitLook = Art.Node("Cockpit look", visual, new Vector3(0f, 1.3f, 7f)).transform;
            l.spawn = Art.Node("Astronaut spawn", visual, new Vector3(0f, 0.3f, -1.0f)).transform;
            // The exit point hangs on the ship root, not on visual; at local -5.5 it lies at world
            // (0, 0, 5.5), beyond the hatch step.
            l.exitPoint = Art.Node("Hatch exit", ship, new Vector3(0f, 0f, -5.5f)).transform;
            // The socket sits 0.1 m inside the left wall; its bay box is pushed another 5 cm
            // toward the wall.
            l.socket = Art.Node("Air filter socket", visual, new Vector3(-1.7f, 1.2f, 0.5f)).transform;
            Art.Box("Air filter bay", l.socket, new Vector3(-0.05f, 0f, 0f), new Vector3(0.1f, 0.5f, 0.6f), false);

            // Effects, lights and sounds.
            l.warningLight = Art.Node("Cabin warning light", visual, new Vector3(0f, 3.1f, 1f), typeof(Light)).GetComponent<Light>();
            // A red warning light near the roof reaching 6 m; the orange engine glow below reaches
            // 14 m.
            l.warningLight.type = LightType.Point; l.warningLight.color = new Color(1f, .12f, .05f); l.warningLight.range = 6f;
            l.engineLight = Art.Node("Engine glow", visual, new Vector3(0f, 1f, -4.6f), typeof(Light)).GetComponent<Light>();
            l.engineLight.type = LightType.Point; l.engineLight.color = new Color(1f, .55f, .2f); l.engineLight.range = 14f;
            // The dust system gets no parent, so it sits at the world origin where the lander
            // stands and does not follow the ship's transform.
            l.dust = Particles("Impact dust", null, Vector3.zero, "MM_Dust_Particle");
            l.thruster = Particles("Main thruster", visual, new Vector3(0f, 1f, -4.4f), "MM_Thruster_Particle");
            l.hatchPurge = Particles("Hatch purge", visual, new Vector3(0f, 1.2f, -3.1f), "MM_Purge_Particle");
            // Engine and alarm loop while the impact sound plays once; all three hang on the ship
            // root.
            l.engineAudio = Audio("Engine audio", ship, GameAssets.Clip("Lander engine", 4f), true);
            l.alarmAudio = Audio("Alarm audio", ship, GameAssets.Clip("Cabin alarm", 2f), true);
            l.impactAudio = Audio("Impact audio", ship, GameAssets.Clip("Crash impact", 3f), false);

            // Crash states: four landing legs (the two front ones break), engines and vent, tank, hull.
            Leg(l, visual, "Landing leg.FL", new Vector3(-2.35f, 0.6f, 2.9f), new Vector3(-2f, 1.1f, 2.9f), 15f, true);
            Leg(l, visual, "Landing leg.FR", new Vector3(2.35f, 0.6f, 2.9f), new Vector3(2f, 1.1f, 2.9f), -15f, true);
            Leg(l, visual, "Landing leg.RL", new Vector3(-2.35f, 0.6f, -2.9f), new Vector3(-2f, 1.1f, -2.9f), 15f, false);
            Leg(l, visual, "Landing leg.RR", new Vector3(2.35f, 0.6f, -2.9f), new Vector3(2f, 1.1f, -2.9f), -15f, false);
            // Each damaged part gets an offset and Euler angles for its crashed pose: the left
            // nozzle, for example, drops 8 cm and tips 12° about x.
            Part(l, Hull("Engine nozzle.L", new Vector3(-1.3f, 1f, -3.9f), new Vector3(0.6f, 0.6f, 0.6f)), new Vector3(0f, -0.08f, 0f), new Vector3(12f, 0f, 0f));
            Part(l, Hull("Engine nozzle.R", new Vector3(1.3f, 1f, -3.9f), new Vector3(0.6f, 0.6f, 0.6f)), new Vector3(0f, -0.05f, 0f), new Vector3(-10f, 0f, 6f));
            Part(l, Hull("Vent slot.002", new Vector3(0f, 3.05f, -3.65f), new Vector3(0.8f, 0.2f, 0.12f)), Vector3.zero, new Vector3(0f, 0f, 9f));
            Part(l, Hull("Tank O2 cryo", new Vector3(2.3f, 1f, 0.5f), new Vector3(0.5f, 1.2f, 1.6f)), new Vector3(0.06f, -0.1f, 0f), new Vector3(0f, 0f, -8f));
            Part(l, Hull("Hull side panel", new Vector3(-2.06f, 2.2f, -1f), new Vector3(0.12f, 1.2f, 2f)), new Vector3(-0.04f, 0f, 0f), new Vector3(0f, 5f, 0f));

            // The scars and torn wiring are grouped under one node and handed to the crash states
            // as exposed equipment, so they can be shown or hidden as a whole.
            l.exposed = Art.Node("Exposed equipment", visual, Vector3.zero);
            var abrasion = Art.Node("Impact abrasion", l.exposed.transform, Vector3.zero).transform;
            Art.Box("Abrasion scar 1", abrasion, new Vector3(-2.02f, 1.1f, 1.6f), new Vector3(0.04f, 0.5f, 0.9f), false);
            Art.Box("Abrasion scar 2", abrasion, new Vector3(-2.02f, 1.6f, 2.3f), new Vector3(0.04f, 0.3f, 0.6f), false);
            Art.Box("Torn wiring", l.exposed.transform, new Vector3(0.5f, 2.7f, -3.62f), new Vector3(0.3f, 0.1f, 0.05f), false);
            l.fragments = Art.Node("Ground fragments", visual, Vector3.zero);
            // Five fragments in a row off the left side at x = -3, -3.6, -4.2, -4.8 and -5.4, with
            // z alternating between 1.5 and 2.3.
            for (int i = 0; i < 5; i++)
                Art.Box("Hull fragment " + (i + 1), l.fragments.transform, new Vector3(-3f - i * 0.6f, 0.05f, 1.5f + (i % 2) * 0.8f), new Vector3(0.3f, 0.08f, 0.2f), false);
            // The shard starts attached on the right wall; BuildCrashStates reads this pose as its
            // attached one.
            l.debris = Art.Box("Hull shard", visual, new Vector3(1.9f, 2f, 1.5f), new Vector3(0.6f, 0.1f, 0.9f), false).transform;
            return l;
        }

        static void Leg(Lander l, Transform visual, string name, Vector3 at, Vector3 pivot, float roll, bool broken)
        {
            // Legs are solid boxes 1.3 m tall, each with a wide flat foot plate as a child.
            var leg = Art.Box(name, visual, at, new Vector3(0.25f, 1.3f, 0.25f));
            // The roll is set before Part records the leg, so the stored intact rotation includes
            // the splay; turning the leg afterwards would leave it out.
            leg.transform.localRotation = Quaternion.Euler(0f, 0f, roll);
            Art.Box(name + " foot", leg.transform, new Vector3(0f, -0.5f, 0f), new Vector3(2.4f, 0.1f, 2.4f), false);
            // Legs get no damage offset or angles; the pivot and the two flags mark them as
            // landing gear instead.
            var part = Part(l, leg, Vector3.zero, Vector3.zero);
            part.landingGear = true; part.brokenGear = broken; part.pivot = pivot;
        }

        static ShipCrashStates.Part Part(Lander l, GameObject go, Vector3 damageOffset, Vector3 damageAngles)
        {
            // Records the part's current local position, rotation and scale as its intact pose, so
            // it must be called after the part is placed.
            var renderer = go.GetComponent<MeshRenderer>();
            // The intact materials are read from the renderer as it is now; the damaged set is
            // always the single scorched hull material.
            var part = new ShipCrashStates.Part
            {
                target = go.transform, position = go.transform.localPosition, rotation = go.transform.localRotation,
                scale = go.transform.localScale, filter = go.GetComponent<MeshFilter>(), renderer = renderer,
                intactMaterials = renderer.sharedMaterials, damagedMaterials = new[] { Art.Material("MM_Lander_Hull_Scorched") },
                damageOffset = damageOffset, damageAngles = damageAngles,
            };
            // Added in call order, which becomes the order of ShipCrashStates.parts.
            l.parts.Add(part);
            return part;
        }

        static ShipCrashStates BuildCrashStates(Transform ship, Lander l)
        {
            // The crash states live on the ship root and take every part collected by BuildLander.
            var crash = ship.gameObject.AddComponent<ShipCrashStates>();
            crash.parts = l.parts.ToArray();
            crash.debris = l.debris;
            crash.debrisAttachedPosition = l.debris.localPosition; crash.debrisAttachedRotation = l.debris.localRotation;
            // The shard's crashed pose is fixed here, 3.6 m to the side and 2.6 m forward, turned
            // 35°, just above the ground.
            crash.debrisLandedPosition = new Vector3(3.6f, 0.1f, 2.6f); crash.debrisLandedRotation = Quaternion.Euler(0f, 35f, 0f);
            crash.exposedEquipment = l.exposed; crash.groundFragments = l.fragments;
            return crash;
        }

        // A hatch clip: at 0 s the door stands open (slid aside), at 4.16 s it is shut.
        static AnimationClip HatchClip()
        {
            var clip = new AnimationClip { name = "Lander|HatchClose" };
            clip.length = HatchClosedTime;
            Vector3 closed = new Vector3(0f, 1.4f, -3.45f);
            // The door slides along lander +x by 1.3 m times the share of time left: at 0 s it is
            // at x = 1.3, clear of the doorway -0.6..0.6; at 2.08 s it is at 0.65; from 4.16 s on
            // the clamp keeps it shut at x = 0.
            clip.sampler = (go, time) =>
            {
                // Transform.Find only checks direct children; a null target or a missing door is
                // skipped without error.
                Transform door = go ? go.transform.Find("Hatch door") : null;
                if (door) door.localPosition = closed + Vector3.right * (1.3f * (1f - Mathf.Clamp01(time / HatchClosedTime)));
            };
            return clip;
        }

        static Camera BuildCamera()
        {
            var go = new GameObject("Main Camera", typeof(Camera), typeof(AudioListener), typeof(UniversalAdditionalCameraData));
            go.tag = "MainCamera";
            var camera = go.GetComponent<Camera>();
            // A 5 cm near plane lets the view get close to cockpit surfaces; the 3000 m far plane
            // covers the Earth box placed 900 m out.
            camera.fieldOfView = 68f; camera.nearClipPlane = 0.05f; camera.farClipPlane = 3000f;
            var data = go.GetComponent<UniversalAdditionalCameraData>();
            data.renderPostProcessing = true;
            return camera;
        }

        static GameObject BuildPlayer(Vector3 spawn, Camera view)
        {
            var go = new GameObject("Astronaut");
            go.transform.position = spawn;
            var controller = go.AddComponent<CharacterController>();
            // The capsule runs from 0 to 1.8 m above the object's origin, so the origin is at the
            // feet and the 0.3 m spawn height stands the player on the cabin floor.
            controller.center = new Vector3(0f, 0.9f, 0f); controller.height = 1.8f; controller.radius = 0.35f;
            controller.stepOffset = 0.35f; controller.slopeLimit = 45f; controller.skinWidth = 0.04f;
            // The eye sits 1.62 m up, near the top of the 1.8 m capsule.
            var eye = Art.Node("Eye", go.transform, new Vector3(0f, 1.62f, 0f)).transform;
            var move = go.AddComponent<FirstPersonPlayer>();
            move.eye = eye;

            // Model with an animator, a skinned suit and its bones.
            var model = Art.Node("Astronaut model", go.transform, Vector3.zero, typeof(Animator));
            var animator = model.GetComponent<Animator>();
            // A runtime controller listing five empty clips by name and length.
            var controllerAsset = new RuntimeAnimatorController { name = "Astronaut locomotion" };
            controllerAsset.animationClips = new[]
            {
                Clip("Astronaut|Idle", 2f), Clip("Astronaut|Walk", 1.1f), Clip("Astronaut|Jump", 1.25f),
                Clip("Astronaut|Float", 1.5f), Clip("Astronaut|Land", 0.4f),
            };
            animator.runtimeAnimatorController = controllerAsset;
            var bones = new List<Transform>();
            // Each bone is parented first and then placed at a point given in model space, so the
            // coordinates are model-space whatever the parent chain; every bone is appended to the
            // bones list.
            Transform Bone(string name, Transform parent, Vector3 at)
            {
                var t = new GameObject(name).transform; t.SetParent(parent, false); t.position = model.transform.TransformPoint(at);
                bones.Add(t); return t;
            }
            var armature = Art.Node("Armature", model.transform, Vector3.zero).transform;
            var hips = Bone("Hips", armature, new Vector3(0f, 1f, 0f));
            // Left-side bones sit at negative x and right-side bones at positive x.
            foreach (var (side, x) in new[] { (".L", -1f), (".R", 1f) })
            {
                var upperLeg = Bone("UpperLeg" + side, hips, new Vector3(0.12f * x, 0.95f, 0f));
                var lowerLeg = Bone("LowerLeg" + side, upperLeg, new Vector3(0.12f * x, 0.5f, 0f));
                Bone("Foot" + side, lowerLeg, new Vector3(0.12f * x, 0.08f, 0.05f));
            }
            var chest = Bone("Chest", hips, new Vector3(0f, 1.35f, 0f));
            Bone("Head", chest, new Vector3(0f, 1.7f, 0f));
            foreach (var (side, x) in new[] { (".L", -1f), (".R", 1f) })
            {
                var upperArm = Bone("UpperArm" + side, chest, new Vector3(0.22f * x, 1.45f, 0f));
                var forearm = Bone("Forearm" + side, upperArm, new Vector3(0.25f * x, 1.16f, 0f));
                var hand = Bone("Hand" + side, forearm, new Vector3(0.26f * x, 0.9f, 0f));
                // The palm nozzle bone lies 6 cm below and 3 cm in front of each hand.
                Bone("PalmNozzle" + side, hand, new Vector3(0.26f * x, 0.84f, 0.03f));
            }
            var suit = Art.Node("Suit", model.transform, Vector3.zero, typeof(SkinnedMeshRenderer)).GetComponent<SkinnedMeshRenderer>();
            // The suit is a single box mesh running from 0 to 1.9 m in height.
            suit.sharedMesh = BoxMesh("Astronaut suit", new Vector3(0.6f, 1.9f, 0.4f), new Vector3(0f, 0.95f, 0f));
            suit.sharedMaterials = new[] { Art.Material("MM_Suit_White"), Art.Material("Palm_Nozzle_Core") };
            // The bone array follows creation order: hips, left leg, right leg, chest, head, left
            // arm, right arm.
            suit.bones = bones.ToArray();

            var look = go.AddComponent<AstronautPlayerVisual>();
            // A landing time of 0.25 s, shorter than the 0.4 s Land clip.
            look.animator = animator; look.eye = eye; look.view = view; look.body = suit; look.landingDuration = 0.25f;
            go.AddComponent<OxygenReserve>();
            var inventory = go.AddComponent<RightHandInventory>();
            // The starting pickaxe is the shared prefab from GameAssets, set by field name.
            Art.Set(inventory, "startingPickaxe", GameAssets.Pickaxe);
            go.AddComponent<SupplyPlacement>();
            var thrust = go.AddComponent<PalmThrustEffects>();
            Art.Set(thrust, "particleMaterial", GameAssets.ThrustMaterial);
            // The two view-arm meshes are separate 0.12 × 0.12 × 0.45 m boxes centred on their own
            // origin.
            Art.Set(thrust, "leftViewMesh", BoxMesh("Left view arm", new Vector3(0.12f, 0.12f, 0.45f), Vector3.zero));
            Art.Set(thrust, "rightViewMesh", BoxMesh("Right view arm", new Vector3(0.12f, 0.12f, 0.45f), Vector3.zero));
            return go;
        }

        static AnimationClip Clip(string name, float length)
        {
            // An empty named clip with only a length.
            var clip = new AnimationClip { name = name };
            clip.length = length;
            return clip;
        }

        /// <summary>
        /// Carries the cinematic canvas elements from BuildCinematicCanvas to the director.
        /// </summary>
        sealed class CinematicUi { public Image fade; public TextMeshProUGUI subtitle, status, hint, chapter; public GameObject bars; }

        static CinematicUi BuildCinematicCanvas()
        {
            // Sort order 10 keeps this canvas under the pause menu's 90.
            var canvas = Canvas("Cinematic canvas", 10);
            var ui = new CinematicUi();
            // Both letterbox bars share one parent stretched over the canvas, so the director can
            // switch them with one object.
            ui.bars = Ui("Letterbox bars", canvas.transform).gameObject;
            Stretch((RectTransform)ui.bars.transform);
            var top = Ui<Image>("Top bar", ui.bars.transform); top.color = Color.black;
            // Each bar is full width and 110 reference pixels tall, pinned to its edge by anchors
            // and pivot.
            Anchor(top.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(0f, 110f));
            var bottom = Ui<Image>("Bottom bar", ui.bars.transform); bottom.color = Color.black;
            Anchor(bottom.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f), Vector2.zero, new Vector2(0f, 110f));
            // Created after the bars, so it draws over them; it starts clear and never catches
            // raycasts.
            ui.fade = Ui<Image>("Fade", canvas.transform); ui.fade.color = Color.clear; ui.fade.raycastTarget = false;
            Stretch(ui.fade.rectTransform);
            // The four labels come after the fade and so draw above it, staying readable while the
            // screen fades. Chapter and status sit 40 and 85 px below the top; subtitle and hint
            // sit 150 and 45 px above the bottom.
            ui.chapter = Label("Chapter", canvas.transform, new Vector2(0.5f, 1f), new Vector2(0f, -40f), new Vector2(1400f, 50f), 30, TextAlignmentOptions.Center);
            ui.status = Label("Status", canvas.transform, new Vector2(0.5f, 1f), new Vector2(0f, -85f), new Vector2(1400f, 40f), 22, TextAlignmentOptions.Center);
            ui.subtitle = Label("Subtitle", canvas.transform, new Vector2(0.5f, 0f), new Vector2(0f, 150f), new Vector2(1500f, 60f), 30, TextAlignmentOptions.Center);
            ui.hint = Label("Hint", canvas.transform, new Vector2(0.5f, 0f), new Vector2(0f, 45f), new Vector2(1400f, 36f), 20, TextAlignmentOptions.Center);
            return ui;
        }

        static AirFilterMission BuildAirFilter(Transform visual)
        {
            // Builds the ledge, the jammed spare filter and its landing point outdoors, and the
            // socket parts in the cabin, and stores them all on the AirFilterMission.
            var root = new GameObject("Air filter mission");
            var mission = root.AddComponent<AirFilterMission>();
            // The spare filter is wedged on a rock ledge between two boulders; a jet from the south pushes it off the back.
            Vector3 jammed = FilterSite + new Vector3(0f, 1.1f, 0f);
            // The ledge's top is at 0.9 m; the filter's centre sits 0.2 m above it at 1.1 m.
            Art.Box("Filter ledge rock", root.transform, FilterSite + new Vector3(0f, 0.45f, 0f), new Vector3(2f, 0.9f, 1.4f));
            // The boulders' inner faces stand at x = ±0.5, a 1 m gap wider than the 0.54 m
            // cartridge between them.
            Art.Box("Jamming boulder.W", root.transform, FilterSite + new Vector3(-0.8f, 0.8f, 0f), new Vector3(0.6f, 1.6f, 1.0f));
            Art.Box("Jamming boulder.E", root.transform, FilterSite + new Vector3(0.8f, 0.8f, 0f), new Vector3(0.6f, 1.6f, 1.0f));
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI / 4f;
                // Eight rim boxes 45° apart on a 9 m circle, turned tangent in the same way as the
                // panel crater rim.
                Art.Box("Filter crater rim " + (i + 1), root.transform, FilterSite + new Vector3(Mathf.Cos(a) * 9f, 0.25f, Mathf.Sin(a) * 9f), new Vector3(3f, 0.5f, 1f), false)
                    .transform.rotation = Quaternion.Euler(0f, -a * Mathf.Rad2Deg + 90f, 0f);
            }
            var filter = new GameObject("Spare air filter");
            filter.transform.SetParent(root.transform, false);
            filter.transform.position = jammed;
            Art.Box("Filter cartridge", filter.transform, Vector3.zero, new Vector3(0.54f, 0.39f, 0.38f), false);
            Art.Box("Filter handle", filter.transform, new Vector3(0f, 0.22f, 0f), new Vector3(0.3f, 0.05f, 0.05f), false);
            mission.recoveryFilter = filter;
            mission.jammedPoint = Art.Node("Filter jammed point", root.transform, Vector3.zero).transform;
            mission.jammedPoint.position = jammed;
            mission.landingPoint = Art.Node("Filter landing point", root.transform, Vector3.zero).transform;
            // The landing point lies 1.8 m north, behind the ledge, on the side away from a jet
            // coming from the south.
            mission.landingPoint.position = FilterSite + new Vector3(0f, 0.2f, 1.8f);
            var target = Art.Node("Filter jet target", root.transform, Vector3.zero, typeof(BoxCollider));
            target.transform.position = jammed;
            // The trigger is a little larger than the 0.54 × 0.39 × 0.38 cartridge and centred on
            // it.
            var box = target.GetComponent<BoxCollider>(); box.isTrigger = true; box.size = new Vector3(0.7f, 0.55f, 0.55f);
            mission.jetTarget = box;
            // Inside the cabin: the socket, the filter once installed and the glowing install zone.
            mission.socket = visual.Find("Air filter socket");
            // The installed filter has the cartridge's sizes with x and z swapped, so it lies
            // along the bay; it starts hidden.
            var installed = Art.Box("Installed air filter", mission.socket, Vector3.zero, new Vector3(0.38f, 0.39f, 0.54f), false);
            installed.SetActive(false);
            mission.installedFilter = installed;
            var zone = Art.Node("Filter install zone", mission.socket, Vector3.zero);
            // The ghost is slightly larger than the installed filter, so it shows around it.
            Art.Box("Filter install ghost", zone.transform, Vector3.zero, new Vector3(0.4f, 0.42f, 0.56f), false)
                .GetComponent<MeshRenderer>().sharedMaterial = Art.Material("MM_Install_Ghost");
            var light = Art.Node("Filter install light", zone.transform, new Vector3(0.3f, 0f, 0f), typeof(Light)).GetComponent<Light>();
            light.type = LightType.Point; light.color = new Color(.14f, 1f, .38f); light.range = 1.5f; light.intensity = .5f;
            // The zone, with its ghost and green light, starts hidden.
            zone.SetActive(false);
            mission.installZone = zone;
            return mission;
        }

        /// <summary>
        /// Carries the panel pieces from BuildSolarPanel to the ShipPowerMission.
        /// </summary>
        sealed class SolarParts { public GameObject loose, installed, ghost, cable; public Transform socket; }

        static SolarParts BuildSolarPanel()
        {
            // Builds the loose panel in the far crater, the ghost and cable at the socket site,
            // and a hidden installed panel with a power output port.
            var p = new SolarParts();
            var root = new GameObject("Solar panel mission").transform;
            // The panel torn off in the crash, lying in the far crater.
            p.loose = new GameObject("Loose solar panel");
            p.loose.transform.SetParent(root, false);
            // Lifted 12 cm and tilted a few degrees, so it lies askew on the crater floor.
            p.loose.transform.SetPositionAndRotation(LoosePanelSite + new Vector3(0f, 0.12f, 0f), Quaternion.Euler(6f, 30f, 4f));
            Art.Box("Loose panel cells", p.loose.transform, Vector3.zero, new Vector3(1.6f, 0.05f, 1f)).GetComponent<MeshRenderer>().sharedMaterial = Art.Material("MM_Solar_Cell");
            Art.Box("Loose panel frame", p.loose.transform, new Vector3(0f, -0.05f, 0f), new Vector3(1.7f, 0.06f, 1.1f), false);
            // The mission's panel socket by the lander; the panel itself mounts on any placed platform.
            p.socket = Art.Node("Solar panel site", root, PanelSocketSite).transform;
            // The ghost hovers 0.9 m above the site with the panel cells' footprint and starts
            // hidden.
            p.ghost = Art.Box("Solar panel ghost", p.socket, new Vector3(0f, 0.9f, 0f), new Vector3(1.6f, 0.05f, 1f), false);
            p.ghost.GetComponent<MeshRenderer>().sharedMaterial = Art.Material("MM_Install_Ghost");
            p.ghost.SetActive(false);
            // The cable runs 2 m along -z from the site, near ground level, and starts hidden.
            p.cable = Art.Box("Solar panel cable", p.socket, new Vector3(0f, 0.05f, -1f), new Vector3(0.04f, 0.04f, 2f), false);
            p.cable.SetActive(false);
            // The mounted panel: generator device, its array (with the Solar cell) and its output port.
            p.installed = new GameObject("Installed solar panel");
            p.installed.transform.SetParent(root, false);
            p.installed.transform.position = PanelSocketSite;
            var device = p.installed.AddComponent<PowerDevice>();
            var array = Art.Node("Panel array", p.installed.transform, new Vector3(0f, 0.6f, 0f)).transform;
            var cell = new GameObject("Solar cell", typeof(MeshFilter), typeof(MeshRenderer), typeof(BoxCollider));
            cell.transform.SetParent(array, false);
            // BoxMesh gives the cell mesh bounds equal to its size, so the collider sized from
            // them is exactly 1.6 × 0.04 × 1 m.
            var cellMesh = BoxMesh("Solar cell", new Vector3(1.6f, 0.04f, 1f), Vector3.zero);
            cell.GetComponent<MeshFilter>().sharedMesh = cellMesh;
            cell.GetComponent<MeshRenderer>().sharedMaterial = Art.Material("MM_Solar_Cell");
            cell.GetComponent<BoxCollider>().size = cellMesh.bounds.size;
            Art.Box("Panel frame", array, new Vector3(0f, -0.04f, 0f), new Vector3(1.7f, 0.04f, 1.1f), false);
            var outputHolder = Art.Node("Solar output", p.installed.transform, new Vector3(0f, 0.26f, -0.14f));
            // A copy of the socket prefab gives the output its visible socket and its
            // SocketConnect and SocketOutward nodes; the PowerPort sits on the holder around it.
            UnityEngine.Object.Instantiate(GameAssets.SocketPrefab, outputHolder.transform);
            var port = outputHolder.AddComponent<PowerPort>();
            // The port links back to the panel's PowerDevice and is marked as an output.
            port.device = device; port.direction = PowerPortDirection.Output; port.displayName = "ПАНЕЛЬ · ВЫХОД";
            // The installed panel starts hidden.
            p.installed.SetActive(false);
            return p;
        }

        static LunarCargoRover BuildRover(MeshCollider ground)
        {
            var root = new GameObject("Cargo rover MM-06");
            root.transform.SetPositionAndRotation(RoverSite, Quaternion.Euler(0f, 225f, 0f));
            Material body = Art.Material("MM_Rover_Ivory");
            var parts = new List<GameObject>();
            // Every body box and tyre is gathered in parts, which later become the breakup pieces.
            GameObject Body(string name, Vector3 at, Vector3 size)
            {
                var go = Art.Box(name, root.transform, at, size, false);   // the rover fits its own colliders to these
                go.GetComponent<MeshRenderer>().sharedMaterial = body;
                parts.Add(go); return go;
            }
            Body("Armoured belly", new Vector3(0f, 0.75f, 0f), new Vector3(2f, 0.25f, 3.2f));
            Body("Front bumper", new Vector3(0f, 0.8f, 1.7f), new Vector3(2f, 0.3f, 0.2f));
            Body("Rear bumper", new Vector3(0f, 0.8f, -1.7f), new Vector3(2f, 0.3f, 0.2f));
            Body("Cargo bed", new Vector3(0f, 1f, -0.95f), new Vector3(1.9f, 0.25f, 1.2f));
            Body("Ivory electronics housing", new Vector3(0.45f, 1.1f, 0.7f), new Vector3(0.7f, 0.4f, 0.6f));
            Body("Back frame", new Vector3(0f, 1.45f, -0.3f), new Vector3(1.9f, 0.8f, 0.1f));
            // The panel is both a body part and the rover's solarPanel reference.
            var panel = Body("Rover solar panel", new Vector3(0f, 1.9f, -0.3f), new Vector3(1.6f, 0.04f, 0.8f));
            var wheels = new Transform[6];
            string[] names = { "Wheel.FL", "Wheel.FR", "Wheel.ML", "Wheel.MR", "Wheel.RL", "Wheel.RR" };
            for (int i = 0; i < 6; i++)
            {
                // Even indices go left (x = -1.15) and odd ones right; pairs 0–1, 2–3 and 4–5 sit
                // at z = 1.2, 0 and -1.2, matching the names FL to RR.
                float x = i % 2 == 0 ? -1.15f : 1.15f, z = i < 2 ? 1.2f : i < 4 ? 0f : -1.2f;
                // Wheel centres sit 0.43 m up, the same as the wheelRadius set below and half the
                // 0.86 m tyre, so the tyres touch y = 0.
                var wheel = Art.Node(names[i], root.transform, new Vector3(x, 0.43f, z)).transform;
                parts.Add(Art.Box(names[i] + " tyre", wheel, Vector3.zero, new Vector3(0.3f, 0.86f, 0.86f), false));
                wheels[i] = wheel;
            }
            var seat = Art.Node("Driver seat", root.transform, new Vector3(-0.45f, 0.95f, 0.3f)).transform;
            Art.Box("Driver seat cushion", seat, new Vector3(0f, 0.05f, 0f), new Vector3(0.5f, 0.1f, 0.5f), false);
            var rover = root.AddComponent<LunarCargoRover>();
            // Every rover field is set by name through Art.Set.
            Art.Set(rover, "wheels", wheels);
            Art.Set(rover, "treadMaterial", Art.Material("MM_Rover_Tread"));
            Art.Set(rover, "terrain", ground);
            Art.Set(rover, "solarPanel", panel.transform);
            Art.Set(rover, "seat", seat);
            Art.Set(rover, "wheelRadius", 0.43f);
            var breakup = root.AddComponent<RoverBreakup>();
            var pieces = new List<RoverBreakup.Piece>();
            // One breakup piece per gathered box, with its mesh, its materials and a zero local
            // centre; the wheel nodes themselves are not pieces, only their tyres.
            foreach (var part in parts)
                pieces.Add(new RoverBreakup.Piece
                {
                    anchor = part.transform, mesh = part.GetComponent<MeshFilter>().sharedMesh,
                    materials = part.GetComponent<MeshRenderer>().sharedMaterials, localCenter = Vector3.zero,
                });
            breakup.pieces = pieces.ToArray();
            return rover;
        }

        static void BuildOreField()
        {
            var root = new GameObject("Iron ore field").transform;
            Material iron = Art.Material("MM_Ore_Iron"), basalt = Art.Material("MM_Ore_Basalt");
            // (36 + 2) / 3 is 36 / 3 rounded up: 12 rocks, each yielding 3 ore, 36 in all.
            int count = (GameAssets.OreInScene + 2) / 3;
            for (int i = 0; i < count; i++)
            {
                // A repeatable offset from -0.5 to 0.4: i = 0 gives -0.5, i = 1 gives 37 % 10 = 7
                // and so 0.2, i = 2 gives 74 % 10 = 4 and so -0.1.
                float jitter = (i * 37 % 10) / 10f - 0.5f;
                Vector3 size = new Vector3(1.1f + (i % 3) * 0.2f, 0.8f + (i % 2) * 0.25f, 1.0f + (i % 4) * 0.1f);
                // Four columns 3.4 m apart (x offsets -5.1 to 5.1) and rows by i / 4, so 12 rocks
                // form three rows at z = -3.4, 0 and 3.4 around the site; jitter shifts x and z
                // opposite ways, and half the height stands each rock on the ground.
                Vector3 at = OreFieldSite + new Vector3(((i % 4) - 1.5f) * 3.4f + jitter, size.y * 0.5f, ((i / 4) - 1f) * 3.4f - jitter);
                // Rock names are numbered with two digits, 01 to 12.
                var go = Art.Box($"Iron ore rock {i + 1:00}", root, at, size);
                // Each rock is turned 47° further than the one before.
                go.transform.rotation = Quaternion.Euler(0f, i * 47f, 0f);
                // Each rock gets the iron and basalt materials, in that order.
                go.GetComponent<MeshRenderer>().sharedMaterials = new[] { iron, basalt };
                var rock = go.AddComponent<LunarRock>();
                // Three variant ids repeat in turn: iron-0, iron-1, iron-2.
                rock.variantId = "iron-" + (i % 3);
                rock.resource = LunarRock.Resource.IronOre;
                rock.ironYield = 3;
                rock.ironDropModel = GameAssets.OreDrop;
            }
        }

        // Cave space (origin at CaveSite, the lake 32 m straight below): a trench ramp down from the west to a tunnel at
        // -10 m, the rubble, a 10 m chasm over the fall trigger, then ramps down a chamber (within 22 m of the
        // axis below -20 m) to the lake floor at -32 m.
        static void BuildCave(MoonCrashDirector director, MeshCollider ground)
        {
            var root = new GameObject("Methane cave");
            // The root sits at CaveSite without rotation, so cave-space points become world points
            // by adding CaveSite.
            root.transform.position = CaveSite;
            var t = root.transform;
            Material rock = Art.Material("MM_Cave_Rock");
            // Local helper: a solid box in cave space painted with the cave rock material.
            GameObject Wall(string name, Vector3 center, Vector3 size)
            {
                var go = Art.Box(name, t, center, size);
                go.GetComponent<MeshRenderer>().sharedMaterial = rock;
                return go;
            }
            // Entrance: pillars and the trench ramp.
            Wall("Cave entrance pillar.N", new Vector3(-46f, 1.5f, 3.2f), new Vector3(0.8f, 3f, 0.8f));
            Wall("Cave entrance pillar.S", new Vector3(-46f, 1.5f, -3.2f), new Vector3(0.8f, 3f, 0.8f));
            // Ramp 1 drops 10 m over 17 m, about 19.7 m along its slope, right under the hole
            // BuildGround left open.
            Ramp("Cave ramp 1", t, new Vector3(-45f, 0f, 0f), new Vector3(-28f, -10f, 0f), 4f, rock);
            // Trench walls stand at z = ±2.25, 0.5 m thick, leaving the 4 m passage the ramps are
            // built to; the tunnel and chasm walls use the same spacing.
            Wall("Trench wall.N", new Vector3(-36.5f, -5.5f, 2.25f), new Vector3(17.5f, 11f, 0.5f));
            Wall("Trench wall.S", new Vector3(-36.5f, -5.5f, -2.25f), new Vector3(17.5f, 11f, 0.5f));
            // The mouth closes the trench end above the tunnel, from ground level down to 5.5 m.
            Wall("Tunnel mouth", new Vector3(-28.25f, -2.75f, 0f), new Vector3(0.5f, 5.5f, 5f));
            // A 40 × 25 m ceiling at -5 m spans x -28.5..11.5 over the tunnel, chasm and chamber.
            Wall("Cave ceiling", new Vector3(-8.5f, -5f, 6f), new Vector3(40f, 1f, 25f));
            // Tunnel with the rubble barrier, then the chasm.
            Wall("Tunnel floor", new Vector3(-17f, -10.5f, 0f), new Vector3(22f, 1f, 4f));
            Wall("Tunnel wall.N", new Vector3(-17f, -7.75f, 2.25f), new Vector3(22f, 5.5f, 0.5f));
            Wall("Tunnel wall.S", new Vector3(-17f, -7.75f, -2.25f), new Vector3(22f, 5.5f, 0.5f));
            var barrierObject = Art.Node("Cave rubble barrier", t, new Vector3(-24f, -8f, 0f));
            var barrier = barrierObject.AddComponent<CaveRubbleBarrier>();
            barrier.director = director;
            barrier.dustMaterial = Art.Material("MM_Stone_Dust");
            var rocks = new List<CaveRubbleRock>();
            // Four rocks in a 2 × 2 stack around the node at -8 m: lower ones from -10 to -7.75 m
            // and upper ones up to -5.5 m, and at z = ±1 with 2 m depth across the whole 4 m
            // passage.
            for (int i = 0; i < 4; i++)
            {
                var go = Art.Box("Cave rubble " + (i + 1), barrierObject.transform,
                    new Vector3(0f, i < 2 ? -0.875f : 1.375f, i % 2 == 0 ? -1f : 1f), new Vector3(1f, 2.25f, 2f));
                // Each rock gets its own material name and its own URP base colour.
                var material = Art.Material("MM_Rubble_" + (i + 1));
                material.SetColor("_BaseColor", new Color(.45f, .42f, .4f));
                go.GetComponent<MeshRenderer>().sharedMaterial = material;
                var piece = go.AddComponent<CaveRubbleRock>();
                piece.barrier = barrier;
                rocks.Add(piece);
            }
            barrier.rocks = rocks.ToArray();
            Wall("Chasm wall.N", new Vector3(-1f, -9.5f, 2.25f), new Vector3(10f, 9f, 0.5f));
            Wall("Chasm wall.S", new Vector3(-1f, -9.5f, -2.25f), new Vector3(10f, 9f, 0.5f));
            // The chasm runs from the tunnel's end at x = -6 to the far ledge at x = 4, 10 m; the
            // 10 × 2 × 4 m fall trigger sits 5 m below floor level across that gap.
            var fall = Art.Node("Chasm fall trigger", t, new Vector3(-1f, -15f, 0f), typeof(BoxCollider), typeof(CaveFallTrigger));
            var fallBox = fall.GetComponent<BoxCollider>(); fallBox.isTrigger = true; fallBox.size = new Vector3(10f, 2f, 4f);
            // Far ledge and the ramps down the chamber.
            Wall("Far ledge", new Vector3(7.5f, -10.5f, 0f), new Vector3(7f, 1f, 4f));
            Wall("Far ledge wall.S", new Vector3(7.5f, -7.75f, -2.25f), new Vector3(7f, 5.5f, 0.5f));
            Wall("Far ledge wall.N", new Vector3(5.5f, -7.75f, 2.25f), new Vector3(3f, 5.5f, 0.5f));
            // Ramp 2 drops from the ledge to the gallery at -18.5 m, heading north to z = 14.
            Ramp("Cave ramp 2", t, new Vector3(9f, -10f, 2f), new Vector3(9f, -18.5f, 14f), 4f, rock);
            // A rail 0.2 m wide and 1 m thick along the ramp's inner edge, 1 m higher than its
            // surface.
            Ramp("Cave ramp 2 rail", t, new Vector3(7.1f, -9f, 2f), new Vector3(7.1f, -17.5f, 14f), 0.2f, rock, 1f);
            Wall("Chamber gallery", new Vector3(0f, -19f, 16f), new Vector3(22f, 1f, 4f));
            Wall("Chamber gallery rail", new Vector3(0f, -18f, 14.1f), new Vector3(14f, 1f, 0.2f));
            // Ramp 3 runs back south from the gallery down to the chamber floor at -32 m.
            Ramp("Cave ramp 3", t, new Vector3(-9f, -18.5f, 14f), new Vector3(-9f, -32f, -5f), 4f, rock);
            Ramp("Cave ramp 3 rail", t, new Vector3(-7.1f, -17.5f, 14f), new Vector3(-7.1f, -31f, -5f), 0.2f, rock, 1f);
            Wall("Chamber floor", new Vector3(0f, -32.5f, 6f), new Vector3(22f, 1f, 24f));
            Wall("Chamber wall.S", new Vector3(0f, -19.25f, -6.25f), new Vector3(23f, 27.5f, 0.5f));
            Wall("Chamber wall.N", new Vector3(0f, -19.25f, 18.25f), new Vector3(23f, 27.5f, 0.5f));
            Wall("Chamber wall.E", new Vector3(11.25f, -19.25f, 6f), new Vector3(0.5f, 27.5f, 25f));
            // The west wall comes in three parts: W1 and W2 leave z -2..2 open, and W3 fills that
            // gap only up to -10.5 m, so the tunnel line stays open above it.
            Wall("Chamber wall.W1", new Vector3(-11.25f, -19.25f, -4.25f), new Vector3(0.5f, 27.5f, 4.5f));
            Wall("Chamber wall.W2", new Vector3(-11.25f, -19.25f, 10.25f), new Vector3(0.5f, 27.5f, 16.5f));
            Wall("Chamber wall.W3", new Vector3(-11.25f, -21.75f, 0f), new Vector3(0.5f, 22.5f, 4f));
            // A thin 9 × 9 m film 0.25 m above the chamber floor's top, around the cave axis.
            Art.Box("Methane lake", t, new Vector3(0f, -31.75f, 0f), new Vector3(9f, 0.04f, 9f), false)
                .GetComponent<MeshRenderer>().sharedMaterial = Art.Material("MM_Methane_Lake");
            // Oxygen pockets: before the chasm, on the far ledge and by the lake.
            var pockets = new List<Transform>();
            // Three pockets: in the tunnel before the chasm, on the far ledge, and near the lake.
            foreach (var (name, at) in new[] { ("Oxygen pocket 1", new Vector3(-14f, -8.8f, 0f)), ("Oxygen pocket 2", new Vector3(8f, -8.8f, -0.8f)), ("Oxygen pocket 3", new Vector3(-4f, -30.8f, 6f)) })
            {
                var pocket = Art.Box(name, t, at, new Vector3(0.9f, 0.9f, 0.9f), false);
                pocket.GetComponent<MeshRenderer>().sharedMaterial = Art.Material("MM_Oxygen_Bubble");
                pockets.Add(pocket.transform);
            }
            var mine = root.AddComponent<MethaneMine>();
            mine.director = director;
            // The mine receives the ground mesh itself, the same object the ground collider uses.
            mine.sourceTerrainMesh = ground.sharedMesh;
            mine.rubble = barrier;
            mine.oxygenPockets = pockets.ToArray();
            // Waypoints along the walkable floor from the trench start down to the lake, in route
            // order.
            var floor = new[] { new Vector3(-45f, 0f, 0f), new Vector3(-28f, -10f, 0f), new Vector3(-6f, -10f, 0f), new Vector3(4f, -10f, 0f),
                new Vector3(9f, -10f, 2f), new Vector3(9f, -18.5f, 14f), new Vector3(-9f, -18.5f, 14f), new Vector3(-9f, -32f, -5f), new Vector3(0f, -32f, 0f) };
            // Shifted from cave space into world space; the first point becomes (25, 0, -40).
            for (int i = 0; i < floor.Length; i++) floor[i] += CaveSite;
            mine.passageFloor = floor;
        }

        // A sloped slab whose top surface runs from `from` to `to` (cave space), `thickness` deep below it.
        static void Ramp(string name, Transform parent, Vector3 from, Vector3 to, float width, Material material, float thickness = 0.6f)
        {
            // The slab's local z is turned along the slope; its centre is the midpoint of from and
            // to moved half the thickness down along its own up, so its top face passes through
            // both ends. For ramp 1 the along vector is (17, -10, 0), about 19.72 m long.
            Vector3 along = to - from;
            Quaternion rotation = Quaternion.LookRotation(along.normalized, Vector3.up);
            var go = Art.Box(name, parent, (from + to) * 0.5f - rotation * Vector3.up * (thickness * 0.5f), new Vector3(width, thickness, along.magnitude));
            go.transform.localRotation = rotation;
            go.GetComponent<MeshRenderer>().sharedMaterial = material;
        }

        static void BuildDayNight()
        {
            var root = new GameObject("Lunar day and night");
            var sun = Art.Node("Sun", root.transform, Vector3.zero, typeof(Light)).GetComponent<Light>();
            // A directional sun with soft shadows, tilted 50° down and turned 150°.
            sun.type = LightType.Directional; sun.intensity = 1.4f; sun.color = new Color(1f, .97f, .92f); sun.shadows = LightShadows.Soft;
            sun.transform.rotation = Quaternion.Euler(50f, 150f, 0f);
            var observer = Art.Node("Earth observer", root.transform, new Vector3(0f, 1.6f, 0f), typeof(Camera)).GetComponent<Camera>();
            // The observer camera is disabled, so it never renders; the day-night cycle receives
            // it as its observer.
            observer.enabled = false;
            float elevation = 50f * Mathf.Deg2Rad, azimuth = 150f * Mathf.Deg2Rad;
            // The direction for 50° elevation and 150° azimuth, about (0.32, 0.77, -0.56).
            Vector3 toEarth = new Vector3(Mathf.Sin(azimuth) * Mathf.Cos(elevation), Mathf.Sin(elevation), Mathf.Cos(azimuth) * Mathf.Cos(elevation));
            // 900 m along that direction from the observer at 1.6 m puts the 60 m Earth box near
            // (289, 691, -501), inside the main camera's 3000 m far plane.
            var earth = Art.Box("Earth", root.transform, observer.transform.position + toEarth * 900f, new Vector3(60f, 60f, 60f), false);
            earth.GetComponent<MeshRenderer>().sharedMaterial = Art.Material("MM_Earth");
            var cycle = root.AddComponent<LunarDayNight>();
            cycle.sun = sun; cycle.earth = earth.transform; cycle.observer = observer;
        }

        static void BuildLandingSoil(MoonCrashDirector director, Transform visual)
        {
            // The soil component lives on its own root, while the piles hang under the lander
            // body.
            var soil = new GameObject("Landing gear soil");
            var piles = Art.Node("Touchdown soil piles", visual, Vector3.zero);
            // Four piles at x = ±2.6 and z = ±2.9, beside the landing-leg feet at x = ±2.35.
            foreach (float x in new[] { -2.6f, 2.6f })
                foreach (float z in new[] { -2.9f, 2.9f })
                    Art.Box("Soil pile", piles.transform, new Vector3(x, 0.08f, z), new Vector3(0.9f, 0.16f, 0.7f), false);
            // The piles start hidden; the soil component holds them.
            piles.SetActive(false);
            var landingSoil = soil.AddComponent<LandingGearSoil>();
            landingSoil.director = director; landingSoil.piles = piles;
        }

        static void BuildPauseMenu(FirstPersonPlayer player)
        {
            // Sort order 90 puts the pause menu above the cinematic canvas at 10.
            var canvas = Canvas("Pause menu", 90);
            // A half-transparent black backdrop over the whole screen holds everything, so hiding
            // it hides the whole menu.
            var dialog = Ui<Image>("Dialog", canvas.transform); dialog.color = new Color(0f, 0f, 0f, .55f); Stretch(dialog.rectTransform);
            // The shadow matches the panel's size, 6 px right and 6 px down, and is created first
            // so the panel draws over it.
            var shadow = Ui<Image>("Panel Shadow", dialog.transform); shadow.color = new Color(0f, 0f, 0f, .6f);
            Anchor(shadow.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(6f, -6f), new Vector2(520f, 340f));
            var panel = Ui<Image>("Panel", dialog.transform); panel.color = new Color(.08f, .1f, .12f, .96f);
            Anchor(panel.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(520f, 340f));
            var body = Ui("Body", panel.transform);
            // The body is a 160 px strip along the panel's top.
            Anchor(body, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(.5f, 1f), Vector2.zero, new Vector2(0f, 160f));
            var title = Label("Title", body, new Vector2(0f, 1f), new Vector2(28f, -24f), new Vector2(360f, 44f), 32, TextAlignmentOptions.Left);
            // Label sets a centre pivot; switching it to top-left here makes the position count
            // from the label's top-left corner.
            title.rectTransform.pivot = new Vector2(0f, 1f); title.text = "Пауза";
            var volumeLabel = Label("Volume Label", body, new Vector2(0f, 1f), new Vector2(28f, -86f), new Vector2(200f, 30f), 22, TextAlignmentOptions.Left);
            volumeLabel.rectTransform.pivot = new Vector2(0f, 1f); volumeLabel.text = "Громкость";
            var slider = Ui<Slider>("Volume Slider", body);
            // The slider is 360 px wide from x = 28, below the volume label.
            Anchor((RectTransform)slider.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(28f, -122f), new Vector2(360f, 20f));
            var track = Ui<Image>("Background", slider.transform); track.color = new Color(.2f, .25f, .28f); Stretch(track.rectTransform);
            var fill = Ui<Image>("Fill", slider.transform); fill.color = new Color(1f, .7f, .3f); Stretch(fill.rectTransform);
            slider.targetGraphic = track;
            // SetValueWithoutNotify sets 100 after the range is fixed, without firing
            // value-changed listeners.
            slider.minValue = 0f; slider.maxValue = 100f; slider.wholeNumbers = true; slider.SetValueWithoutNotify(100f);
            // The value text starts at x = 404, 16 px right of the slider's end at 388.
            var volumeValue = Label("Volume Value", body, new Vector2(0f, 1f), new Vector2(404f, -118f), new Vector2(90f, 30f), 22, TextAlignmentOptions.Right);
            volumeValue.rectTransform.pivot = new Vector2(0f, 1f); volumeValue.text = "100%";
            // The close button is pinned to the panel's top-right corner, 20 px in.
            var close = MenuButton("Close Button", panel.transform, "Закрыть", new Vector2(1f, 1f), new Vector2(-20f, -20f), new Vector2(130f, 40f));
            var commands = Ui("Commands", panel.transform);
            // A 150 px command strip 20 px above the panel's bottom; its two buttons sit 59 px
            // apart below its top.
            Anchor(commands, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(.5f, 0f), new Vector2(0f, 20f), new Vector2(0f, 150f));
            var mainMenu = MenuButton("Main Menu Button", commands, "Главное меню", new Vector2(.5f, 1f), new Vector2(0f, -10f), new Vector2(440f, 50f));
            var restart = MenuButton("Restart Button", commands, "Перезапустить миссию", new Vector2(.5f, 1f), new Vector2(0f, -69f), new Vector2(440f, 50f));
            // The dialog starts hidden; every PauseMenu field is then set by name.
            dialog.gameObject.SetActive(false);
            var menu = canvas.gameObject.AddComponent<PauseMenu>();
            Art.Set(menu, "dialog", dialog.gameObject);
            Art.Set(menu, "closeButton", close);
            Art.Set(menu, "mainMenuButton", mainMenu);
            Art.Set(menu, "restartButton", restart);
            Art.Set(menu, "volumeSlider", slider);
            Art.Set(menu, "volumeValue", volumeValue);
            Art.Set(menu, "player", player);
        }

        static Button MenuButton(string name, Transform parent, string label, Vector2 anchor, Vector2 position, Vector2 size)
        {
            var image = Ui<Image>(name, parent); image.color = new Color(.2f, .24f, .27f);
            // One anchor value serves as both anchors and pivot, so position is an offset from
            // that point of the parent.
            Anchor(image.rectTransform, anchor, anchor, anchor, position, size);
            var button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            var text = Label("Label", image.transform, new Vector2(.5f, .5f), Vector2.zero, Vector2.zero, 22, TextAlignmentOptions.Center);
            // Stretch replaces the label's position and size so it fills the button.
            Stretch(text.rectTransform);
            text.text = label;
            return button;
        }

        static TextMeshPro WorldText(string name, Transform parent, Vector3 at, string text)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshPro));
            var rect = (RectTransform)go.transform;
            // A world-space text box 0.6 × 0.2 m, using the cached font at size 1.2.
            rect.SetParent(parent, false); rect.localPosition = at; rect.sizeDelta = new Vector2(0.6f, 0.2f);
            var tmp = go.GetComponent<TextMeshPro>();
            tmp.font = font; tmp.fontSize = 1.2f; tmp.alignment = TextAlignmentOptions.Center; tmp.text = text;
            return tmp;
        }

        static ParticleSystem Particles(string name, Transform parent, Vector3 at, string material)
        {
            var go = new GameObject(name);
            // With a null parent the object stays at the root, so at becomes a world position.
            if (parent) go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            var particles = go.AddComponent<ParticleSystem>();
            // Not playing on awake, so every effect waits until something starts it.
            var main = particles.main; main.playOnAwake = false;
            // Adding a ParticleSystem also adds its ParticleSystemRenderer, so this lookup finds
            // it.
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = Art.Material(material);
            return particles;
        }

        static AudioSource Audio(string name, Transform parent, AudioClip clip, bool loop)
        {
            var source = Art.Node(name, parent, Vector3.zero, typeof(AudioSource)).GetComponent<AudioSource>();
            // A spatial blend of 0.6 mixes mostly 3D positioning with some 2D; none of these plays
            // on awake.
            source.clip = clip; source.loop = loop; source.playOnAwake = false; source.spatialBlend = 0.6f;
            return source;
        }

        static Canvas Canvas(string name, int order)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            var canvas = go.GetComponent<Canvas>();
            // Overlay canvases are drawn in sortingOrder, higher on top.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = order;
            var scaler = go.GetComponent<CanvasScaler>();
            // The same 1920 × 1080 reference and equal width-height weighting as the main menu.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1920f, 1080f); scaler.matchWidthOrHeight = .5f;
            return canvas;
        }

        static RectTransform Ui(string name, Transform parent)
        {
            // A bare RectTransform object, used as a layout container.
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            return rect;
        }

        static T Ui<T>(string name, Transform parent) where T : Component
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(T));
            // False keeps the local values instead of the world pose.
            go.transform.SetParent(parent, false);
            return go.GetComponent<T>();
        }

        static TextMeshProUGUI Label(string name, Transform parent, Vector2 anchor, Vector2 position, Vector2 size, float fontSize, TextAlignmentOptions alignment)
        {
            var text = Ui<TextMeshProUGUI>(name, parent);
            // Anchors collapse to one point with a centre pivot; callers may change the pivot
            // afterwards.
            Anchor(text.rectTransform, anchor, anchor, new Vector2(.5f, .5f), position, size);
            // A warm off-white colour; the text starts empty.
            text.font = font; text.fontSize = fontSize; text.alignment = alignment; text.color = new Color32(246, 239, 221, 255);
            text.raycastTarget = false; text.text = "";
            return text;
        }

        static void Anchor(RectTransform rect, Vector2 min, Vector2 max, Vector2 pivot, Vector2 position, Vector2 size)
        {
            // Anchors and pivot are set before position and size, so those are read against the
            // final anchors and pivot.
            rect.anchorMin = min; rect.anchorMax = max; rect.pivot = pivot; rect.anchoredPosition = position; rect.sizeDelta = size;
        }

        static void Stretch(RectTransform rect)
        {
            // Zero offsets under 0..1 anchors fill the parent exactly.
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        // A box mesh with real vertices (its bounds are its size), centred on `center`.
        static Mesh BoxMesh(string name, Vector3 size, Vector3 center)
        {
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
                corners[i] = center + Vector3.Scale(size, new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
            var mesh = new Mesh { name = name, vertices = corners };
            // Twelve triangles, two per face, over the eight shared corners.
            mesh.triangles = new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 };
            // With shared corners, RecalculateNormals averages the normals at each corner; the
            // bounds come out equal to size around center, which the solar cell's collider relies
            // on.
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }
    }
}
