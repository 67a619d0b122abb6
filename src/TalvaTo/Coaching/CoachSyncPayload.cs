/*
 * Builds compact JSON text lines for lesson events (watch, quiz, set, snapshot) and coach-shot
 * events, then wraps a chosen run of those lines into one batch body with a meta object. Each
 * event builder can return null when its input has nothing worth sending, and BatchBody appends
 * lines exactly as given, so nulls need dropping before batching. ChooseBatch decides how many
 * leading queued lines fit one body, reading the day back out of shot lines through DayOf. Text
 * passes through Q for escaping and numbers go through the invariant culture, so the output does
 * not depend on the device locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TalvaTo.Coaching
{
    /// <summary>
    /// Pure payload builders for the coach-sync uploads (lessons and coach shots).
    /// Kept free of MonoBehaviour and Unity so the wire format can be tested on its own.
    ///
    /// Wire format:
    /// - lessons entry: {eid, t:"watch", id, ts} | {eid, t:"quiz", id:"Q0|Q1|Q2", score, total, ts}
    ///   | {eid, t:"set", id, n, ok, skip, passed, done, bestDistM?, club?, ts}
    ///   | {eid, t:"snap", ts, items:{id:{done,doneAt?,passed,passedAt?,sets}}, quiz:{id:{score,total,doneAt?}}}
    /// - batch body: {key:[entries], meta:{plat?,app?,hand?,unit?}}
    /// - shots entry: {sid, day, ts, club, g?(item -&gt; grade name), d?(item -&gt;
    ///   direction name), pick?{item,grade,dir?,step?,beginner?}, lesson?}
    /// </summary>
    public static class CoachSyncPayload
    {
        /// <summary>
        /// Invariant culture keeps numbers in plain digits with a dot decimal separator, whatever
        /// the device's regional settings.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // Batch limits: entries per batch, distinct shot days per batch and the ~60KB body cap.
        public const int MaxBatch = 50;
        public const int MaxDays = 7;
        public const int MaxBytes = 60000;
        /// <summary>
        /// Upper bound for the n and skip counters in LessonSet.
        /// </summary>
        const int MaxCount = 100;

        // ---- item lines ----------------------------------------------------

        public static string LessonWatch(string id, string eid, long ts)
        {
            // An empty or null id yields no line at all, not an entry with an empty id.
            if (string.IsNullOrEmpty(id)) return null;
            return "{\"eid\":" + Q(eid) + ",\"t\":\"watch\",\"id\":" + Q(id)
                 + ",\"ts\":" + I(ts) + "}";
        }

        public static string LessonQuiz(int stage, int score, int total, string eid, long ts)
        {
            // Stage picks the id Q0, Q1 or Q2. Total is capped at MaxBatch and score is pulled
            // into 0..total, so stage 1, score 7, total 5 gives id "Q1", score 5, total 5.
            if (stage < 0 || stage > 2 || total < 1) return null;
            total = Math.Min(total, MaxBatch);
            score = Math.Max(0, Math.Min(score, total));
            return "{\"eid\":" + Q(eid) + ",\"t\":\"quiz\",\"id\":\"Q" + I(stage)
                 + "\",\"score\":" + I(score) + ",\"total\":" + I(total) + ",\"ts\":" + I(ts) + "}";
        }

        public static string LessonSet(string id, int n, int ok, int skip, bool passed, bool done,
            float bestDistM, string club, string eid, long ts)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // n is clamped first so ok is bounded by the clamped n. With n=150 and ok=120, both
            // end up 100. skip is clamped on its own to 0..100.
            n = Clamp(n, 0, MaxCount);
            ok = Clamp(ok, 0, n);
            skip = Clamp(skip, 0, MaxCount);
            var sb = new StringBuilder(160);
            sb.Append("{\"eid\":").Append(Q(eid)).Append(",\"t\":\"set\",\"id\":").Append(Q(id));
            sb.Append(",\"n\":").Append(I(n)).Append(",\"ok\":").Append(I(ok))
              .Append(",\"skip\":").Append(I(skip));
            sb.Append(",\"passed\":").Append(passed ? "true" : "false")
              .Append(",\"done\":").Append(done ? "true" : "false");
            sb.Append(",\"ts\":").Append(I(ts));
            // bestDistM is optional: NaN, infinity or a negative value leaves the field out, so a
            // negative number can mean no distance. F writes at most two decimals, e.g. 150f gives
            // "150" and 12.5f gives "12.5".
            if (!float.IsNaN(bestDistM) && !float.IsInfinity(bestDistM) && bestDistM >= 0f)
                sb.Append(",\"bestDistM\":").Append(F(bestDistM));
            // The club field is left out only for null. An empty or unparsable club is still
            // written, as "0".
            if (club != null)
                sb.Append(",\"club\":").Append(Q(NormClub(club)));
            sb.Append('}');
            return sb.ToString();
        }

        // ---- snapshot (idempotent state upsert) ----------------------------

        /// <summary>Build a lessons snapshot event from the local mirror.
        /// Items with neither done nor passed and zero sets are omitted; returns
        /// null when nothing at all is worth saying.</summary>
        public static string Snap(IList<SnapItem> items, IList<SnapQuiz> quiz, string eid, long ts)
        {
            // Items and quiz entries go into separate builders, and their counters decide comma
            // placement and whether anything was written.
            var ib = new StringBuilder();
            int ni = 0;
            if (items != null)
                foreach (var it in items)
                {
                    if (it == null || string.IsNullOrEmpty(it.Id)) continue;
                    // A passed item is reported as done even when its Done flag is false. doneAt
                    // is written only for done items with a positive time.
                    bool done = it.Done || it.Passed;
                    // Items that are neither done nor passed and have no sets are left out.
                    if (!done && it.Sets <= 0) continue;
                    // The post-increment puts a comma before every entry except the first.
                    if (ni++ > 0) ib.Append(',');
                    ib.Append(Q(it.Id)).Append(":{\"done\":").Append(done ? "true" : "false");
                    if (done && it.DoneAt > 0) ib.Append(",\"doneAt\":").Append(I(it.DoneAt));
                    ib.Append(",\"passed\":").Append(it.Passed ? "true" : "false");
                    if (it.Passed && it.PassedAt > 0) ib.Append(",\"passedAt\":").Append(I(it.PassedAt));
                    ib.Append(",\"sets\":").Append(I(Math.Max(0, it.Sets))).Append('}');
                }
            var qb = new StringBuilder();
            int nq = 0;
            if (quiz != null)
                foreach (var q in quiz)
                {
                    if (q == null || string.IsNullOrEmpty(q.Id)) continue;
                    // Quiz entries with an invalid score or total are dropped whole rather than
                    // clamped as in LessonQuiz.
                    if (q.Total < 1 || q.Score < 0 || q.Score > q.Total) continue;
                    if (nq++ > 0) qb.Append(',');
                    qb.Append(Q(q.Id)).Append(":{\"score\":").Append(I(q.Score))
                      .Append(",\"total\":").Append(I(q.Total));
                    if (q.DoneAt > 0) qb.Append(",\"doneAt\":").Append(I(q.DoneAt));
                    qb.Append('}');
                }
            // Null only when both maps are empty. Otherwise both objects are written even if one
            // is empty, e.g. "quiz":{}.
            if (ni == 0 && nq == 0) return null;
            return "{\"eid\":" + Q(eid) + ",\"t\":\"snap\",\"ts\":" + I(ts)
                 + ",\"items\":{" + ib + "},\"quiz\":{" + qb + "}}";
        }

        // ---- coach shot ----------------------------------------------------

        /// <summary>One picked shot as a coach-shots event. Allow-listed fields
        /// only. Returns null for putts and for results with nothing gradeable.
        /// g only lists items whose item and grade are set; d only those that
        /// also carry a direction.</summary>
        public static string Shot(CoachResult r, bool isPutter, string club, string lessonId,
            string sid, string day, long ts)
        {
            // Putts and events without a session id or day produce no line.
            if (r == null || isPutter || string.IsNullOrEmpty(sid) || string.IsNullOrEmpty(day)) return null;
            var g = new StringBuilder();
            var d = new StringBuilder();
            int ng = 0, nd = 0;
            foreach (ItemGrade gr in r.Grades)
            {
                var og = gr;
                // Entries with no item or no data are left out of g. d is filled only for entries
                // kept in g that also have a direction, so d's keys are a subset of g's.
                if (og.Item == CoachItem.None || og.Grade == CoachGrade.NoData) continue;
                string item = og.Item.ToString();
                if (ng++ > 0) g.Append(',');
                g.Append(Q(item)).Append(':').Append(Q(og.Grade.ToString()));
                if (og.Dir != CoachDir.None)
                {
                    if (nd++ > 0) d.Append(',');
                    d.Append(Q(item)).Append(':').Append(Q(og.Dir.ToString()));
                }
            }
            // The event is sent if at least one grade made it into g or the top-level result has
            // both an item and a grade.
            bool hasPick = r.Item != CoachItem.None && r.Grade != CoachGrade.NoData;
            if (ng == 0 && !hasPick) return null;
            var sb = new StringBuilder(320);
            sb.Append("{\"sid\":").Append(Q(sid)).Append(",\"day\":").Append(Q(day))
              .Append(",\"ts\":").Append(I(ts));
            // club is always present here, because NormClub turns null or invalid input into "0".
            sb.Append(",\"club\":").Append(Q(NormClub(club)));
            if (ng > 0) sb.Append(",\"g\":{").Append(g).Append('}');
            if (nd > 0) sb.Append(",\"d\":{").Append(d).Append('}');
            if (hasPick)
            {
                sb.Append(",\"pick\":{\"item\":").Append(Q(r.Item.ToString()))
                  .Append(",\"grade\":").Append(Q(r.Grade.ToString()));
                if (r.Dir != CoachDir.None) sb.Append(",\"dir\":").Append(Q(r.Dir.ToString()));
                // step is written only for a Face pick with FaceStep between 1 and 3. Other values
                // are silently left out.
                if (r.Item == CoachItem.Face && r.FaceStep >= 1 && r.FaceStep <= 3)
                    sb.Append(",\"step\":").Append(I(r.FaceStep));
                if (r.SuggestBeginner) sb.Append(",\"beginner\":true");
                sb.Append('}');
            }
            // lesson is attached only for ids starting with "p_", compared ordinally.
            if (lessonId != null && lessonId.StartsWith("p_", StringComparison.Ordinal))
                sb.Append(",\"lesson\":").Append(Q(lessonId));
            sb.Append('}');
            return sb.ToString();
        }

        // ---- envelope / batching -------------------------------------------

        public static string Meta(string plat, string app, string hand, string unit)
        {
            // Empty values are skipped by Field, so with all four empty the result is "{}".
            var sb = new StringBuilder(80);
            sb.Append('{');
            int n = 0;
            Field(sb, ref n, "plat", plat);
            Field(sb, ref n, "app", app);
            Field(sb, ref n, "hand", hand);
            Field(sb, ref n, "unit", unit);
            sb.Append('}');
            return sb.ToString();
        }

        public static string BatchBody(IList<string> items, string key, string metaJson)
        {
            var sb = new StringBuilder(256);
            // key is written without escaping, so it must already be valid JSON string content.
            sb.Append("{\"").Append(key).Append("\":[");
            for (int i = 0; i < items.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(items[i]);
            }
            // A null or empty metaJson becomes an empty object, so the meta field is always
            // present.
            sb.Append("],\"meta\":").Append(string.IsNullOrEmpty(metaJson) ? "{}" : metaJson).Append('}');
            return sb.ToString();
        }

        /// <summary>How many lines fit one POST: up to MaxBatch lines while the
        /// ~60KB byte cap holds and — for coach-shots — at most MaxDays distinct
        /// practice days.</summary>
        public static int ChooseBatch(IList<string> lines, bool shots)
        {
            // Takes a greedy prefix of lines, stopping at the first line that would break a limit,
            // rather than skipping ahead to smaller lines.
            int bytes = 0, count = 0;
            var days = shots ? new HashSet<string>() : null;
            for (; count < lines.Count && count < MaxBatch; count++)
            {
                string l = lines[count];
                // One extra byte per line is counted for the comma that joins it in BatchBody.
                int locBytes = Encoding.UTF8.GetByteCount(l) + 1;
                // The check runs before adding, so the returned lines stay within MaxBytes. If the
                // first line alone exceeds it, the result is 0.
                if (bytes + locBytes > MaxBytes) break;
                if (shots)
                {
                    // Lines without a readable day do not count toward MaxDays, and repeats of an
                    // already seen day cost nothing. The eighth distinct day ends the batch.
                    string d = DayOf(l);
                    if (d != null && !days.Contains(d))
                    {
                        if (days.Count >= MaxDays) break;
                        days.Add(d);
                    }
                }
                bytes += locBytes;
            }
            // The count covers lines[0] up to lines[count-1], the part the caller can pass to
            // BatchBody.
            return count;
        }

        public static string DayOf(string line) { return StringField(line, "day"); }
        public static string SidOf(string line) { return StringField(line, "sid"); }

        static string StringField(string line, string name)
        {
            // Matches only the compact "name":" form these builders write, with no space after the
            // colon. The first occurrence wins, and the value runs to the next double quote. It
            // returns null when the key or the closing quote is absent.
            string k = "\"" + name + "\":\"";
            int i = line.IndexOf(k, StringComparison.Ordinal);
            if (i < 0) return null;
            i += k.Length;
            int e = line.IndexOf('"', i);
            return e < 0 ? null : line.Substring(i, e - i);
        }

        /// <summary>Club bucket as a plain number from 0 to 15 ("0" for
        /// driver/absent); anything unparsable becomes "0".</summary>
        public static string NormClub(string club)
        {
            int c;
            // NumberStyles.None rejects signs and whitespace, and the length limit keeps at most
            // two digits. "07" gives "7", while "16", "-1" and " 3" give "0".
            if (!string.IsNullOrEmpty(club) && club.Length <= 2
                && int.TryParse(club, NumberStyles.None, Inv, out c) && c >= 0 && c <= 15)
                return c.ToString(Inv);
            return "0";
        }

        static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }
        static string I(long v) { return v.ToString(Inv); }
        /// <summary>
        /// Rounds to two decimals, and the "0.##" format drops trailing zeros and the dot when not
        /// needed.
        /// </summary>
        static string F(float v) { return Math.Round((double)v, 2).ToString("0.##", Inv); }

        static void Field(StringBuilder sb, ref int n, string k, string v)
        {
            // Empty values are skipped, and n counts written fields so commas go only between
            // them.
            if (string.IsNullOrEmpty(v)) return;
            if (n++ > 0) sb.Append(',');
            sb.Append(Q(k)).Append(':').Append(Q(v));
        }

        /// <summary>Minimal JSON string escape.</summary>
        static string Q(string s)
        {
            // A null string is written as "" rather than the JSON literal null.
            if (s == null) s = "";
            var sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            foreach (char ch in s)
            {
                switch (ch)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (ch < 0x20) sb.Append("\\u").Append(((int)ch).ToString("x4", Inv));
                        else sb.Append(ch);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }
    }
}
