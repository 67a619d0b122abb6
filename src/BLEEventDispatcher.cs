using System;

/// <summary>
/// BLE 관련 이벤트들의 Publish/Subscribe를 중앙집중 관리.
/// </summary>
public class BLEEventDispatcher
{
    // ============================================================
    // BLE 연결 이벤트
    // ============================================================

    /// <summary>BLE 연결 완료</summary>
    public event Action OnBLEConnected;

    /// <summary>BLE 연결 해제</summary>
    public event Action OnBLEDisconnected;

    /// <summary>BLE 연결 실패</summary>
    public event Action OnBLEConnectFailed;

    /// <summary>채 종류 변경</summary>
    public event Action OnClubChanged;

    /// <summary>스캔 요청</summary>
    public event Action OnScanRequested;

    /// <summary>인터럽트 수신 (스윙 시작)</summary>
    public event Action<InterruptInfo> OnInterruptReceived;

    // ============================================================
    // 버튼 이벤트
    // ============================================================

    /// <summary>버튼 입력 (keyNumber)</summary>
    public event Action<int> OnButtonPressed;

    /// <summary>배터리 업데이트</summary>
    public event Action<int> OnBatteryUpdated;

    /// <summary>FW 응답 수신</summary>
    public event Action OnFirmwareResponded;

    // ============================================================
    // 주소 이벤트
    // ============================================================

    /// <summary>주소 수신 (x, y, z)</summary>
    public event Action<float, float, float> OnAddressReceived;

    // ============================================================
    // 로컬 추가 이벤트 (SwingEventBus에 없는 것)
    // ============================================================

    /// <summary>절전 모드 요청 (CMD_SAVEPOWER 수신)</summary>
    public event Action OnSavePowerRequested;

    /// <summary>기기 식별 정보 수신</summary>
    public event Action<DeviceInfo> OnDeviceIdentified;

    // ============================================================
    // 공개 Publish API
    // ============================================================

    public void Publish_BLEConnected() => OnBLEConnected?.Invoke();
    public void Publish_BLEDisconnected() => OnBLEDisconnected?.Invoke();
    public void Publish_BLEConnectFailed() => OnBLEConnectFailed?.Invoke();
    public void Publish_ClubChanged() => OnClubChanged?.Invoke();
    public void Publish_ScanRequested() => OnScanRequested?.Invoke();
    /// <summary>
    /// All publishes run their handlers synchronously on the calling thread; a handler that throws
    /// stops the later handlers in the chain.
    /// </summary>
    public void Publish_InterruptReceived(InterruptInfo info) => OnInterruptReceived?.Invoke(info);
    public void Publish_ButtonPressed(int keyNumber) => OnButtonPressed?.Invoke(keyNumber);
    public void Publish_BatteryUpdated(int batteryPercent) => OnBatteryUpdated?.Invoke(batteryPercent);
    public void Publish_FirmwareResponded() => OnFirmwareResponded?.Invoke();
    public void Publish_AddressReceived(float x, float y, float z) => OnAddressReceived?.Invoke(x, y, z);
    public void Publish_SavePowerRequested() => OnSavePowerRequested?.Invoke();
    public void Publish_DeviceIdentified(DeviceInfo info) => OnDeviceIdentified?.Invoke(info);

    // ============================================================
    // 구독자 관리
    // ============================================================

    /// <summary>모든 구독자 초기화 (씬 재시작 시 호출)</summary>
    public void ClearAllSubscribers()
    {
        // Assigning null is allowed only inside the declaring class, so this is the only way to
        // drop every handler, including ones from objects that no longer exist.
        OnBLEConnected = null;
        OnBLEDisconnected = null;
        OnBLEConnectFailed = null;
        OnClubChanged = null;
        OnScanRequested = null;
        OnInterruptReceived = null;
        OnButtonPressed = null;
        OnBatteryUpdated = null;
        OnFirmwareResponded = null;
        OnAddressReceived = null;
        OnSavePowerRequested = null;
        OnDeviceIdentified = null;
    }
}
