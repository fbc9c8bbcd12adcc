using System.Linq;
using NUnit.Framework;
using UnityEngine;

namespace MissionMoon.Tests
{
    // J15 smelting and J16 charging and the drill, then the rules they rest on.
    public sealed class SmeltingAndChargingTests : LateMissionTests
    {
        static PowerPort Port(Component device, PowerPortDirection direction) =>
            device.GetComponentsInChildren<PowerPort>(true).First(p => p.direction == direction);

        [Test]
        public void PoweredFurnaceSmeltsTwoOreAndMethaneHurriesIt()
        {
            // The furnace on the platform north of the hatch faces the hatch and is wired to the panel; a full CH4 tank in slot 1.
            var save = Checkpoint(5, Placed(SupplyItemId.Furnace, 0.6f, 0.27f, 9.5f, 180f));
            save.ore = 4;
            save.wires = new[] { PanelTo(2) };
            save.items = new[] { Held(SupplyItemId.MethaneTank, 0, 1f) };
            Continue(save);
            Do(OutOfTheHatch);
            Assert.That(Do("wait 3.2", "release w", "look 242 -232", "wait 0.2"), Does.Contain("aim ПЕЧЬ").And.Contain("05"));
            Assert.That(Do("press e", "wait 0.5"), Does.Contain("ПЛАВКА НАЧАТА").And.Contain("×2"));
            Assert.That(Do("press 1", "press e", "wait 0.5"), Does.Contain("МЕТАН · ПЛАВКА УСКОРЕНА"));
            Assert.That(Hand.SlotItem(0).charge, Is.Zero);
            // Five seconds halved: the ingot drops in front of the furnace well before five seconds have passed.
            string ingot = Do("press 3", "look 0 500", "wait 2");
            Assert.That(ingot, Does.Contain("E — ВЗЯТЬ СЛИТОК"));
            string collected = Do("press e", "wait 0.3");
            Assert.That(collected, Does.Contain("СЛИТОК +1").And.Contain("06").And.Contain("×1"));
            Assert.That(Economy.TotalIngotsCollected, Is.EqualTo(1));
        }

        [Test]
        public void StationChargesTheDockedBatteryWhichThenPowersTheDrill()
        {
            var save = Checkpoint(6, Placed(SupplyItemId.ChargingStation, 0.6f, 0.27f, 9.5f));
            save.wires = new[] { PanelTo(2) };
            save.items = new[] { Held(SupplyItemId.Battery, 0, 0.6f), Lying(SupplyItemId.Drill, -1.5f, 0.15f, 7.8f) };
            Continue(save);
            Do(OutOfTheHatch);
            string dock = Do("wait 3.2", "release w", "hold d", "wait 0.25", "release d", "press 1", "look 0 -356", "wait 0.3");
            Assert.That(dock, Does.Contain("E — УСТАНОВИТЬ АККУМУЛЯТОР В СЛОТ 1").And.Contain("СЛОТ 1   ПУСТО"));
            Assert.That(Do("press e", "wait 0.5"), Does.Contain("E — ЗАБРАТЬ АККУМУЛЯТОР").And.Contain("06"));
            // Two units a second into a 25-unit battery: from 60 % to full in five seconds, which is mission 6.
            string charged = Do("wait 5.2");
            Assert.That(charged, Does.Contain("СЛОТ 1   100%").And.Contain("E — ЗАБРАТЬ АККУМУЛЯТОР · 100%").And.Contain("07"));
            Assert.That(Do("press e", "wait 0.3"), Does.Contain("СЛОТ 1   ПУСТО"));
            Assert.That(Hand.SlotItem(0).supplyItem, Is.EqualTo(SupplyItemId.Battery));
            // The drill lies 2 m west: E with the charged battery seats it.
            string drill = Do("look -947 -32", "wait 0.3", "press e", "wait 0.3");
            Assert.That(drill, Does.Contain("aim Drill").And.Contain("АККУМУЛЯТОР УСТАНОВЛЕН В ДРЕЛЬ"));
            Assert.That(Hand.SlotItem(0), Is.Null);
            CarryableItem tool = Object.FindObjectsByType<CarryableItem>(FindObjectsSortMode.None).Single(c => c.supplyItem == SupplyItemId.Drill);
            Assert.That(tool.charge, Is.EqualTo(1f));
            Assert.That(tool.model.transform.Find("Installed drill battery"), Is.Not.Null);
        }

        [Test]
        public void SmeltingRefusesWithoutPowerOrOreAndStallsWhenThePowerFails()
        {
            Continue(Checkpoint(5, Placed(SupplyItemId.Furnace, 0.6f, 0.27f, 9.5f)));
            PlacedSupply[] placed = Object.FindObjectsByType<PlacedSupply>(FindObjectsSortMode.InstanceID);
            PlacedSupply furnace = placed.Single(p => p.kind == SupplyItemId.Furnace), platform = placed.First(p => p.kind == SupplyItemId.Platform);
            PowerDevice panel = Director.GetComponent<ShipPowerMission>().installedPanel.GetComponent<PowerDevice>();
            Economy.RestoreBalances(1, 0, 0);
            Assert.That(furnace.TrySmelt(out string reason), Is.False);
            Assert.That(reason, Is.EqualTo("НЕТ ПИТАНИЯ · ПОДКЛЮЧИТЕ ПЕЧЬ К ПАНЕЛИ ИЛИ СТАНЦИИ"));
            Assert.That(Director.GetComponent<LunarPowerNetwork>().RestoreConnection(Port(panel, PowerPortDirection.Output), Port(furnace, PowerPortDirection.Input)), Is.True);
            Assert.That(furnace.TrySmelt(out reason), Is.False);
            Assert.That(reason, Is.EqualTo("НУЖНО 2 РУДЫ"));
            Assert.That(Economy.RawIron, Is.EqualTo(1), "a refusal spends nothing");
            Assert.That(platform.TrySmelt(out reason) || furnace.AddMethane(), Is.False, "a platform does not smelt; methane needs a smelt under way");

            Economy.RestoreBalances(2, 0, 0);
            Assert.That(furnace.TrySmelt(out reason) && reason == "ПЛАВКА НАЧАТА" && Economy.RawIron == 0, Is.True);
            Assert.That(furnace.TrySmelt(out reason), Is.False);
            Assert.That(reason, Is.EqualTo("ПЛАВКА УЖЕ ИДЁТ"));
            Assert.That(furnace.AddMethane() && furnace.Remaining == 2.5f && !furnace.AddMethane(), Is.True, "methane halves the time once");

            // The panel goes dark: the smelt stalls where it stands, and goes on when the light returns.
            panel.switchedOn = false;
            Do("wait 1");
            Assert.That(furnace.Remaining, Is.EqualTo(2.5f));
            panel.switchedOn = true;
            Do("wait 1");
            Assert.That(furnace.Remaining, Is.EqualTo(1.5f).Within(0.05f));
            Do("wait 1.6");
            Assert.That(furnace.Processing, Is.False);
            Assert.That(Object.FindObjectsByType<CarryableItem>(FindObjectsSortMode.None).Count(c => c.material == IronMaterial.Ingot), Is.EqualTo(1));
        }

        [Test]
        public void DocksChargeWithinTheirLimitsAndTheDrillSpendsItsCharge()
        {
            var save = Checkpoint(6, Placed(SupplyItemId.ChargingStation, 0.6f, 0.27f, 9.5f));
            save.items = new[] { Held(SupplyItemId.Battery, 0, 0.9f), Held(SupplyItemId.Medkit, 1), Held(SupplyItemId.Drill, 2) };
            Continue(save);
            ChargingStation station = Object.FindAnyObjectByType<ChargingStation>();
            CarryableItem battery = Hand.SlotItem(0), medkit = Hand.SlotItem(1);
            Assert.That(station.ChargingDemand(0, 1f), Is.Zero, "an empty dock asks for nothing");
            Hand.SelectSlot(1);
            Assert.That(station.Insert(0, medkit, Hand), Is.False, "only batteries dock");
            Hand.SelectSlot(0);
            Assert.That(station.Insert(0, battery, Hand) && !station.Insert(0, battery, Hand), Is.True);

            // Two units a second, never more than the battery lacks (25 units full).
            Assert.That(station.ChargingDemand(0, 1f), Is.EqualTo(2f).Within(1e-4));
            Assert.That(station.ChargingDemand(0, 0.02f), Is.EqualTo(0.04f).Within(1e-4));
            station.Charge(0, 0f);
            Assert.That(battery.charge, Is.EqualTo(0.9f).Within(1e-4));
            station.Charge(0, 1.5f);
            Assert.That(battery.charge, Is.EqualTo(0.96f).Within(1e-4));
            Assert.That(station.ChargingDemand(0, 1f), Is.EqualTo(1f).Within(1e-3));
            Assert.That(Director.CaptureMissionFlags()[4], Is.False);
            station.Charge(0, 5f);
            Assert.That(battery.charge, Is.EqualTo(1f), "the charge stops at full");
            Assert.That(Director.CaptureMissionFlags()[4], Is.True, "a full battery in a dock is mission 6");

            // With every slot taken the battery stays in its dock.
            Hand.SelectSlot(0);
            Hand.PickUp(Economy.SpawnItem(Economy.Catalog.Find(SupplyItemId.Hammer).itemPrefab, new Vector3(0, 1, 0), Vector3.zero));
            Assert.That(station.InteractDock(0, true, Hand), Is.EqualTo("ИНВЕНТАРЬ ПОЛОН · ОСВОБОДИТЕ СЛОТ"));
            Assert.That(station.BatteryAt(0), Is.SameAs(battery));

            // Each drill cut costs charge; a drill with too little left refuses and keeps what it has.
            Hand.SelectSlot(2);
            Hand.SlotItem(2).SetCharge(0.03f);
            Assert.That(Economy.ConsumeDrillCharge(0.015f) && Hand.SlotItem(2).charge == 0.015f, Is.True);
            Assert.That(Economy.ConsumeDrillCharge(0.04f), Is.False);
            Assert.That(Hand.SlotItem(2).charge, Is.EqualTo(0.015f));
            Assert.That(Economy.Status, Is.EqualTo("БУР РАЗРЯЖЕН · ЗАРЯДИТЕ АККУМУЛЯТОР"));
        }
    }
}
