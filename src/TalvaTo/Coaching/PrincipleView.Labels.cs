using UnityEngine;
using UnityEngine.UI;

namespace TalvaTo.Coaching
{
    /// <summary>
    /// 원리 영상 위의 이름표. 원본 1920×1080 좌표의 칸(위 세 칸, 아래 정면·옆 합성)을
    /// 지금 영상 크기로 줄여 각 칸 왼쪽 위에 태그를 붙이고, 오른쪽 위에 뷰 이름 칩을 둔다.
    /// </summary>
    public sealed partial class PrincipleView
    {
        /// <summary>칸 모서리에서 태그까지의 여백(px).</summary>
        private const float TAG_PAD = 8f;
        private const float TAG_GAP = 6f;
        private const float CHIP_W = 160f;

        /// <summary>이름표를 새로 만든다. 영역 크기가 바뀌면 Update가 다시 부른다.</summary>
        private void BuildLabels()
        {
            var p = ((RectTransform)transform).rect;
            builtSize = new Vector2(p.width, p.height);
            if (labels != null) Destroy(labels.gameObject);

            float k = videoW / VIDEO_W;
            float h = VIDEO_H * k;
            // The label layer lies exactly over the fitted video, so cell corners scale by k.
            labels = CoachUi.Box(transform, "Labels", videoX, STRIP, videoW, h);

            for (int i = 0; i < TopCells.Length; i++)
            {
                Rect c = TopCells[i];
                TagAt(c.x * k + TAG_PAD, c.y * k + TAG_PAD, CoachTexts.Ui(TopKeys[i]), CoachUi.Primary, CoachUi.OnPrimary);
            }
            // The two lower cells are the sum of the three motions, seen from the front and the side.
            SumTags(SumFront, "pv_front", k);
            SumTags(SumSide, "pv_side", k);

            // The view chip sits in the strip above the video, at its right edge.
            viewChipBg = CoachUi.Pill(labels, "ViewChip", videoW - CHIP_W, -STRIP, CHIP_W, STRIP - 2f, CoachUi.Sky);
            viewChipBg.raycastTarget = false;
            viewChip = CoachUi.Label(viewChipBg.transform, "Text", 0, 0, CHIP_W, STRIP - 2f,
                14, CoachUi.OnPrimary, FontStyle.Bold, TextAnchor.MiddleCenter);
            viewChipBg.gameObject.SetActive(false);
            // Forces UpdateChip to write the chip again on the next frame.
            shownView = -1;
        }

        private void SumTags(Rect cell, string viewKey, float k)
        {
            float x = cell.x * k + TAG_PAD, y = cell.y * k + TAG_PAD;
            x = TagAt(x, y, CoachTexts.Ui("pv_sum"), CoachUi.Primary, CoachUi.OnPrimary);
            TagAt(x + TAG_GAP, y, CoachTexts.Ui(viewKey), CoachUi.Stroke, CoachUi.Body);
        }
    }
}
