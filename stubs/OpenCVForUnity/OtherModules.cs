// Stand-in for OpenCV for Unity's ImgcodecsModule, VideoioModule, GeometryModule, DnnModule and ObjdetectModule
// (QRCodeEncoder): image files, video files and minAreaRect hand on to OpenCvSharp4; the QR encoder hands on to
// QRCoder (OpenCvSharp4 has no QR encoder). Dnn holds only the backend/target numbers the callers pass.
using System;
using OpenCVForUnity.CoreModule;
using Cv = OpenCvSharp;

namespace OpenCVForUnity.ImgcodecsModule
{
    public static class Imgcodecs
    {
        public const int IMREAD_UNCHANGED = -1, IMREAD_GRAYSCALE = 0, IMREAD_COLOR = 1;
        public const int IMWRITE_JPEG_QUALITY = 1, IMWRITE_PNG_COMPRESSION = 16;
        /// <summary>An empty Mat when the file is missing or can't be decoded, as OpenCV does.</summary>
        public static Mat imread(string filename) => imread(filename, IMREAD_COLOR);
        public static Mat imread(string filename, int flags) => new Mat(Cv.Cv2.ImRead(filename, (Cv.ImreadModes)flags));
        public static bool imwrite(string filename, Mat img) => Cv.Cv2.ImWrite(filename, img.m);
        public static bool imwrite(string filename, Mat img, MatOfInt @params)
        {
            int[] p = @params.toArray();
            return Cv.Cv2.ImWrite(filename, img.m, p);
        }
    }
}

namespace OpenCVForUnity.VideoioModule
{
    public static class Videoio
    {
        public const int CAP_PROP_POS_FRAMES = 1, CAP_PROP_FRAME_WIDTH = 3, CAP_PROP_FRAME_HEIGHT = 4, CAP_PROP_FPS = 5, CAP_PROP_FRAME_COUNT = 7;
    }

    public class VideoCapture : IDisposable
    {
        readonly Cv.VideoCapture cap;
        public VideoCapture(string filename) { cap = new Cv.VideoCapture(filename); }
        public bool isOpened() => cap.IsOpened();
        public double get(int propId) => cap.Get((Cv.VideoCaptureProperties)propId);
        public bool set(int propId, double value) => cap.Set((Cv.VideoCaptureProperties)propId, value);
        public bool grab() => cap.Grab();
        public bool retrieve(Mat image) => cap.Retrieve(image.m);
        public bool read(Mat image) => cap.Read(image.m);
        public void release() => cap.Release();
        public void Dispose() => cap.Dispose();
    }
}

namespace OpenCVForUnity.GeometryModule
{
    public static class Geometry
    {
        public static RotatedRect minAreaRect(MatOfPoint2f points)
        {
            var r = Cv.Cv2.MinAreaRect(points.m);
            return new RotatedRect(new Point(r.Center.X, r.Center.Y), new Size(r.Size.Width, r.Size.Height), r.Angle);
        }
    }
}

namespace OpenCVForUnity.DnnModule
{
    public static class Dnn
    {
        public const int DNN_BACKEND_DEFAULT = 0, DNN_BACKEND_OPENCV = 3;
        public const int DNN_TARGET_CPU = 0;
    }
}

namespace OpenCVForUnity.ObjdetectModule
{
    public class QRCodeEncoder_Params : IDisposable
    {
        public int version;            // 0 = the smallest version that holds the text
        public void Dispose() { }
    }

    /// <summary>Encodes text as a QR code: a one-channel Mat, one pixel per module, 0 = dark, 255 = light, with no quiet zone.</summary>
    public class QRCodeEncoder : IDisposable
    {
        readonly QRCodeEncoder_Params p;
        QRCodeEncoder(QRCodeEncoder_Params p) { this.p = p; }
        public static QRCodeEncoder create() => new QRCodeEncoder(new QRCodeEncoder_Params());
        public static QRCodeEncoder create(QRCodeEncoder_Params parameters) => new QRCodeEncoder(parameters ?? new QRCodeEncoder_Params());

        public void encode(string encoded_info, Mat qrcode)
        {
            using var gen = new QRCoder.QRCodeGenerator();
            using var data = gen.CreateQrCode(encoded_info, QRCoder.QRCodeGenerator.ECCLevel.L, false, false,
                QRCoder.QRCodeGenerator.EciMode.Default, p.version > 0 ? p.version : -1);
            var rows = data.ModuleMatrix;
            // QRCoder's matrix carries a 4-module quiet zone on each side; OpenCV's output has none.
            const int q = 4;
            int n = rows.Count - 2 * q;
            var px = new byte[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                    px[y * n + x] = rows[y + q][x + q] ? (byte)0 : (byte)255;
            qrcode.create(n, n, CvType.CV_8UC1);
            qrcode.put(0, 0, px);
        }
        public void Dispose() { }
    }
}
