/*
 * Identifies supply items by enum value; None is zero, so it is the default for unset fields.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MissionMoon
{
    public enum SupplyItemId {
        None,
        Furnace,
        MethaneTank,
        OxygenTank,
        Drill,
        Battery,
        Platform,
        ChargingStation,
        Hammer,
        Medkit
    }
}
