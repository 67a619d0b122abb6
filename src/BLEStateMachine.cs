using System;

/// <summary>
/// BLE 연결 상태머신.
/// 상태별 타이머 + 이벤트 콜백으로 흐름 제어.
/// Unity Update()에서 Tick() 호출 필요.
/// </summary>
public class BLEStateMachine
{
    // ========== 상태 정의 ==========
    public enum State
    {
        None,           // 대기 (Idle)
        Scan,           // 스캔 중
        ScanRSSI,       // RSSI 업데이트 중 (스캔 계속)
        Connect,        // 연결 중
        Subscribe,      // 구독 중
        Unsubscribe,    // 구독 해제 중
        Disconnect,     // 해제 중
        ReConnect,      // 재연결 중
        ReStart,        // 재시작 중
    }

    // ========== 이벤트 ==========
    /// <summary>상태 타이머 완료 시 발행 (상태별 처리 로직)</summary>
    public event Action<State> OnStateReady;

    /// <summary>상태 변경 시 발행 (로그, 디버깅용)</summary>
    public event Action<State, State> OnStateChanged; // old, new

    // ========== 상태 프로퍼티 ==========
    public State CurrentState { get; private set; }
    public State PreviousState { get; private set; }
    public float RemainingTimeout { get; private set; }
    public bool IsWaitingForTimeout => RemainingTimeout > 0;

    // ========== 연결 상태 플래그 (BLEManager에서 동기화) ==========
    public bool IsConnected { get; set; }
    public bool IsTryingConnect { get; set; }
    public bool IsScanned { get; set; }
    public bool IsSubscribed { get; set; }
    public bool IsReceived { get; set; }
    public bool IsInitialized { get; set; }
    public bool IsDisconnecting { get; set; } = true;
    public string DeviceAddress { get; set; }
    public string DeviceName { get; set; }

    // ========== 상태 전이 ==========
    /// <summary>상태 변경 + 타이머 설정</summary>
    public void SetState(State newState, float timeout = 0f)
    {
        // PreviousState is overwritten even when the new state equals the current one, so after a
        // repeat both hold the same state.
        PreviousState = CurrentState;
        CurrentState = newState;
        RemainingTimeout = timeout;

        // OnStateChanged fires before OnStateReady, so a handler that calls SetState again will
        // run before the ready callback of this call.
        OnStateChanged?.Invoke(PreviousState, newState);

        // 타임아웃 0이면 즉시 처리
        if (timeout <= 0f)
        {
            RemainingTimeout = 0f;
            // With a timeout of zero or less, the ready callback runs inside SetState right away
            // and Tick never fires it for this state.
            OnStateReady?.Invoke(newState);
        }
    }

    /// <summary>강제 상태 변경 (타이머 없음)</summary>
    public void ForceState(State newState)
    {
        // Unlike SetState, this raises neither OnStateChanged nor OnStateReady.
        PreviousState = CurrentState;
        CurrentState = newState;
        RemainingTimeout = 0f;
    }

    // ========== 틱 (Update에서 호출) ==========
    /// <summary>매 프레임 호출. 타이머 차감 + 만료 시 콜백 발행.</summary>
    public void Tick(float deltaTime)
    {
        if (RemainingTimeout > 0f)
        {
            // A timeout of 0.5 lasts until the summed deltas reach 0.5, and then the ready
            // callback fires once, on that Tick.
            RemainingTimeout -= deltaTime;
            if (RemainingTimeout <= 0f)
            {
                RemainingTimeout = 0f;
                OnStateReady?.Invoke(CurrentState);
            }
        }
    }

    // ========== 리셋 ==========
    public void Reset()
    {
        CurrentState = State.None;
        PreviousState = State.None;
        RemainingTimeout = 0f;
        IsConnected = false;
        IsTryingConnect = false;
        IsScanned = false;
        IsSubscribed = false;
        IsReceived = false;
        // The disconnecting flag resets to true, matching its initial value; DeviceAddress,
        // DeviceName and IsInitialized are kept.
        IsDisconnecting = true;
    }

    /// <summary>연결 끊김 시 (DeInit) 완전 리셋</summary>
    public void OnDisconnected()
    {
        IsScanned = false;
        IsConnected = false;
        IsTryingConnect = false;
        IsSubscribed = false;
        IsReceived = false;
        IsDisconnecting = true;
        ForceState(State.None);
    }

    /// <summary>재연결 시작 시</summary>
    public void OnReconnecting()
    {
        IsSubscribed = false;
        IsReceived = false;
    }

    /// <summary>재시작 시</summary>
    public void OnRestarting()
    {
        IsScanned = false;
        IsConnected = false;
        IsDisconnecting = true;
    }

    // ========== 편의 프로퍼티 ==========
    public bool IsIdle => CurrentState == State.None && !IsWaitingForTimeout;
    public bool IsScanningOrWaiting => CurrentState == State.Scan || CurrentState == State.ScanRSSI;
    public bool IsConnectionProcess => CurrentState == State.Connect || CurrentState == State.Subscribe ||
                                        CurrentState == State.ReConnect || CurrentState == State.ReStart;
}
