using System;
using System.IO;
using MissionMoon.Player;
using NUnit.Framework;

namespace MissionMoon.Tests
{
    // Starts the game through the player as a user would, with its own data folder and save slot.
    public abstract class Play
    {
        internal Host host;
        protected string data;

        [SetUp]
        public void StartGame()
        {
            data = Path.Combine(Path.GetTempPath(), "missionmoon-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            Environment.SetEnvironmentVariable("MISSIONMOON_DATA", data);
            MissionCheckpoint.TestSavePath = Path.Combine(data, "checkpoint.json");
            host = new Host();
            Game.Start();
        }

        [TearDown]
        public void StopGame()
        {
            MissionCheckpoint.TestSavePath = null;
            Directory.Delete(data, true);
        }

        // Runs typed commands, one a line, and returns the screen after them.
        protected string Do(params string[] commands)
        {
            foreach (string command in commands) host.Run(command);
            return host.Screen();
        }
    }
}
