/*
 * A single hidden, persistent instance runs each LateUpdate and looks up the global mode variable,
 * the top view object and the tee. While mode equals MODE_RANGE, it shifts the top view sideways
 * onto the tee and keeps its first local position for a later restore. The backdrop colour is
 * found once per activation by rendering the ortho camera into a small texture and taking the
 * majority of eight samples, and the camera's own clear settings are saved before being replaced.
 * Leaving the Range mode, or disabling, puts back the position and clear settings and forgets the
 * colour so it is sampled again.
 */
using HutongGames.PlayMaker;
using UnityEngine;

namespace TalvaTo
{
    /// Lines the Top View camera up with the tee for the Range view: it is shifted along
    /// its screen-right so the tee lands on the screen center.
    ///
    /// While the ortho camera is in use its backdrop is cleared to a flat color, the most
    /// common color among points sampled from the camera's own render.
    public sealed class RangeTopViewCenter : MonoBehaviour
    {
        /// <summary>
        /// Checked every frame; switching it off restores the position and backdrop on the next
        /// LateUpdate.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// Value of the global "mode" integer that activates the behaviour.
        /// </summary>
        const int MODE_RANGE = 2;
        const string TOPVIEW_PATH = "Camera Control/CamPos/TopviewPos(Ortho)";
        const string TEE_PATH = "Environment/FieldPlay"; // tee = ball reset point
        static RangeTopViewCenter _inst;

        FsmInt _mode;
        Transform _topView, _tee;
        /// <summary>
        /// Top view local position taken on the first active frame; _moved marks it as valid.
        /// </summary>
        Vector3 _origLocal;
        bool _moved;
        float _nextFind;

        FixedResolution _fr;
        bool _bgOn;
        Camera _bgCam;
        /// <summary>
        /// Clear flags and background colour of _bgCam, saved before they were overwritten.
        /// </summary>
        CameraClearFlags _bgClear;
        Color _bgColor;
        bool _haveGround;
        /// <summary>
        /// Majority colour from the last successful sampling; valid only while _haveGround is set.
        /// </summary>
        Color _ground;
        /// <summary>
        /// Earliest time for another sampling attempt after one fails, half a second later.
        /// </summary>
        float _nextGroundTry;
        // sample points for the ground color
        static readonly Vector2[] GROUND_POINTS = {
            new Vector2(0.20f, 0.06f), new Vector2(0.35f, 0.06f), new Vector2(0.65f, 0.06f), new Vector2(0.80f, 0.06f),
            new Vector2(0.20f, 0.14f), new Vector2(0.35f, 0.14f), new Vector2(0.65f, 0.14f), new Vector2(0.80f, 0.14f) };

        /// <summary>
        /// Creates the one instance after the first scene load; it survives later loads and is
        /// hidden from the hierarchy.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (_inst != null) return;
            var go = new GameObject("RangeTopViewCenter");
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideInHierarchy;
            _inst = go.AddComponent<RangeTopViewCenter>();
        }

        void LateUpdate()
        {
            // Retried every frame until the PlayMaker globals exist and hold the variable.
            if (_mode == null && PlayMakerGlobals.Instance != null)
                _mode = PlayMakerGlobals.Instance.Variables.FindFsmInt("mode");

            // Missing objects are searched for at most once per second of unscaled time.
            if ((_topView == null || _tee == null) && Time.unscaledTime >= _nextFind)
            {
                _nextFind = Time.unscaledTime + 1f;
                if (_topView == null)
                {
                    var tv = GameObject.Find(TOPVIEW_PATH);
                    // A newly found top view has not been shifted yet, so an original position
                    // taken from an earlier object is never restored onto it.
                    if (tv != null) { _topView = tv.transform; _moved = false; }
                }
                if (_tee == null)
                {
                    var fp = GameObject.Find(TEE_PATH);
                    if (fp != null) _tee = fp.transform;
                }
            }
            if (_topView == null) return;

            bool active = Enabled && _mode != null && _mode.Value == MODE_RANGE && _tee != null;
            if (!active)
            {
                if (_moved) { _topView.localPosition = _origLocal; _moved = false; } // restore the original position
                RestoreBackdrop();
                // Dropping the colour makes the next activation sample the scene again.
                _haveGround = false;
                return;
            }
            // Only the first active frame captures the original, so later shifts never overwrite
            // it.
            if (!_moved) { _origLocal = _topView.localPosition; _moved = true; }

            if (_fr == null) _fr = Object.FindFirstObjectByType<FixedResolution>();
            var mc = _fr != null && _fr.maincamera != null ? _fr.maincamera : Camera.main;

            var right = _topView.rotation * Vector3.right;
            // signed distance from the tee to this camera along screen-right
            float d = Vector3.Dot(_tee.position - _topView.position, right);
            if (Mathf.Abs(d) >= 0.05f)
            {
                var shift = right * d;
                var old = _topView.position;
                _topView.position = old + shift;
                // an ortho main camera sitting on the top view moves along with it
                if (mc != null && mc.orthographic)
                {
                    var cpos = mc.transform.position;
                    // The main camera follows only when it lies within 0.1 units of the old top
                    // view position.
                    if ((cpos - old).sqrMagnitude < 0.01f) mc.transform.position = cpos + shift;
                }
            }

            if (mc != null && mc.orthographic) ApplyBackdrop(mc); else RestoreBackdrop();
        }

        void ApplyBackdrop(Camera cam)
        {
            if (!_haveGround)
            {
                if (Time.unscaledTime < _nextGroundTry) return;
                // While sampling fails, the backdrop stays untouched and the next attempt waits
                // 0.5 s.
                if (!ReadGroundColor(cam, out _ground)) { _nextGroundTry = Time.unscaledTime + 0.5f; return; }
                _haveGround = true;
            }
            // The camera's own settings are saved only when taking over a camera; a previously
            // held camera gets its settings back first.
            if (!_bgOn || _bgCam != cam)
            {
                RestoreBackdrop();
                _bgCam = cam; _bgClear = cam.clearFlags; _bgColor = cam.backgroundColor; _bgOn = true;
            }
            if (cam.clearFlags != CameraClearFlags.SolidColor) cam.clearFlags = CameraClearFlags.SolidColor;
            if (cam.backgroundColor != _ground) cam.backgroundColor = _ground;
        }

        void RestoreBackdrop()
        {
            if (_bgOn && _bgCam != null) { _bgCam.clearFlags = _bgClear; _bgCam.backgroundColor = _bgColor; }
            _bgOn = false; _bgCam = null;
        }

        static bool ReadGroundColor(Camera cam, out Color ground)
        {
            ground = Color.black;
            // A 64×36 render is enough for eight samples; it carries a 24-bit depth buffer.
            var rt = RenderTexture.GetTemporary(64, 36, 24);
            // Target texture, active render texture and viewport rect are restored in the finally
            // block even when rendering fails. The rect is forced to full size so the whole view
            // is captured.
            var prevT = cam.targetTexture; var prevA = RenderTexture.active; var prevR = cam.rect;
            Texture2D tex = null;
            try
            {
                cam.targetTexture = rt; cam.rect = new Rect(0f, 0f, 1f, 1f); cam.Render();
                RenderTexture.active = rt;
                tex = new Texture2D(64, 36, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0f, 0f, 64f, 36f), 0, 0);
                tex.Apply();
            }
            catch (System.Exception) { return false; }
            finally
            {
                cam.targetTexture = prevT; cam.rect = prevR; RenderTexture.active = prevA;
                RenderTexture.ReleaseTemporary(rt);
            }
            var px = new Color32[GROUND_POINTS.Length];
            for (int i = 0; i < px.Length; i++)
                px[i] = tex.GetPixel(Mathf.RoundToInt(GROUND_POINTS[i].x * 63f), Mathf.RoundToInt(GROUND_POINTS[i].y * 35f));
            UnityEngine.Object.Destroy(tex);
            // most common sample color (within 2/255 per channel)
            int bestIdx = -1, bestCount = 0;
            // Each sample counts how many samples, itself included, lie within 2 per channel; the
            // first sample with the highest count wins.
            for (int i = 0; i < px.Length; i++)
            {
                int c = 0;
                for (int j = 0; j < px.Length; j++)
                    if (Mathf.Abs(px[i].r - px[j].r) <= 2 && Mathf.Abs(px[i].g - px[j].g) <= 2 && Mathf.Abs(px[i].b - px[j].b) <= 2) c++;
                if (c > bestCount) { bestCount = c; bestIdx = i; }
            }
            // With eight samples, at least four must agree.
            if (bestIdx < 0 || bestCount < px.Length / 2) return false; // no clear majority: try again later
            ground = px[bestIdx];
            return true;
        }
    }
}
