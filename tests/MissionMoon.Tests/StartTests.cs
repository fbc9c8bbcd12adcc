/*
 * Drives the game through the shared Play harness with scripted clicks, key presses and waits. It
 * then checks the text that Do returns alongside intro, Director and host state. The three tests
 * cover starting a new game, replaying or skipping the crash, and quitting.
 */
using System.IO;
using NUnit.Framework;

namespace MissionMoon.Tests
{
    // New game and Quit, the narrated intro, the crash cinematic.
    public sealed class StartTests : Play
    {
        [Test]
        public void NewGameTellsTheIntroThenHandsOverControl()
        {
            Assert.That(host.Screen(), Does.Contain("[Новая игра]"));
            // Four seconds in, the narrated intro is still running, so the terminal text shows but
            // the first objective does not yet.
            string intro = Do("click Новая игра", "wait 4");
            Assert.That(intro, Does.Contain("БОРТОВОЙ ТЕРМИНАЛ").And.Not.Contain("ВОССТАНОВИТЬ ВОЗДУХ"));
            Assert.That(MissionIntroSequence.Running, Is.True);
            string play = Do("wait 60");
            Assert.That(play, Does.Contain("01").And.Contain("ВОССТАНОВИТЬ ВОЗДУХ"));
            Assert.That(Director.InControl && Director.HasImpacted, Is.True);
        }

        [Test]
        public void RReplaysTheCrashWithoutASaveAndSpaceSkipsIt()
        {
            Begin();
            string crash = Do("press r", "wait 1");
            Assert.That(crash, Does.Not.Contain("ВОССТАНОВИТЬ ВОЗДУХ"));
            // Right after R, the pilot has no control and the narrated intro is not running, so
            // the replay is the crash alone.
            Assert.That(Director.InControl || MissionIntroSequence.Running, Is.False);
            Assert.That(Do("wait 18"), Does.Contain("ВОССТАНОВИТЬ ВОЗДУХ"));
            Do("press r", "wait 1");
            Assert.That(Director.InControl, Is.False);
            Assert.That(Do("press space", "wait 1"), Does.Contain("ВОССТАНОВИТЬ ВОЗДУХ"));
        }

        [Test]
        public void QuitSavesThePreferencesAndEndsTheProgram()
        {
            Do("click Выход");
            Assert.That(host.Finished, Is.True);
            // Quitting has to leave the preferences file in the test's data folder.
            Assert.That(File.Exists(Path.Combine(data, "playerprefs.json")), Is.True);
        }
    }
}
