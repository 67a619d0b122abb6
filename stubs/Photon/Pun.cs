// Stand-in for Photon PUN 2 (Photon.Pun): PhotonNetwork over the one local client of Realtime.cs, and
// MonoBehaviourPunCallbacks. Plain: the client is serviced once per engine frame; OfflineMode keeps everything
// local as PUN does (a room made offline exists only in this client).
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        static LoadBalancingClient s_Client;
        static bool s_Hooked;
        static bool s_Offline;

        /// <summary>The client: made at start-up, as PUN's static reset does.</summary>
        public static LoadBalancingClient NetworkingClient
        {
            get
            {
                if (!s_Hooked)
                {
                    s_Hooked = true;
                    Engine.FrameEnded += () => s_Client?.Service();
                    Engine.Resetting += () => { s_Client = null; s_Offline = false; LocalServer.Instance = new LocalServer(); };
                }
                return s_Client ??= new LoadBalancingClient();
            }
        }

        /// <summary>
        /// Only stored in this stub; PUN's setter also writes the game version, with PUN's own
        /// version appended, into NetworkingClient.AppVersion.
        /// </summary>
        public static string GameVersion { get; set; } = "";
        public static bool AutomaticallySyncScene { get; set; }
        /// <summary>
        /// Ignored in this stub: queued callbacks still run every frame while this is false,
        /// whereas PUN stops dispatching incoming messages.
        /// </summary>
        public static bool IsMessageQueueRunning { get; set; } = true;
        public static int SendRate { get; set; } = 30;
        public static int SerializationRate { get; set; } = 10;

        public static ClientState NetworkClientState => NetworkingClient.State;
        public static ServerConnection Server => NetworkingClient.Server;
        public static bool IsConnected => s_Offline || NetworkingClient.IsConnected;
        public static bool IsConnectedAndReady => s_Offline || NetworkingClient.IsConnectedAndReady;
        public static bool InLobby => NetworkingClient.InLobby;
        public static bool InRoom => NetworkingClient.InRoom;
        public static Room CurrentRoom => NetworkingClient.CurrentRoom;
        public static TypedLobby CurrentLobby => NetworkingClient.CurrentLobby;
        public static Player LocalPlayer => NetworkingClient.LocalPlayer;
        /// <summary>
        /// Outside a room this gives false even in offline mode, while PUN's IsMasterClient returns
        /// true whenever OfflineMode is on.
        /// </summary>
        public static bool IsMasterClient => InRoom && LocalPlayer.IsMasterClient;
        public static int CountOfRooms => NetworkingClient.RoomsCount;
        public static int CountOfPlayers => NetworkingClient.PlayersOnMasterCount + NetworkingClient.PlayersInRoomsCount;
        public static string CloudRegion => NetworkingClient.CloudRegion;
        public static string NickName { get => NetworkingClient.NickName; set => NetworkingClient.NickName = value; }
        public static AuthenticationValues AuthValues { get => NetworkingClient.AuthValues; set => NetworkingClient.AuthValues = value; }
        public static Player[] PlayerList => InRoom ? new List<Player>(CurrentRoom.Players.Values).ToArray() : new Player[0];

        /// <summary>Offline mode: no server at all; PUN still raises OnConnectedToMaster.</summary>
        public static bool OfflineMode
        {
            get => s_Offline;
            set
            {
                if (value == s_Offline) return;
                s_Offline = value;
                LoadBalancingClient c = NetworkingClient;
                if (value)
                {
                    if (c.IsConnected) c.Disconnect();
                    c.Later(() => { c.ChangeState(ClientState.ConnectedToMasterServer); c.ForEach<IConnectionCallbacks>(x => x.OnConnectedToMaster()); });
                }
                else c.ChangeState(ClientState.Disconnected);
            }
        }

        public static bool ConnectUsingSettings() => NetworkingClient.ConnectUsingSettings(null);
        public static bool ConnectToRegion(string region) => NetworkingClient.ConnectUsingSettings(region);
        public static void Disconnect() { if (s_Offline) { OfflineMode = false; return; } NetworkingClient.Disconnect(); }
        public static bool Reconnect() => NetworkingClient.ConnectUsingSettings(NetworkingClient.CloudRegion);

        public static bool JoinLobby() => NetworkingClient.OpJoinLobby(null);
        public static bool JoinLobby(TypedLobby typedLobby) => NetworkingClient.OpJoinLobby(typedLobby);
        public static bool LeaveLobby() => NetworkingClient.OpLeaveLobby();

        /// <summary>
        /// expectedUsers is ignored here; PUN uses it to reserve slots for those user IDs.
        /// </summary>
        public static bool CreateRoom(string roomName, RoomOptions roomOptions = null, TypedLobby typedLobby = null, string[] expectedUsers = null) =>
            NetworkingClient.OpCreateRoom(roomName, roomOptions, typedLobby);
        public static bool JoinRoom(string roomName, string[] expectedUsers = null) => NetworkingClient.OpJoinRoom(roomName);
        /// <summary>
        /// Chooses from the local server's room list at call time and ignores expectedUsers; PUN
        /// sends one join-or-create operation and the server chooses.
        /// </summary>
        public static bool JoinOrCreateRoom(string roomName, RoomOptions roomOptions, TypedLobby typedLobby, string[] expectedUsers = null)
        {
            return NetworkingClient.m_Server.Rooms.Exists(r => r.Name == roomName)
                ? NetworkingClient.OpJoinRoom(roomName)
                : NetworkingClient.OpCreateRoom(roomName, roomOptions, typedLobby);
        }
        public static bool JoinRandomRoom() => NetworkingClient.OpJoinRandomRoom();
        public static bool LeaveRoom(bool becomeInactive = true) => NetworkingClient.OpLeaveRoom(becomeInactive);

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions) =>
            NetworkingClient.OpRaiseEvent(eventCode, eventContent, raiseEventOptions ?? RaiseEventOptions.Default, sendOptions);

        public static bool FindFriends(string[] friendsToFind) => NetworkingClient.OpFindFriends(friendsToFind);

        public static void AddCallbackTarget(object target) => NetworkingClient.AddCallbackTarget(target);
        public static void RemoveCallbackTarget(object target) => NetworkingClient.RemoveCallbackTarget(target);
    }

    /// <summary>
    /// Empty in this stub; PUN's MonoBehaviourPun also exposes the object's photonView.
    /// </summary>
    public class MonoBehaviourPun : MonoBehaviour { }

    /// <summary>Registers itself for every Photon callback while enabled; each callback does nothing until overridden.</summary>
    public class MonoBehaviourPunCallbacks : MonoBehaviourPun, IConnectionCallbacks, IMatchmakingCallbacks, IInRoomCallbacks, ILobbyCallbacks, IErrorInfoCallback
    {
        public virtual void OnEnable() { PhotonNetwork.AddCallbackTarget(this); }
        public virtual void OnDisable() { PhotonNetwork.RemoveCallbackTarget(this); }

        public virtual void OnConnected() { }
        public virtual void OnConnectedToMaster() { }
        public virtual void OnDisconnected(DisconnectCause cause) { }
        public virtual void OnRegionListReceived(RegionHandler regionHandler) { }
        public virtual void OnCustomAuthenticationResponse(Dictionary<string, object> data) { }
        public virtual void OnCustomAuthenticationFailed(string debugMessage) { }
        public virtual void OnJoinedLobby() { }
        public virtual void OnLeftLobby() { }
        public virtual void OnRoomListUpdate(List<RoomInfo> roomList) { }
        public virtual void OnLobbyStatisticsUpdate(List<TypedLobbyInfo> lobbyStatistics) { }
        public virtual void OnFriendListUpdate(List<FriendInfo> friendList) { }
        public virtual void OnCreatedRoom() { }
        public virtual void OnCreateRoomFailed(short returnCode, string message) { }
        public virtual void OnJoinedRoom() { }
        public virtual void OnJoinRoomFailed(short returnCode, string message) { }
        public virtual void OnJoinRandomFailed(short returnCode, string message) { }
        public virtual void OnLeftRoom() { }
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
        public virtual void OnMasterClientSwitched(Player newMasterClient) { }
        /// <summary>
        /// Unlike PUN's class, this one does not implement IWebRpcCallback, so there is no
        /// OnWebRpcResponse to override.
        /// </summary>
        public virtual void OnErrorInfo(ErrorInfo errorInfo) { }
    }
}
