using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using MissionMoon.Player;
using UnityEngine;
using Save = MissionMoon.MissionCheckpoint;

namespace MissionMoon.Tests
{
    // Late jobs begin as for a user who continues: a small checkpoint, the game started with it, Continue.
    // The player then stands in the cabin facing the cockpit (south).
    public abstract class LateMissionTests : Play
    {
        protected static MoonCrashDirector Director => Object.FindAnyObjectByType<MoonCrashDirector>();
        protected static LunarEconomy Economy => Director.GetComponent<LunarEconomy>();
        protected static RightHandInventory Hand => Director.player.GetComponent<RightHandInventory>();

        // Out of the hatch heading north, W held (3 s more reach the ground 2 m past the hatch).
        protected static readonly string[] OutOfTheHatch = { "look 1895 0", "press f", "wait 3", "hold w" };

        protected static Save.Pose At(float x, float y, float z, float yaw = 0f)
        {
            var pose = (Save.Pose)RuntimeHelpers.GetUninitializedObject(typeof(Save.Pose));
            pose.position = new Vector3(x, y, z);
            pose.rotation = Quaternion.Euler(0f, yaw, 0f);
            return pose;
        }

        protected static Save.Structure Placed(SupplyItemId kind, float x, float y, float z, float yaw = 0f) =>
            new Save.Structure { kind = kind, pose = At(x, y, z, yaw) };

        protected static Save.Item Held(SupplyItemId kind, int slot, float charge = 0f) =>
            new Save.Item { kind = kind, name = kind.ToString(), charge = charge, pose = At(0f, 1f, 0f), slot = slot };

        // Mission `next` begins: those before it done, the filter in, the panel on a platform at (-4, 0, 9.5) and a second
        // platform just north of the hatch at (0, 0, 9.5) for the mission's structure.
        protected static Save.Save Checkpoint(int next, params Save.Structure[] more)
        {
            int done = next <= 5 ? next - 1 : next == 6 ? 4 : next == 7 ? 5 : next == 8 ? 7 : next == 9 ? 8 : 9;
            return new Save.Save
            {
                scene = Save.MissionScenePath, nextMission = next, totalIngots = next >= 6 ? 1 : 0,
                flags = Enumerable.Range(0, 9).Select(i => i < done).ToArray(),
                repairs = Enumerable.Repeat(next >= 11, 5).ToArray(), fueled = next >= 12,
                filterInstalled = true, filter = At(0f, 0f, 0f), panelInstalled = true, panel = At(-4f, 0.3f, 9.5f),
                loosePanel = At(-60f, 0.12f, -70f), rover = At(40f, 0f, 30f, 225f), daylightPhase = 0.15f,
                items = new Save.Item[0], wires = new Save.Wire[0],
                structures = new[] { Placed(SupplyItemId.Platform, -4f, 0f, 9.5f), Placed(SupplyItemId.Platform, 0f, 0f, 9.5f) }.Concat(more).ToArray(),
            };
        }

        // A wire from the panel's output to the input of structure `index` (devices: the panel, then the structures).
        protected static Save.Wire PanelTo(int index) => new Save.Wire { from = 0, to = index + 1 };

        protected string Continue(Save.Save save)
        {
            File.WriteAllText(Save.TestSavePath, JsonUtility.ToJson(save));
            Game.Start();
            return Do("click Продолжить", "wait 1");
        }
    }
}
