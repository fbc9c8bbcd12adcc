// The Unity player's part: the build list, the assets, and a fresh start of the game.
using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MissionMoon.Player
{
    internal static class Game
    {
        internal const string MenuScenePath = "Assets/MissionMoon/Scenes/Main Menu.unity";
        internal const string MissionScenePath = "Assets/MissionMoon/Scenes/MoonCrash_Intro.unity";
        static bool registered;

        // Starts the game as the Unity player does: start-up hooks, then scene 0 of the build list.
        internal static void Start()
        {
            if (!registered)
            {
                GameAssets.Register();
                SceneManager.AddToBuild(MenuScenePath, MainMenuScene.Build);
                SceneManager.AddToBuild(MissionScenePath, MoonCrashScene.Build);
                registered = true;
            }
            Engine.Reset();
            // MISSIONMOON_DATA moves the data folder (saves and preferences).
            string data = Environment.GetEnvironmentVariable("MISSIONMOON_DATA");
            Application.persistentDataPath = string.IsNullOrEmpty(data) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MissionMoon") : data;
            PlayerPrefs.Reload();
            Cursor.lockState = CursorLockMode.None;
            Engine.Boot(typeof(MoonCrashDirector).Assembly);
        }
    }
}
