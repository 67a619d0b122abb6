/*
 * Each frame it checks the EventSystem selection and, when it has changed to an item whose parent
 * sits at anchored x of at least 1315, shifts the content panel horizontally by adjustValue1 while
 * Right Arrow is held or adjustValue2 while Left Arrow is held. Names of the selected object
 * decide which ancestor's RectTransform is stored in selectedRectTransform.
 */
using UnityEngine;
using UnityEngine.EventSystems;


public class ScrollRectPositionSelectedOnline : MonoBehaviour
{
	public RectTransform scrollRectTransform;
	public RectTransform contentPanel;
	public RectTransform selectedRectTransform;
	public GameObject lastSelected;
	GameObject selected;
	public float adjustValue1;
	public float adjustValue2;

	// Update is called once per frame
	void Update()
	{
		selected = EventSystem.current.currentSelectedGameObject;

		if (selected == null)
			return;
		if (selected == lastSelected)
			return;

		if (selected.name == "Scrollbar Vertical")
			return;
		if (selected.name.Contains ("Video")) 
		{
			selectedRectTransform = selected.transform.parent.GetComponent<RectTransform> ();
		} 
		else if (selected.name == "Heart_Empty")
		{
			selectedRectTransform = selected.transform.parent.parent.GetComponent<RectTransform> ();
		} 
		else if(selected.name == "SelectBtn")
		{
			selectedRectTransform = selected.transform.parent.GetComponent<RectTransform> ();
		}
		else
		{
			selectedRectTransform = selected.GetComponent<RectTransform> ();
		}

		// The threshold is read from the selected object's parent, not from selectedRectTransform.
		if (selected.transform.parent.GetComponent<RectTransform> ().anchoredPosition.x >= 1315) {
			if (Input.GetKey (KeyCode.RightArrow)) {
				contentPanel.anchoredPosition += new Vector2 (adjustValue1, 0);
			} else if (Input.GetKey (KeyCode.LeftArrow)) {
				contentPanel.anchoredPosition += new Vector2 (adjustValue2, 0);
			}

		}
		else
			return;
		// Reached only through the threshold branch, so a selection below the threshold is not
		// recorded and is checked again each frame.
		lastSelected = selected;

	}
}
