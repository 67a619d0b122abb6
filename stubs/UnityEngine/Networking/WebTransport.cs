// Stand-in for Unity's native web request backend (libcurl in the player): sends UnityWebRequests through HttpClient,
// follows redirects up to redirectLimit, maps hosts to this machine by the UNITY_HOST_MAP setting, and hands finished
// transfers back to the main thread at the end of each engine frame.
// UNITY_HOST_MAP (read at each request): "host=127.0.0.1:PORT,other.example=127.0.0.1:PORT2,*=127.0.0.1:PORT3".
// A mapped request goes to http://TARGET (or TARGET as given when it has a scheme) with the same path and query and the
// original host in the header X-Original-Host; `*` catches every host except loopback ones. Unmapped hosts are requested as given.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    internal static class WebTransport
    {
        internal sealed class Outcome
        {
            public long code;
            public Dictionary<string, string> headers;
            public UnityWebRequest.Result result;
            public string error;
            public DownloadHandler handler;
        }

        const string UserAgent = "UnityPlayer/6000.0 (UnityWebRequest/1.0)";
        static readonly HttpClient s_Client = MakeClient(null);
        static readonly List<UnityWebRequest> s_Running = new List<UnityWebRequest>();
        static bool s_Hooked;
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        static long s_LastPoll;

        static HttpClient MakeClient(CertificateHandler cert)
        {
            // Cookies are turned off, so a Set-Cookie from one response is never sent on later
            // requests; Unity's player keeps cookies between requests.
            var h = new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = DecompressionMethods.None };
            if (cert != null)
                h.SslOptions = new SslClientAuthenticationOptions
                {
                    RemoteCertificateValidationCallback = (s, c, chain, errors) => c != null && cert.ValidateCertificateNative(c.GetRawCertData())
                };
            return new HttpClient(h) { Timeout = Timeout.InfiniteTimeSpan };
        }

        internal static Task<Outcome> Start(UnityWebRequest r, List<KeyValuePair<string, string>> headers, CancellationToken ct)
        {
            if (!s_Hooked) { s_Hooked = true; Engine.FrameEnded += Poll; }
            s_Running.Add(r);
            string method = r.method;
            byte[] body = r.uploadHandler?.data;
            string bodyType = r.uploadHandler?.contentType;
            int limit = r.redirectLimit;
            CertificateHandler cert = r.certificateHandler;
            DownloadHandler dh = r.downloadHandler;
            string url = r.url;
            return Task.Run(() => Transfer(r, url, method, headers, body, bodyType, limit, cert, dh, ct));
        }

        // While requests are in flight, frames are paced to real time (at most Engine.FrameStep of waiting per frame), so that
        // game-time timeouts (Time.time, frame counts) measure no less than the real time the transfer takes.
        static void Poll()
        {
            long now = s_Clock.ElapsedMilliseconds, last = s_LastPoll;
            s_LastPoll = now;
            if (s_Running.Count == 0) return;
            int wait = (int)(Engine.FrameStep * 1000f) - (int)Math.Min(int.MaxValue, now - last);
            if (wait > 0 && !s_Running.Exists(x => x.m_Task.IsCompleted))
            {
                Task.WaitAny(s_Running.ConvertAll(x => (Task)x.m_Task).ToArray(), wait);
                s_LastPoll = s_Clock.ElapsedMilliseconds;
            }
            foreach (UnityWebRequest r in s_Running.ToArray())
            {
                if (!r.m_Task.IsCompleted) continue;
                s_Running.Remove(r);
                Outcome o = r.m_Task.IsFaulted || r.m_Task.IsCanceled
                    ? new Outcome { result = UnityWebRequest.Result.ConnectionError, error = "Unknown Error", handler = r.downloadHandler }
                    : r.m_Task.Result;
                try { r.Complete(o); } catch (Exception e) { UnityEngine.Debug.LogException(e); }
            }
        }

        internal static Uri ParseUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            if (url.StartsWith("//")) url = "http:" + url;
            else if (url.IndexOf("://", StringComparison.Ordinal) < 0) url = "http://" + url;
            return Uri.TryCreate(url, UriKind.Absolute, out Uri u) ? u : null;
        }

        internal static Uri MapHost(Uri u)
        {
            if (u.Scheme != "http" && u.Scheme != "https") return u;
            string map = Environment.GetEnvironmentVariable("UNITY_HOST_MAP");
            if (string.IsNullOrWhiteSpace(map)) return u;
            string target = null, any = null;
            foreach (string entry in map.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = entry.IndexOf('=');
                if (eq <= 0) continue;
                string host = entry.Substring(0, eq).Trim(), to = entry.Substring(eq + 1).Trim();
                if (host == "*") any = to;
                else if (string.Equals(host, u.Host, StringComparison.OrdinalIgnoreCase) || string.Equals(host, u.Authority, StringComparison.OrdinalIgnoreCase)) { target = to; break; }
            }
            if (target == null && !u.IsLoopback) target = any;
            if (string.IsNullOrEmpty(target)) return u;
            string root = (target.Contains("://") ? target : "http://" + target).TrimEnd('/');
            return new Uri(root + u.PathAndQuery);
        }

        static HttpRequestMessage Build(Uri original, string method, List<KeyValuePair<string, string>> headers, byte[] body, string bodyType)
        {
            Uri target = MapHost(original);
            var msg = new HttpRequestMessage(new HttpMethod(method), target);
            if (!ReferenceEquals(target, original)) msg.Headers.TryAddWithoutValidation("X-Original-Host", original.Authority);
            string contentType = null;
            bool agent = false;
            foreach (var h in headers)
            {
                if (string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) { contentType = h.Value; continue; }
                if (string.Equals(h.Key, "User-Agent", StringComparison.OrdinalIgnoreCase)) agent = true;
                msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }
            if (!agent) msg.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
            if (body != null)
            {
                msg.Content = new ByteArrayContent(body);
                msg.Content.Headers.TryAddWithoutValidation("Content-Type", contentType ?? bodyType ?? "application/octet-stream");
            }
            return msg;
        }

        static Dictionary<string, string> Headers(HttpResponseMessage resp)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            void Add(HttpHeaders hs) { foreach (var h in hs) d[h.Key] = string.Join(", ", h.Value); }
            Add(resp.Headers);
            if (resp.Content != null) Add(resp.Content.Headers);
            return d;
        }

        // file:// URLs are read from disk, as the player does (no status code; a missing file is a connection error).
        static Outcome ReadFile(UnityWebRequest r, Uri u, DownloadHandler dh, Outcome o)
        {
            if (!File.Exists(u.LocalPath)) { o.result = UnityWebRequest.Result.ConnectionError; o.error = "Cannot connect to destination host"; return o; }
            byte[] data = File.ReadAllBytes(u.LocalPath);
            Interlocked.Exchange(ref r.m_Length, data.Length);
            dh?.BeginReceive(null, data.Length);
            dh?.ReceiveData(data, data.Length);
            Interlocked.Add(ref r.m_Received, data.Length);
            dh?.EndReceive(false);
            o.code = 0;
            o.result = UnityWebRequest.Result.Success;
            return o;
        }

        static async Task<Outcome> Transfer(UnityWebRequest r, string url, string method, List<KeyValuePair<string, string>> headers,
            byte[] body, string bodyType, int limit, CertificateHandler cert, DownloadHandler dh, CancellationToken ct)
        {
            var o = new Outcome { handler = dh };
            Uri current = ParseUrl(url);
            if (current == null) { o.result = UnityWebRequest.Result.ConnectionError; o.error = "Malformed URL"; return o; }
            if (current.IsFile) return ReadFile(r, current, dh, o);
            HttpClient client = cert == null ? s_Client : MakeClient(cert);
            bool receiving = false;
            try
            {
                for (int hops = 0; ; hops++)
                {
                    using HttpRequestMessage msg = Build(current, method, headers, body, bodyType);
                    using HttpResponseMessage resp = await client.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                    int code = (int)resp.StatusCode;
                    o.code = code;
                    o.headers = Headers(resp);
                    if ((code == 301 || code == 302 || code == 303 || code == 307 || code == 308) && resp.Headers.Location != null && limit != 0)
                    {
                        if (limit > 0 && hops >= limit) { o.result = UnityWebRequest.Result.ConnectionError; o.error = "Redirect limit exceeded"; return o; }
                        Uri next = new Uri(current, resp.Headers.Location);
                        if (code == 303 || ((code == 301 || code == 302) && method == "POST")) { if (method != "HEAD") method = "GET"; body = null; }
                        if (!string.Equals(next.Host, current.Host, StringComparison.OrdinalIgnoreCase))
                            headers = headers.FindAll(h => !string.Equals(h.Key, "Authorization", StringComparison.OrdinalIgnoreCase));
                        current = next;
                        continue;
                    }
                    long? len = resp.Content.Headers.ContentLength;
                    Interlocked.Exchange(ref r.m_Length, len ?? -2);
                    string ctype = resp.Content.Headers.ContentType?.ToString();
                    receiving = true;
                    dh?.BeginReceive(ctype, len ?? -1);
                    using (Stream s = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
                    {
                        var buf = new byte[81920];
                        int n;
                        while ((n = await s.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0)
                        {
                            dh?.ReceiveData(buf, n);
                            Interlocked.Add(ref r.m_Received, n);
                        }
                    }
                    dh?.EndReceive(false);
                    if (code >= 400)
                    {
                        o.result = UnityWebRequest.Result.ProtocolError;
                        o.error = "HTTP/" + resp.Version.Major + "." + resp.Version.Minor + " " + code + " " + (resp.ReasonPhrase ?? "");
                    }
                    else o.result = UnityWebRequest.Result.Success;
                    return o;
                }
            }
            catch (Exception e)
            {
                o.result = UnityWebRequest.Result.ConnectionError;
                if (e is DownloadHandler.WriteException w)
                {
                    o.result = UnityWebRequest.Result.DataProcessingError;
                    o.error = "Data Processing Error, see Download Handler error";
                    if (dh != null) dh.error = w.InnerException?.Message;
                }
                else if (e is OperationCanceledException) o.error = r.m_Aborted ? "Request aborted" : "Request timeout";
                else if (e is HttpRequestException h)
                    o.error = h.HttpRequestError switch
                    {
                        HttpRequestError.NameResolutionError => "Cannot resolve destination host",
                        HttpRequestError.ConnectionError => "Cannot connect to destination host",
                        HttpRequestError.SecureConnectionError => "Unable to complete SSL connection",
                        HttpRequestError.ResponseEnded => receiving ? "Failed to receive data" : "Received no data in response",
                        _ => "Unknown Error",
                    };
                else if (e is IOException) o.error = "Failed to receive data";
                else o.error = "Unknown Error";
                try { dh?.EndReceive(true); } catch (Exception) { }
                return o;
            }
            finally
            {
                if (cert != null) client.Dispose();
            }
        }
    }
}
