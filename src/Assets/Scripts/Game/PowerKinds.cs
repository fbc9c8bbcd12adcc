/*
 * Two enums: power port direction (Input or Output) and device kind.
 */
using UnityEngine;

namespace MissionMoon
{
    public enum PowerPortDirection { Input, Output }
    public enum PowerDeviceKind { Solar, Storage, Furnace, Bed }
}
