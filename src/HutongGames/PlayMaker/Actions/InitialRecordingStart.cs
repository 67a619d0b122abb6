/*
 * Prepares a swing recording when its state is entered. It logs to a text file, switches off any
 * running "Recording Start" FSM on the two recording objects, and casts the inspector object
 * variables to their component types. Unless the FSM is a Try Again one, it resets BLE, curve and
 * analyser data, and on every path it clears the analyser and curve flags. It then fills any empty
 * PlayMaker global object variables from these components or from scene searches. For an FSM named
 * "Data Request", it also starts the processing tasks, the data timer check and the recording
 * monitor. Most steps sit in their own try block, so a failure in one does not stop the next.
 */
using System;
using System.IO;
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory(ActionCategory.State)]
    [ActionTarget(typeof(BLEManager), "BLEManager", false)]
    [ActionTarget(typeof(Component), "BLEManager", false)]
    public class InitialRecordingStart : FsmStateAction
    {
        /// <summary>
        /// Inspector inputs; OnEnter casts each Value to the matching component type.
        /// </summary>
        public FsmObject BLEManager;
        public FsmObject Geometry;
        public FsmObject QtManager;
        public FsmObject SwingAnalyser;
        public FsmObject MPU9250;
        public FsmObject SwingInfo;

        /// <summary>
        /// Cached cast results, reassigned on every OnEnter.
        /// </summary>
        private BLEManager blemanager_;
        private TalvaTo.ClubGeometry geometry_;
        private QtManager qtmanager_;
        private SwingAnalyser analyser_;
        private MPU9250 mpu_;
        private SwingInfo info_;
        /// <summary>
        /// Taken from the SwingCurve singleton rather than from an input, so it can be null when no
        /// instance exists; each use is guarded.
        /// </summary>
        private TalvaTo.SwingCurve curve_;

        public override void OnEnter()
        {
            // Log OnEnter with the FSM identity.
            try
            {
                // Every log line goes to the same file under the Editor folder of
                // Application.dataPath, and the path is rebuilt at each use; a failed write is
                // swallowed.
                string logPath = Path.Combine(Application.dataPath, "Editor", "ble_scan_result.txt");
                var sb = $"[{DateTime.Now:HH:mm:ss.fff}] [InitRecStart] OnEnter GO={Fsm.GameObjectName} FSM={Fsm.Name} state={Fsm.ActiveStateName} ";
                // Prints an empty value if the FSM has no GameObject.
                sb += $"GO.active={Fsm.GameObject?.activeInHierarchy}";
                global::BleScanFileLogger.Append(logPath, sb + "\n");
            }
            catch { }

            // Disable an enabled "Recording Start" FSM on the recording objects.
            try
            {
                // Hierarchy paths for GameObject.Find, which returns only active objects, so an
                // inactive recording object is skipped.
                string[] gotTargetNames = new[] { "Recording/Universal", "Recording/Putter" };
                foreach (var tn in gotTargetNames)
                {
                    var go = GameObject.Find(tn);
                    if (go == null) continue;
                    var fsms = go.GetComponents<PlayMakerFSM>();
                    foreach (var f in fsms)
                    {
                        // Only the first enabled FSM with this exact name on each object is
                        // disabled, because the break leaves the inner loop.
                        if (f.FsmName == "Recording Start" && f.enabled)
                        {
                            f.enabled = false;
                            try
                            {
                                string logPath = Path.Combine(Application.dataPath, "Editor", "ble_scan_result.txt");
                                var sb = $"[{DateTime.Now:HH:mm:ss.fff}] [InitRecStart] FORCE-DISABLE RecStartFSM on {tn} ";
                                sb += $"(was state={f.ActiveStateName})\n";
                                global::BleScanFileLogger.Append(logPath, sb);
                            }
                            catch { }
                            break;
                        }
                    }
                }
            }
            catch (Exception) { }

            // These casts are outside any try. A wrong type throws here, and on the reset path a
            // null analyser_ throws before Finish is reached.
            blemanager_ = (BLEManager)BLEManager.Value;
            geometry_ = (TalvaTo.ClubGeometry)Geometry.Value;
            qtmanager_ = (QtManager)QtManager.Value;
            analyser_ = (SwingAnalyser)SwingAnalyser.Value;
            mpu_ = (MPU9250)MPU9250.Value;
            info_ = SwingInfo.Value as SwingInfo;
            curve_ = TalvaTo.SwingCurve.instance;

            // Skip ResetData + DataInit when the FSM is a Try Again one.
            if (Fsm.Name != "TryAgain" && Fsm.Name != "Try Again")
            {
                if (blemanager_ != null) blemanager_.ResetData();
                if (curve_ != null)
                {
                    curve_.DataInit();
                    curve_.RawDataQueueClear();
                }
                analyser_.RealtimeCurveClear();
            }
            else
            {
                try
                {
                    string logPath = Path.Combine(Application.dataPath, "Editor", "ble_scan_result.txt");
                    var sb = $"[{DateTime.Now:HH:mm:ss.fff}] [InitRecStart] SKIP ResetData/DataInit for FSM={Fsm.Name} (TryAgain bypass)\n";
                    global::BleScanFileLogger.Append(logPath, sb);
                }
                catch { }
            }
            // These flags are cleared on both the reset path and the Try Again path.
            analyser_.soundCheck = false;
            analyser_.checkBallFlight = false;
            if (curve_ != null) curve_.checkTop = false;

            // Clear the global "ReplayEnd" flag at swing start.
            try
            {
                var globalVars = PlayMakerGlobals.Instance.Variables;
                // If the lookup yields null, the resulting exception is caught and the remaining
                // steps still run.
                globalVars.FindFsmBool("ReplayEnd").Value = false;
            }
            catch (Exception) { }

            // Re-attach empty global object variables so downstream actions see a non-null Value.
            try
            {
                var globalVars = PlayMakerGlobals.Instance.Variables;

                if (curve_ != null)
                {
                    var v = globalVars.FindFsmObject("curve");
                    // Each global is filled only when it exists and is empty, so a value that is
                    // already set is never overwritten.
                    if (v != null && v.Value == null) v.Value = curve_;
                }

                // The scene search is done once and reused for both the "record" and "mapper"
                // globals.
                var record_ = UnityEngine.Object.FindObjectOfType<TalvaTo.SwingRecord>();
                if (record_ != null)
                {
                    var v = globalVars.FindFsmObject("record");
                    if (v != null && v.Value == null) v.Value = record_;
                }

                if (record_ != null && record_.swingMapper != null)
                {
                    var v = globalVars.FindFsmObject("mapper");
                    if (v != null && v.Value == null) v.Value = record_.swingMapper;
                }

                // This local info_ hides the field, so the global comes from the SwingInfo
                // singleton or a scene search and not from the SwingInfo input. global:: is needed
                // because the field named SwingInfo would otherwise hide the type.
                var info_ = global::SwingInfo.instance ?? UnityEngine.Object.FindObjectOfType<SwingInfo>();
                if (info_ != null)
                {
                    var v = globalVars.FindFsmObject("swingInfo");
                    if (v != null && v.Value == null) v.Value = info_;
                }

                if (mpu_ != null)
                {
                    var v = globalVars.FindFsmObject("mpu");
                    if (v != null && v.Value == null) v.Value = mpu_;
                }

                if (geometry_ != null)
                {
                    var v = globalVars.FindFsmObject("geometry");
                    if (v != null && v.Value == null) v.Value = geometry_;
                }

                // Log which globals are set.
                try {
                    var lp = System.IO.Path.Combine(UnityEngine.Application.dataPath,
                        "Editor", "ble_scan_result.txt");
                    var sb = $"[{System.DateTime.Now:HH:mm:ss.fff}] [InitRecStart] PM globals set: ";
                    // A missing variable and an empty one both log False.
                    sb += $"curve={globalVars.FindFsmObject("curve")?.Value != null} ";
                    sb += $"record={globalVars.FindFsmObject("record")?.Value != null} ";
                    sb += $"mapper={globalVars.FindFsmObject("mapper")?.Value != null} ";
                    sb += $"swingInfo={globalVars.FindFsmObject("swingInfo")?.Value != null} ";
                    sb += $"mpu={globalVars.FindFsmObject("mpu")?.Value != null} ";
                    sb += $"geometry={globalVars.FindFsmObject("geometry")?.Value != null}\n";
                    global::BleScanFileLogger.Append(lp, sb);
                } catch {}
            }
            catch (Exception) { }

            // Data Request: start the processing tasks when not already processing,
            // start the recording timer check and the recording monitor.
            try
            {
                // Exact name match; the Try Again FSMs never reach this block.
                if (Fsm.Name == "Data Request")
                {
                    // Tasks start only while the BLE manager is not processing, so entering the
                    // state again during processing does not start them a second time. The
                    // quaternion store and curve data are cleared before the two tasks are
                    // started.
                    if (blemanager_ != null && !blemanager_.processing)
                    {
                        qtmanager_.ClearQuats();
                        if (curve_ != null) curve_.DataInit();
                        qtmanager_.taskTester1();
                        if (curve_ != null) curve_.taskTester2();
                        try
                        {
                            var lp = System.IO.Path.Combine(UnityEngine.Application.dataPath, "Editor", "ble_scan_result.txt");
                            var sb = $"[{System.DateTime.Now:HH:mm:ss.fff}] [InitRecStart] WIN-BYPASS: taskTester1()+taskTester2() called (processing was false)\n";
                            global::BleScanFileLogger.Append(lp, sb);
                        } catch {}
                    }

                    // Looked up again instead of reusing the record found above, so it runs even
                    // if that earlier block threw before its search.
                    var swingRec = UnityEngine.Object.FindObjectOfType<TalvaTo.SwingRecord>();
                    if (swingRec != null)
                    {
                        swingRec.DataTimerCheckStart();
                        try
                        {
                            var lp = System.IO.Path.Combine(UnityEngine.Application.dataPath, "Editor", "ble_scan_result.txt");
                            var sb = $"[{System.DateTime.Now:HH:mm:ss.fff}] [InitRecStart] WIN-BYPASS: DataTimerCheckStart() called on SwingRecord\n";
                            global::BleScanFileLogger.Append(lp, sb);
                        } catch {}
                    }

                    // Called whenever a curve exists, whether or not the tasks above were started.
                    if (curve_ != null) curve_.WinStartRecordingMonitor();
                }
            }
            catch (Exception) { }

            // Reached after every caught failure above; only the uncaught casts and analyser calls
            // can keep the action from finishing.
            Finish();
        }
    }
}
