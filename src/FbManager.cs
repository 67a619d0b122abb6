/*
 * Unity component that keeps the player's login state and profile fields, and turns Firebase Auth,
 * Storage and Analytics calls plus several HTTP endpoints into public flags that other scripts
 * poll. Awake restores a signed-in user from Firebase Auth, or from a uid saved in PlayerPrefs,
 * and starts a dependency check whose continuation only sets references and a volatile flag;
 * Update then finishes the auth hookup on the main thread. Many database methods only log a
 * warning, while profile loading uses a cached nickname, a REST fetch and the ddbManager component
 * for the map list and point/credit display. Phone login runs as coroutines that check
 * registration, request an OTP setup URI or verify a code, then sign in with a custom token,
 * reporting through process, pnCode, otpError and otpSetupUri. Server time comes from a cached
 * HTTP Date header plus elapsed realtime.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Networking;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using UnityEngine.UI;
using HutongGames.PlayMaker;
using System;
using Firebase;
using Firebase.Storage;
using Firebase.Auth;
using Firebase.Database;
using Firebase.Extensions;
public class FbManager : MonoBehaviour
{
    /// <summary>
    /// JsonUtility target for the phone registration check. JsonUtility maps JSON keys to fields by
    /// name, so a key missing from the response leaves registered false and uid null.
    /// </summary>
    [Serializable] private class OtpCheckResp { public bool registered; public string uid; }
    /// <summary>
    /// Response of the OTP verify endpoint: a non-empty token means success, and error becomes
    /// otpError when no token is returned.
    /// </summary>
    [Serializable] private class OtpVerifyResp { public string token; public string uid; public string error; }
    /// <summary>
    /// Response of the OTP setup endpoint; CoSetupOtp reads only uri and error, and the other
    /// fields are parsed but not used.
    /// </summary>
    [Serializable] private class OtpSetupResp { public string secret; public string uri; public string uid; public string account; public string error; }
    private class userInfo { }
    public string email;
    public string password;
    public string uid;
    public InputField ipEmail;
    public InputField ipPassword;
    public GameObject noticePanel;
    public GameObject rankScrollContent;
    public GameObject rankScrollItemPrefab;
    public ScrollRect friendsScrollView;
    public GameObject friendsScrollContent;
    public GameObject friendsScrollItemPrefab;

    public Text myRanking;

    /// <summary>
    /// Shared by every instance because it is static: column 0 holds the name and column 1 the
    /// point text shown per row, and SetRankScrollView stops at the first row whose name is null.
    /// </summary>
    public static string[,] ranking = new string[1000, 2];

    public string latestVersion;

    public string currentVersion;

    /// <summary>
    /// General "finished" flag: callers clear it before an async operation and handlers set it true
    /// when the operation ends, on failure as well as on success in many paths, so pollers must
    /// read other flags to learn the outcome.
    /// </summary>
    public bool process;
    public bool EmailVerified_error;
    public bool login;
    public bool checkCurrent;
    public bool created;
    public bool Load;
    public bool Save;
    public bool Enough;
    public bool notEnough;

    public bool rankFlag;

    /// <summary>
    /// Version check result: 0 while pending, -1 when the server version is newer, and 1 when the
    /// app is current or the check failed.
    /// </summary>
    public int versionFlag;

    /// <summary>
    /// Set to 1 by OnNoticeLoaded once noticeMessage and noticeNum have been read.
    /// </summary>
    public int noticeFlag;

    public int noticeNum;

    /// <summary>
    /// Set to 1 when a profile value has been handled, including after a failed read, so waiters
    /// are released either way.
    /// </summary>
    public int nicknameFlag;

    /// <summary>
    /// Password reset state: 0 while pending, 1 when cancelled or failed, and 2 when the reset
    /// email was sent.
    /// </summary>
    public int resetFlag;

    public int SEX;

    public string[] BuyableList;

    public string[] BoughtList;
    /// <summary>
    /// Parallel to BuyableList: priceList[i] is the price of the item named BuyableList[i].
    /// </summary>
    public int[] priceList;

    public int wealth;

    public string isFriendExist;

    public bool friendFlag;

    public bool deleteFriendFlag;

    public int friendIndex;

    /// <summary>
    /// Fixed ten slots filled by OnFriendListLoaded; friendIndex counts the filled entries and
    /// SetFriendsScrollView shows only that many.
    /// </summary>
    public string[] friends = new string[10];

    /// <summary>
    /// Holds the database key of each friend at the same index as the name in friends.
    /// </summary>
    public string[] friendIndexList = new string[10];

    public bool Landing_Ball;

    public bool tempSex;

    public string height = "";

    public string weight = "";

    public string nickname = "";

    [Tooltip("Windows Editor: RTDB 미사용 환경에서 'OOO 님 이신가요?' 화면에 표시할 임시 닉네임. " +
     "비워두면 'TalvaTo' 가 표시됨. UID 는 서버 통신에 그대로 사용됨.")]
    public string winFallbackNickname = "TalvaTo";

    public string currentLanguage = "";

    public string noticeMessage = "";

    private string tempData;

    public string debugString;

    public string PN;

    public GameObject ProfileImage;
    public GameObject myFace;
    public GameObject settingManager;
    public GameObject blockVeriosn;
    public RawImage profileImage;

    public Firebase.Auth.FirebaseAuth auth;

    private FirebaseStorage storage;
    private StorageReference storageRef;

    private StorageReference swingStorageRef;

    private Firebase.FirebaseApp app;

    public PlayMakerFSM ble_autoconnect;

    public TalvaTo.SwingCurve Curve;

    public GameObject NicknamePanel;

    public GameObject Profile;

    /// <summary>
    /// Guards SgHookAuthState so the StateChanged handler is subscribed at most once.
    /// </summary>
    private bool _sgAuthHooked = false;

    /// <summary>
    /// Volatile because the dependency continuation sets it off the main thread and Update reads
    /// and clears it on the main thread.
    /// </summary>
    private volatile bool _sgDepsReady = false;

    /// <summary>
    /// While non-null, Update calls SgFillSmsCode each frame to try to place this code into the
    /// auth code field.
    /// </summary>
    private volatile string _sgPendingSmsCode;

    /// <summary>
    /// -1 marks that the 30-second fill window has not started yet; SgFillSmsCode sets it on first
    /// use.
    /// </summary>
    private float _sgPendingSmsSince = -1f;

    void Awake()
    {
        // Compared later with the downloaded latest version in GetVersionWindows through
        // System.Version.
        currentVersion = Application.version;

        // Starts filling the server time cache early so that GetFirebaseServerTime can use it
        // instead of the local clock.
        StartCoroutine(CacheGoogleServerTime());

        // If acquiring Auth throws, auth stays null and the PlayerPrefs uid path below is used;
        // Update tries to get auth again once dependencies are ready.
        try
        {
            auth = FirebaseAuth.DefaultInstance;
            provider = PhoneAuthProvider.GetInstance(auth);
            FirebaseApp.DefaultInstance.Options.DatabaseUrl =
                new System.Uri("https://golf-db.example/");
        }
        catch (Exception ex)
        {
            auth = null;
            Debug.LogWarning("[FbManager] Firebase 초기화 실패 — PlayerPrefs uid 폴백으로 진행한다: " + ex.Message);
        }

        // When Firebase already has a restored user, its email, phone and uid become the session,
        // and the profile and nickname panels are shown.
        if (auth != null && auth.CurrentUser != null)
        {
            email = auth.CurrentUser.Email;
            PN = auth.CurrentUser.PhoneNumber;
            uid = auth.CurrentUser.UserId;
            login = true;
            checkCurrent = true;

            FBProfileLoad();

            NicknamePanel.SetActive(true);
            Profile.SetActive(true);
        }
        else
        {
            // A stored uid of two characters or fewer counts as absent, so the setting manager is
            // shown instead of logging in.
            if (PlayerPrefs.GetString ("uid").Length > 2) {
				uid = PlayerPrefs.GetString ("uid");
				login = true;
				checkCurrent = true;
				FBProfileLoad ();
				GetPhoneNumber ();
				NicknamePanel.SetActive (true);
				Profile.SetActive (true);
			} else {
				settingManager.SetActive (true);
			}
        }

        // Does nothing if auth is null; Update calls it again after the dependency check succeeds.
        SgHookAuthState();

        // The continuation may run off the main thread, so it only stores references and raises
        // _sgDepsReady, leaving Unity work to Update.
        FirebaseApp.CheckAndFixDependenciesAsync().ContinueWith(task =>
        {
            DependencyStatus dependencyStatus = task.Result;
            if (dependencyStatus == DependencyStatus.Available)
            {
                app = FirebaseApp.DefaultInstance;
                storage = FirebaseStorage.DefaultInstance;
                // Profile images use this bucket through storageRef, while swing uploads use the
                // separate instance created below.
                storageRef = storage.GetReferenceFromUrl("gs://golf-storage.example");

                FirebaseStorage swingStorage = FirebaseStorage.GetInstance("gs://swing-data.example");
                swingStorageRef = swingStorage.RootReference;

                _sgDepsReady = true;
            }
            else
            {
                Debug.LogError("Could not resolve all Firebase dependencies: " + dependencyStatus);
            }
        });
    }

    /// <summary>
    /// Fills a pending SMS code into the first auth code field that matches. The window starts on
    /// the first call and lasts 30 s of unscaled time, so a code set at t=100 is dropped on the
    /// first call after t=130. The scene scan runs only every tenth frame because FindObjectsByType
    /// walks all objects.
    /// </summary>
    private void SgFillSmsCode()
    {
        string code = _sgPendingSmsCode;
        if (_sgPendingSmsSince < 0f) _sgPendingSmsSince = Time.unscaledTime;
        if (Time.unscaledTime - _sgPendingSmsSince > 30f) { _sgPendingSmsCode = null; _sgPendingSmsSince = -1f; return; }
        if (Time.frameCount % 10 != 0) return;
        foreach (InputField f in UnityEngine.Object.FindObjectsByType<InputField>(FindObjectsSortMode.None))
        {
            if (f.name != "AuthCodeField") continue;
            if (!f.gameObject.activeInHierarchy) continue;
            // The row is the field's grandparent; the field is accepted only when that row's
            // parent is named HAVECLUBsteps.
            Transform row = f.transform.parent != null ? f.transform.parent.parent : null;
            if (row == null || row.parent == null) continue;
            if (row.parent.name != "HAVECLUBsteps") continue;
            // Skips a field that already has text, so a code the user typed is not overwritten.
            if (!string.IsNullOrEmpty(f.text)) continue;
            f.text = code;
            _sgPendingSmsCode = null; _sgPendingSmsSince = -1f;
            Debug.Log("[FbManager] 인증번호 자동 입력: " + row.name);
            return;
        }
    }

    /// <summary>
    /// Safe to call repeatedly: it subscribes once and does nothing while auth is null.
    /// </summary>
    private void SgHookAuthState()
    {
        if (_sgAuthHooked || auth == null) return;
        auth.StateChanged += SgOnAuthStateChanged;
        _sgAuthHooked = true;
    }

    private void SgOnAuthStateChanged(object sender, EventArgs e)
    {
        SgApplySignedInUser("StateChanged");
    }

    /// <summary>
    /// Copies the Firebase user into the session only when no login with a uid exists yet. A
    /// session already restored from PlayerPrefs keeps its uid even if Firebase reports another
    /// user, and only a warning is logged. FBProfileLoad exceptions are caught so the auth event
    /// handler does not throw, and the panels are null-checked because this can run from the
    /// StateChanged event.
    /// </summary>
    private void SgApplySignedInUser(string why)
    {
        if (auth == null || auth.CurrentUser == null) return;
        if (login && !string.IsNullOrEmpty(uid))
        {
            if (uid != auth.CurrentUser.UserId)
                Debug.LogWarning("[FbManager] 이미 로그인된 uid 와 Firebase 사용자가 다르다 — 그대로 둔다(" + why + ")");
            return;
        }
        email = auth.CurrentUser.Email;
        PN = auth.CurrentUser.PhoneNumber;
        uid = auth.CurrentUser.UserId;
        login = true;
        checkCurrent = true;
        Debug.Log("[FbManager] 인증 복원 반영(" + why + ")");
        try { FBProfileLoad(); } catch (Exception ex) { Debug.LogWarning("[FbManager] FBProfileLoad 실패: " + ex.Message); }
        if (NicknamePanel != null) NicknamePanel.SetActive(true);
        if (Profile != null) Profile.SetActive(true);
    }

    /// <summary>
    /// The SMS fill check runs every frame while a code is pending, before the dependency gate.
    /// </summary>
    void Update()
    {
        if (_sgPendingSmsCode != null)
            SgFillSmsCode();

        if (!_sgDepsReady)
            return;

        // Clearing the flag makes the block below run once per successful dependency check; if
        // auth still cannot be obtained, nothing retries it.
        _sgDepsReady = false;

        if (auth == null)
        {
            try
            {
                auth = FirebaseAuth.DefaultInstance;
                provider = PhoneAuthProvider.GetInstance(auth);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[FbManager] 의존성 준비 후 auth 재획득 실패: " + ex.Message);
                return;
            }
        }

        SgHookAuthState();
        SgApplySignedInUser("deps ready");
    }

    /// <summary>
    /// Unsubscribes so the Auth instance no longer calls back into this destroyed component.
    /// </summary>
    private void OnDestroy()
    {
        if (_sgAuthHooked && auth != null)
        {
            auth.StateChanged -= SgOnAuthStateChanged;
            _sgAuthHooked = false;
        }
    }

    public void testEventFirebase()
    {
        LogEvent("testEvent");
    }

    /// <summary>
    /// Logs TVAPK_Open at most once per local calendar day when the isTv flag is set: the last
    /// logged day is stored as a yyyy-MM-dd string, and the default is an earlier day, so the first
    /// run always logs.
    /// </summary>
    public void TVopenEventFirebase()
    {
        if (SettingCheckList.isTv.Value)
        {

            string next = PlayerPrefs.GetString("TV_Open", "2002-08-01");
            string now = System.DateTime.Today.ToString("yyyy-MM-dd");
            if (now != next)
            {
                PlayerPrefs.SetString("TV_Open", now);
                LogEvent("TVAPK_Open");
            }

        }
    }

    /// <summary>
    /// Same once-per-day rule as TVopenEventFirebase, kept under a separate PlayerPrefs key so
    /// login and open are counted independently.
    /// </summary>
    public void TVLoginEventFirebase()
    {
        if (SettingCheckList.isTv.Value)
        {
            string next = PlayerPrefs.GetString("TV_Login", "2002-08-01");
            string now = System.DateTime.Today.ToString("yyyy-MM-dd");
            if (now != next)
            {
                PlayerPrefs.SetString("TV_Login", now);
                LogEvent("TVAPK_Login");
            }

        }
    }


    /// <summary>
    /// Logs TVAPK_Open after a fresh dependency check, without the isTv test or the daily limit
    /// used by TVopenEventFirebase.
    /// </summary>
    public void loginEventFirebase2()
    {
        FirebaseApp.CheckAndFixDependenciesAsync().ContinueWith(task =>
        {
            DependencyStatus dependencyStatus = task.Result;
            if (dependencyStatus == DependencyStatus.Available)
            {
                LogEvent("TVAPK_Open");

            }
            else
            {
                Debug.LogError(string.Format(
                  "Could not resolve all Firebase dependencies: {0}", dependencyStatus));
                return;
            }
        });
    }
    public void testLogFirebase(string text)
    {
        LogEvent(text);
    }

    public void LogEvent(string eventName)
    {


        Firebase.Analytics.FirebaseAnalytics.LogEvent(eventName);
    }

    /// <summary>
    /// Opens the same installer address held in WIN_SETUP_URL.
    /// </summary>
    public void OpenAppStore()
    {
		Application.OpenURL("https://downloads.example/Download/Windows/TalvaToAIX_Setup.exe");
	}
	private const string WIN_SETUP_URL   = "https://downloads.example/Download/Windows/TalvaToAIX_Setup.exe";
	private const string WIN_VERSION_URL = "https://golf-db.example/version/windows.json";

	/// <summary>
	/// Fetches the latest Windows version text and compares it with currentVersion as
	/// System.Version, so parts compare as numbers: a body of "\"1.0.20\"" becomes 1.0.20, and
	/// against 1.0.9 the third part 20 &gt; 9 gives -1. A network error, an empty body, the text
	/// null, or a string System.Version rejects, such as a single number "1", all give 1.
	/// CompareVersion runs only after a successful parse.
	/// </summary>
	IEnumerator GetVersionWindows()
	{
		versionFlag = 0;
		string url = WIN_VERSION_URL; // 예: ".../version/windows.json"
		using (var req = UnityEngine.Networking.UnityWebRequest.Get(url))
		{
			req.timeout = 10;
			yield return req.SendWebRequest();
			if (req.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
			{ versionFlag = 1; yield break; }

			string s = req.downloadHandler.text ?? "";
			// Trimming whitespace first lets the quote trim reach a JSON string's quotes even when
			// a newline follows them.
			s = s.Trim().Trim('"');  // unquote문자열 현대면 따옴표 제거
			try
			{
				if (string.IsNullOrEmpty(s) || s == "null") { versionFlag = 1; yield break; }
				latestVersion = s; // 예: "1.0.20"
				versionFlag = (new System.Version(latestVersion).CompareTo(new System.Version(currentVersion)) > 0) ? -1 : 1;
			}
			catch (System.Exception ex)
			{
				Debug.LogWarning($"[Version] windows 버전 비교 실패: {s} {ex.Message}");
				versionFlag = 1;
				yield break;
			}
		}

		yield return StartCoroutine(CompareVersion());
	}

	public void GetVersion()
	{
		StartCoroutine(GetVersionWindows());
	}

	/// <summary>
	/// Polls versionFlag for up to 100 frames. On -1 it shows the blocking panel and moves it to
	/// the last sibling so it draws over its siblings; on 1 it stops. When called from
	/// GetVersionWindows the flag is already set, so it ends on the first frame.
	/// </summary>
	IEnumerator CompareVersion()
    {

        int cnt = 0;
        while (cnt < 100)
        {

            if (versionFlag == -1)
            {
                if (blockVeriosn != null)
                {
                    blockVeriosn.SetActive(true);
                    blockVeriosn.transform.SetAsLastSibling();
                }

                yield break;
            }

            if (versionFlag == 1)
            {

                yield break;

            }
            cnt++;
            yield return null;
        }

    }

    /// <summary>
    /// Database-snapshot form of the version comparison, with the same -1/1 meaning; a faulted task
    /// leaves versionFlag unchanged.
    /// </summary>
    void OnVersionLoaded(Task<DataSnapshot> task)
    {
        if (!task.IsFaulted && task.IsCompleted)
        {
            DataSnapshot snapshot = task.Result;

            latestVersion = snapshot.Value.ToString();

            System.Version currentAppVersion = new System.Version(currentVersion);
            System.Version latestVersion_tmp = new System.Version(latestVersion);

            if (0 < (latestVersion_tmp.CompareTo(currentAppVersion)))
            {
                versionFlag = -1;
            }
            else
            {
                versionFlag = 1;
            }
        }
    }

    //Save

    public void SignInBtnOnClick(string mail, string pw)
    {
        email = mail;
        password = pw;

        CreateUserWithInfo();

    }
    public void SignInCancle()
    {
        ipEmail.text = "";
        ipPassword.text = "";

    }


    /// <summary>
    /// Runs its continuation with ContinueWith, off the main thread. Cancel or failure signs out
    /// and sets process; success sets created and checkCurrent but leaves process unchanged, so
    /// callers must watch created to see success.
    /// </summary>
    void CreateUserWithInfo()
    {



        auth.CreateUserWithEmailAndPasswordAsync(email, password).ContinueWith(task =>
        {
            if (task.IsCanceled)
            {
                auth.SignOut();

                process = true;
                return;
            }
            if (task.IsFaulted)
            {
                auth.SignOut();

                process = true;
                return;
            }

            created = true;

            // Firebase user has been created.

            checkCurrent = true;
        });
    }

    /// <summary>
    /// Clears process and login before the request so pollers wait for this attempt's result.
    /// </summary>
    public void LoginBtnOnClick()
    {
        process = false;
        login = false;

        email = ipEmail.text;
        password = ipPassword.text;

        LoginUser();
    }

    public void LoginWithClub(string id, string pw)
    {
        process = false;
        login = false;

        email = id;
        password = pw;

        LoginUser();
    }

    /// <summary>
    /// ContinueWithOnMainThread keeps TVLoginEventFirebase's PlayerPrefs access on Unity's main
    /// thread. Failure sets process with login still false; success sets login and checkCurrent but
    /// not process.
    /// </summary>
    public void LoginUser()
    {

        auth.SignInWithEmailAndPasswordAsync(email, password).ContinueWithOnMainThread(task =>
        {

            if (task.IsCanceled)
            {
                process = true;


                return;
            }
            if (task.IsFaulted)
            {
                process = true;

                return;
            }


            EmailVerified_error = false;
            login = true;
            checkCurrent = true;

            TVLoginEventFirebase();
        });
    }

    public void Login()
    {
        PlayerPrefs.SetString("email ", ipEmail.text);

    }

    /// <summary>
    /// Clears the session flags before signing out, then re-enables the email field; LogoutNew does
    /// the same without touching the UI.
    /// </summary>
    public void Logout()
    {
        login = false;
        process = false;
        checkCurrent = false;
        auth.SignOut();

        ipEmail.interactable = true;
    }
    public void LogoutNew()
    {
        login = false;
        process = false;
        checkCurrent = false;
        auth.SignOut();
    }

    public void Signout()
    {
        auth.SignOut();
    }

    /// <summary>
    /// Like every method here that only logs an "[RTDB skip on Windows]" warning with its own name,
    /// it writes nothing and sets none of the process, Load or Save flags.
    /// </summary>
    public void NewGameDataSave(string filename, string gameNoStr, string stageNo, string holeNo)
    {
        Debug.LogWarning("[RTDB skip on Windows] " + System.Reflection.MethodBase.GetCurrentMethod().Name);
    }
    public void NewHoleResultSave(string gameNoStr, string stageNo, string holeNo, string gamePar)
    {
        Debug.LogWarning("[RTDB skip on Windows] " + System.Reflection.MethodBase.GetCurrentMethod().Name);
    }

    public void OnlineHoleResultSave(string gameNoStr, string stageNo, string holeNo, string gamePar, string holeResult)
    {
        Debug.LogWarning("[RTDB skip on Windows] " + System.Reflection.MethodBase.GetCurrentMethod().Name);
    }



    public void DataDelete()
    {
        Debug.LogWarning("[RTDB skip on Windows] " + System.Reflection.MethodBase.GetCurrentMethod().Name);
    }

    public void DataLoad()
    {
        Debug.LogWarning("[RTDB skip on Windows] " + System.Reflection.MethodBase.GetCurrentMethod().Name);
    }

    /// <summary>
    /// Writes each grandchild snapshot as raw JSON to &lt;persistent path&gt;/&lt;child
    /// key&gt;/&lt;grandchild key&gt;.json, then sets Load and has Curve reload all data.
    /// File.WriteAllText does not create folders, so each child key's folder must already exist. A
    /// faulted task still sets Load, so Load means only that the read finished.
    /// </summary>
    void OnUserDataLoaded(Task<DataSnapshot> task)
    {
        if (task.IsFaulted)
        {
            Load = true;
            return;
        }
        else if (task.IsCompleted)
        {

            foreach (DataSnapshot query in task.Result.Children)
            {

                foreach (DataSnapshot r in query.Children)
                {
                    System.IO.File.WriteAllText(SgPaths.PersistentDataPath + "/" + query.Key.ToString() + "/" + r.Key.ToString() + ".json", r.GetRawJsonValue());
                }

            }
            Load = true;
            Curve.LoadAllData();
        }
    }

    public void FBProfileSetting()
    {
        Debug.LogWarning("[RTDB skip on Windows] " + System.Reflection.MethodBase.GetCurrentMethod().Name);
    }

    public void FBInitSetting_Debug()
    {
        Debug.LogWarning("[RTDB skip on Windows] " + System.Reflection.MethodBase.GetCurrentMethod().Name);
    }

    public void FBProfileSetting_Debug()
    {
        Debug.LogWarning("[RTDB skip on Windows] " + System.Reflection.MethodBase.GetCurrentMethod().Name);
    }


    public void FBPNSetting(string phoneNumber)
    {
        Debug.LogWarning("[RTDB skip on Windows] " + System.Reflection.MethodBase.GetCurrentMethod().Name);
    }

    public void FBSetOneParameter(string option, int value)
    {
        Debug.LogWarning("[RTDB skip on Windows] " + System.Reflection.MethodBase.GetCurrentMethod().Name);
    }

    /// <summary>
    /// Sets the Auth display name to a fixed value when uid has more than two characters; the
    /// result of the update is not reported.
    /// </summary>
    public void FBProfileUpdate()
    {
        if (uid.Length > 2)
        {
            Firebase.Auth.UserProfile profile = new Firebase.Auth.UserProfile
            {
                DisplayName = "FBTester",

            };
            auth.CurrentUser.UpdateUserProfileAsync(profile).ContinueWith(task =>
            {
                if (task.IsCanceled)
                {
                    return;
                }
                if (task.IsFaulted)
                {
                    return;
                }
            });

        }
    }

    /// <summary>
    /// Finds the database manager under either object name, fills its nowTime when empty, first
    /// from fbTime and otherwise from UTC now in the same yyyy-MM-ddTHH:mm:ss format, and then asks
    /// it to load the map list.
    /// </summary>
    void TryAutoLoadMapList_WinFallback()
    {
        GameObject ddbObj = GameObject.Find("DB Manager");
        if (ddbObj == null)
            ddbObj = GameObject.Find("ddbManager");
        if (ddbObj == null)
        {
            Debug.LogWarning("[FbManager.TryAutoLoadMapList_WinFallback] DB Manager GameObject 못 찾음 — LoadMapList 호출 건너뜀");
            return;
        }
        var ddb = ddbObj.GetComponent<DynamoDB.ddbManager>();
        if (ddb == null)
        {
            Debug.LogWarning("[FbManager.TryAutoLoadMapList_WinFallback] ddbManager 컴포넌트 없음");
            return;
        }
        // ddbManager.nowTime 이 비어있으면 fbTime 으로 강제 채우기
        if (string.IsNullOrEmpty(ddb.nowTime))
        {
            if (!string.IsNullOrEmpty(fbTime))
            {
                ddb.nowTime = fbTime;
                Debug.Log("[FbManager.TryAutoLoadMapList_WinFallback] ddb.nowTime ← fbTime: " + ddb.nowTime);
            }
            else
            {
                ddb.nowTime = System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss");
                Debug.Log("[FbManager.TryAutoLoadMapList_WinFallback] ddb.nowTime ← UTC now: " + ddb.nowTime);
            }
        }
        Debug.Log("[FbManager.TryAutoLoadMapList_WinFallback] ddbManager.LoadMapList() 호출 (uid=" + uid + ", nowTime=" + ddb.nowTime + ")");
        ddb.LoadMapList();
    }

    // 온라인 모드 돈(credit)/포인트(sgtoken) 표시 전용 Windows 폴백
    void TryRefreshPointCredit_WinFallback()
    {
        if (_winPointCreditRefreshing) return;
        GameObject ddbObj = GameObject.Find("DB Manager");
        if (ddbObj == null)
            ddbObj = GameObject.Find("ddbManager");
        if (ddbObj == null)
        {
            Debug.LogWarning("[FbManager.TryRefreshPointCredit_WinFallback] DB Manager GameObject 못 찾음 — GetSGPoint 호출 건너뜀");
            return;
        }
        var ddb = ddbObj.GetComponent<DynamoDB.ddbManager>();
        if (ddb == null)
        {
            Debug.LogWarning("[FbManager.TryRefreshPointCredit_WinFallback] ddbManager 컴포넌트 없음");
            return;
        }
        // A uid of two characters or fewer is treated as not logged in, the same rule Awake uses
        // for the stored uid.
        if (string.IsNullOrEmpty(uid) || (uid.Length <= 2))
        {
            Debug.LogWarning("[FbManager.TryRefreshPointCredit_WinFallback] uid 비어있음 — GetSGPoint 호출 건너뜀");
            return;
        }
        Debug.Log("[FbManager.TryRefreshPointCredit_WinFallback] ddbManager.GetSGPoint() 호출 (uid=" + uid + ")");
        StartCoroutine(WaitAndApplyPointCredit_WinFallback(ddb));
    }

    bool _winPointCreditRefreshing = false;

    /// <summary>
    /// Polls every 0.25 s for up to 12 s (48 polls) until sendSuccess. Any poll that sees
    /// sendFailed sends another request, at most two retries in total. A timeout clears the guard
    /// flag so a later call can try again.
    /// </summary>
    System.Collections.IEnumerator WaitAndApplyPointCredit_WinFallback(DynamoDB.ddbManager ddb)
    {
        _winPointCreditRefreshing = true;
        ddb.GetSGPoint();
        float elapsed = 0f;
        int retries = 0;
        while (!ddb.sendSuccess && elapsed < 12f)
        {
            if (ddb.sendFailed && retries < 2)
            {
                retries++;
                Debug.LogWarning("[FbManager.WaitAndApplyPointCredit_WinFallback] GetSGPoint 실패 — 재시도 " + retries);
                ddb.GetSGPoint();
            }
            elapsed += 0.25f;
            yield return new WaitForSeconds(0.25f);
        }

        if (!ddb.sendSuccess)
        {
            Debug.LogWarning("[FbManager.WaitAndApplyPointCredit_WinFallback] GetSGPoint 응답 없음(timeout) — HUD 갱신 보류");
            _winPointCreditRefreshing = false;
            yield break;
        }

        // The HUD gets sgPoint and creditTotal, while the PlayMaker global receives ddb.point.
        ApplyPointCreditToHud(ddb.sgPoint, ddb.creditTotal);
        SyncOnlineMatchGlobalPoint(ddb.point);
        Debug.Log("[FbManager.WaitAndApplyPointCredit_WinFallback] HUD 갱신 완료 point=" + ddb.point + " sgPoint=" + ddb.sgPoint + " sgCredit=" + ddb.sgCredit);
        // The same values are applied a second time 1.5 s later.
        yield return new WaitForSeconds(1.5f);
        ApplyPointCreditToHud(ddb.sgPoint, ddb.creditTotal);
        SyncOnlineMatchGlobalPoint(ddb.point);
        _winPointCreditRefreshing = false;
    }

    /// <summary>
    /// Looks for the point and credit Text under NicknamePanel by relative path first, then by full
    /// scene path. GameObject.Find only returns active objects, so an inactive HUD leaves the field
    /// unset and a warning is logged. The second argument receives the credit value.
    /// </summary>
    void ApplyPointCreditToHud(int sgPoint, int sgCredit)
    {
        Text pointText = null;
        Text creditText = null;
        // Avatar Creator UI 의 NicknamePanel 하위만 타깃 (다른 HUD 는 미사용)
        if (NicknamePanel != null)
        {
            Transform pt = NicknamePanel.transform.Find("Login/InfoR/Point/Text");
            Transform ct = NicknamePanel.transform.Find("Login/InfoR/Credit/Text");
            if (pt != null) pointText = pt.GetComponent<Text>();
            if (ct != null) creditText = ct.GetComponent<Text>();
        }
        if (pointText == null)
        {
            GameObject go = GameObject.Find("UIManager/Game/MainMenuUI/Top Panel/NicknamePanel/Login/InfoR/Point/Text");
            if (go != null) pointText = go.GetComponent<Text>();
        }
        if (creditText == null)
        {
            GameObject go = GameObject.Find("UIManager/Game/MainMenuUI/Top Panel/NicknamePanel/Login/InfoR/Credit/Text");
            if (go != null) creditText = go.GetComponent<Text>();
        }
        if (pointText != null) pointText.text = sgPoint.ToString();
        else Debug.LogWarning("[FbManager.ApplyPointCreditToHud] Point HUD Text 못 찾음");
        if (creditText != null) creditText.text = sgCredit.ToString();
        else Debug.LogWarning("[FbManager.ApplyPointCreditToHud] Credit HUD Text 못 찾음");
    }

    /// <summary>
    /// Writes the value into PlayMaker's global int named Point. A missing globals object returns
    /// quietly, and exceptions are logged rather than thrown.
    /// </summary>
    void SyncOnlineMatchGlobalPoint(int sgPoint)
    {
        try
        {
            PlayMakerGlobals g = PlayMakerGlobals.Instance;
            if (g == null || g.Variables == null) return;
            FsmInt f = g.Variables.FindFsmInt("Point");
            if (f != null)
            {
                f.Value = sgPoint;
                Debug.Log("[FbManager.SyncOnlineMatchGlobalPoint] PlayMaker 글로벌 Point ← " + sgPoint + " (온라인 매치 포인트 체크용)");
            }
            else
            {
                Debug.LogWarning("[FbManager.SyncOnlineMatchGlobalPoint] 글로벌 'Point' 변수 없음");
            }
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning("[FbManager.SyncOnlineMatchGlobalPoint] 실패: " + ex.Message);
        }
    }

    /// <summary>
    /// Reads the user's name node over REST. The body is a JSON string in quotes or the literal
    /// null, so anything shorter than 3 characters, including the empty string "\"\"", is ignored;
    /// "\"Ace\"" becomes Ace. The uid check after the request keeps a reply for a previous account
    /// from overwriting the nickname. The name is cached together with its uid for the next
    /// FBProfileLoad.
    /// </summary>
    System.Collections.IEnumerator CoFetchNicknameFromRtdbRest(string targetUid)
    {
        string url = "https://golf-db.example/users/" + targetUid + "/name.json";
        using (UnityEngine.Networking.UnityWebRequest req = UnityEngine.Networking.UnityWebRequest.Get(url))
        {
            req.timeout = 10;
            yield return req.SendWebRequest();
            if (req.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
            {
                Debug.LogWarning("[FbManager.CoFetchNicknameFromRtdbRest] 실패: " + req.error);
                yield break;
            }
            string body = req.downloadHandler.text ?? "";
            body = body.Trim();
            if (body.Length < 3 || body == "null") yield break;
            string parsed = body.Trim('"');
            if (string.IsNullOrEmpty(parsed)) yield break;
            if (uid != targetUid)
            {
                yield break;
            }
            nickname = parsed;
            nicknameFlag = 1;
            PlayerPrefs.SetString("nickname", parsed);
            PlayerPrefs.SetString("nickname_uid", targetUid);
            Debug.Log("[FbManager.CoFetchNicknameFromRtdbRest] nickname ← " + parsed + " (uid=" + targetUid + ")");
        }
    }

    /// <summary>
    /// Sets a nickname at once and raises nicknameFlag, so waiters continue with a placeholder that
    /// the REST fetch may replace later. The order is the cached name when it belongs to this uid,
    /// then winFallbackNickname, then the uid, then a fixed default. Every call also triggers the
    /// map list load and the point/credit refresh.
    /// </summary>
    public void FBProfileLoad()
    {
        {
            string _cached = PlayerPrefs.GetString("nickname", string.Empty);
            string _cachedUid = PlayerPrefs.GetString("nickname_uid", string.Empty);
            // The cached name is dropped only when both it and uid are non-empty and the stored
            // owner differs; with an empty uid any cached name is kept.
            if (!string.IsNullOrEmpty(_cached) && !string.IsNullOrEmpty(uid) && _cachedUid != uid)
                _cached = string.Empty;
            if (!string.IsNullOrEmpty(_cached))
                nickname = _cached;
            else if (!string.IsNullOrEmpty(winFallbackNickname))
                nickname = winFallbackNickname;
            else if (!string.IsNullOrEmpty(uid))
                nickname = uid;   // 마지막 폴백 = UID
            else
                nickname = "TalvaTo";
        }
        nicknameFlag = 1;
        Debug.LogWarning("[RTDB skip on Windows] FBProfileLoad — nickname=" + nickname + " uid=" + uid);
        if (!string.IsNullOrEmpty(uid) && uid.Length > 2)
            StartCoroutine(CoFetchNicknameFromRtdbRest(uid));

        // 로딩 완료/닉네임 확인 시 자동으로 ddbManager.LoadMapList() 호출
        // (PlayMaker state1.callLoadMapList 가 mAPI_GetUserRound 처럼 글로벌 이벤트로 발사되지 않는 경우의 Windows 우회)
        TryAutoLoadMapList_WinFallback();

        // 온라인 모드에서만 블루 포인트(돈) / 레드 포인트(크레딧) 표시용 잔액 갱신
        TryRefreshPointCredit_WinFallback();
    }

    public void FBProfileLoadDebug(string testUid)
    {
        Debug.LogWarning("[RTDB skip on Windows] " + System.Reflection.MethodBase.GetCurrentMethod().Name);
    }

    public void FBInitSetting()
    {
        Debug.LogWarning("[RTDB skip on Windows] " + System.Reflection.MethodBase.GetCurrentMethod().Name);
    }

    /// <summary>
    /// Resets resetFlag to 0, then sets 1 on cancel or failure and 2 on success from a background
    /// continuation.
    /// </summary>
    public void ResetPassword(string emailAddress)
    {
        resetFlag = 0;
        auth.SendPasswordResetEmailAsync(emailAddress).ContinueWith(task =>
        {
            if (task.IsCanceled)
            {
                resetFlag = 1;
                return;
            }
            if (task.IsFaulted)
            {
                resetFlag = 1;
                return;
            }
            resetFlag = 2;
            return;
        });
    }

    public void DebugCurrentUser()
    {
        Firebase.Auth.FirebaseUser user = auth.CurrentUser;
     
    }

    //Rank

    public void GetDistanceRanking()
    {
        Debug.LogWarning("[RTDB skip on Windows] " + System.Reflection.MethodBase.GetCurrentMethod().Name);
    }

    void AddRankingClickNum()
    {
        Debug.LogWarning("[RTDB skip on Windows] " + System.Reflection.MethodBase.GetCurrentMethod().Name);
    }


    /// <summary>
    /// Reverses rows 0..no in place, where no is the last index to include, and returns the same
    /// array. With no=4 it swaps (0,4), (1,3) and (2,2); with no=5 it swaps (0,5), (1,4) and (2,3).
    /// </summary>
    string[,] ReverseRanking(int no, string[,] ranking)
    {
        string[] temp = new string[2];

        for (int i = 0; i <= no / 2; i++)
        {
            temp[0] = ranking[i, 0];
            temp[1] = ranking[i, 1];


            ranking[i, 0] = ranking[no - i, 0];
            ranking[i, 1] = ranking[no - i, 1];

            ranking[no - i, 0] = temp[0];
            ranking[no - i, 1] = temp[1];
        }

        return ranking;
    }

    /// <summary>
    /// Destroys the items tagged Ranking, then creates one item per ranking row in order. The
    /// nested loops only count iterations: the row used is always ranking[no], and the walk ends at
    /// the first null name.
    /// </summary>
    public void SetRankScrollView()
    {
        int no = 0;

        GameObject[] tempObj = GameObject.FindGameObjectsWithTag("Ranking");
        for (int j = 0; j < tempObj.Length; j++)
        {
            Destroy(tempObj[j]);

        }

        string[,] upperBoundTmp = ranking;

        int k = upperBoundTmp.GetUpperBound(0);

        int r = upperBoundTmp.GetUpperBound(1);

        for (int i = upperBoundTmp.GetLowerBound(0); i <= k; i++)
        {
            for (int j = upperBoundTmp.GetLowerBound(1); j <= r; j++)
            {
                if (ranking[no, 0] == null)
                    return;

                // When several rows carry the player's nickname, the last one sets the shown rank,
                // which is 1-based.
                if (nickname == ranking[no, 0])
                {
                    myRanking.text = (no + 1).ToString();
                }



                GameObject obj_DRRank = Instantiate(rankScrollItemPrefab) as GameObject;
                obj_DRRank.transform.SetParent(rankScrollContent.transform, false);
                obj_DRRank.transform.Find("DRCNo").gameObject.GetComponent<Text>().text = (no + 1).ToString();
                obj_DRRank.transform.Find("DRCName").gameObject.GetComponent<Text>().text = ranking[no, 0];
                obj_DRRank.transform.Find("DRCPoint").gameObject.GetComponent<Text>().text = ranking[no, 1];
                no++;
                // no has already been incremented, so only rows 0 to 14 (the first 15 items) are
                // activated; later items keep the prefab's active state.
                if (no < 16)
                {
                    obj_DRRank.SetActive(true);

                }



            }

        }
    }



    //Email Confirm

    public void SendVerificationEmail(string email)
    {
        // Sends a verification email to the current Auth user only; the completion result is not
        // reported.
        if (auth.CurrentUser != null)
        {
            auth.CurrentUser.SendEmailVerificationAsync().ContinueWith(task =>
            {
                if (task.IsCanceled)
                {
                    return;
                }
                if (task.IsFaulted)
                {
                    return;
                }

            });
        }

    }

    public void SignOut()
    {
        if (auth.CurrentUser != null)
        {
            auth.SignOut();
        }
    }


    //NOtice

    public void GetNotice()
    {
        Debug.LogWarning("[RTDB skip on Windows] " + System.Reflection.MethodBase.GetCurrentMethod().Name);
    }

    /// <summary>
    /// Takes the child whose key equals currentLanguage as the message and parses the Status child
    /// as an integer into noticeNum; int.Parse throws when Status is not numeric.
    /// </summary>
    void OnNoticeLoaded(Task<DataSnapshot> task)
    {
        if (!task.IsFaulted && task.IsCompleted)
        {
            foreach (DataSnapshot child in task.Result.Children)
            {
                if (child.Key.ToString() == currentLanguage)
                    noticeMessage = child.Value.ToString();

                if (child.Key.ToString() == "Status")
                    noticeNum = int.Parse(child.Value.ToString());
            }
            noticeFlag = 1;
        }
    }

    //Cloth
    public void GetUserClothList()
    {
        Debug.LogWarning("[RTDB skip on Windows] " + System.Reflection.MethodBase.GetCurrentMethod().Name);
    }

    public void GetBuyableCloth()
    {
        Debug.LogWarning("[RTDB skip on Windows] " + System.Reflection.MethodBase.GetCurrentMethod().Name);
    }

    public void UpdateClothList(string clothname)
    {
        Debug.LogWarning("[RTDB skip on Windows] " + System.Reflection.MethodBase.GetCurrentMethod().Name);


    }

    /// <summary>
    /// Sizes BoughtList to the child count and stores each child key in snapshot order.
    /// </summary>
    void OnBoughtListLoaded(Task<DataSnapshot> task)
    {
        Load = true;

        DataSnapshot snapshot = task.Result;
        BoughtList = new string[snapshot.ChildrenCount];
        int index = 0;
        foreach (DataSnapshot child in snapshot.Children)
        {
            BoughtList[index] = child.Key.ToString();
            index++;
        }
    }

    /// <summary>
    /// Failure sets process, but Load is always set, and prices are parsed with int.Parse at the
    /// same index as their item names.
    /// </summary>
    void OnBuyableListLoaded(Task<DataSnapshot> task)
    {
        if (task.IsFaulted)
        {
            process = true;
        }
        else if (task.IsCanceled)
        {
            process = true;
        }

        Load = true;

        DataSnapshot snapshot = task.Result;
        BuyableList = new string[snapshot.ChildrenCount];
        priceList = new int[snapshot.ChildrenCount];
        int index = 0;
        foreach (DataSnapshot child in snapshot.Children)
        {
            BuyableList[index] = child.Key.ToString();
            priceList[index] = int.Parse(child.Value.ToString());
            index++;
        }
    }


    //Wealth

    public void PointCheck(int point)
    {

        if (uid.Length > 2)
        {
            Firebase.Database.FirebaseDatabase.DefaultInstance.RootReference.Child("users").Child(uid).Child("point").GetValueAsync().ContinueWith(task =>
            {

                if (task.IsFaulted)
                {
                    process = true;
                    return;
                }
                else if (task.IsCanceled)
                {
                    process = true;
                    return;
                }

                DataSnapshot snapshot = task.Result;

                wealth = int.Parse(snapshot.Value.ToString()) - point;


                if (0 <= wealth)
                    Enough = true;
                else notEnough = true;

                Load = true;
            });
        }
    }

    /// <summary>
    /// Sets nicknameFlag in every outcome but Load only on failure; the sex and level handlers
    /// below follow the same pattern.
    /// </summary>
    void OnNicknameLoaded(Task<DataSnapshot> task)
    {
        if (task.IsFaulted)
        {
            Load = true;
        }
        else if (task.IsCompleted)
        {
            DataSnapshot snapshot = task.Result;
            nickname = snapshot.Value.ToString();

        }
        nicknameFlag = 1;


    }

    void OnSexLoaded(Task<DataSnapshot> task)
    {
        if (task.IsFaulted)
        {
            Load = true;
        }
        else if (task.IsCompleted)
        {
            DataSnapshot snapshot = task.Result;
            SEX = int.Parse(snapshot.Value.ToString());

        }

        nicknameFlag = 1;
    }

    public int level;
    void OnLevelLoaded(Task<DataSnapshot> task)
    {
        if (task.IsFaulted)
        {
            Load = true;
        }
        else if (task.IsCompleted)
        {
            DataSnapshot snapshot = task.Result;
            level = int.Parse(snapshot.Value.ToString());

        }

        nicknameFlag = 1;
    }


    /// <summary>
    /// Writes the level under the user's node; success sets Save, failure or cancel sets process.
    /// </summary>
    public void levelSet(int level)
    {
        if (uid.Length > 2)
        {
            Firebase.Database.FirebaseDatabase.DefaultInstance.RootReference.Child("users").Child(uid).Child("level").SetValueAsync(level).ContinueWith(task =>
            {

                if (task.IsFaulted)
                {
                    process = true;

                    return;
                }
                else if (task.IsCanceled)
                {
                    process = true;

                    return;
                }
                Save = true;
            });
        }
    }

    void OnProfileChecked(Task<DataSnapshot> task)
    {
        if (task.IsFaulted)
        {
            Load = true;
        }
        else if (task.IsCompleted)
        {
            DataSnapshot snapshot = task.Result;
        }

        nicknameFlag = 1;
    }

    public void PointSet(int point)
    {
        Debug.LogWarning("[RTDB skip on Windows] " + System.Reflection.MethodBase.GetCurrentMethod().Name);
    }



    /// <summary>
    /// Sets Save only on success, unlike OnSaveAttempted, which sets Save in every outcome.
    /// </summary>
    void OnSaveCompleted(Task task)
    {
        if (task.IsCanceled)
        {
            process = true;
            return;
        }
        if (task.IsFaulted)
        {
            process = true;
            return;
        }



        Save = true;
    }

    public void GetNSetFriendList()
    {
        Debug.LogWarning("[RTDB skip on Windows] " + System.Reflection.MethodBase.GetCurrentMethod().Name);
    }

    /// <summary>
    /// The count is reset before the task checks, so a failed read leaves friendIndex 0 and
    /// friendFlag unchanged.
    /// </summary>
    void OnFriendListLoaded(Task<DataSnapshot> task)
    {
        friendIndex = 0;

        if (task.IsFaulted)
        {
            return;
        }
        else if (task.IsCanceled)
        {
            return;
        }

        DataSnapshot snapshot = task.Result;
        if (snapshot != null)
        {
            foreach (DataSnapshot child in snapshot.Children)
            {
                friends[friendIndex] = child.Value.ToString();
                friendIndexList[friendIndex] = child.Key.ToString();
                friendIndex++;
            }
        }

        friendFlag = true;
    }

    /// <summary>
    /// Save marks that the write ended, and process additionally marks a failure or cancel.
    /// </summary>
    void OnSaveAttempted(Task task)
    {
        if (task.IsFaulted)
        {
            process = true;
        }
        else if (task.IsCanceled)
        {
            process = true;
        }
        Save = true;


    }

    /// <summary>
    /// Clears items tagged Friend and creates one item per filled friend slot, stopping once no
    /// reaches friendIndex.
    /// </summary>
    public void SetFriendsScrollView()
    {
        int no = 0;

        GameObject[] tempObj = GameObject.FindGameObjectsWithTag("Friend");
        for (int j = 0; j < tempObj.Length; j++)
        {
            Destroy(tempObj[j]);
        }

        foreach (string temp in friends)
        {
            if (no >= friendIndex)
                break;

            GameObject obj_Friend = Instantiate(friendsScrollItemPrefab) as GameObject;
            obj_Friend.transform.SetParent(friendsScrollContent.transform, false);
            obj_Friend.transform.Find("FCEmail").gameObject.GetComponent<Text>().text = friends[no];
            no++;
        }
    }

    void OnFriendExistLoaded(Task<DataSnapshot> task)
    {
        if (task.IsFaulted)
        {

            return;
        }
        else if (task.IsCanceled)
        {

            return;
        }
        else if (task.IsCompleted)
        {
            DataSnapshot snapshot = task.Result;
            isFriendExist = snapshot.Value.ToString();

        }
    }

    public void SendFindFriend(string friendEmail)
    {
        Debug.LogWarning("[RTDB skip on Windows] " + System.Reflection.MethodBase.GetCurrentMethod().Name);
    }

    public void ReceiveFindFriend()
    {
        Debug.LogWarning("[RTDB skip on Windows] " + System.Reflection.MethodBase.GetCurrentMethod().Name);
    }

    public void AddFriend(string friendEmail)
    {
        Debug.LogWarning("[RTDB skip on Windows] " + System.Reflection.MethodBase.GetCurrentMethod().Name);

    }

    /// <summary>
    /// Success stores the phone number and sets process, while failure sets Load, so the two
    /// outcomes raise different flags.
    /// </summary>
    void OnPhoneNumberLoaded(Task<DataSnapshot> task)
    {
        if (task.IsFaulted)
        {
            Load = true;
            return;
        }
        else if (task.IsCanceled)
        {
            Load = true;
            return;
        }

        DataSnapshot snapshot = task.Result;
        PN = snapshot.Value.ToString();

        process = true;

    }


    public void DeleteFriend(string email)
    {
        Debug.LogWarning("[RTDB skip on Windows] " + System.Reflection.MethodBase.GetCurrentMethod().Name);
    }



    public void IsFriendOnline()
    {
        Photon.Pun.PhotonNetwork.FindFriends(friends);
    }

    public string otpError = "";
    public string otpSetupUri = "";

    // 전화번호 확인으로 받은 계정 uid — 로그인 완료 전까지 uid 에는 반영하지 않는다
    private string _otpPendingUid = "";

    // 로그인 화면 O0: 전화번호 = OTP 등록 여부 확인 → QR(setupUri) 표시
    public void checkPhoneNumberTest(string phonenumber)
    {
        // The number is kept in PN because phoneCredential later verifies the code against it.
        PN = phonenumber;
        // 결과 대기(process) 시작. 단 등록/QR 완료는 pnCode 로 판정(StartupOTP 이 PN 단독으로 pnCode 채우던 것 방지)
        process = false; pnCode = false; otpError = ""; otpSetupUri = ""; otpPhoneRegistered = false; _otpPendingUid = "";
        // The coroutine first checks registration and then requests the OTP setup URI for the uid
        // the server returned.
        StartCoroutine(CoCheckPhoneThenSetupOtp(phonenumber));
    }

    /// <summary>
    /// process turns true after the registration request, so it is cleared again before the setup
    /// request; pollers must use pnCode to tell success apart. Success ends with pnCode true,
    /// process true and a non-empty otpSetupUri, and every failure ends with process true, pnCode
    /// false and otpError set.
    /// </summary>
    IEnumerator CoCheckPhoneThenSetupOtp(string phone)
    {
        yield return CoCheckPhoneRegistered(phone);
        // A number reported as registered but without a uid is treated the same as unregistered.
        if (!otpPhoneRegistered || string.IsNullOrEmpty(_otpPendingUid))
        {
            otpError = string.IsNullOrEmpty(otpError) ? "phone_not_registered" : otpError;
            process = true;   // 실패
            pnCode = false;   // 미등록/실패 = 확인경로 차단
            yield break;
        }
        // OTPstartup 이 pnCode 를 미리 true 로 세운 경우 setupUri(QR) 이 표시되지 않던 버그 → 초기화
        process = false;
        otpSetupUri = "";
        yield return CoSetupOtp(_otpPendingUid);
        if (string.IsNullOrEmpty(otpSetupUri))
        {
            otpError = string.IsNullOrEmpty(otpError) ? "setup_otp_failed" : otpError;
            process = true;   // 실패
            pnCode = false;
            yield break;
        }
        // QR 발급 성공 = 전화번호 형식 OK → QR 를 보여줄 수 있음. 그리고 process=true → PlayMaker 가 QR 와 함께 값 표시
        pnCode = true;
        process = true;
    }

    // 로그인 화면 O3: 등록된 TOTP 코드로 인증 → 커스텀 토큰 로그인
    public void phoneCredential(string phoneCode)
    {
        // Needs PN from an earlier checkPhoneNumberTest; otherwise it fails at once with
        // phone_missing.
        if (string.IsNullOrEmpty(PN)) { otpError = "phone_missing"; process = true; return; }
        VerifyOtpLogin(PN, phoneCode);
    }

    // OTPstartup 상태가 기대하는 호출: OTPUID 글로벌(= PN 전화번호)로 등록 여부를 확인 → OTPSetup 진입
    public void CheckPhoneRegisteredOtp(string phone)
    {
        // Runs only the registration check; a registered number's uid is held in _otpPendingUid
        // and not in uid.
        otpPhoneRegistered = false; otpError = ""; process = false; _otpPendingUid = "";
        StartCoroutine(CoCheckPhoneRegistered(phone));
    }

    /// <summary>
    /// The phone number is URL-escaped into the path. A transport error puts req.error into
    /// otpError, and any reply sets process true even when the number is not registered.
    /// </summary>
    IEnumerator CoCheckPhoneRegistered(string phone)
    {
        string url = "https://api.example/CheckPhoneRegistered/" + System.Uri.EscapeDataString(phone);
        using (UnityEngine.Networking.UnityWebRequest req = UnityEngine.Networking.UnityWebRequest.Get(url))
        {
            yield return req.SendWebRequest();
            if (req.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
            {
                otpError = req.error; process = true; yield break;
            }
            var resp = UnityEngine.JsonUtility.FromJson<OtpCheckResp>(req.downloadHandler.text);
            otpPhoneRegistered = resp.registered;
            if (resp.registered && !string.IsNullOrEmpty(resp.uid)) _otpPendingUid = resp.uid;
            process = true;
        }
    }

    // 로그인 화면 4: TOTP 코드 검증(서버) → 커스텀 토큰으로 Firebase 로그인 → 닉네임 패널
    public void VerifyOtpLogin(string phone, string code)
    {
        otpLoginSuccess = false; otpError = ""; process = false; pnCode = false;
        StartCoroutine(CoVerifyOtpAndLogin(phone, code));
    }

    /// <summary>
    /// Verifies the code on the server, then signs in with the returned custom token. WaitUntil
    /// keeps the rest of the coroutine on the main thread while the Auth task runs. Any failure
    /// leaves pnCode and otpLoginSuccess false from VerifyOtpLogin's reset, with otpError
    /// explaining why.
    /// </summary>
    IEnumerator CoVerifyOtpAndLogin(string phone, string code)
    {
        string url = "https://api.example/VerifyOtp/" + System.Uri.EscapeDataString(phone) + "/" + System.Uri.EscapeDataString(code);
        using (UnityEngine.Networking.UnityWebRequest req = UnityEngine.Networking.UnityWebRequest.Get(url))
        {
            yield return req.SendWebRequest();
            if (req.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
            {
                otpError = req.error; process = true; yield break;
            }
            var resp = UnityEngine.JsonUtility.FromJson<OtpVerifyResp>(req.downloadHandler.text);
            if (string.IsNullOrEmpty(resp.token))
            {
                otpError = resp.error ?? "invalid_code";
                process = true;   // 실패
                yield break;
            }
            // 커스텀 토큰으로 Firebase 로그인
            var signInTask = auth.SignInWithCustomTokenAsync(resp.token);
            yield return new UnityEngine.WaitUntil(() => signInTask.IsCompleted);
            // 실패(만료·네트워크 등)는 pnCode 로 판정해서 확인경로 차단. process 만으로는 차단 안 되던 버그
            if (signInTask.IsFaulted) { otpError = "firebase_auth_failed"; process = true; yield break; }

            // The session fields and FBProfileLoad run before process is raised, so pollers see a
            // nickname already set.
            uid = auth.CurrentUser.UserId;
            PN = phone;
            login = true;
            checkCurrent = true;
            otpLoginSuccess = true;
            pnCode = true;
            FBProfileLoad();
            process = true;
        }
    }

    // 로그인 화면 O4 대응: 현재 로그인된 uid로 OTP 시크릿/QR URI 확보(미등록 전환)
    public void SetupOtpForCurrentUser()
    {
        // Before login the uid from the phone check is used, otherwise the session uid; with
        // neither, process turns true immediately with no otpError.
        string targetUid = (!login && !string.IsNullOrEmpty(_otpPendingUid)) ? _otpPendingUid : uid;
        if (string.IsNullOrEmpty(targetUid)) { process = true; return; }
        otpSetupUri = ""; otpError = ""; process = false;
        StartCoroutine(CoSetupOtp(targetUid));
    }

    /// <summary>
    /// An error field in a successful HTTP reply is still a failure; on success only uri is kept,
    /// for display as a QR code.
    /// </summary>
    IEnumerator CoSetupOtp(string userId)
    {
        string url = "https://api.example/SetupOtp/" + System.Uri.EscapeDataString(userId);
        using (UnityEngine.Networking.UnityWebRequest req = UnityEngine.Networking.UnityWebRequest.Get(url))
        {
            yield return req.SendWebRequest();
            if (req.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
            {
                otpError = req.error; process = true; yield break;
            }
            var resp = UnityEngine.JsonUtility.FromJson<OtpSetupResp>(req.downloadHandler.text);
            if (!string.IsNullOrEmpty(resp.error))
            {
                otpError = resp.error; process = true; yield break;
            }
            otpSetupUri = resp.uri;   // QR 코드로 표시
            process = true;
        }
    }

    public void GetPhoneNumber()
    {
        Debug.LogWarning("[RTDB skip on Windows] " + System.Reflection.MethodBase.GetCurrentMethod().Name);
    }

    /// <summary>
    /// Deletes the current Auth user. Cancel sets error. Task.Exception is an AggregateException,
    /// whose text starts with that type name, so every fault sets failedWithdraw. Only success sets
    /// process, clears the session flags and signs out.
    /// </summary>
    public void withdrawMembership()
    {
        if (auth.CurrentUser != null)
        {
            auth.CurrentUser.DeleteAsync().ContinueWith(task =>
            {
                if (task.IsCanceled)
                {
                    error = true;
                    return;
                }

                if (task.IsFaulted)
                {

                    if (task.Exception.ToString().Contains("System.AggregateException"))
                    {
                        failedWithdraw = true;
                    }

                    return;
                }

                process = true;
                login = false;
                checkCurrent = false;
                auth.SignOut();
            });
        }
    }

    public bool failedWithdraw;
    //ServerTime
    public string fbTime;

    public void GetServerTime()
    {
        Debug.LogWarning("[RTDB skip on Windows] " + System.Reflection.MethodBase.GetCurrentMethod().Name);
    }

    public void GetFirebaseServerTime()
    {
        // RTDB 대신 Google 서버시간 캐시 사용(PC 로컬 시계 비신뢰). 캐시 준비 전이면 로컬 폴백 + 보강 시도
        bool _fromGoogle;
        // Uses the cached server time when available and otherwise the local UTC clock, reported
        // through _fromGoogle.
        System.DateTime _u = ServerUtcNow(out _fromGoogle);
        fbTime = _u.ToString("yyyy-MM-ddTHH:mm:ss");
        dbError = false; dbProcess = true;
        // Keeps dbProcess true and dbError false for the next 12 s so a polling caller cannot miss
        // the signal.
        StartCoroutine(HoldDbProcessTrue_Win());
        // When the cache is not ready yet, another fetch is started so later calls can use server
        // time.
        if (!_fromGoogle) StartCoroutine(CacheGoogleServerTime());
        Debug.LogWarning("[RTDB skip on Windows] GetFirebaseServerTime fbTime=" + fbTime + (_fromGoogle ? " (구글 캐시 서버시간)" : " (로컬 UTC — 캐시 미준비)"));
    }

    /// <summary>
    /// Completion flag for the time request: GetFirebaseServerTime sets it with dbError false and
    /// then holds it.
    /// </summary>
    public bool dbProcess;
    public bool dbError;

    // 현재 UTC(서버시간) — Google 서버시간 캐시 기준(대시보드 자동조회·Windows 시간동기 공용)
    static System.DateTime _srvUtcAtCache;
    /// <summary>
    /// Realtime at the moment the cache was filled; together with _srvUtcAtCache it lets elapsed
    /// time be added without the local clock.
    /// </summary>
    static float _srvRealtimeAtCache;
    static bool _srvCached = false;

    /// <summary>
    /// Returns the cached server UTC plus the realtime elapsed since caching: cached 12:00:00 at
    /// realtime 30 s and read at 95.5 s gives 12:01:05.5. Before any successful cache it returns
    /// the local UTC clock.
    /// </summary>
    public System.DateTime ServerUtcNow(out bool fromGoogle)
    {
        if (_srvCached) { fromGoogle = true; return _srvUtcAtCache.AddSeconds(Time.realtimeSinceStartup - _srvRealtimeAtCache); }
        fromGoogle = false; return System.DateTime.UtcNow;
    }

    /// <summary>
    /// Reads the HTTP Date header of a lightweight 204 response and parses it as UTC with the
    /// invariant culture. The header has one-second resolution, so the cache is only that precise.
    /// A failed request has no header, and the earlier cache, if any, is kept.
    /// </summary>
    public System.Collections.IEnumerator CacheGoogleServerTime()
    {
        using (UnityWebRequest req = UnityWebRequest.Get("https://www.google.com/generate_204"))
        {
            req.timeout = 8;
            yield return req.SendWebRequest();
            string d = req.GetResponseHeader("Date");
            System.DateTime utc;
            if (!string.IsNullOrEmpty(d) && System.DateTime.TryParse(d, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out utc))
            {
                _srvUtcAtCache = utc; _srvRealtimeAtCache = Time.realtimeSinceStartup; _srvCached = true;
                Debug.Log("[ServerTime] 구글 서버시간 캐시 갱신: " + utc.ToString("yyyy-MM-ddTHH:mm:ss") + "Z");
            }
            else
            {
                Debug.LogWarning("[ServerTime] 구글 Date 파싱 실패 — 로컬 시간 사용");
            }
        }
    }

    // dbProcess를 잠시 유지 — 호출 측(CheckCurrentUser)의 polling 윈도우 안에 잡히도록
    System.Collections.IEnumerator HoldDbProcessTrue_Win()
    {
        // Counts unscaled time, so pausing with Time.timeScale does not lengthen the 12-second
        // hold, and reasserts the flags every frame.
        float hold = 0f;
        while (hold < 12f)
        {
            dbProcess = true;
            dbError = false;
            hold += Time.unscaledDeltaTime;
            yield return null;
        }
    }

    /// <summary>
    /// Phone Auth provider bound to auth in Awake or Update.
    /// </summary>
    PhoneAuthProvider provider;

    private string FAid;

    /// <summary>
    /// Final result of the phone flows: true only after a successful OTP setup URI or a successful
    /// OTP login.
    /// </summary>
    public bool pnCode;
    [HeaderAttribute("PC OTP Login State")]
    public bool otpPhoneRegistered;
    public bool otpLoginSuccess;

    /// <summary>
    /// Handles one value-change event and then unsubscribes from pnQ, so it runs once per
    /// subscription.
    /// </summary>
    void OnDataLoaded(System.Object sender, ValueChangedEventArgs args)
    {

        foreach (DataSnapshot child in args.Snapshot.Children)
        {
            ;

        }
        pnQ.ValueChanged -= OnDataLoaded;
    }

    Query pnQ;

    /// <summary>
    /// Deletes statistics entries whose keys sort at or before the date 29 days ago. The yyyy-MM-dd
    /// keys sort by key in date order and EndAt is inclusive, so that day is removed too. The
    /// removals are not awaited, and deleteFriendFlag is set once they have been issued.
    /// </summary>
    public void debugSnapShot()
    {

        var db = Firebase.Database.FirebaseDatabase.DefaultInstance.RootReference.Child("users").Child(uid).Child("statistics");

        Firebase.Database.Query query = db.OrderByKey();
        System.DateTime today = System.DateTime.Now;

        today = today.AddDays(-29);
        query.EndAt(today.ToString("yyyy-MM-dd")).GetValueAsync().ContinueWith(task => {

            if (task.IsFaulted)
            {
                return;
            }
            else if (task.IsCanceled)
            {
                return;
            }
            else
            {
                DataSnapshot snapshot = task.Result;

                if (snapshot != null)
                {
                    foreach (DataSnapshot child in snapshot.Children)
                    {



                        db.Child(child.Key).RemoveValueAsync();



                    }
                }
                deleteFriendFlag = true;
            }
        }
        );





    }

    public bool error;
    public void DownloadImageFromGCS(string localPath)
    {
        string imagePath = "Profile/faceImage/" + uid + ".png"; // GCS 버킷 내 파일 경로
        StorageReference gcsFileRef = storageRef.Child(imagePath); // 다운로드할 파일 참조

        try
        {
            // 현재 로그인된 사용자 정보 확인
            if (auth.CurrentUser == null)
            {
                return;
            }

            // 다운로드 URL 가져오기
            gcsFileRef.GetDownloadUrlAsync().ContinueWithOnMainThread(task =>
            {
                if (!task.IsCompletedSuccessfully) return;
                string url = task.Result.ToString();
                string path = url;
            });
        }

        catch (System.Exception)
        {
        }
    }


    //Profile Image
    public void LoadSavedProfileImage()
    {
        try
        {
            string localPath = System.IO.Path.Combine(SgPaths.PersistentDataPath, uid + "_profile.png");
            // 로컬 파일이 있으면 바로 불러오기

            if (File.Exists(localPath))
            {
                byte[] imageBytes = File.ReadAllBytes(localPath);
                Texture2D texture = new Texture2D(2, 2);
                if (texture.LoadImage(imageBytes))
                {

                    profileImage.texture = texture;
                    myFace.SetActive(true);
                    Sprite _sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));

                    ProfileImage.GetComponent<Image>().sprite = _sprite;
                }
            }
            else
            {
                DownloadImageOnGCS(localPath);
            }
        }
        catch (System.Exception)
        {
        }
    }

    /// <summary>
    /// Resolves the download URL of the uid's image in Storage and applies it. Being async void, it
    /// catches and logs every exception, including one raised when storageRef has not been set yet
    /// by the dependency check.
    /// </summary>
    public async void DownloadImageOnGCS(string localPath)
    {
        try

        {

            // 현재 로그인된 사용자 정보 확인

            if (Firebase.Auth.FirebaseAuth.DefaultInstance.CurrentUser == null)
            {

                return;

            }

            string imagePath = "Profile/faceImage/" + uid + ".png";
            // GCS 버킷 내 파일 경로

            StorageReference gcsFileRef = storageRef.Child(imagePath);
            // 다운로드할 파일 참조

            System.Uri downloadUrl = await gcsFileRef.GetDownloadUrlAsync();

            await DownloadAndApplyImage(downloadUrl.ToString(), localPath);   // 비동기적으로 URL을 기반으로 이미지 다운로드 및 적용

        }
        catch (System.Exception ex)
        {
            Debug.LogError(" 다운로드 실패: " + ex);
        }
    }
    /// <summary>
    /// Task.Yield lets other work run between checks of the request. On success the texture goes to
    /// both image components and is re-encoded as PNG into localPath, the cache
    /// LoadSavedProfileImage reads next time; on failure nothing changes.
    /// </summary>
    async Task DownloadAndApplyImage(string url, string localPath) // async를 사용한 이미지 다운로드 및 적용
    {
        using (UnityWebRequest www = UnityWebRequestTexture.GetTexture(url))
        {
            var request = www.SendWebRequest();
            while (!request.isDone)
            {
                await Task.Yield(); // 다음 프레임까지 대기
            }
            if (www.result != UnityWebRequest.Result.Success)
            {
                return;
            }
            else
            {
                Texture2D texture = DownloadHandlerTexture.GetContent(www);

                profileImage.texture = texture;
                myFace.SetActive(true);


                Sprite _sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));

                ProfileImage.GetComponent<Image>().sprite = _sprite;

                byte[] imgData = texture.EncodeToPNG();
                File.WriteAllBytes(localPath, imgData);
            }
        }
    }
    //이미지 업로드
    public async void UploadProfileImage(string localPath)
    {
        try
        {
            // 현재 로그인된 사용자 정보 확인
            if (Firebase.Auth.FirebaseAuth.DefaultInstance.CurrentUser == null)
            {
                return;
            }

            // Firebase Storage에 파일 업로드
            string filePath = $"Profile/faceImage/{uid}.png";
            await storageRef.Child(filePath).PutFileAsync(localPath);
        }
        catch (Exception ex)
        {
            Debug.LogError(" Firebase Storage 업로드 실패: " + ex);
        }
    }

    /// <summary>
    /// fileTime must match yyyy-MM-dd-HH-mm-ss, or ParseExact throws and the catch logs it. The
    /// parsed time has no Kind, so DateTimeOffset applies the local offset before the Unix
    /// conversion, and two recordings one second apart get names differing by 1. Nothing is
    /// uploaded until swingStorageRef is set by the dependency check.
    /// </summary>
    public async void UploadSwingDataToCloud(string swingData, string fileTime)
    {
        try
        {
            if (swingStorageRef == null)
            {
                Debug.LogError("Firebase Storage가 아직 초기화되지 않았습니다.");
                return;
            }

            // 데이터를 바이트 배열로 변환
            byte[] data = System.Text.Encoding.UTF8.GetBytes(swingData);
            long unixTimestamp =
                new System.DateTimeOffset(System.DateTime.ParseExact(fileTime, "yyyy-MM-dd-HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture))
                    .ToUnixTimeSeconds();
            StorageReference fileRef = swingStorageRef.Child($"{uid}_{unixTimestamp}.json");

            Firebase.Storage.MetadataChange newMetadata = new Firebase.Storage.MetadataChange
            {
                ContentType = "application/json"
            };

            // Awaiting the ContinueWith task waits until the failure check has logged any upload
            // error.
            await fileRef.PutBytesAsync(data, newMetadata)
                .ContinueWith(task =>
                {
                    if (!task.IsCompleted || task.IsFaulted)
                    {
                        Debug.LogError($"[GCS] 업로드 중 오류 발생: {task.Exception}");
                    }
                });
        }
        catch (Exception e)
        {
            Debug.LogError($"[GCS] 예외 발생: {e}");
        }
    }


}
