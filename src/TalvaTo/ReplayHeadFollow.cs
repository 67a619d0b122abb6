/*
 * During a swing replay, turns the character's head, and part of the neck, after impact so the
 * face points along a chosen direction. A hidden object that persists across scenes creates
 * itself, searches for a SwingMapper at most once a second and binds the humanoid bones. Early in
 * each replay it records which head-local direction faced the address ball, and it picks a target
 * direction from the ball or from the hole's forward. After impact a weight eases in and the head
 * is slerped toward that target. When a replay ends on a held frame, the turn stays applied until
 * mapping, recording or playback resumes.
 */
using UnityEngine;

namespace TalvaTo
{
    /// <summary>
    /// High order so this LateUpdate runs after lower-ordered scripts and its head rotation
    /// overwrites the pose they leave.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public sealed class ReplayHeadFollow : MonoBehaviour
    {
        public static bool Enabled = true;
        public static float StartAfterImpact = 0.03f;           // 임팩트 후 이 시간(초) 뒤부터 따르기 시작
        public static float RampSec = 0.25f;                    // 페이드인 시간(초)
        /// <summary>
        /// Share of the head's extra turn also given to the neck, clamped to 0..1.
        /// </summary>
        public static float NeckShare = 0.4f;
        public static float MaxWeight = 1f;
        public static float PitchDeg = 0f;                    // 보는 방향이 얼마나 내려가는지(+ = 아래)
        public static float AimTolDeg = 35f;                    // 홀 방향이 이 각도 이내면 홀 방향 사용

        /// <summary>
        /// Reset to 0 at the start of every LateUpdate and set only when the head is actually
        /// turned.
        /// </summary>
        public static float LastWeight;

        static ReplayHeadFollow _inst;

        SwingMapper _mapper;
        /// <summary>
        /// Unscaled time before which no new SwingMapper search is made.
        /// </summary>
        float _nextFind;

        Animator _anim;
        Avatar _avatar;
        Transform _head, _chest, _neck;

        string _stName;
        int _stHash;

        /// <summary>
        /// Head-local direction that pointed at the address ball at calibration, so it keeps
        /// tracking the face as the animation moves the head.
        /// </summary>
        Vector3 _faceLocal;
        Vector3 _targetDir;
        bool _cal;
        bool _inReplay;
        bool _frozen;
        float _w;
        float _lastT = -1f;
        /// <summary>
        /// Normalized time of the last replay frame; any later change means the animator moved.
        /// </summary>
        float _endN;
        /// <summary>
        /// Curve keys of the current replay; -1 forces a fresh capture on the first replay.
        /// </summary>
        float _kTop = -1f, _kImp = -1f, _kTot = -1f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (_inst != null) return;
            var go = new GameObject("ReplayHeadFollow");
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideInHierarchy;
            _inst = go.AddComponent<ReplayHeadFollow>();
        }

        /// <summary>
        /// Keeps bone bindings and cached curve keys; only the calibration, hold and weight reset.
        /// </summary>
        void Clear() { _cal = false; _inReplay = false; _frozen = false; _w = 0f; _lastT = -1f; }

        void LateUpdate()
        {
            LastWeight = 0f;
            if (!Enabled) { Clear(); return; }

            if (_mapper == null)
            {
                if (Time.unscaledTime < _nextFind) return;
                _nextFind = Time.unscaledTime + 1f;
                _mapper = Object.FindFirstObjectByType<SwingMapper>();
                if (_mapper == null) return;
            }

            var slot = _mapper.largeShotAnimator;
            var curve = _mapper.swingCurve;
            if (slot == null || curve == null || slot.animator == null || !slot.enabled || !curve.dataEnabled
                || _mapper._isAI)
            { Clear(); return; }
            if (!Bind(slot.animator)) { Clear(); return; }

            if (_stName != slot.swingState)
            {
                _stName = slot.swingState;
                _stHash = Animator.StringToHash(_stName ?? "");
            }
            var st = slot.animator.GetCurrentAnimatorStateInfo(slot.layer);
            // During a replay a transition or other state only skips the frame and keeps
            // calibration; outside one it resets.
            if (slot.animator.IsInTransition(slot.layer) ||
                (st.shortNameHash != _stHash && st.shortNameHash != BlendSourceHash))
            {
                if (!_mapper.isReplaying) Clear();
                return;
            }

            if (_mapper.isReplaying)
            {
                // 키 바뀐 리플레이(다른 비거리 칩으로 재생)는 새 곡선 기준으로 다시 재-캡처.
                if (!_inReplay || _kTop != curve.topTime || _kImp != curve.impactT || _kTot != curve.totalTime)
                {
                    _cal = false; _w = 0f; _frozen = false; _inReplay = true;
                    _kTop = curve.topTime; _kImp = curve.impactT; _kTot = curve.totalTime;
                }
                // Pose time from ReplayImpactContact wins only if it was written this same frame.
                float sampleT = (ReplayImpactContact.PoseTimeFrame == Time.frameCount)
                    ? ReplayImpactContact.PoseTime : _mapper._time;
                // A jump back of more than 0.05 s means the replay restarted, so it recalibrates
                // from zero weight.
                if (_lastT >= 0f && sampleT < _lastT - 0.05f) { _cal = false; _w = 0f; }
                _lastT = sampleT;

                if (!_cal)
                {
                    // Calibrates only in the first 30% of the way to the top, e.g. topTime 1.0
                    // allows sampleT in (0, 0.3].
                    if (sampleT <= 0f || curve.topTime <= 0f || sampleT > curve.topTime * 0.3f) return;
                    if (!ReplayImpactContact.HasAddressBall) return;
                    var toBall = ReplayImpactContact.AddressBall - _head.position;
                    var bHz = Hz(toBall);
                    // The ball must be 0.1 to 3 m away (squared 0.01 to 9) and not straight below
                    // the head.
                    if (toBall.sqrMagnitude < 0.01f || toBall.sqrMagnitude > 9f || bHz == Vector3.zero) return;
                    _faceLocal = Quaternion.Inverse(_head.rotation) * toBall.normalized;
                    _targetDir = Quaternion.AngleAxis(curve.clubHand ? -90f : 90f, Vector3.up) * bHz;
                    var hole = GameObject.Find("Environment/FieldPlay");
                    if (hole != null)
                    {
                        var hHz = Hz(hole.transform.forward);
                        // With the default 35, a hole direction 20° off the side direction
                        // replaces it, and one 50° off does not.
                        if (hHz != Vector3.zero && Vector3.Angle(hHz, _targetDir) <= AimTolDeg)
                            _targetDir = hHz;
                    }
                    _cal = true;
                }

                if (curve.impactT <= 0f) return;
                // With impactT 0.5 and the defaults, sampleT 0.53 gives 0, 0.655 gives 0.5 and
                // 0.78 gives full weight; Max avoids dividing by zero.
                _w = Smooth01((sampleT - curve.impactT - StartAfterImpact) / Mathf.Max(0.001f, RampSec))
                     * Mathf.Clamp01(MaxWeight);
                _endN = slot.normalizedTime;
            }
            else
            {
                if (!_inReplay || !_cal) return;
                // 실시간 매핑/녹화 중이거나 애니메이션이 움직이면 해제
                var rec = SwingRecord.instance;
                if (_mapper.realtimeMapping || curve.onMapping || curve.isRecording
                    || (rec != null && rec.OnRecording)
                    || slot.normalizedTime <= 0.001f
                    || Mathf.Abs(slot.normalizedTime - _endN) > 0.0001f)
                { Clear(); return; }
                _frozen = true;   // 끝난 리플레이 정지 상태 유지
            }

            if (_w <= 0.0001f) return;
            float pr = PitchDeg * Mathf.Deg2Rad;
            // _targetDir is a flat unit vector, so a positive PitchDeg tilts the view downward.
            var desired = (_targetDir * Mathf.Cos(pr) - Vector3.up * Mathf.Sin(pr)).normalized;
            var extra = Quaternion.FromToRotation(_head.rotation * _faceLocal, desired) * _head.rotation;
            var target = Quaternion.Slerp(_head.rotation, extra, _w);
            if (_neck != null && NeckShare > 0f)
            {
                // The neck takes part of the head's change, but the head is then set in world
                // space, so it still ends at the full target.
                var neckTarget = target * Quaternion.Inverse(_head.rotation);
                _neck.rotation = Quaternion.Slerp(Quaternion.identity, neckTarget, Mathf.Clamp01(NeckShare)) * _neck.rotation;
            }
            _head.rotation = target;
            LastWeight = _w;
        }

        bool Bind(Animator anim)
        {
            // Rebinds only when the animator or avatar changes or a bone reference is lost.
            if (_anim == anim && _avatar == (anim != null ? anim.avatar : null)
                && _head != null && _chest != null) return true;

            _anim = anim;
            _avatar = anim != null ? anim.avatar : null;
            _head = null; _chest = null; _neck = null;
            _cal = false;
            if (anim == null || !anim.isHuman) return false;
            _head = anim.GetBoneTransform(HumanBodyBones.Head);
            _neck = anim.GetBoneTransform(HumanBodyBones.Neck);
            _chest = anim.GetBoneTransform(HumanBodyBones.Chest);
            // Binding needs a head plus a chest, or the spine when there is no chest.
            if (_chest == null) _chest = anim.GetBoneTransform(HumanBodyBones.Spine);
            return _head != null && _chest != null;
        }

        static float Smooth01(float x)
        {
            x = Mathf.Clamp01(x);
            // Smoothstep: 0.25 maps to 0.15625, 0.5 to 0.5, and the slope is zero at both ends.
            return x * x * (3f - 2f * x);
        }

        static Vector3 Hz(Vector3 v)
        {
            v.y = 0f;
            // Flattened unit vector, or zero for a nearly vertical input.
            return v.sqrMagnitude > 1e-8f ? v.normalized : Vector3.zero;
        }

        /// <summary>
        /// A second state accepted alongside the configured swing state.
        /// </summary>
        static readonly int BlendSourceHash = Animator.StringToHash("DriverShot woman");
    }
}
