/*
 * Tests repairs, fuelling, the systems check and the launch by continuing from saves built with
 * Checkpoint. From there the player moves with timed key holds and mouse moves counted in pixels.
 * In the first test the player walks around the ship and repairs each of the five groups with the
 * hammer, one ingot apiece, while the screen's repair count and mission number are watched. The
 * second fuels the ship, runs the check, launches, vents oxygen for thrust and returns to the
 * menu, leaving a save at mission 13. The third sets ship state directly to step through each
 * refusal of a repair and of the systems check, in the order they come.
 */
using System.IO;
using NUnit.Framework;
using UnityEngine;

namespace MissionMoon.Tests
{
    // Repair, fuel, check and launch, then the refusals they rest on.
    public sealed class RepairAndLaunchTests : Play
    {
        // Out of the hatch and turned to the left engine nozzle, hammer in hand.
        static readonly string[] AtTheNozzle = { "wait 2.3", "release w", "press 1", "look 1421 -196", "wait 0.3" };

        [Test]
        public void HammerAndAnIngotRepairEachOfTheFiveGroups()
        {
            // Back at the ship with the full CH4 tank (mission 9 done), a hammer, five ingots.
            var save = Checkpoint(9);
            // Five ingots, one for each repair group.
            save.ingots = 5;
            save.items = new[] { Item(SupplyItemId.Hammer, 0), Item(SupplyItemId.MethaneTank, 1, 1f) };
            // After continuing, the screen shows mission 10 and its repair goal.
            Assert.That(Continue(save), Does.Contain("10").And.Contain("ПОЧИНИТЬ КОРАБЛЬ"));
            Do(OutOfTheHatch);
            Assert.That(Do(AtTheNozzle), Does.Contain("ЛКМ — ПОЧИНИТЬ ДВИГАТЕЛЬ И КРЫШКА · 1 СЛИТОК"));
            // One group is done and four ingots remain.
            Assert.That(Do("press lmb", "wait 0.3"), Does.Contain("ДВИГАТЕЛЬ И КРЫШКА · ИСПРАВЛЕНО · 1/5").And.Contain("×4"));
            // West side: tank, right leg; across the front: left leg; east side: hull.
            Do("look 1421 196", "hold w", "wait 1.8", "release w", "look -947 0", "hold w", "wait 2.8", "release w");
            Assert.That(Do("look -947 -210", "wait 0.3", "press lmb", "wait 0.3"), Does.Contain("БАЛЛОН · ИСПРАВЛЕНО"));
            Assert.That(Do("look 0 210", "hold d", "wait 1.2", "release d", "look 0 -326", "wait 0.3"), Does.Contain("ПОЧИНИТЬ ПРАВАЯ ОПОРА"));
            Assert.That(Do("press lmb", "wait 0.3"), Does.Contain("ИСПРАВЛЕНО · 3/5"));
            Do("look 0 326", "hold d", "wait 1.1", "release d", "hold w", "wait 3.7", "release w", "hold a", "wait 1.2", "release a");
            Assert.That(Do("look 1895 -326", "wait 0.3", "press lmb", "wait 0.3"), Does.Contain("ЛЕВАЯ ОПОРА · ИСПРАВЛЕНО"));
            Assert.That(Do("look 0 326", "hold d", "wait 1.8", "release d", "look 0 175", "wait 0.3"), Does.Contain("ПОЧИНИТЬ КОРПУС"));
            // The fifth repair moves the game on to mission 11, fuelling.
            Assert.That(Do("press lmb", "wait 0.3"), Does.Contain("КОРПУС · ИСПРАВЛЕНО · 5/5").And.Contain("11").And.Contain("ЗАПРАВИТЬ КОРАБЛЬ"));
            // Every group is repaired and all five ingots are spent.
            Assert.That(Director.crashStates.AllRepaired && Economy.Ingots == 0, Is.True);
        }

        [Test]
        public void FuelCheckAndLaunchThenTheEndingReturnsToTheMenu()
        {
            // Checkpoint(11) marks all five repairs done and leaves the ship unfuelled, since
            // fueled needs 12.
            var save = Checkpoint(11);
            save.items = new[] { Item(SupplyItemId.MethaneTank, 0, 1f) };
            Continue(save);
            // Two seconds forward puts the player at the ship, and 1 selects the full tank in slot
            // 1.
            Assert.That(Do("hold w", "wait 2", "release w", "press 1"), Does.Contain("E — ЗАПРАВИТЬ КОРАБЛЬ МЕТАНОМ"));
            Assert.That(Do("press e", "wait 0.3"), Does.Contain("КОРАБЛЬ ЗАПРАВЛЕН МЕТАНОМ").And.Contain("12"));
            // Tank away, E sits down, E facing forward checks the systems, E again launches.
            Assert.That(Do("press 2", "press e", "wait 0.3"), Does.Contain("E — ПРОВЕРИТЬ СИСТЕМЫ"));
            Assert.That(Do("press e", "wait 0.3"), Does.Contain("СИСТЕМЫ ГОТОВЫ · E — ЗАПУСК КОРАБЛЯ").And.Contain("13"));
            Assert.That(Do("press e", "wait 0.5"), Does.Contain("ПРЕДСТАРТОВЫЙ ОТСЧЁТ"));
            // Eight seconds into the countdown the screen reports too little thrust.
            Assert.That(Do("wait 8"), Does.Contain("ТЯГИ НЕ ХВАТАЕТ"));
            // Past ten seconds the climb waits for oxygen vented downwards.
            Assert.That(Do("wait 4"), Does.Contain("НУЖНА ДОПОЛНИТЕЛЬНАЯ ТЯГА").And.Contain("КИСЛОРОД  100%"));
            // Holding Shift vents the cabin oxygen down from 100%.
            Assert.That(Do("hold shift", "wait 2.5"), Does.Contain("СБРОС КИСЛОРОДА · УДЕРЖИВАЙ SHIFT").And.Contain("КИСЛОРОД  5"));
            Do("wait 2.7", "release shift");
            // After venting and about ten more seconds, the ending screen offers a way back to the
            // menu.
            Assert.That(Do("wait 10.2"), Does.Contain("Курс на Землю").And.Contain("[Вернуться в меню]"));
            Assert.That(Do("click Вернуться в меню", "wait 0.5"), Does.Contain("[Новая игра]"));
            // The save file, read straight from TestSavePath, now records mission 13.
            Assert.That(File.ReadAllText(MissionCheckpoint.TestSavePath), Does.Contain("\"nextMission\":13"));
        }

        [Test]
        public void RepairWantsAnIngotAndTheSystemsCheckRefusesInOrder()
        {
            var save = Checkpoint(10);
            // The filter is taken out, so the first check refusal concerns the air supply. This
            // save sets no ingots.
            save.filterInstalled = false;
            save.items = new[] { Item(SupplyItemId.Hammer, 0) };
            Continue(save);
            Do(OutOfTheHatch);
            Do(AtTheNozzle);
            Assert.That(Do("press lmb", "wait 0.3"), Does.Contain("ДЛЯ РЕМОНТА НУЖЕН 1 СЛИТОК"));
            // A repair refused for want of an ingot changes nothing.
            Assert.That(Director.crashStates.RepairCount, Is.Zero);

            // Back in through the open hatch to the pilot seat, empty-handed.
            Do("look 474 196", "hold w", "wait 5", "release w", "press 3");
            Assert.That(Do("press e", "wait 0.3"), Does.Contain("E — ПРОВЕРИТЬ СИСТЕМЫ"));
            PowerDevice panel = Ship.installedPanel.GetComponent<PowerDevice>();
            // Each check is one E press plus 0.2 s for the screen to update.
            string Check() => Do("press e", "wait 0.2");
            Assert.That(Check(), Does.Contain("ОТКАЗ · ВОССТАНОВИ ПОДАЧУ ВОЗДУХА"));
            // Each refusal is cleared by setting state directly, so that the next one in order
            // shows. The order is air supply, panel, hatch, engine circuit, fuel, then cabin
            // oxygen.
            Director.airFilterMission.RestoreCheckpoint(false, true, Vector3.zero, Quaternion.identity);
            panel.switchedOn = false;
            Assert.That(Check(), Does.Contain("ОТКАЗ · ПОДКЛЮЧИ СОЛНЕЧНУЮ ПАНЕЛЬ"));
            panel.switchedOn = true;
            Assert.That(Check(), Does.Contain("ЗАКРОЙ ЛЮК ПЕРЕД ПРОВЕРКОЙ"));
            Director.SetHatch(false);
            Assert.That(Check(), Does.Contain("ПИТАНИЕ ЕСТЬ · ПОВРЕЖДЁН КОНТУР ДВИГАТЕЛЯ"));
            // The failed check still marks the engine as checked, but not the final check.
            Assert.That(Ship.EngineChecked && !Ship.FinalSystemsChecked, Is.True);
            for (int group = 0; group < 5; group++) Director.crashStates.Repair(group);
            Assert.That(Check(), Does.Contain("ОТКАЗ · ЗАПРАВЬ КОРАБЛЬ МЕТАНОМ"));
            CarryableItem tank = Economy.SpawnItem(Economy.Catalog.Find(SupplyItemId.MethaneTank).itemPrefab, Vector3.up, Vector3.zero);
            // A freshly spawned tank is empty, and TryFuel refuses it.
            Assert.That(Ship.TryFuel(tank), Is.False, "an empty tank fuels nothing");
            tank.SetCharge(1f);
            Ship.TryFuel(tank);
            // Venting half the cabin air makes the check wait. Six seconds later the cabin has
            // refilled enough to pass.
            Air.VentForDeparture(0.5f);
            Assert.That(Check(), Does.Contain("ДОЖДИСЬ ПОПОЛНЕНИЯ КИСЛОРОДА В КАБИНЕ"));
            Do("wait 6");
            Assert.That(Check(), Does.Contain("СИСТЕМЫ ГОТОВЫ · E — ЗАПУСК КОРАБЛЯ"));
            Assert.That(Ship.FinalSystemsChecked, Is.True);
        }
    }
}
