/*
 * When Enabled is set, creates one persistent object before the first scene. It samples PUN's
 * lobby-side state once a second and appends a line to a log file beside the data folder whenever
 * the sampled text changes. If the same text persists for more than eight seconds, one STUCK line
 * is added until the text changes. Sample also reports the active state of the PhotonManager
 * PlayMaker FSM, found by object name, and returns nothing while in a room. File errors are
 * ignored throughout.
 */
using System;
using System.IO;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// 원인 찾기용 텔레메트리. 로컬 로비(PhotonManager)의 침묵 실패가
/// 어느 단계에서 멈추는지 확인하기 위함.
///
/// EXE 옆 photon_lobby.log 에 상태를 남김.
/// </summary>
public class PhotonLobbyWatchdog : MonoBehaviour
{
    /// <summary>
    /// Read only in Boot, so it must be true before scenes start loading for the watchdog to exist.
    /// </summary>
    public static bool Enabled = false;

    private const float SAMPLE_INTERVAL = 1f;
    private const float STUCK_AFTER = 8f;
    /// <summary>
    /// Size cap of 2 MiB, checked in Write before each append.
    /// </summary>
    private const long MAX_BYTES = 2 * 1024 * 1024;

    private float _next = 0;
    private string _lastLine = "";
    private float _sameSince = 0;
    private bool _stuckReported = false;
    private PlayMakerFSM _photonFsm;
    private int _findCd = 0;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Boot()
    {
        if (!Enabled)
        {
            return; // 기본 꺼짐.
        }
        if (FindObjectOfType<PhotonLobbyWatchdog>() != null)
        {
            return;
        }

        GameObject go = new GameObject("PhotonLobbyWatchdog");
        DontDestroyOnLoad(go);
        go.AddComponent<PhotonLobbyWatchdog>();
    }

    private static string Path
    {
        // Resolves to photon_lobby.log in the parent folder of Application.dataPath.
        get { return System.IO.Path.Combine(Application.dataPath, "..", "photon_lobby.log"); }
    }

    private void OnEnable()
    {
        try
        {
            // WriteAllText truncates the file, so each enable starts a fresh log with one header
            // line.
            File.WriteAllText(
                Path,
                "[" + GetType().Name + "] session start " + DateTime.Now.ToString("HH:mm:ss") + "\n");
        }
        catch
        {
        }

        _sameSince = Time.unscaledTime;
    }

    private void Update()
    {
        if (Time.unscaledTime < _next)
        {
            return;
        }
        _next = Time.unscaledTime + SAMPLE_INTERVAL;

        string line = Sample();
        if (line == null)
        {
            return;
        }

        // A changed line is logged with a timestamp and restarts the stuck timer; identical
        // samples write nothing.
        if (line != _lastLine)
        {
            Write("  " + DateTime.Now.ToString("HH:mm:ss") + "  " + line);
            _lastLine = line;
            _sameSince = Time.unscaledTime;
            _stuckReported = false;
        }
        else if (!_stuckReported && Time.unscaledTime - _sameSince > STUCK_AFTER)
        {
            _stuckReported = true;
            Write("!! STUCK " + ((int)(Time.unscaledTime - _sameSince)) + "s  " + line);
        }
    }

    /// <summary>지금 포톤이 어디에 앉아 있는지. 방 안에 있으면 null(= 기록하지 않음).</summary>
    private string Sample()
    {
        try
        {
            if (PhotonNetwork.NetworkingClient == null)
            {
                return "NetworkingClient=null (PUN 초기화 전)";
            }
            if (PhotonNetwork.InRoom)
            {
                return null;
            }

            string lobby = "-";
            try
            {
                lobby = PhotonNetwork.CurrentLobby == null
                    ? "-"
                    : (string.IsNullOrEmpty(PhotonNetwork.CurrentLobby.Name) ? "<default>" : PhotonNetwork.CurrentLobby.Name);
            }
            catch
            {
            }

            int rooms = -1;
            try { rooms = PhotonNetwork.CountOfRooms; } catch { }

            // The search runs only while the FSM is unfound, on every sixth sample. The counter is
            // tested before it is decremented, so a value of 0 triggers a search and a reset to 5,
            // and the values 5 down to 1 skip.
            if (_photonFsm == null && _findCd-- <= 0)
            {
                _findCd = 5;
                // The true argument makes the search include inactive objects.
                PlayMakerFSM[] fsms = FindObjectsOfType<PlayMakerFSM>(true);
                for (int i = 0; i < fsms.Length; i++)
                {
                    PlayMakerFSM f = fsms[i];
                    if (f != null && f.gameObject.name == "PhotonManager")
                    {
                        _photonFsm = f;
                        break;
                    }
                }
            }

            string fsm = "-";
            if (_photonFsm != null)
            {
                try
                {
                    fsm = _photonFsm.Fsm != null && _photonFsm.Fsm.ActiveState != null
                        ? _photonFsm.Fsm.ActiveState.Name
                        : "<inactive>";
                }
                catch
                {
                    fsm = "?";
                }
            }

            return "state=" + PhotonNetwork.NetworkClientState +
                " connected=" + PhotonNetwork.IsConnected +
                " inLobby=" + PhotonNetwork.InLobby +
                " lobby=" + lobby +
                " rooms=" + rooms +
                " server=" + PhotonNetwork.Server +
                " | PhotonManager FSM=" + fsm;
        }
        catch (Exception e)
        {
            // Any unexpected failure becomes a line naming the exception type, so it is logged
            // like a state change.
            return "sample failed: " + e.GetType().Name;
        }
    }

    private void Write(string s)
    {
        try
        {
            FileInfo info = new FileInfo(Path);
            if (info.Exists && info.Length > MAX_BYTES)
            {
                return; // 처음만 유지 — 앞쪽이 필요한 근거다.
            }
            File.AppendAllText(Path, s + "\n");
        }
        catch
        {
        }
    }
}
