using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// TV 리모컨용 팝업 포커스. 팝업이 열리면 포커스를 defaultSelected 로 옮기고,
/// 뒤로가기(ConsumeBack)는 가장 나중에 열린 팝업을 닫고 이전 포커스를 되돌린다.
/// </summary>
public class TvPopupFocus : MonoBehaviour
{
    private static readonly List<TvPopupFocus> s_Open = new List<TvPopupFocus>();

    public GameObject defaultSelected;
    private GameObject _previous;

    void OnEnable()
    {
        s_Open.Remove(this);
        s_Open.Add(this);
        if (EventSystem.current != null)
        {
            _previous = EventSystem.current.currentSelectedGameObject;
            if (defaultSelected != null) EventSystem.current.SetSelectedGameObject(defaultSelected);
        }
    }

    void OnDisable()
    {
        s_Open.Remove(this);
    }

    /// <summary>열린 팝업이 있으면 닫고 true. 없으면 false (뒤로가기를 다른 곳이 처리).</summary>
    public static bool ConsumeBack()
    {
        for (int i = s_Open.Count - 1; i >= 0; i--)
        {
            TvPopupFocus top = s_Open[i];
            if (top == null || !top.isActiveAndEnabled)
            {
                s_Open.RemoveAt(i);
                continue;
            }
            GameObject previous = top._previous;
            top.gameObject.SetActive(false);
            if (EventSystem.current != null && previous != null && previous.activeInHierarchy)
            {
                EventSystem.current.SetSelectedGameObject(previous);
            }
            return true;
        }
        return false;
    }
}
