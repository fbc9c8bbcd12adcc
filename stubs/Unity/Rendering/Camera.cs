// Stand-in for Unity's Camera: keeps its settings, draws nothing; rays and screen points are
// computed from the transform and fieldOfView on a 1920x1080 screen.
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

        public Ray ScreenPointToRay(Vector3 pos)
        {
            float tan = Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            float x = ((pos.x - rect.x * ScreenWidth) / pixelWidth * 2f - 1f) * tan * aspect;
            float y = ((pos.y - rect.y * ScreenHeight) / pixelHeight * 2f - 1f) * tan;
            Vector3 local = new Vector3(x, y, 1f);
            Vector3 direction = (transform.rotation * local).normalized;
            return new Ray(transform.position + transform.rotation * (local * nearClipPlane), direction);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float tan = Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            float z = Mathf.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
            float x = (local.x / (z * tan * aspect) + 1f) * 0.5f * pixelWidth + rect.x * ScreenWidth;
            float y = (local.y / (z * tan) + 1f) * 0.5f * pixelHeight + rect.y * ScreenHeight;
            return new Vector3(x, y, local.z);
        }
    }
}
