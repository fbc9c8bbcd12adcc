/*
 * Shows the pilot's onboard message panel in the HUD: one heading and text per mission stage,
 * typed out with a short tone and a shrinking reading bar. Create builds the panel once under the
 * HUD, and the director reports its stage through Observe, which queues only stages higher than
 * any seen so far. Update works only while the player is in control and the game is not paused,
 * failed or covered by the supply tablet. It presents the queued stage after an initial delay, or
 * replaces a message that has been on screen for 4.5 s, then animates fade, slide, text reveal and
 * signal bars until the reading time runs out. Disabling the component resets all progress, so
 * stages are announced again afterwards.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MissionMoon
{
    /// <summary>
    /// Сдержанная служебная сводка пилота: уведомление с лёгкой задержкой,
    /// постепенное появление текста со звуком, длительность по объёму
    /// и последовательная очередь.
    /// </summary>
    public sealed class MissionRadio : MonoBehaviour
    {
        /// <summary>
        /// Typing speed for the message text in Update.
        /// </summary>
        [Min(1f)]
        public float charactersPerSecond = 46f;

        /// <summary>
        /// Lower bound on reading time before the fixed extra 2 s is added in Present.
        /// </summary>
        [Min(1f)]
        public float minimumReadingSeconds = 7f;

        public bool notificationSound = true;

        private static readonly Color Cream = new Color32(246, 239, 221, 255);
        private static readonly Color Copper = new Color32(255, 178, 77, 255);
        private static readonly Color Teal = new Color32(143, 191, 195, 255);
        private static readonly Color Muted = new Color32(163, 181, 184, 255);
        /// <summary>
        /// Titles and Messages are indexed by stage in parallel. Index 0 is never shown, because
        /// stages are clamped to 1..13.
        /// </summary>
        private static readonly string[] Titles =
        {
            "",
            "Вернуться домой",
            "Можно выдохнуть",
            "Нужен источник питания",
            "Собрать питание",
            "Руда станет деталями",
            "Заряд для вылазки",
            "Подготовиться к спуску",
            "Береги воздух",
            "Топливо найдено",
            "Вернуть корабль в строй",
            "Заправить корабль",
            "Перед возвращением",
            "Корабль снова в строю"
        };
        private static readonly string[] Messages =
        {
            "",
            "Кабина уцелела, но до Земли на таком корабле не добраться. Сначала нужен воздух: найди запасной фильтр.",
            "Воздух в норме. Теперь забери луноход и привези его к кораблю: пешком всё это не перенести.",
            "Луноход у базы. Найди солнечную панель по сигналу. Она даст энергию для оборудования и ремонта.",
            "Панель есть. Закажи площадку и установи её на свету. Без энергии печь не заработает.",
            "Следующий шаг — печь. Подключи её к панели. Из руды получим металл для инструментов и ремонта.",
            "Металл есть. Подключи зарядную станцию и заряди аккумулятор. Он понадобится дрели, чтобы открыть пещеру.",
            "В пещере есть топливо для корабля. Подготовь дрель, запас кислорода и пустой баллон для метана.",
            "Разбери завал дрелью. Через пропасть придётся перелететь на кислороде. Оставь запас и на обратный путь.",
            "Набери метан в баллон и возвращайся к кораблю. Не задерживайся у озера: обратный путь тоже съест кислород.",
            "Метан доставлен. Осталось выправить две опоры, двигатель, баллон и корпус. На каждый ремонт уйдёт один слиток.",
            "Повреждения устранены. Возьми полный баллон метана и заправь корабль у кресла пилота.",
            "Топливо на борту. Закрой люк, пополни кислород и проверь системы из кресла пилота.",
            "Все проверки пройдены. Воздух есть, топливо на борту. Нажми запуск из кресла пилота. Возвращаемся домой."
        };

        /// <summary>
        /// Eleven signal bars that pulse while text is being typed.
        /// </summary>
        private readonly RectTransform[] bars = new RectTransform[11];
        private MoonCrashDirector director;
        private SupplyTablet tablet;
        private CanvasGroup group;
        private RectTransform root, timeBar;
        private TextMeshProUGUI title, body, channel, status;
        private AudioSource source;
        private AudioClip notification;
        /// <summary>
        /// observed is the highest stage reported so far, pending is the stage waiting to be shown
        /// (0 for none), and shown is the stage on screen.
        /// </summary>
        private int observed, pending, shown;
        /// <summary>
        /// initialDelay counts down from 1.2 s after enabling before the first message may appear.
        /// </summary>
        private float elapsed, duration, initialDelay = 1.2f;
        private bool visible;

        internal int ShownStage => shown;
        /// <summary>
        /// Also false while a message is open but hidden, because the panel's alpha is 0 then.
        /// </summary>
        internal bool Visible => visible && group && group.alpha > 0.01f;

        internal static MissionRadio Create(MissionHud hud, TMP_FontAsset font)
        {
            // Also finds an inactive panel, so the HUD never holds two.
            MissionRadio existing = hud.GetComponentInChildren<MissionRadio>(true);
            if (existing) return existing;
            GameObject go = new GameObject("Onboard communications",
                typeof(RectTransform), typeof(CanvasGroup), typeof(MissionRadio));
            go.transform.SetParent(hud.transform, false);
            MissionRadio radio = go.GetComponent<MissionRadio>();
            radio.Build(font, hud.RingSprite);
            return radio;
        }

        /// <summary>
        /// finalCheck forces the last message. Stages at or below the highest seen are ignored, so
        /// repeated reports do not replay a message, and a jump from 2 to 5 shows only 5.
        /// </summary>
        internal void Observe(MoonCrashDirector owner, int stage, bool finalCheck)
        {
            director = owner;
            if (finalCheck) stage = 13;
            stage = Mathf.Clamp(stage, 1, Messages.Length - 1);
            if (stage <= observed) return;
            observed = stage;
            pending = stage;
        }

        private void Build(TMP_FontAsset font, Sprite ring)
        {
            root = (RectTransform)transform;
            // Everything is anchored top-left, so child y values are negative offsets downward.
            root.anchorMin = root.anchorMax = root.pivot = new Vector2(0, 1);
            root.sizeDelta = new Vector2(420, 276);
            root.anchoredPosition = new Vector2(40, -238);
            group = GetComponent<CanvasGroup>();
            group.alpha = 0;
            group.interactable = group.blocksRaycasts = false;

            Box("Shadow", 0, -5, 420, 276, new Color(0, 0, 0, 0.2f), true);
            Box("Communication plate", 0, 0, 420, 276, new Color32(11, 26, 34, 245), true);
            Box("Copper edge", 0, -22, 3, 45, Copper);
            Box("Header separator", 24, -65, 372, 1, new Color(.5f, .7f, .73f, .22f));
            Image emblem = Box("Onboard emblem", 24, -20, 34, 34, Teal).GetComponent<Image>();
            emblem.sprite = ring;
            Label("Emblem initial", "Б", font, 24, -23, 34, 27, 16, Cream, TextAlignmentOptions.Center);
            TextMeshProUGUI sender = Label("Sender", "БОРТ", font, 70, -18, 200, 20, 15, Cream);
            sender.characterSpacing = 5;
            TextMeshProUGUI caption = Label("Channel caption", "СЛУЖЕБНАЯ СВЯЗЬ", font, 70, -39, 220, 18, 10, Muted);
            caption.characterSpacing = 1.3f;
            channel = Label("Transmission number", "СВ / 01", font, 314, -18, 82, 20, 12, Copper,
                TextAlignmentOptions.Right);
            for (int i = 0; i < bars.Length; i++)
            {
                // Bars are spaced 6 px apart starting at x = 332, with a centred pivot so they
                // grow up and down together.
                bars[i] = Box("Signal " + i, 332 + i * 6, -47, 3, 5, Teal);
                bars[i].pivot = new Vector2(.5f, .5f);
            }
            title = Label("Transmission heading", "", font, 24, -78, 372, 34, 25, Cream);
            title.fontStyle = FontStyles.Bold;
            title.enableAutoSizing = true;
            title.fontSizeMin = 21;
            title.fontSizeMax = 25;
            body = Label("Transmission text", "", font, 24, -116, 372, 120, 21, Cream);
            body.lineSpacing = 3;
            body.enableAutoSizing = false;
            Box("Reading track", 24, -247, 372, 1, new Color(.4f, .62f, .66f, .22f));
            // Sits over the reading track, and Update shrinks its width as reading time passes.
            timeBar = Box("Reading progress", 24, -247, 372, 1, new Color(1, .7f, .3f, .65f));
            status = Label("Reception status", "ПРИЁМ СООБЩЕНИЯ", font, 24, -256, 280, 15, 10, Muted);
            status.characterSpacing = 1.2f;
            Label("Channel identification", "01 / БОРТ", font, 306, -256, 90, 15, 10, Muted,
                TextAlignmentOptions.Right);

            source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 0;
            source.volume = 0.12f;
            notification = MakeNotification();
        }

        /// <summary>
        /// Starts a message immediately, replacing any current one. Reading time is max(minimum,
        /// characters / 15) + 2. For example, 100 characters gives max(7, 6.67) + 2 = 9 s.
        /// </summary>
        internal void Present(int stage)
        {
            stage = Mathf.Clamp(stage, 1, Messages.Length - 1);
            shown = stage;
            pending = 0;
            elapsed = 0;
            visible = true;
            title.text = Titles[stage];
            body.text = Messages[stage];
            body.maxVisibleCharacters = 0;
            channel.text = "СВ / " + stage.ToString("00");
            duration = Mathf.Max(minimumReadingSeconds, Messages[stage].Length / 15f) + 2f;
            if (notificationSound && source)
            {
                // Routes the tone through the same mixer group as the director's impact sound, so
                // the two share that group's settings.
                if (director && director.impactAudio)
                    source.outputAudioMixerGroup = director.impactAudio.outputAudioMixerGroup;
                source.PlayOneShot(notification);
            }
        }

        private void Update()
        {
            // While paused, nothing advances and the panel keeps its current look.
            if (PauseMenu.IsPaused || !group || !director) return;
            if (!tablet) tablet = FindAnyObjectByType<SupplyTablet>();
            // The panel is hidden without advancing elapsed, so an interrupted message resumes
            // where it stopped once control returns.
            if (!director.InControl || director.PlayerFailed || tablet && tablet.IsOpen)
            {
                group.alpha = 0;
                return;
            }
            // Unscaled time keeps the panel running when timeScale changes. The 0.1 s cap stops
            // one long frame from skipping most of the animation.
            float dt = Mathf.Min(Time.unscaledDeltaTime, .1f);
            initialDelay -= dt;
            // A newer stage appears at once if nothing is shown. Otherwise it replaces the current
            // message only after 4.5 s.
            if (pending > 0 && initialDelay <= 0 && (!visible || elapsed >= 4.5f)) Present(pending);
            if (!visible)
            {
                group.alpha = 0;
                return;
            }

            elapsed += dt;
            // Entry is a cubic ease-out over 0.38 s, and exit is a linear fade over the last 0.5
            // s. For example, at 0.19 s entry is 1 − 0.5³ = 0.875.
            float enter = 1 - Mathf.Pow(1 - Mathf.Clamp01(elapsed / .38f), 3);
            float exit = Mathf.Clamp01((duration - elapsed) / .5f);
            group.alpha = enter * exit;
            // The panel slides in from 18 px left and 4 px down, and drifts 8 px left as it fades
            // out.
            root.anchoredPosition = new Vector2(40 - 18 * (1 - enter) - 8 * (1 - exit),
                -238 - 4 * (1 - enter));

            // Typing starts 0.32 s after the panel appears. For example, at 46 characters per
            // second, 1.32 s shows 46 characters.
            int visibleCharacters = Mathf.Max(0, Mathf.FloorToInt((elapsed - .32f) * charactersPerSecond));
            body.maxVisibleCharacters = visibleCharacters;
            bool typing = visibleCharacters < Messages[shown].Length;
            status.text = typing ? "ПРИЁМ СООБЩЕНИЯ" : "СООБЩЕНИЕ ПРИНЯТО";
            // The reading bar shrinks linearly from 372 px to 0 over the message's duration.
            timeBar.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,
                372 * Mathf.Clamp01(1 - elapsed / duration));
            for (int i = 0; i < bars.Length; i++)
            {
                // A product of two sines gives each bar a value between 0 and 1, so bar heights
                // range from 3 to 15 px while typing and settle at 3 px afterwards.
                float wave = .5f + .5f * Mathf.Sin(elapsed * 6.3f + i * .86f) *
                    Mathf.Sin(elapsed * 3.7f + i * .4f);
                bars[i].SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
                    typing ? 3 + wave * 12 : 3);
            }
            if (elapsed >= duration) visible = false;
        }

        private RectTransform Box(string name, float x, float y, float width, float height,
            Color color, bool plate = false)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform rect = Layout(go, x, y, width, height);
            // Panels use HudPlateGraphic and other boxes use a plain Image. Neither blocks
            // raycasts.
            Graphic graphic = plate ? (Graphic)go.AddComponent<HudPlateGraphic>() : go.AddComponent<Image>();
            graphic.color = color;
            graphic.raycastTarget = false;
            return rect;
        }

        private TextMeshProUGUI Label(string name, string text, TMP_FontAsset font,
            float x, float y, float width, float height, float size, Color color,
            TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            Layout(go, x, y, width, height);
            TextMeshProUGUI label = go.GetComponent<TextMeshProUGUI>();
            label.font = font;
            label.fontSize = size;
            label.color = color;
            label.alignment = alignment;
            label.text = text;
            label.raycastTarget = false;
            label.textWrappingMode = TextWrappingModes.Normal;
            label.overflowMode = TextOverflowModes.Overflow;
            return label;
        }

        private RectTransform Layout(GameObject go, float x, float y, float width, float height)
        {
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(transform, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        private static AudioClip MakeNotification()
        {
            // Two-tone chime: 3969 samples at 22050 Hz is 0.18 s. The first 0.09 s is a 660 Hz
            // tone and the rest is 880 Hz, each shaped by a squared sine envelope over 0.075 s and
            // peaking at 0.3. The envelope reaches zero at 0.075 s, so each tone ends with 0.015 s
            // of silence.
            const int sampleRate = 22050;
            float[] samples = new float[3969];
            for (int n = 0; n < samples.Length; n++)
            {
                float t = n / (float)sampleRate;
                float phase = t < .09f ? t : t - .09f;
                float envelope = Mathf.Sin(Mathf.PI * Mathf.Clamp01(phase / .075f));
                float frequency = t < .09f ? 660 : 880;
                samples[n] = Mathf.Sin(Mathf.PI * 2 * frequency * phase) * envelope * envelope * .3f;
            }
            AudioClip clip = AudioClip.Create("Onboard message arrival", samples.Length, 1, sampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        private void OnDisable()
        {
            // Resets stage tracking and the initial delay, so after re-enabling, the next reported
            // stage is announced again from scratch.
            observed = pending = shown = 0;
            visible = false;
            initialDelay = 1.2f;
            if (group) group.alpha = 0;
        }

        private void OnDestroy()
        {
            // The chime is created at runtime, so it is destroyed here together with the panel.
            if (notification) Destroy(notification);
        }
    }
}
