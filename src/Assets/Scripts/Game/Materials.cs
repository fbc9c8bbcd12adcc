/*
 * Lists iron forms, with None as the default zero value.
 */
using UnityEngine;

namespace MissionMoon
{
    public enum IronMaterial
    {
        None,
        Ore,
        Ingot
    }

}
