/*
 * Defines the whole lesson course as static data and answers lookups over it. Missions lists each
 * mission with its stage, lesson kind, view and video clips; BuildOrder puts one quiz id per stage
 * ahead of that stage's missions to form Order, which NextAfter walks. Coach results are mapped to
 * demo clips by CoachClips and to a mission by ForCoach. ForCoach first looks for a mission whose
 * clip covers the coach clip, then falls back to fixed ids or the first listed lesson number.
 * Quizzes holds the per-stage questions in English, Korean and Japanese, indexed by the same stage
 * number as the quiz ids.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TalvaTo.Coaching
{
    /// <summary>
    /// 코스 순서·미션·퀴즈의 단일 정의. 단계마다 퀴즈(Q0..Q2) 뒤에 그 단계의 미션이 이어진다.
    /// </summary>
    public static class LessonCourse
    {
        // ───────────────────────── 샷 라이브러리 파일명 ─────────────────────────
        public const string GripCloseUpFile = "그립_기본_원본.mp4";
        public const string WristAnimFile = "손목중심_원운동.mp4";
        /// <summary>
        /// WRIST_PREP is the boundary shared by both clips built in WristAnim: the first runs 0 to
        /// 4.45 and the second 4.45 to 12.45, so they meet exactly with no gap or overlap.
        /// </summary>
        private const float WRIST_PREP = 4.45f;
        private const float WRIST_END = 12.45f;

        // 경로·페이스 합격 허용 범위(±2.0°).
        private const float PATH_FACE_TOL = 2f;

        /// <summary>
        /// BuildOrder emits quizzes and missions only for stages 0 to StageCount-1, so a mission
        /// with a higher Stage would never appear in Order; Quizzes has three arrays, one per stage
        /// index.
        /// </summary>
        public const int StageCount = 3;

        /// <summary>손목 실습 클립 [준비(PAUSED)] → [실습(FREE)].</summary>
        private static VideoClip[] WristAnim()
        {
            // Builds a new array on every call, so p_b2 and p_c2 each get their own clip array
            // rather than sharing one.
            return new[]
            {
                new VideoClip(WristAnimFile, 0f, WRIST_PREP, true),        // 준비 = PAUSED
                new VideoClip(WristAnimFile, WRIST_PREP, WRIST_END, false) // 실습 = FREE
            };
        }

        /// <summary>
        /// Walks the stages in order and adds, for each, the quiz id and then that stage's missions
        /// in their Missions array position; the third constructor argument is not consulted. With
        /// the current data this yields Q0, x_grip … p_a3, Q1, x_smash … p_b4, Q2, x_pathface …
        /// p_c4, 21 entries in all.
        /// </summary>
        private static string[] BuildOrder()
        {
            var order = new List<string>();
            for (int stage = 0; stage < StageCount; stage++)
            {
                order.Add(QuizId(stage));
                foreach (var m in Missions)
                {
                    if (m.Stage == stage) order.Add(m.Id);
                }
            }
            return order.ToArray();
        }

        /// <summary>
        /// Any two-character id starting with 'Q' counts, so mission ids such as "x_grip" and null
        /// return false; a stage of 10 or more would build a three-character id that this rejects.
        /// </summary>
        public static bool IsQuiz(string id)
        {
            return id != null && id.Length == 2 && id[0] == 'Q';
        }

        /// <summary>
        /// Converts the second character by subtracting '0', e.g. "Q2" → 2. There is no validation,
        /// so call it only after IsQuiz; a null or one-character id throws.
        /// </summary>
        public static int QuizStage(string id)
        {
            return id[1] - '0';
        }

        /// <summary>
        /// Inverse of QuizStage for single-digit stages: 1 → "Q1".
        /// </summary>
        public static string QuizId(int stage)
        {
            return "Q" + stage;
        }

        /// <summary>
        /// Linear search by exact id over Missions; unknown ids, quiz ids and null return null.
        /// </summary>
        public static Mission Find(string id)
        {
            foreach (var m in Missions)
            {
                if (m.Id == id) return m;
            }
            return null;
        }

        /// <summary>
        /// Returns the first mission in array order with a matching Stage, e.g. stage 1 → x_smash;
        /// null when no mission has that stage.
        /// </summary>
        public static Mission FirstMission(int stage)
        {
            foreach (var m in Missions)
            {
                if (m.Stage == stage) return m;
            }
            return null;
        }

        /// <summary>
        /// Uses the position in Order: NextAfter("p_a3") gives "Q1", while the last entry "p_c4" or
        /// an id not in Order gives null.
        /// </summary>
        public static string NextAfter(string id)
        {
            int i = Array.IndexOf(Order, id);
            if (i < 0 || i + 1 >= Order.Length) return null;
            return Order[i + 1];
        }

        /// <summary>
        /// lessonId must parse as a whole number, which is compared with each clip's Video;
        /// non-numeric text returns null. Missions without clips are skipped, FirstPassOnly clips
        /// never match, and the first mission in array order with a matching clip wins.
        /// </summary>
        public static Mission ForLessonVideo(string lessonId)
        {
            int video;
            if (!int.TryParse(lessonId, out video)) return null;
            foreach (var m in Missions)
            {
                if (m.Clips == null) continue;
                foreach (var clip in m.Clips)
                {
                    if (!clip.FirstPassOnly && clip.Video == video) return m;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first mission owning a non-FirstPassOnly clip from the same video whose
        /// range covers clip, with 0.05 of slack at each end. Example: the head-speed clip (5,
        /// 33.1–47.5) is not inside p_b3's (5, 36.5–42.4) because 36.5 &gt; 33.15, but it fits
        /// p_b4's (5, 8.7–47.5) since 8.7 ≤ 33.15 and 47.5 ≤ 47.55.
        /// </summary>
        public static Mission Containing(VideoClip clip)
        {
            foreach (var m in Missions)
            {
                if (m.Clips == null) continue;
                foreach (var c in m.Clips)
                {
                    if (!c.FirstPassOnly && c.Video == clip.Video
                        && c.Start <= clip.Start + 0.05f && clip.End <= c.End + 0.05f)
                        return m;
                }
            }
            return null;
        }

        /// <summary>
        /// Tries three sources in turn: the mission containing the first coach clip, then a fixed
        /// mission per item (Face → p_c2, Path → p_c4), then the first lesson number in Lessons.
        /// FaceDemo's video 7 and the "_arm" clip's video 9 appear in no mission clip, so those
        /// results always fall through to p_c2 and p_c4.
        /// </summary>
        public static Mission ForCoach(CoachResult r)
        {
            if (r == null) return null;
            var clips = CoachClips(r);
            Mission m = clips != null && clips.Length != 0 ? Containing(clips[0]) : null;
            if (m == null && r.Item == CoachItem.Face) m = Find("p_c2");
            if (m == null && r.Item == CoachItem.Path) m = Find("p_c4");
            if (m == null && !string.IsNullOrEmpty(r.Lessons))
                m = ForLessonVideo(r.Lessons.Split(',')[0].Trim());
            return m;
        }

        /// <summary>
        /// Each call returns a fresh one-element array.
        /// </summary>
        private static VideoClip[] C(int video, float start, float end)
        {
            return new[] { new VideoClip(video, start, end, false) };
        }

        /// <summary>
        /// Builds a fresh two-element array from one video with two ranges, kept in the order
        /// given.
        /// </summary>
        private static VideoClip[] C2(int video, float s1, float e1, float s2, float e2)
        {
            return new[]
            {
                new VideoClip(video, s1, e1, false),
                new VideoClip(video, s2, e2, false)
            };
        }

        /// <summary>
        /// Chooses demo clips by coach item; items not listed give null. Distance switches to the
        /// video-6 clip only when HowToFix starts with "distance:SmashfactorBad", and Path uses the
        /// video-9 clip when the trimmed HowToFix ends in "_arm". FaceDemo and PathDemo are shared
        /// static arrays returned as they are, so writing into the result would change later calls,
        /// whereas C() builds a new array each time.
        /// </summary>
        public static VideoClip[] CoachClips(CoachResult r)
        {
            if (r == null) return null;
            switch (r.Item)
            {
                case CoachItem.HeadSpeed:
                    return C(5, 33.1f, 47.5f);
                case CoachItem.Distance:
                    if (r.HowToFix != null && r.HowToFix.StartsWith("distance:SmashfactorBad"))
                        return C(6, 8.7f, 19.7f);
                    return C(5, 33.1f, 47.5f);
                case CoachItem.Smash:
                    return C(6, 8.7f, 19.7f);
                case CoachItem.AngleGap:
                    return C(6, 40.6f, 52.5f);
                case CoachItem.Face:
                    bool open = r.Dir == CoachDir.Open;
                    // The video-10 ranges are used only when Lessons is exactly "10"; "10,11" or "
                    // 10" fall through to FaceDemo. Open takes the later range 19–24.3, any other
                    // Dir the earlier 15.8–19.
                    if (r.Lessons == "10")
                        return open ? C(10, 19f, 24.3f) : C(10, 15.8f, 19f);
                    return FaceDemo;
                case CoachItem.Path:
                    if (r.HowToFix != null && r.HowToFix.Trim().EndsWith("_arm"))
                        return C(9, 16.1f, 28.2f);
                    return PathDemo;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The three strings are stored as English, Korean, Japanese, and every T call below passes
        /// them in that order.
        /// </summary>
        private static string[] T(string en, string ko, string ja)
        {
            return new[] { en, ko, ja };
        }

        /// <summary>
        /// Each quiz has exactly two choices; correct indexes Choices, so 0 means a and 1 means b.
        /// explain stays null when not passed.
        /// </summary>
        private static QuizItem Q(string[] question, int correct, string[] a, string[] b, string[] explain = null)
        {
            var item = new QuizItem();
            item.Question = question;
            item.Choices = new[] { a, b };
            item.Correct = correct;
            item.Explain = explain;
            return item;
        }

        /// <summary>
        /// Logo and GripCloseUp are read by the Missions initializer, so they must stay declared
        /// above it: static field initializers run in text order, and a field declared later would
        /// not yet be set when Missions is built.
        /// </summary>
        public static readonly VideoClip Logo = new VideoClip(1, 0f, 4.9f, true);

        public static readonly VideoClip GripCloseUp = new VideoClip(GripCloseUpFile, 0f, 6.1f, false)
        {
            Zoom = new Rect(0.40625f, 0.30555558f, 0.25f, 0.25f),
            Label = "zoom_grip"
        };

        // ───────────────────────── 미션 — 단계별 순서 ─────────────────────────
        public static readonly Mission[] Missions =
        {
            new Mission("x_grip", 0, 1, LessonKind.WatchOnly, ViewKind.None, new[]
                { Logo, new VideoClip(10, 9.2f, 15.3f, false), GripCloseUp, new VideoClip(10, 15.8f, 24.3f, false) })
                { Pic = ExplainPic.Grip },
            new Mission("x_address", 0, 2, LessonKind.WatchOnly, ViewKind.None, new[]
                { new VideoClip(10, 24.3f, 49.1f, false) })
                { Pic = ExplainPic.Address },
            new Mission("x_circles", 0, 3, LessonKind.WatchOnly, ViewKind.None, new[]
                { new VideoClip(1, 6.9f, 37.5f, false) }),
            new Mission("p_a1", 0, 4, LessonKind.FollowCount, ViewKind.Neck, new[]
                { new VideoClip(3, 8.7f, 31f, false) }),
            new Mission("p_a2", 0, 5, LessonKind.FollowCount, ViewKind.Wrist, new[]
                { new VideoClip(2, 8.7f, 26.9f, false) }),
            new Mission("p_a3", 0, 6, LessonKind.FollowCount, ViewKind.Spine, new[]
                { new VideoClip(4, 8.7f, 50.7f, false) }),

            new Mission("x_smash", 1, 1, LessonKind.WatchOnly, ViewKind.None, new[]
                { new VideoClip(6, 8.7f, 19.7f, false) })
                { Pic = ExplainPic.Smash },
            new Mission("x_deep", 1, 2, LessonKind.WatchOnly, ViewKind.None, new[]
            {
                new VideoClip(1, 31.8f, 37.5f, false),
                new VideoClip("3원운동_원리.mp4", 0f, 4.4f, true),
                new VideoClip("3원운동_원리.mp4", 4.4f, 25.4f, false)
            }),
            new Mission("p_b1", 1, 3, LessonKind.DistanceTarget, ViewKind.Neck, new[]
                { new VideoClip(3, 8.7f, 43.9f, false) }){ Target = 90f },
            new Mission("p_b2", 1, 4, LessonKind.DistanceTarget, ViewKind.Wrist, WristAnim()){ Target = 60f },
            new Mission("p_b3", 1, 5, LessonKind.DistanceTarget, ViewKind.Avatar, new[]
                { new VideoClip(5, 8.7f, 25.2f, false), new VideoClip(5, 36.5f, 42.4f, false) }){ Swings = 10, Target = 140f },
            new Mission("p_b4", 1, 6, LessonKind.DistanceTarget, ViewKind.Avatar, new[]
                { new VideoClip(5, 8.7f, 47.5f, false) }){ Swings = 10, Target = 180f },

            new Mission("x_pathface", 2, 1, LessonKind.WatchOnly, ViewKind.None, Array.Empty<VideoClip>())
                { Anim = true },
            new Mission("x_gap", 2, 2, LessonKind.WatchOnly, ViewKind.None, new[]
                { new VideoClip(6, 19.7f, 59f, false) })
                { Pic = ExplainPic.AngleGap },
            new Mission("p_c1", 2, 3, LessonKind.PathFaceWithin, ViewKind.Neck, new[]
            {
                new VideoClip(8, 8.7f, 31f, false),
                new VideoClip(8, 32.2f, 43.9f, false),
                new VideoClip(8, 45.95f, 57f, false)
            })
                { Swings = 5, Target = PATH_FACE_TOL },
            new Mission("p_c2", 2, 4, LessonKind.PathFaceWithin, ViewKind.Wrist, WristAnim())
                { Swings = 5, Target = PATH_FACE_TOL },
            new Mission("p_c3", 2, 5, LessonKind.PathFaceWithin, ViewKind.Avatar, new[]
                { new VideoClip(5, 8.7f, 25.2f, false), new VideoClip(5, 36.5f, 42.4f, false) }){ Swings = 5, Target = PATH_FACE_TOL },
            new Mission("p_c4", 2, 6, LessonKind.PathFaceWithin, ViewKind.Avatar, new[]
                { new VideoClip(5, 8.7f, 47.5f, false) }){ Swings = 10, Target = PATH_FACE_TOL },
        };

        /// <summary>
        /// Must stay below Missions because BuildOrder iterates that array; if it ran first,
        /// Missions would still be null and the loop would throw.
        /// </summary>
        public static readonly string[] Order = BuildOrder();

        /// <summary>
        /// PathDemo and FaceDemo are read only at run time by CoachClips, so declaring them after
        /// Missions is fine; each holds three ranges of a single video.
        /// </summary>
        private static readonly VideoClip[] PathDemo =
        {
            new VideoClip(8, 17.4f, 31f, false),
            new VideoClip(8, 37f, 43.9f, false),
            new VideoClip(8, 53.1f, 57f, false)
        };

        private static readonly VideoClip[] FaceDemo =
        {
            new VideoClip(7, 17.2f, 31.45f, false),
            new VideoClip(7, 39.2f, 43.85f, false),
            new VideoClip(7, 55.1f, 57.6f, false)
        };

        // ───────────────────────── 단계별 퀴즈 (영/한/일) ─────────────────────────
        public static readonly QuizItem[][] Quizzes =
        {
            new[]
            {
                Q(T("What is golf?", "골프란 무엇인가?", "ゴルフとは何か？"), 1,
                    T("Throwing a ball by hand", "손으로 공을 던지는 것", "手でボールを投げること"),
                    T("Hitting a ball with a stick", "막대기로 공을 치는 것", "棒でボールを打つこと")),
                Q(T("Even kids can hit a ball with a stick. So why do people say golf is hard?",
                        "막대기로 공을 치는 거라면 아이들도 다 하는데, 왜 어렵다고 할까?",
                        "棒でボールを打つだけなら子どもでもできるのに、なぜ難しいと言われるのか？"), 1,
                    T("Because you're not strong enough to hit it far.",
                        "힘이 약해서 멀리 못 친다.",
                        "力が弱くて遠くへ飛ばせないから。"),
                    T("Just hitting it is easy, but sending the ball far and straight takes practice.",
                        "그냥 치는 건 쉽지만, 공을 멀리 또 정확히 보내려면 연습이 필요하다.",
                        "ただ打つのは簡単だが、ボールを遠くへ正確に飛ばすには練習が必要だ。")),
                Q(T("What is the best way to practice your swing?", "최고의 스윙 연습 방법은?", "最高のスイング練習方法は？"), 1,
                    T("Just keep hitting balls — that's the best way in golf.",
                        "골프는 그냥 공을 계속 치는 것이 최고다.",
                        "ゴルフはとにかくボールを打ち続けるのが一番だ。"),
                    T("Understand the principles first, then practice step by step.",
                        "원리를 먼저 이해하고 차근차근 연습한다.",
                        "まず原理を理解して、一歩ずつ練習する。"))
            },
            new[]
            {
                Q(T("What is the best way to practice?", "최고의 연습 방법은?", "最高の練習方法は？"), 0,
                    T("Hit real balls and analyze your swing too.",
                        "실제 공도 치고, 스윙 분석도 해야 한다.",
                        "実際にボールも打ち、スイング分析もする。"),
                    T("Just hit balls and try changing your form on the course.",
                        "공만 치고 필드에서 폼을 바꿔 본다.",
                        "ボールだけ打って、コースでフォームを変えてみる。")),
                Q(T("Which is better: analysis from a high-end launch monitor, or TalvaTo analysis?",
                        "고가 런치 모니터 분석과 misafen 분석 중 좋은 것은?",
                        "高価なローンチモニターの分析とcytaraの分析、どちらがいい？"), 1,
                    T("A launch monitor measures the ball's result precisely, so it's all you need.",
                        "공의 결과를 정확히 재니 런치 모니터면 충분하다.",
                        "ボールの結果を正確に測れるので、ローンチモニターで十分だ。"),
                    T("TalvaTo analysis — if you only focus on hitting the ball, it's hard to change your form based on swing principles.",
                        "공만 치는 데 집중하면 스윙 원리에 따라 폼을 바꾸기 어려우므로 misafen 분석이 좋다.",
                        "ボールを打つことだけに集中すると、スイングの原理に沿ってフォームを変えにくいので、cytaraの分析がいい。")),
                Q(T("What about practicing with other, shorter swing trainers?",
                        "길이가 짧은 다른 스윙 연습 도구로 연습하는 것은?",
                        "長さの短い別のスイング練習器具で練習するのは？"), 1,
                    T("Swinging a short club loosely gives a good feel.",
                        "짧은 클럽으로 대충 휘두르는 느낌이 좋다.",
                        "短いクラブで適当に振る感覚がいい。"),
                    T("Swinging loosely without knowing the impact point (where the ball is struck) ruins most people's swing form.",
                        "임팩트(공이 맞는 점)를 모르는 채로 대충 휘두르면 대부분 스윙 폼이 망가진다.",
                        "インパクト（ボールが当たる点）を知らないまま適当に振ると、たいていスイングフォームが崩れる。")),
                Q(T("Which grip suits a player who often hooks the ball?",
                        "훅이 잘 나는 사람에게 맞는 그립은?",
                        "フックがよく出る人に合うグリップは？"), 1,
                    T("Strong grip", "강한 그립", "ストロンググリップ"),
                    T("Weak grip", "약한 그립", "ウィークグリップ"),
                    T("Weak grip if you tend to hook, strong grip if you tend to slice. (Beginner · Understanding the grip)",
                        "훅이 잘 나면 약한 그립, 슬라이스가 잘 나면 강한 그립을 쓴다. (초급 · 그립 이해)",
                        "フックが出やすいならウィークグリップ、スライスが出やすいならストロンググリップ。（初級・グリップを理解する）"))
            },
            new[]
            {
                Q(T("How about practicing your swing on a toy-like simulator?",
                        "장난감 같은 시뮬레이터로 스윙을 연습하는 것은 어떨까?",
                        "おもちゃのようなシミュレーターでスイングを練習するのはどうか？"), 1,
                    T("Even toy simulators look convincing in the ads — the ball flies on screen, just like real practice.",
                        "장난감 시뮬레이터도 광고를 보면 화면에 공이 날아가서 실제 연습처럼 그럴듯하게 좋아 보인다.",
                        "おもちゃのシミュレーターも広告を見ると、画面でボールが飛んで、実際の練習のようにそれらしく良さそうに見える。"),
                    T("Done wrong, it can ruin your swing form, so it's not good for golfers.",
                        "잘못하면 스윙 폼이 망가져서 골퍼에게는 좋지 않다.",
                        "やり方を間違えるとスイングフォームが崩れるので、ゴルファーにはよくない。")),
                Q(T("What is the difference between a $70,000 launch monitor, a toy simulator, and TalvaTo?",
                        "1억 원짜리 런치 모니터, 장난감 시뮬레이터, 스마트골프의 차이는?",
                        "1,000万円クラスのローンチモニター、おもちゃのシミュレーター、cytaraの違いは？"), 1,
                    T("Not sure about toys, but the more expensive a launch monitor, the better.",
                        "장난감은 모르겠지만, 런치 모니터는 비쌀수록 좋을 것이다.",
                        "おもちゃはわからないが、ローンチモニターは高いほどいいはずだ。"),
                    T("TalvaTo is a new kind of analysis that looks at the entire swing.",
                        "스마트골프는 스윙 전체를 보는 새로운 분석 방식이다.",
                        "cytaraはスイング全体を見る新しい分析方法だ。")),
                Q(T("Which value can't be seen on a ball-measuring launch monitor, but can be seen in TalvaTo?",
                        "공을 재는 런치 모니터에서는 볼 수 없고, 스마트골프에서 볼 수 있는 값은?",
                        "ボールを測るローンチモニターでは見られず、cytaraで見られる値は？"), 1,
                    T("Swing path", "스윙 패스", "スイングパス"),
                    T("Angle gap (the difference in shaft angle between address and impact)",
                        "앵글갭(어드레스와 임팩트 때 샤프트 각도 차이)",
                        "アングルギャップ（アドレスとインパクトのシャフト角度の差）")),
                Q(T("When the angle gap gets smaller, what happens to the smash factor?",
                        "앵글갭이 작아지면 스매시 팩터는?",
                        "アングルギャップが小さくなると、ミート率は？"), 1,
                    T("It gets smaller", "작아진다", "小さくなる"),
                    T("It gets bigger", "커진다", "大きくなる"),
                    T("As the angle gap gets smaller, the smash factor naturally goes up. (Advanced · Understanding angle gap)",
                        "앵글갭이 작아지면 스매시 팩터는 자동으로 커진다. (고급 · 앵글 갭 이해)",
                        "アングルギャップが小さくなると、ミート率は自然に大きくなる。（上級・アングルギャップを理解する）"))
            }
        };
    }
}
