/*
 * Drives the main menu's three buttons and keeps the continue button in step with whether a
 * checkpoint can be resumed. Awake wires the buttons, resets time, audio and cursor, and greys out
 * the continue button when nothing can be resumed; regaining focus re-checks this. Starting or
 * continuing first calls PrepareLoad, which sets the shared loading flag. Every public action and
 * every refresh checks that flag, so once a scene load begins the menu cannot start a second one
 * or quit.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MissionMoon
{
    /// <summary>Presentation-only actions for the Mission Moon main menu.</summary>
    public sealed class MainMenuFlow : MonoBehaviour
    {
        [SerializeField] private Button newGameButton;
        [SerializeField] private Button savesButton;
        [SerializeField] private Button quitButton;
        [SerializeField] private TMPro.TMP_Text notice;
        /// <summary>
        /// Cached in Awake; RefreshSaves recolours it, and OnApplicationFocus waits for it to be
        /// set.
        /// </summary>
        TMPro.TMP_Text savesLabel;
        CanvasGroup savesOpacity;
        /// <summary>
        /// The label's colour as authored, restored whenever saves become available again after
        /// being greyed out.
        /// </summary>
        Color availableTextColor;
        /// <summary>
        /// Set once a scene load starts and never cleared here; it blocks all further actions.
        /// </summary>
        bool loading;

        void Awake()
        {
            newGameButton.GetComponentInChildren<TMPro.TMP_Text>(true).text = "Новая игра";
            savesLabel = savesButton.GetComponentInChildren<TMPro.TMP_Text>(true);
            savesOpacity = savesButton.GetComponent<CanvasGroup>();
            // A CanvasGroup is added when absent so RefreshSaves can always fade the button
            // through its alpha.
            if (!savesOpacity) savesOpacity = savesButton.gameObject.AddComponent<CanvasGroup>();
            availableTextColor = savesLabel.color;
            var colors = savesButton.colors;
            colors.disabledColor = new Color(0.40f, 0.43f, 0.45f, 0.65f);
            savesButton.colors = colors;
            newGameButton.onClick.AddListener(StartNewGame);
            savesButton.onClick.AddListener(ContinueGame);
            quitButton.onClick.AddListener(QuitGame);
            // Undoes a stopped clock, paused audio or a hidden, locked cursor, so the menu is
            // usable however it was reached.
            Time.timeScale = 1f;
            AudioListener.pause = false;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            RefreshSaves();
        }

        void OnApplicationFocus(bool focused)
        {
            if (focused && savesLabel && !loading) RefreshSaves();
        }

        void RefreshSaves()
        {
            // A load in progress forces "unavailable", so a refresh during loading cannot
            // re-enable the button.
            bool available = !loading && MissionCheckpoint.TryGetResumeScene(out _);
            savesButton.interactable = available;
            savesOpacity.alpha = available ? 1f : 0.4f;
            savesLabel.color = available ? availableTextColor : new Color32(0x77, 0x80, 0x84, 0xFF);
        }

        public void StartNewGame()
        {
            if (loading) return;
            // Returns -1 when the scene path is not in the build settings.
            int sceneIndex = SceneUtility.GetBuildIndexByScenePath(
                "Assets/MissionMoon/Scenes/MoonCrash_Intro.unity");
            if (sceneIndex < 0)
            {
                ShowError("Сцена игры недоступна");
                return;
            }

            // The old save must be cleared before loading; if clearing throws, the error is shown
            // and no load begins.
            try { MissionCheckpoint.ClearSavedGame(); }
            catch (System.Exception) { ShowError("Не удалось начать новую игру"); return; }
            PrepareLoad();
            MissionCheckpoint.RestartFromBeginning(sceneIndex);
        }

        public void ContinueGame()
        {
            if (loading) return;
            if (!MissionCheckpoint.TryGetResumeScene(out int sceneIndex))
            {
                // The save is gone since the last refresh, so the button is disabled instead of
                // loading.
                RefreshSaves();
                return;
            }
            PrepareLoad();
            SceneManager.LoadScene(sceneIndex);
        }

        void PrepareLoad()
        {
            loading = true;
            newGameButton.interactable = savesButton.interactable =
                quitButton.interactable = false;
            Time.timeScale = 1f;
            AudioListener.pause = false;
        }

        /// <summary>
        /// Shows the message only when a notice text is assigned, but the saves button is refreshed
        /// either way.
        /// </summary>
        void ShowError(string message)
        {
            if (notice)
            {
                notice.text = message;
                notice.gameObject.SetActive(true);
            }
            RefreshSaves();
        }

        public void QuitGame()
        {
            if (loading) return;
            // Writes pending PlayerPrefs changes to disk before the application exits.
            PlayerPrefs.Save();
            Application.Quit();
        }
    }
}
