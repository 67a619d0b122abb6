using System;

/// <summary>
/// 정적 애플리케이션 전역 이벤트 버스.
/// 관심 있는 Scene에서 이벤트 구독.
/// </summary>
public static class SwingEventBus
{
    // ============================================================
    // BLE 연결 이벤트 5개
    // ============================================================
    /// <summary>BLE 연결 완료</summary>
    public static event Action OnBLEConnected;
    /// <summary>BLE 연결 해제</summary>
    public static event Action OnBLEDisconnected;
    /// <summary>BLE 연결 실패</summary>
    public static event Action OnBLEConnectFailed;
    /// <summary>채 종류 변경</summary>
    public static event Action OnClubChanged;
    /// <summary>롤 각도 에러</summary>
    public static event Action OnRollAngleError;

    // ============================================================
    // 스윙/데이터 이벤트 7개
    // ============================================================
    /// <summary>실제 공 발사 (속도 포함)</summary>
    public static event Action<float> OnBallLaunched;
    /// <summary>가짜 공 발사 (속도 포함)</summary>
    public static event Action<float> OnFakeBallLaunched;
    /// <summary>스윙 완료</summary>
    public static event Action<SwingResult> OnSwingCompleted;
    /// <summary>카메라 정면 뷰 변경</summary>
    public static event Action OnCameraFrontView;
    /// <summary>임팩트 감지</summary>
    public static event Action OnImpactDetected;
    /// <summary>버튼 입력</summary>
    public static event Action<int> OnButtonInput;
    /// <summary>배터리 업데이트</summary>
    public static event Action<int> OnBatteryUpdated;

    // ============================================================
    // Publish 메서드
    // ============================================================
    public static void Publish_BLEConnected() => OnBLEConnected?.Invoke();
    public static void Publish_BLEDisconnected() => OnBLEDisconnected?.Invoke();
    public static void Publish_BLEConnectFailed() => OnBLEConnectFailed?.Invoke();
    public static void Publish_ClubChanged() => OnClubChanged?.Invoke();
    public static void Publish_RollAngleError() => OnRollAngleError?.Invoke();
    public static void Publish_BallLaunched(float speed) => OnBallLaunched?.Invoke(speed);
    public static void Publish_FakeBallLaunched(float speed) => OnFakeBallLaunched?.Invoke(speed);
    public static void Publish_SwingCompleted(SwingResult r) => OnSwingCompleted?.Invoke(r);
    public static void Publish_CameraFrontView() => OnCameraFrontView?.Invoke();
    public static void Publish_ImpactDetected() => OnImpactDetected?.Invoke();
    public static void Publish_ButtonInput(int keyNumber) => OnButtonInput?.Invoke(keyNumber);
    public static void Publish_BatteryUpdated(int percent) => OnBatteryUpdated?.Invoke(percent);

    // ============================================================
    // 구독자 관리
    // ============================================================

    /// <summary>모든 구독자 초기화 (씬 재시작 시 호출)</summary>
    public static void ClearAll()
    {
        // Static events outlive scenes, so handlers from destroyed objects stay attached until
        // this is called.
        OnBLEConnected = null;
        OnBLEDisconnected = null;
        OnBLEConnectFailed = null;
        OnClubChanged = null;
        OnRollAngleError = null;
        OnBallLaunched = null;
        OnFakeBallLaunched = null;
        OnSwingCompleted = null;
        OnCameraFrontView = null;
        OnImpactDetected = null;
        OnButtonInput = null;
        OnBatteryUpdated = null;
    }
}
