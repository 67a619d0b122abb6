using UnityEngine;
using System.Collections;

public class DebugAfterStart : MonoBehaviour
{
    public float delay = 15f; // 지연 시간을 15초로 설정
    public GameObject targetObject; // 활성화할 GameObject

    void Start()
    {
        StartCoroutine(ActivateObjectAfterDelay()); // 코루틴 시작
    }

    /// <summary>
    /// Waits delay seconds after Start, then enables targetObject once; if targetObject is unset,
    /// nothing happens and no error is raised.
    /// </summary>
    IEnumerator ActivateObjectAfterDelay()
    {
        yield return new WaitForSeconds(delay); // 지정된 시간만큼 기다림
        if (targetObject != null)
        {
            targetObject.SetActive(true); // 대상 GameObject 활성화
        }
    }
}
