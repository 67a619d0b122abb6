/*
 * Keeps a cache of Photon lobby rooms keyed by name and rebuilds a scroll list of room cards from
 * it, putting three bot cards in place of rooms when the cache is empty. Update notices the rooms
 * panel turning visible and starts a coroutine that waits briefly for the PlayMaker region before
 * building. On the network side, OnConnectedToMaster schedules a delayed lobby join, and
 * OnJoinedLobby or OnEnable arms a timer that builds the list if no room update arrives. The flags
 * _listBuilt, _showingBotsOnly and _botsRegion are shared by these paths so that an update or
 * timer does not replace bot cards that still match the region.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using ExitGames.Client.Photon;
using System.Collections;
using Photon.Realtime;
using HutongGames.PlayMaker;

public class RoomListManager : MonoBehaviourPunCallbacks 
{
    /// <summary>
    /// Merged room cache: OnRoomListUpdate applies each delta to it, and BuildListOnOpen empties it
    /// when there is no lobby.
    /// </summary>
    public Dictionary<string, RoomInfo> RoomList = new Dictionary<string, RoomInfo>();
    public string[] friends = new string[10];
    public string[] friendIsOnline = new string[10];
    public string[] friendsIsInRoom = new string[10];
    public string[] roomName = new string[10];
    public string[] roomPassword = new string[10];
    public GameObject friendsContentList;
    public GameObject roomsContentList;
    public GameObject roomsScrollContent;
    public GameObject roomsScrollContentAI1;
    public GameObject roomsScrollContentAI2;
    public GameObject roomsScrollContentAI3;
    public bool friendStatus;
    /// <summary>
    /// Panel visibility on the previous frame; Update compares against it so the build coroutine
    /// starts once per opening, on the hidden-to-visible edge.
    /// </summary>
    private bool _listWasShown;
    /// <summary>
    /// Set only when the last build placed bot cards because the cache was empty; each rebuild
    /// clears it first.
    /// </summary>
    private bool _showingBotsOnly;
    /// <summary>
    /// Lazily resolved PlayMaker global "region" string, cached by CurrentRegion once found.
    /// </summary>
    private FsmString _regionVar;
    private ExitGames.Client.Photon.Hashtable cp;
    private const float LOBBY_FALLBACK_DELAY = 3f;
    private const float LIST_FALLBACK_SEC = 1.5f;
    /// <summary>
    /// Set by every SetRoomssScrollView call and cleared by ArmListFallback, so any build before
    /// the timer fires cancels the fallback build.
    /// </summary>
    private bool _listBuilt;
    /// <summary>
    /// Region recorded at the last build; bot cards count as stale once the current region differs.
    /// </summary>
    private string _botsRegion = "";

    // When the rooms panel becomes visible, make sure its cards are built.
    void Update()
    {
        if (roomsContentList == null) return;
        bool active = roomsContentList.activeInHierarchy;
        if (active && !_listWasShown)
            StartCoroutine(BuildListOnOpen());
        _listWasShown = active;
    }

    // Waits briefly for `region`, then builds the ONLINE cards once unless they already exist.
    IEnumerator BuildListOnOpen()
    {
        FillRegionFromSaved();
        // Polls once per frame using unscaled time, so it still advances while timeScale is 0; it
        // stops when the region is non-empty or after about one second, and the build goes ahead
        // either way.
        for (float waited = 0f; string.IsNullOrEmpty(CurrentRegion()) && waited < 1f;
             waited += Time.unscaledDeltaTime) yield return null;
        if (roomsContentList == null || !roomsContentList.activeInHierarchy) yield break;   // closed meanwhile
        bool lobby = PhotonNetwork.NetworkingClient != null && PhotonNetwork.InLobby;
        // In a lobby, existing cards came from a room update or the fallback timer, so they are
        // not rebuilt.
        if (lobby && roomsContentList.transform.childCount > 0) yield break;   // already built
        // Offline: clear leftover rooms so the fallback shows AI cards.
        if (!lobby) RoomList.Clear();
        SetRoomssScrollView();
    }

    string CurrentRegion()
    {
        // Nothing is cached when PlayMakerGlobals is missing or has no "region", so later calls
        // retry the lookup and "" is returned meanwhile.
        if (_regionVar == null && PlayMakerGlobals.Instance != null)
            _regionVar = PlayMakerGlobals.Instance.Variables.FindFsmString("region");
        return _regionVar != null ? _regionVar.Value : "";
    }

    // Fills an empty PlayMaker `region` variable from PlayerPrefs.
    void FillRegionFromSaved()
    {
        // Called for its side effect of resolving _regionVar.
        CurrentRegion();
        // A saved PlayerPrefs value is used only when the PlayMaker variable is empty, so an
        // existing region wins.
        if (_regionVar == null || !string.IsNullOrEmpty(_regionVar.Value)) return;
        string saved = PlayerPrefs.GetString("region", "");
        if (!string.IsNullOrEmpty(saved)) _regionVar.Value = saved;
    }

    // Bot cards are valid only while no real rooms exist and the region is unchanged.
    bool BotCardsStillValid()
    {
        return _showingBotsOnly && RoomList.Count == 0
               && roomsContentList != null && roomsContentList.transform.childCount > 0
               && _botsRegion == CurrentRegion();
    }

    public override void OnRoomListUpdate(List<RoomInfo> roomList)
    {
        base.OnRoomListUpdate(roomList);
        foreach (var room in roomList)
        {
            // Delta merge: a removal deletes a known name, any other entry inserts or overwrites,
            // and a removal for an unknown name is ignored; for example cache {A} plus update [A
            // removed, B] gives {B}.
            if (RoomList.ContainsKey(room.Name))
            {
                if (room.RemovedFromList) RoomList.Remove(room.Name);
                else RoomList[room.Name] = room;
            }
            else if (!room.RemovedFromList)
            {
                RoomList[room.Name] = room;
            }
        }
        // If the update leaves the cache empty in an unchanged region, the three bot cards already
        // shown are kept rather than destroyed and recreated.
        if (BotCardsStillValid()) return;
        SetRoomssScrollView();
    }

    public void SetRoomssScrollView()
    {
        _listBuilt = true;
        _showingBotsOnly = false;   // real rooms now - no longer bot-only until proven
        FillRegionFromSaved();
        _botsRegion = CurrentRegion();

        // Destroy is deferred to the end of the frame, so childCount read later in the same frame
        // still counts these old cards.
        foreach (Transform item in roomsContentList.transform)
        {
            Destroy(item.gameObject);
        }
        foreach (var item in RoomList)
        {
            GameObject Item = Instantiate(roomsScrollContent);
            // Passing false keeps the prefab's local layout instead of its world position.
            Item.transform.SetParent(roomsContentList.transform, false);

            // Cards are filled by child index, so the prefab's child order must match: 2 name, 3
            // grade label, 7 point, 8 mapCode, and 9 and 10 as a toggled pair.
            cp = item.Value.CustomProperties;
                Item.transform.GetChild(2).GetComponent<Text>().text = item.Value.Name; 
                // Grades 0 to 3 map to the four labels; any other value leaves the prefab's text
                // as it is.
                switch ((int)cp["grade"])
                {
                    case 0:
                        Item.transform.GetChild(3).GetComponent<Text>().text = "Casual";
                        break;
                    case 1:
                        Item.transform.GetChild(3).GetComponent<Text>().text = "Intermediate";
                        break;
                    case 2:
                        Item.transform.GetChild(3).GetComponent<Text>().text = "Pro";
                        break;
                    case 3:
                        Item.transform.GetChild(3).GetComponent<Text>().text = "Coach";
                        break;
                }
                Item.transform.GetChild(7).GetComponent<Text>().text = (string)cp["point"];
                Item.transform.GetChild(8).GetComponent<Text>().text = (string)cp["mapCode"];
                
                // A room with MaxPlayers 1 or exactly 2 players hides child 9 and shows child 10;
                // every other room keeps the prefab's defaults.
                if(item.Value.MaxPlayers == 1 || item.Value.PlayerCount == 2)
                {
                    Item.transform.GetChild(9).gameObject.SetActive(false);
                    Item.transform.GetChild(10).gameObject.SetActive(true);
                }

                
        }

        // Bot cards appear only when no rooms were built, and the flag lets BotCardsStillValid
        // keep them on later updates.
        if (RoomList.Count == 0)
        {
            GameObject ro1 = Instantiate(roomsScrollContentAI1);
            ro1.transform.SetParent(roomsContentList.transform, false);

            GameObject ro2 = Instantiate(roomsScrollContentAI2);
            ro2.transform.SetParent(roomsContentList.transform, false);

            GameObject ro3 = Instantiate(roomsScrollContentAI3);
            ro3.transform.SetParent(roomsContentList.transform, false);
            _showingBotsOnly = true;
        }

    }

    public override void OnEnable()
    {
        base.OnEnable();
        if (PhotonNetwork.NetworkingClient == null) return;   // offline single-player - no Photon at all

        // Connects unless already connected or running in Photon offline mode.
        if (!PhotonNetwork.IsConnected && !PhotonNetwork.OfflineMode)
            PhotonNetwork.ConnectUsingSettings();

        // Rejoin: OnJoinedLobby does not fire again while already in the lobby.
        if (PhotonNetwork.InLobby) ArmListFallback();
    }

    public override void OnConnectedToMaster()
    {
        base.OnConnectedToMaster();

        // Join the lobby if connected to master but not in the lobby after a delay.
        CancelInvoke(nameof(JoinLobbyFallback));
        // Cancelling first leaves a single pending timer when master connections repeat.
        Invoke(nameof(JoinLobbyFallback), LOBBY_FALLBACK_DELAY);
    }

    void JoinLobbyFallback()
    {
        if (PhotonNetwork.NetworkingClient == null) return;
        // Joins only if, after the delay, the client is still on master, outside a lobby and
        // outside a room, so a join made elsewhere is not repeated.
        if (PhotonNetwork.NetworkClientState == ClientState.ConnectedToMaster
            && !PhotonNetwork.InLobby
            && PhotonNetwork.CurrentRoom == null)
        {
            PhotonNetwork.JoinLobby();
        }
    }

    // Builds the list if no room list update arrived in time.
    void ArmListFallback()
    {
        _listBuilt = false;
        CancelInvoke(nameof(BuildListIfNoUpdate));
        Invoke(nameof(BuildListIfNoUpdate), LIST_FALLBACK_SEC);
    }

    void BuildListIfNoUpdate()
    {
        // Skips when a build already ran, bot cards still match, the component is inactive, or the
        // client left the lobby.
        if (_listBuilt) return;
        if (BotCardsStillValid()) return;
        if (!isActiveAndEnabled) return;
        if (PhotonNetwork.NetworkingClient == null || !PhotonNetwork.InLobby) return;
        SetRoomssScrollView();
    }

    public override void OnJoinedLobby()
    {
        base.OnJoinedLobby();
        // The lobby was reached, so the delayed join is no longer needed.
        CancelInvoke(nameof(JoinLobbyFallback));
        ArmListFallback();   // an empty room list fires no update
    }

    public override void OnDisconnected(DisconnectCause cause)
    {
        base.OnDisconnected(cause);
        CancelInvoke(nameof(JoinLobbyFallback));
    }

    public override void OnDisable()
    {
        CancelInvoke(nameof(JoinLobbyFallback));
        base.OnDisable();
    }
}
