using UnityEngine;

namespace TalvaTo
{
    /// <summary>
    /// The replay's impact frame. The replay clock steps by frames and usually jumps over the
    /// instant the club meets the ball; on the frame whose step crosses that instant
    /// (<see cref="ContactT"/>: the first time after the top at which the club is back at its
    /// address roll angle) the avatar and club are posed at the contact instead, so the impact is
    /// always shown. Each replay frame it publishes the time the pose was taken at
    /// (<see cref="PoseTime"/>, valid for <see cref="PoseTimeFrame"/>) for the fixes that run after
    /// it, and the ball's place at address.
    ///
    /// Self-bootstrapping: a hidden holder is made after the first scene loads.
    /// </summary>
    [DefaultExecutionOrder(-60)]
    public sealed class ReplayImpactContact : MonoBehaviour
    {
        public static bool Enabled = true;

        public static float PoseTime = -1f;
        public static int PoseTimeFrame = -1;
        public static float ContactT = -1f;
        public static bool HasAddressBall;
        public static Vector3 AddressBall;
        // Snapped frames (for logs and tests).
        public static int SnappedFrames;

        static ReplayImpactContact _inst;
        SwingMapper _mapper;
        float _nextFind;
        bool _wasRep;
        float _lastT;
        float _keyTop, _keyTotal;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (_inst != null) return;
            var go = new GameObject("ReplayImpactContact");
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideInHierarchy;
            _inst = go.AddComponent<ReplayImpactContact>();
        }

        void LateUpdate()
        {
            if (!Enabled) return;
            if (_mapper == null)
            {
                if (Time.unscaledTime < _nextFind) return;
                _nextFind = Time.unscaledTime + 1f;
                _mapper = FindFirstObjectByType<SwingMapper>();
                if (_mapper == null) return;
            }
            var sc = _mapper.swingCurve;
            if (sc == null || !sc.dataEnabled || !_mapper.isReplaying) { _wasRep = false; return; }

            float t = _mapper._time;
            // 새 리플레이(처음, 되감기, 다른 스윙): 접촉 시각과 어드레스 공 위치를 다시 잡는다
            if (!_wasRep || t < _lastT - 0.05f || !Mathf.Approximately(sc.topTime, _keyTop) || !Mathf.Approximately(sc.totalTime, _keyTotal))
            {
                _keyTop = sc.topTime; _keyTotal = sc.totalTime;
                ContactT = FindContact(sc);
                GameObject ball = GameObject.FindWithTag("GolfBall");
                if (ball == null) ball = GameObject.Find("GolfBall");
                HasAddressBall = ball != null;
                if (HasAddressBall) AddressBall = ball.transform.position;
                _lastT = 0f;
            }

            float poseT = t;
            bool crossed = _wasRep && ContactT > 0f && _lastT < ContactT && t > ContactT;
            if (crossed && !_mapper._isAI)
            {
                // 이번 프레임은 임팩트 순간의 자세로 보여 준다
                float clock = _mapper._time;
                _mapper._time = ContactT;
                _mapper.StaticUpdate();
                _mapper._time = clock;
                poseT = ContactT;
                SnappedFrames++;
            }
            PoseTime = poseT;
            PoseTimeFrame = Time.frameCount;
            _wasRep = true;
            _lastT = t;
        }

        /// <summary>First time after the top at which the roll angle is back at its address value.</summary>
        public static float FindContact(SwingCurve sc)
        {
            AnimationCurve angles = sc.ReplayAngles != null && sc.ReplayAngles.length > 0 ? sc.ReplayAngles : sc.rollAngles;
            if (angles == null || angles.length < 2 || sc.topTime <= 0f) return -1f;
            float address = angles.Evaluate(0f);
            float top = angles.Evaluate(sc.topTime);
            float end = sc.totalTime;
            const float step = 0.001f;
            float prev = top;
            for (float t = sc.topTime + step; t <= end; t += step)
            {
                float a = angles.Evaluate(t);
                // 탑에서 어드레스 각도 쪽으로 돌아와 그 값을 지나는 순간
                if ((prev - address) * (a - address) <= 0f && prev != a)
                    return t - step + step * (prev - address) / (prev - a);
                prev = a;
            }
            return -1f;
        }

        /// <summary>Normalized time of the swing state the swing animator shows at swing time t.</summary>
        public static float NormOf(SwingCurve sc, SwingAnimator sa, float t)
        {
            AnimationCurve angles = sc.ReplayAngles != null && sc.ReplayAngles.length > 0 ? sc.ReplayAngles : sc.rollAngles;
            float roll = angles.Evaluate(t);
            SwingCurve c = sa.swingCurve != null ? sa.swingCurve : sc;
            float clipTime = t < sc.topTime ? c.EvaluateUpSwing(roll)
                           : (c.CheckOverSwing ? c.EvaluateHalfSwing(roll) : c.EvaluateDownSwing(roll));
            float len = sa.swingClip != null && sa.swingClip.length > 0f ? sa.swingClip.length : 1f;
            return clipTime / len;
        }

        /// <summary>
        /// Poses the club animator at normalized time n of its state. Mirrored: the right-handed
        /// club pose is carried over to the left-handed one (reflected left-right about the
        /// left state's rest position).
        /// </summary>
        public static void EvalClub(Animator cAni, int layer, int stateHash, float n, bool mirror, Vector3 left0, Vector3 right0)
        {
            cAni.Play(stateHash, layer, n);
            cAni.Update(0f);
            if (!mirror) return;
            Transform cT = cAni.transform;
            Vector3 d = cT.localPosition - right0;
            cT.localPosition = left0 + new Vector3(-d.x, d.y, d.z);
            Quaternion q = cT.localRotation;
            cT.localRotation = new Quaternion(q.x, -q.y, -q.z, q.w);
        }
    }
}
