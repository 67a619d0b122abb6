/*
 * Builds and drives the floating "More" button that follows a coaching sentence. ShowMore builds
 * the overlay canvas once through BuildMore, refreshes the label and opens a 60-second visibility
 * window. UpdateMore, called every frame from Update, then decides whether the button is actually
 * visible. Pressing it runs OnMore, which hides the button and opens either the coaching card for
 * the last judged shot or the subscription prompt, depending on the subscriber flag.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TalvaTo.Coaching
{
    /// <summary>
    /// CoachBubble 아래 "More" 버튼. 말풍선이 보이는 동안만 나타나고 MORE_SECONDS 뒤에 사라진다.
    /// 누르면 구독자에게는 코칭 카드가, 아니면 구독 안내가 열린다.
    /// </summary>
    public sealed partial class CoachPreview
    {
        private void ShowMore()
        {
            // The canvas is built only on first use; later calls reuse moreRoot, which BuildMore
            // leaves inactive.
            if (moreRoot == null) BuildMore();
            // The label is re-read from CoachTexts on every show, not only when the button is
            // built.
            moreText.text = CoachTexts.Ui("more");
            moreWanted = true;
            // Unscaled time keeps a paused or slowed time scale from stretching the window; e.g.
            // shown at 100s, the button stays eligible until 160s.
            moreUntil = Time.unscaledTime + MORE_SECONDS;
            // Applies visibility at once instead of waiting for the next Update frame.
            UpdateMore();
        }

        private const float MORE_SECONDS = 60f;

        /// <summary>More: 구독자면 마지막 판정의 코칭 카드를, 아니면 구독 안내를 연다.</summary>
        private void OnMore()
        {
            // Clearing moreWanted first keeps UpdateMore from reactivating the button on the next
            // frame.
            moreWanted = false;
            if (moreRoot != null) moreRoot.SetActive(false);
            // With no judged result, pressing the button only closes it.
            if (last == null) return;
            if (AsSubscriber)
            {
                // Passes the shot and criteria saved by Judge, the history size, and how many
                // recorded shots share this fault according to RecentSame.
                CoachCardPanel.Show(last, lastShot, lastCriteria, history.Count, RecentSame(last));
                return;
            }
            PremiumSubscribePrompt.Open();
        }

        private Font Font()
        {
            // Reuses the answer text's font so the button matches the panel, and falls back to
            // Unity's built-in legacy font before TryHook has found that text.
            if (answerText != null && answerText.font != null) return answerText.font;
            return Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }

        private void BuildMore()
        {
            GameObject canvasGo = new GameObject("CoachMoreCanvas");
            canvasGo.transform.SetParent(transform, false);
            Canvas canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay above overlay canvases that have lower
            // orders.
            canvas.sortingOrder = 31000;
            CanvasScaler scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Sizes and offsets below are in 1920x1080 reference units and scale with the screen.
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            canvasGo.AddComponent<GraphicRaycaster>();

            GameObject button = new GameObject("More", typeof(RectTransform));
            button.transform.SetParent(canvasGo.transform, false);
            RectTransform rect = (RectTransform)button.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            rect.sizeDelta = new Vector2(240f, 68f);
            // Initial spot is the top-right corner, 34 units in and 540 down; PlaceUnderBubble
            // replaces the anchors and position once a bubble is found.
            rect.anchoredPosition = new Vector2(-34f, -540f);
            Image bg = button.AddComponent<Image>();
            bg.color = new Color32(18, 27, 23, 240);
            CoachUi.Round(bg, 34f);
            CoachUi.AddBorder(bg, 34f, CoachUi.Soft(CoachUi.Primary, 0.6f));
            button.AddComponent<Button>().onClick.AddListener(OnMore);
            moreRect = rect;
            // The CanvasGroup lets UpdateMore fade the button along with the bubble and disable
            // clicks while it is faint.
            moreGroup = button.AddComponent<CanvasGroup>();

            GameObject label = new GameObject("Text", typeof(RectTransform));
            label.transform.SetParent(button.transform, false);
            RectTransform labelRect = (RectTransform)label.transform;
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = labelRect.offsetMax = Vector2.zero;
            Text text = label.AddComponent<Text>();
            text.font = Font();
            text.fontSize = 30;
            text.fontStyle = FontStyle.Bold;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = CoachUi.Accent;
            text.text = CoachTexts.Ui("more");
            // The label ignores raycasts so clicks reach the Button on its parent.
            text.raycastTarget = false;
            moreText = text;
            moreRoot = canvasGo;
            // Starts hidden; only UpdateMore activates it.
            moreRoot.SetActive(false);
        }
    }
}
