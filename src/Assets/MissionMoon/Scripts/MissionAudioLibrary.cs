/*
 * Holds the mission's sound clips in one asset, so other scripts can reference a single object for
 * all of them.
 */
using UnityEngine;

namespace MissionMoon
{
    public sealed class MissionAudioLibrary : ScriptableObject
    {
        public AudioClip breathe;
        public AudioClip brokenBones;
        public AudioClip itemDrop;
        public AudioClip itemPick;
        public AudioClip jetpack;
        public AudioClip shipFly;
        public AudioClip shipLand;
        public AudioClip menuAmbience;
    }
}
