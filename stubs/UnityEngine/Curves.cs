// Stand-in for Unity's AnimationCurve, Keyframe and WrapMode (Hermite evaluation as Unity): see README.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode
    {
        Once = 1,
        Loop = 2,
        PingPong = 4,
        Default = 0,
        ClampForever = 8,
        Clamp = 1
    }

    /// <summary>
    /// No weight fields, so curves here always use plain unweighted Hermite tangents; Unity's
    /// Keyframe also carries in/out weights and a weighted mode.
    /// </summary>
    [Serializable]
    public struct Keyframe
    {
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }

        public Keyframe(float time, float value, float inTangent, float outTangent) : this()
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }

        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
    }

    [Serializable]
    public class AnimationCurve
    {
        List<Keyframe> k = new List<Keyframe>();

        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;
        public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;

        public Keyframe[] keys
        {
            get { return k.ToArray(); }
            set
            {
                k = new List<Keyframe>(value);
                k.Sort((a, b) => a.time.CompareTo(b.time));
            }
        }

        public Keyframe this[int index] { get { return k[index]; } }

        // Replaces the key at index; keeps the old time if another key already sits at the new one.
        public int MoveKey(int index, Keyframe key)
        {
            float oldTime = k[index].time;
            k.RemoveAt(index);
            if (k.Exists(o => o.time == key.time)) key.time = oldTime;
            int i = 0;
            while (i < k.Count && k[i].time < key.time) i++;
            k.Insert(i, key);
            return i;
        }

        public float Evaluate(float time)
        {
            int n = k.Count;
            if (n == 0) return 0f;
            float start = k[0].time, end = k[n - 1].time;
            if (n == 1 || end <= start) return k[0].value;
            if (time < start) time = Wrap(time, start, end, preWrapMode);
            else if (time > end) time = Wrap(time, start, end, postWrapMode);
            if (time <= start) return k[0].value;
            if (time >= end) return k[n - 1].value;
            int i = 1;
            while (k[i].time < time) i++;
            Keyframe a = k[i - 1], b = k[i];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
            float m0 = a.outTangent * dt, m1 = b.inTangent * dt;
            return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * m0 + (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * m1;
        }

        static float Wrap(float time, float start, float end, WrapMode mode)
        {
            if (mode == WrapMode.Loop) return start + Mathf.Repeat(time - start, end - start);
            if (mode == WrapMode.PingPong) return start + Mathf.PingPong(time - start, end - start);
            return time;
        }
    }
}
