/*
 * Builds a localized putting hint from the distance to the hole and the slope along and across the
 * line. GreenNotice sets Z_Gap from targetHeight and fieldPlay's height. It then calls CheckRay,
 * which fills X_Gap by raycasting the green on both sides of the line, and writes Korean, English
 * or Japanese text to the panel. HeightCheck_Speed reads the Z_Gap left by the last GreenNotice,
 * so its slope adjustment is only current after a notice has run.
 */
using System.Linq;
using System.Dynamic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Lean.Localization;
using TalvaTo;

public class GreenCheck : MonoBehaviour
{
    public GameObject fieldPlay;

    public GameObject TextPanel;
    public Text TextUI;
    public Text AiTextUI;
    public Text AiTextUI2;

    // Distances are metres internally; converted for display via TalvaTo.DistanceUnits.
    public float holeDistance;
    public float ballHeight;
    public float targetHeight;
    public float Z_Gap;
    public float X_Gap;

    public string unit = "m";      // meters (Z_Gap, X_Gap); holeDistance is converted separately
    /// <summary>
    /// Dead band in metres: gaps within plus or minus this value produce no slope message.
    /// </summary>
    public float HeightRange = 0.1f;

    public float Debug;

    public void GreenNotice()
    {
        // Notification style conrol
        StringBuilder NoticeMsg = new StringBuilder();
        StringBuilder NoticeMsg2 = new StringBuilder();
        StringBuilder NoticeMsg3 = new StringBuilder();
        StringBuilder NoticeMsg4 = new StringBuilder();

        // A = position
        NoticeMsg.Append("");

        // B and C, D is position and height
        Z_Gap = targetHeight - fieldPlay.transform.position.y;
        CheckRay(); // X gap check function

        // Distance shown in the user's display unit.
        float noticeDist = TalvaTo.DistanceUnits.FromMeters(holeDistance);
        string unitLabel = TalvaTo.DistanceUnits.Label;

        if (LeanLocalization.currentLanguage == "Korean")
        {
            // The Korean text shows two decimals, while the English and Japanese branches truncate
            // to a whole number. Any other language leaves both messages empty.
            NoticeMsg2.Append("홀까지의 거리가 " + noticeDist.ToString("F2") + unitLabel + "입니다.");
            if (Z_Gap > HeightRange)
            {
                NoticeMsg3.AppendLine("홀까지 경로가 오르막입니다.");
            }
            else if (Z_Gap < -HeightRange)
            {
                NoticeMsg3.AppendLine("홀까지 경로가 내리막입니다.");
            }

            // Positive X_Gap means the left probes hit higher than the right, which is reported as
            // a break to the right. The slope line uses AppendLine, so this message starts on its
            // own line.
            if (X_Gap > HeightRange)
            {
                NoticeMsg3.Append("홀까지 경로가 오른쪽으로 휘어있습니다.");
            }
            else if (X_Gap < -HeightRange)
            {
                NoticeMsg3.Append("홀까지 경로가 왼쪽으로 휘어있습니다.");
            }
        }
        else if (LeanLocalization.currentLanguage == "English")
        {
            NoticeMsg2.Append(string.Format("The distance to the hole is {0}{1}.", (int)noticeDist, unitLabel));
            if (Z_Gap > HeightRange)
            {
                NoticeMsg3.AppendLine("The line to the hole is uphill.");
            }
            else if (Z_Gap < -HeightRange)
            {
                NoticeMsg3.AppendLine("The line to the hole is downhill.");
            }

            if (X_Gap > HeightRange)
            {
                NoticeMsg3.Append("The line to the hole breaks to the right.");
            }
            else if (X_Gap < -HeightRange)
            {
                NoticeMsg3.Append("The line to the hole breaks to the left.");
            }
        }
        else if (LeanLocalization.currentLanguage == "Japanese")
        {
            NoticeMsg2.Append(string.Format("ホールまでの距離は{0}{1}です。", (int)noticeDist, unitLabel));

            if (Z_Gap > HeightRange)
            {
                NoticeMsg3.AppendLine("ホールまでのラインは上りです。");
            }
            else if (Z_Gap < -HeightRange)
            {
                NoticeMsg3.AppendLine("ホールまでのラインは下りです。");
            }

            if (X_Gap > HeightRange)
            {
                NoticeMsg3.Append("ホールまでのラインは右に曲がっています。");
            }
            else if (X_Gap < -HeightRange)
            {
                NoticeMsg3.Append("ホールまでのラインは左に曲がっています。");
            }
        }

        TextPanel.SetActive(true);
        TextUI.text = NoticeMsg.ToString();

        AiTextUI.text = NoticeMsg2.ToString();
        AiTextUI2.text = NoticeMsg3.ToString();
    }

    public void HeightCheck_Direction()
    {

    }

    void CheckRay()
    {
        // this script check Green side slope
        // send two ray above the Green and check the Position (using Yaxis)

        RaycastHit hit;

        float subst= 0f;
        int LAYER_MASK = 1 << LayerMask.NameToLayer("Ground");

        int counter= 0;

        // Temporary probes are parented to fieldPlay, so local Z runs along its forward axis and
        // local X across it. Both are destroyed once the sampling is done.
        GameObject leftOb = new GameObject("left");
        leftOb.transform.parent = fieldPlay.transform;
        GameObject rightOb = new GameObject("right");
        rightOb.transform.parent = fieldPlay.transform;

        // Lateral probe insets, from wide to narrow
        float[] insets = { holeDistance / 2f, holeDistance / 4f, holeDistance / 8f, 1.5f };

        // Steps back 1 m at a time from holeDistance toward zero; 7.4 samples 7.4, 6.4 and so on
        // down to 0.4. At each step, the first inset where both rays hit a Green-tagged object
        // counts, and the remaining insets are not tried.
        for (float i = holeDistance; i >= 0; i--)
        {
            for (int s = 0; s < insets.Length; s++)
            {
                float inset = insets[s];
                // Short putts make the insets tiny. For holeDistance 1 they are 0.5, 0.25, 0.125
                // and 1.5, and the 0.125 probe is skipped.
                if (inset < 0.2f) continue;
                leftOb.transform.localPosition = new Vector3(-inset, 3f, i);
                rightOb.transform.localPosition = new Vector3(inset, 3f, i);

                float yL = 0f, yR = 0f;
                bool resL = false, resR = false;
                if (Physics.Raycast(leftOb.transform.position, Vector3.down, out hit, 1000.0f, LAYER_MASK) && hit.transform.tag == "Green")
                {
                    yL = hit.point.y;
                    resL = true;
                }
                if (Physics.Raycast(rightOb.transform.position, Vector3.down, out hit, 1000.0f, LAYER_MASK) && hit.transform.tag == "Green")
                {
                    yR = hit.point.y;
                    resR = true;
                }

                if (resL && resR)
                {
                    subst += yL - yR;
                    counter++;
                    break;
                }
            }
        }

        // Average left-minus-right height over the steps where both sides hit; zero when no step
        // did.
        X_Gap = counter > 0 ? subst / (float)counter : 0f;
        GameObject.Destroy(rightOb);
        GameObject.Destroy(leftOb);
    }

    public float HeightCheck_Speed(float speed)
    {
        float coefficient = 3f;

        if (Z_Gap > 0)
        {
            coefficient = 3.0f;
        }
        else
        {
            coefficient = 1f;
            
        }

        // Uphill gaps count three times as much as downhill ones, and the result never drops below
        // 1. Speed 2 with Z_Gap 0.2 gives 2.6; speed 1.2 with Z_Gap -0.4 gives 1.
        if (speed + Z_Gap * coefficient < 1f)
        {
            return 1f;
        }
        else
        {
            return speed + Z_Gap * coefficient;
        }

    }
}
