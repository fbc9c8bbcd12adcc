// Stand-in for the Input System's controls (UnityEngine.InputSystem.Controls): button and key states
// and 2D values that the host sets each frame through InputHost.
namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        bool pending, tapped;
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }

        internal void Set(bool down)
        {
            if (!down && pending && !isPressed) tapped = true;
            pending = down;
        }

        internal void NewFrame()
        {
            bool now = pending || tapped;
            tapped = false;
            wasPressedThisFrame = now && !isPressed;
            wasReleasedThisFrame = !now && isPressed;
            isPressed = now;
        }
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }
}
