// Stand-in for Unity's UnityEngine.Networking.UnityWebRequest and UnityWebRequestAsyncOperation: real HTTP through
// System.Net.Http.HttpClient on a worker task; the outcome is applied on the engine loop (Engine.FrameEnded), where
// isDone flips and `completed` fires. Hosts are redirected to this machine by the UNITY_HOST_MAP setting (see WebTransport).
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        public override float progress => isDone ? 1f : webRequest == null ? 0f : Mathf.Clamp01(webRequest.downloadProgress);
    }

    public partial class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbHEAD = "HEAD";

        static readonly string[] s_SystemHeaders = { "content-length", "host", "transfer-encoding", "expect", "te", "trailer", "upgrade", "via", "keep-alive", "date", "x-unity-version" };

        string m_Url, m_Method = kHttpVerbGET;
        readonly List<KeyValuePair<string, string>> m_RequestHeaders = new List<KeyValuePair<string, string>>();
        Dictionary<string, string> m_ResponseHeaders;
        UnityWebRequestAsyncOperation m_Op;
        internal Task<WebTransport.Outcome> m_Task;
        internal CancellationTokenSource m_Cts;
        internal volatile bool m_Aborted;
        internal long m_Received, m_Length = -1;
        bool m_Done, m_Disposed;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };
        public static UnityWebRequest Head(string uri) => new UnityWebRequest(uri, kHttpVerbHEAD);

        public string url
        {
            get => m_Url;
            set { CheckNotSent(); m_Url = value; }
        }
        public string method
        {
            get => m_Method;
            set { CheckNotSent(); if (string.IsNullOrEmpty(value)) throw new ArgumentException("Cannot set a UnityWebRequest's method to an empty or null string"); m_Method = value.ToUpperInvariant(); }
        }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public CertificateHandler certificateHandler { get; set; }
        public int timeout { get; set; }
        public int redirectLimit { get; set; } = 32;

        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone => m_Done;
        [Obsolete("UnityWebRequest.isNetworkError is deprecated. Use (UnityWebRequest.result == UnityWebRequest.Result.ConnectionError) instead.", false)]
        public bool isNetworkError => result == Result.ConnectionError;
        [Obsolete("UnityWebRequest.isHttpError is deprecated. Use (UnityWebRequest.result == UnityWebRequest.Result.ProtocolError) instead.", false)]
        public bool isHttpError => result == Result.ProtocolError;

        public float downloadProgress
        {
            get
            {
                if (m_Done) return 1f;
                if (m_Task == null) return 0f;
                long len = Interlocked.Read(ref m_Length), got = Interlocked.Read(ref m_Received);
                if (len > 0) return Math.Min(1f, (float)got / len);
                return len == 0 ? 1f : (len == -2 ? 0.5f : 0f); // -2: headers in, length unknown
            }
        }

        void CheckNotSent()
        {
            if (m_Task != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its properties cannot be altered");
        }

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a Request Header with a null or empty name");
            if (value == null) throw new ArgumentException("Cannot set a Request header with a null");
            if (m_Task != null) throw new InvalidOperationException("UnityWebRequest has already been sent and its request headers cannot be altered");
            if (Array.IndexOf(s_SystemHeaders, name.ToLowerInvariant()) >= 0) throw new ArgumentException("Cannot override system-specified headers");
            m_RequestHeaders.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            m_RequestHeaders.Add(new KeyValuePair<string, string>(name, value));
        }

        public string GetResponseHeader(string name)
        {
            if (m_ResponseHeaders == null || name == null) return null;
            return m_ResponseHeaders.TryGetValue(name, out string v) ? v : null;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            if (m_Task != null) throw new InvalidOperationException("UnityWebRequest has already been sent; cannot begin request");
            m_Op = new UnityWebRequestAsyncOperation { webRequest = this };
            m_Cts = new CancellationTokenSource();
            if (timeout > 0) m_Cts.CancelAfter(TimeSpan.FromSeconds(timeout));
            m_Task = WebTransport.Start(this, new List<KeyValuePair<string, string>>(m_RequestHeaders), m_Cts.Token);
            return m_Op;
        }

        public void Abort()
        {
            if (m_Task == null || m_Done || m_Aborted) return;
            m_Aborted = true;
            try { m_Cts.Cancel(); } catch (ObjectDisposedException) { }
        }

        // Called on the main thread by WebTransport.Poll once the transfer task has ended.
        internal void Complete(WebTransport.Outcome o)
        {
            responseCode = o.code;
            m_ResponseHeaders = o.headers;
            result = o.result;
            error = o.error;
            DownloadHandler dh = o.handler;
            if (dh != null)
            {
                if (result == Result.Success)
                {
                    string e = dh.CompleteContent();
                    if (e != null) { dh.error = e; result = Result.DataProcessingError; error = "Data Processing Error, see Download Handler error"; }
                }
                dh.m_Done = true;
            }
            m_Cts.Dispose();
            m_Done = true;
            m_Op.isDone = true;
        }

        public void Dispose()
        {
            if (m_Disposed) return;
            m_Disposed = true;
            Abort();
            downloadHandler?.Dispose();
            uploadHandler?.Dispose();
            certificateHandler?.Dispose();
        }

        // Unity's WWWTranscoder.URLEncode: UTF-8, space as '+', lowercase hex escapes.
        public static string EscapeURL(string s) => EscapeURL(s, Encoding.UTF8);
        public static string EscapeURL(string s, Encoding e)
        {
            if (s == null) return null;
            if (s.Length == 0) return "";
            if (e == null) return null;
            const string forbidden = "@&;:<>=?\"'/\\!#%+$,{}|^[]`";
            const string hex = "0123456789abcdef";
            var sb = new StringBuilder(s.Length * 2);
            foreach (byte b in e.GetBytes(s))
            {
                if (b == 32) sb.Append('+');
                else if (b < 32 || b > 126 || forbidden.IndexOf((char)b) >= 0) sb.Append('%').Append(hex[b >> 4]).Append(hex[b & 15]);
                else sb.Append((char)b);
            }
            return sb.ToString();
        }
    }
}
