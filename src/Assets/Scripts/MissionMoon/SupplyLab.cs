/*
 * Lets the player place a carried supply item as a fixed structure, or move a structure that is
 * already placed, using a catalog asset of supply products. ReadInput runs once per frame. With a
 * placeable item in hand, pressing E starts placement. Holding E on a placed structure for one
 * second starts relocation, and a short tap interacts with it instead. Both modes show a wireframe
 * preview that UpdatePreview colours by whether the aimed surface fits. TryPlace either builds a
 * new structure through RestoreStructure or puts the hidden relocation cargo back as one group.
 * Cancel removes the preview and, during relocation, shows the cargo again and reconnects its
 * recorded cables.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MissionMoon
{
    [CreateAssetMenu(menuName = "Mission Moon/Supply catalog")]
    public sealed class SupplyCatalog : ScriptableObject
    {
        /// <summary>
        /// One purchasable catalog entry. Its footprint is used three ways: as the preview box, as
        /// the structure's box collider, and as the size its model is scaled to.
        /// </summary>
        [System.Serializable] public sealed class Product
        {
            public SupplyItemId id;
            public string title, mark;
            [TextArea] public string description;
            [Min(1)] public int price = 1;
            public IronMaterial payment;
            public CarryableItem itemPrefab;
            public GameObject placedModel;
            /// <summary>
            /// Full box size in local units, with y as the height. The preview and collider are
            /// centred on x and z and rise from y = 0.
            /// </summary>
            public Vector3 footprint = Vector3.one;
            /// <summary>
            /// Only furnaces, platforms and charging stations go through placement. Any other
            /// product stays a carried item.
            /// </summary>
            public bool Placeable => id is SupplyItemId.Furnace or SupplyItemId.Platform or SupplyItemId.ChargingStation;
        }

        public GameObject saucerPrefab;
        public AnimationClip saucerEffects;
        public Material warpMaterial;
        [Min(1)] public int orePerIngot = 2;
        [Min(0.1f)] public float smeltSeconds = 5f;
        public CarryableItem orePrefab, ingotPrefab;
        [Min(6)] public float deliverySeconds = 30f;
        [Min(4)] public float saucerHoverHeight = 12f;
        public Product[] products = System.Array.Empty<Product>();
        public CarryableItem filledOxygen;
        public CarryableItem filledMethane;
        public CarryableItem chargedBattery;

        /// <summary>
        /// Returns the first entry with a matching id, or null when none matches. Callers therefore
        /// check for null before using the result.
        /// </summary>
        public Product Find(SupplyItemId id) => System.Array.Find(products, p => p.id == id);
    }

    public sealed class SupplyPlacement : MonoBehaviour
    {
        /// <summary>
        /// cargo, cargoPositions and cargoRotations are parallel lists. Index i holds one moved
        /// transform and its world pose from when relocation began.
        /// </summary>
        readonly List<Transform> cargo = new();
        readonly List<Vector3> cargoPositions = new();
        readonly List<Quaternion> cargoRotations = new();
        /// <summary>
        /// Cable endpoints that touched any cargo object when relocation began. They are
        /// reconnected only when the move is cancelled with restore.
        /// </summary>
        readonly List<(PowerPort output, PowerPort input)> oldWires = new();
        RightHandInventory inventory;
        LunarEconomy economy;
        CarryableItem package;
        SupplyCatalog.Product product;
        GameObject ghost;
        LineRenderer outline;
        Material ghostMaterial;
        public string Hint { get; private set; } = "";
        Vector3 point;
        Quaternion rotation;
        float yaw;
        bool valid;
        PlacedSupply moving;
        PlacedSupply moveCandidate;
        float pickupHold;
        /// <summary>
        /// Pivot and orientation of the relocated structure before the move. TryPlace measures each
        /// cargo offset and rotation change from these.
        /// </summary>
        Vector3 moveOrigin;
        Quaternion moveRotation;
        public bool Active => package != null || moving != null;
        internal PlacedSupply MovingStructure => moving;
        internal bool IncludesMoving(Transform target) => cargo.Contains(target);

        void Awake()
        {
            inventory = GetComponent<RightHandInventory>();
            economy = FindAnyObjectByType<LunarEconomy>();
        }

        /// <summary>
        /// Returns true when placement or relocation is active or this frame's input was used.
        /// Otherwise it returns whether a mode was active on entry.
        /// </summary>
        internal bool ReadInput(Keyboard keys, Mouse mouse, bool allowed)
        {
            var was = Active;
            // A placement ends as soon as input is not allowed or the package is no longer the
            // visible held item. For example, it ends if the player switches slots.
            if (!allowed || package && inventory.VisibleItem != package)
            {
                Cancel(); pickupHold = 0; moveCandidate = null; return was;
            }
            if (keys == null) return Active;
            if (Active && (keys.escapeKey.wasPressedThisFrame || mouse != null && mouse.rightButton.wasPressedThisFrame))
            {
                Cancel();
                return true;
            }
            // Stops the same E press that just opened placement or relocation from also reaching
            // TryPlace further down.
            var placementActivated = false;
            if (!Active && keys.eKey.wasPressedThisFrame)
            {
                var item = inventory.VisibleItem;
                var entry = item ? economy.Catalog.Find(item.supplyItem) : null;
                if (entry != null && entry.Placeable) { Begin(item, entry); placementActivated = true; }
            }
            if (!Active)
            {
                var power = economy.GetComponent<ShipPowerMission>();
                PlacedSupply target = null;
                // A move target needs three things: no power item is being carried, an aim hit
                // within 3 units, and a hit collider that is not part of a power port or battery
                // dock. This leaves those parts to their own interactions.
                if ((!power || !power.Carrying) && economy.TryAim(3.0f, out var hit) &&
                    !hit.collider.GetComponentInParent<PowerPort>() && !hit.collider.GetComponentInParent<BatteryDock>())
                    target = hit.collider.GetComponentInParent<PlacedSupply>();
                // Aiming at a different structure, or at nothing, resets the hold timer. The
                // one-second hold must be spent on one target.
                if (target != moveCandidate) { moveCandidate = target; pickupHold = 0; }
                if (target && keys.eKey.isPressed)
                {
                    pickupHold += Time.deltaTime;
                    Hint = $"УДЕРЖИВАЙ E — ПЕРЕНЕСТИ · {Mathf.Clamp01(pickupHold):P0}";
                    // A full second of holding E starts relocation. Until then the hold consumes
                    // input and shows the progress hint.
                    if (pickupHold >= 1f) { BeginRelocation(target); placementActivated = true; }
                    if (!Active) return true;
                }
                else
                {
                    // Releasing E before the hold completes counts as a tap. The held portable
                    // item is used, and if that fails the target is interacted with normally.
                    if (target && pickupHold > 0 && keys.eKey.wasReleasedThisFrame)
                    {
                        pickupHold = 0;
                        if (!economy.UsePortable(inventory.VisibleItem)) economy.Interact(true);
                        return true;
                    }
                    pickupHold = 0;
                }
            }
            if (!Active) return was;
            // Each T press turns the preview another 45 degrees about the surface normal.
            if (keys.tKey.wasPressedThisFrame) yaw += 45f;
            UpdatePreview();
            if (!placementActivated && keys.eKey.wasPressedThisFrame) TryPlace();
            return true;
        }

        void Begin(CarryableItem item, SupplyCatalog.Product entry)
        {
            GetComponent<AstronautPlayerVisual>().ForceFirstPerson();
            package = item;
            product = entry;
            inventory.CancelThrowCharge();
            // A new placement starts facing the same way as the player.
            yaw = transform.eulerAngles.y;
            CreatePreview();
        }

        void CreatePreview()
        {
            ghost = new GameObject("Placement preview");
            outline = ghost.AddComponent<LineRenderer>();
            // This material belongs to this component alone. Cancel destroys it along with the
            // ghost.
            ghostMaterial = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            outline.sharedMaterial = ghostMaterial;
            outline.widthMultiplier = .012f;
            outline.useWorldSpace = false;
            var halfFootprint = product.footprint * .5f;
            var height = product.footprint.y;
            var c0 = new Vector3(-halfFootprint.x, 0, -halfFootprint.z);
            var c1 = new Vector3(-halfFootprint.x, 0, halfFootprint.z);
            var c2 = new Vector3(halfFootprint.x, 0, halfFootprint.z);
            var c3 = new Vector3(halfFootprint.x, 0, -halfFootprint.z);
            var up = Vector3.up * height;
            // One unbroken polyline traces all twelve edges of the box. It goes round the base,
            // climbs to the top, and crosses each remaining corner by going down and back up,
            // retracing some edges.
            Vector3[] points = { c0, c1, c2, c3, c0, c0 + up, c1 + up, c1, c1 + up, c2 + up, c2, c2 + up, c3 + up, c3, c3 + up, c0 + up };
            outline.positionCount = points.Length;
            outline.SetPositions(points);
        }

        internal void BeginRelocation(PlacedSupply target)
        {
            // Clears any earlier placement first. A lookup failure below therefore leaves nothing
            // active.
            Cancel();
            if (!target) return;
            product = economy.Catalog.Find(target.kind);
            if (product == null) return;
            moving = target; pickupHold = 0; moveCandidate = null;
            moveOrigin = target.transform.position;
            moveRotation = target.transform.rotation;
            yaw = target.transform.eulerAngles.y;
            cargo.Add(target.transform);
            // Moving a platform also carries every placed structure standing on its deck, plus an
            // installed panel whose power port sits on the deck.
            if (target.kind == SupplyItemId.Platform)
            {
                var deck = target.GetComponent<Collider>().bounds;
                // A point counts as on the deck when it lies within the platform collider's x/z
                // bounds widened by 0.05 and within 0.4 vertically of the platform surface.
                bool OnDeck(Vector3 world) => world.x >= deck.min.x - .05f && world.x <= deck.max.x + .05f && world.z >= deck.min.z - .05f && world.z <= deck.max.z + .05f && Mathf.Abs(world.y - target.Surface.y) < .4f;
                foreach (var other in Object.FindObjectsByType<PlacedSupply>(FindObjectsSortMode.None))
                    if (other != target && OnDeck(other.transform.position)) cargo.Add(other.transform);
                var power = economy.GetComponent<ShipPowerMission>();
                if (power && power.PanelInstalled)
                {
                    var port = power.installedPanel.GetComponentInChildren<PowerPort>();
                    if (port && OnDeck(port.Position)) cargo.Add(power.installedPanel.transform);
                }
            }
            // Records each cable that has either end on a carried object, so a cancelled move can
            // rebuild those connections.
            foreach (var cable in economy.GetComponent<LunarPowerNetwork>().Cables)
                if (cable && (cargo.Contains(cable.Output.device.transform) || cargo.Contains(cable.Input.device.transform)))
                    oldWires.Add((cable.Output, cable.Input));
            // Poses are stored in cargo order so TryPlace can pair them by index. The objects are
            // then hidden while the preview is shown.
            foreach (var child in cargo) { cargoPositions.Add(child.position); cargoRotations.Add(child.rotation); child.gameObject.SetActive(false); }
            inventory.CancelThrowCharge(); CreatePreview();
        }

        void UpdatePreview()
        {
            var aim = economy.View.transform;
            valid = false;
            if (economy.TryAim(4.0f, out var hit))
            {
                point = hit.point;
                // Tilts local up onto the hit normal, then applies the player-chosen yaw about
                // that normal.
                rotation = Quaternion.FromToRotation(Vector3.up, hit.normal) * Quaternion.Euler(0, yaw, 0);
                var surface = hit.collider.GetComponentInParent<PlacedSupply>();
                // A platform must sit on the ground collider. Every other product must sit on a
                // placed platform.
                var onSurface = product.id == SupplyItemId.Platform ? hit.collider == economy.Ground : surface && surface.kind == SupplyItemId.Platform;
                // The surface must be nearly level. A dot of 0.94 allows a slope of about 20
                // degrees.
                valid = onSurface && Vector3.Dot(hit.normal, Vector3.up) >= .94f;
                if (valid)
                {
                    Vector3 footprint = product.footprint;
                    // Four samples near the footprint corners, at 0.48 of the full size. With a 2
                    // x 2 footprint, one sample lies 0.96 units along each rotated axis from the
                    // hit point.
                    Vector3[] offsets = { new(-.48f, 0, -.48f), new(.48f, 0, -.48f), new(-.48f, 0, .48f), new(.48f, 0, .48f) };
                    foreach (var offset in offsets)
                    {
                        var samplePoint = point + rotation * Vector3.Scale(offset, footprint);
                        // Each sample casts 0.6 units down the normal from 0.3 above it, against
                        // the same collider. A miss, or a height difference over 0.17, means that
                        // corner overhangs or the surface is uneven.
                        if (!hit.collider.Raycast(new Ray(samplePoint + hit.normal * .3f, -hit.normal), out var below, .6f) ||
                            Mathf.Abs(Vector3.Dot(below.point - samplePoint, hit.normal)) > .17f) valid = false;
                    }
                }
            }
            else { point = aim.position + aim.forward * 3.0f; rotation = Quaternion.Euler(0, yaw, 0); }
            // The ghost floats 0.015 above the hit point so its base edges are drawn just over the
            // surface.
            ghost.transform.SetPositionAndRotation(point + Vector3.up * .015f, rotation);
            ghostMaterial.SetColor("_BaseColor", valid ? new Color(.3f, 1f, .65f) : new Color(1f, .3f, .2f));
            Hint = valid ? "E — ПОСТАВИТЬ · T — ПОВЕРНУТЬ · ESC / ПКМ — ОТМЕНА" : product.id == SupplyItemId.Platform ? "НУЖНО СВОБОДНОЕ РОВНОЕ МЕСТО · ESC / ПКМ — ОТМЕНА" : "НУЖНА СВОБОДНАЯ ПЛОЩАДКА · ESC / ПКМ — ОТМЕНА";
        }

        internal bool TryPlace()
        {
            if (!Active || package && inventory.VisibleItem != package) return false;
            UpdatePreview();
            if (!valid) return false;
            PlacedSupply structure;
            if (moving)
            {
                // The change in rotation since pickup. Each cargo offset from the old pivot is
                // rotated by it and added to the new point. For example, an item 1 unit along +x,
                // turned 90 degrees about y, ends up 1 unit along -z.
                var turn = rotation * Quaternion.Inverse(moveRotation);
                for (var i = 0; i < cargo.Count; i++)
                    if (cargo[i]) { cargo[i].SetPositionAndRotation(point + Vector3.up * .02f + turn * (cargoPositions[i] - moveOrigin), turn * cargoRotations[i]); cargo[i].gameObject.SetActive(true); }
                // State is cleared before Cancel runs. With moving already null, Cancel neither
                // reactivates cargo nor reconnects the old cables.
                moving = null; cargo.Clear(); cargoPositions.Clear(); cargoRotations.Clear(); oldWires.Clear();
                economy.Notify("ОБОРУДОВАНИЕ ПЕРЕНЕСЕНО"); GameAudio.Play(AudioCue.Drop, point, .6f); Cancel(); return true;
            }
            structure = RestoreStructure(product, point + Vector3.up * .02f, rotation);
            // The structure is built before the item is consumed. If consuming fails, the
            // structure is destroyed so nothing is placed for free.
            if (!inventory.ConsumeSelected(package)) { Destroy(structure.gameObject); return false; }
            economy.Notify(product.title + " · УСТАНОВЛЕНО");
            GameAudio.Play(AudioCue.Drop, structure.transform.
                position, .6f);
            Cancel();
            return true;
        }

        /// <summary>
        /// Builds a root holding the product model, then scales and offsets the model so its
        /// combined mesh bounds fill the footprint with its base at the root origin. It then adds a
        /// footprint box collider and registers a PlacedSupply.
        /// </summary>
        internal PlacedSupply RestoreStructure(SupplyCatalog.Product product, Vector3 position, Quaternion rotation)
        {
            var root = new GameObject(product.title);
            // If any step throws, the partly built root is destroyed and the exception passes on
            // to the caller.
            try
            {
                root.transform.SetPositionAndRotation(position, rotation);
                var placed = new GameObject("Placed model");
                placed.transform.SetParent(root.transform, false);
                var visual = Object.Instantiate(product.placedModel ? product.placedModel : product.itemPrefab.model, placed.transform);
                visual.SetActive(true);
                placed.transform.localPosition = Vector3.zero;
                placed.transform.localRotation = Quaternion.identity;
                placed.transform.localScale = Vector3.one;
                // The model's own colliders are disabled. The box collider added below is then the
                // structure's only collision.
                foreach (var collider in placed.GetComponentsInChildren<Collider>()) collider.enabled = false;
                var bounds = new Bounds();
                var found = false;
                foreach (var filter in placed.GetComponentsInChildren<MeshFilter>())
                {
                    var local = filter.sharedMesh.bounds;
                    // The three low bits of i choose the sign on each axis, which enumerates the
                    // eight corners of the mesh's local bounds.
                    for (var i = 0; i < 8; i++)
                    {
                        var signs = new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1);
                        var instanceCorner = local.center + Vector3.Scale(local.extents, signs);
                        var point = root.transform.InverseTransformPoint(filter.transform.TransformPoint(instanceCorner));
                        // The first corner seeds the bounds. A default Bounds would otherwise
                        // always include the root origin.
                        if (found) bounds.Encapsulate(point); else { bounds = new Bounds(point, Vector3.zero); found = true; }
                    }
                }
                if (found)
                {
                    Vector3 target = product.footprint;
                    // Each axis is scaled separately to the footprint. For example, a model 0.5
                    // units wide with a footprint x of 2 gets x scale 4. The 0.01 floor prevents
                    // division by zero on flat meshes.
                    var scale = new Vector3(target.x / Mathf.Max(.01f, bounds.size.x), target.y / Mathf.Max(.01f, bounds.size.y), target.z / Mathf.Max(.01f, bounds.size.z));
                    placed.transform.localScale = scale;
                    var anchor = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
                    foreach (var landmark in placed.GetComponentsInChildren<Transform>(true))
                    {
                        if (landmark.name != "FURNACE_ROOT" && landmark.name != "DOCK_ROOT") continue;
                        var local = root.transform.InverseTransformPoint(landmark.position);
                        // The landmark is read after the model is scaled. Dividing by scale puts
                        // it back in the unscaled space the bounds were measured in.
                        anchor.x = local.x / Mathf.Max(.001f, scale.x);
                        anchor.z = local.z / Mathf.Max(.001f, scale.z);
                        break;
                    }
                    // Shifts the model so the anchor lands at the root origin. That anchor is the
                    // base centre, or the landmark's x/z when one is found.
                    placed.transform.localPosition = -Vector3.Scale(anchor, scale);
                }
                var collision = root.AddComponent<BoxCollider>();
                collision.size = product.footprint;
                collision.center = Vector3.up * product.footprint.y * .5f;
                if (product.id == SupplyItemId.Platform)
                    foreach (var landmark in placed.GetComponentsInChildren<Transform>(true))
                    {
                        if (landmark.name != "FURNACE_DOCK_ORIGIN") continue;
                        var origin = root.transform.InverseTransformPoint(landmark.position).y;
                        // The platform collider is only shortened to the dock landmark's height
                        // when that height is strictly between 0.05 and the footprint height.
                        if (origin <= .05f || origin >= product.footprint.y) break;
                        collision.size = new Vector3(product.footprint.x, origin, product.footprint.z);
                        collision.center = Vector3.up * origin * .5f;
                        break;
                    }
                var structure = root.AddComponent<PlacedSupply>();
                structure.Initialize(product, economy);
                economy.RegisterStructure(structure);
                return structure;
            }
            catch { Destroy(root); throw; }
        }


        internal void Cancel() => Cancel(true);

        /// <summary>
        /// Tears down both placement and relocation. With restore, a relocation in progress shows
        /// its cargo again and reconnects recorded cables whose two ports still exist.
        /// </summary>
        void Cancel(bool restore)
        {
            if (moving && restore)
            {
                foreach (var child in cargo) if (child) child.gameObject.SetActive(true);
                var network = economy.GetComponent<LunarPowerNetwork>();
                foreach (var wire in oldWires) if (wire.output && wire.input) network.RestoreConnection(wire.output, wire.input);
            }
            moving = null; cargo.Clear(); cargoPositions.Clear(); cargoRotations.Clear(); oldWires.Clear();
            package = null;
            product = null;
            Hint = "";
            if (ghost) Destroy(ghost);
            if (ghostMaterial) Destroy(ghostMaterial);
            ghost = null;
        }

        /// <summary>
        /// Clears all state without the restore step, so hidden cargo stays inactive and recorded
        /// cables are not reconnected.
        /// </summary>
        void OnDisable() => Cancel(false);
    }
}
