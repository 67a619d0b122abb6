using UnityEngine;

namespace TalvaTo
{
    /// <summary>
    /// Carries the club in the avatar's hands while a swing is mapped or replayed: the club's grip
    /// point (where the hands held it when this started) is moved to the middle of the two hands,
    /// after the animators have posed the body. Replay fixes that re-pose the body call SetClub again.
    /// </summary>
    public class ClubMover : MonoBehaviour
    {
        public SwingMapper mapper;
        public Transform club;
        public Transform leftHand;
        public Transform rightHand;

        Vector3 _gripLocal;
        bool _haveGrip;

        void Start()
        {
            if (mapper == null) mapper = FindFirstObjectByType<SwingMapper>();
            CaptureGrip();
        }

        /// <summary>The grip is where the hands hold the club now, in the club's own frame.</summary>
        public void CaptureGrip()
        {
            if (club == null || leftHand == null || rightHand == null) return;
            _gripLocal = club.InverseTransformPoint(Hands());
            _haveGrip = true;
        }

        Vector3 Hands() => (leftHand.position + rightHand.position) * 0.5f;

        void LateUpdate()
        {
            if (mapper == null) return;
            // 매핑·리플레이 중에만 클럽을 손에 붙인다
            if (!mapper.isReplaying && !mapper.realtimeMapping) return;
            SetClub();
        }

        public void SetClub()
        {
            if (club == null || leftHand == null || rightHand == null) return;
            if (!_haveGrip) CaptureGrip();
            club.position += Hands() - club.TransformPoint(_gripLocal);
        }
    }
}
