/*
 * Continues at mission 3 with the loose panel lying 9 m along z, takes it, and reads the HUD
 * before and after it becomes mission 4: title, hint, oxygen, inventory, rover line and the
 * marker's bearing.
 */
using NUnit.Framework;

namespace MissionMoon.Tests
{
    // The mission HUD across two stages.
    public sealed class HudTests : Play
    {
        [Test]
        public void TheHudFollowsTheMissionFromStageToStage()
        {
            MissionCheckpoint.Save save = Checkpoint(3);
            save.loosePanel = Pose(0f, .12f, 9f);
            save.rover = Pose(30f, 0f, 12f);
            save.items = new[] { Pickaxe };

            Continue(save);
            string three = Do("wait 3");
            Assert.That(three, Does.Contain("03").And.Contain("НАЙТИ СОЛНЕЧНУЮ ПАНЕЛЬ").And.Contain("Доберись до панели и забери её"));
            Assert.That(three, Does.Contain("КИСЛОРОД").And.Contain("100%").And.Contain("Кирка"));
            // A bearing of 180° with an edge arrow puts the panel straight behind.
            Assert.That(three, Does.Contain("180°").And.Match("[‹›]"), "the panel's marker at the edge: it lies behind");
            Assert.That(three, Does.Contain("Луноход у базы. Найди солнечную панель по сигналу."));

            string four = Do("look 1875 0", "press f", "wait 3", "hold w", "wait 3.5", "release w", "press e", "wait 3.5");
            Assert.That(four, Does.Contain("04").And.Contain("УСТАНОВИТЬ СОЛНЕЧНУЮ ПАНЕЛЬ"));
            Assert.That(four, Does.Contain("Добудь руду и закажи площадку в планшете").And.Contain("Панель").And.Contain("Кирка"));
            // After the turn and the pickup, the next target reads 358°, almost straight ahead, so
            // there is no arrow and the oxygen is below 100%.
            Assert.That(four, Does.Contain("358°").And.Not.Match("[‹›]").And.Not.Contain("100%"));
            Assert.That(four, Does.Contain("Панель есть. Закажи площадку и установи её на свету."));
        }
    }
}
