/*
 * Builds and drives a scrolling HUD compass strip. Create returns an existing instance under the
 * parent or builds a new one, whose Build lays out 72 ticks at 5° steps, 12 labels, a fixed centre
 * index, a heading readout and a hidden target marker. Refresh is then called with a viewer
 * transform: UpdateScale slides every tick and label by yaw, and when a target is given the marker
 * is placed by its relative bearing. Refresh dereferences fields that only Build fills, so
 * instances must come from Create. HudPlateGraphic separately draws a cut-corner plate mesh with
 * an outline and an accent stroke.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace MissionMoon
{
    /// <summary>
    /// Scrolling bearing scale with a numeric heading and a marker for the current
    /// navigation target. North (С) is 000°, east (В) is 090°, south (Ю) is 180°
    /// and west (З) is 270°.
    /// </summary>
    public sealed class HudCompass : MonoBehaviour
    {
        internal static HudCompass Create(Transform parent, TMP_FontAsset font, Sprite ring)
        {
            // The search includes inactive children, so a second call returns the first compass
            // unchanged and ignores its font and ring arguments.
            HudCompass existing = parent.GetComponentInChildren<HudCompass>(true);
            if (existing) return existing;
            GameObject root = new GameObject("Bearing display", typeof(RectTransform), typeof(HudCompass));
            RectTransform rt = root.transform as RectTransform; rt.SetParent(parent, false);
            // Stretches the root over the whole parent, so the fixed pixel offsets used by Build
            // are measured from the parent's top-left corner.
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero;
            HudCompass compass = root.GetComponent<HudCompass>(); compass.Build(font, ring);
            return compass;
        }

        void Build(TMP_FontAsset font, Sprite ring)
        {
            // Ticks and labels are children of this viewport, so their x is viewport-local: local
            // 260 is its middle, which is parent x 280 (Center) because of the 20 px offset.
            viewport = Rect("Bearing viewport", transform, 20, -40, 520, 40);
            // Clips ticks scrolled past either end and fades them over 12 px horizontally.
            viewport.gameObject.AddComponent<RectMask2D>().softness = new Vector2Int(12, 0);
            for (int i = 0; i < ticks.Length; i++)
            {
                // Every sixth tick is a major one, one every 30°: i = 0, 6, …, 66.
                bool cardinal = i % 6 == 0;
                Image tick = Picture("Bearing tick " + i, viewport, 0, cardinal ? -24 : -32,
                                     cardinal ? 2 : 1.5f, cardinal ? 15 : 7,
                                     cardinal ? Muted : new Color(0.72f, 0.80f, 0.81f, 0.6f));
                ticks[i] = tick.rectTransform; ticks[i].pivot = new Vector2(0.5f, 1);
                if (!cardinal) continue;
                // For example, i = 18 gives 90°, shown as "В" in Amber because 90 % 90 == 0; 30°
                // and 60° are shown as numbers in White.
                int degree = i * 5;
                string label = degree == 0 ? "С" : degree == 90 ? "В" : degree == 180 ? "Ю" :
                               degree == 270 ? "З" : degree.ToString();
                TextMeshProUGUI text = Text("Bearing label " + degree, viewport, font, label, 0,
                                            0, 60, 24, 18, degree % 90 == 0 ? Amber : White);
                text.rectTransform.pivot = new Vector2(0.5f, 1);
                labels[i / 6] = text;
            }
            Picture("Bearing baseline", transform, 20, -79, 520, 2,
                    new Color(0.72f, 0.80f, 0.81f, 0.5f));
            // At x 278.5 and 3 px wide, the index is centred on x 280, the same point as Center.
            Picture("Fixed heading index", transform, 278.5f, -65, 3, 20, Amber);
            heading = Text("Navigation heading", transform, font, "000°", 230, -86, 100, 32,
                           24, White);
            Picture("Heading left wing", transform, 209, -101, 14, 2, Amber);
            Picture("Heading right wing", transform, 337, -101, 14, 2, Amber);
            marker = Rect("Navigation target", transform, Center, -22, 36, 36);
            marker.pivot = Vector2.one * .5f;
            Picture("Navigation target ring", marker, 0, 0, 36, 36, Amber).sprite = ring;
            icon = Picture("Navigation target icon", marker, 4, -4, 28, 28, Color.white);
            icon.preserveAspect = true;
            edgeArrow = Text("Navigation edge arrow", marker, font, "", 37, -1, 20, 34, 30, Amber);
            // The marker stays hidden until Refresh receives a target.
            marker.gameObject.SetActive(false);
        }

        internal void Refresh(Transform eye, Transform target, string markerName)
        {
            // With no eye nothing is updated, and the marker keeps whatever visibility it had
            // before.
            if (!eye) return;
            float yaw = eye.eulerAngles.y;
            UpdateScale(yaw);
            marker.gameObject.SetActive(target != null);
            if (!target) return;

            string key = IconKey(markerName);
            // Caching the key means Resources.Load runs only when the target type changes, not on
            // every frame.
            if (currentIcon != key)
            {
                currentIcon = key;
                icon.sprite = Resources.Load<Sprite>("SupplyTablet/Icons/" + key);
            }
            Vector3 delta = target.position - eye.position;
            // Atan2(x, z) measures clockwise from +z toward +x, matching Unity's yaw; a target
            // straight along +x gives 90°.
            float bearing = Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg;
            // The result lies in -180..180. For example, yaw 350 and bearing 10 give +20, so the
            // marker sits at 280 + 20 × 4.25 = 365.
            float relative = Mathf.DeltaAngle(yaw, bearing);
            marker.anchoredPosition = new Vector2(
                Mathf.Clamp(Center + relative * PixelsPerDegree, 38, 522), -22);
            bool left = relative < -57f, right = relative > 57f;
            edgeArrow.gameObject.SetActive(left || right);
            // The glyph and position are set even when the arrow is hidden, and are then simply
            // not shown.
            edgeArrow.text = left ? "‹" : "›";
            edgeArrow.rectTransform.anchoredPosition = new Vector2(left ? -17 : 33, -1);
        }

        void UpdateScale(float yaw)
        {
            for (int i = 0; i < ticks.Length; i++)
            {
                // For example, at yaw 90 the 90° tick lands at 260, and the 0° tick lands at 260 −
                // 90 × 4.25 = −122.5, outside the mask.
                float x = 260f + Mathf.DeltaAngle(yaw, i * 5) * PixelsPerDegree;
                Vector2 p = ticks[i].anchoredPosition; p.x = x; ticks[i].anchoredPosition = p;
                if (i % 6 != 0) continue;
                TextMeshProUGUI label = labels[i / 6];
                label.rectTransform.anchoredPosition = new Vector2(x, 0);
                // A label is centred on x and is 60 px wide, so 30..490 keeps the whole label
                // inside the 520 px viewport.
                label.gameObject.SetActive(x >= 30 && x <= 490);
            }
            // Repeat maps yaw into 0..360, but rounding can reach 360, so % 360 folds it back: yaw
            // 359.7 rounds to 360, which becomes 0 and shows "000°".
            heading.SetText("{0:000}°", (float)(Mathf.RoundToInt(Mathf.Repeat(yaw, 360)) % 360));
        }

        /// <summary>
        /// Any name not listed, including null, falls back to the last key.
        /// </summary>
        static string IconKey(string markerName)
        {
            switch (markerName)
            {
                case "ПАНЕЛЬ": return "11-SolarPanel";
                case "ЛУНОХОД": return "18-Rover";
                case "ФИЛЬТР": return "10-Filter";
                case "ПЕЩЕРА": return "20-Cave";
                case "ОЗЕРО": return "02-CH4";
                case "УСТАНОВКА": return "06-Platform";
                default: return "19-Ship";
            }
        }

        /// <summary>
        /// Pivot and anchors sit at the top-left, so (x, y) is an offset from the parent's top-left
        /// corner, with negative y going down.
        /// </summary>
        static RectTransform Rect(string name, Transform parent, float x, float y, float width, float height)
        { RectTransform r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>(); r.SetParent(parent, false); r.pivot = r.anchorMin = r.anchorMax = new Vector2(0, 1); r.anchoredPosition = new Vector2(x, y); r.sizeDelta = new Vector2(width, height); return r; }
        static Image Picture(string name, Transform parent, float x, float y, float width, float height, Color color)
        { Image i = Rect(name, parent, x, y, width, height).gameObject.AddComponent<Image>(); i.color = color; i.raycastTarget = false; return i; }
        static TextMeshProUGUI Text(string name, Transform parent, TMP_FontAsset font, string text, float x, float y, float width, float height, float size, Color color)
        { TextMeshProUGUI t = Rect(name, parent, x, y, width, height).gameObject.AddComponent<TextMeshProUGUI>(); t.font = font; t.text = text; t.fontSize = size; t.color = color; t.alignment = TextAlignmentOptions.Center; t.textWrappingMode = TextWrappingModes.NoWrap; t.raycastTarget = false; return t; }

        const float Center = 280f;
        /// <summary>
        /// The 520 px viewport therefore spans about ±61° around the heading.
        /// </summary>
        const float PixelsPerDegree = 4.25f;
        static readonly Color Amber = new Color32(0xFF, 0xB2, 0x4D, 0xFF);
        static readonly Color White = new Color32(0xF7, 0xF4, 0xEC, 0xFF);
        static readonly Color Muted = new Color32(0xB7, 0xC5, 0xC5, 0xFF);
        RectTransform viewport;
        RectTransform marker;
        TextMeshProUGUI heading;
        TextMeshProUGUI edgeArrow;
        Image icon;
        string currentIcon;
        /// <summary>
        /// 72 ticks at 5° each cover the full 360°.
        /// </summary>
        readonly RectTransform[] ticks = new RectTransform[72];
        readonly TextMeshProUGUI[] labels = new TextMeshProUGUI[12];
    }

    /// <summary>A neutral plate with angled corners, a faint edge outline and an accent stroke.</summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class HudPlateGraphic : MaskableGraphic
    {
        /// <summary>
        /// The six points run clockwise from top-left and cut the top-right and bottom-left
        /// corners. Because the shape is convex, a triangle fan from p[0] fills it.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            Rect r = rectTransform.rect;
            Vector2[] p =
            {
                new Vector2(r.xMin + 1, r.yMax - 1), new Vector2(r.xMax - 9, r.yMax),
                new Vector2(r.xMax, r.yMax - 8), new Vector2(r.xMax - 1, r.yMin + 1),
                new Vector2(r.xMin + 8, r.yMin), new Vector2(r.xMin, r.yMin + 8)
            };
            foreach (Vector2 v in p) mesh.AddVert(v, color, Vector2.zero);
            for (int i = 1; i < p.Length - 1; i++) mesh.AddTriangle(0, i, i + 1);
            // The outline and accent alphas scale with the graphic's own alpha, so fading the
            // graphic fades them too.
            Color edge = new Color(1f, .88f, .7f, .12f * color.a);
            for (int i = 0; i < p.Length; i++) Line(mesh, p[i], p[(i + 1) % p.Length], edge, 1f);
            // A 2 px accent, 30 px long, placed along the top edge starting 14 px from the left.
            Line(mesh, p[0] + Vector2.right * 14f, p[0] + Vector2.right * 44f,
                 new Color(1f, .7f, .3f, .75f * color.a), 2f);
        }

        /// <summary>
        /// Draws each segment as a quad offset by half the width along its normal. If a equals b
        /// the direction is zero and the quad collapses to nothing.
        /// </summary>
        static void Line(VertexHelper mesh, Vector2 a, Vector2 b, Color tint, float width)
        {
            Vector2 direction = (b - a).normalized;
            Vector2 normal = new Vector2(-direction.y, direction.x) * width * .5f;
            int i = mesh.currentVertCount;
            mesh.AddVert(a - normal, tint, Vector2.zero); mesh.AddVert(a + normal, tint, Vector2.zero);
            mesh.AddVert(b + normal, tint, Vector2.zero); mesh.AddVert(b - normal, tint, Vector2.zero);
            mesh.AddTriangle(i, i + 1, i + 2); mesh.AddTriangle(i, i + 2, i + 3);
        }
    }
}
