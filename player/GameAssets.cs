// The game's assets as the Unity project holds them (prefabs, ScriptableObjects, materials, clips, the font and the
// URP asset), made once in code with blank placeholder art, and registered where the game loads them by name.
using System.Collections.Generic;
using MissionMoon;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace MissionMoon.Player
{
    /// <summary>
    /// Builds every placeholder asset once per process and hands them out through static
    /// properties. Register can be called more than once: Game.Start and MoonCrashScene.Build both
    /// call it. The built flag keeps Build from running again, while the name registrations and the
    /// render pipeline are written anew on each call, always with the same objects.
    /// </summary>
    internal static class GameAssets
    {
        // 2 platforms (4) + furnace 2 + station 2 + O2 tank 2 + CH4 tank 2 + medkit 1 = 13 ore; battery, drill, hammer
        // and five repairs = 8 ingots = 16 ore at 2 ore an ingot: 29 ore in all; the scene holds some to spare.
        internal const int OreInScene = 36;
        /// <summary>
        /// Register files this number under "TabletView" in LayerMask.names.
        /// </summary>
        internal const int TabletViewLayer = 8;

        /// <summary>
        /// Set only after the first Build has returned; if Build throws, the flag stays false and
        /// the next Register tries again.
        /// </summary>
        static bool built;
        /// <summary>
        /// Keyed by clip name alone; Build and scene code both go through Clip and share these
        /// entries.
        /// </summary>
        static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();

        internal static SupplyCatalog Catalog { get; private set; }
        internal static CarryableItem Pickaxe { get; private set; }
        internal static CarryableItem OrePrefab { get; private set; }
        /// <summary>
        /// Unity's bool conversion makes this null both before Build has run and after the ore
        /// prefab has been destroyed.
        /// </summary>
        internal static GameObject OreDrop => OrePrefab ? OrePrefab.gameObject : null;
        internal static CarryableItem IngotPrefab { get; private set; }
        internal static GameObject SaucerPrefab { get; private set; }
        internal static GameObject ChargingStationModel { get; private set; }
        internal static GameObject SocketPrefab { get; private set; }
        internal static GameObject PlugPrefab { get; private set; }
        internal static Material CableMaterial { get; private set; }
        internal static GameObject TabletModel { get; private set; }
        internal static GameObject Glove { get; private set; }
        internal static Material ThrustMaterial { get; private set; }
        internal static MissionAudioLibrary Audio { get; private set; }
        internal static MissionIntroAudio IntroAudio { get; private set; }
        internal static TMP_FontAsset Font { get; private set; }
        internal static UniversalRenderPipelineAsset RenderPipeline { get; private set; }

        // A cached silent clip asset of the given name.
        internal static AudioClip Clip(string name, float seconds = 1f)
        {
            // A cached clip is reused only while it still tests true, so a destroyed clip is
            // rebuilt under the same name. The length only matters on the first request: a later
            // call with the same name but other seconds gets the cached clip unchanged.
            if (clips.TryGetValue(name, out AudioClip clip) && clip) return clip;
            // Created inside Object.AssetScope, just as Build is, whether the request comes from
            // Build or later from scene code.
            using (Object.AssetScope()) clip = Art.Clip(name, seconds);
            // The assignment both stores the new clip in the cache and returns it.
            return clips[name] = clip;
        }

        internal static void Register()
        {
            if (!built)
            {
                // Build runs once, wrapped in Object.AssetScope like Clip.
                using (Object.AssetScope()) Build();
                built = true;
            }
            // These entries are written on every call, even when Build is skipped, always pointing
            // at the objects from the first Build.
            Resources.registry["MissionIntro"] = IntroAudio;
            Resources.registry["MissionAudio"] = Audio;
            Resources.registry["MissionTypeface"] = Font;
            Resources.registry["SupplyTablet/SupplyTablet"] = TabletModel;
            LayerMask.names["TabletView"] = TabletViewLayer;
            // Makes the URP asset built below the current render pipeline.
            GraphicsSettings.currentRenderPipeline = RenderPipeline;
        }

        static void Build()
        {
            // A URP asset at full render scale, with shadows drawn up to 120 m.
            RenderPipeline = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
            RenderPipeline.name = "MissionMoon URP";
            RenderPipeline.renderScale = 1f;
            RenderPipeline.shadowDistance = 120f;

            Font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            Font.name = "MissionTypeface";
            // Only a name and the atlas material are set on the font.
            Font.material = Art.Material("MissionTypeface Atlas Material");

            // Each named sound of the audio library gets a silent clip of the given length in
            // seconds; the menu ambience, for example, lasts 30 s.
            Audio = ScriptableObject.CreateInstance<MissionAudioLibrary>();
            Audio.name = "MissionAudio";
            Audio.breathe = Clip("Breathe", 4f);
            Audio.brokenBones = Clip("Broken bones", 1f);
            Audio.itemDrop = Clip("Item drop", .4f);
            Audio.itemPick = Clip("Item pick", .3f);
            Audio.jetpack = Clip("Jetpack", 2f);
            Audio.shipFly = Clip("Ship fly", 3f);
            Audio.shipLand = Clip("Ship land", 3f);
            Audio.menuAmbience = Clip("Menu ambience", 30f);

            // Each spoken line's clip lasts about as long as its caption takes to read.
            IntroAudio = ScriptableObject.CreateInstance<MissionIntroAudio>();
            IntroAudio.name = "MissionIntro";
            // Eight computer lines and seven pilot lines; each array sets both the count of clips
            // and their lengths, so computer[3] gives "Onboard computer 4" a length of 5 s.
            float[] computer = { 3.3f, 3.5f, 2.7f, 5f, 1f, 1.5f, 1.2f, 2.8f }, pilot = { 2f, 2.8f, 1.8f, 1.3f, 1.4f, 2f, 1.5f };
            IntroAudio.computer = new AudioClip[computer.Length];
            IntroAudio.pilot = new AudioClip[pilot.Length];
            // Clip names count from 1 while the array indices count from 0.
            for (int i = 0; i < computer.Length; i++) IntroAudio.computer[i] = Clip("Onboard computer " + (i + 1), computer[i]);
            for (int i = 0; i < pilot.Length; i++) IntroAudio.pilot[i] = Clip("Pilot " + (i + 1), pilot[i]);
            // The start-time arrays match the clip arrays in length and hold only zeros, the
            // default for a new float array.
            IntroAudio.computerStart = new float[computer.Length];
            IntroAudio.pilotStart = new float[pilot.Length];

            CableMaterial = Art.Material("MM_Power_Cable");
            ThrustMaterial = Art.Material("MM_Palm_Thrust_Particles");
            // One glove object serves as the grip model of every carryable made below, so it has
            // to exist before the first Carryable call.
            Glove = Root("MM_Glove_Right");
            Art.Box("Glove", Glove.transform, Vector3.zero, new Vector3(.09f, .05f, .11f), false);
            // The socket and plug are built before the tablet, saucer and station; the station
            // makes its own socket nodes and does not use SocketPrefab.
            SocketPrefab = BuildSocket();
            PlugPrefab = BuildPlug();
            TabletModel = BuildTablet();
            SaucerPrefab = BuildSaucer();
            ChargingStationModel = BuildChargingStation();

            // The pickaxe has no supply item and no iron material, so it is not a catalog product;
            // MoonCrashScene gives it to the player as the starting pickaxe. Its grip sits 0.2 m
            // down the 0.6 m handle.
            Pickaxe = Carryable("Pickaxe", "Кирка", SupplyItemId.None, IronMaterial.None, new Vector3(.08f, .6f, .3f));
            Pickaxe.canMineIron = true;
            Pickaxe.grip = new Vector3(0, -.2f, 0);
            // Ore and ingot are the two iron materials products are paid in; the catalog keeps
            // both prefabs.
            OrePrefab = Carryable("Iron ore", "руду", SupplyItemId.None, IronMaterial.Ore, new Vector3(.18f, .13f, .15f));
            IngotPrefab = Carryable("Iron ingot", "слиток", SupplyItemId.None, IronMaterial.Ingot, new Vector3(.22f, .06f, .1f));

            Catalog = ScriptableObject.CreateInstance<SupplyCatalog>();
            Catalog.name = "Mission Moon supply catalog";
            // The saucer model and its effects clip go in together, so the clip's CARGO_LIGHT
            // search finds the beam that BuildSaucer made.
            Catalog.saucerPrefab = SaucerPrefab;
            Catalog.saucerEffects = SaucerEffects();
            Catalog.warpMaterial = Art.Material("MM_Warp_Flash");
            Catalog.orePrefab = OrePrefab;
            Catalog.ingotPrefab = IngotPrefab;

            // Shared collider size of the three structure kits, 0.5 × 0.4 × 0.5 m.
            var crate = new Vector3(.5f, .4f, .5f);
            // After the description come the price, the material it is paid in, the carried kit
            // and the footprint: the platform costs 2 ore and covers 2.4 × 0.25 × 2.4 m once
            // placed.
            var platform = Product(SupplyItemId.Platform, "ПЛОЩАДКА", "ПЛ", "Ровный настил для солнечной панели, печи и станции.", 2, IronMaterial.Ore,
                Carryable("Platform kit", "Комплект площадки", SupplyItemId.Platform, IronMaterial.None, crate), new Vector3(2.4f, .25f, 2.4f));
            // Only the three structures get a placedModel; the other products keep the default.
            platform.placedModel = Model("MM_Platform", new Vector3(2.4f, .25f, 2.4f), null);
            var furnace = Product(SupplyItemId.Furnace, "ПЕЧЬ", "ПЧ", "Плавит две руды в слиток. Нужна энергия.", 2, IronMaterial.Ore,
                Carryable("Furnace kit", "Комплект печи", SupplyItemId.Furnace, IronMaterial.None, crate), new Vector3(.9f, 1.1f, .9f));
            // The furnace model carries a FURNACE_ROOT node at its base, added by Model.
            furnace.placedModel = Model("MM_Furnace", new Vector3(.9f, 1.1f, .9f), "FURNACE_ROOT");
            var station = Product(SupplyItemId.ChargingStation, "ЗАРЯДНАЯ СТАНЦИЯ", "ЗС", "Накопитель сети с двумя гнёздами для аккумуляторов.", 2, IronMaterial.Ore,
                Carryable("Charging station kit", "Комплект станции", SupplyItemId.ChargingStation, IronMaterial.None, crate), new Vector3(.8f, 1.3f, .5f));
            // The station product reuses the model from BuildChargingStation rather than a plain
            // Model box.
            station.placedModel = ChargingStationModel;

            // The product itself is the empty battery (charge 0); the charged copy on the next
            // line is kept on the catalog separately, with the same display name and supply id.
            // The oxygen and methane tanks below follow the same pairing.
            var battery = Product(SupplyItemId.Battery, "АККУМУЛЯТОР", "АК", "Заряжается на станции, питает дрель.", 1, IronMaterial.Ingot,
                Charged("Battery", "Аккумулятор", SupplyItemId.Battery, new Vector3(.16f, .1f, .24f), 0f), Vector3.one);
            Catalog.chargedBattery = Charged("Battery (charged)", "Аккумулятор", SupplyItemId.Battery, new Vector3(.16f, .1f, .24f), 1f);
            var drillItem = Carryable("Drill", "Дрель", SupplyItemId.Drill, IronMaterial.None, new Vector3(.12f, .25f, .45f));
            drillItem.canMineIron = true;
            // A named node 8 cm below and 12 cm behind the drill's centre, named as its battery
            // socket.
            Art.Node("Drill battery socket", drillItem.transform, new Vector3(0, -.08f, -.12f));
            var drill = Product(SupplyItemId.Drill, "ДРЕЛЬ", "ДР", "Разбирает завалы и бурит руду. Нужен заряженный аккумулятор.", 1, IronMaterial.Ingot, drillItem, Vector3.one);
            var oxygen = Product(SupplyItemId.OxygenTank, "БАЛЛОН O2", "O2", "Переносной запас кислорода. Заправка — в герметичной кабине.", 2, IronMaterial.Ore,
                Charged("Oxygen tank", "Баллон O2", SupplyItemId.OxygenTank, new Vector3(.18f, .5f, .18f), 0f), Vector3.one);
            Catalog.filledOxygen = Charged("Oxygen tank (filled)", "Баллон O2", SupplyItemId.OxygenTank, new Vector3(.18f, .5f, .18f), 1f);
            var methane = Product(SupplyItemId.MethaneTank, "БАЛЛОН CH4", "CH4", "Баллон для метана из озера в шахте.", 2, IronMaterial.Ore,
                Charged("Methane tank", "Баллон CH4", SupplyItemId.MethaneTank, new Vector3(.2f, .55f, .2f), 0f), Vector3.one);
            Catalog.filledMethane = Charged("Methane tank (filled)", "Баллон CH4", SupplyItemId.MethaneTank, new Vector3(.2f, .55f, .2f), 1f);
            var hammerItem = Carryable("Hammer", "Молоток", SupplyItemId.Hammer, IronMaterial.None, new Vector3(.06f, .4f, .16f));
            hammerItem.grip = new Vector3(0, -.12f, 0);
            var hammer = Product(SupplyItemId.Hammer, "МОЛОТОК", "МТ", "Ремонт корабля: один слиток на узел.", 1, IronMaterial.Ingot, hammerItem, Vector3.one);
            var medkit = Product(SupplyItemId.Medkit, "АПТЕЧКА", "+", "Лечит травму ног.", 1, IronMaterial.Ore,
                Carryable("Medkit", "Медкомплект", SupplyItemId.Medkit, IronMaterial.None, new Vector3(.3f, .12f, .22f)), Vector3.one);
            // Nine products; their order in this array is the catalog's order.
            Catalog.products = new[] { platform, furnace, station, battery, drill, oxygen, methane, hammer, medkit };
        }

        static GameObject Root(string name) => new GameObject(name);

        /// <summary>
        /// A plain field copy into a new catalog entry; nothing is checked, so a zero price or a
        /// null item passes through unchanged.
        /// </summary>
        static SupplyCatalog.Product Product(SupplyItemId id, string title, string mark, string description, int price,
            IronMaterial payment, CarryableItem item, Vector3 footprint) => new SupplyCatalog.Product
        {
            id = id, title = title, mark = mark, description = description, price = price, payment = payment,
            itemPrefab = item, footprint = footprint,
        };

        // A carryable prefab: collider and body on the root, a blank "Model" child, the shared right glove as its grip.
        static CarryableItem Carryable(string name, string display, SupplyItemId id, IronMaterial material, Vector3 size)
        {
            // The collider, body and item component are created with the object, so the
            // GetComponent calls below find them.
            var root = new GameObject(name, typeof(BoxCollider), typeof(Rigidbody), typeof(CarryableItem));
            root.GetComponent<BoxCollider>().size = size;
            var body = root.GetComponent<Rigidbody>();
            // Mass follows box volume at 400 kg per cubic metre, with a 0.5 kg floor: a 0.5 × 0.4
            // × 0.5 kit gives 0.1 × 400 = 40 kg, an ore lump about 1.4 kg, and an ingot 0.00132 ×
            // 400 = 0.528 kg, just above the floor.
            body.mass = Mathf.Max(.5f, size.x * size.y * size.z * 400f);
            body.useGravity = false;
            // Prefabs start kinematic and without gravity; anything that wants physics on a
            // spawned copy has to switch these.
            body.isKinematic = true;
            var item = root.GetComponent<CarryableItem>();
            item.displayName = display;
            item.supplyItem = id;
            item.material = material;
            item.model = Art.Box("Model", root.transform, Vector3.zero, size, false);
            item.gripModel = Glove;
            // The held copy is shrunk so its longest side is at most 0.45 m, and never enlarged: a
            // kit with a 0.5 m side gets 0.9, the 0.6 m pickaxe 0.75, and a 0.18 m ore lump would
            // get 2.5 but is clamped to 1.
            item.heldScale = Mathf.Min(1f, .45f / Mathf.Max(size.x, size.y, size.z));
            return item;
        }

        // Tanks and the battery: the "Model" child looks empty or full by its charge; the other look is swapped in by SetCharge.
        static CarryableItem Charged(string name, string display, SupplyItemId id, Vector3 size, float charge)
        {
            var item = Carryable(name, display, id, IronMaterial.None, size);
            item.charge = charge;
            // Both looks are separate root objects, not children of the item, each holding a shell
            // box of the item's size.
            item.emptyVisual = Root(name + " · empty look");
            Art.Box("Shell", item.emptyVisual.transform, Vector3.zero, size, false);
            item.filledVisual = Root(name + " · full look");
            Art.Box("Shell", item.filledVisual.transform, Vector3.zero, size, false);
            // The full look adds a level box 2 % larger than the shell.
            Art.Box("Level", item.filledVisual.transform, Vector3.zero, size * 1.02f, false);
            // Only items created with a charge above zero get the level box on their own model, so
            // the filled and charged catalog copies look full from the start while the empty
            // products do not.
            if (charge > 0) Art.Box("Level", item.model.transform, Vector3.zero, Vector3.one * 1.02f, false);
            return item;
        }

        // A placed structure model: one box of the footprint standing on y = 0, and the named landmark (if any) at its base.
        static GameObject Model(string name, Vector3 size, string landmark)
        {
            var root = Root(name);
            // Raising the body by half its height puts its base on y = 0: the furnace, 1.1 m tall,
            // gets its centre at 0.55 m.
            Art.Box("Body", root.transform, Vector3.up * size.y * .5f, size, false);
            // A null landmark, as the platform passes, adds no node.
            if (landmark != null) Art.Node(landmark, root.transform, Vector3.zero);
            return root;
        }

        // Footprint 0.8 × 1.3 × 0.5, front at -z: battery docks and the screen in front, the input socket on the right.
        static GameObject BuildChargingStation()
        {
            var root = Model("MM_ChargingStation", new Vector3(.8f, 1.3f, .5f), "DOCK_ROOT");
            // The socket node sits on the right face: the body is 0.8 m wide, so x = 0.4 is its
            // edge. SocketConnect and SocketOutward lie 1 cm and 11 cm further out along +x, away
            // from the body.
            var socket = Art.Node("MM_PowerSocket", root.transform, new Vector3(.4f, .4f, 0));
            Art.Node("SocketConnect", socket.transform, new Vector3(.01f, 0, 0));
            Art.Node("SocketOutward", socket.transform, new Vector3(.11f, 0, 0));
            // The docks and the screen nodes sit at z = -0.25 (the screen at -0.251), the front
            // face of a body 0.5 m deep.
            Art.Node("BatteryDock_A", root.transform, new Vector3(-.2f, .55f, -.25f));
            Art.Node("BatteryDock_B", root.transform, new Vector3(.2f, .55f, -.25f));
            Art.Node("ScreenCenter", root.transform, new Vector3(0, 1.02f, -.251f));
            // ScreenRight and ScreenTop lie 0.3 m and 0.1 m from ScreenCenter, marking a screen
            // 0.6 m wide and 0.2 m tall around it.
            Art.Node("ScreenRight", root.transform, new Vector3(.3f, 1.02f, -.251f));
            Art.Node("ScreenTop", root.transform, new Vector3(0, 1.12f, -.251f));
            return root;
        }

        // A port socket facing -z: SocketConnect where a plug mates, SocketOutward in front of it, a "Signal" lamp.
        static GameObject BuildSocket()
        {
            var root = Root("MM_PowerSocket_Prefab");
            Art.Box("Socket housing", root.transform, new Vector3(0, 0, .02f), new Vector3(.08f, .08f, .04f), false);
            // The signal lamp sits 5 cm above centre, just in front of the housing, which runs
            // from z = 0 to 0.04.
            var lamp = Art.Box("Socket lamp", root.transform, new Vector3(0, .05f, -.005f), new Vector3(.015f, .015f, .01f), false);
            lamp.GetComponent<MeshRenderer>().sharedMaterial = Art.Material("MM_Socket_Signal");
            // Both nodes lie in front of the housing's face at z = 0: SocketConnect 5 mm out and
            // SocketOutward 10 cm out.
            Art.Node("SocketConnect", root.transform, new Vector3(0, 0, -.005f));
            Art.Node("SocketOutward", root.transform, new Vector3(0, 0, -.1f));
            return root;
        }

        // A cable plug facing +z: the cable leaves at CableExit, PlugMatingPoint goes into the socket.
        static GameObject BuildPlug()
        {
            var root = Root("MM_PowerPlug_Prefab");
            // The body spans z from -0.105 to 0.005, so PlugMatingPoint lies 2 mm past its front
            // tip and CableExit exactly at its back end.
            Art.Box("Plug body", root.transform, new Vector3(0, 0, -.05f), new Vector3(.035f, .035f, .11f), false);
            Art.Node("PlugMatingPoint", root.transform, new Vector3(0, 0, -.107f));
            Art.Node("CableExit", root.transform, new Vector3(0, 0, .005f));
            return root;
        }

        // The hand-held terminal: a 0.67 m wide screen (1000 × 586 ratio, the size SupplyTablet frames) in a casing held by a glove.
        static GameObject BuildTablet()
        {
            var root = Root("SupplyTablet");
            Paint(Art.Box("Casing", root.transform, new Vector3(0, 0, .02f), new Vector3(.74f, .45f, .03f), false), "Tablet_Graphite");
            Paint(Art.Box("Bumper", root.transform, new Vector3(0, -.24f, .02f), new Vector3(.76f, .04f, .04f), false), "Tablet_Orange");
            Paint(Art.Box("Grip", root.transform, new Vector3(.41f, -.1f, .04f), new Vector3(.08f, .25f, .06f), false), "Tablet_Teal");
            Art.Node("DisplayCenter", root.transform, Vector3.zero);
            // DisplayRight is half of the 0.67 m screen width.
            Art.Node("DisplayRight", root.transform, new Vector3(.335f, 0, 0));
            // Half the screen height from the 1000 × 586 ratio: 0.335 × 0.586 ≈ 0.196 m above the
            // centre.
            Art.Node("DisplayTop", root.transform, new Vector3(0, .335f * 586f / 1000f, 0));
            return root;
        }

        /// <summary>
        /// Sets the renderer's shared material, so every box using that material shows the same
        /// one.
        /// </summary>
        static void Paint(GameObject box, string material) => box.GetComponent<MeshRenderer>().sharedMaterial = Art.Material(material);

        // The courier saucer: the MM_07_SUPPLY_SAUCER body, a hidden supply parcel and the CARGO_LIGHT beam pointing down.
        static GameObject BuildSaucer()
        {
            var root = Root("MM_07_Supply_Saucer");
            var saucer = Art.Node("MM_07_SUPPLY_SAUCER", root.transform, Vector3.zero);
            Art.Box("Hull", saucer.transform, Vector3.zero, new Vector3(3.2f, .5f, 3.2f), false);
            Art.Box("Dome", saucer.transform, new Vector3(0, .4f, 0), new Vector3(1.2f, .5f, 1.2f), false);
            Art.Box("Supply parcel", saucer.transform, new Vector3(0, -.45f, 0), new Vector3(.5f, .4f, .5f), false);
            var beam = Art.Node("CARGO_LIGHT", saucer.transform, new Vector3(0, -.35f, 0));
            // A 90° turn about x points the node's local +z straight down, so the cone box, offset
            // 0.5 m along +z, hangs down to 1 m below the node.
            beam.transform.localRotation = Quaternion.Euler(90f, 0, 0);
            // A zero x scale leaves the beam invisible until the effects clip raises it.
            beam.transform.localScale = new Vector3(0, 1, 1);
            Art.Box("Cargo light cone", beam.transform, new Vector3(0, 0, .5f), new Vector3(1.2f, 1.2f, 1f), false);
            return root;
        }

        // The saucer's authored timeline: the cargo beam (its x scale is its brightness) shines from 1.8 s to 3.6 s.
        static AnimationClip SaucerEffects()
        {
            // The clip lasts 5 s, so the beam stays dark for its last 1.4 s.
            var clip = new AnimationClip { name = "MM_07_Supply_Saucer_Effects", length = 5f };
            // Brightness is the smaller of the time since 1.8 s and the time left until 3.6 s,
            // over 0.2 s, clamped to 0..1: at 1.9 s it is 0.1 / 0.2 = 0.5, from 2.0 s to 3.4 s it
            // is 1, and before 1.8 s or after 3.6 s the value is negative and clamps to 0.
            clip.sampler = (target, time) =>
            {
                // Searches all descendants, inactive ones included, for names starting with
                // CARGO_LIGHT, compared ordinally.
                foreach (Transform part in target.GetComponentsInChildren<Transform>(true))
                    if (part.name.StartsWith("CARGO_LIGHT", System.StringComparison.Ordinal))
                        part.localScale = new Vector3(Mathf.Clamp01(Mathf.Min(time - 1.8f, 3.6f - time) / .2f), 1, 1);
            };
            return clip;
        }
    }
}
