// Stand-in for the engine's animation: the Animator's speed, current state and integer parameters, and curves. No clips are played.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// No clip is played. The state's normalized time is only what Play was last given, and it
    /// never advances, unlike Unity, where it grows as the state plays.
    /// </summary>
    public struct AnimatorStateInfo
    {
        internal float time;

        /// <summary>How far the state has played: the integer part counts the loops.</summary>
        public float normalizedTime => time;
    }

    public class Animator : Behaviour
    {
        public float speed = 1f;
        AnimatorStateInfo current;
        [NonSerialized] readonly Dictionary<string, int> integers = new Dictionary<string, int>();

        [NonSerialized] readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();

        public void SetInteger(string name, int value) => integers[name] = value;
        public void SetBool(string name, bool value) => bools[name] = value;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => current;

        /// <summary>
        /// The state name and layer are ignored here, as is layerIndex in
        /// GetCurrentAnimatorStateInfo, while Unity plays the named state on that layer.
        /// </summary>
        public void Play(string stateName, int layer, float normalizedTime) =>
            current = new AnimatorStateInfo { time = normalizedTime };
    }

    [Serializable]
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
    }

    [Serializable]
    public class AnimationCurve
    {
        public Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = (Keyframe[])keys.Clone();
            Array.Sort(this.keys, (a, b) => a.time.CompareTo(b.time));
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));

        /// <summary>Cubic Hermite between the keys around the time, clamped to the first and last key.</summary>
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
            {
                Keyframe a = keys[i - 1], b = keys[i];
                if (time > b.time) continue;
                float dt = b.time - a.time, t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
                return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * dt * a.outTangent
                    + (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * dt * b.inTangent;
            }
            return keys[keys.Length - 1].value;
        }
    }
}
