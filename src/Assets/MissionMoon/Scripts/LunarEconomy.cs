/*
 * Keeps the player's ore and ingot balances, sells catalog products paid in one of those
 * materials, and runs at most one saucer delivery at a time. TryOrder checks the order through
 * CanOrder, picks a drop site, builds the courier and only then takes payment. Update advances the
 * flight, spawns the product once flightTime reaches dropAt and removes the courier when its
 * visual reports the flight finished. While pending is set and released is false the payment can
 * still be refunded, which RefundPending, OnDisable and the lost-courier branch of Update depend
 * on. The class also handles camera aiming, using held portable items and drill charge.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TMPro;

namespace MissionMoon
{
    [DisallowMultipleComponent]
    public sealed class LunarEconomy : MonoBehaviour
    {
        [SerializeField] private SupplyCatalog catalog;
        [SerializeField] private Collider ground;

        private MoonCrashDirector director;
        private RightHandInventory inventory;
        /// <summary>
        /// Reused for every aim query so nothing is allocated per frame; hits beyond 32 are not
        /// reported by RaycastNonAlloc.
        /// </summary>
        private readonly RaycastHit[] aimHits = new RaycastHit[32];
        /// <summary>
        /// Filled by RegisterStructure; entries can be destroyed later, so loops over it test each
        /// one before use.
        /// </summary>
        private readonly List<PlacedSupply> structures = new List<PlacedSupply>();
        private GameObject courier;
        /// <summary>
        /// Non-null while a delivery is in progress, from a successful TryOrder until the courier
        /// finishes or the order is refunded or reset.
        /// </summary>
        private SupplyCatalog.Product pending;
        private Vector3 deliveryPoint;
        private SaucerCourierVisual courierVisual;
        /// <summary>
        /// Advanced with scaled Time.deltaTime, while notices expire against unscaled time.
        /// </summary>
        private float flightTime;
        private float noticeUntil;
        private float dropAt;
        /// <summary>
        /// Set once the product has been spawned; after that a lost courier no longer refunds
        /// anything.
        /// </summary>
        private bool released;
        private string notice;

        public SupplyCatalog Catalog => catalog;
        public Collider Ground => ground;
        public Camera View => director.view;
        public TMP_FontAsset Typeface => director.status.font;
        public int RawIron { get; private set; }
        public int Ingots { get; private set; }
        public int TotalIngotsCollected { get; private set; }
        /// <summary>
        /// Negative saved values are clamped to zero.
        /// </summary>
        internal void RestoreBalances(int ore, int ingots, int total) { RawIron = Mathf.Max(0, ore); Ingots = Mathf.Max(0, ingots); TotalIngotsCollected = Mathf.Max(0, total); }
        /// <summary>
        /// Reports None after release because the product already exists in the world.
        /// </summary>
        internal SupplyItemId UndeliveredOrder => pending == null || released ? SupplyItemId.None : pending.id;
        public float DrillCharge => inventory && inventory.VisibleItem && inventory.VisibleItem.supplyItem == SupplyItemId.Drill ? inventory.VisibleItem.charge : 0f;
        public bool DeliveryBusy => pending != null;
        /// <summary>
        /// Rounds up, e.g. dropAt 8 and flightTime 6.3 leave 1.7 s, shown as 2.
        /// </summary>
        public int DeliverySecondsRemaining => DeliveryBusy && !released ? Mathf.CeilToInt(Mathf.Max(0f, dropAt - flightTime)) : 0;
        /// <summary>
        /// With no delivery, a recent notice is shown for its lifetime; during a delivery the
        /// countdown or the released message replaces it.
        /// </summary>
        public string Status { get { if (!DeliveryBusy) return Time.unscaledTime < noticeUntil ? notice : ""; return released ? "ГРУЗ ДОСТАВЛЕН · НЛО УЛЕТАЕТ" : $"ДОСТАВКА ЧЕРЕЗ {DeliverySecondsRemaining} с"; } }

        /// <summary>
        /// Casts from the camera but measures reach from the body's eye, so a camera behind the
        /// player still reaches the same spots: with reach 3 and the camera 2 m from the eye, the
        /// ray runs 5 m and a hit counts only if it lies within 3 m of the eye.
        /// </summary>
        internal bool TryAim(float reach, out RaycastHit hit)
        {
            var eyeSource = View.transform; var bodyEye = director.player.GetComponent<FirstPersonPlayer>().eye;
            Vector3 origin = bodyEye ? bodyEye.position : director.player.transform.position + Vector3.up * 1.5f;
            float maxDistance = reach + Vector3.Distance(eyeSource.position, origin);
            int count = Physics.RaycastNonAlloc(eyeSource.position, eyeSource.forward, aimHits, maxDistance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            hit = default; float closest = float.PositiveInfinity;
            for (int i = 0; i < count; i++)
            {
                RaycastHit candidate = aimHits[i];
                // Ignores the player's own colliders and keeps the nearest remaining hit, since
                // RaycastNonAlloc does not sort its results.
                if (candidate.collider.transform.IsChildOf(director.player.transform) || candidate.distance >= closest) continue;
                closest = candidate.distance; hit = candidate;
            }
            return hit.collider && Vector3.Distance(origin, hit.point) <= reach;
        }

        private void Awake()
        {
            // Needs a MoonCrashDirector on the same object whose player carries a
            // RightHandInventory.
            director = GetComponent<MoonCrashDirector>();
            inventory = director.player.GetComponent<RightHandInventory>();
        }

        /// <summary>
        /// A notice stays visible for three unscaled seconds; a newer one replaces it.
        /// </summary>
        public void Notify(string message) { notice = message; noticeUntil = Time.unscaledTime + 3f; }

        internal bool Collect(CarryableItem item)
        {
            // Already stored items are refused, so the same item cannot be counted twice.
            if (!item || item.material == IronMaterial.None || item.Stored) return false;
            // Any material other than Ore counts as an ingot and also raises the lifetime ingot
            // total.
            if (item.material == IronMaterial.Ore) RawIron++; else { Ingots++; TotalIngotsCollected++; }
            item.Store(inventory.transform);
            Notify(item.material == IronMaterial.Ore ? "РУДА +1" : "СЛИТОК +1");
            return true;
        }
        public bool TrySpend(IronMaterial material, int count)
        {
            // Zero or negative amounts are refused and leave balances unchanged.
            if (count <= 0) return false;
            if (material == IronMaterial.Ore && RawIron >= count) { RawIron -= count; return true; }
            if (material == IronMaterial.Ingot && Ingots >= count) { Ingots -= count; return true; }
            return false;
        }
        public bool CanOrder(int index, out string reason)
        {
            // Checks run in order and the first failure sets the reason; an empty reason at the
            // end means the order is allowed.
            reason = ""; if (catalog == null || index < 0 || index >= catalog.products.Length) { reason = "ТОВАР НЕДОСТУПЕН"; return false; }
            if (DeliveryBusy) { reason = "ДОЖДИТЕСЬ ДОСТАВКИ"; return false; }
            var product = catalog.products[index];
            if (!product.itemPrefab || !catalog.saucerPrefab) { reason = "ДОСТАВКА НЕ НАСТРОЕНА"; return false; }
            if (product.price <= 0 || product.payment == IronMaterial.None) { reason = "ЦЕНА НЕ НАСТРОЕНА"; return false; }
            int balance = product.payment == IronMaterial.Ore ? RawIron : Ingots;
            // A short balance only sets the reason, so the return below turns it into false.
            if (balance < product.price) reason = product.payment == IronMaterial.Ore ? "НЕ ХВАТАЕТ РУДЫ" : "НЕ ХВАТАЕТ СЛИТКОВ";
            return reason.Length == 0;
        }
        public bool TryOrder(int index)
        {
            if (!CanOrder(index, out string reason)) { Notify(reason); GameAudio.Play(AudioCue.Error); return false; }
            var product = catalog.products[index];
            if (!FindDeliverySite(out Vector3 site)) { Notify("НЕТ СВОБОДНОГО МЕСТА ДЛЯ ГРУЗА"); GameAudio.Play(AudioCue.Error); return false; }
            // Created before the try block so the catch can destroy a half-built courier.
            courier = new GameObject("UFO courier");
            try
            {
                var visual = Instantiate(catalog.saucerPrefab, courier.transform).transform;
                // Animators, animations and colliders in the saucer model are disabled so that
                // SaucerCourierVisual alone moves it and it pushes nothing.
                foreach (var animator in visual.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
                foreach (var animation in visual.GetComponentsInChildren<Animation>(true)) animation.enabled = false;
                foreach (var collider in visual.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
                Transform saucerRoot = visual.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "MM_07_SUPPLY_SAUCER");
                // Shifts the model so the node named MM_07_SUPPLY_SAUCER sits at the courier's
                // origin.
                if (saucerRoot) visual.localPosition -= courier.transform.InverseTransformPoint(saucerRoot.position);
                foreach (var part in visual.GetComponentsInChildren<Transform>(true))
                    if (part.name.StartsWith("Supply parcel", System.StringComparison.Ordinal)) part.gameObject.SetActive(false);
                courierVisual = courier.AddComponent<SaucerCourierVisual>();
                courierVisual.Initialize(visual, catalog.saucerEffects, catalog.warpMaterial, View, site, catalog.saucerHoverHeight);
                // Payment is taken last, so a failure while building leaves balances untouched,
                // and a failed spend goes through the same cleanup.
                if (!TrySpend(product.payment, product.price)) throw new System.InvalidOperationException("Balance changed during order");
            }
            catch (System.Exception exception)
            {
                Destroy(courier); courier = null;
                Debug.LogException(exception);
                Notify("НЕ УДАЛОСЬ ВЫЗВАТЬ КУРЬЕРА"); return false;
            }
            deliveryPoint = site; pending = product; flightTime = 0f;
            // Flight time before the drop is at least six seconds whatever the catalog says.
            dropAt = Mathf.Max(6f, catalog.deliverySeconds); released = false;
            // Evaluating at time zero places the courier before the first Update.
            courierVisual.Evaluate(0f, dropAt, deliveryPoint);
            Notify("ЗАКАЗ ПРИНЯТ"); GameAudio.Play(AudioCue.Success, null, 0.65f); return true;
        }
        private bool FindDeliverySite(out Vector3 site)
        {
            // Registered platforms come first, in registration order, provided nothing but the
            // platform itself occupies the drop box.
            foreach (var structure in structures)
                if (structure && structure.kind == SupplyItemId.Platform && FreeDrop(structure.Surface, structure.GetComponent<Collider>()))
                { site = structure.Surface; return true; }
            Vector3 forward = Vector3.ProjectOnPlane(View.transform.forward, Vector3.up).normalized;
            if (forward.sqrMagnitude < .1f) forward = Vector3.forward;
            // Twelve probes alternate around the flat view direction: waves 0 and 1 point straight
            // ahead, 2 and 3 at ±36°, up to ±180° for 10 and 11; integer division keeps waves 0–3
            // at 7 m, 4–7 at 10 m and 8–11 at 13 m.
            for (int wave = 0; wave < 12; wave++)
            {
                Vector3 direction = Quaternion.Euler(0, (wave % 2 == 0 ? 1 : -1) * (wave / 2) * 36f, 0) * forward;
                Vector3 probe = director.player.transform.position + direction * (7 + wave / 4 * 3);
                // Casts down from 100 m above the probe against the ground collider only, and
                // takes the point only if the slope is under about 37° and the drop box is clear.
                if (ground && ground.Raycast(new Ray(probe + Vector3.up * 100f, Vector3.down), out RaycastHit hit, 220f)
                    && Vector3.Dot(hit.normal, Vector3.up) > .8f && FreeDrop(hit.point, ground)) { site = hit.point; return true; }
            }
            site = default; return false;
        }
        /// <summary>
        /// The 1.2 m box starts 5 cm above the point; it counts as free when no collider other than
        /// the support overlaps it.
        /// </summary>
        private static bool FreeDrop(Vector3 point, Collider support) => !Physics.OverlapBox(point + Vector3.up * .65f, new(.6f, .6f, .6f), Quaternion.identity, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore).Any(c => c != support);
        private void Update()
        {
            if (!DeliveryBusy) return;
            // A courier destroyed elsewhere cancels the delivery and refunds it if the product was
            // not yet dropped.
            if (!courier) { RefundPending(); Notify("ДОСТАВКА ПРЕРВАНА · ОПЛАТА ВОЗВРАЩЕНА"); return; }
            flightTime += Time.deltaTime;
            // Evaluate runs every frame and returns true once the courier's whole flight,
            // including departure, is over.
            bool done = courierVisual.Evaluate(flightTime, dropAt, deliveryPoint);
            if (!released && flightTime >= dropAt)
            {
                // The product appears 2.1 m above the site with a slight downward push; if
                // spawning fails the order is refunded.
                if (!SpawnItem(pending.itemPrefab, deliveryPoint + Vector3.up * 2.1f, Vector3.down * .4f)) { RefundPending(); Destroy(courier); return; }
                released = true;
            }
            // Clearing pending here frees the shop for the next order.
            if (done) { Destroy(courier); courier = null; pending = null; }
        }
        private void RefundPending()
        {
            // Refunds only an undropped order; any payment other than Ore goes back to ingots.
            if (pending != null && !released)
            {
                if (pending.payment == IronMaterial.Ore) RawIron += pending.price; else Ingots += pending.price;
            }
            pending = null;
        }
        /// <summary>
        /// Returns null when there is no prefab; otherwise the new item is dropped, given the
        /// velocity and registered with the inventory.
        /// </summary>
        public CarryableItem SpawnItem(CarryableItem prefab, Vector3 position, Vector3 velocity)
        {
            if (!prefab) return null;
            var item = Instantiate(prefab, position, Quaternion.identity);
            item.Drop(position);
            // Interpolation and continuous detection smooth the fall and keep a fast item from
            // passing through thin colliders.
            if (item.TryGetComponent(out Rigidbody body)) { body.linearVelocity = velocity; body.interpolation = RigidbodyInterpolation.Interpolate; body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic; }
            inventory.RegisterSpawnedItem(item);
            return item;
        }
        /// <summary>
        /// Structures are also handed to the power network when that component is present.
        /// </summary>
        internal void RegisterStructure(PlacedSupply structure) { structures.Add(structure); var power = GetComponent<LunarPowerNetwork>(); if (power) power.AttachStructure(structure); }
        /// <summary>
        /// Returns the prompt for the aimed supply within 3 m; platforms, charging stations and
        /// busy furnaces only show text, and a press starts smelting only on any other supply.
        /// </summary>
        internal string Interact(bool pressed)
        {
            if (!TryAim(3f, out RaycastHit hit)) return ""; var supply = hit.collider.GetComponentInParent<PlacedSupply>();
            if (!supply) return "";
            if (supply.kind == SupplyItemId.Platform) return "УДЕРЖИВАЙ E — ПЕРЕНЕСТИ ПЛОЩАДКУ";
            if (supply.kind == SupplyItemId.ChargingStation) return "УДЕРЖИВАЙ E — ПЕРЕНЕСТИ СТАНЦИЮ";
            if (supply.Processing) return "ПЕЧЬ · ИДЁТ ПЛАВКА · УДЕРЖИВАЙ E — ПЕРЕНЕСТИ";
            if (pressed) { supply.TrySmelt(out string reason); Notify(reason); }
            return "E — ПЛАВКА · УДЕРЖИВАЙ E — ПЕРЕНЕСТИ";
        }
        internal bool UsePortable(CarryableItem item)
        {
            // Returns true when the item was handled, even if only a notice was shown, and false
            // so the caller can treat the press otherwise.
            if (!item) return false; var oxygen = director.player.GetComponent<OxygenReserve>();
            // Refilling needs a pressurized base with the air filter installed.
            bool repairFacility = oxygen.Pressurized && director.airFilterMission && director.airFilterMission.Installed;
            if (item.supplyItem == SupplyItemId.Medkit)
            {
                var body = director.player.GetComponent<FirstPersonPlayer>();
                // The medkit is consumed only when the legs are injured and the inventory agrees
                // to remove it.
                if (!body.LegsInjured) Notify("НОГИ ЗДОРОВЫ · АПТЕЧКА НЕ ПОТРАЧЕНА");
                else if (inventory.ConsumeSelected(item))
                { body.HealLegs(); Notify("НОГИ ВЫЛЕЧЕНЫ · СКОРОСТЬ ВОССТАНОВЛЕНА"); GameAudio.Play(AudioCue.Use); }
            }
            else if (item.supplyItem == SupplyItemId.OxygenTank)
            {
                // Portable tanks are sealed: only the base repair facility can open and refill them.
                if (item.charge < 1f && repairFacility) { item.SetCharge(1); Notify("БАЛЛОН O2 ЗАПОЛНЕН"); }
                else if (item.charge > 0 && oxygen.Amount < oxygen.capacity)
                {
                    // Capacity 100, reserve 70 and charge 0.5 give min(30, 50) = 30 litres,
                    // leaving the tank at 0.2.
                    float liters = Mathf.Min(oxygen.capacity - oxygen.Amount, item.charge * oxygen.capacity);
                    oxygen.AddReserve(liters); item.SetCharge(item.charge - liters / oxygen.capacity); Notify("КИСЛОРОД ПОПОЛНЕН");
                }
                else Notify("ЗАПРАВКА O2 · В ГЕРМЕТИЧНОЙ БАЗЕ С РАБОТАЮЩИМ ФИЛЬТРОМ");
            }
            else if (item.supplyItem == SupplyItemId.Battery)
            {
                // Use E on a dropped drill to seat the accumulator in its battery pack.
                if (!TryAim(3f, out RaycastHit hit))
                    return false;
                // The press is not handled unless a drill is aimed at; an empty battery or a drill
                // that already has charge still counts as handled.
                var drill = hit.collider.GetComponentInParent<CarryableItem>();
                if (!drill || drill.supplyItem != SupplyItemId.Drill) return false;
                if (item.charge <= 0) { Notify("АККУМУЛЯТОР ПУСТ"); return true; }
                if (drill.charge > 0) { Notify("В ДРЕЛИ УЖЕ ЕСТЬ ЗАРЯД"); return true; }
                // The drill takes the battery's whole charge and the battery item is consumed.
                drill.SetCharge(item.charge); director.RecordPreparedDrill();
                AttachDrillBatteryVisual(drill, item.model);
                inventory.ConsumeSelected(item); Notify("АККУМУЛЯТОР УСТАНОВЛЕН В ДРЕЛЬ"); GameAudio.Play(AudioCue.Use);
            }
            else if (item.supplyItem == SupplyItemId.MethaneTank)
            {
                // Any aimed PlacedSupply is offered the methane; the tank empties only when
                // AddMethane accepts it.
                if (TryAim(3f, out RaycastHit hit) && hit.collider.GetComponentInParent<PlacedSupply>() is { } furnace && item.charge > 0 && furnace.AddMethane())
                { item.SetCharge(0); Notify("МЕТАН · ПЛАВКА УСКОРЕНА"); }
                else Notify("МЕТАН · УДЕРЖИВАЙ E У ОЗЕРА В ШАХТЕ · E НА ПЕЧЬ — ЗАПРАВИТЬ");
            }
            else return false;
            // Every handled branch ends in first-person view with the held model refreshed.
            director.player.GetComponent<AstronautPlayerVisual>().ForceFirstPerson(); inventory.RefreshHeldVisual(); return true;
        }
        /// <summary>
        /// Replaces any battery model already shown in the drill and fits the new one to the
        /// socket, or to the drill's origin without one.
        /// </summary>
        internal void AttachDrillBatteryVisual(CarryableItem drill, GameObject batteryModel)
        {
            var existing = drill.model.transform.Find("Installed drill battery");
            if (existing) Destroy(existing.gameObject);
            var battery = Instantiate(batteryModel, drill.model.transform); battery.name = "Installed drill battery";
            var socket = drill.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Drill battery socket");
            battery.transform.position = socket ? socket.position : drill.transform.position;
            battery.transform.localRotation = Quaternion.identity;
            var renderers = battery.GetComponentsInChildren<Renderer>();
            if (renderers.Length > 0)
            {
                var bounds = renderers[0].bounds; foreach (var renderer in renderers) bounds.Encapsulate(renderer.bounds);
                // Scales the model so its largest side becomes 0.16 m: a 0.8 m side gives a factor
                // of 0.2.
                battery.transform.localScale *= .16f / Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
                // Bounds are measured again after scaling so the model's centre, not its pivot,
                // lands on the socket.
                var scaled = renderers[0].bounds; foreach (var renderer in renderers) scaled.Encapsulate(renderer.bounds);
                battery.transform.position += (socket ? socket.position : drill.transform.position) - scaled.center;
            }
            // Colliders on the mounted model are disabled.
            foreach (var collider in battery.GetComponentsInChildren<Collider>()) collider.enabled = false;
        }
        internal bool ConsumeDrillCharge(float amount = .04f)
        {
            // The small tolerance lets a charge equal to the cost pass despite float error; a
            // charge below the cost is zeroed and the use refused.
            var charge = DrillCharge; if (charge + .00001f < amount) { if (charge > 0) inventory.VisibleItem.SetCharge(0); Notify("БУР РАЗРЯЖЕН · ЗАРЯДИТЕ АККУМУЛЯТОР"); return false; }
            inventory.VisibleItem.SetCharge(Mathf.Max(0, charge - amount)); return true;
        }
        /// <summary>
        /// Disabling refunds an undropped order and removes the courier.
        /// </summary>
        private void OnDisable() { RefundPending(); if (courier) Destroy(courier); courier = null; }
        /// <summary>
        /// Clears the delivery without a refund, destroys every registered structure and zeroes all
        /// balances and notices.
        /// </summary>
        internal void ResetState()
        {
            if (courier) Destroy(courier); courier = null; pending = null;
            foreach (var structure in structures) if (structure) { structure.gameObject.SetActive(false); Destroy(structure.gameObject); }
            structures.Clear(); RawIron = Ingots = 0; TotalIngotsCollected = 0; notice = ""; noticeUntil = 0;
        }
    }
}
