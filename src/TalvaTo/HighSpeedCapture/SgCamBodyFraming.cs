using System.Collections.Generic;

namespace OpenCVForUnity.UnityUtils.Helper
{
    /// <summary>
    /// 라이브 프리뷰의 '몸 전체 프레임 인식' 게이트.
    /// 최근 라이브 샘플(한 프레임에 머리~발이 다 보였던 비율)을 모아 캡처 시작 순간의 통과 여부를 판정하고,
    /// 마지막 판정 결과와 세션 번호(Epoch)를 표시 쪽(KeypointDisplay)에 알려 준다.
    /// </summary>
    public static class SgCamBodyFraming
    {
        const int MaxSamples = 30;
        static readonly Queue<float> s_samples = new Queue<float>();
        static readonly object s_lock = new object();

        /// <summary>판정 결과가 새로 정해질 때마다 1씩 오른다(표시 쪽은 바뀌면 이전 결과를 버린다).</summary>
        public static int Epoch { get; private set; }
        /// <summary>마지막 판정이 실패였는지.</summary>
        public static bool ReadyGateFailed { get; private set; }

        /// <summary>라이브 추론 한 프레임의 결과: 몸이 프레임 안에 보인 비율(0~1).</summary>
        public static void RecordSample(float coverage)
        {
            lock (s_lock)
            {
                s_samples.Enqueue(coverage < 0f ? 0f : (coverage > 1f ? 1f : coverage));
                while (s_samples.Count > MaxSamples) s_samples.Dequeue();
            }
        }

        /// <summary>
        /// 최근 샘플의 평균 비율을 coverage 에, 샘플 수를 samples 에 돌려준다.
        /// 샘플이 minSamples 보다 적으면 측정 없음(coverage 그대로)으로 통과, 아니면 평균 ≥ minCoverage 일 때 통과.
        /// </summary>
        public static bool ReadyGatePass(ref float coverage, ref int samples, float minCoverage, int minSamples)
        {
            lock (s_lock)
            {
                samples = s_samples.Count;
                if (samples < minSamples) return true;
                float sum = 0f;
                foreach (float v in s_samples) sum += v;
                coverage = sum / samples;
                return coverage >= minCoverage;
            }
        }

        /// <summary>판정 결과를 기록하고 새 세션을 연다(샘플은 다음 스윙을 위해 비운다).</summary>
        public static void SetReadyGateResult(bool pass)
        {
            lock (s_lock)
            {
                ReadyGateFailed = !pass;
                Epoch++;
                s_samples.Clear();
            }
        }
    }
}
