using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using MissionMoon.Player;
using NUnit.Framework;
using UnityEngine;
using Object = UnityEngine.Object;
using Save = MissionMoon.MissionCheckpoint.Save;

namespace MissionMoon.Tests
{
    // Small saves as the game writes them: test data that Continue restores, as a user who continues would.
    internal static class Saves
    {
        internal static MissionCheckpoint.Pose At(float x, float y, float z, float yaw = 0f)
        {
            var pose = (MissionCheckpoint.Pose)RuntimeHelpers.GetUninitializedObject(typeof(MissionCheckpoint.Pose));
            pose.position = new Vector3(x, y, z);
            pose.rotation = Quaternion.Euler(0f, yaw, 0f);
            return pose;
        }

        // Missions before `next` done; the pickaxe in slot 3, the rover parked north of the hatch, the loose panel far away.
        internal static Save Reached(int next) => new Save
        {
            nextMission = next, scene = MissionCheckpoint.MissionScenePath,
            flags = Enumerable.Range(0, 9).Select(i => i < next - 1).ToArray(), repairs = new bool[5],
            filterInstalled = true, filter = At(-25f, .2f, 29f), panel = At(7f, 0f, 6f), loosePanel = At(-60f, .12f, -70f),
            rover = At(0f, 0f, 10f, 90f), structures = new MissionCheckpoint.Structure[0], wires = new MissionCheckpoint.Wire[0],
            items = new[] { new MissionCheckpoint.Item { name = "Pickaxe(Clone)", pose = At(0f, 0f, 1f), slot = 2 } }
        };

        internal static void Write(Save save) => File.WriteAllText(MissionCheckpoint.SavePath, JsonUtility.ToJson(save));

        internal static Save Read() => JsonUtility.FromJson<Save>(File.ReadAllText(MissionCheckpoint.SavePath));

        internal static string Path(Transform t) => t.parent ? Path(t.parent) + "/" + t.GetSiblingIndex() : t.GetSiblingIndex().ToString();
    }

    // J1 Continue, J20 the checkpoint; then the save checks.
    public sealed class CheckpointTests : Play
    {
        static T Find<T>() where T : Object => Object.FindAnyObjectByType<T>();
        static MoonCrashDirector Director => Find<MoonCrashDirector>();

        [Test]
        public void ContinueIsOfferedForAValidSaveAndBringsItAllBack()
        {
            Assert.That(host.Screen(), Does.Contain("[Продолжить] (недоступно)"));
            Do("click Новая игра", "wait 2", "press space", "wait 1");
            LunarRock rock = Object.FindObjectsByType<LunarRock>(FindObjectsSortMode.InstanceID)[0];
            CaveRubbleRock rubble = Object.FindObjectsByType<CaveRubbleRock>(FindObjectsSortMode.InstanceID)[0];
            Save save = Saves.Reached(7);
            save.ore = 4; save.ingots = 1; save.totalIngots = 2; save.daylightPhase = .4f; save.repairs[1] = true;
            save.panelInstalled = true; save.rover = Saves.At(20f, 0f, 20f);
            save.structures = new[]
            {
                new MissionCheckpoint.Structure { kind = SupplyItemId.Platform, pose = Saves.At(7f, 0f, 6f) },
                new MissionCheckpoint.Structure { kind = SupplyItemId.Furnace, pose = Saves.At(10f, 0f, 3f), remaining = 9f, boosted = true },
                new MissionCheckpoint.Structure { kind = SupplyItemId.ChargingStation, pose = Saves.At(12f, 0f, 8f), energy = 30f }
            };
            // Device 0 is the installed panel; station output port 1 feeds the furnace's input.
            save.wires = new[] { new MissionCheckpoint.Wire { from = 3, to = 2, output = 1, input = 0 } };
            save.items = save.items.Concat(new[]
            {
                new MissionCheckpoint.Item { kind = SupplyItemId.Drill, name = "Drill(Clone)", charge = .6f, pose = Saves.At(0f, 0f, 1f), slot = 0 },
                new MissionCheckpoint.Item { kind = SupplyItemId.Battery, name = "Battery(Clone)", charge = .5f, pose = Saves.At(12f, 1f, 8f), station = 2, dock = 0 },
                new MissionCheckpoint.Item { kind = SupplyItemId.Medkit, name = "Medkit(Clone)", pose = Saves.At(3f, .1f, 9f) }
            }).ToArray();
            save.oreRocks = new[] { new MissionCheckpoint.Rock { path = Saves.Path(rock.transform), hits = 2 } };
            save.caveRocks = new[] { new MissionCheckpoint.Rock { path = Saves.Path(rubble.transform), hits = 1 } };
            Saves.Write(save);

            Assert.That(Do("press esc", "click Главное меню", "wait 1"), Does.Contain("[Продолжить]").And.Not.Contain("недоступно"));
            string screen = Do("click Продолжить", "wait 1");
            Assert.That(screen, Does.Contain("07").And.Contain("ПОДГОТОВИТЬСЯ К ПЕЩЕРЕ").And.Contain("ПРОГРЕСС ВОССТАНОВЛЕН"));
            Assert.That(screen, Does.Contain("×4").And.Contain("×1").And.Contain("Дрель").And.Contain("Кирка"));

            Assert.That(Director.InControl && Director.CaptureMissionFlags().Take(5).All(f => f), Is.True);
            PlacedSupply[] placed = Object.FindObjectsByType<PlacedSupply>(FindObjectsSortMode.InstanceID);
            Assert.That(placed.Select(p => p.kind), Is.EqualTo(new[] { SupplyItemId.Platform, SupplyItemId.Furnace, SupplyItemId.ChargingStation }));
            Assert.That(placed[1].Boosted && placed[1].Remaining > 0f && placed[1].Remaining <= 9f, Is.True);
            Assert.That(placed[2].GetComponent<PowerDevice>().Energy, Is.InRange(20f, 30f));
            PowerCable cable = Director.GetComponent<LunarPowerNetwork>().Cables.Single();
            Assert.That((cable.Output.device.gameObject, cable.Input.device.gameObject), Is.EqualTo((placed[2].gameObject, placed[1].gameObject)));
            CarryableItem battery = placed[2].GetComponent<ChargingStation>().BatteryAt(0);
            Assert.That(battery.supplyItem == SupplyItemId.Battery && battery.charge >= .5f, Is.True);
            CarryableItem medkit = Object.FindObjectsByType<CarryableItem>(FindObjectsSortMode.None).Single(c => c.supplyItem == SupplyItemId.Medkit);
            Assert.That(Vector3.Distance(medkit.transform.position, new Vector3(3f, 0f, 9f)), Is.LessThan(.2f));
            Assert.That(Object.FindObjectsByType<LunarRock>(FindObjectsSortMode.InstanceID)[0].MiningHits, Is.EqualTo(2));
            Assert.That(Object.FindObjectsByType<CaveRubbleRock>(FindObjectsSortMode.InstanceID)[0].Cuts, Is.EqualTo(1));
            Assert.That(Vector3.Distance(Find<LunarCargoRover>().transform.position, new Vector3(20f, 0f, 20f)), Is.LessThan(.5f));
            Assert.That(Director.crashStates.IsRepaired(1) && Director.crashStates.RepairCount == 1, Is.True);
            Assert.That(LunarDayNight.Instance.phase, Is.EqualTo(.4f).Within(.01f));
        }

        [Test]
        public void MissionsAdvanceIntoAnAutosaveThatRRecoversAndNewGameClears()
        {
            Saves.Write(Saves.Reached(2));
            Game.Start();
            Do("click Продолжить", "wait 0.5", "look 1875 0", "press f", "hold w", "wait 4", "release w");
            string saving = Do("press e", "wait 0.3");
            Assert.That(saving, Does.Contain("03").And.Contain("СОХРАНЕНИЕ…"));
            Assert.That(Do("wait 1.2"), Does.Contain("СОХРАНЕНО"));
            Save written = Saves.Read();
            Assert.That(written.nextMission == 3 && written.flags[1], Is.True);

            string recovered = Do("press r", "wait 1");
            Assert.That(recovered, Does.Contain("03").And.Contain("ПРОГРЕСС ВОССТАНОВЛЕН").And.Contain("view (0.0, 1.9, 1.0)"));
            Assert.That(Do("press esc", "click Главное меню", "wait 1", "click Новая игра", "wait 2"), Does.Contain("БОРТОВОЙ ТЕРМИНАЛ"));
            Assert.That(File.Exists(MissionCheckpoint.SavePath), Is.False);
        }

        [Test]
        public void AFailedSaveShowsTheErrorAndIsRetried()
        {
            Saves.Write(Saves.Reached(2));
            Game.Start();
            Do("click Продолжить", "wait 0.5", "look 1875 0", "press f", "hold w", "wait 4", "release w");
            string slot = MissionCheckpoint.TestSavePath;
            File.WriteAllText(Path.Combine(data, "blocked"), "");
            MissionCheckpoint.TestSavePath = Path.Combine(data, "blocked", "checkpoint.json");
            Assert.That(Do("press e", "wait 0.5"), Does.Contain("ОШИБКА СОХРАНЕНИЯ"));
            MissionCheckpoint.TestSavePath = slot;
            Assert.That(Saves.Read().nextMission, Is.EqualTo(2));
            Do("wait 5");
            Assert.That(Saves.Read().nextMission, Is.EqualTo(3));
        }

        [Test]
        public void ContinueIsRefusedForABrokenSave()
        {
            Action<Save>[] breaks =
            {
                s => s.version = 2, s => s.scene = "Assets/Other.unity", s => s.nextMission = 1, s => s.nextMission = 14,
                s => s.flags = new bool[8], s => s.repairs = new bool[4]
            };
            var broken = breaks.Select(b => { Save save = Saves.Reached(3); b(save); return JsonUtility.ToJson(save); }).ToList();
            string whole = JsonUtility.ToJson(Saves.Reached(3));
            foreach (string field in new[] { "flags", "repairs", "items", "structures", "filter", "panel", "loosePanel" })
                broken.Add(whole.Replace("\"" + field + "\":", "\"old" + field + "\":"));
            broken.Add("{ not json");
            foreach (string json in broken)
            {
                File.WriteAllText(MissionCheckpoint.SavePath, json);
                Game.Start();
                Assert.That(host.Screen(), Does.Contain("[Продолжить] (недоступно)"), json);
            }
        }

        [Test]
        public void ASaveWithUnknownItemsOrEquipmentStartsAfresh()
        {
            Save item = Saves.Reached(4), structure = Saves.Reached(4);
            item.items[0].kind = (SupplyItemId)42;
            structure.structures = new[] { new MissionCheckpoint.Structure { kind = SupplyItemId.Hammer, pose = Saves.At(5f, 0f, 5f) } };
            foreach (Save save in new[] { item, structure })
            {
                Saves.Write(save);
                Game.Start();
                string screen = Do("click Продолжить", "wait 1");
                Assert.That(screen, Does.Not.Contain("ПРОГРЕСС ВОССТАНОВЛЕН"));
                Assert.That(Director.InControl || Director.CaptureMissionFlags().Any(f => f), Is.False);
            }
        }
    }
}
