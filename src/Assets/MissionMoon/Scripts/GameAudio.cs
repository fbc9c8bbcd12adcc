/*
 * A single persistent audio object loads clips from a resource library, synthesizes short cue
 * tones and a looping motor hum, and builds a ring of effect voices plus dedicated looping
 * sources. Every scene load runs Bind, which silences the loops, finds the director and rover,
 * makes sure some listener is active and attaches click feedback to buttons and sliders.
 * LateUpdate fades each loop toward a target taken from oxygen, rover speed, drilling and the
 * nearest running machine. ObserveActions then compares game state with the previous frame and
 * fires one-shot cues through Play. The static Play, DrillAt and CourierEngine let other code
 * trigger sound without holding a reference.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MissionMoon
{
    // Presentation-only audio: every playback decision follows an already committed local event.
    public sealed class GameAudio : MonoBehaviour
    {
        /// <summary>
        /// The one live component; the static entry points return early while it is null.
        /// </summary>
        static GameAudio instance;
        readonly Dictionary<AudioCue, AudioClip> cues = new Dictionary<AudioCue, AudioClip>();
        readonly List<AudioClip> generated = new List<AudioClip>();
        /// <summary>
        /// Ten one-shot voices used as a ring: Play takes the first idle one starting at nextVoice,
        /// otherwise it reuses the voice at nextVoice.
        /// </summary>
        readonly AudioSource[] voices = new AudioSource[10];
        /// <summary>
        /// Unscaled time of each cue's last play, indexed by (int)cue, so every AudioCue value must
        /// stay below 13; entries start at -10 so no first play is blocked by a cooldown.
        /// </summary>
        readonly float[] lastCue = new float[13];
        /// <summary>
        /// mission is zero until ObserveActions has stored a baseline, and cues fire only after
        /// that; drillingUntil is a game-time deadline for the drill loop.
        /// </summary>
        MissionAudioLibrary library; int nextVoice; int mission; float drillingUntil; float nextMachineScan;
        Vector3 drillPoint; AudioSource music, breathing, jet, vehicle, drill, machine, ui;
        MoonCrashDirector director; MissionCheckpoint checkpoint; OxygenReserve oxygen; LunarCargoRover rover; ShipPowerMission power;
        SupplyTablet tablet; RightHandInventory inventory; PowerDevice activeMachine;
        /// <summary>
        /// State from the previous Ready frame, compared in ObserveActions to detect edges.
        /// </summary>
        bool menuScene, tabletOpen, hatchOpen, filterCarried, filterInstalled, panelCarried, panelInstalled, seated;
        [Range(0f, 1f)] public float effectsVolume = 0.75f;
        [Range(0f, 1f)] public float ambienceVolume = 0.65f;
        [Range(0f, 1f)] public float menuVolume = 0.14f;

        /// <summary>
        /// Runs before any scene loads, so a stale reference is cleared even when the editor keeps
        /// statics between play sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { instance = null; }
        /// <summary>
        /// Creation waits until the first scene has loaded; a second copy is destroyed in Awake.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Create() { if (!instance) new GameObject("Mission audio").AddComponent<GameAudio>(); }

        void Awake()
        {
            if (instance) { Destroy(gameObject); return; }
            instance = this; DontDestroyOnLoad(gameObject);
            library = Resources.Load<MissionAudioLibrary>("MissionAudio");
            // Without the library the component disables itself, so LateUpdate never runs and Play
            // and CourierEngine return early.
            if (!library) { enabled = false; return; }
            // Preloads sample data for every clip that exists, so the first playback does not wait
            // for loading.
            foreach (var clip in new[] { library.breathe, library.brokenBones, library.itemDrop, library.itemPick, library.jetpack, library.shipFly, library.shipLand })
                if (clip) clip.LoadAudioData();
            cues[AudioCue.Pickup] = library.itemPick;
            cues[AudioCue.Drop] = library.itemDrop;
            cues[AudioCue.Bones] = library.brokenBones;
            // Arguments are duration in seconds, base frequency in Hz and noise share from 0 to 1;
            // for example Ui is a 0.035 s blip at 1150 Hz that is one quarter noise.
            Synth(AudioCue.Landing, 0.24f, 45f, 0.75f);
            Synth(AudioCue.Strike, 0.22f, 920f, 0.7f);
            Synth(AudioCue.Repair, 0.24f, 470f, 0.45f);
            Synth(AudioCue.Use, 0.12f, 560f, 0.3f);
            Synth(AudioCue.Hatch, 0.8f, 110f, 0.65f);
            Synth(AudioCue.Ui, 0.035f, 1150f, 0.25f);
            Synth(AudioCue.Success, 0.38f, 523f, 0.06f);
            Synth(AudioCue.Error, 0.15f, 180f, 0.12f);
            Synth(AudioCue.Explosion, 1.1f, 35f, 0.85f);
            // One motor clip feeds both the drill and machine loops; listing it in generated lets
            // OnDestroy free it.
            var motor = MakeMotor(); generated.Add(motor);
            for (int i = 0; i < voices.Length; i++) voices[i] = Source("Effect voice " + i, null, false, false);
            for (int i = 0; i < lastCue.Length; i++) lastCue[i] = -10f;
            // Menu ambience and interface feedback ignore listener pause, so they stay audible
            // while the game is paused.
            music = Source("Menu ambience", library.menuAmbience, true, false); music.ignoreListenerPause = true;
            breathing = Source("Helmet breathing", library.breathe, true, false);
            jet = Source("Oxygen jets", library.jetpack, true, false);
            vehicle = Source("Rover engine", library.shipFly, true, true);
            drill = Source("Drill contact", motor, true, true);
            machine = Source("Powered equipment", motor, true, true); machine.pitch = 0.45f;
            ui = Source("Interface feedback", null, false, false); ui.ignoreListenerPause = true;
            // The scene was already loaded before this object existed, so Bind is also called
            // directly for it.
            SceneManager.sceneLoaded += Bind; Bind(SceneManager.GetActiveScene(), LoadSceneMode.Single);
        }

        /// <summary>
        /// Every source is a child of this object and starts silent; Fade or Play raise the volume
        /// later. Spatial sources fall off logarithmically between 2.5 and 55 units, with no
        /// Doppler shift.
        /// </summary>
        AudioSource Source(string name, AudioClip clip, bool loop, bool spatial)
        {
            var go = new GameObject(name); go.transform.SetParent(transform, false);
            var source = go.AddComponent<AudioSource>(); source.playOnAwake = false; source.loop = loop; source.clip = clip;
            source.volume = 0f; source.spatialBlend = spatial ? 1f : 0f; source.rolloffMode = AudioRolloffMode.Logarithmic;
            source.minDistance = 2.5f; source.maxDistance = 55f; source.dopplerLevel = 0f;
            return source;
        }

        /// <summary>
        /// Per-scene reset: one-shots stop and the gameplay loops drop to zero at once, while music
        /// is left to Fade.
        /// </summary>
        void Bind(Scene scene, LoadSceneMode mode)
        {
            foreach (var source in voices) source.Stop();
            foreach (var source in new[] { breathing, jet, vehicle, drill, machine }) { source.Stop(); source.volume = 0f; }
            director = FindAnyObjectByType<MoonCrashDirector>();
            bool hasListener = false;
            // A listener is added to the director's view, or to the main camera, only when no
            // active one exists.
            foreach (AudioListener item in FindObjectsByType<AudioListener>(FindObjectsSortMode.None))
                if (item.isActiveAndEnabled) hasListener = true;
            var camera = director ? director.view : Camera.main;
            if (!hasListener && camera)
            {
                var cameraListener = camera.GetComponent<AudioListener>();
                if (!cameraListener) cameraListener = camera.gameObject.AddComponent<AudioListener>();
                cameraListener.enabled = true;
            }
            // The menu is recognised by its exact scene path.
            menuScene = scene.path == "Assets/MissionMoon/Scenes/Main Menu.unity";
            // Cached references are cleared so LateUpdate looks them up again, and mission = 0
            // forces a fresh baseline before any change cue can fire.
            checkpoint = null; oxygen = null; power = null; tablet = null; activeMachine = null; inventory = null;
            rover = FindAnyObjectByType<LunarCargoRover>();
            mission = 0; drillingUntil = 0f;
            if (director)
            {
                director.engineAudio.clip = library.shipFly; director.impactAudio.clip = library.shipLand; director.impactAudio.volume = 0.65f;
            }
            // Each button gets at most one UiAudioFeedback, including inactive ones.
            foreach (Button button in FindObjectsByType<Button>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (!button.GetComponent<UiAudioFeedback>()) button.gameObject.AddComponent<UiAudioFeedback>();
            // Each slider change plays the Ui cue, which its 0.07 s cooldown throttles while
            // dragging.
            foreach (Slider slider in FindObjectsByType<Slider>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                slider.onValueChanged.AddListener(delegate { Play(AudioCue.Ui, null, 0.35f); });
        }

        /// <summary>
        /// Gate for all gameplay audio: player in control, not failed, not paused, no intro and no
        /// checkpoint restore in progress.
        /// </summary>
        bool Ready => director && director.InControl && !director.PlayerFailed && !PauseMenu.IsPaused && !MissionIntroSequence.Running
            && (!checkpoint || !checkpoint.Restoring);

        void LateUpdate()
        {
            // Unscaled time keeps fades moving while time is stopped; the 0.1 s cap stops a long
            // frame from jumping a volume.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            Fade(music, menuScene && !MissionIntroSequence.Running ? menuVolume : 0f, dt * 0.45f);

            if (director)
            {
                // Lazy lookups, repeated each frame until found.
                if (!checkpoint) checkpoint = director.GetComponent<MissionCheckpoint>();
                if (!oxygen) oxygen = director.player.GetComponent<OxygenReserve>();
                if (!power) power = director.GetComponent<ShipPowerMission>();
                if (!tablet) tablet = FindAnyObjectByType<SupplyTablet>();
                if (!inventory) inventory = director.player.GetComponent<RightHandInventory>();
            }
            bool inScene = director && director.InControl && !director.PlayerFailed && !MissionIntroSequence.Running;
            // air is 0 at 25 or more oxygen and 1 at none; at 10 it is 0.6, giving breathing pitch
            // 1.078 and volume 0.65 × 0.224 ≈ 0.146.
            float air = oxygen ? 1f - Mathf.Clamp01(oxygen.Amount / 25f) : 0f;
            breathing.pitch = 1f + air * 0.13f;
            Fade(breathing, inScene && oxygen && oxygen.SuitLeak && !oxygen.Pressurized ? ambienceVolume * (0.17f + air * 0.09f) : 0f, dt * 0.5f);
            Fade(jet, inScene && oxygen && oxygen.Thrusting ? effectsVolume * 0.42f : 0f, dt * 3f);

            // Speed from 0 to 7 maps pitch from 0.52 to 0.85; at 3.5 the pitch is 0.685 and the
            // volume 0.75 × 0.15 = 0.1125.
            float speed = rover ? rover.CrashVelocity.magnitude : 0f;
            if (rover) vehicle.transform.position = rover.transform.position;
            vehicle.pitch = 0.52f + Mathf.Clamp01(speed / 7f) * 0.33f;
            Fade(vehicle, inScene && rover && rover.Riding && !rover.Crashed ? effectsVolume * (0.055f + Mathf.Clamp01(speed / 7f) * 0.19f) : 0f, dt * 0.8f);

            // The drill stays audible only while DrillAt keeps pushing drillingUntil 0.24 s ahead.
            drill.transform.position = drillPoint;
            Fade(drill, Ready && Time.time < drillingUntil ? effectsVolume * 0.35f : 0f, dt * 3f);

            // Every half second, picks the nearest powered, non-bed device drawing power that lies
            // within 35 units of the view camera.
            if (Time.unscaledTime >= nextMachineScan)
            {
                nextMachineScan = Time.unscaledTime + 0.5f;
                activeMachine = null; float best = 35f;
                if (Ready)
                    foreach (PowerDevice device in FindObjectsByType<PowerDevice>(FindObjectsSortMode.None))
                    {
                        if (device.kind == PowerDeviceKind.Bed || !device.Powered || device.NetworkConsumption < 0.01f) continue;
                        float d = Vector3.Distance(device.transform.position, director.view.transform.position);
                        if (d < best) { best = d; activeMachine = device; }
                    }
            }
            if (activeMachine) machine.transform.position = activeMachine.transform.position;
            Fade(machine, Ready && activeMachine ? effectsVolume * 0.07f : 0f, dt * 0.5f);
            ObserveActions();
        }

        /// <summary>
        /// Edge detection: a cue plays only when a value differs from the stored snapshot, and the
        /// snapshot is refreshed afterwards.
        /// </summary>
        void ObserveActions()
        {
            // Clearing mission means the first Ready frame only records state, so changes made
            // during pause, intro or restore stay silent.
            if (!Ready) { mission = 0; return; }
            var filter = director.airFilterMission;
            bool riding = rover && rover.Riding || power && power.PilotSeated;
            if (mission > 0)
            {
                if (director.CurrentMissionNumber > mission) Play(AudioCue.Success, null, 0.6f);
                if (director.HatchOpen != hatchOpen) Play(AudioCue.Hatch, director.exitPoint.position, 0.6f);
                if (filter && filter.Carrying != filterCarried) { if (filter.Carrying) Play(AudioCue.Pickup); }
                if (filter && filter.Installed != filterInstalled) { if (filter.Installed) Play(AudioCue.Use); }
                if (power && power.Carrying != panelCarried) { if (power.Carrying) Play(AudioCue.Pickup); }
                if (power && power.PanelInstalled != panelInstalled) { if (power.PanelInstalled) Play(AudioCue.Drop, power.installedPanel.transform.position, 0.65f); }
                // A panel that was carried last frame and is now neither carried nor installed has
                // been dropped loose.
                if (power && panelCarried && !power.Carrying && !power.PanelInstalled) Play(AudioCue.Drop, power.loosePanel.transform.position, 0.55f);
                if (tablet && tablet.IsOpen != tabletOpen) Play(AudioCue.Ui, null, 0.65f);
                if (riding != seated) Play(AudioCue.Use);
            }
            mission = director.CurrentMissionNumber; hatchOpen = director.HatchOpen; seated = riding;
            filterCarried = filter && filter.Carrying; filterInstalled = filter && filter.Installed;
            panelCarried = power && power.Carrying; panelInstalled = power && power.PanelInstalled; tabletOpen = tablet && tablet.IsOpen;
        }

        /// <summary>
        /// Volume moves by at most step per call; playback starts as soon as the target is
        /// positive, but stops only once the target is zero and the volume has nearly reached it.
        /// </summary>
        static void Fade(AudioSource source, float target, float step)
        {
            source.volume = Mathf.MoveTowards(source.volume, target, step);
            if (target > 0f && !source.isPlaying) source.Play();
            else if (target == 0f && source.volume <= 0.0001f && source.isPlaying) source.Stop();
        }

        /// <summary>
        /// Every cue except Ui needs Ready; repeats inside a cue's cooldown are dropped, not
        /// queued, and the timestamp is set before the clip lookup.
        /// </summary>
        public static void Play(AudioCue cue, Vector3? position = null, float gain = 1f)
        {
            var audio = instance;
            if (!audio || !audio.library || cue != AudioCue.Ui && !audio.Ready) return;
            int index = (int)cue;
            float cooldown = cue == AudioCue.Ui ? 0.07f : cue == AudioCue.Drop ? 0.12f : 0.045f;
            if (Time.unscaledTime - audio.lastCue[index] < cooldown) return;
            audio.lastCue[index] = Time.unscaledTime;
            if (!audio.cues.TryGetValue(cue, out AudioClip clip) || !clip) return;
            // Interface cues share one flat source and use PlayOneShot, so quick clicks overlap
            // instead of cutting each other off.
            if (cue == AudioCue.Ui) { audio.ui.volume = audio.effectsVolume * 0.28f; audio.ui.PlayOneShot(clip, gain); return; }
            AudioSource selected = null;
            // Example: nextVoice 3 with voices 3 and 4 busy picks voice 5, yet nextVoice only
            // advances to 4.
            for (int offset = 0; offset < audio.voices.Length; offset++)
            {
                AudioSource candidate = audio.voices[(audio.nextVoice + offset) % audio.voices.Length];
                if (!candidate.isPlaying) { selected = candidate; break; }
            }
            if (selected == null) selected = audio.voices[audio.nextVoice];
            audio.nextVoice = (audio.nextVoice + 1) % audio.voices.Length;
            selected.Stop();
            selected.clip = clip;
            selected.spatialBlend = position.HasValue ? 1f : 0f;
            if (position.HasValue) selected.transform.position = position.Value;
            // Gain is clamped to 1, so full gain at default effects volume gives 0.75 × 0.58 =
            // 0.435.
            selected.volume = audio.effectsVolume * Mathf.Clamp01(gain) * 0.58f;
            // A time-based wobble of up to 5.5% varies repeated cues; bones and success keep their
            // true pitch.
            selected.pitch = cue == AudioCue.Bones || cue == AudioCue.Success ? 1f : 1f + Mathf.Sin(Time.unscaledTime * 17f) * 0.055f;
            selected.Play();
        }

        internal static void DrillAt(Vector3 position)
        {
            if (!instance) return; instance.drillPoint = position; instance.drillingUntil = Time.time + 0.24f;
        }

        /// <summary>
        /// Returns a silent looping spatial source reparented under the caller's transform with a
        /// 150-unit range, or null without an instance or library; the caller controls playback.
        /// </summary>
        internal static AudioSource CourierEngine(Transform parent)
        {
            if (!instance || !instance.library) return null;
            AudioSource source = instance.Source("Courier propulsion", instance.library.shipFly, true, true);
            source.transform.SetParent(parent, false); source.volume = 0f; source.maxDistance = 150f;
            return source;
        }

        /// <summary>
        /// Builds a 22050 Hz mono clip: a seeded noise stream smoothed by Lerp is mixed with a sine
        /// that falls 25% over the clip, or for Success steps through 1, 1.2599 and 1.4983 times
        /// the base. A 5 ms ramp at each end prevents clicks and exp(-4t) shapes the decay; Ui gets
        /// ceil(771.75) = 772 samples.
        /// </summary>
        void Synth(AudioCue cue, float duration, float frequency, float noise)
        {
            const int rate = 22050; int samples = Mathf.CeilToInt(rate * duration); var data = new float[samples];
            var random = new System.Random(1701 + (int)cue); float previous = 0f;
            for (int i = 0; i < samples; i++)
            {
                float seconds = i / (float)rate, t = seconds / duration;
                float raw = (float)random.NextDouble() * 2f - 1f;
                previous = Mathf.Lerp(previous, raw, 0.3f);
                float pitch = cue == AudioCue.Success ? frequency * (t < .33f ? 1f : t < .66f ? 1.2599f : 1.4983f) : frequency * (1f - t * 0.25f);
                float envelope = Mathf.Min(1f, seconds / .005f) * Mathf.Min(1f, (duration - seconds) / .005f) * Mathf.Exp(-t * 4f);
                data[i] = (Mathf.Sin(Mathf.PI * 2f * pitch * seconds) * (1f - noise) + previous * noise) * envelope * 0.65f;
            }
            var clip = AudioClip.Create(cue.ToString(), samples, 1, rate, false); clip.SetData(data, 0);
            cues[cue] = clip; generated.Add(clip);
        }
        /// <summary>
        /// One second of hum from 90 Hz and 180 Hz sines, light noise and a 5 Hz swell; each has a
        /// whole number of cycles per second, so the loop joins without a jump.
        /// </summary>
        static AudioClip MakeMotor()
        {
            const int rate = 22050; var data = new float[rate]; var random = new System.Random(928);
            for (int i = 0; i < data.Length; i++)
            {
                float t = i / (float)rate;
                data[i] = (Mathf.Sin(Mathf.PI * 180f * t) * 0.22f + Mathf.Sin(Mathf.PI * 360f * t) * 0.12f + ((float)random.NextDouble() * 2f - 1f) * 0.07f) * (0.85f + 0.15f * Mathf.Sin(Mathf.PI * 10f * t));
            }
            var clip = AudioClip.Create("Drill and machinery motor", data.Length, 1, rate, false); clip.SetData(data, 0); return clip;
        }
        /// <summary>
        /// A duplicate destroyed in Awake also gets here with nothing generated, and the instance
        /// check keeps it from clearing the live reference.
        /// </summary>
        void OnDestroy()
        {
            SceneManager.sceneLoaded -= Bind;
            foreach (var clip in generated) if (clip) Destroy(clip);
            if (instance == this) instance = null;
        }
    }
}
