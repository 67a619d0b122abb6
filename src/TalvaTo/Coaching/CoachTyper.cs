using UnityEngine;
using UnityEngine.UI;

namespace TalvaTo.Coaching
{
    /// <summary>
    /// Types a speech-bubble line in character by character, like an RPG
    /// — the coach answers at reading pace instead of all at once.
    /// </summary>
    public sealed class CoachTyper : MonoBehaviour
    {
        Text text;
        string full = string.Empty;
        int[] cuts = new int[0];
        string[] closers = new string[0];
        int shown;
        int mark;
        float elapsed;
        float perChar;
        bool playing;

        /// <summary>The whole line has been shown.</summary>
        public bool Done { get { return !playing; } }

        /// <summary>
        /// The end of the prose — everything scrolled by then still fits the
        /// bubble once the scale drill is added.
        /// </summary>
        public bool MarkReached { get { return !playing || shown >= mark; } }

        public static CoachTyper On(Text t)
        {
            CoachTyper result = t.GetComponent<CoachTyper>();
            if (result == null) result = t.gameObject.AddComponent<CoachTyper>();
            result.text = t;
            return result;
        }

        /// <summary>
        /// Runs the line through and returns at once. The time it takes scales
        /// with the length, held between the two bounds.
        ///
        /// <paramref name="markAfter"/> — phrases that precede the member line.
        /// Everything that scrolled by before the mark still fits the bubble
        /// once the scale drill is added, so the wait may move on there;
        /// everything after it never scrolled and must stay readable. Without
        /// a mark, the level drill is the boundary.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex SIZE_TAG =
            new System.Text.RegularExpressions.Regex("</?size(=[^>]*)?>",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary><paramref name="s"/> may hold rich-text tags; size tags are dropped, the rest stay in the full text, and <see cref="Full"/> returns it.</summary>
        public void Play(string s, float perCharSec = 0.05f, float minDur = 1.2f, float maxDur = 3f, params string[] markAfter)
        {
            // Size tags are dropped so the line keeps the bubble's own font size.
            full = string.IsNullOrEmpty(s) ? string.Empty : SIZE_TAG.Replace(s, "");
            // Each cut is the end offset of one visible character, so n counts what is seen and
            // tags add nothing to the duration.
            cuts = VisibleCuts(full, out closers);
            int n = cuts.Length;
            // Duration is length times the per-character rate, held to the bounds. With the
            // defaults, 10 characters run 1.2s (the floor), 40 run 2s and 100 run 3s (the cap).
            float dur = Mathf.Clamp(n * perCharSec, minDur, maxDur);
            // Spreads the clamped duration evenly, so 100 characters at 3s reveal one every 0.03s.
            // An empty line gets zero here and never plays.
            perChar = n > 0 ? dur / n : 0f;
            // The mark counts visible characters, the same unit as shown, which is why MarkReached
            // can compare them.
            mark = FindMark(full, n, markAfter);
            shown = 0;
            elapsed = 0f;
            playing = n > 0;
            // An empty line shows at once and reports Done, because playing stays false.
            if (text != null) text.text = playing ? string.Empty : full;
        }

        /// <summary>Skip to the whole line.</summary>
        public void Finish()
        {
            playing = false;
            // Setting shown to the full count also satisfies MarkReached.
            shown = cuts.Length;
            if (text != null) text.text = full;
        }

        /// <summary>Halts the typing where it stands.</summary>
        public void Stop() { playing = false; }

        /// <summary>The whole line as it is shown at the end.</summary>
        public string Full { get { return full; } }

        /// <summary>
        /// Time is unscaled, so a paused or slowed timeScale does not hold the bubble back.
        /// </summary>
        void Update()
        {
            if (!playing || text == null) return;

            elapsed += Time.unscaledDeltaTime;
            // Ceil reveals the first character on the first frame with any elapsed time. The floor
            // on perChar keeps a zero rate from dividing by zero.
            int n = Mathf.Min(cuts.Length, Mathf.CeilToInt(elapsed / Mathf.Max(0.0001f, perChar)));
            if (n > shown)
            {
                shown = n;
                // A stop is cut open to the bare number — the close tags must
                // travel with the rendered string or they print as text.
                text.text = full.Substring(0, cuts[shown - 1]) + closers[shown - 1];
            }
            // Once every character is out, the full string replaces the cut one, so no extra close
            // tags linger at the end.
            if (shown >= cuts.Length)
            {
                playing = false;
                text.text = full;
            }
        }

        /// <summary>
        /// Returns how many visible characters precede the boundary, never more than total.
        /// </summary>
        static int FindMark(string s, int total, string[] markAfter)
        {
            string plain = StripTags(s);
            if (markAfter != null && markAfter.Length > 0)
            {
                int first = -1;
                int firstLen = 0;
                foreach (string m in markAfter)
                {
                    if (string.IsNullOrEmpty(m)) continue;
                    // The phrases are searched in the tag-free text, so an offset here counts
                    // visible characters, not raw string positions.
                    int at = plain.IndexOf(m, System.StringComparison.Ordinal);
                    // When several phrases are found, the earliest one wins.
                    if (at >= 0 && (first < 0 || at < first))
                    {
                        first = at;
                        firstLen = m.Length;
                    }
                }
                // The boundary falls just past the end of the matched phrase.
                if (first >= 0) return Mathf.Min(total, first + firstLen);
            }
            // No phrase given: fall back to the level drill. The column is found
            // after the first scale glyph so that a scale quoted in the prose
            // does not pull the boundary forward.
            int from = plain.IndexOf("0°", System.StringComparison.Ordinal);
            if (from < 0) from = plain.IndexOf("0[", System.StringComparison.Ordinal);
            // With neither glyph present, the boundary is half the visible length, so 41
            // characters give 20.
            if (from < 0) return total / 2;
            // Two characters past the glyph, so the glyph itself is counted as shown.
            return Mathf.Min(total, from + 2);
        }

        static string StripTags(string s)
        {
            var sb = new System.Text.StringBuilder(s.Length);
            int i = 0;
            while (i < s.Length)
            {
                if (s[i] == '<')
                {
                    int end = s.IndexOf('>', i);
                    // A '<' with no closing '>' is kept as a plain character, which matches how
                    // VisibleCuts counts it.
                    if (end >= 0) { i = end + 1; continue; }
                }
                sb.Append(s[i]);
                i++;
            }
            return sb.ToString();
        }

        static readonly char[] TAG_NAME_END = { ' ', '=' };

        /// <summary>
        /// End offset of every visible character — tags cost themselves nothing
        /// in the count — with the close tags the text right after that offset
        /// still needs, so a color left open there does not spill past the line.
        /// </summary>
        static int[] VisibleCuts(string s, out string[] tails)
        {
            var cuts = new System.Collections.Generic.List<int>(s.Length);
            var closers = new System.Collections.Generic.List<string>(s.Length);
            var open = new System.Collections.Generic.List<string>(4);
            string tail = string.Empty;
            int i = 0;
            while (i < s.Length)
            {
                if (s[i] == '<')
                {
                    int end = s.IndexOf('>', i);
                    if (end >= 0)
                    {
                        string body = s.Substring(i + 1, end - i - 1);
                        // The tail is rebuilt after every tag, so every later character carries
                        // the closers for the tags open at that point.
                        TrackTag(body, open);
                        tail = BuildClosers(open);
                        i = end + 1;
                        continue;
                    }
                }
                // Characters are counted one UTF-16 unit at a time, so a surrogate pair takes two
                // steps.
                i++;
                cuts.Add(i);
                closers.Add(tail);
            }
            tails = closers.ToArray();
            return cuts.ToArray();
        }

        /// <summary>Applies one tag to the list of tags the reveal left open.</summary>
        static void TrackTag(string body, System.Collections.Generic.List<string> open)
        {
            if (string.IsNullOrEmpty(body)) return;
            if (body[0] == '/')
            {
                // Closes the most recent open tag of the same name. A close tag with no matching
                // open one is ignored.
                int at = open.LastIndexOf(body.Substring(1).Trim());
                if (at >= 0) open.RemoveAt(at);
                return;
            }
            int stop = body.IndexOfAny(TAG_NAME_END);
            // Only the name is kept: "color=#fff" becomes "color", because that is what its close
            // tag has to say.
            open.Add((stop < 0 ? body : body.Substring(0, stop)).Trim());
        }

        static string BuildClosers(System.Collections.Generic.List<string> open)
        {
            if (open.Count == 0) return string.Empty;
            var sb = new System.Text.StringBuilder(open.Count * 10);
            // Closers are written innermost first, so nested tags close in the right order.
            for (int i = open.Count - 1; i >= 0; i--) sb.Append("</").Append(open[i]).Append('>');
            return sb.ToString();
        }
    }
}
