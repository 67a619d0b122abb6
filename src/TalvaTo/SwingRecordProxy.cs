/*
 * Forwards the three SwingRecord events to PlayMaker as broadcast FSM events. Start takes any
 * PlayMakerFSM in the scene, or adds one to this object. It subscribes to swingRecord's events if
 * that field is assigned and builds an event target that reaches all FSMs. Each handler sends its
 * event through that FSM, so the handlers depend on Start having run.
 */
using UnityEngine;
using HutongGames.PlayMaker;

namespace TalvaTo
{
    [AddComponentMenu("TalvaTo/PlayMaker/SwingRecordProxy")]

    public class SwingRecordProxy : MonoBehaviour
    {
        //外部引用 SwingRecord 脚本
        public SwingRecord swingRecord;
        //PlayMaker 全局 FSM 实例
        private PlayMakerFSM _fsm;
        //实例化 FsmEventTarget
        private FsmEventTarget _fsmEventTarget;

        public readonly string builtInOnRecordingStarted = "SWING RECORD / ON RECORDING STARTED";
        public readonly string builtInOnRecordingStopped = "SWING RECORD / ON RECORDING STOPPED";
        public readonly string builtInOnRecordingTimeEnd = "SWING RECORD / ON RECORDING TIME END";

        //屏蔽 PlayMakerFSM 中已经的事件广播，否则 SwingRecord 脚本的响应可能会有问题
        public string eventOnRecordingStarted = "SWING RECORD / ON RECORDING STARTED";
        public string eventOnRecordingStopped = "SWING RECORD / ON RECORDING STOPPED";
        public string eventOnRecordingTimeEnd = "SWING RECORD / ON RECORDING TIME END";

        void Start()
        {
            //获取 PlayMaker 全局 Fsm 实例
            _fsm = FindObjectOfType<PlayMakerFSM>();
            //获取不到 FSM 添加 FSM 脚本
            if(_fsm == null)
            {
                _fsm = gameObject.AddComponent<PlayMakerFSM>();
            }

            //SwingRecord 事件注册
            if (swingRecord != null)
            {
                swingRecord.onRecordingStarted.AddListener(OnRecordingStarted);
                swingRecord.onRecordingStopped.AddListener(OnRecordingStopped);
                swingRecord.onRecordingTimeEnd.AddListener(OnRecordingTimeEnd);
            }

            //FsmEventTarget 目标类型初始化
            _fsmEventTarget = new FsmEventTarget();
            _fsmEventTarget.target = FsmEventTarget.EventTarget.BroadcastAll;
            // With excludeSelf false, the FSM used as the sender also receives the event.
            _fsmEventTarget.excludeSelf = false;
        }

        void OnRecordingStarted()
        {
            //发送全局事件
            _fsm.Fsm.Event(_fsmEventTarget, eventOnRecordingStarted);
        }

        void OnRecordingStopped()
        {
            // Any logging exception is swallowed so a failed write cannot stop the broadcast that
            // follows. The log file is under Application.dataPath/Editor.
            try {
                BleScanFileLogger.Append(System.IO.Path.Combine(UnityEngine.Application.dataPath, "Editor","ble_scan_result.txt"),
                    string.Format("[{0:HH:mm:ss.fff}] [SwingRecordProxy] OnRecordingStopped → broadcasting '{1}'\n",
                    System.DateTime.Now, eventOnRecordingStopped));
            } catch {}
            _fsm.Fsm.Event(_fsmEventTarget, eventOnRecordingStopped);
        }

        /// <summary>
        /// Follows the same log-then-broadcast order as OnRecordingStopped, whereas
        /// OnRecordingStarted broadcasts without logging.
        /// </summary>
        void OnRecordingTimeEnd()
        {
            try {
                BleScanFileLogger.Append(System.IO.Path.Combine(UnityEngine.Application.dataPath, "Editor","ble_scan_result.txt"),
                    string.Format("[{0:HH:mm:ss.fff}] [SwingRecordProxy] OnRecordingTimeEnd → broadcasting '{1}'\n",
                    System.DateTime.Now, eventOnRecordingTimeEnd));
            } catch {}
            _fsm.Fsm.Event(_fsmEventTarget, eventOnRecordingTimeEnd);
        }
    }
}
