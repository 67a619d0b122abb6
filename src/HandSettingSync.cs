using UnityEngine;
using UnityEngine.UI;

// 인게임 클럽 선택 창 열 때 '사용 손' 버튼(RightHand/LeftHand)을 저장된 설정대로 눌러 준다.
public class HandSettingSync : MonoBehaviour
{
    [Tooltip("비워두면 자식에서 이름으로 찾는다 (RightHand / LeftHand)")]
    public Button rightButton;
    public Button leftButton;

    // true일 때만 동작한다.
    public static bool Enabled = false;

    void OnEnable()
    {
        // Stays idle until some other code sets the static flag.
        if (!Enabled) return;
        StartCoroutine(ApplyNextFrame());
    }

    System.Collections.IEnumerator ApplyNextFrame()
    {
        yield return null;   // 버튼이 확실히 활성화된 다음 프레임에 클릭
        Apply();
    }

    public void Apply()
    {
        // Unassigned buttons are looked up among direct children by exact name.
        if (rightButton == null) rightButton = FindChildButton("RightHand");
        if (leftButton == null) leftButton = FindChildButton("LeftHand");
        if (rightButton == null || leftButton == null) return;

        // Lookup order is the "Handed" string, then the PlayMaker global "Hand", then the stored
        // hand type.
        bool? saved = SavedHand();
        if (saved == null) return;   // 아직 저장된 값이 없으면 기존 onClick 동작 유지

        Button target = saved.Value ? rightButton : leftButton;
        // Button.onClick은 UnityEvent — FSM의 SendEvent 쪽(OnclickEvent 컴포넌트)까지 도는
        // .Invoke()를 직접 부른다.
        target.onClick.Invoke();
    }

    Button FindChildButton(string childName)
    {
        Transform child = transform.Find(childName);
        if (child == null) return null;
        return child.GetComponent<Button>();
    }

    // false = 왼손, true = 오른손, null = 저장된 값 없음
    static bool? SavedHand()
    {
        // "Handed" 키에 "Left" / "Right" 문자열로 저장된 값.
        string v = PlayerPrefs.GetString("Handed", "");
        if (v == "Left") return false;
        if (v == "Right") return true;

        // 다른 소스들
        try
        {
            // Any exception while reading the PlayMaker global is swallowed and the next source is
            // tried.
            var globals = PlayMakerGlobals.Instance;
            if (globals != null && globals.Variables != null)
            {
                var fsmBool = globals.Variables.FindFsmBool("Hand");
                if (fsmBool != null) return fsmBool.Value;
            }
        }
        catch { }

        // Hand type 2 means left and 1 means right; 0 or any other value leaves it unknown.
        int ht = PlayerPrefs.GetInt("DefaultClub_HandType", 0);
        if (ht == 2) return false;
        if (ht == 1) return true;

        return null;
    }
}
