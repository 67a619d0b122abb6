using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// TV 리모컨: 열린 팝업이 포커스를 가져가고, 뒤로가기는 가장 나중에 열린 팝업부터 닫는다.
/// On enable the popup takes the remote's focus (firstSelected); on disable the focus goes back to what was
/// selected before. TVInputManager asks ConsumeBack first on Escape.
/// </summary>
public class TvPopupFocus : MonoBehaviour
{
    public Selectable firstSelected;
    public Button closeButton;

    static readonly List<TvPopupFocus> _open = new List<TvPopupFocus>();
    GameObject _prevSelected;

    void OnEnable()
    {
        _open.Remove(this);
        _open.Add(this);
        var es = EventSystem.current;
        if (es == null) return;
        _prevSelected = es.currentSelectedGameObject;
        if (firstSelected != null) es.SetSelectedGameObject(firstSelected.gameObject);
    }

    void OnDisable()
    {
        _open.Remove(this);
        var es = EventSystem.current;
        if (es != null && _prevSelected != null && _prevSelected.activeInHierarchy)
            es.SetSelectedGameObject(_prevSelected);
        _prevSelected = null;
    }

    /// <summary>
    /// Closes the newest open popup (its close button, or the popup itself) and reports whether Back was used.
    /// </summary>
    public static bool ConsumeBack()
    {
        for (int i = _open.Count - 1; i >= 0; i--)
        {
            var p = _open[i];
            if (p == null || !p.isActiveAndEnabled) { _open.RemoveAt(i); continue; }
            if (p.closeButton != null && p.closeButton.interactable) p.closeButton.onClick.Invoke();
            else p.gameObject.SetActive(false);
            return true;
        }
        return false;
    }
}
