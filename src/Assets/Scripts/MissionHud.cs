/*
 * Builds and drives a screen-space heads-up display under the canvas of a given text label. Create
 * either reuses an existing instance and rebinds its named children, or builds every element from
 * scratch; ApplyHudStyle, EnsureThrowMeter and ApplyLayout then restyle those elements and move
 * them into framed regions. Elements are found by GameObject name through FindElement, so names
 * are the shared keys between building, rebinding, styling and layout. A caller pushes game state
 * into Refresh, which writes the oxygen, mission, slot and navigation readouts, while LateUpdate
 * runs the autosave notice, region visibility while the tablet is open, economy balances and the
 * throw-charge ring.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace MissionMoon
{
    public sealed class MissionHud : MonoBehaviour
    {
        /// <summary>
        /// Shared palette. Color32 byte channels become 0–1 floats when assigned to Color, so
        /// 255,178,77 is roughly 1, .70, .30, and Ink's alpha of 235 is about .92.
        /// </summary>
        static readonly Color Amber = new Color32(255, 178, 77, 255);
        static readonly Color Ink = new Color32(15, 19, 25, 235);
        static readonly Color White = new Color32(247, 244, 236, 255);
        static readonly Color Muted = new Color32(183, 197, 197, 255);
        /// <summary>
        /// Anchor presets in normalized parent space. Place uses one preset as both anchorMin and
        /// anchorMax, so the x and y offsets are measured from that single point of the parent.
        /// </summary>
        static readonly Vector2 TopLeft = new Vector2(0f, 1f), BottomCenter = new Vector2(0.5f, 0f), TopCenter = new Vector2(.5f, 1f), BottomRight = new Vector2(1f, 0f);
        [SerializeField] TMP_FontAsset font;
        [SerializeField] Texture2D ringTexture;
        [SerializeField] Sprite ringSprite;
        [SerializeField] Sprite idleRingSprite;
        [SerializeField] Sprite selectedRingSprite;
        [SerializeField] TextMeshProUGUI missionTitle, objective, oxygenValue, oxygenState, heading, action, hatchKey;
        [SerializeField] RectTransform oxygenFill, filterIcon, solarIcon;
        /// <summary>
        /// The three slot rings, indexed 0–2 to match SelectSlot and digit keys 1–3. Build and
        /// RestoreBindings refill this array by name.
        /// </summary>
        [SerializeField] Image[] rings = new Image[3];
        /// <summary>
        /// slotImages hold the per-slot item icons. slotImageKeys caches the last icon resource
        /// name per slot, so Refresh loads a sprite only when that name changes.
        /// </summary>
        readonly Image[] slotImages = new Image[3];
        readonly string[] slotImageKeys = new string[3];
        /// <summary>
        /// Filled only by ApplyLayout, which is why SelectSlot checks each entry before colouring
        /// it.
        /// </summary>
        readonly TextMeshProUGUI[] slotKeys = new TextMeshProUGUI[3];
        [SerializeField] TextMeshProUGUI[] itemNames = new TextMeshProUGUI[3];
        [SerializeField] TextMeshProUGUI capsuleMarker;
        /// <summary>
        /// True only when Build generated the ring texture and sprite during play, so OnDestroy
        /// destroys only assets this instance created at runtime.
        /// </summary>
        bool ownsRing;
        /// <summary>
        /// The backing field is serialized, so the reference persists with the HUD object. Build
        /// and RestoreBindings both reassign it.
        /// </summary>
        [field: SerializeField] public AstronautStatusGraphic BodyStatus { get; private set; }
        int selectedSlot;
        RectTransform throwMeter;
        Image throwFill, aimDot;
        GameObject throwReady;
        RightHandInventory throwInventory;
        LunarEconomy economy;
        TextMeshProUGUI supplyBalance, ingotBalance, supplyNotice;
        RectTransform missionRegion, compassRegion, inventoryRegion, controlsRegion, deliveryRegion;
        RectTransform interactionRegion;
        TextMeshProUGUI missionNumber;
        TextMeshProUGUI saveLabel;
        Image saveSpinner;
        /// <summary>
        /// Unscaled-time deadline. LateUpdate shows the notice while Time.unscaledTime is below it,
        /// so the countdown is unaffected by timeScale.
        /// </summary>
        float saveNoticeUntil;
        bool saveError;
        RectTransform suitRegion, compactSuitRegion;
        TextMeshProUGUI compactOxygen;
        MoonCrashDirector director;
        SupplyTablet tablet;
        MissionRadio missionRadio;
        HudCompass navigation;
        Image deliveryProgress;

        /// <summary>
        /// Starts a 2-second notice and creates the label and spinner lazily on the first call;
        /// later calls only reset the deadline and clear the error flag. The spinner borrows
        /// rings[0].sprite, so the rings must already be bound. LateUpdate shows the in-progress
        /// text while more than .8 s remains, so a 2 s notice reads as saving for 1.2 s and as
        /// saved for the last .8 s.
        /// </summary>
        internal void ShowSaving()
        {
            saveError = false;
            saveNoticeUntil = Time.unscaledTime + 2f;
            if (saveLabel) return;
            saveLabel = Label("Autosave status", "", Vector2.one, -132, -152, 180, 28, 14, White, TextAlignmentOptions.Right);
            // Anchored to the screen's top-right corner, 110 px further left than the label's x
            // offset, so the spinner sits beside the text.
            saveSpinner = Image("Autosave spinner", Vector2.one, -242, -152, 22, 22, Amber, rings[0].sprite);
            // A radial fill of .75 leaves a quarter gap, which is what makes the rotation in
            // LateUpdate visible.
            saveSpinner.type = UnityEngine.UI.Image.Type.Filled; saveSpinner.fillMethod = UnityEngine.UI.Image.FillMethod.Radial360;
            saveSpinner.fillAmount = .75f; saveSpinner.raycastTarget = false; saveLabel.raycastTarget = false;
        }
        /// <summary>
        /// ShowSaving must run first because it creates the elements but also clears saveError and
        /// sets a 2 s deadline. Setting the error afterwards extends the notice to 5 s. With the
        /// error flag set, LateUpdate hides the spinner and shows the error text however much time
        /// is left.
        /// </summary>
        internal void ShowSaveError() { ShowSaving(); saveError = true; saveNoticeUntil = Time.unscaledTime + 5f; }

        public Texture2D RingTexture => ringTexture;
        public Sprite RingSprite => ringSprite;

        /// <summary>
        /// Reapplies the tank draw order each time the component wakes.
        /// </summary>
        void Awake() => RestoreOxygenFillOrder();

        /// <summary>
        /// Later siblings draw on top in UI, so this moves the fill after the shell and cap. It
        /// returns true only when it actually moves the fill. It returns false when the fill is
        /// missing, when the shell or cap is missing under the same parent, or when the fill is
        /// already above both. For example, with fill 0, shell 1 and cap 2 the fill is moved to
        /// last; with fill 3, shell 1 and cap 2 nothing changes.
        /// </summary>
        public bool RestoreOxygenFillOrder()
        {
            if (!oxygenFill) return false;
            var parent = oxygenFill.parent;
            var shell = parent.Find("Tank shell");
            var cap = parent.Find("Tank cap");
            if (!shell || !cap) return false;
            if (oxygenFill.GetSiblingIndex() > shell.GetSiblingIndex() && oxygenFill.GetSiblingIndex() > cap.GetSiblingIndex()) return false;
            oxygenFill.SetAsLastSibling();
            return true;
        }

        /// <summary>
        /// Takes the canvas from the style label's ancestors. If a MissionHud already exists
        /// anywhere beneath it, inactive ones included, that instance is rebound and returned with
        /// its active state unchanged. Otherwise a new root is built and returned inactive, so the
        /// caller decides when it appears.
        /// </summary>
        public static MissionHud Create(TextMeshProUGUI style)
        {
            var canvas = style.GetComponentInParent<Canvas>();
            var existing = canvas.GetComponentInChildren<MissionHud>(true);
            if (existing)
            {
                // The order matters. Rebinding first points the fields at the current children,
                // which styling, the throw meter and layout then rely on.
                existing.RestoreBindings(style.font); existing.ApplyHudStyle(); existing.EnsureThrowMeter(); existing.ApplyLayout();
                return existing;
            }
            var hud = new GameObject("Mission HUD", typeof(RectTransform), typeof(MissionHud));
            var root = (RectTransform)hud.transform;
            root.SetParent(canvas.transform, false);
            // Anchors at 0 and 1 with a zero size delta make the root exactly fill the canvas.
            root.anchorMin = Vector2.zero; root.anchorMax = Vector2.one; root.sizeDelta = Vector2.zero; root.anchoredPosition = Vector2.zero;
            var missionHud = hud.GetComponent<MissionHud>();
            missionHud.Build(style.font);
            hud.SetActive(false);
            return missionHud;
        }

        /// <summary>
        /// Re-points every reference to a child with the matching name. Where a name is missing, or
        /// the object lacks the needed component, a blank placeholder is created instead. It then
        /// deactivates any other same-typed component whose GameObject shares a bound element's
        /// name, so repeated builds leave one visible copy of each element.
        /// </summary>
        void RestoreBindings(TMP_FontAsset typeface)
        {
            // The local helpers return the named child's component, or a new blank label
            // (top-left) or ring-sprite image (bottom centre) under that name.
            TextMeshProUGUI Text(string name) { var found = FindElement(name); return found && found.TryGetComponent(out TextMeshProUGUI text) ? text : Label(name, "", TopLeft, 0, 0, 160, 30, 18, White, TextAlignmentOptions.Left); }
            Image Picture(string name) { var found = FindElement(name); return found && found.TryGetComponent(out Image picture) ? picture : Image(name, BottomCenter, 0, 0, 60, 60, White, ringSprite); }
            font = typeface;
            supplyBalance = Text("Supply balance");
            ingotBalance = Text("Metal balance");
            supplyNotice = Text("Supply notice");
            missionTitle = Text("Mission title");
            missionNumber = Text("Mission number");
            objective = Text("Current step");
            oxygenValue = Text("Oxygen value");
            oxygenState = Text("Suit status");
            heading = Text("Heading");
            action = Text("Interaction");
            hatchKey = Text("Hatch control");
            capsuleMarker = Text("Capsule bearing");
            oxygenFill = Picture("Tank fill").rectTransform;
            filterIcon = Picture("Filter cartridge").rectTransform;
            solarIcon = Picture("Solar panel inventory").rectTransform;
            // Fresh three-element arrays, so any references the serialized arrays held are
            // discarded before rebinding.
            rings = new Image[3]; itemNames = new TextMeshProUGUI[3];
            for (var i = 0; i < 3; i++) { rings[i] = Picture($"Slot {i + 1}"); itemNames[i] = Text($"Slot item {i + 1}"); }
            BodyStatus = GetComponentInChildren<AstronautStatusGraphic>(true);
            // The set holds each bound component once, even if two fields reference the same one,
            // so each is checked for duplicates only once.
            var singletons = new HashSet<Component> {
                missionTitle, objective, oxygenValue, oxygenState, heading, action, hatchKey, capsuleMarker,
                supplyBalance, ingotBalance, supplyNotice,
                oxygenFill.GetComponent<Image>(), filterIcon.GetComponent<Image>(), solarIcon.GetComponent<Image>()
            };
            foreach (var ring in rings) singletons.Add(ring);
            foreach (var itemName in itemNames) singletons.Add(itemName);
            foreach (var component in singletons)
            {
                // Unity's overloaded null check also skips destroyed components.
                if (!component) continue;
                foreach (var duplicate in GetComponentsInChildren(component.GetType(), true))
                    if (duplicate != component && duplicate.name == component.name) duplicate.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Generates the ring texture and creates every element at provisional positions. The
        /// ApplyHudStyle and ApplyLayout calls at the end reposition most of them.
        /// </summary>
        void Build(TMP_FontAsset typeface)
        {
            font = typeface;
            // Clamp wrapping stops the ring's edge pixels from bleeding across the opposite border
            // when sampled.
            ringTexture = new Texture2D(96, 96, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color32[96 * 96];
            for (var y = 0; y < 96; y++) for (var x = 0; x < 96; x++)
            {
                // Each pixel is measured from the centre at 47.5,47.5. Alpha is
                // clamp01(47-d)·clamp01(d-43), which gives an opaque band between radius 44 and 46
                // with one-pixel ramps on each side. For example, d=45 gives 1·1=1, d=43.5 gives
                // 1·.5=.5, and d=47.5 gives 0.
                var p = new Vector2(x - 47.5f, y - 47.5f); var distance = p.magnitude;
                var alpha = Mathf.Clamp01(47f - distance) * Mathf.Clamp01(distance - 43f);
                pixels[y * 96 + x] = new Color(1, 1, 1, alpha);
            }
            // Apply with makeNoLongerReadable true uploads the pixels without mipmaps and drops
            // the CPU-side copy.
            ringTexture.SetPixels32(pixels); ringTexture.Apply(false, true);
            ringSprite = Sprite.Create(ringTexture, new Rect(0, 0, 96, 96), Vector2.one * .5f);
            // Captured at build time. Assets generated in edit mode are not marked as owned, so
            // OnDestroy leaves them.
            ownsRing = Application.isPlaying;

            Image("Mission ring", Vector2.one, -423, -70, 60, 60, Amber, ringSprite);
            missionNumber = Label("Mission number", "01", Vector2.one, -423, -70, 60, 40, 24, White, TextAlignmentOptions.Center);
            missionTitle = Label("Mission title", "ВОССТАНОВИТЬ ВОЗДУХ", Vector2.one, -225, -54, 320, 30, 20, White, TextAlignmentOptions.Left);
            objective = Label("Current step", "", Vector2.one, -225, -88, 320, 44, 18, Muted, TextAlignmentOptions.Left);

            Image("Tank shell", BottomRight, -100, 108, 47, 99, Muted);
            Image("Tank cap", BottomRight, -100, 163, 18, 11, Muted);
            oxygenFill = Image("Tank fill", BottomRight, -100, 63, 35, 90, Amber).rectTransform;
            Label("Oxygen title", "КИСЛОРОД", BottomRight, -249, 148, 206, 28, 20, Muted, TextAlignmentOptions.Center);
            oxygenValue = Label("Oxygen value", "100%", BottomRight, -252, 109, 212, 54, 49, White, TextAlignmentOptions.Center);
            oxygenState = Label("Suit status", "ЗАПАС СКАФАНДРА", BottomRight, -315, 66, 338, 27, 17, Muted, TextAlignmentOptions.Center);
            var statusObject = new GameObject("Astronaut body status", typeof(RectTransform), typeof(AstronautStatusGraphic));
            var statusRect = (RectTransform)statusObject.transform;
            statusRect.SetParent(transform, false);
            statusRect.anchorMin = statusRect.anchorMax = statusRect.pivot = Vector2.zero;
            statusRect.anchoredPosition = new Vector2(76, 46); statusRect.sizeDelta = new Vector2(120, 240);
            BodyStatus = statusObject.GetComponent<AstronautStatusGraphic>();
            BodyStatus.raycastTarget = false;

            for (var i = 0; i < rings.Length; i++)
            {
                // Offsets of -110, 0 and 110 centre the three slots around the bottom middle.
                var x = (i - 1) * 110;
                rings[i] = Image($"Slot {i + 1}", BottomCenter, x, 96, 88, 88, Muted, ringSprite);
                itemNames[i] = Label($"Slot item {i + 1}", "", BottomCenter, x, 16, 120, 22, 14, White, TextAlignmentOptions.Center);
                Label($"Slot key {i + 1}", (i + 1).ToString(), BottomCenter, x, 40, 40, 24, 19, White, TextAlignmentOptions.Center);
            }
            filterIcon = Image("Filter cartridge", BottomCenter, -110, 96, 44, 30, Amber).rectTransform;
            filterIcon.localRotation = Quaternion.Euler(0, 0, 18);
            // Three dark vents 10 px apart at -10, 0 and 10. They are children of the rotated
            // cartridge, so they tilt with it.
            for (var i = 0; i < 3; i++)
            {
                var vent = FirstPersonPlayer.MakeMeterImage("Cartridge vent", filterIcon, Ink);
                vent.sizeDelta = new Vector2(5, 18); vent.anchoredPosition = new Vector2((i - 1) * 10, 0);
            }
            solarIcon = Image("Solar panel inventory", BottomCenter, 0, 96, 42, 30, new Color(.25f, .56f, .83f)).rectTransform;
            for (var i = 0; i < 3; i++)
            {
                var seam = FirstPersonPlayer.MakeMeterImage("Solar cell divider", solarIcon, White);
                seam.sizeDelta = new Vector2(1, 24); seam.anchoredPosition = new Vector2((i - 1) * 10, 0);
            }

            Image("Compass baseline", TopCenter, 0, -49, 516, 2, Muted);
            // Twenty-five ticks 21 px apart span -252 to 252, inside the 516 px baseline. Every
            // fourth tick is 13 px tall and the rest are 6 px; since -4 % 4 is 0 in C#, negative
            // multiples of four are tall too. ApplyLayout hides these in favour of the HudCompass.
            for (var i = -12; i <= 12; i++)
            {
                var height = i % 4 == 0 ? 13f : 6f;
                Image("Compass tick", TopCenter, i * 21, -49 + height * .5f, 2, height, Muted);
            }
            Image("Heading index", TopCenter, 0, -44, 3, 14, Amber);
            heading = Label("Heading", "", TopCenter, 0, -68, 110, 24, 18, White, TextAlignmentOptions.Center);
            capsuleMarker = Label("Capsule bearing", "", TopCenter, 0, -26, 130, 24, 16, Amber, TextAlignmentOptions.Center);

            Label("Controls", "", TopLeft, 196, -110, 240, 67, 21, White, TextAlignmentOptions.Left);
            hatchKey = Label("Hatch control", "", TopLeft, 196, -50, 240, 30, 21, Amber, TextAlignmentOptions.Left);
            action = Label("Interaction", "", new Vector2(.5f, .5f), 0, -100, 600, 42, 26, White, TextAlignmentOptions.Center);
            ApplyHudStyle();
            EnsureThrowMeter();
            ApplyLayout();
        }

        /// <summary>
        /// Sorts the elements into named region panels, which are reused by name on later calls,
        /// and sets their final sizes, fonts and colours. It first resets every label to normal
        /// style, muted colour, wrapping and ellipsis, so each later step must set any other colour
        /// it needs. It finishes by reapplying slot selection colours.
        /// </summary>
        public void ApplyLayout()
        {
            EnsureThrowMeter();
            // Cached for Refresh and LateUpdate.
            director = FindAnyObjectByType<MoonCrashDirector>();
            foreach (var text in GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                text.fontStyle = FontStyles.Normal; text.outlineWidth = .08f;
                text.color = Muted; text.textWrappingMode = TextWrappingModes.Normal;
                text.overflowMode = TextOverflowModes.Ellipsis;
            }
        missionRegion = Region("Mission region", TopLeft, 40, -40, 420, 164);
        Move("Mission ring", missionRegion, 34, -39, 48, 48, true);
        Style("Mission number", missionRegion, 10, -22, 48, 32, 18, White, TextAlignmentOptions.Center);
        Caption(missionRegion, "Mission caption", "ЗАДАНИЕ", 76, -15, 260);
        Style("Mission title", missionRegion, 76, -36, 324, 58, 20, White, TextAlignmentOptions.TopLeft);
        // Autosizes between 15 and 20 pt and overflows rather than truncating, overriding the
        // blanket ellipsis set above.
        missionTitle.enableAutoSizing = true; missionTitle.fontSizeMin = 15; missionTitle.fontSizeMax = 20; missionTitle.overflowMode = TextOverflowModes.Overflow;
        Style("Current step", missionRegion, 20, -100, 380, 54, 16, Muted, TextAlignmentOptions.TopLeft);
        objective.enableAutoSizing = true; objective.fontSizeMin = 13; objective.fontSizeMax = 16; objective.overflowMode = TextOverflowModes.Overflow;

        var resourceRegion = Region("Resources region", Vector2.one, -40, -40, 316, 78);
        Caption(resourceRegion, "Resources caption", "РЕСУРСЫ", 20, -13, 276);
        supplyBalance = Style("Supply balance", resourceRegion, 62, -38, 88, 32, 23, Amber, TextAlignmentOptions.TopLeft);
        // A HUD bound from an earlier build may lack this label, so one is created and then moved
        // into the region.
        if (!ingotBalance) ingotBalance = Label("Metal balance", "", TopLeft, 0, 0, 88, 32, 23, Amber, TextAlignmentOptions.TopLeft);
        At(ingotBalance.rectTransform, resourceRegion, 208, -38, 88, 32);
        ingotBalance.fontSize = 23; ingotBalance.color = Amber;
        ResourceIcon(resourceRegion, "Ore resource icon", "12-IronOre", 20);
        ResourceIcon(resourceRegion, "Ingot resource icon", "13-IronIngot", 166);
        deliveryRegion = Region("Delivery region", Vector2.one, -40, -130, 316, 92);
        Caption(deliveryRegion, "Delivery caption", "ЛУННАЯ ДОСТАВКА", 20, -13, 276);
        Style("Supply notice", deliveryRegion, 20, -37, 276, 38, 16, White, TextAlignmentOptions.TopLeft);
        // If several images carry this name, the last one in traversal order is kept.
        foreach (var image in transform.GetComponentsInChildren<Image>(true))
            if (image.name == "Delivery progress") deliveryProgress = image;
        if (!deliveryProgress) deliveryProgress = Image("Delivery progress", TopLeft, 0, 0, 276, 2, Amber);
        Move("Delivery progress", deliveryRegion, 20, -80, 276, 2);
        // Simple type means LateUpdate's width change stretches the bar instead of using a fill
        // amount.
        deliveryProgress.type = UnityEngine.UI.Image.Type.Simple;

        suitRegion = Region("Suit region", Vector2.zero, 40, 40, 400, 212);
        Move("Astronaut body status", suitRegion, 12, -10, 96, 192);
        Caption(suitRegion, "Suit caption", "СКАФАНДР", 130, -20, 210);
        Style("Oxygen title", suitRegion, 130, -52, 178, 22, 13, Amber, TextAlignmentOptions.TopLeft);
        Style("Oxygen value", suitRegion, 126, -80, 180, 60, 42, White, TextAlignmentOptions.TopLeft);
        Style("Suit status", suitRegion, 130, -161, 246, 34, 13, Muted, TextAlignmentOptions.TopLeft);
        Move("Tank shell", suitRegion, 352, -102, 54, 94, true);
        Move("Tank cap", suitRegion, 352, -47, 34, 24, true);
        Move("Tank fill", suitRegion, 352, -103, 42, 80, true);
        // Moving the shell, cap and fill can leave the fill's draw order unchanged when they were
        // already children of the suit region, so the order is checked again.
        RestoreOxygenFillOrder();
        compactSuitRegion = Region("Compact suit region", TopLeft, 40, -40, 164, 78);
        Caption(compactSuitRegion, "Compact suit caption", "КИСЛОРОД", 20, -13, 124);
        var compactFound = FindElement("Compact oxygen value");
        // Shown instead of the suit region while the tablet is open. LateUpdate copies the main
        // oxygen text and colour into it.
        compactOxygen = compactFound ? compactFound.GetComponent<TextMeshProUGUI>() : Label("Compact oxygen value", "", TopLeft, 0, 0, 124, 32, 24, White, TextAlignmentOptions.Left);
        At(compactOxygen.rectTransform, compactSuitRegion, 20, -35, 124, 32);
        compactOxygen.fontStyle = FontStyles.Normal; compactOxygen.outlineWidth = .08f;

        // This region has no plate, and a plate left from an earlier layout is hidden.
        inventoryRegion = Region("Inventory region", BottomCenter, 0, 20, 328, 146, false);
        var oldPlate = inventoryRegion.Find("Plate"); if (oldPlate) oldPlate.gameObject.SetActive(false);
        for (var i = 0; i < rings.Length; i++)
            {
                // Slot centres fall at x 64, 164 and 264 in the 328 px region. The key label
                // starts 10 px left with width 20, and the item name starts 45 px left with width
                // 90, so both sit centred under their slot.
                var x = 64 + i * 100;
                Move($"Slot {i + 1}", inventoryRegion, x, -49, 76, 76, true);
                slotKeys[i] = Style($"Slot key {i + 1}", inventoryRegion, x - 10, -86, 20, 18, 12, White, TextAlignmentOptions.Center);
                Style($"Slot item {i + 1}", inventoryRegion, x - 45, -111, 90, 31, 13, Muted, TextAlignmentOptions.Top);
                var icon = "Slot icon " + i;
                var iconFound = FindElement(icon);
                // Icon names use a zero-based index, unlike the one-based slot names.
                slotImages[i] = iconFound ? iconFound.GetComponent<Image>() : Image(icon, BottomCenter, 0, 0, 38, 38, Color.white);
                At(slotImages[i].rectTransform, inventoryRegion, x, -49, 38, 38, true);
                slotImages[i].preserveAspect = true; slotImages[i].raycastTarget = false;
                // Clearing the keys makes the next Refresh reload every slot sprite.
                slotImages[i].color = Color.white; slotImageKeys[i] = null;
                itemNames[i].enableAutoSizing = true; itemNames[i].fontSizeMin = 11; itemNames[i].fontSizeMax = 13;
            }
            // The cartridge and solar icons sit on the first and second slot centres.
            Move("Filter cartridge", inventoryRegion, 64, -49, 38, 26, true);
            Move("Solar panel inventory", inventoryRegion, 164, -49, 38, 26, true);

        controlsRegion = Region("Controls region", BottomRight, -40, 40, 292, 174);
        Caption(controlsRegion, "Controls caption", "УПРАВЛЕНИЕ", 20, -14, 250);
        var controls = Style("Controls", controlsRegion, 20, -40, 252, 98, 16, Muted, TextAlignmentOptions.TopLeft);
        controls.text = "<color=#FFB24D>SHIFT</color>   Струя кислорода\n<color=#FFB24D>ПРОБЕЛ</color>   Заряд прыжка\n<color=#FFB24D>Q</color>   Бросить / удержать\n<color=#FFB24D>TAB</color>   Планшет";
        controls.lineSpacing = 5;
        Style("Hatch control", controlsRegion, 20, -143, 252, 23, 14, Amber, TextAlignmentOptions.TopLeft);

        // The compass ticks, baseline, index and heading labels from Build are hidden, and a
        // HudCompass is built inside this region instead.
        compassRegion = Region("Navigation region", TopCenter, 0, -24, 560, 118);
        foreach (var image in GetComponentsInChildren<Image>(true))
            if (image.name == "Compass tick" || image.name == "Compass baseline" || image.name == "Heading index") image.gameObject.SetActive(false);
        heading.gameObject.SetActive(false);
        capsuleMarker.gameObject.SetActive(false);
        navigation = HudCompass.Create(compassRegion, font, ringSprite);

        interactionRegion = Region("Interaction region", BottomCenter, 0, 170, 640, 64);
        Style("Interaction", interactionRegion, 16, -10, 608, 44, 17, White, TextAlignmentOptions.Center);
        // Looks for a "Jump Charge" sibling under the HUD's parent and places it above the
        // interaction prompt.
        var meter = transform.parent.Find("Jump Charge") as RectTransform;
        if (meter) { meter.anchoredPosition = new Vector2(0, 210); meter.sizeDelta = new Vector2(220, 6); }
        SelectSlot(selectedSlot);
    }

        /// <summary>
        /// Finds a direct child by name or creates one with a CanvasGroup. The pivot equals the
        /// anchor, so the offset runs between matching corners: Vector2.one with -40,-40 puts the
        /// panel's top-right corner 40 px in from the screen's top-right. A translucent plate
        /// stretched to fill the region is added only if missing, as the first sibling so it draws
        /// behind the contents.
        /// </summary>
        RectTransform Region(string name, Vector2 anchor, float x, float y, float width, float height, bool plate = true)
        {
            var rect = transform.Find(name) as RectTransform;
            if (!rect) { rect = new GameObject(name, typeof(RectTransform), typeof(CanvasGroup)).GetComponent<RectTransform>(); rect.SetParent(transform, false); }
            rect.pivot = anchor; Place(rect, anchor, x, y, width, height);
            if (plate && !rect.Find("Plate"))
            {
                var plateObject = new GameObject("Plate", typeof(RectTransform), typeof(HudPlateGraphic));
                Graphic graphic = plateObject.GetComponent<HudPlateGraphic>(); graphic.color = new Color(.045f, .075f, .085f, .72f); graphic.raycastTarget = false;
                var plateRect = (RectTransform)plateObject.transform; plateRect.SetParent(rect, false); plateRect.anchorMin = Vector2.zero; plateRect.anchorMax = Vector2.one; plateRect.offsetMin = plateRect.offsetMax = Vector2.zero;
                plateRect.SetAsFirstSibling();
            }
            return rect;
        }

        /// <summary>
        /// Searches all descendants, inactive ones included, and returns the first name match in
        /// hierarchy order, or null. With duplicate names, only the first is ever used.
        /// </summary>
        RectTransform FindElement(string name)
        {
            foreach (var rect in GetComponentsInChildren<RectTransform>(true)) if (rect.name == name) return rect;
            return null;
        }
        /// <summary>
        /// Missing names are skipped silently.
        /// </summary>
        void Move(string name, Transform parent, float x, float y, float width, float height, bool center = false)
        { var rect = FindElement(name); if (rect) At(rect, parent, x, y, width, height, center); }

        /// <summary>
        /// Reparents without keeping world position and anchors to the parent's top-left. The pivot
        /// is top-left, or centre when center is set. For example, Slot 1 at 64,-49 with center
        /// puts its centre 64 px right of and 49 px below the region's top-left.
        /// </summary>
        static void At(RectTransform rect, Transform parent, float x, float y, float width, float height, bool center = false)
        { rect.SetParent(parent, false); rect.pivot = center ? Vector2.one * .5f : TopLeft; Place(rect, TopLeft, x, y, width, height); }

        /// <summary>
        /// Expects the named element to exist and carry a text component.
        /// </summary>
        TextMeshProUGUI Style(string name, Transform parent, float x, float y, float width, float height, int size, Color color, TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft)
        {
            var text = FindElement(name).GetComponent<TextMeshProUGUI>(); At(text.rectTransform, parent, x, y, width, height);
            text.fontSize = size; text.color = color; text.alignment = alignment;
            return text;
        }

        /// <summary>
        /// Resources.Load returns null for a missing asset, which leaves the icon without a sprite.
        /// </summary>
        void ResourceIcon(Transform parent, string name, string sprite, float x)
        {
            var found = FindElement(name);
            var image = found ? found.GetComponent<Image>() : Image(name, TopLeft, 0, 0, 36, 36, Color.white);
            At(image.rectTransform, parent, x, -33, 36, 36);
            image.sprite = Resources.Load<Sprite>("SupplyTablet/Icons/" + sprite);
            image.color = Color.white; image.preserveAspect = true; image.raycastTarget = false;
        }

        /// <summary>
        /// An existing caption keeps its current text. The text argument is used only when a new
        /// caption is created.
        /// </summary>
        void Caption(Transform parent, string name, string text, float x, float y, float width)
        {
            var found = FindElement(name);
            var caption = found ? found.GetComponent<TextMeshProUGUI>() : Label(name, text, TopLeft, 0, 0, width, 18, 11, Muted, TextAlignmentOptions.TopLeft);
            At(caption.rectTransform, parent, x, y, width, 18);
            caption.fontSize = 12; caption.characterSpacing = 2f; caption.outlineWidth = .08f;
            caption.fontStyle = FontStyles.Normal;
        }

        /// <summary>
        /// Loads the reticle and tank sprites from Resources and restyles elements matched by name.
        /// When ApplyLayout runs afterwards, its region placement replaces most of these positions.
        /// The final SelectSlot call matters because the idle and selected ring sprites are
        /// assigned only here; a SelectSlot call before this would set null ring sprites.
        /// </summary>
        public void ApplyHudStyle()
        {
            idleRingSprite = Resources.Load<Sprite>("ThrowReticle/Track");
            selectedRingSprite = Resources.Load<Sprite>("ThrowReticle/Fill");
            var tankShell = Resources.Load<Sprite>("ThrowReticle/TankShell");
            var tankValve = Resources.Load<Sprite>("ThrowReticle/TankValve");
            var tankLevel = Resources.Load<Sprite>("ThrowReticle/TankLevel");
            foreach (var image in GetComponentsInChildren<Image>(true))
            {
                switch (image.name)
                {
                    case "Mission ring": image.sprite = selectedRingSprite; image.color = Color.white; image.rectTransform.sizeDelta = Vector2.one * 72; break;
                    case "Tank shell": image.sprite = tankShell; image.color = Color.white; Place(image.rectTransform, BottomRight, -100, 113, 64, 112); break;
                    case "Tank cap": image.sprite = tankValve; image.color = Color.white; Place(image.rectTransform, BottomRight, -100, 181, 42, 32); break;
                    case "Tank interior": image.enabled = false; break;
                    // A vertical fill with origin 0 fills from the bottom, so Refresh's fillAmount
                    // lowers the level from the top.
                    case "Tank fill": image.sprite = tankLevel; image.type = UnityEngine.UI.Image.Type.Filled; image.fillMethod = UnityEngine.UI.Image.FillMethod.Vertical; image.fillOrigin = 0; image.fillAmount = 1; image.color = Amber; image.rectTransform.pivot = new Vector2(.5f, .5f); Place(image.rectTransform, BottomRight, -100, 112, 50, 96); break;
                }
            }
            foreach (var text in GetComponentsInChildren<TextMeshProUGUI>(true))
                switch (text.name)
                {
                    case "Controls": PlaceTopLabel(text, TopLeft, 76, -83, 312, 110); text.fontSize = 20; text.text = "<color=#FFB24D>SHIFT</color>  Струя\n<color=#FFB24D>ПРОБЕЛ</color>  Заряд прыжка\n<color=#FFB24D>Q</color>  Бросок с зарядом\n<color=#FFB24D>TAB</color>  Планшет"; break;
                    case "Hatch control": PlaceTopLabel(text, TopLeft, 76, -42, 312, 30); break;
                    case "Mission title": PlaceTopLabel(text, Vector2.one, -379, -43, 326, 29); break;
                    case "Current step": PlaceTopLabel(text, Vector2.one, -379, -79, 326, 72); break;
                    case "Oxygen title": Place(text.rectTransform, BottomRight, -249, 158, 206, 26); break;
                    case "Oxygen value": Place(text.rectTransform, BottomRight, -252, 111, 212, 53); break;
                    case "Suit status": Place(text.rectTransform, BottomRight, -315, 67, 338, 24); break;
                    case "Interaction": text.rectTransform.sizeDelta = new Vector2(720, 60); break;
                }
            for (var i = 0; i < rings.Length; i++)
            {
                rings[i].rectTransform.sizeDelta = new Vector2(98, 98);
                var name = itemNames[i];
                name.rectTransform.sizeDelta = new Vector2(104, 20); name.textWrappingMode = TextWrappingModes.NoWrap;
                name.overflowMode = TextOverflowModes.Ellipsis; name.enableAutoSizing = true;
                name.fontSizeMin = 11; name.fontSizeMax = 14;
            }
            SelectSlot(selectedSlot);
        }

        /// <summary>
        /// A top-left pivot and alignment make x and y the label's top-left corner relative to the
        /// given anchor.
        /// </summary>
        static void PlaceTopLabel(TextMeshProUGUI label, Vector2 anchor, float x, float y, float width, float height)
        {
            label.rectTransform.pivot = TopLeft; Place(label.rectTransform, anchor, x, y, width, height);
            label.alignment = TextAlignmentOptions.TopLeft;
        }
        /// <summary>
        /// Besides the throw reticle, this caches the economy and creates the supply labels if they
        /// are absent. The reticle is built once, guarded by throwMeter, and starts hidden;
        /// LateUpdate decides when it shows.
        /// </summary>
        void EnsureThrowMeter()
        {
            if (!economy) economy = FindAnyObjectByType<LunarEconomy>();
            if (!supplyBalance)
            {
                supplyBalance = Label("Supply balance", "", TopLeft, 252, -215, 352, 26, 18, Amber, TextAlignmentOptions.Left);
                supplyNotice = Label("Supply notice", "", TopLeft, 296, -248, 440, 34, 18, White, TextAlignmentOptions.Left);
            }
            if (throwMeter) return;
            var center = new Vector2(.5f, .5f);
            aimDot = Image("Throw aim dot", center, 0, 0, 4, 4, White);
            var track = Resources.Load<Sprite>("ThrowReticle/Track");
            var fill = Resources.Load<Sprite>("ThrowReticle/Fill");
            throwMeter = Image("Throw charge ring", center, 0, 0, 112, 112, Color.white, track).rectTransform;
            var fillImage = FirstPersonPlayer.MakeMeterImage("Throw strength", throwMeter, Color.white);
            Place(fillImage, center, 0, 0, 112, 112);
            throwFill = fillImage.GetComponent<Image>(); throwFill.sprite = fill;
            throwFill.type = UnityEngine.UI.Image.Type.Filled; throwFill.fillMethod = UnityEngine.UI.Image.FillMethod.Radial360;
            // The fill starts at the top and runs clockwise from empty.
            throwFill.fillOrigin = (int)UnityEngine.UI.Image.Origin360.Top; throwFill.fillClockwise = true; throwFill.fillAmount = 0;
            throwReady = new GameObject("Throw ready marks", typeof(RectTransform));
            throwReady.transform.SetParent(throwMeter, false);
            var readyColor = new Color32(255, 186, 103, 255);
            foreach (var side in new[] { Vector2.up, Vector2.right, Vector2.down, Vector2.left })
            {
                var tick = FirstPersonPlayer.MakeMeterImage("Ready tick", throwReady.transform, readyColor);
                // Each tick sits 51.52 px out along one axis, inside the ring's 56 px radius.
                // Ticks on the left and right are 5×2 and ticks on the top and bottom are 2×5, so
                // every tick points toward the centre.
                var normal = side * 51.52f; var horizontal = side.x != 0;
                Place(tick, center, normal.x, normal.y, horizontal ? 5 : 2, horizontal ? 2 : 5);
            }
            throwReady.SetActive(false); throwMeter.gameObject.SetActive(false); aimDot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Per-frame state push. A null keys argument skips digit selection. oxygen and prompt are
        /// dereferenced without checks. The optional trailing arguments fall back to the air-filter
        /// mission defaults when left null.
        /// </summary>
        public void Refresh(OxygenReserve oxygen, AirFilterMission mission, Transform eye, Keyboard keys, bool nearDoor, bool hatchOpen, bool refillEnabled, string prompt, Transform capsule, Transform panel = null, ShipPowerMission power = null, RightHandInventory equipment = null, string currentMission = null, string currentStep = null, string markerName = null)
        {
            if (keys != null)
            {
                if (keys.digit1Key.wasPressedThisFrame) SelectSlot(0);
                if (keys.digit2Key.wasPressedThisFrame) SelectSlot(1);
                if (keys.digit3Key.wasPressedThisFrame) SelectSlot(2);
            }
            throwInventory = equipment;
            if (equipment)
            {
                // The equipment's own selection is applied after the digit keys, so it wins within
                // the same frame.
                SelectSlot(equipment.Selected);
                for (var i = 0; i < itemNames.Length; i++) itemNames[i].text = equipment.SlotName(i);
            }
            // Fill ratio clamped to 0–1. For example, 15 out of a capacity of 100 gives .15; below
            // .2 it turns the fill and text red and shows "15%".
            var amount = Mathf.Clamp01(oxygen.Amount / oxygen.capacity);
            var color = amount < .2f ? (Color)new Color32(255, 99, 85, 255) : Amber;
            var fillImage = oxygenFill.GetComponent<Image>(); fillImage.fillAmount = amount; fillImage.color = color;
            oxygenValue.color = amount < .2f ? color : White;
            oxygenValue.SetText("{0:0}%", amount * 100f);
            // During a leak, PingPong(t·3, 1) swings the tint from white to red and back every
            // two-thirds of a second.
            if (BodyStatus) BodyStatus.color = oxygen.SuitLeak ? Color.Lerp(Color.white, new Color(1, .12f, .08f), Mathf.PingPong(Time.time * 3, 1)) : Color.white;
            // Priority: a leak while unpressurized, then thrusting, then the pressurized refill
            // state, then the default reserve text.
            oxygenState.text = oxygen.SuitLeak && !oxygen.Pressurized ? "АВАРИЯ · УТЕЧКА O2" : oxygen.Thrusting ? "СТРУЯ · РАСХОД O2" : oxygen.Pressurized ? (refillEnabled ? "ПОПОЛНЕНИЕ O2" : "ПОПОЛНЕНИЕ НЕДОСТУПНО") : "ЗАПАС СКАФАНДРА";
            // The power-mission titles apply only once the filter mission reports installed and a
            // power mission is given. Non-null currentMission and currentStep override both lines
            // afterwards.
            missionTitle.text = power && mission && mission.Installed ? (power.EngineChecked ? "ПРОВЕРИТЬ ДВИГАТЕЛЬ" : "ВОССТАНОВИТЬ ПИТАНИЕ") : "ВОССТАНОВИТЬ ВОЗДУХ";
            objective.text = power && mission && mission.Installed ? power.Goal : mission ? mission.HudStep(hatchOpen) : "";
            if (currentMission != null) missionTitle.text = currentMission;
            if (currentStep != null) objective.text = currentStep;
            if (missionNumber && director) missionNumber.text = director.CurrentMissionNumber.ToString("00");
            if (director)
            {
                // The radio is created lazily on first use and only when a director exists.
                if (!missionRadio) missionRadio = MissionRadio.Create(this, font);
                missionRadio.Observe(director, director.CurrentMissionNumber, power && power.FinalSystemsChecked);
            }
            // The standalone cartridge and panel icons are hidden every frame; the slot images
            // show carried parts instead.
            solarIcon.gameObject.SetActive(false); filterIcon.gameObject.SetActive(false);
            for (var i = 0; i < slotImages.Length; i++)
            {
                // Slot 0 shows the filter while the mission carries it, and slot 1 the solar panel
                // while power carries it. Otherwise the icon comes from the equipment's item in
                // that slot.
                var icon = i == 0 && mission && mission.Carrying ? "10-Filter" : i == 1 && power && power.Carrying ? "11-SolarPanel" : SlotIcon(equipment ? equipment.SlotItem(i) : null);
                if (!slotImages[i]) continue;
                // Reloads only on a key change. A null key clears the sprite.
                if (slotImageKeys[i] != icon) { slotImageKeys[i] = icon; slotImages[i].sprite = icon == null ? null : Resources.Load<Sprite>("SupplyTablet/Icons/" + icon); }
                slotImages[i].gameObject.SetActive(slotImages[i].sprite != null && icon != null);
                // These overwrite the names the equipment wrote earlier in this call.
                if (icon == "10-Filter") itemNames[i].text = "Фильтр";
                if (icon == "11-SolarPanel") itemNames[i].text = "Панель";
            }
            hatchKey.text = nearDoor ? (hatchOpen ? "F  Закрыть люк" : "F  Открыть люк") : "";
            action.text = prompt.Trim();
            if (interactionRegion) interactionRegion.anchoredPosition = new Vector2(0, 170);
            // The marker text comes from markerName if given, then the panel state, then the
            // capsule. The target is the panel if given, else the capsule only while the filter is
            // carried, else null.
            if (navigation) { var marker = !string.IsNullOrEmpty(markerName) ? markerName : panel ? (power && power.Carrying ? "УСТАНОВКА" : "ПАНЕЛЬ") : "КАПСУЛА"; navigation.Refresh(eye, panel ? panel : mission && mission.Carrying ? capsule : null, marker); }
        }

        /// <summary>
        /// Runs after other updates, so it reads the text Refresh wrote this frame.
        /// </summary>
        void LateUpdate()
        {
            if (saveLabel)
            {
                var noticeVisible = Time.unscaledTime < saveNoticeUntil;
                saveLabel.gameObject.SetActive(noticeVisible); saveSpinner.gameObject.SetActive(noticeVisible && !saveError);
                // For example, 1.5 s left counts as saving and 0.5 s left as saved.
                var saving = saveNoticeUntil - Time.unscaledTime > .8f;
                saveLabel.text = saveError ? "ОШИБКА СОХРАНЕНИЯ" : saving ? "СОХРАНЕНИЕ…" : "СОХРАНЕНО";
                // Turns the spinner clockwise at 200 degrees per second of unscaled time.
                if (saving) saveSpinner.rectTransform.Rotate(0, 0, -200 * Time.unscaledDeltaTime);
            }
            if (!tablet) tablet = FindAnyObjectByType<SupplyTablet>();
            var tabletOpen = tablet && tablet.IsOpen;
            if (missionRegion) missionRegion.gameObject.SetActive(!tabletOpen);
            if (compassRegion) compassRegion.gameObject.SetActive(!tabletOpen);
            if (inventoryRegion) inventoryRegion.gameObject.SetActive(!tabletOpen);
            // The region is 146 px tall without a hatch prompt and 174 px with one, leaving room
            // for the extra line.
            if (controlsRegion) { controlsRegion.gameObject.SetActive(!tabletOpen); controlsRegion.sizeDelta = new Vector2(292, string.IsNullOrEmpty(hatchKey.text) ? 146 : 174); }
            if (suitRegion) suitRegion.gameObject.SetActive(!tabletOpen);
            if (compactSuitRegion) compactSuitRegion.gameObject.SetActive(tabletOpen);
            if (compactOxygen) { compactOxygen.text = oxygenValue.text; compactOxygen.color = oxygenValue.color; }
            if (economy && supplyBalance)
            {
                supplyBalance.SetText("×{0}", economy.RawIron);
                if (ingotBalance) ingotBalance.SetText("×{0}", economy.Ingots);
                supplyNotice.text = economy.Status;
                if (deliveryRegion) deliveryRegion.gameObject.SetActive(!string.IsNullOrWhiteSpace(supplyNotice.text));
                if (deliveryProgress)
                {
                    deliveryProgress.gameObject.SetActive(economy.DeliveryBusy);
                    // Divides by at least 6 s so short catalog times don't make the bar jump. With
                    // a 10 s delivery and 4 s left the progress is .6, giving 165.6 px. With a 3 s
                    // catalog time and 1.5 s left the divisor is 6, so the progress is .75 and the
                    // bar is 207 px.
                    var progress = 1 - Mathf.Clamp01(economy.DeliverySecondsRemaining / Mathf.Max(6, economy.Catalog.deliverySeconds));
                    deliveryProgress.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 276 * progress);
                }
            }
            if (!throwMeter) return;
            var visible = throwInventory && throwInventory.ShowThrowCharge;
            throwMeter.gameObject.SetActive(visible);
            // The aim dot shows whenever the tablet is closed and either no director exists or it
            // reports first-person view, whether or not a throw is charging.
            aimDot.gameObject.SetActive(!tabletOpen && (!director || director.FirstPersonView));
            if (action) action.gameObject.SetActive(!visible);
            if (interactionRegion) interactionRegion.gameObject.SetActive(!visible && !tabletOpen && !string.IsNullOrWhiteSpace(action.text));
            if (!visible) return;
            // Approximately tolerates float error. At full charge the fill snaps to 1 and the four
            // ready ticks appear.
            var charge = throwInventory.ThrowCharge01; var ready = Mathf.Approximately(charge, 1);
            throwFill.fillAmount = ready ? 1 : charge;
            throwReady.SetActive(ready);
        }

        /// <summary>
        /// Ore and ingot material are checked before the supply id. Tank and battery icons switch
        /// to their full variants above .001 charge. Any other item maps to the pickaxe icon if it
        /// can mine iron, or to null.
        /// </summary>
        static string SlotIcon(CarryableItem item)
        {
            if (!item) return null;
            if (item.material == IronMaterial.Ore) return "12-IronOre";
            if (item.material == IronMaterial.Ingot) return "13-IronIngot";
            return item.supplyItem switch
            {
                SupplyItemId.Furnace => "01-Furnace",
                SupplyItemId.MethaneTank => item.charge > .001f ? "15-CH4-Full" : "02-CH4",
                SupplyItemId.OxygenTank => item.charge > .001f ? "14-O2-Full" : "03-O2",
                SupplyItemId.Drill => "04-Drill",
                SupplyItemId.Battery => item.charge > .001f ? "16-Battery-Full" : "05-Battery",
                SupplyItemId.Platform => "06-Platform",
                SupplyItemId.ChargingStation => "07-Charging-Station",
                SupplyItemId.Hammer => "08-Hammer",
                SupplyItemId.Medkit => "17-Medkit",
                _ => item.canMineIron ? "09-Pickaxe" : null
            };
        }

        /// <summary>
        /// The index is not clamped. A value outside 0–2 highlights no ring, and the unselected
        /// rings are drawn at 38% alpha.
        /// </summary>
        public void SelectSlot(int index)
        {
            selectedSlot = index;
            for (var i = 0; i < rings.Length; i++)
            {
                var selected = i == selectedSlot;
                rings[i].sprite = selected ? selectedRingSprite : idleRingSprite;
                rings[i].color = selected ? Color.white : new Color(1, 1, 1, .38f);
                if (slotKeys[i]) slotKeys[i].color = selected ? Amber : Muted;
                if (itemNames[i]) itemNames[i].color = selected ? White : Muted;
            }
        }

        /// <summary>
        /// Relies on FirstPersonPlayer.MakeMeterImage returning a RectTransform, parented to the
        /// HUD root, that carries an Image.
        /// </summary>
        Image Image(string name, Vector2 anchor, float x, float y, float width, float height, Color color, Sprite sprite = null)
        {
            var rect = FirstPersonPlayer.MakeMeterImage(name, transform, color); Place(rect, anchor, x, y, width, height);
            var image = rect.GetComponent<Image>(); image.sprite = sprite; return image;
        }

        /// <summary>
        /// New labels are bold with a thick ink outline. ApplyLayout later switches all of them to
        /// normal weight with a thinner outline.
        /// </summary>
        TextMeshProUGUI Label(string name, string text, Vector2 anchor, float x, float y, float width, float height, int size, Color color, TextAlignmentOptions alignment)
        {
            var labelObject = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            var label = labelObject.GetComponent<TextMeshProUGUI>(); label.rectTransform.SetParent(transform, false);
            Place(label.rectTransform, anchor, x, y, width, height); label.font = font;
            label.fontSize = size; label.fontStyle = FontStyles.Bold; label.color = color; label.alignment = alignment;
            label.text = text; label.raycastTarget = false;
            label.outlineColor = Ink; label.outlineWidth = .22f;
            return label;
        }

        /// <summary>
        /// With a single anchor point, sizeDelta is the element's actual size.
        /// </summary>
        static void Place(RectTransform rect, Vector2 anchor, float x, float y, float width, float height)
        {
            rect.anchorMin = rect.anchorMax = anchor;
            rect.anchoredPosition = new Vector2(x, y); rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// Destroys the generated ring only when this instance created it during play. Assets
        /// created in edit mode are left alone.
        /// </summary>
        void OnDestroy()
        {
            if (!ownsRing || !Application.isPlaying) return;
            if (ringSprite) Destroy(ringSprite);
            if (ringTexture) Destroy(ringTexture);
        }
    }
}
