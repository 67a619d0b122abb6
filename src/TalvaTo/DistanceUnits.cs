using HutongGames.PlayMaker;

namespace TalvaTo
{
    /// <summary>
    /// PlayMaker 글로벌 변수 speedUnit(true=야드, false=미터)을 기준으로
    /// 거리 라벨·값을 변환하는 헬퍼. SimRange 내부는 항상 미터로 두고,
    /// 표시 시점에만 본 클래스를 거쳐 단위·값을 동적으로 결정한다.
    /// </summary>
    public static class DistanceUnits
    {
        /// <summary>
        /// 1 m = 1.093613 yd, so 150 m shows as about 164.0 yds.
        /// </summary>
        public const float YardsPerMeter = 1.093613f;

        private static PlayMakerGlobals _globals;
        private static FsmBool _speedUnit;

        /// <summary>현재 단위가 야드인가? (speedUnit == true)</summary>
        public static bool IsYard
        {
            get
            {
                var g = PlayMakerGlobals.Instance;
                if (g == null) return false;
                // The speedUnit lookup is cached and repeated only when the PlayMakerGlobals
                // instance changes.
                if (g != _globals)
                {
                    _globals = g;
                    _speedUnit = g.Variables.FindFsmBool("speedUnit");
                }
                // A missing globals instance or variable falls back to metres.
                return _speedUnit != null && _speedUnit.Value;
            }
        }

        /// <summary>Tensor 대시보드/셀 표시용 단위 라벨</summary>
        public static string Label => IsYard ? "yds" : "m";

        /// <summary>미터 → 현재 설정의 표시 단위값(야드 또는 미터)</summary>
        public static float FromMeters(float meters) => IsYard ? meters * YardsPerMeter : meters;
    }
}
