/*
 * Derives golf swing keyframes and verdicts from per-frame MediaPipe pose landmarks in screen
 * coordinates, where smaller y is higher on screen. Small geometry helpers (hand centre, eye
 * height, feet span, forearm angle, shoulder ratio, neck shift) ignore weakly present landmarks
 * and return false when too little is visible. HandHeight turns frames into a torso-scaled
 * hand-height series. AddressFromMotion and LeadLeftFromSwing read that series, and HandSegSeries
 * builds a forearm-angle series. Keyframes combines both series with the address index to place
 * top, down, impact, follow and finish. Judge then checks one pose for a given Kind and returns a
 * Verdict with a Korean reason string.
 */
using System.Collections.Generic;
using OpenCVForUnityExample.DnnModel;
using UnityEngine;

namespace TalvaTo.HighSpeedCapture
{
    // MediaPipe 33 관절로 스윙 키프레임 검증.
    //
    //   손(hand)  = 손목(15,16) ∪ 손가락 끝(17~22) 중심
    //   하박(lower arm) = 팔꿈치(13,14)·손목(15,16)
    public static class BodyKeyframeRules
    {
        /// <summary>
        /// Presence cutoff used by Mid, EyeY, FeetX and both forearm-angle helpers. A landmark must
        /// exceed it to count.
        /// </summary>
        const float PRES = 0.4f;

        // ---------------- 기본 치수 ----------------

        // 손 중심: 손목 + 손가락(인덱스·새끼·엄지). presence 낮은 점은 뺀다.
        public static bool HandCenter(MediaPipePoseEstimator.ScreenLandmark[] lm, out Vector2 h)
        {
            h = Vector2.zero;
            if (lm == null || lm.Length < 23) return false;
            float sx = 0f, sy = 0f;
            int n = 0;
            // Averages indices 15 to 22 using a stricter 0.5 presence cut than PRES. For example,
            // if only 15 at (100,200) and 17 at (110,210) pass, h is (105,205).
            for (int i = 15; i <= 22; i++)
            {
                if (lm[i].presence <= 0.5f) continue;
                sx += lm[i].x; sy += lm[i].y; n++;
            }
            if (n == 0) return false;
            h = new Vector2(sx / n, sy / n);
            return true;
        }

        /// <summary>
        /// Midpoint of two landmarks. Fails if either index is out of range or either presence is
        /// at or below PRES. Used here for the shoulder (11,12), hip (23,24) and feet (27,28)
        /// centres.
        /// </summary>
        static bool Mid(MediaPipePoseEstimator.ScreenLandmark[] lm, int a, int b, out Vector2 p)
        {
            p = Vector2.zero;
            if (lm == null || lm.Length <= System.Math.Max(a, b)) return false;
            if (lm[a].presence <= PRES || lm[b].presence <= PRES) return false;
            p = new Vector2((lm[a].x + lm[b].x) * 0.5f, (lm[a].y + lm[b].y) * 0.5f);
            return true;
        }

        // 눈 높이의 Y. 눈이 안 잡히면 코.
        public static bool EyeY(MediaPipePoseEstimator.ScreenLandmark[] lm, out float y)
        {
            y = 0f;
            if (lm == null || lm.Length < 7) return false;
            float s = 0f; int n = 0;
            // Averages y over landmarks 1 to 6. Landmark 0 stands in only when none of them pass.
            for (int i = 1; i <= 6; i++)
            {
                if (lm[i].presence <= PRES) continue;
                s += lm[i].y; n++;
            }
            if (n == 0)
            {
                if (lm[0].presence > PRES) { y = lm[0].y; return true; }
                return false;
            }
            y = s / n;
            return true;
        }

        // 발(27~32)의 X 범위.
        public static bool FeetX(MediaPipePoseEstimator.ScreenLandmark[] lm, out float xMin, out float xMax)
        {
            // The bounds start inverted, so with no visible foot xMax stays below xMin and the
            // method returns false. A single visible foot also returns false because xMax then
            // equals xMin.
            xMin = float.MaxValue; xMax = float.MinValue;
            if (lm == null || lm.Length < 33) return false;
            int[] ids = { 27, 28, 29, 30, 31, 32 };
            foreach (int i in ids)
            {
                if (lm[i].presence <= PRES) continue;
                if (lm[i].x < xMin) xMin = lm[i].x;
                if (lm[i].x > xMax) xMax = lm[i].x;
            }
            return xMax > xMin;
        }

        // 손선분: 두 하박(팔꿈치→손목) 단위벡터 합의 방향, 화면 세로축 기준 각도(도).
        // 선행팔이 오른쪽이면 부호를 뒤집는다.
        public static bool HandSegmentDeg(MediaPipePoseEstimator.ScreenLandmark[] lm, bool leadArmLeft, out float deg)
        {
            deg = 0f;
            if (lm == null || lm.Length < 17) return false;
            Vector2 sumUnit = Vector2.zero;
            int used = 0;
            // Each forearm is reduced to a unit vector, so a longer arm in the image doesn't
            // outweigh the other. Forearms shorter than 4 units are skipped.
            for (int i = 0; i < 2; i++)
            {
                int elbow = i == 0 ? 13 : 14;
                int wrist = i == 0 ? 15 : 16;
                if (lm[elbow].presence <= PRES || lm[wrist].presence <= PRES) continue;
                float dx = lm[wrist].x - lm[elbow].x;
                float dy = lm[wrist].y - lm[elbow].y;
                Vector2 v = new Vector2(dx, dy);
                if (v.magnitude < 4f) continue;
                sumUnit += v.normalized;
                used++;
            }
            // Fails when the two unit vectors nearly cancel, since the summed direction is then
            // undefined.
            if (used == 0 || sumUnit.magnitude < 1e-3f) return false;
            // Atan2(x, y) measures from the downward screen axis: a forearm pointing straight down
            // gives 0°, pointing right +90°, pointing left -90°. The sign flip when the right arm
            // leads makes both handedness cases read alike.
            deg = Mathf.Atan2(sumUnit.x, sumUnit.y) * Mathf.Rad2Deg;
            if (!leadArmLeft) deg = -deg;
            return true;
        }

        // 손선분의 절대 이미지 각도(도, atan2(dy, dx), -180~180). 좌우 정규화를 하지 않는다.
        public static bool HandSegmentImageDeg(MediaPipePoseEstimator.ScreenLandmark[] lm, out float deg)
        {
            deg = 0f;
            if (lm == null || lm.Length < 17) return false;
            Vector2 sumUnit = Vector2.zero;
            int used = 0;
            for (int i = 0; i < 2; i++)
            {
                int elbow = i == 0 ? 13 : 14;
                int wrist = i == 0 ? 15 : 16;
                if (lm[elbow].presence <= PRES || lm[wrist].presence <= PRES) continue;
                float dx = lm[wrist].x - lm[elbow].x;
                float dy = lm[wrist].y - lm[elbow].y;
                Vector2 v = new Vector2(dx, dy);
                if (v.magnitude < 4f) continue;
                sumUnit += v.normalized;
                used++;
            }
            if (used == 0 || sumUnit.magnitude < 1e-3f) return false;
            // Unlike HandSegmentDeg, this is measured from the +x axis: pointing right is 0° and
            // pointing down (+y) is 90°.
            deg = Mathf.Atan2(sumUnit.y, sumUnit.x) * Mathf.Rad2Deg;
            return true;
        }

        // 좌우 어깨 x 거리 ÷ 어깨 중심-엉덩이 중심 거리.
        public static bool ShoulderRatio(MediaPipePoseEstimator.ScreenLandmark[] lm, out float ratio)
        {
            ratio = 0f;
            Vector2 shoulders, hips;
            // For example, shoulders 80 apart in x with a 100-long shoulder-to-hip centre distance
            // give 0.8. Narrower shoulders in the image lower the ratio.
            if (!Mid(lm, 11, 12, out shoulders) || !Mid(lm, 23, 24, out hips)) return false;
            float torso = Vector2.Distance(shoulders, hips);
            // A torso under 4 units is rejected rather than divided by.
            if (torso < 4f) return false;
            ratio = Mathf.Abs(lm[11].x - lm[12].x) / torso;
            return true;
        }

        // 창(lo~hi) 안 샘플이 3개 이상이면 그 중앙값, 아니면 전체 중앙값으로 정면 여부를 본다.
        public static bool FaceOn(List<Frame> frames, int lo, int hi, out float ratio)
        {
            ratio = 0f;
            if (frames == null) return false;
            List<float> winVals = new List<float>();
            List<float> allVals = new List<float>();
            foreach (Frame f in frames)
            {
                if (!ShoulderRatio(f.lm, out float r)) continue;
                allVals.Add(r);
                if (f.idx >= lo && f.idx <= hi) winVals.Add(r);
            }
            // For example, with only 2 samples in the window, the median over every frame's ratio
            // is used instead.
            List<float> chosen = winVals.Count >= 3 ? winVals : allVals;
            if (chosen.Count == 0) return false;
            chosen.Sort();
            // Takes the upper median for even counts, so for 4 sorted values index 2 is used.
            ratio = chosen[chosen.Count / 2];
            // ratio is still written out when the result is false.
            return ratio >= 0.5f;
        }

        /// <summary>
        /// Single-frame variant with no median and the same 0.5 cutoff.
        /// </summary>
        public static bool FaceOn(MediaPipePoseEstimator.ScreenLandmark[] lm, out float ratio)
            => ShoulderRatio(lm, out ratio) && ratio >= 0.5f;

        // 목 위치 변화(도).
        public static bool NeckShiftDeg(MediaPipePoseEstimator.ScreenLandmark[] lmAddr,
                                 MediaPipePoseEstimator.ScreenLandmark[] lmImp, out float deg)
        {
            deg = 0f;
            Vector2 shA, shI;
            if (!Mid(lmAddr, 11, 12, out shA) || !Mid(lmImp, 11, 12, out shI)) return false;
            Vector2 hip;
            // The pivot is the address feet centre, or the address hip centre when the feet aren't
            // visible. Both shoulder vectors share this address pivot, so only movement of the
            // shoulder centre changes the angle.
            if (!Mid(lmAddr, 27, 28, out hip) && !Mid(lmAddr, 23, 24, out hip)) return false;
            Vector2 va = shA - hip, vi = shI - hip;
            if (va.magnitude < 4f || vi.magnitude < 4f) return false;
            // Gives the unsigned angle between the two vectors. For example, a 5-unit move at
            // right angles to a 100-unit vector gives about 2.9°.
            deg = Mathf.Abs(Vector2.SignedAngle(va, vi));
            return true;
        }

        // 손 높이 = (엉덩이 중심 y 의 ±2 프레임 중앙값 - 손 중심 y) ÷ 몸통 길이(어깨-엉덩이 y 거리 중앙값).
        public static Dictionary<int, float> HandHeight(List<Frame> frames)
        {
            List<int> idx = new List<int>();
            List<float> hy = new List<float>(), shY = new List<float>(), hipY = new List<float>();
            if (frames != null)
            {
                // Sorts the caller's list in place by frame index, so the neighbour window below
                // runs over kept samples in frame order.
                frames.Sort((a, b) => a.idx.CompareTo(b.idx));
                foreach (Frame f in frames)
                {
                    var lm = f.lm;
                    // Frames missing shoulders, hips or a hand are dropped entirely, so the ±2
                    // window counts kept samples and may span more than 2 frame indices.
                    if (lm == null || lm.Length < 33) continue;
                    if (!Mid(lm, 11, 12, out Vector2 sh)) continue;
                    if (!Mid(lm, 23, 24, out Vector2 hip)) continue;
                    if (!HandCenter(lm, out Vector2 h)) continue;
                    idx.Add(f.idx);
                    hy.Add(h.y); shY.Add(sh.y); hipY.Add(hip.y);
                }
            }
            var empty = new Dictionary<int, float>();
            // Fewer than 6 usable frames yield an empty map. Keyframes then returns false and
            // AddressFromMotion returns -1.
            if (idx.Count < 6) return empty;
            List<float> body = new List<float>();
            for (int i = 0; i < idx.Count; i++) body.Add(Mathf.Abs(hipY[i] - shY[i]));
            body.Sort();
            // Torso length is a median over all kept frames, giving one scale for the whole clip.
            float bodyRef = body[body.Count / 2];
            if (bodyRef < 1f) return empty;
            var result = new Dictionary<int, float>();
            var hipWin = new List<float>();
            for (int i = 0; i < idx.Count; i++)
            {
                hipWin.Clear();
                for (int j = Mathf.Max(0, i - 2); j <= Mathf.Min(idx.Count - 1, i + 2); j++)
                    hipWin.Add(hipY[j]);
                hipWin.Sort();
                // Positive when the hand is above the smoothed hip line, measured in torso units.
                // For example, hip y 500, hand y 300 and bodyRef 200 give 1.0.
                result[idx[i]] = (hipWin[hipWin.Count / 2] - hy[i]) / bodyRef;
            }
            return result;
        }

        // 처음 3개 샘플의 중앙값을 기준으로, 기준 + 0.35 를 처음 넘는 프레임 이전에서
        // 기준 + 0.08 이하인 프레임들의 중앙 프레임.
        public static int AddressFromMotion(Dictionary<int, float> r)
        {
            if (r == null || r.Count == 0) return -1;
            List<int> idx = new List<int>(r.Keys); idx.Sort();
            List<float> vals = new List<float>();
            for (int i = 0; i < Mathf.Min(3, idx.Count); i++) vals.Add(r[idx[i]]);
            vals.Sort();
            // The baseline is the median of up to the first three values by frame index.
            float baseV = vals[vals.Count / 2];
            // top is the first frame whose height is 0.35 torso above the baseline. If there is
            // none, the first frame is returned as the address.
            int top = -1;
            foreach (int i in idx)
                if (r[i] >= baseV + 0.35f) { top = i; break; }
            if (top < 0) return idx[0];
            var setupCands = new List<int>();
            foreach (int i in idx)
            {
                if (i >= top) break;
                // For example, with baseline 0.1, frames before top with height at most 0.18
                // qualify, and the middle one by position is chosen.
                if (r[i] <= baseV + 0.08f) setupCands.Add(i);
            }
            if (setupCands.Count == 0) return idx[0];
            return setupCands[setupCands.Count / 2];
        }

        // 어드레스 뒤 손 높이 정점(reversal)을 찾고, 그 뒤 최저점→반등 지점의 손 x 이동으로
        // 선행팔 방향을 정한다. 이동이 몸통 길이의 15% 미만이면 어드레스→정점 이동을 쓰고,
        // 그것도 부족하면 fallback.
        public static bool LeadLeftFromSwing(List<Frame> frames, Dictionary<int, float> r,
                                              int addrIdx, bool fallback)
        {
            if (frames == null || r == null || r.Count == 0) return fallback;
            List<int> idx = new List<int>(r.Keys); idx.Sort();
            // The baseline is the height at the last sampled frame at or before addrIdx, or the
            // first sample when addrIdx precedes them all.
            float baseVal = float.NaN;
            foreach (int i in idx)
            {
                if (i > addrIdx) break;
                baseVal = r[i];
            }
            if (float.IsNaN(baseVal)) baseVal = r[idx[0]];

            int reversal = -1;
            float best = float.MinValue;
            // Tracks the running maximum after address. It stops once the maximum has risen 0.35
            // above the baseline and a later value falls more than 0.3 below it, so later rises
            // aren't considered.
            foreach (int i in idx)
            {
                if (i <= addrIdx) continue;
                if (r[i] > best) { best = r[i]; reversal = i; }
                else if (best >= baseVal + 0.35f && r[i] < best - 0.3f) break;
            }
            Frame af = default, rf = default;
            bool haveR = false;
            foreach (Frame f in frames)
            {
                if (f.idx == addrIdx) af = f;
                if (f.idx == reversal) { rf = f; haveR = true; }
            }
            // When no frame has exactly addrIdx, the first frame in list order at or after it is
            // used.
            if (af.lm == null)
            {
                foreach (Frame f in frames)
                    if (f.idx >= addrIdx) { af = f; break; }
            }
            if (af.lm == null || !haveR) return fallback;
            if (!HandCenter(af.lm, out Vector2 addrHand) || !HandCenter(rf.lm, out Vector2 topHand))
                return fallback;

            // 어드레스의 어깨-엉덩이 중심 거리를 기준 길이로 쓴다.
            if (!Mid(af.lm, 11, 12, out Vector2 shAddr) || !Mid(af.lm, 23, 24, out Vector2 hipAddr))
                return fallback;
            // torso scales the 15% x-travel thresholds below.
            float torso = Vector2.Distance(shAddr, hipAddr);

            if (reversal > 0)
            {
                // After the peak, follows the height down to its lowest point and stops once it
                // climbs 0.5 above that. rise is the first frame after the low that reaches low +
                // 0.5.
                int low = -1;
                float lowVal = float.MaxValue;
                foreach (int i in idx)
                {
                    if (i <= reversal) continue;
                    if (r[i] < lowVal) { lowVal = r[i]; low = i; }
                    else if (r[i] >= lowVal + 0.5f) break;
                }
                int rise = -1;
                if (low > 0)
                {
                    foreach (int i in idx)
                        if (i > low && r[i] >= lowVal + 0.5f) { rise = i; break; }
                }
                MediaPipePoseEstimator.ScreenLandmark[] lowLm = null, riseLm = null;
                if (rise > 0)
                {
                    foreach (Frame f in frames)
                    {
                        if (f.idx == low) lowLm = f.lm;
                        if (f.idx == rise) riseLm = f.lm;
                    }
                }
                if (lowLm != null && riseLm != null &&
                    HandCenter(lowLm, out Vector2 lowHand) && HandCenter(riseLm, out Vector2 riseHand) &&
                    Mathf.Abs(riseHand.x - lowHand.x) >= 0.15f * torso)
                {
                    // Hands moving right from the low to the rise mean a left lead arm. For
                    // example, torso 200 needs at least 30 units of x travel.
                    return riseHand.x > lowHand.x;
                }
            }

            // Second rule: hands at the peak lying left of address mean a left lead arm. Travel
            // under 15% of torso leaves the decision to fallback.
            if (Mathf.Abs(topHand.x - addrHand.x) < 0.15f * torso) return fallback;
            return topHand.x < addrHand.x;
        }

        // ---------------- 방향 전환점 ----------------

        // {프레임 → 손선분 각도} 시계열.
        public static Dictionary<int, float> HandSegSeries(List<Frame> frames, bool leadArmLeft)
        {
            // Frames whose forearm angle can't be computed are absent from the map rather than
            // stored as zero.
            var result = new Dictionary<int, float>();
            if (frames == null) return result;
            foreach (Frame f in frames)
            {
                if (HandSegmentDeg(f.lm, leadArmLeft, out float seg)) result[f.idx] = seg;
            }
            return result;
        }

        public static bool Keyframes(Dictionary<int, float> r, int addrIdx,
            out int top, out int down, out int impact, out int follow, out int finish)
        {
            // Height-only path: with no angle series, impact isn't refined and down and follow
            // come from height alone.
            return Keyframes(r, addrIdx, null, 0, out top, out down, out impact, out follow, out finish);
        }

        // r: 손 높이 시계열, handSeg(선택): 손선분 시계열, win: 임팩트 보정 창(프레임).
        public static bool Keyframes(Dictionary<int, float> r, int addrIdx,
            Dictionary<int, float> handSeg, int win,
            out int top, out int down, out int impact, out int follow, out int finish)
        {
            // All outputs start at -1. A true return guarantees top and impact, while down, follow
            // and finish may still be -1.
            top = down = impact = follow = finish = -1;
            if (r == null || r.Count < 6) return false;
            List<int> idx = new List<int>(r.Keys); idx.Sort();

            // 셋업 기준값: 어드레스까지 마지막 3개의 중앙값.
            var pre = new List<float>();
            foreach (int i in idx) if (i <= addrIdx) pre.Add(r[i]);
            float setupBase;
            if (pre.Count == 0) setupBase = r[idx[0]];
            else
            {
                // For example, pre heights 0.1, 0.3, 0.2, 0.15 use the last three (0.3, 0.2,
                // 0.15), whose median is 0.2.
                List<float> last3 = pre.GetRange(Mathf.Max(0, pre.Count - 3),
                    Mathf.Min(3, pre.Count));
                last3.Sort();
                setupBase = last3[last3.Count / 2];
            }
            const float band = 0.35f;
            bool rearedC = false;
            float peak = float.MinValue, valley = float.MaxValue;
            int vi = -1;
            // Works in three phases over frames after address. It first waits for a 0.35 rise,
            // then tracks the peak until the height drops back near setup, then follows that
            // valley down until it rebounds 0.3.
            foreach (int i in idx)
            {
                if (i <= addrIdx) continue;
                float v = r[i];
                if (!rearedC)
                {
                    // 셋업 기준보다 band 이상 올라가면 백스윙 진입.
                    if (v >= setupBase + band) rearedC = true;
                    continue;
                }
                if (vi < 0)
                {
                    // 정점 이후 셋업 수준(정점 높이의 30%, 최소 0.15)으로 내려온 시점.
                    if (v > peak) peak = v;
                    // For example, with setupBase 0 and peak 1.0, the valley starts once height is
                    // at most 0.3. With peak 0.4, the 0.15 floor applies.
                    if (peak >= setupBase + band &&
                        v <= setupBase + Mathf.Max(0.15f, 0.3f * (peak - setupBase)))
                    { vi = i; valley = v; }
                }
                else
                {
                    // 최저점을 따라가다가 0.3 이상 다시 오르면 멈춘다.
                    if (v < valley - 0.001f) { valley = v; vi = i; }
                    else if (v >= valley + 0.3f) break;
                }
            }
            if (vi < 0) return false;

            // vi 이전 최고점.
            int above = -1;
            // topVal is the maximum strictly between address and the valley frame.
            float topVal = float.MinValue;
            foreach (int i in idx)
            {
                if (i <= addrIdx || i >= vi) continue;
                if (r[i] > topVal) { topVal = r[i]; above = i; }
            }
            if (above < 0) return false;

            // 임팩트 = 최고점 이후 최저점 부근(+0.04)에 처음 닿는 프레임.
            foreach (int i in idx)
            {
                if (i <= above) continue;
                // impact is the first frame after that maximum within 0.04 of the valley, so a
                // flat bottom resolves to its first frame.
                if (r[i] <= valley + 0.04f) { impact = i; break; }
            }
            if (impact < 0) return false;

            // 탑 = 최고점 -0.05 이내에 처음 닿는 프레임.
            foreach (int i in idx)
            {
                if (i <= addrIdx || i >= impact) continue;
                // top is the first frame within 0.05 of the maximum, not necessarily the maximum
                // itself.
                if (r[i] >= topVal - 0.05f) { top = i; break; }
            }
            if (top < 0) return false;

            // 손선분이 음수에서 양수로 넘어가는 프레임(0 에 더 가까운 쪽)으로 임팩트를 보정한다.
            // 없으면 |손선분| <= 8° 인 첫 프레임.
            if (handSeg != null && handSeg.Count > 0)
            {
                // The search covers frames after top from impact - w to impact + 3w. For example,
                // win 2 searches impact-2 through impact+6.
                int w = Mathf.Max(1, win);
                float impVal = r[impact];
                int prev = -1;
                float prevSeg = 0f;
                int cross = -1;
                int nearZero = -1;
                foreach (int i in idx)
                {
                    if (i <= top || i < impact - w) continue;
                    if (i > impact + 3 * w) break;
                    if (!handSeg.TryGetValue(i, out float seg)) continue;
                    // A frame with hands more than 0.5 above the impact height resets the pair, so
                    // no crossing is taken across it.
                    if (r[i] > impVal + 0.5f) { prev = -1; continue; }
                    if (prev >= 0 && prevSeg < 0f && seg >= 0f && i - prev <= 3 * w)
                    {
                        // Interpolates where zero falls. prevSeg -6 and seg 2 give 0.75, so i is
                        // chosen; prevSeg -2 and seg 6 give 0.25, so prev is chosen.
                        cross = prevSeg / (prevSeg - seg) < 0.5f ? prev : i;
                        break;
                    }
                    if (nearZero < 0 && Mathf.Abs(seg) <= 8f) nearZero = i;
                    prev = i;
                    prevSeg = seg;
                }
                if (cross < 0) cross = nearZero;
                // With neither a crossing nor a near-zero frame, the height-based impact stays.
                if (cross > 0) impact = cross;
            }

            // 다운: 탑~임팩트 사이 손선분 -90~-10° 중 -50° 에 가장 가까운 프레임.
            float best = float.MaxValue;
            if (handSeg != null && handSeg.Count > 0)
            {
                foreach (int i in idx)
                {
                    if (i <= top || i >= impact) continue;
                    if (!handSeg.TryGetValue(i, out float seg)) continue;
                    // Only angles from -90° to -10° between top and impact qualify, and the one
                    // nearest -50° wins.
                    if (seg < -90f || seg > -10f) continue;
                    float d = Mathf.Abs(seg + 50f);
                    if (d < best) { best = d; down = i; }
                }
            }
            if (down < 0)
            {
                // Without an angle match, down is the frame whose height is closest to a quarter
                // of the way from impact up to top. For example, impact 0.1 and top 1.3 target
                // 0.4.
                float mid = r[impact] + 0.25f * (r[top] - r[impact]);
                best = float.MaxValue;
                foreach (int i in idx)
                {
                    if (i <= top || i >= impact) continue;
                    float d = Mathf.Abs(r[i] - mid);
                    if (d < best) { best = d; down = i; }
                }
            }

            float finVal = float.MinValue;
            foreach (int i in idx) if (i > impact && r[i] > finVal) finVal = r[i];
            // The post-impact maximum must be at least 0.5 above impact. Otherwise true is
            // returned with finish and follow left at -1.
            if (finVal < r[impact] + 0.5f) return true;
            // finish is the first post-impact frame within 0.12 of that maximum.
            foreach (int i in idx)
                if (i > impact && r[i] >= finVal - 0.12f) { finish = i; break; }
            if (finish < 0) return true;

            // 팔로우: 임팩트~피니시 사이 손선분 30~100° 중 70° 에 가장 가까운 프레임.
            best = float.MaxValue;
            // follow takes the angle nearest 70° among frames from 30° to 100° strictly between
            // impact and finish. Otherwise it falls back to the height a quarter of the way from
            // impact to finish.
            if (handSeg != null && handSeg.Count > 0)
            {
                foreach (int i in idx)
                {
                    if (i <= impact || i >= finish) continue;
                    if (!handSeg.TryGetValue(i, out float seg)) continue;
                    if (seg < 30f || seg > 100f) continue;
                    float d = Mathf.Abs(seg - 70f);
                    if (d < best) { best = d; follow = i; }
                }
            }
            if (follow < 0)
            {
                float mid = r[impact] + 0.25f * (r[finish] - r[impact]);
                best = float.MaxValue;
                foreach (int i in idx)
                {
                    if (i <= impact || i >= finish) continue;
                    float d = Mathf.Abs(r[i] - mid);
                    if (d < best) { best = d; follow = i; }
                }
            }
            return true;
        }

        // ---------------- 판정 ----------------

        public static Verdict Judge(Kind kind, MediaPipePoseEstimator.ScreenLandmark[] lmAddr,
            MediaPipePoseEstimator.ScreenLandmark[] lm,
            bool faceOn, bool clubFound, float headX, float headY, bool leadArmLeft,
            out string reason, out float handSegDeg)
        {
            reason = "";
            handSegDeg = float.NaN;
            // Checks run in order: face-on, then a full landmark set, then the club. handSegDeg is
            // filled before the club check, so it is reported even when the club is missing.
            if (!faceOn)
            {
                reason = "정면 촬영이 아니라 판정할 수 없습니다. 카메라를 골퍼 정면에 놓아 주세요.";
                return Verdict.Fail;
            }
            if (lm == null || lm.Length < 33)
            {
                reason = "이 구간에서 몸이 잡히지 않아 판정할 수 없습니다.";
                return Verdict.Fail;
            }
            if (HandSegmentDeg(lm, leadArmLeft, out float seg)) handSegDeg = seg;

            if (!clubFound)
            {
                reason = "이 구간에서 클럽을 찾지 못했습니다.";
                return Verdict.Fail;
            }
            switch (kind)
            {
                case Kind.Address:
                {
                    if (!HandCenter(lm, out Vector2 hand) || !FeetX(lm, out float xMin, out float xMax))
                    { reason = "손·발을 잡지 못해 판정할 수 없습니다."; return Verdict.Fail; }
                    // Allows 10% of the feet span on each side. For example, feet from 300 to 500
                    // accept x from 280 to 520.
                    float m = 0.10f * (xMax - xMin);
                    if (hand.x < xMin - m || hand.x > xMax + m)
                    {
                        reason = "어드레스에서 손이 양발 사이에 있지 않습니다(본 검출 오류). 다시 촬영해 주세요.";
                        return Verdict.Fail;
                    }
                    // A hand outside the feet gives Fail, while a club head outside them gives
                    // Abnormal.
                    if (headX < xMin - m || headX > xMax + m)
                    {
                        reason = "스타트 전에 이미 스윙이 시작돼 클럽 헤드가 양발 밖에 있습니다.";
                        return Verdict.Abnormal;
                    }
                    reason = "어드레스: 손이 양발 사이, 헤드가 발 사이 — 정상.";
                    return Verdict.Ok;
                }
                case Kind.Top:
                case Kind.Finish:
                {
                    if (!HandCenter(lm, out Vector2 hand) || !EyeY(lm, out float eyeY))
                    { reason = "손·눈을 잡지 못해 판정할 수 없습니다."; return Verdict.Fail; }
                    // Smaller y is higher on screen, so ok means hands at or above eye level.
                    bool ok = hand.y <= eyeY;
                    reason = kind == Kind.Top
                        ? (ok ? "탑: 손이 눈 높이 이상 — 정상." : "탑에서 손이 눈 높이 아래입니다. 백스윙을 더 올려 주세요.")
                        : (ok ? "피니시: 손이 눈 높이를 지남 — 정상." : "피니시에서 손이 눈 높이 아래에서 멈췄습니다.");
                    if (!ok) return Verdict.Abnormal;
                    return Verdict.Ok;
                }
                case Kind.Down:
                    if (float.IsNaN(handSegDeg))
                    { reason = "팔을 잡지 못해 손선분 각도를 낼 수 없습니다."; return Verdict.Fail; }
                    if (!ClubHorizontal(lm, headX, headY))
                    {
                        reason = "다운스윙에서 클럽이 지면과 수평인 순간을 잡지 못했습니다(검출된 클럽이 수평이 아님).";
                        return Verdict.Fail;
                    }
                    // The range is inclusive at both ends: -10° passes and -41° is Abnormal.
                    if (handSegDeg >= -40f && handSegDeg <= -10f)
                    {
                        reason = string.Format("다운: 클럽 수평 시점의 손선분 {0:F0}° (정상 −40~−10)", handSegDeg);
                        return Verdict.Ok;
                    }
                    reason = string.Format("다운스윙 때 손선분이 {0:F0}° 입니다(정상 −40~−10). 클럽이 수평일 때 손이 아직 높습니다.", handSegDeg);
                    return Verdict.Abnormal;
                case Kind.Impact:
                if (!NeckShiftDeg(lmAddr, lm, out float shift))
                { reason = "어드레스·임팩트의 목 위치를 잡지 못해 판정할 수 없습니다."; return Verdict.Fail; }
                // Exactly 3° still passes.
                if (shift <= 3f)
                {
                    reason = string.Format("임팩트: 목 변이 {0:F1}° (정상 3° 이내)", shift);
                    return Verdict.Ok;
                }
                reason = string.Format("임팩트 때 목이 어드레스보다 {0:F1}° 틀어졌습니다(정상 3° 이내).", shift);
                return Verdict.Abnormal;
                case Kind.Follow:
                    if (float.IsNaN(handSegDeg))
                    { reason = "팔을 잡지 못해 손선분 각도를 낼 수 없습니다."; return Verdict.Fail; }
                    if (!ClubHorizontal(lm, headX, headY))
                    {
                        reason = "팔로우에서 클럽이 지면과 수평인 순간을 잡지 못했습니다(검출된 클럽이 수평이 아님).";
                        return Verdict.Fail;
                    }
                    // The lower bound is exclusive: 60° is Abnormal, while 60.1° and 90° pass.
                    if (handSegDeg > 60f && handSegDeg <= 90f)
                    {
                        reason = string.Format("팔로우: 클럽 수평 시점의 손선분 {0:F0}° (정상 60.1~90)", handSegDeg);
                        return Verdict.Ok;
                    }
                    reason = string.Format("팔로우 때 손선분이 {0:F0}° 입니다(정상 60.1~90). 클럽이 수평일 때 손이 낮습니다.", handSegDeg);
                    return Verdict.Abnormal;
            }
            reason = "판정 규칙 없음";
            return Verdict.Fail;
        }

        public static bool ClubHorizontal(MediaPipePoseEstimator.ScreenLandmark[] lm,
                                   float headX, float headY)
        {
            if (!HandCenter(lm, out Vector2 hand)) return false;
            float dx = headX - hand.x, dy = headY - hand.y;
            float len = Mathf.Sqrt(dx * dx + dy * dy);
            if (len < 1f) return false;
            // The hand-to-head line counts as horizontal when its vertical share is at most half
            // its length, that is, within 30° of horizontal. For example, dx 80 and dy 40 give
            // 0.447 and pass.
            return Mathf.Abs(dy) / len <= 0.5f;
        }

        /// <summary>
        /// Any value other than Ok or Abnormal maps to "fail".
        /// </summary>
        public static string VerdictName(Verdict v)
        {
            switch (v)
            {
                case Verdict.Ok: return "ok";
                case Verdict.Abnormal: return "abnormal";
                default: return "fail";
            }
        }

        /// <summary>
        /// One analysed frame: its index in the clip and its landmark array, which the helpers
        /// accept as null.
        /// </summary>
        public struct Frame
        {
            public int idx;
            public MediaPipePoseEstimator.ScreenLandmark[] lm;
        }

        /// <summary>
        /// Keyframe kinds in swing order. Judge's switch has a case for each.
        /// </summary>
        public enum Kind
        {
            Address = 0,
            Top = 1,
            Down = 2,
            Impact = 3,
            Follow = 4,
            Finish = 5,
        }

        /// <summary>
        /// Fail means the pose couldn't be judged; Abnormal means it was judged and fell outside
        /// the expected range.
        /// </summary>
        public enum Verdict
        {
            Ok = 0,
            Abnormal = 1,
            Fail = 2,
        }
    }
}
