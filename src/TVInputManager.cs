/*
 * Handles TV-remote focus behaviour and the back key for the app's panels. Each frame, when the TV
 * setting is on, it reacts to the current selection in three ways. Focusing a menu or tab button
 * clicks it when its panel is hidden, so moving focus opens the tab. It points btn_Left's explicit
 * navigation at the active chart's button. It also moves and resizes FocusBox over the selection.
 * Independently of the TV setting, and while BlockUI is inactive, F7 and Home open ExitPanel, and
 * releasing Escape closes or backs out of the first active panel in a fixed priority order.
 * lastSelected and Selected carry the selection state between frames.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System;

public class TVInputManager : MonoBehaviour
{
    public GameObject defaultButton, cursorUI;
    public Text debugText;
    /// <summary>
    /// The back-key chain and the focus logic read activeSelf on these objects directly, so every
    /// one used must be assigned in the inspector.
    /// </summary>
    public GameObject ExitPanel, Ranking, Report, Mode1, Mode2, RealCC, DetailMap, countryPanel, regionPanelKr, regionPanelJp, regionPanelUs, orderPanel, noClub, OnlineLobby, Tittle, Setting, LoginMessage, UsrInfo, BLEPanel, HelpPanel, addressTutorial, Calibration, Clubselect, DetailPanel, FieldMode, selectOnline, setPoint, makeRoom, OnlineRoom, LoadPanel, CamPanel, registerUI, phoneRegister, phoneLogin, MenuOpen, MenuOpen2;
    /// <summary>
    /// These FSMs are driven by event name strings such as "OffCursor", "UI_IN" and "Off Login",
    /// which must match events defined in each FSM.
    /// </summary>
    public PlayMakerFSM RecordButton, TittleOff, BLEOff, Settingoff, Sideui, Loginui;
    public GameObject AnalysisBack;
    public PlayMakerFSM myinfoBack;
    public GameObject clubBTN, loadBTN, playPause1, playPause2, BlockUI, FocusBox;
    bool isTV;
    /// <summary>
    /// A single Navigation value is reused for btn_Left. Each assignment below sets only the left
    /// and right targets, so the other targets keep their default null.
    /// </summary>
    UnityEngine.UI.Navigation newNav;
    /// <summary>
    /// The object the focus box was last sized for. It differs from lastSelected, which is updated
    /// on every frame that has a selection.
    /// </summary>
    GameObject Selected;
    RectTransform selectedRectTransform;
    string SelectedParentName;
    public GameObject main1, main2, report, help, setting, report_panel, help_panel, setting_panel;
    public GameObject swings_Bg, distance_Bg, accuracy_Bg, Efficiency_Bg, swings, distance, accuracy, efficiency;
    public GameObject appConnect_Bg, swingMethod_Bg, distanceUp_Bg, accuracyUp_Bg, appConnect, swingMethod, distanceUp, accuracyUp;
    public GameObject btn_Left, btn_Right;
    public GameObject info_Bg, character_Bg, calibration_Bg, customer_Bg, info, character, calibration, customer;
    public GameObject debugTest, lastSelected;
    /// <summary>
    /// A snapshot of the PlayMaker global int "mode", taken on each Escape release and tested near
    /// the end of the back chain.
    /// </summary>
    int _mode = -1;

    void Start()
    {
        // Navigation is a struct, so this only changes the field's copy. It reaches btn_Left when
        // newNav is assigned to it in Update.
        newNav.mode = UnityEngine.UI.Navigation.Mode.Explicit;
    }

    /// <summary>
    /// Puts remote focus on defaultButton. Nothing happens when defaultButton is unassigned.
    /// </summary>
    public void SetFocusDefault()
    {
        if(defaultButton != null)
        {
            EventSystem.current.SetSelectedGameObject(defaultButton);
            Debug.Log("default3");
        }
        
    }

    void Update()
    {
        // Everything in this block needs an EventSystem and runs only in TV mode, where the remote
        // moves focus instead of a pointer clicking.
        if (SettingCheckList.isTv.Value == true)
        {
            if (EventSystem.current.currentSelectedGameObject != null)
            {
                // Comparing with the previous frame's selection makes these five main buttons fire
                // once per focus change, not on every frame.
                if (EventSystem.current.currentSelectedGameObject != lastSelected)
                {
                    // Example: moving focus onto main1 while Mode1 is hidden invokes main1's
                    // onClick, the same as pressing it.
                    if (EventSystem.current.currentSelectedGameObject == main1)
                    {
                        if(Mode1.activeSelf == false)
                            main1.GetComponent<Button>().onClick.Invoke();
                    }
                    else if (EventSystem.current.currentSelectedGameObject == main2)
                    {
                        if (Mode2.activeSelf == false)
                            main2.GetComponent<Button>().onClick.Invoke();
                    }
                    else if (EventSystem.current.currentSelectedGameObject == report)
                    { 
                        if (Report.activeSelf == false)
                            report.GetComponent<Button>().onClick.Invoke();
                    }
                    else if (EventSystem.current.currentSelectedGameObject == help)
                    {
                        if (help_panel.activeSelf == false)
                            help.GetComponent<Button>().onClick.Invoke();
                    }
                    else if (EventSystem.current.currentSelectedGameObject == setting)
                    {
                        if (setting_panel.activeSelf == false)
                            setting.GetComponent<Button>().onClick.Invoke();
                    }
                }

                // The checks from here on ignore lastSelected and run every frame. Only the
                // activeSelf test stops the click from repeating once the matching object is
                // shown.
                if (EventSystem.current.currentSelectedGameObject == swings_Bg)
                {
                    if (swings.activeSelf == false)
                        swings_Bg.GetComponent<Button>().onClick.Invoke();
                }
                else if (EventSystem.current.currentSelectedGameObject == distance_Bg)
                {
                    if (distance.activeSelf == false)
                        distance_Bg.GetComponent<Button>().onClick.Invoke();
                }
                else if (EventSystem.current.currentSelectedGameObject == accuracy_Bg)
                {
                    if (accuracy.activeSelf == false)
                        accuracy_Bg.GetComponent<Button>().onClick.Invoke();
                }
                else if (EventSystem.current.currentSelectedGameObject == Efficiency_Bg)
                {
                    if (efficiency.activeSelf == false)
                        Efficiency_Bg.GetComponent<Button>().onClick.Invoke();
                }

                // While btn_Left is focused, its left target becomes the tab button of the first
                // active chart, checked in the order swings, distance, accuracy, efficiency. Its
                // right target is btn_Right. If no chart is active, its navigation is left as it
                // was.
                if (EventSystem.current.currentSelectedGameObject == btn_Left)
                {
                    if (swings.activeSelf == true)
                    {
                        newNav.selectOnLeft = swings_Bg.GetComponent<Button>();
                        newNav.selectOnRight = btn_Right.GetComponent<Button>();
                        btn_Left.GetComponent<Button>().navigation = newNav;
                    }
                    else if (distance.activeSelf == true)
                    {
                        newNav.selectOnLeft= distance_Bg.GetComponent<Button>();
                        newNav.selectOnRight = btn_Right.GetComponent<Button>();
                        btn_Left.GetComponent<Button>().navigation = newNav;
                    }
                    else if (accuracy.activeSelf == true)
                    {
                        newNav.selectOnLeft = accuracy_Bg.GetComponent<Button>();
                        newNav.selectOnRight = btn_Right.GetComponent<Button>();
                        btn_Left.GetComponent<Button>().navigation = newNav;
                    }
                    else if (efficiency.activeSelf == true)
                    {
                        newNav.selectOnLeft = Efficiency_Bg.GetComponent<Button>();
                        newNav.selectOnRight = btn_Right.GetComponent<Button>();
                        btn_Left.GetComponent<Button>().navigation = newNav;
                    }
                }

                // The same focus-opens-tab rule for the second group of tab buttons.
                if (EventSystem.current.currentSelectedGameObject == appConnect_Bg)
                {
                    if (appConnect.activeSelf == false)
                        appConnect_Bg.GetComponent<Button>().onClick.Invoke();
                }
                else if (EventSystem.current.currentSelectedGameObject == swingMethod_Bg)
                {
                    if (swingMethod.activeSelf == false)
                        swingMethod_Bg.GetComponent<Button>().onClick.Invoke();
                }
                else if (EventSystem.current.currentSelectedGameObject == distanceUp_Bg)
                {
                    if (distanceUp.activeSelf == false)
                        distanceUp_Bg.GetComponent<Button>().onClick.Invoke();
                }
                else if (EventSystem.current.currentSelectedGameObject == accuracyUp_Bg)
                {
                    if (accuracyUp.activeSelf == false)
                        accuracyUp_Bg.GetComponent<Button>().onClick.Invoke();
                }

                // The same rule again for the third group, the info, character, calibration and
                // customer tabs.
                if (EventSystem.current.currentSelectedGameObject == info_Bg)
                {
                    if (info.activeSelf == false)
                        info_Bg.GetComponent<Button>().onClick.Invoke();
                }
                else if (EventSystem.current.currentSelectedGameObject == character_Bg)
                {
                    if (character.activeSelf == false)
                        character_Bg.GetComponent<Button>().onClick.Invoke();
                }
                else if (EventSystem.current.currentSelectedGameObject == calibration_Bg)
                {
                    if (calibration.activeSelf == false)
                        calibration_Bg.GetComponent<Button>().onClick.Invoke();
                }
                else if (EventSystem.current.currentSelectedGameObject == customer_Bg)
                {
                    if (customer.activeSelf == false)
                        customer_Bg.GetComponent<Button>().onClick.Invoke();
                }

                // An object with no parent skips focus-box handling entirely, but it still updates
                // lastSelected below.
                if (EventSystem.current.currentSelectedGameObject.transform.parent != null)
                {
                    SelectedParentName = EventSystem.current.currentSelectedGameObject.transform.parent.name;
                    // While focus stays on one object, the box follows that object's position
                    // every frame. On the frame the selection changes, Selected still holds the
                    // old object, so the box reaches the new position one frame later.
                    if (Selected == EventSystem.current.currentSelectedGameObject)
                    {
                        FocusBox.transform.position = EventSystem.current.currentSelectedGameObject.transform.position;
                    }

                    // The box is shown only for children of these named parents, children of
                    // parents whose name contains Video, and objects tagged FocusOBJ. Any other
                    // selection hides it.
                    if (SelectedParentName == "Main Menu" || SelectedParentName == "Right Menu" || SelectedParentName == "Register UI" || SelectedParentName.Contains("Video") || EventSystem.current.currentSelectedGameObject.tag == "FocusOBJ")
                    {
                        FocusBox.SetActive(true);

                        // The first selection is only recorded. The box keeps its previous size
                        // until the selection changes.
                        if (Selected == null)
                        {
                            Selected = EventSystem.current.currentSelectedGameObject;
                        }
                        else if (!Selected.Equals(EventSystem.current.currentSelectedGameObject) || EventSystem.current.currentSelectedGameObject.name == "SwingAnalysis" || EventSystem.current.currentSelectedGameObject.name.Contains("Video"))
                        {
                            // Reached when the selection changed. It is also reached on every
                            // frame for an object named SwingAnalysis or an object whose name
                            // contains Video.
                            Selected = EventSystem.current.currentSelectedGameObject;

                            if (SelectedParentName == "Register UI")     // 가입창에서는 대상 포커스 기능 X
                            {
                            }
                            else if (SelectedParentName.Contains("Video"))     // 다시보기 영상 리스트에서는
                            {
                                // Example: a 200x100 item gives a 160x80 box.
                                FocusBox.GetComponent<RectTransform>().sizeDelta = Selected.transform.GetComponent<RectTransform>().sizeDelta * 0.8f;
                            }
                            else if (Selected.transform.parent.parent.name == "Analysis Panel")     //  분석 차트들 초점은 ui 풀 사이즈 확대 X                                                                                             
                            {
                                // This branch needs Selected to have a grandparent, a Button and a
                                // targetGraphic, because all three are read without checks. The
                                // box matches the graphic's size exactly.
                                FocusBox.GetComponent<RectTransform>().sizeDelta = Selected.GetComponent<Button>().targetGraphic.GetComponent<RectTransform>().sizeDelta * 1f;

                            }
                            else
                            {
                                // The default box is 20% larger than the selection. For example,
                                // 100x40 becomes 120x48.
                                FocusBox.GetComponent<RectTransform>().sizeDelta = Selected.GetComponent<RectTransform>().sizeDelta * 1.2f;
                            }
                        }
                    }
                    else
                    {
                        FocusBox.SetActive(false);
                    }
                }

                // This is recorded only while something is selected. If focus is lost and then
                // returns to the same object, the main buttons above are not clicked again.
                lastSelected = EventSystem.current.currentSelectedGameObject;
            }
        }
        // An active BlockUI disables all of the key handling below, including Escape.
        if (BlockUI.activeSelf == false)
        {
            // F7 and Home both open the exit dialog and leave every other panel as it is.
            if (Input.GetKeyDown(KeyCode.F7))
            {
                ExitPanel.SetActive(true);
            }
            if (Input.GetKeyDown(KeyCode.Home))
            {
                ExitPanel.SetActive(true);
            }
            if (Input.GetKeyUp(KeyCode.Escape)) // 뒤로가기
            {
                // If either of these claims the back key, this handler does nothing for this
                // release. ConsumeBack is not called when OwnsBack is already true.
                if (ClubFirmwareGuide.OwnsBack) return;
                if (TvPopupFocus.ConsumeBack()) return;
                // Taken before any panel is closed, so the lobby test later in the chain sees the
                // mode as it was when the key was released.
                _mode = PlayMakerGlobals.Instance.Variables.FindFsmInt("mode").Value;

                // These two steps run in addition to the chain below, not instead of it.
                if (cursorUI.activeSelf)
                    RecordButton.SendEvent("OffCursor");

                if (registerUI.activeSelf)
                {
                    registerUI.SetActive(false);
                }

                // With nothing focused, Escape only restores focus: to defaultButton when it is
                // active, otherwise by opening the menu.
                if (EventSystem.current.currentSelectedGameObject == null)
                {
                    if (defaultButton.activeSelf)
                    {
                        EventSystem.current.SetSelectedGameObject(defaultButton);
                    }
                    else
                    {
                        MenuOpen.GetComponent<Button>().onClick.Invoke();
                    }
                }
                else
                {
                    // Otherwise, only the first active panel in this order handles Escape. Panels
                    // listed earlier win when several are open, for example addressTutorial over
                    // DetailPanel.
                    if (addressTutorial.activeSelf)
                    {
                        addressTutorial.SetActive(false);
                        EventSystem.current.SetSelectedGameObject(clubBTN);
                    }
                    else if (Calibration.activeSelf)
                    {
                        Calibration.SetActive(false);
                        EventSystem.current.SetSelectedGameObject(clubBTN);
                    }
                    else if (Clubselect.activeSelf)
                    {
                        Clubselect.SetActive(false);
                        EventSystem.current.SetSelectedGameObject(clubBTN);
                    }
                    else if (phoneRegister.activeSelf)
                    {
                        // The child found by name must exist and carry a Button, because the
                        // result of Find is used directly. The same applies to the other Find
                        // branches below.
                        phoneRegister.transform.Find("BackBtn").GetComponent<Button>().onClick.Invoke();
                    }
                    else if (phoneLogin.activeSelf)
                    {
                        phoneLogin.transform.Find("BackBtn").GetComponent<Button>().onClick.Invoke();
                    }
                    else if (DetailPanel.activeSelf)
                    {
                        AnalysisBack.GetComponent<Button>().onClick.Invoke();
                    }
                    else if (FieldMode.activeSelf)
                    {
                        // FieldMode's back control is a PlayMaker FSM, so it is sent the uGUI
                        // click event name instead of an onClick call.
                        FieldMode.transform.Find("Back").GetComponent<PlayMakerFSM>().SendEvent("UGUI / ON CLICK");
                    }
                    else if (selectOnline.activeSelf)
                    {
                        selectOnline.transform.Find("CloseBtn").GetComponent<Button>().onClick.Invoke();
                    }
                    else if (setPoint.activeSelf)
                    {
                        setPoint.transform.Find("CloseBtn").GetComponent<Button>().onClick.Invoke();
                    }
                    else if (makeRoom.activeSelf)
                    {
                        makeRoom.transform.Find("BackBtnNewRoomPanel").GetComponent<Button>().onClick.Invoke();
                    }
                    else if (OnlineRoom.activeSelf)
                    {
                        OnlineRoom.transform.Find("BackBtn").GetComponent<Button>().onClick.Invoke();
                    }
                    else if (SettingCheckList.isTv == true ? CamPanel.activeInHierarchy : CamPanel.activeSelf)
                    {
                        // In TV mode these two tests use activeInHierarchy, so they match only
                        // when the panel's parents are also active.
                        CamPanel.SetActive(false);
                        EventSystem.current.SetSelectedGameObject(loadBTN);
                    }
                    else if (SettingCheckList.isTv == true ? LoadPanel.activeInHierarchy : LoadPanel.activeSelf)
                    {
                        LoadPanel.SetActive(false);
                        EventSystem.current.SetSelectedGameObject(loadBTN);
                    }
                    else if (ExitPanel.activeSelf)
                    {
                        // Escape on the exit dialog cancels it and sends UI_IN to the side UI.
                        ExitPanel.SetActive(false);
                        Sideui.SendEvent("UI_IN");
                    }
                    else if (Report.activeSelf)
                    {
                        // Report, Mode1 and Mode2 stay open here. Only UI_IN is sent.
                        Sideui.SendEvent("UI_IN");
                    }
                    else if (Mode1.activeSelf)
                    {
                        Sideui.SendEvent("UI_IN");
                    }
                    else if (Mode2.activeSelf)
                    {
                        Sideui.SendEvent("UI_IN");
                    }
                    else if (countryPanel.activeSelf)
                    {
                        countryPanel.SetActive(false);
                        // Focus returns to the setting row, looked up by name in the scene.
                        // GameObject.Find returns only active objects, so focus is cleared if that
                        // row is inactive.
                        EventSystem.current.SetSelectedGameObject(GameObject.Find("Country Setting"));
                    }
                    else if (regionPanelKr.activeSelf)
                    {
                        regionPanelKr.SetActive(false);
                        EventSystem.current.SetSelectedGameObject(GameObject.Find("Region Setting"));
                    }
                    else if (regionPanelJp.activeSelf)
                    {
                        regionPanelJp.SetActive(false);
                        EventSystem.current.SetSelectedGameObject(GameObject.Find("Region Setting"));
                    }
                    else if (regionPanelUs.activeSelf)
                    {
                        regionPanelUs.SetActive(false);
                        EventSystem.current.SetSelectedGameObject(GameObject.Find("Region Setting"));
                    }
                    else if (orderPanel.activeSelf)
                    {
                        orderPanel.SetActive(false);
                        EventSystem.current.SetSelectedGameObject(GameObject.Find("Order Setting"));
                    }
                    else if (DetailMap.activeSelf)
                    {
                        DetailMap.transform.Find("Close").GetComponent<Button>().onClick.Invoke();
                    }
                    else if (RealCC.activeSelf)
                    {
                        if (noClub.activeSelf)  // no club 상태는 게임종료 창띄우기
                        {
                            ExitPanel.SetActive(true);
                        }
                        else
                        {
                            // Closes RealCC and opens the menu within the same key release.
                            RealCC.transform.Find("CloseBtn").GetComponent<Button>().onClick.Invoke();
                            MenuOpen.GetComponent<Button>().onClick.Invoke();                        
                        }
                    }
                    else if (OnlineLobby.activeSelf)
                    {
                        MenuOpen.GetComponent<Button>().onClick.Invoke();
                    }
                    else if (Setting.activeSelf)
                    {
                        Sideui.SendEvent("UI_IN");
                    }
                    else if (LoginMessage.activeSelf)
                    {
                        Loginui.SendEvent("Off Login");
                        Sideui.SendEvent("UI_IN");
                    }
                    else if (UsrInfo.activeSelf)
                    {
                        myinfoBack.SendEvent("UGUI / ON CLICK");
                    }
                    else if (BLEPanel.activeSelf)
                    {
                        // Reads the mode again instead of using _mode. At -1, the side UI is also
                        // brought back after the BLE panel closes.
                        if (PlayMakerGlobals.Instance.Variables.FindFsmInt("mode").Value == -1)
                        {
                            BLEOff.SendEvent("UGUI / ON CLICK");
                            Sideui.SendEvent("UI_IN");
                        }
                        else
                            BLEOff.SendEvent("UGUI / ON CLICK");

                    }
                    else if (HelpPanel.activeSelf)
                    {
                        Sideui.SendEvent("UI_IN");
                    }
                    else if (_mode == -1)  // 로비
                    {
                        ExitPanel.SetActive(true);
                    }
                    else if (MenuOpen.activeSelf) // 메뉴를 가리지 않은 대부분의 씬
                    {
                        MenuOpen.GetComponent<Button>().onClick.Invoke();
                    }
                    else if (MenuOpen2.activeSelf)
                    {
                        // This is the last branch. With neither menu opener active, Escape does
                        // nothing.
                        MenuOpen2.GetComponent<Button>().onClick.Invoke();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Application.Quit is ignored while running in the Unity editor.
    /// </summary>
    public void ApplcationQuit()
    {
        Application.Quit();
    }
}
