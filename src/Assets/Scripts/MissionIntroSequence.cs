/*
 * Plays a voiced, captioned flight introduction while the target scene loads in the background,
 * then hands control to that scene's MoonCrashDirector. Begin creates one persistent object, and
 * Initialize loads the audio bank, silences any director already present and starts the
 * asynchronous load. SceneLoaded triggers BindWorld, which finds the new director, hides its
 * captions and marks the world ready. Each frame, Update feeds Advance, which runs the phases in
 * order: preflight lines, flight with engine and alarm sound, a silent impact gap, recovery lines,
 * a fade to black and a fade back into gameplay that re-enables the director. Skip jumps straight
 * to gameplay once the world is bound, and ReturnToMenu abandons the intro and loads the main menu
 * after the pending load completes.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MissionMoon
{
    /// <summary>
    /// Звуковое вступление с титрами. Диалог звучит поверх загрузки главы,
    /// а звуки двигателя и тревоги включаются только с началом аварии.
    /// </summary>
    [DefaultExecutionOrder(300)]
    public sealed class MissionIntroSequence : MonoBehaviour
    {
        /// <summary>
        /// One subtitle entry. computer selects the speaker's clip bank and number the clip within
        /// it. While the line plays in Flight or Recovery, the director's intro timeline is swept
        /// from from to to.
        /// </summary>
        private struct Line
        {
            public bool computer;
            public int number;
            public string text;
            public float from;
            public float to;

            public Line(bool onboard, int clip, string words, float first = 0, float last = 0)
            {
                computer = onboard;
                number = clip;
                text = words;
                from = first;
                to = last;
            }
        }

        /// <summary>
        /// Preflight, Flight and Recovery step through Dialogue on lineClock. Impact, Closing and
        /// GameFade run on phaseClock instead, and Returning makes Advance do nothing.
        /// </summary>
        private enum Phase
        {
            Preflight,
            Flight,
            Impact,
            Recovery,
            Closing,
            GameFade,
            Returning
        }

        private static readonly Line[] Dialogue =
        {
            new Line(true, 1, "Работы завершены. Возвращение на Землю подтверждено."),
            new Line(false, 1, "Наконец-то. На сегодня хватит."),
            new Line(true, 2, "Расчётное время до орбитального узла — четыре минуты."),
            new Line(false, 2, "Четыре минуты без новых заявок. Договорились?"),
            new Line(true, 3, "Падение давления. Основная тяга снижается.", 0, 2.4f),
            new Line(false, 3, "Только что всё было в норме.", 2.4f, 3.2f),
            new Line(true, 4, "Утечка топлива. Продолжение полёта невозможно. Выбираю место аварийной посадки.", 3.2f, 7),
            new Line(false, 4, "До площадки дотянем?", 7, 8.2f),
            new Line(true, 5, "Нет.", 8.2f, 8.3f),
            new Line(false, 5, "Тогда держи нас ровно.", 8.3f, 9),
            new Line(true, 6, "Приготовьтесь к удару.", 9, 9.95f),
            new Line(true, 7, "Пилот, ответьте.", 14.4f, 15.2f),
            new Line(false, 6, "Здесь я… Сколько у нас воздуха?", 15.2f, 16.1f),
            new Line(true, 8, "Меньше, чем потребуется для ожидания помощи.", 16.1f, 17.4f),
            new Line(false, 7, "Значит, ждать не будем.", 17.4f, 18.0f)
        };

        public static MissionIntroSequence Current { get; private set; }
        /// <summary>
        /// Relies on Unity's object-to-bool conversion, so this reads false once the instance is
        /// destroyed as well as when Current is null.
        /// </summary>
        public static bool Running => Current;

        private MissionIntroAudio bank;
        private MissionIntroPresentation presentation;
        private AudioSource voice;
        private AsyncOperation loading;
        private MoonCrashDirector director;
        private PauseMenu gamePause;
        private Phase phase;
        private int sceneIndex, lineIndex;
        private float lineClock, lineDuration, lineGap, phaseClock;
        private bool worldReady, skipRequested, returning, gameplayEntered, returnCompleted;
        private bool[] authoredCaptionState;

        internal int CurrentLine => lineIndex;
        internal bool WorldReady => worldReady;

        /// <summary>
        /// Runs before the first scene loads, so Current starts as null even if static values carry
        /// over between play sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Current = null;

        public static void Begin(int targetScene)
        {
            // Only one intro can exist, so a second call is ignored.
            if (Current) return;
            GameObject go = new GameObject("Voiced flight introduction");
            go.AddComponent<MissionIntroSequence>().Initialize(targetScene);
        }

        private void Initialize(int targetScene)
        {
            Current = this;
            DontDestroyOnLoad(gameObject);
            sceneIndex = targetScene;
            bank = Resources.Load<MissionIntroAudio>("MissionIntro");
            // Without the audio bank there is no intro, and the target scene is loaded directly.
            if (!bank)
            {
                Current = null;
                Destroy(gameObject);
                SceneManager.LoadScene(targetScene);
                return;
            }

            // A director from a scene that is already open is disabled along with its checkpoint
            // coroutines, its pause menu and its sounds, so none of them run under the intro.
            MoonCrashDirector oldDirector = FindAnyObjectByType<MoonCrashDirector>();
            if (oldDirector)
            {
                oldDirector.enabled = false;
                MissionCheckpoint oldCheckpoint = oldDirector.GetComponent<MissionCheckpoint>();
                if (oldCheckpoint)
                {
                    oldCheckpoint.StopAllCoroutines();
                    oldCheckpoint.enabled = false;
                }
                PauseMenu oldPause = FindAnyObjectByType<PauseMenu>();
                if (oldPause) oldPause.enabled = false;
                oldDirector.engineAudio.Stop();
                oldDirector.alarmAudio.Stop();
                oldDirector.impactAudio.Stop();
            }
            // Clears any pause left by the previous scene. Otherwise Time.deltaTime or audio could
            // stay frozen during the intro.
            Time.timeScale = 1f;
            AudioListener.pause = false;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;

            // Requests the sample data for every voice clip up front, so later lines start without
            // a load delay.
            foreach (AudioClip clip in bank.pilot)
                if (clip) clip.LoadAudioData();
            foreach (AudioClip clip in bank.computer)
                if (clip) clip.LoadAudioData();

            voice = gameObject.AddComponent<AudioSource>();
            voice.playOnAwake = false;
            voice.loop = false;
            voice.spatialBlend = 0f;
            voice.volume = 0.95f;
            voice.pitch = 1f;
            voice.priority = 0;

            presentation = gameObject.AddComponent<MissionIntroPresentation>();
            presentation.Build(Resources.Load<TMP_FontAsset>("MissionTypeface"));
            phase = Phase.Preflight;
            // The first line starts at once and plays over the loading screen.
            SetLine(0);

            SceneManager.sceneLoaded += SceneLoaded;
            loading = SceneManager.LoadSceneAsync(targetScene);
            // A null operation means the load could not start, so the intro gives up and returns
            // to the menu.
            if (loading == null) ReturnToMenu();
        }

        private void SceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Other scenes, such as the main menu loaded on return, are ignored here.
            if (scene.buildIndex == sceneIndex) StartCoroutine(BindWorld());
        }

        private IEnumerator BindWorld()
        {
            // Waits one frame so the new scene's objects have started before the director is
            // looked up.
            yield return null;
            // ReturnToMenu was called while the load was still running, so the return is completed
            // now.
            if (returning)
            {
                FinishReturn();
                yield break;
            }
            director = FindAnyObjectByType<MoonCrashDirector>();
            if (!director)
            {
                ReturnToMenu();
                yield break;
            }
            director.PrepareNarratedIntro();
            gamePause = FindAnyObjectByType<PauseMenu>();
            if (gamePause) gamePause.enabled = false;
            // These four captions are hidden for the duration of the intro. Their active states
            // are stored in the same order so that RestoreCaptions can put them back.
            TextMeshProUGUI[] authoredCaptions =
            {
                director.chapter, director.status, director.hint, director.subtitle
            };
            authoredCaptionState = new bool[authoredCaptions.Length];
            for (int i = 0; i < authoredCaptions.Length; i++)
            {
                authoredCaptionState[i] = authoredCaptions[i].gameObject.activeSelf;
                authoredCaptions[i].gameObject.SetActive(false);
            }
            worldReady = true;
            presentation.SetLoading(1f);
            // A skip pressed during loading takes effect as soon as the world is bound.
            if (skipRequested) EnterGameplay();
        }

        private void Update()
        {
            // While returning, the component only waits for the outstanding load to finish before
            // switching scenes.
            if (returning)
            {
                if (loading == null || loading.isDone) FinishReturn();
                return;
            }
            if (Application.isFocused && Keyboard.current != null &&
                Keyboard.current.spaceKey.wasPressedThisFrame)
                Skip();
            Advance(Time.deltaTime);
        }

        internal void Advance(float seconds)
        {
            if (returning || !presentation) return;
            float dt = Mathf.Max(0, seconds);
            // Unity reports async load progress only up to 0.9 before activation, so dividing by
            // 0.9 maps it onto 0..1. For example, 0.45 becomes 0.5.
            presentation.SetLoading(worldReady
                ? 1f
                : loading == null ? 0f : Mathf.Clamp01(loading.progress / 0.9f));
            // After a skip, all dialogue and timeline updates stop until the world is ready to
            // enter.
            if (skipRequested && !gameplayEntered)
            {
                if (worldReady) EnterGameplay();
                return;
            }
            // Fades from black back to the scene over 0.6 s, then Finish hands control to the
            // director.
            if (phase == Phase.GameFade)
            {
                phaseClock += dt;
                presentation.SetFade(1f - Mathf.SmoothStep(0, 1, phaseClock / 0.6f));
                if (phaseClock >= 0.6f) Finish();
                return;
            }
            // Fades to black over 0.4 s after the last line, then enters gameplay.
            if (phase == Phase.Closing)
            {
                phaseClock += dt;
                presentation.SetFade(Mathf.SmoothStep(0, 1, phaseClock / 0.4f));
                if (phaseClock >= 0.4f) EnterGameplay();
                return;
            }
            if (phase == Phase.Impact)
            {
                phaseClock += dt;
                director.TickNarratedIntro(Mathf.Min(14.4f, 10 + phaseClock));
                if (phaseClock >= 4.4f)
                {
                    phase = Phase.Recovery;
                    director.engineAudio.Stop();
                    director.alarmAudio.Stop();
                    presentation.SetTerminal(true, true);
                    SetLine(11);
                }
                return;
            }

            lineClock += dt;
            // The text finishes revealing at 88% of the line's duration, with a minimum of 0.15 s.
            // For example, a 2.5 s clip is fully shown at 2.2 s.
            float reveal = Mathf.Clamp01(lineClock / Mathf.Max(0.15f, lineDuration * 0.88f));
            presentation.Reveal(dt, reveal);
            Line line = Dialogue[lineIndex];
            if (phase == Phase.Flight || phase == Phase.Recovery)
                director.TickNarratedIntro(Mathf.Lerp(
                    line.from, line.to, Mathf.Clamp01(lineClock / (lineDuration + lineGap))));

            // The next step waits until the clip and the gap after it have both elapsed.
            if (lineClock < lineDuration + lineGap) return;

            if (lineIndex == 3)
            {
                if (!worldReady) return;
                phase = Phase.Flight;
                presentation.SetTerminal(false, false);
                director.engineAudio.Play();
                director.alarmAudio.Play();
                SetLine(4);
            }
            else if (lineIndex == 10)
            {
                phase = Phase.Impact;
                phaseClock = 0;
                voice.Stop();
                presentation.HideSpeech();
                director.TickNarratedIntro(10);
            }
            else if (lineIndex == Dialogue.Length - 1)
            {
                // After the last line, closing begins and fades out to gameplay.
                phase = Phase.Closing;
                phaseClock = 0;
                voice.Stop();
            }
            else SetLine(lineIndex + 1);
        }

        private void SetLine(int index)
        {
            lineIndex = index;
            lineClock = 0;
            Line line = Dialogue[index];
            AudioClip clip = bank.Clip(line.computer, line.number);
            // The start offset is clamped so playback begins at least 0.1 s before the clip ends.
            // For example, a 2 s clip with an offset of 3 starts at 1.9.
            float offset = clip ? Mathf.Clamp(bank.StartOffset(line.computer, line.number),
                0, Mathf.Max(0, clip.length - 0.1f)) : 0f;
            // Without a clip, the duration is estimated at 16 characters per second, with a 1 s
            // minimum. For example, 48 characters gives 3 s.
            lineDuration = clip ? clip.length - offset : Mathf.Max(1f, line.text.Length / 16f);
            lineGap = index == 10 ? 0.12f : index == 8 ? 0.65f : line.computer ? 0.35f : 0.4f;
            voice.Stop();
            voice.clip = clip;
            if (clip)
            {
                voice.time = offset;
                voice.Play();
            }
            presentation.SetSpeech(line.computer, line.text);
            presentation.SetTerminalStage(index);
        }

        /// <summary>Пробел пропускает заставку сразу же.</summary>
        public void Skip()
        {
            // Repeated presses do nothing. The screen goes black at once whether or not the scene
            // has loaded yet.
            if (returning || gameplayEntered) return;
            skipRequested = true;
            voice.Stop();
            presentation.SetFade(1f);
            if (worldReady) EnterGameplay();
        }

        private void EnterGameplay()
        {
            // Skip, BindWorld and the Closing phase can all call this. The guard makes the
            // handover happen exactly once, and only after the director exists.
            if (gameplayEntered || !worldReady) return;
            gameplayEntered = true;
            voice.Stop();
            RestoreCaptions();

            director.FinishNarratedIntro();
            // The director stays disabled through the 0.6 s fade and is re-enabled by Finish.
            director.enabled = false;
            director.dust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            presentation.HideTerminalAndSpeech();
            presentation.SetFade(1f);
            phase = Phase.GameFade;
            phaseClock = 0;
        }

        private void RestoreCaptions()
        {
            if (!director || authoredCaptionState == null) return;
            TextMeshProUGUI[] captions =
            {
                director.chapter, director.status, director.hint, director.subtitle
            };
            for (int i = 0; i < captions.Length; i++)
                captions[i].gameObject.SetActive(authoredCaptionState[i]);
            // Clearing the stored states makes a second call do nothing.
            authoredCaptionState = null;
        }

        private void Finish()
        {
            // Ends the intro: control returns to the director and pause menu, and this object
            // removes itself.
            if (director)
            {
                director.enabled = true;
                director.RecaptureCursor();
            }
            if (gamePause) gamePause.enabled = true;
            Current = null;
            Destroy(gameObject);
        }

        public void ReturnToMenu()
        {
            // Once the menu return has started, later calls are ignored. If the scene load is
            // still running, Update or BindWorld completes the return when it finishes.
            if (returning) return;
            returning = true;
            phase = Phase.Returning;
            voice.Stop();
            presentation.SetFade(1f);
            MissionCheckpoint.CancelPendingFreshStart();
            if (loading == null || loading.isDone) FinishReturn();
        }

        private void FinishReturn()
        {
            // Both Update and BindWorld can reach this in the same return, so it runs only once.
            if (returnCompleted) return;
            returnCompleted = true;
            Time.timeScale = 1f;
            AudioListener.pause = false;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            Current = null;
            SceneManager.sceneLoaded -= SceneLoaded;
            SceneManager.LoadScene("Main Menu");
            Destroy(gameObject);
        }

        /// <summary>
        /// Covers destruction by any path. Current is cleared only if it still refers to this
        /// instance.
        /// </summary>
        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= SceneLoaded;
            if (Current == this) Current = null;
        }
    }
}
