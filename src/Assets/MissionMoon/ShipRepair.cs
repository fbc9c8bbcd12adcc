/*
 * Handles hammer repairs of five ship damage spots. On each call, TickRepair aims up to 3.2 m,
 * asks ShipCrashStates which repair the hit belongs to, and draws a green wire box around that
 * spot. A press spends one iron ingot and marks that repair done. The method returns the prompt
 * text for the HUD.
 */
using System.Collections.Generic;
using UnityEngine;
namespace MissionMoon
{
public sealed class ShipRepair : MonoBehaviour
{
    /// <summary>
    /// Indexed by the value FindRepair returns, so the order must match the repair order in
    /// ShipCrashStates.
    /// </summary>
    static readonly string[] Names={"ЛЕВАЯ ОПОРА","ПРАВАЯ ОПОРА","ДВИГАТЕЛЬ И КРЫШКА","БАЛЛОН","КОРПУС"};
    MoonCrashDirector director;LunarEconomy economy;ShipCrashStates states;LineRenderer outline;Material material;readonly Vector3[] points=new Vector3[16];
    /// <summary>
    /// Builds a hidden 16-point world-space line with its own unlit material. states is read from
    /// the director once, here.
    /// </summary>
    void Awake(){director=GetComponent<MoonCrashDirector>();economy=GetComponent<LunarEconomy>();states=director.crashStates;var outlineObject=new GameObject("Repair • green outline");outlineObject.transform.SetParent(transform,false);outline=outlineObject.AddComponent<LineRenderer>();material=new Material(Shader.Find("Universal Render Pipeline/Unlit"));material.SetColor("_BaseColor",new Color(.15f,1,.35f));outline.sharedMaterial=material;outline.useWorldSpace=true;outline.widthMultiplier=.012f;outline.positionCount=points.Length;outline.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;Clear();}
    public void Clear(){if(outline)outline.enabled=false;}
    /// <summary>
    /// Clearing the outline first hides it whenever the aim leaves a spot. Without an ingot, the
    /// call only notifies and the repair is not applied.
    /// </summary>
    public string TickRepair(RightHandInventory inventory,bool pressed){Clear();if(!inventory)return"";var item=inventory.VisibleItem;if(!states||!item||item.supplyItem!=SupplyItemId.Hammer||!economy.TryAim(3.2f,out var hit))return"";int index=states.FindRepair(hit.transform,hit.point,out var bounds);if(index<0||states.IsRepaired(index))return"";ShowOutline(bounds);if(pressed){if(!economy.TrySpend(IronMaterial.Ingot,1)){economy.Notify("ДЛЯ РЕМОНТА НУЖЕН 1 СЛИТОК");return Names[index]+" · НУЖЕН 1 СЛИТОК";}inventory.PlayRepairSwing();states.Repair(index);Clear();economy.Notify(Names[index]+" · ИСПРАВЛЕНО · "+states.RepairCount+"/5");return states.AllRepaired?"КОРАБЛЬ ВОССТАНОВЛЕН":"РЕМОНТ "+states.RepairCount+"/5";}return"ЛКМ — ПОЧИНИТЬ "+Names[index]+" · 1 СЛИТОК";}
    /// <summary>
    /// The box grows by 0.06, which is 0.03 per side. Sixteen points in one strip trace all twelve
    /// edges, going over some edges twice.
    /// </summary>
    void ShowOutline(Bounds bounds){bounds.Expand(.06f);Vector3 a=bounds.min,b=bounds.max,c=new Vector3(a.x,a.y,b.z),d=new Vector3(b.x,a.y,a.z),h=Vector3.up*bounds.size.y;new[]{a,c,new Vector3(b.x,a.y,b.z),d,a,a+h,c+h,c,c+h,b,new Vector3(b.x,a.y,b.z),b,d+h,d,d+h,a+h}.CopyTo(points,0);outline.SetPositions(points);outline.enabled=true;}
    /// <summary>
    /// Destroys the material created in Awake.
    /// </summary>
    void OnDestroy(){if(material)Destroy(material);}
}
}
