/*
 * Shows a humanoid avatar inside a UI panel by pointing a dedicated off-screen camera at it and
 * displaying the camera's RenderTexture in a RawImage. Build runs once, on the first enable, and
 * creates the rounded mask, the image, a centred notice label and the camera. Each LateUpdate
 * resizes the texture to the panel, looks for the avatar at most once per second while none is
 * held, and places the camera in front of it. The front axis is computed once each time an avatar
 * is found.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TalvaTo.Coaching
{
    /// <summary>
    /// Shows the teaching avatar through an off-screen camera:
    /// camera -> RenderTexture -> RawImage.
    /// </summary>
    public sealed class AvatarView : MonoBehaviour
    {
        private const float DIST = 5.1f;
        private const float FOV = 30f;
        private const float FAR = 14f;
        private const float AIM_Y = 1.15f;

        private Camera cam;
        private RenderTexture target;
        private RawImage screen;
        private Text notice;

        private Animator body;
        private float nextFind;

        private Vector3 facingLocal = Vector3.forward;

        /// <summary>
        /// Reuses an existing view on the area, so repeated calls never stack a second component.
        /// </summary>
        public static AvatarView Attach(RectTransform area)
        {
            AvatarView av = area.GetComponent<AvatarView>();
            if (av == null) av = area.gameObject.AddComponent<AvatarView>();
            return av;
        }

        private void Build()
        {
            Image bg = GetComponent<Image>();
            if (bg == null) { bg = gameObject.AddComponent<Image>(); bg.color = CoachUi.Fill; }
            CoachUi.Round(bg, 16f);
            // The Mask clips the RawImage to the rounded background, and showMaskGraphic keeps
            // that background drawn.
            if (GetComponent<Mask>() == null) gameObject.AddComponent<Mask>().showMaskGraphic = true;

            RectTransform root = (RectTransform)transform;
            screen = CoachUi.Stretch(transform, "Screen").gameObject.AddComponent<RawImage>();
            screen.raycastTarget = false;

            notice = CoachUi.Label(transform, "Notice", 16, root.rect.height * 0.5f - 22f,
                root.rect.width - 32f, 44f, 22, CoachUi.Caption, FontStyle.Normal, TextAnchor.MiddleCenter);
            RectTransform nr = notice.rectTransform;
            // These anchors replace the placement passed to Label: the final rect spans the full
            // width minus 16 on each side and is 44 tall, centred vertically.
            nr.anchorMin = new Vector2(0f, 0.5f); nr.anchorMax = new Vector2(1f, 0.5f);
            nr.pivot = new Vector2(0.5f, 0.5f);
            nr.offsetMin = new Vector2(16f, -22f); nr.offsetMax = new Vector2(-16f, 22f);

            GameObject camObj = new GameObject("LessonAvatarCamera");
            // The camera object is not parented to this view, so OnDestroy has to destroy it
            // explicitly.
            camObj.hideFlags = HideFlags.DontSave;
            cam = camObj.AddComponent<Camera>();
            // Needs cam and screen already assigned, because it writes to both.
            FitTarget();
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = CoachUi.Fill;
            cam.fieldOfView = FOV;
            cam.nearClipPlane = 0.3f; cam.farClipPlane = FAR;
            // UI layer must not be drawn into the 3D view.
            int ui = LayerMask.NameToLayer("UI");
            if (ui >= 0) cam.cullingMask &= ~(1 << ui);
            cam.depth = -50f;
        }

        // The target follows the current rect rather than being made once.
        private void FitTarget()
        {
            RectTransform area = (RectTransform)transform;
            // A 400x300 panel gives a 500x375 texture; a zero-sized rect before layout is floored
            // at 64x64.
            int w = Mathf.Max(64, Mathf.RoundToInt(area.rect.width * 1.25f));
            int h = Mathf.Max(64, Mathf.RoundToInt(area.rect.height * 1.25f));
            // Returning early here keeps the texture from being reallocated every frame.
            if (target != null && target.width == w && target.height == h) return;
            if (target != null)
            {
                // The camera is detached first so it never renders into a released texture.
                cam.targetTexture = null;
                target.Release(); Object.Destroy(target);
            }
            target = new RenderTexture(w, h, 24);
            cam.targetTexture = target;
            screen.texture = target;
        }

        private void OnEnable()
        {
            if (cam == null) Build();
            cam.enabled = true;
        }

        private void OnDisable()
        {
            if (cam != null) cam.enabled = false;
        }

        private void OnDestroy()
        {
            if (cam != null) Object.Destroy(cam.gameObject);
            if (target != null) { target.Release(); Object.Destroy(target); }
        }

        private void LateUpdate()
        {
            if (cam == null) return;

            FitTarget();

            // Unscaled time keeps the retry working while timeScale is 0. A destroyed avatar
            // compares equal to null, so the search starts again.
            if (body == null && Time.unscaledTime >= nextFind)
            {
                nextFind = Time.unscaledTime + 1f;
                body = FindBody();
                if (body != null) facingLocal = ChestAxis(body);
            }
            if (body == null) { notice.text = CoachTexts.Ui("avatar_none"); return; }
            notice.text = string.Empty;

            // Aim between the head and the hips.
            Transform head = body.GetBoneTransform(HumanBodyBones.Head);
            Transform hips = body.GetBoneTransform(HumanBodyBones.Hips);
            // Only x and z of this blend survive, because the next line overwrites y.
            Vector3 focus = head != null && hips != null
                ? hips.position * 0.6f + head.position * 0.4f
                : body.transform.position + Vector3.up * 1f;
            focus.y = body.transform.position.y + AIM_Y;   // consistent WHERE, not how tall

            // Toward the model's front axis, so face-on comes from her own rotation.
            Vector3 side = body.transform.TransformDirection(facingLocal);
            side.y = 0f;
            // Guards against a facing vector that is vertical or zero once flattened.
            if (side.sqrMagnitude < 1e-4f) side = Vector3.forward;
            side.Normalize();

            // The camera sits 5.1 units out horizontally and 0.15 above the focus, so LookAt tilts
            // it slightly down.
            cam.transform.position = focus + side * DIST + Vector3.up * 0.15f;
            cam.transform.LookAt(focus);
        }

        // Unit axis of her front in body-local space, taken from the posed
        // shoulder line and snapped to the dominant horizontal axis.
        private static Vector3 ChestAxis(Animator an)
        {
            Transform left = an.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            Transform right = an.GetBoneTransform(HumanBodyBones.RightUpperArm);
            if (left == null || right == null) return Vector3.forward;

            // Up crossed with the left-minus-right shoulder vector is horizontal. With the left
            // shoulder at x -0.2 and the right at +0.2, the difference is (-0.4,0,0) and the
            // result is (0,0,0.4), which is +z.
            Vector3 use = Vector3.Cross(Vector3.up, left.position - right.position);
            Vector3 sc = an.transform.lossyScale;
            // A negative scale product mirrors the model, so the cross product is flipped to keep
            // pointing front.
            if (sc.x * sc.y * sc.z < 0f) use = -use;

            Vector3 ax = an.transform.InverseTransformDirection(use);
            // A local axis of (0.3,0,-0.9) snaps to (0,0,-1); ties go to x.
            return Mathf.Abs(ax.x) >= Mathf.Abs(ax.z)
                ? new Vector3(Mathf.Sign(ax.x), 0f, 0f)
                : new Vector3(0f, 0f, Mathf.Sign(ax.z));
        }

        // Reached through SwingMapper rather than FindObjectsOfType(Animator),
        // which would sweep every other Animator in the scene.
        private static Animator FindBody()
        {
            SwingMapper driver = Object.FindFirstObjectByType<SwingMapper>();
            // Returns null when there is no SwingMapper or its largeShotAnimator is unassigned.
            if (driver == null || driver.largeShotAnimator == null) return null;

            Animator direct = driver.largeShotAnimator.animator;
            if (direct != null && direct.isHuman && direct.gameObject.activeInHierarchy) return direct;

            // Inactive children are included in the search, but only active humanoids are
            // accepted.
            foreach (Animator a in driver.largeShotAnimator.GetComponentsInChildren<Animator>(true))
            {
                if (a != null && a.isHuman && a.gameObject.activeInHierarchy) return a;
            }

            Animator parent = driver.largeShotAnimator.GetComponentInParent<Animator>();
            // Unlike the checks above, this fallback does not check whether the parent is active.
            return parent != null && parent.isHuman ? parent : null;
        }
    }
}
