/*
 * Attaches a click listener to the Photon lobby close button and, about 0.3 s after a click,
 * decides whether to drop the Photon connection. Update first locates the button, polling once a
 * second, and hooks it; later frames only check for a pending click. The connection is kept when
 * the lobby is visible again, when a room-related state or offline mode holds, or when already
 * disconnected. Otherwise PhotonNetwork.Disconnect is called. LastNote records each outcome as
 * text.
 */
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 포톤 로비 화면에서 '나가기'(×) → 포톤 정리.
///
/// 버튼을 누르고 0.3초 뒤에 판정한다: 로비가 다시 열렸거나 방으로 들어가는
/// 중이면 그대로 두고, 방 없이 연결만 남아 있으면 포톤 연결을 끊는다.
///
/// 버튼의 onClick 은 코드로 붙는다.
/// </summary>
public class PhotonLobbyExitDisconnect : MonoBehaviour
{
    public static bool Enabled = true;
    public static string LastNote = "";

    /// <summary>
    /// Full hierarchy path used with GameObject.Find; the fallback search below matches the last
    /// three names of this path.
    /// </summary>
    private const string EXIT_PATH =
        "UIManager/Game/MainMenuUI/Photon/Photon Lobby/bg/CloseBtn (1)";

    private static PhotonLobbyExitDisconnect _inst;

    private Button _exit;
    private float _nextFind = 0;
    private float _clickedAt = -1;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Boot()
    {
        if (_inst != null)
        {
            return;
        }
        GameObject go = new GameObject("PhotonLobbyExitDisconnect");
        DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideInHierarchy;
        _inst = go.AddComponent<PhotonLobbyExitDisconnect>();
    }

    private void Update()
    {
        // Bounded — never AddListener every frame.
        if (_exit == null)
        {
            if (Time.unscaledTime < _nextFind)
            {
                return;
            }
            _nextFind = Time.unscaledTime + 1f;

            // Find 는 활성 오브젝트만 찾는다 — 로비 UI 가 꺼져 있으면 Resources 로
            // 폴백하되, 씬에 속한 객체만 받아들인다.
            GameObject go = GameObject.Find(EXIT_PATH);
            if (go == null)
            {
                // FindObjectsOfTypeAll also returns inactive objects and assets, which is why the
                // scene check and the chain of parent names are needed.
                Transform[] all = Resources.FindObjectsOfTypeAll<Transform>();
                for (int i = 0; i < all.Length; i++)
                {
                    Transform t = all[i];
                    if (t == null)
                    {
                        continue;
                    }
                    if (t.gameObject.scene.IsValid()
                        && t.name == "CloseBtn (1)"
                        && t.parent != null
                        && t.parent.name == "bg"
                        && t.parent.parent != null
                        && t.parent.parent.name == "Photon Lobby")
                    {
                        go = t.gameObject;
                        break;
                    }
                }
            }
            if (go == null)
            {
                return;
            }

            _exit = go.GetComponent<Button>();
            if (_exit == null)
            {
                return;
            }
            // Once _exit is set, this block is skipped, so the listener is added once per found
            // button. If the button is destroyed, Unity's null check reopens the search and hooks
            // the new button.
            _exit.onClick.AddListener(OnExit);
            LastNote = "hooked " + go.name;
        }

        // Deferred disconnect — evaluate conditions 0.3 s after the click.
        if (_clickedAt < 0f || Time.unscaledTime - _clickedAt < 0.3f)
        {
            return;
        }
        // Clearing the click time first means each click is evaluated once, even when Enabled is
        // false.
        _clickedAt = -1f;
        if (!Enabled)
        {
            return;
        }

        // The button's grandparent is the Photon Lobby object; if it is active again, the user is
        // back in the lobby.
        Transform lobby = _exit.transform.parent != null ? _exit.transform.parent.parent : null;
        if (lobby != null && lobby.gameObject.activeInHierarchy)
        {
            LastNote = "exit but lobby reopened — keep";
            return;
        }

        if (PhotonNetwork.NetworkingClient == null)
        {
            return;
        }

        ClientState st = PhotonNetwork.NetworkClientState;
        // Any of these states means a room join is underway or done, so disconnecting would cut it
        // off.
        bool roomPath =
            PhotonNetwork.InRoom
            || st == ClientState.Joining
            || st == ClientState.Joined
            || st == ClientState.ConnectingToGameServer
            || st == ClientState.ConnectedToGameServer
            || PhotonNetwork.OfflineMode;
        if (roomPath)
        {
            LastNote = "exit but room path (" + st + ") — keep";
            return;
        }

        if (!PhotonNetwork.IsConnected)
        {
            LastNote = "exit, already " + st;
            return;
        }

        PhotonNetwork.Disconnect();
        LastNote = "exit without room (" + st + ") — Disconnect";
    }

    private void OnExit()
    {
        // 판정은 여기서 하지 않고 Update 에서 0.3초 뒤에 한다.
        _clickedAt = Time.unscaledTime;
    }
}
