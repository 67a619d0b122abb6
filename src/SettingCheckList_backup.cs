/*
 * Tracks device readiness for a Unity screen: a seven-day window for a video prompt, a first-run
 * flag, and whether Bluetooth, GPS location and the needed Android permissions are on. Start reads
 * stored PlayerPrefs values once, and DateTimeSave later writes back the time Start captured. The
 * open methods query Android services through JNI, mark the matching Image with a check or X
 * sprite, and open the relevant system settings screen when something is off. CheckList runs on
 * every focus change and hides one location panel by SDK level, while the static isTv flag decides
 * whether pausing quits.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
public class SettingCheckList_backup : MonoBehaviour
{
    /// <summary>
    /// Captured once in Start; both the seven-day test and DateTimeSave use this value, not the
    /// time of any later call.
    /// </summary>
    public DateTime NowDateTime;
    public DateTime DeviceDateTime;
    /// <summary>
    /// True when a saved date exists and seven days after it have not yet passed NowDateTime.
    /// </summary>
    public bool VideoUIFlag;
    /// <summary>
    /// The first-run flags are set true only on the launch where FirstRunKEY was missing; nothing
    /// here sets them back to false.
    /// </summary>
    public bool FirstRun;
    public bool FirstRun_Tutorial;
    bool result_ = true;

    public FbManager fbManagerForVersion;

    public Image BleImage;
    public Image LocationImage;
    public Image LocationPermissionImage;
    public Image noLocationPermissionImage;
    public Image BleImage_ios;
    public Image PermissionImage_ios;
    public Image BluetoothImage_ios;
    public Image Qr_Title;
    public Image Qr_Help;
    public Image Qr_Shop;
    public GameObject QRLink_title;
    public GameObject QRLink_help;
    public GameObject QRLink_shop;

    Sprite Qr_Mobile;
    public Sprite Qr_Kr;
    public Sprite Qr_En;
    public Sprite Qr_Jp;
    public Sprite Qr_Tv;
    public Sprite CheckImage;
    public Sprite XImage;

    AndroidRuntimePermissions.Permission permissionResult;
    AndroidRuntimePermissions.Permission permissionResult2;

    /// <summary>
    /// Set by openBluetooth and openLocation from the live adapter and GPS provider state; they
    /// keep their last value until those run again.
    /// </summary>
    public bool bluetooth;
    public bool location;

    /// <summary>
    /// Set true when either the location or the Bluetooth-scan permission is found granted; neither
    /// method sets it false.
    /// </summary>
    public bool permissions;
    bool deny;
    bool deny2;

    /// <summary>
    /// PlayerPrefs keys; the date is stored as DateTime.ToString text in the current culture.
    /// </summary>
    static string DateTimeKEY = "savedDatetime";//시간 저장용
    static string FirstRunKEY = "FirstRun";//튜토리얼 용
    public string debugString = "test1";

    public GameObject devicecheckPanel;
    public GameObject AndroidPanel;
    public GameObject Location;
    public GameObject noLocation;
    public GameObject iOSPanel;
    public GameObject TvTap;
    public GameObject PointingVideo;
    public GameObject CouponTap;
    /// <summary>
    /// Static, so shared by every instance; the assignments here always give it a value, which isTV
    /// reads through .Value.
    /// </summary>
    public static bool? isTv = false;

    BLEManager blemanager_;

    public Lean.Localization.LeanLocalizedText TitleAd;
    public Lean.Localization.LeanLocalizedText ShopAd;
    string androidSDK;

    /// <summary>
    /// Inspector value copied into isTv by CheckList and IsAndroidOrFireTv; it is the only source
    /// of the TV flag in this class.
    /// </summary>
    public bool debugTVBool = false;
    public string testID;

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
        if (PlayerPrefs.GetString(DateTimeKEY, "") != "")
        {
            // DateTime.Parse reads with the current culture, as DateTimeSave wrote it. A date
            // saved three days ago plus seven lies four days ahead, so Compare is positive and the
            // flag true; saved ten days ago, it is negative and false; exactly seven days gives 0
            // and still counts as inside.
            if (DateTime.Compare(DateTime.Parse(PlayerPrefs.GetString(DateTimeKEY, "")).AddDays(7), NowDateTime) < 0)
            {
                VideoUIFlag = false;
            }
            else
                VideoUIFlag = true;
        }
        else
            VideoUIFlag = false;


        // A missing key returns -1; writing 1 means later launches skip this block and leave both
        // flags at their default false.
        if (PlayerPrefs.GetInt(FirstRunKEY, -1) == -1)
        {
            FirstRun = true;
            FirstRun_Tutorial = true;
            PlayerPrefs.SetInt(FirstRunKEY, 1);
        }
    }

    public void DateTimeSave()
    {
        // Stores the Start-time value, so calling this later in the session still saves the launch
        // time.
        PlayerPrefs.SetString(DateTimeKEY, NowDateTime.ToString());
    }

    void OnApplicationPause(bool pauseStatus)
    {
        // On TV, going into the background quits the app; on other devices the pause is ignored
        // here.
        if (isTv.Value)
        {
            if (pauseStatus)
            {
                Application.Quit();
            }
        }
    }
    private void OnApplicationFocus(bool focus)
    {
        // Runs both on gaining and on losing focus, so returning from a settings screen opened by
        // an open method refreshes the TV flag and panels.
        CheckList();

    }




    public void CheckList()
    {
        isTv = debugTVBool;

        // Below SDK 31 the noLocation object is hidden, otherwise Location is; neither is set
        // active again here.
        if (AndroidVersion.SDK_INT < 31)
        {
            noLocation.SetActive(false);
        }
        else
        {
            Location.SetActive(false);
        }
    }
    public void BluetoothEnable()
    {
        try
        {

            // Walks currentActivity, getSystemService("bluetooth") and getAdapter, then asks the
            // adapter to turn on; any JNI failure, including a null adapter, is swallowed with no
            // UI change.
            AndroidJavaClass cls_UnityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
            using (AndroidJavaObject obj_Activity = cls_UnityPlayer.GetStatic<AndroidJavaObject>("currentActivity"))
            using (AndroidJavaObject obj_Context = obj_Activity.Call<AndroidJavaObject>("getSystemService", "bluetooth"))
            using (var mBluetoothAdapter = obj_Context.Call<AndroidJavaObject>("getAdapter"))
            {
                mBluetoothAdapter.Call<bool>("enable");
            }
        }
        catch (System.Exception e)
        {
        }
    }
    public void openBluetooth()
    {
        try
        {
            AndroidJavaClass cls_UnityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
            using (AndroidJavaObject obj_Activity = cls_UnityPlayer.GetStatic<AndroidJavaObject>("currentActivity"))
            {
                using (AndroidJavaObject obj_Context = obj_Activity.Call<AndroidJavaObject>("getSystemService", "bluetooth"))
                using (var mBluetoothAdapter = obj_Context.Call<AndroidJavaObject>("getAdapter"))
                {
                    // When the adapter is on, the check sprite is shown and the method returns
                    // before any settings screen opens; when it is off, the X is shown and the
                    // Bluetooth settings screen is launched after the service objects are
                    // disposed.
                    if (!mBluetoothAdapter.Call<bool>("isEnabled"))
                    {
                        bluetooth = false;
                        BleImage.sprite = XImage;
                        BleImage.color = Color.white;
                        result_ = false;
                    }
                    else
                    {
                        bluetooth = true;
                        BleImage.sprite = CheckImage;
                        BleImage.color = Color.green;
                        return;
                    }
                }

                using (AndroidJavaObject intObject = new AndroidJavaObject("android.content.Intent", "android.settings.BLUETOOTH_SETTINGS"))
                {
                    obj_Activity.Call("startActivity", intObject);
                }
            }
        }
        catch (Exception e)
        {
        }
    }
    public void openLocation()
    {
        try
        {

            AndroidJavaClass cls_UnityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");

            using (AndroidJavaObject obj_Activity = cls_UnityPlayer.GetStatic<AndroidJavaObject>("currentActivity"))
            {
                using (AndroidJavaObject obj_Context = obj_Activity.Call<AndroidJavaObject>("getSystemService", "location"))
                {
                    // Only the "gps" provider is checked, so other location providers being on
                    // still counts as off here.
                    if (!obj_Context.Call<bool>("isProviderEnabled", "gps"))
                    {

                        location = false;
                        LocationImage.sprite = XImage;
                        LocationImage.color = Color.white;
                        result_ = false;

                    }
                    else
                    {
                        location = true;
                        LocationImage.sprite = CheckImage;
                        LocationImage.color = Color.green;
                        return;
                    }
                }


                using (AndroidJavaObject intObject = new AndroidJavaObject("android.content.Intent", "android.settings.LOCATION_SOURCE_SETTINGS"))
                {
                    obj_Activity.Call("startActivity", intObject);
                }
            }


        }
        catch (Exception e)
        {
        }
    }

    public void openPermission()
    {
        try
        {

            // Granted marks the location permission image; Denied opens this app's details page in
            // system settings through a package URI; any other result goes through the runtime
            // permission request.
            permissionResult = AndroidRuntimePermissions.CheckPermission("android.permission.ACCESS_FINE_LOCATION");

            if (permissionResult == AndroidRuntimePermissions.Permission.Granted)
            {
                permissions = true;
                LocationPermissionImage.sprite = CheckImage;
                LocationPermissionImage.color = Color.green;
            }
            else if (permissionResult == AndroidRuntimePermissions.Permission.Denied)
            {
                using (var actClass = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
                {
                    using (var currentActivity = actClass.GetStatic<AndroidJavaObject>("currentActivity"))
                    {
                        string packageName = currentActivity.Call<string>("getPackageName");

                        using (var uriClass = new AndroidJavaClass("android.net.Uri"))
                        using (AndroidJavaObject uriObject = uriClass.CallStatic<AndroidJavaObject>("fromParts", "package", packageName, null))
                        using (AndroidJavaObject intent = new AndroidJavaObject("android.content.Intent", "android.settings.APPLICATION_DETAILS_SETTINGS", uriObject))
                        {
                            intent.Call<AndroidJavaObject>("addCategory", "android.intent.category.DEFAULT");
                            intent.Call<AndroidJavaObject>("setFlags", 0x10000000);
                            currentActivity.Call("startActivity", intent);
                        }
                    }
                }
            }
            else
            {
                AndroidRuntimePermissions.RequestPermission("android.permission.ACCESS_FINE_LOCATION");
            }

            // CheckList runs after every branch, but the image changes only on Granted; another
            // call is needed to show the outcome of a request or a settings visit.
            CheckList();
        }
        catch (Exception e)
        {
        }
    }

    public void openPermission2()
    {
        try
        {

            // Same flow as openPermission for BLUETOOTH_SCAN, updating noLocationPermissionImage
            // and sharing the permissionResult field and the permissions flag.
            permissionResult = AndroidRuntimePermissions.CheckPermission("android.permission.BLUETOOTH_SCAN");

            if (permissionResult == AndroidRuntimePermissions.Permission.Granted)
            {
                permissions = true;
                noLocationPermissionImage.sprite = CheckImage;
                noLocationPermissionImage.color = Color.green;
            }
            else if (permissionResult == AndroidRuntimePermissions.Permission.Denied)
            {
                using (var actClass = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
                {
                    using (var currentActivity = actClass.GetStatic<AndroidJavaObject>("currentActivity"))
                    {
                        string packageName = currentActivity.Call<string>("getPackageName");

                        using (var uriClass = new AndroidJavaClass("android.net.Uri"))
                        using (AndroidJavaObject uriObject = uriClass.CallStatic<AndroidJavaObject>("fromParts", "package", packageName, null))
                        using (AndroidJavaObject intent = new AndroidJavaObject("android.content.Intent", "android.settings.APPLICATION_DETAILS_SETTINGS", uriObject))
                        {
                            intent.Call<AndroidJavaObject>("addCategory", "android.intent.category.DEFAULT");
                            intent.Call<AndroidJavaObject>("setFlags", 0x10000000);
                            currentActivity.Call("startActivity", intent);
                        }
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
        isTv = debugTVBool;
    }

    public void GetWifiMac()
    {
        // Stores Unity's per-device identifier string, not a value read from the Wi-Fi hardware.
        testID = SystemInfo.deviceUniqueIdentifier;
    }
}
