// Stand-in for Photon Realtime (Photon.Realtime): the load-balancing client, rooms, players, lobbies and the callback
// interfaces. Plain: there is no Photon cloud. One local client talks to a local "server" that holds the rooms this
// run made: connecting, joining the lobby, creating, joining and leaving rooms move through the client states one
// engine frame at a time and raise the callbacks; room properties are kept; RaiseEvent hands the event back to this
// same client's EventReceived (and IOnEventCallback targets) on the next frame, whatever the receiver group, since the
// other side of a match runs the same code; FindFriends reports only this client's own user as online.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public enum ClientState
    {
        PeerCreated, Authenticating, Authenticated, JoiningLobby, JoinedLobby, DisconnectingFromMasterServer,
        ConnectingToGameServer, ConnectedToGameServer, Joining, Joined, Leaving, DisconnectingFromGameServer,
        ConnectingToMasterServer, Disconnecting, Disconnected, ConnectedToMasterServer, ConnectingToNameServer,
        ConnectedToNameServer, DisconnectingFromNameServer, ConnectWithFallbackProtocol,
        ConnectedToMaster = ConnectedToMasterServer,
    }

    public enum DisconnectCause
    {
        None, ExceptionOnConnect, DnsExceptionOnConnect, ServerAddressInvalid, Exception, ServerTimeout, ClientTimeout,
        DisconnectByServerLogic, DisconnectByServerReasonUnknown, InvalidAuthentication, CustomAuthenticationFailed,
        AuthenticationTicketExpired, MaxCcuReached, InvalidRegion, OperationNotAllowedInCurrentState, DisconnectByClientLogic,
        DisconnectByOperationLimit, DisconnectByDisconnectMessage, ApplicationQuit,
    }

    public enum ServerConnection { MasterServer, GameServer, NameServer }
    public enum LobbyType : byte { Default = 0, SqlLobby = 2, AsyncRandomLobby = 3 }
    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }
    public enum EventCaching : byte { DoNotCache = 0, AddToRoomCache = 4, AddToRoomCacheGlobal = 5, RemoveFromRoomCache = 6 }

    public class TypedLobby
    {
        public static readonly TypedLobby Default = new TypedLobby();
        public string Name;
        public LobbyType Type;
        public TypedLobby() { Name = string.Empty; Type = LobbyType.Default; }
        public TypedLobby(string name, LobbyType type) { Name = name; Type = type; }
        public bool IsDefault => string.IsNullOrEmpty(Name) && Type == LobbyType.Default;
        public override string ToString() => "lobby '" + Name + "'[" + Type + "]";
    }

    public class RoomOptions
    {
        public bool IsVisible = true;
        public bool IsOpen = true;
        public int MaxPlayers;
        public int PlayerTtl;
        public int EmptyRoomTtl;
        public bool CleanupCacheOnLeave = true;
        public Hashtable CustomRoomProperties;
        public string[] CustomRoomPropertiesForLobby = new string[0];
        public bool PublishUserId;
    }

    public class RaiseEventOptions
    {
        public static readonly RaiseEventOptions Default = new RaiseEventOptions();
        public EventCaching CachingOption;
        public byte InterestGroup;
        public int[] TargetActors;
        public ReceiverGroup Receivers;
    }

    public class AuthenticationValues
    {
        public string UserId { get; set; }
        public AuthenticationValues() { }
        public AuthenticationValues(string userId) { UserId = userId; }
    }

    public class FriendInfo
    {
        public string UserId { get; internal set; }
        public bool IsOnline { get; internal set; }
        public string Room { get; internal set; }
        public bool IsInRoom => IsOnline && !string.IsNullOrEmpty(Room);
        public override string ToString() => UserId + "\t is: " + (IsOnline ? (IsInRoom ? "playing" : "on master") : "offline");
    }

    public class Player
    {
        public int ActorNumber { get; internal set; }
        public string NickName { get; set; }
        public string UserId { get; internal set; }
        public bool IsLocal { get; internal set; }
        public bool IsMasterClient { get; internal set; }
        public Hashtable CustomProperties { get; internal set; } = new Hashtable();
        public override string ToString() => "#" + ActorNumber.ToString("00") + " '" + NickName + "'";
    }

    /// <summary>A room as the lobby lists it.</summary>
    public class RoomInfo
    {
        public bool RemovedFromList { get; internal set; }
        public string Name { get; internal set; }
        public int PlayerCount { get; internal set; }
        public int MaxPlayers { get; set; }
        public bool IsOpen { get; set; } = true;
        public bool IsVisible { get; set; } = true;
        public Hashtable CustomProperties { get; internal set; } = new Hashtable();
        public override string ToString() => "Room: '" + Name + "' " + (IsVisible ? "visible" : "hidden") + "," + (IsOpen ? "open" : "closed") + " " + MaxPlayers + " players.";
    }

    /// <summary>The room this client is in; its settable values go to the server's copy.</summary>
    public class Room : RoomInfo
    {
        internal LocalServer.ServerRoom m_Server;
        internal LoadBalancingClient m_Client;

        public new int MaxPlayers
        {
            get => m_Server.MaxPlayers;
            set { m_Server.MaxPlayers = value; m_Server.Lobby?.RoomChanged(m_Server); }
        }
        public new bool IsOpen
        {
            get => m_Server.IsOpen;
            set { m_Server.IsOpen = value; m_Server.Lobby?.RoomChanged(m_Server); }
        }
        public new bool IsVisible
        {
            get => m_Server.IsVisible;
            set { m_Server.IsVisible = value; m_Server.Lobby?.RoomChanged(m_Server); }
        }
        public new int PlayerCount => m_Server.Players.Count;
        public new Hashtable CustomProperties => m_Server.Properties;
        /// <summary>
        /// Builds a new dictionary on each read, so adding to or removing from it leaves the room
        /// unchanged, unlike Photon's Room, which returns its own player dictionary.
        /// </summary>
        public Dictionary<int, Player> Players => m_Server.Players.ToDictionary(p => p.ActorNumber);
        public int MasterClientId => m_Server.Players.Count == 0 ? 0 : m_Server.Players[0].ActorNumber;
        public string[] PropertiesListedInLobby => m_Server.ListedProps;

        /// <summary>Merges the given properties into the room's (a null value removes a key) and raises OnRoomPropertiesUpdate.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null, object webFlags = null)
        {
            // webFlags is ignored, and expectedProperties is checked here against the local copy
            // rather than by the server.
            if (propertiesToSet == null || propertiesToSet.Count == 0) return false;
            if (expectedProperties != null)
                foreach (var kv in expectedProperties)
                    if (!Equals(m_Server.Properties[kv.Key], kv.Value)) return false;
            var changed = new Hashtable();
            foreach (var kv in propertiesToSet.ToList())
            {
                if (kv.Value == null) m_Server.Properties.Remove(kv.Key);
                else m_Server.Properties[kv.Key] = kv.Value;
                changed[kv.Key] = kv.Value;
            }
            m_Client.Later(() => m_Client.ForEach<IInRoomCallbacks>(c => c.OnRoomPropertiesUpdate(changed)));
            m_Server.Lobby?.RoomChanged(m_Server);
            return true;
        }
    }

    // ---- callback interfaces ----
    public interface IConnectionCallbacks
    {
        void OnConnected();
        void OnConnectedToMaster();
        void OnDisconnected(DisconnectCause cause);
        void OnRegionListReceived(RegionHandler regionHandler);
        void OnCustomAuthenticationResponse(Dictionary<string, object> data);
        void OnCustomAuthenticationFailed(string debugMessage);
    }
    public interface ILobbyCallbacks
    {
        void OnJoinedLobby();
        void OnLeftLobby();
        void OnRoomListUpdate(List<RoomInfo> roomList);
        void OnLobbyStatisticsUpdate(List<TypedLobbyInfo> lobbyStatistics);
    }
    public interface IMatchmakingCallbacks
    {
        void OnFriendListUpdate(List<FriendInfo> friendList);
        void OnCreatedRoom();
        void OnCreateRoomFailed(short returnCode, string message);
        void OnJoinedRoom();
        void OnJoinRoomFailed(short returnCode, string message);
        void OnJoinRandomFailed(short returnCode, string message);
        void OnLeftRoom();
    }
    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }
    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }
    public interface IErrorInfoCallback { void OnErrorInfo(ErrorInfo errorInfo); }
    public interface IWebRpcCallback { void OnWebRpcResponse(OperationResponse response); }

    public class RegionHandler { }
    public class TypedLobbyInfo : TypedLobby { public int PlayerCount; public int RoomCount; }
    public class ErrorInfo { public readonly string Info = ""; }
    public class OperationResponse { public byte OperationCode; public short ReturnCode; public string DebugMessage; }

    public static class ErrorCode
    {
        public const short Ok = 0;
        public const short OperationNotAllowedInCurrentState = -3;
        public const short GameFull = 32765;
        public const short GameClosed = 32764;
        public const short GameDoesNotExist = 32758;
        public const short GameIdAlreadyExists = 32766;
        public const short NoRandomMatchFound = 32760;
    }

    public class LoadBalancingPeer : PhotonPeer { }

    /// <summary>The one client. Work queued by its operations runs one step per engine frame (its Service).</summary>
    public class LoadBalancingClient
    {
        public LoadBalancingPeer LoadBalancingPeer { get; } = new LoadBalancingPeer();
        public ClientState State { get; internal set; } = ClientState.PeerCreated;
        public ServerConnection Server { get; internal set; } = ServerConnection.NameServer;
        public DisconnectCause DisconnectedCause { get; internal set; }
        public AuthenticationValues AuthValues { get; set; }
        public string NickName { get => LocalPlayer.NickName; set => LocalPlayer.NickName = value; }
        public string UserId { get => AuthValues?.UserId; set { AuthValues ??= new AuthenticationValues(); AuthValues.UserId = value; } }
        public Player LocalPlayer { get; } = new Player { ActorNumber = -1, IsLocal = true };
        public Room CurrentRoom { get; internal set; }
        public TypedLobby CurrentLobby { get; internal set; }
        public bool InLobby => State == ClientState.JoinedLobby;
        public bool InRoom => State == ClientState.Joined && CurrentRoom != null;
        public bool IsConnected => State != ClientState.PeerCreated && State != ClientState.Disconnected;
        public bool IsConnectedAndReady =>
            State == ClientState.ConnectedToMasterServer || State == ClientState.JoinedLobby || State == ClientState.Joined ||
            State == ClientState.ConnectedToNameServer || State == ClientState.ConnectedToGameServer;
        public string CloudRegion { get; internal set; }
        public string AppVersion { get; set; } = "";
        /// <summary>
        /// Counts every room the local server holds, hidden or closed included, where Photon
        /// reports the application's room count from server statistics.
        /// </summary>
        public int RoomsCount => m_Server.Rooms.Count;
        /// <summary>
        /// Only this client is counted: 1 while connected outside a room, else 0; Photon gives the
        /// number of users on the master server.
        /// </summary>
        public int PlayersOnMasterCount => InRoom ? 0 : (IsConnected ? 1 : 0);
        public int PlayersInRoomsCount => InRoom ? 1 : 0;

        public event Action<EventData> EventReceived;
        public event Action<ClientState, ClientState> StateChanged;

        internal readonly LocalServer m_Server = LocalServer.Instance;
        readonly Queue<Action> m_Pending = new Queue<Action>();
        readonly List<object> m_Targets = new List<object>();

        internal void Later(Action a) { lock (m_Pending) m_Pending.Enqueue(a); }

        internal void ChangeState(ClientState s)
        {
            ClientState old = State;
            if (old == s) return;
            State = s;
            StateChanged?.Invoke(old, s);
        }

        public void AddCallbackTarget(object target) { if (!m_Targets.Contains(target)) m_Targets.Add(target); }
        public void RemoveCallbackTarget(object target) { m_Targets.Remove(target); }

        internal void ForEach<T>(Action<T> call) where T : class
        {
            foreach (object t in m_Targets.ToArray())
            {
                if (!(t is T c)) continue;
                if (t is UnityEngine.Object o && !UnityEngine.Object.IsAlive(o)) continue;
                try { call(c); } catch (Exception e) { UnityEngine.Debug.LogException(e); }
            }
        }

        /// <summary>Runs the queued steps that are due: one batch per call (PhotonNetwork calls it once a frame).</summary>
        public void Service()
        {
            List<Action> due;
            lock (m_Pending) { due = m_Pending.ToList(); m_Pending.Clear(); }
            foreach (Action a in due)
            {
                try { a(); } catch (Exception e) { UnityEngine.Debug.LogException(e); }
            }
        }

        // ---- connection ----
        public bool ConnectUsingSettings(string region)
        {
            if (IsConnected) return false;
            DisconnectedCause = DisconnectCause.None;
            ChangeState(ClientState.ConnectingToNameServer);
            Server = ServerConnection.NameServer;
            // Connecting takes three Service calls here, one per frame: first
            // ConnectedToNameServer and OnConnected, then authentication sets a UserId, then
            // ConnectedToMasterServer and OnConnectedToMaster. Any state change in between, such
            // as Disconnect, drops the remaining steps.
            Later(() =>
            {
                if (State != ClientState.ConnectingToNameServer) return;
                ChangeState(ClientState.ConnectedToNameServer);
                // A missing region becomes "kr" here; Photon instead picks the best region by
                // pinging the region list.
                CloudRegion = string.IsNullOrEmpty(region) ? "kr" : region;
                ForEach<IConnectionCallbacks>(c => c.OnConnected());
                ChangeState(ClientState.Authenticating);
                Later(() =>
                {
                    if (State != ClientState.Authenticating) return;
                    if (string.IsNullOrEmpty(UserId)) UserId = Guid.NewGuid().ToString();
                    LocalPlayer.UserId = UserId;
                    ChangeState(ClientState.ConnectingToMasterServer);
                    Server = ServerConnection.MasterServer;
                    Later(() =>
                    {
                        if (State != ClientState.ConnectingToMasterServer) return;
                        ChangeState(ClientState.ConnectedToMasterServer);
                        ForEach<IConnectionCallbacks>(c => c.OnConnectedToMaster());
                    });
                });
            });
            return true;
        }

        public void Disconnect(DisconnectCause cause = DisconnectCause.DisconnectByClientLogic)
        {
            if (!IsConnected) return;
            bool wasInRoom = InRoom;
            if (CurrentRoom != null) { m_Server.Leave(CurrentRoom.m_Server, LocalPlayer); CurrentRoom = null; }
            m_Server.LeaveLobby(this);
            CurrentLobby = null;
            ChangeState(ClientState.Disconnecting);
            Later(() =>
            {
                ChangeState(ClientState.Disconnected);
                DisconnectedCause = cause;
                if (wasInRoom) ForEach<IMatchmakingCallbacks>(c => c.OnLeftRoom());
                ForEach<IConnectionCallbacks>(c => c.OnDisconnected(cause));
            });
        }

        // ---- lobby ----
        public bool OpJoinLobby(TypedLobby lobby)
        {
            if (State != ClientState.ConnectedToMasterServer && State != ClientState.JoinedLobby) return false;
            lobby ??= TypedLobby.Default;
            ChangeState(ClientState.JoiningLobby);
            Later(() =>
            {
                if (State != ClientState.JoiningLobby) return;
                CurrentLobby = lobby;
                ChangeState(ClientState.JoinedLobby);
                m_Server.JoinLobby(this, lobby);
                ForEach<ILobbyCallbacks>(c => c.OnJoinedLobby());
                List<RoomInfo> list = m_Server.ListFor(lobby);
                if (list.Count > 0) ForEach<ILobbyCallbacks>(c => c.OnRoomListUpdate(list));
            });
            return true;
        }

        public bool OpLeaveLobby()
        {
            if (!InLobby) return false;
            m_Server.LeaveLobby(this);
            ChangeState(ClientState.ConnectedToMasterServer);
            CurrentLobby = null;
            Later(() => ForEach<ILobbyCallbacks>(c => c.OnLeftLobby()));
            return true;
        }

        internal void RoomListChanged(List<RoomInfo> changes)
        {
            Later(() => { if (InLobby) ForEach<ILobbyCallbacks>(c => c.OnRoomListUpdate(changes)); });
        }

        // ---- rooms ----
        bool OnMaster => State == ClientState.ConnectedToMasterServer || State == ClientState.JoinedLobby;

        public bool OpCreateRoom(string roomName, RoomOptions options, TypedLobby lobby)
        {
            if (!OnMaster) return false;
            options ??= new RoomOptions();
            lobby ??= CurrentLobby ?? TypedLobby.Default;
            if (string.IsNullOrEmpty(roomName)) roomName = Guid.NewGuid().ToString();
            m_Server.LeaveLobby(this);
            ChangeState(ClientState.Joining);
            Later(() =>
            {
                if (State != ClientState.Joining) return;
                LocalServer.ServerRoom r = m_Server.Create(roomName, options, lobby);
                if (r == null)
                {
                    ChangeState(ClientState.ConnectedToMasterServer);
                    ForEach<IMatchmakingCallbacks>(c => c.OnCreateRoomFailed(ErrorCode.GameIdAlreadyExists, "A game with the specified id already exist."));
                    return;
                }
                Enter(r);
                ForEach<IMatchmakingCallbacks>(c => c.OnCreatedRoom());
                ForEach<IMatchmakingCallbacks>(c => c.OnJoinedRoom());
            });
            return true;
        }

        public bool OpJoinRoom(string roomName)
        {
            if (!OnMaster) return false;
            m_Server.LeaveLobby(this);
            ChangeState(ClientState.Joining);
            Later(() =>
            {
                if (State != ClientState.Joining) return;
                short code = m_Server.CanJoin(roomName, out LocalServer.ServerRoom r);
                if (code != ErrorCode.Ok)
                {
                    ChangeState(ClientState.ConnectedToMasterServer);
                    string msg = code == ErrorCode.GameFull ? "Game full" : code == ErrorCode.GameClosed ? "Game closed" : "Game does not exist";
                    ForEach<IMatchmakingCallbacks>(c => c.OnJoinRoomFailed(code, msg));
                    return;
                }
                Enter(r);
                ForEach<IMatchmakingCallbacks>(c => c.OnJoinedRoom());
            });
            return true;
        }

        public bool OpJoinRandomRoom()
        {
            if (!OnMaster) return false;
            // Picks at call time the first open, visible, not-full room of any lobby; Photon's
            // random join looks only in the given lobby and can filter by expected properties,
            // which this stub does not take.
            LocalServer.ServerRoom r = m_Server.Rooms.FirstOrDefault(x => x.IsOpen && x.IsVisible && (x.MaxPlayers == 0 || x.Players.Count < x.MaxPlayers));
            if (r == null)
            {
                Later(() => ForEach<IMatchmakingCallbacks>(c => c.OnJoinRandomFailed(ErrorCode.NoRandomMatchFound, "No match found")));
                return true;
            }
            return OpJoinRoom(r.Name);
        }

        void Enter(LocalServer.ServerRoom r)
        {
            Server = ServerConnection.GameServer;
            LocalPlayer.ActorNumber = m_Server.Join(r, LocalPlayer);
            CurrentRoom = new Room { m_Server = r, m_Client = this, Name = r.Name };
            CurrentLobby = null;
            ChangeState(ClientState.Joined);
        }

        /// <summary>
        /// becomeInactive is ignored; the player is removed from the room at once, as if PlayerTtl
        /// were 0.
        /// </summary>
        public bool OpLeaveRoom(bool becomeInactive)
        {
            if (!InRoom) return false;
            LocalServer.ServerRoom r = CurrentRoom.m_Server;
            ChangeState(ClientState.Leaving);
            Later(() =>
            {
                m_Server.Leave(r, LocalPlayer);
                CurrentRoom = null;
                LocalPlayer.ActorNumber = -1;
                LocalPlayer.IsMasterClient = false;
                Server = ServerConnection.MasterServer;
                ChangeState(ClientState.ConnectedToMasterServer);
                ForEach<IMatchmakingCallbacks>(c => c.OnLeftRoom());
                ForEach<IConnectionCallbacks>(c => c.OnConnectedToMaster());
            });
            return true;
        }

        /// <summary>Queues the event for this client's own EventReceived and IOnEventCallback targets (next frame).</summary>
        public bool OpRaiseEvent(byte eventCode, object customEventContent, RaiseEventOptions options, SendOptions sendOptions)
        {
            // Caching, interest group and target actors in options, and all of sendOptions, go
            // unused.
            if (!InRoom) return false;
            var ev = new EventData { Code = eventCode, CustomData = Copy(customEventContent), Sender = LocalPlayer.ActorNumber };
            ev.Parameters[245] = ev.CustomData;
            ev.Parameters[254] = ev.Sender;
            Later(() =>
            {
                if (!InRoom) return;
                EventReceived?.Invoke(ev);
                ForEach<IOnEventCallback>(c => c.OnEvent(ev));
            });
            return true;
        }

        // What the wire would do: the receiver gets its own arrays.
        static object Copy(object o)
        {
            // Only arrays and Hashtables are copied, recursively; any other reference, such as a
            // Dictionary or a custom serialized type, reaches the receiver as the same instance,
            // whereas Photon's deserializer builds new objects.
            if (o is Array a) { var c = (Array)a.Clone(); for (int i = 0; i < c.Length; i++) c.SetValue(Copy(c.GetValue(i)), i); return c; }
            if (o is Hashtable h) { var c = new Hashtable(); foreach (var kv in h) c[kv.Key] = Copy(kv.Value); return c; }
            return o;
        }

        public bool OpFindFriends(string[] friendsToFind)
        {
            if (State != ClientState.ConnectedToMasterServer && State != ClientState.JoinedLobby) return false;
            if (friendsToFind == null || friendsToFind.Length == 0) return false;
            string me = UserId;
            var list = friendsToFind.Select(id => new FriendInfo
            {
                UserId = id,
                IsOnline = !string.IsNullOrEmpty(id) && id == me,
                Room = !string.IsNullOrEmpty(id) && id == me && CurrentRoom != null ? CurrentRoom.Name : "",
            }).ToList();
            Later(() => ForEach<IMatchmakingCallbacks>(c => c.OnFriendListUpdate(list)));
            return true;
        }
    }

    /// <summary>The game server's part, held in this process: the rooms made in this run and who watches the lobby.</summary>
    internal sealed class LocalServer
    {
        internal static LocalServer Instance = new LocalServer();

        internal sealed class ServerRoom
        {
            public string Name;
            public int MaxPlayers;
            public bool IsOpen = true, IsVisible = true;
            public int EmptyRoomTtl;
            public DateTime EmptySince;
            public Hashtable Properties = new Hashtable();
            public string[] ListedProps = new string[0];
            public TypedLobby LobbyType;
            public readonly List<Player> Players = new List<Player>();
            public int NextActor = 1;
            public LocalServer Lobby;
        }

        public readonly List<ServerRoom> Rooms = new List<ServerRoom>();
        readonly List<(LoadBalancingClient client, TypedLobby lobby)> m_Watchers = new List<(LoadBalancingClient, TypedLobby)>();

        public ServerRoom Create(string name, RoomOptions o, TypedLobby lobby)
        {
            Expire();
            if (Rooms.Any(r => r.Name == name)) return null;
            // PlayerTtl, CleanupCacheOnLeave and PublishUserId from the options are not kept, so
            // they have no effect in this stub.
            var room = new ServerRoom
            {
                Name = name, MaxPlayers = o.MaxPlayers, IsOpen = o.IsOpen, IsVisible = o.IsVisible, EmptyRoomTtl = o.EmptyRoomTtl,
                ListedProps = o.CustomRoomPropertiesForLobby ?? new string[0], LobbyType = lobby, Lobby = this,
            };
            if (o.CustomRoomProperties != null) foreach (var kv in o.CustomRoomProperties) room.Properties[kv.Key] = kv.Value;
            Rooms.Add(room);
            return room;
        }

        public short CanJoin(string name, out ServerRoom room)
        {
            Expire();
            room = Rooms.FirstOrDefault(r => r.Name == name);
            if (room == null) return ErrorCode.GameDoesNotExist;
            if (!room.IsOpen) return ErrorCode.GameClosed;
            if (room.MaxPlayers > 0 && room.Players.Count >= room.MaxPlayers) return ErrorCode.GameFull;
            return ErrorCode.Ok;
        }

        /// <summary>
        /// Makes the player master only if the room was empty; no OnPlayerEnteredRoom is raised,
        /// which Photon would send to the players already inside.
        /// </summary>
        public int Join(ServerRoom r, Player p)
        {
            p.IsMasterClient = r.Players.Count == 0;
            r.Players.Add(p);
            RoomChanged(r);
            return r.NextActor++;
        }

        /// <summary>
        /// When the master client leaves, no remaining player's IsMasterClient is set and no
        /// OnMasterClientSwitched is raised, though MasterClientId then reads the next player in
        /// join order; Photon's server assigns a new master and notifies every client.
        /// </summary>
        public void Leave(ServerRoom r, Player p)
        {
            r.Players.Remove(p);
            if (r.Players.Count == 0) r.EmptySince = DateTime.UtcNow;
            if (r.Players.Count == 0 && r.EmptyRoomTtl <= 0) Remove(r);
            else RoomChanged(r);
        }

        void Remove(ServerRoom r)
        {
            Rooms.Remove(r);
            Notify(r, new RoomInfo { Name = r.Name, RemovedFromList = true });
        }

        // Empty rooms live on for their EmptyRoomTtl (milliseconds), as the service keeps them.
        void Expire()
        {
            // Runs only from Create, CanJoin and ListFor, so an empty room past its TTL still
            // counts in RoomsCount and can be picked by OpJoinRandomRoom until one of them runs;
            // Photon's server drops such rooms on its own timer.
            foreach (ServerRoom r in Rooms.ToArray())
                if (r.Players.Count == 0 && (DateTime.UtcNow - r.EmptySince).TotalMilliseconds > r.EmptyRoomTtl) Remove(r);
        }

        static bool SameLobby(TypedLobby a, TypedLobby b) => (a?.Name ?? "") == (b?.Name ?? "") && (a?.Type ?? LobbyType.Default) == (b?.Type ?? LobbyType.Default);

        RoomInfo Listing(ServerRoom r)
        {
            var info = new RoomInfo { Name = r.Name, PlayerCount = r.Players.Count, MaxPlayers = r.MaxPlayers, IsOpen = r.IsOpen, IsVisible = r.IsVisible };
            foreach (string k in r.ListedProps) if (r.Properties.ContainsKey(k)) info.CustomProperties[k] = r.Properties[k];
            info.RemovedFromList = !r.IsVisible || !r.IsOpen || !Rooms.Contains(r);
            return info;
        }

        public List<RoomInfo> ListFor(TypedLobby lobby)
        {
            Expire();
            return Rooms.Where(r => SameLobby(r.LobbyType, lobby) && r.IsVisible && r.IsOpen).Select(Listing).ToList();
        }

        public void JoinLobby(LoadBalancingClient c, TypedLobby lobby) { LeaveLobby(c); m_Watchers.Add((c, lobby)); }
        public void LeaveLobby(LoadBalancingClient c) { m_Watchers.RemoveAll(w => w.client == c); }

        public void RoomChanged(ServerRoom r) => Notify(r, Listing(r));

        void Notify(ServerRoom r, RoomInfo info)
        {
            foreach (var w in m_Watchers.ToArray())
                if (SameLobby(w.lobby, r.LobbyType)) w.client.RoomListChanged(new List<RoomInfo> { info });
        }
    }
}
