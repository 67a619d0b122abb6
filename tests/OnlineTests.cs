// Accounts and online play: the Photon lobby, rooms and helpers, through the game's own components.
using System.IO;
using System.Linq;
using HutongGames.PlayMaker;
using TalvaTo;
using UMA.CharacterSystem;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Each test drives Photon through frame stepping: Engine.RunUntil polls a condition for a frame
/// budget and fails the test when it runs out, and Engine.Run plays a fixed number of frames so
/// queued callbacks land.
/// </summary>
public class OnlineTests : EngineTest
{
    // The rooms panel as the scene holds it: a content list and the card prefabs (a room card has children 0..10).
    static RoomListManager MakeRoomList(out GameObject content)
    {
        content = new GameObject("Content");
        var card = new GameObject("RoomCard");
        // The bound is inclusive, so the card gets eleven children, c0 to c10, matching the
        // indices the tests read.
        for (int i = 0; i <= 10; i++)
        {
            var c = new GameObject("c" + i);
            c.transform.SetParent(card.transform, false);
            // The tests read these Texts: child 2 is the room name, 3 the grade label, 7 the point
            // and 8 the map code.
            if (i == 2 || i == 3 || i == 7 || i == 8) c.AddComponent<Text>();
            // Child 10 starts hidden; the closed-room test expects it shown when a room is full,
            // with child 9 hidden in its place.
            if (i == 10) c.SetActive(false);
        }
        card.SetActive(false);
        var go = new GameObject("RoomListManager");
        // The manager's object stays inactive until every field below is set, so its start-up
        // logic runs with the list, card and bot prefabs in place.
        go.SetActive(false);
        var m = go.AddComponent<RoomListManager>();
        m.roomsContentList = content;
        m.roomsScrollContent = card;
        m.roomsScrollContentAI1 = new GameObject("Bot1");
        m.roomsScrollContentAI2 = new GameObject("Bot2");
        m.roomsScrollContentAI3 = new GameObject("Bot3");
        go.SetActive(true);
        return m;
    }

    [Fact]
    public void RoomListConnectsJoinsTheLobbyAndShowsThreeBotCardsWhenNoRoomExists()
    {
        RoomListManager m = MakeRoomList(out GameObject content);
        // This test makes no connect call; the manager must connect and reach the lobby itself
        // within 600 frames.
        Assert.True(Engine.RunUntil(() => PhotonNetwork.InLobby, 600));
        Engine.Run(3 * 60);
        // With no rooms listed, the content holds exactly the three bot cards, cloned in order 1,
        // 2, 3.
        Assert.Equal(3, content.transform.childCount);
        Assert.Equal(new[] { "Bot1(Clone)", "Bot2(Clone)", "Bot3(Clone)" },
            Enumerable.Range(0, 3).Select(i => content.transform.GetChild(i).name).ToArray());
        // The bot cards are not entries in RoomList.
        Assert.Empty(m.RoomList);
    }

    [Fact]
    public void ARoomMadeInThisRunIsListedAsACardAndCanBeJoined()
    {
        RoomListManager m = MakeRoomList(out GameObject content);
        // Here too the manager connects on its own; the test only waits for the master server.
        Assert.True(Engine.RunUntil(() => PhotonNetwork.NetworkClientState == ClientState.ConnectedToMaster, 60));
        // Grade 2 is shown as "Pro" on the card, while grade 0 in the closed-room test is shown as
        // "Casual".
        var props = new Hashtable { ["grade"] = 2, ["point"] = "300", ["mapCode"] = "KR-09" };
        // EmptyRoomTtl keeps the room alive after its only player leaves, and only the keys in
        // CustomRoomPropertiesForLobby reach the lobby listing the cards are built from.
        PhotonNetwork.CreateRoom("Kim", new RoomOptions
        {
            MaxPlayers = 2, EmptyRoomTtl = 60000, CustomRoomProperties = props,
            CustomRoomPropertiesForLobby = new[] { "grade", "point", "mapCode" },
        });
        Assert.True(Engine.RunUntil(() => PhotonNetwork.InRoom, 60));
        // This client is the room's only player.
        Assert.Equal(1, PhotonNetwork.CurrentRoom.PlayerCount);
        PhotonNetwork.LeaveRoom();
        Assert.True(Engine.RunUntil(() => PhotonNetwork.InLobby, 600));   // the list's own lobby fallback
        // A few frames let the lobby's room list update arrive and the card be built.
        Engine.Run(5);

        Assert.True(m.RoomList.ContainsKey("Kim"));
        // The newest room's card is appended as the last child of the content.
        Transform card = content.transform.GetChild(content.transform.childCount - 1);
        Assert.Equal("Kim", card.GetChild(2).GetComponent<Text>().text);
        Assert.Equal("Pro", card.GetChild(3).GetComponent<Text>().text);
        Assert.Equal("300", card.GetChild(7).GetComponent<Text>().text);
        Assert.Equal("KR-09", card.GetChild(8).GetComponent<Text>().text);
        Assert.True(card.GetChild(9).gameObject.activeSelf);        // open for a second player

        // The room can still be joined by name because its TTL kept it alive while empty.
        PhotonNetwork.JoinRoom("Kim");
        Assert.True(Engine.RunUntil(() => PhotonNetwork.InRoom, 60));
        Assert.Equal("Kim", PhotonNetwork.CurrentRoom.Name);
        Assert.Equal("KR-09", PhotonNetwork.CurrentRoom.CustomProperties["mapCode"]);
    }

    // Makes a room (it outlives its last player), leaves it and waits back in the lobby, where the list shows it.
    static void ListRoom(string name, int maxPlayers, int grade, string mapCode)
    {
        // Grade and map code vary per call; the point is always "0".
        PhotonNetwork.CreateRoom(name, new RoomOptions
        {
            MaxPlayers = maxPlayers, EmptyRoomTtl = 600000, CustomRoomProperties = new Hashtable { ["grade"] = grade, ["point"] = "0", ["mapCode"] = mapCode },
            CustomRoomPropertiesForLobby = new[] { "grade", "point", "mapCode" },
        });
        // The room must exist before leaving, or it would never enter the lobby list.
        Assert.True(Engine.RunUntil(() => PhotonNetwork.InRoom, 60));
        PhotonNetwork.LeaveRoom();
        Assert.True(Engine.RunUntil(() => PhotonNetwork.InLobby, 600));
        // These frames give the list time to add this room's card before the next room is made.
        Engine.Run(5);
    }

    [Fact]
    public void AnEleventhRoomStillGetsItsCard()
    {
        RoomListManager m = MakeRoomList(out GameObject content);
        Assert.True(Engine.RunUntil(() => PhotonNetwork.NetworkClientState == ClientState.ConnectedToMaster, 60));
        // The rooms are created one at a time. Each one is left before the next, so at the end all
        // eleven sit empty in the lobby list.
        for (int i = 1; i <= 11; i++) ListRoom("Room" + i, 2, 1, "KR-01");
        Assert.Equal(11, m.RoomList.Count);
        // The content holds eleven children, one per room, so no bot cards remain beside real
        // rooms.
        Assert.Equal(11, content.transform.childCount);
        Assert.Contains(content.transform.Cast<Transform>(), c => c.GetChild(2).GetComponent<Text>().text == "Room11");
    }

    [Fact]
    public void AClosedRoomCardShowsFullAndAnUnknownRoomCannotBeJoined()
    {
        RoomListManager m = MakeRoomList(out GameObject content);
        Assert.True(Engine.RunUntil(() => PhotonNetwork.NetworkClientState == ClientState.ConnectedToMaster, 60));
        // MaxPlayers 1 with grade 0: the card should read "Casual" and show the full state.
        ListRoom("Solo", 1, 0, "JP-18");
        Transform card = content.transform.GetChild(content.transform.childCount - 1);
        Assert.Equal("Casual", card.GetChild(3).GetComponent<Text>().text);
        Assert.False(card.GetChild(9).gameObject.activeSelf);       // a one-player room swaps in the "full" badge
        Assert.True(card.GetChild(10).gameObject.activeSelf);

        // No room of that name exists, so the join fails and the client stays out of any room.
        PhotonNetwork.JoinRoom("Nobody");
        Engine.Run(3);
        Assert.False(PhotonNetwork.InRoom);
    }

    [Fact]
    public void TheListScrolledSidewaysWithTheArrowKeysKeepsItsHeight()
    {
        // An EventSystem must exist for EventSystem.current and the selection call below.
        new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
        var content = new GameObject("Content", typeof(RectTransform));
        var card = new GameObject("Card", typeof(RectTransform));
        card.transform.SetParent(content.transform, false);
        ((RectTransform)card.transform).anchoredPosition = new Vector2(1400f, 0f);   // past the right edge
        var select = new GameObject("SelectBtn", typeof(RectTransform));
        select.transform.SetParent(card.transform, false);
        var scroll = new GameObject("OnlineList").AddComponent<ScrollRectPositionSelectedOnline>();
        scroll.contentPanel = (RectTransform)content.transform;
        // The y offset of -30 is set so the assertion can show that scrolling left it unchanged.
        scroll.contentPanel.anchoredPosition = new Vector2(0f, -30f);
        // The assertion expects the content's x to end at this value: the card at x 1400 moves the
        // content to (-300, -30).
        scroll.adjustValue1 = -300f;

        // The key is down and the button selected before any frame runs, so the component's update
        // sees both together.
        Input.PressKey(KeyCode.RightArrow);
        UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(select);
        Engine.Run(2);
        Assert.Equal(new Vector2(-300f, -30f), scroll.contentPanel.anchoredPosition);
    }

    [Fact]
    public void KeepAliveRaisesThePeerTimeoutAndResendAllowance()
    {
        // No PhotonKeepAlive is added to an object; the engine is booted on its assembly, and two
        // frames later the peer settings are checked.
        Engine.Boot(typeof(PhotonKeepAlive).Assembly);
        Engine.Run(2);
        // DisconnectTimeout is in milliseconds, so 20000 is 20 seconds.
        Assert.Equal(20000, PhotonNetwork.NetworkingClient.LoadBalancingPeer.DisconnectTimeout);
        Assert.Equal(15, PhotonNetwork.NetworkingClient.LoadBalancingPeer.SentCountAllowance);
    }

    // The lobby screen's close button: UIManager/Game/MainMenuUI/Photon/Photon Lobby/bg/CloseBtn (1).
    static Button MakeLobbyScreen(out GameObject lobby)
    {
        // The first name, UIManager, is the root; each later object is parented to the one made
        // before it.
        Transform parent = null;
        foreach (string n in new[] { "UIManager", "Game", "MainMenuUI", "Photon", "Photon Lobby", "bg", "CloseBtn (1)" })
        {
            var g = new GameObject(n);
            if (parent != null) g.transform.SetParent(parent, false);
            parent = g.transform;
        }
        // Climbing from CloseBtn (1), the first parent is bg, the second Photon Lobby and the
        // third Photon; that third object is returned as the lobby screen.
        lobby = parent.parent.parent.gameObject;
        return parent.gameObject.AddComponent<Button>();
    }

    [Fact]
    public void LeavingTheLobbyScreenDisconnectsOnlyWhenNoRoomIsOnTheWay()
    {
        Engine.Boot(typeof(PhotonLobbyExitDisconnect).Assembly);
        Button close = MakeLobbyScreen(out GameObject lobby);
        // Unlike the room-list tests, nothing here connects on its own, so the test connects and
        // joins the lobby itself.
        PhotonNetwork.ConnectUsingSettings();
        Assert.True(Engine.RunUntil(() => PhotonNetwork.NetworkClientState == ClientState.ConnectedToMaster, 60));
        PhotonNetwork.JoinLobby();
        Engine.Run(70);                                   // the helper finds and hooks the button

        close.onClick.Invoke();                           // the lobby stays open (another screen reopened it)
        Engine.Run(30);
        Assert.True(PhotonNetwork.IsConnected);

        // Only one frame runs, so the room is still being joined when the close button fires and
        // the lobby object is hidden.
        PhotonNetwork.CreateRoom("R1", new RoomOptions { MaxPlayers = 2 });
        Engine.Run(1);
        close.onClick.Invoke();
        lobby.SetActive(false);
        Engine.Run(30);
        Assert.True(PhotonNetwork.InRoom);                // on the way into a room: kept

        PhotonNetwork.LeaveRoom();
        // Leaving returns the client to the master server with no room pending, the case the
        // helper disconnects.
        Assert.True(Engine.RunUntil(() => PhotonNetwork.NetworkClientState == ClientState.ConnectedToMaster, 60));
        close.onClick.Invoke();
        Engine.Run(30);
        // LastNote is shown as the failure message if the client is still connected.
        Assert.False(PhotonNetwork.IsConnected, PhotonLobbyExitDisconnect.LastNote);   // connected with no room: disconnected
    }
    /// <summary>
    /// Builds an FSM with an Idle state and one state per event. Each state has the event's name
    /// and is reached from Idle on that same event, so ActiveStateName shows which event arrived.
    /// </summary>
    static PlayMakerFSM Fsm(string name, params string[] events)
    {
        var fsm = new GameObject(name).AddComponent<PlayMakerFSM>();
        fsm.Fsm.AddState("Idle");
        foreach (string e in events) { fsm.Fsm.AddState(e); fsm.Fsm.AddTransition("Idle", e, e); }
        return fsm;
    }

    // The online play objects as the scene holds them, over the swing scene (curve, club geometry, replay animator).
    static OnlineManager MakeOnline(SwingScene s)
    {
        var go = new GameObject("OnlineManager");
        go.SetActive(false);
        // As in MakeRoomList, the manager is wired while its object is inactive and switched on at
        // the end.
        var om = go.AddComponent<OnlineManager>();
        om.avatar = new GameObject("OppoUMA").AddComponent<DynamicCharacterAvatar>();
        om.Club_Changer = Fsm("Club Changer", "Driver");
        om.Add_Force = Fsm("Add Force", "ONLINE / OPPOSITE SHOT");
        om.photon_Manager = Fsm("Photon Manager", "ONLINE / ACCEPT", "ONLINE / REJECT");
        om.swingCurve = s.Curve;
        om.swingMapper = s.Mapper;
        om.clubGeometry = s.Geometry;
        var avatarGo = new GameObject("OppoAvatar");
        var animator = avatarGo.AddComponent<Animator>();
        // The clip animates one curve from 0 to 1 over two seconds and is the only clip in the
        // animator's controller.
        var clip = new AnimationClip { name = "Swing" };
        clip.SetCurve("", typeof(Transform), "x", AnimationCurve.Linear(0f, 0f, 2f, 1f));
        animator.runtimeAnimatorController = new RuntimeAnimatorController { animationClips = new[] { clip } };
        om.largeShotAnimator = avatarGo.AddComponent<SwingAnimator>();
        om.largeShotAnimator.animator = animator;
        om.largeShotAnimator.swingClip = clip;
        om.largeShotAnimator.swingCurve = s.Curve;
        om.oppoAvatar = avatarGo;
        om.mainAvatar = new GameObject("MainAvatar");
        om.golfball = new GameObject("GolfBall2");
        om.leftMessage = new GameObject("LeftMessage");
        // The left message and chat panel start hidden, so the tests can see the events reveal
        // them.
        om.leftMessage.SetActive(false);
        om.chattingMessagePanel = new GameObject("ChatPanel");
        om.chattingMessagePanel.SetActive(false);
        om.nicknameText = new GameObject("Nick1").AddComponent<Text>();
        om.nicknameText2 = new GameObject("Nick2").AddComponent<Text>();
        om.nicknameText3 = new GameObject("Nick3").AddComponent<Text>();
        go.SetActive(true);
        return om;
    }

    static void InRoom(string name)
    {
        // The client connects, waits up to 120 frames for the master server, then creates a
        // two-player room it is alone in.
        PhotonNetwork.ConnectUsingSettings();
        Assert.True(Engine.RunUntil(() => PhotonNetwork.NetworkClientState == ClientState.ConnectedToMaster, 120));
        PhotonNetwork.CreateRoom(name, new RoomOptions { MaxPlayers = 2 });
        Assert.True(Engine.RunUntil(() => PhotonNetwork.InRoom, 60));
    }

    [Fact]
    public void EachOnlineEventIsSentAndHandled()
    {
        var s = new SwingScene(true);
        OnlineManager om = MakeOnline(s);
        InRoom("Duel");
        // Hand2 is registered before the nickname event, which sets it (false here) when it
        // arrives.
        SwingScene.Globals.AddVariable(new FsmBool("Hand2"));

        // persistentDataPath lies under this test's DataRoot, so the avatar file is written fresh
        // for each run.
        Directory.CreateDirectory(Application.persistentDataPath);
        File.WriteAllText(Path.Combine(Application.persistentDataPath, "avatar.txt"),
            "{\"race\":\"HumanFemaleDCS\",\"wardrobeSet\":[],\"dna\":[]}");
        // Two frames let the event arrive and the avatar be rebuilt from the file's race.
        om.SendAvatarEvent();
        Engine.Run(2);
        Assert.Equal("HumanFemaleDCS", om.avatar.activeRace.name);

        om.SendBallPostionEvent();
        // The send captured zero, the position was then set to one, and receiving the event put it
        // back to zero.
        om.ballPosition = Vector3.one;                                // what arrives is what was sent
        Engine.Run(2);
        Assert.Equal(Vector3.zero, om.ballPosition);

        om.SendChattingEvent("nice shot");
        Engine.Run(2);
        Assert.Equal("nice shot", om.chattingMessage);
        Assert.True(om.chattingMessagePanel.activeSelf);

        // The name arrives in the third nickname text, and the false flag is written to Hand2.
        om.SendNicknameEvent("Birdie Kim", false);
        Engine.Run(2);
        Assert.Equal("Birdie Kim", om.nicknameText3.text);
        Assert.False(SwingScene.Globals.FindFsmBool("Hand2").Value);

        om.SendInterruptEvent();
        Engine.Run(2);
        Assert.True(om.leftMessage.activeSelf);

        om.SendConfirmEvent();
        Engine.Run(2);
        Assert.True(om.confirm);
        om.AcceptEvent();
        Engine.Run(2);
        Assert.Equal("ONLINE / ACCEPT", om.photon_Manager.ActiveStateName);
        // The FSM only moves from Idle, so it is put back there before the reject event is tested.
        om.photon_Manager.Fsm.SetState("Idle");
        om.RejectEvent();
        Engine.Run(2);
        Assert.Equal("ONLINE / REJECT", om.photon_Manager.ActiveStateName);

        // The swing replay: the opponent's swing arrives, the club changes and the mapped replay reaches the shot.
        Assert.True(s.Curve.totalTime > 0f && s.Curve.AngleList.Count > 0);
        om.speed = 41f; om.path = -2f; om.face = 1.5f; om.club = "Driver";
        // The main avatar faces 90° about y; the opponent avatar is expected to take the same
        // heading on arrival.
        om.mainAvatar.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        om.SendSwingEvent();
        // Speed is zeroed after sending, so reading 41 afterwards proves the value came back
        // through the event.
        om.speed = 0f;
        Engine.Run(2);
        Assert.Equal(41f, om.speed);
        Assert.Equal("Driver", om.Club_Changer.ActiveStateName);
        Assert.True(om.oppositeMapping);
        Assert.Equal(90f, om.oppoAvatar.transform.rotation.eulerAngles.y, 2);
        // oppositeMapping stays true while the replay runs; once it clears, the Add Force FSM must
        // have received the shot event.
        Assert.True(Engine.RunUntil(() => !om.oppositeMapping, 2000));
        Assert.Equal("ONLINE / OPPOSITE SHOT", om.Add_Force.ActiveStateName);
    }

    [Fact]
    public void AMalformedSwingEventIsIgnored()
    {
        var s = new SwingScene(true);
        OnlineManager om = MakeOnline(s);
        InRoom("Duel2");
        om.speed = 7f;
        // Event code 1 is sent with only two items.
        PhotonNetwork.RaiseEvent(1, new object[] { 41f, 1f }, new RaiseEventOptions(), new SendOptions());
        // This payload has fourteen items, and its last is an int.
        PhotonNetwork.RaiseEvent(1, new object[] { 41f, 1f, 2f, 0f, 1.5f, 0f, 12, 0.5f, 1f, new float[0], new Quaternion[0], Quaternion.identity, Quaternion.identity, 8 },
            new RaiseEventOptions(), new SendOptions());                 // the club as a number
        Engine.Run(3);
        // After both events arrive, speed is still 7, no mapping has started and the club FSM is
        // still Idle, so neither payload was applied.
        Assert.Equal(7f, om.speed);
        Assert.False(om.oppositeMapping);
        Assert.Equal("Idle", om.Club_Changer.ActiveStateName);
    }
}
