/*
 * Tests power sharing and the air supply by calling the network and the oxygen reserve directly,
 * with fixed time steps so the amounts can be checked exactly. The first test builds a
 * panel-to-station-to-furnace chain from restored structures and wires, sets the stored energy by
 * hand and calls Simulate(1f) with the panel off, on, then off again. The second builds an
 * OxygenReserve on a bare GameObject and feeds it UpdateReserve and ApplyThrust calls, so every
 * figure traces back to rates shown in the asserts.
 */
using NUnit.Framework;
using UnityEngine;

namespace MissionMoon.Tests
{
    // The rules that power and air rest on: LunarPowerNetwork.Simulate and OxygenReserve.
    public sealed class PowerAndAirRules : Play
    {
        [Test]
        public void SimulateSharesThePanelAndTheStationStoreWithTheFurnaceAndTheDocks()
        {
            Begin();
            // Restores the ship mission so that Ship.installedPanel exists before the lines below
            // read it.
            Ship.RestoreCheckpoint(false, true, false, false, new Vector3(10, 0, 10), Quaternion.identity, Ship.loosePanel.transform.position, Ship.loosePanel.transform.rotation);
            PlacedSupply station = Placement.RestoreStructure(Economy.Catalog.Find(SupplyItemId.ChargingStation), new Vector3(14, 0, 10), Quaternion.identity);
            PlacedSupply furnace = Placement.RestoreStructure(Economy.Catalog.Find(SupplyItemId.Furnace), new Vector3(18, 0, 10), Quaternion.identity);
            // One frame passes before the devices are looked up and wired.
            host.Frames(1);
            PowerDevice solar = Ship.installedPanel.GetComponent<PowerDevice>(), store = station.GetComponent<PowerDevice>(), oven = furnace.GetComponent<PowerDevice>();
            // RestoreConnection returns true when an output port is joined to an input port. Both
            // links must succeed for the shares below to mean anything.
            Assert.That(Network.RestoreConnection(Port(solar, PowerPortDirection.Output), Port(store, PowerPortDirection.Input)), Is.True);
            Assert.That(Network.RestoreConnection(Port(store, PowerPortDirection.Output), Port(oven, PowerPortDirection.Input)), Is.True);
            CarryableItem battery = Economy.SpawnItem(Economy.Catalog.Find(SupplyItemId.Battery).itemPrefab, new Vector3(14, 1, 12), Vector3.zero);
            battery.SetCharge(0f);
            // The empty battery sits in dock 0, so every unit it takes shows in its charge.
            station.GetComponent<ChargingStation>().RestoreBattery(0, battery);
            // The furnace is restored mid-smelt with 5 s left, so it draws power during Simulate.
            furnace.RestoreProcessing(5f, false);

            // Panel off: the store alone feeds the furnace (3/s) first, then the dock (2/s), within its transfer rate of 5/s.
            solar.switchedOn = false;
            store.RestoreEnergy(10f);
            Network.Simulate(1f);
            Assert.That(oven.Powered, Is.True);
            Assert.That(store.Energy, Is.EqualTo(5f).Within(1e-3));
            // Worked: the store starts at 10, pays 3 to the furnace and 2 to the dock, and keeps
            // 5. Two units in a 25-unit battery is 0.08 charge.
            Assert.That(battery.charge, Is.EqualTo(2f / 25f).Within(1e-4));
            Assert.That(oven.NetworkConsumption, Is.EqualTo(5f).Within(1e-3));

            // Panel on: its generation is spent before the store, and what is left over charges the store.
            solar.switchedOn = true;
            float generation = solar.Generation, before = store.Energy;
            Network.Simulate(1f);
            Assert.That(oven.NetworkGeneration, Is.EqualTo(generation).Within(1e-4));
            // Worked: a generation of 8 leaves 3 after the furnace and dock's 5, so the store
            // rises by 3. A generation of 2 lacks 3, so the store falls by 3. Either change is
            // held within ±5.
            Assert.That(store.Energy - before, Is.EqualTo(Mathf.Clamp(generation - 5f, -5f, 5f)).Within(1e-3));

            // An empty store and no sun: the furnace stalls and the dock gets nothing.
            solar.switchedOn = false;
            store.RestoreEnergy(0f);
            float charge = battery.charge;
            Network.Simulate(1f);
            Assert.That(oven.Powered, Is.False);
            // Compared exactly: with no energy anywhere, the battery gains nothing.
            Assert.That(battery.charge, Is.EqualTo(charge));
        }

        [Test]
        public void OxygenDrainsOutsideRefillsInsideLeaksFasterAndBudgetsTheJet()
        {
            // No Begin: the reserve works on its own, outside any scene.
            var air = new GameObject("Suit").AddComponent<OxygenReserve>();
            air.ResetReserve();
            air.InsideCabin = false;
            // With true as the first argument the reserve refills, and it stops at capacity
            // however long the step.
            air.UpdateReserve(true, 1f);
            Assert.That(air.Amount, Is.EqualTo(air.capacity), "the refill stops at capacity");

            air.StartSuitLeak();
            Assert.That(air.Amount, Is.Zero);
            air.UpdateReserve(true, 2f);
            air.UpdateReserve(false, 1f);
            // StartSuitLeak empties the reserve. Two seconds of refill give 36, and one second
            // outside costs 0.8 of breathing plus 2.5 of leak, leaving 32.7.
            Assert.That(air.Amount, Is.EqualTo(36f - 3.3f).Within(1e-3), "a leak adds 2.5 a second to breathing");
            air.UpdateReserve(true, 10f);
            air.UpdateReserve(false, 1f);
            // Ten seconds of refill reach capacity and seal the leak, so the next second costs
            // only 0.8: 100 less 0.8 is 99.2.
            Assert.That(air.Amount, Is.EqualTo(99.2f).Within(1e-3), "a full refill seals the leak");

            // The jet adds speed up to maxAirSpeed along its direction and costs thrustPerSecond per second of firing.
            Vector3 velocity = air.ApplyThrust(Vector3.zero, Vector3.up, 0.5f);
            Assert.That(velocity.y, Is.EqualTo(2.5f).Within(1e-4));
            // Worked: 0.5 s of thrust from rest gives 2.5 of speed (5 a second) and costs 4 (8 a
            // second).
            Assert.That(air.Amount, Is.EqualTo(99.2f - 4f).Within(1e-3));
            velocity = air.ApplyThrust(new Vector3(0, 4.5f, 0), Vector3.up, 1f);
            Assert.That(velocity.y, Is.EqualTo(air.maxAirSpeed).Within(1e-4), "capped at maxAirSpeed");
            // Starting at 4.5, only 0.5 is gained before the cap. At 5 a second that takes 0.1 s,
            // which costs 0.8 at 8 a second.
            Assert.That(air.Amount, Is.EqualTo(95.2f - 0.8f).Within(1e-3), "only the speed gained is paid for");
            air.UpdateReserve(true, 0f);
            // UpdateReserve(true, 0f) pressurises the suit without passing time, and thrust then
            // leaves the velocity at zero.
            Assert.That(air.ApplyThrust(Vector3.zero, Vector3.up, 1f), Is.EqualTo(Vector3.zero), "no jet while pressurised");
        }
    }
}
