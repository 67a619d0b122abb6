using HutongGames.PlayMaker;
using UnityEngine;

namespace TalvaTo
{
    /// Fires the impact Spark effect at the club-ball impact, for the player's own shots.
    ///
    /// Replay: the pose clock crossing the impact time is the impact. Live: the roll angle
    /// crossing IMPACT_ROLL after the upswing has completed, fast enough to be a real strike.
    [DefaultExecutionOrder(120)]
    public sealed class ImpactSpark : MonoBehaviour
    {
        public static bool Enabled = true;
        public static bool Live = true;
        public static float IMPACT_ROLL = 5f;
        public static float LIVE_MAX_PREV = 200f;
        public static float LIVE_MIN_SPEED = 600f;

        /// Diagnostics (not gameplay): how many sparks fired, the value at the last one, and its source
        public static int Fired;
        public static float LastFireT;
        public static string LastFireBy = "";

        static ImpactSpark _inst;
        SwingMapper _mapper;
        float _nextFind;

        GameObject _spark;
        float _nextSparkFind;

        bool _wasRep, _armed, _repDone, _liveDone;
        float _lastPose = -1f;
        float _prevA = float.NaN, _prevT;   // live: roll angle at the last LateUpdate

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Only one instance is ever created; it survives scene loads and is hidden from the
            // hierarchy.
            if (_inst != null) return;
            var go = new GameObject("ImpactSpark");
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideInHierarchy;
            _inst = go.AddComponent<ImpactSpark>();
        }

        void LateUpdate()
        {
            if (!Enabled) return;

            if (_mapper == null)
            {
                // Searches for the mapper at most once a second while it is missing.
                if (Time.unscaledTime < _nextFind) return;
                _nextFind = Time.unscaledTime + 1f;
                _mapper = Object.FindFirstObjectByType<SwingMapper>();
                if (_mapper == null) return;
            }
            var sc = _mapper.swingCurve;
            if (sc == null) return;
            var putterNow = sc.PlayerClub != null && sc.PlayerClub.defaultClub != null
                            && sc.PlayerClub.defaultClub.clubType == ClubType.Putter;

            if (_mapper.isReplaying)
            {
                if (!_wasRep)                       // entering replay
                {
                    _wasRep = true;
                    _armed = false;
                    _repDone = false;
                    _lastPose = -1f;
                }
                // Replays fire only for replayed shots, or for AI shots in global mode 1.
                if (_mapper.ReplayShot || (_mapper._isAI && GlobalMode() == 1))
                    _armed = true;

                // Uses the contact pose clock only when it was written this frame; otherwise the
                // mapper's own time.
                float clock = ReplayImpactContact.PoseTimeFrame == Time.frameCount ? ReplayImpactContact.PoseTime : _mapper.time;
                // A clock drop of over 0.05 is taken as the replay looping back to its start.
                if (_lastPose >= 0f && clock < _lastPose - 0.05f)   // loop wrapped
                {
                    _repDone = false;
                    _armed = false;                 // need a fresh trigger for the next loop
                }
                float prev = _lastPose;
                _lastPose = clock;

                if (!_repDone && _armed && !CoachReplayView.Active && prev >= 0f && dataOk(sc))
                {
                    // ball contact time when known, else the curve's impact time
                    float impactT = (!_mapper._isAI && ReplayImpactContact.ContactT > 0f)
                                    ? ReplayImpactContact.ContactT : sc.impactT;
                    // Fires once per loop when the clock passes the impact time; the 0.004 slack
                    // catches a frame landing just before it.
                    if (impactT > 0f && prev < impactT && clock >= impactT - 0.004f)
                    {
                        _repDone = true;
                        if (!IsPutting(putterNow)) Fire("replay", clock);
                    }
                }
                return;
            }

            _wasRep = false;
            var an = sc.swingAnalyser;
            int mode = GlobalMode();
            // Live sparks run only in global modes 1, 2, 5, 6 and 10; in any other state the
            // crossing detector is reset.
            bool steady = mode == 1 || mode == 2 || mode == 5 || mode == 6 || mode == 10;
            if (!Live || !steady || !_mapper.realtimeMapping || an == null || putterNow || _mapper._isAI)
            { _liveDone = false; _prevA = float.NaN; return; }

            if (!an.upswing_complete) { _liveDone = false; _prevA = float.NaN; return; }
            // sign depends on the club hand
            float a = sc.clubHand ? -sc.rollAngle : sc.rollAngle;
            float t = Time.unscaledTime;
            // Crossing of IMPACT_ROLL, with its speed measured over real time so that
            // slow frames cannot miss it.
            if (!_liveDone && !float.IsNaN(_prevA) && _prevA > IMPACT_ROLL && a <= IMPACT_ROLL && _prevA <= LIVE_MAX_PREV
               && (_prevA - a) / Mathf.Max(0.001f, t - _prevT) >= LIVE_MIN_SPEED)
            { _liveDone = true; Fire("live", a); }
            _prevA = a;
            _prevT = t;
        }

        static bool dataOk(SwingCurve sc) { return sc.dataEnabled; }
        static FsmInt _modeVar;
        static int GlobalMode()
        {
            if (_modeVar == null)
            {
                var g = PlayMakerGlobals.Instance;
                if (g != null) _modeVar = g.Variables.FindFsmInt("mode");
            }
            // -9 stands for "no mode variable found" and matches none of the mode checks.
            return _modeVar == null ? -9 : _modeVar.Value;
        }
        bool IsPutting(bool putterNow) { return _mapper._isAI ? (_mapper.AiPlayerManager != null && _mapper.AiPlayerManager.IsPutting) : putterNow; } // AI shots ask the AI player manager

        void Fire(string by, float v)
        {
            var sp = Spark();
            if (sp == null) return;
            // An already active spark is left alone, so a second trigger during its effect is
            // dropped.
            if (sp.activeSelf) return;
            sp.SetActive(true);
            Fired++; LastFireT = v; LastFireBy = by;
        }

        GameObject Spark()
        {
            if (_spark != null) return _spark;
            // Looks for the spark at most once a second while it is missing.
            if (Time.unscaledTime < _nextSparkFind) return null;
            _nextSparkFind = Time.unscaledTime + 1f;
            var fp = GameObject.Find("Environment/FieldPlay");
            var t = fp != null ? fp.transform.Find("Spark") : null;   // Spark is a child of FieldPlay
            _spark = t != null ? t.gameObject : null;
            return _spark;
        }
    }
}
