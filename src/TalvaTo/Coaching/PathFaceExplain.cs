using System.Globalization;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TalvaTo.Coaching
{
    // Animated diagram for the "Club path vs clubface" lesson.
    //
    // Two panels side by side: the path panel and the face panel sweep the
    // clubhead together through five scenes. Each panel has a title chip and a
    // degree chip, and one caption sits below both. Everything is drawn in a
    // fixed 864x486 design rect that is scaled to fit the area without cropping.
    public sealed class PathFaceExplain : MonoBehaviour
    {
        const float EASE = 0.5f;
        const float SWEEP = 1.1f;
        const float HOLD = 0.5f;
        const float FADE = 0.25f;
        const float SCENE = 2.6f;
        const float SLIDE_CM = 4f;
        const float GOOD = 2f;       // |face| within this reads as square
        const float WEDGE_IDLE = 0.14f, WEDGE_HIT = 0.36f;
        const float MAX_DT = 0.1f;   // a hitch can't skip an angle
        const float PIC_SCALE = 0.92f;

        // Scenes: straight · in-to-out · out-to-in · open face · closed face.
        static readonly float[] PATH = { 0f, 6f, -6f, 0f, 0f };
        static readonly float[] FACE = { 0f, 0f, 0f, 5f, -5f };

        /// <summary>
        /// These arrays are indexed by scene, so their length must match PATH and FACE.
        /// </summary>
        readonly string[] captions = new string[5];
        readonly string[] pathChips = new string[5];
        readonly string[] faceChips = new string[5];

        public event System.Action Finished;

        bool built, playing, resume, finished;
        RectTransform layer, design;

        FacePathView path, face;
        Image pathTitle, faceTitle, pathChip, faceChip;
        Text pathTitleText, faceTitleText, pathChipText, faceChipText;
        Text caption;

        int scene;
        float clock, fromPath, fromFace;

        // Reuses the component already on the area; nothing is shown until Play().
        public static PathFaceExplain Attach(RectTransform area)
        {
            PathFaceExplain anim = area.GetComponent<PathFaceExplain>();
            // If the component is reused, its built state and layer carry over, so Play() does not
            // rebuild the layer.
            if (anim == null) anim = area.gameObject.AddComponent<PathFaceExplain>();
            return anim;
        }

        public void Play(bool mirror)
        {
            if (!built) Build();
            layer.gameObject.SetActive(true);
            layer.SetAsLastSibling();   // last child = drawn on top
            path.SetMirror(mirror);
            face.SetMirror(mirror);

            pathTitleText.text = CoachTexts.Ui("pf_path_title");
            faceTitleText.text = CoachTexts.Ui("pf_face_title");
            MakeTexts();

            finished = false;
            resume = false;
            // Clearing the cached size forces Fit() to rescale even when the area size hasn't
            // changed.
            fitted = new Vector2(-1f, -1f);
            Fit();
            Restart();
        }

        public void Stop()
        {
            playing = false;
            resume = false;
            if (layer != null) layer.gameObject.SetActive(false);
        }

        // Back to the first scene and loop: straight -> in-to-out -> out-to-in
        // -> open -> closed.
        void Restart()
        {
            scene = 0;
            clock = 0f;
            fromPath = PATH[0];
            fromFace = FACE[0];
            playing = true;
            ShowScene();
            Pose();
        }

        void LateUpdate()
        {
            if (!built) return;
            Fit();
            if (!playing) return;

            // Unscaled time keeps the diagram running while the game is paused with timeScale 0.
            clock += Mathf.Min(Time.unscaledDeltaTime, MAX_DT);
            // A loop rather than an if, so even a clock beyond several scene lengths lands in the
            // right scene. With MAX_DT at 0.1 it normally advances at most once.
            while (clock >= SCENE)
            {
                clock -= SCENE;
                // Capture the angles of the scene being left, so the next scene eases from where
                // the pose actually ended.
                fromPath = PATH[scene];
                fromFace = FACE[scene];
                scene = (scene + 1) % PATH.Length;
                ShowScene();
                // Finished fires only on the first wrap back to scene 0, after 5 × 2.6 = 13 s of
                // playback, and Play() re-arms it.
                if (scene == 0 && !finished)
                {
                    finished = true;
                    Finished?.Invoke();
                    if (!playing || !built) return;   // a handler stopped the diagram
                }
            }
            Pose();
        }

        // Ease from the previous scene's angles into this one's, then sweep the
        // clubhead across and back, fading out and in at the turn.
        void Pose()
        {
            // The angle blend finishes in the first 0.5 s, inside the hold, so the clubhead never
            // sweeps while the angle is still changing.
            float eased = clock < EASE ? Mathf.SmoothStep(0f, 1f, clock / EASE) : 1f;
            float p = Mathf.Lerp(fromPath, PATH[scene], eased);
            float f = Mathf.Lerp(fromFace, FACE[scene], eased);
            path.SetAngle(p);
            face.SetAngle(f);

            // One scene timeline is: hold 0–0.5 s, sweep 0.5–1.6 s, pause 1.6–2.1 s, fade out
            // 2.1–2.35 s, then snap back and fade in 2.35–2.6 s. The total equals SCENE, so the
            // fade-in completes exactly as the next scene starts.
            float t = clock - HOLD;
            float slide;
            float fade = 1f;
            if (t < 0f) slide = -SLIDE_CM;                                 // hold at the near edge
            else if (t < SWEEP) slide = -SLIDE_CM * Mathf.Cos(Mathf.PI * t / SWEEP);
            else if (t < HOLD + SWEEP) slide = SLIDE_CM;                   // pause at the far edge
            else if (t < HOLD + SWEEP + FADE) { slide = SLIDE_CM; fade = 1f - (t - SWEEP - HOLD) / FADE; }
            else { slide = -SLIDE_CM; fade = Mathf.Clamp01((t - SWEEP - HOLD - FADE) / FADE); }

            // The path slides along its own angle; the face slides straight.
            path.SetSlideAlong(slide, p, fade);
            face.SetSlide(slide, fade);
        }

        void ShowScene()
        {
            caption.text = captions[scene];
            pathChipText.text = pathChips[scene];
            faceChipText.text = faceChips[scene];
            // With GOOD = 2, the 0° scenes get the primary colour and the ±5° and ±6° scenes get
            // gold.
            pathChip.color = Mathf.Abs(PATH[scene]) <= GOOD ? CoachUi.Primary : CoachUi.Gold;
            faceChip.color = Mathf.Abs(FACE[scene]) <= GOOD ? CoachUi.Primary : CoachUi.Gold;

            // Each degree chip sits just right of its title.
            float edge = CompareKit.FitChip(pathTitle, pathTitleText, 0f);
            CompareKit.FitChip(pathChip, pathChipText, edge + 8f);
            float right = CompareKit.FitChip(faceTitle, faceTitleText, 438f);
            CompareKit.FitChip(faceChip, faceChipText, right + 8f);
        }

        void MakeTexts()
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            for (int i = 0; i < PATH.Length; i++)
            {
                // The third format section gives "0.0°" with no sign for zero, while 6 gives
                // "+6.0°". The invariant culture keeps the decimal point fixed across locales.
                pathChips[i] = PATH[i].ToString("+0.0;-0.0;0.0", c) + "°";
                faceChips[i] = FACE[i].ToString("+0.0;-0.0;0.0", c) + "°";
            }
            captions[0] = CoachTexts.Ui("pf_straight");
            captions[1] = Fmt("pf_in2out", PATH[1]);
            captions[2] = Fmt("pf_out2in", PATH[2]);
            captions[3] = Fmt("pf_open", FACE[3]);
            captions[4] = Fmt("pf_closed", FACE[4]);
        }

        static string Fmt(string key, float deg)
        {
            string fmt = CoachTexts.Ui(key);
            // Captions show whole degrees with a sign, for example "+6" or "-5".
            try { return string.Format(fmt, deg.ToString("+0;-0;0", CultureInfo.InvariantCulture)); }
            catch (System.FormatException) { return fmt; }   // literal translation with no {0}
        }

        void Build()
        {
            // Set first so that re-entrant calls never build twice.
            built = true;

            layer = CoachUi.Stretch(transform, "PathFaceExplain");
            layer.gameObject.AddComponent<CanvasRenderer>();
            Image back = layer.gameObject.AddComponent<Image>();
            back.color = CoachUi.Card;
            CoachUi.Round(back, 16f);
            // A tap restarts the loop only while it is playing, so a stopped diagram ignores taps.
            CompareKit.TapToRestart(layer.gameObject, () => { if (built && playing) Restart(); });

            design = CompareKit.Rect(layer, "Design", Vector2.zero, new Vector2(864f, 486f));

            // Title and degree chips above each panel.
            pathTitle = CompareKit.Chip(design, "PathTitle", 0f, CoachUi.Stroke, out pathTitleText);
            pathChip = CompareKit.Chip(design, "PathDeg", 0f, CoachUi.Primary, out pathChipText);
            faceTitle = CompareKit.Chip(design, "FaceTitle", 438f, CoachUi.Stroke, out faceTitleText);
            faceChip = CompareKit.Chip(design, "FaceDeg", 438f, CoachUi.Primary, out faceChipText);
            pathTitleText.color = faceTitleText.color = CoachUi.Body;
            pathChipText.fontSize = faceChipText.fontSize = 22;
            faceTitleText.fontSize = pathTitleText.fontSize = 22;
            // Two panels side by side.
            RectTransform pathPanel = CompareKit.Panel(design, "Path", 0f, 44f, 426f, 356f);
            RectTransform facePanel = CompareKit.Panel(design, "Face", 438f, 44f, 426f, 356f);
            path = FacePathView.Build(pathPanel, false, PIC_SCALE,
                new Vector2(-35f, -34f) * PIC_SCALE, true);
            face = FacePathView.Build(facePanel, true, PIC_SCALE,
                new Vector2(-34f, -39f) * PIC_SCALE, true);
            // One caption band under the whole picture.
            float captionH = 78f;
            // Centre y = -165 - 39 = -204, so the band's top edge sits at -165 under the panels.
            caption = CompareKit.Txt(design, "Caption", new Vector2(0f, -165f - captionH * 0.5f),
                new Vector2(848f, captionH),
                new Vector2(0.5f, 0.5f), 26, CoachUi.Body, FontStyle.Bold, TextAnchor.MiddleCenter);
            caption.horizontalOverflow = HorizontalWrapMode.Wrap;
        }

        Vector2 fitted = new Vector2(-1f, -1f);

        void Fit()
        {
            Vector2 size = ((RectTransform)transform).rect.size;
            if (Mathf.Abs(size.x - fitted.x) < 0.5f && Mathf.Abs(size.y - fitted.y) < 0.5f) return;
            fitted = size;
            // The size is recorded before this check, so a zero-sized area is only retried once
            // its size actually changes.
            if (size.x <= 1f || size.y <= 1f) return;
            // For example, a 432×486 area gives k = min(0.5, 1) = 0.5, which leaves a vertical
            // margin instead of cropping.
            float k = Mathf.Min(size.x / 864f, size.y / 486f);   // contain, no crop
            design.localScale = new Vector3(k, k, 1f);
        }

        void OnDisable()
        {
            // Disabling pauses playback and remembers that it was playing; re-enabling then
            // restarts from the first scene rather than continuing mid-scene.
            if (playing) { playing = false; resume = true; }
        }

        void OnEnable()
        {
            if (resume && built) { resume = false; Restart(); }
        }

        void OnDestroy()
        {
            playing = false;
            // The layer is a separate child object, so it is destroyed explicitly here.
            if (layer != null) Object.Destroy(layer.gameObject);
            layer = null;
        }
    }
}
