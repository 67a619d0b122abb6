using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TalvaTo.Coaching
{
    /// <summary>
    /// Building blocks of the coaching screens.
    ///
    /// The tokens here are the app-wide palette; every coaching screen builds
    /// its chrome out of them.
    /// </summary>
    public static class CoachUi
    {
        //  Tokens — the app-wide palette.
        public static readonly Color32 Fill       = new Color32(11, 18, 16, 255);
        public static readonly Color32 Card       = new Color32(18, 27, 23, 255);
        public static readonly Color32 Stroke     = new Color32(24, 35, 30, 255);   // App-wide border
        public static readonly Color32 Line       = new Color32(35, 49, 40, 255);   // Panel outline
        public const float RADIUS = 16f;      // rounded.xl
        public const float RADIUS_BUTTON = 10f; // rounded.lg
        public const float LINE_W = 1.5f;     // border width
        public static readonly Color32 Body       = new Color32(233, 241, 235, 255);
        public static readonly Color32 Caption    = new Color32(143, 166, 154, 255); // muted

        // Semantic
        public static readonly Color32 Accent = new Color32(158, 255, 0, 255);
        public static readonly Color32 Primary = new Color32(158, 255, 0, 255);
        public static readonly Color32 OnPrimary = new Color32(11, 18, 16, 255);
        public static readonly Color32 Sky     = new Color32(111, 199, 232, 255);
        // Secondary signal — coral, used for alarms.
        public static readonly Color32 Warn    = new Color32(232, 116, 111, 255);
        public static readonly Color32 Gold    = new Color32(232, 180, 90, 255);
        public static readonly Color32 Pink    = new Color32(255, 122, 184, 255);
        // Deactivated form.
        public static readonly Color32 Idle    = new Color32(43, 58, 50, 255);
        public static readonly Color32 Dim     = new Color32(94, 114, 104, 255);     // muted

        // ── Screen frame (1920×1080) ───────────────
        public const float HEADER_TOP = 24f;   // header.top  = spacing.md
        /// <summary>
        /// 96 minus the 60pt button leaves 18 above and 18 below, which is the 18 offset Header
        /// gives Back.
        /// </summary>
        public const float HEADER_H = 96f;     // so its 60pt Back button sits
                                               // dead center in the strip
        public const float EDGE = 24f;         // spacing.md  — inset from each screen edge

        // Inside the header, the rest of the strip holds the title and the badge:
        public const float HEADER_X = 16f;     // Left edge of the header strip
        /// <summary>
        /// 16 from the strip's own left edge, plus the 16 strip inset, puts Back at 32.
        /// </summary>
        public const float BACK_X = 32f;       // Back's 60pt sit dead center in the strip
        public const float TITLE_X = 124f;     // Title after Back, clear of the double tap
        public const float TAG_X = 124f;       // The tag that stands in for a badge, clear of the Back button
        public const float TAGGED_TITLE_X = 256f; // The same title, pushed past that tag
        /// <summary>
        /// 1700 plus the 180-wide badge ends at 1880, inside the strip's right edge at 16 + 1888 =
        /// 1904.
        /// </summary>
        public const float BADGE_X = 1700f;    // Far edge — other pages may or may not wear a badge

        // Corners are an asset, not a formula: one fill texture shared by
        // every rounded surface. Transparent around the mask, so the
        // image's color still reads as the surface.
        const int TEX = 64;       // texture resolution — enough for the 32px capsules
        /// <summary>
        /// Also the 9-slice border, so the corners keep their shape and only the middle stretches.
        /// </summary>
        const int TEX_R = 24;     // corner radius inside the texture itself
        static Sprite roundFill;
        /// <summary>
        /// Ring sprites cached by stroke width in texture pixels, so panels that share a width
        /// share one texture.
        /// </summary>
        static readonly Dictionary<int, Sprite> lineSprites = new Dictionary<int, Sprite>();

        public static Color Soft(Color32 c, float alpha = 0.14f)
        {
            return new Color(c.r / 255f, c.g / 255f, c.b / 255f, alpha);
        }

        /// <summary>The HUD's own Text font (Pretendard), so the coach matches the app.</summary>
        static Font font;
        /// <summary>
        /// The first lookup scans every Text in the scene, active or not, and the result is cached
        /// for the life of the process. A scene with no Text falls back to the built-in font.
        /// </summary>
        public static Font Font
        {
            get
            {
                if (font != null) return font;
                // Prefer a Pretendard face; otherwise take what any live Text uses.
                foreach (Text t in Object.FindObjectsByType<Text>(
                             FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (t == null || t.font == null) continue;

                    if (t.font.name.StartsWith("Pretendard"))
                    {
                        font = t.font;
                        break;
                    }

                    if (font == null) font = t.font;   // just take what's there till we find pretendard
                }
                if (font == null) font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                return font;
            }
        }

        public static GameObject Overlay(string name, int sortingOrder)
        {
            var go = new GameObject(name);
            // The overlay survives scene loads, so the caller owns destroying it.
            Object.DontDestroyOnLoad(go);

            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;

            // Every offset below is in design pixels; scale from one baseline.
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);

            go.AddComponent<GraphicRaycaster>();
            return go;
        }

        public static RectTransform Box(Transform parent, string name, float x, float y, float w, float h)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            // Top-left anchor and pivot, with y negated, so callers give x and y measured down
            // from the parent's top-left corner.
            rt.anchorMax = rt.anchorMin = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(x, -y);
            return rt;
        }

        /// <summary>
        /// The card's surfaces, parent-to-child as declared (so Unity draws the
        /// body over the band): page, band, body. Returns the parent the
        /// rest of the scene goes into.
        /// </summary>
        public static Transform Sheet(Transform root, float bodyHeight, float bandHeight, out RectTransform body, out RectTransform band)
        {
            // The cover reaches 200px past the root on every side, so the fill hides any edge the
            // scaler leaves around the design area.
            CoverAll(root);
            Image page = Stretch(root, "Background").gameObject.AddComponent<Image>();
            page.color = Fill;

            // Bottom-anchored band.
            var bandGo = new GameObject("BandArea", typeof(RectTransform));
            bandGo.transform.SetParent(page.transform, false);
            band = (RectTransform)bandGo.transform;
            band.anchorMax = band.anchorMin = new Vector2(0.5f, 0f);
            band.pivot = new Vector2(0.5f, 0f);
            band.sizeDelta = new Vector2(1920, bandHeight);
            band.anchoredPosition = new Vector2(0f, EDGE);

            // The body fills what the header and band leave.
            RectTransform bodyArea = Stretch(page.transform, "BodyArea");
            // 120 is the header's 24 top plus its 96 height, so the body starts just under the
            // header strip.
            bodyArea.offsetMax = new Vector2(0f, -120);
            // The body ends above the band and its 24 edge gap.
            bodyArea.offsetMin = new Vector2(0f, EDGE + bandHeight);

            var bodyGo = new GameObject("Body", typeof(RectTransform));
            bodyGo.transform.SetParent(bodyArea, false);
            body = (RectTransform)bodyGo.transform;
            body.anchorMax = body.anchorMin = new Vector2(0.5f, 0.5f);
            body.pivot = new Vector2(0.5f, 0.5f);
            body.sizeDelta = new Vector2(1920, bodyHeight);
            body.anchoredPosition = Vector2.zero;

            return page.transform;
        }

        /// <summary>
        /// The header strip every coaching screen wears: Back at the left,
        /// the PREMIUM badge at the right.
        /// </summary>
        public static void Header(Transform sheet, UnityEngine.Events.UnityAction onBack)
        {
            const float top = EDGE;
            // 16 + 1888 + 16 = 1920, so the strip is inset 16 from both sides.
            Panel(sheet, "Header", HEADER_X, top, 1888f, HEADER_H, Card);

            Button(sheet, "Back", BACK_X, top + 18f, 72, 60, "←", Stroke, (Color)Body, onBack, 34);
            Label(Pill(sheet, "Premium", BADGE_X, top + 26f, 180, 44, Gold).transform, "Text", 0, 0, 180, 44, 24, OnPrimary, FontStyle.Bold, TextAnchor.MiddleCenter).text = "PREMIUM";
        }

        /// <summary>
        /// The LESSON badge's exact shape. It comes in different sizes on
        /// the pages that hold one, so it lives here once.
        /// </summary>
        public static Image LessonTag(Transform parent, string name, float x, float y, float w, float h, int size)
        {
            Image tag = Pill(parent, name, x, y, w, h, Primary);
            Label(tag.transform, "Text", 0, 0, w, h, size, OnPrimary, FontStyle.Bold, TextAnchor.MiddleCenter).text = "LESSON";
            return tag;
        }

        public static void CoverAll(Transform root)
        {
            var cover = Stretch(root, "Cover");
            cover.offsetMin = new Vector2(-200, -200);
            cover.offsetMax = new Vector2(200, 200);
            cover.gameObject.AddComponent<Image>().color = Fill;
        }

        public static void Center(RectTransform rt)
        {
            rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
        }

        /// <summary>Top-anchored rect — hug-height bodies and band labels.</summary>
        public static void SetTop(RectTransform rt, float y, float h)
        {
            rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, -y);
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, h);
        }

        /// <summary>
        /// A text block's height: the text's preferred height, rounded up with
        /// 2px slack, and nothing at all when the block is empty.
        /// </summary>
        public static float Height(Text t)
        {
            return string.IsNullOrEmpty(t.text) ? 0 : Mathf.Ceil(t.preferredHeight) + 2f;
        }

        public static RectTransform Stretch(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            return rt;
        }

        /// <summary>
        /// <paramref name="radius"/> in design px: -1 = pill (half height), 0 = sharp, else a corner.
        /// </summary>
        public static Image Panel(Transform parent, string name, float x, float y, float w, float h, Color color, float radius = -1f)
        {
            Image img = Box(parent, name, x, y, w, h).gameObject.AddComponent<Image>();
            img.color = color;
            // Pill mode is capped at RADIUS: a 20-high panel gets a radius of 10, and a 100-high
            // panel gets 16.
            float r = radius < 0 ? Mathf.Min(RADIUS, h * 0.5f) : radius;
            if (r > 0) Round(img, r);

            // Panels in the card's own surface colors wear an outline; any
            // other color (art backgrounds) borders nothing.
            if (Same(color, Card) || Same(color, Stroke) || Same(color, Fill))
                AddBorder(img, r, Line);

            return img;
        }

        public static Sprite RoundFill
        {
            get
            {
                if (roundFill == null) roundFill = MakeRound(0f);
                return roundFill;
            }
        }

        /// <summary>Gives an image the shared rounded fill at the given corner radius.</summary>
        public static void Round(Image img, float radius)
        {
            img.sprite = RoundFill;
            img.type = Image.Type.Sliced;
            // The texture corner is 24px. A multiplier of 24 divided by the radius draws that
            // corner at the requested radius in design px, so radius 16 gives 1.5. Radii under 1
            // are treated as 1.
            img.pixelsPerUnitMultiplier = 24f / Mathf.Max(1f, radius);
        }

        /// <summary>
        /// The outline: a child stretched over the panel, carrying the
        /// panel's own radius so the line hugs the corners at the same radius
        /// as the fill behind it. Sizes to the artwork (pixelsPerUnitMultiplier),
        /// so it reads the same on a 64px capsule and on a 1200px hero.
        /// </summary>
        public static Image AddBorder(Image img, float radius, Color color)
        {
            if (radius <= 0) return null;

            var line = Stretch(img.transform, "Line");
            // As the first child, the ring draws before the panel's other children, but it still
            // draws over the panel's own fill.
            line.SetAsFirstSibling();               // behind whatever the panel draws itself
            var ring = line.gameObject.AddComponent<Image>();

            // Same scale as the fill behind it, so the line follows its corners.
            float ar = 24f / Mathf.Max(1f, radius);   // sprite px per design px along the corner
            // For example, radius 16 gives ar 1.5, so 1.5 × 1.5 × 4 = 9 and the width key is 9, a
            // ring 2.25 texture px wide. The result is clamped to 1..64.
            int w = Mathf.Clamp((int)System.Math.Round(LINE_W * ar * 4), 1, TEX); // 4 texture px per sprite px — under a pixel in design
            if (!lineSprites.TryGetValue(w, out Sprite s))
            {
                // Stored in quarter pixels so nearby widths share a cached sprite.
                s = MakeRound(w / 4f);
                lineSprites[w] = s;
            }
            ring.sprite = s;
            ring.type = Image.Type.Sliced;
            ring.pixelsPerUnitMultiplier = ar;
            ring.color = color;
            ring.raycastTarget = false;
            return ring;
        }

        /// <summary>
        /// One round-rect corner-radius asset — white, so the Image color still
        /// reads. <paramref name="ringWidth"/> 0 is the fill; above 0 the hole
        /// inside is transparent, which is what makes it a ring.
        ///
        /// The mask is analytic, with a pixel of feather at the curve instead of
        /// a jagged edge — Unity does not antialias sprite alpha against the
        /// background, so a hard step reads as a stair on a green ground.
        /// </summary>
        static Sprite MakeRound(float ringWidth)
        {
            var tex = new Texture2D(TEX, TEX, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;      // roundness scales this down — linear keeps the seam clean
            var px = new Color32[TEX * TEX];

            // Sampled at each pixel's center, so the feather straddles the
            // true boundary.
            float half = TEX * 0.5f;

            for (int y = 0; y < TEX; y++)
            for (int x = 0; x < TEX; x++)
            {
                float d = RoundDist(x + 0.5f - half, y + 0.5f - half, half, TEX_R);
                // Alpha is 1 at d ≤ -0.5 and 0 at d ≥ 0.5, which gives a one-pixel linear feather
                // across the edge.
                float a = Mathf.Clamp01(0.5f - d);     // the fill: inside = opaque
                // Taking away the same mask shrunk by ringWidth leaves a band ringWidth thick
                // along the edge.
                if (ringWidth > 0) a -= Mathf.Clamp01(0.5f - (d + ringWidth)); // the hole
                px[y * TEX + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(a) * 255f));
            }

            tex.SetPixels32(px);
            // The second argument makes the texture non-readable after upload, which frees the CPU
            // copy.
            tex.Apply(false, true);
            // Pixels per unit is 100, which the pixelsPerUnitMultiplier values in Round and
            // AddBorder scale against.
            return Sprite.Create(tex, new Rect(0, 0, TEX, TEX), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
                new Vector4(TEX_R, TEX_R, TEX_R, TEX_R));
        }

        /// <summary>Signed distance to a round rect (negative inside).</summary>
        static float RoundDist(float px, float py, float half, float r)
        {
            float dx = Mathf.Abs(px) - (half - r);
            float dy = Mathf.Abs(py) - (half - r);
            float qx = Mathf.Max(dx, 0), qy = Mathf.Max(dy, 0);
            // Outside the corner boxes, the first term measures to the corner arc. Inside, the
            // second term gives the negative distance to the nearest straight side.
            return Mathf.Sqrt(qx * qx + qy * qy) + Mathf.Min(Mathf.Max(dx, dy), 0) - r;
        }

        static bool Same(Color a, Color32 b)
        {
            Color c = b;
            // A tolerance of about one 8-bit step, so a Color that came from a Color32 still
            // matches despite float rounding.
            return Mathf.Abs(a.r - c.r) < 0.004f && Mathf.Abs(a.g - c.g) < 0.004f
                && Mathf.Abs(a.b - c.b) < 0.004f && Mathf.Abs(a.a - c.a) < 0.004f;
        }

        public static Image Pill(Transform parent, string name, float x, float y, float w, float h, Color color)
        {
            // The radius is always half the height, so the ends are full semicircles and are not
            // capped at RADIUS.
            return Panel(parent, name, x, y, w, h, color, h * 0.5f);
        }

        /// <summary>Top-anchored text.</summary>
        public static Text Label(Transform parent, string name, float x, float y, float w, float h,
            int size, Color color, FontStyle style = FontStyle.Normal, TextAnchor align = TextAnchor.UpperLeft)
        {
            Text t = Box(parent, name, x, y, w, h).gameObject.AddComponent<Text>();
            t.font = Font;
            t.fontSize = size;
            t.fontStyle = style;
            t.color = color;
            t.alignment = align;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Text that overflows is cut off, not drawn outside the box, so callers must size the
            // box, for example with Height.
            t.verticalOverflow = VerticalWrapMode.Truncate;
            t.raycastTarget = false;
            return t;
        }

        public static Text Button(Transform parent, string name, float x, float y, float w, float h, string label, Color bg, Color fg, UnityEngine.Events.UnityAction onClick, int size = 30)
        {
            Image panel = Panel(parent, name, x, y, w, h, bg, Mathf.Min(RADIUS_BUTTON, h * 0.5f));
            panel.gameObject.AddComponent<Button>().onClick.AddListener(onClick);
            // On a primary background the label colour is forced to OnPrimary, whatever fg the
            // caller passed.
            if (Same(bg, Primary)) fg = OnPrimary;
            Text t = Label(panel.transform, "Text", 0, 0, w, h, size, fg, FontStyle.Bold, TextAnchor.MiddleCenter);
            t.text = label;
            return t;
        }

        /// <summary>Swaps a panel's outline in place. No outline, nothing to swap.</summary>
        public static void SetBorder(Image panel, Color color)
        {
            Transform line = panel != null ? panel.transform.Find("Line") : null;
            // Finds only a direct child named "Line", which is the one AddBorder creates.
            if (line != null) line.GetComponent<Image>().color = color;
        }

        public static Color GradeColor(CoachGrade g)
        {
            if (g == CoachGrade.Alarm)                       return Warn;
            if (g == CoachGrade.Bad)                         return Gold;
            if (g == CoachGrade.Great || g == CoachGrade.Good) return Primary;
            // Any grade not listed here, including ones added later, reads as Caption.
            return Caption;
        }
    }
}
