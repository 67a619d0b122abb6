/*
 * Builds ArmSignals from the running scene and hands them to SwingArmLogic.Stage. Objects and
 * state machines are looked up by name under GameManager and UIManager and cached in static
 * fields. The lookup runs at most once per second of unscaled time until the data request machine
 * is found, then stops. A machine counts as active only when it exists, is enabled and its object
 * is active in the hierarchy, and state names are copied only from active machines.
 */
using UnityEngine;
using HutongGames.PlayMaker;

namespace TalvaTo.Coaching
{
    /// <summary>Reads the game's own FSM states.</summary>
    public static class SwingArmStatus
    {
        private static PlayMakerFSM dataRequest, addressCheck, tryAgainStart;
        private static PlayMakerFSM recUniversal, recPutter, tryUniversal, tryPutter, offUniversal, offPutter;
        private static FsmBool swingFast;
        private static GameObject liftCaution, tutorial;
        /// <summary>
        /// Earliest unscaled time for the next lookup attempt.
        /// </summary>
        private static float nextFind;

        /// <summary>The game's own range walkthrough.</summary>
        public static bool TutorialOpen
        {
            // Runs the throttled lookup first so the flag works even before Read is called.
            get { Find(); return tutorial != null && tutorial.activeInHierarchy; }
        }

        public static bool ButtonArmed
        {
            get
            {
                var ble = BLEManager.instance;
                return ble != null && ble.IMU != null && ble.IMU.buttonStop;
            }
        }

        /// <param name="retry">Why, when the stage is Retry.</param>
        public static ArmStage Read(out ArmRetry retry)
        {
            Find();
            var s = new ArmSignals();
            var ble = BLEManager.instance;
            s.Connected = ble != null && ble.Connected;
            s.ButtonArmed = ble != null && ble.IMU != null && ble.IMU.buttonStop;
            s.Tutorial = tutorial != null && tutorial.activeInHierarchy;
            s.DataRequest = On(dataRequest);
            if (s.DataRequest) s.DataRequestState = dataRequest.ActiveStateName;
            s.AddressCheck = On(addressCheck);
            if (s.AddressCheck) s.AddressState = addressCheck.ActiveStateName;
            s.TryAgainStart = On(tryAgainStart);
            s.SwingFast = swingFast != null && swingFast.Value;
            s.LiftCaution = liftCaution != null && liftCaution.activeInHierarchy;
            // The universal recorder is preferred when both are active, and its state name is the
            // one reported.
            var rec = On(recUniversal) ? recUniversal : On(recPutter) ? recPutter : null;
            s.Recording = rec != null;
            if (rec != null) s.RecordingState = rec.ActiveStateName;
            s.TryAgainRecording = On(tryUniversal) || On(tryPutter);
            s.DataOff = On(offUniversal) || On(offPutter);
            return SwingArmLogic.Stage(s, out retry);
        }

        private static bool On(PlayMakerFSM f)
        {
            return f != null && f.enabled && f.gameObject.activeInHierarchy;
        }

        private static void Find()
        {
            // Only dataRequest gates the cache, and Unity objects compare equal to null once
            // destroyed, so losing that object starts a fresh lookup on the next attempt.
            if (dataRequest != null || Time.unscaledTime < nextFind) return;
            nextFind = Time.unscaledTime + 1f;

            var gm = GameObject.Find("GameManager");
            var rec = Child(gm != null ? gm.transform : null, "RecordingManager");
            // Child returns null for a null parent, so a missing level makes every lower lookup,
            // and Fsm, return null instead of throwing.
            var start = Child(Child(rec, "Recording"), "Start");
            var uni = Child(Child(rec, "Recording"), "Universal");
            var put = Child(Child(rec, "Recording"), "Putter");
            addressCheck = Fsm(start, "Address Check");
            tryAgainStart = Fsm(start, "TryAgain");
            recUniversal = Fsm(uni, "Recording Start");
            tryUniversal = Fsm(uni, "Try Again");
            offUniversal = Fsm(uni, "Request Data Off");
            recPutter = Fsm(put, "Recording Start");
            tryPutter = Fsm(put, "Try Again");
            offPutter = Fsm(put, "Request Data Off");
            swingFast = tryAgainStart != null ? tryAgainStart.FsmVariables.FindFsmBool("swingFast") : null;

            var ui = GameObject.Find("UIManager");
            if (ui != null)
            {
                // Transform.Find with a slash-separated path walks nested children.
                var c = ui.transform.Find("Popup/NP Ui/AddressCaution");
                liftCaution = c != null ? c.gameObject : null;
                var t = ui.transform.Find("Popup/NP Ui/DrivingRangeMessage");
                tutorial = t != null ? t.gameObject : null;
            }
            // Data Request is on the Start FSM itself, not beneath it
            dataRequest = Fsm(start, "Data Request");
        }

        private static Transform Child(Transform parent, string name)
        {
            if (parent == null) return null;
            // Only direct children are searched, and the first name match wins.
            foreach (Transform c in parent)
                if (c.name == name) return c;
            return null;
        }

        private static PlayMakerFSM Fsm(Transform t, string fsmName)
        {
            if (t == null) return null;
            // An object may carry several machines; the first one with a matching name is
            // returned.
            foreach (var f in t.GetComponents<PlayMakerFSM>())
                if (f != null && f.FsmName == fsmName) return f;
            return null;
        }
    }
}
