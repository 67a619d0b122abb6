/*
 * During a shot, measures the ground-plane distance from this object to target each frame, scales
 * it by unit, and writes it into the distance texts. The carry text and savedCarryDistance keep
 * updating until FbManager reports Landing_Ball. When enabled with unit still 0, it picks meters
 * or yards from the "Metric" PlayerPrefs value, pushes the factor into specific PlayMaker FSMs and
 * the global unit_text, and relabels placeholder texts. Init clears the distance state on both
 * enable and disable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HutongGames.PlayMaker;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class TrackingDistance : MonoBehaviour
{
    // ================= Fields =================
    public Transform target;
    float _distance;
    public Text distanceText;
    public Text distanceText_2;
    public Text distanceText2;
    public Text CarrydistanceText;
    public float unit;
    public bool Shooting;
    public float PreDistance;
    public FbManager FbManager;
    Vector3 prePosition = Vector3.zero;

    public float xRight;
    public float xLeft;

    Vector3 tempdistance = Vector3.zero;

    public float savedCarryDistance; // Carry Distance 표시값 저장

    // ================= Properties =================
    public float Distance
    {
        get
        {
        
            // Rounds up to the next tenth. Example: 12.34 rounds to 12.3, which is less than
            // 12.34, so the result is 12.4. 12.36 rounds to 12.4 and is returned as is.
            float roundedValue = (float)Math.Round(_distance, 1, MidpointRounding.AwayFromZero);
            return roundedValue < _distance ? roundedValue + 0.1f : roundedValue;
            
        }
        set => _distance = value;
    }

    // ================= Unity Methods =================

    private void OnEnable()
    {
        Init();

        // unit 이 설정되지 않았으면 'Metric' 설정값에 따라 단위를 정한다('Meter' 가 아니면 Yards).
        if (unit == 0f)
        {
            bool isYard = PlayerPrefs.GetString("Metric") != "Meter";
            unit = isYard ? 1.093613f : 1f;
            string lbl = isYard ? "yds" : "m";

            // 1) PlayMaker 전역 변수와 FSM 단위 값
            ApplyUnitLikeSettingFsm(isYard, lbl);

            // 2) UI 텍스트 치환
            StartCoroutine(ReplaceUnitPlaceholders(lbl));
        }
    }

    private void OnDisable()
    {
        Init();
    }

    static void ApplyUnitLikeSettingFsm(bool isYard, string label)
    {
        try
        {
            PlayMakerGlobals g = PlayMakerGlobals.Instance;
            if (g != null)
            {
                FsmString uf = g.Variables.FindFsmString("unit_text");
                if (uf != null) uf.Value = label;
            }
        }
        catch (Exception) { }

        // Every listed FSM gets the same factor, except AiBot's unit2, which takes the inverse
        // pairing (1 for yards, 1.093613 for meters).
        float f = isYard ? 1.093613f : 1f;
        SetFsmFloat("Map Indicator", "Show Distance", "unit", f);
        SetFsmFloat("ModeEnter", "Go Field Play", "unit", f);
        SetFsmFloat("BallManager/End", "Initial", "unit", f);
        SetFsmFloat("TotalDistance", "FSM", "unit", f);
        SetFsmFloat("BallManager/ModeCheck", "Analysis", "unit", f);
        SetFsmFloat("AiBot", "SwingCoaching", "unit2", isYard ? 1f : 1.093613f);
    }

    static void SetFsmFloat(string goName, string fsmName, string varName, float value)
    {
        // FindObjectsOfTypeAll also returns inactive objects. Every FSM matching both the
        // GameObject name and the FSM name is updated.
        PlayMakerFSM[] all = Resources.FindObjectsOfTypeAll<PlayMakerFSM>();
        for (int i = 0; i < all.Length; i++)
        {
            PlayMakerFSM f = all[i];
            if (f == null) continue;
            if (!f.gameObject.scene.IsValid()) continue; // 프리팹 자산 제외
            if (f.gameObject.name != goName) continue;
            if (f.FsmName != fsmName) continue;

            FsmFloat var = f.FsmVariables.FindFsmFloat(varName);
            if (var != null) var.Value = value;
        }
    }

    // 즉시 한 번, 1초 뒤 한 번 더 치환.
    IEnumerator ReplaceUnitPlaceholders(string label)
    {
        ReplaceUnitOnce(label);
        // The second pass catches texts that were created or activated after the first one. It
        // uses scaled time, so it waits longer while the game is slowed.
        yield return new WaitForSeconds(1f); // 1초 뒤 재적용
        ReplaceUnitOnce(label);
    }

    // text=="unit" 인 텍스트와 name=="Unit"/"Unit (1)" 인 빈 텍스트만 대상.
    void ReplaceUnitOnce(string label)
    {
        int c = 0;
        Text[] texts = UnityEngine.Object.FindObjectsOfType<Text>(true);
        for (int i = 0; i < texts.Length; i++)
        {
            Text t = texts[i];
            bool isUnitWords = t.text == "unit";
            // Once replaced, a text no longer matches either test, so running again leaves it
            // alone.
            bool isUnitName = string.IsNullOrEmpty(t.text)
                              && (t.gameObject.name == "Unit" || t.gameObject.name == "Unit (1)");
            if (isUnitWords || isUnitName)
            {
                t.text = label;
                c++;
            }
        }
    }

    void Update()
    {
        if (Shooting == true && this.transform != null)
        {
            // Zeroing y keeps the measured distance horizontal.
            tempdistance = target.position - transform.position;
            tempdistance.y = 0f;

            // Records the farthest lateral offsets on each side. They are not reset by Init.
            if (tempdistance.x > 0)
            {
                if (tempdistance.x > xRight)
                {
                    xRight = tempdistance.x;
                }
            }
            else if (tempdistance.x < 0)
            {
                if (tempdistance.x < xLeft)
                {
                    xLeft = tempdistance.x;
                }
            }

            // 수평 거리에 단위 배율(unit)을 곱한다.
            PreDistance = tempdistance.magnitude * unit;

            // Example: a 100 m horizontal gap in yards gives 109.3613, shown as "109.4" and "109".
            distanceText.text = PreDistance.ToString("F1");
            distanceText_2.text = PreDistance.ToString("F0");

            if (distanceText2 != null)
            {
                distanceText2.text = PreDistance.ToString("F1");
            }

            // While the ball has not landed, the carry text follows the live distance. After
            // landing, it keeps the last value.
            if (FbManager.Landing_Ball == false)
            {
                CarrydistanceText.text = PreDistance.ToString("F1");
                savedCarryDistance = PreDistance; // 표시값 저장
            }
        }
    }

    public void Init()
    {
        _distance = 0f;

        savedCarryDistance = 0;

        if (this.transform != null)
        {
            prePosition = target.position;
        }
    }
}
