/*
 * Creates one persistent object before the first scene. Its snapshot covers client state,
 * connection and readiness flags, lobby, room, server, offline mode, room name and player count,
 * and the snapshot is not written anywhere in this class.
 */
using Photon.Pun;
using UnityEngine;

/// <summary>
/// 3초마다 포톤 상태 문자열을 만들어 바뀌었을 때만 마지막 상태로 보관.
/// </summary>
public class PhotonStateDebug : MonoBehaviour
{
    private float _t;
    private string _last = "";

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Boot()
    {
        if (FindObjectOfType<PhotonStateDebug>() != null)
        {
            return;
        }
        GameObject go = new GameObject("PhotonStateDebug");
        DontDestroyOnLoad(go);
        go.AddComponent<PhotonStateDebug>();
    }

    private void Update()
    {
        // Unscaled delta keeps the interval at three real seconds even when Time.timeScale
        // changes; the accumulator resets to zero instead of carrying over the remainder.
        _t += Time.unscaledDeltaTime;
        if (_t < 3f)
        {
            return;
        }
        _t = 0f;

        // Without a networking client, a fixed message takes the place of the snapshot and the
        // room fields are skipped.
        if (PhotonNetwork.NetworkingClient == null)
        {
            string s = "[PhotonStateDebug] NetworkingClient is NULL — Photon NOT initialized (StaticReset never created it?)";
            if (s != _last)
            {
                _last = s;
            }
            return;
        }

        // Outside a room, the room name is - and the player count is 0.
        string roomName = PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.Name : "-";
        int players = PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.PlayerCount : 0;
        string msg =
            "state=" + PhotonNetwork.NetworkClientState +
            " connected=" + PhotonNetwork.IsConnected +
            " ready=" + PhotonNetwork.IsConnectedAndReady + " " +
            "inLobby=" + PhotonNetwork.InLobby +
            " inRoom=" + PhotonNetwork.InRoom +
            " server=" + PhotonNetwork.Server + " " +
            "offline=" + PhotonNetwork.OfflineMode +
            " room=" + roomName +
            " players=" + players;

        if (msg != _last)
        {
            _last = msg;
        }
    }
}
