/*
 * Waits for the player to hold a steady address pose before a swing is recorded. OnEnter shows the
 * address slider and rotation object, then starts a coroutine that samples the club's YZ angle and
 * its calibration-corrected XZ angle every 0.1 s, mirroring them on two sliders and a fill timer.
 * A sample passes when both angles sit inside their configured ranges and each moved less than
 * angleTolerance since the previous sample. On a pass the XZ angle goes to the swing analyser,
 * SwingCurve is calibrated, and the state finishes; if every try fails, the state leaves through
 * fastSwingEvent or, after a coaching bubble, sendEvent. Progress is appended to a diagnostic text
 * file throughout.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using TalvaTo;
using TalvaTo.UI;
using System.IO;

namespace TalvaTo
{
    [ActionCategory("Recording")]
    public class AddressAngleCheck : FsmStateAction
    {
        public FsmObject SwingInfoOBJ;
        SwingInfo swingInfo;
        public FsmObject swingcurveOBJ;
        public FsmGameObject AddresSliderOBJ;
        public FsmObject YZ_sliderOBJ;
        public FsmObject XZ_sliderOBJ;
        public FsmGameObject rotateOBJ;
        public FsmObject TimerImage;
        public FsmFloat YZ_Range_Min;
        public FsmFloat YZ_Range_Max;
        public FsmFloat XZ_Range_Min;
        public FsmFloat XZ_Range_Max;
        public FsmFloat angleTolerance;
        public FsmInt AddressTrycount;

        public FsmEventTarget eventTarget;
        public FsmEvent sendEvent;
        public FsmEvent fastSwingEvent;
        public FsmEvent CursorEvent;

        /// <summary>
        /// Resets checkOver before the coroutine starts, so an out-of-bounds reading from an
        /// earlier entry cannot steer this entry's timeout outcome.
        /// </summary>
        public override void OnEnter()
        {
            checkOver = false;

            // Falls back to the ClubGeometry singleton when the FSM object does not hold a
            // ClubGeometry.
            geometry_ = swingcurveOBJ.Value as ClubGeometry ?? ClubGeometry.instance;
            swingInfo = SwingInfoOBJ.Value as SwingInfo;


            swingCurve_ = SwingCurve.instance;
            swingRecord_ = SwingRecord.instance;

            AddresSliderOBJ.Value.SetActive(true);
            rotateOBJ.Value.SetActive(true);
            // Hard cast: TimerImage must hold an Image, or this line throws before the coroutine
            // starts.
            timer_ = (Image)TimerImage.Value;
            StartCoroutine(AngleCheck());
        }


        /// <summary>
        /// Runs at most AddressTrycount tries, 0.1 s apart, so the timeout is about AddressTrycount
        /// × 0.1 s; for example, 50 tries give roughly 5 s. With a count of 0 or less the loop is
        /// skipped and the timeout branch runs at once.
        /// </summary>
        IEnumerator AngleCheck()
        {
            XZslider_ = (Slider)XZ_sliderOBJ.Value;
            YZslider_ = (Slider)YZ_sliderOBJ.Value;

            // Both start at 0, so on try 0 the stability test compares against 0. With a tolerance
            // of 3, a YZ of 20 fails that try even inside its range, and the earliest pass
            // normally comes on try 1.
            float preYZangle = 0.0f; //이전 YZ각도
            float preXZangle = 0.0f; //이전 XZ각도

            YZangle_ = swingCurve_.GetAngleYZ();
            XZangle_ = swingCurve_.GetAngleXZ();

            // 진단 로그: 어드레스 판정 상태 기록
            try
            {
                // Each log write sits in an empty catch, so a failing file write never interrupts
                // the angle check.
                BleScanFileLogger.Append(
                    Path.Combine(Application.dataPath, "Editor", "ble_scan_result.txt"),
                    $"[{System.DateTime.Now:HH:mm:ss.fff}] [AngleCheck] START trycount={AddressTrycount.Value} " +
                    $"YZ_Range=[{YZ_Range_Min.Value},{YZ_Range_Max.Value}] XZ_Range=[{XZ_Range_Min.Value},{XZ_Range_Max.Value}] " +
                    $"tol={angleTolerance.Value} initYZ={YZangle_:F1} initXZ={XZangle_:F1} " +
                    $"Accel={swingCurve_.Accel} onAddr={swingCurve_.onAddress} onMap={swingCurve_.onMapping} " +
                    $"processing={BLEManager.instance.processing}\n");
            }
            catch { }

            for (trycount_ = 0; trycount_ < AddressTrycount.Value; trycount_++)
            {
                YZangle_ = swingCurve_.GetAngleYZ();
                YZslider_.value = YZangle_;
                // The XZ angle is offset by 1.4 × Calibration_Coe; for example, a raw 10° with a
                // coefficient of 3 gives 10 − 4.2 = 5.8°. The corrected value is what the slider,
                // the range test and the swing analyser receive.
                XZangle_ = swingCurve_.GetAngleXZ() - swingCurve_.Calibration_Coe * 1.4f;
                XZslider_.value = XZangle_;

                // checkOver becomes true on any try where |XZ| ≥ 90°, YZ > 80° or YZ < 0°. Nothing
                // in the loop clears it, so one such reading decides the timeout outcome even if
                // later readings are normal.
                if (Mathf.Abs(XZangle_) >= 90.0f || YZangle_ > 80.0f || YZangle_ < 0.0f)
                {
                   checkOver = true;
                }

                // 진단: 매 프레임 연속 로깅은 로그가 지나치게 커지므로
                // → 처음 5회 + 이후 10회마다만 기록 (성공/타임아웃 로그는 아래에서 별도 기록)
                if (trycount_ < 5 || trycount_ % 10 == 0)
                {
                    try
                    {
                        string p = Path.Combine(Application.dataPath, "Editor", "ble_scan_result.txt");
                        // The logged OK/NG and S/U flags recompute the same four tests as the pass
                        // condition below, so PASS=True in a row matches the branch taken on that
                        // try.
                        float dYZ = Mathf.Abs(YZangle_ - preYZangle);
                        float dXZ = Mathf.Abs(XZangle_ - preXZangle);
                        bool rYZ = YZangle_ >= YZ_Range_Min.Value && YZangle_ <= YZ_Range_Max.Value;
                        bool rXZ = XZangle_ >= XZ_Range_Min.Value && XZangle_ <= XZ_Range_Max.Value;
                        bool tYZ = dYZ < angleTolerance.Value;
                        bool tXZ = dXZ < angleTolerance.Value;
                        BleScanFileLogger.Append(p,
                            $"[{System.DateTime.Now:HH:mm:ss.fff}] [AngleCheck] #{trycount_} " +
                            $"YZ={YZangle_:F1}({(rYZ ? "OK" : "NG")}) XZ={XZangle_:F1}({(rXZ ? "OK" : "NG")}) " +
                            $"dYZ={dYZ:F2}({(tYZ ? "S" : "U")}) dXZ={dXZ:F2}({(tXZ ? "S" : "U")}) " +
                            $"PASS={rYZ && rXZ && tYZ && tXZ} chkOver={checkOver}\n");
                    }
                    catch { }
                }

                // A pass needs all four tests at once: YZ in [YZ_Range_Min, YZ_Range_Max] and XZ
                // in [XZ_Range_Min, XZ_Range_Max], both bounds inclusive, and each angle's change
                // from the previous try strictly below angleTolerance.
                if (YZangle_ >= YZ_Range_Min.Value && YZangle_ <= YZ_Range_Max.Value &&
                    Mathf.Abs(YZangle_ - preYZangle) < angleTolerance.Value &&
                    XZangle_ >= XZ_Range_Min.Value && XZangle_ <= XZ_Range_Max.Value &&
                    Mathf.Abs(XZangle_ - preXZangle) < angleTolerance.Value)
                {
                    try
                    {
                        BleScanFileLogger.Append(
                            Path.Combine(Application.dataPath, "Editor", "ble_scan_result.txt"),
                            $"[{System.DateTime.Now:HH:mm:ss.fff}] [AngleCheck] ★SUCCESS at #{trycount_} YZ={YZangle_:F1} XZ={XZangle_:F1}\n");
                    }
                    catch { }

                    // The swing analyser receives the corrected XZ angle before Calibrate runs.
                    swingCurve_.swingAnalyser.AddressXZAngle = XZangle_;

                    swingCurve_.Calibrate();

                    // The state stays active for another 0.3 s after calibrating; the diagnostic
                    // log and Finish below run only after this pause.
                    yield return new WaitForSeconds(0.3f);

                    // 진단: Finish 직전 Recording Start FSM 상태 기록
                    try
                    {
                        string p = Path.Combine(Application.dataPath, "Editor", "ble_scan_result.txt");
                        // Looks up Recording/Universal and its FSM named Recording Start only to
                        // log whether they exist, whether they are active and which state the FSM
                        // is in. The result does not affect Finish.
                        GameObject rec = GameObject.Find("Recording/Universal");
                        bool active = rec != null && rec.activeInHierarchy;
                        string recStartInfo = "N/A";
                        if (rec != null)
                        {
                            var allFsms = rec.GetComponents<PlayMakerFSM>();
                            foreach (var f in allFsms)
                            {
                                if (f.FsmName == "Recording Start")
                                {
                                    recStartInfo = $"enabled={f.enabled} active={f.Active} state={f.ActiveStateName}";
                                    break;
                                }
                            }
                        }
                        BleScanFileLogger.Append(p,
                            $"[{System.DateTime.Now:HH:mm:ss.fff}] [AngleCheck] PRE-FINISH UniGO={(rec != null ? "found" : "NULL")} " +
                            $"active={active} RecStartFSM=[{recStartInfo}]\n");
                    }
                    catch { }
                    Finish();
                    yield break;
                }

                // The previous values are updated only after a failed try, since a pass leaves the
                // coroutine.
                preYZangle = YZangle_;
                preXZangle = XZangle_;
                // The fill follows completed tries: with 20 tries it reads 0 on try 0 and 0.5 on
                // try 10, and its last value is 19/20, not 1.
                timer_.fillAmount = (float)trycount_ / (float)AddressTrycount.Value;
                yield return new WaitForSeconds(0.1f);
            }

            // 진단: 어드레스 타임아웃 도달
            try
            {
                BleScanFileLogger.Append(
                    Path.Combine(Application.dataPath, "Editor", "ble_scan_result.txt"),
                    $"[{System.DateTime.Now:HH:mm:ss.fff}] [AngleCheck] TIMEOUT lastYZ={YZangle_:F1} lastXZ={XZangle_:F1} checkOver={checkOver}\n");
            }
            catch { }

            // Timeout outcome: any out-of-bounds reading sends fastSwingEvent with no bubble;
            // otherwise the coaching bubble is shown before sendEvent.
            if (checkOver == true)
            {
                Fsm.Event(eventTarget, fastSwingEvent);
            }
            else
            {
                SayAddressTimeout();
                Fsm.Event(eventTarget, sendEvent);
            }
        }

        /// <summary>
        /// Shows the timeout hint in a CoachBubble in the current language, returning silently when
        /// no bubble exists.
        /// </summary>
        void SayAddressTimeout()
        {
            try
            {
                // FSM이 이미 꺼진 상태(코루틴 stale)에서 말풍선을 띄우면 화면에 자국이 남음
                if (State == null || !State.Active) return;
                var bubble = Object.FindFirstObjectByType<TalvaTo.UI.CoachBubble>();
                if (bubble == null) return;
                string l = Lean.Localization.LeanLocalization.CurrentLanguage;
                // Maps Korean to index 1, Japanese to 2 and every other language to 0, so
                // ADDRESS_TIMEOUT_TEXT must keep English, Korean and Japanese in that order.
                int idx = (l == "Korean") ? 1 : (l == "Japanese") ? 2 : 0;
                bubble.SayCoaching(ADDRESS_TIMEOUT_TEXT[idx]);
            }
            catch (System.Exception) { /* 말풍선 실패가 타임아웃 진행을 막지 않도록 무시 */ }
        }

        public override void OnExit()
        {

        }

        #region  *** Variables

        UnityEngine.UI.Slider YZslider_;
        UnityEngine.UI.Slider XZslider_;
        ClubGeometry geometry_;
        SwingCurve swingCurve_;
        SwingRecord swingRecord_;

        /// <summary>
        /// These are fields rather than locals so the timeout log after the loop can report the
        /// last sampled angles.
        /// </summary>
        private int trycount_;
        private float YZangle_;
        private float XZangle_;
        static readonly string[] ADDRESS_TIMEOUT_TEXT = new[]
        {
            "Time's up. Hold still at address until you hear 'START', then swing.",
            "시간이 지났습니다. 어드레스 자세로 잠시 멈추면 '스타트' 소리가 납니다. 그때 스윙하세요.",
            "時間切れです。アドレスの姿勢で少し止まると「スタート」の音が鳴ります。その後にスイングしてください。"
        };

        Transform rotateObj_;
        Image timer_;
        /// <summary>
        /// Sticky out-of-bounds flag for the current entry; it is set in the loop and cleared only
        /// in OnEnter.
        /// </summary>
        bool checkOver;
        #endregion
    }
}
