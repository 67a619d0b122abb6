/*
 * During swing replay, once the replay time passes the backswing top, this rotates the club model
 * around its grip-to-head axis by an angle weighted by the mapper's roll angle. It can first tilt
 * the club position toward the plane that TakeawayClubPlane recorded, but only when the head
 * points above that plane. LateUpdate writes the pose and the next frame's Update puts back the
 * saved local pose, so the turn is reapplied fresh each frame and never builds up. Boot creates a
 * single hidden instance that persists across scenes. The static fields hold both the tuning
 * values and readouts of what the last frame applied.
 */
using UnityEngine;

namespace TalvaTo
{
    /// <summary>
    /// Order 110 makes this LateUpdate run after scripts left at the default order 0, so it adjusts
    /// a pose they have already written.
    /// </summary>
    [DefaultExecutionOrder(110)]
    public sealed class DownswingFaceTurn : MonoBehaviour
    {
        public static bool Enabled = true;
        public static bool ForBot = true;
        public static float TURN_DEG = 60f;
        /// <summary>
        /// IN0/IN1 and OUT0/OUT1 are roll-angle bounds (h = -rollAngle): the weight rises as h
        /// falls from IN0 to IN1 and fades as h falls from OUT0 to OUT1. For example, h = 190 gives
        /// InverseLerp(230,150,190) = 0.5 and a smoothed 0.5, while the OUT factor is 1, so w = 0.5
        /// * ramp.
        /// </summary>
        public static float IN0 = 230f;
        public static float IN1 = 150f;
        public static float OUT0 = 60f;
        public static float OUT1 = 8f;
        public static float RAMP_SEC = 0.06f;
        public static float PLANE_STRENGTH = 0.6f;
        /// <summary>
        /// These bounds form the same kind of roll-angle window, used for the plane correction
        /// weight instead of the face turn.
        /// </summary>
        public static float P_IN0 = 200f;
        public static float P_IN1 = 150f;
        public static float P_OUT0 = 60f;
        public static float P_OUT1 = 20f;

        /// <summary>
        /// LastDeg/LastW and the two LastPlane values are reset every LateUpdate, while
        /// AppliedFrames and PlaneFrames keep counting.
        /// </summary>
        public static float LastDeg;
        public static float LastW;
        public static int AppliedFrames;
        public static float LastPlaneOffDeg;
        public static float LastPlaneW;
        public static int PlaneFrames;

        static DownswingFaceTurn _inst;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // The guard keeps this to one instance even if the load hook runs again.
            if (_inst != null) return;
            var go = new GameObject("DownswingFaceTurn");
            Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideInHierarchy;
            _inst = go.AddComponent<DownswingFaceTurn>();
        }

        SwingMapper _mapper;
        /// <summary>
        /// -9 can never equal Time.frameCount - 1, so Update restores nothing until a rotation has
        /// actually been written.
        /// </summary>
        int _wroteFrame = -9;
        float _nextFind;
        Transform _cp, _grip, _head, _mdl;
        HandIK[] _handIks = new HandIK[0];
        Quaternion _lastBase, _lastWritten;
        Vector3 _lastBasePos, _lastWrittenPos;
        bool _wasRep;
        int _repStartFrame = -1;          // 이번 리플레이 시작 프레임 — 이전 리플레이 플레인으로 새 TOP 덮어쓰기 방지

        void Update()
        {
            // The pose is restored only when the last write happened in the previous frame.
            if (_mdl != null && _wroteFrame == Time.frameCount - 1)
            {   // 이번 프레임 canon 대입값과 그대로면 원본 복귀. 외부 개입(근접손 etc.)이면 건드리지 않음.
                if (_mdl.localRotation == _lastWritten) _mdl.localRotation = _lastBase;
                if (_mdl.localPosition == _lastWrittenPos) _mdl.localPosition = _lastBasePos;
            }
            _wroteFrame = -9;
        }
        void LateUpdate()
        {
            LastDeg = 0f; LastW = 0f;
            if (_mapper == null)
            {
                if (Time.unscaledTime < _nextFind) return;   // mapper 없을 때 매 프레임 FindFirstObjectByType 호출하지 않음
                _nextFind = Time.unscaledTime + 1f;
                _mapper = Object.FindFirstObjectByType<SwingMapper>();
                if (_mapper == null) return;
            }
            // This records the frame on which the current replay started, so a plane from an
            // earlier replay is not reused.
            if (!_mapper.isReplaying) { _wasRep = false; }
            else if (!_wasRep) { _wasRep = true; _repStartFrame = Time.frameCount; }
            LastPlaneOffDeg = 0f; LastPlaneW = 0f;
            var sa = _mapper.ActiveShotAnimator != null ? _mapper.ActiveShotAnimator : _mapper.largeShotAnimator;
            var ani = sa != null ? sa.ClubAni : null;
            if (ani == null) return;
            var mdl = ani.transform;
            if (!Enabled || !ani.isActiveAndEnabled) return;
            var c = _mapper.swingCurve;
            if (c == null || !c.dataEnabled) return;
            if (!_mapper.isReplaying || (_mapper._isAI && !ForBot) || _mapper.limitedSwing > 0f) return;
            if (_mapper._isAI)
            {
                var aim = _mapper.AiPlayerManager;
                if (aim != null && aim.IsPutting) return;
            }
            else if (c.PlayerClub != null && c.PlayerClub.defaultClub != null && c.PlayerClub.defaultClub.clubType == ClubType.Putter) return;

            bool rightH = _mapper._isAI || c.clubHand;
            float topT = c.topTime;
            // t is the time since the top. A contact pose time is used only when it was set on
            // this same frame; otherwise the mapper's own time is used.
            float t = (ReplayImpactContact.PoseTimeFrame == Time.frameCount ? ReplayImpactContact.PoseTime : (float)_mapper._time) - topT;
            if (topT <= 0f || t < 0f) return;
            if (!Bind()) return;

            float h = -_mapper.rollAngle;
            // The ramp fades the effect in just after the top. For example, t = 0.03 with RAMP_SEC
            // 0.06 gives x = 0.5, which smooths to 0.5.
            var ramp    = Smooth01(t / Mathf.Max(0.001f, RAMP_SEC));
            var planeW  = Mathf.Clamp01(PLANE_STRENGTH) * Smooth01(Mathf.InverseLerp(P_IN0, P_IN1, h)) * Smooth01(Mathf.InverseLerp(P_OUT1, P_OUT0, h)) * ramp;
            // A plane is usable only if it was stored on or after this replay's start frame.
            if (planeW > 0.0001f && TakeawayClubPlane.PlaneFrame >= _repStartFrame && _repStartFrame >= 0)
            {
                var pn = TakeawayClubPlane.PlaneNormal;
                Vector3 e = _head.position - _cp.position;
                if (e.sqrMagnitude > 1e-6f && pn.sqrMagnitude > 0.5f)
                {
                    e.Normalize();
                    float en   = Vector3.Dot(e, pn);
                    // The sign is flipped when the normal points downward, so that a positive enUp
                    // always means the head sits on the world-up side of the plane.
                    float enUp = pn.y < 0f ? -en : en;
                    LastPlaneOffDeg = Mathf.Asin(Mathf.Clamp(enUp, -1f, 1f)) * Mathf.Rad2Deg;
                    if (enUp > 0f)
                    {
                        // The shaft direction is projected onto the plane and slerped toward it by
                        // planeW. Because the rotation is premultiplied in world space, it turns
                        // _cp about its own pivot.
                        Vector3 flat = e - pn * en;
                        if (flat.sqrMagnitude > 1e-6f)
                        {
                            Vector3 target = Vector3.Slerp(e, flat.normalized, planeW);
                            _cp.rotation = Quaternion.FromToRotation(e, target) * _cp.rotation;
                            // Hand effectors are copied from the targets again, so that the IK
                            // follows the club after it has rotated.
                            for (int i = 0; i < _handIks.Length; i++)
                            {   // 회전한 클럽 위치를 양손 IK effector에 반영
                                var hk = _handIks[i];
                                if (hk == null || !hk.isActiveAndEnabled || hk.ik == null || hk.leftHandTarget == null || hk.rightHandTarget == null) continue;
                                hk.ik.solver.leftHandEffector.position = hk.leftHandTarget.position;
                                hk.ik.solver.leftHandEffector.rotation = hk.leftHandTarget.rotation;
                                hk.ik.solver.rightHandEffector.position = hk.rightHandTarget.position;
                                hk.ik.solver.rightHandEffector.rotation = hk.rightHandTarget.rotation;
                            }
                            LastPlaneW = planeW; PlaneFrames++;
                        }
                    }
                }
            }

            // The face-turn weight uses the same smoothstep window and the same ramp as the plane
            // weight.
            float w = Smooth01(Mathf.InverseLerp(IN0,  IN1,  h))
                    * Smooth01(Mathf.InverseLerp(OUT1, OUT0, h))
                    * ramp;
            if (w <= 0.0001f) return;

            var P = _grip.position;
            var axis = _head.position - P;
            if (axis.sqrMagnitude < 1e-6f) return;
            axis.Normalize();
            // Handedness sets the sign. For example, TURN_DEG 60 with w 0.5 gives +30 degrees for
            // a right-handed player and -30 for a left-handed one.
            float signed = (rightH ? 1f : -1f) * TURN_DEG * w;
            // The base is saved before rotating and the result after, so that next frame's Update
            // can tell whether anything else has changed the model since.
            _lastBase = mdl.localRotation; _lastBasePos = mdl.localPosition;
            mdl.RotateAround(P, axis, signed);
            _lastWritten = mdl.localRotation; _lastWrittenPos = mdl.localPosition;
            _mdl = mdl; _wroteFrame = Time.frameCount;
            LastDeg = signed; LastW = w; AppliedFrames++;
        }

        /// <summary>
        /// Bind re-resolves the transforms only when ClubPosition changes. It falls back to cp when
        /// no "CenterGrip" exists and finds "Head" among the children, including inactive ones. It
        /// keeps only the HandIKs whose left target lies under cp, and it fails when there is no
        /// head.
        /// </summary>
        bool Bind()
        {
            var geo = _mapper.clubGeometry;
            var cp = geo != null ? geo.ClubPosition : null;
            if (cp == null) return false;
            if (_cp == cp && _grip != null && _head != null) return true;
            _cp = cp;
            _grip = cp.Find("CenterGrip");
            _head = null;
            if (_grip == null) _grip = cp;
            foreach (var t in cp.GetComponentsInChildren<Transform>(true)) if (t.name == "Head") { _head = t; break; }
            var iks = new System.Collections.Generic.List<HandIK>();
            foreach (var ik in Object.FindObjectsByType<HandIK>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (ik != null && ik.leftHandTarget != null && ik.leftHandTarget.IsChildOf(cp)) iks.Add(ik);
            _handIks = iks.ToArray();
            return _head != null;
        }
        /// <summary>
        /// This is the smoothstep curve 3x² − 2x³ on x clamped to [0,1]; for example, 0.25 gives
        /// 0.15625.
        /// </summary>
        static float Smooth01(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }
    }

}
