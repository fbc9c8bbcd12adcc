/*
 * Checks the lunar day and night cycle, the dust storm and the audio. One test continues a
 * late-phase save and follows the storm warning, the storm's push on an exposed pilot and the leg
 * injury. Another sets phases by hand and steps LunarDustStorm with Tick to check its timing. The
 * last plays a scripted session and counts the audio sources playing each named clip.
 */
using System.Linq;
using MissionMoon.Player;
using NUnit.Framework;
using UnityEngine;

namespace MissionMoon.Tests
{
    // Day, night and the dust storm, sound; then the storm's states.
    public sealed class WeatherAndSoundTests : Play
    {
        [Test]
        public void AnEclipseBringsAStormThatThrowsAnExposedPilotButNotOneInTheClosedCabin()
        {
            MissionCheckpoint.Save save = Checkpoint(2);
            // Phase 0.73 lies just before the eclipse, so the warning shows at once and the sun is
            // already dim.
            save.daylightPhase = .73f;
            string warning = Continue(save);
            LunarDayNight cycle = LunarDayNight.Instance;
            Assert.That(warning, Does.Contain("БУРЯ ЧЕРЕЗ 1").And.Contain("Доберись до ближайшего укрытия"));
            Assert.That(cycle.phase, Is.GreaterThan(.73f));
            // The sun's intensity is 1.4 times its visibility, and the visibility here is below a
            // quarter.
            Assert.That(cycle.SunVisibility < .25f && Mathf.Approximately(cycle.sun.intensity, 1.4f * cycle.SunVisibility), Is.True);

            Vector3 spawn = Body.position;
            // Fifteen seconds of warning, then 4.5 s into the storm; in the closed cabin the pilot
            // does not move.
            string sheltered = Do("wait 15", "wait 4.5");
            Assert.That(sheltered, Does.Contain("ПЫЛЕВАЯ БУРЯ").And.Contain("В УКРЫТИИ").And.Not.Contain("ПОРЫВ"));
            Assert.That(Vector3.Distance(Body.position, spawn), Is.LessThan(.05f));

            // F opens the hatch and exposes the pilot, so gusts push them more than half a unit
            // and injure the legs.
            string exposed = Do("press f", "wait 3.5");
            Assert.That(exposed, Does.Contain("Порывы сносят с ног").And.Contain("ТРАВМА НОГ"));
            Assert.That(Vector3.Distance(Body.position, spawn), Is.GreaterThan(.5f));
            Assert.That(Player.LegsInjured, Is.True);
        }

        [Test]
        public void TheStormWarnsOnceANightThenBlowsAndCalms()
        {
            Begin();
            LunarDayNight cycle = LunarDayNight.Instance;
            LunarDustStorm storm = cycle.GetComponent<LunarDustStorm>();
            Assert.That(cycle.SunVisibility, Is.EqualTo(1f));
            // A zero-length Tick still checks the state against the cycle, and in daylight nothing
            // starts.
            storm.Tick(0f);
            Assert.That(storm.Warning || storm.Active, Is.False);
            cycle.phase = .8f; cycle.Evaluate();
            Assert.That(cycle.sun.intensity, Is.EqualTo(0f));
            storm.Tick(0f);
            // At phase 0.8 the sun is out, and the first Tick starts a 15-second warning.
            Assert.That((storm.Warning, storm.Remaining), Is.EqualTo((true, 15f)));
            storm.Tick(15f);
            // Once the full warning has passed, the storm is active for 30 s and starts at zero
            // strength.
            Assert.That((storm.Active, storm.Remaining, storm.Strength), Is.EqualTo((true, 30f, 0f)));
            storm.Tick(10f);
            // Ten seconds in, the strength has ramped up to full.
            Assert.That(storm.Strength, Is.EqualTo(1f));
            storm.Tick(20f);
            // Twenty more seconds end the 30-second storm.
            Assert.That(storm.Warning || storm.Active, Is.False);
            storm.Tick(1f);
            Assert.That(storm.Warning, Is.False, "still the same night");
            // A daylight phase in between lets the next night warn again.
            cycle.phase = .15f; cycle.Evaluate(); storm.Tick(0f);
            cycle.phase = .8f; cycle.Evaluate(); storm.Tick(0f);
            Assert.That(storm.Warning, Is.True, "the next night");
        }

        static AudioSource Source(string name) => All<AudioSource>().First(a => a.name == name);

        /// <summary>
        /// Counts the effect voices now playing the named clip, so a cue that fires once adds
        /// exactly one.
        /// </summary>
        static int Voices(string clip) => All<AudioSource>()
            .Count(a => a.name.StartsWith("Effect voice") && a.isPlaying && a.clip && a.clip.name == clip);

        [Test]
        public void CuesLoopsAndInterfaceSoundsPlayOnTheirEvents()
        {
            // The furnace is wired to the installed panel and has a remaining value of 60, so it
            // should run as powered equipment; a drill sits in slot 0 and the rover is parked
            // nearby.
            MissionCheckpoint.Save save = Checkpoint(2, Put(SupplyItemId.Furnace, 6f, 0f, 9f));
            save.panelInstalled = true; save.rover = Pose(16f, 0f, -1f, 90f);
            save.structures[0].remaining = 60f;
            save.wires = new[] { PanelTo(0) };
            save.items = new[] { Item(SupplyItemId.Drill, 0, 1f) };
            Write(save);
            // Starting the game opens the menu, where the ambience plays before Continue is
            // clicked.
            Game.Start();
            Do("wait 0.3");
            Assert.That(Source("Menu ambience").isPlaying, Is.True);
            Do("click Продолжить", "wait 1");
            Assert.That(Source("Interface feedback").lastOneShot.name, Is.EqualTo("Ui"));
            Assert.That(Source("Powered equipment").isPlaying, Is.True, "the furnace hums");

            // Ordering with no ore triggers the error cue.
            Do("press tab", "wait 0.3", "press enter", "wait 0.3", "press tab");
            Assert.That(Voices("Error"), Is.EqualTo(1), "an order without ore");
            Do("look 1875 0", "press f");
            Assert.That(Voices("Hatch"), Is.EqualTo(1));
            Do("hold w", "wait 4", "release w", "hold shift", "wait 0.3");
            Assert.That(Source("Oxygen jets").isPlaying, Is.True);
            // These look offsets turn the view toward a rock, and holding the left button with the
            // drill plays the contact loop.
            Do("release shift", "look 1437 0", "hold w", "wait 7.9", "release w", "look 460 -315", "press 1", "hold lmb", "wait 0.3");
            Assert.That(Source("Drill contact").isPlaying, Is.True);
            int picks = Voices("Item pick");
            Assert.That(Do("wait 0.3", "release lmb", "wait 0.2"), Does.Contain("E — ВЗЯТЬ РУДУ"));
            Do("press e");
            Assert.That(Voices("Item pick"), Is.EqualTo(picks + 1), "the ore picked up");
            Do("look -1344 0", "hold w", "wait 1", "release w", "press e", "wait 0.3");
            // Sitting in the rover plays the use cue once and, because the mission advances, the
            // success cue once.
            Assert.That((Voices("Success"), Voices("Use")), Is.EqualTo((1, 1)), "the mission advances as the pilot sits in the rover");
            Assert.That(Source("Rover engine").isPlaying, Is.True);

            // The stand-in cannot roll the rover by itself: the test turns it over and lets it fall.
            LunarCargoRover rover = Object.FindAnyObjectByType<LunarCargoRover>();
            Rigidbody body = rover.GetComponent<Rigidbody>();
            // Lifts the rover 1.5 units and rolls it 180 degrees about z; both the body and the
            // transform are set so that physics and the transform start from the same pose.
            body.position = rover.transform.position + Vector3.up * 1.5f;
            body.rotation = Quaternion.Euler(0f, 0f, 180f) * rover.transform.rotation;
            rover.transform.SetPositionAndRotation(body.position, body.rotation);
            Do("wait 1");
            // The overturned rover triggers exactly one explosion cue.
            Assert.That(Voices("Explosion"), Is.EqualTo(1));
            Assert.That(Source("Helmet breathing").isPlaying, Is.True, "the torn suit leaks");
        }
    }
}
