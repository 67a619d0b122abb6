using UnityEngine;
using UnityEngine.SceneManagement;

namespace TalvaTo
{
    /// <summary>
    /// Live-replay version of <see cref="ReplaySwingTrail"/>: the swing trail
    /// animated along the SwingMapper clock while a live-recorded swing replays.
    ///
    /// Self-bootstrapping: an RSG attribute builds a hidden holder after the first
    /// scene loads, discovers SwingMapper + the Analysis panel while resolving, and
    /// wipes state on scene change. No editor setup needed.
    /// </summary>
    public sealed class RecordReplayTrail : MonoBehaviour
    {
        public static bool Enabled = true;   // live-replay trail on/off

        private const string PANEL_PATH = "AnalysisUI/CamPanel/AnalysisLoadPanel";

        private static RecordReplayTrail _inst;
        private readonly ReplaySwingTrail _trail = new ReplaySwingTrail("RecordReplayTrail");

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // A second call finds the holder already built and does nothing.
            if (_inst != null) return;
            var go = new GameObject("RecordReplayTrail");
            Object.DontDestroyOnLoad(go);
            // Hidden from the hierarchy and kept across loads, so one holder serves every scene.
            go.hideFlags = HideFlags.HideInHierarchy;
            _inst = go.AddComponent<RecordReplayTrail>();
            ReplayTrailLateTick.Ensure();
        }

        private void OnEnable() => SceneManager.activeSceneChanged += OnSceneChanged;
        private void OnDisable()
        {
            SceneManager.activeSceneChanged -= OnSceneChanged;
            _trail.Clear();
            _wasRep = false;
        }
        private void OnSceneChanged(Scene a, Scene b)
        {
            _trail.Clear();
            _wasRep = false;
            // References from the old scene are dropped so Resolve searches the new scene for
            // them.
            _mapper = null;
            _panel = null;
        }

        // ---------------------------------------------------------------
        // state

        private SwingMapper _mapper;
        private GameObject _panel;
        private float _nextResolve;
        private bool _wasRep;
        private float _lastT;
        // curve identity across resolves (no allocation)
        private float _keyTop, _keyTotal, _keyImpact;

        private void Resolve()
        {
            if (_mapper != null && _panel != null) return;
            // Missing objects are searched for at most once per unscaled second, because Find
            // calls are costly; unscaled time keeps the throttle running when timeScale is 0.
            if (Time.unscaledTime < _nextResolve) return;
            _nextResolve = Time.unscaledTime + 1f;
            if (_mapper == null) _mapper = FindFirstObjectByType<SwingMapper>();
            if (_panel == null)
            {
                var ui = GameObject.Find("UIManager");
                var t = ui != null ? ui.transform.Find(PANEL_PATH) : null;
                if (t != null) _panel = t.gameObject;
            }
        }
        /// <summary>
        /// Swings are identified by three timing values with an approximate match, so no reference
        /// or copy has to be kept.
        /// </summary>
        private bool SameSwing(SwingCurve sc)
            => Mathf.Approximately(sc.topTime, _keyTop)
            && Mathf.Approximately(sc.totalTime, _keyTotal)
            && Mathf.Approximately(sc.impactT, _keyImpact);

        // ---------------------------------------------------------------
        // the one tick

        private void LateUpdate()
        {
            // Turning the trail off also resets _wasRep, so turning it on again mid-replay starts
            // from the beginning.
            if (!Enabled) { if (_trail.Shown) _trail.Clear(); _wasRep = false; return; }
            Resolve();

            var sc = _mapper != null ? _mapper.swingCurve : null;
            bool panelOpen = _panel != null && _panel.activeInHierarchy;
            // Hide while recording and while the coach review view is active,
            // then re-seed from t=0 when warranted.
            bool recording = SwingRecord.instance != null && SwingRecord.instance.OnRecording;
            bool ok = sc != null && panelOpen && !recording && !CoachReplayView.Active;
            if (!ok)
            {
                if (_trail.Shown) _trail.Clear();
                // Resetting _wasRep makes the trail restart from t=0 once conditions are met
                // again, instead of continuing a half-drawn trail.
                _wasRep = false;
                return;
            }

            bool nowRep = _mapper.isReplaying;
            float t = _mapper._time;

            if (nowRep)
            {
                // wrap (clip end, jump-to-0, replay restart) → rehide + reseed
                if (!_wasRep || t < _lastT - 0.05f || !SameSwing(sc))
                {
                    _trail.Begin();
                    // Store the keys only on reseed, so SameSwing compares against the swing the
                    // trail was started from.
                    _keyTop = sc.topTime; _keyTotal = sc.totalTime; _keyImpact = sc.impactT;
                }
                _trail.Tick(_mapper);
            }
            else
            {
                // paused or clip done: hold the trail while paused,
                // drop it only when the recording itself changed
                if (_trail.Shown && !SameSwing(sc)) _trail.Clear();
            }

            _wasRep = nowRep;
            _lastT = t;
        }
    }
}
