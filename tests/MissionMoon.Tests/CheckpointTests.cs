/*
 * Exercises the mission checkpoint through the menus and input. Each test builds a save with the
 * Play base's Checkpoint helpers, then either writes it or continues from it. It then drives keys
 * and waits with Do and checks the screen text and the scene objects. The save file at
 * MissionCheckpoint.SavePath is the shared state: tests read it back, overwrite it with broken
 * JSON, or point TestSavePath somewhere it cannot be written. A refused save shows up as Continue
 * staying unavailable in the main menu, or as every mission flag staying clear.
 */
using System;
using System.IO;
using System.Linq;
using MissionMoon.Player;
using NUnit.Framework;
using UnityEngine;
using Object = UnityEngine.Object;
using Save = MissionMoon.MissionCheckpoint.Save;

namespace MissionMoon.Tests
{
    // Continue and the checkpoint; then the save checks.
    public sealed class CheckpointTests : Play
    {
        /// <summary>
        /// Parses the file the game last wrote with JsonUtility; File.ReadAllText throws if no save
        /// exists yet.
        /// </summary>
        static Save Read() => JsonUtility.FromJson<Save>(File.ReadAllText(MissionCheckpoint.SavePath));

        /// <summary>
        /// Sibling indices from the root down, joined by slashes: child 3 of root object 5 gives
        /// "5/3", so a saved rock is found again only while the hierarchy order stays the same.
        /// </summary>
        static string ScenePath(Transform t) => t.parent ? ScenePath(t.parent) + "/" + t.GetSiblingIndex() : t.GetSiblingIndex().ToString();

        // Mission 2 continued with the rover parked just north of the hatch: out to it, where E boards it and ends the mission.
        void ToTheRoverAtTheHatch()
        {
            Save save = Checkpoint(2);
            // The first three Pose arguments are x, y and z, as the rover check after Continue
            // shows; here the rover stands 10 m along z from the origin.
            save.rover = Pose(0f, 0f, 10f, 90f);
            Continue(save);
            // The E press that boards the rover is left to each caller, which decides what happens
            // next.
            Do("look 1875 0", "press f", "hold w", "wait 4", "release w");
        }

        [Test]
        public void ContinueIsOfferedForAValidSaveAndBringsItAllBack()
        {
            // With no valid save present yet, the menu marks Continue as unavailable.
            Assert.That(host.Screen(), Does.Contain("[Продолжить] (недоступно)"));
            Begin();
            // The first rock and rubble by instance ID are taken before the save is built, and the
            // same lookups are repeated after the reload to find the restored objects.
            LunarRock rock = Object.FindObjectsByType<LunarRock>(FindObjectsSortMode.InstanceID)[0];
            CaveRubbleRock rubble = Object.FindObjectsByType<CaveRubbleRock>(FindObjectsSortMode.InstanceID)[0];
            Save save = Checkpoint(7);
            save.ore = 4; save.ingots = 1; save.totalIngots = 2; save.daylightPhase = .4f; save.repairs[1] = true; save.rover = Pose(20f, 0f, 20f);
            save.structures = new[] { Put(SupplyItemId.Platform, -4f, 0f, 9.5f), Put(SupplyItemId.Furnace, 10f, 0f, 3f), Put(SupplyItemId.ChargingStation, 12f, 0f, 8f) };
            // After the reload the furnace may have counted down from 9 and the station may have
            // spent some of its 30 energy, so the later checks use ranges.
            save.structures[1].remaining = 9f; save.structures[1].boosted = true; save.structures[2].energy = 30f;
            // Device 0 is the installed panel; station output port 1 feeds the furnace's input.
            save.wires = new[] { new MissionCheckpoint.Wire { from = 3, to = 2, output = 1, input = 0 } };
            MissionCheckpoint.Item docked = Item(SupplyItemId.Battery, charge: .5f, pose: Pose(12f, 1f, 8f));
            // Unlike the wire numbers, station 2 indexes the structures array directly, where
            // entry 2 is the charging station.
            docked.station = 2; docked.dock = 0;
            // The medkit has only a pose, so it comes back lying at (3, 0.1, 9); its check allows
            // 0.2 m from y 0.
            save.items = new[] { Pickaxe, Item(SupplyItemId.Drill, 0, .6f), docked, Item(SupplyItemId.Medkit, pose: Pose(3f, .1f, 9f)) };
            save.oreRocks = new[] { new MissionCheckpoint.Rock { path = ScenePath(rock.transform), hits = 2 } };
            save.caveRocks = new[] { new MissionCheckpoint.Rock { path = ScenePath(rubble.transform), hits = 1 } };
            // Write only stores the file, so Continue must pick it up from the menu.
            Write(save);

            Assert.That(Do("press esc", "click Главное меню", "wait 1"), Does.Contain("[Продолжить]").And.Not.Contain("недоступно"));
            string screen = Do("click Продолжить", "wait 1");
            Assert.That(screen, Does.Contain("07").And.Contain("ПОДГОТОВИТЬСЯ К ПЕЩЕРЕ").And.Contain("ПРОГРЕСС ВОССТАНОВЛЕН"));
            Assert.That(screen, Does.Contain("×4").And.Contain("×1").And.Contain("Дрель").And.Contain("Кирка"));

            // Continuing at mission 7 hands control to the player and sets the first five mission
            // flags.
            Assert.That(Director.InControl && Director.CaptureMissionFlags().Take(5).All(f => f), Is.True);
            PlacedSupply[] placed = Object.FindObjectsByType<PlacedSupply>(FindObjectsSortMode.InstanceID);
            Assert.That(placed.Select(p => p.kind), Is.EqualTo(new[] { SupplyItemId.Platform, SupplyItemId.Furnace, SupplyItemId.ChargingStation }));
            Assert.That(placed[1].Boosted && placed[1].Remaining > 0f && placed[1].Remaining <= 9f, Is.True);
            Assert.That(placed[2].GetComponent<PowerDevice>().Energy, Is.InRange(20f, 30f));
            PowerCable cable = Network.Cables.Single();
            Assert.That((cable.Output.device.gameObject, cable.Input.device.gameObject), Is.EqualTo((placed[2].gameObject, placed[1].gameObject)));
            CarryableItem battery = placed[2].GetComponent<ChargingStation>().BatteryAt(0);
            Assert.That(battery.supplyItem == SupplyItemId.Battery && battery.charge >= .5f, Is.True);
            CarryableItem medkit = All<CarryableItem>().Single(c => c.supplyItem == SupplyItemId.Medkit);
            Assert.That(Vector3.Distance(medkit.transform.position, new Vector3(3f, 0f, 9f)), Is.LessThan(.2f));
            Assert.That(Object.FindObjectsByType<LunarRock>(FindObjectsSortMode.InstanceID)[0].MiningHits, Is.EqualTo(2));
            Assert.That(Object.FindObjectsByType<CaveRubbleRock>(FindObjectsSortMode.InstanceID)[0].Cuts, Is.EqualTo(1));
            Assert.That(Vector3.Distance(Object.FindAnyObjectByType<LunarCargoRover>().transform.position, new Vector3(20f, 0f, 20f)), Is.LessThan(.5f));
            Assert.That(Director.crashStates.IsRepaired(1) && Director.crashStates.RepairCount == 1, Is.True);
            Assert.That(LunarDayNight.Instance.phase, Is.EqualTo(.4f).Within(.01f));
        }

        [Test]
        public void MissionsAdvanceIntoAnAutosaveThatRRecoversAndNewGameClears()
        {
            ToTheRoverAtTheHatch();
            // Pressing E on the rover ends mission 2: the saving notice appears within 0.3 s, the
            // saved notice about 1.2 s later, and the file then names mission 3 with flag 1 set.
            string saving = Do("press e", "wait 0.3");
            Assert.That(saving, Does.Contain("03").And.Contain("СОХРАНЕНИЕ…"));
            Assert.That(Do("wait 1.2"), Does.Contain("СОХРАНЕНО"));
            Save written = Read();
            Assert.That(written.nextMission == 3 && written.flags[1], Is.True);

            string recovered = Do("press r", "wait 1");
            // The screen shows the view at (0, 1.9, 1), so R restored the autosaved start rather
            // than the spot beside the rover.
            Assert.That(recovered, Does.Contain("03").And.Contain("ПРОГРЕСС ВОССТАНОВЛЕН").And.Contain("view (0.0, 1.9, 1.0)"));
            Assert.That(Do("press esc", "click Главное меню", "wait 1", "click Новая игра", "wait 2"), Does.Contain("БОРТОВОЙ ТЕРМИНАЛ"));
            // Starting a new game deletes the save file.
            Assert.That(File.Exists(MissionCheckpoint.SavePath), Is.False);
        }

        [Test]
        public void AFailedSaveShowsTheErrorAndIsRetried()
        {
            ToTheRoverAtTheHatch();
            string slot = MissionCheckpoint.TestSavePath;
            // A plain file named blocked stands where the save folder would go, so writing below
            // it fails and the HUD shows the save error.
            File.WriteAllText(Path.Combine(data, "blocked"), "");
            MissionCheckpoint.TestSavePath = Path.Combine(data, "blocked", "checkpoint.json");
            Assert.That(Do("press e", "wait 0.5"), Does.Contain("ОШИБКА СОХРАНЕНИЯ"));
            MissionCheckpoint.TestSavePath = slot;
            // The failed attempt left the old mission 2 save intact; within 5 s the game retries
            // and writes mission 3.
            Assert.That(Read().nextMission, Is.EqualTo(2));
            Do("wait 5");
            Assert.That(Read().nextMission, Is.EqualTo(3));
        }

        [Test]
        public void ContinueIsRefusedForABrokenSave()
        {
            // Each lambda breaks one field: the version, the scene path, mission 1 or 14, or a
            // flag or repair array of another length.
            Action<Save>[] breaks =
            {
                s => s.version = 2, s => s.scene = "Assets/Other.unity", s => s.nextMission = 1, s => s.nextMission = 14,
                s => s.flags = new bool[8], s => s.repairs = new bool[4]
            };
            var broken = breaks.Select(b => { Save save = Checkpoint(3); b(save); return JsonUtility.ToJson(save); }).ToList();
            string whole = JsonUtility.ToJson(Checkpoint(3));
            // Renaming a key keeps the JSON valid but drops that field, so a save missing any one
            // of these five must be refused as well.
            foreach (string field in new[] { "items", "structures", "filter", "panel", "loosePanel" })
                broken.Add(whole.Replace("\"" + field + "\":", "\"old" + field + "\":"));
            broken.Add("{ not json");
            foreach (string json in broken)
            {
                File.WriteAllText(MissionCheckpoint.SavePath, json);
                // Restarting for each variant makes the menu judge the file that was just written.
                Game.Start();
                Assert.That(host.Screen(), Does.Contain("[Продолжить] (недоступно)"), json);
            }
        }

        [Test]
        public void ASaveWithUnknownItemsOrEquipmentStartsAfresh()
        {
            Save item = Checkpoint(4), structure = Checkpoint(4);
            // An item cast from id 42, and a hammer listed as a placed structure, must both be
            // refused: no restored-progress notice, no control and no mission flags.
            item.items = new[] { Item((SupplyItemId)42, 0) };
            structure.structures = new[] { Put(SupplyItemId.Hammer, 5f, 0f, 5f) };
            foreach (Save save in new[] { item, structure })
            {
                Assert.That(Continue(save), Does.Not.Contain("ПРОГРЕСС ВОССТАНОВЛЕН"));
                Assert.That(Director.InControl || Director.CaptureMissionFlags().Any(f => f), Is.False);
            }
        }
    }
}
