/*
 * Classifies a shot's ball flight into a label such as Straight, Draw, Push Slice or Pull Hook. On
 * entry it reads the tee position, the end position and the swing path angle, then splits the
 * tee-to-end displacement into a distance along the path direction and a sideways deviation.
 * Signed values are mirrored for one club hand. The inTrapezoid flag, the path angle against
 * PushPullPath_, the deviation ratio against HookSliceRatio_ and the ball side positions then pick
 * the label. The label goes to the FSM string, both texts, the record and the particle controller
 * before a result LED request, while putter shots are labelled "-" and skip all of this.
 */
using System;
using System.Linq;
using HutongGames.PlayMaker;
using UnityEngine;
using UnityEngine.UI;

namespace TalvaTo
{
[ActionCategory("Recording")]
	public class BallDirectionResult : FsmStateAction
	{
        /// <summary>
        /// Its GameObject's world position is the start point of the displacement.
        /// </summary>
        public FsmObject FieldPlayOBJ;

        /// <summary>
        /// Must hold a SwingRecord; it supplies the path angle and the putter flag and receives the
        /// result.
        /// </summary>
        public FsmObject RecordOBJ;
        public FsmObject CurveOBJ;
        public FsmObject ParticleOBJ;
        /// <summary>
        /// Threshold on the absolute path angle in degrees: below it the path counts as straight,
        /// at or above it as push or pull.
        /// </summary>
        public FsmFloat PushPullPath_;
        /// <summary>
        /// Threshold on lateralRatio, which is a percentage; reaching it means the ball curved
        /// enough to earn a hook, slice, draw or fade label.
        /// </summary>
        public FsmFloat HookSliceRatio_;
        /// <summary>
        /// Divisor in the side-position tests used when the path is straight and the curve is
        /// small.
        /// </summary>
        public FsmFloat StraightHookFade;
        /// <summary>
        /// Divisor in the side-position tests used when the path is straight and the curve is
        /// large.
        /// </summary>
        public FsmFloat SpinHookFade;
        /// <summary>
        /// Divisor in the side-position tests used for push and pull paths.
        /// </summary>
        public FsmFloat PushPullHookFade;
        /// <summary>
        /// Minimum side position a ball must pass before a straight-path, low-curve shot is called
        /// Slice or Hook.
        /// </summary>
        public FsmFloat FadeDrawTest1;
        public FsmFloat FadeDrawTest2;
        public FsmFloat FadeDrawTest3;
        /// <summary>
        /// Ball side positions compared in the side tests; both are negated for the other club
        /// hand.
        /// </summary>
        public FsmFloat ballLeftPos;
        public FsmFloat ballRightPos;
        public FsmObject AiText;
        public FsmObject AiDetailText;
        public FsmString ballDirectionString;
        public FsmBool inTrapezoid;
        public FsmBool isStraight;
        /// <summary>
        /// End point of the displacement; only its x and z are used.
        /// </summary>
        public FsmVector3 endPosition;
        /// <summary>
        /// When set, debugPath replaces the recorded path angle and the intermediate values are
        /// copied to the debug outputs.
        /// </summary>
        public FsmBool debugMode;
        public FsmFloat debugPath;
        public FsmFloat debugStraightDistance;
        public FsmFloat debugLateralDeviation;
        public FsmFloat debugLateralRatio;
        public FsmFloat debugHookSliceRatio;

        SwingRecord record_;
        SwingCurve curve_;
        particleControl particle_;
        Vector3 startVector;
        Vector3 endVector;
        Text aitext_;
        Text aidetailtext_;

        /// <summary>
        /// Path angle in degrees, as the Deg2Rad conversion below shows.
        /// </summary>
        float pathangle_;
        float straightDistance;
        float lateralDeviation;
        float lateralRatio;
        float centerDeviation;
        float xLeft;
        float xRight;
        float pushpullPath;
        float HookSliceRatio;
        string balldirection;

        public override void OnEnter()
        {
            // Thresholds are read once per entry, so changes made while the state is active take
            // effect only on the next entry.
            pushpullPath    = PushPullPath_.Value;
            HookSliceRatio  = HookSliceRatio_.Value;

            particle_ = ((GameObject)ParticleOBJ.Value).GetComponent<particleControl>();
            balldirection = "none";
            aitext_ = ((GameObject)AiText.Value).GetComponent<Text>();
            aidetailtext_=((GameObject)AiDetailText.Value).GetComponent<Text>();
            startVector = ((GameObject)FieldPlayOBJ.Value).GetComponent<Transform>().position;
            endVector = endPosition.Value;
            record_ = (SwingRecord)RecordOBJ.Value;
            curve_ = (SwingCurve)CurveOBJ.Value;
            pathangle_ = record_.savePathAngle;
            xLeft = ballLeftPos.Value;
            xRight = ballRightPos.Value;

            if(debugMode.Value)
            {
                // The override happens before every use of the angle, so a debug path drives the
                // whole classification.
                pathangle_ = debugPath.Value;
            }

            // Finish() does not return, so a putter shot leaves here explicitly and keeps its "-"
            // instead of running the classification below.
            if (record_.IMU.Putter)
            {
                record_.saveBallFlight = "-";
                Finish();
                return;
            }

            Vector3 rotatedallstart = endVector - startVector;
            float angle = -pathangle_ * Mathf.Deg2Rad;
            // Because angle is the negated path, -angle is the path in radians, and this projects
            // the displacement onto the direction turned by the path angle from +z. Example: path
            // 10°, dx 5, dz 100 gives 0.985·100 + 0.174·5 ≈ 99.35.
            straightDistance = Mathf.Cos(-angle) * (rotatedallstart.z) + Mathf.Sin(-angle) * (rotatedallstart.x);
            // Values within 0.0001 of zero are snapped to exactly zero, so the later sign tests
            // treat them as lying on neither side.
            if (Mathf.Abs(straightDistance) < 0.0001f)
            {
                straightDistance = 0.0f;
            }
            // The x component is the part of the displacement perpendicular to that direction; the
            // y and z parts are not used. With the same example it is 0.985·5 − 0.174·100 ≈
            // −12.44.
            Vector3 deviationmat = new Vector3(Mathf.Cos(-angle) * (endVector.x - startVector.x) - Mathf.Sin(-angle) * (endVector.z - startVector.z), 0, Mathf.Sin(-angle) * (endVector.x - startVector.x) + Mathf.Cos(-angle) * (endVector.z - startVector.z));
            lateralDeviation = deviationmat.x;
            var clubhand = curve_.clubHand;
            if (Mathf.Abs(lateralDeviation) < 0.0001f)
            {
                lateralDeviation = 0.0f;
            }
            // Unsigned sideways deviation as a percentage of the forward distance; the Max keeps a
            // zero forward distance from dividing by zero. Example: 12.44 / 99.35 · 100 ≈ 12.5.
            // Being unsigned, it is unaffected by the hand mirroring below.
            lateralRatio = Mathf.Abs(lateralDeviation) / Mathf.Max(Mathf.Abs(straightDistance), 0.0001f) * 100f;

            // Center deviation (no rotation → 0° path angle)
            Vector3 centerDevMat = new Vector3(
                Mathf.Cos(0f) * (endVector.x - startVector.x) - Mathf.Sin(0f) * (endVector.z - startVector.z),
                0f,
                Mathf.Sin(0f) * (endVector.x - startVector.x) + Mathf.Cos(0f) * (endVector.z - startVector.z)
            );
            // With cos 0 = 1 and sin 0 = 0 this is simply endVector.x − startVector.x.
            centerDeviation = centerDevMat.x;
            if (Mathf.Abs(centerDeviation) < 0.0001f)
            {
                centerDeviation = 0.0f;
            }

            if (debugMode.Value)
            {
                // These are the values before the club-hand mirroring below.
                debugStraightDistance.Value = straightDistance;
                debugLateralDeviation.Value = lateralDeviation;
                debugLateralRatio.Value = lateralRatio;
                debugHookSliceRatio.Value = HookSliceRatio;
            }

            // For the other hand every signed quantity is mirrored, so the branches below only
            // need to be written for one hand.
            if(!clubhand)
            {
                pathangle_ *= -1.0f;
                lateralDeviation *= -1.0f;
                xRight *= -1.0f;
                xLeft *= -1.0f;
            }

            // Inside the zone only Straight, Draw or Fade can result. A curve past the threshold
            // is Draw on a positive path with negative deviation and Fade on a non-positive path
            // with positive deviation; every other case is Straight.
            if (inTrapezoid.Value == true)//인사이드 사각형
            {
                if (pathangle_ > 0.0f) {
                    if (lateralRatio > HookSliceRatio)
                    {
                        if (lateralDeviation < 0.0f)
                            balldirection = "Draw";
                        else
                            balldirection = "Straight";
                    }
                    else
                    {
                        balldirection = "Straight";
                    }
                } else {
                    if (lateralRatio > HookSliceRatio)
                    {
                        if (lateralDeviation > 0.0f)
                            balldirection = "Fade";
                        else
                            balldirection = "Straight";
                    }
                    else
                    {
                        balldirection = "Straight";
                    }
                }

            }
            else//sqaure밖
            {
                // Straight path band. A path of exactly 0 takes the else branches of the > 0 tests
                // below.
                if (Mathf.Abs(pathangle_) < pushpullPath) // straight
                {
                    // Low curve: the label comes from where the ball sits relative to the side
                    // positions. Example: xLeft −3, xRight 2, FadeDrawTest1 1, StraightHookFade
                    // 1.2; since 2 > 1 and 2 < 3 / 1.2 = 2.5, the result is Slice.
                    if (lateralRatio < HookSliceRatio)//구질이 좋아서 guggling이 경계치를 벗어나지 않았을 때
                    {
                        if (pathangle_ > 0.0f)//축우 기준우 > 축좌
                        {
                            if (xRight > (FadeDrawTest1.Value) && xRight < (xLeft * (-1.0f) / StraightHookFade.Value))//오른쪽에 공이 놓여야함
                            {
                                balldirection = "Slice";
                            }
                            else
                            {
                                balldirection = "Straight";
                            }
                        }
                        else
                        {
                            // Mirror of the test above: −xLeft must pass FadeDrawTest1 and stay
                            // below xRight divided by StraightHookFade.
                            if (-xLeft > (FadeDrawTest1.Value) && xLeft * (-1.0f) < (xRight / StraightHookFade.Value))//왼쪽에 공이 놓여야함 
                            {
                                balldirection = "Hook";
                            }
                            else
                            {
                                balldirection = "Straight";
                            }
                        }
                    }
                    else if (lateralRatio >= HookSliceRatio)
                    {
                        // High curve. On a positive path the result is Slice for positive
                        // deviation and Hook otherwise; on a non-positive path it is Hook for
                        // negative deviation and Slice otherwise.
                        if (pathangle_ > 0.0f)
                        {
                            if (lateralDeviation > 0.0f)
                            {
                                balldirection = "Slice";
                            }

                            else
                            {
                                if (xRight < (xLeft * (-1.0f) / SpinHookFade.Value)) // 우축이 안쪽에 위치함
                                {   
                                    balldirection = "Hook";
                                }
                                else // 좌축이 안쪽에 위치함
                                {
                                    balldirection = "Hook";
                                }

                            }
                        }
                        else
                        {
                            if (lateralDeviation < 0.0f)
                            {
                                balldirection = "Hook";
                            }
                            else
                            {
                                if (xLeft * (-1.0f) < (xRight / SpinHookFade.Value))// 좌축이 안쪽에 위치함
                                {
                                    balldirection = "Slice";
                                }
                                else // 우축이 안쪽에 위치함
                                {
                                    balldirection = "Slice";
                                }

                            }
                        }
                    }
                }
                else if (Mathf.Abs(pathangle_) >= pushpullPath)
                {
                    // Path outside the band: Push for positive paths and Pull otherwise, with a
                    // curve suffix once lateralRatio reaches the threshold.
                    if (pathangle_ > 0.0f)
                    {
                        if (lateralRatio < HookSliceRatio)
                        {
                            balldirection = "Push";
                        }
                        else
                        {
                            if (lateralDeviation < 0.0f)
                            {
                                // Example: xLeft −3, xRight 2 and PushPullHookFade 1.2 give 2 <
                                // 2.5, so the label is plain Hook instead of Push Hook.
                                if (xRight < (xLeft * (-1.0f) / PushPullHookFade.Value)) // 우축이 안쪽에 위치함
                                {
                                    balldirection = "Hook";
                                }
                                else // 좌축이 안쪽에 위치함 
                                {
                                    balldirection = "Push Hook";
                                }

                            }
                            else
                            {
                                balldirection = "Push Slice";
                            }

                        }
                    }
                    else
                    {
                        if (lateralRatio < HookSliceRatio)
                        {
                            balldirection = "Pull";
                        }
                        else
                        {
                            if (lateralDeviation > 0.0f)
                            {
                                // The same comparison in the opposite direction: xRight above
                                // −xLeft / PushPullHookFade gives plain Slice.
                                if (xRight > (xLeft * (-1.0f) / PushPullHookFade.Value)) // 좌축이 안쪽에 위치함 
                                {
                                    balldirection = "Slice";
                                }
                                else // 우축이 안쪽에 위치함
                                {
                                    balldirection = "Pull Slice";
                                }

                            }
                            else
                            {
                                balldirection = "Pull Hook";
                            }
                        }
                    }
                }
            }
            // The label reaches every consumer before the LED request, so a failure in that
            // request cannot hold it back.
            ballDirectionString.Value = balldirection;
            aitext_.text = balldirection;
            aidetailtext_.text = balldirection;
            record_.saveBallFlight = balldirection;
            particle_.BallDirection = balldirection;
            // Result LED: blue only for a straight shot with enough carry, otherwise red.
            try
            {
                // Only the FSM named Driving Range drives the LED, and any exception in this block
                // is swallowed so Finish below still runs.
                if (Fsm.Name == "Driving Range" && !record_.IMU.Putter && BLEManager.instance != null)
                {
                    // Straight is not in the list, so among the labels set here only Straight
                    // counts as a straight shot.
                    bool isStraightShot = Array.IndexOf(NON_STRAIGHT, balldirection) < 0;
                    // CarryEnough(true) judges carry by the equipped club rather than the saved
                    // game club.
                    BLEManager.instance.RequestJudgeLed(isStraightShot && ResultLedRule.CarryEnough(true));
                }
            }
            catch (Exception) { }
            Finish();
        }
        // Ball-result strings that are NOT straight;
        // Fade / Draw count as non-straight.
        static readonly string[] NON_STRAIGHT = new string[] {
            "Hook", "Slice", "Push", "Push Slice", "Push Hook", "Draw",
            "Pull Slice", "Pull Hook", "Fade", "Pull" };
}
}
