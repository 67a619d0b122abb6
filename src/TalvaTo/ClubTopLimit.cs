using System;
using UnityEngine;

namespace TalvaTo
{
    /// <summary>
    /// During a swing replay, limits how far below the horizontal the club
    /// may point between the top of the backswing and impact, easing the
    /// limit off shortly before the model's impactTime.
    /// </summary>
    [DefaultExecutionOrder(-20)]
    public sealed class ClubTopLimit : MonoBehaviour
    {
        public static bool Enabled = true;
        public static float SOFT = 0.2f;     // fraction of the drop kept before the ramp toward impact
        public static float UP_DEG = 30f;   // degrees above the horizontal that mark the top of the backswing
        public static int LimitedFrames; public static float LastRawBelow, LastShownBelow;
        static ClubTopLimit _inst;
        SwingMapper _mapper; float _nextFind;
        Transform _cp, _head; int _state;
        Quaternion _lastOut, _lastRaw;
        bool _wrote;
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (_inst != null) return;
            var go = new GameObject("ClubTopLimit"); UnityEngine.Object.DontDestroyOnLoad(go); go.hideFlags = HideFlags.HideInHierarchy; _inst = go.AddComponent<ClubTopLimit>();
        }
        /// <summary>
        /// Restores the raw rotation only if the club still holds our output, in either plain or
        /// lie-rotated form, so a newer write by other code is kept.
        /// </summary>
        void Off() { if (_wrote && _cp != null) { if (Quaternion.Angle(_cp.localRotation, _lastOut) < 0.01f) _cp.localRotation = _lastRaw; else if (Quaternion.Angle(_cp.localRotation, IronClubTweak.SwingDataLieRot * _lastOut) < 0.01f) _cp.localRotation = IronClubTweak.SwingDataLieRot * _lastRaw; } _wrote = false; _state = 0; _lastT = -1f; }
        void LateUpdate()
        {
            if (!Enabled) { Off(); return; }
            if (_mapper == null)
            {
                if (Time.unscaledTime < _nextFind) return;
                _nextFind = Time.unscaledTime + 1f;
                // The scene search runs at most once per second while no mapper exists.
                _mapper = UnityEngine.Object.FindFirstObjectByType<SwingMapper>();
                if (_mapper == null) return;
            }
            var sc = _mapper.swingCurve;
            // Only unlimited replays of a swing with a model top time are limited here.
            if (_mapper._isAI || !_mapper.isReplaying || _mapper.limitedSwing > 0f || sc == null || !sc.dataEnabled || !(sc.topTime > 0f)) { Off(); return; }
            if (!Bind()) return;
            // Undo our own write from the last frame if nothing else has
            // touched the club since.
            var before = _cp.localRotation;
            // Starting from the raw pose each frame keeps the cap from compounding onto its own
            // output.
            if (_wrote && Quaternion.Angle(before, _lastOut) < 0.01f) before = _lastRaw;
            else if (_wrote && Quaternion.Angle(before, IronClubTweak.SwingDataLieRot * _lastOut) < 0.01f) before = IronClubTweak.SwingDataLieRot * _lastRaw;
            _cp.localRotation = before;
            _wrote = false;
            // The pose time of this frame, if the replay has published one.
            float t = ReplayImpactContact.PoseTimeFrame == Time.frameCount ? ReplayImpactContact.PoseTime : _mapper.time;
            // Time jumped back: a new take, start over.
            if (_lastT >= 0f && t < _lastT - 0.05f) _state = 0;
            _lastT = t;
            // The swing's own clock; without an impact after the top the
            // window ends 0.35 s after the top.
            float tTop = sc.topTime, tEnd = sc.impactTime > tTop ? sc.impactTime : tTop + 0.35f;
            var club = _head.position - _cp.position;
            if (club.sqrMagnitude < 1e-6f) return;
            club.Normalize();
            // Degrees below the horizontal, +down, clamped before the Asin so
            // rounding doesn't NaN.
            float below = Mathf.Asin(Mathf.Clamp(-club.y, -1f, 1f)) * Mathf.Rad2Deg;
            LastRawBelow = below; LastShownBelow = below;
            // State 3 means the window is over; nothing more is limited until time jumps back or
            // the anchor changes.
            if (_state == 3) return;
            if (_state == 0)
            {
                // State 1 is only entered if the club rose past UP_DEG before the top time.
                if (below < -UP_DEG && t < tTop) { _state = 1; return; }
                return;
            }
            if (_state == 1)
            {
                // Staying above UP_DEG holds state 1 until 0.05 s after the top, then gives up.
                if (below <= -UP_DEG) { if (t > tTop + 0.05f) _state = 3; return; }
                if (t > tTop + 0.05f) { _state = 3; return; }
                _state = 2;
            }
            // Rising past UP_DEG again or reaching 0.15 s before impact ends limiting for this
            // take.
            if (below < -UP_DEG || t > tEnd - 0.15f) { _state = 3; return; }
            if (below <= 0f) return;
            // With SOFT 0.2, f is 0.2 until 0.25 s before impact, then rises to 1 by 0.15 s; a 40
            // degree drop is shown as 8, then 40.
            float f = Mathf.Lerp(Mathf.Clamp01(SOFT), 1f, Mathf.InverseLerp(tEnd - 0.25f, tEnd - 0.15f, t));
            float cap = below * f;
            var fwd = Vector3.ProjectOnPlane(club, Vector3.up);
            // A club pointing straight down has no horizontal heading, so it is left alone.
            if (fwd.sqrMagnitude < 1e-6f) return;
            fwd.Normalize();
            float a = cap * Mathf.Deg2Rad;
            var goal = fwd * Mathf.Cos(a) - Vector3.up * Mathf.Sin(a);
            // Rotating in world space keeps the club heading and changes only its pitch.
            _cp.rotation = Quaternion.FromToRotation(club, goal) * _cp.rotation;
            _lastRaw = before; _lastOut = _cp.localRotation;
            _wrote = true;
            LastShownBelow = cap;
            LimitedFrames++;
        }
        // Follow the club's current anchor; rebind and start over when it changes.
        float _lastT = -1f;
        bool Bind()
        {
            var geo = _mapper.clubGeometry;
            var anchor = geo != null ? geo.ClubPosition : null;
            if (anchor == null) return false;
            // Rebinding resets state, so a new club anchor starts a fresh window.
            if (ReferenceEquals(_cp, anchor) && _head != null) return true;
            _cp = anchor; _head = null; _state = 0; _wrote = false;
            _lastT = -1f;
            // The club's head: without one there is nothing to clamp against.
            foreach (var t in anchor.GetComponentsInChildren<Transform>(true)) if (t.name == "Head") { _head = t; break; }
            return _head != null;
        }
    }
}
