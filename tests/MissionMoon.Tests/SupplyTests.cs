using System;
using System.IO;
using System.Linq;
using MissionMoon.Player;
using NUnit.Framework;
using UnityEngine;
using static MissionMoon.SupplyItemId;
using Object = UnityEngine.Object;

namespace MissionMoon.Tests
{
    // Play with a user's moves on the surface: look at a point, walk to it, continue from a save.
    public abstract class FieldPlay : Play
    {
        protected static MoonCrashDirector Director => Object.FindAnyObjectByType<MoonCrashDirector>();
        protected static Transform Body => Director.player.transform;
        protected static LunarEconomy Economy => Director.GetComponent<LunarEconomy>();
        protected static RightHandInventory Hand => Director.player.GetComponent<RightHandInventory>();
        protected static T[] All<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsSortMode.None);

        // Typed mouse moves that turn the view's centre onto the point.
        protected string LookAt(float x, float y, float z)
        {
            Transform eye = Camera.main.transform; Vector3 d = new Vector3(x, y, z) - eye.position;
            float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, pitch = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
            float dx = Mathf.DeltaAngle(eye.eulerAngles.y, yaw) / 0.095f, dy = -Mathf.DeltaAngle(eye.eulerAngles.x, pitch) / 0.095f;
            return Do(FormattableString.Invariant($"look {dx:0.##} {dy:0.##}"), "wait 0.1");
        }
        protected string LookAt(Vector3 at) => LookAt(at.x, at.y, at.z);

        // Holds W, looking level towards the point, until the player stands there.
        protected void WalkTo(float x, float z)
        {
            LookAt(x, Camera.main.transform.position.y, z);
            host.Run("hold w");
            for (int i = 0; i < 1800 && new Vector2(x - Body.position.x, z - Body.position.z).magnitude > 0.1f; i++) host.Frames(1);
            Do("release w", "wait 0.2");
        }

        // Opens the hatch and steps out north of the lander.
        protected void LeaveCabin(float z = 9.4f) { Do("press f", "wait 2.5"); WalkTo(0f, z); }

        // Writes a small save, starts the program again and continues it from the menu.
        protected void Continue(MissionCheckpoint.Save save)
        {
            File.WriteAllText(MissionCheckpoint.SavePath, JsonUtility.ToJson(save));
            Game.Start();
            Do("click Продолжить", "wait 1");
        }

        protected static MissionCheckpoint.Pose Pose(float x, float y, float z, float yaw = 0f)
        {
            var pose = JsonUtility.FromJson<MissionCheckpoint.Pose>("{}");
            pose.position = new Vector3(x, y, z); pose.rotation = Quaternion.Euler(0f, yaw, 0f);
            return pose;
        }
        static MissionCheckpoint.Pose Pose(Vector3 at, float yaw = 0f) => Pose(at.x, at.y, at.z, yaw);

        protected static MissionCheckpoint.Item Item(SupplyItemId kind, int slot = -1, float x = 0f, float y = 0f, float z = 0f) =>
            new MissionCheckpoint.Item { kind = kind, name = kind.ToString(), pose = Pose(x, y, z), slot = slot };

        protected static MissionCheckpoint.Structure Put(SupplyItemId kind, float x, float z, float yaw = 0f, float y = 0.02f) =>
            new MissionCheckpoint.Structure { kind = kind, pose = Pose(x, y, z, yaw) };

        // Air and rover missions done, in daylight; the panel carried or mounted when asked.
        protected static MissionCheckpoint.Save Save(int ore, bool carried = false, bool mounted = false) => new MissionCheckpoint.Save
        {
            scene = MissionCheckpoint.MissionScenePath, nextMission = mounted ? 5 : carried ? 4 : 3, ore = ore, daylightPhase = 0.15f,
            flags = new[] { true, true, carried || mounted, mounted, false, false, false, false, false }, repairs = new bool[5],
            filterInstalled = true, filter = Pose(0, 0, 0), panelCarrying = carried, panelInstalled = mounted,
            panel = Pose(MoonCrashScene.PanelSocketSite), loosePanel = Pose(MoonCrashScene.LoosePanelSite), rover = Pose(MoonCrashScene.RoverSite, 225f),
            items = new MissionCheckpoint.Item[0], structures = new MissionCheckpoint.Structure[0],
        };
    }

    // J10 mining and the inventory, J11 the tablet and deliveries, and LunarEconomy's rules.
    public sealed class SupplyTests : FieldPlay
    {
        static Vector3 Rock(int n) => All<LunarRock>().First(r => r.name == $"Iron ore rock {n:00}").transform.position;

        [Test]
        public void ThePickaxeMinesOreThatECollectsAndQThrowsTheHeldItem()
        {
            Do("click Новая игра", "wait 2", "press space", "wait 1");
            LeaveCabin(9f);
            WalkTo(10.1f, -9f);
            LookAt(Rock(5));
            Assert.That(Do("press lmb", "wait 0.4", "press lmb", "wait 0.4"), Does.Contain("ЛКМ — УДАРИТЬ КИРКОЙ · 2/3"));
            Assert.That(Do("press lmb", "wait 2"), Does.Contain("E — ВЗЯТЬ РУДУ"));
            Assert.That(All<CarryableItem>().Count(i => i.material == IronMaterial.Ore), Is.EqualTo(3));
            Assert.That(Do("press e", "wait 0.3"), Does.Contain("РУДА +1").And.Contain("×1"));

            // An empty hand at a fresh rock: the pickaxe is needed.
            Do("press 1");
            WalkTo(10.3f, -7.5f);
            Assert.That(LookAt(Rock(9)), Does.Contain("ЖЕЛЕЗНАЯ РУДА · НУЖНА КИРКА"));
            Do("press 3");
            CarryableItem pickaxe = Hand.SlotItem(2);

            // A tap tosses it at the feet; E takes it back; a held Q throws it far.
            LookAt(Body.position + Body.forward * 2f);
            Do("press q", "wait 2");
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
            save.items = new[] { Item(Hammer, 0), Item(Drill, 1), Item(Battery, 2), Item(Medkit, -1, 0.5f, 0.6f, 0.2f) };
            Continue(save);
            Assert.That(Do("wait 0.5"), Does.Contain("ИНВЕНТАРЬ ПОЛОН · Q — БРОСИТЬ ПРЕДМЕТ").And.Contain("Молоток").And.Contain("Дрель"));
            Do("press e", "wait 0.2");
            Assert.That(All<CarryableItem>().Single(i => i.supplyItem == Medkit).Stored, Is.False, "E takes nothing");
            Do("press 2", "press q", "wait 1.5");
            Assert.That(Hand.SlotItem(1), Is.Null);
            Assert.That(Do("press 3", "wait 0.2"), Does.Contain("E — ВЗЯТЬ"));
            Do("press e", "wait 0.2");
            Assert.That(Hand.SlotItem(Hand.Selected).supplyItem, Is.EqualTo(Medkit), "E fills the free slot");
        }

        [Test]
        public void TheTabletOrdersWhatTheOrePaysForAndTheCourierDropsIt()
        {
            Continue(Save(4));
            Assert.That(Do("press tab", "wait 0.5"), Does.Contain("КАТАЛОГ  /  ОРБИТАЛЬНАЯ ДОСТАВКА").And.Contain("ПЛОЩАДКА").And.Contain("×4"));
            Assert.That(Do("press enter", "wait 0.3"), Does.Contain("ДОСТАВКА ЧЕРЕЗ 30 с").And.Contain("×2"));
            Do("press d", "press enter", "wait 0.2");
            Assert.That(Economy.RawIron, Is.EqualTo(2), "the furnace waits for the platform's delivery");
            Assert.That(Do("press tab", "wait 5"), Does.Not.Contain("КАТАЛОГ").And.Contain("ДОСТАВКА ЧЕРЕЗ 25 с"));
            Assert.That(Do("wait 26"), Does.Contain("ГРУЗ ДОСТАВЛЕН · НЛО УЛЕТАЕТ"));
            Do("wait 4");
            CarryableItem kit = All<CarryableItem>().Single(i => i.supplyItem == Platform);
            Assert.That(kit.transform.position.y, Is.LessThan(0.5f), "on the ground");
            Assert.That(Vector3.Distance(kit.transform.position, Body.position), Is.EqualTo(7f).Within(1f));
            Assert.That(Do("press tab", "press right", "press d", "press enter", "wait 0.2"), Does.Contain("НЕ ХВАТАЕТ СЛИТКОВ"));
            Assert.That(Economy.RawIron, Is.EqualTo(2), "the battery is paid in ingots");
        }

        [Test]
        public void CanOrderTrySpendAndTheRefundFollowTheBalances()
        {
            MissionCheckpoint.Save save = Save(3);
            save.ingots = 1;
            save.structures = new[] { Put(Platform, 0f, -9f) };
            Continue(save);
            LunarEconomy economy = Economy;
            SupplyCatalog catalog = economy.Catalog;
            int Index(SupplyItemId id) => Array.FindIndex(catalog.products, p => p.id == id);
            string Reason(int index) { economy.CanOrder(index, out string reason); return reason; }

            Assert.That(Reason(catalog.products.Length), Is.EqualTo("ТОВАР НЕДОСТУПЕН"));
            Assert.That(Reason(Index(Hammer)), Is.Empty, "one ingot pays for the hammer");
            Assert.That(economy.TrySpend(IronMaterial.Ore, 0) || economy.TrySpend(IronMaterial.Ore, 4), Is.False);
            Assert.That(economy.TrySpend(IronMaterial.Ore, 2) && economy.TrySpend(IronMaterial.Ingot, 1), Is.True);
            Assert.That(economy.RawIron + "/" + economy.Ingots, Is.EqualTo("1/0"));
            Assert.That(economy.TrySpend(IronMaterial.Ingot, 1), Is.False);
            Assert.That(Reason(Index(Furnace)), Is.EqualTo("НЕ ХВАТАЕТ РУДЫ"));
            Assert.That(Reason(Index(Hammer)), Is.EqualTo("НЕ ХВАТАЕТ СЛИТКОВ"));

            // A placed platform takes the delivery; a busy courier refuses the next order.
            Assert.That(economy.TryOrder(Index(Medkit)), Is.True);
            Assert.That(Reason(Index(Medkit)), Is.EqualTo("ДОЖДИТЕСЬ ДОСТАВКИ"));
            Do("wait 31");
            Vector3 medkit = All<CarryableItem>().Single(i => i.supplyItem == Medkit).transform.position;
            Assert.That(Vector2.Distance(new Vector2(medkit.x, medkit.z), new Vector2(0f, -9f)), Is.LessThan(0.3f));
            Assert.That(medkit.y, Is.GreaterThan(All<PlacedSupply>()[0].Surface.y - 0.01f), "it rests on the deck");

            // A courier lost on the way gives the ore back.
            Do("wait 3");
            economy.RestoreBalances(1, 0, 0);
            Assert.That(economy.TryOrder(Index(Medkit)) && economy.RawIron == 0, Is.True);
            Object.Destroy(All<SaucerCourierVisual>().Single().gameObject);
            Assert.That(Do("wait 0.1"), Does.Contain("ДОСТАВКА ПРЕРВАНА · ОПЛАТА ВОЗВРАЩЕНА"));
            Assert.That(economy.RawIron == 1 && !economy.DeliveryBusy, Is.True);

            // An asset without a courier or without a price takes no orders.
            SupplyCatalog broken = ScriptableObject.CreateInstance<SupplyCatalog>();
            CarryableItem kit = catalog.Find(Medkit).itemPrefab;
            broken.products = new[] { new SupplyCatalog.Product { itemPrefab = kit, payment = IronMaterial.Ore }, new SupplyCatalog.Product { itemPrefab = kit } };
            Art.Set(economy, "catalog", broken);
            Assert.That(Reason(0), Is.EqualTo("ДОСТАВКА НЕ НАСТРОЕНА"));
            broken.saucerPrefab = catalog.saucerPrefab;
            Assert.That(Reason(1), Is.EqualTo("ЦЕНА НЕ НАСТРОЕНА"));
            Assert.That(Reason(0), Is.Empty);
        }
    }
}
