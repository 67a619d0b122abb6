using HutongGames.PlayMaker;
using UnityEngine;

namespace TalvaTo
{
    /// <summary>
    /// The swing's clock and its mapping onto the avatar and club. While a swing is recorded
    /// (realtimeMapping) the avatar follows the live roll angle of <see cref="swingCurve"/>; a replay
    /// (ReplayStart, or AIReplayStart for the bot) runs the clock from 0 to the swing's total time
    /// at replaySpeed and poses the avatar and club at each time. StaticUpdate poses them at
    /// <see cref="time"/> without running the clock.
    /// </summary>
    [AddComponentMenu("TalvaTo/SwingMapper")]
    public class SwingMapper : MonoBehaviour
    {
        [Header("- Objects")]
        public SwingCurve swingCurve;
        public ClubGeometry clubGeometry;
        public MPU9250 IMU;
        public AiPlayerManager AiPlayerManager;
        public SwingAnimator largeShotAnimator;

        [Header("- Mapping")]
        // false 면 실시간 매핑으로 아바타를 움직이지 않는다
        public bool TurnOnMapping = true;
        public bool realtimeMapping = false;
        public bool Recording = false;
        public float rollAngle = 0f;
        public float preAngle = 0f;

        [Header("- Replay")]
        public float _time = 0f;
        public bool isReplaying = false;
        public bool _isAI = false;
        public float replaySpeed = 1f;
        // 0 보다 크면 리플레이를 이 시간(초)에서 끊는다
        public float limitedSwing = 0f;
        public float limitedTotalTime = 0f;
        // 이 리플레이가 임팩트에서 샷으로 이어지는지
        public bool ReplayShot = true;
        // 리플레이 끝을 이미 알렸는지 (ReplayStart 전에 true 로 두면 끝을 알리지 않는다; 봇의 AIReplayStart 는 매번 지운다)
        public bool ReplayEnd = false;

        public const string REPLAY_END_GLOBAL = "ReplayEnd";

        public float time
        {
            get { return _time; }
            set { _time = value; }
        }

        /// <summary>The animator of the swing being shown: the bot's during its replay, else the player's.</summary>
        public SwingAnimator ActiveShotAnimator
        {
            get
            {
                if (_isAI && AiPlayerManager != null && AiPlayerManager.ShotAnimator_ != null)
                    return AiPlayerManager.ShotAnimator_;
                return largeShotAnimator;
            }
        }

        void Awake()
        {
            if (swingCurve == null)
                swingCurve = GetComponent<SwingCurve>();
            if (clubGeometry == null)
                clubGeometry = GetComponent<ClubGeometry>();
            if (IMU == null)
            {
                GameObject imu = GameObject.FindGameObjectWithTag("IMU");
                if (imu != null)
                    IMU = imu.GetComponent<MPU9250>();
            }
        }

        void Update()
        {
            if (isReplaying)
            {
                // The last pose stays on screen for a frame: the replay ends on the frame after the
                // clock has reached the end (CoachReplayView holds the clock just short of it).
                if (_time >= limitedTotalTime)
                {
                    Finish();
                    return;
                }
                _time = Mathf.Min(_time + Time.deltaTime * replaySpeed, limitedTotalTime);
                StaticUpdate();
            }
            else if (realtimeMapping)
            {
                RealtimeUpdate();
            }
        }

        /// <summary>
        /// Live pose from the roll angle being recorded. When the recording stops, live mapping
        /// ends with it.
        /// </summary>
        void RealtimeUpdate()
        {
            if (swingCurve == null)
                return;
            SwingRecord record = swingCurve.swingRecord != null ? swingCurve.swingRecord : SwingRecord.instance;
            bool recordingNow = swingCurve.isRecording || (record != null && record.OnRecording);
            if (Recording && !recordingNow)
            {
                Recording = false;
                realtimeMapping = false;
                return;
            }
            rollAngle = swingCurve.rollAngle;
            if (TurnOnMapping && largeShotAnimator != null)
            {
                bool pastTop = record != null && record.topPoint;
                if (pastTop)
                    largeShotAnimator.DownSwingPose(rollAngle);
                else
                    largeShotAnimator.UpSwingPose(rollAngle);
            }
            preAngle = rollAngle;
        }

        /// <summary>Poses club and avatar at the current time of the loaded swing.</summary>
        public void StaticUpdate()
        {
            if (swingCurve == null || !swingCurve.dataEnabled)
                return;
            AnimationCurve angles = swingCurve.ReplayAngles != null && swingCurve.ReplayAngles.length > 0 ? swingCurve.ReplayAngles : swingCurve.rollAngles;
            preAngle = rollAngle;
            rollAngle = angles.Evaluate(_time);
            SwingAnimator animator = ActiveShotAnimator;
            if (animator != null)
            {
                if (_time < swingCurve.topTime)
                    animator.UpSwingPose(rollAngle);
                else
                    animator.DownSwingPose(rollAngle);
            }
            if (clubGeometry != null && clubGeometry.ClubPosition != null)
                clubGeometry.SetClub();
        }

        /// <summary>Replays the loaded swing from its start; nothing happens without a swing.</summary>
        public void ReplayStart()
        {
            _isAI = false;
            Begin();
        }

        /// <summary>The bot's replay of the swing loaded into the curve, on the bot's animator.</summary>
        public void AIReplayStart()
        {
            _isAI = true;
            ReplayEnd = false;
            Begin();
        }

        void Begin()
        {
            if (swingCurve == null || !swingCurve.dataEnabled)
                return;
            realtimeMapping = false;
            limitedTotalTime = limitedSwing > 0f ? Mathf.Min(limitedSwing, swingCurve.totalTime) : swingCurve.totalTime;
            _time = 0f;
            isReplaying = true;
            StaticUpdate();
        }

        public void ReplayStop()
        {
            isReplaying = false;
        }

        void Finish()
        {
            isReplaying = false;
            if (ReplayEnd)
                return;
            ReplayEnd = true;
            FsmBool end = PlayMakerGlobals.Instance != null ? PlayMakerGlobals.Instance.Variables.FindFsmBool(REPLAY_END_GLOBAL) : null;
            if (end != null)
                end.Value = true;
        }
    }
}
