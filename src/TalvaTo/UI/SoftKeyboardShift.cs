/*
 * Lifts a container when the soft keyboard appears so an input field stays above it. Each
 * LateUpdate measures the keyboard in canvas units and finds the lift that keeps keepVisible's
 * bottom a margin above it. That lift is clamped to maxShift and current eases toward it. Apply
 * adds current to shiftRoot's captured base Y and subtracts it from each stayPut base, so those
 * items hold their place on screen. Disabling snaps back to the base.
 */
using UnityEngine;

namespace TalvaTo.UI
{
    /// <summary>
    /// 소프트 키보드가 올라오면 입력창까지 끌어올린다.
    /// 같은 오브젝트의 기존 Y 위치를 기억한 뒤 그만큼 보정하므로
    /// 레이아웃 컨테이너 아래에 있어도 된다.
    ///
    /// 보정은 shiftRoot.anchoredPosition 으로만 한다.
    ///  - shiftRoot 는 캔버스와 내용 사이에 끼어 있어야 한다
    /// </summary>
    [DisallowMultipleComponent]
    public class SoftKeyboardShift : MonoBehaviour
    {
        [Header("참조")]
        [Tooltip("실제로 움직일 컨테이너. 캔버스와 내용 사이에 끼워 넣은 오브젝트")]
        [SerializeField] private RectTransform shiftRoot;

        [Tooltip("키보드 위로 올려둘 기준. 보통 입력창(InputField)")]
        [SerializeField] private RectTransform keepVisible;

        [Tooltip("올라가면 잘리는 것들. shiftRoot 안에 있지만 같은 양을 되내려 제자리에 둔다 (뒤로가기 버튼)")]
        [SerializeField] private RectTransform[] stayPut;

        [Header("수치 (캔버스 단위, 1599x720 기준)")]
        [Tooltip("키보드 윗변과 입력창 아랫변 사이에 둘 여유")]
        [SerializeField] private float margin = 24f;

        [Tooltip("아무리 키보드가 커도 이 이상은 올리지 않는다. 제목(윗변 589)이 천장(720)에 닿는 값이 131")]
        [SerializeField] private float maxShift = 130f;

        [Tooltip("올라가고 내려오는 데 걸리는 시간(초)")]
        [SerializeField] private float duration = 0.18f;

        [Header("키보드 높이 측정")]
        [Tooltip("TouchScreenKeyboard.area 가 0 을 돌려줄 때 쓸 화면 대비 비율. 안드로이드 일부 기기에서 area 를 못 읽는다. 덜 올리는 것보다 더 올리는 쪽이 안전하다")]
        [Range(0f, 0.8f)]
        [SerializeField] private float fallbackFraction = 0.5f;

        [Tooltip("에디터 확인용. 0 보다 크면 그 비율만큼 키보드가 떠 있다고 가정한다. 배포 시 0")]
        [Range(0f, 0.8f)]
        [SerializeField] private float debugKeyboardFraction = 0f;

        private Canvas canvas;
        private RectTransform canvasRT;

        private Vector2 shiftBase;
        private Vector2[] stayBase;
        private float current;
        /// <summary>
        /// captured makes Capture run once, so a later OnEnable can't record a shifted position as
        /// the base.
        /// </summary>
        private bool captured;

        private void Awake()
        {
            canvas = GetComponentInParent<Canvas>();
            canvasRT = canvas != null ? canvas.transform as RectTransform : null;
            Capture();
        }

        private void OnEnable()
        {
            Capture();
            current = 0f;
            Apply();
        }

        private void OnDisable()
        {
            // Snaps back to the base without easing, so the layout isn't left raised while
            // disabled.
            current = 0f;
            Apply();
        }

        private void Capture()
        {
            if (captured || shiftRoot == null) return;
            shiftBase = shiftRoot.anchoredPosition;
            int n = stayPut != null ? stayPut.Length : 0;
            stayBase = new Vector2[n];
            for (int i = 0; i < n; i++)
                if (stayPut[i] != null) stayBase[i] = stayPut[i].anchoredPosition;
            captured = true;
        }

        private void LateUpdate()
        {
            if (shiftRoot == null) return;

            float target = 0f;

            float kbCanvas = KeyboardHeightInCanvasUnits();
            if (kbCanvas > 0f && keepVisible != null)
            {
                float bottom = BottomFromScreenBottom(keepVisible);
                // 지금 current(최근 위치) 기준으로 입력창 아랫변
                float curBottom = bottom - current;
                target = Mathf.Clamp(kbCanvas + margin - curBottom, 0f, maxShift);
            }

            if (!Mathf.Approximately(current, target))
            {
                // Speed is maxShift per duration: 130 / 0.18 ≈ 722 units a second. It uses
                // unscaled time, so the lift still moves when timeScale is 0.
                float speed = maxShift / Mathf.Max(0.01f, duration) * Time.unscaledDeltaTime;
                current = Mathf.MoveTowards(current, target, speed);
                Apply();
            }
        }

        private void Apply()
        {
            if (shiftRoot == null) return;
            shiftRoot.anchoredPosition = new Vector2(shiftBase.x, shiftBase.y + current);

            if (stayPut == null || stayBase == null) return;
            int n = Mathf.Min(stayPut.Length, stayBase.Length);
            for (int i = 0; i < n; i++)
            {
                if (stayPut[i] == null) continue;
                stayPut[i].anchoredPosition = new Vector2(stayBase[i].x, stayBase[i].y - current);
            }
        }

        private float KeyboardHeightInCanvasUnits()
        {
            float px = 0f;
            if (debugKeyboardFraction > 0f)
            {
                px = Screen.height * debugKeyboardFraction;
            }
            else if (Application.isMobilePlatform && TouchScreenKeyboard.visible)
            {
                Rect area = TouchScreenKeyboard.area;
                // An area height of 1 pixel or less counts as unreadable, and fallbackFraction of
                // the screen height is used instead.
                px = area.height > 1f ? area.height : Screen.height * fallbackFraction;
            }
            if (px <= 0f) return 0f;

            float scale = canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
            // Pixels divided by scaleFactor give canvas units: 800 px at scale 2 is 400.
            return px / scale;
        }

        /// <summary>캔버스 기준 좌표계에서 rt 의 최하단 Y</summary>
        private float BottomFromScreenBottom(RectTransform rt)
        {
            if (canvasRT == null) return 0f;
            Vector3[] c = new Vector3[4];
            rt.GetWorldCorners(c);
            // InverseTransformPoint gives the bottom-left corner relative to the canvas pivot.
            // Adding half the canvas height turns that into height above the bottom edge when the
            // pivot is centred.
            Vector3 local = canvasRT.InverseTransformPoint(c[0]); // 좌하단
            return local.y + canvasRT.rect.height * 0.5f;
        }
    }
}
