/*
 * Finds Bluetooth LE devices and turns each matching advert into a button in a putter list or a
 * universal-club list. On Windows, TryWindowsBLEScan attaches OnWindowsDeviceFound to BLEManager's
 * scan event and starts the scan. Each advert is matched against the saved addresses first and by
 * name second, and AddPeripheral_New drops repeats using a key built from a name category and an
 * address prefix. The scan entry points run the BluetoothLEHardwareInterface callbacks only when
 * TryWindowsBLEScan returns false, which happens only when BLEManager.instance is null. A watchdog
 * in Update disconnects and scans again when a new connection delivers no data within three
 * seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using HutongGames.PlayMaker;
using Lean.Localization;
using UnityEngine.Events;
using TalvaTo.BLEScanManagement;
using UnityEngine.EventSystems;

public class BLEScanner : MonoBehaviour
{
    /// <summary>
    /// Containers for scan result buttons. RemovePeripherals empties PanelScrollContents and
    /// Sub_PanelScrollContents. AddPeripheral moves a registered universal club under
    /// Sub_PanelScrollContents and a registered putter under Sub_PanelScrollContents_putter.
    /// </summary>
    public Transform PanelScrollContents;
    public Transform Sub_PanelScrollContents;
    public Transform Sub_PanelScrollContents_putter;
    /// <summary>
    /// Maps a device address to its listed ScannedBLE item. AddPeripheral and AddPeripheral_New
    /// create it on first use, and both use it to skip an address that is already listed.
    /// </summary>
    private Dictionary<string, ScannedBLE> _peripheralList;
    /// <summary>
    /// OnConnect clears _scanning and sets _connecting. The stop and recovery paths clear
    /// _scanning, and DisconnectCoroutine, the rescan entry points and the release of a stale
    /// ConnectBlock clear _connecting.
    /// </summary>
    private bool _scanning;
    private bool _connecting;
    /// <summary>
    /// Handle of the pending DisconnectCoroutine, kept so OnDisconnect can stop it before it starts
    /// a new one.
    /// </summary>
    private Coroutine _disconnectCoroutine;
    public GameObject CentralPeripheralButtonPrefab;
    public GameObject EmptyButtonPrefab;
    public GameObject StateButtonPrefab;
    public GameObject EmptyButtonUniversal;
    public GameObject EmptyButtonPutter;
    /// <summary>
    /// The FSM that gets the connection-finished event. Awake finds or creates it, and
    /// ConnectionScreenOut sends the event through _fsmEventTarget.
    /// </summary>
    PlayMakerFSM _fsm;
    FsmEventTarget _fsmEventTarget;
    /// <summary>
    /// OnScan and OnScan_firstreturn pass this to BLEManager.Disconnect. Its one listener, added in
    /// Awake, is OnDisconnect.
    /// </summary>
    UnityEvent finishEvent;
    /// <summary>
    /// Reusable buffer for the button label in AddPeripheral. 19 is only the starting capacity, and
    /// a longer name makes it grow.
    /// </summary>
    private StringBuilder presentname = new StringBuilder(19);

    public string[] UUIDs;

    public Transform Putter_Contents;
    public Transform Universal_Contents;

    /// <summary>
    /// Register buttons of the saved devices. AddPeripheral swaps each one for the Button of the
    /// newly created registered item. The scan callbacks make them interactable when the saved
    /// address shows up again.
    /// </summary>
    public Button Putter_registButton;
    public Button Universal_registButton;

    /// <summary>
    /// List items of the saved universal club and putter. AddPeripheral assigns them and pushes
    /// them to the top of their list.
    /// </summary>
    public GameObject Universal_RegistedOBJ;
    public GameObject Putter_RegistedOBJ;

    /// <summary>
    /// Localized status label. Reset_ScanPanel points it at each state button it creates, and
    /// Update and the registered-scan callback write to it.
    /// </summary>
    public LeanLocalizedText StateText;

    /// <summary>
    /// Overlay that ConnectBlock_on shows during a connect attempt. TryWindowsBLEScan hides it
    /// again if it is still active when a fresh scan starts.
    /// </summary>
    public GameObject ConnectBlock;

    public GameObject objectSelected;
    public Button AddButton_Universal;
    public Button AddButton_Putter;

    public Button MENUButton;

    /// <summary>
    /// AddPeripheral_New sets this to true while it places a universal item and sets it back to
    /// false before it returns.
    /// </summary>
    bool subscribe_flag = false;
    /// <summary>
    /// Stays true once the watchdog fires, so Update cannot start a second reconnect.
    /// AutoReconnectCoroutine and OnDisconnect clear it.
    /// </summary>
    bool _watchdogTriggered = false;
    /// <summary>
    /// How long, in milliseconds, a new connection may go without any data before the watchdog in
    /// Update acts.
    /// </summary>
    const long WATCHDOG_MS = 3000L;
    /// <summary>
    /// When true, the mobile scan callbacks return at once and list nothing.
    /// </summary>
    public bool StopProcess = false;
    /// <summary>
    /// Times from Time.realtimeSinceStartup for the current Windows scan. -1 means not set, and
    /// every stop or recovery path writes -1 back.
    /// </summary>
    private float _winScanStartedAt = -1f;
    private float _winLastDeviceFoundAt = -1f;
    private float _winLastTalvaToFoundAt = -1f;
    private float _winLastUiClearAt = -1f;
    private float _winConnectBlockActivatedAt = -1f;
    private const float WIN_SCAN_CLEAR_UI_COOLDOWN_SEC = 0f;
    private const float WIN_CONNECTBLOCK_STALE_SEC = 20f;
    /// <summary>
    /// Maps a stable key from GetWindowsPeripheralStableKey to the address first listed under it.
    /// AddPeripheral_New uses it to drop repeated adverts, and ResolveWindowsConnectAddress uses it
    /// to find the listed address.
    /// </summary>
    private readonly Dictionary<string, string> _winPeripheralKeyToAddress = new Dictionary<string, string>();
    /// <summary>
    /// Lowercase 11-character address prefixes known to belong to putters or to universal clubs.
    /// They are filled from the saved registrations and from classified adverts, and only
    /// OnScan_NewClub clears them.
    /// </summary>
    private readonly HashSet<string> _winKnownPutterPrefixes = new HashSet<string>();
    private readonly HashSet<string> _winKnownUniversalPrefixes = new HashSet<string>();

    /// <summary>
    /// Address and name of the last matching advert OnScan_firstreturn saw. OnConnect_scanned and
    /// the SaveConnectedDeviceID methods read them.
    /// </summary>
    private string Address_;
    private string name_;
    public string tempUUIDstring;
    /// <summary>
    /// Working copy of a Button's Navigation. Navigation is a struct, so each edit must be assigned
    /// back to the button before it takes effect.
    /// </summary>
    private Navigation navigation;

    public bool IsWindowsScanning => _scanning;

    /// <summary>
    /// Creates finishEvent once, with OnDisconnect as its listener. Then it takes the first
    /// PlayMakerFSM in the scene, or adds one to this object if none exists.
    /// </summary>
    void Awake()
    {
        if (finishEvent == null)
        {
            finishEvent = new UnityEvent();
            finishEvent.AddListener(OnDisconnect);
        }

        _fsm = FindObjectOfType<PlayMakerFSM>();
        if (_fsm == null)
        {
            _fsm = gameObject.AddComponent<PlayMakerFSM>();
        }

        _fsmEventTarget = new FsmEventTarget();
        // BroadcastAll with excludeSelf false makes ConnectionScreenOut's event reach every FSM,
        // including the one found above.
        _fsmEventTarget.target = FsmEventTarget.EventTarget.BroadcastAll;
        _fsmEventTarget.excludeSelf = false;
    }

    /// <summary>
    /// Removes the listener added in Awake, so the event cannot call back into a destroyed scanner.
    /// </summary>
    void OnDestroy()
    {
        if (finishEvent != null)
        {
            finishEvent.RemoveAllListeners();
            finishEvent = null;
        }
    }

    // Awake() is enough
    public void Initialize()
    {

    }

    /*
     * IngamePanel / Scan E: Back to the Previous PlayerPref Value -> onclick
     */
    public void OnBack()
    {
        // Clears the lists, and stops a scan that is still running.
        RemovePeripherals();

        // A running Windows scan is also stopped, and StopWindowsScan detaches its advert handler.
        if (_scanning)
        {
            StopWindowsScan();
        }
    }

    // Update is called once per frame
    void Update()
    {
        // The watchdog does nothing after it has fired, or while no connection is live.
        if (_watchdogTriggered) return;
        if (BLEManager.instance == null || !BLEManager.instance.Connected) return;

        // Milliseconds since system start, compared with BLEManager's connect and last-data tick
        // counts.
        long now = Environment.TickCount;
        long connectTick = BLEManager.instance.connectTickCount;
        long lastData = BLEManager.instance.lastDataTickCount;

        // Fires when a connect time exists, no data has come since then, and more than WATCHDOG_MS
        // has passed. Example: connectTick 10000, lastData 9000 and now 13500 give 3500 > 3000, so
        // it fires. With lastData 10200 it would not fire.
        if (connectTick >= 0 && lastData < connectTick && now - connectTick > WATCHDOG_MS)
        {
            _watchdogTriggered = true;
            if (StateText != null)
            {
                var t = StateText.GetComponent<Text>();
                // A fixed message written straight into the Text component, not set through
                // TranslationName.
                if (t != null) t.text = "RSSI가 낮아 연결 자동 재설정합니다.";
            }
            StartCoroutine(AutoReconnectCoroutine());
        }
    }

    /// <summary>
    /// Disconnects, waits 1.5 s of scaled time, then scans for the registered devices again.
    /// _watchdogTriggered stays true during the wait, so Update cannot start a second reconnect.
    /// </summary>
    IEnumerator AutoReconnectCoroutine()
    {
        BLEManager.instance.Disconnect();
        yield return new WaitForSeconds(1.5f);
        _watchdogTriggered = false;
        // OnScan_Registered returns early if a Windows connect is already pending, and otherwise
        // starts a fresh scan.
        OnScan_Registered();
    }

    private void OnEnable()
    {
        
    }

    /// <summary>
    /// Trims the address. Null or empty input gives an empty string.
    /// </summary>
    private static string NormalizeAddress(string address)
    {
        if (string.IsNullOrEmpty(address))
        {
            return string.Empty;
        }

        return address.Trim();
    }

    /// <summary>
    /// Returns the trimmed text after the last '-'. With no dash, or with a dash as the last
    /// character, it returns the whole trimmed address. Examples: "X-11:22" gives "11:22",
    /// "11:22:33" stays "11:22:33", and "ab-" gives "ab-".
    /// </summary>
    private static string ExtractMacSuffix(string address)
    {
        if (string.IsNullOrEmpty(address))
        {
            return string.Empty;
        }

        int lastDash = address.LastIndexOf('-');
        if (lastDash < 0 || lastDash + 1 >= address.Length)
        {
            return address.Trim();
        }

        return address.Substring(lastDash + 1).Trim();
    }

    /// <summary>
    /// Compares two addresses loosely, ignoring case, in three steps: first the whole trimmed
    /// addresses, then the parts after the last dash, then the first 11 characters of those parts.
    /// Example: "A-11:22:33:44:55:66" and "B-11:22:33:44:77:88" fail the first two steps and match
    /// on "11:22:33:44". If either side is empty the result is false.
    /// </summary>
    private static bool AddressMatches(string lhs, string rhs)
    {
        if (string.IsNullOrEmpty(lhs) || string.IsNullOrEmpty(rhs))
        {
            return false;
        }

        string normalizedLhs = NormalizeAddress(lhs);
        string normalizedRhs = NormalizeAddress(rhs);
        if (string.Equals(normalizedLhs, normalizedRhs, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        string suffixLhs = ExtractMacSuffix(normalizedLhs);
        string suffixRhs = ExtractMacSuffix(normalizedRhs);
        if (!string.IsNullOrEmpty(suffixLhs) &&
            !string.IsNullOrEmpty(suffixRhs) &&
            string.Equals(suffixLhs, suffixRhs, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // A suffix shorter than 11 characters is used whole. Two short suffixes therefore match
        // here only if they are equal, which the step before already caught.
        string prefixLhs = suffixLhs.Length >= 11 ? suffixLhs.Substring(0, 11) : suffixLhs;
        string prefixRhs = suffixRhs.Length >= 11 ? suffixRhs.Substring(0, 11) : suffixRhs;
        return !string.IsNullOrEmpty(prefixLhs) &&
               !string.IsNullOrEmpty(prefixRhs) &&
               string.Equals(prefixLhs, prefixRhs, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Display name is the trimmed name plus "-" and the address suffix, e.g. "TalvaTo-WE2" with
    /// "X-11:22" gives "TalvaTo-WE2-11:22". A missing name falls back to "TalvaTo".
    /// </summary>
    private static string BuildWindowsDisplayName(string name, string address)
    {
        string baseName = string.IsNullOrEmpty(name) ? "TalvaTo" : name.Trim();
        string suffix = ExtractMacSuffix(address);
        if (!string.IsNullOrEmpty(suffix))
        {
            return baseName + "-" + suffix;
        }

        return baseName;
    }

    /// <summary>
    /// Key used to collapse repeated adverts of one device. It is a name category plus "|" plus the
    /// first 11 lowercase characters of the address suffix. Example: "TalvaTo-Putter" with
    /// "A-11:22:33:44:55:66" gives "talvato-putter|11:22:33:44". "putter" is tested before
    /// "talvato-we" and "talvato", so any name containing it lands in the putter category.
    /// </summary>
    private static string GetWindowsPeripheralStableKey(string name, string address)
    {
        string normalizedName = string.IsNullOrEmpty(name) ? "talvato" : name.Trim().ToLowerInvariant();
        string nameKey;
        if (normalizedName.Contains("putter"))
        {
            nameKey = "talvato-putter";
        }
        else if (normalizedName.Contains("talvato-we"))
        {
            nameKey = "talvato-we";
        }
        else if (normalizedName.Contains("talvato"))
        {
            nameKey = "talvato";
        }
        else
        {
            nameKey = normalizedName;
        }

        string suffix = ExtractMacSuffix(address).ToLowerInvariant();
        if (suffix.Length >= 11)
        {
            suffix = suffix.Substring(0, 11);
        }

        // With no address suffix the key is the category alone, so every such advert in one
        // category shares a single key.
        if (!string.IsNullOrEmpty(suffix))
        {
            return nameKey + "|" + suffix;
        }

        return nameKey;
    }

    /// <summary>
    /// Returns the first 11 lowercase characters of the address suffix, the form kept in the
    /// known-prefix sets. An empty address gives an empty result.
    /// </summary>
    private static string ExtractPrefixKey(string address)
    {
        string suffix = ExtractMacSuffix(address).ToLowerInvariant();
        if (suffix.Length >= 11)
        {
            suffix = suffix.Substring(0, 11);
        }

        return suffix;
    }

    /// <summary>
    /// Adds the address prefix to the putter set. An empty prefix is skipped, so the set never
    /// holds an empty entry.
    /// </summary>
    private void RememberPutterPrefix(string address)
    {
        string prefix = ExtractPrefixKey(address);
        if (!string.IsNullOrEmpty(prefix))
        {
            _winKnownPutterPrefixes.Add(prefix);
        }
    }

    /// <summary>
    /// Same as RememberPutterPrefix, but adds to the universal set.
    /// </summary>
    private void RememberUniversalPrefix(string address)
    {
        string prefix = ExtractPrefixKey(address);
        if (!string.IsNullOrEmpty(prefix))
        {
            _winKnownUniversalPrefixes.Add(prefix);
        }
    }

    /// <summary>
    /// Gives an address a fixed device name when its prefix is already known. Putters are checked
    /// before universal clubs, so a prefix found in both sets resolves to the putter.
    /// </summary>
    private bool TryResolveKnownTalvaToPrefix(string address, out string resolvedName)
    {
        resolvedName = string.Empty;
        string prefix = ExtractPrefixKey(address);
        if (string.IsNullOrEmpty(prefix))
        {
            return false;
        }

        if (_winKnownPutterPrefixes.Contains(prefix))
        {
            resolvedName = "TalvaTo-Putter";
            return true;
        }

        if (_winKnownUniversalPrefixes.Contains(prefix))
        {
            resolvedName = "TalvaTo-WE2";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Adds the prefixes of the saved putter and universal addresses to the known sets. It prefers
    /// BLEManager's values and falls back to PlayerPrefs when those are empty.
    /// </summary>
    private void SyncKnownTalvaToPrefixesFromSaved()
    {
        if (BLEManager.instance == null)
        {
            return;
        }

        string savedPutter = string.IsNullOrEmpty(BLEManager.instance.UUID_Putter)
            ? PlayerPrefs.GetString("UUID_Putter", "")
            : BLEManager.instance.UUID_Putter;
        string savedUniversal = string.IsNullOrEmpty(BLEManager.instance.UUID_UniversalClub)
            ? PlayerPrefs.GetString("UUID_Universal", "")
            : BLEManager.instance.UUID_UniversalClub;

        RememberPutterPrefix(savedPutter);
        RememberUniversalPrefix(savedUniversal);
    }

    /// <summary>
    /// Picks the address to connect to for an advert, in this order: the address stored under its
    /// stable key, then the first entry whose key ends in the same prefix, then the given address.
    /// Example: with "talvato|11:22:33:44" listed for "A-11:22:33:44:55:66", an advert named
    /// "Other" from "B-11:22:33:44:99:00" misses its own key "other|11:22:33:44". It matches on the
    /// prefix instead, and the listed A address is returned.
    /// </summary>
    public string ResolveWindowsConnectAddress(string name, string address)
    {
        string stableKey = GetWindowsPeripheralStableKey(name, address);
        string mapped;
        if (_winPeripheralKeyToAddress.TryGetValue(stableKey, out mapped) && !string.IsNullOrEmpty(mapped))
        {
            return mapped;
        }

        string prefix = ExtractPrefixKey(address);
        if (!string.IsNullOrEmpty(prefix))
        {
            foreach (var pair in _winPeripheralKeyToAddress)
            {
                if (pair.Key.EndsWith("|" + prefix, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(pair.Value))
                {
                    return pair.Value;
                }
            }
        }

        return address;
    }

    /// <summary>
    /// Starts a Windows scan or keeps the current one. It returns false only when
    /// BLEManager.instance is null, and true on every other path, which tells callers to skip the
    /// mobile scan. With clearUiOnlyIfAlreadyScanning, a running scan keeps going with an empty
    /// panel, and a stuck connect is torn down and replaced by a new scan.
    /// </summary>
    private bool TryWindowsBLEScan(bool clearUiOnlyIfAlreadyScanning = false)
    {
        if (BLEManager.instance == null)
        {
            return false;
        }
        // Refreshes the known prefixes first, so adverts in this scan recognise the saved devices.
        SyncKnownTalvaToPrefixesFromSaved();

        // 이미 BLE 연결이 성공한 상태에서 스캔 패널이 다시 열려도 연결을 끊지 않는다.
        if (_connecting && BLEManager.instance.Connected)
        {
            return true;
        }

        // _scanning 플래그가 남았지만 실제 스캔 스레드는 끝난 경우(비정상 종료 등) 복구
        if (_scanning && !BLEManager.instance.IsWinScanRunning)
        {
            // Scan events are appended with a millisecond timestamp to ble_scan_result.txt in the
            // Editor folder under Application.dataPath.
            BleScanFileLogger.Append(
                Path.Combine(Application.dataPath, "Editor", "ble_scan_result.txt"),
                $"[{DateTime.Now:HH:mm:ss.fff}] TryWindowsBLEScan stale _scanning=true but scan thread stopped -> recover\n");
            // Clearing the flag lets the code fall through to the full restart below.
            _scanning = false;
        }

        if (_scanning)
        {
            if (clearUiOnlyIfAlreadyScanning)
            {
                // 연결/추가 직후 중복 스캔 방지: 패널은 비우되 스캔은 계속 유지
                Reset_ScanPanel();
                _winLastUiClearAt = Time.realtimeSinceStartup;
            }
            BleScanFileLogger.Append(
                Path.Combine(Application.dataPath, "Editor", "ble_scan_result.txt"),
                $"[{DateTime.Now:HH:mm:ss.fff}] TryWindowsBLEScan already scanning (clearUiOnly={clearUiOnlyIfAlreadyScanning})\n");
            return true;
        }
        // A GATT connect that has not reached the transport-connected stage. A default call leaves
        // it alone and returns. A clear-UI call disconnects, resets the scan state and the
        // overlay, and then falls through to start a new scan.
        if (BLEManager.instance.IsWinConnecting && !BLEManager.instance.IsWinTransportConnected)
        {
            if (clearUiOnlyIfAlreadyScanning)
            {
                // 피커 재진입/중복 호출로 connect가 멈춘 경우 복구를 우선한다.
                BleScanFileLogger.Append(
                    Path.Combine(Application.dataPath, "Editor", "ble_scan_result.txt"),
                    $"[{DateTime.Now:HH:mm:ss.fff}] TryWindowsBLEScan refresh during pending connect -> force recover\n");
                try { BLEManager.instance.Disconnect(); } catch { }
                NotifyWindowsScanStoppedExternally();
                _connecting = false;
                if (ConnectBlock != null)
                {
                    ConnectBlock.SetActive(false);
                }
                _winConnectBlockActivatedAt = -1f;
            }
            else
            {
                BleScanFileLogger.Append(
                    Path.Combine(Application.dataPath, "Editor", "ble_scan_result.txt"),
                    $"[{DateTime.Now:HH:mm:ss.fff}] TryWindowsBLEScan GATT connect in progress -> skip\n");
                return true;
            }
        }
        // No connect is pending at this point, so any overlay still showing is hidden and
        // _connecting is cleared before the fresh scan.
        if (ConnectBlock != null && ConnectBlock.activeSelf)
        {
            ConnectBlock.SetActive(false);
            _connecting = false;
            _winConnectBlockActivatedAt = -1f;
            BleScanFileLogger.Append(
                Path.Combine(Application.dataPath, "Editor", "ble_scan_result.txt"),
                $"[{DateTime.Now:HH:mm:ss.fff}] TryWindowsBLEScan stale ConnectBlock released\n");
        }
        // Empties the general lists, both lookup maps and both device containers before the scan
        // starts.
        RemovePeripherals();
        for (int i = 0; i < Universal_Contents.childCount; i++)
        {
            Destroy(Universal_Contents.GetChild(i).gameObject);
        }
        for (int i = 0; i < Putter_Contents.childCount; i++)
        {
            Destroy(Putter_Contents.GetChild(i).gameObject);
        }

        // Removing the handler before adding it keeps exactly one OnWindowsDeviceFound
        // subscription, however many times a scan starts. Removing a handler that is not attached
        // does nothing.
        BLEManager.instance.OnWinScanDeviceFound -= OnWindowsDeviceFound;
        BLEManager.instance.OnWinScanDeviceFound += OnWindowsDeviceFound;
        BleScanFileLogger.Append(
            Path.Combine(Application.dataPath, "Editor", "ble_scan_result.txt"),
            $"[{DateTime.Now:HH:mm:ss.fff}] TryWindowsBLEScan StartProcess\n");
        // Resets the flags and times for the new scan. The found-device times stay at -1 until the
        // first advert arrives.
        _scanning = true;
        _connecting = false;
        _winScanStartedAt = Time.realtimeSinceStartup;
        _winLastDeviceFoundAt = -1f;
        _winLastTalvaToFoundAt = -1f;
        _winLastUiClearAt = -1f;
        BLEManager.instance.StartProcess();
        return true;
    }

    /// <summary>
    /// Handles one Windows advert. It first records the name, then lists the device as a putter or
    /// a universal club. The saved addresses are checked first, the putter before the universal
    /// club, so an unnamed advert from a registered device is still listed. After that, only names
    /// containing "Putter" or "TalvaTo", or equal to "Universal_Club", are listed.
    /// </summary>
    private void OnWindowsDeviceFound(string address, string name)
    {
        string normalizedAddress = NormalizeAddress(address);
        string normalizedName = string.IsNullOrEmpty(name) ? string.Empty : name.Trim();
        // The trimmed address and name go to ClubFirmwareStatus before any filtering, so every
        // advert is noted, including the ones dropped below.
        TalvaTo.ClubFirmware.ClubFirmwareStatus.NoteName(normalizedAddress, normalizedName);
        _winLastDeviceFoundAt = Time.realtimeSinceStartup;
        // The prefixes are synced again on each advert, so a registration saved after the scan
        // started is still recognised.
        SyncKnownTalvaToPrefixesFromSaved();
        BleScanFileLogger.Append(
            Path.Combine(Application.dataPath, "Editor", "ble_scan_result.txt"),
            $"[{DateTime.Now:HH:mm:ss.fff}] OnWindowsDeviceFound: {normalizedName} ({normalizedAddress})\n");

        // 저장된 UUID가 있으면 이름 없는 BLE 광고도 주소 우선으로 매칭한다.
        string savedPutter = string.Empty;
        string savedUniversal = string.Empty;
        if (BLEManager.instance != null)
        {
            savedPutter = string.IsNullOrEmpty(BLEManager.instance.UUID_Putter)
                ? PlayerPrefs.GetString("UUID_Putter", "")
                : BLEManager.instance.UUID_Putter;
            savedUniversal = string.IsNullOrEmpty(BLEManager.instance.UUID_UniversalClub)
                ? PlayerPrefs.GetString("UUID_Universal", "")
                : BLEManager.instance.UUID_UniversalClub;

            // AddressMatches is used here, so an address that differs only before the last dash,
            // or only after the first 11 characters of its suffix, still counts as the saved
            // device.
            if (AddressMatches(normalizedAddress, savedPutter))
            {
                RememberPutterPrefix(normalizedAddress);
                _winLastTalvaToFoundAt = Time.realtimeSinceStartup;
                // The saved putter is always listed as "TalvaTo-Putter" and the saved universal
                // club as "TalvaTo-WE2", whatever name the advert carries.
                AddPeripheral_New("TalvaTo-Putter", normalizedAddress);
                return;
            }
            if (AddressMatches(normalizedAddress, savedUniversal))
            {
                RememberUniversalPrefix(normalizedAddress);
                _winLastTalvaToFoundAt = Time.realtimeSinceStartup;
                AddPeripheral_New("TalvaTo-WE2", normalizedAddress);
                return;
            }
        }

        // Past this point only named TalvaTo adverts are listed. Unnamed, unregistered devices
        // are dropped.
        if (string.IsNullOrEmpty(normalizedName))
        {
            return;
        }

        // The putter names are tested first, and any name containing "Putter" counts as a putter.
        // All of them are listed under the single name "TalvaTo-Putter".
        if (normalizedName.Equals("TalvaTo-Test", StringComparison.OrdinalIgnoreCase)
            || normalizedName.Equals("TalvaTo", StringComparison.OrdinalIgnoreCase)
            || normalizedName.Equals("TalvaTo-Putter", StringComparison.OrdinalIgnoreCase)
            || normalizedName.IndexOf("Putter", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            RememberPutterPrefix(normalizedAddress);
            _winLastTalvaToFoundAt = Time.realtimeSinceStartup;
            AddPeripheral_New("TalvaTo-Putter", normalizedAddress);
        }
        else if (normalizedName.Equals("TalvaTo-Club", StringComparison.OrdinalIgnoreCase)
                 || normalizedName.Equals("Universal_Club", StringComparison.OrdinalIgnoreCase)
                 || normalizedName.Equals("TalvaTo_AIClub", StringComparison.OrdinalIgnoreCase)
                 || normalizedName.Equals("TalvaTo_ProClub", StringComparison.OrdinalIgnoreCase)
                 || normalizedName.Equals("TalvaTo_Olleh", StringComparison.OrdinalIgnoreCase)
                 || normalizedName.Equals("TalvaTo-AIX", StringComparison.OrdinalIgnoreCase)
                 || normalizedName.Equals("TalvaTo-WE1", StringComparison.OrdinalIgnoreCase)
                 || normalizedName.Equals("TalvaTo-WE2", StringComparison.OrdinalIgnoreCase)
                 || normalizedName.IndexOf("TalvaTo-WE", StringComparison.OrdinalIgnoreCase) >= 0
                 || normalizedName.IndexOf("TalvaTo", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            // The last two tests make any remaining name containing "TalvaTo" a universal club,
            // listed under its own advertised name.
            RememberUniversalPrefix(normalizedAddress);
            _winLastTalvaToFoundAt = Time.realtimeSinceStartup;
            AddPeripheral_New(normalizedName, normalizedAddress);
        }
    }

    /// <summary>
    /// Resets only this scanner's scan flag and times, without calling BLEManager. Callers use it
    /// right after BLEManager.Disconnect or StopWindowsScan.
    /// </summary>
    public void NotifyWindowsScanStoppedExternally()
    {
        _scanning = false;
        _winScanStartedAt = -1f;
        _winLastDeviceFoundAt = -1f;
        _winLastTalvaToFoundAt = -1f;
        _winLastUiClearAt = -1f;
        _winConnectBlockActivatedAt = -1f;
    }

    /// <summary>
    /// Resets the same state as NotifyWindowsScanStoppedExternally, then detaches the advert
    /// handler before it asks BLEManager to stop, so this scanner gets no more adverts.
    /// </summary>
    private void StopWindowsScan()
    {
        _scanning = false;
        _winScanStartedAt = -1f;
        _winLastDeviceFoundAt = -1f;
        _winLastTalvaToFoundAt = -1f;
        _winLastUiClearAt = -1f;
        _winConnectBlockActivatedAt = -1f;
        if (BLEManager.instance != null)
        {
            BLEManager.instance.OnWinScanDeviceFound -= OnWindowsDeviceFound;
            BLEManager.instance.StopWindowsScan();
        }
    }

    /*
     * IngamePanel / Scan D: Start Scan(on Connection Button 1) -> onclick
     */
    public void OnScan_WhileConnect()
    {
        if (TryWindowsBLEScan())
        {
            return;
        }

        if (GameObject.FindGameObjectWithTag("Bluetooth") != null && BLEManager.instance != null)
        {
            try
            {
                // Mobile path. It switches to low-latency mode, rebuilds the panel from the saved
                // devices, stops any running scan and sets BLEManager to state None, then scans
                // again.
                BluetoothLEHardwareInterface.BluetoothScanMode(BluetoothLEHardwareInterface.ScanMode.LowLatency);
                Reset_ScanPanel();
                BluetoothLEHardwareInterface.StopScan();
                BLEManager.instance.ChangeState(BLEManager.States.None, 0.1f);
                // The first callback lists the matching names. An advert whose address equals the
                // saved address is not listed again; instead its existing register button, and
                // that button's FSM, are enabled. The second callback stores the latest RSSI per
                // address in BLEManager.RSSI, but only for adverts that carry data.
                BluetoothLEHardwareInterface.ScanForPeripheralsWithServices(null, (address, name) =>
                {
                    if (StopProcess == true) // Stop BLE Scan button pressed
                    {
                        StopProcess = true;
                        return;
                    }
                    if (name == "TalvaTo-Test" || name == "TalvaTo" || name == "TalvaTo-Putter")
                    {
                        if (address.Equals(BLEManager.instance.UUID_Putter))
                        {
                            Putter_registButton.interactable = true;
                            PlayMakerFSM PlayMakerFSM = Putter_registButton.gameObject.GetComponent<PlayMakerFSM>();
                            if (PlayMakerFSM != null)
                                PlayMakerFSM.enabled = true;
                        }
                        else
                            AddPeripheral_New("TalvaTo-Putter", address);
                    }
                    else if (name == "TalvaTo-Club" || name == "Universal_Club" || name == "TalvaTo_AIClub" || name == "TalvaTo_ProClub" || name == "TalvaTo_Olleh" || name == "TalvaTo-AIX" || name == "TalvaTo-WE1" || name == "TalvaTo-WE2")
                    {
                        if (address.Equals(BLEManager.instance.UUID_UniversalClub))
                        {
                            Universal_registButton.interactable = true;
                            PlayMakerFSM PlayMakerFSM = Universal_registButton.gameObject.GetComponent<PlayMakerFSM>();
                            if (PlayMakerFSM != null)
                                PlayMakerFSM.enabled = true;

                        }

                        else
                            AddPeripheral_New(name, address);
                    }
                }, (address, name, rssi, advertisingInfo) =>
                {
                    if (advertisingInfo != null)
                    {
                        if (Debug.isDebugBuild)
                            BluetoothLEHardwareInterface.Log(string.Format("Device: {0} RSSI: {1} Data Length: {2} Bytes: {3}", name, rssi, advertisingInfo.Length, BytesToString(advertisingInfo)));

                        if (BLEManager.instance.RSSI.ContainsKey(address))
                        {
                            BLEManager.instance.RSSI[address] = rssi;
                        }
                        else
                        {
                            BLEManager.instance.RSSI.Add(address, rssi);
                        }
                    }

                }
                , false, true, 0xFF);   // Allow duplicates to allow RSSI update
            }
            catch (Exception e)
            {
                // If starting the scan fails, BLEManager goes to state None and the scanner is
                // marked as not scanning.
                BLEManager.instance.ChangeState(BLEManager.States.None, 0.5f);
                _scanning = false;
            }
        }
    }

    /*
     * IngamePanel / Scan A: Start Scan(on Connection Button 1) -> onclick
     */
    public void OnScan()
    {
        if (TryWindowsBLEScan())
        {
            return;
        }

        if (GameObject.FindGameObjectWithTag("Bluetooth") != null && BLEManager.instance != null)
        {
            try
            {
                // Works as a toggle. While connecting, it clears the saved BluetoothID and
                // disconnects, and finishEvent then runs OnDisconnect. While scanning, it stops
                // the scan. Otherwise it clears the lists and starts a scan.
                if (_connecting == true)
                {
                    PlayerPrefs.SetString("BluetoothID", "");
                    BLEManager.instance.DeviceAddress = "";
                    BLEManager.instance.Disconnect(finishEvent);
                }
                else if (_scanning == true)
                {
                    BluetoothLEHardwareInterface.StopScan();
                    BLEManager.instance.ChangeState(BLEManager.States.None, 0.1f);
                    _scanning = false;
                }
                else
                {
                    RemovePeripherals();
                    BluetoothLEHardwareInterface.StopScan();
                    BLEManager.instance.ChangeState(BLEManager.States.None, 0.1f);
                    _scanning = true;
                    // Search All
                    BluetoothLEHardwareInterface.ScanForPeripheralsWithServices(null, (address, name) =>
                    {
                        // Uses AddPeripheral, which checks only the address and moves only the
                        // registered devices, and lists every putter name as "TalvaTo-Putter".
                        if (name == "TalvaTo-Test" || name == "TalvaTo" || name == "TalvaTo-Putter")
                            AddPeripheral("TalvaTo-Putter", address);
                        else if (name == "TalvaTo-Club" || name == "Universal_Club" || name == "TalvaTo_AIClub" || name == "TalvaTo_ProClub" || name == "TalvaTo_Olleh" || name == "TalvaTo-AIX" || name == "TalvaTo-WE1" || name == "TalvaTo-WE2")
                            AddPeripheral(name, address);

                    }, (address, name, rssi, advertisingInfo) =>
                    {
                        if (advertisingInfo != null)
                        {
                            if (Debug.isDebugBuild)
                                BluetoothLEHardwareInterface.Log(string.Format("Device: {0} RSSI: {1} Data Length: {2} Bytes: {3}", name, rssi, advertisingInfo.Length, BytesToString(advertisingInfo)));
                        }

                        // Unlike the other scans, this stores the RSSI for every advert, with or
                        // without advertising data.
                        if (BLEManager.instance.RSSI.ContainsKey(address))
                        {
                            BLEManager.instance.RSSI[address] = rssi;
                        }
                        else
                        {
                            BLEManager.instance.RSSI.Add(address, rssi);
                        }

                    }
                    , false, true, 0xFF);   // Allow duplicates to allow RSSI update
                }
            }
            catch (Exception e)
            {
                BLEManager.instance.ChangeState(BLEManager.States.None, 0.5f);
                _scanning = false;
            }
        }
    }

    /// <summary>
    /// Empties DisplayText, which starts out as "none".
    /// </summary>
    public void SetDisplayText()
    {
        DisplayText = "";
    }

    public string DisplayText = "none";
    public void OnScan_firstreturn()
    {
        if (TryWindowsBLEScan())
        {
            return;
        }

        if (GameObject.FindGameObjectWithTag("Bluetooth") != null && BLEManager.instance != null)
        {
            try
            {
                // Uses the same connecting and scanning toggle as OnScan.
                if (_connecting == true)
                {
                    PlayerPrefs.SetString("BluetoothID", "");
                    BLEManager.instance.DeviceAddress = "";
                    BLEManager.instance.Disconnect(finishEvent);
                }
                else if (_scanning == true)
                {
                    BluetoothLEHardwareInterface.StopScan();
                    BLEManager.instance.ChangeState(BLEManager.States.None, 0.1f);
                    _scanning = false;
                }
                else
                {
                    // A scan started here lists nothing. Each matching advert overwrites Address_,
                    // name_ and DisplayText, so they end up holding the last one seen. Example: a
                    // putter at address X sets DisplayText to "PUTTER-X".
                    BluetoothLEHardwareInterface.ScanForPeripheralsWithServices(null, (address, name) =>
                    {
                        if (name == "TalvaTo-Test" || name == "TalvaTo" || name == "TalvaTo-Putter")
                        {
                            Address_ = address;
                            name_ = name;
                            DisplayText = "PUTTER-" + address;
                        }
                        else if (name == "TalvaTo-Club" || name == "Universal_Club" || name == "TalvaTo_AIClub" || name == "TalvaTo_ProClub" || name == "TalvaTo_Olleh" || name == "TalvaTo-AIX" || name == "TalvaTo-WE1" || name == "TalvaTo-WE2")
                        {
                            Address_ = address;
                            name_ = name;
                            DisplayText = "UNIVERSAL_CLUB-" + address;
                        }
                    }, (address, name, rssi, advertisingInfo) =>
                    {
                        if (advertisingInfo != null)
                        {
                            if (Debug.isDebugBuild)
                                BluetoothLEHardwareInterface.Log(string.Format("Device: {0} RSSI: {1} Data Length: {2} Bytes: {3}", name, rssi, advertisingInfo.Length, BytesToString(advertisingInfo)));
                        }

                        if (BLEManager.instance.RSSI.ContainsKey(address))
                        {
                            BLEManager.instance.RSSI[address] = rssi;
                        }
                        else
                        {
                            BLEManager.instance.RSSI.Add(address, rssi);
                        }

                    }
                    , false, true, 0xFF);   // Allow duplicates to allow RSSI update
                }
            }
            catch (Exception e)
            {
                BLEManager.instance.ChangeState(BLEManager.States.None, 0.5f);
                _scanning = false;
            }
        }
    }

    /// <summary>
    /// Connects to the device that OnScan_firstreturn stored. The local finishEvent hides the field
    /// of the same name and carries OnConnect, not OnDisconnect. The mobile scan is stopped and
    /// BLEManager is reset before StartConnect.
    /// </summary>
    public void OnConnect_scanned()
    {
        var finishEvent = new UnityEvent();
        finishEvent.AddListener(OnConnect);

        if (BLEManager.instance != null)
        {
            BluetoothLEHardwareInterface.StopScan();
            BLEManager.instance.Reset();
            BLEManager.instance.StartConnect(finishEvent, name_, Address_);
        }
    }

    /*
     * IngamePanel / Scan B
     */
    public void OnScan_Registered()
    {
        // Rescan entry point. It leaves a pending Windows connect alone and keeps a connected,
        // subscribed transport. It tears down a transport that is connected but not subscribed,
        // then clears the connect state and starts a scan.
        if (BLEManager.instance != null && BLEManager.instance.IsWinConnecting)
        {
            BleScanFileLogger.Append(
                Path.Combine(Application.dataPath, "Editor", "ble_scan_result.txt"),
                $"[{DateTime.Now:HH:mm:ss.fff}] OnScan_Registered connect in progress -> skip rescan\n");
            return;
        }

        if (BLEManager.instance != null && BLEManager.instance.IsWinTransportConnected)
        {
            if (!BLEManager.instance.Subscribed)
            {
                BleScanFileLogger.Append(
                    Path.Combine(Application.dataPath, "Editor", "ble_scan_result.txt"),
                    $"[{DateTime.Now:HH:mm:ss.fff}] OnScan_Registered stale connected flag -> recover\n");
                // Errors from Disconnect are ignored so that the recovery still finishes.
                try { BLEManager.instance.Disconnect(); } catch { }
                NotifyWindowsScanStoppedExternally();
            }
            else
            {
                // 연결이 확립된 상태면 스캔/재연결 시도로 끊지 않는다.
                BleScanFileLogger.Append(
                    Path.Combine(Application.dataPath, "Editor", "ble_scan_result.txt"),
                    $"[{DateTime.Now:HH:mm:ss.fff}] OnScan_Registered already connected -> keep transport\n");
                return;
            }
        }

        // 이전 Connect 요청이 남아 있어도 스캔 패널은 다시 열어 준다.
        _connecting = false;
        ConnectBlock?.SetActive(false);
        _winConnectBlockActivatedAt = -1f;

        BleScanFileLogger.Append(
            Path.Combine(Application.dataPath, "Editor", "ble_scan_result.txt"),
            $"[{DateTime.Now:HH:mm:ss.fff}] OnScan_Registered call TryWindowsBLEScan\n");
        if (TryWindowsBLEScan())
        {
            return;
        }

        if (GameObject.FindGameObjectWithTag("Bluetooth") != null && BLEManager.instance != null)
        {
            try
            {
                // 일반 스캔 패널 진입 시 이전에 저장된 항목 잔상이 섞이지 않도록 리셋
                Reset_ScanPanel();

                // OS already set state as SCANNING
                BluetoothLEHardwareInterface.ScanForPeripheralsWithServices(null, (address, name) =>
                {
                    if (StopProcess == true) // Stop BLE Scan button pressed
                    {
                        StopProcess = true;
                        return;
                    }
                    if (name == "TalvaTo-Test" || name == "TalvaTo" || name == "TalvaTo-Putter")
                    {
                        // The saved putter is not listed again; its register button and that
                        // button's FSM are enabled instead.
                        if (address.Equals(BLEManager.instance.UUID_Putter))
                        {
                            Putter_registButton.interactable = true;
                            PlayMakerFSM PlayMakerFSM = Putter_registButton.gameObject.GetComponent<PlayMakerFSM>();
                            if (PlayMakerFSM != null)
                                PlayMakerFSM.enabled = true;
                        }
                        else
                            AddPeripheral_New("TalvaTo-Putter", address);
                    }
                    else if (name == "TalvaTo-Club" || name == "Universal_Club" || name == "TalvaTo_AIClub" || name == "TalvaTo_ProClub" || name == "TalvaTo_Olleh" || name == "TalvaTo-AIX" || name == "TalvaTo-WE1" || name == "TalvaTo-WE2")
                    {
                        if (address.Equals(BLEManager.instance.UUID_UniversalClub))
                        {
                            Universal_registButton.interactable = true;
                            PlayMakerFSM PlayMakerFSM = Universal_registButton.gameObject.GetComponent<PlayMakerFSM>();
                            if (PlayMakerFSM != null)
                                PlayMakerFSM.enabled = true;

                            // Set Navigation
                            navigation = AddButton_Universal.navigation;
                            navigation.selectOnDown = Universal_registButton;
                            AddButton_Universal.navigation = navigation; //apply

                            navigation = AddButton_Putter.navigation;
                            navigation.selectOnUp = Universal_registButton;
                            AddButton_Putter.navigation = navigation;
                            // The label of the registered club is set to an orange color once the
                            // club is seen.
                            if (Universal_RegistedOBJ != null && Universal_RegistedOBJ.transform.childCount > 0)
                                Universal_RegistedOBJ.transform.GetChild(0).GetComponent<Text>().color = new Color(1f, 0.5f, 0f, 1f);

                            var sb = Universal_RegistedOBJ != null ? Universal_RegistedOBJ.GetComponent<ScannedBLE>() : null;
                            if (sb != null) sb.Onclick();  // button color의 변경
                            // Switches the status label to the ble_waiting3 translation entry.
                            StateText.TranslationName = "ble_waiting3";
                        }
                    }
                }, (address, name, rssi, advertisingInfo) =>
                {
                    if (advertisingInfo != null)
                    {
                        if (Debug.isDebugBuild)
                            BluetoothLEHardwareInterface.Log(string.Format("Device: {0} RSSI: {1} Data Length: {2} Bytes: {3}", name, rssi, advertisingInfo.Length, BytesToString(advertisingInfo)));

                        if (BLEManager.instance.RSSI.ContainsKey(address))
                        {
                            BLEManager.instance.RSSI[address] = rssi;
                        }
                        else
                        {
                            BLEManager.instance.RSSI.Add(address, rssi);
                        }
                    }

                }
                , false, true, 0xFF);   // Allow duplicates to allow RSSI update
            }
            catch (Exception e)
            {
                BLEManager.instance.ChangeState(BLEManager.States.None, 0.5f);
                _scanning = false;
            }
        }
    }

    /*
     * IngamePanel / Scan F
     */
    public void OnScan_NewClub()
    {
        // Forgets both registrations everywhere they are kept: PlayerPrefs, BLEManager, the prefix
        // sets and the key map. Then it stops any Windows scan or connection and starts a new scan
        // on an empty panel.
        if (BLEManager.instance != null)
        {
            // 저장된 클럽/퍼터 등록 정보를 초기화
            PlayerPrefs.SetString("UUID_Universal", "");
            PlayerPrefs.SetString("Name_Universal", "");
            PlayerPrefs.SetString("UUID_Putter", "");
            PlayerPrefs.SetString("Name_Putter", "");
            PlayerPrefs.Save();

            BLEManager.instance.UUID_UniversalClub = "";
            BLEManager.instance.Name_UniversalClub = "";
            BLEManager.instance.UUID_Putter = "";
            BLEManager.instance.Name_Putter = "";
            _winKnownUniversalPrefixes.Clear();
            _winKnownPutterPrefixes.Clear();
            _winPeripheralKeyToAddress.Clear();

            // Errors from stopping or disconnecting are ignored so the reset still finishes.
            try { BLEManager.instance.StopWindowsScan(); } catch { }
            if (BLEManager.instance.IsWinTransportConnected || BLEManager.instance.IsWinConnecting)
            {
                try { BLEManager.instance.Disconnect(); } catch { }
            }
        }
        NotifyWindowsScanStoppedExternally();
        _connecting = false;
        ConnectBlock?.SetActive(false);
        _winConnectBlockActivatedAt = -1f;

        // _scanning is already false here, so this always starts a fresh Windows scan. The
        // clear-UI flag matters only if a connect is still pending, which is then torn down.
        if (TryWindowsBLEScan(clearUiOnlyIfAlreadyScanning: true))
        {
            return;
        }

        if (GameObject.FindGameObjectWithTag("Bluetooth") != null && BLEManager.instance != null)
        {
            try
            {
                BluetoothLEHardwareInterface.ScanForPeripheralsWithServices(null, (address, name) =>
                {
                    if (StopProcess == true) // Stop BLE Scan button pressed
                    {
                        StopProcess = true;
                        return;
                    }
                    if (name == "TalvaTo-Test" || name == "TalvaTo" || name == "TalvaTo-Putter")
                    {
                        if (address.Equals(BLEManager.instance.UUID_Putter))
                        {
                            Putter_registButton.interactable = true;
                            PlayMakerFSM PlayMakerFSM = Putter_registButton.gameObject.GetComponent<PlayMakerFSM>();
                            if (PlayMakerFSM != null)
                                PlayMakerFSM.enabled = true;
                        }
                        else
                            AddPeripheral_New("TalvaTo-Putter", address);
                    }
                    else if (name == "TalvaTo-Club" || name == "Universal_Club" || name == "TalvaTo_AIClub" || name == "TalvaTo_ProClub" || name == "TalvaTo_Olleh" || name == "TalvaTo-AIX" || name == "TalvaTo-WE1" || name == "TalvaTo-WE2")
                    {
                        // When the universal list holds exactly two children and the second is
                        // named ScannedBLE_TEXT, that placeholder is removed once a club shows up.
                        if (Universal_Contents.childCount == 2 && Universal_Contents.GetChild(1).gameObject.name.Contains("ScannedBLE_TEXT"))
                            Destroy(Universal_Contents.GetChild(1).gameObject);

                        // Connected & Subscribed?
                        if (address.Equals(BLEManager.instance.UUID_UniversalClub))
                        {
                            Universal_registButton.interactable = true;
                            PlayMakerFSM PlayMakerFSM = Universal_registButton.gameObject.GetComponent<PlayMakerFSM>();
                            if (PlayMakerFSM != null)
                                PlayMakerFSM.enabled = true;
                            Universal_RegistedOBJ.transform.GetChild(0).GetComponent<Text>().color = new Color(1f, 0.5f, 0f, 1f);
                        }

                        else
                        {
                            AddPeripheral_New(name, address);
                            if (Universal_RegistedOBJ != null)
                                Universal_RegistedOBJ.transform.SetAsFirstSibling();
                        }

                        // Set Navigation
                        Button temp1 = null,
                               temp2 = null,
                               temp3 = null;
                        // Rebuilds up and down navigation through the universal list. The top
                        // usable item links up to AddButton_Universal, each later item links to
                        // the one above it, and the last links down to AddButton_Putter. Every
                        // item also links left to MENUButton. Child 0 heads the chain only if it
                        // is interactable; otherwise child 1 does.
                        for (int i = 0; i < Universal_Contents.childCount; i++)
                        {
                            if (i == 0) // Registed UUID (first one)
                            {
                                temp3 = Universal_Contents.GetChild(i).GetComponent<Button>();
                                if (temp3.interactable == true) // when all is displayed in blue, we do not know whether it is registered or whether it is connected yet.
                                {
                                    // Top and Bottom
                                    navigation = AddButton_Universal.navigation;
                                    navigation.selectOnDown = temp3;
                                    navigation.selectOnLeft = MENUButton;
                                    AddButton_Universal.navigation = navigation; //apply
                                    navigation = temp3.navigation;
                                    navigation.selectOnUp = AddButton_Universal;
                                    navigation.selectOnLeft = MENUButton;
                                    temp3.navigation = navigation;   //apply
                                    temp2 = temp3;
                                }
                            }
                            else if (temp2 == null) // No Registed UUID (left top)
                            {
                                temp3 = Universal_Contents.GetChild(i).GetComponent<Button>();
                                // Top and Bottom
                                navigation = AddButton_Universal.navigation;
                                navigation.selectOnDown = temp3;
                                navigation.selectOnLeft = MENUButton;
                                AddButton_Universal.navigation = navigation; //apply
                                navigation = temp3.navigation;
                                navigation.selectOnUp = AddButton_Universal;
                                navigation.selectOnLeft = MENUButton;
                                temp3.navigation = navigation;   //apply
                                temp2 = temp3;
                            }
                            else
                            {
                                temp3 = Universal_Contents.GetChild(i).GetComponent<Button>();
                                // Top and Bottom
                                navigation = temp1.navigation;
                                navigation.selectOnDown = temp3;
                                navigation.selectOnLeft = MENUButton;
                                temp1.navigation = navigation;
                                navigation = temp3.navigation;
                                navigation.selectOnUp = temp1;
                                navigation.selectOnLeft = MENUButton;
                                temp3.navigation = navigation;   //apply
                            }
                            // temp1 always ends on the last child, which the block after the loop
                            // links to AddButton_Putter.
                            temp1 = Universal_Contents.GetChild(i).GetComponent<Button>();
                        }

                        // to prevent Putter_registButton navigation getting confused
                        navigation = AddButton_Putter.navigation;
                        navigation.selectOnUp = temp1;
                        navigation.selectOnLeft = MENUButton;
                        AddButton_Putter.navigation = navigation;
                        navigation = temp1.navigation;
                        navigation.selectOnDown = AddButton_Putter;
                        navigation.selectOnLeft = MENUButton;
                        temp1.navigation = navigation;
                    }
                }, (address, name, rssi, advertisingInfo) =>
                {
                    if (advertisingInfo != null)
                    {
                        if (Debug.isDebugBuild)
                            BluetoothLEHardwareInterface.Log(string.Format("Device: {0} RSSI: {1} Data Length: {2} Bytes: {3}", name, rssi, advertisingInfo.Length, BytesToString(advertisingInfo)));

                        if (BLEManager.instance.RSSI.ContainsKey(address))
                        {
                            BLEManager.instance.RSSI[address] = rssi;
                        }
                        else
                        {
                            BLEManager.instance.RSSI.Add(address, rssi);
                        }
                    }

                }
                , false, true, 0xFF);   // Allow duplicates to allow RSSI update
            }
            catch (Exception e)
            {
                BLEManager.instance.ChangeState(BLEManager.States.None, 0.5f);
                _scanning = false;
            }
        }
    }

    /// <summary>
    /// Stores the name and address picked by OnScan_firstreturn in PlayerPrefs as the putter
    /// registration. The club version below does the same under the Universal keys.
    /// </summary>
    public void SaveConnectedDeviceID_FirstConnect_putter()
    {
        PlayerPrefs.SetString("Name_Putter", name_);
        PlayerPrefs.SetString("UUID_Putter", Address_);
    }

    public void SaveConnectedDeviceID_FirstConnect_club()
    {
        PlayerPrefs.SetString("Name_Universal", name_);
        PlayerPrefs.SetString("UUID_Universal", Address_);
    }

    /// <summary>
    /// Stops only the BluetoothLEHardwareInterface scan. It does not touch the Windows scan or
    /// _scanning.
    /// </summary>
    public void StopScan()
    {
        BluetoothLEHardwareInterface.StopScan();
    }

    /*
     *  Remove CentralBluetooth
     */
    public void RemovePeripherals()
    {
        // Destroy takes effect at the end of the frame, so the children stay in place during the
        // loop and each index stays valid.
        for (int i = 0; i < PanelScrollContents.childCount; i++)
        {
            Destroy(PanelScrollContents.GetChild(i).gameObject); // to destroy Panelscrollcontents child (CentralPeripheralButton)
        }

        for (int i = 0; i < Sub_PanelScrollContents.childCount; i++)
        {
            Destroy(Sub_PanelScrollContents.GetChild(i).gameObject);
        }

        if (_peripheralList != null)
        {
            _peripheralList.Clear();
        }
        // The key map is cleared together with _peripheralList, so keys pointing at removed items
        // cannot block new entries.
        _winPeripheralKeyToAddress.Clear();
    }

    /// <summary>
    /// Adds one button per address, for the mobile OnScan and for Reset_ScanPanel's saved devices.
    /// Only an address equal to a saved address in BLEManager is moved into a
    /// Sub_PanelScrollContents list. That item turns child 3 off and child 2 on, and becomes the
    /// registered object and button.
    /// </summary>
    private void AddPeripheral(string name, string address)
    {
        if (_peripheralList == null) _peripheralList = new Dictionary<string, ScannedBLE>();

        if (!_peripheralList.ContainsKey(address))
        {
            //Scan된 항목을 놓을 Prefab을 할당 해줌
            var go = Instantiate(CentralPeripheralButtonPrefab);
            var item = go.GetComponent<ScannedBLE>();
         
            if (item.TextName != null)
            {
                presentname.Remove(0, presentname.Length);
                presentname.Append(name);
                item.TextName.text = presentname.ToString();
            }
            item.bluetoothName = name;
            if (item.TextAddress != null) item.TextAddress.text = address;
            item.bluetoothAddress = address;
            item.scanner = this; //scan Controller로 data 전환하기

            //saved 항목 처리 
            if (name.Contains("TalvaTo-Putter") || BLEManager.instance.UUID_Putter.Equals(address))
            {
                if (BLEManager.instance.UUID_Putter.Equals(address))
                {
                    Putter_RegistedOBJ = go;
                    Putter_registButton = go.GetComponent<Button>();
                    Putter_RegistedOBJ.transform.GetChild(3).gameObject.SetActive(false);
                    Putter_RegistedOBJ.transform.GetChild(2).gameObject.SetActive(true);
                    go.transform.SetParent(Sub_PanelScrollContents_putter);
                    go.transform.SetAsFirstSibling();
                }
            }
            else
            {
                if (BLEManager.instance.UUID_UniversalClub.Equals(address))
                {
                    Universal_RegistedOBJ = go;
                    Universal_registButton = go.GetComponent<Button>();
                    Universal_RegistedOBJ.transform.GetChild(3).gameObject.SetActive(false);
                    Universal_RegistedOBJ.transform.GetChild(2).gameObject.SetActive(true);
                    go.transform.SetParent(Sub_PanelScrollContents);
                    go.transform.SetAsFirstSibling(); // 맨 위로 올려 보내기
                }
            }

            // The item goes into _peripheralList only when a registered object of either kind
            // exists, possibly one set by an earlier call. The registered objects are pushed back
            // to the top each time.
            if (Universal_RegistedOBJ != null)
            {
                _peripheralList[address] = item;
                Universal_RegistedOBJ.transform.SetAsFirstSibling(); // 맨 위로 올려 보내기
            }
            if (Putter_RegistedOBJ != null)
            {
                _peripheralList[address] = item;
                Putter_RegistedOBJ.transform.SetAsFirstSibling();
            }

        }
    }

    /// <summary>
    /// Windows listing. It creates one button per stable key and per address. An item whose name is
    /// exactly "TalvaTo-Putter" (case-sensitive) goes first in Putter_Contents; any other item goes
    /// first in Universal_Contents. The newest device therefore sits on top.
    /// </summary>
    private void AddPeripheral_New(string name, string address)
    {
        if (_peripheralList == null) _peripheralList = new Dictionary<string, ScannedBLE>();

        string stableKey = GetWindowsPeripheralStableKey(name, address);
        // If the key still points at a listed address, this category and prefix are already shown,
        // so the advert is dropped. Example: "TalvaTo" from "A-11:22:33:44:55:66" and then from
        // "B-11:22:33:44:77:88" both give "talvato|11:22:33:44", so only the first is listed. A
        // key whose address is no longer listed is removed, and the advert is added again.
        if (_winPeripheralKeyToAddress.TryGetValue(stableKey, out string existingAddress))
        {
            if (_peripheralList.TryGetValue(existingAddress, out _))
            {
                return;
            }

            _winPeripheralKeyToAddress.Remove(stableKey);
        }

        if (!_peripheralList.ContainsKey(address))
        {
            //Scan된 항목을 놓을 Prefab을 할당 해줌
            var go = Instantiate(CentralPeripheralButtonPrefab);
            var item = go.GetComponent<ScannedBLE>();

            if (item.TextName != null)
            {
                // bluetoothName takes the label text, which includes the address suffix, so it can
                // differ from the name used for the key. Without a label the plain name is kept.
                item.TextName.text = BuildWindowsDisplayName(name, address);
                item.bluetoothName = item.TextName.text;
            }
            else
            {
                item.bluetoothName = name;
            }

            if (item.TextAddress != null) item.TextAddress.text = address;
            item.bluetoothAddress = address;
            item.scanner = this; //(프리팹에 할당된 Controller로 data 전환하기

            // 스캔된 항목을 UI에 배치.
            if (name.Equals("TalvaTo-Putter"))
            {
                go.transform.SetParent(Putter_Contents);        //add to Putter_Contents
                go.transform.SetAsFirstSibling();
                // SetParent keeps the world scale by default, so the local scale is set back to 1
                // under the layout.
                go.transform.localScale = new Vector3(1f, 1f, 1f);
            }
            else
            {
                go.transform.SetParent(Universal_Contents);     //add to Universal_Contents
                go.transform.SetAsFirstSibling();
                go.transform.localScale = new Vector3(1f, 1f, 1f);
                subscribe_flag = true;
            }

            _peripheralList[address] = item;
            // The key is stored only after the item is listed. The check above therefore needs
            // both maps cleared together, as RemovePeripherals and Reset_ScanPanel do.
            _winPeripheralKeyToAddress[stableKey] = address;
            subscribe_flag = false;

        }
    }

    /// <summary>
    /// Rebuilds the scan panel from saved data only. It empties all four device containers and both
    /// maps, then re-adds the saved universal club and putter from PlayerPrefs through
    /// AddPeripheral. It disables their register buttons and creates a state button for each under
    /// Sub_PanelScrollContents, pointing StateText at it. With both saved, StateText ends on the
    /// putter's button.
    /// </summary>
    public void Reset_ScanPanel()
    {
        // 1) 스캔 패널 잔상 제거 (목록은 스캔/연결 결과로만 채운다)
        for (int i = 0; i < Sub_PanelScrollContents.childCount; i++)
        {
            Destroy(Sub_PanelScrollContents.GetChild(i).gameObject);
        }
        for (int i = 0; i < Sub_PanelScrollContents_putter.childCount; i++)
        {
            Destroy(Sub_PanelScrollContents_putter.GetChild(i).gameObject);
        }
        for (int i = 0; i < Universal_Contents.childCount; i++)
        {
            Destroy(Universal_Contents.GetChild(i).gameObject);
        }
        for (int i = 0; i < Putter_Contents.childCount; i++)
        {
            Destroy(Putter_Contents.GetChild(i).gameObject);
        }
        if (_peripheralList != null)
        {
            _peripheralList.Clear();
        }
        _winPeripheralKeyToAddress.Clear();

        // 2) Connect 패널 목록은 PlayerPrefs의 저장된 UUID 값만으로 갱신한다.
        tempUUIDstring = PlayerPrefs.GetString("UUID_Universal", "");
        if (tempUUIDstring != "")
        {
            AddPeripheral(PlayerPrefs.GetString("Name_Universal", ""), tempUUIDstring);
            // This needs AddPeripheral to have set Universal_RegistedOBJ and
            // Universal_registButton, which it does when BLEManager's saved universal address
            // equals the PlayerPrefs value.
            Universal_registButton.interactable = false;
            Universal_RegistedOBJ.transform.localScale = new Vector3(1f, 1f, 1f);
            StateText = Instantiate(StateButtonPrefab, Sub_PanelScrollContents).transform.GetChild(0).GetComponent<LeanLocalizedText>();
        }
        tempUUIDstring = PlayerPrefs.GetString("UUID_Putter", "");
        if (tempUUIDstring != "")
        {
            AddPeripheral(PlayerPrefs.GetString("Name_Putter", ""), tempUUIDstring);
            Putter_registButton.interactable = false;
            Putter_RegistedOBJ.transform.localScale = new Vector3(1f, 1f, 1f);
            StateText = Instantiate(StateButtonPrefab, Sub_PanelScrollContents).transform.GetChild(0).GetComponent<LeanLocalizedText>();
        }

        // When connected, the registered entry of the connected kind gets the parsed #12b05c label
        // color: the putter if IMU.Putter is set, the universal club otherwise.
        if (BLEManager.instance.Connected)
        {
            Color hexCol;
            if (UnityEngine.ColorUtility.TryParseHtmlString("#12b05c", out hexCol))
            {
                if (BLEManager.instance.IMU.Putter)
                    Putter_RegistedOBJ.transform.GetChild(0).GetComponent<Text>().color = hexCol;
                else
                    Universal_RegistedOBJ.transform.GetChild(0).GetComponent<Text>().color = hexCol;
            }
        }

        // 스캔 패널 기본 네비게이션
        navigation = AddButton_Universal.navigation;
        navigation.selectOnDown = AddButton_Putter;
        AddButton_Universal.navigation = navigation;

        navigation = AddButton_Putter.navigation;
        navigation.selectOnUp = AddButton_Universal;
        AddButton_Putter.navigation = navigation;
    }

    /// <summary>
    /// Writes each byte as two uppercase hex digits with no separator. Example: {0x0A, 0xFF} gives
    /// "0AFF"; an empty array gives "".
    /// </summary>
    protected string BytesToString(byte[] bytes)
    {
        string result = "";
        foreach(byte b in bytes)
        {
            result += b.ToString("X2");
        }
        return result;
    }

    /// <summary>
    /// Runs when a connect finishes. It fires the connection-finished FSM event, then marks the
    /// scanner as connecting, not scanning. TryWindowsBLEScan reads this to keep a live connection
    /// open.
    /// </summary>
    public void OnConnect()
    {
        BleScanFileLogger.Append(
            Path.Combine(Application.dataPath, "Editor", "ble_scan_result.txt"),
            $"[{DateTime.Now:HH:mm:ss.fff}] BLEScanner.OnConnect() 진입\n");
        ConnectionScreenOut();

        _scanning = false;
        _connecting = true;
        _winConnectBlockActivatedAt = -1f;
    }

    public string eventConnectionFinish = "BLEScanner / Connection Screen Out";
    /// <summary>
    /// Sends eventConnectionFinish to every FSM through _fsmEventTarget, looking the FSM up again
    /// if the cached one is missing. Both steps are logged to the same file as the scan events.
    /// </summary>
    public void ConnectionScreenOut()
    {
        string fsmInfo = _fsm != null ? $"{_fsm.gameObject.name}/{_fsm.FsmName}" : "null";
        BleScanFileLogger.Append(
            Path.Combine(Application.dataPath, "Editor", "ble_scan_result.txt"),
            $"[{DateTime.Now:HH:mm:ss.fff}] ConnectionScreenOut() ? fsm={fsmInfo}, event={eventConnectionFinish}\n");

        if (_fsm != null)
        {
            _fsm.Fsm.Event(_fsmEventTarget, eventConnectionFinish);
        }
        else
        {
            _fsm = FindObjectOfType<PlayMakerFSM>();
            _fsm.Fsm.Event(_fsmEventTarget, eventConnectionFinish);
        }

        BleScanFileLogger.Append(
            Path.Combine(Application.dataPath, "Editor", "ble_scan_result.txt"),
            $"[{DateTime.Now:HH:mm:ss.fff}] ConnectionScreenOut() FSM 이벤트 전송 완료\n");
    }

    /// <summary>
    /// Clears _connecting 0.1 s after a disconnect.
    /// </summary>
    private IEnumerator DisconnectCoroutine()
    {
        yield return new WaitForSeconds(0.1f);
        _connecting = false;
    }

    private IEnumerator ResetCoroutine()
    {
        yield return new WaitForSeconds(3f);
    }

    /// <summary>
    /// The listener on finishEvent. It re-arms the watchdog and restarts the delayed _connecting
    /// reset, stopping any earlier one so that only one is pending.
    /// </summary>
    public void OnDisconnect()
    {
        _watchdogTriggered = false;
        _winConnectBlockActivatedAt = -1f;

        if (_disconnectCoroutine != null)
            StopCoroutine(_disconnectCoroutine);
        _disconnectCoroutine = StartCoroutine(DisconnectCoroutine());
    }

    /// <summary>
    /// Shows the overlay and records when it appeared. The stop and recovery paths reset that time
    /// to -1.
    /// </summary>
    public void ConnectBlock_on()
    {
        ConnectBlock.SetActive(true);
        _winConnectBlockActivatedAt = Time.realtimeSinceStartup;
    }

    public void SetButtonSelected()
    {
        //Set this GameObject as selected
        EventSystem.current.SetSelectedGameObject(objectSelected);
    }
}
