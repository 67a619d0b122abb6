/*
 * Drives a side-by-side loop comparing Normal and Early release. Build lays out one plate per
 * case, each with a ReleaseCaseView figure, a hidden RawImage for a rendered avatar, and text.
 * Update advances a shared unscaled clock, and Apply pushes that time to every view. PoseAt is the
 * one timeline that splits the loop into address, backswing, top, downswing, impact freeze,
 * follow-through, finish and fade. In avatar mode, per-case demos render into RenderTextures and
 * fill ReleaseOverlay records with trail and stamp points for the views, and Update does nothing
 * until Play or Rebuild has run Build.
 */
using System;
using TalvaTo.HighSpeedCapture;
using UnityEngine;
using UnityEngine.UI;

namespace TalvaTo.Coaching
{
    /// <summary>
    /// 정상 릴리스와 이른 릴리스를 나란히 같은 시간축으로 돌려 보여주는 손목 코킹 타이밍 애니메이션.
    /// 누르면 멈추고, 다시 누르면 이어서 돈다.
    /// </summary>
    public sealed class ReleaseTimingAnim : MonoBehaviour
    {
        /// <summary>
        /// Phase durations in seconds; PoseAt and Apply both derive phase boundaries by summing
        /// them in this order.
        /// </summary>
        public const float T_ADDR   = .5f;
        public const float T_BACK   = 1.6f;
        public const float T_TOP    = .25f;
        public const float T_DOWN   = 1.6f;
        public const float T_FREEZE = 2.0f;
        public const float T_FOLLOW = 1.3f;
        public const float T_FINISH = .6f;
        public const float T_FADE   = .35f;
        public static float Loop { get { return T_ADDR + T_BACK + T_TOP + T_DOWN + T_FREEZE + T_FOLLOW + T_FINISH + T_FADE; } }   // 8.2s

        /// <summary>
        /// Per-case arrays, all indexed like cases and sized by Build.
        /// </summary>
        ReleaseCaseView[] views;
        Text[] chips, whens, notes;
        Image[] chipBgs;
        Text rule, topicLine, legend;
        /// <summary>
        /// Loop time in seconds, kept in [0, Loop) by Update.
        /// </summary>
        float clock;
        bool paused;
        bool built;
        /// <summary>
        /// Rect size when Build ran; Update rebuilds once the rect drifts more than one unit from
        /// it.
        /// </summary>
        Vector2 builtSize;

        bool avatarMode;
        GameObject demoRoot;
        ReleaseAvatarDemo[] demos;
        RenderTexture[] rts;
        RawImage[] shots;
        ReleaseOverlay[] overlays;
        /// <summary>
        /// Clock value from the previous UpdateDemos, used to detect wrap-around.
        /// </summary>
        float lastClock;

        ReleaseCase[] cases = ShownCases;
        ReleaseTopic topic = ReleaseTopic.Speed;

        static readonly ReleaseCase[] ShownCases = { ReleaseCase.Normal, ReleaseCase.Early };

        public bool AvatarMode { get { return avatarMode; } }

        public void SetAvatar(bool on)
        {
            // Turning on builds nothing here; Update creates the demos lazily on its next frame.
            avatarMode = on;
            if (!on) DestroyDemos();
            Apply();
        }

        void Rebuild()
        {
            DestroyDemos();
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                var c = transform.GetChild(i).gameObject;
                // Destroy is deferred to the end of the frame, so deactivating first keeps the old
                // layout from drawing alongside the new one.
                c.SetActive(false);
                UnityEngine.Object.Destroy(c);
            }
            built = false;
            Build();
            // Build leaves the topic line empty and the views without a topic, so both are
            // restored here.
            topicLine.text = CoachTexts.Ui("rel_topic_" + topic);
            for (int i = 0; i < views.Length; i++) views[i].Topic = topic;
        }

        /// <summary>릴리스 그래픽을 감싼 Control에서 Play/Stop하려고 붙인다.</summary>
        public static ReleaseTimingAnim Attach(RectTransform area)
        {
            var a = area.GetComponent<ReleaseTimingAnim>();
            // Reuses an existing component, so repeated calls keep one animation per area.
            if (a == null) a = area.gameObject.AddComponent<ReleaseTimingAnim>();
            return a;
        }

        public void Play(ReleaseTopic t)
        {
            // The default enum value falls back to Speed.
            topic = t == default(ReleaseTopic) ? ReleaseTopic.Speed : t;
            clock = 0;
            paused = false;
            if (!built) Build();
            topicLine.text = CoachTexts.Ui("rel_topic_" + topic);
            for (int i = 0; i < views.Length; i++) views[i].Topic = topic;
            Apply();
        }

        /// <summary>
        /// Only pauses; the clock keeps its value, whereas Play restarts from zero.
        /// </summary>
        public void Stop() { paused = true; }

        void Build()
        {
            built = true;
            var r = (RectTransform)transform;
            float w = r.rect.width, h = r.rect.height;
            builtSize = new Vector2(w, h);
            if (GetComponent<Image>() == null)
            {
                var bg = gameObject.AddComponent<Image>();
                bg.color = CoachUi.Card;
                CoachUi.Round(bg, 16);
            }
            if (GetComponent<Button>() == null)
            {
                // 눌러도 뭉개지지 않게 애니메이션은 제자리
                var b = gameObject.AddComponent<Button>();
                b.transition = Selectable.Transition.None;
                // Clicks toggle pause, and Stop also sets paused, so a click after Stop resumes.
                b.onClick.AddListener(delegate { paused = !paused; });
            }

            float pad = 14;
            rule = CoachUi.Label(transform, "Rule", pad, 10, w - 2 * pad, 28, 20,
                CoachUi.Body, FontStyle.Bold, TextAnchor.MiddleCenter);
            rule.text = CoachTexts.Ui("rel_rule");
            topicLine = CoachUi.Label(transform, "Topic", pad, 38, w - 2 * pad, 22, 15,
                CoachUi.Accent, FontStyle.Normal, TextAnchor.MiddleCenter);
            legend = CoachUi.Label(transform, "Legend", pad, 60, w - 2 * pad, 20, 13,
                CoachUi.Caption, FontStyle.Normal, TextAnchor.MiddleCenter);
            legend.text = CoachTexts.Ui("rel_legend");

            cases = ShownCases;
            int n = cases.Length;
            views = new ReleaseCaseView[n];
            chips = new Text[n];
            whens = new Text[n];
            notes = new Text[n];
            chipBgs = new Image[n];
            shots = new RawImage[n];

            float plateTop = 86, gap = 10;
            // Plate width splits the inner width among n plates; for w = 600 and two cases, (600 -
            // 28 - 10) / 2 = 281.
            float pw = (w - 2 * pad - (n - 1) * gap) / n;
            float note = 92;
            // Figure area height: everything below the plate top except the 92-unit note band and
            // an 8-unit bottom margin.
            float ph = h - plateTop - note - 8;

            for (int i = 0; i < n; i++)
            {
                var c = cases[i];
                float x = pad + i * (pw + gap);
                var plate = CoachUi.Panel(transform, "Case" + i, x, plateTop, pw, h - plateTop - 8,
                    CoachUi.Fill, 12);
                plate.raycastTarget = false;

                Color tint = c == ReleaseCase.Normal ? CoachUi.Primary
                           : c == ReleaseCase.Early  ? CoachUi.Warn
                           :                           CoachUi.Sky;
                chipBgs[i] = CoachUi.Pill(plate.transform, "Chip", (pw - 150) * 0.5f, 8, 150, 30, tint);
                chips[i] = CoachUi.Label(chipBgs[i].transform, "Text", 0, 0, 150, 30, 16,
                    CoachUi.OnPrimary, FontStyle.Bold, TextAnchor.MiddleCenter);
                chips[i].text = CoachTexts.Ui("rel_name_" + c);

                var vr = CoachUi.Box(plate.transform, "Avatar", 4, y: 40, w: pw - 8, h: ph - 34);
                vr.gameObject.AddComponent<CanvasRenderer>();
                shots[i] = vr.gameObject.AddComponent<RawImage>();
                shots[i].raycastTarget = false;
                shots[i].enabled = false;

                // Same rect as the avatar image and added after it, so the vector figure and its
                // overlay draw over the rendered avatar.
                var box = CoachUi.Box(plate.transform, "Figure", 4, y: 40, w: pw - 8, h: ph - 34);
                box.gameObject.AddComponent<CanvasRenderer>();
                var figure = box.gameObject.AddComponent<ReleaseCaseView>();
                figure.raycastTarget = false;
                figure.Case = c;
                views[i] = figure;

                whens[i] = CoachUi.Label(plate.transform, "When", 8, ph + 6, pw - 16, 24, 17,
                    tint, FontStyle.Bold, TextAnchor.MiddleCenter);
                whens[i].text = CoachTexts.Ui("rel_when_" + c);

                notes[i] = CoachUi.Label(plate.transform, "Note", 8, ph + 32, pw - 16, note - 36, 14,
                    CoachUi.Caption, FontStyle.Normal, TextAnchor.UpperCenter);
                notes[i].text = CoachTexts.Ui("rel_note_" + c);
            }
        }

        void OnEnable() { if (built) Apply(); }
        void OnDisable() { DestroyDemos(); }
        void OnDestroy() { DestroyDemos(); }

        void Update()
        {
            if (!built) return;
            // 첫 레이아웃 패스 전 0×0에서 굽지 않도록
            var r = (RectTransform)transform;
            // Comparing against the size captured at Build rebuilds once layout assigns the real
            // size, or whenever the rect is resized.
            if (Mathf.Abs(r.rect.width - builtSize.x) > 1f || Mathf.Abs(r.rect.height - builtSize.y) > 1f)
                Rebuild();

            // Unscaled time keeps the loop running when timeScale is zero; the modulo wraps it
            // back to the start.
            if (!paused) clock = (clock + Time.unscaledDeltaTime) % Loop;
            if (avatarMode) UpdateDemos();
            Apply();
        }

        void EnsureDemos()
        {
            if (demos != null) return;
            demoRoot = new GameObject("ReleaseAvatarDemos");
            demoRoot.hideFlags = HideFlags.DontSave;
            int n = shots.Length;
            demos = new ReleaseAvatarDemo[n];
            rts = new RenderTexture[n];
            overlays = new ReleaseOverlay[n];
            var canvas = GetComponentInParent<Canvas>();
            // Root canvas scale turns UI units into pixels.
            float ppu = canvas != null ? canvas.rootCanvas.scaleFactor : 1f;

            for (int i = 0; i < n; i++)
            {
                var rt = shots[i].rectTransform;
                var sz = rt.rect;
                // Textures render at 1.5× pixel density, clamped to 64–1024; a 281 × 300 rect at
                // scale 2 gives 843 × 900.
                float mul = ppu * 1.5f;
                int pw = Mathf.Clamp(Mathf.RoundToInt(sz.width * mul), 64, 1024);
                int ph = Mathf.Clamp(Mathf.RoundToInt(sz.height * mul), 64, 1024);
                rts[i] = new RenderTexture(pw, ph, 24)
                {
                    antiAliasing = 4, name = "ReleaseAvatar" + i,
                };
                var d = demoRoot.AddComponent<ReleaseAvatarDemo>();
                d.Case = cases[i];
                // Each demo gets its own x offset, 12 units per index.
                d.Offset = new Vector3(12f * i, 0f, 0f);
                d.SetTarget(rts[i]);
                demos[i] = d;
                shots[i].texture = rts[i];
                overlays[i] = new ReleaseOverlay();
            }
        }

        /// <summary>
        /// Can be called repeatedly and before EnsureDemos; it also clears each view's overlay so
        /// stale points stop drawing.
        /// </summary>
        void DestroyDemos()
        {
            if (demoRoot != null) UnityEngine.Object.Destroy(demoRoot);
            demoRoot = null;
            demos = null;
            if (rts != null)
                foreach (var t in rts) if (t != null) UnityEngine.Object.Destroy(t);
            rts = null;
            if (shots != null)
                foreach (var s in shots) if (s != null) { s.texture = null; s.enabled = false; }
            overlays = null;
            if (views != null)
                foreach (var v in views) if (v != null) { v.Overlay = null; v.SetVerticesDirty(); }
        }

        void UpdateDemos()
        {
            if (shots == null) return;
            EnsureDemos();
            float hold = T_ADDR + T_BACK + T_TOP;
            // hold = 2.35 s, the end of the top pause; trail and stamp reset every frame until the
            // downswing starts, and again whenever the clock wraps below its last value.
            bool loop = clock < lastClock || clock < hold;
            for (int i = 0; i < demos.Length; i++)
            {
                var d = demos[i];
                var o = overlays[i];
                d.Clock = clock;
                // Project fills the overlay and returns ok; false hides the avatar image and
                // detaches the overlay from the view.
                bool ok = d.Project(o);
                var c = cases[i];
                PoseAt(c, clock, out float arm, out float hinge,
                    out int phase, out float p, out float fade);

                shots[i].enabled = ok;
                // The avatar image takes PoseAt's fade alpha.
                shots[i].color = new Color(1, 1, 1, fade);

                if (loop)
                {
                    o.Stamped = false;
                    o.Trail.Clear();
                }
                if (ok && phase >= 0)
                {
                    // Head points are recorded from the downswing on, skipping moves under about
                    // 0.003 units and stopping at 600 points.
                    if (o.Trail.Count == 0
                        || (o.Trail[o.Trail.Count - 1] - o.Head).sqrMagnitude > 0.00001f)
                    {
                        if (o.Trail.Count < 600) o.Trail.Add(o.Head);
                    }
                }
                // Stamp time: Early at 2.35 + 1.6 × 0.45 = 3.07 s, the other cases at 3.95 s, the
                // moment of impact.
                var top = hold + T_DOWN * ReleasePoses.StampD(c);
                if (ok && !o.Stamped && clock >= top)
                {
                    // The wrist ring is copied once per loop; Stamped blocks further copies until
                    // the next reset.
                    Array.Copy(o.Wrist, 0, o.Stamp, 0, 48);
                    o.StampHands = o.Hands;
                    o.Stamped = true;
                }
                views[i].Overlay = ok ? o : null;
                views[i].SetVerticesDirty();
            }
            lastClock = clock;
        }

        /// <summary>루프 안 시각의 팔/코킹 각도, 구간(-1 백스윙, 0 다운스윙, 1 팔로우), 진행도, 페이드 알파를 돌려준다.</summary>
        public static void PoseAt(ReleaseCase c, float time,
            out float arm, out float hinge, out int phase, out float p, out float fade)
        {
            fade = 1f;
            float addrEnd   = T_ADDR,
                  backEnd   = addrEnd + T_BACK,
                  topEnd    = backEnd + T_TOP,
                  downEnd   = topEnd + T_DOWN,
                  freezeEnd = downEnd + T_FREEZE,
                  followEnd = freezeEnd + T_FOLLOW,
                  finishEnd = followEnd + T_FINISH,
                  loopEnd   = finishEnd + T_FADE;

            phase = -1; p = 0;

            if (time < addrEnd)
            {
                ReleasePoses.Back(0, out arm, out hinge);
                // Fade-in runs over T_TOP, so the figure is fully opaque 0.25 s into the 0.5 s
                // address hold.
                fade = Mathf.Clamp01(time / T_TOP);
            }
            else if (time < backEnd)
            {
                // SmoothStep eases the backswing progress at both ends before the keyframe
                // interpolation.
                ReleasePoses.Back(Mathf.SmoothStep(0, 1, (time - addrEnd) / T_BACK), out arm, out hinge);
            }
            else if (time < topEnd)
            {
                ReleasePoses.Back(1, out arm, out hinge);
            }
            else if (time < downEnd)
            {
                p = (time - topEnd) / T_DOWN;
                phase = 0;
                ReleasePoses.Down(c, p, out arm, out hinge);
            }
            else if (time < freezeEnd)
            {
                // 충돌 순간 정차
                p = 1; phase = 0;
                ReleasePoses.Down(c, 1, out arm, out hinge);
            }
            else if (time < followEnd)
            {
                float t = (time - freezeEnd) / T_FOLLOW;
                // Ease-out: halfway through the follow time, t = 0.5, progress is already 0.75.
                p = 1 - (1 - t) * (1 - t);                         // 코킹은 초반에 풀린다
                phase = 1;
                ReleasePoses.Follow(c, p, out arm, out hinge);
            }
            else
            {
                ReleasePoses.Follow(c, 1, out arm, out hinge);
                phase = 1; p = 1;
                if (time >= finishEnd)
                    fade = Mathf.Clamp01((loopEnd - time) / T_FADE);
            }
        }

        void Apply()
        {
            if (views == null) return;
            // The downswing ends at 3.95 s, so note text stays hidden until 4.25 s and reaches
            // full alpha at 4.65 s.
            float t = clock;
            // 설명 글은 다운스윙이 끝난 뒤 떠오르고 루프 끝에서 흐려진다.
            float shownA = Mathf.Clamp01((t - (T_ADDR + T_BACK + T_TOP + T_DOWN) - 0.3f) / 0.4f);
            // Over the last 0.35 s, from 7.85 s, the fade-out value replaces the fade-in value.
            if (t > Loop - T_FADE) shownA = Mathf.Clamp01((Loop - t) / T_FADE);
            bool lefty = SwingHandedness.IsLefty;
            for (int i = 0; i < views.Length; i++)
            {
                // Handedness is read every frame, so switching it mirrors the figures without a
                // rebuild.
                views[i].Mirror = lefty;
                views[i].SetTime(t);
                var col = notes[i].color;
                col.a = shownA;
                notes[i].color = col;
            }
        }
    }
}
