using System.Linq;
using NUnit.Framework;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MissionMoon.Tests
{
    // J12 placing and moving structures, J13 the solar panel, J14 wiring, and the rules of CanConnect.
    public sealed class BuildTests : FieldPlay
    {
        static PlacedSupply Placed(SupplyItemId kind) => Object.FindObjectsByType<PlacedSupply>(FindObjectsSortMode.None).SingleOrDefault(p => p.kind == kind);
        static SupplyPlacement Placement => Director.player.GetComponent<SupplyPlacement>();

        [Test]
        public void KitsArePlacedRotatedAndMovedWithWhatStandsOnThem()
        {
            MissionCheckpoint.Save save = Save(0);
            save.items = new[] { Item(SupplyItemId.Platform, 0), Item(SupplyItemId.Furnace, 1), Item(SupplyItemId.ChargingStation, 2) };
            Continue(save);
            LeaveCabin(9.4f);
            Assert.That(Do("press 1", "wait 0.3"), Does.Contain("E — УСТАНОВИТЬ"));
            Do("press e");
            Assert.That(LookAt(new Vector3(0f, 0f, 12.4f)), Does.Contain("E — ПОСТАВИТЬ · T — ПОВЕРНУТЬ · ESC / ПКМ — ОТМЕНА"));
            Assert.That(Do("press t", "press e", "wait 0.3"), Does.Contain("ПЛОЩАДКА · УСТАНОВЛЕНО"));
            PlacedSupply platform = Placed(SupplyItemId.Platform);
            Assert.That(platform.transform.eulerAngles.y, Is.EqualTo(45f).Within(1f));
            Assert.That(Hand.SlotItem(0), Is.Null);

            // A furnace needs a platform under it; the right button cancels.
            Do("press 2", "press e");
            Assert.That(LookAt(new Vector3(-2f, 0f, 11f)), Does.Contain("НУЖНА СВОБОДНАЯ ПЛОЩАДКА"));
            Do("press rmb", "wait 0.2");
            Assert.That(Placement.Active, Is.False);
            Assert.That(Hand.SlotItem(1).supplyItem, Is.EqualTo(SupplyItemId.Furnace));
            Do("press e");
            LookAt(new Vector3(-0.6f, 0.27f, 12.4f));
            Assert.That(Do("press e", "wait 0.3"), Does.Contain("ПЕЧЬ · УСТАНОВЛЕНО"));
            Do("press 3", "press e");
            LookAt(new Vector3(0.6f, 0.27f, 12.4f));
            Assert.That(Do("press e", "wait 0.3"), Does.Contain("ЗАРЯДНАЯ СТАНЦИЯ · УСТАНОВЛЕНО"));
            PlacedSupply furnace = Placed(SupplyItemId.Furnace), station = Placed(SupplyItemId.ChargingStation);
            Assert.That(furnace.GetComponent<PowerDevice>().kind, Is.EqualTo(PowerDeviceKind.Furnace));
            Assert.That(furnace.GetComponentsInChildren<PowerPort>().Select(p => p.displayName), Is.EqualTo(new[] { "ПЕЧЬ · ВХОД" }));
            Assert.That(station.GetComponent<PowerDevice>().kind, Is.EqualTo(PowerDeviceKind.Storage));
            Assert.That(station.GetComponentsInChildren<PowerPort>().Length, Is.EqualTo(4));
            Assert.That(station.GetComponentsInChildren<BatteryDock>().Length, Is.EqualTo(2));

            // Holding E on the deck lifts the platform with both; E sets them down elsewhere.
            LookAt(new Vector3(0f, 0.27f, 11.3f));
            Assert.That(Do("hold e", "wait 0.5"), Does.Contain("УДЕРЖИВАЙ E — ПЕРЕНЕСТИ · 5"));
            Do("wait 0.7", "release e");
            Assert.That(Placement.MovingStructure, Is.SameAs(platform));
            Assert.That(furnace.gameObject.activeSelf || station.gameObject.activeSelf, Is.False);
            Vector3 furnaceOffset = furnace.transform.position - platform.transform.position;
            LookAt(new Vector3(-3f, 0f, 9.4f));
            Assert.That(Do("press e", "wait 0.3"), Does.Contain("ОБОРУДОВАНИЕ ПЕРЕНЕСЕНО"));
            Assert.That(Vector3.Distance(platform.transform.position, new Vector3(-3f, 0.02f, 9.4f)), Is.LessThan(0.15f));
            Assert.That(furnace.gameObject.activeSelf && station.gameObject.activeSelf, Is.True);
            Assert.That(Vector3.Distance(furnace.transform.position - platform.transform.position, furnaceOffset), Is.LessThan(0.01f));
        }
    }
}
