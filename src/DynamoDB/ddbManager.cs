/*
 * Singleton MonoBehaviour that links the game to a REST game server through HTTP GET requests and
 * keeps client-side account state: map licenses, credit and point balances, premium subscription
 * status, friends, coaching, rankings and server time. Two polling coroutines started in Awake
 * check the FbManager object's uid once a second and, when it changes, reload licenses and premium
 * status. Most request methods clear a pair of flags (sendSuccess/sendFailed, dbUpdate/dbError or
 * premiumLoaded/premiumFailed), start a coroutine and set one flag from its callback, so PlayMaker
 * states or other callers poll fields instead of getting return values. The license list in Maps,
 * nowTime and the premium fields are shared by CheckBoughtMapList and ApplyPremiumEntitlement,
 * which mark the fieldInfo cards as bought, expired, downloaded or favorite. Balance changes are
 * followed by a debounced RequestBalanceRefresh that rereads every balance from the server.
 */
using UnityEngine;
using Firebase;
using Firebase.Database;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Networking;
using UnityEngine.UI;
using HutongGames.PlayMaker;
using Lean.Localization;
using Firebase.Auth;
using Firebase.Extensions;
using Photon.Pun;
using TalvaTo.HighSpeedCapture;

namespace DynamoDB
{
    public class ddbManager : MonoBehaviour
    {
        /// <summary>
        /// Set only by the first instance's Awake and null until then.
        /// </summary>
        private static ddbManager _Instance;

        public static ddbManager Instance
        {
            get
            {
                return _Instance;
            }
        }

        public bool SaveEnd = false;
        /// <summary>
        /// Many requests clear sendSuccess and sendFailed before starting and set one of them in
        /// their callback, and callers poll them; LoadMapList sets them without clearing them
        /// first.
        /// </summary>
        public bool sendSuccess;
        public bool sendFailed;

        [Serializable]
        public class ScanCondition
        {
        }
        
        [Serializable]
        public class userInfo
        {
        	public List<string> Maps = new List<string>();
        }
		
        [Serializable]
        public class userInfo2
        {
	       	/// <summary>
	       	/// License entries read only by CheckBoughtList2 and CheckMapBought; LoadMapList fills
	       	/// the separate Maps field, not this list.
	       	/// </summary>
	       	public List<MapLimitList> MapLimitList = new List<MapLimitList>();
        }
		
        [Serializable]
        public class UserList
        {
        }
	
		/// <summary>
		/// Course metadata with the same fields as MapList2; TestMapList holds these, and
		/// makeBtnJpn reads MapList2.
		/// </summary>
		[Serializable]
		public class MapList
		{
        	public string FieldName;
        	public string Course;
        	public int No;
        	public string Province;
        	public string AddressEnglish;
        	public string Logo;
        	public string CourseImage;
        	public string OverView;
        	public string FieldNameEnglish;
        	public int Hole;
        	public string URL;
			public bool Finished;
		}
		
		[Serializable]
		public class MapList2
		{
        	public string FieldName;
        	public string Course;
        	public int No;
        	public string Province;
        	public string AddressEnglish;
        	public string Logo;
        	public string CourseImage;
        	public string OverView;
        	public string FieldNameEnglish;
        	public int Hole;
        	public string URL;
			public bool Finished;
		}
		
		/// <summary>
		/// fieldName holds a map code that is compared case-insensitively with fieldInfo.No, and
		/// licenseLimit holds a timestamp string.
		/// </summary>
		[Serializable]
		public class MapLimitList
		{
			public string fieldName;
			public string licenseLimit;		
		}
		
		/// <summary>
		/// Filled from the club login reply; a reply without UserID leaves that field null, which
		/// CheckClubInformation treats as not registered.
		/// </summary>
		public class ClubDBInfo
		{
			public string UserID;
			public string ClubID;
			public string Email;
			public string Name;
		}
		
		[Serializable]
		public class MyRankingInfo {
			public int rank;
			public int sgpoint;
			public string name;
		}
		
		[Serializable]
		public class friendJson
		{
			public friendInfo[] FriendList;			
		}
		
		[Serializable]
		public class studentJson
		{
			public studentInfo[] CoachingList;			
		}
		
		/// <summary>
		/// JsonUtility target for the user type reply; only UserType is read.
		/// </summary>
		public struct CoachStatus{
			public string UserType;
		}
		
		/// <summary>
		/// Shape of the license reply and of the per-user cache file. The code treats a null
		/// MapLimitList as having no license data yet, which is not the same as an empty array.
		/// </summary>
		[Serializable]
		public struct MapInfo
		{
			public MapInfoList[] MapLimitList;			
		}
		
		[Serializable]
		public struct MapInfoList {
			public string fieldName;
			public string licenseLimit;
		}

		/// <summary>
		/// Balance reply read by GetSGPoint and BalanceRefreshRoutine; the field names must match
		/// the JSON keys exactly for JsonUtility to fill them.
		/// </summary>
		[Serializable]
		public struct PointInfo {
			public int Point;
			public int SGpoint;
			public int SGcredit;
			public int SGpremiumCredit;
			public int SGpremiumCreditRemainDays;
		}

		/// <summary>
		/// Premium reply; the strings may come back null and are replaced with empty text in
		/// GetPremiumStatus.
		/// </summary>
		[Serializable]
		public struct PremiumInfo
		{
			public bool active;
			public string premiumUntil;
			public int remainDays;
			public string status;
			public string product;
		}
		
		[Serializable]
		public struct RankingInfo {
			public rankingList[] Ranking;
		}
		
		/// <summary>
		/// UserType "Student" decides whether GetMyFriend puts the entry in the dropdown.
		/// </summary>
		[Serializable]
		public struct friendInfo {
			public string Email;
			public string UserType;
			public string UserID;
			public string Name;
		}
		
		[Serializable]
		public struct rankingList {
			public string name;
			public int value;
		}
		
		[Serializable]
		public struct studentInfo {
			public string Email;
			public string UserID;
			public string Name;
		}

        /// <summary>
        /// Purchase reply. JsonUtility leaves absent fields at zero or null, so UpdateMap uses
        /// HasKey to confirm that SGcredit, SGpremiumCredit, charged and pay are really in the body
        /// before it trusts them.
        /// </summary>
        [Serializable]
        private class MapBuyReply
        {
            public string status;
            public bool ok;
            public string paid;
            public int cost;
            public int charged;
            public string pay;
            public string expiry;
            public bool duplicate;
            public string error;
            public int SGcredit;
            public int SGpremiumCredit;
        }

		public ddbManager.userInfo myUserInfo = new userInfo();
		public ddbManager.userInfo2 myUserInfo2 = new userInfo2();
		
		/// <summary>
		/// Current license list, shared by LoadMapList, the cache methods, CheckBoughtMapList and
		/// PremiumLicense; default(MapInfo), whose list is null, means nothing has been loaded for
		/// this account.
		/// </summary>
		MapInfo Maps = new MapInfo();
		
		/// <summary>
		/// dbUpdate and dbError report UpdateCredit and UpdateMap; GetServerTimeViaGoogle also
		/// clears dbError.
		/// </summary>
		public bool dbUpdate = false;
		public bool dbError = false;
		/// <summary>
		/// Map code of the purchase that is waiting for a reply. UpdateMap ignores another request
		/// for the same code while this is set and less than MAP_BUY_STALE seconds old.
		/// </summary>
		private string _mapBuyInFlightCode;
		private float _mapBuyInFlightAt;
		/// <summary>
		/// _mapBuySeq numbers each purchase. A callback clears the in-flight code only while its
		/// number still equals _mapBuyInFlightSeq, so a late reply to an older request cannot
		/// unblock a newer one.
		/// </summary>
		private int _mapBuySeq;
		private int _mapBuyInFlightSeq;
		/// <summary>
		/// Code, time and HTTP status of the last 4xx purchase reply; UpdateMap blocks that code
		/// for MAP_BUY_REJECT_HOLD seconds.
		/// </summary>
		private string _mapBuyRejCode;
		/// <summary>
		/// -100 keeps the first hold check false: at unscaled time 0, 0 - (-100) = 100, which is
		/// not below 8.
		/// </summary>
		private float _mapBuyRejAt = -100f;
		private long _mapBuyRejStatus;
		private const float MAP_BUY_REJECT_HOLD = 8f;
		/// <summary>
		/// Last time a client-side shortage was logged; MAP_BUY_GUARD_THROTTLE spaces those logs 2
		/// s apart.
		/// </summary>
		private float _mapBuyGuardAt = -100f;
		private const float MAP_BUY_GUARD_THROTTLE = 2f;
		/// <summary>
		/// After 45 s an unanswered purchase stops blocking new taps on the same code.
		/// </summary>
		private const float MAP_BUY_STALE = 45f;

		public ddbManager.ScanCondition conditions;
		/// <summary>
		/// Set true after a card pass or a time fetch; PlayMaker-side waits poll it.
		/// </summary>
		public bool dbProcess = false;
		
		/// <summary>
		/// Parent of the map cards; the card passes call GetComponent&lt;fieldInfo&gt; on every
		/// child and use the result without a null check.
		/// </summary>
		public Transform fieldList;
		public GameObject fieldBtn;
		
		private GameObject tempObj;
		/// <summary>
		/// Scratch reference reused by every card loop and by makeBtnJpn.
		/// </summary>
		private fieldInfo tempInfo;
		/// <summary>
		/// True after a card pass that had license data; cleared when the account changes.
		/// </summary>
		public bool checkMap = false;
		/// <summary>
		/// True when Maps came from the local cache rather than a server reply; cached licenses
		/// then count only for maps that MapCache reports playable.
		/// </summary>
		private bool licensesFromCache;
		/// <summary>
		/// uid of the last LoadMapList request, used to name the cache file.
		/// </summary>
		private string _licenseUid;
		
		public UserList loginedUsr;
		
		/// <summary>
		/// Last request address that was built; every request overwrites it.
		/// </summary>
		string tempAddress = "";
		
		public bool pnFailed = false;
		
		public bool userExist;

		public ScreenRecorder recorder;
		
		/// <summary>
		/// Body of the last successful SendAWSurl or NewUserAdd reply.
		/// </summary>
		public string resultString = "";
		public bool clubRegistered = false;
		public bool notRegistered = false;
		public int nameLength;
		/// <summary>
		/// The set* values are filled by callers and assembled into the NewUserAdd path.
		/// </summary>
		public string setUID = "";
		public string setEmail = "";
		public string setSex = "";
		public string setName = "";
		public string setLevel = "";
		public string setClubID = "";
		public string setDeviceID = "";
		public string setPN = "";

		/// <summary>
		/// When debugURL is true, NewUserAdd sends debugAddress instead of the address it built,
		/// and debugResult keeps the reply.
		/// </summary>
		public string debugAddress = "";
		public string debugResult;
		public bool debugURL = false;				
		
        /// <summary>
        /// Local copies of the server balances. Purchase replies, UpdateCredit and the refresh
        /// routines overwrite them.
        /// </summary>
        public int point;
        public int sgPoint;
        public int sgCredit;
        public int premiumCredit;
        public int premiumCreditRemainDays;
        /// <summary>
        /// Time when the pending debounced refresh may run, and whether a routine is already
        /// waiting for it.
        /// </summary>
        private float _balanceRefreshAt;
        private bool _balanceRefreshWaiting;
        /// <summary>
        /// Both credit pools together, as ChoosePay sees them.
        /// </summary>
        public int creditTotal { get { return sgCredit + premiumCredit; } }
        
        /// <summary>
        /// The first instance becomes Instance and survives scene loads.
        /// </summary>
        private void Awake()
        {
            if (_Instance == null)
            {
                _Instance = this;
                DontDestroyOnLoad(this.gameObject);
            }
            // Both polling loops start in every instance, not only in the one stored in _Instance.
            StartCoroutine(CoAutoLoadMapList());
            StartCoroutine(CoAutoLoadPremiumStatus());
        }

        /// <summary>
        /// Runs for the object's lifetime and reloads licenses once per account change.
        /// </summary>
        private System.Collections.IEnumerator CoAutoLoadMapList()
        {
            string lastUid = "";
            while (true)
            {
                GameObject f = GameObject.Find("FbManager");
                FbManager fb = f != null ? f.GetComponent<FbManager>() : null;
                // A uid longer than two characters counts as signed in, the same test most request
                // methods use.
                if (fb != null && !string.IsNullOrEmpty(fb.uid) && fb.uid.Length > 2 && fb.uid != lastUid)
                {
                    // A previous uid means the account changed. Clearing Maps and checkMap stops
                    // the old account's licenses from marking cards for the new one.
                    if (lastUid.Length > 0)
                    {
                        checkMap = false;
                        Maps = default(MapInfo);
                    }
                    lastUid = fb.uid;
                    // Waits for nowTime before LoadMapList, so expiry checks in CheckBoughtMapList
                    // have a time to compare with.
                    yield return StartCoroutine(FillNowTimeForLicense(fb));
                    LoadMapList();
                }
                yield return new WaitForSeconds(1f);
            }
        }

        /// <summary>
        /// Does nothing when nowTime is already set; otherwise takes FbManager's server time,
        /// falling back to device UTC.
        /// </summary>
        private System.Collections.IEnumerator FillNowTimeForLicense(FbManager fb)
        {
            if (!string.IsNullOrEmpty(nowTime))
            {
                yield break;
            }
            if (string.IsNullOrEmpty(fb.fbTime))
            {
                // Exceptions from the request are ignored, and the wait below then runs out.
                try { fb.GetFirebaseServerTime(); } catch (System.Exception) { }
                // Checks every 0.25 s of real time for at most 5 s, about 20 checks; real time
                // keeps a timeScale of 0 from stalling the wait.
                for (float w = 0f; string.IsNullOrEmpty(fb.fbTime) && w < 5f; w += 0.25f)
                {
                    yield return new WaitForSecondsRealtime(0.25f);
                }
            }
            // The device fallback uses the same yyyy-MM-ddTHH:mm:ss layout as every other writer
            // of nowTime.
            nowTime = !string.IsNullOrEmpty(fb.fbTime)
                ? fb.fbTime
                : System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss");
        }

        /// <summary>
        /// Resets and refetches premium status each time the signed-in uid changes.
        /// </summary>
        private System.Collections.IEnumerator CoAutoLoadPremiumStatus()
        {
            string lastUid = "";
            while (true)
            {
                GameObject f = GameObject.Find("FbManager");
                if (f != null)
                {
                    FbManager fb = f.GetComponent<FbManager>();
                    if (fb != null && !string.IsNullOrEmpty(fb.uid) && fb.uid.Length > 2 && fb.uid != lastUid)
                    {
                        lastUid = fb.uid;
                        // The premium fields are cleared before the fetch so the previous
                        // account's subscription is not applied. ApplyPremiumEntitlement then
                        // locks premium cards, or lets cached ones through while the status is
                        // unknown, until GetPremiumStatus answers.
                        premiumActive = false;
                        premiumUntil = "";
                        premiumRemainDays = 0;
                        premiumStatus = "";
                        premiumProduct = "";
                        premiumUid = "";
                        ApplyPremiumEntitlement();
                        GetPremiumStatus();
                    }
                }
                yield return new WaitForSeconds(1f);
            }
        }

		public void singletest(string text)
		{
		}

  		/// <summary>
  		/// Reads the three values from this object's PlayMakerFSM and passes them on. The overload
  		/// only writes them into the FSM on the DB Manager object through SetupData and sends
  		/// nothing.
  		/// </summary>
  		public void Upload()
		{
			PlayMakerFSM fsm = gameObject.GetComponent<PlayMakerFSM>();
			Upload(fsm.FsmVariables.GetFsmString("UserID").Value, fsm.FsmVariables.GetFsmString("FileName").Value, fsm.FsmVariables.GetFsmString("JsonData").Value);
		}

		public void Upload( string UserID, string filename, string jsonData)
		{
			SetupData(jsonData, UserID, filename);
		}

		[ContextMenu("▶ Load Map List (golfserver.example 호출)")]
        public void LoadMapList()
        {
            GameObject f = GameObject.Find("FbManager");
            if (f == null)
            {
                return;
            }
            FbManager fb = f.GetComponent<FbManager>();
            if (fb == null)
            {
                return;
            }

			if (string.IsNullOrEmpty(fb.uid))
			{
				return;
			}

			// _licenseUid is fixed before the request, so the reply is cached under the uid that
			// asked for it even if FbManager.uid changes meanwhile.
			_licenseUid = fb.uid;
            tempAddress = "https://golfserver.example/GetMapLicense/"+ fb.uid;  
     		StartCoroutine(DownloadInformation(tempAddress, (response) => {
				// On failure Maps keeps its value, so the cards keep whatever the cache or an
				// earlier reply gave them.
				if (response.isNetworkError || response.isHttpError) {
					sendFailed = true;
				} else {
					sendSuccess = true;
					Maps = JsonUtility.FromJson<MapInfo>(response.downloadHandler.text);
					// A reply without MapLimitList is neither cached nor applied to the cards.
					if (Maps.MapLimitList == null)
					{
						return;
					}
					// Fresh server data, so the playability checks that apply only to cached
					// licenses stop applying.
					licensesFromCache = false;
					SaveLicenseCache();
					if (fieldList != null)
					{
						if (string.IsNullOrEmpty(nowTime))
						{
							nowTime = System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss");
						}
						CheckBoughtMapList();
					}
				}
			}));
        }


		/// <summary>
		/// Tells the server to add boughtCredit (negative values spend) and mirrors the change
		/// locally after success.
		/// </summary>
		public void UpdateCredit(int boughtCredit)
		{
			dbUpdate = false;
			dbError = false;
			try {
		             // Throws when FbManager is missing, and the catch turns that into dbError.
		             tempAddress = "https://golfserver.example/CreditUp/"+ GameObject.Find("FbManager").GetComponent<FbManager>().uid + "/"
				+ boughtCredit.ToString();
     		     	StartCoroutine(DownloadInformation(tempAddress, (response) => {
					if (response.isNetworkError || response.isHttpError) {
						dbError = true;
					} else {
						// A negative amount comes out of subscription credit first. Example:
						// premiumCredit 1, sgCredit 5, boughtCredit -1 gives premiumCredit 0 and
						// sgCredit 5; a second -1 then takes sgCredit to 4. Max keeps
						// premiumCredit from going below zero, and any remainder of the spend is
						// not moved to sgCredit.
						if (boughtCredit < 0 && premiumCredit > 0)
						{
							premiumCredit = Mathf.Max(0, premiumCredit + boughtCredit);
						}
						else
						{
							sgCredit += boughtCredit;
						}
						dbUpdate = true;
				// A spend also rereads the server balances, which replace these local estimates.
				if (boughtCredit < 0)
				{
					RequestBalanceRefresh();
				}
				}
     				}));
			}
			catch (Exception) {
				dbError = true;
			}
		}

        /// <summary>
        /// Lifts the rejection hold only when it came from a 402 reply, so a retry can go out at
        /// once once credit is available; other 4xx holds keep running.
        /// </summary>
        public void ClearMapBuyRejection()
        {
            if (_mapBuyRejStatus == 402)
            {
                _mapBuyRejCode = null;
                _mapBuyRejAt = -100f;
            }
        }

        /// <summary>
        /// Looks for the quoted key, such as "SGcredit", which tells a key sent with value 0 apart
        /// from one JsonUtility left at 0. It also matches the same text inside a string value.
        /// </summary>
        private static bool HasKey(string body, string key)
        {
            return !string.IsNullOrEmpty(body) && body.Contains("\"" + key + "\"");
        }

        /// <summary>
        /// Returns the Firebase user only when FbManager is signed in, the device has some network,
        /// and the auth session's user id equals fb.uid; any exception gives null. With a null
        /// user, UpdateMap sends the purchase with no token and no pay parameter.
        /// </summary>
        private static Firebase.Auth.FirebaseUser MapBuyUser(FbManager fb)
        {
            try
            {
                if (fb == null || fb.auth == null || string.IsNullOrEmpty(fb.uid) || fb.uid.Length <= 2)
                {
                    return null;
                }
                if (Application.internetReachability == NetworkReachability.NotReachable)
                {
                    return null;
                }
                Firebase.Auth.FirebaseUser u = fb.auth.CurrentUser;
                return u != null && u.UserId == fb.uid ? u : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public bool MapBuySignedIn()
        {
            GameObject f = GameObject.Find("FbManager");
            return MapBuyUser(f != null ? f.GetComponent<FbManager>() : null) != null;
        }

        /// <summary>
        /// Runs the Firebase TokenAsync task inside a coroutine: it waits frame by frame until the
        /// task finishes or limit seconds of unscaled time pass, then calls done once with the
        /// token, or with null on a throw, fault, cancel, timeout or empty result. A timed-out task
        /// is not cancelled.
        /// </summary>
        private static IEnumerator MapBuyToken(FirebaseUser u, bool force, float limit, Action<string> done)
        {
            System.Threading.Tasks.Task<string> t = null;
            try { t = u.TokenAsync(force); } catch (Exception) { }
            if (t == null) { done(null); yield break; }
            float until = Time.unscaledTime + limit;
            while (!t.IsCompleted && Time.unscaledTime < until)
            {
                yield return null;
            }
            string tok = null;
            try
            {
                if (t.IsCompleted && !t.IsFaulted && !t.IsCanceled)
                {
                    tok = t.Result;
                }
            }
            catch (Exception) { }
            done(string.IsNullOrEmpty(tok) ? null : tok);
        }

        /// <summary>
        /// Sends the purchase GET at most twice and calls callback at most once, with the final
        /// request.
        /// </summary>
        private IEnumerator MapBuyRequest(string url, Firebase.Auth.FirebaseUser user,
            Action<UnityWebRequest> callback)
        {
            int attempt = 0;
            while (attempt < 2)
            {
                string tok = null;
                if (user != null)
                {
                    // The first attempt uses the cached token with 3 s to answer; the second
                    // forces a refresh and allows 5 s.
                    yield return MapBuyToken(user, attempt > 0, attempt > 0 ? 5f : 3f,
                        (string t) => { tok = t; });
                }
                // With a user but no token on the first attempt, nothing is sent and the loop goes
                // straight to the forced refresh. The second attempt sends even without a token,
                // so once the coroutine finishes, callback has run exactly once.
                if (user == null || attempt != 0 || tok != null)
                {
                    using (UnityWebRequest req = UnityWebRequest.Get(url))
                    {
                        req.redirectLimit = 10;
                        req.timeout = 15;
                        if (tok != null)
                        {
                            req.SetRequestHeader("Authorization", "Bearer " + tok);
                        }
                        yield return req.SendWebRequest();
                        // A 401 on the first attempt is logged and retried with a new token
                        // instead of being passed back; a 401 on the second attempt reaches
                        // callback like any other error.
                        if (user != null && attempt == 0 && req.responseCode == 401)
                        {
                            MapPurchasePricing.Note("구매 401 — 토큰 새로 받아 한 번 더");
                        }
                        else
                        {
                            // callback runs inside using, so the request is disposed as soon as it
                            // returns; callers must copy what they need during the call.
                            callback(req);
                            break;
                        }
                    }
                }
                attempt++;
            }
        }

        /// <summary>
        /// Returns null for an empty body or a JsonUtility exception, and the callers then skip the
        /// balance updates.
        /// </summary>
        private static MapBuyReply ParseMapBuyReply(string body)
        {
            if (string.IsNullOrEmpty(body))
            {
                return null;
            }
            try
            {
                return JsonUtility.FromJson<MapBuyReply>(body);
            }
            catch (Exception) { return null; }
        }

		/// <summary>
		/// Buys or renews the license for mapCode. Guards run in order: premium lock, data
		/// connection, code lookup, premium lock again, rejection hold, in-flight check and client
		/// credit check, and each failed guard except the in-flight check sets dbError. After that
		/// one authenticated request goes out, and its reply updates the balances and licenses.
		/// </summary>
		public void UpdateMap(int credit, string mapCode)
		{
			dbUpdate = false;
			dbError = false;
			// Checked before any lookup so a locked code fails at once; checked again below
			// because mapCode may be filled in from PlayMaker or the UI.
			if (PremiumGate.IsPremiumCode(mapCode) && !PremiumGate.SubscriberActive)
			{
				PremiumGate.NotifyLockedAttempt(mapCode);
				dbError = true;
				return;
			}
			if (OfflineFeatureNotice.NoDataConnection)
			{
				OfflineFeatureNotice.ShowNeedData("맵 구매");
				dbError = true;
				return;
			}
			try {
				GameObject fbObj = GameObject.Find("FbManager");
				FbManager fb = fbObj != null ? fbObj.GetComponent<FbManager>() : null;
				if (fb == null)
				{
					dbError = true;
					return;
				}
				// An empty code falls back first to the PlayMaker global mapCode, then to
				// ResolveCurrentMapNo, which matches the visible map name to a card.
				if (string.IsNullOrWhiteSpace(mapCode))
				{
					FsmString mapCodeVar = PlayMakerGlobals.Instance != null ? PlayMakerGlobals.Instance.Variables.FindFsmString("mapCode") : null;
					if (mapCodeVar != null && !string.IsNullOrWhiteSpace(mapCodeVar.Value))
					{
						mapCode = mapCodeVar.Value.Trim();
					}
				}
				if (string.IsNullOrWhiteSpace(mapCode))
				{
					mapCode = ResolveCurrentMapNo();
					if (string.IsNullOrWhiteSpace(mapCode))
					{
						dbError = true;
						return;
					}
				}
				if (PremiumGate.IsPremiumCode(mapCode) && !PremiumGate.SubscriberActive)
				{
					PremiumGate.NotifyLockedAttempt(mapCode);
					dbError = true;
					return;
				}
				// A 4xx for the same code less than 8 s ago fails at once without a request.
				// Example: rejected at t=10, a retry at t=15 gives 5 < 8 and is blocked, while one
				// at t=19 is sent.
				bool recentReject = _mapBuyRejCode == mapCode
					&& Time.unscaledTime - _mapBuyRejAt < MAP_BUY_REJECT_HOLD;
				if (recentReject)
				{
					dbError = true;
					return;
				}

				// A request for the same code already in flight within 45 s makes this call return
				// with neither flag set, so the earlier request's callback decides the outcome.
				bool inFlight = _mapBuyInFlightCode == mapCode
					&& Time.unscaledTime - _mapBuyInFlightAt < MAP_BUY_STALE;
				if (inFlight)
				{
					return;
				}

				FirebaseUser buyUser = MapBuyUser(fb);
				// SignedIn is set before ChoosePay, which decides from the code and the two
				// balances; null means the client judges credit too low.
				MapPurchasePricing.SignedIn = buyUser != null;
				string pay = MapPurchasePricing.ChoosePay(mapCode, sgCredit, premiumCredit);
				if (pay == null)
				{
					dbError = true;
					// The log and OnShortage run at most once every 2 s, so repeated taps don't
					// repeat them.
					if (Time.unscaledTime - _mapBuyGuardAt >= MAP_BUY_GUARD_THROTTLE)
					{
						_mapBuyGuardAt = Time.unscaledTime;
						MapPurchasePricing.Note("앱 판정 크레딧 부족 code=" + mapCode
							+ " sg=" + sgCredit + " sub=" + premiumCredit + " sel=" + MapPurchasePricing.SelectedPay);
						MapPurchasePricing.OnShortage();
					}
					return;
				}

				// The server time string goes into the path; when FbManager has none, device UTC
				// is used and also stored back into fb.fbTime.
				string fbTime = fb.fbTime;
				if (string.IsNullOrEmpty(fbTime))
				{
					fbTime = System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss");
					fb.fbTime = fbTime;
				}

				// Sign-in state is read again just before the path is built. pay is added only for
				// a signed-in user, who also gets the token header in MapBuyRequest.
				FirebaseUser reqUser = MapBuyUser(fb);
				string path = "https://golfserver.example/UpdateMapLicense/" + fb.uid
					+ "/" + mapCode + "/" + fbTime;
				if (reqUser != null)
				{
					path = path + "?pay=" + pay;
				}
				tempAddress = path;
				string reqCode = mapCode;
				// The request is marked in flight and numbered before it starts, so another tap in
				// the same frame is already blocked.
				_mapBuyInFlightCode = reqCode;
				_mapBuyInFlightAt = Time.unscaledTime;
				int seq = ++_mapBuySeq;
				_mapBuyInFlightSeq = seq;
				MapPurchasePricing.LastPurchaseAt = Time.unscaledTime;
				MapPurchasePricing.Note("구매 요청 code=" + reqCode + " pay="
					+ (reqUser != null ? pay : "(없음·로그인 토큰 없음)") + " sg=" + sgCredit
					+ " sub=" + premiumCredit);
                StartCoroutine(MapBuyRequest(path, reqUser, (UnityWebRequest response) => {
					// Only the callback of the latest request clears the in-flight code.
					if (_mapBuyInFlightSeq == seq)
					{
						_mapBuyInFlightCode = null;
					}
					long httpCode = response.responseCode;
					string body = response.downloadHandler != null ? response.downloadHandler.text : null;
					if (response.isNetworkError || response.isHttpError) {
						dbError = true;
						// Any 4xx starts the 8 s hold for this code; 5xx replies and network
						// errors don't.
						if (httpCode >= 400 && httpCode < 500)
						{
							_mapBuyRejCode = reqCode;
							_mapBuyRejAt = Time.unscaledTime;
							_mapBuyRejStatus = httpCode;
						}
						MapPurchasePricing.Note("구매 거절 http=" + httpCode + " code=" + reqCode + " body=" + body);
						// A 402 may carry the server's balances, which replace the local ones; a
						// full refresh and the shortage handler follow.
						if (httpCode == 402)
						{
							MapBuyReply refuse = ParseMapBuyReply(body);
							if (refuse != null)
							{
								if (HasKey(body, "SGcredit")) { sgCredit = refuse.SGcredit; }
								if (HasKey(body, "SGpremiumCredit")) { premiumCredit = refuse.SGpremiumCredit; }
							}
							RequestBalanceRefresh();
							MapPurchasePricing.OnShortage();
						}
					} else {
						// A body with both charged and pay is the newer reply format, which can
						// still report status "error" under a 2xx code.
						if (HasKey(body, "charged") && HasKey(body, "pay"))
						{
							MapBuyReply reply = ParseMapBuyReply(body);
							if (reply != null && reply.status == "error")
							{
								dbError = true;
								MapPurchasePricing.Note("구매 응답 오류 body=" + body);
							}
							else
							{
								if (reply != null)
								{
									// Server balances replace the local ones only for keys
									// actually present in the body.
									if (HasKey(body, "SGcredit")) { sgCredit = reply.SGcredit; }
									if (HasKey(body, "SGpremiumCredit")) { premiumCredit = reply.SGpremiumCredit; }
								}
								MapPurchasePricing.Note("구매 성공(새 서버) code=" + reqCode
									+ " paid=" + (reply != null ? reply.paid : "?")
									+ " charged=" + (reply != null ? reply.charged : -1)
									+ " dup=" + (reply != null && reply.duplicate)
									+ " sg=" + sgCredit + " sub=" + premiumCredit);
								dbUpdate = true;
								RequestBalanceRefresh();
								// Reloading licenses updates the card for the map just bought.
								LoadMapList();
							}
						}
						else
						{
							// A reply without those keys gets the client to take one credit off
							// itself through UpdateCredit(-1), which also triggers a refresh, and
							// then reload licenses.
							MapPurchasePricing.Note("구매 성공(옛 서버 — UpdateCredit -1) code=" + reqCode);
							UpdateCredit(-1);
							LoadMapList();
						}
					}
					}));
			}
			catch (Exception) {
				dbError = true;
			}
		}

        /// <summary>
        /// Takes the first non-blank Text under either of two fixed UI paths, the purchase popup
        /// first and then the detail view. It returns the No of the first active fieldInfo whose
        /// fieldName or FieldNameEnglish equals that text after trimming, or null when no name is
        /// shown or no card matches.
        /// </summary>
        private string ResolveCurrentMapNo()
        {
            string[] bannerNodes = {
                "UIManager/Game/MainMenuUI/MapSelect/PurchaseUI/bg/Map Name",
                "UIManager/Game/MainMenuUI/MapSelect/Scroll View/DetailMap/MapName",
            };
            string display = null;
            foreach (string path in bannerNodes)
            {
                GameObject node = GameObject.Find(path);
                if (node == null)
                {
                    continue;
                }
                Text t = node.GetComponentInChildren<Text>(true);
                if (t != null && !string.IsNullOrWhiteSpace(t.text))
                {
                    display = t.text.Trim();
                    break;
                }
            }
            if (string.IsNullOrEmpty(display))
            {
                return null;
            }
            fieldInfo[] fields = FindObjectsOfType<fieldInfo>();
            for (int i = 0; i < fields.Length; i++)
            {
                fieldInfo f = fields[i];
                if (f == null || string.IsNullOrEmpty(f.No))
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(f.fieldName) && f.fieldName.Trim() == display)
                {
                    return f.No;
                }
                if (!string.IsNullOrEmpty(f.FieldNameEnglish) && f.FieldNameEnglish.Trim() == display)
                {
                    return f.No;
                }
            }
            return null;
        }

		/// <summary>
		/// Card pass driven by myUserInfo2 instead of Maps. Expiry here is a culture-aware string
		/// comparison of nowTime with licenseLimit, without the extra year LicenseExpiry gives
		/// older limits. Flags are only ever set to true, and a later matching entry can set
		/// expired again.
		/// </summary>
		public void CheckBoughtList2()
		{
			string filePath2 = Path.Combine(SgPaths.PersistentDataPath, "maps");
			for (int i = 0, n = fieldList.childCount; i < n; i++)
			{
				tempInfo = fieldList.GetChild(i).GetComponent<fieldInfo>();
				for (int j = 0, m = myUserInfo2.MapLimitList.Count; j < m; j++)
				{
					if (myUserInfo2.MapLimitList[j].fieldName.ToLower().Equals(tempInfo.No.ToLower()))
					{
						tempInfo.bought = true;
						if (string.Compare(nowTime, myUserInfo2.MapLimitList[j].licenseLimit) > 0)
						{
							tempInfo.expired = true;
						}
					}
				}
				// A file named after the map code in the maps folder under persistent data marks
				// the card downloaded.
				if (File.Exists(Path.Combine(filePath2, tempInfo.No)))
				{
					tempInfo.downloaded = true;
				}
				// A positive PlayerPrefs int stored under the map code marks the card favorite and
				// shows its heart.
				if (PlayerPrefs.GetInt(tempInfo.No, 0) > 0)
				{
					tempInfo.heart.SetActive(true);
					tempInfo.favorite = true;
				}
				tempInfo.ApplyOwnedTint();
				tempInfo.enabled = true;
			}
			// Premium cards are decided again after the loop, which overrides what the loop set
			// for them.
			ApplyPremiumEntitlement();
			checkMap = true;
			dbProcess = true;
		}

        /// <summary>
        /// Like CheckBoughtList2, but it stops at the first matching entry, records boughtTime and
        /// decides expiry through IsLicenseExpired.
        /// </summary>
        public void CheckMapBought()
        {
            string filePath2 = Path.Combine(SgPaths.PersistentDataPath, "maps");
            for (int i = 0, n = fieldList.childCount; i < n; i++)
            {
                tempInfo = fieldList.GetChild(i).GetComponent<fieldInfo>();
                if (myUserInfo2.MapLimitList.Count != 0)
                {
                    for (int j = 0, m = myUserInfo2.MapLimitList.Count; j < m; j++)
                    {
                        if (myUserInfo2.MapLimitList[j].fieldName.ToLower().Equals(tempInfo.No.ToLower()))
                        {
                            tempInfo.bought = true;
                            tempInfo.boughtTime = myUserInfo2.MapLimitList[j].licenseLimit;
                            tempInfo.expired = IsLicenseExpired(nowTime, myUserInfo2.MapLimitList[j].licenseLimit);
                            break;
                        }
                    }
                }
                if (File.Exists(Path.Combine(filePath2, tempInfo.No)))
                {
                    tempInfo.downloaded = true;
                }
                if (PlayerPrefs.GetInt(tempInfo.No, 0) > 0)
                {
                    tempInfo.heart.SetActive(true);
                    tempInfo.favorite = true;
                }
                tempInfo.ApplyOwnedTint();
                tempInfo.enabled = true;
            }
            ApplyPremiumEntitlement();
            checkMap = true;
            dbProcess = true;
        }

        /// <summary>
        /// Runs the card pass again when cards exist and licenses are in memory or in the cache;
        /// otherwise it returns, so calling it before data arrives costs nothing.
        /// </summary>
        public void ReapplyBoughtIfReady()
        {
            if (fieldList == null || fieldList.childCount == 0) return;
            if (Maps.MapLimitList == null)
            {
                TryLoadLicenseCache();
            }
            if (Maps.MapLimitList == null) return;
            if (string.IsNullOrEmpty(nowTime))
            {
                nowTime = System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss");
            }
            CheckBoughtMapList();
        }

        /// <summary>
        /// Limits stored before this cutoff are handled differently by LicenseExpiry.
        /// </summary>
        private static readonly System.DateTime LegacyLimitCutoff = new System.DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Unspecified);

        /// <summary>
        /// A limit before the cutoff expires 365 days after the stored value, and a later limit is
        /// the expiry itself. Example: a limit 10 days before the cutoff expires 355 days after the
        /// cutoff.
        /// </summary>
        private static System.DateTime LicenseExpiry(System.DateTime limit)
        {
            return limit < LegacyLimitCutoff ? limit.AddDays(365) : limit;
        }

        /// <summary>
        /// True when now is strictly after the effective expiry of licenseLimit.
        /// </summary>
        internal static bool IsLicenseExpired(string now, string licenseLimit)
        {
            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            System.DateTime nowT;
            // now is parsed with the invariant culture first, then with the current culture;
            // DateTime.Parse throws when both fail.
            if (!System.DateTime.TryParse(now, inv, System.Globalization.DateTimeStyles.None, out nowT))
            {
                nowT = System.DateTime.Parse(now);
            }
            System.DateTime limitT;
            if (System.DateTime.TryParse(licenseLimit, inv, System.Globalization.DateTimeStyles.None, out limitT))
            {
                return nowT > LicenseExpiry(limitT);
            }
            // An unparseable limit falls back to comparing text: now moved back 365 days is
            // compared ordinally with the raw limit. This agrees with the date comparison only
            // when the limit uses the same yyyy-MM-ddTHH:mm:ss layout, and it ignores the cutoff.
            string nowS = nowT.AddDays(-365).ToString("yyyy-MM-ddTHH:mm:ss", inv);
            return string.CompareOrdinal(nowS, licenseLimit) > 0;
        }

        /// <summary>
        /// Prefers the uid of the last LoadMapList request, so the cache file follows the account
        /// that fetched the data.
        /// </summary>
        private string LicenseCacheUid()
        {
            if (!string.IsNullOrEmpty(_licenseUid))
            {
                return _licenseUid;
            }
            GameObject f = GameObject.Find("FbManager");
            FbManager fb = f != null ? f.GetComponent<FbManager>() : null;
            return fb != null ? fb.uid : null;
        }

        /// <summary>
        /// One JSON file per uid under persistent data, so accounts on one device don't share
        /// cached licenses.
        /// </summary>
        private string LicenseCachePath(string uid)
        {
            return Path.Combine(SgPaths.PersistentDataPath, "map_license_" + uid + ".json");
        }

        /// <summary>
        /// File and serialization errors are swallowed and leave the previous cache file in place.
        /// </summary>
        private void SaveLicenseCache()
        {
            try
            {
                string uid = LicenseCacheUid();
                if (string.IsNullOrEmpty(uid) || Maps.MapLimitList == null)
                {
                    return;
                }
                File.WriteAllText(LicenseCachePath(uid), JsonUtility.ToJson(Maps));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Loads only while Maps has no list, so cached data never replaces a server reply; a
        /// successful load sets licensesFromCache.
        /// </summary>
        private bool TryLoadLicenseCache()
        {
            try
            {
                if (Maps.MapLimitList != null)
                {
                    return false;
                }
                string uid = LicenseCacheUid();
                if (string.IsNullOrEmpty(uid))
                {
                    return false;
                }
                string path = LicenseCachePath(uid);
                if (!File.Exists(path))
                {
                    return false;
                }
                MapInfo cached = JsonUtility.FromJson<MapInfo>(File.ReadAllText(path));
                if (cached.MapLimitList == null)
                {
                    return false;
                }
                Maps = cached;
                licensesFromCache = true;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Main card pass: applies licenses from Maps, or from the cache when Maps is empty,
        /// together with the download and favorite state, then lets ApplyPremiumEntitlement decide
        /// the premium cards.
        /// </summary>
        public void CheckBoughtMapList()
        {
            if (Maps.MapLimitList == null)
            {
                TryLoadLicenseCache();
            }
            string filePath2 = Path.Combine(SgPaths.PersistentDataPath, "maps");
            for (int i = 0, n = fieldList.childCount; i < n; i++)
            {
                tempInfo = fieldList.GetChild(i).GetComponent<fieldInfo>();
                if (Maps.MapLimitList != null && Maps.MapLimitList.Length != 0)
                {
                    for (int j = 0, m = Maps.MapLimitList.Length; j < m; j++)
                    {
                        if (Maps.MapLimitList[j].fieldName.ToLower().Equals(tempInfo.No.ToLower()))
                        {
                            // A cached license counts only for a map that MapCache reports
                            // playable; otherwise the card is left as it was.
                            if (licensesFromCache && !MapCache.IsPlayable(tempInfo.No))
                            {
                                break;
                            }
                            tempInfo.bought = true;
                            tempInfo.boughtTime = Maps.MapLimitList[j].licenseLimit;
                            tempInfo.expired = IsLicenseExpired(nowTime, Maps.MapLimitList[j].licenseLimit);
                            break;
                        }
                    }
                }
                if (File.Exists(Path.Combine(filePath2, tempInfo.No)))
                {
                    tempInfo.downloaded = true;
                }
                if (PlayerPrefs.GetInt(tempInfo.No, 0) > 0)
                {
                    tempInfo.heart.SetActive(true);
                    tempInfo.favorite = true;
                }
                tempInfo.ApplyOwnedTint();
                tempInfo.enabled = true;
            }
            ApplyPremiumEntitlement();
            // checkMap stays false when there is no license data at all, so callers can tell an
            // empty pass from a real one; dbProcess is set either way.
            if (Maps.MapLimitList != null)
            {
                checkMap = true;
            }
            dbProcess = true;
        }
		
		/// <summary>
		/// A reply longer than three characters is taken as the account uid and written into
		/// FbManager.uid. The polling coroutines started in Awake notice the new uid within about a
		/// second and reload licenses and premium status.
		/// </summary>
		public void checkPhoneNumberExist(string PN)
		{
			tempAddress = "https://golfserver.example/PhoneCheck/" + PN;
			userExist = false;
			sendFailed = false;
			sendSuccess = false;
     		StartCoroutine(DownloadInformation(tempAddress, (response) => {
				if (response.isNetworkError || response.isHttpError) {
					sendFailed = true;
				} else {
				nameLength = response.downloadHandler.text.Length;
				if (nameLength > 3) {
					GameObject.Find("FbManager").GetComponent<FbManager>().uid = response.downloadHandler.text;
					userExist = true;
				}
				sendSuccess = true;
				}
     			}));
		}

		/// <summary>
		/// Builds one card under fieldList for a course and a hole label. No is "j_" + course
		/// number + "_" + hole, so No 12 with hole "OUT" gives "j_12_OUT"; the card passes use that
		/// same string as the map file name and the favorite key.
		/// </summary>
		public void makeBtnJpn(string hole, MapList2 jpnField)
		{
			tempObj = Instantiate(fieldBtn);
			tempInfo = tempObj.GetComponent<fieldInfo>();
            
			tempInfo.country = "Japan";
			tempInfo.fieldName = jpnField.FieldName + " " + jpnField.Course + " " + hole;
			tempInfo.No = "j_" + jpnField.No.ToString() + "_" + hole;
			tempInfo.bought = false;
			tempInfo.province = jpnField.Province;
			tempInfo.address = jpnField.AddressEnglish;
			tempInfo.logoURL = jpnField.Logo;
			tempInfo.courseURL = jpnField.CourseImage;
			tempInfo.viewURL = jpnField.OverView;
			tempInfo.FieldNameEnglish = jpnField.FieldNameEnglish;
			tempInfo.hole = jpnField.Hole;
			tempInfo.URL = jpnField.URL;
			tempInfo.finished = jpnField.Finished;
			
			tempObj.transform.SetParent(fieldList, false);
			
			tempInfo.enabled = true;
		}
		
    	/// <summary>
    	/// Only stores the three values in the FSM of the DB Manager object, and throws when that
    	/// object is missing.
    	/// </summary>
    	public void SetupData(string jsonData, string UserID, string filename)
		{
			PlayMakerFSM fsm = GameObject.Find("DB Manager").gameObject.GetComponent<PlayMakerFSM>();
			fsm.FsmVariables.GetFsmString("UserID").Value = UserID;
			fsm.FsmVariables.GetFsmString("FileName").Value = filename;
			fsm.FsmVariables.GetFsmString("JsonData").Value = jsonData;
		}
	
		/// <summary>
		/// Finds the first quoted ArraySize key, skips spaces and colons, and returns true only for
		/// a lone 0 followed by a comma, brace, space or the end of the text. "ArraySize": 0, gives
		/// true, while "ArraySize":10 and "ArraySize":05 give false. A missing key or null text
		/// gives false, so that data is still saved.
		/// </summary>
		private static bool IsEmptySwingJson(string json)
		{
			if (string.IsNullOrEmpty(json)) return false;
			const string key = "\"ArraySize\"";
			int k = json.IndexOf(key, StringComparison.Ordinal);
			if (k < 0) return false;
			k += key.Length;
			while (k < json.Length && (json[k] == ' ' || json[k] == ':')) k++;
			return k < json.Length && json[k] == '0'
				&& (k + 1 >= json.Length || json[k + 1] == ',' || json[k + 1] == '}' || json[k + 1] == ' ');
		}

		/// <summary>
		/// Saves a non-empty swing locally, uploads a server copy, stores frames when needed and
		/// then calls URL.
		/// </summary>
		public void SaveAnalysisData(string JsonData, string URL)
		{
			if (!string.Equals(JsonData, "") && !IsEmptySwingJson(JsonData))
			{
				DirectoryInfo dir = new DirectoryInfo(SgPaths.PersistentDataPath + "/Recordings");
				if (!dir.Exists)
				{
					dir.Create();
				}
				// guidMode and SaveStamp are both read before SaveStampUsed, which may change the
				// stamps.
				bool guidMode = !string.IsNullOrEmpty(HighSpeedCaptureController.LastStamp);
				string stamp = HighSpeedCaptureController.SaveStamp;
				HighSpeedCaptureController.SaveStampUsed();
				string name = "Swing" + stamp;
				string jsonName = name + ".json";
				File.WriteAllText(SgPaths.PersistentDataPath + "/Recordings/" + jsonName, JsonData);
				GameObject.Find("FbManager").GetComponent<FbManager>().UploadSwingDataToCloud(
					TalvaTo.SwingServerCopy.Make(JsonData), stamp);
				// Texture frames are saved only when there was no high-speed capture stamp.
				if (!guidMode)
				{
					recorder.SaveTextures(name);
				}
				// Cutting the 5 characters of ".json" leaves "Swing" + stamp as the swing date.
				AIManager.SetSwingDate(jsonName.Substring(0, jsonName.Length - 5));
				StartCoroutine(SendAWSurl(URL));
			}
		}
		
		public void saveDistanceRanking()
		{
		}
		
		/// <summary>
		/// Writes only a local file named with the device's local time to the second; nothing is
		/// uploaded, and two saves in the same second overwrite each other.
		/// </summary>
		public void SaveGameData(String JsonData, String URL)
		{
			if (!string.Equals(JsonData, "") && !IsEmptySwingJson(JsonData))
			{
				DirectoryInfo dir = new DirectoryInfo(SgPaths.PersistentDataPath + "/Recordings");
				if (!dir.Exists)
				{
					dir.Create();
				}
				string name = "Swing" + System.DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + ".json";
				File.WriteAllText(SgPaths.PersistentDataPath + "/Recordings/" + name, JsonData);				
			}
		}
		
     	/// <summary>
     	/// Shared GET for the write methods. It sets sendSuccess or sendFailed, keeps the body in
     	/// resultString on success, and queues a balance refresh after point or swing endpoints. No
     	/// timeout is set here.
     	/// </summary>
     	IEnumerator SendAWSurl(string url) {
         	using (UnityWebRequest request = UnityWebRequest.Get(url)) {
				request.redirectLimit = 10;
				yield return request.SendWebRequest();
				bool creditChanged = url.Contains("/PointCheck/") || url.Contains("/GamePointUp/");
        		if (request.isNetworkError || request.isHttpError) {
            		Debug.Log(request.error);
					sendFailed = true;
        		} else {
					sendSuccess = true;
					Debug.Log(request.downloadHandler);
				if (creditChanged || url.Contains("/setSwingData3/"))
				{
					RequestBalanceRefresh();
				}
					resultString = request.downloadHandler.text;
				}
     		}
		}		

		public string clubUid;
		public string clubClubid;
		public string clubEmail;
		public string clubName;
		
		/// <summary>
		/// Looks up a club ID; exactly one of clubRegistered or notRegistered is set on success,
		/// and no request is made when the device reports no network.
		/// </summary>
		public void CheckClubInformation(string clubId)
		{
			if (Application.internetReachability == NetworkReachability.NotReachable)
			{
				sendFailed = true;
				return;
			}
			sendFailed = false;
			sendSuccess = false;
			clubRegistered = false;
			notRegistered = false;
			tempAddress = "https://golfserver.example/Login/"+ clubId;	
			StartCoroutine(DownloadInformation(tempAddress, (response) => {
			if (response.isNetworkError || response.isHttpError) {
				sendFailed = true;
			} else {
				sendSuccess = true;
				ClubDBInfo clubRequest = JsonUtility.FromJson<ClubDBInfo>(response.downloadHandler.text);
				if (clubRequest.UserID == null) {
					notRegistered = true;
				} else {
				clubUid = clubRequest.UserID;
				clubName = clubRequest.Name;
				clubEmail = clubRequest.Email;
				clubClubid = clubRequest.ClubID;
				clubRegistered = true;
				}
			}
			}));
		}
		
		/// <summary>
		/// Stores only the length of the reply in nameLength; what that length means is left to the
		/// callers.
		/// </summary>
		public void CheckNameDuplication(string name)
		{
			tempAddress = "https://golfserver.example/NameCheck/" + name;
			sendFailed = false;
			sendSuccess = false;
     		StartCoroutine(DownloadInformation(tempAddress, (response) => {
				if (response.isNetworkError || response.isHttpError) {
					sendFailed = true;
				} else {
				nameLength = response.downloadHandler.text.Length;
				sendSuccess = true;
				}
     			}));
		}

		public bool rankFlag;
		public GameObject rankScrollContent;
		public GameObject rankScrollItemPrefab;
		
		/// <summary>
		/// Fetches the distance ranking and rebuilds its rows under rankScrollContent, then sets
		/// rankFlag.
		/// </summary>
		public void GetDistanceRanking()
		{
			sendFailed = false;
			sendSuccess = false;
			rankFlag = false;
			tempAddress = "https://golfserver.example/GetDistanceRanking";
			StartCoroutine(DownloadInformation(tempAddress, (response) => {
				if (response.isNetworkError || response.isHttpError) {
					sendFailed = true;
				} else {
				sendSuccess = true;
				RankingInfo rankingJson = JsonUtility.FromJson<RankingInfo>(response.downloadHandler.text);
				// Every object tagged Ranking is destroyed before the new rows are added, so
				// repeated calls don't stack rows.
				GameObject[] objs = GameObject.FindGameObjectsWithTag("Ranking");
				foreach (GameObject obj in objs)
					{
					Destroy(obj);
					}
				
				for (int i = 0; i < rankingJson.Ranking.Length; i++)
				{
				GameObject rankScrollItem = Instantiate(rankScrollItemPrefab);
				rankScrollItem.transform.SetParent(rankScrollContent.transform, false);
				
				Text rankNo = rankScrollItem.transform.Find("DRCNo").gameObject.GetComponent<Text>();
				// Rows are numbered from 1 in the order of the reply.
				rankNo.text = (i+1).ToString();
				Text playerName = rankScrollItem.transform.Find("DRCName").gameObject.GetComponent<Text>();
				playerName.text = rankingJson.Ranking[i].name;
				Text playerPoint = rankScrollItem.transform.Find("DRCPoint").gameObject.GetComponent<Text>();
				playerPoint.text = rankingJson.Ranking[i].value.ToString();
							
				rankScrollItem.SetActive(true);
				}
				rankFlag = true;
				}					
     			}));
		}

		public bool SubDB;
             
		public string[] friendName;
		public string[] friendUid;
		public string[] friendType;
		
		public string[] studentUid;

		public string[] studentList;
		public Dropdown studentsDropdown;
               
		/// <summary>
		/// The dropdown is cleared at once and refilled in the callback: the user's own nickname
		/// first, then the names of friends whose UserType is Student. friendName, friendUid and
		/// friendType share indices, but dropdown positions don't match them because non-students
		/// are skipped.
		/// </summary>
		public void GetMyFriend()
		{
			sendFailed = false;
			sendSuccess = false;
			studentsDropdown.ClearOptions();
			studentNames.Clear();
			// Without a signed-in uid no request is made, so the dropdown stays empty and both
			// flags stay false.
			if (GameObject.Find("FbManager").GetComponent<FbManager>().uid.Length > 2) {
				tempAddress = "https://golfserver.example/SearchFriend/"+ GameObject.Find("FbManager").GetComponent<FbManager>().uid + "/_";
				StartCoroutine(DownloadInformation(tempAddress, (response) => {
				if (response.isNetworkError || response.isHttpError) {
					sendFailed = true;
				} else {
				sendSuccess = true;
				friendJson friendRequest = JsonUtility.FromJson<friendJson>(response.downloadHandler.text);
				friendName = new string[friendRequest.FriendList.Length];
				friendUid = new string[friendRequest.FriendList.Length];
				friendType = new string[friendRequest.FriendList.Length];
				
				studentNames.Add(GameObject.Find("FbManager").GetComponent<FbManager>().nickname);
				
				for (int i = 0; i < friendRequest.FriendList.Length; i++)
				{
				friendName[i] = friendRequest.FriendList[i].Name;
				friendUid[i] = friendRequest.FriendList[i].UserID;
				friendType[i] = friendRequest.FriendList[i].UserType;
				if (friendRequest.FriendList[i].UserType == "Student")
					{
					studentNames.Add(friendName[i]);
					}
				}
				studentsDropdown.AddOptions(studentNames);				
				}

					}));
			}
		}
     	
		/// <summary>
		/// Same dropdown layout as GetMyFriend but with every coaching entry: the own nickname sits
		/// at index 0, so dropdown index i+1 matches studentList[i] and studentUid[i].
		/// </summary>
		public void GetCoachingList() {
			sendFailed = false;
			sendSuccess = false;
			studentsDropdown.ClearOptions();
			studentNames.Clear();	
			
			if (GameObject.Find("FbManager").GetComponent<FbManager>().uid.Length > 2) {
				tempAddress = "https://golfserver.example/GetCoachingList/"+ GameObject.Find("FbManager").GetComponent<FbManager>().uid;
				StartCoroutine(DownloadInformation(tempAddress, (response) => {
				if (response.isNetworkError || response.isHttpError) {
					sendFailed = true;
				} else {
				sendSuccess = true;
				studentJson studentRequest = JsonUtility.FromJson<studentJson>(response.downloadHandler.text);
				studentList = new string[studentRequest.CoachingList.Length];
				studentUid = new string[studentRequest.CoachingList.Length];
					
				studentNames.Add(GameObject.Find("FbManager").GetComponent<FbManager>().nickname);
				for (int i = 0; i < studentRequest.CoachingList.Length; i++)
				{
				studentList[i] = studentRequest.CoachingList[i].Name;
				studentUid[i] = studentRequest.CoachingList[i].UserID;
				studentNames.Add(studentList[i]);
				}
				studentsDropdown.AddOptions(studentNames);				
				}
					}));
			}
		}

		public bool userAdded;
		public bool addedClub;
					
		public Text myRanking;
		public Text myPoint;
		public Text myName;
		
		/// <summary>
		/// Fills the three ranking Text fields and rankNumber from the reply.
		/// </summary>
		public void GetMyRanking()
		{
			sendFailed = false;
			sendSuccess = false;
			if (GameObject.Find("FbManager").GetComponent<FbManager>().uid.Length > 2) {
				tempAddress = "https://golfserver.example/FindMyRanking/"+ GameObject.Find("FbManager").GetComponent<FbManager>().uid;
				StartCoroutine(DownloadInformation(tempAddress, (response) => {
				if (response.isNetworkError || response.isHttpError) {
					sendFailed = true;
				} else {
					try {
					MyRankingInfo myRankInfo = JsonUtility.FromJson<MyRankingInfo>(response.downloadHandler.text);
				myRanking.text = myRankInfo.rank.ToString();
				rankNumber = myRankInfo.rank.ToString();
				myPoint.text = myRankInfo.sgpoint.ToString();
				myName.text = myRankInfo.name;
					sendSuccess = true;
					} catch (Exception) {
					rankNumber = "999999";
					myPoint.text = "0";
					sendSuccess = true;
					}			
				}

					}));
			}
		}		

		public string userType = "";
		
		/// <summary>
		/// Stores the server's user type string in userType.
		/// </summary>
		public void getCoachStatus()
		{
			sendFailed = false;
			sendSuccess = false;
			if (GameObject.Find("FbManager").GetComponent<FbManager>().uid.Length > 2) {
				tempAddress = "https://golfserver.example/GetUserType/" + GameObject.Find("FbManager").GetComponent<FbManager>().uid;
				StartCoroutine(DownloadInformation(tempAddress, (response) => {
				if (response.isNetworkError || response.isHttpError) {
					sendFailed = true;
				} else {
				sendSuccess = true;
				CoachStatus coachRequest = JsonUtility.FromJson<CoachStatus>(response.downloadHandler.text);
				userType = coachRequest.UserType;
				}

					}));
			}			
		}
		
		public bool premiumActive;
		public int premiumRemainDays;
		public bool premiumLoaded;
		public bool premiumFailed;
		public string premiumUntil = "";
		public string premiumStatus = "";
		public string premiumProduct = "";
		/// <summary>
		/// uid the last premium request was made for.
		/// </summary>
		public string premiumUid = "";

		/// <summary>
		/// Fetches the subscription status, copies it into the premium fields, updates the
		/// PlayMaker global and re-decides the premium cards. A failure leaves the fields as they
		/// were and sets premiumFailed.
		/// </summary>
		public void GetPremiumStatus()
		{
			premiumFailed = false;
			premiumLoaded = false;
			if (GameObject.Find("FbManager").GetComponent<FbManager>().uid.Length > 2) {
				string wantUid = GameObject.Find("FbManager").GetComponent<FbManager>().uid;
				premiumUid = wantUid;
				string url = "https://golfserver.example/GetPremium/" + wantUid;
				StartCoroutine(DownloadInformation(url, (response) => {
				if (response.isNetworkError || response.isHttpError) {
					premiumFailed = true;
				} else {
					try {
						PremiumInfo info = JsonUtility.FromJson<PremiumInfo>(response.downloadHandler.text);
						premiumActive = info.active;
						premiumUntil = info.premiumUntil ?? "";
						premiumRemainDays = info.remainDays;
						premiumStatus = info.status ?? "";
						premiumProduct = info.product ?? "";
						premiumLoaded = true;
						SyncPremiumGlobal();
						ApplyPremiumEntitlement();
					} catch (Exception) {
						premiumFailed = true;
					}
				}
					}));
			}
		}

		/// <summary>
		/// Decides ownership of every premium-coded card from premiumActive, the license list and
		/// the offline cache; non-premium cards are never touched.
		/// </summary>
		public void ApplyPremiumEntitlement()
		{
			if (string.IsNullOrEmpty(nowTime))
			{
				nowTime = System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss");
			}
			// Includes inactive cards and any fieldInfo in loaded scenes, not only the children of
			// fieldList.
			fieldInfo[] cards = FindObjectsOfType<fieldInfo>(true);
			bool statusKnown = PremiumGate.SubscriptionStatusKnown;
			for (int i = 0, n = cards.Length; i < n; i++)
			{
				fieldInfo f = cards[i];
				if (f == null || string.IsNullOrEmpty(f.No) || !PremiumGate.IsPremiumCode(f.No))
				{
					continue;
				}
				// For an active subscriber a premium card is owned exactly when the license list
				// holds its code, with expiry taken from that entry.
				if (premiumActive)
				{
					string lim;
					if (PremiumLicense(f.No, out lim))
					{
						f.bought = true;
						f.boughtTime = lim;
						f.expired = IsLicenseExpired(nowTime, lim);
					}
					else
					{
						f.bought = false;
						f.boughtTime = "";
					}
				}
				else if (!statusKnown && MapCache.IsPlayable(f.No))
				{
					// Status not known yet and map cached as playable: the card stays usable
					// offline and unexpired until the status arrives.
					f.bought = true;
					f.expired = false;
				}
				else
				{
					// A known non-subscriber, or a map with nothing cached, gets the card locked
					// whatever license entry it has.
					f.bought = false;
					f.boughtTime = "";
				}
			}
		}

		/// <summary>
		/// Case-insensitive lookup of code in Maps; a cached list answers true only for maps that
		/// MapCache reports playable.
		/// </summary>
		internal bool PremiumLicense(string code, out string limit)
		{
			limit = null;
			if (Maps.MapLimitList == null || string.IsNullOrEmpty(code))
			{
				return false;
			}
			for (int i = 0; i < Maps.MapLimitList.Length; i++)
			{
				MapInfoList l = Maps.MapLimitList[i];
				if (l.fieldName != null && l.fieldName.ToLower().Equals(code.ToLower()))
				{
					if (licensesFromCache && !MapCache.IsPlayable(code))
					{
						return false;
					}
					limit = l.licenseLimit;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Mirrors premiumActive into the PlayMaker global isPremiumUser when it exists; errors are
		/// ignored.
		/// </summary>
		private void SyncPremiumGlobal()
		{
			try
			{
				PlayMakerGlobals g = PlayMakerGlobals.Instance;
				if (g == null || g.Variables == null)
				{
					return;
				}
				FsmBool f = g.Variables.FindFsmBool("isPremiumUser");
				if (f != null)
				{
					f.Value = premiumActive;
				}
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Sends through SendAWSurl, so the result arrives in resultString and the send flags.
		/// </summary>
		public void SetCoachCandidate()
		{
			sendFailed = false;
			sendSuccess = false;
			if (GameObject.Find("FbManager").GetComponent<FbManager>().uid.Length > 2) {
				resultString = "";
				setUID = GameObject.Find("FbManager").GetComponent<FbManager>().uid;
				tempAddress = "https://golfserver.example/SetCandi/" + setUID;
				StartCoroutine(SendAWSurl(tempAddress));
			}			
		}
		
		/// <summary>
		/// Each path segment is URL-escaped and the path ends with a slash, so the set* fields must
		/// be filled first. With debugURL on, debugAddress replaces the built address after it is
		/// logged. The reply goes into resultString and debugResult, and its length into
		/// nameLength.
		/// </summary>
		public void NewUserAdd()
		{
			sendFailed = false;
			sendSuccess = false;
			resultString = "";
			setUID = GameObject.Find("FbManager").GetComponent<FbManager>().uid;
			tempAddress = "https://golfserver.example/NewUserAdd/" + UnityWebRequest.EscapeURL(setUID) + "/" + UnityWebRequest.EscapeURL(setEmail)
			 + "/" + UnityWebRequest.EscapeURL(setSex) + "/" + UnityWebRequest.EscapeURL(setName) + "/" + UnityWebRequest.EscapeURL(setLevel)
			 + "/" + UnityWebRequest.EscapeURL(setClubID) + "/" + UnityWebRequest.EscapeURL(setDeviceID) + "/" + UnityWebRequest.EscapeURL(setPN) + "/";
			Debug.Log(tempAddress);
			if (debugURL) {
				tempAddress = debugAddress;
			}
			StartCoroutine(DownloadInformation(tempAddress, (response) => {
			if (response.isNetworkError || response.isHttpError) {
				sendFailed = true;
			} else {
				nameLength = response.downloadHandler.text.Length;	
				debugResult = response.downloadHandler.text;
				resultString = response.downloadHandler.text;
				sendSuccess = true;
			}
				}));	
		}	
		
		/// <summary>
		/// AddLoginData and the methods after it put their values into the path as given.
		/// </summary>
		public void AddLoginData(string email, string clubID, string deviceID)
		{
			sendFailed = false;
			sendSuccess = false;
			resultString = "";
			tempAddress = "https://golfserver.example/AddLoginData/" + email + "/" + clubID + "/" + deviceID;
			StartCoroutine(SendAWSurl(tempAddress));
		}		

		public void AddClubData(string uid, string clubID, string deviceID)
		{
			sendFailed = false;
			sendSuccess = false;
			resultString = "";
			tempAddress = "https://golfserver.example/AddClubData/" + uid + "/" + clubID + "/" + deviceID;
			StartCoroutine(SendAWSurl(tempAddress));
		}
				
		public void AddNewFriend(string email, bool student)
		{
			sendFailed = false;
			sendSuccess = false;
			resultString = "";
			string uid = GameObject.Find("FbManager").GetComponent<FbManager>().uid;
			// Convert.ToByte turns the bool into 1 or 0 for the last path segment.
			string istudent = Convert.ToByte(student).ToString();
			tempAddress = "https://golfserver.example/FindFriend/" + uid + "/" + email + "/" + istudent;
			StartCoroutine(SendAWSurl(tempAddress));
		}
		
		public void AddNewStudent(string email)
		{
			sendFailed = false;
			sendSuccess = false;
			resultString = "";
			string uid = GameObject.Find("FbManager").GetComponent<FbManager>().uid;
			tempAddress = "https://golfserver.example/AddStudent/" + uid + "/" + email;
			StartCoroutine(SendAWSurl(tempAddress));
		}		
		
		public void ApproachGamePoint(string status, string approach)
		{
			// StoreReviewPrompt hears about the shot before the sign-in check, so it counts shots
			// even without an account.
			StoreReviewPrompt.OnApproachShot(status, approach);
			if (GameObject.Find("FbManager").GetComponent<FbManager>().uid.Length > 2) {
				sendFailed = false;
				sendSuccess = false;
				resultString = "";
			string uid = GameObject.Find("FbManager").GetComponent<FbManager>().uid;
			tempAddress = "https://golfserver.example/ApproachPointUp/" + uid + "/" + status + "/" + approach;		
			StartCoroutine(SendAWSurl(tempAddress));
			}
		}		
		
		public void OfflineGamePoint(string gameResult)
		{
			StoreReviewPrompt.OnHoleResult(gameResult);
			if (GameObject.Find("FbManager").GetComponent<FbManager>().uid.Length > 2) {
				sendFailed = false;
				sendSuccess = false;
				resultString = "";
				string uid = GameObject.Find("FbManager").GetComponent<FbManager>().uid;
				tempAddress = "https://golfserver.example/GamePointUp/" + uid + "/" + "Offline" + "/" + gameResult;		
				StartCoroutine(SendAWSurl(tempAddress));
			}
		}		
		
		public void GamePointUp(string gameMode, string gameResult)
		{
			StoreReviewPrompt.OnRangeShot(gameMode, gameResult);
			if (GameObject.Find("FbManager").GetComponent<FbManager>().uid.Length > 2) {
				sendFailed = false;
				sendSuccess = false;
				resultString = "";
				string uid = GameObject.Find("FbManager").GetComponent<FbManager>().uid;
				tempAddress = "https://golfserver.example/GamePointUp/" + uid + "/" + gameMode + "/" + gameResult;		
				StartCoroutine(SendAWSurl(tempAddress));
			}
		}		
		
		/// <summary>
		/// Unlike the other point methods, it makes no StoreReviewPrompt call.
		/// </summary>
		public void OnlineGamePoint(string gameResult)
		{
			if (GameObject.Find("FbManager").GetComponent<FbManager>().uid.Length > 2) {
				sendFailed = false;
				sendSuccess = false;
				resultString = "";
				string uid = GameObject.Find("FbManager").GetComponent<FbManager>().uid;
				tempAddress = "https://golfserver.example/GamePointUp/" + uid + "/" + "Online" + "/" + gameResult;		
				StartCoroutine(SendAWSurl(tempAddress));
			}
		}				
		
		public void DuelPoint(string gameResult)
		{
			StoreReviewPrompt.OnDuelPoint();
			// The duel amount is adjusted before it is sent, and the coin sound plays only when a
			// request actually goes out.
			gameResult = ApplyDuelFee(gameResult);
			if (GameObject.Find("FbManager").GetComponent<FbManager>().uid.Length > 2) {
				sendFailed = false;
				sendSuccess = false;
				resultString = "";
				string uid = GameObject.Find("FbManager").GetComponent<FbManager>().uid;
				tempAddress = "https://golfserver.example/GamePointUp/" + uid + "/" + "Duel"	 + "/" + gameResult;		
				StartCoroutine(SendAWSurl(tempAddress));
				PointCoinSound.Play();
			}
		}

		/// <summary>
		/// When the result equals twice the room stake, the winner gets the own stake back plus the
		/// opponent's stake less a tenth of it. Example: stake 100 and amount "200" give 100 + (100
		/// - 10) = "190". Any other amount, a stake of 0 or less, or text that isn't a number is
		/// returned unchanged.
		/// </summary>
		private static string ApplyDuelFee(string amountText)
		{
			FsmVariables v = PlayMakerGlobals.Instance != null ? PlayMakerGlobals.Instance.Variables : null;
			FsmInt roomPoint = v != null ? v.FindFsmInt("roomPoint") : null;
			int stake = roomPoint != null ? roomPoint.Value : 0;
			int amount;
			if (stake <= 0 || !int.TryParse(amountText, out amount) || amount != stake * 2)
			{
				return amountText;
			}
			return (stake + (stake - stake / 10)).ToString();
		}

		/// <summary>
		/// Overwrites all five balances from one reply; unlike BalanceRefreshRoutine it leaves the
		/// PlayMaker Point global alone.
		/// </summary>
		public void GetSGPoint()
		{
			sendFailed = false;
			sendSuccess = false;
			if (GameObject.Find("FbManager").GetComponent<FbManager>().uid.Length > 2) {
				tempAddress = "https://golfserver.example/GetPointCredit/" + GameObject.Find("FbManager").GetComponent<FbManager>().uid;
				StartCoroutine(DownloadInformation(tempAddress, (response) => {
				if (response.isNetworkError || response.isHttpError) {
					sendFailed = true;
				} else {
				sendSuccess = true;
				PointInfo pointNow = JsonUtility.FromJson<PointInfo>(response.downloadHandler.text);
				point = pointNow.Point;
				sgPoint = pointNow.SGpoint;
				sgCredit = pointNow.SGcredit;
				premiumCredit = pointNow.SGpremiumCredit;
				premiumCreditRemainDays = pointNow.SGpremiumCreditRemainDays;
				}						
					}));
			}
		}
		
		/// <summary>
		/// Fire-and-forget spend through SendAWSurl; the PointCheck path makes it queue a balance
		/// refresh on success.
		/// </summary>
		public void pointSpend(int itemPoint)
		{
			sendFailed = false;
			sendSuccess = false;
			if (GameObject.Find("FbManager").GetComponent<FbManager>().uid.Length > 2) {
				tempAddress = "https://golfserver.example/PointCheck/"+ GameObject.Find("FbManager").GetComponent<FbManager>().uid + "/"
				+ itemPoint.ToString();
				StartCoroutine(SendAWSurl(tempAddress));
			}
		}

        /// <summary>
        /// done receives -2 when no one is signed in or the request fails, -1 when the reply isn't
        /// an integer, and otherwise the new point balance, which is also stored in point. A body
        /// of " 37\n" is trimmed and gives 37.
        /// </summary>
        public void PointSpendThen(int itemPoint, System.Action<int> done)
        {
            GameObject fbObj = GameObject.Find("FbManager");
            string uid = fbObj != null ? fbObj.GetComponent<FbManager>().uid : null;
            if (string.IsNullOrEmpty(uid) || uid.Length <= 2)
            {
                done(-2);
                return;
            }
            string url = "https://golfserver.example/PointCheck/" + uid + "/" + itemPoint.ToString();
            StartCoroutine(PointSpendRoutine(url, done));
        }

        private IEnumerator PointSpendRoutine(string url, System.Action<int> done)
        {
            using (UnityWebRequest request = UnityWebRequest.Get(url))
            {
                request.redirectLimit = 10;
                request.timeout = 10;
                yield return request.SendWebRequest();
                if (request.isNetworkError || request.isHttpError)
                {
                    done(-2);
                    yield break;
                }
                int after;
                bool ok = int.TryParse(request.downloadHandler.text != null
                    ? request.downloadHandler.text.Trim() : "", out after);
                if (ok)
                {
                    point = after;
                }
                done(ok ? after : -1);
            }
        }

        /// <summary>
        /// Debounces refreshes: each call pushes the deadline to 0.5 s ahead and only one routine
        /// waits for it. Calls at t=0 and t=0.3 produce a single fetch at about t=0.8.
        /// </summary>
        public void RequestBalanceRefresh()
        {
            _balanceRefreshAt = Time.unscaledTime + 0.5f;
            if (!_balanceRefreshWaiting)
            {
                StartCoroutine(BalanceRefreshRoutine());
            }
        }

        private IEnumerator BalanceRefreshRoutine()
        {
            _balanceRefreshWaiting = true;
            while (Time.unscaledTime < _balanceRefreshAt)
            {
                yield return null;
            }
            // The waiting flag is cleared before the fetch, so a request made while the fetch is
            // running starts a second routine.
            _balanceRefreshWaiting = false;
            GameObject fbObj = GameObject.Find("FbManager");
            string uid = fbObj != null ? fbObj.GetComponent<FbManager>().uid : null;
            if (string.IsNullOrEmpty(uid) || uid.Length <= 2)
            {
                yield break;
            }
            string url = "https://golfserver.example/GetPointCredit/" + uid;
            using (UnityWebRequest request = UnityWebRequest.Get(url))
            {
                request.redirectLimit = 10;
                request.timeout = 10;
                yield return request.SendWebRequest();
                if (request.isNetworkError || request.isHttpError)
                {
                    yield break;
                }
                PointInfo pointNow = new PointInfo();
                bool parsed = false;
                try
                {
                    pointNow = JsonUtility.FromJson<PointInfo>(request.downloadHandler.text);
                    parsed = true;
                }
                catch (Exception) { }
                // A parse exception drops the reply and the balances keep their old values.
                if (!parsed)
                {
                    yield break;
                }
                point = pointNow.Point;
                sgPoint = pointNow.SGpoint;
                sgCredit = pointNow.SGcredit;
                premiumCredit = pointNow.SGpremiumCredit;
                premiumCreditRemainDays = pointNow.SGpremiumCreditRemainDays;
                // Keeps the PlayMaker Point global in step with the refreshed point value.
                FsmVariables v = PlayMakerGlobals.Instance != null ? PlayMakerGlobals.Instance.Variables : null;
                FsmInt p = v != null ? v.FindFsmInt("Point") : null;
                if (p != null)
                {
                    p.Value = point;
                }
            }
        }

     	/// <summary>
     	/// No timeout is set. callback gets the request inside using and must not keep it after
     	/// returning, because it is disposed then.
     	/// </summary>
     	IEnumerator DownloadInformation(string url, Action<UnityWebRequest> callback) {
         	using (UnityWebRequest response = UnityWebRequest.Get(url)) {
				response.redirectLimit = 10;
				yield return response.SendWebRequest();
				callback(response);
     		}
     	}

		public int clubOwner;

		/// <summary>
		/// 0 means not signed in, 1 means the uid equals clubUid from CheckClubInformation, and 2
		/// means any other account.
		/// </summary>
		public void CheckClubOwner() 
		{
			if (GameObject.Find("FbManager").GetComponent<FbManager>().uid.Length <= 2) {
				clubOwner = 0;
			} else if (GameObject.Find("FbManager").GetComponent<FbManager>().uid == clubUid) {
				clubOwner = 1;
			} else {
				clubOwner = 2;
			}
		}
		
		public string TimeServiceUrl;
		public string samplePSTTime;
		public string sampleSanFrancisco;
		
		/// <summary>
		/// Server time in yyyy-MM-ddTHH:mm:ss, compared with license limits. Several methods fill
		/// it with device UTC when it is empty, and that value stays until getTime or a
		/// location-time reply overwrites it.
		/// </summary>
		public string nowTime;
		
		/// <summary>
		/// Sets TimeServiceUrl and starts GetServerTimeViaGoogle.
		/// </summary>
		public void getTime()
		{	
			TimeServiceUrl = "https://worldtimeapi.org/api/timezone/America/Los_Angeles";
			StartCoroutine(GetServerTimeViaGoogle());
		}

		/// <summary>
		/// Uses the Date header of a small request as UTC; any failure or unparseable header leaves
		/// device UTC. nowTime gets the plain form and sampleSanFrancisco the same instant with a
		/// zone offset.
		/// </summary>
		private IEnumerator GetServerTimeViaGoogle()
		{
			dbProcess = false;
			dbError = false;
			System.DateTime serverUtc = System.DateTime.UtcNow;
			using (UnityWebRequest www = UnityWebRequest.Get("https://www.google.com/generate_204"))
			{
				www.timeout = 8;
				yield return www.SendWebRequest();
				string dateHeader = www.GetResponseHeader("Date");
				System.DateTime parsedUtc;
				if (!string.IsNullOrEmpty(dateHeader)
					&& System.DateTime.TryParse(dateHeader, System.Globalization.CultureInfo.InvariantCulture,
						System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
						out parsedUtc))
				{
					serverUtc = parsedUtc;
				}
			}
			nowTime = serverUtc.ToString("yyyy-MM-ddTHH:mm:ss");
			sampleSanFrancisco = serverUtc.ToString("yyyy-MM-ddTHH:mm:sszzz");
			
			// dbProcess is forced true every frame for 2.5 s of unscaled time, so a waiting state
			// sees it even if other code clears it during that window.
			float hold = 0f;
			while (hold < 2.5f)
			{
				dbProcess = true;
				hold += Time.unscaledDeltaTime;
				yield return null;
			}
		}

		/// <summary>
		/// Reads a time from TimeServiceUrl; on success ParseLocationTime sets nowTime, and on
		/// failure device UTC is used. dbProcess is set in both cases.
		/// </summary>
		IEnumerator GetSpecificLocationTime() {
			using (UnityWebRequest www = UnityWebRequest.Get(TimeServiceUrl)) {
				yield return www.SendWebRequest();

				if (www.result == UnityWebRequest.Result.Success) {
					string jsonResponse = www.downloadHandler.text;
					DateTime locationTime = ParseLocationTime(jsonResponse);
					sampleSanFrancisco = locationTime.ToString("yyyy-MM-ddTHH:mm:sszzz");
					dbProcess = true;
				} else {
					nowTime = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss");
					sampleSanFrancisco = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:sszzz");
					dbError = false;
					dbProcess = true;
				}
			}
		}

		string FormatDateTimeString(string dateTimeString)
		{
			// 문자열의 앞부분만 추출하여 반환
			return dateTimeString.Substring(0, 19);
		}
		
		/// <summary>
		/// Splits the reply on double quotes and takes one fixed token as the timestamp. nowTime
		/// gets its first 19 characters, the length of yyyy-MM-ddTHH:mm:ss. Any exception returns
		/// DateTime.MinValue.
		/// </summary>
		DateTime ParseLocationTime(string json) {
			try {
				string[] test = json.Split('"');
				string dateTimeString = test[15];
				nowTime = FormatDateTimeString(dateTimeString);
				return DateTime.Parse(dateTimeString);
			} catch (Exception) {
				return DateTime.MinValue;
			}
		}		
		
 		public Text timeRemain;

		/// <summary>
		/// Writes the remaining license time into timeRemain, or clears it when either time is
		/// blank or can't be parsed.
		/// </summary>
		public void getRemainDays(string licenseLimit)
		{
			if (timeRemain == null)
			{
				return;
			}
			string language = LeanLocalization.currentLanguage;
			if (string.IsNullOrWhiteSpace(licenseLimit) || string.IsNullOrWhiteSpace(nowTime))
			{
				timeRemain.text = "";
				return;
			}
			DateTime limitDate;
			DateTime nowDate;
			if (!DateTime.TryParse(licenseLimit, out limitDate) || !DateTime.TryParse(nowTime, out nowDate))
			{
				timeRemain.text = "";
				return;
			}
			// Uses the same effective expiry as IsLicenseExpired, so limits before the cutoff show
			// the extra year.
			limitDate = LicenseExpiry(limitDate);
			TimeSpan diffDate = limitDate - nowDate;
			bool expired = diffDate.TotalDays < 0;
			// More than 366 days left shows as permanent; anything from 0 to 366 days shows days
			// and hours through dd and hh, so 3 days 5 hours prints 03 and 05.
			bool permanent = diffDate.TotalDays > 366;
			// Korean, English and Japanese each have their own texts, and any other language falls
			// back to the English ones.
			if (language == "Korean")
			{
				if (expired)
				{
					timeRemain.text = "기간이 종료되었습니다.";
				}
				else if (permanent)
				{
					timeRemain.text = "영구 사용 가능";
				}
				else
				{
					timeRemain.text = diffDate.ToString("'남은기간 'dd'일 'hh'시간'");
				}
			}
			else if (language == "English")
			{
				if (expired)
				{
					timeRemain.text = "License expired";
				}
				else if (permanent)
				{
					timeRemain.text = "Permanent license";
				}
				else
				{
					timeRemain.text = diffDate.ToString("'remaining time 'dd'day 'hh'hour'");
				}
			}
			else if (language == "Japanese")
			{
				if (expired)
				{
					timeRemain.text = "期限切れになりました";
				}
				else if (permanent)
				{
					timeRemain.text = "永続ライセンス";
				}
				else
				{
					timeRemain.text = diffDate.ToString("'期限切れまで 'dd'日 'hh'時間'");
				}
			}
			else if (expired)
			{
				timeRemain.text = "License expired";
			}
			else if (permanent)
			{
				timeRemain.text = "Permanent license";
			}
			else
			{
				timeRemain.text = diffDate.ToString("'remaining time 'dd'day 'hh'hour'");
			}
		}
		
		string webURL = "";
		
		public double latitude = 37.7749;
		public double longitude = -122.4194;
		
		public List<MapList> TestMapList = new List<MapList>();
		/// <summary>
		/// Scratch list of dropdown names, refilled by GetMyFriend and GetCoachingList.
		/// </summary>
		List<string> studentNames = new List<string>();

		/// <summary>
		/// Rank text from the last GetMyRanking reply, or 999999 when that reply couldn't be
		/// parsed.
		/// </summary>
		public string rankNumber = "";
     }
}
