/*
 * Enumerates named sound cues, passed as the first argument to GameAudio.Play.
 */
using UnityEngine;

namespace MissionMoon
{
    public enum AudioCue
    {
        Pickup, Drop, Bones, Footstep,
        Landing, Strike, Repair, Use,
        Hatch, Ui, Success, Error, Explosion
    }

}
