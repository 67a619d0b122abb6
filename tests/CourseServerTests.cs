// The server area's jobs that run through ddbManager, FbManager and LoadAssetBundlesGoogle, against the game server
// stand-in: course list from the catalogue with the licence list, map download and its manifest and stale check,
// the course load in its FSM state with the premium gate, a refused purchase and the shortage path, credits and
// points, premium status, rankings, friends and coaching lists, club login, remaining-licence text, wallet link.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DynamoDB;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xunit;

public class CourseServerTests : EngineTest
{
    const string Uid = "uid-kim-001";

    public CourseServerTests()
    {
        // The server is started and then reset, so every test begins with no catalogue, licences,
        // credits, players or bundles left over from an earlier test.
        GameServer.Start();
        GameServer.Reset();
        // These global FSM variables are registered up front because the premium, duel and point
        // tests later read mapCode-style globals such as isPremiumUser, roomPoint and Point by
        // name through FindFsm calls.
        PlayMakerGlobals.Instance.Variables.AddVariable(new FsmString("mapCode"));
        PlayMakerGlobals.Instance.Variables.AddVariable(new FsmBool("isPremiumUser"));
        PlayMakerGlobals.Instance.Variables.AddVariable(new FsmInt("roomPoint"));
        PlayMakerGlobals.Instance.Variables.AddVariable(new FsmInt("Point"));
    }

    // ---- the scene's objects, as the scene holds them ----
    static FbManager SignedIn(string uid)
    {
        // Builds the signed-in player object under the exact name FbManager, because Db later
        // finds it with GameObject.Find by that name.
        var go = new GameObject("FbManager");
        go.SetActive(false);
        FbManager fb = go.AddComponent<FbManager>();
        fb.settingManager = new GameObject("SettingManager");
        go.SetActive(true);
        fb.uid = uid;
        fb.nickname = "Kim";
        // The sign-in time is the current UTC time written without a zone, in the same pattern the
        // licence dates in these tests use.
        fb.fbTime = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss");
        return fb;
    }

    // The DB manager as the scene holds it; its own start-up loads (licences, premium) are let finish first.
    static ddbManager Db()
    {
        // SignedIn must have run first: the uid comes from the FbManager object, and a missing
        // object would fail on the GetComponent call.
        var go = new GameObject("DB Manager");
        ddbManager db = go.AddComponent<ddbManager>();
        string uid = GameObject.Find("FbManager").GetComponent<FbManager>().uid;
        // Start-up is treated as finished only when both conditions hold: premium status is loaded
        // and the per-user licence file map_license_<uid>.json exists in the persistent data
        // folder.
        Wait(() => db.premiumLoaded && File.Exists(Path.Combine(SgPaths.PersistentDataPath, "map_license_" + uid + ".json")));
        return db;
    }

    // Frames until done; the game also works on background tasks, so the budget is wall-clock time, not frames.
    static bool Wait(Func<bool> done, double seconds = 30)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Each pass runs one engine frame and then sleeps a millisecond, so background work can
        // progress even when frames are quick; the loop ends on success or once the wall-clock
        // budget is spent.
        while (!done() && clock.Elapsed.TotalSeconds < seconds) { Engine.Frame(); System.Threading.Thread.Sleep(1); }
        // The condition is checked one last time, so a job that finishes right at the deadline
        // still counts; the caller asserts on this value.
        return done();
    }

    static string Get(string url)
    {
        var req = UnityWebRequest.Get(url);
        var op = req.SendWebRequest();
        // The request is pumped until done, and the body text is returned whatever the HTTP
        // status; callers check only its content.
        Engine.RunUntil(() => op.isDone, 600);
        return req.downloadHandler.text;
    }

    /// <summary>
    /// Builds the GetMapList JSON with one entry per (code, country, province) row; every entry
    /// gets 18 holes, a finished flag, the same update date and names and image indexed by row
    /// position. Values are pasted in unescaped, so a row must not contain quotes; with no rows the
    /// result is an empty MapList.
    /// </summary>
    static string Catalogue(params (string no, string country, string province)[] rows)
    {
        var sb = new StringBuilder("{\"MapList\":[");
        for (int i = 0; i < rows.Length; i++)
        {
            // A comma is placed before each entry except the first, so the array stays valid JSON
            // for any row count.
            if (i > 0) sb.Append(',');
            sb.Append("{\"No\":\"" + rows[i].no + "\",\"FieldName\":\"코스 " + i + "\",\"FieldNameEnglish\":\"Course " + i + "\",\"Country\":\"" + rows[i].country
                + "\",\"Province\":\"" + rows[i].province + "\",\"Hole\":18,\"Finished\":true,\"Date\":240501,\"CourseImage\":\"https://img.example/c" + i + ".png\"}");
        }
        return sb.Append("]}").ToString();
    }

    static GameObject CardPrefab()
    {
        // The card template carries the Image, Button and fieldInfo parts the loader clones, and a
        // hidden Heart child that fieldInfo shows only for a favourite course.
        var card = new GameObject("CardPrefab", typeof(RectTransform));
        card.AddComponent<Image>();
        card.AddComponent<Button>();
        var heart = new GameObject("Heart");
        heart.transform.SetParent(card.transform, false);
        heart.SetActive(false);
        card.AddComponent<fieldInfo>().heart = heart;
        card.SetActive(false);                       // the scene keeps its card template hidden
        return card;
    }

    static (CourseCatalogLoader loader, listControl list) CourseList(ddbManager db)
    {
        var content = new GameObject("Content", typeof(RectTransform));
        content.SetActive(false);
        var list = content.AddComponent<listControl>();
        // Country Korea decides which cards the list counts: in the first test three of the four
        // catalogue rows are Korean, so childCount is 3.
        list.country = "Korea";
        list.contentHeight = 700f;
        var loader = content.AddComponent<CourseCatalogLoader>();
        loader.cardPrefab = CardPrefab();
        db.fieldList = content.transform;
        content.SetActive(true);
        return (loader, list);
    }

    // A map bundle of the plain form (README): the course prefab with one hole, two greens and a minimap.
    const string Bundle = "{\"assets\":[" +
        "{\"name\":\"MapPrefab\",\"type\":\"GameObject\",\"root\":{\"name\":\"MapPrefab\",\"children\":[" +
            "{\"name\":\"HOLE1\",\"children\":[{\"name\":\"TEE1\",\"position\":[10,0,20]},{\"name\":\"HOLECUP\",\"position\":[10,0,300],\"children\":[{\"name\":\"Hole\"}]}]}]}}," +
        "{\"name\":\"Green1\",\"type\":\"Sprite\",\"width\":64,\"height\":64}," +
        "{\"name\":\"Minimap1\",\"type\":\"Sprite\",\"width\":64,\"height\":128}," +
        "{\"name\":\"Green2\",\"type\":\"Sprite\"}]}";

    /// <summary>
    /// Bundles are stored under upload/Map/Android/ with the course code lower-cased, so mixed-case
    /// codes still resolve to one object.
    /// </summary>
    static void PutBundle(string code, string body = Bundle) =>
        GameServer.PutFileForTest("bundles.example", "upload/Map/Android/" + code.ToLowerInvariant(), Encoding.UTF8.GetBytes(body));

    // ---- jobs ----

    [Fact]
    public void CourseListComesFromTheCatalogueAndTheLicenceListMarksNothingBought()
    {
        // The catalogue has four courses, three in Korea and one in Japan; p_3_18 is the only
        // premium code among them.
        GameServer.PutFileForTest("golfserver.example", "GetMapList",
            Encoding.UTF8.GetBytes(Catalogue(("k_1_18", "Korea", "Seoul"), ("k_2_18", "Korea", "Busan"), ("p_3_18", "Korea", "Seoul"), ("j_4_18", "Japan", "Tokyo"))));
        Directory.CreateDirectory(MapCache.Dir);
        // Ten bytes at the cache path are enough for the card to count as downloaded; the content
        // is never read in this test.
        File.WriteAllBytes(MapCache.PathOf("k_2_18"), new byte[10]);    // downloaded earlier
        // A PlayerPrefs int stored under the course code is what marks that course as a favourite.
        PlayerPrefs.SetInt("k_1_18", 240601);                            // marked as favourite
        FbManager fb = SignedIn(Uid);
        ddbManager db = Db();
        var (loader, list) = CourseList(db);

        // Waits for both the catalogue load and the DB manager's map check, so the cards' bought
        // flags have been set before they are read.
        Assert.True(Wait(() => loader.loaded && db.checkMap));
        Engine.Run(2);
        // All four catalogue entries become cards under the loader, including the Japanese one,
        // while the list counts only the three Korean ones.
        Assert.Equal(4, loader.transform.childCount);
        Assert.Equal(3, list.childCount);                                // Korean courses
        var cards = new Dictionary<string, fieldInfo>();
        // Cards without a course number are skipped, and the rest are keyed by their number for
        // the checks below.
        foreach (fieldInfo f in loader.GetComponentsInChildren<fieldInfo>(true)) if (!string.IsNullOrEmpty(f.No)) cards[f.No] = f;
        Assert.All(cards.Values, c => Assert.False(c.bought));           // the server sold nothing
        Assert.True(cards["k_2_18"].downloaded);
        Assert.True(cards["k_1_18"].favorite);
        // The favourite flag must also show the heart object, which CardPrefab created hidden.
        Assert.True(cards["k_1_18"].heart.activeSelf);

        // The premium filter leaves one Korean card, p_3_18, the only premium code in this
        // catalogue.
        list.SortingUpdatePremium();
        Assert.Equal(1, list.childCount);
        Assert.True(File.Exists(Path.Combine(SgPaths.PersistentDataPath, "course_catalog.json")));   // kept for offline starts
    }

    [Fact]
    public void LicencesTheServerHoldsMarkCardsBoughtOrExpiredByTheirDates()
    {
        GameServer.PutFileForTest("golfserver.example", "GetMapList",
            Encoding.UTF8.GetBytes(Catalogue(("k_1_18", "Korea", ""), ("k_2_18", "Korea", ""), ("k_3_18", "Korea", ""), ("k_4_18", "Korea", ""))));
        DateTime now = DateTime.UtcNow;
        // Three licences with different end dates: one still running, one that ended a day ago,
        // and one with an old-style purchase date whose term is one year from that date.
        GameServer.GrantForTest(Uid, "k_1_18", now.AddDays(20).ToString("yyyy-MM-ddTHH:mm:ss"));      // running
        GameServer.GrantForTest(Uid, "k_2_18", now.AddDays(-1).ToString("yyyy-MM-ddTHH:mm:ss"));      // ran out yesterday
        GameServer.GrantForTest(Uid, "k_3_18", "2025-12-01T00:00:00");    // an old-style purchase date: a year from then
        FbManager fb = SignedIn(Uid);
        ddbManager db = Db();
        var (loader, list) = CourseList(db);
        Assert.True(Wait(() => loader.loaded && db.checkMap));
        Engine.Run(2);
        var cards = new Dictionary<string, fieldInfo>();
        foreach (fieldInfo f in loader.GetComponentsInChildren<fieldInfo>(true)) if (!string.IsNullOrEmpty(f.No)) cards[f.No] = f;

        Assert.True(cards["k_1_18"].bought); Assert.False(cards["k_1_18"].expired);
        Assert.True(cards["k_2_18"].bought); Assert.True(cards["k_2_18"].expired);
        // The old-style licence counts as expired exactly when the current time is more than a
        // year past its stored purchase date, so the expected value is worked out from the clock
        // and not fixed.
        Assert.True(cards["k_3_18"].bought); Assert.Equal(now > new DateTime(2026, 12, 1), cards["k_3_18"].expired);
        Assert.False(cards["k_4_18"].bought);
        list.SortingUpdateBought();
        // The bought filter leaves three cards, expired ones included, because each of the three
        // granted licences sets bought; k_4_18 has none.
        Assert.Equal(3, list.childCount);

        db.timeRemain = new GameObject("Remain").AddComponent<Text>();
        Lean.Localization.LeanLocalization.CurrentLanguage = "English";
        // With English selected, an end date already in the past gives the expired text and no
        // countdown.
        db.getRemainDays(cards["k_2_18"].boughtTime);
        Assert.Equal("License expired", db.timeRemain.text);
        Lean.Localization.LeanLocalization.CurrentLanguage = "Korean";
        // The end date is built from db.nowTime, the manager's own notion of now, so 5 days 3
        // hours ahead displays as 05 and 03, both padded to two digits.
        db.getRemainDays(DateTime.Parse(db.nowTime).AddDays(5).AddHours(3).ToString("yyyy-MM-ddTHH:mm:ss"));
        Assert.Equal("남은기간 05일 03시간", db.timeRemain.text);
        // An end date far in the future gets the separate text asserted next, not a day and hour
        // count.
        db.getRemainDays("2099-01-01T00:00:00");
        Assert.Equal("영구 사용 가능", db.timeRemain.text);
    }

    [Fact]
    public void MapDownloadGoesToMapsWithTheManifestAndAChangedServerCopyIsFetchedAgain()
    {
        GameServer.GrantForTest(Uid, "k_7_18");
        var card = new GameObject("k_7_18").AddComponent<fieldInfo>();
        // The card must be bought for the download to be allowed; its updateDate of 240501 is what
        // MapCache records for this map.
        card.No = "k_7_18"; card.bought = true; card.updateDate = 240501;
        SignedIn(Uid);
        PutBundle("k_7_18");
        var dl = new GameObject("Downloader").AddComponent<LoadAssetBundlesGoogle>();
        // One frame lets the downloader component start before it is asked for a file.
        Engine.Run(1);

        dl.GetBucketObject("k_7_18");
        Assert.True(Wait(() => dl.fileExists || dl.fileError));
        Assert.True(dl.fileExists);
        string file = Path.Combine(SgPaths.PersistentDataPath, "maps", "k_7_18");
        // Bundle is plain ASCII, so its character count equals its UTF-8 byte count and the file
        // length can be compared with it directly.
        Assert.Equal(Bundle.Length, new FileInfo(file).Length);
        // No .part file may remain once the download has finished and the map file sits in place.
        Assert.False(File.Exists(file + ".part"));
        Assert.True(MapCache.IsVerified("k_7_18"));
        Assert.Equal(240501, MapCache.RecordedUpdateDate("k_7_18"));
        Assert.True(card.downloaded);

        // The server's copy changes size: the next check (once per run, in the background) marks the file stale ...
        string newer = Bundle.Replace("\"Green2\",\"type\":\"Sprite\"", "\"Green2\",\"type\":\"Sprite\",\"width\":32");
        PutBundle("k_7_18", newer);
        // Clears the downloader's private static set of maps already verified in this session, so
        // the next request checks the server copy again as a fresh run would.
        typeof(LoadAssetBundlesGoogle).GetField("_verifiedThisSession", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
            .GetValue(null).GetType().GetMethod("Clear").Invoke(typeof(LoadAssetBundlesGoogle).GetField("_verifiedThisSession", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null), null);   // a new run
        dl.GetBucketObject("k_7_18");
        // The verified file on disk is reported present at once while the size check runs in the
        // background.
        Assert.True(dl.fileExists);                                      // the file on disk is used meanwhile
        Assert.True(Wait(() => MapCache.IsStale("k_7_18")));
        // ... and the next request drops it and downloads the new one.
        dl.GetBucketObject("k_7_18");
        // Once the map is marked stale, a request deletes it and reports it missing until the new
        // copy has arrived.
        Assert.False(dl.fileExists);
        Assert.True(Wait(() => dl.fileExists || dl.fileError));
        // The file now has the new copy's length, which is longer by the added width field, and
        // the stale mark is cleared.
        Assert.Equal(newer.Length, new FileInfo(file).Length);
        Assert.False(MapCache.IsStale("k_7_18"));
    }

    [Fact]
    public void MapNotBoughtIsNotDownloadedAndAPremiumOneOpensTheSubscribePrompt()
    {
        var card = new GameObject("k_8_18").AddComponent<fieldInfo>();
        card.No = "k_8_18";
        SignedIn(Uid);
        PutBundle("k_8_18");
        PutBundle("p_9_18");
        var dl = new GameObject("Downloader").AddComponent<LoadAssetBundlesGoogle>();
        Engine.Run(1);

        dl.GetBucketObject("k_8_18");
        // A card without bought is refused at once: fileError is already set when the call
        // returns.
        Assert.True(dl.fileError);
        dl.GetBucketObject("p_9_18");                                    // premium, and no subscription
        Assert.True(dl.fileError);
        // Thirty frames give any wrongly started download time to write a file and the prompt time
        // to appear before the checks.
        Engine.Run(30);
        Assert.False(File.Exists(Path.Combine(SgPaths.PersistentDataPath, "maps", "k_8_18")));
        Assert.False(File.Exists(Path.Combine(SgPaths.PersistentDataPath, "maps", "p_9_18")));
        GameObject prompt = GameObject.Find("PremiumSubscribePrompt");
        Assert.NotNull(prompt);
        // Clicking the prompt's button hides the prompt; the object still exists, only inactive.
        prompt.GetComponentInChildren<Button>().onClick.Invoke();
        Assert.False(prompt.activeSelf);
    }

    [Fact]
    public void MapNoCardNamesDownloadsOnlyWithARunningLicence()
    {
        GameServer.GrantForTest(Uid, "k_3_18");                          // a licence for one map (a test's own grant)
        SignedIn(Uid);
        // Db loads the server's licence list, which is what later lets a map that has no card be
        // downloaded.
        Db();
        PutBundle("k_2_18");
        PutBundle("k_3_18");
        var dl = new GameObject("Downloader").AddComponent<LoadAssetBundlesGoogle>();
        Engine.Run(1);

        // With no card and no licence the request fails at once and writes no file.
        dl.GetBucketObject("k_2_18");                                    // no card, no licence
        Assert.True(dl.fileError);
        dl.GetBucketObject("k_3_18");                                    // no card, a running licence
        Assert.True(Wait(() => dl.fileExists || dl.fileError));
        Assert.True(dl.fileExists);
        Assert.False(File.Exists(Path.Combine(SgPaths.PersistentDataPath, "maps", "k_2_18")));
    }

    /// <summary>
    /// Builds an FSM whose first state runs LoadCourseData for the given course code and moves on
    /// FINISHED to Course ready, so reaching that state shows the action has ended, whether or not
    /// a map loaded.
    /// </summary>
    static (PlayMakerFSM fsm, LoadCourseData action) CourseLoadState(string code)
    {
        var go = new GameObject("GameManager");
        var fsm = go.AddComponent<PlayMakerFSM>();
        fsm.FsmName = "Course";
        var action = new LoadCourseData
        {
            MapObject = new FsmGameObject("map"), MiniMap = new FsmArray("minimaps"), GreenMap = new FsmArray("greens"),
            CourseIndex = new FsmString("course") { Value = code }, TestTerrainName = new FsmString(""), GISTerrain = new FsmGameObject(""),
        };
        fsm.Fsm.AddState("Load course data", action);
        fsm.Fsm.AddState("Course ready");
        fsm.Fsm.AddTransition("Load course data", "FINISHED", "Course ready");
        return (fsm, action);
    }

    [Fact]
    public void CourseLoadFetchesAMissingMapThenLoadsItsPrefabGreensAndMinimaps()
    {
        GameServer.GrantForTest(Uid, "k_5_18");
        var card = new GameObject("k_5_18").AddComponent<fieldInfo>();
        card.No = "k_5_18"; card.bought = true;
        SignedIn(Uid);
        PutBundle("k_5_18");
        new GameObject("Downloader").AddComponent<LoadAssetBundlesGoogle>();
        // The GolfManager/PlayerClub/UMA chain with a MeshRenderer is the avatar the course load
        // hides during loading and shows again afterwards.
        var avatar = new GameObject("GolfManager");
        var uma = new GameObject("PlayerClub"); uma.transform.SetParent(avatar.transform);
        var body = new GameObject("UMA"); body.transform.SetParent(uma.transform);
        var skin = body.AddComponent<MeshRenderer>();
        var (fsm, action) = CourseLoadState("k_5_18");

        Engine.Run(2);
        // After two frames the state is still waiting, because the bundle is not on disk yet and
        // is being downloaded.
        Assert.Equal("Load course data", fsm.ActiveStateName);           // waiting for the download
        Assert.False(skin.enabled);                                      // the avatar waits hidden
        Assert.True(Wait(() => fsm.ActiveStateName == "Course ready"));
        Assert.NotNull(action.MapObject.Value);
        Assert.Equal("MapPrefab", action.MapObject.Value.name);
        Assert.NotNull(action.MapObject.Value.transform.Find("HOLE1/TEE1"));
        // Two sprites whose names start with Green and one whose name starts with Minimap are
        // picked out of the bundle.
        Assert.Equal(2, action.GreenMap.Values.Length);
        Assert.Equal(1, action.MiniMap.Values.Length);
        // Green1 declares 64 by 64 in the bundle but has no real image, so a blank texture of that
        // width stands in for it.
        Assert.Equal(64, ((Sprite)action.GreenMap.Values[0]).texture.width);   // art the bundle doesn't carry is a blank placeholder
        // The loaded bundle is also kept under maps_lz4 in the temporary cache folder.
        Assert.True(File.Exists(Path.Combine(Application.temporaryCachePath, "maps_lz4", "k_5_18")));
        Assert.True(Wait(() => skin.enabled));                      // shown again (no placed map in this test)
    }

    [Fact]
    public void CourseLoadOfABundleWithoutAMapPrefabEndsTheStateAndShowsTheAvatar()
    {
        Directory.CreateDirectory(MapCache.Dir);
        // A bundle holding only a sprite is written straight into the cache, so there is no
        // download, card or licence in this case.
        File.WriteAllText(MapCache.PathOf("k_4_18"), "{\"assets\":[{\"name\":\"Green1\",\"type\":\"Sprite\"}]}");
        var avatar = new GameObject("GolfManager");
        var uma = new GameObject("PlayerClub"); uma.transform.SetParent(avatar.transform);
        var body = new GameObject("UMA"); body.transform.SetParent(uma.transform);
        var skin = body.AddComponent<MeshRenderer>();
        var (fsm, action) = CourseLoadState("k_4_18");

        Assert.True(Wait(() => fsm.ActiveStateName == "Course ready"));
        Assert.Null(action.MapObject.Value);
        // Even with no map prefab the state finishes and the avatar is shown again, so play cannot
        // be left with a hidden avatar.
        Assert.True(skin.enabled);
    }

    [Fact]
    public void CourseLoadOfAMapNotBoughtIsStoppedByThePremiumGate()
    {
        var card = new GameObject("k_6_18").AddComponent<fieldInfo>();
        card.No = "k_6_18";
        SignedIn(Uid);
        PutBundle("k_6_18");
        new GameObject("Downloader").AddComponent<LoadAssetBundlesGoogle>();
        var (fsm, action) = CourseLoadState("k_6_18");

        // With no licence and no premium the gate stops the load: the state still finishes, with
        // no map and no file downloaded.
        Assert.True(Wait(() => fsm.ActiveStateName == "Course ready"));
        Assert.Null(action.MapObject.Value);
        Assert.False(File.Exists(Path.Combine(SgPaths.PersistentDataPath, "maps", "k_6_18")));
    }

    [Fact]
    public void MapPurchaseWithoutCreditsTakesTheShortagePathAndWithCreditsTheServerRefusesIt()
    {
        FbManager fb = SignedIn(Uid);
        ddbManager db = Db();
        Assert.True(Wait(() => db.premiumLoaded));
        db.GetSGPoint();
        Assert.True(Wait(() => db.sendSuccess));
        // A new player has no credits, so the first purchase must take the shortage path.
        Assert.Equal(0, db.sgCredit);                                    // credits start at zero

        db.UpdateMap(1, "k_1_18");
        // With zero credits dbError is set at once and a shortage note is recorded; nothing is
        // sent to the server.
        Assert.True(db.dbError);
        Assert.Contains("크레딧 부족", string.Join("\n", MapPurchasePricing.Notes));

        // With two credits the purchase is sent: dbError stays clear when the call returns and is
        // set only when the billing server answers 402.
        GameServer.GrantForTest(Uid, sgCredit: 2);                       // paid credits (a test's own grant)
        db.GetSGPoint();
        Assert.True(Wait(() => db.sgCredit == 2));
        MapPurchasePricing.Notes.Clear();
        db.UpdateMap(1, "k_1_18");
        Assert.False(db.dbError);
        Assert.True(Wait(() => db.dbError));                             // the billing server refuses
        Assert.Contains(MapPurchasePricing.Notes, n => n.Contains("구매 거절 http=402"));
        Assert.Contains(MapPurchasePricing.Notes, n => n.Contains("shortage"));
        // After the refusal the server's licence list for this player is still empty, so no map
        // was granted.
        Assert.Contains("\"MapLimitList\":[]", Get("https://golfserver.example/GetMapLicense/" + Uid));

        db.dbError = false;
        // A second request right after a refusal is held back locally: dbError is set at once and
        // the two credits stay untouched.
        db.UpdateMap(1, "k_1_18");                                       // asked again at once: held back, not sent
        Assert.True(db.dbError);
        Assert.Equal(2, db.sgCredit);

        // A premium code without a subscription is locked before any payment step and opens the
        // subscribe prompt.
        db.UpdateMap(1, "p_2_18");                                       // premium without subscription: locked
        Assert.True(db.dbError);
        Assert.NotNull(GameObject.Find("PremiumSubscribePrompt"));

        // Reachability is global state, so the finally block restores it even if an assert fails,
        // keeping later tests online.
        Application.internetReachability = NetworkReachability.NotReachable;
        try
        {
            db.UpdateMap(1, "k_3_18");
            Assert.True(db.dbError);
            Assert.NotNull(GameObject.Find("OfflineFeatureNotice"));
        }
        finally { Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork; }
    }

    [Fact]
    public void CreditsAndPointsAreKeptByTheServerAndTheDuelFeeIsTaken()
    {
        FbManager fb = SignedIn(Uid);
        ddbManager db = Db();
        // Thirty Range points are added, and the server's answer, the new total 30, comes back as
        // resultString.
        db.GamePointUp("Range", "30");
        Assert.True(Wait(() => db.sendSuccess));
        Assert.Equal("30", db.resultString);

        int after = -99;
        // Spending 12 of 30 points reports 18 to the callback and updates db.point to match.
        db.PointSpendThen(12, v => after = v);
        Assert.True(Wait(() => after != -99));
        Assert.Equal(18, after);
        Assert.Equal(18, db.point);
        after = -99;
        // Spending 50 with only 18 held reports −1, and no points are taken.
        db.PointSpendThen(50, v => after = v);                           // not enough points
        Assert.True(Wait(() => after != -99));
        Assert.Equal(-1, after);

        PlayMakerGlobals.Instance.Variables.FindFsmInt("roomPoint").Value = 100;
        db.DuelPoint("200");                                             // won the stake back: the fee (10 %) is kept
        // Points stood at 18; a total of 208 means 190 of the 200 payout was credited, which
        // matches a 10 % fee on the 100-point room stake.
        Assert.True(Wait(() => db.sendSuccess && db.resultString == "208"));

        // The credit purchase is answered unpaid, so dbError is set and afterwards the credits
        // stay at 0 while points stay at 208.
        db.UpdateCredit(5);                                              // buying credits: billing answers unpaid
        Assert.True(Wait(() => db.dbError));
        db.GetSGPoint();
        Assert.True(Wait(() => db.sendSuccess && db.point == 208));
        Assert.Equal(0, db.sgCredit);
        // The global Point FSM variable also reaches 208, so UI bound to it shows the moved
        // points.
        Assert.True(Wait(() => PlayMakerGlobals.Instance.Variables.FindFsmInt("Point").Value == 208));   // refreshed after the points moved
    }

    [Fact]
    public void PremiumStatusIsInactiveUnlessGrantedAndThenOpensPremiumCourses()
    {
        FbManager fb = SignedIn(Uid);
        var card = new GameObject("p_1_18").AddComponent<fieldInfo>();
        card.No = "p_1_18";
        // A licence is granted for the premium course, yet without a subscription the course stays
        // locked and the card is not bought.
        GameServer.GrantForTest(Uid, "p_1_18");
        ddbManager db = Db();
        Assert.True(Wait(() => db.premiumLoaded));
        Assert.False(db.premiumActive);
        Assert.False(PremiumGate.SubscriberActive);
        Assert.True(PremiumGate.IsLocked("p_1_18"));
        Assert.False(card.bought);

        // A ten-day premium grant, then the map list and status are loaded again so the manager
        // sees the new state.
        GameServer.GrantPremiumForTest(Uid, DateTime.UtcNow.AddDays(10));
        db.fieldList = new GameObject("List").transform;
        db.LoadMapList();
        db.GetPremiumStatus();
        Assert.True(Wait(() => db.premiumLoaded && db.checkMap));
        Assert.True(db.premiumActive);
        Assert.Equal(10, db.premiumRemainDays);
        Assert.True(PlayMakerGlobals.Instance.Variables.FindFsmBool("isPremiumUser").Value);
        // Applying the entitlement marks the premium card bought and lifts the gate for it.
        db.ApplyPremiumEntitlement();
        Assert.True(card.bought);
        Assert.False(PremiumGate.IsLocked("p_1_18"));
    }

    [Fact]
    public void RankingsFriendsAndCoachingListsComeFromWhatThePlayersStored()
    {
        FbManager fb = SignedIn(Uid);
        ddbManager db = Db();
        // Registers a player by switching the FbManager's uid before NewUserAdd and clearing
        // sendSuccess, so the wait sees this call's answer; the signed-in uid is registered last,
        // so later calls act for that player.
        void User(string uid, string email, string name)
        {
            db.setEmail = email; db.setName = name; db.setSex = "M"; db.setLevel = "1"; db.setClubID = ""; db.setDeviceID = "d"; db.setPN = "";
            fb.uid = uid;
            db.sendSuccess = false;
            db.NewUserAdd();
            Assert.True(Wait(() => db.sendSuccess));
        }
        User("uid-lee", "lee@example.org", "Lee");
        User("uid-park", "park@example.org", "Park Ji");
        User(Uid, "kim@example.org", "Kim");
        // Driver distances of 231.6, 255.2 and 201 are stored for the three players, so the
        // ranking order is the 255.2 player, then 231.6, then 201.
        Get("https://swing-api.example/setSwingData3/uid-lee/t1/Driver/40/231.6/0/0/0/0/1.4/0");
        Get("https://swing-api.example/setSwingData3/uid-park/t1/Driver/45/255.2/0/0/0/0/1.4/0");
        Get("https://swing-api.example/setSwingData3/" + Uid + "/t1/Driver/38/201/0/0/0/0/1.4/0");

        db.rankScrollContent = new GameObject("RankContent");
        // The row template is tagged Ranking and carries the three Text children DRCNo, DRCName
        // and DRCPoint, which GetDistanceRanking fills in for each row.
        var item = new GameObject("RankItem") { tag = "Ranking" };
        foreach (string n in new[] { "DRCNo", "DRCName", "DRCPoint" }) { var c = new GameObject(n); c.transform.SetParent(item.transform); c.AddComponent<Text>(); }
        item.SetActive(false);
        db.rankScrollItemPrefab = item;
        db.GetDistanceRanking();
        Assert.True(Wait(() => db.rankFlag));
        Transform rows = db.rankScrollContent.transform;
        Assert.Equal(3, rows.childCount);
        Assert.Equal("Park Ji", rows.GetChild(0).Find("DRCName").GetComponent<Text>().text);
        // The top distance of 255.2 is shown as the whole number 255.
        Assert.Equal("255", rows.GetChild(0).Find("DRCPoint").GetComponent<Text>().text);
        Assert.Equal("3", rows.GetChild(2).Find("DRCNo").GetComponent<Text>().text);

        db.GamePointUp("Range", "50");
        Assert.True(Wait(() => db.sendSuccess));
        db.myRanking = new GameObject("R").AddComponent<Text>(); db.myPoint = new GameObject("P").AddComponent<Text>(); db.myName = new GameObject("N").AddComponent<Text>();
        db.GetMyRanking();
        Assert.True(Wait(() => db.sendSuccess));
        // Only the signed-in player has game points (50), so that player ranks first.
        Assert.Equal("1", db.myRanking.text);
        Assert.Equal("50", db.myPoint.text);

        // Lee is added as a friend and Park as a student; the asserts below expect friendType
        // Student for Lee.
        db.AddNewFriend("lee@example.org", true);
        Assert.True(Wait(() => db.sendSuccess));
        db.AddNewStudent("park@example.org");
        Assert.True(Wait(() => db.sendSuccess));
        db.studentsDropdown = new GameObject("Students").AddComponent<Dropdown>();
        db.GetMyFriend();
        Assert.True(Wait(() => db.sendSuccess));
        Assert.Equal(new[] { "Lee" }, db.friendName);
        Assert.Equal("Student", db.friendType[0]);
        // The student dropdown lists the signed-in player first and then the student, so it has
        // two options.
        Assert.Equal(2, db.studentsDropdown.options.Count);              // me and the student friend
        db.GetCoachingList();
        Assert.True(Wait(() => db.sendSuccess));
        Assert.Equal(new[] { "uid-park" }, db.studentUid);
        Assert.Equal("Park Ji", db.studentsDropdown.options[1].text);

        db.getCoachStatus();
        Assert.True(Wait(() => db.sendSuccess));
        Assert.Equal("Normal", db.userType);
        db.SetCoachCandidate();
        Assert.True(Wait(() => db.sendSuccess));
        db.getCoachStatus();
        // The wait also checks userType, because sendSuccess alone may still hold from the earlier
        // call.
        Assert.True(Wait(() => db.sendSuccess && db.userType == "Candidate"));
    }

    [Fact]
    public void ClubLoginFindsTheRegisteredOwner()
    {
        FbManager fb = SignedIn(Uid);
        ddbManager db = Db();
        db.CheckClubInformation("CLUB-0042");
        Assert.True(Wait(() => db.sendSuccess));
        // An unknown club id sets notRegistered.
        Assert.True(db.notRegistered);

        db.setEmail = "kim@example.org"; db.setName = "Kim";
        db.NewUserAdd();
        Assert.True(Wait(() => db.sendSuccess));
        // The club id is tied to the signed-in uid and a device id, so the next look-up finds this
        // player as owner.
        db.AddClubData(Uid, "CLUB-0042", "dev-1");
        Assert.True(Wait(() => db.sendSuccess));
        db.CheckClubInformation("CLUB-0042");
        Assert.True(Wait(() => db.sendSuccess));
        Assert.True(db.clubRegistered);
        Assert.False(db.notRegistered);                                  // the first look-up's flag is cleared
        Assert.Equal(Uid, db.clubUid);
        Assert.Equal("Kim", db.clubName);
        Assert.Equal("kim@example.org", db.clubEmail);

        db.CheckClubOwner();
        // clubOwner is 1 when the signed-in uid matches the club's owner uid; with both cleared it
        // is 0.
        Assert.Equal(1, db.clubOwner);                                   // signed in as the owner
        fb.uid = "";
        db.clubUid = "";
        db.CheckClubOwner();
        Assert.Equal(0, db.clubOwner);                                   // not signed in
    }

    [Fact]
    public void WalletDeepLinkFindsNoWalletThenTheOneItStored()
    {
        FbManager fb = SignedIn(Uid);
        var link = new GameObject("DeepLink").AddComponent<DeepLink>();
        link.CallWallet(Uid);
        Assert.True(Wait(() => link.fail || link.success));
        // A player with no stored wallet gets fail.
        Assert.True(link.fail);

        link.fail = false;
        link.InsertWalletAddress("0xabc123");
        Assert.True(Wait(() => link.fail || link.success));
        Assert.True(link.success);
        link.success = false;
        link.CallWallet(Uid);
        Assert.True(Wait(() => link.fail || link.success));
        // After the insert succeeds, the next look-up returns the address that was stored.
        Assert.Equal("0xabc123", link.walletAddress);
    }

    [Fact]
    public void PricingRulesChooseHowAPurchaseIsPaid()
    {
        // The pricing window is opened with no object before the rules are queried, and the player
        // is marked signed in.
        MapPurchasePricing.OnWindowOpened(null);
        MapPurchasePricing.SignedIn = true;
        Assert.Equal(1, MapPurchasePricing.CostOf("p_1_18", MapPurchasePricing.PAY_PERM));     // premium: always one
        Assert.Equal(2, MapPurchasePricing.CostOf("k_1_18", MapPurchasePricing.PAY_PERM));     // standard for a year: two
        Assert.Equal(1, MapPurchasePricing.CostOf("k_1_18", MapPurchasePricing.PAY_SUB));

        // ChoosePay's second argument acts as ordinary credits and its third as subscription
        // credits, as these cases bear out; a subscription credit is used first when one is held.
        Assert.Equal(MapPurchasePricing.PAY_SUB, MapPurchasePricing.ChoosePay("p_1_18", 0, 1));
        Assert.Equal(MapPurchasePricing.PAY_PERM, MapPurchasePricing.ChoosePay("p_1_18", 1, 0)); // premium without sub credit: one credit
        Assert.Null(MapPurchasePricing.ChoosePay("p_1_18", 0, 0));
        Assert.Equal(MapPurchasePricing.PAY_SUB, MapPurchasePricing.ChoosePay("k_1_18", 0, 1));  // a sub credit held: sub
        Assert.Equal(MapPurchasePricing.PAY_PERM, MapPurchasePricing.ChoosePay("k_1_18", 2, 0));
        // A year of a standard course costs two credits, so one credit without a subscription
        // credit leaves no way to pay.
        Assert.Null(MapPurchasePricing.ChoosePay("k_1_18", 1, 0));                                // one credit is not enough for a year
        MapPurchasePricing.SignedIn = false;                                                       // not signed in: a year, two credits
        // When signed out, subscription credits are ignored: five of them do not help, and only
        // two ordinary credits pay for a year.
        Assert.Null(MapPurchasePricing.ChoosePay("k_1_18", 1, 5));
        Assert.Equal(MapPurchasePricing.PAY_PERM, MapPurchasePricing.ChoosePay("k_1_18", 2, 5));

        Assert.Equal("30일간 사용 가능", MapPurchasePricing.LicenseText("p_1_18", false, 1));
        // Index 7 is past the last language and clamps to the last one; −1 clamps to the first.
        Assert.Equal("30日間利用可能", MapPurchasePricing.LicenseText("k_1_18", true, 7));     // the language index is clamped
        Assert.Equal("30 day license", MapPurchasePricing.LicenseText("k_1_18", true, -1));
        // The leading space is trimmed and an upper-case P counts; a p that is not the first
        // character does not.
        Assert.True(PremiumGate.IsPremiumCode(" P12"));
        Assert.False(PremiumGate.IsPremiumCode("k_p_1"));
        Assert.False(PremiumGate.IsPremiumCode(""));
    }

    [Fact]
    public void PhoneSignInRegistersATotpAndAChecksCodeSignsInTheAccount()
    {
        FbManager fb = SignedIn(Uid);
        ddbManager db = Db();
        db.setEmail = "kim@example.org"; db.setName = "Kim"; db.setPN = "+821012345678";
        db.sendSuccess = false;
        db.NewUserAdd();
        Assert.True(Wait(() => db.sendSuccess));

        fb.CheckPhoneRegisteredOtp("+821012345678");
        Assert.True(Wait(() => fb.process));
        // Before setup the phone number is not registered for one-time codes.
        Assert.False(fb.otpPhoneRegistered);
        fb.SetupOtpForCurrentUser();
        Assert.True(Wait(() => fb.process));
        Assert.StartsWith("otpauth://totp/", fb.otpSetupUri);
        // The secret is the value of the secret parameter in the setup URI, read up to the next
        // ampersand.
        string secret = fb.otpSetupUri.Split("secret=")[1].Split('&')[0];
        fb.CheckPhoneRegisteredOtp("+821012345678");
        Assert.True(Wait(() => fb.process));
        Assert.True(fb.otpPhoneRegistered);

        // Sends whichever of 000000 and 111111 differs from the current code, so this login always
        // fails, whether or not the current code happens to be 000000.
        fb.VerifyOtpLogin("+821012345678", "000000" == GameServer.TotpCode(secret, DateTimeOffset.UtcNow) ? "111111" : "000000");
        Assert.True(Wait(() => fb.process));
        Assert.Equal("invalid_code", fb.otpError);
        // The uid is cleared first, so the uid asserted afterwards must have been set by the phone
        // login.
        fb.uid = "";
        fb.VerifyOtpLogin("+821012345678", GameServer.TotpCode(secret, DateTimeOffset.UtcNow));
        Assert.True(Wait(() => fb.process));
        Assert.True(fb.otpLoginSuccess);
        Assert.Equal(Uid, fb.uid);
    }
}
