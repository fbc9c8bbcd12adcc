/*
 * Tests the furnace, the charging station and the drill, continuing from saves at missions 5 and 6
 * with a furnace or station on the platform north of the hatch. The first two tests play through
 * the player's input and watch the screen. The last two call the furnace, the station, the economy
 * and the hand directly to check refusals, stalls, charge rates and limits. Count scans every
 * carryable item in the scene and counts those of one iron material, which is how the finished
 * ingot is found.
 */
using System.Linq;
using NUnit.Framework;
using UnityEngine;

namespace MissionMoon.Tests
{
    // Smelting, charging and the drill, then the rules they rest on.
    public sealed class SmeltingAndChargingTests : Play
    {
        /// <summary>
        /// Scans every CarryableItem in the scene each call.
        /// </summary>
        static int Count(IronMaterial material) => All<CarryableItem>().Count(c => c.material == material);

        [Test]
        public void PoweredFurnaceSmeltsTwoOreAndMethaneHurriesIt()
        {
            // The furnace north of the hatch faces it, wired to the panel; a full CH4 tank in slot 1.
            var save = Checkpoint(5, Put(SupplyItemId.Furnace, 0.6f, 0.27f, 9.5f, 180f));
            // Four ore: enough for one two-ore smelt with two left over.
            save.ore = 4;
            save.wires = new[] { PanelTo(2) };
            save.items = new[] { Item(SupplyItemId.MethaneTank, 0, 1f) };
            Continue(save);
            Do(OutOfTheHatch);
            Assert.That(Do("wait 3.2", "release w", "look 242 -232", "wait 0.2"), Does.Contain("aim ПЕЧЬ"));
            Assert.That(Do("press e", "wait 0.5"), Does.Contain("ПЛАВКА НАЧАТА").And.Contain("×2"));
            // 1 selects the full methane tank, and E feeds it to the running smelt.
            Assert.That(Do("press 1", "press e", "wait 0.5"), Does.Contain("МЕТАН · ПЛАВКА УСКОРЕНА"));
            // Five seconds halved: the ingot lies before the furnace two seconds later.
            Assert.That(Do("press 3", "look 0 500", "wait 2"), Does.Contain("E — ВЗЯТЬ СЛИТОК"));
            Assert.That(Do("press e", "wait 0.3"), Does.Contain("СЛИТОК +1").And.Contain("06"));
            // One ingot is collected, and feeding the furnace emptied the tank.
            Assert.That(Economy.TotalIngotsCollected == 1 && Hand.SlotItem(0).charge == 0f, Is.True);
        }

        [Test]
        public void StationChargesTheDockedBatteryWhichThenPowersTheDrill()
        {
            var save = Checkpoint(6, Put(SupplyItemId.ChargingStation, 0.6f, 0.27f, 9.5f));
            save.wires = new[] { PanelTo(2) };
            // The battery starts at 0.6 in slot 1. The drill has no slot and lies on the ground
            // 1.5 m west of the hatch line.
            save.items = new[] { Item(SupplyItemId.Battery, 0, 0.6f), Item(SupplyItemId.Drill, pose: Pose(-1.5f, 0.15f, 7.8f)) };
            Continue(save);
            Do(OutOfTheHatch);
            Assert.That(Do("wait 3.2", "release w", "hold d", "wait 0.25", "release d", "press 1", "look 0 -356", "wait 0.3"), Does.Contain("E — УСТАНОВИТЬ АККУМУЛЯТОР В СЛОТ 1"));
            Assert.That(Do("press e", "wait 0.5"), Does.Contain("E — ЗАБРАТЬ АККУМУЛЯТОР").And.Contain("06"));
            // Two units a second into a 25-unit battery: 60 % to full in five seconds, which is mission 6.
            Assert.That(Do("wait 5.2"), Does.Contain("СЛОТ 1   100%").And.Contain("07"));
            Assert.That(Do("press e", "wait 0.3"), Does.Contain("СЛОТ 1   ПУСТО"));
            // The drill lies 2 m west: E with the charged battery seats it.
            Assert.That(Do("look -947 -32", "wait 0.3", "press e", "wait 0.3"), Does.Contain("АККУМУЛЯТОР УСТАНОВЛЕН В ДРЕЛЬ"));
            CarryableItem tool = All<CarryableItem>().Single(c => c.supplyItem == SupplyItemId.Drill);
            // Find returns null when no installed battery model exists, and a missing Unity object
            // counts as false.
            Assert.That(tool.charge == 1f && tool.model.transform.Find("Installed drill battery") && !Hand.SlotItem(0), Is.True);
        }

        [Test]
        public void SmeltingRefusesWithoutPowerOrOreAndStallsWhenThePowerFails()
        {
            // No wires, so the furnace is unpowered.
            Continue(Checkpoint(5, Put(SupplyItemId.Furnace, 0.6f, 0.27f, 9.5f)));
            PlacedSupply[] placed = Object.FindObjectsByType<PlacedSupply>(FindObjectsSortMode.InstanceID);
            PlacedSupply furnace = placed.Single(p => p.kind == SupplyItemId.Furnace), platform = placed.First(p => p.kind == SupplyItemId.Platform);
            PowerDevice panel = Ship.installedPanel.GetComponent<PowerDevice>();
            // One raw ore, one short of a smelt.
            Economy.RestoreBalances(1, 0, 0);
            Assert.That(furnace.TrySmelt(out string reason), Is.False);
            Assert.That(reason, Is.EqualTo("НЕТ ПИТАНИЯ · ПОДКЛЮЧИТЕ ПЕЧЬ К ПАНЕЛИ ИЛИ СТАНЦИИ"));
            Network.RestoreConnection(Port(panel, PowerPortDirection.Output), Port(furnace, PowerPortDirection.Input));
            // Passes only if TrySmelt fails and the raw ore is still 1.
            Assert.That(furnace.TrySmelt(out reason) || Economy.RawIron != 1, Is.False, "a refusal spends nothing");
            Assert.That(reason, Is.EqualTo("НУЖНО 2 РУДЫ"));
            // Passes only if the platform refuses to smelt and the furnace refuses methane with no
            // smelt running.
            Assert.That(platform.TrySmelt(out reason) || furnace.AddMethane(), Is.False, "no smelting on a platform; methane wants a smelt");

            Economy.RestoreBalances(2, 0, 0);
            Assert.That(furnace.TrySmelt(out reason) && reason == "ПЛАВКА НАЧАТА" && Economy.RawIron == 0, Is.True);
            Assert.That(!furnace.TrySmelt(out reason) && reason == "ПЛАВКА УЖЕ ИДЁТ", Is.True);
            // Methane halves 5 s to 2.5 and cannot be added a second time.
            Assert.That(furnace.AddMethane() && furnace.Remaining == 2.5f && !furnace.AddMethane(), Is.True, "methane halves the time once");

            // The panel goes dark: the smelt stalls, and goes on when the light returns.
            panel.switchedOn = false;
            Do("wait 1");
            // Compared exactly: with the panel dark the timer does not move at all.
            Assert.That(furnace.Remaining, Is.EqualTo(2.5f));
            panel.switchedOn = true;
            Do("wait 1");
            // One lit second takes 2.5 down to 1.5.
            Assert.That(furnace.Remaining, Is.EqualTo(1.5f).Within(0.05f));
            Do("wait 1.6");
            // The 1.6 s wait passes the last 1.5 s, so the smelt ends and exactly one ingot item
            // exists.
            Assert.That(!furnace.Processing && Count(IronMaterial.Ingot) == 1, Is.True);
        }

        [Test]
        public void DocksChargeWithinTheirLimitsAndTheDrillSpendsItsCharge()
        {
            // No wire here: the station is charged by direct Charge calls.
            var save = Checkpoint(6, Put(SupplyItemId.ChargingStation, 0.6f, 0.27f, 9.5f));
            save.items = new[] { Item(SupplyItemId.Battery, 0, 0.9f), Item(SupplyItemId.Medkit, 1), Item(SupplyItemId.Drill, 2) };
            Continue(save);
            ChargingStation station = Object.FindAnyObjectByType<ChargingStation>();
            CarryableItem battery = Hand.SlotItem(0), medkit = Hand.SlotItem(1);
            // An empty dock asks for nothing and refuses anything but a battery.
            Assert.That(station.ChargingDemand(0, 1f) == 0f && !station.Insert(0, medkit, Hand), Is.True, "empty dock; batteries only");
            Hand.SelectSlot(0);
            // The second Insert into the occupied dock fails.
            Assert.That(station.Insert(0, battery, Hand) && !station.Insert(0, battery, Hand), Is.True);

            // Two units a second, never more than the battery lacks (25 units full).
            Assert.That(station.ChargingDemand(0, 1f), Is.EqualTo(2f).Within(1e-4));
            station.Charge(0, 1.5f);
            // Worked: 0.9 of 25 is 22.5 units, and adding 1.5 makes 24, or 0.96. The demand was 2,
            // not the 2.5 lacking, because the rate is 2 a second.
            Assert.That(battery.charge, Is.EqualTo(0.96f).Within(1e-4));
            // The battery now lacks 1 unit, so one second's demand falls to 1.
            Assert.That(station.ChargingDemand(0, 1f), Is.EqualTo(1f).Within(1e-3));

            // With every slot taken the battery stays in its dock.
            Hand.PickUp(Economy.SpawnItem(Economy.Catalog.Find(SupplyItemId.Hammer).itemPrefab, new Vector3(0, 1, 0), Vector3.zero));
            // The hammer takes the slot the docked battery left, so taking the battery is refused.
            Assert.That(station.InteractDock(0, true, Hand), Is.EqualTo("ИНВЕНТАРЬ ПОЛОН · ОСВОБОДИТЕ СЛОТ"));
            Assert.That(station.BatteryAt(0), Is.SameAs(battery));

            // A drill with less charge than a cut costs refuses and is spent, so the charged battery goes in.
            CarryableItem drill = Hand.SlotItem(2);
            Hand.SelectSlot(2);
            drill.SetCharge(0.03f);
            // 0.03 is below the 0.04 a cut costs. The cut is refused and the drill's charge drops
            // to zero.
            Assert.That(Economy.ConsumeDrillCharge(0.04f) || drill.charge != 0f, Is.False);
            Assert.That(Economy.Status, Is.EqualTo("БУР РАЗРЯЖЕН · ЗАРЯДИТЕ АККУМУЛЯТОР"));
            // Q drops the selected drill, and the wait lets it come to rest before it is aimed at.
            Do("press q", "wait 1.5");
            // Takes the charged battery back into the hand.
            station.InteractDock(0, true, Hand);
            LookAt(drill.transform.position);
            Assert.That(Do("press e", "wait 0.3"), Does.Contain("АККУМУЛЯТОР УСТАНОВЛЕН В ДРЕЛЬ"));
            // The drill takes the battery's 0.96 charge.
            Assert.That(drill.charge, Is.EqualTo(0.96f).Within(1e-4));
        }
    }
}
