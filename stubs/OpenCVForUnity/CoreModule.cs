// Stand-in for OpenCV for Unity's CoreModule (Mat and its kin, CvType, Core, Point/Size/Rect/Scalar/RotatedRect):
// each Mat holds an OpenCvSharp4 Mat and every called member hands on to it, so the image work is real OpenCV.
using System;
using System.Collections.Generic;
using Cv = OpenCvSharp;

namespace OpenCVForUnity.CoreModule
{
    public static class CvType
    {
        public const int CV_8U = 0, CV_8S = 1, CV_16U = 2, CV_16S = 3, CV_32S = 4, CV_32F = 5, CV_64F = 6;
        public static int makeType(int depth, int channels) => (depth & 7) + ((channels - 1) << 3);
        public static int CV_8UC(int ch) => makeType(CV_8U, ch);
        // type = depth + (channels - 1) * 8, as OpenCV numbers them
        public const int CV_8UC1 = 0, CV_8UC2 = 8, CV_8UC3 = 16, CV_8UC4 = 24;
        public const int CV_32SC1 = 4, CV_32SC2 = 12, CV_32SC4 = 28;
        public const int CV_32FC1 = 5, CV_32FC2 = 13, CV_64FC1 = 6;
    }

    public class Point
    {
        public double x, y;
        public Point() { }
        public Point(double x, double y) { this.x = x; this.y = y; }
        internal Cv.Point Cv => new Cv.Point((int)Math.Round(x), (int)Math.Round(y));
        public override string ToString() => "{" + x + ", " + y + "}";
    }
    public class Size
    {
        public double width, height;
        public Size() { }
        public Size(double width, double height) { this.width = width; this.height = height; }
        internal Cv.Size Cv => new Cv.Size((int)width, (int)height);
    }
    public class Rect
    {
        public int x, y, width, height;
        public Rect() { }
        public Rect(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        /// <summary>
        /// In this stub the area is an int product of the two sides. OpenCV for Unity's Rect.area
        /// gives a double.
        /// </summary>
        public int area() => width * height;
        internal Cv.Rect Cv => new Cv.Rect(x, y, width, height);
    }
    public class Scalar
    {
        public double[] val = new double[4];
        public Scalar(double v0) { val[0] = v0; }
        public Scalar(double v0, double v1, double v2) { val[0] = v0; val[1] = v1; val[2] = v2; }
        public Scalar(double v0, double v1, double v2, double v3) { val[0] = v0; val[1] = v1; val[2] = v2; val[3] = v3; }
        internal Cv.Scalar Cv => new Cv.Scalar(val[0], val[1], val[2], val[3]);
        internal static Scalar From(Cv.Scalar s) => new Scalar(s.Val0, s.Val1, s.Val2, s.Val3);
    }
    public class RotatedRect
    {
        public Point center; public Size size; public double angle;
        public RotatedRect(Point center, Size size, double angle) { this.center = center; this.size = size; this.angle = angle; }
    }

    public class Mat : IDisposable
    {
        internal Cv.Mat m;
        internal Mat(Cv.Mat inner) { m = inner; }
        public Mat() { m = new Cv.Mat(); }
        public Mat(int rows, int cols, int type) { m = new Cv.Mat(rows, cols, (Cv.MatType)type); }
        public Mat(int rows, int cols, int type, Scalar s) { m = new Cv.Mat(rows, cols, (Cv.MatType)type, s.Cv); }
        public Mat(Size size, int type) { m = new Cv.Mat(size.Cv, (Cv.MatType)type); }
        public Mat(Mat src, Rect roi) { m = new Cv.Mat(src.m, roi.Cv); }

        public static Mat zeros(int rows, int cols, int type) => new Mat(rows, cols, type, new Scalar(0, 0, 0, 0));
        public int rows() => m.Rows;
        public int cols() => m.Cols;
        public int width() => m.Cols;
        public int height() => m.Rows;
        public int type() => (int)m.Type();
        public int depth() => m.Depth();
        public int channels() => m.Channels();
        public bool IsDisposed => m.IsDisposed;
        public bool empty() => m.IsDisposed || m.Empty();
        public long total() => m.Total();
        public long elemSize() => m.ElemSize();
        public Size size() => new Size(m.Cols, m.Rows);
        public bool isContinuous() => m.IsContinuous();
        public Mat clone() => new Mat(m.Clone());
        public void copyTo(Mat dst) => m.CopyTo(dst.m);
        public void copyTo(Mat dst, Mat mask) => m.CopyTo(dst.m, mask.m);
        public void convertTo(Mat dst, int rtype) => m.ConvertTo(dst.m, (Cv.MatType)rtype);
        public void create(int rows, int cols, int type) => m.Create(rows, cols, (Cv.MatType)type);
        public Mat setTo(Scalar s) { m.SetTo(s.Cv); return this; }
        public Mat row(int y) => new Mat(m.Row(y));
        public Mat submat(Rect r) => new Mat(this, r);
        public Mat submat(int rowStart, int rowEnd, int colStart, int colEnd) => new Mat(m.SubMat(rowStart, rowEnd, colStart, colEnd));
        public void release() => m.Release();
        public virtual void Dispose() { m.Dispose(); }

        /// <summary>
        /// In this stub the typed get and put overloads copy raw bytes without checking the array's
        /// element type against the Mat's depth or the array length against its channel count.
        /// OpenCV for Unity instead throws when the type does not fit or the length is not a
        /// multiple of the channels.
        /// </summary>
        public int get(int row, int col, byte[] data) => Copy(row, col, data, false);
        public int get(int row, int col, sbyte[] data) => Copy(row, col, data, false);
        public int get(int row, int col, short[] data) => Copy(row, col, data, false);
        public int get(int row, int col, int[] data) => Copy(row, col, data, false);
        public int get(int row, int col, float[] data) => Copy(row, col, data, false);
        public int get(int row, int col, double[] data) => Copy(row, col, data, false);
        public int put(int row, int col, params byte[] data) => Copy(row, col, data, true);
        public int put(int row, int col, params int[] data) => Copy(row, col, data, true);
        public int put(int row, int col, params float[] data) => Copy(row, col, data, true);
        /// <summary>
        /// This stub copies the doubles' own bytes whatever the Mat's depth, so it is only right
        /// for CV_64F Mats. OpenCV for Unity converts each value to the Mat's depth before storing
        /// it.
        /// </summary>
        public int put(int row, int col, params double[] data) => Copy(row, col, data, true);

        /// <summary>The channel values of one element, as doubles (null outside the Mat).</summary>
        public double[] get(int row, int col)
        {
            if (row < 0 || col < 0 || row >= m.Rows || col >= m.Cols) return null;
            int ch = m.Channels();
            var r = new double[ch];
            unsafe
            {
                byte* p = (byte*)m.Ptr(row, col);
                for (int c = 0; c < ch; c++)
                    switch (m.Depth())
                    {
                        case CvType.CV_8U: r[c] = p[c]; break;
                        case CvType.CV_8S: r[c] = ((sbyte*)p)[c]; break;
                        case CvType.CV_16U: r[c] = ((ushort*)p)[c]; break;
                        case CvType.CV_16S: r[c] = ((short*)p)[c]; break;
                        case CvType.CV_32S: r[c] = ((int*)p)[c]; break;
                        case CvType.CV_32F: r[c] = ((float*)p)[c]; break;
                        default: r[c] = ((double*)p)[c]; break;
                    }
            }
            return r;
        }

        // Copies data from/to the Mat in row-major order starting at (row, col), up to the end of the Mat;
        // gives the number of bytes moved. Works on sub-matrices (each row is copied on its own).
        unsafe int Copy<T>(int row, int col, T[] data, bool toMat) where T : unmanaged
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (m.Empty()) return 0;
            long es = m.ElemSize();
            long rowBytes = m.Cols * es;
            long want = (long)data.Length * sizeof(T);
            long offset = col * es;
            long moved = 0;
            fixed (T* pd = data)
            {
                byte* bd = (byte*)pd;
                for (int y = row; y < m.Rows && moved < want; y++)
                {
                    byte* rp = (byte*)m.Ptr(y) + offset;
                    long n = Math.Min(rowBytes - offset, want - moved);
                    if (toMat) Buffer.MemoryCopy(bd + moved, rp, n, n);
                    else Buffer.MemoryCopy(rp, bd + moved, n, n);
                    moved += n; offset = 0;
                }
            }
            return (int)moved;
        }
    }

    public class MatOfPoint : Mat
    {
        public MatOfPoint() : base(new Cv.Mat(0, 1, Cv.MatType.CV_32SC2)) { }
        public MatOfPoint(params Point[] a) : this() { fromArray(a); }
        internal MatOfPoint(Cv.Point[] a) : base(new Cv.Mat(a.Length, 1, Cv.MatType.CV_32SC2)) { if (a.Length > 0) m.SetArray(a); }
        public void fromArray(params Point[] a)
        {
            m.Create(a.Length, 1, Cv.MatType.CV_32SC2);
            var v = new int[a.Length * 2];
            for (int i = 0; i < a.Length; i++) { v[2 * i] = (int)a[i].x; v[2 * i + 1] = (int)a[i].y; }
            if (v.Length > 0) put(0, 0, v);
        }
        public Point[] toArray()
        {
            int n = (int)total();
            var v = new int[n * 2]; if (n > 0) get(0, 0, v);
            var r = new Point[n];
            for (int i = 0; i < n; i++) r[i] = new Point(v[2 * i], v[2 * i + 1]);
            return r;
        }
    }
    public class MatOfPoint2f : Mat
    {
        public MatOfPoint2f() : base(new Cv.Mat(0, 1, Cv.MatType.CV_32FC2)) { }
        public MatOfPoint2f(params Point[] a) : this() { fromArray(a); }
        public void fromArray(params Point[] a)
        {
            m.Create(a.Length, 1, Cv.MatType.CV_32FC2);
            var v = new float[a.Length * 2];
            for (int i = 0; i < a.Length; i++) { v[2 * i] = (float)a[i].x; v[2 * i + 1] = (float)a[i].y; }
            if (v.Length > 0) put(0, 0, v);
        }
        public Point[] toArray()
        {
            int n = (int)total();
            var v = new float[n * 2]; if (n > 0) get(0, 0, v);
            var r = new Point[n];
            for (int i = 0; i < n; i++) r[i] = new Point(v[2 * i], v[2 * i + 1]);
            return r;
        }
    }
    public class MatOfInt : Mat
    {
        public MatOfInt() : base(new Cv.Mat(0, 1, Cv.MatType.CV_32SC1)) { }
        public MatOfInt(params int[] a) : base(new Cv.Mat(a.Length, 1, Cv.MatType.CV_32SC1)) { if (a.Length > 0) put(0, 0, a); }
        public int[] toArray() { var v = new int[total()]; if (v.Length > 0) get(0, 0, v); return v; }
    }
    public class MatOfDouble : Mat
    {
        public MatOfDouble() : base(new Cv.Mat(0, 1, Cv.MatType.CV_64FC1)) { }
        public MatOfDouble(params double[] a) : base(new Cv.Mat(a.Length, 1, Cv.MatType.CV_64FC1)) { if (a.Length > 0) put(0, 0, a); }
        public double[] toArray() { var v = new double[total() * channels()]; if (v.Length > 0) get(0, 0, v); return v; }
    }

    public static class Core
    {
        public const int ROTATE_90_CLOCKWISE = 0, ROTATE_180 = 1, ROTATE_90_COUNTERCLOCKWISE = 2;
        public const int BORDER_CONSTANT = 0, BORDER_REPLICATE = 1;

        public static void rotate(Mat src, Mat dst, int rotateCode)
        {
            using var s = src == dst ? src.m.Clone() : null;
            Cv.Cv2.Rotate(s ?? src.m, dst.m, (Cv.RotateFlags)rotateCode);
        }
        public static void flip(Mat src, Mat dst, int flipCode) => Cv.Cv2.Flip(src.m, dst.m, (Cv.FlipMode)flipCode);
        public static void absdiff(Mat a, Mat b, Mat dst) => Cv.Cv2.Absdiff(a.m, b.m, dst.m);
        public static void bitwise_and(Mat a, Mat b, Mat dst) => Cv.Cv2.BitwiseAnd(a.m, b.m, dst.m);
        public static void bitwise_not(Mat src, Mat dst) => Cv.Cv2.BitwiseNot(src.m, dst.m);
        public static void extractChannel(Mat src, Mat dst, int coi) => Cv.Cv2.ExtractChannel(src.m, dst.m, coi);
        public static Scalar mean(Mat src) => Scalar.From(Cv.Cv2.Mean(src.m));
        public static void meanStdDev(Mat src, MatOfDouble mean, MatOfDouble stddev)
        {
            Cv.Cv2.MeanStdDev(src.m, out Cv.Scalar mu, out Cv.Scalar sd);
            int ch = src.channels();
            var a = new double[ch]; var b = new double[ch];
            for (int i = 0; i < ch; i++) { a[i] = mu[i]; b[i] = sd[i]; }
            mean.m.Create(ch, 1, Cv.MatType.CV_64FC1); mean.put(0, 0, a);
            stddev.m.Create(ch, 1, Cv.MatType.CV_64FC1); stddev.put(0, 0, b);
        }
        public static void copyMakeBorder(Mat src, Mat dst, int top, int bottom, int left, int right, int borderType, Scalar value)
            => Cv.Cv2.CopyMakeBorder(src.m, dst.m, top, bottom, left, right, (Cv.BorderTypes)borderType, value.Cv);
        public static int getNumThreads() => Cv.Cv2.GetNumThreads();
        public static void setNumThreads(int n) => Cv.Cv2.SetNumThreads(n);
    }
}

