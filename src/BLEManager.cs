/*
 * Drives one club sensor link through the state machine. Public calls such as StartProcess,
 * StartConnect, Recconect_Start and Disconnect set flags and pick a state, OnStateReady makes the
 * matching transport call, and the transport callbacks move the machine on (link up, then
 * Subscribe, then None). Inbound notifications arrive in OnData: ping replies become a DeviceInfo,
 * and everything else goes to the parser. The parser's callbacks update the public flags and
 * publish on Events, and its decoded samples are drained from the shared queue into asyncServer.
 * Awake must run first, because it builds the machine, parser, transport and dispatcher that every
 * other member uses.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// BLE 클럽 센서 매니저 (씬의 "Bluetooth" 태그 오브젝트).
/// 스캔 → 연결 → 구독 → 데이터 ON/OFF 요청 → 수신 PDU 파싱의 흐름을 BLEStateMachine 으로 돌리고,
/// 실제 통신은 IBLETransport(BLEPluginTransport) 를 통해 한다.
/// 수신 PDU 는 BLEDataParser 가 해석하고, 결과는 BLEEventDispatcher 로 발행한다.
/// IMU 샘플은 AsyncServer(외부 직결 데이터 모드)로 넘기고 QtManager 가 꺼내 자세로 바꾼다.
///
/// 요청 PDU: [0]=Command, [1]=Size, [2..]=Data
///   CMD_PING(1)        → 클럽 정보 응답 (AsyncServer.NewPing 이 해석)
///   CMD_DATA(9) mode   → 0 OFF / 1 스윙 / 2 퍼팅 / 3 버튼, 응답은 CMD_RESPONSE(10) mode
///   CMD_LED(12) color  → 결과 LED 0 끔 / 1 파랑 / 2 빨강
/// </summary>
public class BLEManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only while it still points at this object, so
    /// destroying a different manager leaves it alone.
    /// </summary>
    public static BLEManager instance;

    /// <summary>결과 LED 를 파랑(성공)으로 켜도 되는지 묻는 훅 (판정 규칙은 ResultLedRule 이 설치)</summary>
    public static Func<bool> ResultLedBlueAllowed;

    /// <summary>
    /// ChangeState and State cast between this enum and BLEStateMachine.State by underlying value,
    /// so the members must stay in the same order as that enum.
    /// </summary>
    public enum States
    {
        None,
        Scan,
        ScanRSSI,
        Connect,
        Subscribe,
        Unsubscribe,
        Disconnect,
        ReConnect,
        ReStart,
    }

    // ========== 요청 커맨드 ==========
    public const byte CMD_LED = 12;
    /// <summary>
    /// Mode byte of a CMD_DATA request; OnResponse treats any echoed mode other than MODE_OFF as
    /// data on.
    /// </summary>
    public const byte MODE_OFF = 0;
    public const byte MODE_SWING = 1;
    public const byte MODE_PUTTING = 2;
    public const byte MODE_BUTTON = 3;
    /// <summary>
    /// Colour byte of a CMD_LED request, sent by RequestJudgeLed and by Update when the hold runs
    /// out.
    /// </summary>
    public const byte LED_OFF = 0;
    public const byte LED_BLUE = 1;
    public const byte LED_RED = 2;

    // ========== GATT ==========
    public string ServiceUUID = "6E400001-B5A3-F393-E0A9-E50E24DCCA9E";
    /// <summary>
    /// Commands are written to WriteUUID and notifications are subscribed on NotifyUUID, both under
    /// ServiceUUID.
    /// </summary>
    public string WriteUUID = "6E400002-B5A3-F393-E0A9-E50E24DCCA9E";
    public string NotifyUUID = "6E400003-B5A3-F393-E0A9-E50E24DCCA9E";

    // ========== 기기 ==========
    public string DeviceAddress = "";
    /// <summary>
    /// Set by StartConnect; RegisterDevice looks for "Putter" in it to choose which slot the device
    /// fills.
    /// </summary>
    public string DeviceName = "";
    /// <summary>
    /// Last registered putter and other club, loaded from PlayerPrefs in Awake and overwritten by
    /// RegisterDevice after each subscribe.
    /// </summary>
    public string UUID_Putter = "";
    public string Name_Putter = "";
    public string UUID_UniversalClub = "";
    public string Name_UniversalClub = "";
    /// <summary>
    /// Latest signal strength per address from scan advertisements, overwritten by OnRssi on each
    /// report.
    /// </summary>
    public Dictionary<string, int> RSSI = new Dictionary<string, int>();
    /// <summary>
    /// Built from the ping reply in OnData; stays null until a ping reply is accepted.
    /// </summary>
    public DeviceInfo Device;
    /// <summary>
    /// -1 until the first battery report arrives.
    /// </summary>
    public int battery = -1;

    /// <summary>
    /// Found or added in Awake, so it is set afterwards; receives samples, ping replies, counters
    /// and battery level.
    /// </summary>
    public AsyncServer asyncServer;
    // 센서 (태그 "IMU")
    public MPU9250 IMU;

    // ========== 상태 ==========
    public bool Connected { get; private set; }
    public bool Subscribed { get; private set; }
    public bool IsWinScanRunning { get; private set; }
    public bool IsWinConnecting { get; private set; }
    /// <summary>
    /// True only while the transport reports a live link.
    /// </summary>
    public bool IsWinTransportConnected { get { return _transport != null && _transport.IsConnected; } }
    /// <summary>
    /// Also true before Awake, when no state machine exists yet.
    /// </summary>
    public bool isDisconnecting { get { return _sm == null || _sm.IsDisconnecting; } }
    public States State { get { return _sm == null ? States.None : (States)_sm.CurrentState; } }

    /// <summary>
    /// Set by OnResponse once the firmware answers a data request, and cleared directly by
    /// InterruptStop, Disconnect and link loss, so it lags a request until the reply arrives.
    /// </summary>
    public bool DataOn = false;
    public bool processing = false;
    /// <summary>
    /// Cleared by each RequestData call and by Reset, and set by OnResponse; poll it to learn
    /// whether the last request was answered.
    /// </summary>
    public bool responsed = false;
    /// <summary>
    /// Set when a reconnect ends subscribed, or at once when the link was already healthy.
    /// </summary>
    public bool Reconnect_Success = false;
    public bool frameCheckStart = false;

    // 센서 포화 (동적 범위 초과)
    public bool accel_over = false;
    /// <summary>
    /// Latched true by OnSaturation and cleared only by ResetData, so they report any saturation
    /// since the last reset.
    /// </summary>
    public bool gyro_over = false;

    // 어드레스 시 가속도 (g)
    public float addressAccelX = 0f;
    /// <summary>
    /// Raw address axis times QtManager.AccelScale, set by OnAddress.
    /// </summary>
    public float addressAccelY = 0f;
    public float addressAccelZ = 0f;

    /// <summary>
    /// Interrupts since the last ResetData, mirrored into asyncServer.
    /// </summary>
    public int interruptCount = 0;

    // 연결 감시 (Environment.TickCount, ms)
    public long connectTickCount = -1;
    /// <summary>
    /// Environment.TickCount at subscribe and at the last notification; connectTickCount returns to
    /// -1 on link loss.
    /// </summary>
    public long lastDataTickCount = -1;

    /// <summary>센서 샘플 간격 (ms)</summary>
    public float SampleIntervalMs = 4f;
    /// <summary>결과 LED 유지 시간 (초)</summary>
    public float ResultLedHold = 2f;

    /// <summary>
    /// Raised for each scan result while the scan flag is set.
    /// </summary>
    public event Action<string, string> OnWinScanDeviceFound;
    public BLEEventDispatcher Events { get; private set; }

    // ========== 프레임 체크 ==========
    private bool _connectionFrameCheck;
    /// <summary>
    /// The setter forwards to the parser, which exists only after Awake.
    /// </summary>
    public bool ConnectionFrameCheck
    {
        get { return _connectionFrameCheck; }
        set
        {
            _connectionFrameCheck = value;
            _parser.SetConnectionFrameCheck(value);
        }
    }
    /// <summary>
    /// Counters kept by the parser; zeroed by ResetData and by each data-on request.
    /// </summary>
    public int preframe { get { return _parser.PreviousFrame; } }
    public int FrameCount { get { return _parser.FrameCount; } }
    public int IntervalCount { get { return _parser.IntervalCount; } }

    // ========== 내부 ==========
    private BLEPluginTransport _transport;
    private BLEDataParser _parser;
    private BLEStateMachine _sm;
    /// <summary>
    /// Filled by the parser and drained by OnData; every access locks on the queue itself.
    /// </summary>
    private readonly Queue<short[]> _dataQueue = new Queue<short[]>();
    /// <summary>
    /// Passed to each Parse call; true from a data-on request until data off, InterruptStop or link
    /// loss.
    /// </summary>
    private bool _receiveOn;
    /// <summary>
    /// True during a Recconect_Start attempt: OnTransportDisconnected then reconnects instead of
    /// finishing, and OnTransportSubscribed skips the connect finish event.
    /// </summary>
    private bool _reconnecting;
    /// <summary>
    /// When set, the ReConnect state drops even a healthy subscribed link and connects again.
    /// </summary>
    private bool _reconnectForce;
    /// <summary>
    /// Single-use callbacks: each is taken and cleared before it is invoked, and starting the
    /// opposite operation clears the other.
    /// </summary>
    private UnityEvent _connectFinish;
    private UnityEvent _disconnectFinish;
    /// <summary>
    /// realtimeSinceStartup at which the result LED is switched off; -1 when none is pending.
    /// </summary>
    private float _ledHoldUntil = -1f;

    /// <summary>
    /// The dispatcher and state machine are made before the parser and transport handlers are
    /// attached, because those handlers publish on Events and drive _sm; IsInitialized is set last.
    /// </summary>
    void Awake()
    {
        instance = this;

        // Looks on this object first, then on the object tagged "Server", and only then adds a
        // server here.
        if (asyncServer == null) asyncServer = GetComponent<AsyncServer>();
        if (asyncServer == null)
        {
            GameObject server = GameObject.FindGameObjectWithTag("Server");
            if (server != null) asyncServer = server.GetComponent<AsyncServer>();
        }
        if (asyncServer == null) asyncServer = gameObject.AddComponent<AsyncServer>();
        if (IMU == null)
        {
            GameObject imu = GameObject.FindGameObjectWithTag("IMU");
            if (imu != null) IMU = imu.GetComponent<MPU9250>();
        }

        // 등록된 기기
        UUID_Putter = PlayerPrefs.GetString("UUID_Putter", "");
        Name_Putter = PlayerPrefs.GetString("Name_Putter", "");
        UUID_UniversalClub = PlayerPrefs.GetString("UUID_Universal", "");
        Name_UniversalClub = PlayerPrefs.GetString("Name_Universal", "");

        Events = new BLEEventDispatcher();

        _sm = new BLEStateMachine();
        _sm.OnStateReady += OnStateReady;

        _parser = new BLEDataParser(_dataQueue);
        _parser.OnResponseReceived += OnResponse;
        _parser.OnAddressReceived += OnAddress;
        _parser.OnAddressSet += OnAddress;
        _parser.OnInterruptReceived += IntrAction;
        _parser.OnButtonPressed += OnButton;
        _parser.OnBatteryReceived += OnBattery;
        _parser.OnSaturationDetected += OnSaturation;
        _parser.OnSavePowerRequested += OnSavePower;

        // Hosted on this component, so the transport's connect timeout coroutine runs on it.
        _transport = new BLEPluginTransport(this, ServiceUUID, WriteUUID);
        _transport.OnConnected += OnTransportConnected;
        _transport.OnSubscribed += OnTransportSubscribed;
        _transport.OnDisconnected += OnTransportDisconnected;
        _transport.OnConnectFailed += OnTransportConnectFailed;
        _transport.OnDataReceived += OnData;
        _transport.OnRssiUpdated += OnRssi;
        _sm.IsInitialized = true;
    }

    void Update()
    {
        _sm.Tick(Time.deltaTime);

        // LED 유지 시간이 끝나면 끈다
        if (_ledHoldUntil > 0f && Time.realtimeSinceStartup >= _ledHoldUntil)
        {
            _ledHoldUntil = -1f;
            // The size byte counts the whole PDU, so this three-byte LED command carries 3, and
            // the two-byte ping carries 2.
            Send(new byte[] { CMD_LED, 3, LED_OFF });
        }
    }

    void OnDestroy()
    {
        processing = false;
        // Only a live link or a pending attempt is dropped; an idle transport is left alone.
        if (_transport != null && _transport.IsBusy) _transport.Disconnect();
        if (instance == this) instance = null;
    }

    // ============================================================
    // 상태머신
    // ============================================================

    public void ChangeState(States state, float timeout)
    {
        _sm.SetState((BLEStateMachine.State)state, timeout);
    }

    private void OnStateReady(BLEStateMachine.State state)
    {
        // Performs the action for the state just made ready; outcomes come back through the
        // transport callbacks, not through this method.
        switch (state)
        {
            case BLEStateMachine.State.Scan:
            case BLEStateMachine.State.ScanRSSI:
                // Both scan states start the same transport scan.
                IsWinScanRunning = true;
                _transport.StartScan(OnScanDeviceFound);
                break;

            case BLEStateMachine.State.Connect:
                IsWinConnecting = true;
                _sm.IsTryingConnect = true;
                _transport.Connect(DeviceAddress);
                break;

            case BLEStateMachine.State.Subscribe:
                _transport.Subscribe(DeviceAddress, ServiceUUID, NotifyUUID);
                break;

            case BLEStateMachine.State.Unsubscribe:
                // Data off is sent while the link is still up, since Send drops PDUs once the
                // transport is disconnected; the Disconnect state follows after the 0.1 delay.
                RequestDataOff();
                Subscribed = false;
                _sm.IsSubscribed = false;
                ChangeState(States.Disconnect, 0.1f);
                break;

            case BLEStateMachine.State.Disconnect:
                // A busy transport reports back through OnTransportDisconnected, which finishes;
                // an idle one is finished at once.
                if (_transport.IsBusy) _transport.Disconnect();
                else FinishDisconnect();
                break;

            case BLEStateMachine.State.ReConnect:
                // A subscribed link is kept unless force was asked, and the reconnect counts as
                // successful without touching the link.
                if (_transport.IsConnected && Subscribed && !_reconnectForce)
                {
                    _reconnecting = false;
                    Reconnect_Success = true;
                    _sm.ForceState(BLEStateMachine.State.None);
                }
                else if (_transport.IsBusy)
                {
                    // 끊김 통지(OnTransportDisconnected) 후 다시 연결한다
                    _transport.Disconnect();
                }
                else
                {
                    // Nothing left to drop, so a connect attempt starts straight away.
                    ChangeState(States.Connect, 0.1f);
                }
                break;

            case BLEStateMachine.State.ReStart:
                // StartProcess does nothing if the scan flag is still set.
                _sm.OnRestarting();
                if (_transport.IsBusy) _transport.Disconnect();
                StartProcess();
                break;
        }
    }

    // ============================================================
    // 스캔
    // ============================================================

    /// <summary>스캔 시작. 찾은 기기는 OnWinScanDeviceFound(address, name) 로 알린다.</summary>
    public void StartProcess()
    {
        // Repeat calls are ignored while the flag is set; StopWindowsScan clears it.
        if (IsWinScanRunning) return;
        _sm.IsScanned = false;
        IsWinScanRunning = true;
        ChangeState(States.Scan, 0f);
    }

    public void StopWindowsScan()
    {
        if (!IsWinScanRunning) return;
        IsWinScanRunning = false;
        _transport.StopScan();
        // The machine moves to None only when it reports scanning or waiting, so other states are
        // left as they are.
        if (_sm.IsScanningOrWaiting) _sm.ForceState(BLEStateMachine.State.None);
    }

    private void OnScanDeviceFound(string address, string name)
    {
        // Results arriving after StopWindowsScan are dropped.
        if (!IsWinScanRunning) return;
        _sm.IsScanned = true;
        OnWinScanDeviceFound?.Invoke(address, name);
    }

    private void OnRssi(string address, int rssi)
    {
        RSSI[address] = rssi;
    }

    // ============================================================
    // 연결
    // ============================================================

    /// <summary>기기에 연결. 구독까지 끝나면 finishEvent 를 부른다.</summary>
    public void StartConnect(UnityEvent finishEvent, string name, string address)
    {
        // An empty address is ignored, and the given finish event is then never called.
        if (string.IsNullOrEmpty(address)) return;
        StopWindowsScan();
        _connectFinish = finishEvent;
        // A pending disconnect callback is dropped so it cannot fire after this connect.
        _disconnectFinish = null;
        _reconnecting = false;
        DeviceName = name ?? "";
        DeviceAddress = address;
        _sm.DeviceName = DeviceName;
        _sm.DeviceAddress = DeviceAddress;
        Reconnect_Success = false;
        IsWinConnecting = true;
        ChangeState(States.Connect, 0.1f);
    }

    /// <summary>연결 해제. 끊긴 뒤 finishEvent 를 부른다.</summary>
    public void Disconnect(UnityEvent finishEvent = null)
    {
        _disconnectFinish = finishEvent;
        _connectFinish = null;
        _reconnecting = false;
        _receiveOn = false;
        DataOn = false;
        // With a link or attempt in progress, the Disconnect state tears it down and
        // FinishDisconnect runs from the transport callback; otherwise the finish event fires
        // before this method returns.
        if (_transport.IsBusy)
        {
            ChangeState(States.Disconnect, 0f);
        }
        else
        {
            FinishDisconnect();
        }
    }

    /// <summary>
    /// 같은 기기로 재연결. force 면 연결이 살아 있어도 끊고 다시 붙는다.
    /// 구독까지 다시 끝나면 Reconnect_Success 가 true 가 된다.
    /// </summary>
    public void Recconect_Start(bool force)
    {
        // Cleared first, so a call with no stored address leaves it false.
        Reconnect_Success = false;
        if (string.IsNullOrEmpty(DeviceAddress)) return;
        _reconnecting = true;
        _reconnectForce = force;
        // A reconnect never calls a connect finish event; success shows only in Reconnect_Success.
        _connectFinish = null;
        _sm.OnReconnecting();
        IsWinConnecting = true;
        ChangeState(States.ReConnect, 0.1f);
    }

    private void OnTransportConnected()
    {
        _sm.IsConnected = true;
        // The link alone does not complete a connection; it counts as done only once
        // OnTransportSubscribed runs.
        ChangeState(States.Subscribe, 0.1f);
    }

    private void OnTransportSubscribed()
    {
        Subscribed = true;
        Connected = true;
        IsWinConnecting = false;
        _sm.IsSubscribed = true;
        _sm.IsTryingConnect = false;
        _sm.IsDisconnecting = false;
        connectTickCount = Environment.TickCount;
        RegisterDevice();

        // 클럽 정보 요청
        Send(new byte[] { BLEDataParser.CMD_PING, 2 });

        // The connect finish event fires only for a fresh StartConnect, never after a reconnect.
        bool reconnected = _reconnecting;
        _reconnecting = false;
        Reconnect_Success = true;
        _sm.SetState(BLEStateMachine.State.None);
        Events.Publish_BLEConnected();

        UnityEvent finish = _connectFinish;
        _connectFinish = null;
        if (!reconnected && finish != null) finish.Invoke();
    }

    /// <summary>
    /// Drops the connect finish event without calling it, so callers learn of the failure only
    /// through Events.
    /// </summary>
    private void OnTransportConnectFailed()
    {
        IsWinConnecting = false;
        _reconnecting = false;
        _sm.IsTryingConnect = false;
        _connectFinish = null;
        _sm.SetState(BLEStateMachine.State.None);
        Events.Publish_BLEConnectFailed();
    }

    private void OnTransportDisconnected()
    {
        Connected = false;
        Subscribed = false;
        DataOn = false;
        _receiveOn = false;
        processing = false;
        connectTickCount = -1;
        _sm.OnDisconnected();
        // Tells the server that external data has stopped, whatever the cause of the drop.
        asyncServer.ExternalDataDisconnect();

        // During a reconnect, a lost link is followed by a new connect attempt after the 0.5 delay
        // instead of a finished disconnect.
        if (_reconnecting)
        {
            ChangeState(States.Connect, 0.5f);
            return;
        }
        FinishDisconnect();
    }

    /// <summary>
    /// Shared end of every disconnect path: it resets the machine, publishes, then calls the stored
    /// finish event once.
    /// </summary>
    private void FinishDisconnect()
    {
        bool wasConnecting = IsWinConnecting;
        IsWinConnecting = false;
        _sm.ForceState(BLEStateMachine.State.None);
        Events.Publish_BLEDisconnected();
        UnityEvent finish = _disconnectFinish;
        _disconnectFinish = null;
        finish?.Invoke();
    }

    /// <summary>연결된 기기를 퍼터/클럽으로 등록 (PlayerPrefs 에도 저장)</summary>
    private void RegisterDevice()
    {
        // For example, a name containing "putter" in any letter case fills the putter slot, and
        // any other name replaces the universal club slot.
        bool putter = DeviceName.IndexOf("Putter", StringComparison.OrdinalIgnoreCase) >= 0;
        if (IMU != null) IMU.Putter = putter;
        if (putter)
        {
            UUID_Putter = DeviceAddress;
            Name_Putter = DeviceName;
            PlayerPrefs.SetString("UUID_Putter", UUID_Putter);
            PlayerPrefs.SetString("Name_Putter", Name_Putter);
        }
        else
        {
            UUID_UniversalClub = DeviceAddress;
            Name_UniversalClub = DeviceName;
            PlayerPrefs.SetString("UUID_Universal", UUID_UniversalClub);
            PlayerPrefs.SetString("Name_Universal", Name_UniversalClub);
        }
        // BluetoothID always holds the last subscribed address, whichever slot it went to.
        PlayerPrefs.SetString("BluetoothID", DeviceAddress);
        PlayerPrefs.Save();
    }

    /// <summary>상태머신과 요청 플래그 초기화 (연결은 유지)</summary>
    public void Reset()
    {
        // Keeps the link, but re-seeds the machine's flags from the live transport so later states
        // start from the current link.
        _sm.Reset();
        _sm.IsConnected = _transport.IsConnected;
        _sm.IsSubscribed = Subscribed;
        // The link is treated as going down whenever it is not subscribed.
        _sm.IsDisconnecting = !Subscribed;
        responsed = false;
        Reconnect_Success = false;
        ResetData();
    }

    /// <summary>수신 버퍼와 프레임/포화/어드레스 값 초기화</summary>
    public void ResetData()
    {
        // Locks the same queue that OnData drains, so a clear cannot interleave with a dequeue.
        lock (_dataQueue)
        {
            _dataQueue.Clear();
        }
        asyncServer.ClearQuar();
        _parser.ResetFrameCounters();
        frameCheckStart = false;
        accel_over = false;
        gyro_over = false;
        addressAccelX = 0f;
        addressAccelY = 0f;
        addressAccelZ = 0f;
        interruptCount = 0;
    }

    // ============================================================
    // 요청
    // ============================================================

    public void RequestDataOn() { RequestData(MODE_SWING); }
    /// <summary>퍼팅 전용 ON</summary>
    public void RequestDataOn2() { RequestData(MODE_PUTTING); }
    /// <summary>버튼 모드 ON</summary>
    public void RequestDataOnButton() { RequestData(MODE_BUTTON); }
    public void RequestDataOff() { RequestData(MODE_OFF); }

    private void RequestData(byte mode)
    {
        // 응답 플래그는 요청마다 새로 받는다
        responsed = false;
        if (mode != MODE_OFF)
        {
            // 프레임 카운터는 데이터 ON 마다 새로 센다
            _parser.ResetFrameCounters();
            _receiveOn = true;
        }
        else
        {
            _receiveOn = false;
        }
        // Three-byte PDU of command, size 3 and mode; DataOn is left for OnResponse to set once
        // the firmware replies.
        Send(new byte[] { BLEDataParser.CMD_DATA, 3, mode });
    }

    /// <summary>임팩트 후 조기 해제: 더 받지 않고 데이터 OFF</summary>
    public void InterruptStop()
    {
        // Unlike RequestDataOff, DataOn drops at once and responsed is not cleared.
        _receiveOn = false;
        DataOn = false;
        Send(new byte[] { BLEDataParser.CMD_DATA, 3, MODE_OFF });
    }

    /// <summary>결과 LED: 성공이고 훅이 허락하면 파랑, 아니면 빨강. ResultLedHold 초 동안 유지.</summary>
    public void RequestJudgeLed(bool success)
    {
        // Success with no hook installed gives blue; success with a hook returning false, or any
        // failure, gives red.
        bool blue = success && (ResultLedBlueAllowed == null || ResultLedBlueAllowed());
        Send(new byte[] { CMD_LED, 3, blue ? LED_BLUE : LED_RED });
        // Example: at realtime 10.0 with ResultLedHold 2, the deadline becomes 12.0,
        // ResultLedHoldSeconds reports 0.5 at 11.5, and the first Update at or after 12.0 sends
        // LED_OFF.
        _ledHoldUntil = Time.realtimeSinceStartup + ResultLedHold;
    }

    /// <summary>결과 LED 가 켜져 있는 남은 시간 (초). 그동안 데이터 요청을 미룬다.</summary>
    public float ResultLedHoldSeconds()
    {
        // -1 means no LED is pending; past the deadline, the clamp also gives 0 until Update
        // resets it.
        if (_ledHoldUntil < 0f) return 0f;
        return Mathf.Max(0f, _ledHoldUntil - Time.realtimeSinceStartup);
    }

    private void Send(byte[] pdu)
    {
        // PDUs are dropped without error when no link is up, so callers cannot tell that a send
        // was skipped.
        if (_transport != null && _transport.IsConnected)
            _transport.SendCommand(pdu, false);
    }

    // ============================================================
    // 수신
    // ============================================================

    private void OnData(byte[] bytes)
    {
        // Anything shorter than a command byte and a size byte is ignored, and it does not update
        // lastDataTickCount.
        if (bytes == null || bytes.Length < 2) return;
        lastDataTickCount = Environment.TickCount;

        if (bytes[0] == BLEDataParser.CMD_PING)
        {
            // Ping replies bypass the parser; a DeviceInfo is published only when the server
            // accepts the reply, with a copy of the raw bytes as the device ID.
            asyncServer.NewPing(bytes, bytes.Length);
            if (asyncServer.pingCheck)
            {
                Device = new DeviceInfo
                {
                    ClubSSN = asyncServer.clubSSN,
                    Firmware = asyncServer.firmware,
                    Hand = asyncServer.hand,
                    Shaft = asyncServer.sharft,
                    ClubType = asyncServer.clubType,
                    DeviceID = (byte[])bytes.Clone(),
                };
                Events.Publish_DeviceIdentified(Device);
            }
            return;
        }

        _parser.Parse(bytes, SampleIntervalMs, _receiveOn, Subscribed);
        // Latches on; only ResetData clears it.
        if (_parser.FrameCheckStarted) frameCheckStart = true;

        // 파싱된 샘플을 QtManager 가 읽는 AsyncServer 큐로 넘긴다
        while (true)
        {
            short[] arr;
            // The lock is held only for each dequeue, not while the sample is pushed to the
            // server.
            lock (_dataQueue)
            {
                if (_dataQueue.Count == 0) break;
                arr = _dataQueue.Dequeue();
            }
            // Each short is widened to float one to one, with no scaling here.
            float[] sample = new float[arr.Length];
            for (int i = 0; i < arr.Length; i++) sample[i] = arr[i];
            asyncServer.PushDataFromExternal(sample);
        }
    }

    private void OnResponse(int key)
    {
        responsed = true;
        // A reply carrying MODE_SWING or MODE_BUTTON sets DataOn true, and one carrying MODE_OFF
        // sets it false.
        DataOn = key != MODE_OFF;
        Events.Publish_FirmwareResponded();
    }

    private void OnAddress(short x, short y, short z)
    {
        // Falls back to Res.Accel_4g_Gyro_2000 when QtManager.instance is null, so the stored
        // values then assume that range.
        float scale = QtManager.AccelScale(QtManager.instance != null ? QtManager.instance.res : QtManager.Res.Accel_4g_Gyro_2000);
        addressAccelX = x * scale;
        addressAccelY = y * scale;
        addressAccelZ = z * scale;
        Events.Publish_AddressReceived(addressAccelX, addressAccelY, addressAccelZ);
    }

    /// <summary>인터럽트(스윙 시작) 처리</summary>
    private void IntrAction()
    {
        interruptCount++;
        // The server keeps its own copy of the count, updated on each interrupt.
        asyncServer.interruptCount = interruptCount;
        Events.Publish_InterruptReceived(new InterruptInfo { Source = InterruptInfo.InterruptSource.Impact, KeyNumber = 0 });
    }

    private void OnButton(int key)
    {
        // Flags the key press on the server before publishing it.
        asyncServer.pushedKey = true;
        // 센서 버튼으로 데이터가 멈춤
        if (IMU != null) IMU.buttonStop = true;
        Events.Publish_ButtonPressed(key);
    }

    private void OnBattery(int percent, int charging)
    {
        battery = percent;
        asyncServer.betteryQuantity = percent;
        Events.Publish_BatteryUpdated(percent);
    }

    private void OnSaturation(bool gyroSat, bool accelSat)
    {
        // Only sets flags and never clears them; ResetData does that.
        if (gyroSat) gyro_over = true;
        if (accelSat) accel_over = true;
    }

    /// <summary>기기가 절전에 들어간다: 데이터를 멈추고 연결을 끊는다</summary>
    private void OnSavePower()
    {
        Events.Publish_SavePowerRequested();
        // Publishes first, then runs the normal Disconnect with no finish event.
        Disconnect();
    }
}
