/*
 * Created before the first scene loads, this object pushes the configured disconnect timeout and
 * resend allowance onto PUN's LoadBalancingPeer, checking every two seconds of unscaled time. Any
 * exception during the check is swallowed.
 */
using Photon.Pun;
using UnityEngine;

/// <summary>
/// Photon 응답 없음 완화:
/// 클라이언트 타임아웃·재전송 한도를 늘려 클라이언트 타임아웃으로 끊기는 빈도를 낮춤.
/// </summary>
public class PhotonKeepAlive : MonoBehaviour
{
    private float _next;
    private int _applied = -1;

    [Tooltip("포톤 클라이언트가 서버 응답 없이 버티는 시간(ms). 기본 10000 → 20000.")]
    public int disconnectTimeoutMs = 20000;

    [Tooltip("재전송 허용 횟수. 기본 7 → 15.")]
    public int sentCountAllowance = 15;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Boot()
    {
        GameObject go = new GameObject("PhotonKeepAlive");
        DontDestroyOnLoad(go);
        go.AddComponent<PhotonKeepAlive>();
    }

    private void Update()
    {
        if (Time.unscaledTime < _next)
        {
            return;
        }
        _next = Time.unscaledTime + 2f;

        try
        {
            Photon.Realtime.LoadBalancingClient c = PhotonNetwork.NetworkingClient;
            if (c == null || c.LoadBalancingPeer == null)
            {
                return;
            }
            Photon.Realtime.LoadBalancingPeer p = c.LoadBalancingPeer;

            // Values are written only when either one differs, so a peer created or reset later is
            // brought back to these settings within about two seconds.
            if (p.DisconnectTimeout != disconnectTimeoutMs || p.SentCountAllowance != sentCountAllowance)
            {
                p.DisconnectTimeout = disconnectTimeoutMs;
                p.SentCountAllowance = sentCountAllowance;
                _applied = disconnectTimeoutMs;
            }
        }
        catch
        {
        }
    }
}
