/*
 * Runs the ship-power quest: the player collects a loose solar panel, mounts it on a placed
 * platform, can move it again with a one-second hold, then sits in the pilot seat and runs start
 * checks. Two scene objects represent the panel: loosePanel while it lies on the ground and
 * installedPanel once it is mounted. Neither is shown while the panel is carried. Interact must
 * run once per frame, because the pickup hold adds Time.deltaTime on each call. It shares the
 * Carrying, PanelInstalled and seat flags with Goal, NavigationTarget and Update, which mirror
 * them onto the HUD, the cockpit displays and the lamp.
 */
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.UI;
namespace MissionMoon
{
public sealed class ShipPowerMission : MonoBehaviour
{
    /// <summary>
    /// panelStart is the installed panel's scene position, captured in Awake and restored by
    /// ResetMission. message and messageUntil hold a start-check result that Interact shows for
    /// three seconds.
    /// </summary>
    public GameObject loosePanel,installedPanel,panelGhost,cable; public Transform panelSocket,pilotSeat; public TextMeshPro powerDisplay,oxygenDisplay,engineDisplay; public Renderer powerLamp; PowerDevice solarDevice; float yaw,pitch,messageUntil; string message;float panelPickupHold;Vector3 panelStart; MoonCrashDirector director;
    /// <summary>
    /// A mounted panel whose generation is 0.01 or below, for example in shade or during an
    /// eclipse, does not count as powered.
    /// </summary>
    public bool Carrying{get;private set;} public bool PanelInstalled{get;private set;} public bool Powered=>PanelInstalled&&solarDevice&&solarDevice.Generation>0.01f;
    public bool PilotSeated{get;private set;} public bool EngineChecked{get;private set;}
    public bool MethaneFueled{get;private set;}public bool FinalSystemsChecked{get;private set;}
    /// <summary>
    /// Writes the flags and both panel poses directly. PilotSeated and EngineChecked are left as
    /// they are, and the ghost and cable are hidden whatever was saved.
    /// </summary>
    internal void RestoreCheckpoint(bool carrying,bool installed,bool fueled,bool checkedSystems,Vector3 position,Quaternion rotation,Vector3 loosePosition,Quaternion looseRotation)
    {
        Carrying=carrying;PanelInstalled=installed;MethaneFueled=fueled;FinalSystemsChecked=checkedSystems;
        installedPanel.transform.SetPositionAndRotation(position,rotation);
        loosePanel.transform.SetPositionAndRotation(loosePosition,looseRotation);
        loosePanel.SetActive(!carrying&&!installed);installedPanel.SetActive(installed);panelGhost.SetActive(false);cable.SetActive(false);
    }
    /// <summary>
    /// Needs a MoonCrashDirector on the same object. Adds a SolarPanelTracker to the installed
    /// panel if it lacks one, so the tracker builds its mast the first time that panel is active.
    /// </summary>
    void Awake(){director=GetComponent<MoonCrashDirector>();panelStart=installedPanel.transform.position;solarDevice=installedPanel.GetComponent<PowerDevice>();if(!installedPanel.GetComponent<SolarPanelTracker>())installedPanel.AddComponent<SolarPanelTracker>();if(cable)cable.SetActive(false);lightState=new MaterialPropertyBlock();}
    MaterialPropertyBlock lightState;
    public void ResetMission()
    {
        // Standing up first re-enables the player controller and moves the player to spawn.
        if(PilotSeated)LeavePilot();
        EngineChecked=Carrying=PanelInstalled=false;MethaneFueled=false;FinalSystemsChecked=false;
        // Only the installed panel's position is reset. Its rotation and the loose panel's pose
        // keep their current values.
        installedPanel.transform.position=panelStart;
        loosePanel.SetActive(true);installedPanel.SetActive(false);panelGhost.SetActive(false);cable.SetActive(false);
        messageUntil=0;
    }
    // The only mission object a HUD bearing should lead to.
    public Transform NavigationTarget=>PanelInstalled?null:Carrying?panelSocket:loosePanel.transform;
    public string Goal
    {
        get
        {
            // Goals are checked in order: ship repaired, panel not mounted, no power, engine not
            // checked, and otherwise the repair progress.
            if(director&&director.crashStates&&director.crashStates.AllRepaired)return"Корабль восстановлен";
            if(!PanelInstalled)return Carrying?"Установи панель на свободную площадку":"Забери солнечную панель в дальнем кратере";
            if(!Powered)return LunarDayNight.Instance&&LunarDayNight.Instance.SunVisibility<.01f?"Затмение · солнечная выработка остановлена":"Панель в тени · перенеси её на свет";
            if(!EngineChecked)return"Сядь в кресло пилота и проверь запуск";
            return"Почини корабль молотком · "+(director.crashStates?director.crashStates.RepairCount:0)+"/5";
        }
    }
    /// <summary>
    /// Passes when the horizontal distance is under 0.8 and the height difference is under 1.8. For
    /// example, an offset of (0.5, 1.0, 0.5) gives a squared horizontal distance of 0.5, which is
    /// below 0.64.
    /// </summary>
    public bool NearPilot(Vector3 position){var d=position-pilotSeat.position;return Vector3.ProjectOnPlane(d,Vector3.up).sqrMagnitude<.8f*.8f&&Mathf.Abs(d.y)<1.8f;}
    public void EnterPilot()
    {
        if(PilotSeated)return;PilotSeated=true;
        // The starting look is aimed from the eye point toward the display's parent. Yaw is scaled
        // by 0.7, so a display 45° to the side starts the view at 31.5°.
        var local=pilotSeat.InverseTransformDirection(powerDisplay.transform.parent.position-PilotEyePosition);
        yaw=Mathf.Atan2(local.x,local.z)*Mathf.Rad2Deg*.7f;pitch=Mathf.Atan2(-local.y,new Vector2(local.x,local.z).magnitude)*Mathf.Rad2Deg;
        // Disabling director.player stops normal movement while seated. ViewPilot then places the
        // camera from the seat.
        director.player.GetComponent<FirstPersonPlayer>().GetComponent<AstronautPlayerVisual>().SitInRover(pilotSeat);director.player.enabled=false;
    }
    public void LeavePilot()
    {
        if(!PilotSeated)return;PilotSeated=false;var p=director.player.GetComponent<FirstPersonPlayer>();
        // Puts the player 0.08 above spawn, facing from cockpit toward cockpitLook, and clears the
        // local view transform that ViewPilot overrode.
        p.GetComponent<AstronautPlayerVisual>().StandFromRover();p.Teleport(director.spawn.position+Vector3.up*.08f);
        director.player.enabled=true;p.Begin((director.cockpitLook.position-director.cockpit.position).normalized);
        director.view.transform.localRotation=Quaternion.identity;director.view.transform.localPosition=Vector3.zero;
    }
    Vector3 PilotEyePosition=>pilotSeat.position+pilotSeat.up*.78f+pilotSeat.forward*.12f;
    public void ViewPilot(Camera camera)
    {
        // A shadows-only body keeps its shadow but is not drawn for the seated camera.
        var visual=director.player.GetComponent<AstronautPlayerVisual>();visual.AlignRoverSeat(pilotSeat);visual.body.shadowCastingMode=ShadowCastingMode.ShadowsOnly;
        camera.transform.SetPositionAndRotation(PilotEyePosition,pilotSeat.rotation*Quaternion.Euler(pitch,yaw,0));
    }
    public string Interact(Vector3 reach,bool insideCabin,bool interact,Keyboard keys)
    {
        if(PilotSeated)
        {
            // Each unit of mouse delta turns the view by 0.095°. Yaw is clamped to ±85° and pitch
            // to ±55°.
            if(keys!=null&&Mouse.current!=null){var d=Mouse.current.delta.ReadValue();yaw=Mathf.Clamp(yaw+d.x*.095f,-85,85);pitch=Mathf.Clamp(pitch-d.y*.095f,-55,55);}
            if(interact)AttemptStart();
            // A dot product above 0.7, roughly within 45° of the seat's forward, shows the check
            // or launch prompt. Other directions show the stand-up prompt. The prompt text does
            // not change what a press does.
            if(Time.time<messageUntil)return message;return Vector3.Dot(director.view.transform.forward,pilotSeat.forward)>.7f?(FinalSystemsChecked?"E — ЗАПУСК КОРАБЛЯ":"E — ПРОВЕРИТЬ СИСТЕМЫ"):"E — ВСТАТЬ";
        }
        #region Panel mount
        if(Carrying)
        {
            var economy=GetComponent<LunarEconomy>();PlacedSupply platform=null;
            // Casts 4 m from the economy view, ignoring triggers. Among the platforms hit, it
            // keeps the one closest to the reach point.
            if(economy)foreach(var hit in Physics.RaycastAll(economy.View.transform.position,economy.View.transform.forward,4,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore))
            {
                var candidate=hit.collider.GetComponentInParent<PlacedSupply>();
                if(candidate&&candidate.kind==SupplyItemId.Platform&&(!platform||Vector3.Distance(reach,candidate.transform.position)<Vector3.Distance(reach,platform.transform.position)))platform=candidate;
            }
            if(!platform||platform.kind!=SupplyItemId.Platform)return"";
            if(interact)
            {
                // The bounds start at the panel position with zero size. This covers the case
                // where no renderer is found.
                installedPanel.SetActive(true);var bounds=new Bounds(installedPanel.transform.position,Vector3.zero);bool first=true;
                // Renderers under a PowerPort are left out, so only the panel body sets the
                // bottom.
                foreach(var renderer in installedPanel.GetComponentsInChildren<Renderer>(true))if(!renderer.GetComponentInParent<PowerPort>()){if(first){bounds=renderer.bounds;first=false;}else bounds.Encapsulate(renderer.bounds);}
                Vector3 bottom=new Vector3(bounds.center.x,bounds.min.y,bounds.center.z);
                // Lowers the panel so its bounds bottom sits 0.025 above the platform surface. For
                // example, a bottom at y 1.0 and a surface at 1.3 shift the panel up by 0.325.
                installedPanel.transform.position+=platform.Surface-bottom+Vector3.up*.025f;
                Carrying=false;PanelInstalled=true;panelGhost.SetActive(false);cable.SetActive(false);
            }
            // On the press frame PanelInstalled is already true, so the confirmation is returned
            // at once.
            return PanelInstalled?"ПАНЕЛЬ УСТАНОВЛЕНА":"E — УСТАНОВИТЬ НА ПЛОЩАДКУ";
        }
        if(PanelInstalled&&Vector3.Distance(reach,installedPanel.transform.position)<3)
        {
            var economy=GetComponent<LunarEconomy>();
            // Aiming at the panel body rather than its port gives no prompt and resets the hold.
            if(economy&&economy.TryAim(4f,out var aimed)&&aimed.transform.IsChildOf(installedPanel.transform)&&!aimed.collider.GetComponentInParent<PowerPort>()){panelPickupHold=0;return"";}
            // Holding E adds frame time, and any release drops the hold back to zero. The
            // percentage reaches 100 after one second.
            panelPickupHold=keys!=null&&keys.eKey.isPressed?panelPickupHold+Time.deltaTime:0;
            if(panelPickupHold>=1)
            {
                panelPickupHold=0;installedPanel.SetActive(false);cable.SetActive(false);
                PanelInstalled=false;Carrying=true;panelGhost.SetActive(false);
            }
            return "E — УДЕРЖИВАТЬ ДЛЯ ПЕРЕНОСА · "+(panelPickupHold*100).ToString("0")+"%";
        }
        // Leaving range of the mounted panel cancels any partial hold.
        panelPickupHold=0;
        if(!PanelInstalled&&!Carrying&&Vector3.Distance(reach,loosePanel.transform.position)<2.6f)
        {
            if(interact){Carrying=true;loosePanel.SetActive(false);panelGhost.SetActive(false);}
            return Carrying?"":"E — ЗАБРАТЬ СОЛНЕЧНУЮ ПАНЕЛЬ";
        }
        #endregion
        // The air-filter install point takes precedence over the pilot-seat prompt.
        if(director.airFilterMission&&director.airFilterMission.CanInstallAt(reach,insideCabin))return"";
        if(!insideCabin||!NearPilot(reach))return"";return"E — СЕСТЬ В КРЕСЛО ПИЛОТА";
    }
    public void AttemptStart()
    {
        // Every attempt shows its result for three seconds.
        messageUntil=Time.time+3f;
        // Checks run in order: air, power, hatch, fuel and then oxygen. The first failure sets the
        // message and stops.
        if(!director.airFilterMission.Installed){message="ОТКАЗ · ВОССТАНОВИ ПОДАЧУ ВОЗДУХА";return;}
        if(!Powered){message="ОТКАЗ · ПОДКЛЮЧИ СОЛНЕЧНУЮ ПАНЕЛЬ";return;}
        if(director.HatchOpen){message="ЗАКРОЙ ЛЮК ПЕРЕД ПРОВЕРКОЙ";return;}
        if(director.crashStates&&director.crashStates.AllRepaired&&!MethaneFueled){message="ОТКАЗ · ЗАПРАВЬ КОРАБЛЬ МЕТАНОМ";return;}
        // After repairs, the cabin must be pressurized and the oxygen reserve must hold at least
        // 99% of capacity.
        if(director.crashStates&&director.crashStates.AllRepaired&&(!director.player.GetComponent<OxygenReserve>().Pressurized||director.player.GetComponent<OxygenReserve>().Amount<director.player.GetComponent<OxygenReserve>().capacity*.99f)){message="ДОЖДИСЬ ПОПОЛНЕНИЯ КИСЛОРОДА В КАБИНЕ";return;}
        // Launch is tried only after a previous attempt set FinalSystemsChecked. If TryBegin
        // declines, the check runs again below.
        if(FinalSystemsChecked){var launch=GetComponent<ShipDeparture>();if(!launch)launch=gameObject.AddComponent<ShipDeparture>();if(launch.TryBegin())return;}
        // FinalSystemsChecked needs both the repairs and the fuel, so after those the first
        // successful press checks and the second press launches.
        EngineChecked=true;if(director.crashStates&&director.crashStates.AllRepaired&&MethaneFueled)FinalSystemsChecked=true;message=director.crashStates&&director.crashStates.AllRepaired?"СИСТЕМЫ ГОТОВЫ · E — ЗАПУСК КОРАБЛЯ":"ПИТАНИЕ ЕСТЬ · ПОВРЕЖДЁН КОНТУР ДВИГАТЕЛЯ";
    }
    public bool TryFuel(CarryableItem tank)
    {
        // Fueling needs a methane tank charged to at least 0.999 and is accepted only once.
        if(MethaneFueled||!tank||tank.supplyItem!=SupplyItemId.MethaneTank||tank.charge<.999f)return false;
        // Clearing EngineChecked sends Goal back to the pilot-seat check step.
        tank.SetCharge(0);MethaneFueled=true;GameAudio.Play(AudioCue.Use);EngineChecked=false;return true;
    }
    /// <summary>
    /// The panel reappears at its last loose pose.
    /// </summary>
    public void ReturnPanel(){if(!Carrying)return;Carrying=false;loosePanel.SetActive(true);panelGhost.SetActive(false);}
    public bool DropPanel(Transform eye)
    {
        // Uses the horizontal look direction. Looking straight down falls back to the player's
        // forward.
        if(!Carrying||!eye)return false;var direction=Vector3.ProjectOnPlane(eye.forward,Vector3.up).normalized;if(direction.sqrMagnitude<.01f)direction=director.player.transform.forward;
        Vector3 origin=director.player.transform.position+direction*2.2f;
        // A wall within 2.2 m pulls the drop point to 0.8 in front of the wall.
        if(Physics.Raycast(eye.position,direction,out var wall,2.2f,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore))origin=wall.point-direction*.8f;
        // Searches for floor from 2 above the drop point down to 12. If no floor is found, the
        // panel stays carried and the call returns false.
        if(!Physics.Raycast(origin+Vector3.up*2,Vector3.down,out var floor,12,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore))return false;
        loosePanel.SetActive(true);loosePanel.transform.position=floor.point+Vector3.up*.05f;
        var renderers=loosePanel.GetComponentsInChildren<Renderer>();Bounds bounds=new Bounds();bool found=false;
        foreach(var renderer in renderers)if(!found){bounds=renderer.bounds;found=true;}else bounds.Encapsulate(renderer.bounds);
        // Raises the panel so the bottom of its renderers rests 0.05 above the floor hit.
        if(found)loosePanel.transform.position+=Vector3.up*(floor.point.y+.05f-bounds.min.y);
        Carrying=false;return true;
    }
    void Update()
    {
        if(!director)return;
        // The cockpit text and colours are rebuilt every frame from the current flags.
        powerDisplay.text=Powered?"СЕТЬ ВКЛ. · "+solarDevice.Generation.ToString("0.0"):PanelInstalled?"НЕТ ГЕНЕРАЦИИ":"НЕТ СЕТИ";
        oxygenDisplay.text=director.airFilterMission.Installed?"ФИЛЬТР В НОРМЕ":"НЕТ ФИЛЬТРА";
        engineDisplay.text=director.crashStates&&director.crashStates.AllRepaired?"ДВИГАТЕЛЬ ИСПРАВЕН":EngineChecked?"НУЖЕН РЕМОНТ":Powered?"К ПРОВЕРКЕ":"ОЖИДАНИЕ";
        powerDisplay.color=Powered?new Color(.27f,1f,.6f):new Color(1,.58f,.2f);
        oxygenDisplay.color=director.airFilterMission.Installed?new Color(.27f,1f,.6f):new Color(1,.58f,.2f);
        // A property block tints this lamp without changing its shared material. The emission
        // colour is twice the base colour.
        powerLamp.GetPropertyBlock(lightState);
        Color lamp=Powered?new Color(.12f,.9f,.34f):new Color(.9f,.24f,.035f);
        lightState.SetColor("_BaseColor",lamp);lightState.SetColor("_EmissionColor",lamp*2f);powerLamp.SetPropertyBlock(lightState);
    }
}
}
