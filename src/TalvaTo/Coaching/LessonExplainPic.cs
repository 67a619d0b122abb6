/*
 * Renders one explanation picture inside the RectTransform it is attached to: a photo decoded from
 * a Resources byte asset for grip and address, or a looping smash or angle-gap diagram with a
 * caption pill. Show tears down the previous picture through Hide, builds the requested one under
 * a fresh root, then fits it and, for diagrams, draws the first frame. LateUpdate refits when the
 * area size changes and advances one clock with unscaled time, wrapping it per cycle. New values
 * are pushed to SmashPic or AngleGapPic only when they change.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TalvaTo.Coaching
{
    /// <summary>
    /// 설명 화면 그림 — 그립/어드레스 사진, 스매시·앵글갭 애니메이션 도식과 캡션.
    /// </summary>
    public sealed class LessonExplainPic : MonoBehaviour
    {
        const string RES_GRIP = "LessonPics/grip_v1";
        const string RES_ADDRESS = "LessonPics/address_v1";

        const float CAP_H = 52f; // 캡션 영역
        const float CAP_GAP = 8f;
        /// <summary>
        /// Diagrams are laid out in a fixed 426×416 design space that Fit scales uniformly into the
        /// area.
        /// </summary>
        const float DW = 426f; // 디자인 좌표계
        const float DH = 416f;

        const float FADE = 0.25f;
        const float WAIT = 0.4f;

        // ── 스매시 도식 애니메이션
        const float S_FROM = 1.3f;
        const float S_GAP = -8f;
        const float S_MOVE = 0.9f;
        const float S_POP = 0.35f;
        const float S_HOLD = 1.4f;
        /// <summary>
        /// One smash loop is 0.9 + 0.35 + 1.4 + 0.25·2 + 0.4 = 3.55.
        /// </summary>
        const float S_CYCLE = S_MOVE + S_POP + S_HOLD + FADE * 2f + WAIT;

        // ── 앵글갭 도식 애니메이션
        const float G_FROM = -8f;
        const float G_MOVE = 1f;
        const float G_HOLD = 1.4f;
        const float G_CHIP_IN = 0.2f;
        /// <summary>
        /// One angle-gap loop is 1 + 1.4 + 0.25·2 + 0.4 = 3.3; there is no pop phase here.
        /// </summary>
        const float G_CYCLE = G_MOVE + G_HOLD + FADE * 2f + WAIT;

        RectTransform root;
        RectTransform design;
        ExplainPic kind;
        bool mirror;

        bool playing;
        float clock;
        /// <summary>
        /// Texture decoded by BuildPhoto; owned by this component and destroyed in FreeTexture.
        /// </summary>
        Texture2D tex;

        SmashPic smash;
        Vector2 sFrom;
        Vector2 sRel;
        /// <summary>
        /// Last values sent to SmashPic; a frame never produces -1, so the first TickSmash after
        /// Hide always pushes.
        /// </summary>
        float sAlpha = -1f;
        float sScale = -1f;
        float sValue = -1f;

        AngleGapPic gap;
        CanvasGroup gapGroup;
        float addr;
        /// <summary>
        /// NaN compares unequal to every value, so the first TickGap always calls gap.Set.
        /// </summary>
        float gImp = float.NaN;

        Image capPill;
        Text capText;
        CanvasGroup capGroup;

        /// <summary>
        /// Reuses a component already on area instead of adding a second one.
        /// </summary>
        public static LessonExplainPic Attach(RectTransform area)
        {
            var pic = area.GetComponent<LessonExplainPic>();
            if (pic == null) pic = area.gameObject.AddComponent<LessonExplainPic>();
            return pic;
        }

        public void Show(ExplainPic pic, bool mirror)
        {
            Hide();
            if (pic == ExplainPic.None) return;
            kind = pic;
            this.mirror = mirror;
            root = CoachUi.Stretch(transform, "ExplainPic");
            if (pic == ExplainPic.Grip)        BuildPhoto(RES_GRIP);
            else if (pic == ExplainPic.Address) BuildPhoto(RES_ADDRESS);
            else if (pic == ExplainPic.Smash)   BuildSmash();
            else if (pic == ExplainPic.AngleGap) BuildGap();
            // Forces Fit to recompute even when the area size is unchanged from the previous
            // picture.
            fitted = new Vector2(-1f, -1f);
            Fit();
            clock = 0f;
            playing = smash != null || gap != null;
            // Draws the first frame right away instead of waiting for LateUpdate.
            if (playing) Tick(0f);
        }

        public void Hide()
        {
            playing = false;
            kind = ExplainPic.None;
            if (root != null) Destroy(root.gameObject);
            root = null;
            design = null;
            photoBox = null;
            smash = null;
            gap = null;
            gapGroup = null;
            capPill = null;
            capText = null;
            capGroup = null;
            // Resetting the caches makes the next diagram push its first frame.
            sAlpha = sScale = sValue = -1f;
            gImp = float.NaN;
            FreeTexture();
        }

        void LateUpdate()
        {
            if (root == null) return;
            Fit();
            // Unscaled time keeps the loop running while Time.timeScale is 0.
            if (playing) Tick(Time.unscaledDeltaTime);
        }

        void OnDestroy()
        {
            playing = false;
            if (root != null) Destroy(root.gameObject);
            root = null;
            FreeTexture();
        }

        void FreeTexture()
        {
            if (tex != null) Destroy(tex);
            tex = null;
        }

        // ─── 사진 ───

        RectTransform photoBox;

        void BuildPhoto(string res)
        {
            var asset = Resources.Load<TextAsset>(res);
            if (asset == null) return;
            var bytes = asset.bytes;
            // The bytes are taken out before the asset is unloaded.
            Resources.UnloadAsset(asset);
            if (bytes == null || bytes.Length == 0) return;

            // The 2×2 size is a placeholder; LoadImage resizes the texture to the decoded image,
            // and its true argument makes the texture non-readable after upload.
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // On a decode failure, tex and photoBox stay null, so nothing is shown and Fit skips
            // the photo.
            if (!ImageConversion.LoadImage(t, bytes, true))
            {
                Destroy(t);
                return;
            }
            t.name = "LessonExplain_" + kind;
            t.wrapMode = TextureWrapMode.Clamp;
            tex = t;

            // Starts at zero size; Fit sizes it from the texture's aspect.
            photoBox = CompareKit.Rect(root, "Photo", Vector2.zero, Vector2.zero);
            photoBox.gameObject.AddComponent<CanvasRenderer>();
            var ph = photoBox.gameObject.AddComponent<Image>();
            ph.color = Color.black;
            ph.raycastTarget = false;
            CoachUi.Round(ph, 16f);
            // The rounded black Image acts as the mask, clipping the photo to rounded corners.
            photoBox.gameObject.AddComponent<Mask>().showMaskGraphic = true;

            var raw = CoachUi.Stretch(photoBox, "Image");
            raw.gameObject.AddComponent<CanvasRenderer>();
            var img = raw.gameObject.AddComponent<RawImage>();
            img.raycastTarget = false;
            img.texture = tex;
            // 미러일 때 UV 좌우 반전
            img.uvRect = mirror ? new Rect(1f, 0f, -1f, 1f) : new Rect(0f, 0f, 1f, 1f);
        }

        // ─── 앵글갭 도식 ───

        void BuildGap()
        {
            design = CompareKit.Rect(root, "Design", Vector2.zero, new Vector2(DW, DH));

            var panel = CompareKit.Panel(design, "AngleGap", 0f, 60f, DW, 356f);
            var box = CompareKit.Center(panel);

            gapGroup = box.gameObject.AddComponent<CanvasGroup>();
            gapGroup.blocksRaycasts = false;
            gapGroup.interactable = false;
            gap = AngleGapPic.Build(box);
            gap.SetMirror(!mirror);
            // The address angle comes from a default ShotInput; the animated impact angle is
            // offset from it.
            addr = AngleGapCompare.AddressDeg(default(ShotInput));

            BuildCaption(CoachTexts.Ui("xp_gap_cap"));
            // The gap caption starts invisible and TickGap fades it in during the hold; the smash
            // caption keeps its alpha, since TickSmash never changes it.
            capGroup.alpha = 0f;
        }

        /// <summary>
        /// Phases with the current values: 0–1 the impact angle eases from addr−8 to addr; 1–2.4
        /// hold while the caption fades in over 0.2; 2.4–2.65 diagram and caption fade out
        /// together; 2.65–2.9 the diagram fades back in at its start pose; 2.9–3.3 wait. The local
        /// sAlpha hides the smash field of the same name.
        /// </summary>
        void TickGap(float t)
        {
            float sposS;
            float sAlpha = 1f;
            float capA = 0f;
            if (t < G_MOVE) { sposS = Mathf.SmoothStep(0f, 1f, t / G_MOVE); }
            else if (t < G_MOVE + G_HOLD) { sposS = 1f; capA = Mathf.Clamp01((t - G_MOVE) / G_CHIP_IN); }
            else if (t < G_MOVE + G_HOLD + FADE) { sposS = 1f; sAlpha = 1f - (t - G_MOVE - G_HOLD) / FADE; capA = sAlpha; }
            else if (t < G_MOVE + G_HOLD + FADE + FADE) { sposS = 0f; sAlpha = (t - G_MOVE - G_HOLD - FADE) / FADE; }
            else { sposS = 0f; }
            // Example: t = 0.5 gives SmoothStep 0.5, so imp = addr − 4.
            float imp = addr + G_FROM * (1f - sposS);
            if (imp != gImp) { gImp = imp; gap.Set(addr, imp); }
            gapGroup.alpha = sAlpha;
            capGroup.alpha = capA;
        }

        // ─── 스매시 도식 ───

        void BuildSmash()
        {
            design = CompareKit.Rect(root, "Design", Vector2.zero, new Vector2(DW, DH));

            var panel = CompareKit.Panel(design, "Smash", 0f, 60f, DW, 356f);
            smash = SmashPic.Build(panel);
            smash.SetMirror(mirror);

            sFrom = SmashCompare.RingRel(S_FROM, S_GAP);

            BuildCaption(CoachTexts.Ui("xp_smash_cap"));
        }

        /// <summary>
        /// Phases: 0–0.9 the position eases from sFrom to zero; 0.9–1.25 scale bumps to 1.15 and
        /// back along a half sine; 1.25–2.65 hold; 2.65–2.9 fade out; 2.9–3.15 fade back in at the
        /// start position; 3.15–3.55 wait.
        /// </summary>
        void TickSmash(float t)
        {
            float sposS;
            float sAlpha = 1f;
            float sScale = 1f;
            if (t < S_MOVE)
            {
                sposS = Mathf.SmoothStep(0f, 1f, t / S_MOVE);
            }
            else if (t < S_MOVE + S_POP)
            {
                sposS = 1f;
                sScale = 1f + 0.15f * Mathf.Sin(Mathf.PI * (t - S_MOVE) / S_POP);
            }
            else if (t < S_MOVE + S_POP + S_HOLD)
            {
                sposS = 1f;
            }
            else if (t < S_MOVE + S_POP + S_HOLD + FADE)
            {
                sposS = 1f;
                sAlpha = 1f - (t - (S_MOVE + S_POP + S_HOLD)) / FADE;
            }
            else if (t < S_MOVE + S_POP + S_HOLD + FADE + FADE)
            {
                sposS = 0f;
                sAlpha = (t - (S_MOVE + S_POP + S_HOLD + FADE)) / FADE;
            }
            else
            {
                sposS = 0f;
            }
            Vector2 rel = Vector2.Lerp(sFrom, Vector2.zero, sposS);
            // The shown value follows the position from 1.3 to 1.5 and is rounded to two decimals,
            // e.g. sposS 0.5 → 1.40.
            float value = Mathf.Round(Mathf.Lerp(S_FROM, 1.5f, sposS) * 100f) / 100f;
            // Skips smash.Set when nothing visible changed since the last frame, as during the
            // hold and wait phases.
            if (rel == sRel && sAlpha == this.sAlpha && sScale == this.sScale && value == sValue) return;
            sRel = rel;
            this.sAlpha = sAlpha;
            this.sScale = sScale;
            sValue = value;
            smash.Set(rel, sAlpha, sScale, value);
        }

        void Tick(float dt)
        {
            clock += dt;
            if (smash != null)
            {
                // Wraps by whole cycles, so even a long frame lands back inside the loop: 7.2 →
                // 7.2 − 3.55·2 = 0.1.
                if (clock >= S_CYCLE) clock -= S_CYCLE * Mathf.Floor(clock / S_CYCLE);
                TickSmash(clock); return;
            }
            if (gap != null)
            {
                if (clock >= G_CYCLE) clock -= G_CYCLE * Mathf.Floor(clock / G_CYCLE);
                TickGap(clock);
            }
        }

        // ─── 설명 그림 캡션 ───

        void BuildCaption(string text)
        {
            capPill = CoachUi.Pill(design, "Caption", 0f, 0f, DW, CAP_H, CoachUi.Primary);
            capPill.raycastTarget = false;
            capGroup = capPill.gameObject.AddComponent<CanvasGroup>();
            capGroup.blocksRaycasts = false;
            capGroup.interactable = false;
            capText = CoachUi.Label(capPill.transform, "Text", 0f, 0f, DW, CAP_H, 22, CoachUi.OnPrimary, FontStyle.Bold, TextAnchor.MiddleCenter);
            capText.verticalOverflow = VerticalWrapMode.Overflow;
            capText.text = text;
            // Pill width is the preferred width at size 22 plus 36 of padding; if that exceeds DW,
            // the pill is capped at DW and the font drops to 19.
            float w = Mathf.Ceil(capText.preferredWidth) + 36f;
            if (w > DW)
            {
                w = DW;
                capText.fontSize = 19;
            }
            capPill.rectTransform.sizeDelta = new Vector2(w, CAP_H);
            // Centers the pill within DW: w = 300 gives x = 63.
            capPill.rectTransform.anchoredPosition = new Vector2((DW - w) * 0.5f, 0f); // 가운데 정렬
            capText.rectTransform.sizeDelta = new Vector2(w - 16f, CAP_H);
            capText.rectTransform.anchoredPosition = new Vector2(8f, 0f);
        }

        // ─── 영역 크기에 맞춤 ───

        Vector2 fitted = new Vector2(-1f, -1f);

        /// <summary>
        /// Ignores size changes under half a pixel; an area of 1 or less is recorded but not
        /// applied, so fitting waits until the size changes again.
        /// </summary>
        void Fit()
        {
            Vector2 area = ((RectTransform)transform).rect.size;
            if (Mathf.Abs(area.x - fitted.x) < 0.5f && Mathf.Abs(area.y - fitted.y) < 0.5f) return;
            fitted = area;
            if (area.x <= 1f || area.y <= 1f) return;

            if (design != null)
            {
                // A uniform scale that keeps the whole design box visible: an 852×600 area gives
                // min(2, 1.44) ≈ 1.44.
                float scale = Mathf.Min(area.x / DW, area.y / DH);
                design.localScale = new Vector3(scale, scale, 1f);
            }
            // 사진: 비율을 유지하며 영역 안에 최대로 맞춤
            if (photoBox != null && tex != null && tex.width > 0 && tex.height > 0)
            {
                // Gives the photo the largest box with the texture's aspect: a 1000×800 texture in
                // a 500×500 area becomes 500×400.
                float scale = Mathf.Min(area.x / tex.width, area.y / tex.height);
                photoBox.sizeDelta = new Vector2(
                    Mathf.Floor(tex.width * scale), Mathf.Floor(tex.height * scale));
            }
        }
    }
}
