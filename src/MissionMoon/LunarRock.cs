/*
 * Tracks mining progress on a rock. Each permitted MineIron call adds a hit, and the third hit
 * scatters ironYield carryable ore pieces above the source collider. That hit also swaps the
 * rock's materials to a depleted look. RestoreMining sets progress directly, and ResetMining
 * clears it and puts back the materials saved by ApplyDepletion.
 */
using System;
using UnityEngine;

namespace MissionMoon
{
    /// <summary>A regular moon rock, or one of several rocks containing iron ore.</summary>
    [DisallowMultipleComponent]
    public sealed class LunarRock : MonoBehaviour
    {
        public enum Resource { Stone, IronOre }
        public const int HitsToMine = 3;

        public string variantId;
        public Resource resource;
        [Min(0)]
        public int ironYield;
        public GameObject ironDropModel;

        public int MiningHits { get; private set; }
        /// <summary>
        /// Needs both the IronOre resource and a positive yield.
        /// </summary>
        public bool ContainsIron { get { return resource == Resource.IronOre && ironYield > 0; } }

        /// <summary>
        /// Resets first and then clamps, so 5 becomes 3 and applies depletion, while -1 becomes 0.
        /// </summary>
        internal void RestoreMining(int hits)
        {
            ResetMining();
            MiningHits = Mathf.Clamp(hits, 0, HitsToMine);
            if (MiningHits == HitsToMine) ApplyDepletion();
        }
        public bool CanMineIron
        {
            // Also requires a drop model carrying CarryableItem, because every spawned piece is
            // fetched as one.
            get { return ContainsIron && MiningHits < HitsToMine && ironDropModel && ironDropModel.TryGetComponent<CarryableItem>(out _); }
        }
        internal void MineIron(Collider source, RightHandInventory inventory)
        {
            if (!CanMineIron || !source || !inventory)
                return;
            // Hits before the third only count; nothing spawns.
            MiningHits++;
            if (MiningHits < HitsToMine) return;

            Bounds bounds = source.bounds;
            for (int i = 0; i < ironYield; i++)
            {
                // Each piece is rotated about 137.5° from the last, on a radius of 0.12 + 0.09√i.
                // For i = 4, the angle is 9.6 rad, the radius 0.30, and the height 0.52 above the
                // collider top.
                float angle = i * 2.39996f;
                Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Vector3 spawn = new Vector3(bounds.center.x, bounds.max.y + .24f + .07f * i, bounds.center.z)
                    + outward * (.12f + .09f * Mathf.Sqrt(i));
                CarryableItem ore = Instantiate(ironDropModel, spawn, Quaternion.identity).GetComponent<CarryableItem>();
                ore.Drop(spawn);
                if (ore.TryGetComponent<Rigidbody>(out Rigidbody body))
                {
                    // Later pieces are thrown faster, and they spin about the horizontal axis
                    // perpendicular to their outward direction.
                    body.linearVelocity = outward * (1.05f + .12f * i) + Vector3.up * .45f;
                    body.angularVelocity = Vector3.Cross(Vector3.up, outward) * 3f;
                }
                inventory.RegisterSpawnedItem(ore);
            }
            ApplyDepletion();
        }

        /// <summary>
        /// Saved by ApplyDepletion so that ResetMining can put the original materials back.
        /// </summary>
        MeshRenderer[] minedRenderers;
        Material[][] intactMaterials;

        void ApplyDepletion()
        {
            minedRenderers = GetComponentsInChildren<MeshRenderer>(true);
            intactMaterials = new Material[minedRenderers.Length][];
            for (int i = 0; i < minedRenderers.Length; i++)
            {
                Material[] materials = minedRenderers[i].sharedMaterials;
                intactMaterials[i] = materials;
                // Every slot is filled with the renderer's material named MM_Ore_Basalt. Renderers
                // without it keep their materials.
                Material depleted = Array.Find(materials, material => material && material.name == "MM_Ore_Basalt");
                if (!depleted) continue;
                Material[] updated = new Material[materials.Length];
                for (int slot = 0; slot < updated.Length; slot++) updated[slot] = depleted;
                minedRenderers[i].sharedMaterials = updated;
            }
        }

        internal void ResetMining()
        {
            MiningHits = 0;
            if (minedRenderers == null) return;
            for (int i = 0; i < minedRenderers.Length; i++)
                if (minedRenderers[i]) minedRenderers[i].sharedMaterials = intactMaterials[i];
            minedRenderers = null;
            intactMaterials = null;
        }
    }
}
