/*
 * Builds and drives the mission intro's screen-space interface: a flight terminal with a typed
 * journal, a system checklist and a navigation progress bar, a subtitle card for pilot or
 * onboard-computer lines, a skip hint and a full-screen fade. MissionIntroAudio pairs each voiced
 * line with a clip and a start offset, looked up by speaker and a one-based line number.
 * MissionIntroPresentation.Build must run first, since every other method uses the objects it
 * creates. After that, a caller picks a stage with SetTerminalStage, sets lines with SetSpeech and
 * calls Reveal each frame to advance the typed text. Stage 11 and above switch the terminal to its
 * damaged recovery state, which also freezes the navigation label that SetLoading writes.
 */
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MissionMoon
{
    /// <summary>
    /// Asset that stores voice clips and their start offsets; a line's clip and its offset sit at
    /// the same index in parallel arrays.
    /// </summary>
    public sealed class MissionIntroAudio : ScriptableObject
    {
        /// <summary>
        /// The default sizes give seven pilot lines and eight computer lines; the matching start
        /// arrays below use the same default lengths.
        /// </summary>
        public AudioClip[] pilot = new AudioClip[7];
        public AudioClip[] computer = new AudioClip[8];

        public float[] pilotStart = new float[7];
        public float[] computerStart = new float[8];

        /// <summary>
        /// Line numbers are one-based, so Clip(true, 3) returns computer[2]; a number of 0, or one
        /// above the array length, throws IndexOutOfRangeException.
        /// </summary>
        public AudioClip Clip(bool onboard, int number) => onboard ? computer[number - 1] : pilot[number - 1];
        /// <summary>
        /// Uses the same one-based lookup as Clip, so a line's clip and offset come from matching
        /// slots.
        /// </summary>
        public float StartOffset(bool onboard, int number) => onboard ? computerStart[number - 1] : pilotStart[number - 1];
    }

    public sealed class MissionIntroPresentation : MonoBehaviour
    {
        /// <summary>
        /// Starts at -1 so the SetTerminalStage(0) call inside Build is not skipped by the equality
        /// check.
        /// </summary>
        int currentStage = -1;
        /// <summary>
        /// Starts at -1, outside the 0–100 percent range, so the first SetLoading call always
        /// writes the label.
        /// </summary>
        int lastProgress = -1;
        TMP_FontAsset font;
        Transform canvas;
        GameObject terminal;
        GameObject speech;
        RectTransform speechRect;
        RectTransform progressTrack;
        RectTransform progressFill;
        TextMeshProUGUI heading;
        TextMeshProUGUI log;
        TextMeshProUGUI systems;
        TextMeshProUGUI nav;
        TextMeshProUGUI speaker;
        TextMeshProUGUI body;
        TextMeshProUGUI footer;
        Image fade;
        /// <summary>
        /// Seconds since the log text last changed; Reveal turns this into a count of visible
        /// characters.
        /// </summary>
        float logClock;
        /// <summary>
        /// Set by SetTerminal's aftermath flag; it stops stage 11+ from repeating the damage setup
        /// and pins the navigation label.
        /// </summary>
        bool recovery;

        static readonly Color Green = new Color32(137, 222, 174, 255), Muted = new Color32(94, 145, 119, 255),
            Cream = new Color32(246, 239, 221, 255), Amber = new Color32(255, 178, 77, 255);

        /// <summary>
        /// Creates the whole hierarchy under this component's transform and keeps references to
        /// every element that later calls change.
        /// </summary>
        public void Build(TMP_FontAsset typeface)
        {
            font = typeface;
            GameObject surface = new GameObject("Flight terminal UI", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            surface.transform.SetParent(transform, false);
            canvas = surface.transform;
            Canvas source = surface.GetComponent<Canvas>();
            // A sorting order of 90 draws this overlay above overlay canvases with a lower order.
            source.renderMode = RenderMode.ScreenSpaceOverlay;
            source.sortingOrder = 90;
            CanvasScaler scaler = surface.GetComponent<CanvasScaler>();
            // A match value of .5 weighs width and height equally against the 1920×1080 reference,
            // so layout offsets below are in reference pixels.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = .5f;

            terminal = new GameObject("Onboard terminal", typeof(RectTransform));
            Stretch(terminal.GetComponent<RectTransform>(), canvas);

            // The background is the only raycast target the terminal creates, so it catches
            // pointer events while the terminal is active.
            Box("Terminal background", terminal.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Color32(5, 14, 12, 255)).raycastTarget = true;
            GameObject scan = new GameObject("Terminal scan", typeof(RectTransform), typeof(MissionTerminalGraphic));
            Stretch(scan.GetComponent<RectTransform>(), terminal.transform);
            scan.GetComponent<MissionTerminalGraphic>().raycastTarget = false;
            Label("Terminal identity", terminal.transform, new Vector2(.055f, 1), new Vector2(.945f, 1), new Vector2(0, -70), new Vector2(0, 34), 19, Green, TextAlignmentOptions.MidlineLeft).text = "BURN FOR HOME  /  БОРТОВОЙ ТЕРМИНАЛ";
            heading = Label("Terminal heading", terminal.transform, new Vector2(.055f, 1), new Vector2(.945f, 1), new Vector2(0, -160), new Vector2(0, 96), 50, Cream, TextAlignmentOptions.MidlineLeft);
            heading.fontStyle = FontStyles.Bold;
            // Auto-sizing lets long headings shrink from 50 down to 36 points instead of
            // overflowing.
            heading.enableAutoSizing = true;
            heading.fontSizeMin = 36;
            heading.fontSizeMax = 50;

            RectTransform journal = Panel("Flight journal", terminal.transform, new Vector2(.055f, .35f), new Vector2(.53f, .70f));
            RectTransform checks = Panel("System checks", terminal.transform, new Vector2(.59f, .35f), new Vector2(.945f, .70f));
            // A size delta of (-56, -52) stretches the log across the journal panel with a
            // 28-pixel inset at each side and 26 at the top and bottom.
            log = Label("Typed flight log", journal, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(-56, -52), 22, Green, TextAlignmentOptions.MidlineLeft);
            log.alignment = TextAlignmentOptions.TopLeft;
            log.lineSpacing = 12;
            systems = Label("Systems", checks, new Vector2(0, .30f), Vector2.one, new Vector2(0, -12), new Vector2(-56, -36), 22, Green, TextAlignmentOptions.MidlineLeft);
            systems.alignment = TextAlignmentOptions.TopLeft;
            systems.lineSpacing = 15;
            nav = Label("Navigation sync", checks, Vector2.zero, new Vector2(1, 0), new Vector2(0, 65), new Vector2(-56, 36), 16, Muted, TextAlignmentOptions.MidlineLeft);
            Image track = Box("Navigation track", checks, Vector2.zero, new Vector2(1, 0), new Vector2(0, 32), new Vector2(-56, 4), new Color32(27, 57, 43, 255));
            progressTrack = track.rectTransform;
            // The fill is anchored at the track's lower-left corner and starts with zero width;
            // SetLoading sets its width.
            Image fill = Box("Navigation progress", progressTrack, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(0, 4), Green);
            progressFill = fill.rectTransform;
            // Moving the pivot to the corner after Rect centred it keeps the fill's left edge on
            // the track's left edge, so added width grows to the right.
            progressFill.pivot = Vector2.zero;

            speech = new GameObject("Communications card", typeof(RectTransform), typeof(HudPlateGraphic));
            speechRect = speech.GetComponent<RectTransform>();
            speechRect.SetParent(canvas, false);
            speechRect.anchorMin = Vector2.zero; speechRect.anchorMax = new Vector2(1, 0); speechRect.pivot = new Vector2(.5f, 0);
            // These values match the visible branch of SetTerminal, which sets them again on each
            // call.
            speechRect.anchoredPosition = new Vector2(0, 96); speechRect.sizeDelta = new Vector2(-208, 206);
            speech.GetComponent<HudPlateGraphic>().color = new Color32(10, 26, 23, 246);
            speech.GetComponent<HudPlateGraphic>().raycastTarget = false;
            speaker = Label("Current speaker", speech.transform, new Vector2(0, 1), Vector2.one, new Vector2(0, -34), new Vector2(-72, 34), 18, Green, TextAlignmentOptions.MidlineLeft);
            body = Label("Voiced subtitle", speech.transform, new Vector2(0, 0), Vector2.one, new Vector2(0, -24), new Vector2(-72, -86), 25, Cream, TextAlignmentOptions.MidlineLeft);
            body.alignment = TextAlignmentOptions.TopLeft;

            footer = Label("Intro controls", canvas, Vector2.zero, new Vector2(1, 0), new Vector2(0, 38), new Vector2(-208, 30), 15, Muted, TextAlignmentOptions.MidlineLeft);
            footer.text = "ПРОБЕЛ — ПРОПУСТИТЬ ВСТУПЛЕНИЕ";
            // Created last, so it is drawn over every other element of the canvas; it starts fully
            // transparent.
            fade = Box("Transition fade", canvas, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, Color.clear);
            SetTerminal(true, false);
            SetTerminalStage(0);
        }

        /// <summary>
        /// The visible layout gives the card a width inset of 208 and a height of 174 → 206 becomes
        /// 206, the hidden layout an inset of 320 and a height of 174. Passing aftermath false
        /// clears the flag but leaves the current heading and systems text as they are.
        /// </summary>
        public void SetTerminal(bool visible, bool aftermath)
        {
            terminal.SetActive(visible);
            recovery = aftermath;
            speechRect.anchoredPosition = new Vector2(0, visible ? 96 : 86);
            speechRect.sizeDelta = new Vector2(visible ? -208 : -320, visible ? 206 : 174);
            speech.GetComponent<HudPlateGraphic>().color = visible ? new Color32(10, 26, 23, 246) : new Color32(11, 26, 34, 235);
            if (aftermath)
            {
                heading.text = "АВАРИЙНОЕ ПИТАНИЕ";
                systems.text = "КОРПУС     ПОВРЕЖДЁН\n" +
                               "ТОПЛИВО    ПОТЕРЯНО\n" +
                               "КИСЛОРОД   КОНТУР ОТКЛЮЧЁН";
                systems.color = Amber;
            }
        }

        /// <summary>
        /// Stages below 2 show the finished shift, 2–3 the confirmed route, and 4–10 only record
        /// the stage; 11 and above show the restart log. Negative stages take the first text
        /// branch.
        /// </summary>
        public void SetTerminalStage(int stage)
        {
            if (stage == currentStage) return;
            currentStage = stage;
            if (stage >= 11)
            {
                // Only the first recovery stage applies the damage setup; SetTerminal(true, true)
                // also reactivates the terminal if it was hidden.
                if (!recovery) SetTerminal(true, true);
                SetLog("> Перезапуск бортового компьютера.\n" +
                       "> Аварийный контур подключён.\n" +
                       "> Связь с пилотом установлена.\n\n" +
                       "ПРИОРИТЕТ: ВОССТАНОВИТЬ ВОЗДУХ");
            }
            else if (stage < 2)
            {
                heading.text = "СМЕНА ЗАВЕРШЕНА";
                systems.text = "ГЕРМЕТИЧНОСТЬ   НОРМА\n" +
                               "ТОПЛИВО         НОРМА\n" +
                               "ДВИГАТЕЛЬ       ГОТОВ";
                SetLog("> Работы завершены.\n" +
                       "> Груз закреплён.\n" +
                       "> Возвращение на Землю подтверждено.\n\n" +
                       "ПОДГОТОВКА К ВЫЛЕТУ...");
            }
            else if (stage < 4)
            {
                // The systems checklist keeps the text written by the stage 0–1 branch.
                heading.text = "МАРШРУТ ПОДТВЕРЖДЁН";
                SetLog("> Контроль систем завершён.\n" +
                       "> Орбитальный узел: маршрут построен.\n" +
                       "> Пункт назначения: Земля.\n\n" +
                       "МОЖНО НАЧИНАТЬ ПОЛЁТ.");
            }
        }

        void SetLog(string text)
        {
            // Returning on identical text keeps a repeated stage from restarting the typing
            // effect.
            if (log.text == text) return;
            log.text = text;
            // Hides the new log entirely and restarts the clock, so Reveal types it again from the
            // first character.
            log.maxVisibleCharacters = 0;
            logClock = 0;
        }

        public void SetSpeech(bool onboard, string text)
        {
            speech.SetActive(true);
            speaker.text = onboard ? "БОРТОВОЙ КОМПЬЮТЕР" : "ПИЛОТ";
            speaker.color = onboard ? Green : Amber;
            body.text = text;
            // Starts hidden; Reveal uncovers it in step with speech progress.
            body.maxVisibleCharacters = 0;
        }

        public void Reveal(float deltaTime, float speechProgress)
        {
            // The ceiling shows at least one character as soon as progress passes zero: for 40
            // characters at 0.26, ceil(10.4) gives 11. Progress is not clamped.
            body.maxVisibleCharacters = Mathf.CeilToInt(body.text.Length * speechProgress);
            logClock += deltaTime;
            // The log types at 48 characters per second regardless of speech, so after 0.5 s it
            // shows 24 characters.
            log.maxVisibleCharacters = Mathf.FloorToInt(logClock * 48f);
        }

        public void SetLoading(float progress)
        {
            // Rounding means 0.994 reads as 99 and 0.996 as 100.
            int percent = Mathf.RoundToInt(Mathf.Clamp01(progress) * 100f);
            // In recovery the label is rewritten on every call, and the fixed local-link text
            // replaces the percentage.
            if (lastProgress != percent || recovery)
            {
                // The "00" format pads single digits, so 7 reads "07%".
                nav.text = recovery ? "РЕЗЕРВНОЕ ПИТАНИЕ · СВЯЗЬ ЛОКАЛЬНАЯ" :
                    percent >= 100 ? "НАВИГАЦИЯ СИНХРОНИЗИРОВАНА" : $"СИНХРОНИЗАЦИЯ НАВИГАЦИИ  {percent:00}%";
                lastProgress = percent;
            }
            // The width is recomputed on every call because the track's width follows the screen
            // size; a 600-pixel track at 0.25 gives a 150-pixel fill.
            progressFill.sizeDelta = new Vector2(Mathf.Max(0, progressTrack.rect.width) * Mathf.Clamp01(progress), 4);
        }

        public void HideSpeech() => speech.SetActive(false);
        /// <summary>
        /// Also hides the skip hint; a later SetTerminal(true, …) shows the terminal again but not
        /// the footer.
        /// </summary>
        public void HideTerminalAndSpeech()
        {
            terminal.SetActive(false);
            speech.SetActive(false);
            footer.gameObject.SetActive(false);
        }
        /// <summary>
        /// The overlay is always black; only its clamped alpha changes.
        /// </summary>
        public void SetFade(float alpha) => fade.color = new Color(0, 0, 0, Mathf.Clamp01(alpha));

        /// <summary>
        /// Adds a one-pixel top rule across the panel and a 76×3 accent that starts at the panel's
        /// left edge and is centred on its top edge.
        /// </summary>
        RectTransform Panel(string name, Transform parent, Vector2 min, Vector2 max)
        {
            Image panel = Box(name, parent, min, max, Vector2.zero, Vector2.zero, new Color32(10, 27, 21, 245));
            Box("Top rule", panel.transform, new Vector2(0, 1), Vector2.one, Vector2.zero, new Vector2(0, 1), new Color32(54, 111, 80, 255));
            Box("Accent", panel.transform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(38, 0), new Vector2(76, 3), Green);
            return panel.rectTransform;
        }

        Image Box(string name, Transform parent, Vector2 min, Vector2 max, Vector2 pos, Vector2 size, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            Rect(go, parent, min, max, pos, size);
            // Boxes never take pointer events unless a caller re-enables raycastTarget, as Build
            // does for the terminal background.
            Image image = go.GetComponent<Image>(); image.color = color; image.raycastTarget = false;
            return image;
        }

        TextMeshProUGUI Label(string name, Transform parent, Vector2 min, Vector2 max, Vector2 pos, Vector2 size, int pointSize, Color color, TextAlignmentOptions alignment = TextAlignmentOptions.MidlineLeft)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            Rect(go, parent, min, max, pos, size);
            TextMeshProUGUI label = go.GetComponent<TextMeshProUGUI>();
            label.font = font; label.fontSize = pointSize; label.color = color; label.alignment = alignment;
            // Text wraps to the rect's width, but overflow mode lets extra lines spill past its
            // bottom instead of being cut off.
            label.textWrappingMode = TextWrappingModes.Normal; label.overflowMode = TextOverflowModes.Overflow; label.raycastTarget = false;
            return label;
        }

        static RectTransform Rect(GameObject go, Transform parent, Vector2 min, Vector2 max, Vector2 position, Vector2 size)
        {
            RectTransform rect = go.GetComponent<RectTransform>(); rect.SetParent(parent, false);
            // With a centred pivot, the position places the rect's centre relative to its anchors
            // and the size is added to the anchor span.
            rect.anchorMin = min; rect.anchorMax = max; rect.pivot = Vector2.one * .5f;
            rect.sizeDelta = size; rect.anchoredPosition = position; return rect;
        }
        static void Stretch(RectTransform rect, Transform parent)
        {
            // Zero offsets with full anchors make the rect exactly cover its parent.
            rect.SetParent(parent, false); rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero;
        }
    }

    /// <summary>The onboard terminal's scan lines: faint horizontal strokes across its rect.</summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class MissionTerminalGraphic : MaskableGraphic
    {
        /// <summary>
        /// Draws one-pixel strips every 4 units from the bottom of the rect, tinted at 5% of the
        /// graphic's alpha. The y + 1 ≤ yMax test keeps the last strip inside: a 10-unit-high rect
        /// gets strips at 0, 4 and 8. Each strip is a quad of four vertices and two triangles.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            // Clearing first drops the previous mesh, so a rebuild after a resize does not stack
            // old strips.
            mesh.Clear();
            Rect r = rectTransform.rect;
            Color line = new Color(.4f, 1f, .75f, .05f * color.a);
            for (float y = r.yMin; y + 1f <= r.yMax; y += 4f)
            {
                int i = mesh.currentVertCount;
                mesh.AddVert(new Vector2(r.xMin, y), line, Vector2.zero); mesh.AddVert(new Vector2(r.xMin, y + 1f), line, Vector2.zero);
                mesh.AddVert(new Vector2(r.xMax, y + 1f), line, Vector2.zero); mesh.AddVert(new Vector2(r.xMax, y), line, Vector2.zero);
                mesh.AddTriangle(i, i + 1, i + 2); mesh.AddTriangle(i, i + 2, i + 3);
            }
        }
    }
}
