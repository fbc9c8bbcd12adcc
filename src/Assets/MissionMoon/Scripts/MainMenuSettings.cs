/*
 * Runs a modal settings dialog whose sliders and quality buttons write straight into the shared
 * GamePreferences instance. Open copies the current preferences into the controls without firing
 * their change events, then disables the menu buttons behind the dialog. Each slider or button
 * change is applied at once through GamePreferences. Close, reached through the close button or
 * Escape, re-enables the menu and flushes PlayerPrefs to disk.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace MissionMoon
{
    /// <summary>Modal volume, brightness and quality preferences.  It never changes physics, time step, or seed.</summary>
    public sealed class MainMenuSettings : MonoBehaviour
    {
        [SerializeField] private GameObject dialog;
        [SerializeField] private CanvasGroup menuButtons;
        [SerializeField] private Button openButton;
        [SerializeField] private Button closeButton;
        [SerializeField] private Slider volumeSlider;
        [SerializeField] private Slider brightnessSlider;
        [SerializeField] private TMPro.TMP_Text volumeValue;
        [SerializeField] private TMPro.TMP_Text brightnessValue;
        [SerializeField] private Button[] qualityButtons;
        [SerializeField] private GameObject[] qualityMarkers;

        void Awake()
        {
            openButton.onClick.AddListener(Open);
            closeButton.onClick.AddListener(Close);
            volumeSlider.onValueChanged.AddListener(ChangeVolume);
            brightnessSlider.onValueChanged.AddListener(ChangeBrightness);
            for (int i = 0; i < qualityButtons.Length; i++)
            {
                // Copies the loop index for each lambda; capturing i directly would give every
                // button the value left at the loop's end.
                int quality = i;
                qualityButtons[i].onClick.AddListener(() => ChangeQuality(quality));
            }
        }

        void Update()
        {
            // Keyboard.current is null when no keyboard exists, so the null-conditional result is
            // compared with true.
            if (dialog.activeSelf && Keyboard.current?.escapeKey.wasPressedThisFrame == true) Close();
        }

        void Open()
        {
            var preferences = GamePreferences.Instance;
            // Preferences hold fractions and the sliders hold percents: a volume of 0.756 becomes
            // 76. SetValueWithoutNotify keeps ChangeVolume from writing the rounded value back.
            volumeSlider.SetValueWithoutNotify(Mathf.RoundToInt(preferences.VolumeLevel * 100f));
            brightnessSlider.SetValueWithoutNotify(Mathf.RoundToInt(preferences.Brightness * 100f));
            volumeValue.text = $"{volumeSlider.value:0}%";
            brightnessValue.text = $"{brightnessSlider.value:0}%";
            UpdateQualityMarkers(preferences.Quality);
            // Making the buttons behind the dialog non-interactive and transparent to raycasts
            // keeps clicks inside the dialog.
            menuButtons.interactable = false;
            menuButtons.blocksRaycasts = false;
            dialog.SetActive(true);
            // Gives keyboard or gamepad navigation a starting point; EventSystem.current may be
            // null, hence the ?.
            EventSystem.current?.SetSelectedGameObject(volumeSlider.gameObject);
        }

        void Close()
        {
            dialog.SetActive(false);
            menuButtons.interactable = true;
            menuButtons.blocksRaycasts = true;
            // Returns selection to the open button so navigation continues from where the dialog
            // began.
            EventSystem.current?.SetSelectedGameObject(openButton.gameObject);
            PlayerPrefs.Save();
        }

        void ChangeVolume(float value)
        {
            // Turns the slider's percent back into a fraction: 75 becomes 0.75.
            GamePreferences.Instance.SetVolume(value / 100f);
            volumeValue.text = $"{value:0}%";
        }

        void ChangeBrightness(float value)
        {
            GamePreferences.Instance.SetBrightness(value / 100f);
            brightnessValue.text = $"{value:0}%";
        }

        void ChangeQuality(int quality)
        {
            GamePreferences.Instance.SetQuality(quality);
            UpdateQualityMarkers(quality);
        }

        /// <summary>
        /// Turns on only the marker whose index matches the quality; a quality outside the array
        /// leaves every marker off.
        /// </summary>
        void UpdateQualityMarkers(int quality)
        {
            for (int i = 0; i < qualityMarkers.Length; i++)
                qualityMarkers[i].SetActive(i == quality);
        }
    }
}
