/*
 * Drives the game with scripted input from saved checkpoints and checks the prompts shown and the
 * scene state for building: placing, turning and moving kits, mounting the solar panel, its
 * sunlight, cabling between power ports, and the refusals of Network.CanConnect. Each test edits a
 * MissionCheckpoint.Save from Checkpoint, loads it with Continue, then steps it with WalkOut,
 * WalkTo, LookAt and Do, matching the text that LookAt and Do return. Steps within a test depend
 * on their order, since each press acts on what the ones before it left selected, carried or
 * connected.
 */
using System.Linq;
using NUnit.Framework;
using UnityEngine;
using static MissionMoon.PowerPortDirection;
using static MissionMoon.SupplyItemId;

namespace MissionMoon.Tests
{
    // Placing and moving structures, the solar panel, wiring, and the rules of CanConnect.
    public sealed class BuildTests : Play
    {
        const SupplyItemId Station = SupplyItemId.ChargingStation;
        /// <summary>
        /// Single throws unless exactly one placed supply of that kind exists, so every caller
        /// assumes a lone kit of that kind in the scene.
        /// </summary>
        static PlacedSupply Placed(SupplyItemId kind) => All<PlacedSupply>().Single(p => p.kind == kind);
        /// <summary>
        /// The installed panel's child mesh named "Solar cell"; First throws if it is missing. Its
        /// up axis is what the tracking and shading checks measure against the sun direction.
        /// </summary>
        static Transform Cell => Ship.installedPanel.GetComponentsInChildren<MeshFilter>().First(f => f.name == "Solar cell").transform;

        [Test]
        public void KitsArePlacedRotatedAndMovedWithWhatStandsOnThem()
        {
            MissionCheckpoint.Save save = Checkpoint(3);
            // Item's second argument is the hand slot, so keys 1, 2 and 3 pick platform, furnace
            // and station; the furnace sitting in slot 1 after pressing 2 bears this out.
            save.items = new[] { Item(Platform, 0), Item(Furnace, 1), Item(Station, 2) };
            Continue(save);
            WalkOut(9.4f);
            Assert.That(Do("press 1", "wait 0.3"), Does.Contain("E — УСТАНОВИТЬ"));
            Do("press e");
            Assert.That(LookAt(0f, 0f, 12.4f), Does.Contain("E — ПОСТАВИТЬ · T — ПОВЕРНУТЬ · ESC / ПКМ — ОТМЕНА"));
            Assert.That(Do("press t", "press e", "wait 0.3"), Does.Contain("ПЛОЩАДКА · УСТАНОВЛЕНО"));
            PlacedSupply platform = Placed(Platform);
            // One press of T before placing must leave the platform's yaw at 45 degrees, give or
            // take one.
            Assert.That(platform.transform.eulerAngles.y, Is.EqualTo(45f).Within(1f));

            // A furnace needs a platform under it; the right button cancels.
            Do("press 2", "press e");
            Assert.That(LookAt(-2f, 0f, 11f), Does.Contain("НУЖНА СВОБОДНАЯ ПЛОЩАДКА"));
            Do("press rmb", "wait 0.2");
            // Cancelling leaves placement off and the furnace kit still in slot 1, so a cancel
            // consumes nothing.
            Assert.That(!Placement.Active && Hand.SlotItem(1).supplyItem == Furnace, Is.True);
            Do("press e");
            LookAt(-0.6f, 0.27f, 12.4f);
            Assert.That(Do("press e", "wait 0.3"), Does.Contain("ПЕЧЬ · УСТАНОВЛЕНО"));
            Do("press 3", "press e");
            LookAt(0.6f, 0.27f, 12.4f);
            Assert.That(Do("press e", "wait 0.3"), Does.Contain("ЗАРЯДНАЯ СТАНЦИЯ · УСТАНОВЛЕНО").And.Contain("ЭНЕРГИЯ"));
            PlacedSupply furnace = Placed(Furnace), station = Placed(Station);
            // The station's Output port with index 2 reports a Storage device, so one placed kit
            // can carry ports of different devices.
            Assert.That(Port(furnace, Input).device.kind + " " + Port(station, Output, 2).device.kind, Is.EqualTo("Furnace Storage"));
            Assert.That(station.GetComponentsInChildren<BatteryDock>().Length, Is.EqualTo(2));

            // Holding E on the deck lifts the platform with both; E sets them down elsewhere.
            LookAt(0f, 0.27f, 11.3f);
            // The hold runs 1.2 s in all (0.5 then 0.7) before release; the prompt is read after
            // the first 0.5 s.
            Assert.That(Do("hold e", "wait 0.5"), Does.Contain("УДЕРЖИВАЙ E — ПЕРЕНЕСТИ · 5"));
            Do("wait 0.7", "release e");
            Assert.That(Placement.MovingStructure, Is.SameAs(platform));
            Assert.That(furnace.gameObject.activeSelf || station.gameObject.activeSelf, Is.False);
            // The furnace's offset from the platform before the move, compared afterwards to show
            // the load kept its place on the platform within 1 cm.
            Vector3 offset = furnace.transform.position - platform.transform.position;
            LookAt(-3f, 0f, 9.4f);
            Assert.That(Do("press e", "wait 0.3"), Does.Contain("ОБОРУДОВАНИЕ ПЕРЕНЕСЕНО"));
            Assert.That(Vector3.Distance(platform.transform.position, new Vector3(-3f, 0.02f, 9.4f)), Is.LessThan(0.15f));
            Assert.That(furnace.gameObject.activeSelf && station.gameObject.activeSelf, Is.True);
            Assert.That(Vector3.Distance(furnace.transform.position - platform.transform.position, offset), Is.LessThan(0.01f));
        }

        [Test]
        public void ThePanelIsTakenMountedOnAPlatformAndLiftedAgain()
        {
            MissionCheckpoint.Save save = Checkpoint(3);
            save.loosePanel = Pose(1.5f, 0.12f, 10.5f, 30f);
            save.structures = new[] { Put(Platform, 0f, 0.02f, 13f) };
            Continue(save);
            WalkOut(9.4f);
            Assert.That(Do("wait 0.2"), Does.Contain("E — ЗАБРАТЬ СОЛНЕЧНУЮ ПАНЕЛЬ"));
            Do("press e", "wait 1.2");
            Assert.That(Ship.Carrying, Is.True);
            Assert.That(LookAt(0f, 0.27f, 12.2f), Does.Contain("Установи панель на свободную площадку").And.Contain("E — УСТАНОВИТЬ НА ПЛОЩАДКУ"));
            Assert.That(Do("press e", "wait 1.2"), Does.Contain("ПЕРЕПЛАВИТЬ РУДУ"));
            Assert.That(Ship.PanelInstalled, Is.True);
            Assert.That(Vector3.Distance(Ship.installedPanel.transform.position, Placed(Platform).Surface), Is.LessThan(1f), "seated on the platform");

            // In sunlight it generates, the ship's display shows the network and the tracker turns it to the sun.
            Assert.That(Ship.installedPanel.GetComponent<PowerDevice>().Generation, Is.GreaterThan(1f));
            Assert.That(Ship.powerDisplay.text, Does.StartWith("СЕТЬ ВКЛ. · "));
            // The dot product of the cell's up axis with the sun direction is the cosine of the
            // angle between them, so a larger value after 2 s, say 0.7 rising to 0.9, means the
            // tracker turned the cell toward the sun.
            float before = Vector3.Dot(Cell.up, LunarDayNight.Instance.SunDirection);
            Do("wait 2");
            Assert.That(Vector3.Dot(Cell.up, LunarDayNight.Instance.SunDirection), Is.GreaterThan(before));

            // Holding E beside it, looking away from it, lifts it again.
            WalkTo(0f, 10.8f);
            LookAt(-3f, 0f, 10.8f);
            Assert.That(Do("hold e", "wait 0.5"), Does.Contain("E — УДЕРЖИВАТЬ ДЛЯ ПЕРЕНОСА · "));
            Do("wait 0.6", "release e");
            Assert.That(Ship.Carrying && !Ship.PanelInstalled && !Ship.installedPanel.activeSelf, Is.True);
        }

        [Test]
        public void TheCellGeneratesOnlyWhileItSeesTheSun()
        {
            MissionCheckpoint.Save save = Checkpoint(5);
            // A day phase of 0.8 leaves the cell without sun, so generation is zero and the
            // display and goal say so.
            save.daylightPhase = 0.8f;
            Continue(save);
            PowerDevice solar = Ship.installedPanel.GetComponent<PowerDevice>();
            Assert.That(solar.Generation, Is.Zero);
            Assert.That(Ship.powerDisplay.text, Is.EqualTo("НЕТ ГЕНЕРАЦИИ"));
            Assert.That(Ship.Goal, Does.StartWith("Затмение"));
            LunarDayNight.Instance.phase = 0.15f;
            Do("wait 0.3");
            Assert.That(solar.Sunlight, Is.GreaterThan(0.2f));

            // A body between the cell and the Sun shades it.
            Transform shade = GameObject.CreatePrimitive(PrimitiveType.Cube).transform;
            // A 2.5 m cube centred 3 m out along the sun direction spans 1.75 m to 4.25 m from the
            // cell on that line, so it lies between cell and sun.
            shade.position = Cell.position + LunarDayNight.Instance.SunDirection * 3f;
            shade.localScale = Vector3.one * 2.5f;
            Do("wait 0.3");
            Assert.That(solar.Generation, Is.Zero);
            Assert.That(Ship.Goal, Does.StartWith("Панель в тени"));
        }

        [Test]
        public void CablesRunFromPortToPortWithinEightMetresAndPowerTheFurnace()
        {
            MissionCheckpoint.Save save = Checkpoint(4);
            // Four platforms, with furnaces on those at x 2.6 and x 10 and the station on the one
            // at x -3; the panel goes on the empty one at x 0, about 2.6 m from the near furnace
            // and about 10.2 m, √(10² + 2²), from the far one.
            save.structures = new[]
            {
                Put(Platform, 0f, 0.02f, 13f), Put(Platform, 2.6f, 0.02f, 13f), Put(Platform, -3f, 0.02f, 13f), Put(Platform, 10f, 0.02f, 11f),
                Put(Furnace, 2.6f, 0.29f, 13f, 90f), Put(Station, -3f, 0.29f, 13f, 90f), Put(Furnace, 10f, 0.29f, 11f, 90f),
            };
            Continue(save);
            // Sorted by x, so furnaces[0] is the near one at 2.6 and furnaces[1] the far one at
            // 10, each reduced to its Input port.
            PowerPort[] furnaces = All<PlacedSupply>().Where(p => p.kind == Furnace).OrderBy(p => p.transform.position.x).Select(p => Port(p, Input)).ToArray();
            PowerPort near = furnaces[0], far = furnaces[1], station = Port(Placed(Station), Input);
            WalkOut(9.4f);
            WalkTo(-1.5f, 10.8f);
            LookAt(0f, 0.27f, 12.2f);
            Do("press e", "wait 1.2");
            PowerPort panel = Ship.installedPanel.GetComponentInChildren<PowerPort>();

            // E on the panel's port runs a cable; E on the station's input connects them.
            Assert.That(LookAt(panel.Position), Does.Contain("E — ПРОТЯНУТЬ ПРОВОД · ПАНЕЛЬ · ВЫХОД"));
            Assert.That(Do("press e", "wait 0.1"), Does.Contain("НУЖНО ДРУГОЕ УСТРОЙСТВО · ПКМ — ОТМЕНА"), "its own port");
            Assert.That(LookAt(station.Position), Does.Contain("E — ПОДКЛЮЧИТЬ · ").And.Contain(" / 8 м · ПКМ — ОТМЕНА"));
            Assert.That(Do("press e", "wait 0.2"), Does.Contain("ПРОВОД ПОДКЛЮЧЁН"));
            // A connection shows as both ports holding the same non-null cable.
            Assert.That(panel.Cable, Is.SameAs(station.Cable).And.Not.Null);

            // From the furnace the panel's port is taken; E on it there unplugs the cable.
            WalkTo(1.2f, 10.8f);
            LookAt(near.Position);
            Do("press e");
            Assert.That(LookAt(panel.Position), Does.Contain("РАЗЪЁМ УЖЕ ЗАНЯТ · ПКМ — ОТМЕНА"));
            Assert.That(Do("press rmb", "wait 0.1"), Does.Contain("E — ОТСОЕДИНИТЬ ПРОВОД"));
            Assert.That(Do("press e", "wait 0.1"), Does.Contain("ПРОВОД ОТСОЕДИНЁН"));
            Assert.That(Network.Cables, Is.Empty);

            // Carried to a furnace more than 8 m away the cable does not reach.
            Do("press e");
            WalkTo(10f, 8.8f);
            Assert.That(LookAt(far.Position), Does.Contain("ПРОВОД ДЛИННЕЕ 8 м · ПКМ — ОТМЕНА"));
            Assert.That(Do("press e", "wait 0.1"), Does.Contain("ПРОВОД ДЛИННЕЕ 8 м"));
            Assert.That(far.Cable, Is.Null);

            // Panel to the near furnace: the network powers it.
            Do("press rmb");
            WalkTo(1.2f, 10.8f);
            LookAt(panel.Position);
            Do("press e");
            LookAt(near.Position);
            Assert.That(Do("press e", "wait 0.2"), Does.Contain("ПРОВОД ПОДКЛЮЧЁН"));
            Assert.That(near.device.Powered && near.device.NetworkGeneration > 0f && !far.device.Powered, Is.True);

            // Lifting the furnace's platform unplugs its cable; cancelling the move plugs it back.
            WalkTo(3.8f, 10.8f);
            LookAt(3.4f, 0.27f, 12.2f);
            Do("hold e", "wait 1.2", "release e");
            // MovingStructure converts to bool through Unity's object test, so this requires a
            // structure in motion and no cables left.
            Assert.That(Placement.MovingStructure && Network.Cables.Count == 0, Is.True);
            Do("press rmb", "wait 0.2");
            Assert.That(near.Cable && near.Cable == panel.Cable && near.device.Powered, Is.True);
        }

        [Test]
        public void CanConnectRefusesEachWrongPairing()
        {
            MissionCheckpoint.Save save = Checkpoint(5);
            save.panel = Pose(7f, 0f, 6f);
            // Panel at (7, 0, 6), stations at x 12 and 14 on z 6, furnaces at x 12 and 14 on z 9;
            // the panel is 5 m from the first station and that station 3 m from the first furnace,
            // both within 8 m.
            save.structures = new[] { Put(Station, 12f, 0.02f, 6f), Put(Station, 14f, 0.02f, 6f), Put(Furnace, 12f, 0.02f, 9f), Put(Furnace, 14f, 0.02f, 9f) };
            Continue(save);
            // Sorting by z then x gives at[0] station x 12, at[1] station x 14, at[2] furnace x
            // 12, at[3] furnace x 14.
            PlacedSupply[] at = All<PlacedSupply>().OrderBy(p => p.transform.position.z).ThenBy(p => p.transform.position.x).ToArray();
            PowerPort In(int i) => Port(at[i], Input);
            PowerPort Out(int i, int n = 0) => Port(at[i], Output, n);
            PowerPort panel = Ship.installedPanel.GetComponentInChildren<PowerPort>();
            // Returns CanConnect's reason text and drops its result, so the asserts compare
            // messages alone.
            string Reason(PowerPort a, PowerPort b) { Network.CanConnect(a, b, out string reason); return reason; }

            Assert.That(Reason(null, In(2)), Is.EqualTo("ВЫБЕРИТЕ РАЗЪЁМ"));
            Assert.That(Reason(In(0), Out(0)), Is.EqualTo("НУЖНО ДРУГОЕ УСТРОЙСТВО"));
            Assert.That(Reason(Out(0), Out(0, 1)), Is.EqualTo("НУЖНО ДРУГОЕ УСТРОЙСТВО"));
            Assert.That(Reason(panel, Out(0)), Is.EqualTo("СОЕДИНИТЕ ВЫХОД СО ВХОДОМ"));
            Assert.That(Reason(In(2), In(0)), Is.EqualTo("СОЕДИНИТЕ ВЫХОД СО ВХОДОМ"));
            Assert.That(Reason(Out(0), In(1)), Is.EqualTo("ВХОД СТАНЦИИ ПОДКЛЮЧАЕТСЯ К СОЛНЕЧНОЙ ПАНЕЛИ"));
            Assert.That(Network.TryConnect(In(0), panel, out _), Is.True, "either end may come first");
            // With the panel now cabled to station 0, its port is taken, so station 1 cannot use
            // it.
            Assert.That(Reason(panel, In(1)), Is.EqualTo("РАЗЪЁМ УЖЕ ЗАНЯТ"));
            Assert.That(Reason(Out(0), In(2)), Is.Empty, "the station feeds a furnace");

            // No catalog device past the station has both an input and an output; two furnaces given outputs can close a ring.
            PowerPort Extra(int i) => Network.AddPort(at[i].GetComponent<PowerDevice>(), at[i].transform.position + Vector3.up, Vector3.back, Output, "test");
            // Each Extra call gives a furnace's device a new Output port 1 m above it, facing
            // back; firstOut is on at[2], secondOut on at[3].
            PowerPort firstOut = Extra(2), secondOut = Extra(3);
            Assert.That(Network.TryConnect(firstOut, In(3), out _), Is.True);
            // at[2] already feeds at[3], so at[3] feeding at[2] would make a loop and is refused.
            Assert.That(Reason(secondOut, In(2)), Is.EqualTo("НЕЛЬЗЯ ЗАМКНУТЬ ЦЕПЬ В КОЛЬЦО"));
        }
    }
}
