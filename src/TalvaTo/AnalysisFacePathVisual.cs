using UnityEngine;

namespace TalvaTo
{
    /// <summary>
    /// The face/path picture of the analysis panel is drawn for a right-hander. FaceAngleSet and
    /// PathAngleSet say whether the values they just showed were a left-hander's (sign reversed);
    /// the picture is then mirrored left-right so it agrees with the shown numbers.
    /// </summary>
    public class AnalysisFacePathVisual : MonoBehaviour
    {
        public static bool LeftyShown;

        void LateUpdate()
        {
            Vector3 s = transform.localScale;
            float x = Mathf.Abs(s.x);
            float want = LeftyShown ? -x : x;
            if (s.x != want) { s.x = want; transform.localScale = s; }
        }
    }
}
