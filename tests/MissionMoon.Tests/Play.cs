using System;
using System.IO;
using System.Linq;
using MissionMoon.Player;
using NUnit.Framework;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MissionMoon.Tests
{
    // Starts the game through the player as a user would, with its own data folder and save slot; then the moves and
    // saves the tests share.
    public abstract class Play
    {
        internal Host host;
        protected string data;

        [SetUp]
        public void StartGame()
        {
            // A fresh folder for each test keeps saves and preferences from one test or run out of
            // the next.
            data = Path.Combine(Path.GetTempPath(), "missionmoon-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            // Set before the host and Game.Start, so the game that starts sees this test's folder.
            Environment.SetEnvironmentVariable("MISSIONMOON_DATA", data);
            MissionCheckpoint.TestSavePath = Path.Combine(data, "checkpoint.json");
            host = new Host();
            Game.Start();
        }

        [TearDown]
        public void StopGame()
        {
            // Cleared before the folder is removed, so nothing after the test points at a deleted
            // path.
            MissionCheckpoint.TestSavePath = null;
            Directory.Delete(data, true);
        }

        // Runs typed commands, one a line, and returns the screen after them.
        protected string Do(params string[] commands)
        {
            // Commands run in order, and the screen is read only once, after the last one.
            foreach (string command in commands) host.Run(command);
            return host.Screen();
        }

        // New game, intro skipped: in control in the cabin, facing the cockpit (south).
        protected string Begin() => Do("click Новая игра", "wait 2", "press space", "wait 1");

        protected static MoonCrashDirector Director => Object.FindAnyObjectByType<MoonCrashDirector>();
        protected static Transform Body => Director.player.transform;
        protected static FirstPersonPlayer Player => Director.player.GetComponent<FirstPersonPlayer>();
        protected static OxygenReserve Air => Director.player.GetComponent<OxygenReserve>();
        protected static RightHandInventory Hand => Director.player.GetComponent<RightHandInventory>();
        protected static SupplyPlacement Placement => Director.player.GetComponent<SupplyPlacement>();
        protected static LunarEconomy Economy => Director.GetComponent<LunarEconomy>();
        protected static ShipPowerMission Ship => Director.GetComponent<ShipPowerMission>();
        protected static LunarPowerNetwork Network => Director.GetComponent<LunarPowerNetwork>();
        protected static T[] All<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsSortMode.None);
        protected static PowerPort Port(Component on, PowerPortDirection way, int n = 0) =>
            on.GetComponentsInChildren<PowerPort>(true).Where(p => p.direction == way).ElementAt(n);

        // Typed mouse moves that turn the view's centre onto the point; the game turns 0.095° a pixel.
        protected string LookAt(float x, float y, float z)
        {
            // Atan2(x, z) puts 0° on +z (north) and 90° on +x (east). Pitch is negated because a
            // positive x angle in Unity looks down.
            Transform eye = Camera.main.transform; Vector3 d = new Vector3(x, y, z) - eye.position;
            float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, pitch = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
            // DeltaAngle gives the shortest turn, between -180° and 180°. Dividing by the
            // sensitivity gives pixels: a 90° turn is 90 / 0.095 ≈ 947 px.
            float dx = Mathf.DeltaAngle(eye.eulerAngles.y, yaw) / Player.sensitivity, dy = -Mathf.DeltaAngle(eye.eulerAngles.x, pitch) / Player.sensitivity;
            // The invariant culture keeps a dot as the decimal sign whatever the machine's locale.
            return Do(FormattableString.Invariant($"look {dx:0.##} {dy:0.##}"), "wait 0.1");
        }
        protected string LookAt(Vector3 at) => LookAt(at.x, at.y, at.z);

        // Looks level along a compass heading (0° north, 90° east).
        protected string Face(float heading) => LookAt(Camera.main.transform.position + Quaternion.Euler(0f, heading, 0f) * Vector3.forward);

        // Looks level towards the point and holds W until the player stands there; turns again if the way drifted.
        protected string WalkTo(float x, float z)
        {
            float Gap() => new Vector2(x - Body.position.x, z - Body.position.z).magnitude;
            // The first pass aims for 0.1 m. Later passes run only while more than 0.4 m off, and
            // there are at most four turns.
            for (int turn = 0; turn < 4 && Gap() > (turn == 0 ? 0.1f : 0.4f); turn++)
            {
                // The target is taken at eye height so the view stays level while walking.
                LookAt(x, Camera.main.transform.position.y, z);
                host.Run("hold w");
                float closest = Gap();
                // Stops within 0.1 m, once the gap grows 5 cm past its closest point (overshoot or
                // drift), or after 1800 frames.
                for (int i = 0; i < 1800 && Gap() > 0.1f && Gap() < closest + 0.05f; i++)
                {
                    closest = Mathf.Min(closest, Gap());
                    host.Frames(1);
                }
                Do("release w", "wait 0.2");
            }
            return host.Screen();
        }

        // Opens the hatch from the cabin and walks out to a point north of the lander.
        protected string WalkOut(float z = 10f)
        {
            Do("press f", "wait 3");
            return WalkTo(0f, z);
        }

        // Out of the hatch heading north, W held (3 s more reach the ground 2 m past the hatch).
        protected static readonly string[] OutOfTheHatch = { "look 1895 0", "press f", "wait 3", "hold w" };

        protected static MissionCheckpoint.Pose Pose(float x, float y, float z, float yaw = 0f)
        {
            // Built through JsonUtility from an empty object, so the fields take the defaults a
            // loaded save would give.
            var pose = JsonUtility.FromJson<MissionCheckpoint.Pose>("{}");
            pose.position = new Vector3(x, y, z); pose.rotation = Quaternion.Euler(0f, yaw, 0f);
            return pose;
        }

        protected static MissionCheckpoint.Item Item(SupplyItemId kind, int slot = -1, float charge = 0f, MissionCheckpoint.Pose pose = null) =>
            new MissionCheckpoint.Item { kind = kind, name = kind.ToString(), charge = charge, pose = pose ?? Pose(0f, 1f, 0f), slot = slot };

        // The pickaxe a new game gives, in slot 3: the save names it, as it is no catalog item.
        protected static MissionCheckpoint.Item Pickaxe => new MissionCheckpoint.Item { name = "Pickaxe(Clone)", pose = Pose(0f, 0f, 1f), slot = 2 };

        protected static MissionCheckpoint.Structure Put(SupplyItemId kind, float x, float y, float z, float yaw = 0f) =>
            new MissionCheckpoint.Structure { kind = kind, pose = Pose(x, y, z, yaw) };

        // A wire from the panel's output to the input of structure `index` (devices: the panel, then the structures).
        protected static MissionCheckpoint.Wire PanelTo(int index) => new MissionCheckpoint.Wire { from = 0, to = index + 1 };

        // A save as the game writes it when mission `next` begins: those before it done, the filter in, the rover where
        // the scene parks it, in daylight. From mission 4 the panel is carried; from 5 it stands on a platform at
        // (-4, 0, 9.5), with a second platform just north of the hatch at (0, 0, 9.5) for the mission's structure.
        protected static MissionCheckpoint.Save Checkpoint(int next, params MissionCheckpoint.Structure[] more)
        {
            // For example, next 3 has 2 done, next 6 has 4, next 8 has 7, and anything from next
            // 10 on has 9.
            int done = next <= 5 ? next - 1 : next == 6 ? 4 : next == 7 ? 5 : next == 8 ? 7 : next == 9 ? 8 : 9;
            MissionCheckpoint.Structure[] platforms = next < 5 ? new MissionCheckpoint.Structure[0] :
                new[] { Put(SupplyItemId.Platform, -4f, 0f, 9.5f), Put(SupplyItemId.Platform, 0f, 0f, 9.5f) };
            return new MissionCheckpoint.Save
            {
                scene = MissionCheckpoint.MissionScenePath, nextMission = next, totalIngots = next >= 6 ? 1 : 0,
                flags = Enumerable.Range(0, 9).Select(i => i < done).ToArray(),
                repairs = Enumerable.Repeat(next >= 11, 5).ToArray(), fueled = next >= 12,
                filterInstalled = true, filter = Pose(0f, 0f, 0f), panelCarrying = next == 4, panelInstalled = next >= 5,
                panel = Pose(-4f, 0.3f, 9.5f), loosePanel = Pose(-60f, 0.12f, -70f), rover = Pose(40f, 0f, 30f, 225f), daylightPhase = 0.15f,
                items = new MissionCheckpoint.Item[0], wires = new MissionCheckpoint.Wire[0], structures = platforms.Concat(more).ToArray(),
            };
        }

        protected static void Write(MissionCheckpoint.Save save) => File.WriteAllText(MissionCheckpoint.SavePath, JsonUtility.ToJson(save));

        // Writes the save, starts the program again and continues it from the menu.
        protected string Continue(MissionCheckpoint.Save save)
        {
            Write(save);
            // The restart brings up the menu fresh, so Продолжить loads the save just written.
            Game.Start();
            return Do("click Продолжить", "wait 1");
        }
    }
}
