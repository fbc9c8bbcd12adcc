/*
 * Plays mission 1 (freeing and installing the air filter) and mission 2 (driving the rover home)
 * through simulated input, then calls the filter mission and the rover directly to pin down their
 * rules. The scenario tests move with WalkOut, WalkTo and Face and check the HUD text. The rule
 * tests call TryPushWithJet, UpdateInteraction, Board and ReturnToSafeRoute with chosen positions
 * and durations. Order matters throughout: the filter can be taken only after it has been jetted
 * free and has fallen, and installed only in the cabin.
 */
using NUnit.Framework;
using UnityEngine;

namespace MissionMoon.Tests
{
    // Mission 1 (the air filter) and mission 2 (the rover), then the rules they rest on.
    public sealed class FilterAndRoverTests : Play
    {
        /// <summary>
        /// Both are looked up on every access, so each test gets the objects of its own scene.
        /// </summary>
        static AirFilterMission Filter => Director.airFilterMission;
        static LunarCargoRover Rover => Object.FindAnyObjectByType<LunarCargoRover>();

        [Test]
        public void JetTheJammedFilterFreeCarryItInAndInstallIt()
        {
            Begin();
            WalkOut(8f);
            WalkTo(-15f, 21f);
            WalkTo(-25f, 21f);
            Assert.That(Face(0f), Does.Contain("SHIFT — ВЫТОЛКНУТЬ ФИЛЬТР СТРУЁЙ").And.Contain("Освободи фильтр из камней"));
            // Holding Shift for 0.6 s is enough; the rule test below shows 0.3 s falls short and
            // 0.4 s in total succeeds.
            Assert.That(Do("hold shift", "wait 0.6", "release shift"), Does.Contain("Дождись падения фильтра"));
            Assert.That(Do("wait 3"), Does.Contain("Подбери запасной фильтр"));
            Vector3 filter = Filter.recoveryFilter.transform.position;
            // A y below 0.5 means the filter dropped from the ledge to the ground.
            Assert.That(filter.y, Is.LessThan(0.5f), "it fell off the ledge and rests on the ground");

            WalkTo(-27.5f, 21f);
            // The route runs along x = -27.5, then stops 1 m beyond the filter on z, where the
            // take prompt appears.
            WalkTo(-27.5f, filter.z + 1f);
            Assert.That(WalkTo(filter.x, filter.z + 1f), Does.Contain("E — ВЗЯТЬ ФИЛЬТР"));
            string carrying = Do("press e", "wait 0.2");
            // The HUD lists the filter in slot 1, with its name on the next line, hence the
            // newline in the expected text.
            Assert.That(carrying, Does.Contain("1" + System.Environment.NewLine + "Фильтр").And.Contain("Установи фильтр в кабине"));
            Assert.That(Filter.Carrying, Is.True);

            WalkTo(-27.5f, filter.z + 1f);
            WalkTo(-27.5f, 21f);
            WalkTo(-15f, 21f);
            WalkTo(0f, 8f);
            WalkTo(0f, 1f);
            // Same route back to the hatch, then into the cabin at (1, -0.5), where the install
            // prompt appears.
            Assert.That(WalkTo(1f, -0.5f), Does.Contain("E — УСТАНОВИТЬ ФИЛЬТР"));
            string installed = Do("press e", "wait 1");
            Assert.That(Filter.Installed, Is.True);
            Assert.That(installed, Does.Contain("02").And.Contain("ВЕРНУТЬ ЛУНОХОД").And.Contain("Можно выдохнуть"));

            float before = Air.Amount;
            Face(0f);
            // With the filter installed, pressing F in the cabin starts an O2 refill that must add
            // more than 10 within 4 s.
            string refill = Do("press f", "wait 4");
            Assert.That(refill, Does.Contain("ПОПОЛНЕНИЕ O2"));
            Assert.That(Air.Amount, Is.GreaterThan(before + 10f), "the closed cabin refills the suit");
        }

        [Test]
        public void BoardTheRoverDriveItToTheShipSwitchTheViewAndGetOut()
        {
            Assert.That(Continue(Checkpoint(2)), Does.Contain("02").And.Contain("ВЕРНУТЬ ЛУНОХОД"));
            WalkOut(20f);
            // The point 1.9 m along the rover's negative right vector is where the boarding prompt
            // appears.
            Vector3 side = Rover.transform.position - Rover.transform.right * 1.9f;
            Assert.That(WalkTo(side.x, side.z), Does.Contain("E — СЕСТЬ В ЛУНОХОД"));
            Assert.That(Do("press e", "wait 0.2"), Does.Contain("WASD — УПРАВЛЕНИЕ    V — КАМЕРА    E — ВЫЙТИ").And.Contain("Привези луноход"));
            // Boarding puts the view within 2 m of the rover; V switches to a chase view more than
            // 5 m away.
            Assert.That(Vector3.Distance(Director.view.transform.position, Rover.transform.position), Is.LessThan(2f), "the seat view");

            Vector3 start = Rover.transform.position;
            Do("hold w", "wait 3");
            Assert.That(Vector3.Distance(Rover.transform.position, start), Is.GreaterThan(10f));
            Do("press v", "wait 0.2");
            Assert.That(Vector3.Distance(Director.view.transform.position, Rover.transform.position), Is.GreaterThan(5f), "the chase view");
            // About 6 s of W in all brings the rover within 25 m of the ship, which completes
            // mission 2 and opens mission 3.
            string home = Do("wait 3", "release w");
            Assert.That(Vector3.Distance(Rover.transform.position, Director.ship.position), Is.LessThan(25f));
            Assert.That(home, Does.Contain("03").And.Contain("НАЙТИ СОЛНЕЧНУЮ ПАНЕЛЬ"));
            Do("press v", "wait 0.2");
            // A second V returns to the seat view, even after the mission change.
            Assert.That(Vector3.Distance(Director.view.transform.position, Rover.transform.position), Is.LessThan(2f));

            Do("press e", "wait 0.5");
            Assert.That(Rover.Riding, Is.False);
            Assert.That(Director.player.enabled && Director.player.isGrounded, Is.True);
            // Getting out leaves the walker enabled, grounded, and 1.5 to 4 m from the rover.
            Assert.That(Vector3.Distance(Body.position, Rover.transform.position), Is.InRange(1.5f, 4f), "beside the rover");
        }

        [Test]
        public void TheJetFreesTheFilterOnlyFromCloseInFrontUnblockedAndHeldThenItFallsAndRests()
        {
            Begin();
            CharacterController me = Director.player;
            // Pushes are aimed at the centre of the jet target's bounds, with north as +z and east
            // as +x.
            Vector3 target = Filter.jetTarget.bounds.center, north = Vector3.forward, east = Vector3.right;
            // A push fails from 6.5 m away, when aimed east from the south side, or from the east
            // side where a boulder blocks the jet.
            Assert.That(Filter.TryPushWithJet(target - north * 6.5f, north, me, 1f), Is.False, "beyond 6 m");
            Assert.That(Filter.TryPushWithJet(target - north * 4f, east, me, 1f), Is.False, "aimed aside");
            Assert.That(Filter.TryPushWithJet(target + east * 4f, -east, me, 1f), Is.False, "a boulder in the way");
            // From 4 m south aiming north the push is accepted, but 0.3 s leaves the step
            // unchanged; another 0.1 s frees the filter, so the need lies between 0.3 and 0.4 s of
            // jet time in total.
            Assert.That(Filter.TryPushWithJet(target - north * 4f, north, me, 0.3f), Is.True);
            Assert.That(Filter.HudStep(false), Is.EqualTo("Освободи фильтр из камней за кратером"), "0.3 s of jet is not enough");
            Assert.That(Filter.TryPushWithJet(target - north * 4f, north, me, 0.1f), Is.True);
            // While the filter falls, the interaction only reports the fall, even at the filter's
            // own position, and no grab happens.
            Assert.That(Filter.UpdateInteraction(Filter.recoveryFilter.transform.position, false, true), Is.EqualTo("    ФИЛЬТР ПАДАЕТ"));
            Assert.That(Filter.Carrying, Is.False, "no grabbing it while it falls");
            // Once the filter is free, further pushes are refused.
            Assert.That(Filter.TryPushWithJet(target - north * 4f, north, me, 0.1f), Is.False, "pushed once only");

            Do("wait 3");
            Vector3 rest = Filter.recoveryFilter.transform.position;
            // Resting more than 1 m past the target on z means it fell off the back of the ledge.
            Assert.That(rest.z - target.z, Is.GreaterThan(1f), "it went off the back of the ledge");
            // 2 m east of the resting point is out of reach and yields empty text; at the point
            // itself the filter is taken.
            Assert.That(Filter.UpdateInteraction(rest + east * 2f, false, true), Is.Empty, "out of reach");
            Filter.UpdateInteraction(rest, false, true);
            Assert.That(Filter.Carrying, Is.True);
            Vector3 socket = Filter.socket.position;
            // At the socket, a false second argument yields nothing; with true but 2 m off, the
            // socket is out of reach, so the filter stays uninstalled.
            Assert.That(Filter.UpdateInteraction(socket, false, true), Is.Empty, "installed only inside the cabin");
            Assert.That(Filter.UpdateInteraction(socket + east * 2f, true, true), Is.Empty, "out of the socket's reach");
            Assert.That(Filter.Installed, Is.False);
        }

        [Test]
        public void ARoverLandingOnItsBackWrecksItOnlyWhileRiddenAndTearsTheSuit()
        {
            Begin();
            Rigidbody body = Rover.GetComponent<Rigidbody>();
            void TipOver()
            {
                // Lifting the body 2.5 m and rolling it 180 degrees makes it land on its back; 1.5
                // s lets it settle.
                body.position = Rover.transform.position + Vector3.up * 2.5f;
                body.rotation = Quaternion.Euler(0f, 225f, 180f);
                Do("wait 1.5");
            }
            TipOver();
            // Upside down and still counts as on its back.
            Assert.That(Rover.transform.up.y < -0.9f && body.linearVelocity.magnitude < 0.1f, Is.True, "on its back on the ground");
            // Empty, the rover is not wrecked by landing on its back.
            Assert.That(Rover.Crashed, Is.False, "nobody aboard");
            Rover.ResetDrive();
            Rover.Board(Director.player, Player);
            Do("wait 0.2");
            TipOver();
            // Ridden, the same landing wrecks the rover, throws the rider off, breaks it apart,
            // injures the body, opens a suit leak and empties the air.
            Assert.That(Rover.Crashed && !Rover.Riding, Is.True);
            RoverBreakup breakup = Rover.GetComponent<RoverBreakup>();
            Assert.That(breakup.Exploded && breakup.ActivePieces > 0, Is.True);
            Assert.That(Player.BodyInjured && Air.SuitLeak && Air.Amount == 0f, Is.True);
            Assert.That(All<Light>(), Has.Some.Matches<Light>(l => l.name == "Suit emergency light" && l.enabled));
            string wreck = Do("wait 0.5");
            Assert.That(wreck, Does.Contain("РАЗГЕРМЕТИЗАЦИЯ СКАФАНДРА").And.Contain("АВАРИЯ · УТЕЧКА O2").And.Not.Contain("E — СЕСТЬ В ЛУНОХОД"));
            AudioSource breathing = System.Array.Find(All<AudioSource>(), s => s.name == "Helmet breathing");
            Assert.That(breathing.isPlaying && breathing.volume > 0f, Is.True, "heavy breathing in the helmet");
            // Failure is not immediate; it comes about 10 s later with the out-of-oxygen reason,
            // since no cabin is at hand.
            Assert.That(Director.PlayerFailed, Is.False);
            Do("wait 10");
            Assert.That(Director.PlayerFailed && Director.FailureReason == "Кислород закончился", Is.True, "no air and no cabin");
        }

        [Test]
        public void TheMapEdgeCountsDownAndReturnsTheWalkerOrTheRoverWithItsRider()
        {
            Begin();
            Player.Teleport(new Vector3(150f, 0.05f, 10f));
            // At x 150 there is no warning; at x 212 only the unstable-ground warning shows.
            Assert.That(Do("wait 0.5"), Does.Not.Contain("НЕСТАБИЛЬНЫЙ ГРУНТ"));
            Player.Teleport(new Vector3(212f, 0.05f, 10f));
            Assert.That(Do("wait 0.5"), Does.Contain("ВПЕРЕДИ НЕСТАБИЛЬНЫЙ ГРУНТ").And.Not.Contain("ОПАСНАЯ ЗОНА"));
            Face(90f);
            // Walking 2 s toward larger x enters the danger zone, and after 1 s more the countdown
            // reads 09.
            Assert.That(Do("hold w", "wait 2", "release w", "wait 1"), Does.Contain("ОПАСНАЯ ЗОНА · ВОЗВРАТ ЧЕРЕЗ 09"));
            Face(270f);
            // Turning back out of the zone stops the count, and re-entering starts a new one from
            // ten.
            Assert.That(Do("hold w", "wait 2", "release w"), Does.Contain("ВПЕРЕДИ НЕСТАБИЛЬНЫЙ ГРУНТ"), "turning back stops the count");
            Face(90f);
            Assert.That(Do("hold w", "wait 2", "release w", "wait 1"), Does.Contain("ВОЗВРАТ ЧЕРЕЗ 09"), "and a new one starts from ten");
            string back = Do("wait 9.5");
            // After 9.5 s more the walker is returned to x 150.
            Assert.That(Body.position.x, Is.EqualTo(150f).Within(0.5f));
            Assert.That(back, Does.Contain("Аварийный возврат на безопасный маршрут").And.Not.Contain("ОПАСНАЯ ЗОНА"));

            Rover.Board(Director.player, Player);
            Rover.ReturnToSafeRoute(new Vector3(150f, 0f, 30f), Quaternion.Euler(0f, 90f, 0f), Body);
            Do("wait 0.5");
            // The rover is placed at x 150 and then at x 212 with the rider aboard; when its
            // countdown runs out it returns to x 150 and keeps the rider.
            Rover.ReturnToSafeRoute(new Vector3(212f, 0f, 30f), Quaternion.Euler(0f, 90f, 0f), Body);
            Assert.That(Do("hold w", "wait 2", "release w", "wait 1"), Does.Contain("ОПАСНАЯ ЗОНА · ВОЗВРАТ ЧЕРЕЗ"));
            Do("wait 9.5");
            Assert.That(Rover.transform.position.x, Is.EqualTo(150f).Within(0.5f));
            Assert.That(Rover.Riding, Is.True, "the rider comes back with the rover");
        }
    }
}
