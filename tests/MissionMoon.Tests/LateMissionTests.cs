using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using MissionMoon.Player;
using UnityEngine;

namespace MissionMoon.Tests
{
    // Late jobs begin where a user who continues begins: a small checkpoint the test writes, the game started
    // again with it in place, Continue in the main menu. The player then stands in the cabin, facing the cockpit.
    public abstract class LateMissionTests : Play
    {
        protected static MoonCrashDirector Director => Object.FindAnyObjectByType<MoonCrashDirector>();
        protected static LunarEconomy Economy => Director.GetComponent<LunarEconomy>();
        protected static RightHandInventory Hand => Director.player.GetComponent<RightHandInventory>();

        // Out of the hatch, heading north, walking for the given seconds (3 s reach the ground 2 m past the hatch).
        protected static readonly string[] OutOfTheHatch = { "look 1895 0", "press f", "wait 3", "hold w" };

        protected static MissionCheckpoint.Pose At(float x, float y, float z, float yaw = 0f)
        {
            var pose = (MissionCheckpoint.Pose)RuntimeHelpers.GetUninitializedObject(typeof(MissionCheckpoint.Pose));
            pose.position = new Vector3(x, y, z);
            pose.rotation = Quaternion.Euler(0f, yaw, 0f);
            return pose;
        }

        protected static MissionCheckpoint.Structure Placed(SupplyItemId kind, float x, float y, float z, float yaw = 0f) =>
            new MissionCheckpoint.Structure { kind = kind, pose = At(x, y, z, yaw) };

        protected static MissionCheckpoint.Item Held(SupplyItemId kind, int slot, float charge = 0f) =>
            new MissionCheckpoint.Item { kind = kind, name = kind.ToString(), charge = charge, pose = At(0f, 1f, 0f), slot = slot };

        protected static MissionCheckpoint.Item Lying(SupplyItemId kind, float x, float y, float z) =>
            new MissionCheckpoint.Item { kind = kind, name = kind.ToString(), pose = At(x, y, z) };

        // The checkpoint written as mission `next` begins: the missions before it done, the filter in, the solar panel on a
        // platform 4 m west of a second platform right north of the hatch (0, 0, 9.5), where the mission's structure stands.
        protected static MissionCheckpoint.Save Checkpoint(int next, params MissionCheckpoint.Structure[] more)
        {
            int done = next <= 5 ? next - 1 : next == 6 ? 4 : next == 7 ? 5 : next == 8 ? 7 : next == 9 ? 8 : 9;
            return new MissionCheckpoint.Save
            {
                scene = MissionCheckpoint.MissionScenePath, nextMission = next, totalIngots = next >= 6 ? 1 : 0,
                flags = Enumerable.Range(0, 9).Select(i => i < done).ToArray(),
                repairs = Enumerable.Repeat(next >= 11, 5).ToArray(), fueled = next >= 12,
                filterInstalled = true, filter = At(0f, 0f, 0f), panelInstalled = true, panel = At(-4f, 0.3f, 9.5f),
                loosePanel = At(-60f, 0.12f, -70f), rover = At(40f, 0f, 30f, 225f), daylightPhase = 0.15f,
                items = new MissionCheckpoint.Item[0], wires = new MissionCheckpoint.Wire[0],
                structures = new[] { Placed(SupplyItemId.Platform, -4f, 0f, 9.5f), Placed(SupplyItemId.Platform, 0f, 0f, 9.5f) }
                    .Concat(more).ToArray(),
            };
        }

        // A wire from the panel's output to the input of the structure at `index` (devices: panel, then the structures).
        protected static MissionCheckpoint.Wire PanelTo(int structure) => new MissionCheckpoint.Wire { from = 0, to = structure + 1 };

        // Starts the game again with the checkpoint in place and continues it, as a user who continues would.
        protected string Continue(MissionCheckpoint.Save save)
        {
            File.WriteAllText(MissionCheckpoint.TestSavePath, JsonUtility.ToJson(save));
            Game.Start();
            return Do("click Продолжить", "wait 1");
        }
    }
}
