/*
 * Moves an on-screen cursor from the rotation that SwingCurve reports and turns a cursor position
 * into a UI action. Each frame while SwingCurve's onCursor is set, Update reads _curRotation under
 * SwingCurve's mutex, maps its x and z quaternion components to a clamped anchored position and
 * places the cursor there. makeTouch raycasts the assigned GraphicRaycasters at a given point and
 * clicks, flips, opens or sets the first button, toggle, dropdown or slider it hits. A point on a
 * clamp limit instead ends cursor mode and selects a fallback object.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;

namespace TalvaTo
{
    public class ClubCursor : MonoBehaviour
    {
        [SerializeField] private SwingInfo swingInfo;

        //PointerEventData data
        PointerEventData pointerData = new PointerEventData(EventSystem.current);

        //Swing Curve instance
        SwingCurve siwngCurve;

        //Set left half window 
        int centerPos = 1280 / 2;

        //Get a list of raycast by the UI
        List<RaycastResult> results;

        //CrusorPosition
        public RectTransform cursorPosition;
        //CrusorRotation
        public RectTransform cursorRotation;

        //Vector3 anchorPos
        Vector3 anchorPos;

        int height, width;

        //If you want to cursor rotate fast, should increase this value
        public int xSensitivity;

        //If you want to cursor rotate fast, should increase this value
        public int ySensitivity;

        //Ratycats for each of the UIs
        public GraphicRaycaster raycaster, raycaster2, raycaster3, raycaster4, raycaster5,
            raycaster6, raycaster7, raycaster8, raycaster9;
        //test
        public string PosX;
        public string PosY;
        public string ratTest;

        //game object for each type 
        public Button button;
        public Toggle toggle;
        public Dropdown dropDown;
        public Slider slider;
        public bool toggleBool;
        public GameObject settingObject;
       
        public GameObject defaultObject;

        Transform child;

        //Initial settings
        void Awake()
        {
            //get Swing Curve
            siwngCurve = SwingCurve.instance;

        }

        void OnEnable()
        {
            StartCoroutine(ScreenInfo());


        }

        void Update()
        {
            //The cursor can move only when onCursor is true
            if (siwngCurve.onCursor)
            {
                //Check the cursor position
                if (cursorPosition != null)
                {

                    //Get a mutex so that it can be used in reading and writing in other threads.
                    lock (siwngCurve.mutex)
                    {
                        //Concentrate rotation value
                        cursorRotation.localRotation = siwngCurve._curRotation;

                        //y-axis
                        anchorPos.y = 360 - cursorRotation.localRotation.x * ySensitivity;

                        // Clamped to 0..720. ScreenInfo does not change this 720, and makeTouch
                        // treats the same limits as the signal to leave cursor mode.
                        if (anchorPos.y > 720)
                        {
                            anchorPos.y = 720;
                        }
                        else if (anchorPos.y < 0)
                        {
                            anchorPos.y = 0;
                        }

                        //x-axis
                        anchorPos.x = centerPos + cursorRotation.localRotation.z * xSensitivity;

                        if (anchorPos.x > centerPos * 2)
                        {
                            anchorPos.x = centerPos * 2;

                        }
                        else if (anchorPos.x < 0)
                        {
                            anchorPos.x = 0;

                        }

                        anchorPos.z = 0;

                        //Move Cursor
                        cursorPosition.anchoredPosition = anchorPos;

                    }
                }
            }

        }

        public void CursorInitialize()
        {
        }

        //Determine whether to select an item based on the cursor's position
        public void makeTouch(float x, float y)
        {
            //When Cursor is Invisiblec
            if (y == 720 || x == this.centerPos * 2 || x == 0 || y == 0)
            {
                //For Pitch obstacle item select

                siwngCurve.onCursor = false;
                siwngCurve.onMapping = false;

                //for selcet only once
                if (settingObject.activeSelf == true)
                {
                    EventSystem.current.SetSelectedGameObject(settingObject);
                }
                else
                {
                    EventSystem.current.SetSelectedGameObject(defaultObject);
                }


            }
            //when cursor is visible
            else
            {
                // A new list is made on each call, and every raycaster appends to it, so hits from
                // earlier calls below are examined first.
                results = new List<RaycastResult>();
                pointerData.position = new Vector2(x, y);
                PosX = pointerData.position.x.ToString();
                PosY = pointerData.position.y.ToString();

                // raycaster5 and raycaster3 may be null and are then skipped. The others are
                // called without a check and must be assigned. raycaster5 goes first so that an
                // open dropdown list takes priority.
                if (raycaster5 != null)
                {
                    raycaster5.Raycast(pointerData, results);
                }

                raycaster4.Raycast(pointerData, results);

                raycaster6.Raycast(pointerData, results);
                raycaster7.Raycast(pointerData, results);
                raycaster8.Raycast(pointerData, results);
                raycaster.Raycast(pointerData, results);
                raycaster2.Raycast(pointerData, results);

                if (raycaster3 != null)
                {
                    raycaster3.Raycast(pointerData, results);
                }

                raycaster8.Raycast(pointerData, results);
                raycaster9.Raycast(pointerData, results);

                // Only the first hit that carries a Button, Toggle, Dropdown or Slider is acted
                // on, and other hits are passed over. On a single object the checks run in the
                // order button, toggle, dropdown, slider.
                for (int i = 0; i <= results.Count - 1; i++)
                {
                    button = results[i].gameObject.GetComponent<Button>();
                    toggle = results[i].gameObject.GetComponent<Toggle>();
                    dropDown = results[i].gameObject.GetComponent<Dropdown>();
                    slider = results[i].gameObject.GetComponent<Slider>();

                    //About button component
                    if (button != null)
                    {
                        EventSystem.current.SetSelectedGameObject(results[i].gameObject);
                        button.onClick.Invoke();

                        break;

                    }
                    //About toggle component
                    else if (toggle != null)
                    {
                        if (toggle.isOn == false)
                        {
                            toggle.isOn = true;


                        }
                        else
                        {
                            toggle.isOn = false;

                        }

                        EventSystem.current.SetSelectedGameObject(results[i].gameObject);

                        break;



                    }
                    //About dropdown component
                    else if (dropDown != null)
                    {
                        // Dropdown.Show creates its open list as a child named "Dropdown List", so
                        // finding that child means the dropdown is open and this touch closes it.
                        child = results[i].gameObject.transform.Find("Dropdown List");
                        if (child != null)
                        {
                            dropDown.Hide();

                        }
                        else
                        {
                            dropDown.Show();
                            // The GraphicRaycaster found under the dropdown becomes raycaster5,
                            // which the next touch raycasts first so list items can be picked.
                            raycaster5 = results[i].gameObject.GetComponentInChildren<GraphicRaycaster>();


                        }

                        EventSystem.current.SetSelectedGameObject(results[i].gameObject);

                        break;


                    }
                    //About slider component
                    else if (slider != null)
                    {
                        // This local width hides the width field.
                        float width = results[i].gameObject.GetComponent<RectTransform>().sizeDelta.x;
                        // Treats the object's transform x as the slider's center and maps the
                        // touch linearly across its width. Example: width 200, center 500, touch
                        // 550 and range 0..1 give (550 - 500 + 100) / 200 = 0.75. Unlike the other
                        // branches, this one selects nothing.
                        slider.value = (x - results[i].gameObject.transform.position.x + width * 0.5f) / width * (slider.maxValue - slider.minValue) + slider.minValue;

                        break;

                    }
                 


                }


            }

        }

        IEnumerator ScreenInfo()
        {
            // Runs again on every enable, and until the two seconds pass, centerPos keeps its
            // earlier value.
            yield return new WaitForSeconds(2);
            centerPos = Screen.width / 2;
            height = Screen.height;
            width = Screen.width;

        }
    }
}
