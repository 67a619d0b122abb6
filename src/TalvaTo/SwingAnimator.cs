using UnityEngine;

namespace TalvaTo
{
    /// <summary>
    /// Poses the avatar and its club on the swing animation from a roll angle. The angle is turned
    /// into the animation's time through the maps of <see cref="swingCurve"/> (the swing the clip
    /// was made from): before the top the upswing map, after it the downswing map (the half-swing
    /// map when the swing did not pass the top limit). Both animators are held at that time.
    /// </summary>
    [AddComponentMenu("TalvaTo/SwingAnimator")]
    public class SwingAnimator : MonoBehaviour
    {
        public Animator animator;
        public Animator ClubAni;
        public AnimationClip swingClip;
        public SwingCurve swingCurve;
        public string swingState = "Swing";
        public int layer = 0;
        // 클립 길이에 대한 현재 자세의 위치(0~1)
        public float normalizedTime = 0f;

        float ClipLength
        {
            get
            {
                float length = swingClip != null ? swingClip.length : 0f;
                return length > 0f ? length : 1f;
            }
        }

        public void UpSwingPose(float rollAngle)
        {
            SetPose(swingCurve.EvaluateUpSwing(rollAngle));
        }

        public void DownSwingPose(float rollAngle)
        {
            SetPose(swingCurve.CheckOverSwing ? swingCurve.EvaluateHalfSwing(rollAngle) : swingCurve.EvaluateDownSwing(rollAngle));
        }

        public void UpSwingPose(AiPlayerManager.AiSwingData aiSwingData_, float rollAngle)
        {
            SetPose(swingCurve.EvaluateUpSwing(aiSwingData_, rollAngle));
        }

        public void DownSwingPose(AiPlayerManager.AiSwingData aiSwingData_, float rollAngle)
        {
            SetPose(swingCurve.EvaluateDownSwing(aiSwingData_, rollAngle));
        }

        void SetPose(float clipTime)
        {
            normalizedTime = clipTime / ClipLength;
            Apply();
        }

        /// <summary>Holds both animators at normalizedTime of the swing state.</summary>
        public void Apply()
        {
            if (!enabled)
                return;
            if (animator != null && animator.isActiveAndEnabled)
            {
                animator.speed = 0f;
                animator.Play(swingState, layer, normalizedTime);
                animator.Update(0f);
            }
            if (ClubAni != null && ClubAni.isActiveAndEnabled)
            {
                ClubAni.speed = 0f;
                ClubAni.Play(swingState, layer, normalizedTime);
                ClubAni.Update(0f);
            }
        }
    }
}
