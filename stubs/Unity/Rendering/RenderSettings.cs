// Stand-in for Unity's RenderSettings, QualitySettings, GraphicsSettings and RenderPipelineAsset:
// static values that are kept and render nothing.
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        internal static RenderPipelineAsset defaultRenderPipeline;

        public static RenderPipelineAsset currentRenderPipeline
        {
            get => QualitySettings.renderPipeline != null ? QualitySettings.renderPipeline : defaultRenderPipeline;
            internal set => defaultRenderPipeline = value;
        }
    }
}

namespace UnityEngine
{
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogDensity { get; set; } = 0.01f;
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        /// <summary>
        /// Kept apart from ambientSkyColor in this stub, so setting one leaves the other unchanged;
        /// in Unity the two name the same colour.
        /// </summary>
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);
    }

    public static class QualitySettings
    {
        public static RenderPipelineAsset renderPipeline { get; set; }
    }
}
