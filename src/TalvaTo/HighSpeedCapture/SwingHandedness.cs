using HutongGames.PlayMaker;
using UnityEngine;

namespace TalvaTo.HighSpeedCapture
{
    /// <summary>
    /// 스윙 손잡이(왼손/오른손) 판정.
    /// PlayMaker 전역 bool "Hand"(true = 오른손)를 우선 사용하고, 없으면 PlayerPrefs
    /// ("DefaultClub_HandType", "Handed")로 보완한다. 결과는 "Hand" 값이 바뀔 때까지 캐시한다.
    /// </summary>
    public static class SwingHandedness
    {
        /// <summary>테스트용 강제 값(null이면 자동 판정).</summary>
        static bool? _override;
        /// <summary>
        /// Set the first time a mismatch is seen and never cleared except by ResetForTest.
        /// </summary>
        static bool _warned;            // PlayMaker와 PlayerPrefs 값 불일치 1회 표시
        static bool? _cached;       // 마지막 판정 결과
        static bool? _cachedHand;   // 캐시 당시의 "Hand" 기반 값
        static FsmBool _handVar;    // FindFsmBool("Hand") 결과(null = 미조회)

        /// <summary>테스트용 강제 값. 설정 시 캐시를 비운다.</summary>
        public static bool? Override
        {
            get { return _override; }
            set { _override = value; _cached = null; }
        }
        /// <summary>캐시 무효화(손잡이 설정이 바뀐 뒤 호출).</summary>
        public static void Invalidate() { _cached = null; _cachedHand = null; }

        /// <summary>왼손잡이 여부.</summary>
        public static bool IsLefty
        {
            get
            {
                if (_override.HasValue) return _override.Value;
                bool? handNow = HandNow();
                // Returns the cache only while the live "Hand" value equals the one seen when it
                // was cached; a change forces Resolve again.
                if (_cached.HasValue && handNow == _cachedHand) return _cached.Value;
                bool resolved = Resolve();
                _cached = resolved;
                _cachedHand = handNow;
                return resolved;
            }
        }

        /// <summary>리드 팔이 왼팔인지(오른손잡이).</summary>
        public static bool LeadArmLeft
        {
            get { return !IsLefty; }
        }

        /// <summary>PlayMaker "Hand" 기반 왼손 여부(전역/변수가 없거나 조회 실패면 null).</summary>
        static bool? HandNow()
        {
            try
            {
                if (_handVar == null)
                {
                    PlayMakerGlobals g = PlayMakerGlobals.Instance;
                    if (g == null || g.Variables == null) return null;
                    // The FsmBool reference is cached, so later reads see the current value
                    // without looking it up again.
                    _handVar = g.Variables.FindFsmBool("Hand");
                    if (_handVar == null) return null;
                }
                // "Hand" true means right-handed, so it is negated to give the lefty value.
                return !_handVar.Value;
            }
            catch { _handVar = null; return null; }
        }

        static bool Resolve()
        {
            bool? fsm = FromPlayMaker();
            bool? prefs = FromPrefs();
            if (fsm.HasValue && prefs.HasValue && fsm.Value != prefs.Value && !_warned)
            {
                _warned = true;
            }
            // When both sources are present and disagree, PlayMaker wins.
            if (fsm.HasValue) return fsm.Value;        // PlayMaker 우선
            // With no source at all, the result defaults to right-handed.
            return prefs.HasValue && prefs.Value;      // 없으면 PlayerPrefs
        }

        static bool? FromPlayMaker()
        {
            return HandNow();
        }

        static bool? FromPrefs()
        {
            // Only the values 1 and 2 count; any other stored value falls through to the "Handed"
            // key.
            if (PlayerPrefs.HasKey("DefaultClub_HandType"))
            {
                int hand = PlayerPrefs.GetInt("DefaultClub_HandType", 0);
                if (hand == 1) return false;                                 // 오른손
                if (hand == 2) return true;                                 // 왼손
            }
            if (PlayerPrefs.HasKey("Handed"))
            {
                // Only the exact string "Left" means left-handed.
                return PlayerPrefs.GetString("Handed") == "Left";
            }
            return null;
        }

        /// <summary>테스트용 상태 초기화.</summary>
        public static void ResetForTest()
        {
            Override = null;
            _warned = false;
            _cached = null;
            _cachedHand = null;
            _handVar = null;
        }
    }
}
