using UnityEngine;

namespace TalvaTo.Coaching
{
    /// <summary>레퍼런스 영상의 한 구간.</summary>
    public struct VideoClip
    {
        public int   Video;        // 레퍼런스 영상 파일명 숫자
        public string File;        // 영상 파일 경로
        public float Start;        // 재생 시작 초
        public float End;          // 재생 끝 초
        /// <summary>
        /// Marks a clip meant to play only on the first pass.
        /// </summary>
        public bool  FirstPassOnly;
        public Rect  Zoom;
        public string Label;

        public VideoClip(int video, float start, float end, bool firstPassOnly = false)
        { Video = video; File = null; Start = start; End = end; FirstPassOnly = firstPassOnly; Zoom = new Rect(); Label = null; }

        public VideoClip(string file, float start, float end, bool firstPassOnly = false)
        { Video = 0; File = file; Start = start; End = end; FirstPassOnly = firstPassOnly; Zoom = new Rect(); Label = null; }
    }
}
