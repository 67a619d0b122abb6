/*
 * Data shapes for a sensor club: device identity and setup, the source of an interrupt (button or
 * impact), swing measurements, and IBLETransport. That interface is the contract for scanning,
 * connecting, subscribing to a characteristic and sending command bytes, with connection events.
 */
using System;

public struct DeviceInfo
{
    public string ClubSSN;
    public int Firmware;
    public int Hand;
    public int Shaft;
    public int ClubType;
    /// <summary>
    /// Copying a DeviceInfo copies only this array reference, so both copies see the same bytes.
    /// </summary>
    public byte[] DeviceID;
}

public struct InterruptInfo
{
    public InterruptInfo.InterruptSource Source;
    public int KeyNumber;

    public enum InterruptSource
    {
        Button,
        Impact,
    }
}

public interface IBLETransport
{
    event Action OnConnected;
    event Action OnDisconnected;
    event Action OnConnectFailed;

    bool IsConnected { get; }
    string ConnectedDeviceId { get; }

    void StartScan(Action<string, string> onDeviceFound);
    void StopScan();
    void Connect(string deviceId);
    void Subscribe(string deviceId, string serviceUuid, string characteristicUuid);
    void SendCommand(byte[] data, bool withResponse = false);
    void Disconnect();
}

public struct SwingResult
{
    public float HeadVelocity;
    public float BallSpeed;
    public float TotalDistance;
    public float CarryDistance;
    public float FaceAngle;
    public float PathAngle;
    public float AttackAngle;
    public float SmashFactor;
    public int ClubType;
    public int Hand;
}
