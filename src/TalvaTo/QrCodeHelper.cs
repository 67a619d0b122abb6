/*
 * Encodes text as a QR image with OpenCV and turns it into a point-filtered RGBA Texture2D, scaled
 * up with nearest-neighbour resizing and framed by a white border; GenerateQrSprite wraps that
 * texture in a Sprite. Null is returned for empty text, an empty encoder result or any exception.
 * The callers shown here destroy the returned texture themselves.
 */
using UnityEngine;
using OpenCVForUnity.ObjdetectModule;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnity.UnityIntegration;

namespace TalvaTo
{
    /// <summary>
    /// OpenCV ObjdetectModule.QRCodeEncoder 기반 QR 생성기.
    /// 프로젝트에 이미 존재하는 EnoxSoftware.OpenCVForUnity 에셋을 재사용 — 외부 의존성 0.
    /// </summary>
    public static class QrCodeHelper
    {
        public static Texture2D GenerateQrTexture(string text, int scale = 10, int margin = 8)
        {
            if (string.IsNullOrEmpty(text)) return null;

            QRCodeEncoder_Params encoderParams = null;
            QRCodeEncoder encoder = null;
            Mat codeMat = null;
            Mat scaledMat = null;
            Mat borderedMat = null;

            try
            {
                encoderParams = new QRCodeEncoder_Params();
                encoder = QRCodeEncoder.create(encoderParams);

                codeMat = new Mat();
                encoder.encode(text, codeMat);  // 1채널 (값 0=검정, 255=흰색)

                // An empty encoding returns null; the finally block still disposes everything
                // created so far.
                if (codeMat.empty() || codeMat.cols() == 0 || codeMat.rows() == 0)
                    return null;

                // The code is square, so the width sets both sides: 25 modules at scale 10 give
                // 250, and margin 8 on each side makes 266.
                int newSize = codeMat.cols() * scale;
                scaledMat = new Mat();
                // Nearest-neighbour keeps module edges hard, without grey blending that could hurt
                // scanning.
                Imgproc.resize(codeMat, scaledMat, new Size(newSize, newSize), 0, 0, Imgproc.INTER_NEAREST);

                // 1채널 → 4채널 RGBA (MatToTexture2D 가 4채널 지원함)
                Mat rgbaMat = new Mat();
                Imgproc.cvtColor(scaledMat, rgbaMat, Imgproc.COLOR_GRAY2RGBA);

                borderedMat = new Mat();
                // A constant white border forms the quiet zone around the code.
                Core.copyMakeBorder(rgbaMat, borderedMat,
                    margin, margin, margin, margin,
                    Core.BORDER_CONSTANT, new Scalar(255, 255, 255, 255));

                rgbaMat.Dispose();

                Texture2D tex = new Texture2D(borderedMat.cols(), borderedMat.rows(),
                    TextureFormat.RGBA32, false);
                // Point filtering keeps edges sharp when the UI scales the texture.
                tex.filterMode = FilterMode.Point;
                OpenCVMatUnityUtils.MatToTexture2D(borderedMat, tex, true, 0, false, false);
                tex.Apply();

                return tex;
            }
            catch (System.Exception)
            {
                // Any failure becomes null, so callers handle it the same as empty input.
                return null;
            }
            finally
            {
                codeMat?.Dispose();
                scaledMat?.Dispose();
                borderedMat?.Dispose();
                encoder?.Dispose();
                encoderParams?.Dispose();
            }
        }

        public static Sprite GenerateQrSprite(string text, int scale = 10, int margin = 8)
        {
            Texture2D tex = GenerateQrTexture(text, scale, margin);
            if (tex == null) return null;
            // The sprite covers the whole texture with a centred pivot and keeps a reference to
            // it, so destroying the texture leaves the sprite unusable.
            return Sprite.Create(tex, new UnityEngine.Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }
    }
}
