// Stand-in for Unity's Camera: keeps its settings and draws nothing; its pose, fieldOfView and rect on a
// 1920x1080 screen place screen points (RectTransformUtility).
namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        internal const float ScreenWidth = 1920f, ScreenHeight = 1080f;
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public int cullingMask = -1;
        public bool allowHDR = true;
        public Rect rect = new Rect(0f, 0f, 1f, 1f);

        public int pixelWidth => Mathf.RoundToInt(ScreenWidth * rect.width);
        public int pixelHeight => Mathf.RoundToInt(ScreenHeight * rect.height);
        public float aspect => pixelHeight > 0 ? pixelWidth / (float)pixelHeight : 1f;

        public static Camera main
        {
            get
            {
                foreach (Camera camera in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (camera && camera.isActiveAndEnabled && camera.gameObject.CompareTag("MainCamera")) return camera;
                return null;
            }
        }

    }
}
