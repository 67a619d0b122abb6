// Stand-in for the BLE plugin's static API (BluetoothLEHardwareInterface) that BLEScanner and the game's
// BLE transport call. Plain: there is no radio; the one device in the air is the club sensor stand-in
// (ClubSensor.cs). Callbacks arrive on the main thread after the frame they are due in, as a plugin's
// messages do.
using System;
using UnityEngine;

public static class BluetoothLEHardwareInterface
{
    public enum ScanMode
    {
        LowPower = 0,
        Balanced = 1,
        LowLatency = 2,
    }

    public static ScanMode CurrentScanMode { get; private set; } = ScanMode.Balanced;

    public static void Log(string message)
    {
        Debug.Log(message);
    }

    public static void BluetoothScanMode(ScanMode scanMode)
    {
        CurrentScanMode = scanMode;
    }

    /// <summary>Turns the central on; action runs on the next frame.</summary>
    public static void Initialize(bool asCentral, bool asPeripheral, Action action, Action<string> errorAction)
    {
        ClubSensor.After(0f, () => action?.Invoke());
    }

    /// <summary>
    /// Starts a scan. action gets (address, name) once per device per scan; actionAdvertisingInfo, when
    /// given, gets (address, name, rssi, advertising bytes) on every advert (every 0.1 s).
    /// </summary>
    public static void ScanForPeripheralsWithServices(string[] serviceUUIDs, Action<string, string> action,
        Action<string, string, int, byte[]> actionAdvertisingInfo = null, bool rssiOnly = false,
        bool clearPeripheralList = true, int recordType = 0xFF)
    {
        ClubSensor.StartScan(action, actionAdvertisingInfo, rssiOnly);
    }

    public static void StopScan()
    {
        ClubSensor.StopScan();
    }

    /// <summary>
    /// Connects to the device at the address. On success connectAction, then serviceAction and
    /// characteristicAction for each of its characteristics; nothing happens when no device answers
    /// there. disconnectAction runs when the link drops.
    /// </summary>
    public static void ConnectToPeripheral(string address, Action<string> connectAction,
        Action<string, string> serviceAction, Action<string, string, string> characteristicAction,
        Action<string> disconnectAction = null)
    {
        ClubSensor.Connect(address, connectAction, serviceAction, characteristicAction, disconnectAction);
    }

    public static void DisconnectPeripheral(string address, Action<string> action)
    {
        ClubSensor.Disconnect(address, action);
    }

    /// <summary>notificationAction gets (address, characteristic) once subscribed; action gets each notification.</summary>
    public static void SubscribeCharacteristicWithDeviceAddress(string address, string service, string characteristic,
        Action<string, string> notificationAction, Action<string, string, byte[]> action)
    {
        ClubSensor.Subscribe(address, service, characteristic, notificationAction, action);
    }

    public static void UnSubscribeCharacteristic(string address, string service, string characteristic, Action<string> action)
    {
        ClubSensor.Unsubscribe(address, action);
    }

    public static void WriteCharacteristic(string address, string service, string characteristic, byte[] data,
        int length, bool withResponse, Action<string> action)
    {
        byte[] copy = new byte[Math.Min(length, data.Length)];
        Array.Copy(data, copy, copy.Length);
        ClubSensor.Write(address, characteristic, copy, withResponse ? action : null);
    }
}
