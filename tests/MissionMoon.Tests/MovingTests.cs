/*
 * Drives a new game through typed commands and reads the player's state through the Director,
 * Body, Player and Air helpers. The first test is one long run in which each step starts where the
 * last left the astronaut. It covers the jet refused in the cabin, walking out, tapped and charged
 * jumps, and the view toggle. It ends with a jet flight, a landing that hurts the legs and a
 * slower walk. The second covers the hatch, cabin air, breathing outside and death when the air
 * runs out. The third teleports the player to drops just under and just over 18 m.
 */
using System.Linq;
using NUnit.Framework;
using UnityEngine;
using UnityEngine.UI;

namespace MissionMoon.Tests
{
    // Moving, oxygen and hatch, then the rules they rest on.
    public sealed class MovingTests : Play
    {
        [Test]
        public void WalkLookJumpChargeJetFallAndSwitchTheView()
        {
            // Begin must come first: it leaves the player in control inside the cabin, facing
            // south.
            Begin();
            Assert.That(Director.InControl, Is.True);
            Do("hold shift", "wait 0.5", "release shift");
            // Firing inside the cabin costs nothing, so the reserve stays exactly at capacity.
            Assert.That(Air.Amount, Is.EqualTo(Air.capacity), "no jet inside the cabin");
            WalkOut();
            Assert.That(Body.position.z, Is.GreaterThan(9.5f), "out of the cabin onto the ground");
            Assert.That(Director.player.isGrounded, Is.True);
            float walked = Body.position.z;
            Do("hold w", "wait 2", "release w", "wait 0.5");
            // Two seconds of W plus half a second to stop should cover about 4.4 m. The distance
            // is kept as the baseline for the injured walk at the end.
            walked = Body.position.z - walked;
            Assert.That(walked, Is.EqualTo(4.4f).Within(0.4f));

            float ground = Body.position.y;
            Do("press space", "wait 0.4");
            // A tap lifts 0.2 to 0.5 m within 0.4 s, and 1.5 s later the astronaut is back within
            // 5 cm of the ground.
            Assert.That(Body.position.y - ground, Is.InRange(0.2f, 0.5f), "a tapped jump");
            Do("wait 1.5");
            Assert.That(Body.position.y, Is.EqualTo(ground).Within(0.05f));

            Do("hold space", "wait 1.2");
            // Single throws unless exactly one image in the scene is named Charge Fill.
            Image fill = All<Image>().Single(i => i.name == "Charge Fill");
            // An anchorMax.x of at least 0.99 means the 1.2 s hold has filled the meter.
            Assert.That(fill.gameObject.activeInHierarchy && fill.rectTransform.anchorMax.x >= 0.99f, Is.True, "the jump meter fills");
            Do("release space", "wait 2");
            Assert.That(Body.position.y - ground, Is.GreaterThan(3f), "a charged jump");
            Do("wait 2.5");
            Assert.That(Body.position.y, Is.EqualTo(ground).Within(0.05f));

            string behind = Do("press v", "wait 0.2");
            Assert.That(Director.view.transform.localPosition.z, Is.LessThan(-2f));
            // With the camera more than 2 m behind, the screen's aim line names the astronaut's
            // own body.
            Assert.That(behind, Does.Contain("aim Astronaut"));
            Do("press v", "wait 0.2");
            Assert.That(Director.view.transform.localPosition.z, Is.EqualTo(0f).Within(0.05f));

            // Facing south and looking down, the jets lift the astronaut up and away from the lander.
            Face(180f);
            float before = Air.Amount;
            // At 0.095° a pixel, -900 pixels pitches the view about 85° down, so the thrust points
            // mostly upward.
            Do("look 0 -900", "hold shift", "wait 4", "release shift");
            Assert.That(before - Air.Amount, Is.GreaterThan(15f), "the jet spends the reserve");
            Assert.That(Body.position.y - ground, Is.GreaterThan(12f));
            Assert.That(Player.LegsInjured, Is.False);
            Do("wait 9");
            // The nine seconds cover the fall from well above 12 m, and the landing must leave the
            // legs injured.
            Assert.That(Director.player.isGrounded && Player.LegsInjured, Is.True, "a fall of 18 m or more");
            // Turns the view back up, so that W moves the astronaut along the ground rather than
            // into it.
            Do("look 0 842");
            float start = Body.position.z;
            Do("hold w", "wait 2", "release w", "wait 0.5");
            // Mathf.Abs is needed because facing south the walk lowers z. Injured legs must cover
            // under 40% of the earlier distance in the same 2.5 s.
            Assert.That(Mathf.Abs(Body.position.z - start), Is.LessThan(walked * 0.4f), "injured legs walk slower");
        }

        [Test]
        public void TheHatchOpensAndClosesTheAirDrainsAndRunningOutKillsThePilot()
        {
            Begin();
            // F opens the hatch, and the prompt turns to closing it.
            Assert.That(Do("press f", "wait 3"), Does.Contain("F  Закрыть люк"));
            Assert.That(Director.HatchOpen, Is.True);
            Assert.That(Air.Amount, Is.LessThan(Air.capacity), "an open hatch lets the cabin air out");
            string closed = Do("press f", "wait 3");
            Assert.That(closed, Does.Contain("F  Открыть люк").And.Contain("ПОПОЛНЕНИЕ НЕДОСТУПНО"));
            float held = Air.Amount;
            Do("wait 1");
            // Held is compared exactly: a closed cabin without the filter neither loses nor gains
            // air.
            Assert.That(Air.Amount, Is.EqualTo(held), "without the filter the closed cabin does not refill");

            WalkOut();
            float outside = Air.Amount;
            Do("wait 2");
            // 1.6 over two seconds is 0.8 units a second of breathing outside.
            Assert.That(outside - Air.Amount, Is.EqualTo(1.6f).Within(0.05f), "breathing outside");

            // Looking up, the jets press the astronaut into the ground and empty the suit.
            Do("look 0 900", "hold shift");
            // Waits in 0.1 s steps, at most 200 of them (20 s), and stops as soon as the failure
            // is flagged.
            for (int i = 0; i < 200 && !Director.PlayerFailed; i++) Do("wait 0.1");
            Assert.That(Director.PlayerFailed && Air.Amount <= 0f, Is.True);
            Assert.That(Director.FailureReason, Is.EqualTo("Кислород закончился"));
            // Read with no wait, the screen at the moment of failure does not show the defeat text
            // yet; it appears after the 0.7 s below.
            Assert.That(host.Screen(), Does.Not.Contain("Вы погибли"));
            string defeat = Do("release shift", "wait 0.7");
            Assert.That(defeat, Does.Contain("Вы погибли").And.Contain("Кислород закончился").And.Contain("[Начать заново]").And.Contain("[Главное меню]"));
            // A defeat offers a restart and the menu, but no way to continue.
            Assert.That(defeat, Does.Not.Contain("[Продолжить]"));
        }

        [Test]
        public void OnlyAFallOfEighteenMetresInjuresTheLegs()
        {
            Begin();
            // Drops the player from 17.5 m at z = 10, north of the lander, just under the injury
            // height.
            Player.Teleport(new Vector3(0f, 17.5f, 10f));
            Do("wait 5");
            Assert.That(Director.player.isGrounded, Is.True);
            Assert.That(Player.LegsInjured, Is.False);
            // Measured from where the player landed, so 18.2 m is the true drop whatever the
            // ground height.
            Player.Teleport(Body.position + Vector3.up * 18.2f);
            Do("wait 5");
            Assert.That(Director.player.isGrounded && Player.LegsInjured, Is.True);
        }
    }
}
