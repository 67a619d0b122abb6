/*
 * Renders an off-screen copy of the live humanoid swing into a render texture and drives it from
 * the Clock field instead of its own playback. Update finds the live avatar and waits until its
 * mesh is finished. It then clones the avatar far below the scene onto its own layer and samples
 * the swing clip to build an arm-angle curve; after that, each frame maps Clock to a clip time
 * through that curve. A Final IK full-body solver pins the feet, sets a separately built club from
 * the owner's arm and wrist-hinge values, and pulls both hands onto the club's grip points.
 * Project turns the posed result into viewport points and circles for an overlay, and Teardown
 * destroys everything so a changed live mesh can be cloned again.
 */
using UnityEngine;

namespace TalvaTo.Coaching
{
    public sealed class ReleaseAvatarDemo : MonoBehaviour
    {
        /// <summary>
        /// Passed with Clock to ReleaseTimingAnim.PoseAt to get the owner's arm angle, hinge and
        /// phase; also used in the holder name.
        /// </summary>
        public ReleaseCase Case;
        /// <summary>
        /// Read every frame; values below 2.35 are matched against the backswing part of the arm
        /// curve, later values against the downswing part.
        /// </summary>
        public float Clock;
        /// <summary>
        /// Camera output; if still null when the camera is built, a 400x440 texture is created and
        /// marked as owned so it is released on destroy or when SetTarget replaces it.
        /// </summary>
        public RenderTexture Target;
        /// <summary>
        /// Added to the far holder position only at build time, so a change takes effect on the
        /// next rebuild.
        /// </summary>
        public Vector3 Offset;
        /// <summary>
        /// Selects the orthographic down-the-line framing, the blend back to the address club near
        /// impact and the gap values filled in by Project.
        /// </summary>
        public bool GapSide;

        /// <summary>
        /// Every clone object and the club use this layer, and the demo camera culls all other
        /// layers.
        /// </summary>
        const int DEMO_LAYER = 20;
        const float FAR_Y = -9000f;

        /// <summary>
        /// builtFrom remembers which shared mesh was cloned; NeedsRebuild compares it with the live
        /// renderer every frame.
        /// </summary>
        Animator live;
        SkinnedMeshRenderer liveSmr;
        Mesh builtFrom;
        GameObject holder;
        Animator anim;
        SkinnedMeshRenderer smr;
        RootMotion.FinalIK.FullBodyBipedIK ik;
        /// <summary>
        /// club is the copied club; gripL, gripR and head are empty markers on it for the lead grip
        /// end, trail grip and club head. shoulder and hand are the lead arm bones.
        /// </summary>
        Transform club, gripL, gripR, head, shoulder, hand;
        Transform bendL, bendR, hipsBone, neckBone;
        /// <summary>
        /// Shoulder-to-hand distance with the elbow bent 8 degrees short of straight, set in
        /// BuildClone.
        /// </summary>
        float leadReach;
        /// <summary>
        /// Shoulder position before each solve, and the smoothed amount the solver then moved it.
        /// </summary>
        Vector3 leadShoulderPre, leadShoulderShift;
        Camera cam;
        string state;
        /// <summary>
        /// Sample indices into calTheta: top of backswing, first return to or past the address
        /// angle, and furthest follow-through.
        /// </summary>
        int iTop, iImpact, iEnd;
        /// <summary>
        /// Holds one arm angle per sample; index n stands for normalized clip time n / CAL_N, so
        /// the 201 entries cover 0 to 1.
        /// </summary>
        readonly float[] calTheta = new float[CAL_N + 1];
        const int CAL_N = 200;
        const float LIE_FROM_VERTICAL = 45f;
        /// <summary>
        /// Owner arm angles at address and top, and owner hinge at address, used to scale owner
        /// values onto this clip.
        /// </summary>
        float thetaTop, ownerAddrArm, ownerAddrHinge, ownerTopArm;
        float clubLen, headY;
        /// <summary>
        /// planeN is the swing-plane normal at address; shaftNow and planeNowN are recomputed each
        /// frame; shaftHigh is the shaft hanging almost straight down from the hands.
        /// </summary>
        Vector3 planeN, armAddr, targetDir, chestDir;
        Vector3 shaftNow, planeNowN, shaftHigh;
        Vector3 neckAddr, ballPos, groundPos;
        Vector3 gripAddr, headAddr;
        Quaternion clubRotAddr = Quaternion.identity;
        bool feetReady, gapReady;
        Vector3 footLAddr, footRAddr;
        Quaternion footLRotAddr = Quaternion.identity, footRRotAddr = Quaternion.identity;
        /// <summary>
        /// Unscaled time before which no rebuild is tried, limiting attempts to one per second.
        /// </summary>
        float nextTry;
        bool ownsTarget;

        /// <summary>
        /// iTop is zero when calibration found no usable top, so such a swing never reports ready.
        /// </summary>
        public bool Ready => holder != null && cam != null && Target != null && iTop > 0;

        // 인스펙터에 상태를 적지 않고 주인의 샷 이름으로 고른다(좌타는 _left가 붙는다)
        static Animator FindLive(out string st)
        {
            st = null;
            // Uses the first SwingMapper found; no animator is returned unless it is humanoid and
            // active in the hierarchy.
            var sm = Object.FindFirstObjectByType<SwingMapper>();
            if (sm == null || sm.largeShotAnimator == null) return null;
            var a = sm.largeShotAnimator.animator;
            if (a == null || !a.isHuman || !a.gameObject.activeInHierarchy) return null;
            var s = sm.largeShotAnimator.swingState;
            // The configured state is used only if layer 0 has it; the fallback picks
            // DriverShot_left only when that state exists.
            if (!string.IsNullOrEmpty(s) && a.HasState(0, Animator.StringToHash(s)))
            {
                st = s;
                return a;
            }
            bool l = TalvaTo.HighSpeedCapture.SwingHandedness.IsLefty;
            st = l && a.HasState(0, Animator.StringToHash("DriverShot_left"))
                ? "DriverShot_left" : "DriverShot";
            return a;
        }
        /// <summary>
        /// The lead arm, the grip markers and the hand effectors all follow this suffix test on the
        /// chosen state name.
        /// </summary>
        public bool Lefty => state != null && (state.EndsWith("_left") || state.EndsWith("_Left"));

        // UMA가 아직 스킨드메시(와 자세)를 만들고 있으면 복제하지 않는다
        static bool Built(Animator a, out SkinnedMeshRenderer s)
        {
            // An avatar without UMAData only needs a shared mesh and a humanoid avatar to count as
            // built.
            s = a.GetComponentInChildren<SkinnedMeshRenderer>(true);
            var d = a.GetComponent<UMA.UMAData>();
            return (d == null || (!d.isMeshDirty && !d.isShapeDirty && !d.isTextureDirty))
                && s != null && s.sharedMesh != null && a.avatar != null && a.isHuman;
        }

        void Update()
        {
            // Rebuild path: nothing is built yet, a referenced object was destroyed, or the live
            // avatar has a different mesh.
            if (holder == null || NeedsRebuild())
            {
                // Uses unscaled time so retries continue while Time.timeScale is zero; a failed
                // find or an unfinished mesh waits one second.
                if (Time.unscaledTime < nextTry) return;
                nextTry = Time.unscaledTime + 1f;
                if (holder != null) Teardown();
                live = FindLive(out state);
                if (live == null || !Built(live, out liveSmr)) return;
                BuildClone();
                return;
            }
            // Normal path: the clone plays the state at the clip time matched to Clock, and the IK
            // callbacks registered in BuildClone then adjust that pose when the solver runs.
            anim.Play(state, 0, ClipTime(Clock));
        }

        /// <summary>
        /// Destroyed Unity objects compare equal to null, so losing any of these, or a new live
        /// shared mesh, triggers a rebuild.
        /// </summary>
        bool NeedsRebuild() =>
            smr == null || smr.sharedMesh == null || anim == null || anim.avatar == null ||
            live == null || liveSmr == null || liveSmr.sharedMesh != builtFrom;

        void BuildClone()
        {
            holder = new GameObject(GapSide ? "ReleaseAvatarDemo_GapSide" : $"ReleaseAvatarDemo_{Case}")
                { hideFlags = HideFlags.DontSave };
            // Stays inactive while the copy is stripped and the club attached, and is activated
            // before calibration reads the bones.
            holder.SetActive(false);
            holder.transform.position = new Vector3(0, FAR_Y, 0) + Offset;

            // The copy is placed at the holder origin with the live avatar's world rotation as its
            // local rotation.
            var go = Object.Instantiate(live.gameObject, holder.transform, false);
            go.name = "ReleaseAvatar";
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
            {
                // Untagged so tag searches do not find the copy instead of the live avatar.
                t.gameObject.tag = "Untagged";
                t.gameObject.layer = DEMO_LAYER;
            }
            Strip(go);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = live.transform.rotation;

            anim = go.GetComponent<Animator>();
            // Root motion off keeps the clone at the holder; AlwaysAnimate keeps it animating
            // though no scene camera sees it.
            anim.applyRootMotion = false;
            anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            smr = go.GetComponentInChildren<SkinnedMeshRenderer>(true);
            smr.enabled = true;
            // Bounds are recomputed each frame, so the moving pose is not culled by stale bounds.
            smr.updateWhenOffscreen = true;
            builtFrom = liveSmr.sharedMesh;
            BuildClub(go.transform);
            holder.SetActive(true);

            shoulder = anim.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            hand = anim.GetBoneTransform(HumanBodyBones.LeftHand);
            // 왼손잡이 자세는 오른팔이 리드 팔이다
            if (state.EndsWith("_left") || state.EndsWith("_Left"))
            {
                shoulder = anim.GetBoneTransform(HumanBodyBones.RightUpperArm);
                hand = anim.GetBoneTransform(HumanBodyBones.RightHand);
            }

            // Needs shoulder, hand and the club built above, and runs before the IK component
            // exists, so the sampled poses are pure animation.
            Calibrate();

            // 손잡이(그립) 엔드포인트를 손에 붙이는 IK
            var refs = new RootMotion.BipedReferences();
            RootMotion.BipedReferences.AutoDetectReferences(ref refs, go.transform,
                RootMotion.BipedReferences.AutoDetectParams.Default);
            ik = go.AddComponent<RootMotion.FinalIK.FullBodyBipedIK>();
            ik.SetReferences(refs, RootMotion.FinalIK.IKSolverFullBodyBiped.DetectRootNodeBone(refs));
            var sol = ik.solver;
            bendL = new GameObject("DemoBendGoalL").transform;
            bendL.SetParent(holder.transform, false);
            bendR = new GameObject("DemoBendGoalR").transform;
            bendR.SetParent(holder.transform, false);
            // Both arms get elbow bend goals under the holder; PlaceBendGoal moves them before
            // every solve.
            sol.leftArmChain.bendConstraint.bendGoal = bendL;
            sol.leftArmChain.bendConstraint.weight = 1f;
            sol.rightArmChain.bendConstraint.bendGoal = bendR;
            sol.rightArmChain.bendConstraint.weight = 1f;
            // The arm chains get no pull on the body, and the solver runs one iteration per
            // update.
            sol.leftArmChain.pull = 0f;
            sol.rightArmChain.pull = 0f;
            sol.iterations = 1;
            hipsBone = anim.GetBoneTransform(HumanBodyBones.Hips);
            neckBone = anim.GetBoneTransform(HumanBodyBones.Neck);
            // 리드 팔의 어깨-손 거리(팔꿈치를 거의 편 상태)
            bool leftHanded = state.EndsWith("_left") || state.EndsWith("_Left");
            var elbow = anim.GetBoneTransform(leftHanded ? HumanBodyBones.RightLowerArm
                                                         : HumanBodyBones.LeftLowerArm);
            float a = Vector3.Distance(shoulder.position, elbow.position);
            float c2 = Vector3.Distance(elbow.position, hand.position);
            // Law of cosines for an elbow angle of 172 degrees: with 0.30 and 0.25 segments this
            // gives about 0.549 instead of a straight 0.55.
            leadReach = Mathf.Sqrt(a * a + c2 * c2 + 2 * a * c2 * Mathf.Cos(8f * Mathf.Deg2Rad));
            // PinFeet and then PoseClubAndHands run before each solve; MeasureShoulderShift runs
            // after it.
            sol.OnPreUpdate += PinFeet;
            sol.OnPreUpdate += PoseClubAndHands;
            sol.OnPostUpdate += MeasureShoulderShift;

            // Built last, because framing uses the address points set by Calibrate.
            BuildCamera();
        }

        static void Strip(GameObject go)
        {
            // Scripts go in a first pass; the second pass removes every other component except
            // Transform, Animator and SkinnedMeshRenderer, and entries already destroyed read as
            // null and are skipped.
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb != null) Object.DestroyImmediate(mb);
            foreach (var c in go.GetComponentsInChildren<Component>(true))
            {
                if (c == null || c is Transform || c is Animator || c is SkinnedMeshRenderer) continue;
                Object.DestroyImmediate(c);
            }
        }

        void BuildClub(Transform avatarRoot)
        {
            var geo = ClubGeometry.instance;
            // Copies the club model found under ClubGeometry; without it the club stays an empty
            // object with no grip or head markers, so club posing and Project never run.
            Transform model = geo != null && geo.ClubPosition != null
                ? geo.ClubPosition.Find("CenterGrip/Model") : null;
            club = new GameObject("DemoClub").transform;
            // Parented to the holder beside the avatar, not under it, so the avatar's rotation
            // does not carry the club.
            club.SetParent(avatarRoot.parent, false);
            club.gameObject.layer = DEMO_LAYER;
            if (model == null) return;
            // Takes the model's world scale so the copied mesh keeps its size; child meshes are
            // re-expressed in model space with per-axis scale ratios.
            club.localScale = model.lossyScale;
            var mf = model.GetComponent<MeshFilter>();
            var mr = model.GetComponent<MeshRenderer>();
            if (mf != null) club.gameObject.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
            if (mr != null)
                club.gameObject.AddComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
            foreach (var child in model.GetComponentsInChildren<MeshFilter>(true))
            {
                if (child.transform == model) continue;
                var cmr = child.GetComponent<MeshRenderer>();
                if (cmr == null) continue;
                var cc = new GameObject(child.name).transform;
                cc.SetParent(club, false);
                cc.localPosition = model.InverseTransformPoint(child.transform.position);
                cc.localRotation = Quaternion.Inverse(model.rotation) * child.transform.rotation;
                cc.localScale = new Vector3(
                    child.transform.lossyScale.x / model.lossyScale.x,
                    child.transform.lossyScale.y / model.lossyScale.y,
                    child.transform.lossyScale.z / model.lossyScale.z);
                cc.gameObject.layer = DEMO_LAYER;
                cc.gameObject.AddComponent<MeshFilter>().sharedMesh = child.sharedMesh;
                cc.gameObject.AddComponent<MeshRenderer>().sharedMaterials = cmr.sharedMaterials;
            }
            // 그립의 두 끝점(왼손잡이는 잡는 손이 반대라 반대쪽)
            bool lh = state != null && (state.EndsWith("_left") || state.EndsWith("_Left"));
            // A marker whose source transform is missing stays at the club origin.
            gripL = CopyLocal(model,
                model.Find(lh ? "Lefthand/RightHandL_Transform" : "Righthand/LeftHandR_Transform"),
                "GripLead");
            gripR = CopyLocal(model,
                model.Find(lh ? "Lefthand/LeftHandL_Transform" : "Righthand/RightHandR_Transform"),
                "GripTrail");
            head = CopyLocal(model, model.Find("Head"), "Head");
        }

        Transform CopyLocal(Transform model, Transform src, string name)
        {
            // The marker keeps src's pose in model space, so on the club it takes the same place
            // as on the model.
            var t = new GameObject(name).transform;
            t.SetParent(club, false);
            if (src == null) return t;
            t.localPosition = model.InverseTransformPoint(src.position);
            t.localRotation = Quaternion.Inverse(model.rotation) * src.rotation;
            return t;
        }

        // 클립을 샘플링해 이 스윙의 팔 각 곡선과 꼭짓점·임팩트를 찾는다
        void Calibrate()
        {
            // The owner's arm at pose positions 0 and 1 are taken as address and top.
            ReleasePoses.Back(0f, out ownerAddrArm, out ownerAddrHinge);
            ReleasePoses.Back(1f, out ownerTopArm, out _);
            // 목표선과 가슴 방향
            targetDir = anim.transform.forward;
            if (state.EndsWith("_left") || state.EndsWith("_Left"))
                targetDir = -targetDir;
            chestDir = anim.transform.right;

            // 주소 자세의 발 위치를 기억해 고정한다
            anim.Play(state, 0, 0f);
            // Update(0) evaluates the pose at once, so the bones read below show normalized time
            // 0.
            anim.Update(0f);
            var footL = anim.GetBoneTransform(HumanBodyBones.LeftFoot);
            var footR = anim.GetBoneTransform(HumanBodyBones.RightFoot);
            feetReady = footL != null && footR != null;
            if (feetReady)
            {
                footLAddr = footL.position;
                footLRotAddr = footL.rotation;
                footRAddr = footR.position;
                footRRotAddr = footR.rotation;
            }

            armAddr = (hand.position - shoulder.position).normalized;
            // Ground sits 0.07 below the lower foot bone and the club head 0.022 above the ground.
            float footAddrY = Mathf.Min(anim.GetBoneTransform(HumanBodyBones.LeftFoot).position.y,
                                        anim.GetBoneTransform(HumanBodyBones.RightFoot).position.y) - 0.07f;
            headY = footAddrY + 0.022f;
            // 주소 샤프트 각 45° 기준 채 길이
            clubLen = Mathf.Max(0.30f, hand.position.y - headY) / Mathf.Cos(LIE_FROM_VERTICAL * Mathf.Deg2Rad);
            // Must follow clubLen and come before any head or grip marker positions are read.
            StretchClub();
            // A hand height of headY + clubLen clamps the drop to 0.999 of the length, so this
            // shaft hangs almost straight down.
            shaftHigh = ShaftRef(headY + clubLen);
            var shaftAddr = ShaftRef(hand.position.y);
            // The address shaft and the target line span the swing plane in which ArmAngle
            // measures.
            planeN = Vector3.Cross(shaftAddr, targetDir).normalized;
            // The ball lands one club length from the hands along the address shaft, which puts it
            // at headY.
            ballPos = hand.position + shaftAddr * clubLen;
            groundPos = new Vector3(ballPos.x, footAddrY, ballPos.z);
            var neck = anim.GetBoneTransform(HumanBodyBones.Neck);
            neckAddr = neck != null ? neck.position : shoulder.position;
            // 갭 사이드: 주소 자세의 클럽 회전·그립·헤드 위치
            gapReady = false;
            if (club != null && gripL != null && head != null)
            {
                gripAddr = hand.position;
                // Removing gripL's local rotation from the hand rotation gives the club rotation
                // that puts the grip in the hand; its forward is then turned up the shaft, toward
                // the hands.
                var handAdj = hand.rotation * Quaternion.Inverse(gripL.localRotation);
                clubRotAddr = Quaternion.FromToRotation(handAdj * Vector3.forward, -shaftAddr) * handAdj;
                club.rotation = clubRotAddr;
                // Moving by this offset puts the lead grip marker on the hand without changing the
                // rotation.
                club.position += gripAddr - gripL.position;    // 핸들 끝 고정
                headAddr = head.position;
                gapReady = true;
            }

            // Samples the clip at 201 evenly spaced times and unwraps angles so the curve has no
            // 360 degree jumps.
            for (int n = 0; n <= CAL_N; n++)
            {
                anim.Play(state, 0, n / (float)CAL_N);
                anim.Update(0f);
                var th = ArmAngle();
                // ±180° 경계를 넘는 프레임은 한 주기를 더해 연속으로 맞춘다
                if (n > 0)
                {
                    while (th - calTheta[n - 1] > 180f) th -= 360f;
                    while (th - calTheta[n - 1] < -180f) th += 360f;
                }
                calTheta[n] = th;
            }
            iTop = 0;
            iImpact = CAL_N;
            float sign = 0f;
            // 부호는 처음으로 10°를 넘는 표본에서 정한다
            for (int n = 0; n <= CAL_N && sign == 0f; n++)
                if (Mathf.Abs(calTheta[n]) > 10f) sign = Mathf.Sign(calTheta[n]);
            float best = 0f;
            // iTop follows the largest signed angle; for example, after peaking at 140 degrees,
            // the first sample at 0 or below becomes iImpact.
            for (int n = 0; n <= CAL_N && sign != 0f; n++)
            {
                float s = sign * calTheta[n];
                if (s > best) { best = s; iTop = n; }
                if (best > 30f && s <= 0f) { iImpact = n; break; }
            }
            thetaTop = calTheta[iTop];
            // 임팩트 뒤 팔 각이 가장 멀리 간 표본
            iEnd = iImpact;
            // Searches from impact to the clip end for the angle furthest on the far side of
            // address.
            for (int n = iImpact; n <= CAL_N; n++)
                if (-sign * calTheta[n] > -sign * calTheta[iEnd]) iEnd = n;
            // 꼭짓점이 없는 샷은 시연하지 않는다
            if (Mathf.Abs(thetaTop) < 30f || iImpact >= CAL_N) iTop = 0;
            // Leaves the clone back in the address pose.
            anim.Play(state, 0, 0f);
            anim.Update(0f);
        }

        // 어깨-손을 클럽 평면에 투영했을 때의 각
        float ArmAngle()
        {
            // Measured in the address plane, zero along the address arm direction, signed by
            // rotation around planeN.
            Vector3 arm = Vector3.ProjectOnPlane(hand.position - shoulder.position, planeN);
            return Vector3.SignedAngle(Vector3.ProjectOnPlane(armAddr, planeN), arm, planeN);
        }

        // 소유자의 팔 각을 주소<->꼭짓점 비율로 클립의 팔 각으로 옮긴다
        float ClipArm(float ownerArm)
        {
            // Owner address maps to 0 and owner top to thetaTop; with address 0, top 120 and
            // thetaTop -150, an owner value of 60 becomes -75.
            return (ownerArm - ownerAddrArm) / (ownerTopArm - ownerAddrArm) * thetaTop;
        }

        // 팔 각 곡선에서 원하는 각에 닿는 클립 시간을 찾는다
        float FindN(int from, int to, float want, float dir)
        {
            // Scans forward for the first sample reaching the wanted angle in direction dir and
            // interpolates; samples 40 and 41 at 38 and 42 degrees with want 40 return 40.5 / 200
            // = 0.2025.
            float prev = calTheta[from] * dir;
            float w = want * dir;
            // If the start already reaches the target it is returned; if no sample reaches it, the
            // end index is returned.
            if (prev >= w) return from / (float)CAL_N;
            for (int n = from + 1; n <= to; n++)
            {
                float cur = calTheta[n] * dir;
                if (cur >= w)
                {
                    float u = cur - prev > 1e-4f ? (w - prev) / (cur - prev) : 0f;
                    return ((n - 1) + Mathf.Clamp01(u)) / CAL_N;
                }
                prev = cur;
            }
            return to / (float)CAL_N;
        }

        float ClipTime(float t)
        {
            ReleaseTimingAnim.PoseAt(Case, t, out float ownerArm, out _, out _,
                                      out _, out _);
            float want = ClipArm(ownerArm);
            float dir = Mathf.Sign(thetaTop);
            // 백스윙은 꼭짓점까지, 다운스윙은 꼭짓점 뒤에서만 찾는다
            const float BackSwingEnd = 2.35f;
            // On the downswing the arm angle falls back from the top, so the search direction is
            // flipped.
            return t < BackSwingEnd ? FindN(0, iTop, want, dir) : FindN(iTop, iEnd, want, -dir);
        }

        // 솔버가 풀기 전 발을 주소 자세에 고정한다
        void PinFeet()
        {
            if (!feetReady || ik == null) return;
            var sol = ik.solver;
            // Full position and rotation weights hold both feet at the address pose on every
            // solve.
            sol.leftFootEffector.position = footLAddr;
            sol.leftFootEffector.rotation = footLRotAddr;
            sol.leftFootEffector.positionWeight = 1f;
            sol.leftFootEffector.rotationWeight = 1f;
            sol.rightFootEffector.position = footRAddr;
            sol.rightFootEffector.rotation = footRRotAddr;
            sol.rightFootEffector.positionWeight = 1f;
            sol.rightFootEffector.rotationWeight = 1f;
        }

        // 손잡이를 손에 붙인다(풀기 직전)
        void PoseClubAndHands()
        {
            // Needs a calibrated top and a club with a lead grip marker.
            if (club == null || gripL == null || iTop <= 0) return;
            ReleaseTimingAnim.PoseAt(Case, Clock, out float ownerArm, out float ownerHinge, out int phase,
                                      out float phaseT, out _);
            // Read before solving, so this is the animated arm angle.
            float th = ArmAngle();
            // Hinge change since address is signed to match the backswing direction so it adds to
            // the arm angle.
            float hingeDeg = (ownerHinge - ownerAddrHinge) * Mathf.Sign(thetaTop);
            float fi = th + hingeDeg;
            shaftNow = ShaftRef(hand.position.y);
            planeNowN = Vector3.Cross(shaftNow, targetDir).normalized;
            // Blends toward the current hand-height shaft as the combined angle nears zero: cos 0
            // gives u = 1, at 90 degrees u is about 0.12, and past about 96 degrees the shaft is
            // shaftHigh.
            float u = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.1f, 0.35f, Mathf.Cos(fi * Mathf.Deg2Rad)));
            var shaftRef = Vector3.Slerp(shaftHigh, shaftNow, u).normalized;
            // 손목 힌지만큼 기운 샤프트 방향
            var twist = Vector3.Cross(shaftRef, targetDir).normalized;
            // Tilts the up-shaft direction by the combined angle around the axis across the shaft
            // and target line.
            var shaftDir = Quaternion.AngleAxis(fi, twist) * Quaternion.LookRotation(-shaftRef, targetDir) * Vector3.forward;
            float wContact = ContactWeight(phase, phaseT);
            Vector3 grip = LeadGrip(phase, phaseT, wContact);
            if (wContact > 0f)
                shaftDir = Vector3.Slerp(shaftDir, (grip - ballPos).normalized, wContact);
            var adj = hand.rotation * Quaternion.Inverse(gripL.localRotation);
            club.rotation = Quaternion.FromToRotation(adj * Vector3.forward, shaftDir) * adj;
            if (GapSide && gapReady)
            {
                // 임팩트 직전에는 주소 자세의 클럽으로 되돌린다
                float gWin = phase == 0
                             ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.88f, 1f, phaseT)) : 0f;
                if (gWin > 0f)
                {
                    club.rotation = Quaternion.Slerp(club.rotation, clubRotAddr, gWin);
                    grip = Vector3.Lerp(grip, gripAddr, gWin);
                }
            }
            // Translation after rotation so the lead grip marker ends exactly on the grip point.
            club.position += grip - gripL.position;     // 핸들 끝을 그립에 고정

            PlaceBendGoal(bendL, HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm,
                          HumanBodyBones.LeftHand);
            PlaceBendGoal(bendR, HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm,
                          HumanBodyBones.RightHand);
            var solPose = ik.solver;
            // Lefty swaps which hand effector follows the lead grip and which follows the trail
            // grip.
            var tgtPose = Lefty ? solPose.rightHandEffector : solPose.leftHandEffector;
            var drvPose = Lefty ? solPose.leftHandEffector : solPose.rightHandEffector;
            tgtPose.position = gripL.position;
            tgtPose.rotation = gripL.rotation;
            tgtPose.positionWeight = 1f;
            tgtPose.rotationWeight = 1f;
            if (gripR != null)
            {
                drvPose.position = gripR.position;
                drvPose.rotation = gripR.rotation;
                drvPose.positionWeight = 1f;
                drvPose.rotationWeight = 1f;
            }
        }

        // 임팩트 전후에 리드 팔을 펴고, 접촉 구간에서는 그립을 공에 닿는 거리로 옮긴다
        Vector3 LeadGrip(int phase, float t, float wContact)
        {
            Vector3 grip = hand.position;
            // Saved every call so MeasureShoulderShift can compare after the solve.
            leadShoulderPre = shoulder.position;
            float w;
            switch (phase)
            {
                case 1:
                    // Straightening fades in over phase 0 time 0.7 to 0.95 and out over phase 1
                    // time 0.15 to 0.45.
                    w = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.15f, 0.45f, t));
                    break;
                case 0:
                    w = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.7f, 0.95f, t));
                    break;
                default:
                    w = 0f;
                    break;
            }
            if (w <= 0f || leadReach <= 0f) return grip;
            var sh = shoulder.position + leadShoulderShift;
            // Uses the shoulder shifted by last frame's solver movement; only lengthens the
            // shoulder-to-grip distance, never shortens it.
            var target = sh + (grip - sh).normalized * Mathf.Max(Vector3.Distance(grip, sh), leadReach);
            if (wContact > 0f)
            {
                var toB = ballPos - sh;
                float sep = toB.magnitude;
                // The sphere of radius leadReach around the shoulder and the sphere of radius
                // clubLen around the ball must intersect.
                if (sep > 0.001f && sep < leadReach + clubLen && sep > Mathf.Abs(leadReach - clubLen))
                {
                    Vector3 hc = toB / sep;
                    // For reach 0.55, club 1.10 and separation 1.40 the circle centre lies 0.376
                    // from the shoulder with radius 0.401; the point on it nearest the current
                    // grip is used.
                    float along = (leadReach * leadReach - clubLen * clubLen + sep * sep) / (2f * sep);
                    var h = sh + hc * along;
                    Vector3 perp = Vector3.ProjectOnPlane(grip - h, hc);
                    if (perp.sqrMagnitude > 1e-8f)
                        target = Vector3.Lerp(target, h + perp.normalized * Mathf.Sqrt(Mathf.Max(0f,
                            leadReach * leadReach - along * along)), wContact);
                }
            }
            return Vector3.Lerp(grip, target, w);
        }

        // 솔버가 옮긴 어깨 이동량을 다음 프레임의 리드 팔 계산에 쓴다
        void MeasureShoulderShift()
        {
            if (shoulder == null) return;
            // Eases 70 percent of the way to the latest shift each solve.
            leadShoulderShift = Vector3.Lerp(leadShoulderShift,
                shoulder.position - leadShoulderPre, 0.7f);
        }

        // 구간 0(임팩트 전)·1(임팩트 뒤)의 접촉 가중치
        static float ContactWeight(int phase, float t)
        {
            switch (phase)
            {
                case 0:
                    // Phase 0 ramps up over 0.90 to 1, and phase 1 fades out over 0 to 0.3; at
                    // phase 0 time 0.95 the weight is 0.5.
                    return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.90f, 1f, t));
                case 1:
                    return 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.3f, t));
                default: return 0f;
            }
        }

        // 팔꿈치 굽힘 목표: 현재 굽은 방향과 아래·몸 중심선 쪽 방향을 섞는다
        void PlaceBendGoal(Transform goal, HumanBodyBones upper, HumanBodyBones lower,
                           HumanBodyBones handBone)
        {
            if (goal == null || hipsBone == null || neckBone == null) return;
            var e = anim.GetBoneTransform(upper).position;
            var wr = anim.GetBoneTransform(lower).position;
            var hd = anim.GetBoneTransform(handBone).position;
            Vector3 along = hd - e;
            // e is the upper-arm bone and wr the lower-arm bone; perp is how far wr sits off the
            // line from e to the hand.
            Vector3 perp = Vector3.ProjectOnPlane(wr - e, along);
            Vector3 spring = (neckBone.position - hipsBone.position).normalized;
            // Points from wr toward the hips-to-neck axis, taken across the arm.
            Vector3 restore = Vector3.ProjectOnPlane(hipsBone.position + spring * Vector3.Dot(
                wr - hipsBone.position, spring) - wr, along);
            Vector3 down = Vector3.ProjectOnPlane(Vector3.down, along);
            Vector3 perpD = (down.sqrMagnitude > 1e-4f ? down.normalized : Vector3.zero)
                + (restore.sqrMagnitude > 1e-6f ? restore.normalized : Vector3.zero);
            if (perpD.sqrMagnitude < 1e-6f) perpD = perp;
            // At 4 cm or more of existing bend the current bend direction wins entirely; a nearly
            // straight arm uses the down and toward-body direction.
            float k = Mathf.Clamp01(perp.magnitude / 0.04f);
            Vector3 blend = (perp.sqrMagnitude > 1e-8f ? perp.normalized : Vector3.zero) * k
                            + (perpD.sqrMagnitude > 1e-8f ? perpD.normalized : Vector3.zero) * (1 - k);
            if (blend.sqrMagnitude < 1e-6f) return;
            // The goal sits 0.3 out from the arm's midpoint.
            goal.position = e + along * 0.5f + blend.normalized * 0.3f;
        }

        // 오버레이에 쓸 점과 원을 뷰포트 좌표로 투영한다
        public bool Project(ReleaseOverlay o)
        {
            o.Ok = false;
            // Ok stays false until every value below is written.
            if (!Ready || hand == null || head == null || shaftNow == Vector3.zero) return false;
            var ringN = Vector3.Cross(planeNowN, shaftNow).normalized;
            var toHead = ballPos - neckAddr;
            float headAddrDist = toHead.magnitude;
            Vector3 bDir = toHead / Mathf.Max(1e-4f, headAddrDist);
            Vector3 circleTarget = Vector3.ProjectOnPlane(targetDir, bDir).normalized;
            // The wrist circle has the club length as radius and lies in the plane of the current
            // shaft; the neck circle has the neck-to-ball distance as radius and is centred on the
            // address neck.
            Circle(o.Wrist, hand.position, shaftNow, ringN, clubLen);
            Circle(o.Neck, neckAddr, bDir, circleTarget, headAddrDist);
            o.Hands = Vp(hand.position);
            o.Head = Vp(head.position);
            o.Ball = Vp(ballPos);
            o.NeckC = Vp(neckAddr);
            o.GroundY = Vp(groundPos).y;
            o.Lefty = Lefty;
            if (GapSide && gapReady && gripL != null)
            {
                o.GhostGrip = Vp(gripAddr);
                o.GhostHead = Vp(headAddr);
                o.Grip = Vp(gripL.position);
                // Compares the address shaft tilt with the current one as seen along the target
                // line, in degrees.
                o.GapDeg = Mathf.Abs(Mathf.DeltaAngle(SideDeg(gripAddr - headAddr), SideDeg(gripL.position - head.position)));
                // Distance left between the hand bone and the lead grip marker.
                o.HandMiss = Vector3.Distance(hand.position, gripL.position);
            }
            o.Ok = true;
            return true;
        }

        // 목표선 방향에서 본 벡터의 기울기 각
        float SideDeg(Vector3 v)
        {
            Vector3 d = Vector3.ProjectOnPlane(v, targetDir);
            Vector3 side = Vector3.Cross(Vector3.up, targetDir).normalized;
            // The sideways part is taken as absolute, so the result lies between -90 and 90
            // degrees whichever side the shaft leans.
            return Mathf.Atan2(d.y, Mathf.Abs(Vector3.Dot(d, side))) * Mathf.Rad2Deg;
        }

        void Circle(Vector2[] ring, Vector3 c, Vector3 u, Vector3 v, float r)
        {
            for (int i = 0; i < ring.Length; i++)
            {
                // Puts ring.Length points evenly around the circle spanned by u and v.
                float ang = 2 * Mathf.PI * i / ring.Length;
                ring[i] = Vp(c + (u * Mathf.Cos(ang) + v * Mathf.Sin(ang)) * r);
            }
        }

        Vector2 Vp(Vector3 w)
        {
            // Depth is dropped, so points behind the camera are not flagged.
            var v = cam.WorldToViewportPoint(w);
            return new Vector2(v.x, v.y);
        }

        // 클럽을 헤드-그립 거리가 채 길이가 되도록 늘인다
        void StretchClub()
        {
            if (club == null || head == null || gripL == null) return;
            // Scales only the club's local z axis by clubLen over the current head-to-grip
            // distance.
            float d = Vector3.Distance(head.position, gripL.position);
            if (d < 1e-3f) return;
            float k = clubLen / d;
            var s = club.localScale;
            club.localScale = new Vector3(s.x, s.y, s.z * k);
            // 두 손 사이 간격은 그대로 유지한다
            if (gripR != null)
            {
                var d2 = gripR.localPosition - gripL.localPosition;
                // Dividing the local z gap by k keeps the hands the same world distance apart:
                // with k = 1.25 a local gap of 0.10 becomes 0.08.
                gripR.localPosition = gripL.localPosition + new Vector3(d2.x, d2.y, d2.z / k);
            }
        }

        // 손 높이에서 헤드 높이까지 내려가는 샤프트 방향
        Vector3 ShaftRef(float handY)
        {
            // The drop is clamped between 0.02 and 0.999 of the club length; the horizontal part
            // along chestDir keeps the vector at unit length.
            float dy = Mathf.Clamp(handY - headY, 0.02f, clubLen * 0.999f);
            float dg = Mathf.Sqrt(clubLen * clubLen - dy * dy);
            return (Vector3.down * dy + chestDir * dg) / clubLen;
        }

        void BuildCamera()
        {
            var camGo = new GameObject("ReleaseAvatarCamera")
                { hideFlags = HideFlags.DontSave };
            camGo.transform.SetParent(holder.transform, false);
            cam = camGo.AddComponent<Camera>();
            // Sees only the demo layer, draws before cameras of higher depth, and renders into
            // Target.
            cam.cullingMask = 1 << DEMO_LAYER;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = CoachUi.Fill;
            cam.fieldOfView = 30f;
            cam.nearClipPlane = 0.3f;
            cam.farClipPlane = 20f;
            cam.depth = -60f;
            if (Target == null)
            {
                Target = new RenderTexture(400, 440, 24);
                ownsTarget = true;
            }
            cam.targetTexture = Target;
            Frame();
        }

        // 주소 자세를 정면에서 화면 비율에 맞춰 담는다
        void Frame()
        {
            if (cam == null || Target == null) return;
            if (GapSide) { FrameSide(); return; }
            cam.orthographic = false;
            // With a 1.5 neck-to-ball distance, neck at 1.5 and ground at 0 on a 400x440 texture,
            // width governs: halfV is about 1.75 and the camera stands about 6.5 away.
            float aspect = Target.width / (float)Mathf.Max(1, Target.height);
            float headAddrDist = Vector3.Distance(neckAddr, ballPos);
            float bottom = groundPos.y - 0.08f * headAddrDist;
            float top = neckAddr.y + 0.98f * headAddrDist;
            float halfV = Mathf.Max((top - bottom) * 0.5f, 1.06f * headAddrDist / aspect);
            float dist = halfV / Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            var back = anim.transform.right;
            var mid = new Vector3(neckAddr.x, (bottom + top) * 0.5f, neckAddr.z);
            cam.transform.position = mid + back * dist;
            cam.transform.rotation = Quaternion.LookRotation(-back, Vector3.up);
            cam.farClipPlane = dist + 3f;
        }

        // 갭 사이드: 목표선 방향에서 직교 투영으로 몸과 클럽을 담는다
        void FrameSide()
        {
            float aspect = Target.width / (float)Mathf.Max(1, Target.height);
            // Looks horizontally along the target line; the points below are gathered into a box
            // in camera space.
            var td = Vector3.ProjectOnPlane(targetDir, Vector3.up).normalized;
            var camRot = Quaternion.LookRotation(td, Vector3.up);
            var inv = Quaternion.Inverse(camRot);
            var org = neckAddr;
            float x0 = float.MaxValue, x1 = float.MinValue, y0 = float.MaxValue, y1 = float.MinValue;
            System.Action<Vector3> grow = w =>
            {
                var L = inv * (w - org);
                x0 = Mathf.Min(x0, L.x); x1 = Mathf.Max(x1, L.x);
                y0 = Mathf.Min(y0, L.y); y1 = Mathf.Max(y1, L.y);
            };
            grow(groundPos);
            grow(ballPos);
            grow(gripAddr);
            grow(neckAddr);
            var headBone = anim.GetBoneTransform(HumanBodyBones.Head);
            if (headBone != null) grow(headBone.position + Vector3.up * 0.14f);
            if (hipsBone != null) { grow(hipsBone.position); grow(hipsBone.position - chestDir * 0.22f); }
            foreach (var hb in new[] { HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot, HumanBodyBones.LeftToes,
                                       HumanBodyBones.RightToes })
            {
                var f = anim.GetBoneTransform(hb);
                if (f != null) grow(f.position);
            }
            // Margins around the box, then the orthographic size fits the taller of the height and
            // the width divided by aspect.
            x0 -= 0.1f; x1 += 0.1f; y0 -= 0.06f; y1 += 0.08f;
            cam.orthographic = true;
            cam.orthographicSize = Mathf.Max((y1 - y0) * 0.5f, (x1 - x0) * 0.5f / aspect);
            cam.nearClipPlane = 0.1f;
            cam.farClipPlane = 12f;
            cam.transform.rotation = camRot;
            // Centres on the box and backs off 6 units, inside the 12 unit far plane.
            cam.transform.position = org + camRot * new Vector3((x0 + x1) * 0.5f, (y0 + y1) * 0.5f, 0f) - td * 6f;
        }

        public void SetTarget(RenderTexture rt)
        {
            // Releases an owned texture only when it is replaced, and never owns one passed in.
            if (ownsTarget && Target != null && Target != rt) { Target.Release(); Object.Destroy(Target); }
            ownsTarget = false;
            Target = rt;
            if (cam != null) { cam.targetTexture = rt; Frame(); }
        }

        void Teardown()
        {
            if (ik != null)
            {
                ik.solver.OnPreUpdate -= PoseClubAndHands;
                ik.solver.OnPostUpdate -= MeasureShoulderShift;
            }
            leadShoulderShift = Vector3.zero;
            // The holder is destroyed, taking with it the clone, club, bend goals and camera
            // parented beneath it.
            if (holder != null) Object.Destroy(holder);
            holder = null; anim = null; smr = null; ik = null;
            // iTop reset makes Ready false until the next calibration.
            club = null; cam = null; iTop = 0; shaftNow = Vector3.zero; gapReady = false;
            bendL = null; bendR = null; hipsBone = null; neckBone = null;
        }

        void OnDisable() => Teardown();

        void OnDestroy()
        {
            Teardown();
            // Teardown leaves the texture; it is released here only if this component created it.
            if (ownsTarget && Target != null) { Target.Release(); Object.Destroy(Target); }
        }
    }
}
