/*
 * Shows one video in a component placed on a given area. Play creates the video box on first use,
 * or reuses it, sizes it with Layout, and starts two clips from the same file: 0 to 4.4 s, then
 * 4.4 to 25.4 s. Each frame, Update re-lays out and rebuilds the labels when the area size changes
 * by more than one pixel. It then refreshes a chip whose text follows playback time across three
 * start times. Disabling the component stops playback.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TalvaTo.Coaching
{
    /// <summary>
    /// 원리 영상 보기. 영상을 영역에 16:9로 맞춰 배치하고,
    /// 재생 시점에 따라 현재 뷰 이름 칩을 갱신.
    /// </summary>
    public sealed partial class PrincipleView : MonoBehaviour
    {
        public const string FileName = "3원운동_원리.mp4";
        /// <summary>원본 영상 해상도.</summary>
        private const float VIDEO_W = 1920f, VIDEO_H = 1080f;
        /// <summary>영상 위쪽 여백.</summary>
        private const float STRIP = 26f;
        /// <summary>도입 구간 끝(초).</summary>
        private const float BUILD_END = 4.4f;
        /// <summary>이후 구간 끝(초).</summary>
        private const float LOOP_END = 25.4f;

        private CoachVideo video;
        private RectTransform videoRt;
        private RectTransform labels;
        private Text viewChip;
        private Image viewChipBg;
        private Vector2 builtSize;
        private float videoX, videoW;
        /// <summary>
        /// View i is shown from ViewStarts[i] seconds onward; before 4.4 s the chip is hidden.
        /// </summary>
        private static readonly float[] ViewStarts = { BUILD_END, 11.4f, 18.4f };
        private static readonly string[] ViewKeys = { "pv_front", "pv_side", "pv_2d" };
        /// <summary>
        /// -1 means hidden; UpdateChip compares against it to skip repeated text updates.
        /// </summary>
        private int shownView = -1;

        /// <summary>원본 영상 좌표(px) 기준 상단 세 칸.</summary>
        private static readonly Rect[] TopCells =
        {
            new Rect(0,    0, 624, 524),
            new Rect(648,  0, 624, 524),
            new Rect(1296, 0, 624, 524)
        };
        /// <summary>
        /// Matches TopCells by index.
        /// </summary>
        private static readonly string[] TopKeys = { "pv_wrist", "pv_neck", "pv_spine" };
        /// <summary>
        /// Rects are in source video pixels: 972+948 reaches 1920 and 548+532 reaches 1080.
        /// </summary>
        private static readonly Rect SumFront = new Rect(0,   548, 948, 532);
        private static readonly Rect SumSide = new Rect(972, 548, 948, 532);

        /// <summary>도입 구간(0-4.4s)과 이후 구간.</summary>
        private static readonly VideoClip[] Clips =
        {
            new VideoClip(FileName, 0f,        BUILD_END, true),
            new VideoClip(FileName, BUILD_END, LOOP_END,  false)
        };

        public static PrincipleView Attach(RectTransform area)
        {
            var v = area.GetComponent<PrincipleView>();
            // Reuses an existing component, so repeated calls do not stack duplicates.
            if (v == null) v = area.gameObject.AddComponent<PrincipleView>();
            return v;
        }

        public void Play()
        {
            if (video == null)
            {
                // Layout must run after videoRt exists, because it sizes that rect.
                videoRt = CoachUi.Box(transform, "Video", 0, STRIP, 16f, 9f);
                Layout();
                video = CoachVideo.Attach(videoRt, Clips, null);
            }
            else { Layout(); video.Play(Clips, null); }
            BuildLabels();
        }

        public void Stop() { if (video != null) video.Stop(); }

        /// <summary>영상을 영역에 16:9로 맞추고 가로 가운데 정렬.</summary>
        private void Layout()
        {
            var p = GetComponent<RectTransform>().rect;
            // Height is kept at 90 or more after the strip is removed; width is capped to the
            // area, and height is recomputed from width to keep 16:9. A 1000x400 area gives h 374,
            // width 664.9 and an x offset of 167.6.
            float h = Mathf.Max(90, p.height - STRIP);
            videoW = Mathf.Min(p.width, h * VIDEO_W / VIDEO_H);
            h = videoW * VIDEO_H / VIDEO_W;
            videoX = (p.width - videoW) * 0.5f;
            videoRt.sizeDelta = new Vector2(videoW, h);
            videoRt.anchoredPosition = new Vector2(videoX, -STRIP);
        }

        /// <summary>글자 폭에 맞춘 태그를 (x, y)에 놓고 태그 오른쪽 끝 x를 반환.</summary>
        private float TagAt(float x, float y, string text, Color bg, Color fg)
        {
            // Measures the text with a temporary label, adds 20 of padding, destroys the probe,
            // then builds the pill; returning the right edge lets tags be placed side by side.
            var probe = CoachUi.Label(labels, "Probe", 0, 0, 600, 24,
                14, Color.clear, FontStyle.Bold, TextAnchor.MiddleCenter);
            probe.text = text;
            float w = Mathf.Ceil(probe.preferredWidth) + 20f;
            Destroy(probe.gameObject);
            var img = CoachUi.Pill(labels, "Tag", x, y, w, 24, bg);
            img.raycastTarget = false;
            CoachUi.Label(img.transform, "Text", 0, 0, w, 24,
                14, fg, FontStyle.Bold, TextAnchor.MiddleCenter).text = text;
            return x + w;
        }

        /// <summary>영역 크기가 바뀌면 다시 배치.</summary>
        private void Update()
        {
            var p = (RectTransform)transform;
            // Until labels exist, nothing is updated, not even the chip.
            if (labels == null) return;
            // A one-pixel tolerance keeps tiny size changes from triggering a rebuild.
            if (Mathf.Abs(p.rect.width - builtSize.x) > 1f ||
                Mathf.Abs(p.rect.height - builtSize.y) > 1f)
            {
                Layout();
                BuildLabels();
            }
            UpdateChip();
        }

        /// <summary>재생 시점에 맞는 뷰 이름 표시.</summary>
        private void UpdateChip()
        {
            if (viewChip == null) return;
            // With no video, a time of -1 selects no view.
            double t = video != null ? video.PlayTime : -1;
            int v = -1;
            // Scanning from the last start finds the latest one already reached; at 12 s this is
            // index 1.
            for (int i = ViewStarts.Length - 1; i >= 0; i--)
                if (t >= ViewStarts[i]) { v = i; break; }
            if (v == shownView) return;
            shownView = v;
            viewChipBg.gameObject.SetActive(v >= 0);
            if (v >= 0) viewChip.text = CoachTexts.Ui(ViewKeys[v]);
        }

        private void OnDisable() { Stop(); }
    }
}
