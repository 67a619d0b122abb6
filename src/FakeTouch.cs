/*
 * Simulates a tap at a screen point by raycasting it against UI graphics and triggering what was
 * hit: buttons have their click event invoked and toggles are switched on. The last hit button and
 * toggle, the point, and screen-size strings are left in public fields for inspection.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class FakeTouch : MonoBehaviour
{
    private float ratio; 
    public GraphicRaycaster raycaster;
    public GraphicRaycaster raycaster2;
    public GraphicRaycaster raycaster3;
    public GraphicRaycaster raycaster4;

    public string PosX;
    public string PosY;
    public string ratTest;
    public string height;
    public string width;
    public Button button;
    public Toggle toggle;

    public bool toggleBool;

    private void Awake()
    {
        ratio = Screen.height;
        ratTest = ratio.ToString();
    }

    public void makeTouch(float x, float y)
    {
        PointerEventData eventData = new PointerEventData(EventSystem.current);
        List<RaycastResult> result = new List<RaycastResult>();

        eventData.position = new Vector2(x, y);

        PosX = eventData.position.x.ToString();
        PosY = eventData.position.y.ToString();

        // Only raycaster4 is used, and every hit object is handled, so overlapping buttons all
        // fire.
        raycaster4.Raycast(eventData, result);
        foreach (RaycastResult ob in result)
        {
            button = ob.gameObject.GetComponent<Button>();
            toggle = ob.gameObject.GetComponent<Toggle>();
            Dropdown dropdown = ob.gameObject.GetComponent<Dropdown>();
            if (button != null)
            {
                button.onClick.Invoke();
            }
            else if (toggle != null)
            {
                
                // toggleBool records whether the toggle was already on before the tap; a toggle
                // that is already on is left as it is.
                if (toggle.isOn)
                {
                    
                    toggleBool = true;

                }
                else
                {
                    toggleBool = false;
                    toggle.isOn = true;
                }
                
            }

        }
    }

    public void heightwidth()
    {
        height = Screen.height.ToString();
        width = Screen.width.ToString();
    }
}
