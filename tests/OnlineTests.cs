// Accounts and online play: the Photon lobby, rooms and helpers, through the game's own components.
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class OnlineTests : EngineTest
{
    // The rooms panel as the scene holds it: a content list and the card prefabs (a room card has children 0..10).
    static RoomListManager MakeRoomList(out GameObject content)
    {
        content = new GameObject("Content");
        var card = new GameObject("RoomCard");
        for (int i = 0; i <= 10; i++)
        {
            var c = new GameObject("c" + i);
            c.transform.SetParent(card.transform, false);
            if (i == 2 || i == 3 || i == 7 || i == 8) c.AddComponent<Text>();
            if (i == 10) c.SetActive(false);
        }
        card.SetActive(false);
        var go = new GameObject("RoomListManager");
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
        Assert.True(Engine.RunUntil(() => PhotonNetwork.InLobby, 600));
        Engine.Run(3 * 60);
        Assert.Equal(3, content.transform.childCount);
        Assert.Equal(new[] { "Bot1(Clone)", "Bot2(Clone)", "Bot3(Clone)" },
            Enumerable.Range(0, 3).Select(i => content.transform.GetChild(i).name).ToArray());
        Assert.Empty(m.RoomList);
    }

    [Fact]
    public void ARoomMadeInThisRunIsListedAsACardAndCanBeJoined()
    {
        RoomListManager m = MakeRoomList(out GameObject content);
        Assert.True(Engine.RunUntil(() => PhotonNetwork.NetworkClientState == ClientState.ConnectedToMaster, 60));
        var props = new Hashtable { ["grade"] = 2, ["point"] = "300", ["mapCode"] = "KR-09" };
        PhotonNetwork.CreateRoom("Kim", new RoomOptions
        {
            MaxPlayers = 2, EmptyRoomTtl = 60000, CustomRoomProperties = props,
            CustomRoomPropertiesForLobby = new[] { "grade", "point", "mapCode" },
        });
        Assert.True(Engine.RunUntil(() => PhotonNetwork.InRoom, 60));
        Assert.Equal(1, PhotonNetwork.CurrentRoom.PlayerCount);
        PhotonNetwork.LeaveRoom();
        Assert.True(Engine.RunUntil(() => PhotonNetwork.InLobby, 600));   // the list's own lobby fallback
        Engine.Run(5);

        Assert.True(m.RoomList.ContainsKey("Kim"));
        Transform card = content.transform.GetChild(content.transform.childCount - 1);
        Assert.Equal("Kim", card.GetChild(2).GetComponent<Text>().text);
        Assert.Equal("Pro", card.GetChild(3).GetComponent<Text>().text);
        Assert.Equal("300", card.GetChild(7).GetComponent<Text>().text);
        Assert.Equal("KR-09", card.GetChild(8).GetComponent<Text>().text);
        Assert.True(card.GetChild(9).gameObject.activeSelf);        // open for a second player

        PhotonNetwork.JoinRoom("Kim");
        Assert.True(Engine.RunUntil(() => PhotonNetwork.InRoom, 60));
        Assert.Equal("Kim", PhotonNetwork.CurrentRoom.Name);
        Assert.Equal("KR-09", PhotonNetwork.CurrentRoom.CustomProperties["mapCode"]);
    }

    [Fact]
    public void AClosedRoomCardShowsFullAndAnUnknownRoomCannotBeJoined()
    {
        RoomListManager m = MakeRoomList(out GameObject content);
        Assert.True(Engine.RunUntil(() => PhotonNetwork.NetworkClientState == ClientState.ConnectedToMaster, 60));
        PhotonNetwork.CreateRoom("Solo", new RoomOptions
        {
            MaxPlayers = 1, EmptyRoomTtl = 60000, CustomRoomProperties = new Hashtable { ["grade"] = 0, ["point"] = "0", ["mapCode"] = "JP-18" },
            CustomRoomPropertiesForLobby = new[] { "grade", "point", "mapCode" },
        });
        Assert.True(Engine.RunUntil(() => PhotonNetwork.InRoom, 60));
        PhotonNetwork.LeaveRoom();
        Assert.True(Engine.RunUntil(() => PhotonNetwork.InLobby, 600));
        Engine.Run(5);
        Transform card = content.transform.GetChild(content.transform.childCount - 1);
        Assert.Equal("Casual", card.GetChild(3).GetComponent<Text>().text);
        Assert.False(card.GetChild(9).gameObject.activeSelf);       // a one-player room swaps in the "full" badge
        Assert.True(card.GetChild(10).gameObject.activeSelf);

        PhotonNetwork.JoinRoom("Nobody");
        Engine.Run(3);
        Assert.False(PhotonNetwork.InRoom);
    }

    [Fact]
    public void KeepAliveRaisesThePeerTimeoutAndResendAllowance()
    {
        Engine.Boot(typeof(PhotonKeepAlive).Assembly);
        Engine.Run(2);
        Assert.Equal(20000, PhotonNetwork.NetworkingClient.LoadBalancingPeer.DisconnectTimeout);
        Assert.Equal(15, PhotonNetwork.NetworkingClient.LoadBalancingPeer.SentCountAllowance);
    }

    // The lobby screen's close button: UIManager/Game/MainMenuUI/Photon/Photon Lobby/bg/CloseBtn (1).
    static Button MakeLobbyScreen(out GameObject lobby)
    {
        Transform parent = null;
        foreach (string n in new[] { "UIManager", "Game", "MainMenuUI", "Photon", "Photon Lobby", "bg", "CloseBtn (1)" })
        {
            var g = new GameObject(n);
            if (parent != null) g.transform.SetParent(parent, false);
            parent = g.transform;
        }
        lobby = parent.parent.parent.gameObject;
        return parent.gameObject.AddComponent<Button>();
    }

    [Fact]
    public void LeavingTheLobbyScreenDisconnectsOnlyWhenNoRoomIsOnTheWay()
    {
        Engine.Boot(typeof(PhotonLobbyExitDisconnect).Assembly);
        Button close = MakeLobbyScreen(out GameObject lobby);
        PhotonNetwork.ConnectUsingSettings();
        Assert.True(Engine.RunUntil(() => PhotonNetwork.NetworkClientState == ClientState.ConnectedToMaster, 60));
        PhotonNetwork.JoinLobby();
        Engine.Run(70);                                   // the helper finds and hooks the button

        close.onClick.Invoke();                           // the lobby stays open (another screen reopened it)
        Engine.Run(30);
        Assert.True(PhotonNetwork.IsConnected);

        PhotonNetwork.CreateRoom("R1", new RoomOptions { MaxPlayers = 2 });
        Engine.Run(1);
        close.onClick.Invoke();
        lobby.SetActive(false);
        Engine.Run(30);
        Assert.True(PhotonNetwork.InRoom);                // on the way into a room: kept

        PhotonNetwork.LeaveRoom();
        Assert.True(Engine.RunUntil(() => PhotonNetwork.NetworkClientState == ClientState.ConnectedToMaster, 60));
        close.onClick.Invoke();
        Engine.Run(30);
        Assert.False(PhotonNetwork.IsConnected, PhotonLobbyExitDisconnect.LastNote);   // connected with no room: disconnected
    }
}
