using System;
using System.IO;
using System.Linq;
using MissionMoon.Player;
using NUnit.Framework;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MissionMoon.Tests
{
    // Play with a user's moves out on the surface: look at a point, walk to it, continue from a save.
    public abstract class FieldPlay : Play
    {
        protected static MoonCrashDirector Director => Object.FindAnyObjectByType<MoonCrashDirector>();
        protected static Transform Body => Director.player.transform;
        protected static LunarEconomy Economy => Director.GetComponent<LunarEconomy>();
        protected static RightHandInventory Hand => Director.player.GetComponent<RightHandInventory>();

        // Turns the view with typed mouse moves until its centre points at the target.
        protected string LookAt(Vector3 target)
        {
            Transform eye = Camera.main.transform; Vector3 d = target - eye.position;
            float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, pitch = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
            float dx = Mathf.DeltaAngle(eye.eulerAngles.y, yaw) / 0.095f, dy = -Mathf.DeltaAngle(eye.eulerAngles.x, pitch) / 0.095f;
            return Do(FormattableString.Invariant($"look {dx:0.##} {dy:0.##}"), "wait 0.1");
        }

        // Holds W, looking level towards the point, until the player stands there.
        protected void WalkTo(float x, float z)
        {
            LookAt(new Vector3(x, Camera.main.transform.position.y, z));
            host.Run("hold w");
            for (int i = 0; i < 1800 && new Vector2(x - Body.position.x, z - Body.position.z).magnitude > 0.1f; i++) host.Frames(1);
            Do("release w", "wait 0.2");
        }

        // Opens the hatch and steps out north of the lander.
        protected void LeaveCabin(float z = 8f) { Do("press f", "wait 2.5"); WalkTo(0f, z); }

        // Writes a small checkpoint, starts the program again and continues from the menu, as a user who saved would.
        protected void Continue(MissionCheckpoint.Save save)
        {
            File.WriteAllText(MissionCheckpoint.SavePath, JsonUtility.ToJson(save));
            Game.Start();
            Do("click Продолжить", "wait 1");
        }

        protected static MissionCheckpoint.Pose Pose(Vector3 at, float yaw = 0f)
        {
            var pose = JsonUtility.FromJson<MissionCheckpoint.Pose>("{}");
            pose.position = at; pose.rotation = Quaternion.Euler(0f, yaw, 0f);
            return pose;
        }

        protected static MissionCheckpoint.Item Item(SupplyItemId kind, int slot = -1, Vector3 at = default) =>
            new MissionCheckpoint.Item { kind = kind, name = kind.ToString(), pose = Pose(at), slot = slot };

        protected static MissionCheckpoint.Structure Structure(SupplyItemId kind, float x, float z, float yaw = 0f) =>
            new MissionCheckpoint.Structure { kind = kind, pose = Pose(new Vector3(x, 0.02f, z), yaw) };

        // Air and rover missions done, daylight; the panel carried or mounted when asked.
        protected static MissionCheckpoint.Save Save(int ore, bool panelCarried = false, bool panelMounted = false) => new MissionCheckpoint.Save
        {
            scene = MissionCheckpoint.MissionScenePath, nextMission = panelMounted ? 5 : panelCarried ? 4 : 3, ore = ore, daylightPhase = 0.15f,
            flags = new[] { true, true, panelCarried || panelMounted, panelMounted, false, false, false, false, false }, repairs = new bool[5],
            filterInstalled = true, filter = Pose(Vector3.zero), panelCarrying = panelCarried, panelInstalled = panelMounted,
            panel = Pose(MoonCrashScene.PanelSocketSite), loosePanel = Pose(MoonCrashScene.LoosePanelSite), rover = Pose(MoonCrashScene.RoverSite, 225f),
            items = new MissionCheckpoint.Item[0], structures = new MissionCheckpoint.Structure[0], wires = new MissionCheckpoint.Wire[0],
        };
    }

    // J10 mining and the inventory, J11 the tablet and deliveries, and LunarEconomy's rules.
    public sealed class SupplyTests : FieldPlay
    {
        static Transform Rock(int number) => Object.FindObjectsByType<LunarRock>(FindObjectsSortMode.None).First(r => r.name == $"Iron ore rock {number:00}").transform;

        [Test]
        public void ThePickaxeMinesOreThatECollectsAndQThrowsTheHeldItem()
        {
            Do("click Новая игра", "wait 2", "press space", "wait 1");
            LeaveCabin(9f);
            WalkTo(10.1f, -9f);
            LookAt(Rock(5).position);
            Assert.That(Do("press lmb", "wait 0.4", "press lmb", "wait 0.4"), Does.Contain("ЛКМ — УДАРИТЬ КИРКОЙ · 2/3"));
            Assert.That(Do("press lmb", "wait 2"), Does.Contain("E — ВЗЯТЬ РУДУ"));
            Assert.That(Object.FindObjectsByType<CarryableItem>(FindObjectsSortMode.None).Count(i => i.material == IronMaterial.Ore), Is.EqualTo(3));
            Assert.That(Do("press e", "wait 0.3"), Does.Contain("РУДА +1").And.Contain("×1"));
            Assert.That(Economy.RawIron, Is.EqualTo(1));

            // An empty hand at a fresh rock: the pickaxe is needed.
            Do("press 1");
            WalkTo(10.3f, -7.5f);
            Assert.That(LookAt(Rock(9).position), Does.Contain("ЖЕЛЕЗНАЯ РУДА · НУЖНА КИРКА"));
            Do("press 3");
            CarryableItem pickaxe = Hand.SlotItem(2);
            Assert.That(pickaxe.displayName, Is.EqualTo("Кирка"));

            // A tap tosses it at the feet; E takes it back; a held Q throws it far.
            LookAt(Body.position + Body.forward * 2f);
            Do("press q", "wait 2");
            Assert.That(pickaxe.Stored, Is.False);
            Assert.That(Vector3.Distance(pickaxe.transform.position, Body.position), Is.LessThan(2.2f));
            Assert.That(Do("press e", "wait 0.3"), Does.Contain("Кирка"));
            Assert.That(Hand.SlotItem(2), Is.SameAs(pickaxe));
            WalkTo(10f, -16f);
            LookAt(Body.position + Body.forward * 10f + Vector3.up * 1.4f);
            Do("hold q", "wait 1.4");
            Assert.That(Hand.ThrowCharge01, Is.EqualTo(1f).Within(1e-4));
            Do("release q", "wait 4");
            Assert.That(Vector3.Distance(pickaxe.transform.position, Body.position), Is.GreaterThan(10f));
            Assert.That(Hand.SlotItem(2), Is.Null);
        }
        [Test]
        public void AFullHandRefusesAnotherItemUntilQFreesASlot()
        {
            MissionCheckpoint.Save save = Save(0);
            save.items = new[] { Item(SupplyItemId.Hammer, 0), Item(SupplyItemId.Drill, 1), Item(SupplyItemId.Battery, 2), Item(SupplyItemId.Medkit, -1, new Vector3(0.5f, 0.6f, 0.2f)) };
            Continue(save);
            Assert.That(Do("wait 0.5"), Does.Contain("ИНВЕНТАРЬ ПОЛОН · Q — БРОСИТЬ ПРЕДМЕТ").And.Contain("Молоток").And.Contain("Дрель"));
            Do("press e", "wait 0.2");
            Assert.That(Hand.SlotItem(0).supplyItem, Is.EqualTo(SupplyItemId.Hammer));
            Do("press 2", "press q", "wait 1.5");
            Assert.That(Hand.SlotItem(1), Is.Null);
            Do("press 3");
            Assert.That(Do("wait 0.2"), Does.Contain("E — ВЗЯТЬ"));
            Do("press e", "wait 0.2");
            Assert.That(Hand.SlotItem(1).supplyItem, Is.EqualTo(SupplyItemId.Medkit), "E fills the free slot and selects it");
            Assert.That(Hand.Selected, Is.EqualTo(1));
        }

        [Test]
        public void TheTabletOrdersWhatTheOrePaysForAndTheCourierDropsIt()
        {
            Continue(Save(4));
            Assert.That(Do("press tab", "wait 0.5"), Does.Contain("КАТАЛОГ  /  ОРБИТАЛЬНАЯ ДОСТАВКА").And.Contain("ПЛОЩАДКА").And.Contain("×4"));
            Assert.That(Do("press enter", "wait 0.3"), Does.Contain("ДОСТАВКА ЧЕРЕЗ 30 с").And.Contain("×2"));
            Do("press d", "press enter", "wait 0.2");
            Assert.That(Economy.RawIron, Is.EqualTo(2), "the furnace waits for the platform's delivery");
            string closed = Do("press tab", "wait 5");
            Assert.That(closed, Does.Not.Contain("КАТАЛОГ").And.Contain("ДОСТАВКА ЧЕРЕЗ 25 с"));
            Assert.That(Do("wait 26"), Does.Contain("ГРУЗ ДОСТАВЛЕН · НЛО УЛЕТАЕТ"));
            Do("wait 4");
            CarryableItem kit = Object.FindObjectsByType<CarryableItem>(FindObjectsSortMode.None).Single(i => i.supplyItem == SupplyItemId.Platform);
            Assert.That(kit.Stored, Is.False);
            Assert.That(kit.transform.position.y, Is.LessThan(0.5f), "it lies on the ground");
            Assert.That(Vector3.Distance(kit.transform.position, Body.position), Is.EqualTo(7f).Within(1f));
            Assert.That(Economy.DeliveryBusy, Is.False);
            Assert.That(Do("press tab", "press right", "press d", "press enter", "wait 0.2"), Does.Contain("НЕ ХВАТАЕТ СЛИТКОВ"));
            Assert.That(Economy.RawIron, Is.EqualTo(2), "the battery is paid in ingots");
        }
        [Test]
        public void CanOrderTrySpendAndTheRefundFollowTheBalances()
        {
            MissionCheckpoint.Save save = Save(3);
            save.ingots = 1;
            save.structures = new[] { Structure(SupplyItemId.Platform, 0f, -9f) };
            Continue(save);
            LunarEconomy economy = Economy;
            SupplyCatalog catalog = economy.Catalog;
            int Index(SupplyItemId id) => Array.FindIndex(catalog.products, p => p.id == id);
            string Reason(int index) { economy.CanOrder(index, out string reason); return reason; }

            Assert.That(Reason(-1), Is.EqualTo("ТОВАР НЕДОСТУПЕН"));
            Assert.That(Reason(catalog.products.Length), Is.EqualTo("ТОВАР НЕДОСТУПЕН"));
            Assert.That(economy.CanOrder(Index(SupplyItemId.Hammer), out _), Is.True, "one ingot pays for the hammer");
            Assert.That(economy.TrySpend(IronMaterial.Ore, 0), Is.False);
            Assert.That(economy.TrySpend(IronMaterial.Ore, 4), Is.False);
            Assert.That(economy.TrySpend(IronMaterial.Ore, 2) && economy.TrySpend(IronMaterial.Ingot, 1), Is.True);
            Assert.That(economy.RawIron + "/" + economy.Ingots, Is.EqualTo("1/0"));
            Assert.That(economy.TrySpend(IronMaterial.Ingot, 1), Is.False);
            Assert.That(Reason(Index(SupplyItemId.Furnace)), Is.EqualTo("НЕ ХВАТАЕТ РУДЫ"));
            Assert.That(Reason(Index(SupplyItemId.Hammer)), Is.EqualTo("НЕ ХВАТАЕТ СЛИТКОВ"));

            // A placed platform takes the delivery; a busy courier refuses the next order.
            Assert.That(economy.TryOrder(Index(SupplyItemId.Medkit)), Is.True);
            Assert.That(Reason(Index(SupplyItemId.Medkit)), Is.EqualTo("ДОЖДИТЕСЬ ДОСТАВКИ"));
            Do("wait 31");
            CarryableItem medkit = Object.FindObjectsByType<CarryableItem>(FindObjectsSortMode.None).Single(i => i.supplyItem == SupplyItemId.Medkit);
            PlacedSupply platform = Object.FindAnyObjectByType<PlacedSupply>();
            Assert.That(Vector2.Distance(new Vector2(medkit.transform.position.x, medkit.transform.position.z), new Vector2(0f, -9f)), Is.LessThan(0.3f));
            Assert.That(medkit.transform.position.y, Is.GreaterThan(platform.Surface.y - 0.01f), "it rests on the deck");

            // A courier lost on the way gives the ore back.
            Do("wait 3");
            economy.RestoreBalances(1, 0, 0);
            Assert.That(economy.TryOrder(Index(SupplyItemId.Medkit)), Is.True);
            Assert.That(economy.RawIron, Is.Zero);
            Object.Destroy(Object.FindObjectsByType<SaucerCourierVisual>(FindObjectsSortMode.None).Single().gameObject);
            Assert.That(Do("wait 0.1"), Does.Contain("ДОСТАВКА ПРЕРВАНА · ОПЛАТА ВОЗВРАЩЕНА"));
            Assert.That(economy.RawIron, Is.EqualTo(1));
            Assert.That(economy.DeliveryBusy, Is.False);

            // An asset without a courier or without a price cannot take orders.
            SupplyCatalog broken = ScriptableObject.CreateInstance<SupplyCatalog>();
            broken.products = new[]
            {
                new SupplyCatalog.Product { id = SupplyItemId.Medkit, price = 1, payment = IronMaterial.Ore, itemPrefab = catalog.Find(SupplyItemId.Medkit).itemPrefab },
                new SupplyCatalog.Product { id = SupplyItemId.Medkit, price = 1, payment = IronMaterial.None, itemPrefab = catalog.Find(SupplyItemId.Medkit).itemPrefab },
            };
            Art.Set(economy, "catalog", broken);
            Assert.That(Reason(0), Is.EqualTo("ДОСТАВКА НЕ НАСТРОЕНА"));
            broken.saucerPrefab = catalog.saucerPrefab;
            Assert.That(Reason(1), Is.EqualTo("ЦЕНА НЕ НАСТРОЕНА"));
            Assert.That(Reason(0), Is.Empty);
        }
    }
}
