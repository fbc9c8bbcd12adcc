using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace MissionMoon
{
	[DisallowMultipleComponent]
	public sealed class CaveRubbleRock : MonoBehaviour
	{
		[Min(1f)]
		public int cutsRequired = 4;

		public int Cuts { get; private set; }

		public bool Broken => Cuts >= cutsRequired;

		public CaveRubbleBarrier barrier;

		private MaterialPropertyBlock damage;

		internal void RestoreCuts(int cuts)
		{
			Cuts = Mathf.Clamp(cuts, 0, cutsRequired);
			base.gameObject.SetActive(!Broken);
		}

		public float Progress => Mathf.Clamp01((float)Cuts / (float)cutsRequired);

		internal void Cut(Vector3 point, Vector3 normal)
		{
			if (Broken || !barrier)
			{
				return;
			}
			Cuts++;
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
			MeshRenderer component = GetComponent<MeshRenderer>();
			damage.SetColor("_BaseColor", component.sharedMaterial.GetColor("_BaseColor") * (1f - Progress * 0.16f));
			component.SetPropertyBlock(damage);
		}

		internal void ResetRock()
		{
			Cuts = 0;
			GetComponent<MeshRenderer>().SetPropertyBlock(null);
			base.gameObject.SetActive(value: true);
		}
	}
	public sealed class ChargingStation : MonoBehaviour
	{
		private const float BatteryEnergy = 25f;
		private const float BatteryChargeRate = 2f;
		private readonly CarryableItem[] batteries = new CarryableItem[2];
		private readonly Transform[] mounts = new Transform[2];
		private readonly GameObject[] visuals = new GameObject[2];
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

		internal void RestoreBattery(int index, CarryableItem battery)
		{
			batteries[index] = battery;
			battery.Store(base.transform);
			UpdateVisual(index);
		}

		internal void Initialize(PowerDevice device, LunarPowerNetwork owner, TMP_FontAsset typeface)
		{
			this.Device = device;
			network = owner;
			font = typeface;
			Transform[] componentsInChildren = GetComponentsInChildren<Transform>(includeInactive: true);
			Transform transform = componentsInChildren.FirstOrDefault((Transform t) => t.name == "MM_PowerSocket");
			if (!transform)
			{
				throw new InvalidOperationException("Charging station has no power socket");
			}
			PowerPort powerPort = transform.gameObject.AddComponent<PowerPort>();
			powerPort.Initialize(device, PowerPortDirection.Input, "СТАНЦИЯ · ВХОД ОТ ПАНЕЛИ");
			Vector3 vector = base.transform.InverseTransformPoint(powerPort.Position);
			for (int i = 0; i < 3; i++)
			{
				owner.AddPort(device, base.transform.TransformPoint(new Vector3(0f - Mathf.Abs(vector.x) + 0.025f, 0.49f + (float)i * 0.27f, vector.z)), -base.transform.right, PowerPortDirection.Output, "СТАНЦИЯ · ВЫХОД " + (i + 1));
			}
			for (int j = 0; j < 2; j++)
			{
				mounts[j] = componentsInChildren.Single((Transform t) => t.name == "BatteryDock_" + ((j == 0) ? "A" : "B"));
				GameObject gameObject = new GameObject("Battery slot " + (j + 1));
				gameObject.transform.SetParent(base.transform, worldPositionStays: false);
				Vector3 localPosition = base.transform.InverseTransformPoint(mounts[j].position);
				localPosition.y = 0.4f;
				localPosition.z = (0f - GetComponent<PlacedSupply>().footprint.z) * 0.5f - 0.035f;
                gameObject.transform.localPosition = localPosition;
				BatteryDock batteryDock = gameObject.AddComponent<BatteryDock>();
				batteryDock.station = this;
				batteryDock.index = j;
				SphereCollider obj = gameObject.AddComponent<SphereCollider>();
				obj.isTrigger = true;
				obj.radius = 0.13f;
			}
			Transform transform2 = componentsInChildren.FirstOrDefault((Transform t) => t.name == "ScreenDemo");
			if ((bool)transform2)
			{
				transform2.gameObject.SetActive(value: false);
			}
			BuildScreen(componentsInChildren);
		}

		public bool Insert(int index, CarryableItem battery, RightHandInventory inventory)
		{
			if (index < 0 || index >= 2 || (bool)batteries[index] || !battery || battery.supplyItem != SupplyItemId.Battery)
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

		internal string InteractDock(int index, bool pressed, RightHandInventory inventory)
		{
			CarryableItem carryableItem = batteries[index];
			if ((bool)carryableItem)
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

		internal float ChargingDemand(int index, float seconds)
		{
			if (!batteries[index])
			{
				return 0f;
			}
			return Mathf.Min((1f - batteries[index].charge) * 25f, 2f * seconds);
		}

		internal void Charge(int index, float energy)
		{
			if ((bool)batteries[index] && !(energy <= 0f))
			{
				batteries[index].SetCharge(batteries[index].charge + energy / 25f);
				if (batteries[index].charge >= 0.99f && (bool)network)
				{
					network.GetComponent<MoonCrashDirector>()?.RecordChargedBattery();
				}
			}
		}

		private void ClearVisual(int index)
		{
			if ((bool)visuals[index])
			{
				UnityEngine.Object.Destroy(visuals[index]);
			}
			visuals[index] = (visualSources[index] = null);
		}

		private void UpdateVisual(int index)
		{
			CarryableItem carryableItem = batteries[index];
			if (!carryableItem || carryableItem.model == visualSources[index])
			{
				return;
			}
			ClearVisual(index);
			GameObject gameObject = new GameObject("Docked battery visual");
			gameObject.transform.SetParent(base.transform, worldPositionStays: false);
			gameObject.transform.SetPositionAndRotation(mounts[index].position, base.transform.rotation);
			GameObject gameObject2 = UnityEngine.Object.Instantiate(carryableItem.model, gameObject.transform);
			gameObject2.transform.localPosition = carryableItem.model.transform.localPosition;
			gameObject2.transform.localRotation = carryableItem.model.transform.localRotation;
			gameObject2.transform.localScale = carryableItem.model.transform.localScale;
			gameObject2.SetActive(value: true);
			Collider[] componentsInChildren = gameObject2.GetComponentsInChildren<Collider>(includeInactive: true);
			foreach (Collider obj in componentsInChildren)
			{
				obj.enabled = false;
			}
			visuals[index] = gameObject;
			visualSources[index] = carryableItem.model;
		}

		private void LateUpdate()
		{
			if (!Device || !reserve)
			{
				return;
			}
			reserve.SetText("{0:0} / {1:0}", Device.Energy, Device.capacity);
			rates.SetText("СЕТЬ  +{0:0.0} / с     РАСХОД  {1:0.0} / с", Device.NetworkGeneration, Device.NetworkConsumption);
			reserveBar.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 920f * Mathf.Clamp01(Device.Energy / Device.capacity));
			for (int i = 0; i < 2; i++)
			{
				UpdateVisual(i);
				batteryLabels[i].text = (batteries[i] ? $"СЛОТ {i + 1}   {batteries[i].charge * 100f:0}%" : $"СЛОТ {i + 1}   ПУСТО");
				batteryBars[i].rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, batteries[i] ? (batteries[i].charge * 420f) : 0f);
			}
		}

		internal void ReleaseAll()
		{
			for (int i = 0; i < batteries.Length; i++)
			{
				if ((bool)batteries[i])
				{
					batteries[i].Drop(base.transform.position - base.transform.forward + Vector3.up * 0.4f);
				}
				batteries[i] = null;
				ClearVisual(i);
			}
		}

		private void BuildScreen(Transform[] transforms)
		{
			Vector3 position = transforms.Single((Transform t) => t.name == "ScreenCenter").position;
			Vector3 vector = transforms.Single((Transform t) => t.name == "ScreenRight").position - position;
			Vector3 vector2 = transforms.Single((Transform t) => t.name == "ScreenTop").position - position;
			Vector3 normalized = Vector3.Cross(vector, vector2).normalized;
			RectTransform component = new GameObject("Station live display", typeof(RectTransform), typeof(Canvas)).GetComponent<RectTransform>();
			component.SetParent(base.transform, worldPositionStays: false);
			component.SetPositionAndRotation(position - normalized * 0.003f, Quaternion.LookRotation(normalized, vector2));
			component.sizeDelta = new Vector2(1000f, 330f);
			float num = vector.magnitude * 2f;
			component.localScale = Vector3.one * (num / 1000f / base.transform.lossyScale.x);
			component.GetComponent<Canvas>().renderMode = RenderMode.WorldSpace;
			Label(component, "Energy caption", "ЭНЕРГИЯ", 40f, 25f, 500f, 44f, 35, new Color32(byte.MaxValue, 178, 77, byte.MaxValue));
			reserve = Label(component, "Energy reserve", "", 550f, 20f, 410f, 60f, 46, Color.white, TextAlignmentOptions.Right);
			Bar(component, "Reserve track", 40f, 96f, 920f, 9f, new Color(0.14f, 0.25f, 0.28f));
			reserveBar = Bar(component, "Reserve fill", 40f, 96f, 0f, 9f, new Color(1f, 0.7f, 0.3f));
			rates = Label(component, "Network rates", "", 40f, 122f, 920f, 36f, 25, new Color(0.69f, 0.83f, 0.82f));
			for (int i = 0; i < 2; i++)
			{
				float num2 = 40 + i * 500;
				batteryLabels[i] = Label(component, "Slot " + (i + 1) + " label", "", num2, 197f, 420f, 40f, 29, Color.white);
				Bar(component, "Slot track", num2, 250f, 420f, 10f, new Color(0.14f, 0.25f, 0.28f));
				batteryBars[i] = Bar(component, "Slot fill", num2, 250f, 0f, 10f, new Color(0.4f, 1f, 0.78f));
			}
			Label(component, "Slot control", "E НА ГНЕЗДО — УСТАНОВИТЬ / ЗАБРАТЬ", 40f, 286f, 920f, 28f, 22, new Color(0.69f, 0.83f, 0.82f));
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
			rect.pivot = (rect.anchorMax = (rect.anchorMin = new Vector2(0f, 1f)));
			rect.anchoredPosition = new Vector2(x, 0f - y);
			rect.sizeDelta = new Vector2(width, height);
		}
	}
}
