// Stand-in for OpenCV for Unity's UnityIntegration (OpenCVMatUnityUtils: Mat <-> Texture2D through the engine
// stand-in's pixels; OpenCVForUnityEnv.GetFilePath) and the UnityUtils / Worker.DataStructure namespaces the
// game's files name. The file path is given under Application.streamingAssetsPath whether or not the file is
// there: the callers that load a model (the DnnModel stand-in) check for the file themselves.
using System;
using System.IO;
using OpenCVForUnity.CoreModule;
using UnityEngine;
using Cv = OpenCvSharp;

namespace OpenCVForUnity.UnityIntegration
{
    public static class OpenCVForUnityEnv
    {
        public static string GetFilePath(string filepath, bool refresh = false, int timeout = 0)
            => Path.Combine(Application.streamingAssetsPath, filepath.TrimStart('/'));
    }

    public static class OpenCVMatUnityUtils
    {
        /// <summary>Copies a 1-, 3- or 4-channel 8-bit Mat (GRAY, RGB, RGBA) into the texture. With flip (the default)
        /// the Mat's top row becomes the texture's top row (textures count rows from the bottom).</summary>
        public static void MatToTexture2D(Mat mat, Texture2D texture2D, bool flip = true, int flipCode = 0, bool flipAfter = false,
            bool updateMipmaps = false, bool makeNoLongerReadable = false)
        {
            if (mat == null || texture2D == null) throw new ArgumentNullException(mat == null ? nameof(mat) : nameof(texture2D));
            if (mat.cols() != texture2D.width || mat.rows() != texture2D.height)
                throw new ArgumentException("The Mat object has to be of the same size as the Texture2D.");
            using var rgba = new Cv.Mat();
            int ch = mat.channels();
            if (ch == 4) mat.m.CopyTo(rgba);
            else if (ch == 3) Cv.Cv2.CvtColor(mat.m, rgba, Cv.ColorConversionCodes.RGB2RGBA);
            else Cv.Cv2.CvtColor(mat.m, rgba, Cv.ColorConversionCodes.GRAY2RGBA);
            if (flip) Cv.Cv2.Flip(rgba, rgba, (Cv.FlipMode)flipCode);
            int w = rgba.Cols, h = rgba.Rows;
            var bytes = new byte[w * h * 4];
            System.Runtime.InteropServices.Marshal.Copy(rgba.Data, bytes, 0, bytes.Length);
            var px = new Color32[w * h];
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(bytes[4 * i], bytes[4 * i + 1], bytes[4 * i + 2], bytes[4 * i + 3]);
            texture2D.SetPixels32(px);
            texture2D.Apply(updateMipmaps, makeNoLongerReadable);
        }

        /// <summary>Copies the pixels (bottom row first) into an RGBA Mat of the same size, top row first when flip.</summary>
        public static void Color32ArrayToMat(Color32[] colors, int width, int height, Mat mat, bool flip = true, int flipCode = 0)
        {
            var bytes = new byte[width * height * 4];
            for (int i = 0; i < width * height && i < colors.Length; i++)
            { bytes[4 * i] = colors[i].r; bytes[4 * i + 1] = colors[i].g; bytes[4 * i + 2] = colors[i].b; bytes[4 * i + 3] = colors[i].a; }
            mat.create(height, width, CvType.CV_8UC4);
            mat.put(0, 0, bytes);
            if (flip) Cv.Cv2.Flip(mat.m, mat.m, (Cv.FlipMode)flipCode);
        }

        public static void Texture2DToMat(Texture2D texture2D, Mat mat, bool flip = true, int flipCode = 0)
            => Color32ArrayToMat(texture2D.GetPixels32(), texture2D.width, texture2D.height, mat, flip, flipCode);
    }
}

namespace OpenCVForUnity.UnityIntegration.Worker.DataStructure { internal static class NamespaceAnchor { } }
namespace OpenCVForUnity.UnityUtils { internal static class NamespaceAnchor { } }
