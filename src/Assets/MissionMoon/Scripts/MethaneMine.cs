/*
 * Simulates a methane cave: a lake at its floor where a held methane tank is filled, and oxygen
 * pockets that refill the player's reserve and a held oxygen tank. Awake caches the player's
 * components and each pocket's original local pose, so ResetState can restore them along with the
 * child rubble barriers. Update drains pockets the player touches, hides empty ones and brings
 * them back full after a delay; it writes an oxygen hint that ProcessInput reuses. ProcessInput is
 * called from outside with the keyboard state and rebuilds Hint and Filling on every call. The
 * execution order of -20 runs Awake and Update before scripts left at the default order.
 */
using UnityEngine;

namespace MissionMoon
{
    /// <summary>Methane cavity with a fillable CH4 lake and respawning oxygen pockets.</summary>
    [DefaultExecutionOrder(-20)]
    public sealed class MethaneMine : MonoBehaviour
    {
        /// <summary>
        /// Cave floor distance below this object's origin; BottomY and LakeY derive from it.
        /// </summary>
        [Min(1f)] public float depth = 32f;
        [Min(1f)] public float lakeRadius = 4.5f;
        [Min(1f)] public float safeRadius = 22f;
        public MoonCrashDirector director;
        public Mesh sourceTerrainMesh;
        public Vector3[] passageFloor = System.Array.Empty<Vector3>();
        public CaveRubbleBarrier rubble;
        [Min(0.1f)] public float fillSeconds = 3f;
        [Min(1f)] public float pocketCapacity = 160f;
        [Min(1f)] public float pocketRespawnSeconds = 12f;
        public Transform[] oxygenPockets = System.Array.Empty<Transform>();
        /// <summary>
        /// Remaining gas per pocket, indexed the same as oxygenPockets.
        /// </summary>
        float[] gas;
        /// <summary>
        /// Seconds until each empty pocket returns; counted down only while its gas is empty.
        /// </summary>
        float[] respawn;
        Vector3[] pocketPositions;
        Vector3[] pocketScales;
        OxygenReserve reserve;
        RightHandInventory inventory;
        /// <summary>
        /// Written by Update, so ProcessInput shows it when the player is not at the lake.
        /// </summary>
        string oxygenHint;

        public float BottomY => transform.position.y - depth;
        public float LakeY => BottomY + 0.25f;
        public string Hint { get; private set; }
        public bool Filling { get; private set; }

        void Awake()
        {
            if (!director) director = FindAnyObjectByType<MoonCrashDirector>();
            reserve = director.player.GetComponent<OxygenReserve>();
            inventory = director.player.GetComponent<RightHandInventory>();
            // Drops null or destroyed entries so every later array index refers to a live pocket.
            oxygenPockets = System.Array.FindAll(oxygenPockets ?? System.Array.Empty<Transform>(),
                                                 pocket => pocket);
            pocketPositions = new Vector3[oxygenPockets.Length];
            pocketScales = new Vector3[oxygenPockets.Length];
            gas = new float[oxygenPockets.Length];
            respawn = new float[oxygenPockets.Length];
            for (int i = 0; i < oxygenPockets.Length; i++)
            {
                pocketPositions[i] = oxygenPockets[i].localPosition;
                pocketScales[i] = oxygenPockets[i].localScale;
            }
            ResetState();
        }

        public void ResetState()
        {
            foreach (var wall in GetComponentsInChildren<CaveRubbleBarrier>(true)) wall.ResetState();
            Filling = false;
            Hint = oxygenHint = "";
            // ResetState can run before Awake has built the arrays, so pocket restoration is
            // skipped then.
            if (gas == null) return;
            for (int i = 0; i < gas.Length; i++)
            {
                if (!oxygenPockets[i]) continue;
                gas[i] = pocketCapacity;
                respawn[i] = 0f;
                oxygenPockets[i].gameObject.SetActive(true);
                oxygenPockets[i].localPosition = pocketPositions[i];
                oxygenPockets[i].localScale = pocketScales[i];
            }
        }

        /// <summary>
        /// The x/z distance must be inside safeRadius, and the height no more than 4 below the
        /// floor: with the origin at y 0 and depth 32, y -35 passes and y -37 fails.
        /// </summary>
        public bool ContainsSafeDepth(Vector3 point)
        {
            Vector3 d = point - transform.position;
            return d.x * d.x + d.z * d.z < safeRadius * safeRadius && point.y >= BottomY - 4f;
        }

        /// <summary>
        /// A cylinder around the lake: with defaults the horizontal radius is 5.9 and, with origin
        /// y 0, height runs from -32.4 to -30.25.
        /// </summary>
        public bool NearLake(Vector3 point)
        {
            Vector3 d = point - transform.position;
            return d.x * d.x + d.z * d.z <= (lakeRadius + 1.4f) * (lakeRadius + 1.4f) &&
                   point.y >= BottomY - 0.4f && point.y <= LakeY + 1.5f;
        }

        /// <summary>
        /// Returns true only when the player stands at the lake holding a methane tank; holding E
        /// adds fill scaled by frame time.
        /// </summary>
        internal bool ProcessInput(UnityEngine.InputSystem.Keyboard keys, bool allowed)
        {
            Filling = false;
            // Starts from the oxygen hint, then overrides it whenever the player is at the lake.
            Hint = allowed ? oxygenHint : "";
            if (!allowed || !NearLake(director.player.transform.position)) return false;
            var tank = inventory.VisibleItem;
            if (!tank || tank.supplyItem != SupplyItemId.MethaneTank)
            {
                Hint = "ОЗЕРО CH4 · ВОЗЬМИ ПУСТОЙ МЕТАНОВЫЙ БАЛЛОН";
                return false;
            }
            // 0.9999 rather than 1 tolerates float rounding in the accumulated charge.
            if (tank.charge >= 0.9999f)
            {
                Hint = "БАЛЛОН CH4 ЗАПОЛНЕН";
                return true;
            }
            if (keys != null && keys.eKey.isPressed)
            {
                director.player.GetComponent<AstronautPlayerVisual>().ForceFirstPerson();
                var oldModel = tank.model;
                // With fillSeconds 3 and 60 frames per second, each frame adds about 0.0056, so an
                // empty tank fills in about 3 seconds of holding E.
                tank.SetCharge(tank.charge + Time.deltaTime / Mathf.Max(0.1f, fillSeconds));
                // SetCharge may swap the tank's model, and only then is the held visual rebuilt.
                if (oldModel != tank.model) inventory.RefreshHeldVisual();
                Filling = true;
            }
            Hint = tank.charge >= 0.9999f ? "БАЛЛОН CH4 ЗАПОЛНЕН" :
                   $"УДЕРЖИВАЙ E — НАБРАТЬ МЕТАН · {(tank.charge * 100f):0}%";
            return true;
        }

        void Update()
        {
            // Cleared every frame; if several pockets are in range, the last one processed sets
            // the hint.
            oxygenHint = "";
            if (!director || !director.InControl) return;
            float dt = Time.deltaTime;
            Vector3 playerPoint = director.player.transform.TransformPoint(director.player.center);
            var tank = inventory.VisibleItem;
            for (int i = 0; i < oxygenPockets.Length; i++)
            {
                var pocket = oxygenPockets[i];
                if (!pocket) continue;
                // An empty pocket waits out its timer; when the timer expires it refills and is
                // processed again in the same frame.
                if (gas[i] <= 0.001f)
                {
                    respawn[i] -= dt;
                    if (respawn[i] > 0f) continue;
                    gas[i] = pocketCapacity;
                    pocket.gameObject.SetActive(true);
                }
                pocket.localPosition = pocketPositions[i];
                float fullness = gas[i] / Mathf.Max(1f, pocketCapacity);
                // Full pockets sit at their original scale and empty ones at 0.92 of it, with a
                // pulse of ±0.012 offset per index.
                pocket.localScale = pocketScales[i] * (0.92f + 0.08f * fullness +
                                                     Mathf.Sin(Time.time * 1.5f + i) * 0.012f);
                // The player counts as touching a pocket within 1.65 units of the point from
                // player.center.
                if ((playerPoint - pocket.position).sqrMagnitude > 1.65f * 1.65f) continue;
                // Takes the least of the reserve's missing space, 20 per second and the pocket's
                // gas: 90 of 100 with dt 0.02 gives min(10, 0.4, gas) = 0.4.
                float supplied = Mathf.Min(Mathf.Max(0f, reserve.capacity - reserve.Amount),
                                           20f * dt, gas[i]);
                reserve.AddReserve(supplied);
                gas[i] -= supplied;
                if (tank && tank.supplyItem == SupplyItemId.OxygenTank && tank.charge < 1f)
                {
                    // Tank charge is a fraction of reserve.capacity, so the missing charge is
                    // converted to reserve units, capped at 25 per second and the gas left after
                    // the reserve took its share.
                    float filled = Mathf.Min((1f - tank.charge) * reserve.capacity, 25f * dt, gas[i]);
                    if (filled > 0f)
                    {
                        var oldModel = tank.model;
                        tank.SetCharge(tank.charge + filled / reserve.capacity);
                        gas[i] -= filled;
                        if (oldModel != tank.model) inventory.RefreshHeldVisual();
                    }
                }
                oxygenHint = tank && tank.supplyItem == SupplyItemId.OxygenTank
                    ? $"ПУЗЫРЬ O2 · БАЛЛОН {(tank.charge * 100f):0}% · ЗАПАС ПУЗЫРЯ {(gas[i] / pocketCapacity * 100f):0}%"
                    : "ПУЗЫРЬ O2 · КИСЛОРОД ПОПОЛНЯЕТСЯ · ВОЗЬМИ БАЛЛОН ДЛЯ ЗАПРАВКИ";
                // Below the threshold the gas snaps to zero, the respawn timer starts and the
                // pocket is hidden.
                if (gas[i] <= 0.001f)
                {
                    gas[i] = 0f;
                    respawn[i] = pocketRespawnSeconds;
                    pocket.gameObject.SetActive(false);
                }
            }
        }
    }
}
