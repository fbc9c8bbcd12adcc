using UnityEngine;

namespace MissionMoon
{
    /// <summary>Shows static touchdown soil piles beside the vehicle's landing legs once the landing has settled.</summary>
    [DisallowMultipleComponent]
    public sealed class LandingGearSoil : MonoBehaviour
    {
        public MoonCrashDirector director;
        public GameObject piles;

        void LateUpdate()
        {
            if (!director || !piles) return;
            // Piles appear after impact, at once if control is held, otherwise once Elapsed
            // reaches 11.6.
            bool visible = director.HasImpacted && (director.InControl || director.Elapsed >= 11.6f);
            // The pile object is toggled only when its state changes.
            if (piles.activeSelf != visible) piles.SetActive(visible);
        }
    }
}
