/*
 * Saves the mission's progress in this scene to a JSON checkpoint file and rebuilds the scene from
 * it on load. Update watches the current mission number and starts WriteCheckpoint when the stage
 * passes savedStage while the player is in control. WriteCheckpoint snapshots the scene through
 * Capture, writes a temp file, then moves it over the main file. On scene start, Initialize checks
 * the header and catalog kinds before RestoreSafely steps through the Restore coroutine. If
 * restoring throws, the scene reloads with skipLoadOnce set, so it starts fresh. Capture and
 * Restore must build the power device list in the same order, because saved wires refer to it by
 * index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MissionMoon
{
    public sealed class MissionCheckpoint : MonoBehaviour
    {
        /// <summary>
        /// A copy of a Transform's world position and rotation, taken when the object is
        /// constructed.
        /// </summary>
        [Serializable]
        public sealed class Pose
        {
            public Vector3 position;
            public Quaternion rotation;
            public Pose(Transform t) { position = t.position; rotation = t.rotation; }
        }

        /// <summary>
        /// One carryable object. If it is held, slot gives its hand slot. If it is docked, station
        /// and dock say where.
        /// </summary>
        [Serializable]
        public sealed class Item
        {
            public SupplyItemId kind;
            public IronMaterial material;
            public string name;
            public float charge;
            public Pose pose;
            public bool drillBattery;
            // -1 если деталь не в руке, иначе индекс слота руки.
            public int slot = -1;
            /// <summary>
            /// station is an index into the same Save's structures array, and dock is 0 or 1. Both
            /// stay -1 when the item is not in a charging station.
            /// </summary>
            public int station = -1, dock = -1;
        }

        /// <summary>
        /// One piece of placed equipment. energy is 0 when the structure has no PowerDevice.
        /// </summary>
        [Serializable]
        public sealed class Structure
        {
            public SupplyItemId kind;
            public Pose pose;
            public float energy, remaining;
            public bool boosted;
        }

        /// <summary>
        /// from and to index the device list: 0 is the installed ship panel and i+1 is
        /// structures[i]. output and input index each device's
        /// GetComponentsInChildren&lt;PowerPort&gt;(true) array.
        /// </summary>
        [Serializable]
        public sealed class Wire
        {
            public int from, to, output, input;
        }

        /// <summary>
        /// path is the sibling-index chain built by Identity. hits holds mining hits for ore rocks
        /// and cuts for cave rubble.
        /// </summary>
        [Serializable]
        public sealed class Rock
        {
            public string path;
            public int hits;
        }

        /// <summary>
        /// The root JSON object. HasValidHeader accepts it only when version is 1.
        /// </summary>
        [Serializable]
        public sealed class Save
        {
            public int version = 1;
            public int nextMission;
            public int ore, ingots, totalIngots;
            public string scene;
            /// <summary>
            /// HasValidHeader requires exactly 9 mission flags and exactly 5 repair states.
            /// </summary>
            public bool[] flags;
            public bool[] repairs;
            public float daylightPhase;
            public bool filterCarrying, filterInstalled, panelCarrying, panelInstalled, fueled, finalCheck;
            /// <summary>
            /// rover stays null when Capture finds no rover. Restore then leaves the rover where it
            /// is.
            /// </summary>
            public Pose filter, panel, loosePanel, rover;
            /// <summary>
            /// An order that was not delivered. Restore spawns it again at the ship exit.
            /// </summary>
            public SupplyItemId undelivered;
            public Item[] items;
            public Structure[] structures;
            public Wire[] wires;
            public Rock[] oreRocks, caveRocks;
        }

        /// <summary>
        /// The header check requires save.scene to equal this path, so checkpoints from any other
        /// scene are rejected.
        /// </summary>
        internal const string MissionScenePath = "Assets/MissionMoon/Scenes/MoonCrash_Intro.unity";
        // Отдельный слот для проверяемых прогонов, чтобы NUnit не трогал личное сохранение игрока.
        internal static string TestSavePath;
        /// <summary>
        /// TestSavePath wins when it is set. Otherwise the file sits in Unity's persistent data
        /// folder.
        /// </summary>
        internal static string SavePath => TestSavePath ?? Path.Combine(Application.persistentDataPath, "mission-checkpoint.json");
        private MoonCrashDirector director;
        /// <summary>
        /// restoring stops Update and Recover while a load runs. busy stops two writes from
        /// overlapping. loading is set once a reload has been requested.
        /// </summary>
        private bool restoring, busy, loading;
        /// <summary>
        /// retryAt is the Time.time before which a failed write is not retried. failedAt is the
        /// unscaled time when failure was first seen, or -1 while the player has not failed.
        /// </summary>
        private float retryAt, failedAt = -1f;
        private bool defeatMenuShown;
        /// <summary>
        /// savedStage is the highest stage written or restored. It starts at 1, so mission 2 is the
        /// first stage written, which matches the header minimum of 2.
        /// </summary>
        private int savedStage = 1;
        /// <summary>
        /// This is static so it survives a scene reload. The next Initialize clears it and skips
        /// loading.
        /// </summary>
        private static bool skipLoadOnce;

        internal bool Restoring => restoring;

        /// <summary>
        /// Wires, rocks and the rover pose are not checked here. Restore tolerates those being
        /// null.
        /// </summary>
        private static bool HasValidHeader(Save save)
            => save != null
                && save.version == 1
                && save.scene == MissionScenePath
                && save.nextMission >= 2
                && save.nextMission <= 13
                && save.flags != null && save.flags.Length == 9
                && save.items != null && save.structures != null
                && save.repairs != null && save.repairs.Length == 5
                && save.filter != null && save.panel != null && save.loosePanel != null;

        /// <summary>
        /// Fails when the file is missing, the header is invalid, the scene is not in the build
        /// list, or reading throws.
        /// </summary>
        internal static bool TryGetResumeScene(out int buildIndex)
        {
            buildIndex = -1;
            try
            {
                if (!File.Exists(SavePath)) return false;
                Save save = JsonUtility.FromJson<Save>(File.ReadAllText(SavePath));
                if (!HasValidHeader(save)) return false;
                // GetBuildIndexByScenePath returns -1 for a scene that is not in the build
                // settings, which makes the result false.
                buildIndex = SceneUtility.GetBuildIndexByScenePath(save.scene);
                return buildIndex >= 0;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Deletes the temp file and the backup as well, so Replace cannot later bring an old
        /// checkpoint back.
        /// </summary>
        internal static void ClearSavedGame()
        {
            foreach (string path in new[] { SavePath + ".tmp", SavePath + ".bak", SavePath })
                if (File.Exists(path)) File.Delete(path);
        }

        /// <summary>
        /// The whole file is validated before restoring starts, so a bad file never half-restores
        /// the scene. On any failure a warning is logged and the scene keeps its fresh state.
        /// </summary>
        public void Initialize(MoonCrashDirector owner)
        {
            director = owner;
            if (skipLoadOnce) { skipLoadOnce = false; return; }
            if (!File.Exists(SavePath)) return;
            try
            {
                Save save = JsonUtility.FromJson<Save>(File.ReadAllText(SavePath));
                // The save must also belong to the scene this component is in, not only name the
                // mission scene.
                if (!HasValidHeader(save) || save.scene != gameObject.scene.path)
                    throw new InvalidDataException("Checkpoint format or scene mismatch");
                SupplyCatalog catalog = director.GetComponent<LunarEconomy>().Catalog;
                // Each structure kind must exist in the catalog and be placeable, because Restore
                // passes that product to RestoreStructure.
                foreach (Structure structure in save.structures)
                    if (structure == null || structure.pose == null ||
                        catalog.Find(structure.kind) == null || !catalog.Find(structure.kind).Placeable)
                        throw new InvalidDataException("Unknown saved equipment");
                // Items of kind None are allowed because Restore finds them by name among objects
                // already in the scene.
                foreach (Item item in save.items)
                    if (item == null || item.pose == null ||
                        (item.kind != SupplyItemId.None && catalog.Find(item.kind) == null))
                        throw new InvalidDataException("Unknown saved item");
                // restoring is set before the coroutine starts, so Update does not write a
                // checkpoint during the load.
                restoring = true; StartCoroutine(RestoreSafely(save));
            }
            catch (Exception e) { Debug.LogWarning("Не удалось загрузить сохранение: " + e.Message); }
        }

        /// <summary>
        /// Steps Restore by hand so its exceptions can be caught, since C# forbids yield inside a
        /// try that has a catch. After a failure the scene reloads with skipLoadOnce set. The file
        /// stays, so the next Initialize skips it once and starts fresh.
        /// </summary>
        private IEnumerator RestoreSafely(Save save)
        {
            IEnumerator steps = Restore(save);
            while (true)
            {
                bool more;
                try { more = steps.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogWarning("Ошибка восстановления сохранения: " + e.Message);
                    skipLoadOnce = true;
                    SceneManager.LoadScene(gameObject.scene.path);
                    yield break;
                }
                if (!more) yield break;
                // Passes on whatever Restore yields, so its yield return null still waits one
                // frame.
                yield return steps.Current;
            }
        }

        /// <summary>
        /// After a failure, the defeat menu is tried every frame once 0.7 unscaled seconds have
        /// passed, until ShowDefeat returns true. Unscaled time keeps this working while the game
        /// is paused.
        /// </summary>
        private void Update()
        {
            if (!director || restoring || loading) return;
            if (director.PlayerFailed)
            {
                if (failedAt < 0f) failedAt = Time.unscaledTime;
                if (!defeatMenuShown && Time.unscaledTime - failedAt >= 0.7f)
                    defeatMenuShown = PauseMenu.ShowDefeat(director.FailureReason);
                return;
            }
            // Reset once the player is no longer failed, so a later failure starts a new 0.7 s
            // delay.
            failedAt = -1f;
            defeatMenuShown = false;
            if (PauseMenu.IsPaused) return;
            // Управление остаётся у миссии 13 до выключения насосов и захода в корабль.
            int next = director.CurrentMissionNumber;
            ShipPowerMission panelMission = director.GetComponent<ShipPowerMission>();
            if (panelMission && panelMission.FinalSystemsChecked) next = 13;
            // Writes only when the stage rises. retryAt throttles attempts to one every 5 s after
            // an error.
            if (director.InControl && next > savedStage && !busy && Time.time >= retryAt)
                StartCoroutine(WriteCheckpoint(next));
        }

        // Стартовый экран уже спросил, не лежит ли здесь сохранение.
        internal static void RestartFromBeginning(int buildIndex)
        {
            // Set before the intro starts the scene, so that scene's Initialize ignores the
            // existing file. CancelPendingFreshStart clears the flag if the fresh start is
            // abandoned.
            skipLoadOnce = true;
            MissionIntroSequence.Begin(buildIndex);
        }

        internal static void CancelPendingFreshStart() => skipLoadOnce = false;

        /// <summary>
        /// Reloads the scene, and Initialize then loads the file again. loading also stops Update
        /// from writing or showing the defeat menu during the reload.
        /// </summary>
        public void Recover()
        {
            if (loading || restoring || busy) return;
            loading = true;
            SceneManager.LoadScene(gameObject.scene.path);
        }

        /// <summary>
        /// Waits for any running write, then writes stage 13 even if savedStage is already 13.
        /// </summary>
        internal IEnumerator SaveBeforeDeparture()
        {
            while (busy) yield return null;
            yield return WriteCheckpoint(13);
        }

        private IEnumerator WriteCheckpoint(int stage)
        {
            busy = true;
            MissionHud hud = FindAnyObjectByType<MissionHud>(); if (hud) hud.ShowSaving();
            // One frame passes so the HUD can show the saving indicator before the capture work.
            yield return null;
            try
            {
                Save save = Capture(stage);
                string json = JsonUtility.ToJson(save), tmp = SavePath + ".tmp";
                Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
                File.WriteAllText(tmp, json);
                // File.Replace needs an existing destination, and it keeps the previous checkpoint
                // as .bak. The first save uses Move instead.
                if (File.Exists(SavePath)) File.Replace(tmp, SavePath, SavePath + ".bak");
                else File.Move(tmp, SavePath);
                // Updated only after a successful write. The catch path leaves it unchanged, so
                // Update tries again after retryAt.
                savedStage = stage;
            }
            catch (Exception e)
            {
                retryAt = Time.time + 5f;
                if (hud) hud.ShowSaveError(); Debug.LogWarning("Не удалось сохранить задание: " + e.Message);
            }
            busy = false;
        }

        /// <summary>
        /// Structures are sorted by InstanceID. Inactive ones count only when SupplyPlacement is
        /// currently moving them.
        /// </summary>
        internal Save Capture(int stage)
        {
            LunarEconomy economy = director.GetComponent<LunarEconomy>();
            RightHandInventory inv = director.player.GetComponent<RightHandInventory>();
            ShipPowerMission panel = director.GetComponent<ShipPowerMission>();
            AirFilterMission filter = director.airFilterMission;
            LunarCargoRover rover = FindAnyObjectByType<LunarCargoRover>();
            SupplyPlacement placement = director.player.GetComponent<SupplyPlacement>();
            PlacedSupply[] structures = Array.FindAll(
                FindObjectsByType<PlacedSupply>(FindObjectsInactive.Include, FindObjectsSortMode.InstanceID),
                structure => structure.gameObject.activeInHierarchy ||
                    (placement && placement.IncludesMoving(structure.transform)));
            // Порядок устройств должен совпадать с этим списком при восстановлении.
            List<PowerDevice> devices = new List<PowerDevice>();
            // The installed panel is always device 0, matching the order Restore builds.
            devices.Add(panel.installedPanel.GetComponent<PowerDevice>());
            Save s = new Save { scene = gameObject.scene.path, nextMission = stage, flags = director.CaptureMissionFlags(), ore = economy.RawIron, ingots = economy.Ingots, totalIngots = economy.TotalIngotsCollected, filterCarrying = filter.Carrying, filterInstalled = filter.Installed, filter = new Pose(filter.recoveryFilter.transform), panelCarrying = panel.Carrying, panelInstalled = panel.PanelInstalled, fueled = panel.MethaneFueled, finalCheck = panel.FinalSystemsChecked, panel = new Pose(panel.installedPanel.transform), loosePanel = new Pose(panel.loosePanel.transform), rover = rover ? new Pose(rover.transform) : null, undelivered = economy.UndeliveredOrder, repairs = new bool[5], structures = new Structure[structures.Length] };
            if (LunarDayNight.Instance) s.daylightPhase = LunarDayNight.Instance.phase;
            for (int i = 0; i < 5; i++) s.repairs[i] = director.crashStates.IsRepaired(i);
            for (int i = 0; i < structures.Length; i++)
            {
                // device can be null. It is still added so that structures[i] stays at device
                // index i+1.
                PlacedSupply supply = structures[i]; PowerDevice device = supply.GetComponent<PowerDevice>(); devices.Add(device);
                s.structures[i] = new Structure
                {
                    kind = supply.kind, pose = new Pose(supply.transform),
                    energy = device ? device.Energy : 0f, remaining = supply.Remaining, boosted = supply.Boosted
                };
            }
            List<Item> items = new List<Item>();
            foreach (CarryableItem c in FindObjectsByType<CarryableItem>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                int slot = -1, station = -1, dock = -1;
                // There are three hand slots. An item found in one gets that slot index.
                for (int i = 0; i < 3; i++) if (inv.SlotItem(i) == c) slot = i;
                for (int i = 0; i < structures.Length; i++)
                    if (structures[i].TryGetComponent(out ChargingStation charger))
                        for (int d = 0; d < 2; d++)
                            if (charger.BatteryAt(d) == c) { station = i; dock = d; }
                // Hidden items count only if they are held or docked. Other inactive items are
                // dropped from the save.
                if (!c.gameObject.activeInHierarchy && slot < 0 && station < 0) continue;
                items.Add(new Item { kind = c.supplyItem, material = c.material, name = c.name, charge = c.charge,
                    pose = new Pose(c.transform), slot = slot, station = station, dock = dock,
                    drillBattery = c.supplyItem == SupplyItemId.Drill && c.model && c.model.transform.Find("Installed drill battery") });
            }
            s.items = items.ToArray();
            List<Wire> wires = new List<Wire>();
            // A cable is kept only when both ends are in the device list. Port indices rely on the
            // same GetComponentsInChildren order that Restore repeats.
            foreach (PowerCable cable in director.GetComponent<LunarPowerNetwork>().Cables)
                if (cable && devices.Contains(cable.Output.device) && devices.Contains(cable.Input.device))
                    wires.Add(new Wire { from = devices.IndexOf(cable.Output.device), to = devices.IndexOf(cable.Input.device),
                        output = Array.IndexOf(cable.Output.device.GetComponentsInChildren<PowerPort>(true), cable.Output),
                        input = Array.IndexOf(cable.Input.device.GetComponentsInChildren<PowerPort>(true), cable.Input) });
            s.wires = wires.ToArray();
            List<Rock> ore = new List<Rock>();
            // Only damaged rocks are stored. Untouched rocks keep their scene state on load.
            foreach (LunarRock r in FindObjectsByType<LunarRock>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (r.MiningHits > 0) ore.Add(new Rock { path = Identity(r.transform), hits = r.MiningHits });
            s.oreRocks = ore.ToArray();
            List<Rock> cave = new List<Rock>();
            foreach (CaveRubbleRock r in FindObjectsByType<CaveRubbleRock>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (r.Cuts > 0) cave.Add(new Rock { path = Identity(r.transform), hits = r.Cuts });
            s.caveRocks = cave.ToArray();
            return s;
        }

        private IEnumerator Restore(Save s)
        {
            yield return null; // Все Awake-методы уже создали чистое стартовое состояние.
            // The steps run in order: mission flags, daylight, filter, panel, repairs and
            // balances, then items, structures, order, rocks and rover. Wires come a frame later.
            LunarEconomy economy = director.GetComponent<LunarEconomy>();
            RightHandInventory inv = director.player.GetComponent<RightHandInventory>();
            SupplyPlacement placement = director.player.GetComponent<SupplyPlacement>();
            ShipPowerMission panel = director.GetComponent<ShipPowerMission>();
            // Сначала восстановить стадии, чтобы помощник сразу продолжил с нужной задачи.
            director.ResumeCheckpoint(s.flags);
            if (LunarDayNight.Instance) { LunarDayNight.Instance.phase = s.daylightPhase; LunarDayNight.Instance.Evaluate(); }
            director.airFilterMission.RestoreCheckpoint(s.filterCarrying, s.filterInstalled, s.filter.position, s.filter.rotation);
            panel.RestoreCheckpoint(s.panelCarrying, s.panelInstalled, s.fueled, s.finalCheck,
                s.panel.position, s.panel.rotation, s.loosePanel.position, s.loosePanel.rotation);
            // Mathf.Min bounds the loop by the array length. Repairs are only applied, never
            // undone.
            for (int i = 0; i < Mathf.Min(5, s.repairs.Length); i++) if (s.repairs[i]) director.crashStates.Repair(i);
            economy.RestoreBalances(s.ore, s.ingots, s.totalIngots);
            // Collected before anything is hidden, so scene-authored items can still be found by
            // name while inactive.
            CarryableItem[] allItems = FindObjectsByType<CarryableItem>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            inv.ClearCheckpointSlots();
            // The hands are emptied and every existing item is hidden, so only items listed in the
            // save reappear.
            foreach (CarryableItem item in allItems) item.gameObject.SetActive(false);
            List<PlacedSupply> structures = new List<PlacedSupply>();
            List<PowerDevice> devices = new List<PowerDevice>();
            // Rebuilds Capture's device order: the panel at 0, then each structure in saved order,
            // nulls included, so wire indices line up.
            devices.Add(panel.installedPanel.GetComponent<PowerDevice>());
            foreach (Structure st in s.structures)
            {
                SupplyCatalog.Product product = economy.Catalog.Find(st.kind);
                PlacedSupply supply = placement.RestoreStructure(product, st.pose.position, st.pose.rotation);
                supply.RestoreProcessing(st.remaining, st.boosted);
                PowerDevice device = supply.GetComponent<PowerDevice>();
                if (device) device.RestoreEnergy(st.energy);
                structures.Add(supply); devices.Add(device);
            }
            foreach (Item rec in s.items)
            {
                CarryableItem item = null;
                // An item with no kind and no material is a scene object. The first object with
                // the same name is reused.
                if (rec.kind == SupplyItemId.None && rec.material == IronMaterial.None)
                    item = Array.Find(allItems, c => c && c.name == rec.name);
                else
                {
                    // Ore and ingot materials take their prefabs first. Otherwise the prefab comes
                    // from the catalog kind. A missing prefab leaves item null and the entry is
                    // skipped.
                    CarryableItem prefab = rec.material == IronMaterial.Ore ? economy.Catalog.orePrefab :
                        rec.material == IronMaterial.Ingot ? economy.Catalog.ingotPrefab : economy.Catalog.Find(rec.kind)?.itemPrefab;
                    if (prefab) item = economy.SpawnItem(prefab, rec.pose.position, Vector3.zero);
                }
                if (!item) continue;
                item.Drop(rec.pose.position); item.transform.rotation = rec.pose.rotation; item.SetCharge(rec.charge);
                if (rec.drillBattery) economy.AttachDrillBatteryVisual(item, economy.Catalog.Find(SupplyItemId.Battery).itemPrefab.model);
                // A hand slot wins over docking. station and dock are range-checked because they
                // come from the file.
                if (rec.slot >= 0) inv.RestoreCheckpointSlot(rec.slot, item);
                else if (rec.station >= 0 && rec.station < structures.Count && rec.dock >= 0 && rec.dock < 2 &&
                    structures[rec.station].TryGetComponent(out ChargingStation charger)) charger.RestoreBattery(rec.dock, item);
            }
            if (s.undelivered != SupplyItemId.None)
            {
                SupplyCatalog.Product product = economy.Catalog.Find(s.undelivered);
                if (product != null)
                    economy.SpawnItem(product.itemPrefab, director.exitPoint.position + Vector3.up * 0.8f, Vector3.zero);
            }
            // Rocks are matched by hierarchy path, so this only works if the scene's sibling order
            // is the same as when it was saved.
            foreach (LunarRock rock in FindObjectsByType<LunarRock>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                foreach (Rock saved in s.oreRocks ?? Array.Empty<Rock>())
                    if (saved.path == Identity(rock.transform)) rock.RestoreMining(saved.hits);
            foreach (CaveRubbleRock rock in FindObjectsByType<CaveRubbleRock>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                foreach (Rock saved in s.caveRocks ?? Array.Empty<Rock>())
                    if (saved.path == Identity(rock.transform)) rock.RestoreCuts(saved.hits);
            LunarCargoRover rover = FindAnyObjectByType<LunarCargoRover>();
            if (rover && s.rover != null)
            {
                rover.transform.SetPositionAndRotation(s.rover.position, s.rover.rotation);
                // The Rigidbody pose is set too, so physics starts from the restored pose and not
                // the old one.
                if (rover.TryGetComponent<Rigidbody>(out Rigidbody body))
                { body.position = s.rover.position; body.rotation = s.rover.rotation; }
            }
            // Wires are restored one frame after the structures are created.
            yield return null;
            LunarPowerNetwork network = director.GetComponent<LunarPowerNetwork>();
            // Each index is bounds-checked because it comes from the file. A connection that fails
            // to restore is logged, and the rest continue.
            foreach (Wire wire in s.wires ?? Array.Empty<Wire>())
                if (wire.from >= 0 && wire.to >= 0 && wire.from < devices.Count && wire.to < devices.Count &&
                    devices[wire.from] && devices[wire.to])
                {
                    PowerPort[] outs = devices[wire.from].GetComponentsInChildren<PowerPort>(true), ins =
                        devices[wire.to].GetComponentsInChildren<PowerPort>(true);
                    if (wire.output >= 0 && wire.input >= 0 && wire.output < outs.Length && wire.input < ins.Length &&
                        !network.RestoreConnection(outs[wire.output], ins[wire.input]))
                        Debug.LogWarning("Не удалось восстановить подключение оборудования");
                }
            // Setting savedStage here keeps Update from rewriting the stage that was just loaded.
            // Clearing restoring turns Update back on.
            savedStage = s.nextMission;
            restoring = false;
            economy.Notify("ПРОГРЕСС ВОССТАНОВЛЕН · ВЫ В КОРАБЛЕ");
        }

        /// <summary>
        /// Joins sibling indices from the root down with "/". For example, child 2 of the scene's
        /// first root gives "0/2".
        /// </summary>
        private static string Identity(Transform t)
        {
            if (!t.parent) return t.GetSiblingIndex().ToString();
            return Identity(t.parent) + "/" + t.GetSiblingIndex();
        }
    }
}
