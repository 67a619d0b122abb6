/*
 * Button click handlers: opening shows the load panel, and closing hides it and shows the info
 * panel, skipping whichever panel is unassigned.
 */
using UnityEngine;

public class ButtonClick : MonoBehaviour
{
    public GameObject LoadPanel;
    public GameObject InfoPanel;
    public GameObject ReplayPanel;
    public void LoadPanel_Open_button_click()
    {
        LoadPanel.SetActive(true);
    }

    public void LoadPanel_Close_button_click()
    {
        if(LoadPanel != null)
        LoadPanel.SetActive(false);
        if(InfoPanel!=null)
        InfoPanel.SetActive(true);
    }

}
