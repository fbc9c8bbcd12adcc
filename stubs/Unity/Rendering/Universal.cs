// Stand-in for URP (UnityEngine.Rendering.Universal): the pipeline asset, the camera's additional
// data and the colour adjustments volume component keep their values and render nothing.
using System.Collections.Generic;

namespace UnityEngine.Rendering.Universal
{
    public enum CameraRenderType { Base = 0, Overlay = 1 }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        /// <summary>
        /// A plain field, so any value is kept; URP's asset clamps the render scale it is given to
        /// a fixed range.
        /// </summary>
        public float renderScale = 1f;
        public float shadowDistance = 50f;
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing;
        public bool renderShadows = true;
        public LayerMask volumeLayerMask = 1;
        public Transform volumeTrigger;
        public CameraRenderType renderType = CameraRenderType.Base;
        public List<Camera> cameraStack = new List<Camera>();
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
            camera.TryGetComponent(out UniversalAdditionalCameraData data) ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
    }
}
