/*
 * Runs the in-game pause dialog and reuses it as the defeat screen. A static instance lets other
 * code read IsPaused and BlocksGameplayInput or call ShowDefeat. Escape calls Open, which stores
 * and zeroes the time scale and pauses audio; Resume restores them through EndPause. PresentDefeat
 * turns the open dialog into a two-action screen that neither Escape nor Resume can close. Scene
 * changes go through PrepareSceneChange, whose loading flag stops further input and any second
 * load.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MissionMoon
{
    /// <summary>Pause dialog for actual gameplay scenes only.</summary>
    [DefaultExecutionOrder(-100)]
    public sealed class PauseMenu : MonoBehaviour
    {
        private const string MenuScenePath = "Assets/MissionMoon/Scenes/Main Menu.unity";
        private static PauseMenu instance;

        [SerializeField] private GameObject dialog;
        [SerializeField] private Button closeButton;
        [SerializeField] private Button mainMenuButton;
        [SerializeField] private Button restartButton;
        [SerializeField] private Slider volumeSlider;
        [SerializeField] private TMP_Text volumeValue;
        [SerializeField] private FirstPersonPlayer player;
        private Button continueButton;
        private const float ContinueButtonSpacing = 59f;

        private bool paused;
        private bool defeated;
        private bool loading;
        private float previousTimeScale;
        private bool previousAudioPause;
        /// <summary>
        /// This holds the frame on which the pause last ended. BlocksGameplayInput covers that
        /// frame, so the Escape press or click that resumed the game is not also taken as gameplay
        /// input.
        /// </summary>
        private int inputBlockedFrame = -1;

        internal static bool IsPaused => instance && instance.paused;

        internal static bool ShowDefeat(string reason)
        {
            if (!instance) return false;
            instance.PresentDefeat(reason);
            return true;
        }

        internal static bool BlocksGameplayInput
            => instance && (instance.paused || instance.loading || instance.inputBlockedFrame == Time.frameCount);

        private void Awake()
        {
            // The most recent instance to wake becomes the static instance; OnDestroy clears it
            // only if it is still this one.
            instance = this;
            BuildContinueButton();
            closeButton.onClick.AddListener(Resume);
            mainMenuButton.onClick.AddListener(ReturnToMenu);
            restartButton.onClick.AddListener(Restart);
            volumeSlider.onValueChanged.AddListener(ChangeVolume);
        }

        private void BuildContinueButton()
        {
            // Reuse the existing metal button's exact prefab, label formatting,
            // focus state, hierarchy, and layout instead of bundling a flat
            // runtime-generated replica that only resembles it to a second.
            continueButton = Instantiate(mainMenuButton, mainMenuButton.transform.parent);
            continueButton.name = "Continue";
            // Taking the main menu button's sibling index places the copy just before it in the
            // parent and pushes the original one slot later.
            continueButton.transform.SetSiblingIndex(mainMenuButton.transform.GetSiblingIndex());
            continueButton.GetComponentInChildren<TMP_Text>(true).text = "Продолжить";
            // A fresh event drops any listeners copied along with the prefab, so Continue only
            // resumes.
            continueButton.onClick = new Button.ButtonClickedEvent();
            continueButton.onClick.AddListener(Resume);

            // The copy takes the main menu button's place, so main menu and restart move down 59
            // units and the panel grows 59 to fit. PresentDefeat reverses exactly these three
            // steps.
            ShiftButton(mainMenuButton, -ContinueButtonSpacing);
            ShiftButton(restartButton, -ContinueButtonSpacing);
            ResizePanel(+ContinueButtonSpacing);
        }

        private static void ShiftButton(Button button, float offset)
        {
            ((RectTransform)button.transform).anchoredPosition += Vector2.up * offset;
        }

        private void ResizePanel(float offset)
        {
            // The panel resized here is the buttons' grandparent, and the shadow is looked up as a
            // sibling under the panel's parent.
            RectTransform panel = (RectTransform)mainMenuButton.transform.parent.parent;
            panel.sizeDelta += Vector2.up * offset;
            // The prefab's silhouette shadow is a separate full-height child.
            // Resize it in lockstep or a four-button pause card exposes it as a
            // second black rectangle behind the command stack.
            RectTransform shadow = panel.parent.Find("Panel Shadow") as RectTransform;
            if (shadow) shadow.sizeDelta += Vector2.up * offset;
        }

        private void Update()
        {
            // Escape is ignored while loading, after defeat, during the mission intro and while
            // the window is unfocused.
            if (loading || defeated || MissionIntroSequence.Running || !Application.isFocused) return;
            if (Keyboard.current?.escapeKey.wasPressedThisFrame ?? false)
            {
                if (paused) Resume(); else Open();
            }

        }

        private void OnApplicationFocus(bool focused)
        {
            if (!isActiveAndEnabled) return;
            // Losing focus, or being paused, defeated or loading, frees the cursor; regaining
            // focus during play hands it back to gameplay.
            if (!focused || paused || defeated || loading) ShowCursor();
            else RestoreGameplayCursor();
        }

        private void Open()
        {
            if (paused || loading || defeated || MissionIntroSequence.Running) return;
            // The earlier time scale and audio pause are stored so EndPause can restore them
            // instead of assuming 1 and unpaused.
            previousTimeScale = Time.timeScale;
            previousAudioPause = AudioListener.pause;
            paused = true;
            Time.timeScale = 0f;
            AudioListener.pause = true;
            ShowCursor();
            if (player) player.CancelJumpCharge();
            // The stored 0 to 1 volume is shown as a whole percent, so .734 becomes 73 and "73%".
            // SetValueWithoutNotify keeps ChangeVolume from firing and writing the value back.
            float percent = Mathf.RoundToInt(GamePreferences.Instance.VolumeLevel * 100f);
            volumeSlider.SetValueWithoutNotify(percent);
            volumeValue.text = $"{percent:0}%";
            dialog.SetActive(true);
            // Selecting the slider gives keyboard and gamepad navigation a starting point.
            EventSystem.current?.SetSelectedGameObject(volumeSlider.gameObject);
        }

        private void Resume()
        {
            // A defeat or a pending load keeps the dialog up even when Resume is called.
            if (!paused || loading || defeated) return;
            EndPause();
            RestoreGameplayCursor();
            dialog.SetActive(false);
            EventSystem.current?.SetSelectedGameObject(null);
            PlayerPrefs.Save();
        }

        private void EndPause()
        {
            paused = false;
            inputBlockedFrame = Time.frameCount;
            Time.timeScale = previousTimeScale;
            AudioListener.pause = previousAudioPause;
        }

        private void ChangeVolume(float value)
        {
            // The slider works in percent, so a value of 50 is stored as .5.
            GamePreferences.Instance.SetVolume(value / 100f);
            volumeValue.text = $"{value:0}%";
        }

        private void ReturnToMenu()
        {
            // A path missing from the build gives -1, which makes PrepareSceneChange refuse, so
            // nothing loads.
            int menu = SceneUtility.GetBuildIndexByScenePath(MenuScenePath);
            if (PrepareSceneChange(menu)) SceneManager.LoadScene(menu);
        }

        private void Restart()
        {
            if (defeated)
            {
                // After a defeat, a checkpoint scene is loaded directly if one exists; otherwise
                // the current scene restarts from the beginning.
                bool canResume = MissionCheckpoint.TryGetResumeScene(out int resume);
                int reset = canResume ? resume : gameObject.scene.buildIndex;
                if (!PrepareSceneChange(reset)) return;
                if (canResume) SceneManager.LoadScene(reset);
                else MissionCheckpoint.RestartFromBeginning(reset);
                return;
            }

            int current = gameObject.scene.buildIndex;
            // Restart from the ordinary pause dialog always starts the current scene over and
            // ignores checkpoints.
            if (PrepareSceneChange(current)) MissionCheckpoint.RestartFromBeginning(current);
        }

        private void PresentDefeat(string reason)
        {
            if (defeated || loading) return;
            // Opening first stores the time scale and audio state. Setting defeated after it makes
            // Resume and Escape refuse from then on.
            if (!paused) Open();
            defeated = true;
            // This hides Continue and undoes the shift and resize made in BuildContinueButton.
            continueButton.gameObject.SetActive(false);
            ShiftButton(mainMenuButton, ContinueButtonSpacing);
            ShiftButton(restartButton, ContinueButtonSpacing);
            ResizePanel(-ContinueButtonSpacing);
            bool canResume = MissionCheckpoint.TryGetResumeScene(out _);
            var body = volumeSlider.transform.parent;
            body.Find("Title").GetComponent<TMP_Text>().text = "Вы погибли";
            // This shared dialog normally owns the volume row. During a defeat it
            // becomes the single cause line above the two actions that remain.
            closeButton.gameObject.SetActive(false);
            volumeSlider.gameObject.SetActive(false);
            volumeValue.gameObject.SetActive(false);
            // The volume label is reused as the cause line and auto-sizes between 18 and 22 so
            // long reasons fit.
            var status = body.Find("Volume Label").GetComponent<TMP_Text>();
            status.text = reason;
            status.fontSize = 22;
            status.enableAutoSizing = true;
            status.fontSizeMin = 18;
            status.fontSizeMax = 22;

            // The recovery note is a copy of that label under the same body, restyled as smaller,
            // wrapped text that ignores raycasts.
            var note = Instantiate(status, body);
            note.name = "Recovery note";
            note.text = canResume
                ? "Продолжите с последнего сохранённого задания."
                : "Сохранений пока нет. Можно начать заново.";
            note.fontStyle = FontStyles.Normal;
            note.fontSize = 16;
            note.enableAutoSizing = false;
            note.color = new Color32(183, 197, 197, 255);
            note.textWrappingMode = TextWrappingModes.Normal;
            note.raycastTarget = false;
            note.rectTransform.anchoredPosition = new Vector2(28, -139);
            note.rectTransform.sizeDelta = new Vector2(440, 42);

            var primary = (RectTransform)mainMenuButton.transform;
            var resume = (RectTransform)restartButton.transform;
            // The main menu and restart positions are swapped so restart takes the upper slot. Its
            // label then names the recovery path chosen by whether a checkpoint exists.
            Vector2 position = primary.anchoredPosition;
            primary.anchoredPosition = resume.anchoredPosition;
            resume.anchoredPosition = position;
            var primaryLabel = restartButton.GetComponentInChildren<TMP_Text>(true);
            primaryLabel.text = canResume ? "Продолжить с сохранения" : "Начать заново";
            primaryLabel.enableAutoSizing = true;
            primaryLabel.fontSizeMin = 18;
            primaryLabel.fontSizeMax = 22;
            primaryLabel.textWrappingMode = TextWrappingModes.NoWrap;
            EventSystem.current?.SetSelectedGameObject(restartButton.gameObject);
        }

        private bool PrepareSceneChange(int buildIndex)
        {
            // The loading latch makes a second request return false without loading, and so does
            // an index of -1.
            if (loading || buildIndex < 0) return false;
            loading = true;
            // The pause is ended before loading so time scale and audio return to their stored
            // values, because Time.timeScale carries over across scene loads.
            if (paused) EndPause();
            ShowCursor();
            PlayerPrefs.Save();
            return true;
        }

        private static void ShowCursor()
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        private void RestoreGameplayCursor()
        {
            // The cursor goes by precedence: an open supply tablet keeps it free, then the crash
            // director recaptures it, then an active player captures it, and only otherwise is it
            // plainly locked and hidden.
            SupplyTablet tablet = FindAnyObjectByType<SupplyTablet>();
            if (tablet && tablet.IsOpen) { ShowCursor(); return; }
            // Do not require the optional vehicle-departure component or a narrow
            // player type here. Any live astronaut controller owns its cursor.
            MoonCrashDirector director = FindAnyObjectByType<MoonCrashDirector>();
            if (director) { director.RecaptureCursor(); return; }
            if (player && player.isActiveAndEnabled) { player.Capture(true); return; }
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        private void OnDisable()
        {
            // If the menu is disabled in the middle of a pause, time and audio are restored so the
            // game is not left frozen.
            if (paused)
            {
                EndPause();
                ShowCursor();
                dialog.SetActive(false);
                PlayerPrefs.Save();
            }
        }

        private void OnDestroy() { if (instance == this) instance = null; }
    }
}
