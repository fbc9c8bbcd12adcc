/*
 * A persistent component holds volume, quality and brightness, reads them from PlayerPrefs in
 * Awake and saves each one in its setter. Volume goes straight to AudioListener.volume. Quality
 * swaps QualitySettings.renderPipeline for a scaled copy of the URP asset. Brightness sets a flag
 * that LateUpdate turns into a global exposure offset once the volume system is ready. OnDestroy
 * restores the starting volume and pipeline and frees the objects it created.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace MissionMoon
{
    public sealed class GamePreferences : MonoBehaviour
    {
        const string VolumeKey = "MissionMoon.Settings.Volume";
        const string QualityKey = "MissionMoon.Settings.Quality";
        const string BrightnessKey = "MissionMoon.Settings.Brightness";
        float originalVolume;
        RenderPipelineAsset originalQualityPipeline;
        UniversalRenderPipelineAsset basePipeline;
        UniversalRenderPipelineAsset scaledPipeline;
        Volume brightnessVolume;
        VolumeProfile brightnessProfile;
        ColorAdjustments brightnessAdjustment;
        bool refreshExposure;

        public static GamePreferences Instance { get; private set; }
        public float VolumeLevel { get; private set; }
        public int Quality { get; private set; }
        public float Brightness { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Initialize()
        {
            new GameObject("Game Preferences").AddComponent<GamePreferences>();
        }

        void Awake()
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
            originalVolume = AudioListener.volume;
            originalQualityPipeline = QualitySettings.renderPipeline;
            basePipeline = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            // Defaults are the current listener volume, quality 2 and brightness 1; stored values
            // are clamped to the same ranges the setters use.
            VolumeLevel = Mathf.Clamp01(PlayerPrefs.GetFloat(VolumeKey, originalVolume));
            Quality = Mathf.Clamp(PlayerPrefs.GetInt(QualityKey, 2), 0, 2);
            Brightness = Mathf.Clamp(PlayerPrefs.GetFloat(BrightnessKey, 1f), 0.5f, 1.5f);
            AudioListener.volume = VolumeLevel;
            ApplyQuality();
            // The global volume stays disabled until LateUpdate computes an exposure; priority
            // 1000 lets it win over scene volumes of lower priority.
            brightnessVolume = gameObject.AddComponent<Volume>();
            brightnessVolume.enabled = false;
            brightnessVolume.isGlobal = true;
            brightnessVolume.priority = 1000f;
            brightnessProfile = ScriptableObject.CreateInstance<VolumeProfile>();
            brightnessAdjustment = brightnessProfile.Add<ColorAdjustments>(false);
            brightnessAdjustment.postExposure.overrideState = true;
            brightnessVolume.sharedProfile = brightnessProfile;
            SceneManager.sceneLoaded += RefreshAfterSceneLoad;
            // Exposure is computed later because the volume manager may not be initialized yet.
            refreshExposure = true;
        }

        public void SetVolume(float value)
        {
            VolumeLevel = Mathf.Clamp01(value);
            AudioListener.volume = VolumeLevel;
            PlayerPrefs.SetFloat(VolumeKey, VolumeLevel);
        }

        /// <summary>
        /// Out-of-range values are clamped, and an unchanged value skips rebuilding and saving.
        /// </summary>
        public void SetQuality(int value)
        {
            value = Mathf.Clamp(value, 0, 2);
            if (Quality == value) return;
            Quality = value;
            ApplyQuality();
            PlayerPrefs.SetInt(QualityKey, Quality);
        }

        public void SetBrightness(float value)
        {
            Brightness = Mathf.Clamp(value, 0.5f, 1.5f);
            refreshExposure = true;
            PlayerPrefs.SetFloat(BrightnessKey, Brightness);
        }

        /// <summary>
        /// Level 2 restores the starting pipeline; levels 0 and 1 share one copy scaled from the
        /// base asset. With render scale 1 and shadows at 50, level 0 gives 0.7 and 22.5, and level
        /// 1 gives 0.85 and 36.
        /// </summary>
        void ApplyQuality()
        {
            if (!basePipeline) return;
            if (Quality == 2)
            {
                if (scaledPipeline && QualitySettings.renderPipeline == scaledPipeline)
                    QualitySettings.renderPipeline = originalQualityPipeline;
            }
            else
            {
                if (!scaledPipeline) scaledPipeline = Instantiate(basePipeline);
                scaledPipeline.renderScale = basePipeline.renderScale * (Quality == 0 ? 0.7f : 0.85f);
                scaledPipeline.shadowDistance = basePipeline.shadowDistance * (Quality == 0 ? 0.45f : 0.72f);
                QualitySettings.renderPipeline = scaledPipeline;
            }
            refreshExposure = true;
        }

        void RefreshAfterSceneLoad(Scene scene, LoadSceneMode mode)
        {
            refreshExposure = true;
        }

        void LateUpdate()
        {
            // Runs only when flagged and once the volume manager is initialized; the flag stays
            // set until then.
            if (!refreshExposure) return;
            VolumeManager manager = VolumeManager.instance;
            if (!manager.isInitialized) return;
            refreshExposure = false;
            brightnessVolume.enabled = false;
            if (Mathf.Approximately(Brightness, 1f)) return;
            Camera camera = Camera.main;
            // Needs a main camera that renders post-processing and whose volume mask includes
            // layer 0, the layer this object has by default.
            if (!camera || !camera.TryGetComponent(out UniversalAdditionalCameraData data)
                || !data.renderPostProcessing || (data.volumeLayerMask.value & 1) == 0) return;
            // A temporary stack, evaluated while this volume is disabled, reads the scene's own
            // exposure so the offset does not stack on itself.
            VolumeStack stack = manager.CreateStack();
            manager.Update(stack, data.volumeTrigger ? data.volumeTrigger : camera.transform, data.volumeLayerMask);
            ColorAdjustments baseAdjustment = stack.GetComponent<ColorAdjustments>();
            float baseExposure = baseAdjustment != null ? baseAdjustment.postExposure.value : 0f;
            manager.DestroyStack(stack);
            // Brightness becomes stops through log2: 1.5 adds about 0.585 and 0.5 subtracts 1.
            brightnessAdjustment.postExposure.value = baseExposure + Mathf.Log(Brightness, 2f);
            brightnessVolume.enabled = true;
        }

        void OnDestroy()
        {
            // Only the registered instance undoes global changes and frees the created assets.
            if (Instance != this) return;
            SceneManager.sceneLoaded -= RefreshAfterSceneLoad;
            if (scaledPipeline && QualitySettings.renderPipeline == scaledPipeline)
                QualitySettings.renderPipeline = originalQualityPipeline;
            AudioListener.volume = originalVolume;
            if (scaledPipeline) Destroy(scaledPipeline);
            if (brightnessAdjustment) Destroy(brightnessAdjustment);
            if (brightnessProfile) Destroy(brightnessProfile);
            Instance = null;
        }
    }
}
