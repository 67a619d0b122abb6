/*
 * Measures a resting XZ angle to produce SwingCurve's calibration coefficient. OnEnter starts the
 * sensor data and a coroutine that takes Cabration_Timer samples 0.1 s apart. An unstable or
 * too-steep reading aborts through MoveEvent or CheckEvent; otherwise 0.6 × the mean is saved to
 * PlayerPrefs and applied to SwingCurve. Every exit path of the coroutine runs DataEndProcess, and
 * the sampling flag lets OnExit run it only when the coroutine has not.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;

namespace TalvaTo
{
    [ActionCategory("BLEActions")]
    public class AppCalibration : FsmStateAction
    {
        public FsmFloat Calbration_coe;
        public FsmInt Cabration_Timer;
        public FsmFloat Standard_XZangle;

        public FsmOwnerDefault DebugText;
        Text _text;

        public FsmEventTarget eventTarget;
        public FsmEvent MoveEvent;
        public FsmEvent CheckEvent;

        float xzAngle = 0;
        float temp = 0;
        float totalAngle = 0;
        bool sampling = false;

        public override void OnExit()
        {
            if (sampling)
            {
                DataEndProcess();
            }
        }

        public override void OnEnter()
        {
            xzAngle = 0;
            totalAngle = 0;
            temp = 0;

            // The debug text is optional; without a Text component the coefficient is simply not
            // displayed.
            GameObject go = Fsm.GetOwnerDefaultTarget(DebugText);
            if (go != null)
            {
                _text = go.GetComponent<Text>();
            }

            sampling = true;
            DataStartProcess();
            StartCoroutine(AngleCheck());
        }

        IEnumerator AngleCheck()
        {
            SwingCurve.instance.onAddress = true;
            yield return null;
            for (int i = 0; i < Cabration_Timer.Value; i++)
            {
                yield return new WaitForSeconds(0.1f);

                temp = SwingCurve.instance.GetAngleXZ();
                totalAngle += temp;
                Debug.Log(string.Format("{0} : {1}", i , temp) );
                // The mean includes the current sample: readings 2, 2, 20 give a mean of 8 at i =
                // 2, and |8 − 20| = 12 > 10 triggers MoveEvent. Sample 0 is never compared, and
                // this drift test runs before the 30° test.
                if (i != 0 && Mathf.Abs(totalAngle / (i + 1) - temp) > 10.0f)
                {
                    Fsm.Event(eventTarget, MoveEvent);
                    DataEndProcess();
                    Finish();
                    yield break;
                }

                if (Mathf.Abs(temp) > 30.0f)
                {
                    Fsm.Event(eventTarget, CheckEvent);
                    DataEndProcess();
                    Finish();
                    yield break;
                }
            }

            xzAngle = totalAngle / Cabration_Timer.Value;
            // For example, a mean of 5° stores 3.0, which is persisted and applied to the live
            // SwingCurve; AddressAngleCheck later subtracts 1.4 times this value from its XZ
            // readings.
            PlayerPrefs.SetFloat(SwingCurve.CALIBRATIONCOE, xzAngle * 0.6f);
            PlayerPrefs.SetInt(SwingCurve.CALIBRATIONFLAG, 1);
            SwingCurve.instance.Calibration_Coe = xzAngle * 0.6f;
            SwingCurve.instance.Calibration_flag = true;
            if (_text != null)
            {
                _text.text = SwingCurve.instance.Calibration_Coe.ToString("N2");
            }

            DataEndProcess();
            Finish();
        }

        void DataStartProcess()
        {
            BLEManager.instance.RequestDataOn();
            QtManager.instance.ClearQuats();
            SwingCurve.instance.DataInit();
            QtManager.instance.taskTester1();
            SwingCurve.instance.taskTester2();
        }

        /// <summary>
        /// Clearing sampling first keeps OnExit from stopping the data stream a second time.
        /// </summary>
        void DataEndProcess()
        {
            sampling = false;
            SwingCurve.instance.onMapping = false;
            BLEManager.instance.RequestDataOff();
            BLEManager.instance.processing = false;
            SwingCurve.instance.onAddress = false;
        }
    }
}
