/*
 * Manages a three-slot right-hand inventory: picking up and storing carryable items, choosing
 * slots with the number keys, charging and releasing throws with Q, and mining rockfall or iron
 * ore with the held tool. Update reads input, and it moves items out of slots that a carried
 * mission object reserves. LateUpdate then creates and poses copies of the visible item and its
 * grip glove, plus a generated sleeve in first person, and swaps the body mesh while an item is
 * shown. The equip pose must reach zero before the displayed copies are swapped, so each change
 * lowers the old item before the new one rises. Slot contents, the selected index, the throw
 * charge and the swing timer are shared between input handling, the mining prompts and the pose
 * code.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MissionMoon
{
    // Three equipment slots are always reachable on 1-3
    [DefaultExecutionOrder(30)]
    public sealed class RightHandInventory : MonoBehaviour
    {
        /// <summary>
        /// Prefab that ResetInventory instantiates when no tracked item is a plain iron-mining
        /// tool, meaning one without a supply id.
        /// </summary>
        [SerializeField] CarryableItem startingPickaxe;
        /// <summary>
        /// Body mesh used while an item is shown; bodyWithHand caches the original in Start and
        /// OnDestroy puts it back.
        /// </summary>
        [SerializeField] Mesh bodyWithoutHand;
        Mesh bodyWithHand;
        Transform sleeve;
        Mesh sleeveMesh;
        [SerializeField, Min(0.1f)] float throwChargeTime = 1.1f;
        [SerializeField, Min(0)] float minimumThrowSpeed = 2.5f, maximumThrowSpeed = 9f;
        const float ThrowChargeDelay = 0.18f;  // short Q presses reproduce the previous instant throw
        const float TapThrowSpeed = 0.75f;
        /// <summary>
        /// Set to the item being charged; a non-null value means a charge is active. The charge is
        /// cancelled whenever this no longer matches VisibleItem.
        /// </summary>
        CarryableItem chargingItem;
        float throwSeconds;
        Collider[] ownerColliders;
        FirstPersonPlayer movement;
        CharacterController character;
        /// <summary>
        /// miningSwingUntil is the time the current swing ends and gates the next hit. The duration
        /// also normalises the swing arc in LateUpdate.
        /// </summary>
        float miningSwingUntil, miningSwingDuration = 0.28f;  // drill loops back-to-back after its 0.14 s sync delay
        MoonCrashDirector director;
        LunarEconomy economy;
        AirFilterMission filter;
        ShipPowerMission power;
        AstronautPlayerVisual visual;
        OxygenReserve oxygen;
        /// <summary>
        /// One buffer serves both the aim raycast and the release sphere cast in ReleaseThrow; any
        /// hits beyond 24 are not reported.
        /// </summary>
        readonly RaycastHit[] releaseHits = new RaycastHit[24];
        /// <summary>
        /// Holds items found in Awake plus spawned ones, and Interact searches it; minedDrops is
        /// the spawned subset that ResetInventory destroys.
        /// </summary>
        readonly List<CarryableItem> items = new();
        readonly List<CarryableItem> minedDrops = new();
        readonly CarryableItem[] slots = new CarryableItem[3];
        Transform hand, forearm, upperArm, glove;
        Transform heldModel;
        CarryableItem displayed;
        PalmThrustEffects thrustEffects;
        /// <summary>
        /// Blend from 0 (lowered) to 1 (equipped) that moves at 5 per second, so a full raise or
        /// lower takes 0.2 s.
        /// </summary>
        float equipPose;
        public bool IsChargingThrow => chargingItem;
        /// <summary>
        /// The 0.12 s display threshold is below the 0.18 s delay, so the indicator appears just
        /// before the charge starts rising.
        /// </summary>
        public bool ShowThrowCharge => IsChargingThrow && throwSeconds >= 0.12f;
        /// <summary>
        /// With the default 1.1 s charge time, throwSeconds of 0.73 gives (0.73 - 0.18) / 1.1 =
        /// 0.5. Anything under 0.18 gives 0.
        /// </summary>
        public float ThrowCharge01 => IsChargingThrow
            ? Mathf.Clamp01((throwSeconds - ThrowChargeDelay) / Mathf.Max(0.1f, throwChargeTime))
            : 0;

        public int Selected { get; private set; }
        public bool Holding => VisibleItem;
        public bool BlocksThrustHands => glove && equipPose > 0.001f;
        bool Available => director && director.InControl && !visual.IsSeated;
        /// <summary>
        /// Null whenever the player lacks control, is seated, or is using the tablet, wiring or
        /// thrust. A null here hides the model and cancels throws.
        /// </summary>
        public CarryableItem VisibleItem => Available && !director.TabletInUse && !director.WiringInUse && !oxygen.Thrusting
            ? slots[Selected] : null;

        void Awake()
        {
            // Awake assumes a MoonCrashDirector exists; economy and power are read from components
            // on its GameObject.
            director = FindAnyObjectByType<MoonCrashDirector>();
            economy = director.GetComponent<LunarEconomy>(); filter = director.airFilterMission; power = director.GetComponent<ShipPowerMission>();
            visual = GetComponent<AstronautPlayerVisual>();
            oxygen = GetComponent<OxygenReserve>();
            movement = GetComponent<FirstPersonPlayer>();
            thrustEffects = GetComponent<PalmThrustEffects>();
            character = GetComponent<CharacterController>();
            // Includes inactive children; the array is handed to item.Throw with each thrown item.
            ownerColliders = GetComponentsInChildren<Collider>(true);
            // Snapshot of every carryable item in the scene, inactive ones included. Later items
            // join only through RegisterSpawnedItem or ResetInventory.
            items.AddRange(FindObjectsByType<CarryableItem>(FindObjectsInactive.Include));
        }
        void Start()
        {
            // Chooses the arm whose UpperArm bone lies furthest along this transform's local x,
            // then takes the last two characters of that bone's name as the side suffix; ".R"
            // remains if no bone matches.
            string side = ".R";float best = float.NegativeInfinity;
            foreach (Transform bone in visual.body.bones)
                if (bone.name.StartsWith("UpperArm", System.StringComparison.Ordinal))
                {
                    float x = transform.InverseTransformPoint(bone.position).x;
                    if (x > best) { best = x; side = bone.name[^2..]; }
                }
            // Resolves the three bones for that side. A missing hand makes LateUpdate return
            // early, and missing arm bones make Aim do nothing.
            foreach (Transform bone in visual.body.bones)
            {
                if (bone.name == "Hand" + side) hand = bone;
                if (bone.name == "Forearm" + side) forearm = bone;
                if (bone.name == "UpperArm" + side) upperArm = bone;
            }
            bodyWithHand = visual.body.sharedMesh;
            // Unparented sleeve object placed in world space each frame by LateUpdate. It uses the
            // body's first material, casts no shadow and stays hidden until an item is shown in
            // first person.
            GameObject localSleeve = new("Equipped right sleeve", typeof(MeshFilter), typeof(MeshRenderer));
            sleeve = localSleeve.transform;
            sleeveMesh = CreateSleeveMesh();
            localSleeve.GetComponent<MeshFilter>().sharedMesh = sleeveMesh;
            localSleeve.GetComponent<Renderer>().sharedMaterial = visual.body.sharedMaterials[0];
            localSleeve.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            localSleeve.SetActive(false);
        }
        /// <summary>
        /// Returns null for an out-of-range index; SlotName below does no such bounds check.
        /// </summary>
        public CarryableItem SlotItem(int index) => index < 0 || index >= slots.Length ? null : slots[index];
        /// <summary>
        /// Empties the slots without dropping or releasing the items, then clears the held copies.
        /// </summary>
        internal void ClearCheckpointSlots() { CancelThrowCharge(); System.Array.Clear(slots, 0, slots.Length); RefreshHeldVisual(); }
        /// <summary>
        /// Overwrites whatever is in that slot and leaves Selected unchanged.
        /// </summary>
        internal void RestoreCheckpointSlot(int index, CarryableItem item)
        {
            if (index < 0 || index >= slots.Length || !item) return;
            slots[index] = item; item.Store(transform);
        }
        public string SlotName(int index) => slots[index] ? slots[index].displayName : "";

        /// <summary>
        /// Slot 0 is blocked while the air-filter mission is carrying and slot 1 while ship power
        /// is carrying; &amp;&amp; binds tighter than ||.
        /// </summary>
        bool Reserved(int index) =>
            index == 0 && filter && filter.Carrying || index == 1 && power && power.Carrying;

        void Update()
        {
            if (PauseMenu.BlocksGameplayInput) { CancelThrowCharge(); return; }
            // Runs before the availability checks, so an item is evicted from a reserved slot even
            // while other input is blocked. The item moves to FreeSlot's choice or is dropped in
            // front of the player.
            for (int i = 0; i < slots.Length; i++)
                if (Reserved(i) && slots[i])
                {
                    CarryableItem item = slots[i]; slots[i] = null;
                    int free = FreeSlot();
                    if (free >= 0) slots[free] = item; else DropItem(item);
                }
            // Any of these states cancels a charge: no control, the tablet, placement or wiring in
            // use, an unfocused window, no keyboard, an unlocked cursor, or paused time.
            if (!Available || director.TabletInUse || director.PlacementInUse || director.WiringInUse ||
                !Application.isFocused || Keyboard.current == null || Cursor.lockState != CursorLockMode.Locked ||
                Time.timeScale <= 0) { CancelThrowCharge(); return; }
            if (chargingItem && chargingItem != VisibleItem) CancelThrowCharge();
            Keyboard keyboard = Keyboard.current;
            // Slot keys are read before Q, so switching slots in the same frame cancels the old
            // charge through SelectSlot before a new one begins.
            if (keyboard.digit1Key.wasPressedThisFrame) SelectSlot(0);
            if (keyboard.digit2Key.wasPressedThisFrame) SelectSlot(1);
            if (keyboard.digit3Key.wasPressedThisFrame) SelectSlot(2);
            if (keyboard.escapeKey.wasPressedThisFrame) { CancelThrowCharge(); return; }
            if (keyboard.qKey.wasPressedThisFrame) BeginThrowCharge();
            if (keyboard.qKey.isPressed) AdvanceThrowCharge(Time.deltaTime);
            // A release takes priority. The else branch clears any charge still active while Q is
            // up without a release event this frame.
            if (keyboard.qKey.wasReleasedThisFrame) ReleaseThrow();
            else if (IsChargingThrow && !keyboard.qKey.isPressed) CancelThrowCharge();
        }
        public void SelectSlot(int index)
        {
            // Switching to a different slot cancels a charge, but reselecting the current slot
            // does not. First person is forced only when the slot holds an item.
            if (index >= 0 && index < slots.Length) { if (Selected != index) CancelThrowCharge(); Selected = index; if (slots[index] && visual) visual.ForceFirstPerson(); }
        }
        public bool BeginThrowCharge()
        {
            CancelThrowCharge();
            // While slot 1 is selected and the power panel is carried, Q drops the panel instead
            // of charging, and the drop's result is returned.
            if (Available && Selected == 1 && power && power.Carrying) return power.DropPanel(visual.view.transform);
            if (!Available || !VisibleItem) return false;
            visual.ForceFirstPerson(); chargingItem = VisibleItem; throwSeconds = 0;
            return true;
        }
        public void AdvanceThrowCharge(float seconds)
        {
            if (!chargingItem) return;
            if (!Available || chargingItem != VisibleItem) { CancelThrowCharge(); return; }
            // Ignores negative deltas and caps the total at delay plus charge time, 1.28 s by
            // default, so holding Q longer adds nothing.
            throwSeconds = Mathf.Min(throwSeconds + Mathf.Max(0, seconds),
                ThrowChargeDelay + Mathf.Max(0.1f, throwChargeTime));
        }
        public void CancelThrowCharge() { chargingItem = null; throwSeconds = 0; }
        public bool ReleaseThrow()
        {
            if (!chargingItem || chargingItem != VisibleItem) { CancelThrowCharge(); return false; }
            CarryableItem item = chargingItem;
            float charge = ThrowCharge01;
            // A tap is low, short, gravity-affected toss. The delayed charge mode supplies the full speed range.
            float speed = Mathf.SmoothStep(TapThrowSpeed, minimumThrowSpeed, throwSeconds / ThrowChargeDelay);
            // Charge and speed are read above because cancelling resets throwSeconds.
            CancelThrowCharge();
            Transform source = visual.view ? visual.view.transform : transform;
            // The release point sits 0.2 to the right of and 0.12 below the eye; without an eye
            // transform it falls back to 1.5 above this object.
            Vector3 eye = (movement && movement.eye ? movement.eye.position : transform.position + Vector3.up * 1.5f) + transform.right * 0.2f - Vector3.up * 0.12f;
            Vector3 target = source.position + source.forward * 40;
            // Raycast hits come back unordered, so the loop finds the nearest collider that
            // belongs to neither the player nor the item. The target defaults to 40 units straight
            // ahead.
            int hitCount = Physics.RaycastNonAlloc(source.position, source.forward, releaseHits, 40, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            float nearest = 40;
            for (int index = 0; index < hitCount; index++)
                if (!OwnedCollider(releaseHits[index].collider, item) && releaseHits[index].distance < nearest)
                {
                    nearest = releaseHits[index].distance;
                    target = releaseHits[index].point;
                }
            Vector3 aim = (target - eye).normalized;
            // Falls back to the view direction when the target coincides with the eye and
            // normalising yields zero.
            if (aim.sqrMagnitude < 0.5f) aim = source.forward;
            float allowed = 0.68f;
            // Sweeps the item's release radius up to 0.68 toward the target and stops 0.03 short
            // of the first foreign hit, with a floor of 0.03. An obstacle at 0.3 gives an allowed
            // distance of 0.27.
            hitCount = Physics.SphereCastNonAlloc(eye, item.ReleaseRadius, aim, releaseHits, allowed,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int index = 0; index < hitCount; index++)
                if (!OwnedCollider(releaseHits[index].collider, item))
                    allowed = Mathf.Min(allowed, Mathf.Max(0.03f, releaseHits[index].distance - 0.03f));
            Vector3 origin = eye + aim * allowed;
            // Charge 0 keeps the tap speed and charge 1 reaches maximumThrowSpeed, never less than
            // the minimum. At half charge with defaults: Lerp(2.5, 9, 0.5) = 5.75.
            float launch = Mathf.Lerp(speed, Mathf.Max(minimumThrowSpeed, maximumThrowSpeed), charge);
            // Adds a 0.07 upward bias before normalising, then adds the character controller's
            // velocity.
            Vector3 velocity = (aim + Vector3.up * 0.07f).normalized * launch + (character ? character.velocity : Vector3.zero);
            Quaternion heldPose = source.rotation * Quaternion.Euler(item.heldEuler);
            item.Throw(origin, heldPose, velocity, ownerColliders);
            // The slot is cleared only after Throw; Selected keeps pointing at the now-empty slot.
            slots[Selected] = null; return true;
        }
        /// <summary>
        /// A null collider counts as owned, so it is skipped as well.
        /// </summary>
        bool OwnedCollider(Collider candidate, CarryableItem item) =>
            !candidate || candidate.transform.IsChildOf(transform) || candidate.transform.IsChildOf(item.transform);
        void OnDisable() => CancelThrowCharge();
        public void DropSelected() { CancelThrowCharge(); if (!slots[Selected]) return; DropItem(slots[Selected]); slots[Selected] = null; }
        /// <summary>
        /// Spawned items enter both lists, so ResetInventory destroys them.
        /// </summary>
        internal void RegisterSpawnedItem(CarryableItem item) { items.Add(item); minedDrops.Add(item); }
        /// <summary>
        /// Reuses the mining swing timer, so LateUpdate plays the swing arc when the shown item can
        /// mine iron.
        /// </summary>
        internal void PlayRepairSwing()
        {
            GameAudio.Play(AudioCue.Repair);
            visual.ForceFirstPerson(); miningSwingDuration = 0.28f;
            miningSwingUntil = Time.time + miningSwingDuration;
        }
        /// <summary>
        /// Returns a HUD prompt, or an empty string when there is nothing to show; pressed attempts
        /// a hit. An unbroken rockfall within 3.2 is checked before ore within 2.6.
        /// </summary>
        internal string MineAt(Camera camera, bool pressed)
        {
            if (!Available || director.TabletInUse || oxygen.Thrusting || IsChargingThrow ||
                Cursor.lockState != CursorLockMode.Locked) return "";
            if (!economy || !economy.TryAim(3.2f, out RaycastHit hit)) return "";
            CaveRubbleRock rockfall = hit.collider.GetComponentInParent<CaveRubbleRock>();
            if (rockfall && !rockfall.Broken)
            {
                CarryableItem rockfallTool = VisibleItem;
                if (!rockfallTool || rockfallTool.supplyItem != SupplyItemId.Drill) return "КАМЕННЫЙ ЗАВАЛ · НУЖНА ДРЕЛЬ";
                if (pressed) visual.ForceFirstPerson();
                // The swing timer limits a held button to one hit per swing; the drill's 0.14 s
                // swing allows about seven cuts per second.
                if (pressed && Time.time >= miningSwingUntil)
                {
                    // Charge is spent before the cut, and a failure returns a prompt without
                    // starting a swing.
                    if (!economy.ConsumeDrillCharge(0.015f)) return "ДРЕЛЬ РАЗРЯЖЕНА · E — ЗАРЯДИТЬ АККУМУЛЯТОРОМ";
                    miningSwingDuration = 0.14f;
                    miningSwingUntil = Time.time + miningSwingDuration;
                    rockfall.Cut(hit.point, hit.normal);
                    GameAudio.DrillAt(hit.point);
                    if (rockfall.Broken) return "КАМЕНЬ РАЗБИТ · ПРОХОД ОСВОБОЖДАЕТСЯ";
                }
                // Progress is shown as a whole percentage, so 0.42 reads "42".
                return "УДЕРЖИВАЙ ЛКМ — РАЗБИРАТЬ ЗАВАЛ · " + (rockfall.Progress * 100).ToString("0") + "%";
            }
            // Reached only when no unbroken rockfall was aimed at; the shorter reach overwrites
            // hit.
            if (!economy.TryAim(2.6f, out hit)) return "";
            LunarRock rock = hit.collider.GetComponentInParent<LunarRock>();
            if (!rock || !rock.CanMineIron) return "";
            CarryableItem tool = VisibleItem;
            if (!tool || !tool.canMineIron) return "ЖЕЛЕЗНАЯ РУДА · НУЖНА КИРКА";
            if (pressed) visual.ForceFirstPerson();
            if (pressed && Time.time >= miningSwingUntil)
            {
                bool drill = tool.supplyItem == SupplyItemId.Drill;
                // An ore hit with the drill costs 0.04 charge, against 0.015 for each rockfall
                // cut.
                if (drill && (!economy || !economy.ConsumeDrillCharge(0.04f))) return "БУР РАЗРЯЖЕН · E — ЗАРЯДКА АККУМУЛЯТОРОМ";
                miningSwingDuration = drill ? 0.14f : 0.28f;
                miningSwingUntil = Time.time + miningSwingDuration;
                rock.MineIron(hit.collider, this);
                if (drill) GameAudio.DrillAt(hit.point); else GameAudio.Play(AudioCue.Strike, hit.point);
                if (!rock.CanMineIron) return "РУДА ДОБЫТА · E — ПОДОБРАТЬ";
            }
            // Shows hits so far out of LunarRock.HitsToMine.
            return (tool.supplyItem == SupplyItemId.Drill ? "ЛКМ — БУРИТЬ · " : "ЛКМ — УДАРИТЬ КИРКОЙ · ") +
                rock.MiningHits + "/" + LunarRock.HitsToMine;
        }
        public string Interact(Vector3 reach, bool pressed)
        {
            if (!Available) return "";
            // Picks the item closest to the reach point within 2.2 units, skipping destroyed,
            // stored and inactive items.
            CarryableItem nearest = null; float best = 2.2f;
            foreach (CarryableItem item in items)
            {
                if (!item || item.Stored || !item.gameObject.activeInHierarchy) continue;
                float d = Vector3.Distance(reach, item.transform.position);
                if (d < best) { nearest = item; best = d; }
            }
            if (!nearest) return "";
            // A full inventory blocks only slot items; material items stay collectable because
            // they go to the economy.
            if (FreeSlot() < 0 && nearest.material == IronMaterial.None)
                return "ИНВЕНТАРЬ ПОЛОН · Q — БРОСИТЬ ПРЕДМЕТ";
            string label = "E — ВЗЯТЬ " + nearest.displayName.ToUpperInvariant();
            if (pressed) PickUp(nearest);
            return label;
        }
        public bool PickUp(CarryableItem item)
        {
            if (!item || item.Stored) return false;
            // Material items never occupy a slot, and the result is whatever Collect returns.
            if (item.material != IronMaterial.None)
                return economy && economy.Collect(item);
            CancelThrowCharge();
            int target = FreeSlot();
            if (target < 0) return false;
            // The new item becomes the selected one.
            slots[target] = item; Selected = target;
            if (visual) visual.ForceFirstPerson();
            item.Store(transform); return true;
        }

        // Hand the selected item over to another owner
        internal bool TransferSelectedTo(CarryableItem item, Transform owner)
        {
            // Works only for the item in the selected slot.
            if (!item || slots[Selected] != item) return false;
            slots[Selected] = null;
            CancelThrowCharge();
            RefreshHeldVisual();
            item.Store(owner);
            GameAudio.Play(AudioCue.Use);
            return true;
        }

        // Take back an item stored elsewhere
        internal bool ReceiveStoredItem(CarryableItem item)
        {
            // Rejects items that are not stored or are already in a slot, so an item cannot occupy
            // two slots.
            if (!item || !item.Stored || System.Array.IndexOf(slots, item) >= 0) return false;
            int free = FreeSlot();
            if (free < 0) return false;
            slots[free] = item; Selected = free;
            item.Store(transform);
            RefreshHeldVisual();
            GameAudio.Play(AudioCue.Pickup);
            return true;
        }

        /// <summary>
        /// Destroys the copies and zeroes the pose, so LateUpdate rebuilds the display from a
        /// lowered state on its next pass.
        /// </summary>
        internal void RefreshHeldVisual()
        {
            if (heldModel) Destroy(heldModel.gameObject);
            if (glove) Destroy(glove.gameObject);
            heldModel = glove = null; displayed = null; equipPose = 0;
        }

        internal bool ConsumeSelected(CarryableItem item)
        {
            if (!item || slots[Selected] != item) return false;
            // Removed from both lists so neither Interact nor ResetInventory sees it. It is
            // deactivated first because Destroy is deferred to the end of the frame.
            slots[Selected] = null; items.Remove(item); minedDrops.Remove(item);
            CancelThrowCharge(); RefreshHeldVisual();
            item.gameObject.SetActive(false); Destroy(item.gameObject);
            return true;
        }

        /// <summary>
        /// Prefers the selected slot when it is empty and unreserved, then the lowest such index;
        /// returns -1 when none is free.
        /// </summary>
        int FreeSlot()
        {
            if (!slots[Selected] && !Reserved(Selected)) return Selected;
            for (int i = 0; i < slots.Length; i++) if (!slots[i] && !Reserved(i)) return i; return -1;
        }

        void DropItem(CarryableItem item)
        {
            // Drops the item 0.9 in front of the player and 0.65 up.
            Vector3 origin = transform.position + transform.forward * 0.9f + Vector3.up * 0.65f;
            item.Drop(origin);
        }
        /// <summary>
        /// Destroys mined drops, resets the remaining items, empties the slots, then places a plain
        /// iron-mining tool in slot 2 and selects that slot.
        /// </summary>
        public void ResetInventory()
        {
            CancelThrowCharge(); miningSwingUntil = 0;
            foreach (CarryableItem drop in minedDrops)
            {
                items.Remove(drop);
                if (drop) { drop.gameObject.SetActive(false); Destroy(drop.gameObject); }
            }
            minedDrops.Clear();
            // Prunes references to destroyed items.
            items.RemoveAll(item => !item);
            foreach (CarryableItem item in items) if (item) item.ResetItem();
            for (int i = 0; i < slots.Length; i++) slots[i] = null;
            Selected = 2;
            if (startingPickaxe && !items.Exists(item => item && item.canMineIron && item.supplyItem == SupplyItemId.None))
                items.Add(Instantiate(startingPickaxe));
            foreach (CarryableItem item in items)
                if (item && item.canMineIron && item.supplyItem == SupplyItemId.None)
                {
                    slots[2] = item; item.Store(transform);
                    break;
                }
        }

        void LateUpdate()
        {
            CarryableItem wanted = VisibleItem;
            bool thrustBlocked = thrustEffects && thrustEffects.PresentationPose > 0.001f;
            // Thrust presentation counts as a change, lowering the item so the palm thrust can
            // show.
            bool wantedChanged = wanted != displayed || thrustBlocked;
            // An item that is no longer stored, because it was dropped or thrown, snaps the pose
            // to 0 so the swap happens this frame.
            if (displayed && !displayed.Stored) equipPose = 0;
            equipPose = Mathf.MoveTowards(equipPose, wantedChanged || !wanted ? 0f : 1f, Time.deltaTime * 5f);
            // Swaps only once fully lowered; copies are created only when the new item has a grip
            // model.
            if (wantedChanged && equipPose <= 0.001f)
            {
                if (heldModel) Destroy(heldModel.gameObject);
                if (glove) Destroy(glove.gameObject);
                heldModel = glove = null;
                displayed = thrustBlocked ? null : wanted;
                if (displayed && displayed.gripModel)
                {
                    heldModel = Instantiate(displayed.model).transform;
                    heldModel.name = "Equipped • " + displayed.displayName;
                    glove = Instantiate(displayed.gripModel).transform;
                    glove.name = "Right grip • " + displayed.displayName;
                }
            }
            bool visible = displayed && equipPose > 0.001f;
            if (heldModel) heldModel.gameObject.SetActive(visible);
            if (glove) glove.gameObject.SetActive(visible);
            // The handless body is used while an item is shown, so the glove takes the hand's
            // place.
            if (bodyWithoutHand) visual.body.sharedMesh = visible ? bodyWithoutHand : bodyWithHand;
            if (sleeve) sleeve.gameObject.SetActive(visible && visual.IsFirstPerson);
            if (!visible || !heldModel || !glove || !hand) return;
            // First person scales the item and glove by 0.76.
            float viewModelScale = visual.IsFirstPerson ? 0.76f : 1;
            float itemScale = displayed.heldScale * viewModelScale, gloveScale = displayed.gloveScale * viewModelScale;
            Quaternion view = visual.IsFirstPerson ? visual.view.transform.rotation : transform.rotation;
            Quaternion handRotation = view * Quaternion.Euler(displayed.heldEuler);
            // A sine over the remaining swing fraction: 0 at both ends and 1 midway. With a 0.28 s
            // swing and 0.07 s left, sin(pi * 0.25) ≈ 0.71.
            float impact = displayed.canMineIron && Time.time < miningSwingUntil
                ? Mathf.Sin(Mathf.PI * (miningSwingUntil - Time.time) / miningSwingDuration) : 0;
            if (impact > 0)
            {
                // The drill jitters ±1.5° at a fast rate, while other tools sweep up to 44° about
                // the view's right axis.
                float sweep = displayed.supplyItem == SupplyItemId.Drill
                    ? Mathf.Sin(Time.time * 94) * 1.5f : 44 * impact;
                handRotation = Quaternion.AngleAxis(sweep, view * Vector3.right) * handRotation;
            }
            // 1 when lowered and 0 when equipped; in first person it tilts the item 18° and pulls
            // the grip 0.9 down and 0.08 back.
            float holdWeight = 1 - Mathf.SmoothStep(0, 1, equipPose);
            if (visual.IsFirstPerson)
                handRotation = Quaternion.AngleAxis(holdWeight * 18, view * Vector3.right) * handRotation;
            Vector3 gripAxis = (handRotation * displayed.gripAxis).normalized;
            // Projects the palm direction perpendicular to the grip axis for LookRotation, with a
            // fallback when the two are parallel.
            Vector3 heldPalm = Vector3.ProjectOnPlane(handRotation * displayed.palmDirection, gripAxis);
            Vector3 gripPalm = heldPalm.normalized;
            if (gripPalm.sqrMagnitude < 0.01f) gripPalm = handRotation * Vector3.right;
            Quaternion gripRotation = Quaternion.LookRotation(gripPalm, gripAxis);
            Vector3 gripPosition;
            if (visual.IsFirstPerson)
            {
                Vector3 mineRecoil = new Vector3(-0.12f, -0.045f, 0.12f) * impact;
                gripPosition = visual.view.transform.TransformPoint(displayed.viewPosition + mineRecoil + new Vector3(0, -0.9f, -0.08f) * holdWeight);
            }
            else
            {
                // In third person, the upper arm and forearm are aimed along a fixed forward-down
                // direction, then the glove is placed so its wrist point lands on the hand bone.
                Vector3 elbow = transform.TransformDirection(new Vector3(0.13f, -0.62f, 0.77f));
                Aim(upperArm, forearm, elbow); Aim(forearm, hand, elbow);
                gripPosition = hand.position - gripRotation * (displayed.wrist * gloveScale);
            }
            // Charging pulls the grip up to 0.12 back and slightly to the right and down, in
            // proportion to ThrowCharge01.
            if (IsChargingThrow) gripPosition += handRotation * new Vector3(0.025f, -0.025f, -0.12f) * ThrowCharge01;
            glove.localScale = Vector3.one * gloveScale;
            glove.SetPositionAndRotation(gripPosition, gripRotation);
            heldModel.localScale = Vector3.one * itemScale;
            // Places the item so its grip point coincides with gripPosition.
            heldModel.SetPositionAndRotation(gripPosition - handRotation * (displayed.grip * itemScale), handRotation);
            if (visual.IsFirstPerson)
            {
                // The sleeve runs from the glove's wrist to a shoulder point in view space, kept
                // at least 0.49 right, 0.46 below and 0.14 ahead.
                Vector3 wrist = gripPosition + gripRotation * (displayed.wrist * gloveScale);
                Transform viewTransform = visual.view.transform;
                Vector3 localWrist = viewTransform.InverseTransformPoint(wrist);
                Vector3 shoulder = viewTransform.TransformPoint(new Vector3(
                    Mathf.Max(0.49f, localWrist.x + 0.11f), Mathf.Min(-0.46f, localWrist.y - 0.15f),
                    Mathf.Max(0.14f, localWrist.z - 0.27f)));
                Vector3 sleeveDirection = shoulder - wrist;
                // The mesh spans Y from -0.5 to 0.5, so centring it at the midpoint and scaling Y
                // by the length joins the two points.
                sleeve.SetPositionAndRotation((wrist + shoulder) * 0.5f,
                    Quaternion.FromToRotation(Vector3.up, sleeveDirection.normalized));
                sleeve.localScale = new Vector3(1, sleeveDirection.magnitude, 1);
            }
            UnityEngine.Rendering.ShadowCastingMode shadow = visual.IsFirstPerson
                ? UnityEngine.Rendering.ShadowCastingMode.Off : UnityEngine.Rendering.ShadowCastingMode.On;
            // Shadows are off in first person; the renderers are fetched again every frame.
            foreach (Renderer renderer in glove.GetComponentsInChildren<Renderer>()) renderer.shadowCastingMode = shadow;
            foreach (Renderer renderer in heldModel.GetComponentsInChildren<Renderer>()) renderer.shadowCastingMode = shadow;
        }
        /// <summary>
        /// Builds seven rings of 32 vertices with a padded radius profile: 6 bands × 32 quads × 2
        /// triangles gives 384 triangles and 2304 indices.
        /// </summary>
        static Mesh CreateSleeveMesh()
        {
            float[] heights = { -0.5f, -0.48f, -0.4f, -0.18f, 0.18f, 0.42f, 0.5f }, radii = { 0.049f, 0.06f, 0.08f, 0.1f, 0.11f, 0.108f, 0.104f };
            Vector3[] vertexes = new Vector3[32 * heights.Length]; int[] indexes = new int[(heights.Length - 1) * 32 * 6]; int j = 0;
            for (int y = 0; y < heights.Length; y++)
                for (int x = 0; x < 32; x++)
                {
                    float angle = x * Mathf.PI * 2 / 32; int i = y * 32 + x;
                    vertexes[i] = new Vector3(Mathf.Cos(angle) * radii[y], heights[y], Mathf.Sin(angle) * radii[y]);
                    if (y == heights.Length - 1) continue;
                    // The modulo wraps the last column back to the first, closing the ring seam.
                    int next = y * 32 + (x + 1) % 32;
                    indexes[j++] = i; indexes[j++] = next + 32; indexes[j++] = next;
                    indexes[j++] = i; indexes[j++] = i + 32; indexes[j++] = next + 32;
                }
            Mesh mesh = new() { name = "Padded suit sleeve", vertices = vertexes, triangles = indexes };
            mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
        }
        /// <summary>
        /// Rotates the joint so the vector toward the next joint points along direction.
        /// </summary>
        static void Aim(Transform joint, Transform next, Vector3 direction)
        {
            if (joint && next)
                joint.rotation = Quaternion.FromToRotation(next.position - joint.position, direction) * joint.rotation;
        }
        /// <summary>
        /// Destroys the runtime copies, the sleeve and its generated mesh, and puts back the
        /// original body mesh.
        /// </summary>
        void OnDestroy()
        {
            if (heldModel) Destroy(heldModel.gameObject);
            if (glove) Destroy(glove.gameObject);
            if (sleeve) Destroy(sleeve.gameObject);
            if (sleeveMesh) Destroy(sleeveMesh);
            if (visual && bodyWithHand) visual.body.sharedMesh = bodyWithHand;
        }
    }
}
