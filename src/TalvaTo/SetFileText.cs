/*
 * A list row for one saved swing. When enabled, it parses JsonData, fills the name, time and club
 * labels, and shows markers when a matching NFTHash file or SavedMotion folder exists. The pointer
 * handlers tell a tap, which fires onClick, from a hold of touchtime seconds, which fires
 * longTouch. LoadCurve_Click loads the swing into SwingCurve, fires the FSM's "Set UI" event and
 * records the selection on the parent list. It then either loads the recorded frames or resets the
 * recorder.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using System;
using System.IO;
using System.Collections.Generic;
using HutongGames.PlayMaker;

namespace TalvaTo
{
public class SetFileText : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
    {
    public string id;
    public string FileName;
    public string FileTime;
    public string JsonData;
    public Text FileNameText;
    public Text FileTimeText;
    public Slider slider;
    public float lineHeight = 0.19f;
    public Text speed;
    public Text face;
    public Text path;

    public SwingCurve CurveData;
    public ScreenRecorder recorder;
    public Transform SpeedTransform;
    public GameObject Graph;
    public GameObject Cam;

    public SetSwingDataList parrent;

    public int clubType;
    public Text clubName;

    /// <summary>
    /// The hold time in seconds before LongTouch fires. Once set, touched stops the release from
    /// also counting as a click.
    /// </summary>
    float touchtime = 1f;
    bool touched = false;
    private void OnEnable()
    {
        GameObject SwingCurveObject = GameObject.Find("SwingCurve");
        if (SwingCurveObject != null)
        {
            CurveData = SwingCurveObject.GetComponent<SwingCurve>();
        }
        recorder = GameObject.Find("ScreenRecorder").GetComponent<ScreenRecorder>();

        
        // JsonData must already be assigned when the row is enabled, since every label depends on
        // it.
        covertData = JsonUtility.FromJson<SwingDataClass>(JsonData);

        SettingFsm = GameObject.Find("AnalysisLoadPanel").GetComponent<PlayMakerFSM>();
        string directory_ = Path.Combine(SgPaths.PersistentDataPath, "NFTHash");
        FileName = ("Swing" + covertData.saveTime);

        if (!Directory.Exists(directory_))
        {
            Directory.CreateDirectory(directory_);
        }


        if (File.Exists(Path.Combine(Path.Combine(SgPaths.PersistentDataPath, "NFTHash"), FileName + ".json")))
        {
            // Child index 7 is shown when a hash file named after this swing exists.
            transform.GetChild(7).gameObject.SetActive(true);
        }


        clubType = int.Parse(covertData.GameClub);
        // The club index is checked against the parent's name list before it is used.
        if (clubName != null && clubType < parrent.nameList.list.Length && parrent.nameList.list[clubType] != null)
        {
            clubName.text = parrent.nameList.list[clubType];
        }

        FileNameText.text = FileName;
        if (covertData.saveTime != null)
        {
            // The loop removes the seconds part. For a time such as "12:34:56", the first pass
            // moves index past the colon at 2, and the second pass finds the colon at 5 and
            // removes three characters, leaving "12:34".
            string fileTimeOperate = FileTimeText.text = covertData.saveTime;
            string symbol = ":";
            int index = 0;
            int count = 0;
            while(0 < fileTimeOperate.IndexOf(symbol, index))
            {
                if(0 < count)
                {
                    index = fileTimeOperate.IndexOf(symbol, index + 1);
                    fileTimeOperate = fileTimeOperate.Remove(index, 3);
                    break;
                }
                index = fileTimeOperate.IndexOf(symbol, index);
                ++index;
                ++count;
            }
            FileTimeText.text = fileTimeOperate;

            // The motion folder name uses the trimmed time, while FileName uses the full saveTime.
            if (Directory.Exists(Path.Combine(SgPaths.PersistentDataPath + "/SavedMotion", ("Swing" + fileTimeOperate))))
            {
                Cam.SetActive(true);
            }
        }

    }

    public PlayMakerFSM SettingFsm;
    const string SetUiEvent = "Set UI";

    public SwingDataClass covertData;
    const float mile = 1609.344f; //마일 → 미터
    const float hour = 3600f; //시간 → 초


    public UnityEvent onClick = new UnityEvent();
    public UnityEvent longTouch = new UnityEvent();


    public void OnPointerDown(PointerEventData eventData)
    {
        // Each press starts a fresh long-touch timer.
        touched = false;

        Invoke("LongTouch", touchtime);
    }
    public void OnPointerUp(PointerEventData eventData)
    {
        // Releasing before touchtime cancels the pending LongTouch, so only onClick fires.
        CancelInvoke("LongTouch");

        if (!touched)
        {
            // call the method that the hander routine should call when it is clicked
            onClick.Invoke();
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        // Leaving the row cancels the pending long touch.
        CancelInvoke("LongTouch");
    }

    public void LongTouch()
    {
        touched = true;
        longTouch.Invoke();
    }

    public void LoadCurve_Click()
    {
        CurveData.LoadJson(JsonData);
        SettingFsm.SendEvent(SetUiEvent);
        parrent.FileName = "Swing" + covertData.saveTime;
        parrent.FileTime = covertData.saveTime;
        parrent.selectedJson = JsonData;
        parrent.selected = gameObject;
        // Cam is active only when OnEnable found a SavedMotion folder for this swing.
        if (Cam.activeSelf)
        {
            recorder.LoadTextures("Swing" + covertData.saveTime);
			try {
				// The recorder's length is replaced only by a positive curve time.
				if (CurveData != null && CurveData.totalTime > 0f) recorder.totalTime = CurveData.totalTime;
			} catch {}
        }
        else
        {
            // Without saved frames, the recorder is reset to its first frame.
            recorder.lastFrame = 0;
        }
        if (slider != null)
        {
            slider.value = 0;
            // The slider is rewound to 0 and spans the loaded curve's total time.
            slider.maxValue = CurveData.totalTime;
        }
    }
}
}
