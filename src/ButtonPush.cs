/*
 * Relays button presses to a PlayMaker FSM. shortkey and longkey store which kind of press
 * happened in key (1 or 2) and send the same event, so FSM states can call getkey to tell them
 * apart and resetKey to clear it back to 0. GetPing and LostPing toggle isPing.
 */
using System;
using System.IO;
using UnityEngine;
using HutongGames.PlayMaker;
using TalvaTo;

public class ButtonPush : MonoBehaviour
{
    public SwingCurve swingCurve;

    public bool isPing;

    public PlayMakerFSM FSM_;

    public string EventName_;

    public int key;

    void Start()
    {
        isPing = false;
        if (string.IsNullOrEmpty(EventName_))
            EventName_ = "Universal Club";
    }

    public void shortkey()
    {
        key = 1;
        // Any logging failure is swallowed, so the FSM event is still sent.
        try
        {
            // shortkey → FSM 이벤트 경로 추적 로그
            string logPath = Path.Combine(Application.dataPath, "Editor", "ble_scan_result.txt");
            string cur = FSM_ != null ? FSM_.ActiveStateName : "NULL";
            BleScanFileLogger.Append(logPath, $"[{DateTime.Now:HH:mm:ss.fff}] [ButtonPush] shortkey() FSM={FSM_?.FsmName} curState={cur} event={EventName_}\n");
        }
        catch { }
        FSM_.SendEvent(EventName_);
    }

    public void longkey()
    {
        key = 2;
        FSM_.SendEvent(EventName_);
    }

    public void GetPing()
    {
        isPing = true;
    }

    public void LostPing()
    {
        isPing = false;
    }

    public void resetKey()
    {
        key = 0;
    }

    public int getkey()
    {
        return key;
    }
}
