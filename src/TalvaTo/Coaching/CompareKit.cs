/*
 * Static helpers that build comparison screens inside an 864x486 area. Panel creates a clipped
 * black panel and returns a zero-size center point, and Rect, Img and Txt then place children
 * relative to that point with center anchors. Chip makes a label pill, and FitChip resizes it to
 * its text and returns where the next chip goes.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TalvaTo.Coaching
{
    // 비교 화면 공통 배치 도구. 좌우 패널, 칩, 이미지·텍스트를 가운데 앵커로 찍어낸다.
    public static class CompareKit
    {
        /// <summary>
        /// The numbers fit together: RIGHT_X 438 is PANEL_W 426 plus a 12 gap, and 438 + 426 = W.
        /// Panels run from 44 to 400, leaving 8 units before BOTTOM_TOP.
        /// </summary>
        public const float W = 864f;
        public const float H = 486f;
        public const float PANEL_W = 426f;
        public const float PANEL_TOP = 44f;
        public const float PANEL_H = 356f;
        public const float BOTTOM_TOP = 408f;
        public const float CHIP_H = 36f;
        public const float RIGHT_X = 438f;

        // 검은 둥근 패널. 밖으로 나가는 그림은 잘리고, 안에 그릴 기준점(Center)을 돌려준다.
        public static RectTransform Panel(Transform parent, string name, float x, float y, float w, float h)
        {
            var bg = CoachUi.Panel(parent, name, x, y, w, h, Color.black, 14f);
            bg.raycastTarget = false;
            // RectMask2D clips children to the panel's rectangle, so drawings that extend past it
            // are cut off.
            bg.gameObject.AddComponent<RectMask2D>();
            return Center(bg.transform);
        }

        public static RectTransform Center(Transform parent)
        {
            // A zero-size child anchored at the parent's middle, so children's positions become
            // offsets from the panel center.
            var r = new GameObject("Center", typeof(RectTransform)).transform as RectTransform;
            r.SetParent(parent, false);
            Vector2 c = new Vector2(0.5f, 0.5f);
            r.pivot = c;
            r.anchorMin = r.anchorMax = c;
            r.anchoredPosition = Vector2.zero;
            r.sizeDelta = Vector2.zero;
            return r;
        }

        public static Image Chip(Transform parent, string name, float x, Color color, out Text label)
        {
            // Created 200 wide; FitChip later sets the real width.
            var pill = CoachUi.Pill(parent, name, x, 0f, 200f, CHIP_H, color);
            pill.raycastTarget = false;
            label = CoachUi.Label(pill.transform, "Text", 0f, 0f, 200f, CHIP_H, 20, CoachUi.OnPrimary, FontStyle.Bold, TextAnchor.MiddleCenter);
            return pill;
        }

        // 글자 폭에 맞춰 칩을 늘리고 x에 놓는다. 다음 칩이 올 x를 돌려준다.
        public static float FitChip(Image pill, Text t, float x)
        {
            // For example, a preferredWidth of 80.2 gives 81 + 32 = 113, and x = 0 returns 113;
            // callers add their own gap.
            float w = Mathf.Ceil(t.preferredWidth) + 32f;
            pill.rectTransform.sizeDelta = new Vector2(w, pill.rectTransform.sizeDelta.y);
            pill.rectTransform.anchoredPosition = new Vector2(x, pill.rectTransform.anchoredPosition.y);
            t.rectTransform.sizeDelta = new Vector2(w, t.rectTransform.sizeDelta.y);
            return x + w;
        }

        // 투명 이미지와 버튼을 붙여 탭을 받는다. 이미 버튼이 있으면 그대로 둔다.
        public static void TapToRestart(GameObject go, UnityAction onTap)
        {
            // The fully transparent Image is the raycast target that lets the Button receive taps.
            if (go.GetComponent<Image>() == null)
                go.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            if (go.GetComponent<Button>() == null)
            {
                var b = go.AddComponent<Button>();
                b.transition = Selectable.Transition.None;
                b.onClick.AddListener(onTap);
            }
        }

        public static RectTransform Rect(Transform parent, string name, Vector2 pos, Vector2 size)
        {
            var g = new GameObject(name, typeof(RectTransform));
            var r = (RectTransform)g.transform;
            r.SetParent(parent, false);
            Vector2 c = new Vector2(0.5f, 0.5f);
            r.pivot = c;
            r.anchorMin = r.anchorMax = c;
            // With center anchors and pivot, pos is an offset of the object's center from the
            // parent's center.
            r.anchoredPosition = pos;
            r.sizeDelta = size;
            return r;
        }

        public static Image Img(Transform parent, string name, Vector2 pos, Vector2 size, Color col, Sprite spr = null, bool keepAspect = false)
        {
            var r = Rect(parent, name, pos, size);
            r.gameObject.AddComponent<CanvasRenderer>();
            var img = r.gameObject.AddComponent<Image>();
            img.color = col;
            img.sprite = spr;
            img.preserveAspect = keepAspect;
            img.raycastTarget = false;
            return img;
        }

        // 씬의 UIManager 아래 경로에 있는 Image의 스프라이트를 빌려 온다. 없으면 null.
        public static Sprite AnalysisSprite(string pathUnderUiManager)
        {
            // GameObject.Find only finds active objects, while transform.Find accepts a
            // slash-separated path and also reaches inactive children.
            var root = GameObject.Find("UIManager");
            if (root == null) return null;
            var t = root.transform.Find(pathUnderUiManager);
            var img = t != null ? t.GetComponent<Image>() : null;
            return img != null ? img.sprite : null;
        }

        public static Text Txt(Transform parent, string name, Vector2 pos, Vector2 size, Vector2 pivot, int fontSize,
                               Color col, FontStyle style, TextAnchor align)
        {
            var r = Rect(parent, name, pos, size);
            r.pivot = pivot;
            // Because anchoredPosition places the pivot, a pivot of (0, 0.5) puts the text's left
            // edge at pos.
            r.anchoredPosition = pos;
            r.gameObject.AddComponent<CanvasRenderer>();
            var t = r.gameObject.AddComponent<Text>();
            t.font = CoachUi.Font;
            t.fontSize = fontSize;
            t.fontStyle = style;
            t.color = col;
            t.alignment = align;
            // With overflow on both axes, size does not wrap or clip the text.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            // Rich-text tags in the string are rendered rather than shown as text.
            t.supportRichText = true;
            return t;
        }
    }
}
