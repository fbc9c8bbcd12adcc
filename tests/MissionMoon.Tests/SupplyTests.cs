/*
 * Exercises mining, the hand inventory, the tablet catalogue and orbital deliveries through
 * scripted input, and it also calls LunarEconomy directly. Most tests build a checkpoint save and
 * change its ore, ingots, items or structures before continuing from it, so each one starts from a
 * known balance. The text that Do returns carries the prompts and notices being checked. Economy,
 * Hand and the scene objects found with All expose the state behind that text.
 */
using System;
using System.Linq;
using NUnit.Framework;
using UnityEngine;
using static MissionMoon.SupplyItemId;
using Object = UnityEngine.Object;

namespace MissionMoon.Tests
{
    // Mining and the inventory, the tablet and deliveries, and LunarEconomy's rules.
    public sealed class SupplyTests : Play
    {
        /// <summary>
        /// Finds a rock by its two-digit numbered name, so Rock(5) looks for "Iron ore rock 05";
        /// First throws if the scene has no such rock.
        /// </summary>
        static Vector3 Rock(int n) => All<LunarRock>().First(r => r.name == $"Iron ore rock {n:00}").transform.position;

        [Test]
        public void ThePickaxeMinesOreThatECollectsAndQThrowsTheHeldItem()
        {
            Begin();
            WalkOut(9f);
            WalkTo(10.1f, -9f);
            LookAt(Rock(5));
            // After two swings the prompt reads 2/3, so the third swing is the one that breaks the
            // rock.
            Assert.That(Do("press lmb", "wait 0.4", "press lmb", "wait 0.4"), Does.Contain("ЛКМ — УДАРИТЬ КИРКОЙ · 2/3"));
            Assert.That(Do("press lmb", "wait 2"), Does.Contain("E — ВЗЯТЬ РУДУ"));
            // The broken rock leaves three ore items lying to be collected.
            Assert.That(All<CarryableItem>().Count(i => i.material == IronMaterial.Ore), Is.EqualTo(3));
            Assert.That(Do("press e", "wait 0.3"), Does.Contain("РУДА +1").And.Contain("×1"));

            // An empty hand at a fresh rock: the pickaxe is needed.
            Do("press 1");
            WalkTo(10.3f, -7.5f);
            Assert.That(LookAt(Rock(9)), Does.Contain("ЖЕЛЕЗНАЯ РУДА · НУЖНА КИРКА"));
            Do("press 3");
            // Index 2 is the third slot, which key 3 selects; the same object is checked after it
            // is dropped, picked up and thrown.
            CarryableItem pickaxe = Hand.SlotItem(2);

            // A tap tosses it at the feet; E takes it back; a held Q throws it far.
            LookAt(Body.position + Body.forward * 2f);
            Do("press q", "wait 2");
            // A tap drops the item within 2.2 units of the pilot, unlike the charged throw below.
            Assert.That(Vector3.Distance(pickaxe.transform.position, Body.position), Is.LessThan(2.2f));
            Assert.That(Do("press e", "wait 0.3"), Does.Contain("Кирка"));
            Assert.That(Hand.SlotItem(2), Is.SameAs(pickaxe));
            WalkTo(10f, -16f);
            LookAt(Body.position + Body.forward * 10f + Vector3.up * 1.4f);
            Do("hold q", "wait 1.4");
            // Held for 1.4 s, the throw charge reaches its full value of 1.
            Assert.That(Hand.ThrowCharge01, Is.EqualTo(1f).Within(1e-4));
            Do("release q", "wait 4");
            Assert.That(Vector3.Distance(pickaxe.transform.position, Body.position), Is.GreaterThan(10f));
            // After the throw the slot is empty, so the pickaxe has left the inventory.
            Assert.That(Hand.SlotItem(2), Is.Null);
        }

        [Test]
        public void AFullHandRefusesAnotherItemUntilQFreesASlot()
        {
            MissionCheckpoint.Save save = Checkpoint(3);
            // The three slotted items fill the hand, and the medkit lies in the world at a pose,
            // so looking at it shows the full-inventory prompt.
            save.items = new[] { Item(Hammer, 0), Item(Drill, 1), Item(Battery, 2), Item(Medkit, pose: Pose(0.5f, 0.6f, 0.2f)) };
            Continue(save);
            Assert.That(Do("wait 0.5"), Does.Contain("ИНВЕНТАРЬ ПОЛОН · Q — БРОСИТЬ ПРЕДМЕТ").And.Contain("Молоток").And.Contain("Дрель"));
            Do("press e", "wait 0.2");
            Assert.That(All<CarryableItem>().Single(i => i.supplyItem == Medkit).Stored, Is.False, "E takes nothing");
            // Key 2 selects the drill's slot, index 1, and Q drops the drill, which leaves that
            // slot empty.
            Do("press 2", "press q", "wait 1.5");
            Assert.That(Hand.SlotItem(1), Is.Null);
            Assert.That(Do("press 3", "wait 0.2"), Does.Contain("E — ВЗЯТЬ"));
            Do("press e", "wait 0.2");
            Assert.That(Hand.SlotItem(Hand.Selected).supplyItem, Is.EqualTo(Medkit), "E fills the free slot");
        }

        [Test]
        public void TheTabletOrdersWhatTheOrePaysForAndTheCourierDropsIt()
        {
            MissionCheckpoint.Save save = Checkpoint(3);
            // Four ore: the platform, ordered with a bare Enter, costs two, so the count drops
            // from ×4 to ×2.
            save.ore = 4;
            Continue(save);
            Assert.That(Do("press tab", "wait 0.5"), Does.Contain("КАТАЛОГ  /  ОРБИТАЛЬНАЯ ДОСТАВКА").And.Contain("ПЛОЩАДКА").And.Contain("×4"));
            Assert.That(Do("press enter", "wait 0.3"), Does.Contain("ДОСТАВКА ЧЕРЕЗ 30 с").And.Contain("×2"));
            // A second order while the courier is still busy charges nothing, and the balance
            // stays at two.
            Do("press d", "press enter", "wait 0.2");
            Assert.That(Economy.RawIron, Is.EqualTo(2), "the furnace waits for the platform's delivery");
            // Tab closes the tablet, and five seconds later the countdown reads 25 of the 30 s.
            Assert.That(Do("press tab", "wait 5"), Does.Not.Contain("КАТАЛОГ").And.Contain("ДОСТАВКА ЧЕРЕЗ 25 с"));
            Assert.That(Do("wait 26"), Does.Contain("ГРУЗ ДОСТАВЛЕН · НЛО УЛЕТАЕТ"));
            Do("wait 4");
            CarryableItem kit = All<CarryableItem>().Single(i => i.supplyItem == Platform);
            Assert.That(kit.transform.position.y, Is.LessThan(0.5f), "on the ground");
            // The cargo lands about seven units from the pilot, give or take one unit.
            Assert.That(Vector3.Distance(kit.transform.position, Body.position), Is.EqualTo(7f).Within(1f));
            // Right then down reaches the battery, which is priced in ingots; with none held the
            // order is refused and the ore stays at two.
            Assert.That(Do("press tab", "press right", "press d", "press enter", "wait 0.2"), Does.Contain("НЕ ХВАТАЕТ СЛИТКОВ"));
            Assert.That(Economy.RawIron, Is.EqualTo(2), "the battery is paid in ingots");
        }

        [Test]
        public void TheTabletsPointerSaysWhyAnOrderIsRefusedAndOrdersWithTheLeftButton()
        {
            MissionCheckpoint.Save save = Checkpoint(3);
            save.ore = 1;
            Continue(save);
            // The pointer starts at the centre of the screen; the platform's Заказать sits up and to the right.
            Assert.That(Do("press tab", "wait 0.5", "look 452 168", "press lmb", "wait 0.2"), Does.Contain("НЕ ХВАТАЕТ РУДЫ"));
            Assert.That(Economy.RawIron, Is.EqualTo(1), "two ore for a platform");
            // Moving the pointer down to the medkit and clicking orders it, which spends the
            // single ore.
            Assert.That(Do("look 20 -394", "press lmb", "wait 0.2"), Does.Contain("ДОСТАВКА ЧЕРЕЗ 30 с"));
            Assert.That(Economy.RawIron, Is.EqualTo(0), "the medkit costs one");
        }

        [Test]
        public void CanOrderTrySpendAndTheRefundFollowTheBalances()
        {
            MissionCheckpoint.Save save = Checkpoint(3);
            save.ore = 3; save.ingots = 1;
            save.structures = new[] { Put(Platform, 0f, 0.02f, -9f) };
            Continue(save);
            LunarEconomy economy = Economy;
            SupplyCatalog catalog = economy.Catalog;
            // Index returns -1 when a product is absent, and Reason returns the out message of
            // CanOrder, which is empty when the order is allowed.
            int Index(SupplyItemId id) => Array.FindIndex(catalog.products, p => p.id == id);
            string Reason(int index) { economy.CanOrder(index, out string reason); return reason; }

            // An index one past the last product is out of range and is reported as unavailable.
            Assert.That(Reason(catalog.products.Length), Is.EqualTo("ТОВАР НЕДОСТУПЕН"));
            Assert.That(Reason(Index(Hammer)), Is.Empty, "one ingot pays for the hammer");
            // Spending zero or more than the three held ore are both refused; the || evaluates
            // both calls because the first returns false.
            Assert.That(economy.TrySpend(IronMaterial.Ore, 0) || economy.TrySpend(IronMaterial.Ore, 4), Is.False);
            Assert.That(economy.TrySpend(IronMaterial.Ore, 2) && economy.TrySpend(IronMaterial.Ingot, 1), Is.True);
            // Three ore minus two and one ingot minus one gives the "1/0" shown.
            Assert.That(economy.RawIron + "/" + economy.Ingots, Is.EqualTo("1/0"));
            Assert.That(economy.TrySpend(IronMaterial.Ingot, 1), Is.False);
            // With one ore left, the furnace can no longer be paid for.
            Assert.That(Reason(Index(Furnace)), Is.EqualTo("НЕ ХВАТАЕТ РУДЫ"));

            // A placed platform takes the delivery; a courier without its effects clip still stretches the beam to it once.
            AnimationClip effects = catalog.saucerEffects;
            catalog.saucerEffects = null;
            // The finally block puts the effects clip back on the catalog even if ordering or
            // waiting throws.
            try { economy.TryOrder(Index(Medkit)); Do("wait 29"); }
            finally { catalog.saucerEffects = effects; }
            Transform beam = All<SaucerCourierVisual>().Single().GetComponentsInChildren<Transform>().Single(t => t.name == "CARGO_LIGHT");
            // The beam's z scale is its height above the platform surface divided by 2.5; for
            // example, 5 units above the deck gives a scale of 2.
            Assert.That(beam.localScale.z, Is.EqualTo((beam.position.y - All<PlacedSupply>()[0].Surface.y) / 2.5f).Within(0.01f));
            Do("wait 2");
            Vector3 medkit = All<CarryableItem>().Single(i => i.supplyItem == Medkit).transform.position;
            // The medkit lands within 0.3 units of the platform's spot at x 0, z -9.
            Assert.That(Vector2.Distance(new Vector2(medkit.x, medkit.z), new Vector2(0f, -9f)), Is.LessThan(0.3f));
            Assert.That(medkit.y, Is.GreaterThan(All<PlacedSupply>()[0].Surface.y - 0.01f), "it rests on the deck");

            // A courier lost on the way gives the ore back.
            Do("wait 3");
            // One ore is enough for the one-ore medkit, so the order below leaves the ore at zero.
            economy.RestoreBalances(1, 0, 0);
            Assert.That(economy.TryOrder(Index(Medkit)) && economy.RawIron == 0, Is.True);
            // Destroying the courier in flight loses the delivery, which refunds the ore and frees
            // the delivery slot.
            Object.Destroy(All<SaucerCourierVisual>().Single().gameObject);
            Assert.That(Do("wait 0.1"), Does.Contain("ДОСТАВКА ПРЕРВАНА · ОПЛАТА ВОЗВРАЩЕНА"));
            Assert.That(economy.RawIron == 1 && !economy.DeliveryBusy, Is.True);
        }
    }
}
