using HutongGames.PlayMaker;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 코스 카드: one course of the map list, on the card's button. Holds the catalogue row (name, code,
/// country, pictures …) and the player's state of the course (bought, licence, downloaded, favourite).
/// The list filters (listControl) read these flags; ddbManager sets bought/expired from the licences.
/// Clicking the card makes it the current course: the global mapCode and the detail panel's name.
/// </summary>
public class fieldInfo : MonoBehaviour
{
    private const string DETAIL_NAME = "UIManager/Game/MainMenuUI/MapSelect/Scroll View/DetailMap/MapName";
    private static readonly Color OWNED_TINT = new Color32(158, 255, 0, 255);

    /// <summary>No of the card clicked last (two courses can share a display name).</summary>
    public static string LastClickedNo;

    public string country;
    public string province;
    public string fieldName;
    public string FieldNameEnglish;
    public string No;
    public string address;
    public string logoURL;
    public string courseURL;
    public string viewURL;
    public string URL;
    public int hole;
    public int updateDate;          // 카탈로그의 업데이트 날짜 (yyMMdd)
    public bool finished;

    public bool bought;
    public string boughtTime;       // licence limit as the server gave it
    public bool expired;
    public bool downloaded;
    public bool favorite;
    public bool listed;             // passes the list's current filter

    public GameObject heart;        // favourite mark

    private void Awake()
    {
        Button button = GetComponent<Button>();
        if (button != null) button.onClick.AddListener(OnClick);
    }

    private void OnEnable()
    {
        Text label = GetComponentInChildren<Text>(true);
        if (label != null) label.text = DisplayName();
    }

    public string DisplayName()
    {
        bool english = Lean.Localization.LeanLocalization.currentLanguage != "Korean"
            && Lean.Localization.LeanLocalization.currentLanguage != "Japanese";
        return english && !string.IsNullOrEmpty(FieldNameEnglish) ? FieldNameEnglish : fieldName;
    }

    public void OnClick()
    {
        LastClickedNo = No;
        if (PlayMakerGlobals.Instance != null)
        {
            FsmString mapCode = PlayMakerGlobals.Instance.Variables.FindFsmString("mapCode");
            if (mapCode != null) mapCode.Value = No;
        }
        GameObject detail = GameObject.Find(DETAIL_NAME);
        Text name = detail != null ? detail.GetComponentInChildren<Text>(true) : null;
        if (name != null) name.text = DisplayName();
    }

    /// <summary>A course the player holds a running licence for is tinted.</summary>
    public void ApplyOwnedTint()
    {
        Image image = GetComponent<Image>();
        if (image != null) image.color = bought && !expired ? OWNED_TINT : Color.white;
    }

    /// <summary>downloaded follows the map file on disk (a file the manifest rejects does not count).</summary>
    public void RefreshDownloadedState()
    {
        downloaded = MapCache.IsPlayable(No);
    }
}
