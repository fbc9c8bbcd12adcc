// Stand-in for Unity's animation types (AnimationClip, RuntimeAnimatorController, Animator, Animation):
// they keep names, lengths and parameters and animate nothing. The host may give a clip a sampler
// that poses objects when the game calls SampleAnimation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AnimationClip : Object
    {
        public float length { get; internal set; }
        internal Action<GameObject, float> sampler;

        public void SampleAnimation(GameObject go, float time) => sampler?.Invoke(go, time);
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; internal set; } = new AnimationClip[0];
    }

    public sealed class Animator : Behaviour
    {
        internal readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        internal string state;

        public RuntimeAnimatorController runtimeAnimatorController;

        public static int StringToHash(string name)
        {
            unchecked { uint h = 2166136261u; foreach (char c in name) h = (h ^ c) * 16777619u; return (int)h; }
        }

        public void SetFloat(int id, float value) => floats[id] = value;

        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            float current = floats.TryGetValue(id, out float f) ? f : 0f;
            floats[id] = dampTime <= 0f ? value : Mathf.Lerp(current, value, Mathf.Clamp01(deltaTime / dampTime));
        }

        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration) => state = stateName;
    }

    public sealed class Animation : Behaviour { }
}
