// Accounts through FbManager and the login screens: email sign-up, login, password reset and sign-out; the OTP phone
// login over the api.example routes with the QR code drawn from the otpauth URI; the Windows version gate; the
// nickname read from the Realtime Database's REST route; profile image and swing JSON uploads to storage; swing statistics
// over the calendar routes and the database records; the unit defaults by region.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Firebase.Auth;
using Firebase.Database;
using Firebase.Storage;
using TalvaTo;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Each test here drives FbManager and the components around it frame by frame against GameServer
/// and the Firebase instances named by URL. The tests read back only the flags, fields, PlayerPrefs
/// entries and stored objects these components leave. Before a test waits on a flag that an earlier
/// step already set, the flag is cleared by hand or the call under test is expected to clear it.
/// </summary>
public class AccountTests : EngineTest
{
    /// <summary>
    /// xUnit makes a new instance for every test, so GameServer is started and reset again before
    /// each one. The sign-up below relies on that, because it expects the address not to be taken
    /// yet.
    /// </summary>
    public AccountTests()
    {
        GameServer.Start();
        GameServer.Reset();
    }

    // The FbManager object as a scene holds it: the panels its Awake shows.
    static FbManager MakeFb()
    {
        // The object is kept inactive while its fields are set, so Awake finds the panels filled
        // in when the object is activated at the end. BlockVersion and MyFace start hidden so
        // later tests can see them turned on.
        var go = new GameObject("FbManager");
        go.SetActive(false);
        var fb = go.AddComponent<FbManager>();
        fb.NicknamePanel = new GameObject("NicknamePanel");
        fb.Profile = new GameObject("Profile");
        fb.settingManager = new GameObject("SettingManager");
        fb.blockVeriosn = new GameObject("BlockVersion");
        fb.blockVeriosn.SetActive(false);
        fb.myFace = new GameObject("MyFace");
        fb.myFace.SetActive(false);
        fb.ProfileImage = new GameObject("ProfileImage");
        fb.ProfileImage.AddComponent<Image>();
        fb.profileImage = new GameObject("ProfileRaw").AddComponent<RawImage>();
        go.SetActive(true);
        return fb;
    }

    // Frames with a little real time between them: Firebase's tasks and the HTTP server run on other threads.
    static bool Until(Func<bool> cond, int frames = 600)
    {
        // Runs at most the given number of frames, with a 2 ms sleep after each. It returns the
        // condition as it stands at the end, so callers can assert on it. With the default 600
        // frames, the sleeps alone add up to about 1.2 s. A condition that is always false turns
        // it into a plain wait.
        for (int i = 0; i < frames && !cond(); i++) { Engine.Frame(); Thread.Sleep(2); }
        return cond();
    }

    static FirebaseDatabase Rtdb => FirebaseDatabase.GetInstance("https://golf-db.example/");

    [Fact]
    public void EmailSignUpLoginResetAndSignOut_AWrongPasswordIsRefused()
    {
        FbManager fb = MakeFb();
        // One frame runs Start, and with nobody signed in it must leave the setting manager
        // showing.
        Engine.Frame();
        Assert.True(fb.settingManager.activeSelf);                    // nobody signed in: the account screen

        fb.SignInBtnOnClick("kim@golf.example", "birdie123");
        Assert.True(Until(() => fb.created));
        fb.LogoutNew();
        Assert.Null(fb.auth.CurrentUser);

        fb.LoginWithClub("kim@golf.example", "bogey");
        // A wrong password still ends the attempt, and process becomes true, but login stays
        // false.
        Assert.True(Until(() => fb.process));
        Assert.False(fb.login);

        fb.LoginWithClub("kim@golf.example", "birdie123");
        Assert.True(Until(() => fb.login));
        Assert.Equal("kim@golf.example", fb.auth.CurrentUser.Email);

        fb.ResetPassword("kim@golf.example");
        Assert.True(Until(() => fb.resetFlag != 0));
        Assert.Equal(2, fb.resetFlag);
        fb.ResetPassword("nobody@golf.example");
        // This wait only works if ResetPassword sets resetFlag back to 0 before the answer comes,
        // since it is still 2 from the first reset. The test expects 2 for a known address and 1
        // for an unknown one.
        Assert.True(Until(() => fb.resetFlag != 0));
        Assert.Equal(1, fb.resetFlag);

        // Both flags are true from the steps above, so without this reset the next Until would
        // return at once.
        fb.created = false; fb.process = false;
        fb.SignInBtnOnClick("kim@golf.example", "other456");          // the address is taken
        Assert.True(Until(() => fb.process));
        Assert.False(fb.created);

        fb.LogoutNew();
        Assert.False(fb.login);
        Assert.Null(fb.auth.CurrentUser);
    }

    // RFC 6238 code of a base32 secret, as an authenticator app shows it.
    static string Totp(string base32, long step)
    {
        // Base32 decoding: each character adds 5 bits to buf, and a byte is taken whenever 8 or
        // more bits are waiting. At most 12 low bits are ever read, so high bits lost when buf
        // overflows do not change the result.
        const string abc = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var bytes = new System.Collections.Generic.List<byte>();
        int buf = 0, bits = 0;
        foreach (char c in base32) { buf = (buf << 5) | abc.IndexOf(c); bits += 5; if (bits >= 8) { bytes.Add((byte)(buf >> (bits - 8))); bits -= 8; } }
        // The step number is hashed as 8 big-endian bytes. BitConverter gives little-endian bytes
        // on the usual platforms, hence the reverse.
        byte[] msg = BitConverter.GetBytes(step);
        Array.Reverse(msg);
        byte[] h = HMACSHA1.HashData(bytes.ToArray(), msg);
        // Dynamic truncation takes the low 4 bits of the last hash byte as an offset. For example,
        // a last byte of 0x5A gives offset 10, and bytes 10 to 13, with the top bit masked, form a
        // 31-bit number. That number modulo 1000000 is padded to six digits.
        int o = h[^1] & 0x0f;
        int bin = ((h[o] & 0x7f) << 24) | (h[o + 1] << 16) | (h[o + 2] << 8) | h[o + 3];
        return (bin % 1000000).ToString("D6");
    }

    static string QrText(Texture2D tex, string dir)
    {
        // The texture is written as a PNG under dir, then read back and decoded by OpenCV's QR
        // detector, so the test checks the drawn pixels rather than a field.
        string png = Path.Combine(dir, "qr.png");
        File.WriteAllBytes(png, tex.EncodeToPNG());
        using var img = OpenCvSharp.Cv2.ImRead(png);
        using var det = new OpenCvSharp.QRCodeDetector();
        return det.DetectAndDecode(img, out _);
    }

    [Fact]
    public void OtpPhoneLogin_ShowsTheOtpauthQr_RefusesAWrongCode_ThenSignsIn()
    {
        GameServer.Account acc = GameServer.AccountOf("uid-phone-7");
        acc.Phone = "+821055501234";
        acc.Email = "lee@golf.example";
        acc.OtpSecret = "JBFHX9CSUMMI2IFV";                          // set up earlier from the signed-in account
        FbManager fb = MakeFb();

        var flowGo = new GameObject("PhoneAuth");
        // The flow object stays inactive until its fields and the hidden QR panel are in place.
        flowGo.SetActive(false);
        var flow = flowGo.AddComponent<PhoneAuthWindowsFlow>();
        flow.phoneInput = new GameObject("Phone").AddComponent<InputField>();
        flow.requestButton = new GameObject("Request").AddComponent<Button>();
        flow.otpInput = new GameObject("Otp").AddComponent<InputField>();
        flow.confirmButton = new GameObject("Confirm").AddComponent<Button>();
        var qrPanel = new GameObject("QRCode");
        qrPanel.SetActive(false);
        var qrUi = qrPanel.AddComponent<OtpSetupUiController>();
        qrUi.qrImage = new GameObject("QrImage").AddComponent<RawImage>();
        // The OTP field must stay hidden until a code is requested.
        qrUi.qrScale = 4;
        flow.page2OnlyObjects = new[] { qrPanel };
        flowGo.SetActive(true);
        Assert.False(flow.otpInput.gameObject.activeSelf);

        flow.phoneInput.text = "+821055501234";
        flow.requestButton.onClick.Invoke();
        Assert.True(Until(() => qrPanel.activeSelf && qrUi.qrImage.texture != null));
        Assert.True(flow.otpInput.gameObject.activeSelf);
        Assert.True(fb.pnCode);
        string uri = fb.otpSetupUri;
        Assert.StartsWith("otpauth://totp/", uri);
        Directory.CreateDirectory(DataRoot);
        Assert.Equal(uri, QrText((Texture2D)qrUi.qrImage.texture, DataRoot));   // the QR carries the URI
        qrPanel.SetActive(false);
        // The panel is hidden and shown again to check that it draws the QR a second time.
        qrPanel.SetActive(true);
        Assert.True(Until(() => qrUi.qrImage.texture != null));                    // shown again after a re-open
        // The secret is the text between "secret=" and the next '&' in the URI.
        string secret = uri.Split("secret=")[1].Split('&')[0];

        long step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        // These are the codes for the previous, the current and the next 30 s step.
        string[] near = Enumerable.Range(-1, 3).Select(d => Totp(secret, step + d)).ToArray();
        // The wrong code is built to be none of those three, so it cannot pass even with one step
        // of clock drift. Candidates start at the current code plus 7, modulo 1000000, and go up
        // by one. For example, 999995 gives 000002. Of the ten candidates at most three are
        // excluded, so First always finds one.
        string wrong = Enumerable.Range(0, 10).Select(i => ((int.Parse(near[1]) + 7 + i) % 1000000).ToString("D6")).First(c => !near.Contains(c));
        flow.otpInput.text = wrong;
        flow.confirmButton.onClick.Invoke();
        Assert.True(Until(() => fb.process));
        Assert.False(fb.otpLoginSuccess);
        Assert.Equal("invalid_code", fb.otpError);
        Assert.False(fb.login);

        // The step is worked out again from the clock, so the code matches the time it is sent.
        flow.otpInput.text = Totp(secret, DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        flow.confirmButton.onClick.Invoke();
        Assert.True(Until(() => fb.otpLoginSuccess));
        Assert.True(fb.login);
        Assert.Equal("uid-phone-7", fb.uid);
        // A successful OTP login must also change the signed-in user of the default FirebaseAuth
        // instance, not only FbManager's uid.
        Assert.Equal("uid-phone-7", FirebaseAuth.DefaultInstance.CurrentUser.UserId);
    }

    [Fact]
    public void OtpPhoneLogin_AcceptsTheAuthenticatorSetUpEarlier_AndRefusesAWrongCode()
    {
        GameServer.AccountOf("uid-phone-8").Phone = "+821055505678";
        FbManager fb = MakeFb();
        // A uid set by hand stands for a signed-in player, and SetupOtpForCurrentUser gives that
        // account an authenticator secret.
        fb.uid = "uid-phone-8";                                       // signed in: the authenticator is set up
        fb.SetupOtpForCurrentUser();
        Assert.True(Until(() => fb.process));
        string secret = fb.otpSetupUri.Split("secret=")[1].Split('&')[0];

        // Clearing the uid makes the phone check below a fresh login from the signed-out state.
        fb.uid = "";
        fb.checkPhoneNumberTest("+821055505678");                     // a later phone login
        Assert.True(Until(() => fb.process));
        Assert.True(fb.pnCode);
        string code = Totp(secret, DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        // The wrong code is "000000", or "111111" in the rare case that "000000" is the current
        // code.
        fb.phoneCredential(code == "000000" ? "111111" : "000000");
        Assert.True(Until(() => fb.process));
        Assert.Equal("invalid_code", fb.otpError);
        fb.phoneCredential(code);
        Assert.True(Until(() => fb.otpLoginSuccess));
        Assert.Equal("uid-phone-8", fb.uid);
    }

    [Fact]
    public void OtpStates_AnUnknownPhoneShowsNoQrAndTheConfirmScreenSaysSo()
    {
        FbManager fb = MakeFb();
        fb.checkPhoneNumberTest("+820000000000");
        Assert.True(Until(() => fb.process));
        Assert.Equal("phone_not_registered", fb.otpError);
        Assert.False(fb.pnCode);
        Assert.Equal("", fb.otpSetupUri);

        var go = new GameObject("OtpConfirm");
        go.SetActive(false);
        var h = go.AddComponent<OtpConfirmHandler>();
        h.messageText = new GameObject("Message").AddComponent<Text>();
        h.authCodeField = new GameObject("AuthCodeField").AddComponent<InputField>();
        // With autoCallCheckPhone off, the handler starts no check of its own, so the expected
        // message comes from the unknown-phone check made above.
        h.autoCallCheckPhone = false;
        go.SetActive(true);
        Assert.True(Until(() => h.messageText.text == h.phoneNotRegisteredMessage, 30));

        h.authCodeField.text = "123456";
        h.VerifyCode();
        go.SetActive(false);                                          // hidden while the check is in flight
        go.SetActive(true);
        h.authCodeField.text = "";
        h.VerifyCode();
        // An empty code must still produce its message after the handler was hidden and shown
        // again between two VerifyCode calls.
        Assert.True(Until(() => h.messageText.text == h.emptyCodeMessage, 30));
    }

    [Fact]
    public void WindowsVersionGate_BlocksOnlyWhenTheServerVersionIsNewer()
    {
        FbManager fb = MakeFb();
        Rtdb.GetReference("version/windows").SetValueAsync("1.0.0").Wait();
        fb.GetVersion();
        // versionFlag is 0 while waiting, 1 when play is allowed and -1 when the server version is
        // newer. Each GetVersion must set it back to 0, or the later waits would see the old
        // value.
        Assert.True(Until(() => fb.versionFlag != 0));
        Assert.Equal(1, fb.versionFlag);                              // same as Application.version
        // These three frames show that an allowed version leaves the block screen hidden.
        Engine.Run(3);
        Assert.False(fb.blockVeriosn.activeSelf);

        // "1.0.20" is newer than "1.0.0" in its last part, so the block screen must appear and
        // latestVersion must keep the server's text.
        Rtdb.GetReference("version/windows").SetValueAsync("1.0.20").Wait();
        fb.GetVersion();
        Assert.True(Until(() => fb.versionFlag != 0));
        Assert.Equal(-1, fb.versionFlag);
        Assert.True(Until(() => fb.blockVeriosn.activeSelf, 10));
        Assert.Equal("1.0.20", fb.latestVersion);

        Rtdb.GetReference("version/windows").RemoveValueAsync().Wait();
        fb.GetVersion();
        Assert.True(Until(() => fb.versionFlag != 0));
        Assert.Equal(1, fb.versionFlag);                              // nothing published: never blocks
    }

    [Fact]
    public void Nickname_IsReadFromTheDatabaseForTheStoredUid_AndCachedForThatUidOnly()
    {
        Rtdb.GetReference("users/uid-nick-1/name").SetValueAsync("Birdie Kim").Wait();
        // The cached nickname belongs to a different uid than the stored one, so it must be
        // ignored.
        PlayerPrefs.SetString("nickname", "Old Name");
        PlayerPrefs.SetString("nickname_uid", "someone-else");
        PlayerPrefs.SetString("uid", "uid-nick-1");

        FbManager fb = MakeFb();
        Assert.Equal("TalvaTo", fb.nickname);                         // another uid's cache is not used
        Assert.True(fb.NicknamePanel.activeSelf);
        // The database name replaces the default, and nickname_uid is set so the cache now belongs
        // to this uid.
        Assert.True(Until(() => fb.nickname == "Birdie Kim"));
        Assert.Equal("uid-nick-1", PlayerPrefs.GetString("nickname_uid"));

        Rtdb.GetReference("users/uid-nick-1/name").SetValueAsync("Eagle Kim").Wait();
        fb.FBProfileLoad();
        // FBProfileLoad first shows the cached name at once, then replaces it when the database
        // answer arrives.
        Assert.Equal("Birdie Kim", fb.nickname);                      // the cached one at once
        Assert.True(Until(() => fb.nickname == "Eagle Kim"));
    }

    [Fact]
    public void Nickname_SetAtSignUpIsWhatTheProfileLoadShows()
    {
        FbManager fb = MakeFb();
        fb.uid = "uid-nick-2";
        var db = new GameObject("DB Manager").AddComponent<DynamoDB.ddbManager>();
        db.setEmail = "kim@golf.example"; db.setName = "Birdie Kim";
        // ddbManager's NewUserAdd writes the name given at sign-up, and FBProfileLoad must then
        // read back that same name for this uid.
        db.NewUserAdd();
        Assert.True(Until(() => db.sendSuccess));

        fb.FBProfileLoad();
        Assert.True(Until(() => fb.nickname == "Birdie Kim"));
    }

    [Fact]
    public void ProfileImageAndSwingJson_AreUploadedToStorage_AndTheImageReadsBack()
    {
        FbManager fb = MakeFb();
        fb.SignInBtnOnClick("park@golf.example", "eagle789");
        Assert.True(Until(() => fb.created));
        fb.uid = fb.auth.CurrentUser.UserId;
        // The result of Until is ignored here; it only lets five frames pass.
        Until(() => false, 5);                                        // the storage references are set

        Directory.CreateDirectory(DataRoot);
        var tex = new Texture2D(4, 3);
        tex.SetPixel(0, 0, Color.red);
        tex.Apply();
        string src = Path.Combine(DataRoot, "face.png");
        File.WriteAllBytes(src, tex.EncodeToPNG());
        fb.UploadProfileImage(src);
        var faceRef = FirebaseStorage.GetInstance("gs://golf-storage.example").RootReference.Child("Profile/faceImage/" + fb.uid + ".png");
        // The face image is expected at Profile/faceImage/<uid>.png in that bucket. The read is
        // capped at 1 MiB (1 << 20), and an exception while the object is not there yet counts as
        // not ready.
        Assert.True(Until(() => { try { return faceRef.GetBytesAsync(1 << 20).Result.Length > 0; } catch { return false; } }, 200));

        fb.LoadSavedProfileImage();                                   // no local copy: downloaded from storage
        Assert.True(Until(() => fb.profileImage.texture != null));
        Assert.Equal(4, fb.profileImage.texture.width);
        Assert.Equal(3, fb.profileImage.texture.height);
        Assert.True(fb.myFace.activeSelf);
        // After the download, a local copy named <uid>_profile.png must appear under
        // persistentDataPath.
        Assert.True(Until(() => File.Exists(Path.Combine(Application.persistentDataPath, fb.uid + "_profile.png")), 100));

        string json = "{\"club\":\"1\",\"speed\":92.5}";
        fb.UploadSwingDataToCloud(json, "2025-03-04-05-06-07");
        // The object name is the uid and the save time in Unix seconds. A DateTimeOffset built
        // from a DateTime of unspecified kind uses the local offset, so the time string is read as
        // local time.
        long unix = new DateTimeOffset(new DateTime(2025, 3, 4, 5, 6, 7)).ToUnixTimeSeconds();
        var swingRef = FirebaseStorage.GetInstance("gs://swing-data.example").RootReference.Child(fb.uid + "_" + unix + ".json");
        byte[] got = null;
        Assert.True(Until(() => { try { got = swingRef.GetBytesAsync(1 << 20).Result; return true; } catch { return false; } }, 200));
        Assert.Equal(json, System.Text.Encoding.UTF8.GetString(got));
    }
    static SwingStatistics MakeStats(FbManager fb)
    {
        // The component stays inactive until fbManager_ is set.
        var go = new GameObject("SwingStatistics");
        go.SetActive(false);
        var st = go.AddComponent<SwingStatistics>();
        st.fbManager_ = fb;
        go.SetActive(true);
        return st;
    }

    static void Swing(string uid, int daysAgo, string club, float speed, float dist, float face, float path)
    {
        GameServer.AccountOf(uid).Swings.Add(new GameServer.Swing
        {
            SaveTime = DateTime.Now.AddDays(-daysAgo).ToString("yyyy-MM-dd") + "-10-00-00", Club = club,
            Speed = speed, Distance = dist, Face = face, Path = path, AddressX = 2f, ImpactX = 1f,
        });
    }

    [Fact]
    public void SwingStatistics_DayAndWeekAveragesDeviationAndDirection_FromTheCalendarRoute()
    {
        FbManager fb = MakeFb();
        fb.uid = "uid-stats-1";
        Swing(fb.uid, 0, "1", 90, 200, 0, 0);
        Swing(fb.uid, 0, "1", 100, 220, 1, 1);
        Swing(fb.uid, 0, "1", 80, 180, 5, 2);                         // not straight: face 5
        Swing(fb.uid, 0, "3", 60, 120, 0, 0);                         // another club
        Swing(fb.uid, 1, "1", 95, 210, 3, 0);
        Swing(fb.uid, 2, "1", 100, 240, -2, -5);
        Swing(fb.uid, 20, "1", 70, 150, 0, 0);                        // in the 27 days, not in the week
        SwingStatistics st = MakeStats(fb);
        st.club = "1";

        st.GetCalenderFromServer2("my");
        Assert.True(Until(() => st.doesGet || st.calenderFailed));
        Assert.True(st.calenderSuccess);
        // index counts the days that hold swings within the window: today, and 1, 2 and 20 days
        // back, which makes 4.
        Assert.Equal(4, st.index);

        st.GetStatisticsAvgDay(DateTime.Now.ToString("yy-MM-dd"));
        Assert.Equal(90f, st.avgDaySpeed, 3);
        Assert.Equal(200f, st.avgDayDistance, 3);
        // Two of today's three club-1 swings count as straight, so the accuracy is (100 + 100 + 0)
        // / 3.
        Assert.Equal(200f / 3f, st.avgDayAccuracy, 3);                // two of three straight

        Assert.Equal(5, st.totalWeekSwing);
        Assert.Equal(93f, st.avgWeekSpeed, 3);                        // 465 over 5 swings
        Assert.Equal(210f, st.avgWeekDistance, 3);
        Assert.Equal(40f, st.avgWeekAccuracy, 3);                     // 200 straight-points over 5 swings
        Assert.Equal(240f, st.highstWeekDistance, 3);
        // The deviation is taken over the three day averages of the week, 200, 210 and 240, from
        // the week average of 210. That gives squares of 100, 0 and 900, divided by 3.
        Assert.Equal((float)Math.Sqrt((100 + 0 + 900) / 3.0), st.weekDistanceStandardDeviation, 3);   // over the 3 days
        Assert.Equal(4, st.direction);                                // day averages: face right of a square path, twice
        Assert.Equal("200", st.weekdistanceAvg[6]);                   // today's slot

        st.GetStatisticsAvgDay("00-01-01");
        // A day with no swings gives 0 and does not fail.
        Assert.Equal(0f, st.avgDaySpeed);
    }

    [Fact]
    public void SwingStatistics_FromTheDatabaseRecords_OfTheLast28Days()
    {
        FbManager fb = MakeFb();
        fb.uid = "uid-stats-2";
        SwingStatistics st = MakeStats(fb);
        var db = FirebaseDatabase.GetInstance("https://stats-db.example/").GetReference("users/uid-stats-2/statistics");
        // Each call writes one day's totals under statistics/<yyyy-MM-dd> in that database and
        // waits for the write.
        void Day(int ago, int dist, int speed, int straight, int driver, int swings) =>
            db.Child(DateTime.Now.AddDays(-ago).ToString("yyyy-MM-dd")).SetRawJsonValueAsync(
                $"{{\"distanceTotal\":{dist},\"speedTotal\":{speed},\"straightNum\":{straight},\"swingDriverNum\":{driver},\"swingNum\":{swings}}}").Wait();
        Day(0, 2000, 900, 6, 10, 12);
        Day(3, 1100, 450, 1, 5, 4);
        Day(10, 500, 200, 2, 2, 2);                                   // out of the week
        Day(40, 999, 999, 9, 9, 9);                                   // out of the 28 days

        st.GetStatisticsFromServer();
        Assert.True(Until(() => st.doesGet));
        // Days 0, 3 and 10 fall inside the 28 days, and day 40 does not, which makes 3.
        Assert.Equal(3, st.index);
        st.GetStatisticsAvgDay(DateTime.Now.ToString("yy-MM-dd"));
        // For today, 6 straight over 12 swings is 0.5, 900 over 10 driver swings is 90, and 2000
        // over 10 is 200.
        Assert.Equal(0.5f, st.avgDayAccuracy, 3);                     // straight per swing
        Assert.Equal(90f, st.avgDaySpeed, 3);                         // speed per driver swing
        Assert.Equal(200f, st.avgDayDistance, 3);
        // The week holds days 0 and 3. The speed total 900 + 450 and the distance total 2000 +
        // 1100 are both divided by the 12 + 4 swings.
        Assert.Equal(1350f / 16f, st.avgWeekSpeed, 3);                // the week's totals over its swings
        Assert.Equal(3100f / 16f, st.avgWeekDistance, 3);
        // Each day's straight ratio (6/12 and 1/4) is weighted by its swings, scaled by 0.01 and
        // divided by the 16 swings.
        Assert.Equal((12 * 0.5f + 4 * 0.25f) * 0.01f / 16f, st.avgWeekAccuracy, 5);
    }
    [Fact]
    public void UnitDefaults_AreSetAtBootFromTheRegion_KeepingAChosenUnit()
    {
        // A unit chosen earlier is stored before Boot runs the assembly's start-up code, so the
        // test can check that it is kept.
        PlayerPrefs.SetString("Metric2", "Hour");                     // the player chose mph before
        Engine.Boot(typeof(FbManager).Assembly);
        Assert.Equal("Meter", PlayerPrefs.GetString("Metric"));       // no readable region here: metric
        Assert.Equal("Hour", PlayerPrefs.GetString("Metric2"));
    }
}
