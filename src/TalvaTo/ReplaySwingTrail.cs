using System.Collections.Generic;
using UnityEngine;

namespace TalvaTo
{
    /// <summary>
    /// The club-head trail drawn over a replayed swing: green from the address to the top, red
    /// from the top on (two <see cref="ReplayArcTrail"/> pieces sharing one frame). The owner calls
    /// Begin at the replay start, Tick each replay frame and Clear to hide it; the head is sampled
    /// at the end of the frame by <see cref="ReplayTrailLateTick"/>, after the replay fixes.
    /// </summary>
    public sealed class ReplaySwingTrail
    {
        static readonly List<ReplaySwingTrail> _pending = new List<ReplaySwingTrail>();

        readonly string _name;
        GameObject _root;
        LineRenderer _upLr, _downLr;
        ReplayArcTrail _up, _down;
        SwingMapper _mapper;
        Transform _head;
        float _lastSample = -1f;

        public bool Shown { get; private set; }
        public int UpCount => _up != null ? _up.Count : 0;
        public int DownCount => _down != null ? _down.Count : 0;

        public ReplaySwingTrail(string name) { _name = name; }

        /// <summary>Starts a new trail from the club head's place now; returns why not, or null.</summary>
        public string Begin()
        {
            ReplayTrailLateTick.Ensure();
            if (_mapper == null) _mapper = Object.FindFirstObjectByType<SwingMapper>();
            if (_mapper == null) return "SwingMapper 없음";
            _head = FindHead(_mapper);
            if (_head == null) return "클럽 헤드 없음";
            Build();
            _up.Reset();
            _down.Reset();
            _up.Seed(_head.position);
            _root.SetActive(true);
            _lastSample = -1f;
            Shown = true;
            return null;
        }

        public void Tick(SwingMapper mapper)
        {
            if (mapper == null) return;
            if (!Shown) { _mapper = mapper; if (Begin() != null) return; }
            _mapper = mapper;
            if (!_pending.Contains(this)) _pending.Add(this);
        }

        public void Clear()
        {
            _pending.Remove(this);
            if (_up != null) _up.Reset();
            if (_down != null) _down.Reset();
            if (_root != null) _root.SetActive(false);
            Shown = false;
        }

        internal static void SampleAll()
        {
            for (int i = 0; i < _pending.Count; i++) _pending[i].Sample();
            _pending.Clear();
        }

        void Sample()
        {
            if (!Shown || _mapper == null) return;
            if (_head == null) _head = FindHead(_mapper);
            if (_head == null) return;
            var sc = _mapper.swingCurve;
            float t = ReplayImpactContact.PoseTimeFrame == Time.frameCount ? ReplayImpactContact.PoseTime : _mapper._time;
            float dt = _lastSample < 0f ? 0f : Mathf.Max(0f, t - _lastSample);
            _lastSample = t;
            Vector3 p = _head.position;
            if (sc == null || t < sc.topTime)
                _up.Add(p, dt);
            else
            {
                // 탑을 지나면 빨간 선: 초록 선의 틀을 이어받는다
                if (_down.Count == 0) _down.Seed(_up.Last);
                _down.Add(p, dt);
                ReplayArcTrail.Converge(_up, _down, dt);
            }
        }

        static Transform FindHead(SwingMapper mapper)
        {
            var cg = mapper.clubGeometry;
            if (cg == null) return null;
            if (cg.ClubHeadPosition != null) return cg.ClubHeadPosition;
            if (cg.ClubPosition == null) return null;
            foreach (var tf in cg.ClubPosition.GetComponentsInChildren<Transform>(true))
                if (tf.name == "Head") return tf;
            return null;
        }

        void Build()
        {
            if (_root != null) return;
            _root = new GameObject(_name);
            Object.DontDestroyOnLoad(_root);
            _upLr = Line("Up", Color.green);
            _downLr = Line("Down", Color.red);
            _up = new ReplayArcTrail(_upLr);
            _down = new ReplayArcTrail(_downLr);
        }

        LineRenderer Line(string part, Color c)
        {
            var go = new GameObject(_name + "_" + part);
            go.transform.SetParent(_root.transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.startColor = c; lr.endColor = c;
            lr.startWidth = 0.01f; lr.endWidth = 0.01f;
            lr.positionCount = 0;
            return lr;
        }
    }
}
