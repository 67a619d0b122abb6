using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class TypingAnimation : MonoBehaviour
{
    /// <summary>
    /// Push and Pop make the newest added line play first.
    /// </summary>
    public Stack<string> scenarios = new Stack<string>(); // 대사 리스트

    [SerializeField]
    Text uiText; // 대사를 출력할 UI 텍스트
    [SerializeField]
    [Range(0.001f, 0.3f)]
    float intervalForCharacterDisplay = 0.05f; // 텍스트 출력 속도

    string currentText = string.Empty; // 현재 재생중인 텍스트
    float timeUntilDisplay = 0; // 텍스트 출력에 필요한 시간
    /// <summary>
    /// Starts at 1 so IsCompleteDisplayText is false until a line is set.
    /// </summary>
    float timeElapsed = 1f; // 텍스트 출력 시작한 시점의 시간
    int currentLine = 0; // 재생중인 텍스트의 위치
    int lastUpdateCharacter = -1; // 마지막으로 출력한 캐릭터의 위치

    // 텍스트 출력이 완료되었는지 리턴
    public bool IsCompleteDisplayText
    {
        get
        {
            // Complete once the start time plus the line length times the per-character interval
            // has passed.
            return Time.time > timeElapsed + timeUntilDisplay;
        }
    }
    public string FullText
    {
        get
        {
            // Falls back to the next queued line, then to what is on screen, so callers never get
            // null.
            if (!string.IsNullOrEmpty(currentText)) return currentText;
            if (scenarios != null && scenarios.Count > 0)
                return scenarios.Peek();
            if (uiText != null)
                return uiText.text;
            return string.Empty;
        }
    }

    private void OnEnable()
    {
        SetNextLine();
    }
    public void AddText(string text)
    {
        scenarios.Push(text);
    }
    void Update()
    {
            // 텍스트 출력 완료 시 다음 대사로 진행
            if (IsCompleteDisplayText)
            {
                // 출력되지 않은 대사가 남아있을 때
                if (currentLine < scenarios.Count)
                {
                    // 다음 대사 설정
                    SetNextLine();
                }
            }

            // 출력된 시간에 따라 텍스트 출력
            int displayCharacterCount = (int)(Mathf.Clamp01((Time.time - timeElapsed) / timeUntilDisplay) * currentText.Length);

            // 텍스트가 뚝뚝 끊겨서 출력되는 문제를 해결
            // 마지막 출력 이후 텍스트를 다시 설정해준다.
            if (displayCharacterCount != lastUpdateCharacter)
            {
                // Substring runs only when the visible count changes, to avoid resetting the text
                // every frame.
                uiText.text = currentText.Substring(0, displayCharacterCount);
                lastUpdateCharacter = displayCharacterCount;
            }
    }

    void SetNextLine()
    {
        // Pop throws on an empty stack; the catch leaves the current line as it was.
        try
        {
            // 재생할 대사 설정
            currentText = scenarios.Pop();

            // 텍스트를 몇 초 동안 보여줄 것인가 설정
            timeUntilDisplay = currentText.Length * intervalForCharacterDisplay;

            // 텍스트가 출력되기 시작한 시간 저장
            timeElapsed = Time.time;
            lastUpdateCharacter = -1;
        }
        catch
        {
        }
    }
}
