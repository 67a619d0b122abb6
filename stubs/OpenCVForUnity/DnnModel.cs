// Stand-in for OpenCV for Unity's example MediaPipe models (OpenCVForUnityExample.DnnModel: the person detector and
// the pose estimator). Their ONNX model files can't be had and no network runs them here: a plain stand-in. The
// detector finds no person (an empty Mat) and the estimator no pose (an empty list), and a missing model file is
// reported once on the log, as the real classes would fail to load it.
using System.Collections.Generic;
using System.IO;
using OpenCVForUnity.CoreModule;
using UnityEngine;

namespace OpenCVForUnityExample.DnnModel
{
    public class MediaPipePersonDetector
    {
        readonly bool modelFound;
        public MediaPipePersonDetector(string modelFilepath, float nmsThreshold = 0.3f, float scoreThreshold = 0.5f, int topK = 5000,
            int backend = 0, int target = 0)
        {
            modelFound = !string.IsNullOrEmpty(modelFilepath) && File.Exists(modelFilepath);
            if (!modelFound) Debug.LogWarning("MediaPipePersonDetector: model file is not found: " + modelFilepath);
        }
        /// <summary>One row per person found (none here).</summary>
        public virtual Mat infer(Mat image) => new Mat(0, 13, CvType.CV_32FC1);
        public virtual void dispose() { }
    }

    public class MediaPipePoseEstimator
    {
        public double PERSON_BOX_PRE_ENLARGE_FACTOR = 1.0;
        readonly bool modelFound;

        public struct ScreenLandmark
        {
            public float x, y, z, visibility, presence;
            public ScreenLandmark(float x, float y, float z, float visibility, float presence)
            { this.x = x; this.y = y; this.z = z; this.visibility = visibility; this.presence = presence; }
        }
        public struct EstimationData
        {
            public float x1, y1, x2, y2;
            public float[] landmarks_screen;     // 39 x (x, y, z, visibility, presence)
            public float confidence;
        }

        public MediaPipePoseEstimator(string modelFilepath, float confThreshold = 0.5f, int backend = 0, int target = 0)
        {
            modelFound = !string.IsNullOrEmpty(modelFilepath) && File.Exists(modelFilepath);
            if (!modelFound) Debug.LogWarning("MediaPipePoseEstimator: model file is not found: " + modelFilepath);
        }
        /// <summary>One result Mat per person box given (none here: no pose is estimated).</summary>
        public virtual List<Mat> infer(Mat image, Mat bbox, bool useCopyOutput = false, bool useNonNormalized = false) => new List<Mat>();

        /// <summary>Reads a result Mat laid out as the real estimator writes it: box (4), 39 x 5 screen landmarks, ..., confidence last.</summary>
        public virtual EstimationData getData(Mat result)
        {
            var d = new EstimationData { landmarks_screen = new float[39 * 5] };
            if (result == null || result.empty()) return d;
            var all = new float[result.total() * result.channels()];
            result.get(0, 0, all);
            if (all.Length >= 4) { d.x1 = all[0]; d.y1 = all[1]; d.x2 = all[2]; d.y2 = all[3]; }
            for (int i = 0; i < d.landmarks_screen.Length && 4 + i < all.Length; i++) d.landmarks_screen[i] = all[4 + i];
            if (all.Length > 0) d.confidence = all[all.Length - 1];
            return d;
        }
        public virtual ScreenLandmark[] getScreenLandmarks(float[] landmarks_screen)
        {
            int n = landmarks_screen == null ? 0 : landmarks_screen.Length / 5;
            var r = new ScreenLandmark[n];
            for (int i = 0; i < n; i++)
                r[i] = new ScreenLandmark(landmarks_screen[5 * i], landmarks_screen[5 * i + 1], landmarks_screen[5 * i + 2],
                    landmarks_screen[5 * i + 3], landmarks_screen[5 * i + 4]);
            return r;
        }
        /// <summary>Draws nothing: no pose result reaches it here.</summary>
        public virtual void visualize(Mat image, Mat result, bool print_result = false, bool isRGB = false, long? timestamp = null) { }
        public virtual void dispose() { }
    }
}
