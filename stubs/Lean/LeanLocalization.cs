// Stand-in for Lean Localization (asset-store package): the current language (kept in PlayerPrefs as the package does)
// and the translation lookup. The phrases lived in scenes, which are not written: a name with no phrase gives the fallback.
using UnityEngine;

namespace Lean.Localization
{
    public class LeanToken : MonoBehaviour
    {
        public string Value { get; set; }
    }

    public class LeanLocalization : MonoBehaviour
    {
        const string PrefKey = "LeanLocalization.CurrentLanguage";

        public static string CurrentLanguage
        {
            get => PlayerPrefs.GetString(PrefKey, "English");
            set
            {
                PlayerPrefs.SetString(PrefKey, value);
                foreach (LeanLocalizedText t in FindObjectsOfType<LeanLocalizedText>(true)) t.UpdateLocalization();
            }
        }
        public static string currentLanguage => CurrentLanguage;
        public string GetCurrentLanguage() => CurrentLanguage;

        public static string GetTranslationText(string translationName, string fallback = null, bool allowNull = false)
            => fallback;
    }

    public class LeanLocalizedText : MonoBehaviour
    {
        public string TranslationName;
        public string FallbackText;

        protected virtual void OnEnable() => UpdateLocalization();

        public void UpdateLocalization()
        {
            var text = GetComponent<UnityEngine.UI.Text>();
            string t = LeanLocalization.GetTranslationText(TranslationName, FallbackText);
            if (text != null && t != null) text.text = t;
        }
    }
}
