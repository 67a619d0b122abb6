/*
 * Rebuilds a face or path angle graph as plain UI: a fixed baseline, an angle line, an optional
 * hidden good-range wedge, and the club sprite copied from the analysis screen. Build creates the
 * hierarchy and derives how many local units make a centimetre from how the sprite fits its box.
 * SetAngle rotates the angle line, and for face also the club around its pivot. SetSlide moves the
 * Mover child that holds the club (and, for face, the yellow bar), and SetMirror flips the whole
 * graph horizontally.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TalvaTo.Coaching
{
    /// <summary>
    /// 분석 화면의 Face·Path 그래프를 같은 치수로 다시 구성한다.
    ///  · Face: 흰 가로 기준선 + 노란 막대 + 클럽 스프라이트
    ///  · Path: 회색 점선 + 빨간 목표선 + 클럽 스프라이트
    /// 클럽 스프라이트는 분석 화면의 클럽 이미지에서 가져온다.
    /// </summary>
    public sealed class FacePathView : MonoBehaviour
    {
        const float F_WHITE_W = 751.8f, F_WHITE_H = 3f;        // Face 기준선(공 중심 관통)
        static readonly Vector2 F_CLUB_POS = new Vector2(34f, 32f);   // Face 클럽 센터(공 중심 기준)
        static readonly Vector2 F_CLUB_BOX = new Vector2(249f, 322.1f);
        static readonly Vector2 F_PIVOT = new Vector2(106f, 39f);     // 회전점
        const float F_YELLOW_W = 5.5f, F_YELLOW_H = 291.5f;    // 페이스 각도 선(막대)
        static readonly Color F_YELLOW_COL = new Color(0.9882353f, 0.7058824f, 0.08627451f, 1f);
        const float P_RED_W = 734.42f, P_RED_H = 4f; // Path 목표선
        static readonly Vector2 P_CLUB_POS = new Vector2(35f, 34f);
        static readonly Vector2 P_CLUB_BOX = new Vector2(257.1f, 316f);

        const float DASH = 10f, GAP = 9f, THICK = 3f;
        static readonly Color32 BASE_COL = new Color32(150, 150, 150, 255); // 점선 기준선 회색
        /// <summary>
        /// Scene paths searched under the UIManager object to borrow the analysis screen's club
        /// sprites.
        /// </summary>
        const string ANALYSIS = "AnalysisUI/Detailed Information/";
        const string FACE_CLUB = ANALYSIS + "BigScreen_FaceAngle/Image/Club";
        const string PATH_CLUB = ANALYSIS + "BigScreen_PathAngle/ImpactInfo/PathAngle/Graph/Background/Club";

        void Place(RectTransform ln, RectTransform cl, float deg)
        {
            // 선을 돌리고, Face 클럽은 회전점을 기준으로 함께 돌린다
            float Z = -deg;
            if (ln != null) ln.localRotation = Quaternion.Euler(0, 0, Z);
            if (face && cl != null)
            {
                float rad = Z * Mathf.Deg2Rad, c = Mathf.Cos(rad), s = Mathf.Sin(rad);
                // Rotates the club's offset from the pivot by Z and adds the pivot back, so the
                // club orbits the point the yellow bar turns around; at 0° the offset (-72, -7) is
                // unchanged and the club stays at (34, 32).
                Vector2 d = F_CLUB_POS - F_PIVOT;
                cl.anchoredPosition = F_PIVOT + new Vector2(d.x * c - d.y * s, d.x * s + d.y * c);
                cl.localRotation = Quaternion.Euler(0, 0, Z);
            }
        }

        // ---- 팩토리 ----
        static RectTransform NewRect(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            // Centred anchors and pivot make anchoredPosition an offset from the parent's centre,
            // which every position in this class assumes.
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            return rt;
        }

        static RectTransform Rect(Transform parent, string name, Vector2 pos, Vector2 size, Color col)
        {
            var rt = NewRect(parent, name);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            rt.gameObject.AddComponent<CanvasRenderer>();
            var img = rt.gameObject.AddComponent<Image>();
            img.color = col;
            img.raycastTarget = false;
            return rt;
        }

        static RectTransform Club(Transform parent, Sprite spr, Vector2 pos, Vector2 box)
        {
            var rt = Rect(parent, "Club", pos, box, Color.white);
            var img = rt.GetComponent<Image>();
            img.sprite = spr;
            img.preserveAspect = true;
            return rt;
        }

        static void Dashes(Transform parent, float len)
        {
            var line = NewRect(parent, "Baseline");
            // Lays a 10-unit dash every 19 units from the left end; the last dash is cut to the
            // remaining length so none passes the right end.
            for (float x = -len * 0.5f; x < len * 0.5f; x += DASH + GAP)
            {
                var d = Rect(line, "dash", Vector2.zero,
                    new Vector2(Mathf.Min(DASH, len * 0.5f - x), THICK), BASE_COL);
                // A left pivot makes x the dash's starting edge rather than its centre.
                d.pivot = new Vector2(0f, 0.5f);
                d.anchoredPosition = new Vector2(x, 0f);
            }
        }

        // ---------------------------------------------------------------
        bool face;
        float baseScale;
        Vector2 baseCenter;
        /// <summary>
        /// root carries scale and mirroring, mover is moved by the slide setters, and line and club
        /// are what SetAngle rotates.
        /// </summary>
        RectTransform root, line, club, mover;
        CanvasGroup moverGroup;
        RectTransform wedgeRt;
        GoodWedge wedge;
        float unitsPerCm;
        /// <summary>
        /// NaN makes the first SetAngle always apply, because any comparison with NaN is false.
        /// </summary>
        float angle = float.NaN;

        const float HEAD_PX_PER_CM = 18f;
        const float SPRITE_W_FALLBACK = 303f;   // 클럽 스프라이트가 없을 때의 기준 너비

        /// <param name="panel">그릴 부모(클리핑 패널)</param>
        public static FacePathView Build(RectTransform panel, bool isFace, float scale,
            Vector2 center, bool withWedge)
        {
            var root = NewRect(panel, isFace ? "FacePic" : "PathPic");
            root.anchoredPosition = center;
            root.localScale = new Vector3(scale, scale, 1f);

            var view = root.gameObject.AddComponent<FacePathView>();
            view.face = isFace;
            view.root = root;
            view.baseScale = scale;
            view.baseCenter = center;

            // 분석 화면의 클럽 스프라이트
            Sprite spr = ClubSprite(isFace);

            // cm당 단위 = HEAD_PX_PER_CM × 스프라이트→박스 축척
            Vector2 box = isFace ? F_CLUB_BOX : P_CLUB_BOX;
            // Like preserveAspect, this fits the sprite by its tighter axis. With no sprite, box
            // width over 303 is used; e.g. face gives 249 / 303 ≈ 0.82, so 18 × 0.82 ≈ 14.8 units
            // per cm.
            float spriteToUnit = spr != null ? Mathf.Min(box.x / spr.rect.width, box.y / spr.rect.height)
                : box.x / SPRITE_W_FALLBACK;
            view.unitsPerCm = HEAD_PX_PER_CM * spriteToUnit;

            if (isFace)
            {
                // 흰 기준선 — 공 중심 관통
                Rect(root, "White", Vector2.zero, new Vector2(F_WHITE_W, F_WHITE_H), Color.white);
                // 좋은 범위 부채꼴 — 회전점 기준
                if (withWedge) view.MakeWedge(root, F_PIVOT, true, F_YELLOW_H * 0.5f + DASH);
                // 클럽과 노란 막대는 같은 컨테이너에서 함께 슬라이드한다
                view.MakeMover(root);
                // The club and yellow bar both sit inside the mover, so they slide together while
                // the white baseline and wedge stay fixed.
                view.club = spr != null ? Club(view.mover, spr, F_CLUB_POS, F_CLUB_BOX) : null;
                view.line = Rect(view.mover, "Yellow", F_PIVOT, new Vector2(F_YELLOW_W, F_YELLOW_H),
                    F_YELLOW_COL);
            }
            else
            {
                // 회색 점선 기준선
                Dashes(root, P_RED_W);
                // 좋은 범위 부채꼴 — 공 중심 기준
                if (withWedge) view.MakeWedge(root, Vector2.zero, false, P_RED_W * 0.5f);
                // The red line sits on root, not in the mover, so it never slides; only the club
                // does.
                view.line = Rect(root, "Red", Vector2.zero, new Vector2(P_RED_W, P_RED_H), Color.red);
                // 클럽은 슬라이드 컨테이너에 둔다
                view.MakeMover(root);
                // The path club isn't kept in the club field, so SetAngle turns only the red line
                // on this graph.
                if (spr != null) Club(view.mover, spr, P_CLUB_POS, P_CLUB_BOX);
            }
            return view;
        }

        public void SetAngle(float deg)
        {
            // Changes under 0.001° are skipped, so repeated per-frame calls leave the transforms
            // untouched.
            if (Mathf.Abs(deg - angle) < 0.001f) return;
            angle = deg;
            Place(line, club, deg);
        }

        public void SetMirror(bool on)
        {
            // A negative x scale mirrors the drawing, and negating the centre's x mirrors its
            // placement, so the graph flips around the panel centre.
            root.localScale = new Vector3(on ? -baseScale : baseScale, baseScale, 1f);
            root.anchoredPosition = new Vector2(on ? -baseCenter.x : baseCenter.x, baseCenter.y);
        }

        // 슬라이드 컨테이너
        void MakeMover(RectTransform root)
        {
            mover = NewRect(root, "Mover");
            moverGroup = mover.gameObject.AddComponent<CanvasGroup>();
            moverGroup.blocksRaycasts = false;
            moverGroup.interactable = false;
        }

        // 주어진 각도 방향으로 cm만큼 슬라이드
        public void SetSlideAlong(float cm, float deg, float alpha)
        {
            // Uses the same negated angle as Place, so the mover travels along the line rotated to
            // deg.
            float r = -deg * Mathf.Deg2Rad;
            float d = cm * unitsPerCm;
            mover.anchoredPosition = new Vector2(d * Mathf.Cos(r), d * Mathf.Sin(r));
            moverGroup.alpha = alpha;
        }

        // 가로 슬라이드 — `cm`은 중심에서의 거리
        public void SetSlide(float cm, float alpha)
        {
            // Converts cm with unitsPerCm; e.g. -4 cm at about 14.8 units per cm moves the mover
            // about 59 units left, before root's scale applies.
            mover.anchoredPosition = new Vector2(cm * unitsPerCm, 0f);
            moverGroup.alpha = alpha;
        }

        public void SetWedge(float good, float alpha)
        {
            if (wedge == null) return;
            // The wedge is hidden when there is no range or it is practically transparent; Set
            // still stores the values.
            wedge.gameObject.SetActive(good > 0f && alpha > 0.001f);
            wedge.Set(good, alpha);
        }

        // ---- 좋은 방향 띠 (처음엔 숨김) ----
        void MakeWedge(RectTransform root, Vector2 pivot, bool vertical, float radius)
        {
            // A square with side 2 × radius, centred on the pivot; GoodWedge draws its fans from
            // that centre out to Radius.
            wedgeRt = NewRect(root, "GoodBand");
            wedgeRt.anchoredPosition = pivot;
            wedgeRt.sizeDelta = new Vector2(radius * 2f, radius * 2f);
            wedgeRt.gameObject.AddComponent<CanvasRenderer>();
            wedge = wedgeRt.gameObject.AddComponent<GoodWedge>();
            wedge.raycastTarget = false;
            wedge.Vertical = vertical;
            wedge.Radius = radius;
            wedge.gameObject.SetActive(false);
        }

        static Sprite ClubSprite(bool isFace)
        {
            // Returns null when UIManager, the path or its Image is missing; Build then uses the
            // fallback width and draws no club.
            var ui = GameObject.Find("UIManager");
            if (ui == null) return null;
            var t = ui.transform.Find(isFace ? FACE_CLUB : PATH_CLUB);
            var img = t != null ? t.GetComponent<Image>() : null;
            return img != null ? img.sprite : null;
        }
    }
}
