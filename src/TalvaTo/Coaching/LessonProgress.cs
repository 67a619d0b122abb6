/*
 * Keeps per-lesson progress in PlayerPrefs under keys built from the lesson id and a field name,
 * read with defaults of 0 or an empty string. The writers set flags, counters and UTC round-trip
 * timestamps and save at once. MarkDone also detects when a completion finishes a whole stage and
 * parks that stage in a static slot that TakeJustCompletedStage hands out once. Stage size and
 * completion are recomputed from LessonCourse on every call. MergeFromServer only adds flags,
 * raises counts or moves timestamps earlier.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TalvaTo.Coaching
{
    /// <summary>
    /// 레슨별 진행 기록. 로컬 PlayerPrefs에 저장하고 서버 기록과 병합.
    /// 미션 ID 단위로 저장.
    /// </summary>
    public static class LessonProgress
    {
        /// <summary>
        /// K("x_grip", "done") gives "Lesson_x_grip_done".
        /// </summary>
        private static string K(string id, string f) { return "Lesson_" + id + "_" + f; }

        /// <summary>미션 통과 여부</summary>
        public static bool Passed(string id) { return PlayerPrefs.GetInt(K(id, "passed"), 0) == 1; }
        /// <summary>완료 여부. 미션 통과와는 다름.</summary>
        public static bool Done(string id) { return PlayerPrefs.GetInt(K(id, "done"), 0) == 1; }
        /// <summary>한 세트 최고 성공 수</summary>
        public static int Best(string id) { return PlayerPrefs.GetInt(K(id, "best"), 0); }
        /// <summary>
        /// Counts sets finished through FinishSet; MergeFromServer can raise it but never lowers
        /// it.
        /// </summary>
        public static int Sets(string id) { return PlayerPrefs.GetInt(K(id, "sets"), 0); }

        /// <summary>
        /// Attempts and successes of the set in progress; FinishSet resets both to zero.
        /// </summary>
        public static int Attempts(string id) { return PlayerPrefs.GetInt(K(id, "attempts"), 0); }
        public static int Successes(string id) { return PlayerPrefs.GetInt(K(id, "success"), 0); }

        /// <summary>
        /// Quiz results live under the quiz's own id, so they share the same key scheme as
        /// missions.
        /// </summary>
        public static int QuizScore(int stage) { return PlayerPrefs.GetInt(K(LessonCourse.QuizId(stage), "score"), 0); }
        public static int QuizTotal(int stage) { return PlayerPrefs.GetInt(K(LessonCourse.QuizId(stage), "total"), 0); }
        public static string Last
        {
            get { return PlayerPrefs.GetString("Lesson_last", ""); }
            set { PlayerPrefs.SetString("Lesson_last", value); }
        }

        public static string DoneAtText(string id) { return PlayerPrefs.GetString(K(id, "doneAt"), ""); }
        public static string PassedAtText(string id) { return PlayerPrefs.GetString(K(id, "passedAt"), ""); }

        /// <summary>
        /// Static, so the value lasts only for the session; -1 means no stage is waiting.
        /// </summary>
        private static int justCompleted = -1;

        public static void MarkDone(string id)
        {
            // Stage completion is sampled before writing, so the stage is recorded only on the
            // change from incomplete to complete.
            bool wasDone = Done(id);
            int s = StageOf(id);
            bool stageWas = s >= 0 && StageComplete(s);
            if (!wasDone)
                PlayerPrefs.SetString(K(id, "doneAt"), DateTime.UtcNow.ToString("o"));
            PlayerPrefs.SetInt(K(id, "done"), 1);
            PlayerPrefs.Save();
            // A stage with two missions plus its quiz has size 3, so when its third item becomes
            // done the stage is recorded. Ids whose stage is -1 never trigger this.
            if (!wasDone && s >= 0 && !stageWas && StageComplete(s))
                justCompleted = s;
        }
        /// <summary>방금 완료된 챕터(없으면 -1). 한 번만 반환.</summary>
        public static int TakeJustCompletedStage()
        {
            int s = justCompleted;
            justCompleted = -1;
            return s;
        }

        public static int StageOf(string id)
        {
            // Quiz ids map to a stage directly; mission ids not found give -1.
            if (LessonCourse.IsQuiz(id)) return LessonCourse.QuizStage(id);
            Mission m = LessonCourse.Find(id);
            return m == null ? -1 : m.Stage;
        }
        /// <summary>챕터 크기: 미션 수 + 퀴즈 1.</summary>
        public static int StageSize(int stage)
        {
            // Starts at 1 for the stage's quiz, so a stage with no missions still has size 1.
            int n = 1; // 퀴즈
            foreach (Mission m in LessonCourse.Missions) if (m.Stage == stage) n++;
            return n;
        }
        /// <summary>챕터의 미션과 퀴즈가 모두 완료되었는지.</summary>
        public static bool StageComplete(int stage)
        {
            // Relies on DoneCount(stage) counting the same members as StageSize: the stage's quiz
            // plus its missions.
            return DoneCount(stage) >= StageSize(stage);
        }
        public static void SaveQuiz(int stage, int score, int total)
        {
            string id = LessonCourse.QuizId(stage);
            PlayerPrefs.SetInt(K(id, "score"), score);
            PlayerPrefs.SetInt(K(id, "total"), total);
            // Going through MarkDone lets the quiz be the item that completes its stage; score and
            // total are overwritten on every call.
            MarkDone(id);
        }

        public static int DoneCount()
        {
            int n = 0;
            foreach (string id in LessonCourse.Order) if (Done(id)) n++;
            return n;
        }
        public static int DoneCount(int stage)
        {
            int n = Done(LessonCourse.QuizId(stage)) ? 1 : 0;
            foreach (Mission m in LessonCourse.Missions)
                if (m.Stage == stage && Done(m.Id)) n++;
            return n;
        }
        /// <summary>순서상 아직 완료하지 않은 첫 레슨(없으면 null).</summary>
        public static string NextUp()
        {
            foreach (string id in LessonCourse.Order)
                if (!Done(id)) return id;
            return null;
        }
        /// <summary>구버전 미션 ID의 완료 기록을 새 ID로 옮김. 한 번만 실행.</summary>
        public static void MigrateCurriculum()
        {
            // A flag key makes the copy run once, and it is set even when nothing was copied.
            if (PlayerPrefs.GetInt("Lesson_v2", 0) == 1) return;
            string[] oldIds = { "B1", "B2", "B3", "M4", "M5" };
            string[] newIds = { "x_grip", "x_address", "x_circles", "x_smash", "x_gap" };
            bool hasSeenSet = PlayerPrefs.HasKey("Lesson_seenDone");
            string seen = PlayerPrefs.GetString("Lesson_seenDone", "");
            for (int k = 0; k < oldIds.Length; k++)
            {
                // Only the done flag and doneAt are copied; a target already done is left alone,
                // and a missing source time falls back to the current time.
                if (Done(oldIds[k]) && !Done(newIds[k]))
                {
                    PlayerPrefs.SetString(K(newIds[k], "doneAt"),
                        PlayerPrefs.GetString(K(oldIds[k], "doneAt"), DateTime.UtcNow.ToString("o")));
                    PlayerPrefs.SetInt(K(newIds[k], "done"), 1);
                    // The comma-separated seenDone list is extended only if the key already
                    // exists, so no seenDone key is created when it was absent.
                    if (hasSeenSet)
                        seen = seen.Length > 0 ? seen + "," + newIds[k] : newIds[k];
                }
            }
            if (hasSeenSet) PlayerPrefs.SetString("Lesson_seenDone", seen);
            PlayerPrefs.SetInt("Lesson_v2", 1);
            PlayerPrefs.Save();
        }

        /// <summary>기록이 하나라도 있는지</summary>
        public static bool HasAny()
        {
            foreach (string id in LessonCourse.Order)
                if (Done(id) || Passed(id) || Sets(id) > 0 || Attempts(id) > 0) return true;
            // Only quiz stages 0, 1 and 2 are checked.
            for (int s = 0; s < 3; s++)
                if (QuizTotal(s) > 0) return true;
            return false;
        }

        /// <summary>레슨별 저장 필드.</summary>
        private static readonly string[] Fields =
        {
            "passed", "passedAt", "best", "sets", "attempts", "success", "done", "doneAt",
            "score", "total"
        };

        /// <summary>구버전 미션 ID.</summary>
        private static readonly string[] LegacyIds =
        {
            "B1","B2","B3","B4","B5","M1","M2","M3","M4","M5","A1","A2","A3","A4","A5"
        };

        public static void ClearAll()
        {
            // Deletes every field for each id in LessonCourse.Order and in LegacyIds. The
            // Lesson_v2 key is not deleted, so MigrateCurriculum will not run again after a clear.
            foreach (string id in LessonCourse.Order)
                foreach (string f in Fields)
                    PlayerPrefs.DeleteKey(K(id, f));
            foreach (string id in LegacyIds)
                foreach (string f in Fields)
                    PlayerPrefs.DeleteKey(K(id, f));
            PlayerPrefs.DeleteKey("Lesson_last");
            PlayerPrefs.DeleteKey("Lesson_seenDone");
            justCompleted = -1;
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Done and passed times are Unix seconds.
        /// </summary>
        public struct ServerItem
        {
            public string Id;
            public bool Done, Passed;
            public long DoneAt, PassedAt;
            public int Sets, QuizScore, QuizTotal;
        }

        /// <summary>서버 기록 병합. 로컬에 없는 완료/통과만 추가하고 시각은 더 이른 값을 유지. 변경 여부 반환.</summary>
        public static bool MergeFromServer(IList<ServerItem> items)
        {
            if (items == null) return false;
            bool changed = false;
            bool hasSeenSet = PlayerPrefs.HasKey("Lesson_seenDone");
            string seen = PlayerPrefs.GetString("Lesson_seenDone", "");
            foreach (var it in items)
            {
                // Records with no id, or with an id outside LessonCourse.Order, are ignored, so no
                // keys are created for them.
                if (string.IsNullOrEmpty(it.Id) || Array.IndexOf(LessonCourse.Order, it.Id) < 0) continue;
                string id = it.Id;
                if (it.Done)
                {
                    if (!Done(id))
                    {
                        PlayerPrefs.SetInt(K(id, "done"), 1);
                        changed = true;
                        if (hasSeenSet)
                            seen = seen.Length > 0 ? seen + "," + id : id;
                    }
                    // The time merge runs even when the flag was already set, so an earlier server
                    // time can replace a later local one.
                    changed |= MergeTime(id, "doneAt", it.DoneAt);
                }
                if (it.Passed)
                {
                    if (!Passed(id))
                    {
                        PlayerPrefs.SetInt(K(id, "passed"), 1);
                        changed = true;
                    }
                    changed |= MergeTime(id, "passedAt", it.PassedAt);
                }
                // The set count only rises, to the server's value when it is higher.
                if (it.Sets > Sets(id))
                {
                    PlayerPrefs.SetInt(K(id, "sets"), it.Sets);
                    changed = true;
                }
                // Server quiz results are copied only when there is no local quiz total, so a
                // local result wins. The score is clamped into 0..total, so 12 of 10 becomes 10.
                if (LessonCourse.IsQuiz(id) && it.QuizTotal > 0 &&
                    QuizTotal(LessonCourse.QuizStage(id)) == 0)
                {
                    PlayerPrefs.SetInt(K(id, "score"), Mathf.Clamp(it.QuizScore, 0, it.QuizTotal));
                    PlayerPrefs.SetInt(K(id, "total"), it.QuizTotal);
                    changed = true;
                }
            }
            // The seen list is written and prefs are saved only when something changed.
            if (changed)
            {
                if (hasSeenSet) PlayerPrefs.SetString("Lesson_seenDone", seen);
                PlayerPrefs.Save();
            }
            return changed;
        }

        private static bool MergeTime(string id, string field, long epoch)
        {
            // Zero, negative, or values above the fixed upper bound are ignored and report no
            // change.
            if (epoch <= 0 || epoch > 4102444800) return false;
            DateTime inc = DateTimeOffset.FromUnixTimeSeconds(epoch).UtcDateTime;
            string curS = PlayerPrefs.GetString(K(id, field), "");
            DateTime cur;
            // An empty or unparsable local value is overwritten, while a local time at or before
            // the incoming one is kept. A local 10:00 is replaced by a server 09:00 but not by
            // 11:00.
            if (curS.Length > 0 &&
                DateTime.TryParse(curS, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out cur) &&
                cur.ToUniversalTime() <= inc)
                return false;
            PlayerPrefs.SetString(K(id, field), inc.ToString("o"));
            return true;
        }

        public static void SaveSet(string id, int attempts, int successes)
        {
            PlayerPrefs.SetInt(K(id, "attempts"), attempts);
            PlayerPrefs.SetInt(K(id, "success"), successes);
            PlayerPrefs.Save();
        }

        /// <summary>세트 종료 기록. 통과했거나 doneWithoutPass면 완료 처리.</summary>
        public static void FinishSet(string id, int successes, bool passed, bool doneWithoutPass = false)
        {
            // The set counter rises on every finished set, whether it passed or not.
            PlayerPrefs.SetInt(K(id, "sets"), Sets(id) + 1);
            if (passed)
            {
                if (!Passed(id)) PlayerPrefs.SetString(K(id, "passedAt"), DateTime.UtcNow.ToString("o"));
                PlayerPrefs.SetInt(K(id, "passed"), 1);
            }
            // Best keeps the highest success count of any single set.
            if (successes > Best(id)) PlayerPrefs.SetInt(K(id, "best"), successes);
            // Resets the in-progress attempt and success counts to zero once the set is recorded.
            SaveSet(id, 0, 0);
            // doneWithoutPass lets a failed set still complete the lesson, which can also complete
            // its stage through MarkDone.
            if (passed || doneWithoutPass) MarkDone(id);
        }
    }
}
