/*
 * Two Unity components for lunar gameplay. A rubble rock counts cuts until it breaks, reports each
 * cut to its barrier, and darkens as it takes damage. A charging station has two battery slots:
 * Initialize finds named child transforms, adds power ports, builds slot triggers and a
 * world-space display. After that, the station's interaction, charging and LateUpdate display
 * refresh all read the same per-slot arrays.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace MissionMoon
{
	/// <summary>
	/// A rock that hides itself once it has taken cutsRequired cuts and reports every accepted cut
	/// to its barrier.
	/// </summary>
	[DisallowMultipleComponent]
	public sealed class CaveRubbleRock : MonoBehaviour
	{
		/// <summary>
		/// The inspector keeps this at 1 or more, and Progress divides by it.
		/// </summary>
		[Min(1f)]
		public int cutsRequired = 4;

		public int Cuts { get; private set; }

		public bool Broken => Cuts >= cutsRequired;

		public CaveRubbleBarrier barrier;

		/// <summary>
		/// Created on the first cut that does not break the rock, then reused for later tints.
		/// </summary>
		private MaterialPropertyBlock damage;

		internal void RestoreCuts(int cuts)
		{
			// Out-of-range saved counts are clamped. With cutsRequired 4, a value of 7 becomes 4,
			// so the rock is hidden, and -1 becomes 0, so it stays visible.
			Cuts = Mathf.Clamp(cuts, 0, cutsRequired);
			base.gameObject.SetActive(!Broken);
		}

		/// <summary>
		/// For example, 2 of 4 cuts gives 0.5.
		/// </summary>
		public float Progress => Mathf.Clamp01((float)Cuts / cutsRequired);

		internal void Cut(Vector3 point, Vector3 normal)
		{
			// Hits on a broken rock, or on one with no barrier assigned, change nothing.
			if (Broken || !barrier)
			{
				return;
			}
			Cuts++;
			// The barrier hears about the cut after the count rises, with the breaking flag
			// already final, and before the rock is deactivated.
			barrier.EmitCut(this, point, normal, Broken);
			if (Broken)
			{
				base.gameObject.SetActive(value: false);
				return;
			}
			if (damage == null)
			{
				damage = new MaterialPropertyBlock();
			}
			MeshRenderer meshRenderer = GetComponent<MeshRenderer>();
			// Tint starts from the shared material's colour, so the darkening is absolute rather
			// than compounding. At 1 of 4 cuts the factor is 0.96, and at 3 of 4 it is 0.88.
			damage.SetColor("_BaseColor", meshRenderer.sharedMaterial.GetColor("_BaseColor") * (1f - Progress * 0.16f));
			meshRenderer.SetPropertyBlock(damage);
		}

		internal void ResetRock()
		{
			Cuts = 0;
			// A null block removes the per-renderer tint, so the shared material's colour shows
			// again.
			GetComponent<MeshRenderer>().SetPropertyBlock(null);
			base.gameObject.SetActive(value: true);
		}
	}
	/// <summary>
	/// A two-slot battery charger that also acts as a power device with one input and three output
	/// ports.
	/// </summary>
	public sealed class ChargingStation : MonoBehaviour
	{
		/// <summary>
		/// Energy held by a full battery; charge runs from 0 to 1 in units of this amount.
		/// </summary>
		private const float BatteryEnergy = 25f;
		private const float BatteryChargeRate = 2f;
		/// <summary>
		/// Every array here is indexed by slot, 0 or 1.
		/// </summary>
		private readonly CarryableItem[] batteries = new CarryableItem[2];
		private readonly Transform[] mounts = new Transform[2];
		private readonly GameObject[] visuals = new GameObject[2];
		/// <summary>
		/// The model each slot's visual was cloned from, so the visual is rebuilt only when the
		/// battery's model changes.
		/// </summary>
		private readonly GameObject[] visualSources = new GameObject[2];
		private readonly TextMeshProUGUI[] batteryLabels = new TextMeshProUGUI[2];
		private readonly Image[] batteryBars = new Image[2];
		private TextMeshProUGUI reserve;
		private TextMeshProUGUI rates;
		private Image reserveBar;
		private LunarPowerNetwork network;
		private TMP_FontAsset font;
		public PowerDevice Device { get; private set; }

		public CarryableItem BatteryAt(int index)
		{
			return batteries[index];
		}

		/// <summary>
		/// Used when restoring a slot: the battery is stored under the station directly, bypassing
		/// the inventory transfer and the charged-battery report that Insert makes.
		/// </summary>
		internal void RestoreBattery(int index, CarryableItem battery)
		{
			batteries[index] = battery;
			battery.Store(base.transform);
			UpdateVisual(index);
		}

		/// <summary>
		/// Must run before docks or the display work. It throws if the power socket child is
		/// missing.
		/// </summary>
		internal void Initialize(PowerDevice device, LunarPowerNetwork owner, TMP_FontAsset typeface)
		{
			this.Device = device;
			network = owner;
			font = typeface;
			Transform[] componentsInChildren = GetComponentsInChildren<Transform>(includeInactive: true);
			Transform socket = componentsInChildren.FirstOrDefault((Transform t) => t.name == "MM_PowerSocket");
			if (!socket)
			{
				throw new InvalidOperationException("Charging station has no power socket");
			}
			PowerPort powerPort = socket.gameObject.AddComponent<PowerPort>();
			powerPort.Initialize(device, PowerPortDirection.Input, "СТАНЦИЯ · ВХОД ОТ ПАНЕЛИ");
			Vector3 socketLocal = base.transform.InverseTransformPoint(powerPort.Position);
			for (int i = 0; i < 3; i++)
			{
				// Three outputs on the station's -x side at heights 0.49, 0.76 and 1.03, each
				// 0.025 inward of the socket's mirrored x and facing -right.
				owner.AddPort(device, base.transform.TransformPoint(new Vector3(-Mathf.Abs(socketLocal.x) + 0.025f, 0.49f + i * 0.27f, socketLocal.z)), -base.transform.right, PowerPortDirection.Output, "СТАНЦИЯ · ВЫХОД " + (i + 1));
			}
			for (int j = 0; j < 2; j++)
			{
				// Single runs at once, so the captured j is current. It throws if a dock marker is
				// missing or duplicated.
				mounts[j] = componentsInChildren.Single((Transform t) => t.name == "BatteryDock_" + ((j == 0) ? "A" : "B"));
				GameObject slot = new GameObject("Battery slot " + (j + 1));
				slot.transform.SetParent(base.transform, worldPositionStays: false);
				Vector3 localPosition = base.transform.InverseTransformPoint(mounts[j].position);
				localPosition.y = 0.4f;
				// Sits 0.035 in front of the front face. With a footprint z of 1, the slot is at z
				// -0.535. Needs a PlacedSupply component on the same object.
				localPosition.z = -GetComponent<PlacedSupply>().footprint.z * 0.5f - 0.035f;
                slot.transform.localPosition = localPosition;
				BatteryDock batteryDock = slot.AddComponent<BatteryDock>();
				batteryDock.station = this;
				batteryDock.index = j;
				// Trigger volume around the dock slot, radius 0.13.
				SphereCollider trigger = slot.AddComponent<SphereCollider>();
				trigger.isTrigger = true;
				trigger.radius = 0.13f;
			}
			// The static demo screen is hidden in favour of the live display built below.
			Transform screenDemo = componentsInChildren.FirstOrDefault((Transform t) => t.name == "ScreenDemo");
			if (screenDemo)
			{
				screenDemo.gameObject.SetActive(value: false);
			}
			BuildScreen(componentsInChildren);
		}

		/// <summary>
		/// Rejects bad indexes, occupied slots, null items and non-batteries. The slot is filled
		/// only after the inventory transfer succeeds.
		/// </summary>
		public bool Insert(int index, CarryableItem battery, RightHandInventory inventory)
		{
			if (index < 0 || index >= 2 || batteries[index] || !battery || battery.supplyItem != SupplyItemId.Battery)
			{
				return false;
			}
			if (!inventory.TransferSelectedTo(battery, base.transform))
			{
				return false;
			}
			batteries[index] = battery;
			if (battery.charge >= 0.99f && network)
			{
				network.GetComponent<MoonCrashDirector>()?.RecordChargedBattery();
			}
			UpdateVisual(index);
			return true;
		}

		/// <summary>
		/// The slot is cleared only if the inventory accepts the battery.
		/// </summary>
		public bool Take(int index, RightHandInventory inventory)
		{
			if (index < 0 || index >= 2 || !batteries[index] || !inventory.ReceiveStoredItem(batteries[index]))
			{
				return false;
			}
			batteries[index] = null;
			ClearVisual(index);
			return true;
		}

		/// <summary>
		/// Returns the prompt for a dock and performs the action only when pressed. After a
		/// successful take it still returns the take prompt showing the removed battery's charge.
		/// </summary>
		internal string InteractDock(int index, bool pressed, RightHandInventory inventory)
		{
			CarryableItem carryableItem = batteries[index];
			if (carryableItem)
			{
				if (pressed && !Take(index, inventory))
				{
					return "ИНВЕНТАРЬ ПОЛОН · ОСВОБОДИТЕ СЛОТ";
				}
				return $"E — ЗАБРАТЬ АККУМУЛЯТОР · {carryableItem.charge * 100f:0}%";
			}
			CarryableItem visibleItem = inventory.VisibleItem;
			if (!visibleItem || visibleItem.supplyItem != SupplyItemId.Battery)
			{
				return "СЛОТ " + (index + 1) + " · ВОЗЬМИТЕ АККУМУЛЯТОР В РУКУ";
			}
			if (pressed)
			{
				Insert(index, visibleItem, inventory);
			}
			return "E — УСТАНОВИТЬ АККУМУЛЯТОР В СЛОТ " + (index + 1);
		}

		/// <summary>
		/// Energy a slot wants this tick, capped by remaining capacity and rate. At charge 0.5 over
		/// 1 s this is min(12.5, 2) = 2; at 0.96 it is min(1.0, 2) = 1.0.
		/// </summary>
		internal float ChargingDemand(int index, float seconds)
		{
			if (!batteries[index])
			{
				return 0f;
			}
			return Mathf.Min((1f - batteries[index].charge) * BatteryEnergy, BatteryChargeRate * seconds);
		}

		/// <summary>
		/// Zero or negative energy is ignored. 2 energy raises charge by 0.08. The charged-battery
		/// report fires on each call that leaves the battery at or above 0.99.
		/// </summary>
		internal void Charge(int index, float energy)
		{
			if (batteries[index] && !(energy <= 0f))
			{
				batteries[index].SetCharge(batteries[index].charge + energy / BatteryEnergy);
				if (batteries[index].charge >= 0.99f && network)
				{
					network.GetComponent<MoonCrashDirector>()?.RecordChargedBattery();
				}
			}
		}

		private void ClearVisual(int index)
		{
			if (visuals[index])
			{
				UnityEngine.Object.Destroy(visuals[index]);
			}
			// Both entries are cleared so the next UpdateVisual rebuilds from scratch.
			visuals[index] = visualSources[index] = null;
		}

		private void UpdateVisual(int index)
		{
			CarryableItem carryableItem = batteries[index];
			// Empty slots, or a model already shown, need no rebuild; LateUpdate calls this every
			// frame.
			if (!carryableItem || carryableItem.model == visualSources[index])
			{
				return;
			}
			ClearVisual(index);
			GameObject visual = new GameObject("Docked battery visual");
			visual.transform.SetParent(base.transform, worldPositionStays: false);
			visual.transform.SetPositionAndRotation(mounts[index].position, base.transform.rotation);
			// The clone keeps the source model's local transform under a holder placed at the
			// mount with the station's rotation.
			GameObject model = UnityEngine.Object.Instantiate(carryableItem.model, visual.transform);
			model.transform.localPosition = carryableItem.model.transform.localPosition;
			model.transform.localRotation = carryableItem.model.transform.localRotation;
			model.transform.localScale = carryableItem.model.transform.localScale;
			model.SetActive(value: true);
			foreach (Collider collider in model.GetComponentsInChildren<Collider>(includeInactive: true))
			{
				// Colliders are disabled so the display copy does not block or catch interaction.
				collider.enabled = false;
			}
			visuals[index] = visual;
			visualSources[index] = carryableItem.model;
		}

		private void LateUpdate()
		{
			// Before BuildScreen runs, reserve is null and no display update happens.
			if (!Device || !reserve)
			{
				return;
			}
			reserve.SetText("{0:0} / {1:0}", Device.Energy, Device.capacity);
			rates.SetText("СЕТЬ  +{0:0.0} / с     РАСХОД  {1:0.0} / с", Device.NetworkGeneration, Device.NetworkConsumption);
			// The fill width is 920 times the energy fraction: 50 of 100 gives 460.
			reserveBar.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 920f * Mathf.Clamp01(Device.Energy / Device.capacity));
			for (int i = 0; i < 2; i++)
			{
				UpdateVisual(i);
				batteryLabels[i].text = (batteries[i] ? $"СЛОТ {i + 1}   {batteries[i].charge * 100f:0}%" : $"СЛОТ {i + 1}   ПУСТО");
				// Bar width is 420 for a full battery.
				batteryBars[i].rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, batteries[i] ? (batteries[i].charge * 420f) : 0f);
			}
		}

		internal void ReleaseAll()
		{
			for (int i = 0; i < batteries.Length; i++)
			{
				if (batteries[i])
				{
					// Each battery drops one unit behind the station's forward direction and 0.4
					// up.
					batteries[i].Drop(base.transform.position - base.transform.forward + Vector3.up * 0.4f);
				}
				batteries[i] = null;
				ClearVisual(i);
			}
		}

		private void BuildScreen(Transform[] transforms)
		{
			// ScreenRight and ScreenTop are measured from the centre, so they are half-extents and
			// the width is twice the right vector.
			Vector3 position = transforms.Single((Transform t) => t.name == "ScreenCenter").position;
			Vector3 right = transforms.Single((Transform t) => t.name == "ScreenRight").position - position;
			Vector3 up = transforms.Single((Transform t) => t.name == "ScreenTop").position - position;
			Vector3 normal = Vector3.Cross(right, up).normalized;
			RectTransform screen = new GameObject("Station live display", typeof(RectTransform), typeof(Canvas)).GetComponent<RectTransform>();
			screen.SetParent(base.transform, worldPositionStays: false);
			// Offset 0.003 along the negative normal, facing along the normal with the top marker
			// as up.
			screen.SetPositionAndRotation(position - normal * 0.003f, Quaternion.LookRotation(normal, up));
			screen.sizeDelta = new Vector2(1000f, 330f);
			float width = right.magnitude * 2f;
			// Maps the 1000-unit canvas width to the marker width, dividing out the station's own
			// x scale because the canvas is parented to it.
			screen.localScale = Vector3.one * (width / 1000f / base.transform.lossyScale.x);
			screen.GetComponent<Canvas>().renderMode = RenderMode.WorldSpace;
			Label(screen, "Energy caption", "ЭНЕРГИЯ", 40f, 25f, 500f, 44f, 35, new Color32(255, 178, 77, 255));
			reserve = Label(screen, "Energy reserve", "", 550f, 20f, 410f, 60f, 46, Color.white, TextAlignmentOptions.Right);
			Bar(screen, "Reserve track", 40f, 96f, 920f, 9f, new Color(0.14f, 0.25f, 0.28f));
			// Fills start at zero width; LateUpdate sizes them.
			reserveBar = Bar(screen, "Reserve fill", 40f, 96f, 0f, 9f, new Color(1f, 0.7f, 0.3f));
			rates = Label(screen, "Network rates", "", 40f, 122f, 920f, 36f, 25, new Color(0.69f, 0.83f, 0.82f));
			for (int i = 0; i < 2; i++)
			{
				// Slot columns start at x 40 and 540.
				float left = 40 + i * 500;
				batteryLabels[i] = Label(screen, "Slot " + (i + 1) + " label", "", left, 197f, 420f, 40f, 29, Color.white);
				Bar(screen, "Slot track", left, 250f, 420f, 10f, new Color(0.14f, 0.25f, 0.28f));
				batteryBars[i] = Bar(screen, "Slot fill", left, 250f, 0f, 10f, new Color(0.4f, 1f, 0.78f));
			}
			Label(screen, "Slot control", "E НА ГНЕЗДО — УСТАНОВИТЬ / ЗАБРАТЬ", 40f, 286f, 920f, 28f, 22, new Color(0.69f, 0.83f, 0.82f));
		}

		private TextMeshProUGUI Label(Transform parent, string name, string text, float x, float y, float width, float height, int size, Color color, TextAlignmentOptions alignment = TextAlignmentOptions.Left)
		{
			TextMeshProUGUI textMeshProUGUI = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
			Place(textMeshProUGUI.rectTransform, parent, x, y, width, height);
			textMeshProUGUI.font = font;
			textMeshProUGUI.fontSize = size;
			textMeshProUGUI.text = text;
			textMeshProUGUI.color = color;
			textMeshProUGUI.alignment = alignment;
			textMeshProUGUI.raycastTarget = false;
			textMeshProUGUI.textWrappingMode = TextWrappingModes.NoWrap;
			return textMeshProUGUI;
		}

		private static Image Bar(Transform parent, string name, float x, float y, float width, float height, Color color)
		{
			Image image = new GameObject(name, typeof(RectTransform), typeof(Image)).GetComponent<Image>();
			Place(image.rectTransform, parent, x, y, width, height);
			image.color = color;
			image.raycastTarget = false;
			return image;
		}

		private static void Place(RectTransform rect, Transform parent, float x, float y, float width, float height)
		{
			rect.SetParent(parent, worldPositionStays: false);
			// Anchor and pivot sit at the top-left, so y counts downward and is negated.
			rect.pivot = rect.anchorMax = rect.anchorMin = new Vector2(0f, 1f);
			rect.anchoredPosition = new Vector2(x, -y);
			rect.sizeDelta = new Vector2(width, height);
		}
	}
}
