/*
 * Makes square frames for saving. Landscape and square inputs lose equal strips from the left and
 * right; portrait inputs are scaled whole into the square and centred on black. Into writes into a
 * caller-sized square Mat and reports failure as false. Make allocates that Mat with the source
 * type and disposes it again if Into fails.
 */
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;

namespace TalvaTo.HighSpeedCapture
{
    /// <summary>
    /// 프레임을 정사각형 Mat으로 변환한다. 가로가 길면 가운데를 잘라내고,
    /// 세로가 길면 비율을 유지해 검은 배경 위 가운데에 맞춘다.
    /// </summary>
    public static class SgSquareCrop
    {
        /// <summary>src를 dst(정사각형, 미리 할당)에 채운다. 실패 시 false.</summary>
        public static bool Into(Mat src, Mat dst)
        {
            if (src == null || src.empty() || dst == null || dst.empty()) return false;
            int srcW = src.cols();
            int srcH = src.rows();
            int side = dst.cols();
            // dst must already be side x side; a non-square target is rejected before any copying.
            if (srcW <= 0 || srcH <= 0 || side <= 0 || dst.rows() != side) return false;
            try
            {
                if (srcW >= srcH)
                {
                    int crop = srcH;
                    // Example: a 640x480 source gives crop 480 and an ROI starting at x=80, which
                    // is the middle 480x480.
                    using (var roi = new Mat(src, new Rect((srcW - crop) / 2, 0, crop, crop)))
                    {
                        // INTER_AREA is used when shrinking and INTER_LINEAR when enlarging; equal
                        // sizes use a plain copy.
                        if (crop != side) Imgproc.resize(roi, dst, new Size(side, side), 0, 0, crop > side ? Imgproc.INTER_AREA : Imgproc.INTER_LINEAR);
                        else roi.copyTo(dst);
                    }
                    return true;
                }

                // For portrait input the height limits the scale: 480x640 into side 320 gives
                // scale 0.5 and a 240x320 fit, placed at x=40, y=0.
                float scale = UnityEngine.Mathf.Min((float)side / srcW, (float)side / srcH);
                int fitW = UnityEngine.Mathf.Max(1, UnityEngine.Mathf.RoundToInt(srcW * scale));
                int fitH = UnityEngine.Mathf.Max(1, UnityEngine.Mathf.RoundToInt(srcH * scale));
                // The whole square is filled first so the side bars stay black; the fourth value
                // sets alpha to 255 on four-channel Mats.
                dst.setTo(new Scalar(0, 0, 0, 255));
                using (var resized = new Mat())
                {
                    Imgproc.resize(src, resized, new Size(fitW, fitH), 0, 0, scale < 1f ? Imgproc.INTER_AREA : Imgproc.INTER_LINEAR);
                    using (var target = new Mat(dst, new Rect((side - fitW) / 2, (side - fitH) / 2, fitW, fitH)))
                        resized.copyTo(target);
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>outSize x outSize 정사각형 Mat을 새로 만든다(실패 시 null).</summary>
        public static Mat Make(Mat src, int outSize)
        {
            if (src == null || src.empty() || outSize <= 0) return null;
            var dst = new Mat(outSize, outSize, src.type());
            if (!Into(src, dst)) { dst.Dispose(); return null; }
            return dst;
        }
    }
}
