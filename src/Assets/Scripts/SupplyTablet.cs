/*
 * Builds a hand-held shop device that is parented to the player camera and drawn only by an
 * overlay camera on its own layer. Create checks the economy catalog, the model resource and the
 * layer. Initialize then aligns the model so its display faces the camera, builds a world-space
 * canvas with one card per product, and stacks the overlay camera onto the player camera. Each
 * frame an outside caller passes keyboard state to ReadInput, which opens, closes, browses or
 * sends orders to the economy. LateUpdate then refreshes the shop visuals and animates the lift.
 * OnDestroy undoes the camera changes and frees the generated textures and material.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace MissionMoon
{
    // Hand-held supply catalog: Tab raises the display, left/right browse the
    // product cards, Enter or the Order button orders the highlighted product.
    public sealed class SupplyTablet : MonoBehaviour
    {
        /// <summary>
        /// Loaded through Resources.Load, so the asset must sit under a Resources folder at this
        /// relative path.
        /// </summary>
        const string ModelPath = "SupplyTablet/SupplyTablet";
        const string LayerName = "TabletView";
        /// <summary>
        /// Canvas design units: every Place call below measures x and y from the top-left corner in
        /// these units, with y growing downward.
        /// </summary>
        const float ScreenWidth = 1000f, ScreenHeight = 586f;
        const float ContentScale = 0.92f, CardWidth = 940f, MaxCardHeight = 52f;
        static readonly Color ScreenColor = new Color32(13, 30, 35, 255);
        static readonly Color PanelColor = new Color32(25, 47, 52, 255);
        static readonly Color FocusColor = new Color32(43, 70, 68, 255);
        static readonly Color Accent = new Color32(255, 172, 91, 255);
        static readonly Color Pale = new Color32(246, 238, 218, 255);
        static readonly Color Muted = new Color32(167, 192, 189, 255);
        const float HoverScale = 1.016f;

        LunarEconomy economy;
        /// <summary>
        /// Parallel arrays indexed by catalog product index, all sized in Initialize and filled in
        /// BuildScreen.
        /// </summary>
        Image[] rows, highlights, orderButtons;
        Camera playerCamera, deviceCamera;
        Transform pivot;
        UniversalAdditionalCameraData cameraData;
        TMP_FontAsset font;
        Material displayFont;
        Texture2D casingWear, displayGrain;
        TextMeshProUGUI walletLabel, ingotWalletLabel, orderStatus;
        SupplyCatalog Catalog => economy.Catalog;
        /// <summary>
        /// -1 means none. hoveredCard and hoveredOrder are recomputed on every pointer read,
        /// pressedOrder arms a button on mouse down, and clickedOrder shows press feedback until
        /// orderFeedbackUntil.
        /// </summary>
        int hoveredCard = -1, hoveredOrder = -1, pressedOrder = -1, clickedOrder = -1;
        /// <summary>
        /// progress runs from 0 (lowered and hidden) to 1 (fully raised) and drives both visibility
        /// and the lift pose.
        /// </summary>
        float progress, orderFeedbackUntil;
        int selection, layer, layerMask;
        /// <summary>
        /// Records whether the player camera drew this layer before SetupCamera removed it, so
        /// OnDestroy restores only what was there.
        /// </summary>
        bool cameraPreviouslySawLayer;
        public bool IsOpen { get; private set; }

        internal static SupplyTablet Create(Camera camera, TMP_FontAsset typeface)
        {
            // Every failure path logs an error and returns null, so callers must null-check the
            // result.
            var owner = Object.FindAnyObjectByType<LunarEconomy>();
            if (!owner || !owner.Catalog || owner.Catalog.products.Length == 0)
            {
                Debug.LogError("Supply tablet requires a configured LunarEconomy catalog.");
                return null;
            }

            var model = Resources.Load<GameObject>(ModelPath);
            int viewLayer = LayerMask.NameToLayer(LayerName);
            if (!model || viewLayer < 0)
            {
                Debug.LogError("Supply tablet requires its model and the TabletView layer.");
                return null;
            }

            // The rig is a child of the camera with local coordinates kept, so the device follows
            // the view.
            var rig = new GameObject("Supply tablet");
            rig.transform.SetParent(camera.transform, false);
            var tablet = rig.AddComponent<SupplyTablet>();
            // If the model lacks its screen markers, the half-built rig is destroyed instead of
            // being left in the scene.
            if (tablet.Initialize(camera, typeface, model, viewLayer, owner)) return tablet;
            Object.Destroy(rig);
            return null;
        }

        bool Initialize(Camera camera, TMP_FontAsset typeface, GameObject model,
            int viewLayer, LunarEconomy owner)
        {
            economy = owner;
            rows = new Image[Catalog.products.Length];
            highlights = new Image[Catalog.products.Length];
            orderButtons = new Image[Catalog.products.Length];
            playerCamera = camera;
            font = typeface;
            layer = viewLayer;
            layerMask = 1 << layer;

            pivot = new GameObject("Tablet lift").transform;
            pivot.SetParent(transform, false);
            var housing = Object.Instantiate(model, pivot).transform;
            housing.name = "Supply terminal and glove";

            var center = housing.Find("DisplayCenter");
            var right = housing.Find("DisplayRight");
            var top = housing.Find("DisplayTop");
            if (!center || !right || !top)
            {
                Debug.LogError("Supply tablet model is missing its screen markers.");
                return false;
            }

            // These are vectors from the display centre marker to its right and top markers, in
            // pivot space. The right marker is taken to be at the edge, since BuildScreen receives
            // twice this length as the full width.
            var screenX = pivot.InverseTransformVector(right.position - center.position);
            var screenY = pivot.InverseTransformVector(top.position - center.position);
            // The forward axis is the screen normal (screenX × screenY) and the up axis is
            // screenY, so the derived right axis is screenX. Applying the inverse turns the
            // housing so its display lies in the pivot's X-Y plane, with right along +X and up
            // along +Y.
            var stored = Quaternion.LookRotation(Vector3.Cross(screenX, screenY), screenY);
            housing.localRotation = Quaternion.Inverse(stored) * housing.localRotation;
            // This reads the centre marker after the rotation, then shifts the housing so the
            // display centre sits exactly at the pivot origin. Reordering these two steps would
            // leave the screen off-centre.
            housing.localPosition -= pivot.InverseTransformPoint(center.position);
            foreach (var renderer in housing.GetComponentsInChildren<Renderer>())
            {
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
            ApplyCasingWear(housing);

            // Gives the canvas its real-world width. For example, a half-width of 0.15 gives 0.3,
            // which BuildScreen turns into a canvas scale of 0.0003.
            BuildScreen(screenX.magnitude * 2f);
            // Runs after BuildScreen so the canvas and all its children, including inactive ones,
            // also move onto the tablet layer.
            foreach (var item in pivot.GetComponentsInChildren<Transform>(true)) item.gameObject.layer = layer;
            // Must follow BuildScreen, because SetupCamera looks up the "Catalog screen" canvas by
            // name.
            SetupCamera();
            SetVisible(false);
            return true;
        }

        void SetupCamera()
        {
            var camObj = new GameObject("Tablet overlay camera");
            camObj.transform.SetParent(transform, false);
            deviceCamera = camObj.AddComponent<Camera>();
            // Stays off until SetVisible(true); ReadPointer treats a disabled camera as "no
            // pointer input".
            deviceCamera.enabled = false;
            deviceCamera.cullingMask = layerMask;
            // The clip range is kept tight around the device held just in front of the view.
            deviceCamera.nearClipPlane = 0.025f;
            deviceCamera.farClipPlane = 3f;
            deviceCamera.allowHDR = playerCamera.allowHDR;

            var data = deviceCamera.GetUniversalAdditionalCameraData();
            data.renderType = CameraRenderType.Overlay;
            data.renderPostProcessing = false;
            data.renderShadows = false;
            cameraData = playerCamera.GetUniversalAdditionalCameraData();
            // A URP overlay camera renders only while it is in a base camera's stack. It is added
            // here and removed in OnDestroy.
            cameraData.cameraStack.Add(deviceCamera);
            cameraPreviouslySawLayer = (playerCamera.cullingMask & layerMask) != 0;
            // Takes the layer out of the player camera so the tablet is drawn only by the overlay
            // camera.
            playerCamera.cullingMask &= ~layerMask;
            pivot.Find("Catalog screen").GetComponent<Canvas>().worldCamera = deviceCamera;

            var lightObj = new GameObject("Tablet key light");
            lightObj.transform.SetParent(transform, false);
            lightObj.transform.localPosition = new Vector3(-0.45f, 0.48f, 0.03f);
            var keyLight = lightObj.AddComponent<Light>();
            keyLight.type = LightType.Point;
            keyLight.range = 1.7f;
            keyLight.intensity = 0.65f;
            // The culling mask limits this point light to the tablet layer, so it lights only the
            // device.
            keyLight.cullingMask = layerMask;
        }

        /// <summary>
        /// Tab toggles the device, Escape only closes it, and A/D or the arrow keys browse with
        /// wrap-around. Passing canOpen false forces a close. Returns true when the tablet was open
        /// at the start of the call or is open now.
        /// </summary>
        internal bool ReadInput(Keyboard keys, bool canOpen)
        {
            bool wasOpen = IsOpen;
            if (!canOpen) Close();
            else if (keys != null)
            {
                if (keys.tabKey.wasPressedThisFrame)
                {
                    if (IsOpen) Close();
                    else
                    {
                        IsOpen = true;
                        // The cursor is freed for clicking cards; Close locks it again.
                        Cursor.lockState = CursorLockMode.None;
                        Cursor.visible = true;
                    }
                }
                else if (IsOpen && keys.escapeKey.wasPressedThisFrame) Close();
                else if (IsOpen)
                {
                    // Select wraps, so pressing left on the first card jumps to the last.
                    if (keys.leftArrowKey.wasPressedThisFrame || keys.aKey.wasPressedThisFrame) Select(selection - 1);
                    if (keys.rightArrowKey.wasPressedThisFrame || keys.dKey.wasPressedThisFrame) Select(selection + 1);
                    ReadPointer(Mouse.current, keys.enterKey.wasPressedThisFrame);
                }
            }
            // Closing with Tab still returns true for that frame, because wasOpen was captured
            // first.
            return wasOpen || IsOpen;
        }

        void ReadPointer(Mouse mouse, bool confirmSelection)
        {
            hoveredCard = -1;
            hoveredOrder = -1;
            // While the app is unfocused or the overlay camera is off, pointer state is cleared
            // and even Enter places no order.
            if (!Application.isFocused || !deviceCamera.enabled) { pressedOrder = -1; return; }
            if (mouse != null)
            {
                Vector2 point = mouse.position.ReadValue();
                // The first card containing the pointer wins, and the order button is tested only
                // inside that card.
                for (int i = 0; i < rows.Length; i++)
                {
                    if (!RectTransformUtility.RectangleContainsScreenPoint(
                        rows[i].rectTransform, point, deviceCamera)) continue;
                    hoveredCard = i;
                    if (RectTransformUtility.RectangleContainsScreenPoint(
                        orderButtons[i].rectTransform, point, deviceCamera)) hoveredOrder = i;
                    break;
                }
                // A press arms whichever order button is under the pointer (or -1) and selects the
                // card it lands on.
                if (mouse.leftButton.wasPressedThisFrame)
                {
                    pressedOrder = hoveredOrder;
                    if (hoveredCard >= 0) Select(hoveredCard);
                }
            }
            // Enter orders the current selection and disarms any pending mouse press, so one frame
            // cannot submit twice.
            if (confirmSelection) { pressedOrder = -1; SubmitOrder(selection); }
            else if (mouse != null && mouse.leftButton.wasReleasedThisFrame)
            {
                // A mouse order fires only when press and release land on the same button. For
                // example, pressing on card 2's button and releasing over card 3 gives armed 2 ≠
                // hovered 3, so nothing is ordered.
                int armed = pressedOrder;
                pressedOrder = -1;
                if (armed >= 0 && armed == hoveredOrder) { Select(armed); SubmitOrder(armed); }
            }
            else if (mouse == null || !mouse.leftButton.isPressed) pressedOrder = -1;
        }

        void SubmitOrder(int index)
        {
            // Feedback starts whether or not the order succeeds. The result reaches the screen
            // through economy.Status in UpdateShop.
            clickedOrder = index;
            // Unscaled time keeps the 0.16 s press flash working even when the time scale is zero.
            orderFeedbackUntil = Time.unscaledTime + 0.16f;
            economy.TryOrder(index);
        }

        void UpdateShop()
        {
            walletLabel.text = "×" + economy.RawIron;
            ingotWalletLabel.text = "×" + economy.Ingots;
            // The economy's own status takes priority. Only when it is empty does the hovered
            // button's CanOrder message appear.
            var message = economy.Status;
            if (IsOpen && hoveredOrder >= 0 && string.IsNullOrEmpty(message))
                economy.CanOrder(hoveredOrder, out message);
            orderStatus.text = message;
            for (int i = 0; i < rows.Length; i++)
            {
                bool hovered = IsOpen && i == hoveredCard;
                var rowColor = i == selection ? FocusColor : PanelColor;
                // A hovered row tints 16% toward Muted on top of its focus or panel colour.
                rows[i].color = hovered ? Color.Lerp(rowColor, Muted, 0.16f) : rowColor;
                bool available = economy.CanOrder(i, out _);
                bool orderHovered = IsOpen && i == hoveredOrder;
                // The pressed look shows while the armed button is held under the pointer, or
                // during the click flash. It darkens 23% toward the screen colour; hover alone
                // lightens 45% toward Pale, and unavailable products start 18% faded toward the
                // panel colour.
                bool anyPress = IsOpen && ((orderHovered && i == pressedOrder)
                    || (i == clickedOrder && Time.unscaledTime < orderFeedbackUntil));
                var buttonColor = available ? Accent : Color.Lerp(Accent, PanelColor, 0.18f);
                if (anyPress) buttonColor = Color.Lerp(buttonColor, ScreenColor, 0.23f);
                else if (orderHovered) buttonColor = Color.Lerp(buttonColor, Pale, 0.45f);
                orderButtons[i].color = buttonColor;
                var target = rows[i].rectTransform;
                // This moves at 0.22 scale units per second, so a hovered card grows from 1 to
                // 1.016 in about 0.073 s.
                float scale = Mathf.MoveTowards(target.localScale.x, hovered ? HoverScale : 1f,
                    0.22f * Time.unscaledDeltaTime);
                target.localScale = new Vector3(scale, scale, 1f);
            }
        }

        internal void Close()
        {
            // Repeat calls do nothing, and all pointer state is cleared so no armed press survives
            // reopening.
            if (!IsOpen) return;
            IsOpen = false;
            hoveredCard = hoveredOrder = pressedOrder = clickedOrder = -1;
            // The cursor is re-locked and hidden only when the app has focus. Otherwise it stays
            // free and visible.
            Cursor.lockState = Application.isFocused ? CursorLockMode.Locked : CursorLockMode.None;
            Cursor.visible = !Application.isFocused;
        }

        internal void ResetView()
        {
            Close();
            // Zeroing progress hides the device at once instead of animating it down.
            progress = 0f;
            if (deviceCamera) SetVisible(false);
        }

        void LateUpdate()
        {
            if (!deviceCamera) return;
            // Runs before progress is stepped, so the shop is refreshed on every frame of the
            // closing animation as well.
            if (IsOpen || progress > 0f) UpdateShop();

            // Opening takes 0.26 s and closing 0.19 s of unscaled time.
            float speed = Time.unscaledDeltaTime / (IsOpen ? 0.26f : 0.19f);
            progress = Mathf.MoveTowards(progress, IsOpen ? 1f : 0f, speed);
            // Once fully lowered, the model is deactivated and the overlay camera disabled.
            if (progress <= 0f) { SetVisible(false); return; }

            float fieldOfView = playerCamera.fieldOfView;
            // The overlay copies the base camera's field of view and viewport, so both views line
            // up.
            deviceCamera.fieldOfView = fieldOfView;
            deviceCamera.rect = playerCamera.rect;
            float halfHeight = Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            // These are the distances at which a 0.39-tall view fills 70% of the view height, or a
            // 0.67-wide view fills 84% of its width. The larger one makes both fit. At 60° FOV and
            // 16:9, halfHeight ≈ 0.577, giving 0.483 versus 0.389, so 0.483 is used.
            float distanceForHeight = 0.39f / (2f * halfHeight * 0.7f);
            float distanceForWidth = 0.67f / (2f * halfHeight * playerCamera.aspect * 0.84f);
            float openDistance = Mathf.Max(distanceForHeight, distanceForWidth);
            float lift = progress - 1f;
            // With l = progress - 1, opening follows 1 + l²(2.25l + 1.25): 0 at progress 0, 1 at
            // progress 1, and about 1.032 at progress 0.8, a slight overshoot. Closing uses
            // SmoothStep without overshoot. The unclamped Lerp and Slerp let the overshoot show.
            float raised = IsOpen ? 1f + lift * lift * (2.25f * lift + 1.25f)
                : Mathf.SmoothStep(0f, 1f, progress);
            // The lowered pose sits down and to the right at 88% of the distance. The raised pose
            // sits almost centred at openDistance.
            pivot.localPosition = Vector3.LerpUnclamped(
                new Vector3(0.16f, -0.61f, openDistance * 0.88f),
                new Vector3(0.014f, 0.006f, openDistance), raised);
            pivot.localRotation = Quaternion.SlerpUnclamped(
                Quaternion.Euler(29f, -22f, -18f),
                Quaternion.Euler(4f, -5f, 1f), raised);
            SetVisible(true);
        }

        void SetVisible(bool visible)
        {
            // State changes only when it differs, so calling this every frame costs little.
            if (pivot.gameObject.activeSelf != visible) pivot.gameObject.SetActive(visible);
            if (deviceCamera.enabled != visible) deviceCamera.enabled = visible;
        }

        void OnDestroy()
        {
            Close();
            Destroy(displayFont);
            Destroy(casingWear);
            Destroy(displayGrain);
            // The camera is removed from the stack only if both cameras still exist, since either
            // may already be destroyed.
            if (cameraData && deviceCamera) cameraData.cameraStack.Remove(deviceCamera);
            // The player camera gets the layer back only if it had it before SetupCamera.
            if (playerCamera && cameraPreviouslySawLayer) playerCamera.cullingMask |= layerMask;
        }

        void ApplyCasingWear(Transform housing)
        {
            // Low frequency, repeatable grime on the casing materials.
            casingWear = new Texture2D(128, 128, TextureFormat.RGBA32, true)
            { name = "Tablet dust and wear", wrapMode = TextureWrapMode.Repeat };
            var pixels = new Color[128 * 128];
            for (int v = 0; v < 128; v++)
                for (int u = 0; u < 128; u++)
                {
                    // Three noise layers mix here: broad dust (0.046 per texel), fine abrasion
                    // (0.63), and streaky fingerprints from skewed coordinates. Fingerprints
                    // appear only where their noise lies between 0.63 and 0.80.
                    float dust = Mathf.PerlinNoise(u * 0.046f, v * 0.046f);
                    float abrasion = Mathf.PerlinNoise(u * 0.63f, v * 0.63f);
                    float fingerprints = Mathf.SmoothStep(
                        0f, 1f, Mathf.InverseLerp(0.63f, 0.80f,
                        Mathf.PerlinNoise(u * 0.42f + v * 0.18f, v * 0.034f)));
                    // Shade starts at 0.68 and can sum to 1.18, which Clamp01 caps at 1. Green and
                    // blue are scaled to 98% and 94% for a warm tint.
                    float shade = Mathf.Clamp01(0.68f + 0.21f * dust
                        + 0.14f * abrasion + 0.15f * fingerprints);
                    pixels[v * 128 + u] = new Color(shade, shade * 0.98f, shade * 0.94f);
                }
            casingWear.SetPixels(pixels);
            // This builds mipmaps and drops the CPU-side copy, so the pixels cannot be read back
            // afterward.
            casingWear.Apply(true, true);
            var block = new MaterialPropertyBlock();
            // Property blocks are set per renderer and per material slot, so the shared material
            // assets themselves are not edited.
            foreach (var renderer in housing.GetComponentsInChildren<MeshRenderer>())
                for (int m = 0; m < renderer.sharedMaterials.Length; m++)
                {
                    var material = renderer.sharedMaterials[m];
                    // Only slots using one of these five casing materials get the wear texture.
                    // Every other slot is left untouched.
                    if (!material || material.name != "Tablet_Ivory"
                        && material.name != "Tablet_Orange"
                        && material.name != "Tablet_Graphite" && material.name != "Tablet_Teal"
                        && material.name != "Tablet_Metal") continue;
                    // Clearing and then reading the slot's block keeps any existing overrides
                    // while adding the base map and smoothness.
                    block.Clear();
                    renderer.GetPropertyBlock(block, m);
                    block.SetTexture("_BaseMap", casingWear);
                    block.SetFloat("_Smoothness", 0.24f);
                    renderer.SetPropertyBlock(block, m);
                }
        }

        void AddDisplayGrain(RectTransform screen)
        {
            // A small repeating scanline pattern plus a radial glare and noise
            // over the whole display.
            displayGrain = new Texture2D(128, 512, TextureFormat.RGBA32, false)
            { name = "Tablet scanlines and glass", wrapMode = TextureWrapMode.Clamp,
              filterMode = FilterMode.Bilinear };
            var pixels = new Color[128 * 512];
            for (int v = 0; v < 512; v++)
                for (int u = 0; u < 128; u++)
                {
                    // This maps texel centres to -1..1 on both axes.
                    float x = u / 127f * 2f - 1f, y = v / 511f * 2f - 1f;
                    // SmoothStep eases from 0 to 0.18 as 0.5(x²+y²) goes from 0 to 1, so glare is
                    // zero at the centre and 0.18 at the corners.
                    float glare = Mathf.SmoothStep(0f, 0.18f, 0.5f * (x * x + y * y));
                    // Every fourth texel row is a stronger scanline, with alpha 0.12 against 0.015
                    // elsewhere.
                    float line = v % 4 == 0 ? 0.12f : 0.015f;
                    float wear = Mathf.PerlinNoise(u * 0.81f, v * 0.72f) * 0.07f;
                    // The colour is near-black throughout; the pattern lives entirely in alpha.
                    pixels[v * 128 + u] = new Color(0.04f, 0.045f, 0.052f, glare + line + wear);
                }
            displayGrain.SetPixels(pixels);
            displayGrain.Apply(false, true);
            var overlay = new GameObject("Display scanlines", typeof(RectTransform), typeof(RawImage));
            // The texture is stretched over the full 1000×586 display, and raycasts are off so it
            // never blocks anything.
            Place(overlay, screen, 0f, 0f, ScreenWidth, ScreenHeight);
            var image = overlay.GetComponent<RawImage>();
            image.texture = displayGrain;
            image.raycastTarget = false;
        }

        void BuildScreen(float width)
        {
            var canvas = new GameObject("Catalog screen", typeof(RectTransform), typeof(Canvas));
            var root = (RectTransform)canvas.transform;
            root.SetParent(pivot, false);
            root.sizeDelta = new Vector2(ScreenWidth, ScreenHeight);
            // The canvas is nudged a little along -Z, toward the camera side, so it sits just off
            // the display surface.
            root.localPosition = new Vector3(0f, 0f, -0.0007f);
            root.localScale = Vector3.one * (width / ScreenWidth);
            canvas.GetComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            // A private copy of the font material, so the softness change does not touch the
            // shared asset. It is destroyed in OnDestroy.
            displayFont = new Material(font.material);
            displayFont.SetFloat("_OutlineSoftness", 0.12f);

            Panel(root, "Display background", 0, 0, ScreenWidth, ScreenHeight, ScreenColor);
            var content = new GameObject("Catalog content", typeof(RectTransform));
            // The margin is 0.04, giving an offset of 40 × 23.44 units. With 0.92 scale the
            // 920×539 content stays centred on the display.
            const float contentMargin = (1f - ContentScale) * 0.5f;
            var screen = Place(content, root, ScreenWidth * contentMargin,
                ScreenHeight * contentMargin, ScreenWidth, ScreenHeight);
            screen.localScale = new Vector3(ContentScale, ContentScale, 1f);
            Panel(screen, "Header line", 34, 111, 932, 2, FocusColor);

            // Header: title on the left (with the delivery icon), currency on the right.
            var deliveryIcon = Panel(screen, "Lunar delivery icon", 33, 24, 29, 29, Color.white);
            deliveryIcon.sprite = Resources.Load<Sprite>("SupplyTablet/Icons/21-Delivery");
            deliveryIcon.preserveAspect = true;
            Label(screen, "Network", "ЛУННАЯ ДОСТАВКА", 72, 25, 533, 31, 21, Accent,
                TextAlignmentOptions.Left);
            Label(screen, "Title", "Магазин", 34, 51, 620, 58, 44, Pale, TextAlignmentOptions.Left);
            PaymentIcon(screen, "Ore balance icon", IronMaterial.Ore, 656, 59, 42);
            walletLabel = Label(screen, "Currency", "", 703, 54, 78, 52, 25, Pale, TextAlignmentOptions.Left);
            PaymentIcon(screen, "Ingot balance icon", IronMaterial.Ingot, 795, 59, 42);
            ingotWalletLabel = Label(screen, "Metal currency", "", 842, 54, 123, 52, 25, Pale, TextAlignmentOptions.Left);
            Label(screen, "Catalog", "КАТАЛОГ  /  ОРБИТАЛЬНАЯ ДОСТАВКА", 36, 114, 550, 24, 17, Muted,
                TextAlignmentOptions.Left);

            // The pitch is shared, so fit every product inside the same window
            // between header and footer.
            float pitch = Mathf.Min(MaxCardHeight, 384f / Catalog.products.Length - 4f);
            for (int i = 0; i < Catalog.products.Length; i++)
            {
                var item = Catalog.products[i];
                string icon = ProductIcon(item.id);
                float y = 143f + (pitch + 4f) * i;
                rows[i] = Panel(screen, item.title, 30, y, CardWidth, pitch, PanelColor);
                var card = rows[i].rectTransform;
                // The pivot moves to the card centre so hover scaling grows from the middle. The
                // 470 (half of CardWidth) and half-pitch shift put the rect back where Place left
                // it.
                card.pivot = new Vector2(0.5f, 0.5f);
                card.anchoredPosition += new Vector2(470f, -pitch * 0.5f);
                highlights[i] = Panel(card, "Selection bar", 0, 0, 4, pitch, Accent);
                Panel(card, "Icon background", 12, 3, 63, pitch - 6, ScreenColor);
                var artwork = new GameObject("Product icon", typeof(RectTransform), typeof(Image));
                // The square icon is pitch - 2 wide, with its centre at x = 42.5 inside the dark
                // backing that spans 12..75.
                Place(artwork, card, (87f - pitch) * 0.5f, 1, pitch - 2, pitch - 2);
                var image = artwork.GetComponent<Image>();
                // A product with no mapped icon gets a null sprite. The image is then disabled and
                // the text mark drawn in its place.
                image.sprite = icon == null ? null : Resources.Load<Sprite>("SupplyTablet/Icons/" + icon);
                image.preserveAspect = true;
                image.raycastTarget = false;
                image.enabled = image.sprite != null;
                if (!image.sprite) Label(card, "Product mark", item.mark, 12, 3, 63, pitch - 6, 20,
                    Accent, TextAlignmentOptions.Center);
                Label(card, "Product name", item.title, 88, 0, 488, pitch, 27, Pale, TextAlignmentOptions.Left);
                PaymentIcon(card, "Price resource icon", item.payment, 600, 1, pitch - 2);
                Label(card, "Price", "×" + item.price, 646, 0, 104, pitch, 25, Accent, TextAlignmentOptions.Left);
                // Order buttons live inside each card. ReadPointer hit-tests their rects directly,
                // which is why Panel can leave raycasts off.
                orderButtons[i] = Panel(card, "Order", 782, 4, 146, pitch - 8, Accent);
                Label(card, "Order label", "Заказать", 782, 4, 146, pitch - 8, 20, ScreenColor,
                    TextAlignmentOptions.Center);
            }

            Panel(screen, "Footer line", 34, 538, 932, 2, FocusColor);
            Label(screen, "Browse", "МЫШЬ / A / D   ВЫБОР", 34, 543, 340, 34, 20, Pale,
                TextAlignmentOptions.Left);
            orderStatus = Label(screen, "Order status", "", 374, 543, 350, 34, 19, Accent,
                TextAlignmentOptions.Center);
            Label(screen, "Close", "TAB   УБРАТЬ", 724, 543, 242, 34, 22, Pale, TextAlignmentOptions.Right);
            // Added last so the grain overlay draws over all content.
            AddDisplayGrain(root);
            // Select runs before UpdateShop so the first card is focused when the screen first
            // appears.
            Select(0);
            UpdateShop();
        }

        void Select(int index)
        {
            // Wraps in both directions. With 5 products, -1 becomes (−1 + 5) % 5 = 4 and 5 becomes
            // 0. Indices below -length would stay negative.
            selection = (index + Catalog.products.Length) % Catalog.products.Length;
            for (int i = 0; i < rows.Length; i++)
            {
                rows[i].color = i == selection ? FocusColor : PanelColor;
                highlights[i].enabled = i == selection;
            }
        }

        // Maps each catalog item to its icon; items without one
        // fall back to their text mark.
        static string ProductIcon(SupplyItemId id) => id switch
        {
            SupplyItemId.Furnace => "01-Furnace",
            SupplyItemId.MethaneTank => "02-CH4",
            SupplyItemId.OxygenTank => "03-O2",
            SupplyItemId.Drill => "04-Drill",
            SupplyItemId.Battery => "05-Battery",
            SupplyItemId.Platform => "06-Platform",
            SupplyItemId.ChargingStation => "07-Charging-Station",
            SupplyItemId.Hammer => "08-Hammer",
            SupplyItemId.Medkit => "17-Medkit",
            _ => null
        };

        /// <summary>
        /// Ore maps to the ore sprite; any other IronMaterial value shows the ingot sprite.
        /// </summary>
        static void PaymentIcon(Transform parent, string name, IronMaterial resource, float x, float y, float size)
        {
            var icon = new GameObject(name, typeof(RectTransform), typeof(Image));
            Place(icon, parent, x, y, size, size);
            var image = icon.GetComponent<Image>();
            image.sprite = Resources.Load<Sprite>("SupplyTablet/Icons/" +
                (resource == IronMaterial.Ore ? "12-IronOre" : "13-IronIngot"));
            image.preserveAspect = true;
            image.raycastTarget = false;
        }

        /// <summary>
        /// Anchors and pivot go to the top-left, so x and y are measured from the parent's top-left
        /// with y negated to point downward. Size is in the parent's units.
        /// </summary>
        static RectTransform Place(GameObject item, Transform parent, float x, float y, float width, float height)
        {
            var rect = (RectTransform)item.transform;
            rect.SetParent(parent, false);
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        /// <summary>
        /// Raycasts are disabled; all hit testing uses rectangle checks against the overlay camera.
        /// </summary>
        static Image Panel(Transform parent, string name, float x, float y, float width, float height, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            Place(go, parent, x, y, width, height);
            var image = go.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        TextMeshProUGUI Label(Transform parent, string name, string text, float x, float y,
            float width, float height, int size, Color color,
            TextAlignmentOptions alignment = TextAlignmentOptions.Left)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            Place(go, parent, x, y, width, height);
            var label = go.GetComponent<TextMeshProUGUI>();
            label.font = font;
            label.fontSharedMaterial = displayFont;
            // Each label gets a slight tilt of up to ±0.35° that depends on its y position. At y =
            // 51, sin(2.09) ≈ 0.87 gives about 0.30°.
            label.rectTransform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(y * 0.041f) * 0.35f);
            label.fontSize = size;
            label.color = color;
            label.alignment = alignment;
            // Text never wraps; anything too long for its rect is cut with an ellipsis.
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.text = text;
            label.raycastTarget = false;
            return label;
        }
    }
}
