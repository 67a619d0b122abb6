using UnityEngine;

/// <summary>
/// 클럽 펌웨어 안내 창. 떠 있는 동안 뒤로가기는 이 창이 받아 창을 닫는다(TVInputManager 는 손대지 않는다).
/// </summary>
public class ClubFirmwareGuide : MonoBehaviour
{
    static ClubFirmwareGuide _showing;

    public static bool OwnsBack => _showing != null && _showing.isActiveAndEnabled;

    void OnEnable()
    {
        _showing = this;
    }

    void OnDisable()
    {
        if (_showing == this) _showing = null;
    }

    // LateUpdate, so that TVInputManager's Update of the same frame still sees OwnsBack.
    void LateUpdate()
    {
        if (Input.GetKeyUp(KeyCode.Escape)) gameObject.SetActive(false);
    }
}
