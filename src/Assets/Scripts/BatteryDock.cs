using UnityEngine;

namespace MissionMoon {
    /// <summary>A charge slot on a charging station.</summary>
    public sealed class BatteryDock : MonoBehaviour {
        public ChargingStation station;
        public int index;
        /// <summary>
        /// Points against the station's forward axis. It requires station to be assigned.
        /// </summary>
        public Vector3 Outward => -station.transform.forward;
    }
}
