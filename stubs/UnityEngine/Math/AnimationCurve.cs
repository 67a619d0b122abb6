// Stand-in for Unity's AnimationCurve (UnityEngine): sorted keyframes evaluated by Hermite interpolation as Unity does.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class AnimationCurve
    {
        readonly List<Keyframe> m_Curve = new List<Keyframe>();
        WrapMode m_PreInfinity = WrapMode.ClampForever;
        WrapMode m_PostInfinity = WrapMode.ClampForever;

        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        public Keyframe[] keys
        {
            get { return m_Curve.ToArray(); }
            set
            {
                m_Curve.Clear();
                if (value == null) return;
                var sorted = new List<Keyframe>(value);
                for (int i = 1; i < sorted.Count; i++)
                {
                    Keyframe k = sorted[i];
                    int j = i - 1;
                    while (j >= 0 && sorted[j].time > k.time) { sorted[j + 1] = sorted[j]; j--; }
                    sorted[j + 1] = k;
                }
                m_Curve.AddRange(sorted);
            }
        }

        public Keyframe this[int index]
        {
            get
            {
                if (index < 0 || index >= m_Curve.Count) throw new IndexOutOfRangeException("Index out of bounds.");
                return m_Curve[index];
            }
        }

        public int length { get { return m_Curve.Count; } }

        public WrapMode preWrapMode { get { return m_PreInfinity; } set { m_PreInfinity = Internal(value); } }
        public WrapMode postWrapMode { get { return m_PostInfinity; } set { m_PostInfinity = Internal(value); } }

        static WrapMode Internal(WrapMode mode)
        {
            if (mode == WrapMode.Loop || mode == WrapMode.PingPong) return mode;
            return WrapMode.ClampForever;
        }

        public int AddKey(Keyframe key)
        {
            int i = 0;
            while (i < m_Curve.Count && m_Curve[i].time < key.time) i++;
            if (i < m_Curve.Count && m_Curve[i].time == key.time) return -1;
            m_Curve.Insert(i, key);
            return i;
        }

        public int MoveKey(int index, Keyframe key)
        {
            if (index < 0 || index >= m_Curve.Count) throw new ArgumentException("Index out of bounds.");
            float oldTime = m_Curve[index].time;
            m_Curve.RemoveAt(index);
            int newIndex = AddKey(key);
            if (newIndex == -1)
            {
                key.time = oldTime;
                newIndex = AddKey(key);
            }
            return newIndex;
        }

        public void RemoveKey(int index)
        {
            if (index < 0 || index >= m_Curve.Count) throw new ArgumentException("Index out of bounds.");
            m_Curve.RemoveAt(index);
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0.0f, tangent), new Keyframe(timeEnd, valueEnd, tangent, 0.0f));
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
        {
            return Linear(timeStart, value, timeEnd, value);
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0.0f, 0.0f), new Keyframe(timeEnd, valueEnd, 0.0f, 0.0f));
        }

        public float Evaluate(float time)
        {
            int count = m_Curve.Count;
            if (count == 0) return 0f;
            if (count == 1) return m_Curve[0].value;

            float begTime = m_Curve[0].time;
            float endTime = m_Curve[count - 1].time;
            if (time < begTime) time = Wrap(m_PreInfinity, time, begTime, endTime);
            else if (time > endTime) time = Wrap(m_PostInfinity, time, begTime, endTime);

            if (time <= begTime) return m_Curve[0].value;
            if (time >= endTime) return m_Curve[count - 1].value;

            int lo = 0, hi = count - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) >> 1;
                if (m_Curve[mid].time <= time) lo = mid; else hi = mid;
            }
            return EvaluateSegment(time, m_Curve[lo], m_Curve[hi]);
        }

        static float Wrap(WrapMode mode, float time, float begTime, float endTime)
        {
            if (mode == WrapMode.PingPong) return Mathf.PingPong(time - begTime, endTime - begTime) + begTime;
            if (mode == WrapMode.Loop) return Mathf.Repeat(time - begTime, endTime - begTime) + begTime;
            return time < begTime ? begTime : endTime;
        }

        /// <summary>
        /// Keyframe weights play no part here: every segment is a plain Hermite cubic, while in
        /// Unity weighted tangents change the curve's shape.
        /// </summary>
        static float EvaluateSegment(float curveT, Keyframe lhs, Keyframe rhs)
        {
            if (float.IsInfinity(lhs.outTangent) || float.IsInfinity(rhs.inTangent) || float.IsNaN(lhs.outTangent) || float.IsNaN(rhs.inTangent))
                return lhs.value;
            float dx = rhs.time - lhs.time;
            float m1, m2, t;
            if (dx != 0.0F)
            {
                t = (curveT - lhs.time) / dx;
                m1 = lhs.outTangent * dx;
                m2 = rhs.inTangent * dx;
            }
            else
            {
                t = 0.0F; m1 = 0; m2 = 0;
            }
            float t2 = t * t;
            float t3 = t2 * t;
            float a = 2.0F * t3 - 3.0F * t2 + 1.0F;
            float b = t3 - 2.0F * t2 + t;
            float c = t3 - t2;
            float d = -2.0F * t3 + 3.0F * t2;
            return a * lhs.value + b * m1 + c * m2 + d * rhs.value;
        }
    }
}
