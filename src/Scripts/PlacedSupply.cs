/*
 * Runs one furnace smelting job at a time for a placed supply. TrySmelt checks the kind, that no
 * job is running and that power is live, then spends ore from the owning LunarEconomy and starts a
 * countdown. Update advances the countdown only while powered and spawns one ingot when it reaches
 * zero. AddMethane halves the remaining time once per job, and RestoreProcessing sets the timer
 * and boost flag directly.
 */
using UnityEngine;

namespace MissionMoon
{
    /// <summary>Bounds, ownership, and one-job behavior for a supply purchase.</summary>
    public sealed class PlacedSupply : MonoBehaviour
    {
        public SupplyItemId kind;
        public Vector3 footprint;
        private LunarEconomy economy;
        private float remaining;
        private bool boosted;
        private PowerDevice power;
        public bool Processing => remaining > 0f;
        internal float Remaining => remaining;
        internal bool Boosted => boosted;
        internal void RestoreProcessing(float seconds, bool methane)
        { remaining = Mathf.Max(0f, seconds); boosted = methane; }
        /// <summary>
        /// A platform with a BoxCollider uses the collider's height as its top surface; everything
        /// else uses footprint.y along the object's up axis.
        /// </summary>
        public Vector3 Surface => transform.position + transform.up * (kind == SupplyItemId.Platform && GetComponent<BoxCollider>() ? GetComponent<BoxCollider>().size.y : footprint.y);

        internal void Initialize(SupplyCatalog.Product product, LunarEconomy owner)
        { kind = product.id; footprint = product.footprint; economy = owner; }

        public bool TrySmelt(out string message)
        {
            if (kind != SupplyItemId.Furnace) { message = "ПЛОЩАДКА · СТАВЬТЕ ОБЪЕКТЫ НА ПОВЕРХНОСТЬ"; return false; }
            if (Processing) { message = "ПЛАВКА УЖЕ ИДЁТ"; return false; }
            power = GetComponent<PowerDevice>();
            // Require the current live network before consuming ore.
            if (!power || !power.Network || !power.Network.CanSupplyNow(power, power.furnaceRate))
            { message = "НЕТ ПИТАНИЯ · ПОДКЛЮЧИТЕ ПЕЧЬ К ПАНЕЛИ ИЛИ СТАНЦИИ"; return false; }
            // The prefab check runs first, so without an ingot prefab no ore is spent and the ore
            // message is shown.
            if (!economy.Catalog.ingotPrefab || !economy.TrySpend(IronMaterial.Ore, economy.Catalog.orePerIngot))
            { message = $"НУЖНО {economy.Catalog.orePerIngot} РУДЫ"; return false; }
            remaining = economy.Catalog.smeltSeconds;
            boosted = false;
            message = "ПЛАВКА НАЧАТА";
            GameAudio.Play(AudioCue.Use, transform.position, 1f);
            return true;
        }

        internal bool AddMethane()
        {
            if (!Processing || boosted) return false;
            // For example, 30 s left becomes 15 s. The boosted flag stops a second halving within
            // the same job.
            remaining *= .5f;
            boosted = true;
            return true;
        }

        private void Update()
        {
            if (!power) power = GetComponent<PowerDevice>();
            // Without power the countdown simply pauses.
            if (remaining > 0f && power && power.Powered)
            {
                remaining = Mathf.Max(0f, remaining - Time.deltaTime);
                // The ingot spawns only once, because remaining stays at zero and the countdown
                // requires it above zero. It lands in front at .4 plus half the footprint depth,
                // and .15 up.
                if (remaining == 0f)
                {
                    Vector3 spawn = Surface + transform.forward * (.4f + footprint.z * .5f) + Vector3.up * .15f;
                    economy.SpawnItem(economy.Catalog.ingotPrefab, spawn, Vector3.up * .2f);
                    GameAudio.Play(AudioCue.Success, transform.position, .6f);
                }
            }
        }
    }
}
