using UnityEngine;

/// <summary>
/// The club sensor as the scene holds it (the object tagged "IMU"): which kind of club it sits on,
/// the club and ball it is set up for, and the sensor clock of the swing being recorded.
/// SwingCurve advances <see cref="time"/> by each sample's interval and zeroes it at calibration.
/// </summary>
public class MPU9250 : MonoBehaviour
{
    [Header("- Sensor")]
    // 퍼터용 센서면 true (어드레스/임팩트 판정이 퍼터 기준으로 바뀐다)
    public bool Putter = false;
    // 구형 클럽 센서: 어드레스 자세가 고정값
    public bool OLDCLUB = false;
    // 녹화 중이면 true, 녹화가 멈추면 SwingRecord 가 false 로 내린다
    public bool record = false;
    // 센서 버튼으로 데이터가 멈췄는지 (Framecheck 가 다시 내린다)
    public bool buttonStop = false;

    [Header("- Swing clock")]
    // 샘플 간격을 더한 스윙 시간(초)
    public float time = 0f;
    // 탑/임팩트 판정에 쓰는 롤 각도 한계(도)
    public float LimitUnit = 10f;

    [Header("- Club and ball")]
    public float clubLength = 1.1f;      // m
    public float clubWeight = 0.2f;      // kg
    public float clubAttackAngle = 0f;   // 도
    public float ballWeight = 0.0459f;   // kg
}
