// The objects of Assets/MissionMoon/Scenes/Main Menu.unity, made in code as loading the saved scene would:
// camera, event system, and the menu canvas with MainMenuFlow and MainMenuSettings (every serialized field set).
using MissionMoon;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace MissionMoon.Player
{
    /// <summary>
    /// Builds the menu scene's objects in one pass; the serialized fields of MainMenuFlow and
    /// MainMenuSettings are filled only at the end, once every control they refer to exists.
    /// </summary>
    internal static class MainMenuScene
    {
        static readonly Color Panel = new Color(.05f, .08f, .1f, .92f);
        static readonly Color ButtonColor = new Color(.16f, .22f, .25f, 1f);
        static readonly Color TextColor = new Color(.86f, .92f, .93f, 1f);
        static readonly Color Accent = new Color(1f, .7f, .3f, 1f);

        internal static void Build()
        {
            // The URP camera data is created together with the camera, so the lines below can read
            // it straight away.
            var cameraObject = new GameObject("Main Camera", typeof(Camera), typeof(AudioListener), typeof(UniversalAdditionalCameraData));
            cameraObject.tag = "MainCamera";
            cameraObject.transform.SetPositionAndRotation(new Vector3(0, 1.6f, -10f), Quaternion.identity);
            var cameraData = cameraObject.GetComponent<UniversalAdditionalCameraData>();
            cameraData.renderPostProcessing = true;
            // A mask value of 1 selects only layer 0 for post-processing volumes.
            cameraData.volumeLayerMask = 1;

            new GameObject("EventSystem", typeof(EventSystem));

            var canvasObject = new GameObject("Main Menu Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            // Layer 5 is Unity's built-in UI layer; Element puts every child on it too.
            canvasObject.layer = 5;
            canvasObject.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            var scaler = canvasObject.GetComponent<CanvasScaler>();
            // Scales against a 1920 × 1080 reference, weighing width and height equally, so the
            // positions below are in reference pixels.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = .5f;
            var canvas = canvasObject.transform;

            // Anchors 0..1 with a zero size delta stretch the background over the whole canvas; it
            // ignores raycasts so it never swallows clicks.
            var background = Element<Image>("Background", canvas, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            background.color = new Color(.01f, .015f, .03f, 1f);
            background.raycastTarget = false;
            Label("Title", canvas, "МИССИЯ ЛУНА", new Vector2(0, 300), new Vector2(1200, 140), 96, Accent);
            Label("Subtitle", canvas, "Аварийная посадка. Выживи и вернись домой.", new Vector2(0, 210), new Vector2(1200, 50), 30, TextColor);

            // A CanvasGroup holds the four buttons 100 px apart at y = 150, 50, -50 and -150;
            // MainMenuSettings receives it as menuButtons.
            var menu = Element<CanvasGroup>("Menu buttons", canvas, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0, -60), new Vector2(520, 420));
            Button newGame = MenuButton("New Game Button", menu.transform, "Новая игра", new Vector2(0, 150), new Vector2(460, 78));
            // The Continue button becomes the flow's savesButton, and the Settings button below
            // becomes the settings component's openButton.
            Button saves = MenuButton("Continue Button", menu.transform, "Продолжить", new Vector2(0, 50), new Vector2(460, 78));
            Button open = MenuButton("Settings Button", menu.transform, "Настройки", new Vector2(0, -50), new Vector2(460, 78));
            Button quit = MenuButton("Quit Button", menu.transform, "Выход", new Vector2(0, -150), new Vector2(460, 78));

            // Starts empty and hidden; the flow receives it as notice.
            TMP_Text notice = Label("Notice", canvas, "", new Vector2(0, -330), new Vector2(1200, 50), 28, new Color(1f, .45f, .35f, 1f));
            notice.gameObject.SetActive(false);

            // The settings dialog, closed until the settings button opens it.
            var dialogImage = Element<Image>("Settings Dialog", canvas, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0, -40), new Vector2(860, 620));
            dialogImage.color = Panel;
            var dialog = dialogImage.transform;
            Label("Settings Title", dialog, "Настройки", new Vector2(0, 250), new Vector2(800, 70), 48, Accent);
            // Volume runs 0..100 and brightness 50..150; Row starts both at 100, inside both
            // ranges, with the rows at y = 150 and 50.
            Slider volume = Row(dialog, "Volume", "Громкость", 150, 0, 100, out TMP_Text volumeValue);
            Slider brightness = Row(dialog, "Brightness", "Яркость", 50, 50, 150, out TMP_Text brightnessValue);
            Label("Quality Label", dialog, "Качество", new Vector2(-250, -50), new Vector2(260, 60), 32, TextColor, TextAlignmentOptions.Left);
            string[] qualityNames = { "Низкое", "Среднее", "Высокое" };
            var qualityButtons = new Button[3];
            var qualityMarkers = new GameObject[3];
            for (int i = 0; i < 3; i++)
            {
                // Three buttons at x = -40, 140 and 320, 180 px apart.
                qualityButtons[i] = MenuButton("Quality " + qualityNames[i] + " Button", dialog, qualityNames[i], new Vector2(-40 + i * 180, -50), new Vector2(170, 64), 28);
                // Each marker stretches along its button's bottom edge, 16 px narrower than the
                // button, 6 px tall and 3 px up.
                var marker = Element<Image>("Selected Marker", qualityButtons[i].transform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 3), new Vector2(-16, 6));
                marker.color = Accent;
                marker.raycastTarget = false;
                qualityMarkers[i] = marker.gameObject;
                // Only the third button's marker starts visible.
                marker.gameObject.SetActive(i == 2);
            }
            Button close = MenuButton("Close Button", dialog, "Закрыть", new Vector2(0, -220), new Vector2(320, 72));
            // Hiding the dialog root leaves its children active, so the settings component can
            // show or hide it through this one object.
            dialog.gameObject.SetActive(false);

            var flow = canvasObject.AddComponent<MainMenuFlow>();
            // Field names go in as strings and must match the components' serialized fields
            // exactly; the calls chain one after another.
            flow.Set("newGameButton", newGame).Set("savesButton", saves).Set("quitButton", quit).Set("notice", notice);
            var settings = canvasObject.AddComponent<MainMenuSettings>();
            settings.Set("dialog", dialog.gameObject).Set("menuButtons", menu).Set("openButton", open).Set("closeButton", close)
                .Set("volumeSlider", volume).Set("brightnessSlider", brightness)
                .Set("volumeValue", volumeValue).Set("brightnessValue", brightnessValue)
                .Set("qualityButtons", qualityButtons).Set("qualityMarkers", qualityMarkers);
        }

        // A UI element with a RectTransform under the given parent, placed by anchors, position and size.
        static T Element<T>(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Vector2 size) where T : Component
        {
            // The RectTransform is created with the object, so the cast below holds.
            var go = new GameObject(name, typeof(RectTransform), typeof(T));
            go.layer = 5;
            var rect = (RectTransform)go.transform;
            // With false as the second argument, the local anchors and size set below are kept as
            // given instead of being adjusted to keep a world pose.
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return go.GetComponent<T>();
        }

        static TextMeshProUGUI Label(string name, Transform parent, string text, Vector2 position, Vector2 size, float fontSize, Color color,
            TextAlignmentOptions alignment = TextAlignmentOptions.Center)
        {
            // Centre anchors make position an offset from the parent's centre.
            var label = Element<TextMeshProUGUI>(name, parent, new Vector2(.5f, .5f), new Vector2(.5f, .5f), position, size);
            label.font = GameAssets.Font;
            label.text = text;
            label.fontSize = fontSize;
            label.color = color;
            label.alignment = alignment;
            // Labels never catch raycasts, so text lying over a button leaves clicks to the
            // button.
            label.raycastTarget = false;
            return label;
        }

        /// <summary>
        /// The font size defaults to 34; the quality buttons pass 28.
        /// </summary>
        static Button MenuButton(string name, Transform parent, string text, Vector2 position, Vector2 size, float fontSize = 34)
        {
            var image = Element<Image>(name, parent, new Vector2(.5f, .5f), new Vector2(.5f, .5f), position, size);
            image.color = ButtonColor;
            var button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            // The label stretches over the whole button face.
            var label = Element<TextMeshProUGUI>("Label", image.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            label.font = GameAssets.Font;
            label.text = text;
            label.fontSize = fontSize;
            label.color = TextColor;
            label.alignment = TextAlignmentOptions.Center;
            label.raycastTarget = false;
            return button;
        }

        // A settings row: caption, a whole-number slider and its value text ("100%").
        static Slider Row(Transform dialog, string name, string caption, float y, float min, float max, out TMP_Text value)
        {
            // The caption sits at x = -250, the 360 px track centred at x = 60 spans -120..240,
            // and the value text sits at x = 330.
            Label(name + " Label", dialog, caption, new Vector2(-250, y), new Vector2(260, 60), 32, TextColor, TextAlignmentOptions.Left);
            var track = Element<Image>(name + " Slider", dialog, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(60, y), new Vector2(360, 28));
            track.color = ButtonColor;
            // A size delta of -20 under stretch anchors insets the fill and handle areas by 10 px
            // on each side of the track.
            var fillArea = Element<RectTransform>("Fill Area", track.transform, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(-20, 0));
            var fill = Element<Image>("Fill", fillArea, Vector2.zero, new Vector2(1, 1), Vector2.zero, Vector2.zero);
            fill.color = Accent;
            fill.raycastTarget = false;
            var handleArea = Element<RectTransform>("Handle Slide Area", track.transform, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(-20, 0));
            var handle = Element<Image>("Handle", handleArea, new Vector2(1, 0), new Vector2(1, 1), Vector2.zero, new Vector2(24, 12));
            handle.color = TextColor;
            var slider = track.gameObject.AddComponent<Slider>();
            slider.targetGraphic = handle;
            slider.minValue = min;
            slider.maxValue = max;
            // Min and max are set before the value, so 100 is clamped against the final range
            // rather than the slider's default 0..1.
            slider.wholeNumbers = true;
            slider.value = 100;
            // The value text always starts at "100%", matching the starting value of both rows.
            value = Label(name + " Value", dialog, "100%", new Vector2(330, y), new Vector2(140, 60), 32, Accent, TextAlignmentOptions.Right);
            return slider;
        }
    }
}
