/*
 * Two components create themselves after the first scene load, persist across scenes and, in
 * LateUpdate, adjust a golf swing character after its animators have posed it. SwingTopBlend works
 * around the top of the backswing: it samples the body and club animators at another normalized
 * time and blends the humanoid bones, hips and club toward that sample. It then restores both
 * animators' state and calls ClubMover.SetClub. TakeawayClubPlane works only in replays before the
 * top: it turns the club position transform so the club head direction moves toward a plane built
 * from the address direction and the foot line, may yaw the club about the chest, and copies hand
 * targets into IK effectors. Each looks up the SwingMapper at most once per second of unscaled
 * time.
 */
using UnityEngine;

namespace TalvaTo
{
    /// <summary>
    /// Execution order -40 makes this LateUpdate run before scripts with a higher order, such as
    /// TakeawayClubPlane at 5.
    /// </summary>
    [DefaultExecutionOrder(-40)] public sealed class SwingTopBlend : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // The static guard keeps it to one hidden, scene-persistent instance, even if Boot
            // runs again on later loads.
            if (_inst != null) return;
            var go = new GameObject("SwingTopBlend");
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideInHierarchy;
            _inst = go.AddComponent<SwingTopBlend>();
        }
        static SwingTopBlend _inst;

        public static bool Enabled = true;
        /// <summary>
        /// PRE and POST are seconds of swing-data time before and after topT; together they form
        /// the window in which the weight rises by smoothstep.
        /// </summary>
        public static float PRE = 0.03f;
        public static float POST = 0.07f;
        /// <summary>
        /// With ClampUpAtTop set, the backswing target is capped at UpCapN in normalized clip time
        /// whenever the data's top lies beyond it.
        /// </summary>
        public static bool ClampUpAtTop = true;
        public static float UpCapN = 0.45f;

        /// <summary>
        /// These are written only when a blend completes, and LastMix stays -1 on every other
        /// frame.
        /// </summary>
        public static int ClampedFrames;
        public static int MixedFrames;
        public static float LastMix = -1f;

        SwingMapper _mapper;
        float _nextFind;

        Animator _anim;
        Avatar _avatar;
        Transform[] _bones;
        /// <summary>
        /// _cur holds this frame's animated bone rotations and _oth the rotations sampled at the
        /// target time; Bind sizes both to _bones.
        /// </summary>
        Quaternion[] _cur;
        Quaternion[] _oth;
        Transform _hips;
        ClubMover _mover;
        Animator _clubAni;
        /// <summary>
        /// Club local positions at time 0 of the "ClubPos Left" and "ClubPos" states, captured by
        /// Bind and passed to each EvalClub call.
        /// </summary>
        Vector3 _left0;
        Vector3 _right0;
        bool _clubBoth;
        static readonly int ClubRightHash = Animator.StringToHash("ClubPos");
        static readonly int ClubLeftHash = Animator.StringToHash("ClubPos Left");

        void LateUpdate()
        {
            LastMix = -1f;
            if (!Enabled) return;
            if (_mapper == null)
            {
                // Throttles the costly scene search to once per unscaled second while no mapper
                // exists.
                if (Time.unscaledTime < _nextFind) return;
                _nextFind = Time.unscaledTime + 1f;
                _mapper = FindFirstObjectByType<SwingMapper>();
                if (_mapper == null) return;
            }
            var sa = _mapper.largeShotAnimator;
            var sc = _mapper.swingCurve;
            if (sa == null || sc == null || sa.animator == null || sa.ClubAni == null ||
                !sa.enabled || sa.swingClip == null || !sc.dataEnabled) return;
            // AI swings, disabled mapping, limited swings and any replay speed other than 1 are
            // left untouched.
            if (_mapper._isAI || !_mapper.TurnOnMapping || _mapper.limitedSwing > 0f ||
                Mathf.Abs(_mapper.replaySpeed - 1f) > 0.001f) return;
            float topT = sc.topTime;
            if (topT <= 0f) return;
            bool rp = _mapper.isReplaying;
            SwingRecord rec = SwingRecord.instance;
            if (!rp)
            {
                // Outside replay, live mapping or any recording also skips the frame.
                if (_mapper.realtimeMapping || sc.onMapping || sc.isRecording ||
                    (rec != null && rec.OnRecording)) return;
            }
            float poseT = -1f;
            // The replay pose time is used only if it was published this frame and matches the
            // body animator's normalized time; otherwise the mapper's time must match.
            if (rp && ReplayImpactContact.PoseTimeFrame == Time.frameCount &&
                MatchBody(sc, sa, ReplayImpactContact.PoseTime))
                poseT = ReplayImpactContact.PoseTime;
            else if (MatchBody(sc, sa, _mapper.time)) poseT = _mapper.time;
            // Example: topT 1.0 with defaults gives a window starting at 0.97 and ending at 1.07;
            // poseT 1.02 gives x = 0.05/0.10 = 0.5 and w = 0.5.
            if (poseT < 0f || poseT > topT + POST) return;
            bool upPart = poseT >= topT - PRE;
            float w = upPart
                ? Smooth01((poseT - (topT - PRE)) / Mathf.Max(0.001f, PRE + POST))
                : 0f;
            // Weight near 1 only occurs past the top, where blending from the sample back to the
            // current pose would change nothing.
            if (upPart && w >= 0.9999f) return;
            // Without clamping, only frames inside the window with a nonzero weight can continue.
            if (!ClampUpAtTop && (!upPart || w <= 0.0001f)) return;
            var anim = sa.animator;
            var cAni = sa.ClubAni;
            int layer = sa.layer;
            if (!anim.isActiveAndEnabled || !cAni.isActiveAndEnabled ||
                anim.IsInTransition(layer) || cAni.IsInTransition(layer)) return;
            var co = anim.GetCurrentAnimatorStateInfo(layer);
            // The body animator must be playing the swing state itself and must not be in a
            // transition.
            if (co.shortNameHash != Animator.StringToHash(sa.swingState)) return;
            if (!Bind(anim)) return;
            if (!_mover.isActiveAndEnabled) return;
            SwingCurve sc2 = sa.swingCurve != null ? sa.swingCurve : sc;
            float roll = _mapper.rollAngle;
            float clip = sa.swingClip.length;
            // Timings are converted to normalized clip time; for example, an upswing of 0.9 s in a
            // 2 s clip gives swTop 0.45.
            float swTop = sc2.EvaluateUpSwing(roll) / clip;
            float swEnd = (sc.CheckOverSwing ? sc2.EvaluateHalfSwing(roll)
                                              : sc2.EvaluateDownSwing(roll)) / clip;
            bool datFwd = poseT < topT;
            float other = sa.normalizedTime;
            // Before the top the sample is taken at the swing end, and after it at the (possibly
            // capped) top.
            float targN = datFwd ? swEnd : swTop;
            float capN = ClampUpAtTop ? Mathf.Min(swTop, UpCapN) : swTop;
            bool inRange = ClampUpAtTop && swTop > UpCapN + 0.0001f;
            // When the cap applies before the top, the target slides from capN toward swEnd, and w
            // = 1 makes the sample replace the current pose outright.
            if (datFwd && inRange) { targN = Mathf.Lerp(capN, swEnd, w); w = 1f; }
            else if (!datFwd)      { targN = capN; }
            if (!inRange && (!upPart || w <= 0.0001f)) return;
            // The body animator has to be parked exactly at swTop before the top, or at swEnd
            // after it, or the comparison is not meaningful.
            if (Mathf.Abs(other - (datFwd ? swTop : swEnd)) > 0.0001f) return;

            Transform cT = cAni.transform;
            var stB = cAni.GetCurrentAnimatorStateInfo(layer);
            Vector3 mPos = cT.localPosition;
            Quaternion mRot = cT.localRotation;
            bool evLH = !sc.clubHand;

            Transform aT = anim.transform;
            Vector3 aPos = aT.position;
            Quaternion aRot = aT.rotation;
            // Current bone rotations, hips position and root transform are snapshotted before any
            // sampling overwrites them.
            for (int i = 0; i < _bones.Length; i++) _cur[i] = _bones[i].localRotation;
            Vector3 hipsCur = _hips.localPosition;
            bool curFire = anim.fireEvents;
            bool clFire = cAni.fireEvents;
            // Animation events are disabled so the sampling Play/Update calls below cannot fire
            // them.
            cAni.fireEvents = false;
            anim.fireEvents = false;
            Vector3 tPos = mPos;
            Quaternion tRot = mRot;
            bool gotT = false;
            Vector3 hipsOth;
            try
            {
                for (int mi = 0; mi < 2 && !gotT; mi++)
                {
                    // Because == binds tighter than &&, mirroring needs a left-handed swing and
                    // both club states, and is applied on the first try exactly when all three
                    // follow-through flags are set; the second try flips it.
                    bool mir = evLH && _clubBoth && mi == 0 ==
                        (rp && SwingFollowThroughBlend.Enabled && SwingFollowThroughBlend.ForLeftHand &&
                         SwingFollowThroughBlend.FixLeftClub);
                    if (mi == 1 && (!evLH || !_clubBoth)) break;
                    ReplayImpactContact.EvalClub(cAni, layer, stB.fullPathHash, other, mir,
                        _left0, _right0);
                    // Re-evaluating at the current time must reproduce the club's current rotation
                    // within 0.5°, which confirms the mirror choice; cDelta carries the current
                    // offset over to the target sample.
                    if (Quaternion.Angle(cT.localRotation, mRot) < 0.5f)
                    {
                        Vector3 cDelta = mPos - cT.localPosition;
                        ReplayImpactContact.EvalClub(cAni, layer, stB.fullPathHash, targN, mir,
                            _left0, _right0);
                        tPos = cT.localPosition + cDelta;
                        tRot = cT.localRotation;
                        gotT = true;
                    }
                }
                anim.Play(co.fullPathHash, layer, targN);
                // Zero-delta Update poses the bones at targN without advancing time; the root is
                // then put back in case sampling moved it.
                anim.Update(0f);
                aT.SetPositionAndRotation(aPos, aRot);
                for (int i = 0; i < _bones.Length; i++) _oth[i] = _bones[i].localRotation;
                hipsOth = _hips.localPosition;
            }
            finally
            {
                // The finally block returns both animators to their original states and times and
                // restores event firing even if sampling throws.
                anim.Play(co.fullPathHash, layer, co.normalizedTime);
                cAni.Play(stB.fullPathHash, layer, stB.normalizedTime);
                anim.fireEvents = curFire;
                cAni.fireEvents = clFire;
                aT.SetPositionAndRotation(aPos, aRot);
            }
            // A hips jump of more than 0.5 units (squared 0.25) rejects the sample and puts back
            // the snapshotted pose.
            if ((hipsOth - hipsCur).sqrMagnitude > 0.25f)
                { RestoreCur(hipsCur, mPos, mRot); return; }

            // Before the top the pose moves from current toward the sample; after it, it moves
            // from the sample back toward current as w rises.
            for (int i = 0; i < _bones.Length; i++)
                _bones[i].localRotation = datFwd
                    ? Quaternion.Slerp(_cur[i], _oth[i], w)
                    : Quaternion.Slerp(_oth[i], _cur[i], w);
            _hips.localPosition = datFwd ? Vector3.Lerp(hipsCur, hipsOth, w)
                                         : Vector3.Lerp(hipsOth, hipsCur, w);
            // The club blends only when a matching club sample was found; otherwise it is reset to
            // its snapshot.
            if (gotT)
            {
                cT.localPosition = datFwd ? Vector3.Lerp(mPos, tPos, w) : Vector3.Lerp(tPos, mPos, w);
                cT.localRotation = datFwd ? Quaternion.Slerp(mRot, tRot, w) : Quaternion.Slerp(tRot, mRot, w);
            }
            else { cT.localPosition = mPos; cT.localRotation = mRot; }
            // SetClub runs after the club transform is final so the mover works from the blended
            // club.
            _mover.SetClub();
            LastMix = w;
            MixedFrames++;
            if (inRange) ClampedFrames++;
        }

        /// <summary>
        /// Writes back the snapshot taken earlier in LateUpdate; the club is restored only while a
        /// club animator is bound.
        /// </summary>
        void RestoreCur(Vector3 hipsCur, Vector3 mPos, Quaternion mRot)
        {
            for (int i = 0; i < _bones.Length; i++) _bones[i].localRotation = _cur[i];
            _hips.localPosition = hipsCur;
            if (_clubAni != null) { _clubAni.transform.localPosition = mPos; _clubAni.transform.localRotation = mRot; }
        }

        bool MatchBody(SwingCurve sc, SwingAnimator sa, float t)
        {
            // True when time t maps, through ReplayImpactContact.NormOf, to the body animator's
            // current normalized time within 0.0001; negative times never match.
            return t >= 0f && Mathf.Abs(ReplayImpactContact.NormOf(sc, sa, t) - sa.normalizedTime) <= 0.0001f;
        }

        bool Bind(Animator anim)
        {
            var ca = _mapper.largeShotAnimator.ClubAni;
            // The cache stays valid while the animator, avatar and club animator are unchanged and
            // the hips and mover are still set.
            if (_anim == anim && _avatar == anim.avatar && _hips != null && _mover != null && _clubAni == ca) return true;
            _anim = null; _bones = null; _mover = null; _hips = null; _clubAni = null;
            if (anim.avatar == null || !anim.avatar.isHuman) return false;
            Transform leftHand = anim.GetBoneTransform(HumanBodyBones.LeftHand);
            // The mover is the first ClubMover holding a club whose left hand is this avatar's
            // left hand bone.
            foreach (var m in FindObjectsByType<ClubMover>(FindObjectsSortMode.None))
            {
                if (m.leftHand == leftHand && m.club != null) { _mover = m; break; }
            }
            _hips = anim.GetBoneTransform(HumanBodyBones.Hips);
            if (_mover == null || _hips == null) return false;
            var list = new System.Collections.Generic.List<Transform>();
            // Every humanoid bone the avatar maps is collected; unmapped bones return null and are
            // skipped.
            for (int hb = 0; hb < (int)HumanBodyBones.LastBone; hb++)
            {
                Transform t = anim.GetBoneTransform((HumanBodyBones)hb);
                if (t != null) list.Add(t);
            }
            _bones = list.ToArray();
            _cur = new Quaternion[_bones.Length];
            _oth = new Quaternion[_bones.Length];
            // Mirror handling in LateUpdate needs both club states on layer 0.
            _clubBoth = ca.HasState(0, ClubRightHash) && ca.HasState(0, ClubLeftHash);
            if (_clubBoth)
            {
                var cSt = ca.GetCurrentAnimatorStateInfo(0);
                Transform cT = ca.transform;
                Vector3 cP = cT.localPosition; Quaternion cR = cT.localRotation;
                bool cF = ca.fireEvents;
                ca.fireEvents = false;
                // Each club state is played at time 0 to read its start position; the club's
                // original state, time, events and transform are restored afterwards.
                ca.Play(ClubLeftHash, 0, 0f); ca.Update(0f);
                _left0 = cT.localPosition;
                ca.Play(ClubRightHash, 0, 0f); ca.Update(0f);
                _right0 = cT.localPosition;
                ca.Play(cSt.fullPathHash, 0, cSt.normalizedTime);
                ca.fireEvents = cF;
                cT.localPosition = cP; cT.localRotation = cR;
            }
            _anim = anim; _avatar = anim.avatar;
            _clubAni = ca;
            return true;
        }

        static float Smooth01(float x)
        {
            // Smoothstep on the clamped input: 0.25 gives 0.15625, 0.5 gives 0.5, and 1 gives 1.
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }
    }

    /// <summary>
    /// Execution order 5 runs this LateUpdate after SwingTopBlend's.
    /// </summary>
    [DefaultExecutionOrder(5)]
    public sealed class TakeawayClubPlane : MonoBehaviour
    {
        public static bool Enabled = true;
        public static bool ForBot = true;
        public static float STRENGTH = 1f;
        /// <summary>
        /// Angles are the largest head rotation since address: full strength up to FULL_DEG, fading
        /// out by END_DEG, where the run ends.
        /// </summary>
        public static float FULL_DEG = 90f;
        public static float END_DEG = 150f;
        /// <summary>
        /// A fade begins when the angle drops FADE_DROP_DEG below its maximum and completes over
        /// FADE_SEC; TOP_FADE_SEC fades toward topT.
        /// </summary>
        public static float FADE_DROP_DEG = 10f;
        public static float FADE_SEC = 0.12f;
        public static float TOP_FADE_SEC = 0.15f;
        public static float YAW_DEG = 20f;
        public static float YAW_FULL_DEG = 45f;

        /// <summary>
        /// Outputs are written for other code; PlaneFrame and RawFrame record the frame in which
        /// PlaneNormal and RawLocal were set.
        /// </summary>
        public static Vector3 PlaneNormal;
        public static int AppliedFrames;
        public static int PlaneFrame = -1;
        public static Quaternion RawLocal = Quaternion.identity;
        public static int RawFrame = -1;
        public static float LastAng, LastOffDeg, LastW, LastYawDeg;
        static TakeawayClubPlane _inst;
        SwingMapper _mapper;
        float _nextFind;

        Transform _cp, _head;
        HandIK[] _handIks = new HandIK[0];
        /// <summary>
        /// Per-run state: _maxAng is the peak angle, _done latches until ResetRun, and _fadeT0 is
        /// the pose time at which the drop fade began.
        /// </summary>
        float _maxAng;
        float _lastPose = -1f;
        bool _done;
        float _fadeT0 = -1f;
        ClubMover[] _movers = new ClubMover[0];
        Transform _moverFor;
        float _moverFind;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (_inst != null) return;
            var go = new GameObject("TakeawayClubPlane");
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideInHierarchy;
            _inst = go.AddComponent<TakeawayClubPlane>();
        }

        void ResetRun() { _done = false; _lastPose = -1f; _maxAng = 0f; _fadeT0 = -1f; }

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
            if (sc == null || !sc.dataEnabled) return;
            // Outside replay, for AI when ForBot is off, with limited swings or a non-unit replay
            // speed, the run state is cleared so the next replay starts fresh.
            if (!_mapper.isReplaying || (_mapper._isAI && !ForBot) ||
                _mapper.limitedSwing > 0f || Mathf.Abs(_mapper.replaySpeed - 1f) > 0.001f)
            { ResetRun(); return; }

            // Only frames in which ReplayImpactContact published a pose time this frame are
            // processed.
            if (ReplayImpactContact.PoseTimeFrame != Time.frameCount) return;
            float t = ReplayImpactContact.PoseTime;
            if (t < 0f) return;
            // A pose time more than 0.05 s behind the last one is treated as a new run.
            if (_lastPose >= 0f && t < _lastPose - 0.05f) ResetRun();
            _lastPose = t;
            if (_done) return;
            float topT = sc.topTime;
            if (topT > 0f && t >= topT) { _done = true; return; }
            // Putts end the run immediately: for AI when the manager reports putting, for players
            // when the default club is a putter.
            if (_mapper._isAI)
            {
                var ai = _mapper.AiPlayerManager;
                if (ai != null && ai.IsPutting) { _done = true; return; }
            }
            else if (sc.PlayerClub != null && sc.PlayerClub.defaultClub != null &&
                     sc.PlayerClub.defaultClub.clubType == ClubType.Putter)
            { _done = true; return; }

            SwingAnimator sa = _mapper.ActiveShotAnimator;
            if (sa == null || sa.animator == null) return;
            if (!Bind()) return;

            Quaternion raw0 = sc.EvaluateQuaternion(0f);
            Quaternion rawT = sc.EvaluateQuaternion(t);
            // Stops if either evaluated rotation is exactly identity.
            if (IsIdentity(raw0) || IsIdentity(rawT)) return;
            Quaternion oRot = _cp.localRotation;
            Quaternion base2 = Quaternion.identity;
            // The club's local rotation must equal the data rotation at t, or the lie-rotated one,
            // so the data frame is known; base2 records which.
            if (Quaternion.Angle(oRot, rawT) > 0.1f)
            {
                Quaternion lieRot = IronClubTweak.SwingDataLieRot;
                if (Quaternion.Angle(oRot, lieRot * rawT) > 0.1f) return;
                base2 = lieRot;
            }
            Vector3 headDir = _head.position - _cp.position;
            if (headDir.sqrMagnitude < 1e-6f) return;
            headDir.Normalize();
            // Head direction is expressed in the club's own local frame, through the parent's
            // rotation and then the club's.
            Vector3 localLie = Quaternion.Inverse(oRot) * (Quaternion.Inverse(ParentRot()) * headDir);
            // Angle between the head direction at address (t = 0) and now, both given by the data
            // rotations.
            float ang = Vector3.Angle(raw0 * localLie, rawT * localLie);
            LastAng = ang;
            if (ang > _maxAng) _maxAng = ang;
            if (_maxAng >= END_DEG) { _done = true; return; }
            // Example: _maxAng 120 gives x = 30/60 = 0.5, so w = 0.5 × STRENGTH.
            float w = Mathf.Clamp01(STRENGTH)
                * (_maxAng <= FULL_DEG ? 1f
                   : 1f - Smooth01((_maxAng - FULL_DEG) / Mathf.Max(0.001f, END_DEG - FULL_DEG)));
            if (_fadeT0 < 0f && ang < _maxAng - FADE_DROP_DEG) _fadeT0 = t;
            if (_fadeT0 >= 0f)
                w *= 1f - Smooth01((t - _fadeT0) / Mathf.Max(0.001f, FADE_SEC));
            if (topT > 0f)
                w *= 1f - Smooth01((t - (topT - TOP_FADE_SEC)) / Mathf.Max(0.001f, TOP_FADE_SEC));
            LastW = w;
            // A zero weight ends the run once a fade has begun or the top is reached; otherwise it
            // only skips this frame.
            if (w <= 0.0001f) { if (_fadeT0 >= 0f || (topT > 0f && t >= topT - 0.001f)) _done = true; return; }

            // World head direction at address, including the lie rotation when it applies.
            Vector3 Q = ParentRot() * (base2 * raw0 * localLie);
            var anim = sa.animator;
            var lFoot = anim.GetBoneTransform(HumanBodyBones.LeftFoot);
            var rFoot = anim.GetBoneTransform(HumanBodyBones.RightFoot);
            if (lFoot == null || rFoot == null) return;
            // Horizontal right-to-left foot line; nearly coincident feet give no direction.
            Vector3 wrABP = lFoot.position - rFoot.position;
            wrABP.y = 0f;
            if (wrABP.sqrMagnitude < 1e-4f) return;
            wrABP.Normalize();

            // The plane holds the address head direction and the foot line, and claim is its
            // normal.
            Vector3 claim = Vector3.Cross(Q, wrABP);
            if (claim.sqrMagnitude < 1e-6f) return;
            claim.Normalize();
            PlaneNormal = claim;
            PlaneFrame = Time.frameCount;
            // Projecting onto the plane and slerping by w moves the head part of the way toward
            // the plane.
            Vector3 headPlanar = headDir - claim * Vector3.Dot(headDir, claim);
            if (headPlanar.sqrMagnitude < 1e-6f) return;
            headPlanar.Normalize();
            LastOffDeg = Vector3.Angle(headDir, headPlanar);
            Vector3 dir = Vector3.Slerp(headDir, headPlanar, w);

            RawLocal = oRot;
            RawFrame = Time.frameCount;
            // Rotates the club in world space by the same turn that takes headDir to dir.
            _cp.rotation = Quaternion.FromToRotation(headDir, dir) * _cp.rotation;

            // Yaw grows with the peak angle: at _maxAng 30, yawW = w × 30/45.
            float yawW = w * Mathf.Clamp01(_maxAng / Mathf.Max(1f, YAW_FULL_DEG));
            LastYawDeg = 0f;
            if (YAW_DEG > 0f && yawW > 0.0001f && _cp.parent != null && ClubMoverActive(_cp.parent))
            {
                Transform spine = anim.GetBoneTransform(HumanBodyBones.Chest);
                if (spine == null) spine = anim.GetBoneTransform(HumanBodyBones.Spine);
                if (spine != null)
                {
                    Vector3 spinePos = spine.position;
                    Vector3 v = _cp.position - spinePos;
                    v.y = 0f;
                    if (v.sqrMagnitude > 1e-4f)
                    {
                        // The side follows the foot line for AI or when clubHand is set, and its
                        // reverse otherwise.
                        Vector3 sideDir = (_mapper._isAI || sc.clubHand) ? wrABP : -wrABP;
                        float yawSign = Mathf.Sign(Vector3.Dot(Vector3.Cross(Vector3.up, v), -sideDir));
                        Quaternion yawQ = Quaternion.AngleAxis(yawSign * YAW_DEG * yawW, Vector3.up);
                        Vector3 eeClean = _cp.position;
                        // Moves the parent so the club position orbits the spine point by yawQ,
                        // then turns the club by the same yaw.
                        _cp.parent.position += spinePos + yawQ * (eeClean - spinePos) - eeClean;
                        _cp.rotation = yawQ * _cp.rotation;
                        LastYawDeg = yawSign * YAW_DEG * yawW;
                    }
                }
            }

            // Copies every valid HandIK's hand targets into its solver effectors so the hands
            // follow the moved club.
            for (int i = 0; i < _handIks.Length; i++)
            {
                var hik = _handIks[i];
                if (hik == null || !hik.isActiveAndEnabled || hik.ik == null ||
                    hik.leftHandTarget == null || hik.rightHandTarget == null) continue;
                hik.ik.solver.leftHandEffector.position = hik.leftHandTarget.position;
                hik.ik.solver.leftHandEffector.rotation = hik.leftHandTarget.rotation;
                hik.ik.solver.rightHandEffector.position = hik.rightHandTarget.position;
                hik.ik.solver.rightHandEffector.rotation = hik.rightHandTarget.rotation;
            }
            AppliedFrames++;
        }

        Quaternion ParentRot()
        {
            Transform p = _cp.parent;
            return p != null ? p.rotation : Quaternion.identity;
        }

        bool ClubMoverActive(Transform club)
        {
            // The mover list for a club is refreshed when the club changes or every 2 s, including
            // inactive objects.
            if (_moverFor != club || Time.unscaledTime >= _moverFind)
            {
                _moverFor = club;
                _moverFind = Time.unscaledTime + 2f;
                var list = new System.Collections.Generic.List<ClubMover>();
                foreach (var m in FindObjectsByType<ClubMover>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    if (m != null && m.club == club) list.Add(m);
                _movers = list.ToArray();
            }
            for (int i = 0; i < _movers.Length; i++)
            {
                var m = _movers[i];
                if (m != null && m.isActiveAndEnabled && m.mapper != null &&
                    m.leftHand != null && m.rightHand != null) return true;
            }
            return false;
        }

        bool Bind()
        {
            var cg = _mapper.clubGeometry;
            Transform cp = cg != null ? cg.ClubPosition : null;
            if (cp == null) return false;
            // Rebinds only when the club position transform changes or no "Head" child was found;
            // HandIKs are kept when their left target sits under it.
            if (_cp == cp && _head != null) return true;
            _cp = cp; _head = null;
            foreach (var tf in cp.GetComponentsInChildren<Transform>(true))
                if (tf.name == "Head") { _head = tf; break; }
            var list = new System.Collections.Generic.List<HandIK>();
            foreach (var h in FindObjectsByType<HandIK>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (h != null && h.leftHandTarget != null && h.leftHandTarget.IsChildOf(cp)) list.Add(h);
            _handIks = list.ToArray();
            return _head != null;
        }

        /// <summary>
        /// An exact comparison with identity, with no tolerance.
        /// </summary>
        static bool IsIdentity(Quaternion q) => q.x == 0f && q.y == 0f && q.z == 0f && q.w == 1f;
        static float Smooth01(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }
    }
}
