// The console host that stands where the Unity player would: it runs the frames, hands on typed
// keyboard and mouse commands and shows what is on screen as text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MissionMoon.Player
{
    /// <summary>
    /// Reads commands from standard input one line at a time and turns each into simulated key,
    /// mouse, button or slider input. After each command it advances the engine by frames and
    /// prints the screen as text. Frames drives Engine.Frame and stops early once Finished is set,
    /// either by quit or by the engine asking to quit. Screen walks the active root objects in
    /// instance-ID order and lists the view line, buttons, sliders and texts. Show compares that
    /// text with the shown field, so an unchanged screen is not printed twice.
    /// </summary>
    internal sealed class Host
    {
        /// <summary>
        /// Number parsing and formatting use this culture, so "wait 1.5" reads as 1.5 and distances
        /// print with a dot whatever the machine's locale.
        /// </summary>
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        /// <summary>
        /// Holds the last text Show wrote. Null never equals a built screen, so the next Show
        /// always prints.
        /// </summary>
        string shown;

        /// <summary>
        /// Once set, it ends the input loop and cuts short any frames still to run.
        /// </summary>
        internal bool Finished { get; private set; }

        internal static int Main()
        {
            // Output is UTF-8 so the degree sign, the dash and the Cyrillic suffix on disabled
            // buttons print as they are.
            Console.OutputEncoding = Encoding.UTF8;
            var host = new Host();
            Game.Start();
            host.Show(Console.Out);
            string line;
            // The loop ends on quit, on the engine's quit request, or when input runs out and
            // ReadLine gives null.
            while (!host.Finished && (line = Console.ReadLine()) != null)
            {
                // A bad command throws ArgumentException, which is reported here before the loop
                // goes on. Any other exception is not caught and ends the program.
                try { host.Run(line); }
                catch (ArgumentException e) { Console.WriteLine("? " + e.Message); }
                host.Show(Console.Out);
            }
            return 0;
        }

        // Runs one typed command: wait S, press K…, hold K…, release K…, look DX DY, click TEXT, slide NAME VALUE, screen, quit.
        internal void Run(string line)
        {
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            // Rest is everything after the command word with its inner spaces kept, so "click
            // Start Game " looks for "Start Game".
            string rest = line.Trim().Substring(words[0].Length).Trim();
            switch (words[0])
            {
                // Seconds become frames at 60 per second, so "wait 0.5" runs 30 frames. A zero or
                // negative time runs none.
                case "wait": Frames(Mathf.RoundToInt(Number(words, 1) * 60f)); break;
                case "press":
                    // The keys go down for one frame and up on the next, so the game sees the
                    // press and the release on separate frames.
                    Keys(words, true); Frames(1); Keys(words, false); Frames(1); break;
                // The keys stay down until a later release command.
                case "hold": Keys(words, true); Frames(1); break;
                case "release": Keys(words, false); Frames(1); break;
                case "look": InputHost.AddMouseDelta(new Vector2(Number(words, 1), Number(words, 2))); Frames(1); break;
                case "click": Click(rest); break;
                case "slide": Slide(words); Frames(1); break;
                // Clearing shown makes the Show after this command reprint the screen even if it
                // has not changed.
                case "screen": shown = null; break;
                case "quit": Finished = true; break;
                default: throw new ArgumentException("unknown command: " + words[0]);
            }
        }

        /// <summary>
        /// A count of zero or less runs no frames. The loop checks Finished before each frame, so a
        /// quit request from the engine skips the rest.
        /// </summary>
        internal void Frames(int count)
        {
            for (int i = 0; i < count && !Finished; i++)
            {
                Engine.Frame();
                if (Engine.quitRequested) Finished = true;
            }
        }

        static float Number(string[] words, int index)
        {
            // A missing word and a word that is not a number give the same error, which names the
            // command.
            if (words.Length <= index || !float.TryParse(words[index], NumberStyles.Float, Invariant, out float value))
                throw new ArgumentException(words[0] + " needs a number");
            return value;
        }

        static void Keys(string[] words, bool down)
        {
            if (words.Length < 2) throw new ArgumentException(words[0] + " needs a key");
            // Every word after the command is a key, so "press w shift" acts on both together.
            foreach (string key in words.Skip(1)) InputHost.SetKey(key.ToLowerInvariant(), down);
        }

        void Click(string text)
        {
            // Takes the first interactable visible button, in instance-ID order, whose label
            // contains the text ignoring case. "click play" can therefore hit "Play again".
            Button button = Visible<Button>().FirstOrDefault(b => b.IsInteractable() && Label(b).Contains(text, StringComparison.OrdinalIgnoreCase));
            if (button == null) throw new ArgumentException("no button: " + text);
            // The pointer comes over the button a moment before it is pressed, as a real pointer does.
            EventSystem.current?.SendPointerEnter(button.gameObject);
            Frames(6);
            // The six frames may disable or hide the button, so it is checked again. If it no
            // longer qualifies, nothing is pressed and no error is raised.
            if (button.IsInteractable() && button.isActiveAndEnabled) button.Press();
            Frames(1);
        }

        void Slide(string[] words)
        {
            if (words.Length < 3) throw new ArgumentException("slide needs a name and a value");
            // The last word is the value and the words before it form the name, so "slide Music
            // Volume 0.5" gives the name "Music Volume". The name is matched against the object
            // name, not a label.
            string name = string.Join(' ', words.Skip(1).Take(words.Length - 2));
            Slider slider = Visible<Slider>().FirstOrDefault(s => s.IsInteractable() && s.name.Contains(name, StringComparison.OrdinalIgnoreCase));
            if (slider == null) throw new ArgumentException("no slider: " + name);
            slider.value = Number(words, words.Length - 1);
        }

        // Prints the screen when it changed since it was last shown.
        internal void Show(System.IO.TextWriter output)
        {
            string screen = Screen();
            if (screen == shown) return;
            shown = screen;
            output.WriteLine(screen);
            output.Flush();
        }

        // The view line, then every visible text, button and slider, in hierarchy order.
        internal string Screen()
        {
            var lines = new List<string>();
            Camera camera = Camera.main;
            if (camera)
            {
                Transform eye = camera.transform;
                Vector3 f = eye.forward;
                // Atan2(x, z) puts +Z at 0° and +X at 90°. Repeat wraps negative angles, so facing
                // -X gives -90, which becomes 270.
                float heading = Mathf.Repeat(Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg, 360f);
                // Casts up to 10 m along the view and shows the collider's name and distance, or a
                // dash when nothing is hit.
                string aim = Physics.Raycast(eye.position, f, out RaycastHit hit, 10f) ? hit.collider.name + string.Format(Invariant, " {0:0.0} m", hit.distance) : "—";
                lines.Add(string.Format(Invariant, "view ({0:0.0}, {1:0.0}, {2:0.0}) heading {3:0}° aim {4}", eye.position.x, eye.position.y, eye.position.z, heading, aim));
            }
            // Sorting roots by instance ID keeps the listing order stable from one screen to the
            // next, so Show's comparison is not fooled by reordering.
            foreach (GameObject root in GameObject.live.Where(g => g.transform.parent == null && g.activeInHierarchy).OrderBy(g => g.GetInstanceID()).ToList())
                Collect(root.transform, camera, lines);
            return string.Join(Environment.NewLine, lines);
        }

        void Collect(Transform node, Camera camera, List<string> lines)
        {
            GameObject go = node.gameObject;
            if (!go.activeInHierarchy || Hidden(go)) return;
            // A button or slider ends the walk of its subtree, because its child texts are already
            // part of its label or would repeat it.
            if (go.TryGetComponent(out Button button) && button.isActiveAndEnabled)
            {
                string label = Label(button);
                // A button with no visible label text is left out. A button that cannot be used
                // gets a suffix.
                if (label.Length > 0 && Seen(go, camera)) lines.Add("[" + label + "]" + (button.IsInteractable() ? "" : " (недоступно)"));
                return;
            }
            if (go.TryGetComponent(out Slider slider) && slider.isActiveAndEnabled)
            {
                // The value is printed to at most two decimals, so 0.5 prints as "<Volume 0.5>".
                if (Seen(go, camera)) lines.Add(string.Format(Invariant, "<{0} {1:0.##}>", slider.name, slider.value));
                return;
            }
            if (go.TryGetComponent(out TMP_Text text) && text.isActiveAndEnabled && Seen(go, camera))
            {
                string shownText = Shown(text);
                if (shownText.Length > 0) lines.Add(shownText);
            }
            // Only plain objects and text objects reach this line, so texts nested under a text
            // are listed too.
            foreach (Transform child in node) Collect(child, camera, lines);
        }

        // A canvas that is off, or a CanvasGroup at alpha 0, hides what is under it.
        static bool Hidden(GameObject go) =>
            (go.TryGetComponent(out Canvas canvas) && !canvas.enabled) || (go.TryGetComponent(out CanvasGroup group) && group.enabled && group.alpha <= 0f);

        // Texts on world-space canvases and 3D texts only count within 6 m in front of the camera.
        static bool Seen(GameObject go, Camera camera)
        {
            Canvas canvas = go.GetComponentInParent<Canvas>();
            // An object counts as in the world if it has a 3D TextMeshPro, sits under a
            // world-space canvas, or has no canvas and no RectTransform.
            bool inWorld = go.GetComponent<TextMeshPro>() || (canvas == null ? !(go.transform is RectTransform) : canvas.renderMode == RenderMode.WorldSpace);
            if (!inWorld) return true;
            if (!camera) return false;
            Vector3 offset = go.transform.position - camera.transform.position;
            // The object must be within 6 m and in front of the camera. An object 5 m ahead
            // counts, while one 5 m behind (dot product at or below 0) or 7 m ahead does not.
            return offset.magnitude <= 6f && Vector3.Dot(offset, camera.transform.forward) > 0f;
        }

        /// <summary>
        /// Joins the active texts on the button and its children with spaces, skipping empty ones.
        /// </summary>
        static string Label(Button button) =>
            string.Join(" ", button.GetComponentsInChildren<TMP_Text>().Where(t => t.isActiveAndEnabled).Select(Shown).Where(s => s.Length > 0));

        // The text as far as maxVisibleCharacters shows it, without rich-text tags, on one line.
        static string Shown(TMP_Text text) => Regex.Replace(text.visibleText, @"\s*\n\s*", " / ").Trim();

        /// <summary>
        /// Components that are Behaviours must be enabled. Every ancestor, the object itself
        /// included, is checked for a disabled canvas or a transparent group.
        /// </summary>
        static IEnumerable<T> Visible<T>() where T : Component =>
            UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.InstanceID)
                .Where(c => c is not Behaviour b || b.isActiveAndEnabled)
                .Where(c => { for (Transform t = c.transform; t != null; t = t.parent) if (Hidden(t.gameObject)) return false; return true; });
    }
}
