using UnityEngine;

/// <summary>
/// 클럽 펌웨어 안내 팝업. 켜져 있는 동안은 뒤로가기 키를 이 팝업이 가진다(OwnsBack).
/// </summary>
public class ClubFirmwareGuide : MonoBehaviour
{
    private static ClubFirmwareGuide s_Shown;

    public static bool OwnsBack
    {
        get { return s_Shown != null && s_Shown.isActiveAndEnabled; }
    }

    void OnEnable()
    {
        s_Shown = this;
    }

    void OnDisable()
    {
        if (s_Shown == this) s_Shown = null;
    }
}
