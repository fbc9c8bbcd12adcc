/*
 * Keeps a registry of power devices and the cables between their ports. It lets the player aim at
 * ports to start, finish or remove a cable, and each frame it shares energy out inside every
 * connected group. HandleInput gathers the ports of the registered devices and picks one with Aim.
 * It then either drives the preview cable that Begin created, or starts or removes a cable. A
 * cable is completed through TryConnect, which applies CanConnect's rules and the length limit.
 * start and preview together hold the connection in progress, and Cancel clears both. Simulate
 * groups devices with Component, serves machines in the order they began demanding, feeds station
 * slots and puts leftover generation into batteries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MissionMoon
{
    /// <summary>Places, validates, stores and simulates lunar extension cables.</summary>
    [DefaultExecutionOrder(-50)]
    public sealed class LunarPowerNetwork : MonoBehaviour
    {
        /// <summary>
        /// Upper limit for PowerCable.Length. TryConnect enforces it, and the preview hint checks
        /// it every frame.
        /// </summary>
        [Min(1f)]
        public float maximumCableLength = 8f;
        public GameObject socketPrefab;
        public GameObject plugPrefab;
        public Material cableMaterial;
        /// <summary>
        /// Cleared at the start of every HandleInput call and by Cancel, then refilled with the
        /// prompt for whatever is aimed at.
        /// </summary>
        public string Hint { get; private set; } = "";
        /// <summary>
        /// True from a successful Begin until Cancel, or until TryConnect turns the preview into a
        /// permanent cable.
        /// </summary>
        public bool Active { get { return start != null; } }
        public IReadOnlyList<PowerCable> Cables { get { return cables; } }

        /// <summary>
        /// Filled by Start and Register without duplicates. Destroyed entries are pruned at the
        /// start of each Simulate.
        /// </summary>
        readonly List<PowerDevice> devices = new List<PowerDevice>();
        /// <summary>
        /// Holds only completed cables. The preview cable is never added here, so it carries no
        /// power.
        /// </summary>
        readonly List<PowerCable> cables = new List<PowerCable>();
        PowerPort start;
        PowerCable preview;
        MoonCrashDirector director;
        LunarEconomy economy;
        /// <summary>
        /// Increasing counter handed out when a device starts demanding. ResetState sets it back to
        /// zero.
        /// </summary>
        int nextDemandOrder;

        void Awake()
        {
            // Both components are dereferenced elsewhere without checks, so they must sit on this
            // same GameObject.
            director = GetComponent<MoonCrashDirector>();
            economy = GetComponent<LunarEconomy>();
        }

        void Start()
        {
            // Picks up devices that exist when the scene starts. Devices created later must call
            // Register themselves.
            foreach (PowerDevice device in FindObjectsByType<PowerDevice>())
                Register(device);
        }

        internal void Register(PowerDevice device)
        {
            // The Contains check keeps each device in the list at most once.
            if (!devices.Contains(device)) devices.Add(device);
        }

        internal void Unregister(PowerDevice device)
        {
            // Iterates over a copy because Disconnect removes entries from cables. Cables at
            // either end of the device are removed first, then any connection started from it is
            // cancelled.
            foreach (PowerCable wire in cables.ToArray())
                if (wire && (wire.Output.device == device || wire.Input.device == device)) Disconnect(wire);
            if (start && start.device == device) Cancel();
            devices.Remove(device);
        }

        public PowerPort AddPort(PowerDevice owner, Vector3 position, Vector3 outward, PowerPortDirection direction, string title)
        {
            // The holder is parented with its local pose kept, and the socket model goes under it.
            // The holder's world pose is then set so that its -Z axis points along outward.
            var holder = new GameObject(title);
            holder.transform.SetParent(owner.transform, false);
            Instantiate(socketPrefab, holder.transform);
            holder.transform.SetPositionAndRotation(position, Quaternion.FromToRotation(Vector3.back, outward));
            var port = holder.AddComponent<PowerPort>();
            port.Initialize(owner, direction, title);
            return port;
        }

        internal void AttachStructure(PlacedSupply structure)
        {
            // Platforms get no device. Charging stations become Storage with a ChargingStation,
            // and every other kind becomes a Furnace with one input port. For a footprint of (2,
            // 1), the port sits at local (1.015, 0.6, 0), just outside the right face, facing
            // right.
            if (structure.kind == SupplyItemId.Platform) return;
            PowerDevice device = structure.gameObject.AddComponent<PowerDevice>();
            if (structure.kind == SupplyItemId.ChargingStation)
            {
                device.kind = PowerDeviceKind.Storage;
                var station = structure.gameObject.AddComponent<ChargingStation>();
                station.Initialize(device, this, economy.Typeface);
                device.Station = station;
            }
            else
            {
                device.kind = PowerDeviceKind.Furnace;
                AddPort(device,
                    structure.transform.TransformPoint(new Vector3(structure.footprint.x * 0.5f + 0.015f, structure.footprint.y * 0.6f, 0f)),
                    structure.transform.right, PowerPortDirection.Input, "ПЕЧЬ · ВХОД");
            }
        }

        /// <summary>
        /// Returns false for a missing device. Otherwise it is true when the collider is the
        /// device's own transform or any descendant of it.
        /// </summary>
        static bool Contains(PowerDevice device, Collider collider)
        {
            return device && collider.transform.IsChildOf(device.transform);
        }

        /// <summary>
        /// Treats as ignorable the colliders belonging to either endpoint's device, the player, or
        /// any carryable item.
        /// </summary>
        bool IgnoreForCable(Collider collider, PowerPort a, PowerPort b)
        {
            return Contains(a ? a.device : null, collider) || Contains(b ? b.device : null, collider) ||
                collider.transform.IsChildOf(director.player.transform) || collider.GetComponentInParent<CarryableItem>() != null;
        }

        /// <summary>
        /// Casts downward from 20 units above the point over 80 units, covering heights from +20 to
        /// -60. The result is -100 when nothing is hit. A ground hit sets the height, and platform
        /// surfaces facing upward (normal·up ≥ 0.35, slopes up to about 69.5°) raise it to the
        /// highest hit.
        /// </summary>
        internal float SurfaceHeight(Vector3 point, PowerPort a, PowerPort b)
        {
            float height = -100f;
            Ray ray = new Ray(point + Vector3.up * 20f, Vector3.down);
            if (economy.Ground && economy.Ground.Raycast(ray, out var hit, 80f)) height = hit.point.y;
            foreach (RaycastHit structureHit in Physics.RaycastAll(point + Vector3.up * 20f, Vector3.down, 80f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                PlacedSupply structure = structureHit.collider.GetComponentInParent<PlacedSupply>();
                if (structure && structure.kind == SupplyItemId.Platform && Vector3.Dot(structureHit.normal, Vector3.up) >= 0.35f) height = Mathf.Max(height, structureHit.point.y);
            }
            return height;
        }

        internal Vector3[] PlanRoute(Vector3 start, Vector3 end, PowerPort first, PowerPort second)
        {
            return new[] { start, end };
        }

        /// <summary>
        /// Rejects a candidate that is inactive, more than 3.8 from the eye, or facing away
        /// (outward·toward-view &lt; -0.15). It also rejects one behind the camera or more than 7
        /// units along the view. A survivor must lie within 0.24 of the view ray and is scored by
        /// its distance from the ray plus 0.008 per unit of depth. Offset 0.12 at depth 1 scores
        /// 0.128 and beats offset 0.1 at depth 5 (0.14). With `&lt;=`, a tie goes to the later
        /// candidate.
        /// </summary>
        T Aim<T>(IEnumerable<T> candidates, Func<T, Vector3> position, Func<T, Vector3> outward, Func<T, PowerDevice> owner) where T : Component
        {
            Transform view = director.view.transform;
            Transform eye = director.player.GetComponent<FirstPersonPlayer>().eye;
            T selected = null;
            float best = float.MaxValue;
            foreach (T candidate in candidates)
            {
                if (!candidate || !candidate.gameObject.activeInHierarchy) continue;
                Vector3 target = position(candidate);
                Vector3 away = view.position - target;
                if (Vector3.Distance(eye.position, target) > 3.8f || Vector3.Dot(outward(candidate), away.normalized) < -.15f) continue;
                float along = Vector3.Dot(target - view.position, view.forward);
                if (along < 0f || along > 7f) continue;
                float offset = Vector3.Distance(view.position + view.forward * along, target);
                float score = offset + along * .008f;
                if (offset <= .24f && score <= best)
                {
                    best = score;
                    selected = candidate;
                }
            }
            return selected;
        }

        /// <summary>
        /// Checks run in order and the first failure sets reason; an empty reason means the link is
        /// allowed. Ports may be passed in either order, since output and input are worked out from
        /// direction. A storage device's input accepts only a Solar output.
        /// </summary>
        public bool CanConnect(PowerPort a, PowerPort b, out string reason)
        {
            reason = "";
            if (!a || !b || !a.Available || !b.Available) reason = "ВЫБЕРИТЕ РАЗЪЁМ";
            else if (a == b || a.device == b.device) reason = "НУЖНО ДРУГОЕ УСТРОЙСТВО";
            else if (a.Cable || b.Cable) reason = "РАЗЪЁМ УЖЕ ЗАНЯТ";
            else if (a.direction == b.direction) reason = "СОЕДИНИТЕ ВЫХОД СО ВХОДОМ";
            else
            {
                PowerPort output = a.direction == PowerPortDirection.Output ? a : b;
                PowerPort input = output == a ? b : a;
                if (input.device.kind == PowerDeviceKind.Storage && output.device.kind != PowerDeviceKind.Solar) reason = "ВХОД СТАНЦИИ ПОДКЛЮЧАЕТСЯ К СОЛНЕЧНОЙ ПАНЕЛИ";
                else if (Reaches(input.device, output.device, new HashSet<PowerDevice>())) reason = "НЕЛЬЗЯ ЗАМКНУТЬ ЦЕПЬ В КОЛЬЦО";
            }
            return reason.Length == 0;
        }

        /// <summary>
        /// Depth-first search along output→input cables only. seen stops revisits, so shared
        /// branches and existing loops still terminate.
        /// </summary>
        bool Reaches(PowerDevice from, PowerDevice target, HashSet<PowerDevice> seen)
        {
            if (from == target) return true;
            if (!seen.Add(from)) return false;
            return cables.Any(c => c && c.Output.device == from && Reaches(c.Input.device, target, seen));
        }

        /// <summary>
        /// Any earlier preview is discarded first, and an unavailable or occupied port leaves
        /// nothing active. The preview cable is parented to this object. The player's throw charge
        /// is also cancelled.
        /// </summary>
        internal void Begin(PowerPort port)
        {
            Cancel();
            if (!port || !port.Available || port.Cable) return;
            start = port;
            var holder = new GameObject("Cable connection preview");
            holder.transform.SetParent(transform, false);
            preview = holder.AddComponent<PowerCable>();
            preview.Initialize(this);
            director.player.GetComponent<RightHandInventory>().CancelThrowCharge();
        }

        public bool TryConnect(PowerPort a, PowerPort b, out string reason)
        {
            if (!CanConnect(a, b, out reason)) return false;
            // The preview is reused only when a is the port it started from. Otherwise a separate
            // cable object is built for this call.
            bool createNew = !preview || start != a;
            PowerCable wire = preview;
            if (createNew)
            {
                var holder = new GameObject("Power cable");
                holder.transform.SetParent(transform, false);
                wire = holder.AddComponent<PowerCable>();
                wire.Initialize(this);
            }
            // Lays the cable between the two ports so that Length can be measured before anything
            // is committed.
            wire.Preview(a, b, b.Position);
            // Checked only after CanConnect has passed, so an earlier rule's reason is never
            // overwritten.
            if (wire.Length > maximumCableLength) reason = string.Format("ПРОВОД ДЛИННЕЕ {0:0} м", maximumCableLength);
            if (reason.Length > 0)
            {
                // Only a cable created here is destroyed. A rejected preview stays alive for the
                // player to keep aiming.
                if (createNew) Destroy(wire.gameObject);
                return false;
            }
            PowerPort output = a.direction == PowerPortDirection.Output ? a : b;
            PowerPort input = output == a ? b : a;
            // Both ports point at the same cable, which is what makes them unavailable to
            // CanConnect and to Begin.
            output.Cable = input.Cable = wire;
            wire.Complete(output, input);
            wire.name = "Power cable · " + output.displayName + " → " + input.displayName;
            cables.Add(wire);
            // Once the preview becomes permanent, the connection state is cleared so that Cancel
            // will not destroy it.
            if (wire == preview)
            {
                preview = null;
                start = null;
            }
            economy.Notify("ПРОВОД ПОДКЛЮЧЁН");
            GameAudio.Play(AudioCue.Use, input.Position, 1f);
            return true;
        }

        /// <summary>
        /// Same commit path as TryConnect, but without a length limit, notification or sound. The
        /// first argument is stored as the output without checking direction, so callers pass the
        /// output first.
        /// </summary>
        internal bool RestoreConnection(PowerPort output, PowerPort input)
        {
            if (!CanConnect(output, input, out string _)) return false;
            var holder = new GameObject("Restored power cable");
            holder.transform.SetParent(transform, false);
            var wire = holder.AddComponent<PowerCable>();
            wire.Initialize(this);
            wire.Preview(output, input, input.Position);
            output.Cable = input.Cable = wire;
            wire.Complete(output, input);
            cables.Add(wire);
            return true;
        }

        public void Disconnect(PowerCable wire)
        {
            if (!wire) return;
            GameAudio.Play(AudioCue.Use, wire.Output ? wire.Output.Position : wire.transform.position, .65f);
            // A port's reference is cleared only if it still points at this cable, so a port
            // already reused keeps its new cable.
            if (wire.Output && wire.Output.Cable == wire) wire.Output.Cable = null;
            if (wire.Input && wire.Input.Cable == wire) wire.Input.Cable = null;
            cables.Remove(wire);
            // Deactivating first hides the cable at once, because Unity performs Destroy only at
            // the end of the frame.
            wire.gameObject.SetActive(false);
            Destroy(wire.gameObject);
        }

        /// <summary>
        /// Returns whether the network took the interaction this frame. Priority goes to the
        /// connection in progress, then an aimed port, then a station's battery dock.
        /// </summary>
        internal bool HandleInput(Keyboard keys, Mouse mouse, bool allowed)
        {
            Hint = "";
            // With input disallowed, no keyboard or an unlocked cursor, any half-made connection
            // is dropped.
            if (!allowed || keys == null || Cursor.lockState != CursorLockMode.Locked)
            {
                Cancel();
                return false;
            }
            PowerPort[] ports = devices.Where(d => d && d.isActiveAndEnabled).SelectMany(d => d.GetComponentsInChildren<PowerPort>()).ToArray();
            // Every indicator is reset each frame, so only the currently aimed port stays
            // highlighted.
            foreach (PowerPort existing in ports) existing.SetIndicator(null);
            PowerPort aimed = Aim(ports, p => p.Position, p => p.Outward, p => p.device);
            if (Active)
            {
                if (keys.escapeKey.wasPressedThisFrame || (mouse != null && mouse.rightButton.wasPressedThisFrame))
                {
                    Cancel();
                    return true;
                }
                // A point 0.45 ahead along the view and 0.22 below the eye, passed to the preview
                // as its loose end.
                Vector3 endpoint = director.player.GetComponent<FirstPersonPlayer>().eye.position + director.view.transform.forward * .45f - Vector3.up * .22f;
                preview.Preview(start, aimed, endpoint);
                bool ok = CanConnect(start, aimed, out string reason);
                // An over-long preview overrides an otherwise valid result, so the hint shows the
                // limit instead.
                if (preview.Length > maximumCableLength)
                {
                    ok = false;
                    reason = string.Format("ПРОВОД ДЛИННЕЕ {0:0} м", maximumCableLength);
                }
                preview.Tint(ok, aimed != null);
                if (aimed) aimed.SetIndicator(ok ? new Color(.25f, 1f, .6f) : new Color(1f, .3f, .15f));
                // A valid link prompts for E and shows length against the limit. Aiming at a
                // rejected port shows the reason, and aiming at nothing asks for a second port.
                Hint = ok ? string.Format("E — ПОДКЛЮЧИТЬ · {0:0.0} / {1:0} м · ПКМ — ОТМЕНА", preview.Length, maximumCableLength) : (aimed ? reason : string.Format("ВЫБЕРИТЕ ВТОРОЙ РАЗЪЁМ · {0:0.0} / {1:0} м", preview.Length, maximumCableLength)) + " · ПКМ — ОТМЕНА";
                if (keys.eKey.wasPressedThisFrame && aimed)
                {
                    // Pressing E on the starting port itself cancels. A failed attempt only
                    // notifies and keeps the preview.
                    if (aimed == start) Cancel();
                    else if (!TryConnect(start, aimed, out reason)) economy.Notify(reason);
                }
                return true;
            }
            if (aimed)
            {
                aimed.SetIndicator(new Color(1f, .7f, .3f));
                Hint = aimed.Cable ? "E — ОТСОЕДИНИТЬ ПРОВОД" : "E — ПРОТЯНУТЬ ПРОВОД · " + aimed.displayName;
                if (keys.eKey.wasPressedThisFrame)
                {
                    if (aimed.Cable)
                    {
                        Disconnect(aimed.Cable);
                        economy.Notify("ПРОВОД ОТСОЕДИНЁН");
                    }
                    else Begin(aimed);
                }
                return true;
            }
            // Fallback when no port is aimed: docks of charging stations, aimed with their own
            // outward direction.
            BatteryDock dock = Aim(devices.Where(d => d && d.Station).SelectMany(d => d.GetComponentsInChildren<BatteryDock>()), d => d.transform.position, d => d.Outward, d => d.station.Device);
            if (!dock) return false;
            Hint = dock.station.InteractDock(dock.index, keys.eKey.wasPressedThisFrame, director.player.GetComponent<RightHandInventory>());
            return true;
        }

        /// <summary>
        /// Works when nothing is in progress, since it only resets the fields.
        /// </summary>
        internal void Cancel()
        {
            start = null;
            if (preview)
            {
                preview.gameObject.SetActive(false);
                Destroy(preview.gameObject);
            }
            preview = null;
            Hint = "";
        }

        /// <summary>
        /// Breadth-first search that ignores cable direction. The seed is always included even when
        /// switched off, but a switched-off device spreads no further. Switched-off neighbours and
        /// cables with an unavailable port are skipped.
        /// </summary>
        List<PowerDevice> Component(PowerDevice seed)
        {
            HashSet<PowerDevice> found = new HashSet<PowerDevice> { seed };
            Queue<PowerDevice> queue = new Queue<PowerDevice>();
            queue.Enqueue(seed);
            while (queue.Count > 0)
            {
                PowerDevice device = queue.Dequeue();
                if (!device.switchedOn) continue;
                foreach (PowerCable wire in cables)
                {
                    if (!wire || !wire.Output.Available || !wire.Input.Available) continue;
                    PowerDevice next = wire.Output.device == device ? wire.Input.device : wire.Input.device == device ? wire.Output.device : null;
                    if (next && next.switchedOn && found.Add(next)) queue.Enqueue(next);
                }
            }
            return found.ToList();
        }

        /// <summary>
        /// Each switched-on battery counts as min(transferRate, Energy / 0.1): it can empty in no
        /// less than 0.1 s. With generation 2, a battery at rate 5 holding 0.3 adds 3, for a total
        /// of 5. If the other devices demand 1, then 4 is left and a rate of 4 passes.
        /// </summary>
        public bool CanSupplyNow(PowerDevice device, float rate)
        {
            if (!device || !device.switchedOn) return false;
            List<PowerDevice> component = Component(device);
            float available = component.Sum(d => d.Generation) +
                component.Where(d => d.kind == PowerDeviceKind.Storage && d.switchedOn).Sum(d => Mathf.Min(d.transferRate, d.Energy / .1f));
            return available - component.Where(d => d != device).Sum(d => d.Demand) + .0001f >= rate;
        }

        void Update()
        {
            Simulate(Time.deltaTime);
        }

        /// <summary>Advances every closed electrical component by one exact simulation interval.</summary>
        public void Simulate(float seconds)
        {
            // A zero or negative interval does nothing, which also keeps the later division by
            // seconds valid.
            if (seconds <= 0f) return;
            devices.RemoveAll(d => !d);
            HashSet<PowerDevice> processed = new HashSet<PowerDevice>();
            foreach (PowerDevice device in devices.ToArray())
            {
                // processed ensures each component is simulated once per call, however many
                // members it has.
                if (!device.isActiveAndEnabled || processed.Contains(device)) continue;
                List<PowerDevice> group = Component(device);
                foreach (PowerDevice member in group) processed.Add(member);
                float generation = group.Sum(d => d.Generation);
                // Energy generated in this interval. Draw uses it before batteries, and whatever
                // remains afterwards charges them.
                float renewable = generation * seconds;
                float served = 0f;
                PowerDevice[] storage = group.Where(d => d.kind == PowerDeviceKind.Storage && d.switchedOn).ToArray();
                // Each battery may give at most the smaller of its stored energy and rate ×
                // seconds.
                Dictionary<PowerDevice, float> budget = storage.ToDictionary(d => d, d => Mathf.Min(d.Energy, d.transferRate * seconds));
                float Available() { return renewable + budget.Sum(entry => entry.Value); }
                // Takes renewable energy first, then batteries in storage order. With renewable 1,
                // two battery budgets of 2 and a demand of 2.5, the draw is 1 from renewable and
                // 1.5 from the first battery.
                float Draw(float demand)
                {
                    float supplied = Mathf.Min(demand, Available());
                    float remaining = supplied;
                    float renewableTaken = Mathf.Min(renewable, remaining);
                    renewable -= renewableTaken;
                    remaining -= renewableTaken;
                    foreach (PowerDevice battery in storage)
                    {
                        float taken = Mathf.Min(remaining, budget[battery]);
                        battery.ChangeEnergy(-taken);
                        budget[battery] -= taken;
                        remaining -= taken;
                    }
                    served += supplied;
                    return supplied;
                }
                foreach (PowerDevice member in group)
                {
                    bool demanding = member.Demand > 0f;
                    // An order number is assigned only on the transition into demanding, so
                    // earlier demanders are served first.
                    if (demanding && !member.WasDemanding) member.DemandOrder = ++nextDemandOrder;
                    member.WasDemanding = demanding;
                    // Provisional flag. Demanding machines are re-evaluated in the next loop.
                    member.Powered = member.switchedOn && Available() > .00001f;
                }
                foreach (PowerDevice machine in group.Where(d => d.Demand > 0f).OrderBy(d => d.DemandOrder))
                {
                    float required = machine.Demand * seconds;
                    // All or nothing: a machine whose full need isn't covered draws nothing, and a
                    // later, smaller demand may still be served.
                    machine.Powered = Available() + .000001f >= required;
                    if (machine.Powered) Draw(required);
                }
                foreach (PowerDevice battery in storage)
                {
                    if (battery.Station)
                    {
                        // Both station slots may take partial charge, receiving whatever Draw can
                        // still supply.
                        for (int slot = 0; slot < 2; slot++)
                        {
                            float demand = battery.Station.ChargingDemand(slot, seconds);
                            if (demand > 0f) battery.Station.Charge(slot, Draw(demand));
                        }
                    }
                }
                foreach (PowerDevice battery in storage)
                {
                    // Leftover renewable fills batteries in order, capped by free capacity and
                    // rate × seconds. Anything left after that is not stored.
                    float charged = Mathf.Min(renewable, Mathf.Min(battery.capacity - battery.Energy, battery.transferRate * seconds));
                    battery.ChangeEnergy(charged);
                    renewable -= charged;
                    battery.Powered = battery.Energy > .00001f || generation > 0f;
                }
                foreach (PowerDevice member in group)
                {
                    member.NetworkGeneration = generation;
                    // Turns the energy served in this interval into a rate by dividing by seconds.
                    member.NetworkConsumption = served / seconds;
                }
            }
        }

        /// <summary>
        /// Drops the connection in progress, releases station slots, resets stored energy, removes
        /// every cable and restarts the demand ordering.
        /// </summary>
        internal void ResetState()
        {
            Cancel();
            foreach (PowerDevice device in devices.ToArray())
                if (device)
                {
                    if (device.Station) device.Station.ReleaseAll();
                    device.ResetEnergy();
                }
            foreach (PowerCable wire in cables.ToArray()) Disconnect(wire);
            nextDemandOrder = 0;
        }

        void OnDisable()
        {
            // Keeps no preview cable or half-made connection while the component is disabled.
            Cancel();
        }
    }
}
