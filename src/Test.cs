/*
 * Fills list A with three sample values when the component starts.
 */
using System.Collections.Generic;
using UnityEngine;

public class TEST : MonoBehaviour
{
    public List<float> A = new List<float>(); // 리스트를 생성과 동시에 초기화합니다.

    void Start()
    {
        A.AddRange(new List<float> { 1f, 2f, 3.1f });
    }
}
