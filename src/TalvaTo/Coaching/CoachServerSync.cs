/*
 * Lesson events and shot records are queued per signed-in account in JSON-lines files under the
 * persistent data path, and a hidden, scene-surviving MonoBehaviour sends them to the server on a
 * one-second real-time tick. The static entry points build each line through CoachSyncPayload,
 * append it to the matching Outbox and push the debounced flush time forward. The loop re-reads
 * the Firebase user every five seconds and binds local lesson progress to that account. On the
 * first sendable tick for a uid it flushes both queues, then fetches the server's lesson state and
 * merges it. Each queue keeps its own backoff, batch cap and daily pause, and requests carry a
 * Firebase ID token with one retry on 401.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Firebase.Auth;
using HutongGames.PlayMaker;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace TalvaTo.Coaching {
    /// keep learning state (lesson + shots) with the account,
    /// so a reinstall or switching devices doesn't lose it.
    /// if it can't ever reach the server, everything stays local.
    public sealed class CoachServerSync : MonoBehaviour {
        const string Api = "https://sync.example";
        /// <summary>
        /// PlayerPrefs key naming the uid that local lesson progress belongs to; Bind compares it
        /// with the signed-in uid and then rewrites it.
        /// </summary>
        const string PrefOwner = "Lesson_owner";
        const string PrefEditor = "CoachSyncEditor";
        /// <summary>
        /// Hard line cap per outbox, applied both when appending (Add) and when reading the file
        /// back (Load).
        /// </summary>
        const int MaxLines = 1000;
        /// <summary>
        /// Each enqueue moves the flush to 5 s later, so a burst of events goes out in one round
        /// instead of one request per event.
        /// </summary>
        const float DebounceSec = 5f;
        const float PeriodSec = 60f;
        /// <summary>
        /// Retry delays double from 60 s up to the 1800 s ceiling: 60, 120, 240, 480, 960, 1800,
        /// 1800, and so on.
        /// </summary>
        const float FirstBackoff = 60f;
        const float MaxBackoff = 1800f;
        /// <summary>
        /// The loop does nothing until this many seconds of unscaled time have passed since
        /// startup.
        /// </summary>
        const float FirstCheckAt = 8f;

        /// <summary>
        /// Created lazily by Ensure; the static entry points touch it only to move flushAt.
        /// </summary>
        static CoachServerSync inst;

        /// <summary>
        /// Refreshed by Loop every five seconds from FbUid; both are null while nobody is signed
        /// in.
        /// </summary>
        Firebase.Auth.FirebaseUser user;
        string uid;
        /// <summary>
        /// Each of these three records the uid for which Bind, the first flush and the restore have
        /// already run, so a change of account makes them differ and restarts that sequence.
        /// </summary>
        string boundUid;
        string restoredUid;
        string flushedUid;
        float periodicAt;
        float nextUserCheck;
        float nextRestoreAt;
        float restoreBackoff;
        /// <summary>
        /// MaxValue means no debounced flush is pending; only the 60 s periodic flush can then
        /// trigger a send.
        /// </summary>
        float flushAt = float.MaxValue;

        // one outbox per file (lesson events and shots, per user).
        static readonly Dictionary<string, Outbox> boxes = new Dictionary<string, Outbox>();

        // lessons: an event log (watch, quiz, sets, snap). shots: an append-only
        // log of shots, batch-sent.
        sealed class Outbox {
            public string Path;
            public string Uid;
            public bool Shots;
            /// <summary>
            /// JSON property name under which BatchBody wraps the lines.
            /// </summary>
            public string Key;
            public string Endpoint;
            public readonly List<string> Lines = new List<string>();
            /// <summary>
            /// Unscaled time before which Drain will not send from this queue; set by BackOff and
            /// reset to 0 on success.
            /// </summary>
            public float NextAt;
            public float Backoff;
            /// <summary>
            /// Batch size limit: a 413 halves it to half the failed batch, and each accepted batch
            /// doubles it back, capped at 50 (for example 50 → 25 → 50).
            /// </summary>
            public int Cap = 50;
            /// <summary>
            /// Counts consecutive accepted rounds in which the server asked for lines to be
            /// replayed; past 5 the queue backs off instead of retrying quickly.
            /// </summary>
            public int LaterCount;
            /// <summary>
            /// UTC instant before which the queue stays silent after the server reports the daily
            /// log full.
            /// </summary>
            public DateTime PauseUntil = DateTime.MinValue;

            /// appends a line. over the cap drops from the top, but a
            /// leading snap line is never shed.
            public void Add(string line) {
                // Normally only the new line is appended to the file; when trimming happens the
                // whole file is rewritten through Save, because its top lines have changed.
                Lines.Add(line);
                if (Lines.Count > MaxLines) {
                    while (Lines.Count > MaxLines) {
                        Lines.RemoveAt(Lines.Count > 1 && Lines[0].IndexOf("\"t\":\"snap\"", StringComparison.Ordinal) >= 0 ? 1 : 0);
                    }
                    Save();
                    return;
                }
                try { File.AppendAllText(Path, line + "\n", new UTF8Encoding(false)); } catch (Exception e) { Warn("write", e); }
            }

            /// <summary>
            /// Writes to a .tmp file first and copies it over the real one, so a failed write
            /// leaves the previous file intact; an empty list leaves an empty file.
            /// </summary>
            public void Save() {
                try {
                    string tmp = Path + ".tmp";
                    File.WriteAllText(tmp, Lines.Count > 0 ? string.Join("\n", Lines.ToArray()) + "\n" : "", new UTF8Encoding(false));
                    File.Copy(tmp, Path, true);
                    File.Delete(tmp);
                } catch (Exception e) { Warn("save", e); }
            }

            /// <summary>
            /// Fills Lines from disk; the file is appended to, not replaced, so it is called once,
            /// when Box first creates the queue.
            /// </summary>
            public void Load() {
                try {
                    if (!File.Exists(Path)) {
                        return;
                    }
                    foreach (string raw in File.ReadAllLines(Path, Encoding.UTF8)) {
                        string l = raw.Trim();
                        // Only trimmed lines that start with '{', end with '}' and are longer than
                        // two characters are kept; blank or torn lines are skipped.
                        if (l.Length > 2 && l[0] == '{' && l[l.Length - 1] == '}') {
                            Lines.Add(l);
                        }
                    }
                    if (Lines.Count > MaxLines) {
                        // Keeps the newest MaxLines lines; unlike Add, this trim does not protect
                        // a leading snap line.
                        Lines.RemoveRange(0, Lines.Count - MaxLines);
                    }
                } catch (Exception e) { Warn("read", e); }
            }
        }

        /// <summary>
        /// Code 0 with Net set marks a token or connection failure; Send overwrites all three
        /// fields on each attempt.
        /// </summary>
        sealed class Resp {
            public int Code;
            public bool Net;
            public string Text = "";
        }

        // ---------- public entries ----------

        public static void LessonWatch(string id) {
            // Each entry point catches and logs its own exceptions, so callers never see a sync
            // failure; Begin returns false while the coach preview is off.
            try { if (!Begin()) return; Enqueue(false, CoachSyncPayload.LessonWatch(id, NewId(), Now())); } catch (Exception e) { Warn("LessonWatch", e); }
        }

        public static void LessonQuiz(int stage, int score, int total) {
            try { if (!Begin()) return; Enqueue(false, CoachSyncPayload.LessonQuiz(stage, score, total, NewId(), Now())); } catch (Exception e) { Warn("LessonQuiz", e); }
        }

        public static void LessonSet(string id, int n, int ok, int skip, bool passed, bool done, float bestDistM, string club) {
            try { if (!Begin()) return; Enqueue(false, CoachSyncPayload.LessonSet(id, n, ok, skip, passed, done, bestDistM, club, NewId(), Now())); } catch (Exception e) { Warn("LessonSet", e); }
        }

        public static void CoachShot(CoachResult r, ShotInput s, string club, string lessonId) {
            try {
                // A null result or a putter shot is never queued.
                if (r == null || s.IsPutter || !Begin()) return;
                // The date field uses the local calendar day, while the timestamp from Now is UTC
                // Unix seconds.
                Enqueue(true, CoachSyncPayload.Shot(r, s.IsPutter, club, lessonId, NewId(), DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), Now()));
            } catch (Exception e) { Warn("CoachShot", e); }
        }

        // only while the coach preview is on.
        static bool CanEnqueue { get { return CoachPreview.IsOn; } }
        // the remote switch turns all network off. shots & lessons
        // then just pile up locally (up to the cap) until it's turned on again.
        static bool CanSend { get { return CanEnqueue && !CoachRemoteSwitch.SyncOff; } }

        /// <summary>
        /// Runs after the first scene load; if the preview is off then, the instance is created
        /// later by Begin on the first enqueue made while the preview is on.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap() {
            if (CanEnqueue) {
                Ensure();
            }
        }

        static bool Begin() {
            if (!CanEnqueue) {
                return false;
            }
            Ensure();
            return true;
        }

        static void Ensure() {
            if (inst != null) {
                return;
            }
            // Hidden and kept across scene loads, so the coroutine started in Awake lives for the
            // rest of the process.
            GameObject go = new GameObject("CoachServerSync") { hideFlags = HideFlags.HideInHierarchy };
            DontDestroyOnLoad(go);
            inst = go.AddComponent<CoachServerSync>();
        }

        void Awake() {
            StartCoroutine(Loop());
        }

        // ---------- uid & outbox files ----------

        static string SafeUid(string uid) {
            // Keeps only ASCII letters, digits, '_' and '-' so the uid can be embedded in a file
            // name; "ab/c.d" becomes "abcd", and null or a fully stripped uid gives "" so Box
            // returns null.
            StringBuilder b = new StringBuilder();
            string u = uid ?? "";
            for (int i = 0; i < u.Length; i++) {
                char c = u[i];
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '-') {
                    b.Append(c);
                }
            }
            return b.ToString();
        }

        static Outbox Box(bool shots, string uid) {
            string safe = SafeUid(uid);
            if (safe.Length == 0) {
                return null;
            }
            // For example, shots for uid "abc" go to coachsync_shot_abc.jsonl.
            string path = Path.Combine(SgPaths.PersistentDataPath, "coachsync_" + (shots ? "shot" : "lesson") + "_" + safe + ".jsonl");
            Outbox q;
            if (!boxes.TryGetValue(path, out q)) {
                q = new Outbox { Path = path, Uid = uid, Shots = shots, Key = shots ? "shots" : "events", Endpoint = shots ? "/PutCoach" : "/PutLesson" };
                q.Load();
                boxes[path] = q;
            }
            return q;
        }

        /// Firebase's uid while signed in, else the one stored in PlayerPrefs.
        static string EnqueueUid() {
            Firebase.Auth.FirebaseUser u;
            string fb = FbUid(out u);
            if (fb != null) {
                return fb;
            }
            // Falls back to the PlayerPrefs "uid" when Firebase has no user; a stored value of two
            // characters or fewer counts as none and the event is dropped.
            string js = PlayerPrefs.GetString("uid", "");
            return js.Length > 2 ? js : null;
        }

        static void Enqueue(bool shots, string line) {
            if (line == null) {
                return;
            }
            string uid = EnqueueUid();
            if (uid == null) {
                return;
            }
            Outbox q = Box(shots, uid);
            if (q == null) {
                return;
            }
            // Every enqueue resets the debounce, so a steady stream keeps postponing flushAt, but
            // the periodic flush in Loop still fires every 60 s.
            q.Add(line);
            if (inst != null) {
                inst.flushAt = Time.unscaledTime + DebounceSec;
            }
        }

        /// <summary>
        /// Returns null on no auth instance, no user, an empty id or any exception; u is set only
        /// when a uid is returned.
        /// </summary>
        static string FbUid(out Firebase.Auth.FirebaseUser u) {
            u = null;
            try {
                Firebase.Auth.FirebaseAuth auth = Firebase.Auth.FirebaseAuth.DefaultInstance;
                Firebase.Auth.FirebaseUser cur = auth != null ? auth.CurrentUser : null;
                if (cur == null) {
                    return null;
                }
                string uid = cur.UserId;
                if (string.IsNullOrEmpty(uid)) {
                    return null;
                }
                u = cur;
                return uid;
            } catch (Exception) {
                u = null;
                return null;
            }
        }

        // ---------- tick loop ----------

        IEnumerator Loop() {
            // A real-time one-second wait, so the tick is unaffected by Time.timeScale.
            WaitForSecondsRealtime wait = new WaitForSecondsRealtime(1f);
            while (true) {
                yield return wait;
                float now = Time.unscaledTime;
                if (now < FirstCheckAt) {
                    continue;
                }

                if (CanEnqueue) {
                    if (now >= nextUserCheck) {
                        nextUserCheck = now + 5f;
                        uid = FbUid(out user);
                    }

                    if (uid == null) {
                        continue; // not signed in → previous behavior, as-is
                    }

                    if (user == null) {
                        continue;
                    }

                    if (boundUid != uid) {
                        // A Bind failure still marks the uid bound, so the loop does not retry
                        // Bind on every tick.
                        try { Bind(uid); } catch (Exception e) { Warn("Bind", e); boundUid = uid; }
                        continue;
                    }

                    // With the remote switch off, the loop only tracks the user and binds; queued
                    // lines stay on disk.
                    if (CanSend) {
                        if (restoredUid != uid) {
                            if (flushedUid != uid) { // first after a reinstall: the log goes up before anything comes down
                                // flushedUid is set before the flush, so the restore on the next
                                // tick runs whether or not the flush succeeded.
                                flushedUid = uid;
                                periodicAt = now + PeriodSec;
                                flushAt = float.MaxValue;
                                yield return StartCoroutine(FlushAll(user, uid));
                                continue; // → a later tick's Restore
                            }
                            // nextRestoreAt starts at 0; after a failed restore, regular flushes
                            // below keep running until the backoff expires.
                            if (now >= nextRestoreAt) {
                                yield return StartCoroutine(Restore(user, uid));
                                continue;
                            }
                        }

                        if (now >= flushAt || now >= periodicAt) {
                            periodicAt = now + PeriodSec;
                            flushAt = float.MaxValue;
                            yield return StartCoroutine(FlushAll(user, uid));
                        }
                    }
                }
            }
        }

        // ---------- restore ----------

        void Bind(string forUid) {
            // Runs once per uid per process; on a normal restart the stored owner already equals
            // the uid, so only the migration call and the PlayerPrefs write happen.
            LessonProgress.MigrateCurriculum();
            string owner = PlayerPrefs.GetString(PrefOwner, "");
            if (owner.Length == 0) {
                if (LessonProgress.HasAny()) {
                    EnqueueSnap(forUid); // guest progress carried to a first account
                }
            } else if (owner != forUid) {
                LessonProgress.ClearAll(); // another account's progress never shows
            }
            PlayerPrefs.SetString(PrefOwner, forUid);
            PlayerPrefs.Save();
            boundUid = forUid;
        }

        /// one snap line carries the whole lesson progress.
        /// time stamps come from the locally saved progress.
        static void EnqueueSnap(string forUid) {
            // Walks the course order and records a lesson only when it is done or has sets, and a
            // quiz only when its stored total is above zero.
            List<SnapItem> items = new List<SnapItem>();
            List<SnapQuiz> quiz = new List<SnapQuiz>();
            foreach (string id in LessonCourse.Order) {
                bool passed = LessonProgress.Passed(id);
                bool done = LessonProgress.Done(id) || passed; // lesson passed ⇒ done
                int sets = LessonProgress.Sets(id);
                if (done || sets > 0) {
                    items.Add(new SnapItem {
                        Id = id,
                        Done = done,
                        Passed = passed,
                        Sets = sets,
                        DoneAt = Epoch(LessonProgress.DoneAtText(id)),
                        PassedAt = Epoch(LessonProgress.PassedAtText(id))
                    });
                }
                if (LessonCourse.IsQuiz(id)) {
                    int total = LessonProgress.QuizTotal(LessonCourse.QuizStage(id));
                    if (total > 0) {
                        quiz.Add(new SnapQuiz {
                            Id = id,
                            Score = LessonProgress.QuizScore(LessonCourse.QuizStage(id)),
                            Total = total,
                            DoneAt = Epoch(LessonProgress.DoneAtText(id))
                        });
                    }
                }
            }
            // The snap is not debounced; it goes out in the first flush Loop runs right after
            // Bind.
            string line = CoachSyncPayload.Snap(items, quiz, NewId(), Now() - 1); // the snap rides before later events
            if (line == null) {
                return;
            }
            Outbox q = Box(false, forUid);
            if (q == null) {
                return;
            }
            q.Lines.Clear(); // a carry-over overwrites a stale old-account queue
            q.Lines.Add(line);
            q.Save();
        }

        /// <summary>
        /// Empty or unparsable text gives 0, and times before 1970 are clamped to 0.
        /// </summary>
        static long Epoch(string iso) {
            DateTimeOffset d;
            return !string.IsNullOrEmpty(iso) && DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d)
                ? Math.Max(0, d.ToUnixTimeSeconds())
                : 0;
        }

        IEnumerator Restore(Firebase.Auth.FirebaseUser u, string forUid) {
            Resp r = new Resp();
            // A GET with no body; the answer lands in r when the coroutine finishes.
            yield return StartCoroutine(Send(u, "GET", "/GetLesson", null, r));
            if (!SameUser(forUid)) {
                yield break; // a response that arrived late after a sign-out is dropped
            }
            if (!CanSend) {
                yield break; // sync switched off meanwhile
            }
            JObject j = null;
            if (r.Code == 200) {
                try { j = JObject.Parse(r.Text); } catch (Exception) { }
            }
            // Success needs HTTP 200, parseable JSON and ok set to true; a missing state object
            // still counts as restored.
            if (j != null && B(j["ok"])) {
                try {
                    JObject state = j["state"] as JObject;
                    if (state != null) {
                        MergeState(state);
                    }
                } catch (Exception e) {
                    Warn("Merge", e);
                }
                // Set even if merging threw, so the restore is not repeated for this uid in this
                // process.
                restoredUid = forUid;
                restoreBackoff = 0f;
                yield break;
            }
            // any other answer or a network error: one retry cadence.
            restoreBackoff = restoreBackoff <= 0 ? FirstBackoff : Math.Min(MaxBackoff, restoreBackoff * 2f);
            nextRestoreAt = Time.unscaledTime + restoreBackoff;
            // Network failures and 401s are not logged, since they are expected while offline or
            // signed out.
            if (!r.Net && r.Code != 401) {
                Warn("GetLesson " + r.Code, null);
            }
        }

        /// <summary>
        /// Builds one ServerItem per course lesson that has item or quiz data on the server; ids
        /// not in LessonCourse.Order are ignored.
        /// </summary>
        static void MergeState(JObject state) {
            List<LessonProgress.ServerItem> items = new List<LessonProgress.ServerItem>();
            JObject itemsObj = state["items"] as JObject;
            JObject quizObj = state["quiz"] as JObject;
            foreach (string id in LessonCourse.Order) {
                JObject it = itemsObj != null ? itemsObj[id] as JObject : null;
                JObject qz = null;
                if (quizObj != null && LessonCourse.IsQuiz(id)) {
                    JObject q = quizObj[id] as JObject;
                    if (q != null) {
                        qz = (q["last"] as JObject) ?? (q["snap"] as JObject) ?? (q["best"] as JObject); // last for the bar, snap by itself, best from older rows
                    }
                }
                if (it == null && qz == null) {
                    continue;
                }
                LessonProgress.ServerItem si = new LessonProgress.ServerItem { Id = id };
                if (it != null) {
                    si.Done = B(it["done"]);
                    si.DoneAt = L(it["doneAt"]);
                    si.Passed = B(it["passed"]);
                    si.PassedAt = L(it["passedAt"]);
                    // Missing fields read as false or 0 through B and L, and sets are clamped to
                    // 100000 before the int cast.
                    si.Sets = (int)Math.Min(L(it["sets"]), 100000);
                }
                if (qz != null) {
                    si.QuizScore = (int)L(qz["score"]);
                    si.QuizTotal = (int)L(qz["total"]);
                }
                items.Add(si);
            }
            LessonProgress.MergeFromServer(items);
        }

        static bool B(JToken t) {
            // True only for a JSON boolean true; the string "true" or the number 1 give false.
            return t != null && t.Type == JTokenType.Boolean && (bool)t;
        }

        static long L(JToken t) {
            // Accepts integer and float tokens only; anything else, or a failed conversion, gives
            // 0.
            if (t == null || (t.Type != JTokenType.Integer && t.Type != JTokenType.Float)) {
                return 0;
            }
            try {
                return (long)t;
            } catch (Exception) {
                return 0;
            }
        }

        static bool SameUser(string forUid) {
            Firebase.Auth.FirebaseUser u;
            string cur = FbUid(out u);
            // False once signed out or after switching accounts, which lets in-flight coroutines
            // drop their work.
            return cur != null && cur == forUid;
        }

        // ---------- flush ----------

        IEnumerator FlushAll(Firebase.Auth.FirebaseUser u, string forUid) {
            // Pass 0 drains the lesson queue and pass 1 the shot queue, so lesson events,
            // including a snap, go first.
            for (int i = 0; i < 2; i++) {
                Outbox q = null;
                try { q = Box(i == 1, forUid); } catch (Exception e) { Warn("Box", e); } // shot pass still runs if the lesson file fails
                if (q != null && q.Lines.Count > 0) {
                    yield return StartCoroutine(Drain(q, u, forUid));
                }
            }
        }

        // only 200 removes lines. ok:false = validation refusal (retrying
        // won't change it). over:true = today's event log is full →
        // nothing more is sent before the next UTC day.
        IEnumerator Drain(Outbox q, Firebase.Auth.FirebaseUser u, string forUid) {
            // At most 40 batches per call; each iteration rechecks backoff, daily pause,
            // reachability, user and switch before sending.
            for (int guard = 0; guard < 40; guard++) {
                if (q.Lines.Count == 0) {
                    yield break;
                }
                if (Time.unscaledTime < q.NextAt) {
                    yield break;
                }
                if (DateTime.UtcNow < q.PauseUntil) {
                    yield break;
                }
                if (Application.internetReachability == NetworkReachability.NotReachable) {
                    yield break;
                }
                if (!SameUser(forUid)) {
                    yield break;
                }
                if (!CanSend) {
                    yield break;
                }

                // Both ChooseBatch's count and the queue's current cap limit the batch size.
                int take = Math.Min(CoachSyncPayload.ChooseBatch(q.Lines, q.Shots), q.Cap);
                if (take <= 0) {
                    q.Lines.RemoveAt(0); // whole line over the size cap → drop it
                    q.Save();
                    continue;
                }

                // GetRange copies the lines, so the batch still lists exactly what was sent after
                // Lines changes.
                List<string> batch = q.Lines.GetRange(0, take);
                string body = CoachSyncPayload.BatchBody(batch, q.Key, MetaJson());
                Resp r = new Resp();
                yield return StartCoroutine(Send(u, "POST", q.Endpoint, body, r));

                if (!Apply(q, batch, r)) {
                    yield break;
                }
            }
        }

        // false = stop this round (error or paused)
        bool Apply(Outbox q, List<string> batch, Resp r) {
            if (r.Code == 200) {
                JObject j = null;
                try { j = JObject.Parse(r.Text); } catch (Exception) { }
                if (j != null && B(j["ok"])) {
                    // The over flag is honored as either true or a positive number; e.g. a reply
                    // at 23:10 UTC pauses the queue until 00:01 UTC the next day.
                    if (B(j["over"]) || L(j["over"]) > 0) { // daily event log full → hold until just after UTC midnight
                        q.PauseUntil = DateTime.UtcNow.Date.AddDays(1).AddMinutes(1);
                        q.LaterCount = 0;
                        return false;
                    }
                    HashSet<string> keepSids = null; // sids the server wants replayed
                    JArray later = j["laterIds"] as JArray;
                    if (later != null && later.Count > 0) {
                        keepSids = new HashSet<string>();
                        foreach (JToken t in later) {
                            if (t != null && t.Type == JTokenType.String) {
                                keepSids.Add((string)t);
                            }
                        }
                    }
                    q.Backoff = 0;
                    q.NextAt = 0;
                    // Each accepted batch doubles the cap again, up to 50, after a 413 had lowered
                    // it.
                    q.Cap = Math.Min(50, q.Cap * 2);
                    Remove(q, batch, keepSids);
                    // kept lines are replayed soon; after more than a few
                    // rounds in a row the queue backs off instead.
                    if (keepSids != null && keepSids.Count > 0) {
                        if (++q.LaterCount > 5) {
                            BackOff(q);
                        } else {
                            // Lines the server wants replayed go out again within about 5 s rather
                            // than waiting for the 60 s period.
                            flushAt = Math.Min(flushAt, Time.unscaledTime + DebounceSec);
                        }
                        return false;
                    }
                    q.LaterCount = 0;
                    return true;
                }
                BackOff(q); // 200 with ok:false — a deployment/proxy answer, not a rejection
                Warn("response " + r.Text, null);
                return false;
            }

            // Returning true lets Drain move on to the next batch after dropping this one.
            if (r.Code == 400) {
                // required keys, bad date, size — never mind why, it won't improve by retrying
                Remove(q, batch);
                Warn("400 dropped " + batch.Count, null);
                return true;
            }

            if (r.Code == 413) {
                // Example: a rejected 50-line batch sets the cap to 25, and a rejected single line
                // keeps it at 1; the queue also backs off.
                q.Cap = Math.Max(1, batch.Count / 2); // body too large → halve the batch
            }
            BackOff(q);
            if (!r.Net && r.Code != 401) {
                Warn("HTTP " + r.Code, null);
            }
            return false;
        }

        /// <summary>
        /// Each queue keeps its own schedule, so the lesson queue can be backing off while shots
        /// still send.
        /// </summary>
        static void BackOff(Outbox q) {
            q.Backoff = q.Backoff <= 0 ? FirstBackoff : Math.Min(MaxBackoff, q.Backoff * 2f);
            q.NextAt = Time.unscaledTime + q.Backoff;
        }

        /// drops the sent lines, except those whose sid the server
        /// asked to keep.
        static void Remove(Outbox q, List<string> batch, HashSet<string> keepSids = null) {
            // Removal matches by line text, so an identical line elsewhere in the queue is removed
            // too; without keepSids every batch line goes, and a line whose sid can't be read is
            // always removed.
            HashSet<string> sent = new HashSet<string>();
            foreach (string l in batch) {
                string sid = keepSids != null ? CoachSyncPayload.SidOf(l) : null;
                if (sid == null || !keepSids.Contains(sid)) { // kept = the server wants a replay
                    sent.Add(l);
                }
            }
            q.Lines.RemoveAll(l => sent.Contains(l));
            q.Save();
        }

        // ---------- shared ----------

        static string MetaJson() {
            // Handedness is "L" only when the PlayMaker global bool "Hand" exists and is false;
            // otherwise "R".
            string hand = "R";
            PlayMakerGlobals g = PlayMakerGlobals.Instance;
            FsmBool h = g != null ? g.Variables.FindFsmBool("Hand") : null;
            if (h != null && !h.Value) {
                hand = "L";
            }
            return CoachSyncPayload.Meta(Plat(), Application.version, hand, DistanceUnits.IsYard ? "yd" : "m");
        }

        /// <summary>
        /// Platforms not listed, for example a Linux player, report an empty string.
        /// </summary>
        static string Plat() {
            switch (Application.platform) {
                case RuntimePlatform.Android:
                    return "android";
                case RuntimePlatform.IPhonePlayer:
                    return "ios";
                case RuntimePlatform.WindowsPlayer:
                    return "windows";
                case RuntimePlatform.OSXPlayer:
                    return "mac";
                case RuntimePlatform.WindowsEditor:
                case RuntimePlatform.OSXEditor:
                case RuntimePlatform.LinuxEditor:
                    return "editor";
                default:
                    return "";
            }
        }

        // fresh token; a 401 gets one retry with a force-refreshed token.
        IEnumerator Send(Firebase.Auth.FirebaseUser u, string method, string path, string body, Resp r) {
            for (int attempt = 0; attempt < 2; attempt++) {
                Task<string> task = null;
                try {
                    // Attempt 0 asks for the cached token and attempt 1 forces a refresh.
                    task = u.TokenAsync(attempt > 0);
                } catch (Exception) {
                }
                if (task == null) {
                    r.Code = 0;
                    r.Net = true;
                    break;
                }
                // A token that isn't ready within 20 s of real time is treated as a network
                // failure with code 0.
                float tokenUntil = Time.unscaledTime + 20f;
                while (!task.IsCompleted && Time.unscaledTime < tokenUntil) {
                    yield return null;
                }
                string idToken = task.IsCompleted && !task.IsFaulted && !task.IsCanceled ? task.Result : null;
                if (string.IsNullOrEmpty(idToken)) {
                    r.Code = 0;
                    r.Net = true;
                    break;
                }

                using (UnityWebRequest req = new UnityWebRequest(Api + path, method)) {
                    if (body != null) {
                        req.uploadHandler = new UploadHandlerRaw(new UTF8Encoding(false).GetBytes(body));
                    }
                    req.downloadHandler = new DownloadHandlerBuffer();
                    req.SetRequestHeader("Content-Type", "application/json");
                    req.SetRequestHeader("Authorization", "Bearer " + idToken);
                    // Request timeout in seconds; a timeout counts as a network failure here.
                    req.timeout = 15;
                    yield return req.SendWebRequest();
                    r.Code = (int)req.responseCode;
                    r.Text = req.downloadHandler != null ? req.downloadHandler.text : "";
                    // A connection error or a zero status code marks the result as a network
                    // failure, which callers don't log.
                    r.Net = r.Code == 0 || req.result == UnityWebRequest.Result.ConnectionError;
                }
                // Only a 401 leads to the second, refreshed-token attempt; every other answer ends
                // the loop.
                if (r.Code != 401) {
                    break;
                }
                task = null;
            }
        }

        static string NewId() {
            // 32 hexadecimal digits with no hyphens, used as the event id.
            return Guid.NewGuid().ToString("N");
        }

        static long Now() {
            // Whole seconds since the Unix epoch in UTC; EnqueueSnap subtracts one from it.
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        static void Warn(string what, Exception e = null) {
            // Logs only the exception message, not the stack trace.
            Debug.LogWarning("[CoachSync] " + what + (e != null ? ": " + e.Message : ""));
        }
    }

    // ---- lesson & quiz snapshot (restore of a wiped install) ----

    public sealed class SnapItem {
        /// <summary>
        /// Filled by EnqueueSnap from local progress; the times are Unix seconds, 0 when unknown.
        /// </summary>
        public string Id;
        public bool Done, Passed;
        public long DoneAt, PassedAt;
        public int Sets;
    }

    public sealed class SnapQuiz {
        /// <summary>
        /// Score and total come from the quiz's stage; only quizzes with a total above zero are
        /// recorded.
        /// </summary>
        public string Id;
        public int Score, Total;
        public long DoneAt;
    }
}
