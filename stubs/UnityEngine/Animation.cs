// Stand-in for Unity's legacy animation (clip curves sampled onto the named bones, blended by weight): see README.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AnimationClip : Object
    {
        /// <summary>
        /// legacy is stored but never checked. Unity's Animation component will not play a clip
        /// that is not marked legacy.
        /// </summary>
        public bool legacy;
        public WrapMode wrapMode;
        internal readonly List<Binding> bindings = new List<Binding>();

        // The time of the last key.
        public float length { get; private set; }

        internal class Binding
        {
            public string path, property;
            public readonly AnimationCurve[] curves = new AnimationCurve[4];
        }

        // propertyName as "localPosition.x", "localRotation.w", "localScale.z" (or m_LocalPosition.x ...); the curve is copied.
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            // The type argument is ignored, so only Transform properties are bound: localPosition,
            // localRotation and localScale with components x to w. Unity uses type to pick the
            // component, so it can animate fields of any component.
            string[] parts = propertyName.Split('.');
            string property = parts[0].StartsWith("m_") ? char.ToLower(parts[0][2]) + parts[0].Substring(3) : parts[0];
            Binding b = bindings.Find(x => x.path == relativePath && x.property == property);
            if (b == null) bindings.Add(b = new Binding { path = relativePath, property = property });
            Keyframe[] keys = curve.keys;
            b.curves["xyzw".IndexOf(parts[1][0])] = new AnimationCurve(keys) { preWrapMode = curve.preWrapMode, postWrapMode = curve.postWrapMode };
            if (keys.Length > 0) length = Math.Max(length, keys[keys.Length - 1].time);
        }
    }

    [Serializable]
    public sealed class AnimationState
    {
        public AnimationClip clip;
        public string name;
        public bool enabled;
        public float weight;
        public float speed = 1f;
        public float time;
        public WrapMode wrapMode;

        public float length { get { return clip.length; } }
        public float normalizedTime { get { return length == 0f ? 0f : time / length; } set { time = value * length; } }

        internal float ClipTime()
        {
            if (wrapMode == WrapMode.Loop) return Mathf.Repeat(time, length);
            if (wrapMode == WrapMode.PingPong) return Mathf.PingPong(time, length);
            return Mathf.Clamp(time, 0f, length);
        }
    }

    /// <summary>
    /// Unlike Unity's Animation, this stub has no Play, CrossFade, Blend or Stop. A caller starts a
    /// state by setting its enabled, weight and time fields, and Tick or Sample applies it.
    /// </summary>
    public sealed class Animation : Behaviour, IEnumerable
    {
        List<AnimationState> states = new List<AnimationState>();
        [NonSerialized] Dictionary<string, Transform> bones = new Dictionary<string, Transform>();

        public AnimationState this[string name] { get { return states.Find(s => s.name == name); } }

        public IEnumerator GetEnumerator() { return states.GetEnumerator(); }

        public void AddClip(AnimationClip clip, string newName)
        {
            states.RemoveAll(s => s.name == newName);
            states.Add(new AnimationState { clip = clip, name = newName, wrapMode = clip.wrapMode });
        }

        // Writes the enabled states' curves at their times onto the bones: per property the weighted mean of the states
        // animating it (rotations sign-aligned, then normalised); properties no state animates are left alone.
        public void Sample()
        {
            var sums = new Dictionary<KeyValuePair<Transform, string>, float[]>();
            foreach (AnimationState s in states)
            {
                if (!s.enabled || s.weight <= 0f) continue;
                float t = s.ClipTime();
                foreach (AnimationClip.Binding b in s.clip.bindings)
                {
                    Transform bone = Bone(b.path);
                    if (bone == null) continue;
                    float[] v = Get(bone, b.property);
                    for (int k = 0; k < 4; k++) if (b.curves[k] != null) v[k] = b.curves[k].Evaluate(t);
                    var key = new KeyValuePair<Transform, string>(bone, b.property);
                    float[] sum;
                    if (!sums.TryGetValue(key, out sum)) sums[key] = sum = new float[5];
                    float sign = b.property == "localRotation" && sum[0] * v[0] + sum[1] * v[1] + sum[2] * v[2] + sum[3] * v[3] < 0f ? -1f : 1f;
                    for (int k = 0; k < 4; k++) sum[k] += v[k] * s.weight * sign;
                    sum[4] += s.weight;
                }
            }
            foreach (var kv in sums)
            {
                float[] v = kv.Value;
                var p = new Vector3(v[0] / v[4], v[1] / v[4], v[2] / v[4]);
                Transform bone = kv.Key.Key;
                if (kv.Key.Value == "localPosition") bone.localPosition = p;
                else if (kv.Key.Value == "localScale") bone.localScale = p;
                else if (kv.Key.Value == "localRotation") bone.localRotation = Quaternion.Normalize(new Quaternion(v[0], v[1], v[2], v[3]));
            }
        }

        Transform Bone(string path)
        {
            Transform t;
            if (!bones.TryGetValue(path, out t) || t == null) bones[path] = t = path.Length == 0 ? transform : transform.Find(path);
            return t;
        }

        static float[] Get(Transform t, string property)
        {
            Vector3 v = property == "localScale" ? t.localScale : t.localPosition;
            Quaternion q = t.localRotation;
            return property == "localRotation" ? new[] { q.x, q.y, q.z, q.w } : new[] { v.x, v.y, v.z, 0f };
        }

        // Each frame after Update: enabled states advance by their speed and are applied; finished Once states stop.
        internal void Tick(float deltaTime)
        {
            if (!states.Exists(s => s.enabled)) return;
            foreach (AnimationState s in states) if (s.enabled) s.time += deltaTime * s.speed;
            Sample();
            foreach (AnimationState s in states)
            {
                if (s.enabled && s.wrapMode != WrapMode.Loop && s.wrapMode != WrapMode.PingPong && s.wrapMode != WrapMode.ClampForever && s.time >= s.length)
                {
                    s.enabled = false;
                    s.time = 0f;
                }
            }
        }
    }
}
