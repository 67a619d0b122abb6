/*
 * On Start it calls UpdateSafeArea, whose body is empty. It then hides the child at
 * "Game/MainMenuUI/MapSelect" if that child exists and is active.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIManager : MonoBehaviour
{
    public Transform topview_camera;

    public Transform BackButton;

    public Transform RightbackbuttonPos;

    public Transform AnalysisPos;

    public Transform SwingcountPos;


    [Header("Tablet")]
    public bool Ipad;


    public bool Safezone;

    void Start()
    {
        UpdateSafeArea();
        Transform _backValueSet = transform.Find("Game/MainMenuUI/MapSelect");
        if (_backValueSet != null && _backValueSet.gameObject.activeSelf)
        {
            _backValueSet.gameObject.SetActive(false);
        }
    }

    private void UpdateSafeArea()
    {
    }
}
