using System.Linq;
using NUnit.Framework;
using UnityEngine;

namespace MissionMoon.Tests
{
    // The cave and the methane lake, then the rules it rests on.
    public sealed class CaveTests : Play
    {
        /// <summary>
        /// Looked up again on each use, so it always finds the mine in the scene that is currently
        /// loaded.
        /// </summary>
        static MethaneMine Mine => Object.FindAnyObjectByType<MethaneMine>();

        [Test]
        public void DrillTheRubbleJetAcrossTheChasmAndFillTheTankAtTheLake()
        {
            var save = Checkpoint(8);
            save.items = new[] { Item(SupplyItemId.Drill, 0, 1f), Item(SupplyItemId.OxygenTank, 1, 0.5f), Item(SupplyItemId.MethaneTank, 2) };
            save.items[0].drillBattery = true;
            Continue(save);
            // East, 47 m south, then east down the trench ramp to the rubble.
            Do(OutOfTheHatch);
            Do("wait 3", "release w", "look 947 0", "hold w", "wait 2.3", "release w", "look 947 0", "hold w", "wait 21.5", "release w");
            Assert.That(Do("look -947 0", "hold w", "wait 21", "release w", "press 1", "wait 0.5"), Does.Contain("УДЕРЖИВАЙ ЛКМ — РАЗБИРАТЬ ЗАВАЛ · 0%"));
            Do("hold lmb", "wait 1", "release lmb");
            Assert.That(Object.FindObjectsByType<CaveRubbleRock>(FindObjectsInactive.Include, FindObjectsSortMode.None).Count(r => r.Broken), Is.EqualTo(1));
            // Holding the button for one second makes four cuts at 0.015 charge each: 1 − 4 ×
            // 0.015 = 0.94 is left in a drill that started full.
            Assert.That(Hand.SlotItem(0).charge, Is.EqualTo(1f - 4 * 0.015f).Within(1e-4), "four cuts");
            // Through the gap, O2 tank in hand: the pocket before the chasm tops up the suit and the tank.
            float suit = Air.Amount;
            Do("hold a", "wait 0.25", "release a", "press 2", "hold w", "wait 7", "release w");
            // The tank started at 0.5 charge. Above 0.8 means the pocket refilled it while the
            // suit gained air as well.
            Assert.That(Hand.SlotItem(1).charge > 0.8f && Air.Amount > suit, Is.True);
            // Facing back west at the brink: backing off, a charged jump, and the palm jets (Shift) push east over the gap.
            Do("look 1895 0", "hold s space", "wait 1.2", "release space", "hold shift", "wait 4", "release shift s", "wait 1");
            Vector3 ledge = Body.position;
            // An x beyond 74 puts the body past the chasm, and a y above −10.5 means it did not
            // drop into it.
            Assert.That(ledge.x > 74f && ledge.y > -10.5f && !Director.PlayerFailed, Is.True, "landed on the far ledge at " + ledge);
            // North up to the gallery, west along it, south down the chamber ramp, then to the lake.
            Do("look 947 0", "hold w", "wait 10", "release w", "look -947 0", "hold w", "wait 10", "release w");
            Do("look -947 0", "hold w", "wait 16", "release w", "look -947 0", "hold w", "wait 4", "release w");
            Assert.That(Do("look -947 0", "hold w", "wait 2", "release w", "press 3", "wait 0.5"), Does.Contain("09").And.Contain("УДЕРЖИВАЙ E — НАБРАТЬ МЕТАН · 0%"));
            Assert.That(Do("hold e", "wait 3.5", "release e", "wait 0.5"), Does.Contain("БАЛЛОН CH4 ЗАПОЛНЕН").And.Contain("Верни полный баллон к кораблю"));
            Assert.That(Hand.SlotItem(2).charge, Is.EqualTo(1f));
        }

        [Test]
        public void TheOxygenTankFillsInTheCabinAndFeedsTheSuitOutsideAndTheMedkitHealsLegs()
        {
            var save = Checkpoint(8);
            save.items = new[] { Item(SupplyItemId.OxygenTank, 0), Item(SupplyItemId.Medkit, 1) };
            Continue(save);
            Assert.That(Do("press 1", "press e", "wait 0.2"), Does.Contain("БАЛЛОН O2 ЗАПОЛНЕН"));
            CarryableItem tank = Hand.SlotItem(0);
            Assert.That(Do("press 2", "press e", "wait 0.2"), Does.Contain("НОГИ ЗДОРОВЫ · АПТЕЧКА НЕ ПОТРАЧЕНА"));
            Assert.That(tank.charge == 1f && Hand.SlotItem(1), Is.True);

            Do(OutOfTheHatch);
            Do("wait 3", "release w");
            float lacking = Air.capacity - Air.Amount;
            Assert.That(Do("press 1", "press e", "wait 0.2"), Does.Contain("КИСЛОРОД ПОПОЛНЕН"));
            Assert.That(tank.charge, Is.EqualTo(1f - lacking / Air.capacity).Within(0.01f));

            // A gust throws the astronaut up; the landing hurts the legs.
            Player.ApplyStormGust(new Vector3(0f, 2f, 0f));
            Assert.That(Do("press 2", "wait 3"), Does.Contain("E — ВЫЛЕЧИТЬ НОГИ"));
            Assert.That(Do("press e", "wait 0.2"), Does.Contain("НОГИ ВЫЛЕЧЕНЫ · СКОРОСТЬ ВОССТАНОВЛЕНА"));
            Assert.That(Hand.SlotItem(1), Is.Null);
        }

        [Test]
        public void LakeAndSafeDepthBoundsPocketsRespawnAndTheChasmIsFatal()
        {
            var save = Checkpoint(8);
            save.items = new[] { Item(SupplyItemId.OxygenTank, 0) };
            Continue(save);
            MethaneMine mine = Mine;
            // The mine's x and z, taken at the lake's surface height.
            Vector3 lake = mine.transform.position + Vector3.up * (mine.LakeY - mine.transform.position.y);
            // The lake reaches at least 5.8 m sideways but not 6.1 m. It does not reach 1.6 m
            // above the surface.
            Assert.That(mine.NearLake(lake) && mine.NearLake(lake + new Vector3(5.8f, 0f, 0f)), Is.True);
            Assert.That(mine.NearLake(lake + new Vector3(6.1f, 0f, 0f)) || mine.NearLake(lake + Vector3.up * 1.6f), Is.False);
            // Safe depth still holds 21 m north and 3 m down. It does not hold 23 m north or 5 m
            // under the lake.
            Assert.That(mine.ContainsSafeDepth(lake + new Vector3(0f, -3f, 21f)), Is.True);
            Assert.That(mine.ContainsSafeDepth(lake + Vector3.forward * 23f) || mine.ContainsSafeDepth(lake + Vector3.down * 5f), Is.False);

            // Empty suit and tank in a pocket: they take 20 and 25 a second until its 160 are gone.
            Transform pocket = mine.oxygenPockets[1];
            Player.Teleport(pocket.position + Vector3.down * 1.2f);
            Air.VentForDeparture(0f);
            // Together they draw 45 a second, so the 160 run out after about 3.6 s, inside the 4 s
            // wait.
            Do("press 1", "wait 4");
            Assert.That(pocket.gameObject.activeSelf, Is.False, "the spent pocket vanishes");
            // The tank's charge is scaled by the suit's capacity here. Suit and tank together must
            // hold the pocket's whole store, give or take 5.
            Assert.That((Hand.SlotItem(0).charge + Air.Amount / Air.capacity) * Air.capacity, Is.EqualTo(mine.pocketCapacity).Within(5f));
            // About 10.4 s after the pocket ran dry, so it must still be gone.
            Do("wait 10");
            Assert.That(pocket.gameObject.activeSelf, Is.False);
            // Now about 12.6 s after it ran dry, past the twelve seconds.
            Do("wait 2.2");
            Assert.That(pocket.gameObject.activeSelf, Is.True, "and comes back after twelve seconds");

            // Off the tunnel's end into the chasm.
            Player.Teleport(mine.transform.position + new Vector3(-1f, -9.5f, 0f));
            Do("wait 4");
            Assert.That(Director.PlayerFailed, Is.True);
            Assert.That(host.Screen(), Does.Contain("Вы погибли").And.Contain("Падение в пропасть").And.Contain("[Главное меню]"));
        }
    }
}
