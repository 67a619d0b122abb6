/*
 * When the button is chosen, looks up scene objects by name: it selects the back button, copies
 * this map's title and code into the MapSelectTxt and MapSelectCode texts, then hides
 * SelectMapOnline. GameObject.Find returns only active objects, so each must be active at that
 * moment.
 */
using UnityEngine;
using UnityEngine.UI;

public class SelectMapBtn : MonoBehaviour
{
    public GameObject selectMap;
    public Text mapTitle;
    public GameObject realTitle;
    public GameObject backBtn;
    public string code = "";

    public void ChoiceBtn()
    {
        backBtn = GameObject.Find("BackBtnNewRoomPanel");
        backBtn.GetComponent<Button>().Select();
        realTitle = GameObject.Find("MapSelectTxt");
        realTitle.GetComponent<Text>().text = mapTitle.text;
        GameObject.Find("MapSelectCode").GetComponent<Text>().text = code;
        selectMap = GameObject.Find("SelectMapOnline");
        selectMap.SetActive(false);
    }
}
