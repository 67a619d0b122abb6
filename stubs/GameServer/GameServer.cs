// Stand-in for the game's own servers (golfserver.example, bundles.example, calendar.example, swing-api.example,
// token.wallet-api.example, api.example, the time and IP-country look-ups, ...): one small HTTP server on 127.0.0.1
// (System.Net.HttpListener on a free port). Start() points every host the code names at it through the UnityWebRequest
// stand-in's UNITY_HOST_MAP setting ("*=127.0.0.1:PORT"); the stand-in sends the original host in X-Original-Host.
// Every answer comes from what earlier calls stored, in memory (GameServer.Routes.cs). Billing answers unpaid: a map
// licence or purchase is always refused and credits start at zero; only a test's own call (the *ForTest methods) may
// put a paid state in. Files the server hands out as they are (map bundles, the course catalogue, images) are read
// from the folder GAME_SERVER_DATA names (<folder>/<host>/<path>) or from PutFileForTest.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public static partial class GameServer
{
    public sealed class Request
    {
        public string Method;
        public string Host;            // the host the game named (X-Original-Host), without port
        public string[] Segments;      // path segments, unescaped ('+' read as a space, as Unity's EscapeURL writes it)
        public Dictionary<string, string> Query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string RawPath;
        public byte[] Body;
        public string Authorization;
        public string BodyText => Body == null ? "" : Encoding.UTF8.GetString(Body);
        public string Seg(int i) => i < Segments.Length ? Segments[i] : "";
    }

    public sealed class Response
    {
        public int Code = 200;
        public byte[] Body = new byte[0];
        public string ContentType = "text/plain; charset=utf-8";
        public static Response Text(string s, int code = 200) => new Response { Code = code, Body = Encoding.UTF8.GetBytes(s ?? "") };
        public static Response Json(string s, int code = 200) => new Response { Code = code, Body = Encoding.UTF8.GetBytes(s ?? ""), ContentType = "application/json; charset=utf-8" };
        public static Response Bytes(byte[] b) => new Response { Body = b, ContentType = "application/octet-stream" };
        public static Response Status(int code) => new Response { Code = code };
    }

    delegate Response Handler(Request r);
    sealed class Route { public string Host, Name, Method; public Handler Run; }

    static readonly object s_Lock = new object();
    static readonly List<Route> s_Routes = new List<Route>();
    static readonly Dictionary<string, byte[]> s_Files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
    static HttpListener s_Listener;
    static int s_Port;

    public static int Port => s_Port;
    public static bool Running => s_Listener != null && s_Listener.IsListening;

    /// Starts the server once per process (later calls return the same port) and maps every host to it.
    public static int Start()
    {
        lock (s_Lock)
        {
            if (!Running)
            {
                if (s_Routes.Count == 0) { AddRoutes(); AddSyncRoutes(); AddOtpRoutes(); }
                for (int attempt = 0; ; attempt++)
                {
                    var probe = new TcpListener(IPAddress.Loopback, 0);
                    probe.Start();
                    int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                    probe.Stop();
                    var l = new HttpListener();
                    l.Prefixes.Add("http://127.0.0.1:" + port + "/");
                    try { l.Start(); }
                    catch (HttpListenerException) when (attempt < 5) { l.Close(); continue; }
                    s_Listener = l;
                    s_Port = port;
                    break;
                }
                var t = new Thread(Loop) { IsBackground = true, Name = "GameServer" };
                t.Start(s_Listener);
            }
            Environment.SetEnvironmentVariable("UNITY_HOST_MAP", "*=127.0.0.1:" + s_Port);
            return s_Port;
        }
    }

    /// Forgets everything stored (accounts, licences, files put by tests); the server keeps running.
    public static void Reset()
    {
        lock (s_Lock)
        {
            s_Files.Clear();
            ResetState();
            ResetSync();
        }
    }

    /// A file handed out as it is at https://HOST/PATH (GET and HEAD), e.g. a map bundle or the course catalogue.
    public static void PutFileForTest(string host, string path, byte[] data)
    {
        lock (s_Lock) s_Files[host.ToLowerInvariant() + "/" + path.TrimStart('/')] = data;
    }

    static void Loop(object o)
    {
        var l = (HttpListener)o;
        while (l.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = l.GetContext(); }
            catch (Exception) { return; }
            ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
        }
    }

    static void Serve(HttpListenerContext ctx)
    {
        Response resp;
        bool head = false;
        try
        {
            Request r = Parse(ctx.Request);
            head = r.Method == "HEAD";
            resp = Dispatch(r);
        }
        catch (Exception e)
        {
            resp = Response.Text("server error: " + e.Message, 500);
        }
        try
        {
            HttpListenerResponse o = ctx.Response;
            o.StatusCode = resp.Code;
            o.ContentType = resp.ContentType;
            o.Headers["Date"] = DateTime.UtcNow.ToString("r");
            if (resp.Code == 204) { o.Close(); return; }
            o.ContentLength64 = resp.Body.Length;
            if (!head) o.OutputStream.Write(resp.Body, 0, resp.Body.Length);
            o.Close();
        }
        catch (Exception) { }
    }

    static string Unescape(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

    static Request Parse(HttpListenerRequest q)
    {
        var r = new Request { Method = q.HttpMethod.ToUpperInvariant() };
        string host = q.Headers["X-Original-Host"] ?? q.Headers["Host"] ?? "";
        int colon = host.LastIndexOf(':');
        if (colon > 0 && !host.EndsWith("]")) host = host.Substring(0, colon);
        r.Host = host.ToLowerInvariant();
        string raw = q.RawUrl ?? "/";
        int qm = raw.IndexOf('?');
        string path = qm >= 0 ? raw.Substring(0, qm) : raw;
        r.RawPath = path;
        var segs = new List<string>();
        foreach (string s in path.Split('/')) segs.Add(Unescape(s));
        if (segs.Count > 0 && segs[0].Length == 0) segs.RemoveAt(0);
        if (segs.Count > 0 && segs[segs.Count - 1].Length == 0 && path.EndsWith("/")) segs.RemoveAt(segs.Count - 1);
        r.Segments = segs.ToArray();
        if (qm >= 0)
            foreach (string kv in raw.Substring(qm + 1).Split('&'))
            {
                if (kv.Length == 0) continue;
                int eq = kv.IndexOf('=');
                r.Query[Unescape(eq < 0 ? kv : kv.Substring(0, eq))] = eq < 0 ? "" : Unescape(kv.Substring(eq + 1));
            }
        r.Authorization = q.Headers["Authorization"];
        if (q.HasEntityBody)
            using (var ms = new MemoryStream()) { q.InputStream.CopyTo(ms); r.Body = ms.ToArray(); }
        return r;
    }

    static Response Dispatch(Request r)
    {
        string name = r.Segments.Length > 0 ? r.Segments[0] : "";
        lock (s_Lock)
        {
            foreach (Route route in s_Routes)
            {
                if (!string.Equals(route.Host, r.Host, StringComparison.OrdinalIgnoreCase)) continue;
                if (route.Name != null && !string.Equals(route.Name, name, StringComparison.Ordinal)) continue;
                if (route.Method != null && route.Method != r.Method && !(route.Method == "GET" && r.Method == "HEAD")) continue;
                return route.Run(r);
            }
            if (r.Method == "GET" || r.Method == "HEAD")
            {
                byte[] file = FindFile(r.Host, r.RawPath);
                if (file != null) return Response.Bytes(file);
            }
        }
        return Response.Text("not found", 404);
    }

    static byte[] FindFile(string host, string rawPath)
    {
        string rel = Uri.UnescapeDataString(rawPath).TrimStart('/');
        if (s_Files.TryGetValue(host + "/" + rel, out byte[] b)) return b;
        string dir = Environment.GetEnvironmentVariable("GAME_SERVER_DATA");
        if (string.IsNullOrEmpty(dir) || rel.Contains("..")) return null;
        string p = Path.Combine(dir, host, rel.Replace('/', Path.DirectorySeparatorChar));
        return File.Exists(p) ? File.ReadAllBytes(p) : null;
    }

    static void On(string host, string name, Handler h, string method = "GET")
    {
        s_Routes.Add(new Route { Host = host, Name = name, Method = method, Run = h });
    }
}
