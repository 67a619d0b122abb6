/*
 * Runs the device-readiness checks behind a settings panel. Start reads PlayerPrefs to decide
 * whether the last saved video timestamp is within seven days and whether this is the first
 * launch, then calls CheckList. CheckList requests the version once per process, appends trace
 * lines to a log file and starts a registered-device scan on the BLEScanner, unless BLEManager
 * reports IsWinConnecting, a scan is already running or the scanner's ConnectBlock is showing. The
 * open* methods query Bluetooth, GPS and runtime permissions through JNI or the
 * AndroidRuntimePermissions plugin, mark each row with the check or X sprite, and open the
 * matching system settings screen when something is off. The static isTv flag, copied from
 * debugTVBool, makes these Android calls return early and makes a pause quit the app.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Firebase.Auth;
using Firebase.Database;
using System.Net.NetworkInformation;
using UnityEngine.Networking;
using Lean.Localization;
using System.Text;
using Firebase.Storage;

/// <summary>설정 패널의 기기 연결·권한 체크를 한 곳에 모은 매니저.</summary>
public class SettingCheckList : MonoBehaviour
{
    /// <summary>
    /// Captured once in Start, so DateTimeSave stores the time this component started, not the time
    /// of the save call.
    /// </summary>
    public DateTime NowDateTime;
    public DateTime DeviceDateTime;

    /// <summary>
    /// True only when a saved timestamp exists and is no more than seven days older than
    /// NowDateTime.
    /// </summary>
    public bool VideoUIFlag;
    static string DateTimeKEY = "savedDatetime";
    public bool FirstRun;
    public bool FirstRun_Tutorial;
    static string FirstRunKEY = "FirstRun";

    public FbManager fbManagerForVersion;

    /// <summary>
    /// Starts true. openBluetooth and openLocation set it to false when their service is off, and
    /// the Android confirm button reads it through UpdateAndroidConfirm and
    /// OnAndroidConfirmBlocked.
    /// </summary>
    bool result_ = true;
    public Image BleImage;
    public Image LocationImage;
    public Image LocationPermissionImage;
    public Image noLocationPermissionImage;
    public Image BleImage_ios;
    public Image PermissionImage_ios;
    public Image BluetoothImage_ios;
    [Header("다른 블루투스 연결 체크 (비워도 동작에는 지장 없음)")] public Image OtherBtImage;
    public Image OtherBtImage_ios;

    public bool otherBluetooth = false;

    public Image Qr_Title;
    public Image Qr_Help;
    public Image Qr_Shop;

    public GameObject QRLink_title;
    public GameObject QRLink_help;
    public GameObject QRLink_shop;

    private Sprite Qr_Mobile;

    public Sprite Qr_Kr;
    public Sprite Qr_En;
    public Sprite Qr_Jp;
    public Sprite Qr_Tv;
    //시작 시 기기 연결 확인
    public Sprite CheckImage;
    public Sprite XImage;

    //안드로이드 버전 독립형(permission x)
    private AndroidRuntimePermissions.Permission permissionResult;
    private AndroidRuntimePermissions.Permission permissionResult2;

    /// <summary>
    /// Set by openBluetooth. location follows GPS state in openLocation, and permissions is set to
    /// true by either permission method when its permission is granted.
    /// </summary>
    public bool bluetooth;
    public bool location;
    public bool permissions;

    bool deny = false;
    bool deny2 = false;

    public GameObject devicecheckPanel;
    public GameObject AndroidPanel;
    public GameObject Location;
    public GameObject noLocation;
    // 아이폰에서 연결 확인을 눌러 ConnectUI가 열렸는지 추적
    bool panelOpenedForConnect_ = false;

    public GameObject iOSPanel;

    public GameObject TvTap;

    public GameObject PointingVideo;

    public GameObject CouponTap;

    private BLEManager blemanager_;

    public LeanLocalizedText TitleAd;
    public LeanLocalizedText ShopAd;

    string androidSDK;

    Transform connectWindow_ ;  // ConnectUI 창을 한 번만 찾음 (FindObjectsOfTypeAll 대신)
    float connectFindNext_;     // 아직 못 찾았을 때 다시 찾는 시각
    /// <summary>
    /// Reads the shared static isTv. Because it calls .Value, it throws InvalidOperationException
    /// if isTv is ever null.
    /// </summary>
    public bool isTV
    {
        get
        {
            return isTv.Value;
        }
    }
    public void Start()
    {
        NowDateTime = DateTime.Now;
        string temp = PlayerPrefs.GetString(DateTimeKEY, "");
        // An empty string means no timestamp was ever saved, and that case leaves VideoUIFlag
        // false.
        if (temp.Equals("") == false)
        {
            // For example, if the saved time is day 1, the threshold is day 8. A start on day 5
            // keeps the flag true, while a start on day 9 gives a negative comparison and clears
            // it.
            if (DateTime.Compare(DateTime.Parse(temp).AddDays(7), NowDateTime) < 0)
            {
                VideoUIFlag = false;
            }
            else
            {
                VideoUIFlag = true;
            }
        }
        else
        {
            VideoUIFlag = false;
        }
        // The -1 default is returned only when the key has never been written. Writing 1 makes
        // FirstRun and FirstRun_Tutorial true on the very first launch only.
        if (PlayerPrefs.GetInt(FirstRunKEY, -1) == -1)
        {
            FirstRun = true;
            FirstRun_Tutorial = true;
            PlayerPrefs.SetInt(FirstRunKEY, 1);
        }
        // The first device check runs after the flags are set, so CheckList sees FirstRun already
        // decided.
        CheckList();
    }

    /// <summary>마지막 영상 재생 날짜를 PlayerPrefs에 저장한다.</summary>
    public void DateTimeSave()
    {
        // The value is written with DateTime.ToString, so it must stay in a form that
        // DateTime.Parse in Start can read back.
        PlayerPrefs.SetString(DateTimeKEY, NowDateTime.ToString());
    }



    /// <summary>ConnectUI가 현재 화면에 열려 있는지 확인한다.</summary>
    bool ConnectWindowOpen
    {
        get
        {
            // While the window is not cached, the lookup is throttled to once every 0.25 s of
            // unscaled time. For example, a miss at 10.0 s means the next try cannot happen before
            // 10.25 s, even when several calls arrive in the same frame.
            if (connectWindow_ == null && Time.unscaledTime >= connectFindNext_)
            {
                connectFindNext_ = Time.unscaledTime + 0.25f; 
                GameObject uiManager = GameObject.Find("UIManager");
                if (uiManager != null)
                    connectWindow_ = uiManager.transform.Find("Popup/ConnectUI");
            }
            // activeInHierarchy is used so the window also counts as closed when a parent such as
            // Popup is inactive.
            return connectWindow_ != null && connectWindow_.gameObject.activeInHierarchy;
        }
    }
    /// <summary>
    /// Public read-only view of the same cached and throttled lookup.
    /// </summary>
    public bool IsConnectWindowOpen
    {
        get { return ConnectWindowOpen; }
    }

    /// <summary>아이폰 연결 확인 후 ConnectUI가 닫히면 설정 창도 닫는다.</summary>
    void Update()
    {
        // Nothing is tracked unless panelOpenedForConnect_ is set, so this Update costs one check
        // per frame otherwise.
        if (!panelOpenedForConnect_) return;
        // devicecheckPanel 이 닫히면 추적 불필요
        if (devicecheckPanel == null || !devicecheckPanel.activeSelf)
        {
            panelOpenedForConnect_ = false;
            return;
        }
        // ConnectUI(신호세기) 창이 닫히면 설정 창도 닫기
        if (!ConnectWindowOpen)
        {
            // ConnectWindowOpen also reports false while ConnectUI has not been found, so the
            // panel is hidden in that case as well.
            devicecheckPanel.SetActive(false);
            panelOpenedForConnect_ = false;
        }
    }

    /// <summary>TV 기기는 백그라운드 진입 시 앱을 종료한다.</summary>
    void OnApplicationPause(bool pauseStatus)
    {
        // A pause on a TV device quits the app instead of leaving it in the background. On other
        // devices a pause does nothing here.
        if (isTv.Value == true)
        {
            if (pauseStatus)
            {
                Application.Quit();
            }
        }
    }
    // 인게임에서 돌아왔을때 다시 체크하기 위해 호출
    void OnApplicationFocus(bool focus)
    {
        
        // Runs on both focus gain and focus loss, but only once checkOver is true.
        if (checkOver)
        {
            CheckList();
        }
    }
    static readonly Vector2 ANDROID_OK_POS = new Vector2(0f, -246f);
    /// <summary>안드로이드 설정 창의 확인 버튼 상태를 점검 결과에 맞춰 갱신한다.</summary>
    void UpdateAndroidConfirm()
    {
        // Without the Android panel there is no confirm button to update.
        if (AndroidPanel == null) return;
        // Passes the current result_ together with OnAndroidConfirmBlocked, which acts as the
        // handler for a press while the checks have not passed.
        IosDeviceCheckConfirm.SetReady(
            AndroidPanel,
            result_,
            OnAndroidConfirmBlocked);
        // Hint index 2 is the one that OnAndroidConfirmBlocked shows, so a passing result removes
        // it.
        if (result_)
            DeviceCheckOtherBtTap.HideIosHint(AndroidPanel, 2);
    }

    /// <summary>준비되지 않은 상태에서 확인 버튼을 눌렀을 때 동작을 처리한다.</summary>
    void OnAndroidConfirmBlocked()
    {
        // The checks are re-run first so the hint reflects the latest result_, and not the one
        // from when the button was set up.
        CheckList();
        if (result_)
            return;
        DeviceCheckOtherBtTap.ShowIosHint(AndroidPanel, 2);
    }
    public void CheckList()
    {
        // Re-syncs the static TV flag from the inspector value on every check, so any other
        // assignment to isTv lasts only until the next call.
        isTv = debugTVBool;
        // 버전 정보는 BLE 검색 전에 한 번만 요청
        if (!_winVersionChecked && fbManagerForVersion != null)
        {
            // The flag is static, so the version request is sent at most once per process, even
            // across several instances or scene loads.
            _winVersionChecked = true;
            fbManagerForVersion.GetVersion();
        }

        // Every call appends to ble_scan_result.txt under the project's Editor folder, whether or
        // not a scan starts.
        string logFilePath = System.IO.Path.Combine(Application.dataPath, "Editor", "ble_scan_result.txt");
        BleScanFileLogger.Append(logFilePath, $"[{DateTime.Now:HH:mm:ss.fff}] CheckList() Windows 분기 진입\n");
        // Only IsWinConnecting gates this early return. Connected and IsWinTransportConnected
        // appear only in the log text.
        if (BLEManager.instance != null && BLEManager.instance.IsWinConnecting)
        {
            BleScanFileLogger.Append(logFilePath, $"[{DateTime.Now:HH:mm:ss.fff}] CheckList() 스킵 → 이미 연결됨(Connected={BLEManager.instance.Connected}) 또는 연결 중(IsWinConnecting={BLEManager.instance.IsWinConnecting}) 또는 Transport연결(IsWinTransportConnected={BLEManager.instance.IsWinTransportConnected})\n");
            return;
        }

        BLEScanner bleScanner = FindObjectOfType<BLEScanner>();
        if (bleScanner != null)
        {
            // An active ConnectBlock means a connection is pending, and starting a scan then is
            // skipped.
            if (bleScanner.ConnectBlock != null && bleScanner.ConnectBlock.activeSelf)
            {
                BleScanFileLogger.Append(logFilePath, $"[{DateTime.Now:HH:mm:ss.fff}] CheckList() 스킵 → ConnectBlock 활성화 중 (연결 대기 중)\n");
                return;
            }
            // Both the scanner and the manager must report a running scan before a repeat call is
            // blocked. If only one reports it, a new scan is still started.
            if (bleScanner.IsWindowsScanning && BLEManager.instance != null && BLEManager.instance.IsWinScanRunning)
            {
                BleScanFileLogger.Append(logFilePath, $"[{DateTime.Now:HH:mm:ss.fff}] CheckList() 스킵 ? 이미 스캔 중이므로 재호출 차단\n");
                return;
            }
            BleScanFileLogger.Append(logFilePath, $"[{DateTime.Now:HH:mm:ss.fff}] BLEScanner 발견 → OnScan_Registered() 직접 호출\n");
            // This is the point where CheckList hands control to the scanner. The BLEScanner is
            // searched for again on each call.
            bleScanner.OnScan_Registered();
        }
        else
        {
            BleScanFileLogger.Append(logFilePath, $"[{DateTime.Now:HH:mm:ss.fff}] BLEScanner 없음 → FindObjectOfType 실패\n");
        }
    }

    /// <summary>Android 체크 행의 표시 항목과 줄 간격을 상태에 맞춰 갱신한다.</summary>
    public void ApplyAndroidRows(bool needLocation)
    {
        if (AndroidPanel == null) return;

        // Each status image sits inside its row, so the row to show, hide or move is the image's
        // parent.
        Transform locationRow = LocationImage != null ? LocationImage.transform.parent : null;
        Transform bleRow      = BleImage      != null ? BleImage.transform.parent      : null;
        Transform otherRow    = OtherBtImage  != null ? OtherBtImage.transform.parent   : null;
        Transform btNotice    = AndroidPanel.transform.Find("OtherBt Notice");

        // Only direct children named exactly "Line" are collected, in hierarchy order. That order
        // decides which Y value each divider receives.
        List<Transform> lines = new List<Transform>();
        foreach (Transform ch in AndroidPanel.transform)
            if (ch.name == "Line") lines.Add(ch);

        // The location row and the Location object are shown only when location is needed.
        // noLocation is the opposite.
        if (locationRow != null) locationRow.gameObject.SetActive(needLocation);
        if (Location   != null) Location.SetActive(needLocation);
        if (noLocation != null) noLocation.SetActive(!needLocation);

        if (needLocation)
        {
            // Rows sit 92 units apart (170, 78, -14, -106), and the three dividers sit halfway
            // between neighbours. For example, 170 - 46 gives 124.
            SetRowY(bleRow,     170f);
            SetRowY(locationRow, 78f);
            SetRowY(Location != null ? Location.transform : null, -14f);
            SetRowY(noLocation != null ? noLocation.transform : null, -14f);
            SetRowY(otherRow,   -106f);

            float[] lineYL = { 124f, 32f, -60f };
            for (int i = 0; i < lines.Count; i++)
            {
                // Dividers beyond the number of Y values are hidden. With four "Line" children,
                // the fourth is turned off here.
                lines[i].gameObject.SetActive(i < lineYL.Length);
                if (i < lineYL.Length) SetRowY(lines[i], lineYL[i]);
            }
            SetRowY(btNotice, -185f);
        }
        else
        {
            // Without the location row only three rows remain (122, 30, -62), so two dividers are
            // kept at 76 and -16 and the notice moves up to -137.
            SetRowY(bleRow,     122f);
            SetRowY(noLocation != null ? noLocation.transform : null, 30f);
            SetRowY(otherRow,   -62f);

            float[] lineYS = { 76f, -16f };
            for (int i = 0; i < lines.Count; i++)
            {
                lines[i].gameObject.SetActive(i < lineYS.Length);
                if (i < lineYS.Length) SetRowY(lines[i], lineYS[i]);
            }
            SetRowY(btNotice, -137f);
        }
    }

    /// <summary>
    /// Changes only the anchored Y and keeps X. A null or non-RectTransform target is silently
    /// ignored because the as-cast yields null.
    /// </summary>
    static void SetRowY(Transform t, float y)
    {
        RectTransform rt = t as RectTransform;
        if (rt != null)
            rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, y);
    }
    public void BluetoothEnable()
    {
        // TV devices skip all Bluetooth JNI calls.
        if (isTv.Value == true)
        {
            return;
        }
        try
        {
            // The adapter is reached through the current activity's BluetoothManager system
            // service. Any JNI failure is caught and ignored, including on platforms without these
            // Java classes.
            AndroidJavaClass unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
            AndroidJavaObject currentActivity = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity");
            AndroidJavaObject bluetoothManager = currentActivity.Call<AndroidJavaObject>(
                "getSystemService", "bluetooth");
            AndroidJavaObject bluetoothAdapter = bluetoothManager.Call<AndroidJavaObject>("getAdapter");
            // The boolean returned by enable is discarded, so this method reports nothing about
            // whether Bluetooth actually turned on.
            bluetoothAdapter.Call<bool>("enable");
            bluetoothAdapter.Dispose();
            bluetoothManager.Dispose();
            currentActivity.Dispose();
            unityPlayer.Dispose();
        }
        catch (Exception e)
        {
        }
    }
    

    public void openBluetooth()
    {
        if (isTv.Value == true)
        {
            return;
        }
        try
        {
            AndroidJavaClass unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
            AndroidJavaObject currentActivity = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity");
            AndroidJavaObject bluetoothManager = currentActivity.Call<AndroidJavaObject>(
                "getSystemService", "bluetooth");
            AndroidJavaObject bluetoothAdapter = bluetoothManager.Call<AndroidJavaObject>("getAdapter");
            // Only the adapter's current state is checked here. When it is off, the user is sent
            // to the Bluetooth settings screen instead of Bluetooth being switched on directly.
            bool isEnabled = bluetoothAdapter.Call<bool>("isEnabled");
            if (isEnabled == false)
            {
                bluetooth = false;
                BleImage.sprite = XImage;
                BleImage.color = Color.white;
                // This marks the whole check as failed, and the confirm button reads that through
                // UpdateAndroidConfirm.
                result_ = false;
                AndroidJavaObject intent = new AndroidJavaObject("android.content.Intent", "android.settings.BLUETOOTH_SETTINGS");
                currentActivity.Call("startActivity", intent);
                intent.Dispose();
            }
            else
            {
                bluetooth = true;
                BleImage.sprite = CheckImage;
                BleImage.color = Color.green;
            }
            bluetoothAdapter.Dispose();
            bluetoothManager.Dispose();
            currentActivity.Dispose();
            unityPlayer.Dispose();
        }
        catch (Exception e)
        {
        }
    }

    /// <summary>다른 블루투스 기기의 연결 여부를 반환한다 (현재는 항상 false).</summary>
    public bool CheckOtherBluetoothConnected()
    {
        try
        {
            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Other BT 상태에 맞춰 설정 패널의 표시 항목을 추가로 조정한다.</summary>
    bool ApplyOtherBluetoothCheck()
    {
        // Refreshes otherBluetooth first, so the sprite, the colour and the return value all come
        // from the same reading.
        otherBluetooth = CheckOtherBluetoothConnected();

        Image display = OtherBtImage;
        if (display != null)
        {
            // The logic is inverted compared with the other rows: a connected other device shows
            // the X, and none connected shows the green check.
            display.sprite = otherBluetooth ? XImage : CheckImage;
            display.color = otherBluetooth ? Color.white : Color.green;
        }

        // The same tap handler is attached to the image, the row's Text and a gear button, so any
        // of them opens the same action.
        DeviceCheckOtherBtTap.EnsureTap(display, OnOtherBluetoothTap);

        DeviceCheckOtherBtTap.StyleClose(devicecheckPanel);

        Transform otherRow = OtherBtImage != null ? OtherBtImage.transform.parent : null;
        DeviceCheckOtherBtTap.EnsureTap(
            otherRow != null ? otherRow.GetComponent<Text>() : null,
            OnOtherBluetoothTap);
        // The existing Bluetooth check button is passed as the reference for the gear, along with
        // its anchored position, so the gear can line up with it.
        RectTransform nextBtn = AndroidPanel != null
            ? AndroidPanel.transform.Find("Bluetooth Title/Bluetooth check button") as RectTransform
            : null;
        if (nextBtn != null && otherRow != null)
            DeviceCheckOtherBtTap.EnsureGear("OtherBt Setting button", nextBtn, otherRow, nextBtn.anchoredPosition, OnOtherBluetoothTap);

        return otherBluetooth;
    }

    void OnOtherBluetoothTap()
    {
        OpenBluetoothSettings();
    }

    void OpenBluetoothSettings()
    {
        if (isTv.Value == true)
            return;
    }

    public void openLocation()
    {
        if (isTv.Value == true)
        {
            return;
        }
        try
        {
            AndroidJavaClass unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
            AndroidJavaObject currentActivity = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity");
            AndroidJavaObject locationManager = currentActivity.Call<AndroidJavaObject>(
               "getSystemService", "location");
            // Only the "gps" provider is tested, so a device with location on but GPS off still
            // counts as disabled.
            bool isEnabled = locationManager.Call<bool>("isProviderEnabled", "gps");
            if (isEnabled == false)
            {
                location = false;
                LocationImage.sprite = XImage;
                LocationImage.color = Color.white;
                result_ = false;
                // The user is sent to the location source settings screen. location and the sprite
                // are updated again only on a later call.
                AndroidJavaObject intent = new AndroidJavaObject("android.content.Intent", "android.settings.LOCATION_SOURCE_SETTINGS");
                currentActivity.Call("startActivity", intent);
                intent.Dispose();
            }
            else
            {
                location = true;
                LocationImage.sprite = CheckImage;
                LocationImage.color = Color.green;
            }
            locationManager.Dispose();
            currentActivity.Dispose();
            unityPlayer.Dispose();
        }
        catch (Exception e)
        {
        }

    }

    public void openPermission()
    {
        if (isTv.Value == true)
        {
            return;
        }
        try
        {
            // Granted marks the row done. Denied opens this app's page in system settings. Any
            // other result asks for the permission directly.
            permissionResult = AndroidRuntimePermissions.CheckPermission("android.permission.ACCESS_FINE_LOCATION");
            if (permissionResult == AndroidRuntimePermissions.Permission.Granted)
            {
                permissions = true;
                LocationPermissionImage.sprite = CheckImage;
                LocationPermissionImage.color = Color.green;
            }
            else if (permissionResult == AndroidRuntimePermissions.Permission.Denied)
            {
                using (AndroidJavaClass unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
                using (AndroidJavaObject currentActivity = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity"))
                {
                    // The package name is turned into a package: URI so that
                    // APPLICATION_DETAILS_SETTINGS opens this app's own details page.
                    string packageName = currentActivity.Call<string>("getPackageName");
                    using (AndroidJavaClass uriClass = new AndroidJavaClass("android.net.Uri"))
                    using (AndroidJavaObject uri = uriClass.CallStatic<AndroidJavaObject>("fromParts", "package", packageName, null))
                    using (AndroidJavaObject intent = new AndroidJavaObject("android.content.Intent", "android.settings.APPLICATION_DETAILS_SETTINGS", uri))
                    {
                        intent.Call<AndroidJavaObject>("addCategory", "android.intent.category.DEFAULT");
                        intent.Call<AndroidJavaObject>("setFlags", 0x10000000/*FLAG_ACTIVITY_NEW_TASK*/);
                        
                        currentActivity.Call("startActivity", intent);
                    }
                }
            }
            else
            {
                AndroidRuntimePermissions.RequestPermission("android.permission.ACCESS_FINE_LOCATION");
            }
            // CheckList runs after every branch, including right after a request or settings
            // launch, before the user has answered.
            CheckList();
        }
        catch (Exception e)
        {
        }

    }
    public void openPermission2()
    {
        if (isTv.Value == true)
        {
            return;
        }
        try
        {
            // Follows the same Granted, Denied and other flow as openPermission, but for
            // BLUETOOTH_SCAN, and it updates noLocationPermissionImage.
            permissionResult = AndroidRuntimePermissions.CheckPermission("android.permission.BLUETOOTH_SCAN");
            if (permissionResult == AndroidRuntimePermissions.Permission.Granted)
            {
                permissions = true;
                noLocationPermissionImage.sprite = CheckImage;
                noLocationPermissionImage.color = Color.green;
            }
            else if (permissionResult == AndroidRuntimePermissions.Permission.Denied)
            {
                using (AndroidJavaClass unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
                using (AndroidJavaObject currentActivity = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity"))
                {
                    string packageName = currentActivity.Call<string>("getPackageName");
                    using (AndroidJavaClass uriClass = new AndroidJavaClass("android.net.Uri"))
                    using (AndroidJavaObject uri = uriClass.CallStatic<AndroidJavaObject>("fromParts", "package", packageName, null))
                    using (AndroidJavaObject intent = new AndroidJavaObject("android.content.Intent", "android.settings.APPLICATION_DETAILS_SETTINGS", uri))
                    {
                        intent.Call<AndroidJavaObject>("addCategory", "android.intent.category.DEFAULT");
                        intent.Call<AndroidJavaObject>("setFlags", 0x10000000/*FLAG_ACTIVITY_NEW_TASK*/);

                        currentActivity.Call("startActivity", intent);
                    }
                }
            }
            else
            {
                AndroidRuntimePermissions.RequestPermission("android.permission.BLUETOOTH_SCAN");
            }
            CheckList();
        }
        catch (Exception e)
        {
        }

    }
    public void IsAndroidOrFireTv()
    {
        // Does the same as the first step of CheckList, without starting a scan.
        isTv = debugTVBool;
    }
    public void GetWifiMac()
    {
        // Stores SystemInfo.deviceUniqueIdentifier in testID.
        testID = SystemInfo.deviceUniqueIdentifier;
    }




    public bool debugTVBool = false;
    /// <summary>
    /// Static and nullable, so all instances share it. CheckList and IsAndroidOrFireTv overwrite it
    /// with their own debugTVBool.
    /// </summary>
    public static bool? isTv = false;
    public string testID = "";
    static bool _winVersionChecked = false;
    /// <summary>
    /// OnApplicationFocus re-runs CheckList only while this is true.
    /// </summary>
    public bool checkOver = false;
    public string debugString = "test1";
}
