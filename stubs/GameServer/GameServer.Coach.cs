// Stand-in for the coach-sync service (sync.example): the lessons event log and the coach shots the game uploads
// per Firebase account, and the folded lesson state it hands back for a restore. Calls carry the account's Firebase
// ID token (Bearer); a missing, malformed or expired token is refused (401). Kept in memory with the other routes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

public static partial class GameServer
{
    const string Sync = "sync.example";
    const int SyncMaxBody = 64 * 1024;

    sealed class SyncItem { public bool Done, Passed; public long DoneAt, PassedAt; public int Sets; }
    sealed class SyncQuiz { public JObject Last, Best, Snap; }
    sealed class SyncUser
    {
        public readonly Dictionary<string, SyncItem> Items = new Dictionary<string, SyncItem>();
        public readonly Dictionary<string, SyncQuiz> Quiz = new Dictionary<string, SyncQuiz>();
        public readonly HashSet<string> Eids = new HashSet<string>();
        public readonly Dictionary<string, JObject> Shots = new Dictionary<string, JObject>();
    }

    static readonly Dictionary<string, SyncUser> s_SyncUsers = new Dictionary<string, SyncUser>();

    /// The coach shots stored for a Firebase uid, in the order first received.
    public static IList<JObject> CoachShotsForTest(string uid)
    {
        lock (s_Lock) return s_SyncUsers.TryGetValue(uid, out SyncUser u) ? u.Shots.Values.ToList() : new List<JObject>();
    }

    /// The folded lesson state for a uid, as GetLesson answers it.
    public static JObject LessonStateForTest(string uid)
    {
        lock (s_Lock) return StateOf(SyncUserOf(uid));
    }

    static void ResetSync() => s_SyncUsers.Clear();

    static SyncUser SyncUserOf(string uid)
    {
        if (!s_SyncUsers.TryGetValue(uid, out SyncUser u)) s_SyncUsers[uid] = u = new SyncUser();
        return u;
    }

    /// The uid of a live Firebase ID token (the Auth stand-in's unsigned JWT), else null.
    static string TokenUid(Request r)
    {
        string h = r.Authorization ?? "";
        if (!h.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        JObject p = Firebase.Auth.Jwt.Payload(h.Substring(7).Trim());
        if (p == null) return null;
        string uid = (string)p["user_id"] ?? (string)p["sub"];
        long exp = p["exp"] != null && p["exp"].Type == JTokenType.Integer ? (long)p["exp"] : 0;
        if (string.IsNullOrEmpty(uid) || exp <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
        return uid;
    }

    static void AddSyncRoutes()
    {
        On(Sync, "PutLesson", r => SyncPut(r, "events", ApplyLessonEvent), "POST");
        On(Sync, "PutCoach", r => SyncPut(r, "shots", ApplyShot), "POST");
        On(Sync, "GetLesson", r =>
        {
            string uid = TokenUid(r);
            if (uid == null) return Response.Json("{\"ok\":false,\"error\":\"auth\"}", 401);
            return Response.Json(new JObject { ["ok"] = true, ["state"] = StateOf(SyncUserOf(uid)) }.ToString(Newtonsoft.Json.Formatting.None));
        });
    }

    /// Checks every entry first (one bad entry refuses the batch, 400), then applies them; repeats by id are no-ops.
    static Response SyncPut(Request r, string key, Func<SyncUser, JObject, bool> apply)
    {
        string uid = TokenUid(r);
        if (uid == null) return Response.Json("{\"ok\":false,\"error\":\"auth\"}", 401);
        if (r.Body != null && r.Body.Length > SyncMaxBody) return Response.Json("{\"ok\":false,\"error\":\"size\"}", 413);
        JObject body;
        try { body = JObject.Parse(r.BodyText); } catch (Exception) { return Response.Json("{\"ok\":false,\"error\":\"json\"}", 400); }
        if (!(body[key] is JArray list)) return Response.Json("{\"ok\":false,\"error\":\"" + key + "\"}", 400);
        SyncUser u = SyncUserOf(uid);
        var entries = list.OfType<JObject>().ToList();
        if (entries.Count != list.Count || entries.Any(e => !Valid(key, e))) return Response.Json("{\"ok\":false,\"error\":\"entry\"}", 400);
        foreach (JObject e in entries) apply(u, e);
        return Response.Json("{\"ok\":true}");
    }

    static bool Valid(string key, JObject e)
    {
        if (key == "shots")
            return Str(e, "sid") != null && DateTime.TryParseExact(Str(e, "day"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
                && e["ts"] != null && e["ts"].Type == JTokenType.Integer;
        string t = Str(e, "t");
        return Str(e, "eid") != null && e["ts"] != null && e["ts"].Type == JTokenType.Integer
            && (t == "snap" || (Str(e, "id") != null && (t == "watch" || t == "quiz" || t == "set")));
    }

    static string Str(JObject e, string k) => e[k] != null && e[k].Type == JTokenType.String && ((string)e[k]).Length > 0 ? (string)e[k] : null;
    static long Num(JToken t) => t != null && (t.Type == JTokenType.Integer || t.Type == JTokenType.Float) ? (long)t : 0;
    static bool Flag(JToken t) => t != null && t.Type == JTokenType.Boolean && (bool)t;
    static long Earlier(long a, long b) => a <= 0 ? b : b <= 0 ? a : Math.Min(a, b);

    static SyncItem ItemOf(SyncUser u, string id)
    {
        if (!u.Items.TryGetValue(id, out SyncItem it)) u.Items[id] = it = new SyncItem();
        return it;
    }

    static SyncQuiz QuizOf(SyncUser u, string id)
    {
        if (!u.Quiz.TryGetValue(id, out SyncQuiz q)) u.Quiz[id] = q = new SyncQuiz();
        return q;
    }

    static bool ApplyLessonEvent(SyncUser u, JObject e)
    {
        if (!u.Eids.Add(Str(e, "eid"))) return false;
        long ts = Num(e["ts"]);
        string id = Str(e, "id");
        switch (Str(e, "t"))
        {
            case "watch":
            {
                SyncItem it = ItemOf(u, id);
                it.Done = true; it.DoneAt = Earlier(it.DoneAt, ts);
                break;
            }
            case "quiz":
            {
                SyncQuiz q = QuizOf(u, id);
                var rec = new JObject { ["score"] = Num(e["score"]), ["total"] = Num(e["total"]), ["doneAt"] = ts };
                q.Last = rec;
                if (q.Best == null || Num(q.Best["score"]) < Num(rec["score"])) q.Best = rec;
                break;
            }
            case "set":
            {
                SyncItem it = ItemOf(u, id);
                it.Sets++;
                if (Flag(e["passed"])) { it.Passed = true; it.PassedAt = Earlier(it.PassedAt, ts); }
                if (Flag(e["done"]) || Flag(e["passed"])) { it.Done = true; it.DoneAt = Earlier(it.DoneAt, ts); }
                break;
            }
            case "snap":
                if (e["items"] is JObject items)
                    foreach (var p in items.Properties())
                    {
                        if (!(p.Value is JObject s)) continue;
                        SyncItem it = ItemOf(u, p.Name);
                        if (Flag(s["done"])) { it.Done = true; it.DoneAt = Earlier(it.DoneAt, Num(s["doneAt"])); }
                        if (Flag(s["passed"])) { it.Passed = true; it.PassedAt = Earlier(it.PassedAt, Num(s["passedAt"])); }
                        it.Sets = (int)Math.Max(it.Sets, Num(s["sets"]));
                    }
                if (e["quiz"] is JObject quiz)
                    foreach (var p in quiz.Properties())
                        if (p.Value is JObject s)
                            QuizOf(u, p.Name).Snap = new JObject { ["score"] = Num(s["score"]), ["total"] = Num(s["total"]), ["doneAt"] = Num(s["doneAt"]) };
                break;
        }
        return true;
    }

    static bool ApplyShot(SyncUser u, JObject e)
    {
        string sid = Str(e, "sid");
        if (u.Shots.ContainsKey(sid)) return false;
        u.Shots[sid] = e;
        return true;
    }

    static JObject StateOf(SyncUser u)
    {
        var items = new JObject();
        foreach (var kv in u.Items)
        {
            var o = new JObject { ["done"] = kv.Value.Done, ["passed"] = kv.Value.Passed, ["sets"] = kv.Value.Sets };
            if (kv.Value.DoneAt > 0) o["doneAt"] = kv.Value.DoneAt;
            if (kv.Value.PassedAt > 0) o["passedAt"] = kv.Value.PassedAt;
            items[kv.Key] = o;
        }
        var quiz = new JObject();
        foreach (var kv in u.Quiz)
        {
            var o = new JObject();
            if (kv.Value.Last != null) o["last"] = kv.Value.Last;
            if (kv.Value.Snap != null) o["snap"] = kv.Value.Snap;
            if (kv.Value.Best != null) o["best"] = kv.Value.Best;
            quiz[kv.Key] = o;
        }
        return new JObject { ["items"] = items, ["quiz"] = quiz };
    }
}
