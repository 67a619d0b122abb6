// Stand-in for OpenCV for Unity's ImgprocModule: the called Imgproc members hand on to OpenCvSharp4's Cv2.
using System.Collections.Generic;
using OpenCVForUnity.CoreModule;
using Cv = OpenCvSharp;

namespace OpenCVForUnity.ImgprocModule
{
    /// <summary>
    /// Each Imgproc call here casts its int codes to the matching OpenCvSharp enum and runs the Cv2
    /// function on the Mat wrapped in .m. findContours and HoughLinesP then copy OpenCvSharp's
    /// arrays into the caller's list and Mat in the layout OpenCV uses: a 1 x N CV_32SC4 hierarchy
    /// and an N x 1 CV_32SC4 segment Mat.
    /// </summary>
    public static class Imgproc
    {
        public const int COLOR_BGR2BGRA = 0, COLOR_BGRA2BGR = 1, COLOR_BGR2RGBA = 2, COLOR_RGBA2BGR = 3, COLOR_BGR2RGB = 4,
            COLOR_RGB2BGR = 4, COLOR_BGRA2RGBA = 5, COLOR_RGBA2BGRA = 5, COLOR_BGR2GRAY = 6, COLOR_RGB2GRAY = 7,
            COLOR_GRAY2BGR = 8, COLOR_GRAY2RGB = 8, COLOR_GRAY2BGRA = 9, COLOR_GRAY2RGBA = 9, COLOR_BGRA2GRAY = 10,
            COLOR_RGBA2GRAY = 11, COLOR_BGR2HSV = 40, COLOR_RGB2HSV = 41, COLOR_RGBA2RGB = 1, COLOR_BGRA2RGB = 3, COLOR_RGB2RGBA = 0;
        public const int INTER_NEAREST = 0, INTER_LINEAR = 1, INTER_CUBIC = 2, INTER_AREA = 3;
        public const int THRESH_BINARY = 0, THRESH_BINARY_INV = 1, THRESH_OTSU = 8;
        public const int MORPH_RECT = 0, MORPH_CROSS = 1, MORPH_ELLIPSE = 2;
        public const int MORPH_ERODE = 0, MORPH_DILATE = 1, MORPH_OPEN = 2, MORPH_CLOSE = 3;
        public const int RETR_EXTERNAL = 0, RETR_LIST = 1, CHAIN_APPROX_NONE = 1, CHAIN_APPROX_SIMPLE = 2;
        public const int DIST_L1 = 1, DIST_L2 = 2;
        public const int FONT_HERSHEY_SIMPLEX = 0, LINE_8 = 8, LINE_AA = 16, FILLED = -1;

        public static void cvtColor(Mat src, Mat dst, int code) => Cv.Cv2.CvtColor(src.m, dst.m, (Cv.ColorConversionCodes)code);
        public static void cvtColor(Mat src, Mat dst, int code, int dstCn) => Cv.Cv2.CvtColor(src.m, dst.m, (Cv.ColorConversionCodes)code, dstCn);
        public static void resize(Mat src, Mat dst, Size size) => resize(src, dst, size, 0, 0, INTER_LINEAR);
        public static void resize(Mat src, Mat dst, Size size, double fx, double fy, int interpolation)
            => Cv.Cv2.Resize(src.m, dst.m, size.Cv, fx, fy, (Cv.InterpolationFlags)interpolation);
        public static void Canny(Mat image, Mat edges, double t1, double t2) => Cv.Cv2.Canny(image.m, edges.m, t1, t2);
        public static void GaussianBlur(Mat src, Mat dst, Size k, double sigmaX) => Cv.Cv2.GaussianBlur(src.m, dst.m, k.Cv, sigmaX);
        public static double threshold(Mat src, Mat dst, double thresh, double maxval, int type)
            => Cv.Cv2.Threshold(src.m, dst.m, thresh, maxval, (Cv.ThresholdTypes)type);
        public static Mat getStructuringElement(int shape, Size ksize)
            => new Mat(Cv.Cv2.GetStructuringElement((Cv.MorphShapes)shape, ksize.Cv));
        public static void dilate(Mat src, Mat dst, Mat kernel) => Cv.Cv2.Dilate(src.m, dst.m, kernel.m);
        public static void dilate(Mat src, Mat dst, Mat kernel, Point anchor, int iterations)
            => Cv.Cv2.Dilate(src.m, dst.m, kernel.m, new Cv.Point((int)anchor.x, (int)anchor.y), iterations);
        public static void erode(Mat src, Mat dst, Mat kernel) => Cv.Cv2.Erode(src.m, dst.m, kernel.m);
        public static void morphologyEx(Mat src, Mat dst, int op, Mat kernel) => Cv.Cv2.MorphologyEx(src.m, dst.m, (Cv.MorphTypes)op, kernel.m);
        public static void distanceTransform(Mat src, Mat dst, int distanceType, int maskSize)
            => Cv.Cv2.DistanceTransform(src.m, dst.m, (Cv.DistanceTypes)distanceType, (Cv.DistanceTransformMasks)maskSize);
        public static void findContours(Mat image, List<MatOfPoint> contours, Mat hierarchy, int mode, int method)
        {
            Cv.Cv2.FindContours(image.m, out Cv.Point[][] pts, out Cv.HierarchyIndex[] h, (Cv.RetrievalModes)mode, (Cv.ContourApproximationModes)method);
            contours.Clear();
            foreach (var c in pts) contours.Add(new MatOfPoint(c));
            hierarchy.m.Create(1, h.Length, Cv.MatType.CV_32SC4);
            for (int i = 0; i < h.Length; i++) hierarchy.put(0, i, h[i].Next, h[i].Previous, h[i].Child, h[i].Parent);
        }
        /// <summary>Segments as OpenCV gives them: an N x 1 CV_32SC4 Mat of x1, y1, x2, y2.</summary>
        public static void HoughLinesP(Mat image, Mat lines, double rho, double theta, int threshold, double minLineLength, double maxLineGap)
        {
            var segs = Cv.Cv2.HoughLinesP(image.m, rho, theta, threshold, minLineLength, maxLineGap);
            lines.m.Create(segs.Length, 1, Cv.MatType.CV_32SC4);
            for (int i = 0; i < segs.Length; i++) lines.put(i, 0, segs[i].P1.X, segs[i].P1.Y, segs[i].P2.X, segs[i].P2.Y);
        }
        public static void line(Mat img, Point a, Point b, Scalar color) => line(img, a, b, color, 1);
        public static void line(Mat img, Point a, Point b, Scalar color, int thickness) => Cv.Cv2.Line(img.m, a.Cv, b.Cv, color.Cv, thickness);
        public static void line(Mat img, Point a, Point b, Scalar color, int thickness, int lineType)
            => Cv.Cv2.Line(img.m, a.Cv, b.Cv, color.Cv, thickness, (Cv.LineTypes)lineType);
        public static void circle(Mat img, Point c, int radius, Scalar color) => circle(img, c, radius, color, 1);
        public static void circle(Mat img, Point c, int radius, Scalar color, int thickness) => Cv.Cv2.Circle(img.m, c.Cv, radius, color.Cv, thickness);
        public static void circle(Mat img, Point c, int radius, Scalar color, int thickness, int lineType)
            => Cv.Cv2.Circle(img.m, c.Cv, radius, color.Cv, thickness, (Cv.LineTypes)lineType);
        public static void rectangle(Mat img, Point a, Point b, Scalar color, int thickness) => Cv.Cv2.Rectangle(img.m, a.Cv, b.Cv, color.Cv, thickness);
        public static void ellipse(Mat img, Point c, Size axes, double angle, double startAngle, double endAngle, Scalar color, int thickness)
            => Cv.Cv2.Ellipse(img.m, c.Cv, axes.Cv, angle, startAngle, endAngle, color.Cv, thickness);
        public static void ellipse(Mat img, Point c, Size axes, double angle, double startAngle, double endAngle, Scalar color, int thickness, int lineType)
            => Cv.Cv2.Ellipse(img.m, c.Cv, axes.Cv, angle, startAngle, endAngle, color.Cv, thickness, (Cv.LineTypes)lineType);
        public static void putText(Mat img, string text, Point org, int fontFace, double fontScale, Scalar color, int thickness, int lineType)
            => Cv.Cv2.PutText(img.m, text, org.Cv, (Cv.HersheyFonts)fontFace, fontScale, color.Cv, thickness, (Cv.LineTypes)lineType);
        public static void putText(Mat img, string text, Point org, int fontFace, double fontScale, Scalar color, int thickness)
            => putText(img, text, org, fontFace, fontScale, color, thickness, LINE_8);
        public static Size getTextSize(string text, int fontFace, double fontScale, int thickness, int[] baseLine)
        {
            var s = Cv.Cv2.GetTextSize(text, (Cv.HersheyFonts)fontFace, fontScale, thickness, out int bl);
            if (baseLine != null && baseLine.Length > 0) baseLine[0] = bl;
            return new Size(s.Width, s.Height);
        }
    }
}
