// Stand-in for Unity's Light: keeps its settings, lights nothing.
namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    /// <summary>
    /// Unlike Unity's Light, whose settings are properties, these are plain fields.
    /// </summary>
    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public float spotAngle = 30f;
        public LightShadows shadows = LightShadows.None;
        public int cullingMask = -1;
    }
}
