/*
 * Ends the cave fall on the scene's MoonCrashDirector when any collider under the player enters
 * this trigger.
 */
using UnityEngine;

namespace MissionMoon
{
    public sealed class CaveFallTrigger : MonoBehaviour
    {
        void OnTriggerEnter(Collider other)
        {
            if (!other.GetComponentInParent<FirstPersonPlayer>()) return;
            Object.FindAnyObjectByType<MoonCrashDirector>().EndCaveFall();
        }
    }
}
