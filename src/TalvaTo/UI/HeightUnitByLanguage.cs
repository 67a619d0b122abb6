/*
 * Rewrites the five option texts of a height dropdown to metre or foot ranges on each enable.
 * Metres are chosen from the current Lean language, and the selected index is kept.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TalvaTo.UI
{
    /// <summary>
    /// 키(Height) 드롭다운 값을 언어에 따라 다시 쓴다.
    /// 항목 수·순서·선택은 그대로 두고 값만 바꾼다.
    /// </summary>
    [DisallowMultipleComponent]
    public class HeightUnitByLanguage : MonoBehaviour
    {
        [SerializeField] private Dropdown dropdown;
        [Tooltip("드롭다운 옆의 단위 글자 (ft / m)")]
        [SerializeField] private Text unitLabel;

        static readonly string[] FEET =
            { "4.9~5.25 ft", "5.2~5.57 ft", "5.57~5.9 ft", "5.9~6.2 ft", "6.2~ ft" };
        static readonly string[] METER =
            { "1.49~1.60 m", "1.58~1.70 m", "1.70~1.80 m", "1.80~1.89 m", "1.89~ m" };

        void OnEnable() { Apply(); }

        void Apply()
        {
            if (dropdown == null) dropdown = GetComponent<Dropdown>();
            if (dropdown == null) return;
            string[] texts = IsMetric() ? METER : FEET;
            // A dropdown whose option count isn't five is left untouched.
            if (dropdown.options == null || dropdown.options.Count != texts.Length) return;
            int i = dropdown.value;
            for (int k = 0; k < texts.Length; k++) dropdown.options[k].text = texts[k];
            dropdown.value = i;
            dropdown.RefreshShownValue();
            // The unit is now part of each option text, so the separate label is hidden.
            if (unitLabel != null && unitLabel.gameObject.activeSelf) unitLabel.gameObject.SetActive(false);
        }

        static bool IsMetric()
        {
            // Only "Korean" and "Japanese" select metres. Any other language, or an exception
            // while reading it, gives feet.
            try { string l = Lean.Localization.LeanLocalization.CurrentLanguage; return l == "Korean" || l == "Japanese"; }
            catch { return false; }
        }
    }
}
