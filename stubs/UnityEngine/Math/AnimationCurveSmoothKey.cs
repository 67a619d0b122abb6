// Stand-in for Unity's AnimationCurve.AddKey(time, value) (UnityEngine): the key is added with smooth tangents, as
// Unity does: the mean of the slopes to its neighbours, or the slope to its one neighbour at an end.
namespace UnityEngine
{
    public partial class AnimationCurve
    {
        public int AddKey(float time, float value)
        {
            int index = AddKey(new Keyframe(time, value));
            if (index >= 0)
                SmoothKey(index);
            return index;
        }

        void SmoothKey(int index)
        {
            int count = m_Curve.Count;
            if (count < 2) return;
            Keyframe key = m_Curve[index];
            float slope;
            if (index == 0)
                slope = Slope(key, m_Curve[1]);
            else if (index == count - 1)
                slope = Slope(m_Curve[index - 1], key);
            else
                slope = 0.5f * Slope(m_Curve[index - 1], key) + 0.5f * Slope(key, m_Curve[index + 1]);
            key.inTangent = slope;
            key.outTangent = slope;
            m_Curve[index] = key;
        }

        static float Slope(Keyframe a, Keyframe b)
        {
            float dx = b.time - a.time;
            return dx != 0f ? (b.value - a.value) / dx : 0f;
        }
    }
}
