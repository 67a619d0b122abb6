/*
 * Wraps the BLE plugin for BLEManager: scan, connect, subscribe and write calls go to
 * BluetoothLEHardwareInterface, and the plugin callbacks are turned into this class's events. Each
 * Connect starts a new attempt number, and every callback captured with an older number is
 * ignored, so an abandoned attempt cannot raise events. _linkDown records whether a link or
 * attempt exists, and it guards LinkDown so that OnDisconnected fires once per link.
 */
using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// IBLETransport 구현 — BLE 플러그인(BluetoothLEHardwareInterface) 위에서 스캔/연결/구독/쓰기를 한다.
/// BLEManager 가 만들어 쓴다. 플러그인 콜백은 메인 스레드에서 온다.
/// 연결은 ConnectTimeout 초 안에 응답이 없으면 실패(OnConnectFailed)로 끝낸다.
/// </summary>
public class BLEPluginTransport : IBLETransport
{
    public event Action OnConnected;
    public event Action OnDisconnected;
    public event Action OnConnectFailed;

    /// <summary>구독 완료</summary>
    public event Action OnSubscribed;
    /// <summary>알림(notify) 수신 PDU</summary>
    public event Action<byte[]> OnDataReceived;
    /// <summary>광고 수신 시 RSSI (address, rssi)</summary>
    public event Action<string, int> OnRssiUpdated;

    public bool IsConnected { get; private set; }
    public string ConnectedDeviceId { get; private set; }
    public bool IsInitialized { get; private set; }

    /// <summary>
    /// Real-time seconds, so the game's time scale does not stretch the wait.
    /// </summary>
    public float ConnectTimeout = 5f;

    private readonly MonoBehaviour _host;
    private readonly string _serviceUuid;
    private readonly string _writeUuid;
    private string _pendingDevice;
    /// <summary>
    /// Attempt counter; Connect and a timed-out attempt bump it, which invalidates every older
    /// callback.
    /// </summary>
    private int _connectSeq;
    /// <summary>
    /// Starts true, so IsBusy is false and Disconnect does nothing before the first Connect.
    /// </summary>
    private bool _linkDown = true;

    public BLEPluginTransport(MonoBehaviour host, string serviceUuid, string writeUuid)
    {
        _host = host;
        _serviceUuid = serviceUuid;
        _writeUuid = writeUuid;
        BluetoothLEHardwareInterface.Initialize(true, false, () => IsInitialized = true,
            error => Debug.LogError("[BLE] Initialize: " + error));
    }

    public void StartScan(Action<string, string> onDeviceFound)
    {
        BluetoothLEHardwareInterface.BluetoothScanMode(BluetoothLEHardwareInterface.ScanMode.LowLatency);
        BluetoothLEHardwareInterface.ScanForPeripheralsWithServices(null,
            (address, name) => onDeviceFound?.Invoke(address, name),
            (address, name, rssi, advertisingInfo) => OnRssiUpdated?.Invoke(address, rssi),
            false, false, 0xFF);
    }

    public void StopScan()
    {
        BluetoothLEHardwareInterface.StopScan();
    }

    public void Connect(string deviceId)
    {
        _pendingDevice = deviceId;
        _linkDown = false;
        int seq = ++_connectSeq;
        BluetoothLEHardwareInterface.ConnectToPeripheral(deviceId,
            address =>
            {
                if (seq != _connectSeq) return;
                IsConnected = true;
                ConnectedDeviceId = address;
                OnConnected?.Invoke();
            },
            null,
            null,
            address =>
            {
                if (seq == _connectSeq) LinkDown();
            });
        // Without an active host, no timeout is scheduled and an unanswered attempt stays pending.
        if (_host != null && _host.isActiveAndEnabled)
            _host.StartCoroutine(ConnectTimeoutCheck(seq));
    }

    IEnumerator ConnectTimeoutCheck(int seq)
    {
        yield return new WaitForSecondsRealtime(ConnectTimeout);
        // Stops if a newer attempt began, the link came up, or the link already went down.
        if (seq != _connectSeq || IsConnected || _linkDown) yield break;
        // 응답 없는 연결 시도는 취소하고 실패로 알린다.
        _connectSeq++;
        // Marks the link down directly instead of through LinkDown, so this path ends with
        // OnConnectFailed and not OnDisconnected.
        _linkDown = true;
        BluetoothLEHardwareInterface.DisconnectPeripheral(_pendingDevice, null);
        OnConnectFailed?.Invoke();
    }

    public void Subscribe(string deviceId, string serviceUuid, string characteristicUuid)
    {
        // Uses the current attempt number without bumping it, so the subscription's callbacks stop
        // once a newer attempt or a timeout bumps it.
        int seq = _connectSeq;
        BluetoothLEHardwareInterface.SubscribeCharacteristicWithDeviceAddress(deviceId, serviceUuid, characteristicUuid,
            (address, characteristic) =>
            {
                if (seq == _connectSeq) OnSubscribed?.Invoke();
            },
            (address, characteristic, bytes) =>
            {
                if (seq == _connectSeq) OnDataReceived?.Invoke(bytes);
            });
    }

    public void SendCommand(byte[] data, bool withResponse = false)
    {
        if (!IsConnected || data == null) return;
        BluetoothLEHardwareInterface.WriteCharacteristic(ConnectedDeviceId, _serviceUuid, _writeUuid, data, data.Length, withResponse, null);
    }

    public void Disconnect()
    {
        // Falls back to the pending address so that an unanswered attempt can be cancelled too.
        string device = IsConnected ? ConnectedDeviceId : _pendingDevice;
        if (string.IsNullOrEmpty(device) || _linkDown) return;
        int seq = _connectSeq;
        BluetoothLEHardwareInterface.DisconnectPeripheral(device, address =>
        {
            if (seq == _connectSeq) LinkDown();
        });
    }

    private void LinkDown()
    {
        // Runs once per link; a repeated drop or disconnect callback is ignored.
        if (_linkDown) return;
        _linkDown = true;
        IsConnected = false;
        ConnectedDeviceId = null;
        OnDisconnected?.Invoke();
    }

    /// <summary>연결 중이거나 연결 시도 중이면 true</summary>
    public bool IsBusy => !_linkDown;
}
