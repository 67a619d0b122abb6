// Scan, list, register and connect a club through BLEScanner's handlers and the scan row, as the connect
// panel holds them; and the link-quality check (Framecheck).
using System;
using HutongGames.PlayMaker;
using Lean.Localization;
using TalvaTo;
using TalvaTo.BLEScanManagement;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Each test builds its own connect panel and Bluetooth manager, calls the scanner's handlers
/// directly, then advances Engine frames and checks row counts, scan flags, saved PlayerPrefs keys
/// and FSM states.
/// </summary>
public class SensorScanTests : SensorTestBase
{
    /// <summary>The connect panel: the scanner, its lists, the row and state prefabs and the Add buttons.</summary>
    static BLEScanner MakeScanner()
    {
        // The panel object carries the scanner, and the List and Btn local functions parent every
        // list and button under it, so the whole connect panel is one hierarchy.
        var panel = new GameObject("ConnectUI");
        Transform List(string name) { var g = new GameObject(name); g.transform.SetParent(panel.transform); return g.transform; }
        Button Btn(string name) { var g = new GameObject(name); g.transform.SetParent(panel.transform); return g.AddComponent<Button>(); }

        var row = new GameObject("ScannedBLE");
        row.AddComponent<Button>();
        var scanned = row.AddComponent<ScannedBLE>();
        // The row gets four children, and only the first two get the name and address Text. A
        // row's child 0 is therefore its name label, which the connected-colour check reads later.
        for (int i = 0; i < 4; i++)
        {
            var child = new GameObject("Child" + i);
            child.transform.SetParent(row.transform);
            if (i == 0) scanned.TextName = child.AddComponent<Text>();
            if (i == 1) scanned.TextAddress = child.AddComponent<Text>();
        }

        // The state template has a single child with a LeanLocalizedText, and the template object
        // itself is set inactive.
        var state = new GameObject("StateButton");
        new GameObject("Label").transform.SetParent(state.transform);
        state.transform.GetChild(0).gameObject.AddComponent<LeanLocalizedText>();
        state.SetActive(false);

        var scanner = panel.AddComponent<BLEScanner>();
        scanner.PanelScrollContents = List("Panel");
        scanner.Sub_PanelScrollContents = List("SubPanel");
        scanner.Sub_PanelScrollContents_putter = List("SubPanelPutter");
        scanner.Putter_Contents = List("Putters");
        scanner.Universal_Contents = List("Clubs");
        scanner.CentralPeripheralButtonPrefab = row;
        scanner.StateButtonPrefab = state;
        scanner.AddButton_Universal = Btn("AddClub");
        scanner.AddButton_Putter = Btn("AddPutter");
        scanner.MENUButton = Btn("Menu");
        // ConnectBlock starts inactive. The click test expects it to turn active on connect, and
        // the last test activates it by hand to mark a connect in progress.
        scanner.ConnectBlock = new GameObject("ConnectBlock");
        scanner.ConnectBlock.SetActive(false);
        return scanner;
    }

    [Fact]
    public void ScanListsTheClubAndClickingItConnectsRegistersAndLeavesTheConnectScreen()
    {
        // The IMU object is tagged "IMU" and also assigned to ble.IMU. After a club connects, its
        // Putter flag is expected to be false.
        BLEManager ble = MakeBluetooth();
        var imu = new GameObject("IMU") { tag = "IMU" }.AddComponent<MPU9250>();
        ble.IMU = imu;
        BLEScanner scanner = MakeScanner();
        // The screen FSM's only transition goes from Open to Closed on the scanner's
        // eventConnectionFinish, so reaching Closed shows that the scanner raised that event.
        var ui = new GameObject("Connect Screen").AddComponent<PlayMakerFSM>();
        ui.FsmName = "Connect Screen";
        ui.Fsm.AddState("Open");
        ui.Fsm.AddState("Closed");
        ui.Fsm.AddTransition("Open", scanner.eventConnectionFinish, "Closed");
        Engine.Run(1);

        scanner.OnScan_Registered();
        Assert.True(scanner.IsWindowsScanning);
        Assert.True(ble.IsWinScanRunning);
        // RunUntil waits up to 30 frames for the first row, and the test fails if it never
        // appears.
        Assert.True(Engine.RunUntil(() => scanner.Universal_Contents.childCount == 1, 30));
        Engine.Run(10);                                   // repeated adverts keep one row
        Assert.Equal(1, scanner.Universal_Contents.childCount);
        var row = scanner.Universal_Contents.GetChild(0).GetComponent<ScannedBLE>();
        Assert.Equal("TalvaTo-WE2-" + ClubAddress, row.TextName.text);
        Assert.Equal(-50, ble.RSSI[ClubAddress]);

        // Invoking onClick directly plays the user's tap on the listed row.
        row.GetComponent<Button>().onClick.Invoke();
        Assert.True(scanner.ConnectBlock.activeSelf);
        Assert.False(ble.IsWinScanRunning);               // connecting stops the scan
        // Allows up to 120 frames for the connect to finish and the FSM to reach Closed.
        Assert.True(Engine.RunUntil(() => ui.ActiveStateName == "Closed", 120));
        Assert.True(ble.Connected);
        Assert.False(imu.Putter);
        // Reading with an empty default means a missing UUID_Universal key fails the assertion
        // rather than matching by accident.
        Assert.Equal(ClubAddress, PlayerPrefs.GetString("UUID_Universal", ""));

        // opened again while connected: the registered club stands first, in the connected colour
        scanner.Reset_ScanPanel();
        Assert.Equal(ClubAddress, scanner.Universal_RegistedOBJ.GetComponent<ScannedBLE>().bluetoothAddress);
        Assert.Same(scanner.Sub_PanelScrollContents, scanner.Universal_RegistedOBJ.transform.parent);
        Color green;
        // The hex string parses to the green that the registered row's name label (child 0) must
        // carry.
        ColorUtility.TryParseHtmlString("#12b05c", out green);
        Assert.Equal(green, scanner.Universal_RegistedOBJ.transform.GetChild(0).GetComponent<Text>().color);
    }

    [Fact]
    public void ANewClubScanForgetsTheRegisteredOnes()
    {
        // The keys are seeded before MakeBluetooth, and the next assertion shows the manager reads
        // UUID_UniversalClub from them when it is made.
        PlayerPrefs.SetString("UUID_Universal", "AA:BB:CC:DD:EE:FF");
        PlayerPrefs.SetString("Name_Universal", "TalvaTo-WE1");
        BLEManager ble = MakeBluetooth();
        Assert.Equal("AA:BB:CC:DD:EE:FF", ble.UUID_UniversalClub);
        BLEScanner scanner = MakeScanner();
        Engine.Run(1);
        scanner.OnScan_NewClub();
        // A missing key would return the default "x", so expecting "" proves the key was
        // overwritten with an empty string, not deleted.
        Assert.Equal("", PlayerPrefs.GetString("UUID_Universal", "x"));
        Assert.Equal("", ble.UUID_UniversalClub);
        Assert.True(ble.IsWinScanRunning);
    }

    [Fact]
    public void BackStopsTheScanAndANewScanListsTheClubOnce()
    {
        BLEManager ble = MakeBluetooth();
        BLEScanner scanner = MakeScanner();
        Engine.Run(1);
        scanner.OnScan_Registered();
        Assert.True(Engine.RunUntil(() => scanner.Universal_Contents.childCount == 1, 30));
        // OnBack must stop the scan. A second scan then runs for 30 frames, and the count staying
        // at 1 shows the earlier row is not listed again.
        scanner.OnBack();
        Assert.False(ble.IsWinScanRunning);
        scanner.OnScan_Registered();
        Engine.Run(30);
        Assert.Equal(1, scanner.Universal_Contents.childCount);
    }

    [Fact]
    public void ReopeningTheConnectPanelListsASavedPutterOnce()
    {
        PlayerPrefs.SetString("UUID_Putter", "AA:BB:CC:DD:EE:01");
        PlayerPrefs.SetString("Name_Putter", "TalvaTo");                // saved under its advertised name
        MakeBluetooth();
        BLEScanner scanner = MakeScanner();
        Engine.Run(1);
        // Each Reset_ScanPanel is followed by a frame. After two reopenings, one putter row plus
        // one state row shows that reopening adds no copies.
        for (int i = 0; i < 2; i++) { scanner.Reset_ScanPanel(); Engine.Run(1); }
        Assert.Equal(1, scanner.Sub_PanelScrollContents_putter.childCount);
        Assert.Equal(1, scanner.Sub_PanelScrollContents.childCount);   // its state row
    }

    /// <summary>
    /// The Check state runs Framecheck on the given manager and IMU. FINISHED leads to Good, and
    /// LOST, the action's sendEvent, leads to Lost. The returned FsmInt receives the signal level
    /// the action writes.
    /// </summary>
    static (PlayMakerFSM fsm, FsmInt level) FrameCheckFsm(BLEManager ble, MPU9250 imu)
    {
        var level = new FsmInt("SignalLevel");
        var check = new Framecheck { BLEOBJ = new FsmObject { Value = ble }, MPUOBJ = new FsmObject { Value = imu }, SiganlLevel = level, sendEvent = FsmEvent.GetFsmEvent("LOST") };
        var go = new GameObject("Connection Check");
        var fsm = go.AddComponent<PlayMakerFSM>();
        fsm.FsmName = "Connection Check";
        fsm.Fsm.AddState("Check", check);
        fsm.Fsm.AddState("Good");
        fsm.Fsm.AddState("Lost");
        fsm.Fsm.AddTransition("Check", "FINISHED", "Good");
        fsm.Fsm.AddTransition("Check", "LOST", "Lost");
        return (fsm, level);
    }

    [Fact]
    public void TheLinkQualityCheckGivesFullSignalOnAGoodLink()
    {
        // Connected() supplies a manager that is already linked. buttonStop starts true so the
        // test can see the check clear it.
        BLEManager ble = Connected();
        var imu = new GameObject("IMU").AddComponent<MPU9250>();
        imu.buttonStop = true;
        var (fsm, level) = FrameCheckFsm(ble, imu);
        // Allows 3 * 60 = 180 frames for the check to reach Good.
        Assert.True(Engine.RunUntil(() => fsm.ActiveStateName == "Good", 3 * 60));
        Assert.Equal(3, level.Value);
        Assert.False(imu.buttonStop);
    }

    [Fact]
    public void ALossyLinkReconnectsTwiceThenLeavesTheCheckAsLost()
    {
        // The variable is set before Connected() so the link is made under the lossy setting.
        Environment.SetEnvironmentVariable("CLUB_SENSOR_DROP", "2");   // half the packets lost
        BLEManager ble = Connected();
        var imu = new GameObject("IMU").AddComponent<MPU9250>();
        int connects = 0;
        // The handler is attached after Connected() returns, so the first connection is not
        // counted, and a count of 2 means exactly two reconnects.
        ble.Events.OnBLEConnected += () => connects++;
        var (fsm, level) = FrameCheckFsm(ble, imu);
        // 12 * 60 = 720 frames leave the check room to retry and then give up.
        Engine.Run(12 * 60);
        Assert.Equal(2, connects);                        // two reconnects, then no more tries
        Assert.Equal("Lost", fsm.ActiveStateName);
        // The manager still reports a link even though the check ended in Lost.
        Assert.True(ble.Connected);
    }

    // ---- the settings check list at start ----

    [Fact]
    public void TheSettingsCheckListStartsTheClubScan()
    {
        BLEManager ble = MakeBluetooth();
        BLEScanner scanner = MakeScanner();
        // No handler is called here: one frame after SettingCheckList is added, FirstRun is true
        // and the club scan is running, so the check list starts the scan by itself.
        var settings = new GameObject("SettingCheckList").AddComponent<SettingCheckList>();
        Engine.Run(1);

        Assert.True(settings.FirstRun);
        Assert.True(scanner.IsWindowsScanning);
        Assert.True(ble.IsWinScanRunning);
        Assert.True(Engine.RunUntil(() => scanner.Universal_Contents.childCount == 1, 30));
        Assert.Equal("TalvaTo-WE2-" + ClubAddress, scanner.Universal_Contents.GetChild(0).GetComponent<ScannedBLE>().TextName.text);
    }

    [Fact]
    public void TheSettingsCheckListLeavesTheTvFlagOff()
    {
        new GameObject("SettingCheckList").AddComponent<SettingCheckList>();
        Engine.Run(1);
        // isTv is static, so this reads the shared flag rather than the new instance's state.
        Assert.False(SettingCheckList.isTv.Value);
    }

    [Fact]
    public void TheSettingsCheckListStartsNoScanWhileAClubIsConnecting()
    {
        BLEManager ble = MakeBluetooth();
        BLEScanner scanner = MakeScanner();
        // An active ConnectBlock stands for a connect the user chose, and the check list must not
        // start a scan while it is showing.
        scanner.ConnectBlock.SetActive(true);                      // waiting on a connect the user chose
        var settings = new GameObject("SettingCheckList").AddComponent<SettingCheckList>();
        Engine.Run(1);
        Assert.False(ble.IsWinScanRunning);

        scanner.ConnectBlock.SetActive(false);
        // In the second case the block is cleared but StartConnect is already under way. A manual
        // CheckList call must still start no scan, and the connect must then finish within 120
        // frames.
        ble.StartConnect(null, "TalvaTo-WE2", ClubAddress);        // a connect under way
        settings.CheckList();
        Assert.False(ble.IsWinScanRunning);
        Assert.True(Engine.RunUntil(() => ble.Connected, 120));
    }
}
