// Stand-in for the Input System's Keyboard and Mouse (UnityEngine.InputSystem): one of each, always
// present, holding the controls the game reads; the host drives them through InputHost.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        /// <summary>
        /// Never null in this stub, unlike Unity, where Keyboard.current and Mouse.current are null
        /// while no such device is connected.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl aKey { get; } = new KeyControl(); public KeyControl dKey { get; } = new KeyControl();
        public KeyControl eKey { get; } = new KeyControl(); public KeyControl fKey { get; } = new KeyControl();
        public KeyControl qKey { get; } = new KeyControl(); public KeyControl rKey { get; } = new KeyControl();
        public KeyControl sKey { get; } = new KeyControl(); public KeyControl tKey { get; } = new KeyControl();
        public KeyControl vKey { get; } = new KeyControl(); public KeyControl wKey { get; } = new KeyControl();
        public KeyControl digit1Key { get; } = new KeyControl(); public KeyControl digit2Key { get; } = new KeyControl();
        public KeyControl digit3Key { get; } = new KeyControl();
        public KeyControl spaceKey { get; } = new KeyControl();
        public KeyControl escapeKey { get; } = new KeyControl();
        public KeyControl tabKey { get; } = new KeyControl();
        public KeyControl enterKey { get; } = new KeyControl();
        public KeyControl leftShiftKey { get; } = new KeyControl();
        public KeyControl rightShiftKey { get; } = new KeyControl();
        public KeyControl leftArrowKey { get; } = new KeyControl();
        public KeyControl rightArrowKey { get; } = new KeyControl();

        // The host's key names; a letter or digit the game never reads has no control and changes nothing.
        internal static bool Known(string name) =>
            name is "space" or "esc" or "tab" or "enter" or "shift" or "left" or "right" ||
            name != null && name.Length == 1 && (char.IsAsciiLetterLower(name[0]) || char.IsAsciiDigit(name[0]));

        internal IEnumerable<KeyControl> Keys(string name)
        {
            switch (name)
            {
                case "space": yield return spaceKey; break;
                case "esc": yield return escapeKey; break;
                case "tab": yield return tabKey; break;
                case "enter": yield return enterKey; break;
                case "shift": yield return leftShiftKey; yield return rightShiftKey; break;
                case "left": yield return leftArrowKey; break;
                case "right": yield return rightArrowKey; break;
                default:
                    if (name != null && name.Length == 1 && (char.IsAsciiLetterLower(name[0]) || char.IsAsciiDigit(name[0])))
                    {
                        string propertyName = char.IsAsciiDigit(name[0]) ? "digit" + name + "Key" : name + "Key";
                        if (typeof(Keyboard).GetProperty(propertyName) is { } property) yield return (KeyControl)property.GetValue(this);
                    }
                    break;
            }
        }

        internal IEnumerable<KeyControl> All()
        {
            foreach (var property in typeof(Keyboard).GetProperties())
                if (property.PropertyType == typeof(KeyControl)) yield return (KeyControl)property.GetValue(this);
        }
    }

    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public Vector2Control position { get; } = new Vector2Control { value = new Vector2(960f, 540f) };
        public Vector2Control delta { get; } = new Vector2Control();
    }

    internal static class InputHost
    {
        static Vector2 pendingDelta;

        internal static void SetKey(string name, bool down)
        {
            if (name == "lmb") Mouse.current.leftButton.Set(down);
            else if (name == "rmb") Mouse.current.rightButton.Set(down);
            else
            {
                if (!Keyboard.Known(name)) throw new System.ArgumentException("Unknown key: " + name, nameof(name));
                foreach (KeyControl key in Keyboard.current.Keys(name)) key.Set(down);
            }
        }

        internal static void AddMouseDelta(Vector2 d) => pendingDelta += d;

        internal static void NewFrame()
        {
            foreach (KeyControl key in Keyboard.current.All()) key.NewFrame();
            Mouse.current.leftButton.NewFrame();
            Mouse.current.rightButton.NewFrame();
            Mouse.current.delta.value = pendingDelta;
            // Unlocked, the deltas move the pointer over the screen; locked, it stays at the centre.
            Vector2 point = Mouse.current.position.value + pendingDelta;
            Mouse.current.position.value = Cursor.lockState == CursorLockMode.Locked ? new Vector2(Camera.ScreenWidth, Camera.ScreenHeight) * 0.5f
                : new Vector2(Mathf.Clamp(point.x, 0f, Camera.ScreenWidth), Mathf.Clamp(point.y, 0f, Camera.ScreenHeight));
            pendingDelta = Vector2.zero;
        }
    }
}
