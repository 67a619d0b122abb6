/*
 * Supplies every piece of on-screen coaching text in English, Korean or Japanese, choosing the
 * language from Lean Localization's current language on each request. Lang turns Lean's language
 * name into a column number from 0 to 2. Ui uses that number to pick one string from a
 * three-string array in the private UI table. Phrase skips the table and asks Lean for its own
 * translation instead. Nothing is cached, so a language switch in Lean shows up on the very next
 * call. The table is built once, when the class is first used, and is only read after that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lean.Localization;

namespace TalvaTo.Coaching
{
    /// <summary>
    /// 코칭 화면이 보여 주는 문장을 모아 둔 곳 — 언어는 Lean 언어 설정을 따릅니다.
    /// UI 문장은 여기 사전, 그 밖의 대사는 Lean 번역에서.
    /// </summary>
    public static class CoachTexts
    {
        /// <summary>0=영어, 1=한국어, 2=日本語.</summary>
        public static int Lang
        {
            // Each read recomputes the index from Lean's current setting rather than storing it.
            // That is why Ui follows a mid-session language change with no reset step. It also
            // means every Ui call makes one Lean property read.
            get
            {
                // Lean reports its language as a name string, not a culture code. The checks below
                // compare that name with ordinary string equality, which is ordinal and
                // case-sensitive. So "korean" in lower case, or a null value before Lean has
                // picked a language, does not match either test and falls through to English.
                string code = LeanLocalization.CurrentLanguage;
                // The returned numbers are the positions in each UI array, whose columns run
                // English, Korean, Japanese. "Korean" maps to 1, so Ui("close") returns "닫기".
                // These literals must match the language names configured in Lean exactly, or that
                // language silently shows English.
                if (code == "Korean") return 1;
                // "Japanese" maps to column 2. For example, with Lean set to Japanese,
                // Ui("quiz_next") returns "次へ ▶". Adding a fourth language would need a new case
                // here and a fourth string in every UI array. Without the case, that language
                // keeps showing the English column.
                if (code == "Japanese") return 2;
                // Every other language name lands on column 0, the English text, including English
                // itself, null and names that are not listed. So this getter always returns 0, 1
                // or 2, and the indexing in Ui never gets an out-of-range number from this getter.
                return 0;
            }
        }

        /// <summary>Lean 사전의 글 — 번역이 없으면 원문.</summary>
        public static string Phrase(string leanName)
        {
            // Sends the lookup to Lean's own translation table, not to the UI dictionary below.
            // The name doubles as the fallback, so a name with no Lean translation appears on
            // screen as the name itself instead of as an empty or null string. Text changes for
            // these lines belong in the Lean translation assets, not in this class.
            return LeanLocalization.GetTranslationText(leanName, leanName);
        }

        /// <summary>코칭 UI 글(이 파일의 사전) — 없는 키는 키 글자.</summary>
        public static string Ui(string key)
        {
            // This receives the three-language array when the key exists; it stays null when the
            // key is missing, and that case returns before the array is used.
            string[] t;
            // TryGetValue avoids a KeyNotFoundException. A misspelled or unknown key comes back
            // unchanged, so Ui("no_such_key") puts "no_such_key" on screen, which makes typos easy
            // to spot. A null key still throws ArgumentNullException from Dictionary itself. Keys
            // are matched with the default ordinal comparer, so "Close" and "close" are different
            // keys. Because the table is built with a collection initializer, adding a key that
            // already exists would throw during type initialization and make every member of this
            // class fail. Check for an existing key before adding one.
            if (!UI.TryGetValue(key, out t)) return key;
            // Indexes the array with the current language column. This depends on every entry
            // having at least three strings, in English, Korean, Japanese order; a shorter array
            // would throw IndexOutOfRangeException for the missing language only. The text comes
            // back raw, with its placeholders still in it, so the caller must fill them. For
            // example, with Korean, Ui("progress") gives "진도 {0} / {1}", and formatting it with 3
            // and 8 gives "진도 3 / 8". Some translations reorder their arguments instead of the
            // caller doing so. "st_quiz_done" reads "{1} of {0}" in English but "{0}문항 중 {1}개" in
            // Korean, so callers always pass the total first and the correct count second.
            // "ag_chip" carries its own number format, {0:0.0}, so 2.345 shows as "2.3". Any edit
            // to a placeholder must keep the same argument numbers in all three languages.
            return t[Lang];
        }

        // ─────────────────────────────────────────────────
        //  코칭 UI 문장·표시 이름 사전: 키 → {영어, 한국어, 일본어}
        // ─────────────────────────────────────────────────
        private static readonly Dictionary<string, string[]> UI = new Dictionary<string, string[]>
        {
            // 레슨 줄
            {"lesson_hint_distance", new[]{"Try the lessons on increasing distance.","비거리 증가 레슨을 받아보세요.","飛距離を伸ばすレッスンを受けてみてください。"}},
            {"lesson_hint_accuracy", new[]{"Try the lessons on improving accuracy.","정확도 증가 레슨을 받아보세요.","正確性を高めるレッスンを受けてみてください。"}},
            {"more", new[]{"More ▶","더보기 ▶","詳しく ▶"}},
            {"problem", new[]{"Problem","문제","問題"}},
            {"symptom", new[]{"Symptom","증상","症状"}},
            {"change", new[]{"What to change","변화제안","改善提案"}},
            {"howtofix", new[]{"How to fix","고치는 법","直し方"}},
            {"lessons", new[]{"Lessons","레슨","レッスン"}},
            {"training", new[]{"Practice: 1 set × 15 swings · check after every swing","훈련: 1세트 × 15스윙 · 1스윙 후 확인","練習: 1セット × 15スイング・1スイングごとに確認"}},
            {"nolesson", new[]{"No lesson for this item","이 항목은 레슨이 없습니다","この項目のレッスンはありません"}},
            {"beginner", new[]{"We recommend starting with the Beginner missions.","초급 미션부터 권합니다.","初級ミッションからおすすめします。"}},
            // 레슨 안내 띠
            {"band_title", new[]{"Lesson","레슨","レッスン"}},
            {"band_sub", new[]{"If one fix doesn't stick, learn it and follow along","한 번에 안 고쳐지면 배우고 따라해 보세요","一度で直らなければ、学んで真似してみましょう"}},
            {"band_button", new[]{"Practice in lesson ▶","레슨으로 연습 ▶","レッスンで練習 ▶"}},
            {"close", new[]{"Close","닫기","閉じる"}},
            {"this", new[]{"This swing","이번","今回"}},
            // 영상 미션 — 재생 창·진행 줄
            {"video_none", new[]{"Couldn't load the video. Please check your network.","영상을 불러오지 못했습니다. 네트워크를 확인해 주세요.","動画を読み込めませんでした。ネットワークを確認してください。"}},
            {"video_loading", new[]{"Loading video… {0}%","영상을 불러오는 중… {0}%","動画を読み込み中… {0}%"}},
            {"video_no_clip", new[]{"No video for this item","이 항목은 영상이 없습니다","この項目の動画はありません"}},
            {"zoom_grip", new[]{"Basic grip · hands close-up","기본 그립 · 손 확대","基本グリップ · 手のアップ"}},
            // 4단계 평가(기술란)
            {"grade_Great", new[]{"Nice","Nice","Nice"}},
            {"grade_Good", new[]{"Good","Good","Good"}},
            {"grade_Bad", new[]{"Bad","불량","不良"}},
            {"grade_Alarm", new[]{"Alarm","이상","異常"}},
            {"item_HeadSpeed", new[]{"Head speed","헤드 스피드","ヘッドスピード"}},
            {"item_AngleGap", new[]{"Angle gap","앵글갭","アングルギャップ"}},
            {"item_Smash", new[]{"Smash factor","스매시 팩터","ミート率"}},
            {"item_Face", new[]{"Face angle","페이스 앵글","フェースアングル"}},
            {"item_Path", new[]{"Path angle","패스 앵글","パスアングル"}},
            {"item_Tempo", new[]{"Swing tempo","스윙 템포","スイングテンポ"}},
            {"item_Distance", new[]{"Distance","비거리","飛距離"}},
            {"item_Zone", new[]{"Ball direction","볼 방향","ボールの方向"}},
            {"probtitle_HeadSpeed", new[]{"Swing speed","스윙 스피드","スイングスピード"}},
            {"probtitle_AngleGap", new[]{"Angle gap","앵글갭","アングルギャップ"}},
            {"probtitle_Smash", new[]{"Impact point (smash factor)","타점(스매시 팩터)","打点（ミート率）"}},
            {"probtitle_Face", new[]{"Face control","페이스 컨트롤","フェースコントロール"}},
            {"probtitle_Path", new[]{"Swing path","스윙 패스","スイングパス"}},
            {"probtitle_Tempo", new[]{"Swing tempo","스윙 템포","スイングテンポ"}},
            {"probtitle_Distance", new[]{"Distance","비거리","飛距離"}},
            {"probtitle_Zone", new[]{"Ball direction","볼 방향","ボールの方向"}},
            {"prob_HeadSpeed", new[]{"In {1} of your last {0} swings ({2}%), swing speed was below the standard.","최근 {0}스윙 중 {1}회({2}%) 스윙 스피드가 기준보다 낮았습니다.","直近{0}スイング中{1}回（{2}%）、スイングスピードが基準より低かったです。"}},
            {"prob_AngleGap", new[]{"In {1} of your last {0} swings ({2}%), the shaft angle at impact differed from address.","최근 {0}스윙 중 {1}회({2}%) 어드레스와 임팩트의 샤프트 각도가 달랐습니다.","直近{0}スイング中{1}回（{2}%）、アドレスとインパクトのシャフト角度が違いました。"}},
            {"prob_Smash", new[]{"In {1} of your last {0} swings ({2}%), the ball missed the center of the face.","최근 {0}스윙 중 {1}회({2}%) 공이 헤드 중앙을 벗어났습니다.","直近{0}スイング中{1}回（{2}%）、ボールがフェースの中心を外れました。"}},
            {"prob_Face_Open", new[]{"In {1} of your last {0} swings ({2}%), the face was open at impact.","최근 {0}스윙 중 {1}회({2}%) 임팩트에서 페이스가 열렸습니다.","直近{0}スイング中{1}回（{2}%）、インパクトでフェースが開いていました。"}},
            {"prob_Face_Closed", new[]{"In {1} of your last {0} swings ({2}%), the face was closed at impact.","최근 {0}스윙 중 {1}회({2}%) 임팩트에서 페이스가 닫혔습니다.","直近{0}スイング中{1}回（{2}%）、インパクトでフェースが閉じていました。"}},
            {"prob_Path_In2Out", new[]{"In {1} of your last {0} swings ({2}%), the path was in-to-out.","최근 {0}스윙 중 {1}회({2}%) 패스가 인투아웃이었습니다.","直近{0}スイング中{1}回（{2}%）、パスがインサイドアウトでした。"}},
            {"prob_Path_Out2In", new[]{"In {1} of your last {0} swings ({2}%), the path was out-to-in.","최근 {0}스윙 중 {1}회({2}%) 패스가 아웃투인이었습니다.","直近{0}スイング中{1}回（{2}%）、パスがアウトサイドインでした。"}},
            {"prob_Tempo_Fast", new[]{"In {1} of your last {0} swings ({2}%), your tempo was faster than 3:1 (quick backswing).","최근 {0}스윙 중 {1}회({2}%) 템포가 3:1보다 빨랐습니다(백스윙이 빠름).","直近{0}スイング中{1}回（{2}%）、テンポが3:1より速かったです（バックスイングが速い）。"}},
            {"prob_Tempo_Slow", new[]{"In {1} of your last {0} swings ({2}%), your tempo was slower than 3:1 (slow backswing).","최근 {0}스윙 중 {1}회({2}%) 템포가 3:1보다 느렸습니다(백스윙이 느림).","直近{0}スイング中{1}回（{2}%）、テンポが3:1より遅かったです（バックスイングが遅い）。"}},
            {"prob_Distance", new[]{"In {1} of your last {0} swings ({2}%), your distance was short of the standard.","최근 {0}스윙 중 {1}회({2}%) 비거리가 기준보다 짧았습니다.","直近{0}スイング中{1}回（{2}%）、飛距離が基準より短かったです。"}},
            {"prob_Zone_Left", new[]{"In {1} of your last {0} swings ({2}%), the ball went left.","최근 {0}스윙 중 {1}회({2}%) 볼이 왼쪽으로 치우쳤습니다.","直近{0}スイング中{1}回（{2}%）、ボールが左に偏りました。"}},
            {"prob_Zone_Right", new[]{"In {1} of your last {0} swings ({2}%), the ball went right.","최근 {0}스윙 중 {1}회({2}%) 볼이 오른쪽으로 치우쳤습니다.","直近{0}スイング中{1}回（{2}%）、ボールが右に偏りました。"}},
            // 레슨 탭
            {"lesson_entry", new[]{"LESSON","레슨","レッスン"}},
            {"progress", new[]{"Progress {0} / {1}","진도 {0} / {1}","進度 {0} / {1}"}},
            {"st_new", new[]{"Not started","시작 전","未開始"}},
            {"st_doing", new[]{"In progress {0}/{1}","진행 중 {0}/{1}","進行中 {0}/{1}"}},
            {"st_passed", new[]{"✓ Passed","✓ 합격","✓ 合格"}},
            {"st_done", new[]{"✓ Done","✓ 완료","✓ 完了"}},
            {"st_next", new[]{"▶ Up next","▶ 다음","▶ 次"}},
            {"stage_done", new[]{"✓ Complete","✓ 완주","✓ 完走"}},
            {"cele_title", new[]{"{0} complete!","{0} 완주!","{0} 完走！"}},
            {"cele_all", new[]{"All lessons complete!","레슨 전체 완주!","レッスン全完走！"}},
            {"cele_body", new[]{"You finished the {0} quiz and all {1} items","{0} 퀴즈와 {1}개 항목을 모두 끝냈습니다","{0}のクイズと{1}個の項目をすべて終えました"}},
            {"cele_final", new[]{"From now on, refine your swing every day — 10 times on the driving range and approach, and 10 points in the target game.","이제 매일 10회 드라이빙 레인지와 어프로치, 타겟게임 10점으로 스윙을 정교하게 다듬으세요.","これからは毎日、ドライビングレンジとアプローチを10回、ターゲットゲームで10点を目標にスイングを磨きましょう。"}},
            {"cele_stats", new[]{"Passed {0} · Done {1} · Quiz {2}/{3} correct","합격 {0} · 완료 {1} · 퀴즈 {3}문항 중 {2}개 정답","合格 {0} · 完了 {1} · クイズ {3}問中{2}問正解"}},
            {"cele_next", new[]{"Next: {0} — {1}","다음 단계: {0} — {1}","次の段階: {0} — {1}"}},
            {"cele_go", new[]{"Start next stage ▶","다음 단계 시작 ▶","次の段階へ ▶"}},
            {"st_quiz_done", new[]{"✓ {1} of {0} correct","✓ {0}문항 중 {1}개 정답","✓ {0}問中{1}問正解"}},
            {"stage_0", new[]{"Beginner","초급","初級"}},
            {"stage_1", new[]{"Intermediate","중급","中級"}},
            {"stage_2", new[]{"Advanced","고급","上級"}},
            {"stagesub_0", new[]{"Posture & principles","자세와 원리","姿勢と原理"}},
            {"stagesub_1", new[]{"Distance","비거리","飛距離"}},
            {"stagesub_2", new[]{"Accuracy","정확도","正確性"}},
            {"m_x_grip", new[]{"Understanding the grip","그립 이해","グリップを理解する"}},
            {"m_x_address", new[]{"Understanding the address","어드레스 이해","アドレスを理解する"}},
            {"m_x_circles", new[]{"The swing's three circular motions","골프 스윙 3원운동 이해","ゴルフスイングの3つの円運動を理解する"}},
            {"m_p_a1", new[]{"Practice · Neck-centered circle","실기 · 목중심 원운동","実技・首中心の円運動"}},
            {"m_p_a2", new[]{"Practice · Wrist-centered circle","실기 · 손목중심 원운동","実技・手首中心の円運動"}},
            {"m_p_a3", new[]{"Practice · Spine-centered rotation","실기 · 척추중심 회전운동","実技・背骨中心の回転運動"}},
            {"m_x_smash", new[]{"Understanding smash factor","스매시 팩터 이해","ミート率を理解する"}},
            {"m_x_deep", new[]{"The three circles — going deeper","골프 스윙 3원운동 심화","ゴルフスイングの3つの円運動・応用"}},
            {"m_p_b1", new[]{"Practice · Neck-centered circle","실기 · 목중심 원운동","実技・首中心の円運動"}},
            {"m_p_b2", new[]{"Practice · Wrist-centered circle","실기 · 손목중심 원운동","実技・手首中心の円運動"}},
            {"m_p_b3", new[]{"Practice · Neck + wrist combined","실기 · 목과 손목 원운동의 합","実技・首と手首の円運動の合計"}},
            {"m_p_b4", new[]{"Practice · All three motions combined","실기 · 손목 · 목 · 몸통 회전, 3운동의 합","実技・手首・首・体の回転、3つの運動の合計"}},
            {"m_x_pathface", new[]{"Understanding path & face","패스 · 페이스 이해","パスとフェースを理解する"}},
            {"m_x_gap", new[]{"Understanding angle gap","앵글 갭 이해","アングルギャップを理解する"}},
            {"m_p_c1", new[]{"Practice · Neck-centered circle","실기 · 목중심 원운동","実技・首中心の円運動"}},
            {"m_p_c2", new[]{"Practice · Wrist-centered circle","실기 · 손목중심 원운동","実技・手首中心の円運動"}},
            {"m_p_c3", new[]{"Practice · Neck + wrist combined","실기 · 목과 손목 원운동의 합","実技・首と手首の円運動の合計"}},
            {"m_p_c4", new[]{"Practice · All three motions combined","실기 · 손목 · 목 · 몸통 회전, 3운동의 합","実技・手首・首・体の回転、3つの運動の合計"}},
            // 역량 체크
            {"quiz_row", new[]{"Quiz · {0} questions","퀴즈 · {0}문항","クイズ・{0}問"}},
            {"quiz_title", new[]{"{0} quiz","{0} 퀴즈","{0}クイズ"}},
            {"quiz_correct", new[]{"Correct!","정답!","正解！"}},
            {"quiz_wrong", new[]{"Not quite","오답","不正解"}},
            {"quiz_answer_is", new[]{"Answer: {0}","정답: {0}","正解: {0}"}},
            {"quiz_next", new[]{"Next ▶","다음 ▶","次へ ▶"}},
            {"quiz_result", new[]{"See result ▶","결과 보기 ▶","結果を見る ▶"}},
            {"quiz_done_title", new[]{"{0} quiz complete","{0} 퀴즈 완료","{0}クイズ完了"}},
            {"quiz_done_body", new[]{"{1} of {0} correct","{0}문항 중 {1}개 정답","{0}問中{1}問正解"}},
            {"quiz_start_missions", new[]{"Start missions ▶","미션 시작 ▶","ミッション開始 ▶"}},
            // 영상 미션 창
            {"quiz_hint", new[]{"Pick an answer — if it's wrong, you'll see why.","답을 고르세요 — 틀리면 해설이 나옵니다.","答えを選んでください — 間違えると解説が出ます。"}},
            {"next_item", new[]{"Next ▶","다음 ▶","次へ ▶"}},
            {"watch_sub", new[]{"Video","영상 보기","動画を見る"}},
            {"watched_line", new[]{"✓ Done. Watch again or move on to the next mission.","✓ 완료했습니다. 다시 보거나 다음 미션으로 넘어가세요.","✓ 完了しました。もう一度見るか、次のミッションへ進みましょう。"}},
            {"watch_count", new[]{"Video mission","영상 보기 미션","動画ミッション"}},
            {"watch_hint", new[]{"This mission is complete once you've watched the video to the end.","영상을 끝까지 보면 완료되는 미션입니다.","動画を最後まで見ると完了するミッションです。"}},
            {"watched_title", new[]{"Mission complete","미션 완료","ミッション完了"}},
            {"watched_body", new[]{"Swing along a few more times,\nor move on to the next one.","영상을 보며 몇 번 더 따라 쳐 보거나\n다음으로 넘어가세요.","動画を見ながらもう何回か真似するか、\n次へ進みましょう。"}},
            {"watch_again", new[]{"Watch again","다시 보기","もう一度見る"}},
            {"final_note", new[]{"No video — finish with real driver swings.","영상 없이 드라이버로 실전 스윙을 합니다.","動画なし — ドライバーで実戦スイングをします。"}},
            {"view_Wrist", new[]{"Wrist-centered circle — only the club turns","손목 중심 원운동 — 클럽만 돕니다","手首中心の円運動 — クラブだけが回ります"}},
            {"view_Neck", new[]{"Neck-centered circle — arms and club turn as one line","목 중심 원운동 — 팔과 클럽이 한 줄로 돕니다","首中心の円運動 — 腕とクラブが一本で回ります"}},
            {"view_Spine", new[]{"Spine-centered rotation — the club sweeps a flat circle around your spine","척추 중심 회전운동 — 척추를 축으로 클럽이 발밑 원을 따라 돕니다","背骨中心の回転運動 — 背骨を軸にクラブが足元の円に沿って回ります"}},
            {"view_Avatar", new[]{"Your full swing — the circles combined (avatar)","내 풀스윙 — 원운동의 합(아바타)","フルスイング — 円運動の合計（アバター）"}},
            {"circle_legend", new[]{"Sky: backswing · green: downswing (thick = fast)\nTick: impact · dot: top speed (green = at impact)\nFaded dots: earlier swings — nearer the tick = better","하늘색 백스윙 · 연두 다운스윙(굵을수록 빠름)\n흰 눈금 임팩트 · 점 최고속도(연두 = 임팩트에서)\n흐린 점 = 앞선 스윙 — 눈금 쪽으로 오면 좋아짐","水色=バック・黄緑=ダウン（太いほど速い）\n目盛り=インパクト・点=最高速度（黄緑=インパクトで）\n薄い点=前のスイング — 目盛りに近づけば上達"}},
            {"avatar_note", new[]{"The avatar moves with your club and replays after each shot.","아바타가 내 클럽대로 움직이고, 샷마다 다시 보여 줍니다.","アバターがクラブの動きどおりに動き、ショットごとに再生します。"}},
            // 미션 정적 문구
            {"task_label", new[]{"This mission","이번 미션","このミッション"}},
            {"task_x_grip", new[]{"Hold the club with your left hand, thumb on top of the center. Support it with the middle and ring fingers of your right hand, and wrap the club with your right thumb and index finger.","왼손으로 클럽을 잡고 엄지를 중앙 위에 둡니다. 오른손은 중지와 약지로 받치고, 엄지와 검지로 클럽을 감쌉니다.","左手でクラブを握り、親指を中央の上に置きます。右手は中指と薬指で支え、親指と人差し指でクラブを包みます。"}},
            {"task_x_grip_left", new[]{"Hold the club with your right hand, thumb on top of the center. Support it with the middle and ring fingers of your left hand, and wrap the club with your left thumb and index finger.","오른손으로 클럽을 잡고 엄지를 중앙 위에 둡니다. 왼손은 중지와 약지로 받치고, 엄지와 검지로 클럽을 감쌉니다.","右手でクラブを握り、親指を中央の上に置きます。左手は中指と薬指で支え、親指と人差し指でクラブを包みます。"}},
            {"task_x_address", new[]{"Feet shoulder-width apart and back straight. Ball in the middle of your stance, arms straight and armpits against your body.","다리는 어깨너비로 벌리고 허리를 폅니다. 공은 양발 가운데에 두고, 팔은 펴고 겨드랑이를 붙입니다.","足は肩幅に開き、背すじを伸ばします。ボールは両足の真ん中に置き、腕を伸ばして脇を締めます。"}},
            {"task_x_circles", new[]{"A golf swing is the mathematics of three circular motions the body makes around three pivots — wrist, neck and spine.","골프 스윙은 인체가 만들어 내는 세 꼭지점 원운동(손목 · 목 · 척추)의 수학입니다.","ゴルフスイングは、体がつくる3つの支点の円運動（手首・首・背骨）の数学です。"}},
            {"task_x_smash", new[]{"Smash factor depends on where the ball meets the club head. The closer to the center (sweet spot), the higher it is — and the farther the ball flies at the same speed.","스매시 팩터는 클럽 헤드에 공이 맞는 지점이 정합니다. 가운데(스위트 스팟)에 맞을수록 커지고, 같은 스피드로 공이 더 멀리 갑니다.","ミート率は、クラブヘッドのどこにボールが当たるかで決まります。真ん中（スイートスポット）に当たるほど大きくなり、同じスピードでも遠くへ飛びます。"}},
            {"task_x_deep", new[]{"All three circular motions must happen at impact — at the address position, the club's lowest point, where the ball is struck.","세 원운동은 임팩트 — 어드레스 자리, 클럽의 최저점, 공이 맞는 지점 — 에서 함께 일어나야 합니다.","3つの円運動は、インパクト（アドレスの位置・クラブの最下点・ボールに当たる点）で一緒に起きなければなりません。"}},
            {"task_x_pathface", new[]{"This is how the club moves at impact. Path is the direction the club head travels; face is the direction the club face points. The closer both are to 0°, the straighter the ball goes.","임팩트 때 클럽의 움직임입니다. 패스는 클럽 헤드가 지나가는 방향, 페이스는 클럽 면이 향하는 방향입니다. 둘 다 0° 에 가까울수록 공이 똑바로 갑니다.","インパクトでのクラブの動きです。パスはクラブヘッドが通る方向、フェースはクラブフェースが向く方向です。どちらも0°に近いほどボールはまっすぐ飛びます。"}},
            {"task_x_gap", new[]{"When the shaft angle at impact matches the angle at address, smash factor, speed, distance and direction all get better.","어드레스 때와 임팩트 때 샤프트 각도가 같아야 스매시 팩터 · 스피드 · 비거리 · 방향이 모두 좋아집니다.","アドレスとインパクトでシャフトの角度が同じだと、ミート率・スピード・飛距離・方向がすべて良くなります。"}},
            {"task_p_a1", new[]{"Watch the video and turn your arms and club as one line around your neck. The picture on the right follows your club.","영상을 보고 목을 중심으로 팔과 클럽을 한 줄로 돌려 보세요. 오른쪽 그림이 내 클럽을 따라 움직입니다.","動画を見て、首を中心に腕とクラブを一本にして回します。右の絵があなたのクラブに合わせて動きます。"}},
            {"task_p_a2", new[]{"Turn just the club around your wrists. Gripping too hard actually slows it down.","손목을 중심으로 클럽만 돌려 보세요. 손에 힘을 많이 주면 오히려 스피드가 줄어듭니다.","手首を中心にクラブだけを回します。手に力を入れすぎるとかえってスピードが落ちます。"}},
            {"task_p_a3", new[]{"Arms extended, turn your body around your spine. Turning too hard can injure you.","팔을 뻗은 채 척추를 축으로 몸통을 돌려 보세요. 너무 빠르게 돌리면 다칠 수 있어요.","腕を伸ばしたまま背骨を軸に体を回します。速く回しすぎるとけがの恐れがあります。"}},
            {"task_p_b1", new[]{"Arms and club as one line — turn big around your neck and be fastest at impact.","팔과 클럽을 한 줄로 — 목을 중심으로 크게 돌려 임팩트에서 가장 빠르게.","腕とクラブを一本に — 首を中心に大きく回し、インパクトでいちばん速く。"}},
            {"task_p_b2", new[]{"Swing with the wrist circle only, and make the fastest moment land at impact.","손목 원운동만으로 스윙하고, 가장 빠른 순간이 임팩트에 오게 하세요.","手首の円運動だけでスイングし、いちばん速い瞬間をインパクトに合わせます。"}},
            {"task_p_b3", new[]{"Add the neck circle to the wrist circle, so the two meet at impact.","손목 원운동에 목 원운동을 더해 스윙하세요. 두 원운동이 임팩트에서 합쳐지게 합니다.","手首の円運動に首の円運動を足してスイングします。2つがインパクトで合わさるように。"}},
            {"task_p_b4", new[]{"Build up: small (wrist) → medium (wrist + neck) → full (+ spine), so all three meet at impact.","작게(손목) → 중간(손목+목) → 풀스윙(+척추)으로 키우며, 세 원운동이 임팩트에서 합쳐지게 하세요.","小さく（手首）→ 中くらい（手首+首）→ フル（+背骨）と大きくし、3つがインパクトで合わさるように。"}},
            {"task_p_c1", new[]{"Use the neck circle to find where path and face go off, and fix it. An accurate neck circle centers your whole swing.","목 원운동으로 패스 · 페이스가 틀어지는 곳을 찾아 바로잡으세요. 목 원운동이 정확해야 스윙 전체의 중심이 잡힙니다.","首の円運動でパス・フェースがずれる所を見つけて直します。首の円運動が正確だとスイング全体の軸が決まります。"}},
            {"task_p_c2", new[]{"Swing with the wrist circle only; see where your path and face go off, and square them at impact.","손목 원운동만으로 스윙하며 패스 · 페이스가 어디서 틀어지는지 보고 임팩트에서 바르게 맞추세요.","手首の円運動だけでスイングし、どこでパス・フェースがずれるかを見て、インパクトで合わせます。"}},
            {"task_p_c3", new[]{"Swing with the neck and wrist circles combined, and bring path and face to 0°.","목과 손목 원운동을 합친 스윙에서 패스 · 페이스를 0° 에 맞춰 보세요.","首と手首の円運動を合わせたスイングで、パスとフェースを0°に合わせます。"}},
            {"task_p_c4", new[]{"In a full swing that combines all three, bring path and face to 0°.","세 운동을 모두 합친 풀스윙에서 패스 · 페이스를 0° 에 맞춰 보세요.","3つの運動をすべて合わせたフルスイングで、パスとフェースを0°に合わせます。"}},
            {"rule_WatchOnly", new[]{"Done when you watch the video to the end — swing along freely.","영상을 끝까지 보면 완료 — 스윙은 자유롭게 따라 하세요.","動画を最後まで見れば完了 — スイングは自由に真似してください。"}},
            {"rule_MaxSpeedAtImpact", new[]{"Success = reach your top speed at impact","성공 = 임팩트에서 최고속도 내기","成功 = インパクトで最高速度を出す"}},
            {"rule_HeadSpeed", new[]{"Success = head speed Good or better","성공 = 헤드 스피드 Good 이상","成功 = ヘッドスピードが Good 以上"}},
            {"rule_Face", new[]{"Success = face angle Good or better (close to square)","성공 = 페이스 앵글 Good 이상(스퀘어에 가깝게)","成功 = フェースアングルが Good 以上（スクエアに近く）"}},
            {"rule_SmashAndGap", new[]{"Success = smash factor and angle gap both Good or better","성공 = 스매시 팩터와 앵글갭이 모두 Good 이상","成功 = ミート率とアングルギャップが両方 Good 以上"}},
            {"rule_PathFaceValues", new[]{"No pass/fail yet — just read your path and face. Done after {1} swings.","판정 없이 패스 · 페이스 값만 봅니다 — {1}회를 마치면 완료","合否なし — パス・フェースの値だけ見ます。{1}回で完了"}},
            {"rule_Overall", new[]{"Success = head speed, face and path all Good or better","성공 = 헤드 스피드 · 페이스 · 패스가 모두 Good 이상","成功 = ヘッドスピード・フェース・パスがすべて Good 以上"}},
            {"rule_Explain", new[]{"Watch to the end and read the explanation on the right — done when it ends.","끝까지 보고 오른쪽 설명을 읽으세요 — 끝까지 보면 완료됩니다.","最後まで見て、右の説明を読みましょう — 最後まで見れば完了です。"}},
            {"rule_FollowCount", new[]{"Swing along {1} times to pass","영상처럼 {1}번 따라 치면 통과","動画のように{1}回スイングすれば合格"}},
            {"rule_DistanceTarget", new[]{"Success = distance {2} or more · once is enough to pass","성공 = 비거리 {2} 이상 · 한 번이면 통과","成功 = 飛距離{2}以上・1回で合格"}},
            {"rule_PathFaceWithin", new[]{"Success = 'Straight' in the analysis · once is enough to pass","성공 = 분석창 '스트레이트' · 한 번이면 통과","成功 = 分析画面の「ストレート」・1回で合格"}},
            // 분석창 보기·그래프 설명
            {"graph_legend", new[]{"Green = top-speed zone · white line = impact","초록 = 최고속도 구간 · 흰 선 = 임팩트","緑 = 最高速度ゾーン・白線 = インパクト"}},
            {"pic_anim", new[]{"Circles","원 그림","円の図"}},
            {"pic_avatar", new[]{"Avatar","아바타","アバター"}},
            {"pic_principle", new[]{"Principle","원리","原理"}},
            {"pv_wrist", new[]{"Wrist-centered circle","손목중심 원운동","手首中心の円運動"}},
            {"pv_neck", new[]{"Neck-centered circle","목중심 원운동","首中心の円運動"}},
            {"pv_spine", new[]{"Spine-centered rotation","척추중심 회전운동","背骨中心の回転運動"}},
            {"pv_sum", new[]{"Sum of the three circular motions","3개 원운동의 합","3つの円運動の合計"}},
            {"pv_front", new[]{"Front","정면","正面"}},
            {"pv_side", new[]{"Side","옆모습","横から"}},
            {"pv_2d", new[]{"Diagram","그림","図"}},
            {"pic_video", new[]{"Video","영상","動画"}},
            {"pic_compare", new[]{"Compare","분석 비교","比較"}},
            {"cmp_target", new[]{"0°[Straight]","0°[스트레이트]","0°[ストレート]"}},
            {"fs_caption", new[]{"Face fix, in order","페이스 교정 기법","フェース矯正の順番"}},
            {"fs_1", new[]{"① Square","① 스퀘어","① スクエア"}},
            {"fs_2", new[]{"② Grip","② 그립","② グリップ"}},
            {"fs_3", new[]{"③ Shaft","③ 샤프트","③ シャフト"}},
            {"cmp_smash_target", new[]{"1.50 [Sweet spot]","1.50 [스위트 스팟]","1.50【スイートスポット】"}},
            // 앵글갭 비교
            {"ag_target", new[]{"Angle gap 0°","앵글갭 0°","アングルギャップ 0°"}},
            {"ag_chip", new[]{"Angle gap {0:0.0}°","앵글갭 {0:0.0}°","アングルギャップ {0:0.0}°"}},
            {"ag_addr", new[]{"Address","어드레스","アドレス"}},
            {"ag_imp", new[]{"Impact","임팩트","インパクト"}},
            {"ag_rule", new[]{"Keep the shaft angle difference between address and impact at 0 and you will always hit the center of the head. Practice until this angle gap is 0.","어드레스와 임팩트 샤프트 각도를 0으로 해야 항상 정확히 헤드에 맞는다. 이 앵글갭이 0이 되도록 연습하세요.","アドレスとインパクトのシャフト角度の差を0にすると、いつも正確にヘッドの芯に当たります。このアングルギャップが0になるように練習しましょう。"}},
            // 속도 그래프·상대 에너지 팝업
            {"rel_rule", new[]{"The wrist-centered circle must happen where the ball is (impact)","손목중심 원운동이 공있는 지점(임팩트)에서 발생해야 함","手首中心の円運動はボールのある地点（インパクト）で起きなければならない"}},
            {"rel_topic_Speed", new[]{"Head speed at impact is ball speed, and that is distance — the normal swing goes farthest","임팩트 때 헤드 속도가 볼 속도이고 그게 비거리 — 정상 스윙이 가장 멀리 갑니다","インパクト時のヘッドスピードがボールスピード、それが飛距離 — 正常なスイングが一番遠くへ飛ぶ"}},
            {"rel_topic_Flat", new[]{"Low speed, the club coming in flat, or short distance — all are the too-early release","속도가 작거나, 평평하게 들어오거나, 비거리가 안 나도 초보 스윙입니다","スピードが小さい、平らに入ってくる、飛距離が出ない — どれも早すぎるリリース"}},
            {"rel_legend", new[]{"Blue = neck-centered circle (the biggest) · orange = wrist-centered circle · both F = m(g + a)","파란 원 = 목중심 원운동(가장 큼) · 주황 원 = 손목중심 원운동 · 둘 다 F = m(g + a)","青 = 首中心の円運動（最大）・オレンジ = 手首中心の円運動・どちらも F = m(g + a)"}},
            {"rel_name_Normal", new[]{"Normal swing","정상 스윙","正常なスイング"}},
            {"rel_name_Early", new[]{"Too-early release","초보 스윙","早すぎるリリース"}},
            {"rel_name_Late", new[]{"Late release","동네 프로 스윙","遅いリリース"}},
            {"rel_when_Normal", new[]{"Happens at impact","임팩트에서 발생","インパクトで起きる"}},
            {"rel_when_Early", new[]{"Happens before impact","임팩트 이전에 발생","インパクト前に起きる"}},
            {"rel_when_Late", new[]{"Happens after impact","임팩트 이후에 발생","インパクト後に起きる"}},
            {"rel_note_Normal", new[]{"The perfect motion · goes farthest","완벽한 운동 · 가장 멀리","完璧な運動・一番遠くへ"}},
            {"rel_note_Early", new[]{"Loses speed and distance\nAppears when you only trace the swing form without putting force in your hands","속도 · 비거리 손해\n손에 힘을 안 주고 스윙폼만 그릴 경우 나타남","スピード・飛距離を損する\n手に力を入れずスイングの形だけをなぞると起きる"}},
            {"rel_note_Late", new[]{"Loses ball speed · low trajectory\nNot recommended in general; sometimes needed","볼스피드 손해 · 낮은 탄도\n보통은 권하지 않음, 경우에 따라 필요","ボールスピードを損する・低い弾道\n普通はおすすめしない、場合によっては必要"}},
            {"avatar_none", new[]{"Avatar not found","아바타를 찾지 못했습니다","アバターが見つかりません"}},
            {"trend_line", new[]{"First 3 avg {0} → last 3 avg {1}   {2}","처음 3회 평균 {0} → 최근 3회 평균 {1}   {2}","最初の3回平均 {0} → 直近3回平均 {1}   {2}"}},
            {"trend_up", new[]{"▲ better","▲ 좋아짐","▲ 改善"}},
            {"trend_down", new[]{"▼ not yet","▼ 아직","▼ まだ"}},
            {"set_n", new[]{"Set {0}","{0}세트","{0}セット"}},
            {"driver", new[]{"Driver","드라이버","ドライバー"}},
            {"measured", new[]{"Measured this swing","이번 스윙 — 잰 값","今回のスイング — 測定値"}},
            {"explain_title", new[]{"Explanation","설명","説明"}},
            {"follow_measured", new[]{"Follow-along swings","따라 친 스윙","まねしたスイング"}},
            {"follow_count_line", new[]{"Swing along like the video — pass after {0}","영상처럼 따라 치세요 — {0}번이면 통과","動画のようにスイング — {0}回で合格"}},
            {"step_skip_label", new[]{"Not counted","안 셈","カウントなし"}},
            {"step_skip", new[]{"This swing couldn't be measured (putter or no distance), so it wasn't counted","이번 스윙은 잴 수 없어(퍼터 · 비거리 없음) 세지 않았습니다","このスイングは測れなかったため（パター・飛距離なし）数えませんでした"}},
            {"follow_pass_title", new[]{"Passed","통과","合格"}},
            {"set_end_follow", new[]{"You swung along {0} times — passed!","{0}번 따라 쳤습니다 — 통과!","{0}回まねしてスイングしました — 合格！"}},
            {"dist_line", new[]{"Distance {0} · goal {1}","비거리 {0} · 목표 {1}","飛距離 {0}・目標 {1}"}},
            {"dist_value", new[]{"Distance {0}","비거리 {0}","飛距離 {0}"}},
            {"goal_dist", new[]{"Goal {0}","목표 {0}","目標 {0}"}},
            {"pf_goal_line", new[]{"Face − path {0} · goal: Straight","페이스 − 패스 {0} · 목표: 스트레이트","フェース − パス {0}・目標：ストレート"}},
            {"goal_pf", new[]{"Goal: Straight","목표: 스트레이트","目標：ストレート"}},
            {"pf_diff", new[]{"Face − path {0}","페이스 − 패스 {0}","フェース − パス {0}"}},
            {"pf_path_title", new[]{"Club Path","클럽 패스","クラブパス"}},
            {"pf_face_title", new[]{"Club Face","클럽 페이스","クラブフェース"}},
            {"pf_straight", new[]{"Straight — path 0°, face 0°: the club moves straight along the target line","스트레이트 — 패스 0° · 페이스 0°, 클럽이 목표선을 따라 똑바로 지나갑니다","ストレート — パス0°・フェース0°、クラブが目標ラインに沿ってまっすぐ通ります"}},
            {"pf_in2out", new[]{"In-to-out {0}° — the club moves from inside to outside","인투아웃 {0}° — 클럽이 안쪽에서 바깥쪽으로 지나갑니다","インサイドアウト {0}° — クラブが内側から外側へ通ります"}},
            {"pf_out2in", new[]{"Out-to-in {0}° — the club moves from outside to inside","아웃투인 {0}° — 클럽이 바깥쪽에서 안쪽으로 지나갑니다","アウトサイドイン {0}° — クラブが外側から内側へ通ります"}},
            {"pf_open", new[]{"Face open {0}° — the path is straight, but the face is open","페이스 열림 {0}° — 똑바로 지나가도 페이스가 열려 있습니다","フェースオープン {0}° — まっすぐ通ってもフェースが開いています"}},
            {"pf_closed", new[]{"Face closed {0}° — the path is straight, but the face is closed","페이스 닫힘 {0}° — 똑바로 지나가도 페이스가 닫혀 있습니다","フェースクローズ {0}° — まっすぐ通ってもフェースが閉じています"}},
            {"xp_smash_cap", new[]{"Hit the sweet spot and smash factor rises to 1.50","스위트 스팟에 맞으면 스매시 팩터가 1.50 까지 올라갑니다","スイートスポットに当たるとミート率が1.50まで上がります"}},
            {"xp_gap_cap", new[]{"Same shaft angle at address and impact = angle gap 0°","어드레스와 임팩트의 샤프트 각이 같으면 앵글갭 0° 입니다","アドレスとインパクトのシャフト角が同じならアングルギャップ0°です"}},
            {"measured_wait", new[]{"Swing — this swing's values appear here","스윙하면 이번 스윙의 값이 여기에 나옵니다","スイングすると今回の値がここに出ます"}},
            {"circle_key", new[]{"<color=#6FC7E8>Sky = backswing</color> · <color=#9EFF00>green = downswing</color> · white tick = impact","<color=#6FC7E8>하늘 = 백스윙</color> · <color=#9EFF00>연두 = 다운스윙</color> · 흰 눈금 = 임팩트","<color=#6FC7E8>水色 = バック</color>・<color=#9EFF00>黄緑 = ダウン</color>・白い目盛り = インパクト"}},
            {"arm_noclub", new[]{"Connect your club","클럽을 연결하세요","クラブを接続してください"}},
            {"arm_busy", new[]{"One moment…","잠시만요…","少々お待ちください…"}},
            {"arm_shot", new[]{"Reading your swing…","스윙을 읽는 중…","スイングを読み取り中…"}},
            // 스윙 단계 패널
            {"step_noclub_label", new[]{"Club","클럽","クラブ"}},
            {"step_idle_label", new[]{"① Ready","① 준비","① 準備"}},
            {"step_idle", new[]{"At address, press the club's start button","어드레스 자세에서 클럽의 시작 버튼을 누르세요","アドレスの姿勢でクラブのスタートボタンを押してください"}},
            {"step_hold_label", new[]{"② Hold still","② 멈추세요","② 止まって"}},
            {"step_hold", new[]{"Stay at address until the 'Start' sound","'Start' 소리가 날 때까지 그대로 멈추세요","「Start」の音が鳴るまでそのまま止まってください"}},
            {"step_go_label", new[]{"③ Swing","③ 스윙","③ スイング"}},
            {"follow_Wrist", new[]{"Follow the wrist-centered circle on the right!","오른쪽처럼 손목 중심 원운동을 따라 하세요!","右の絵のように手首中心の円運動をまねしましょう！"}},
            {"follow_Neck", new[]{"Follow the neck-centered circle on the right!","오른쪽처럼 목 중심 원운동을 따라 하세요!","右の絵のように首中心の円運動をまねしましょう！"}},
            {"follow_Spine", new[]{"Follow the spine-centered rotation on the right!","오른쪽처럼 척추 중심 회전운동을 따라 하세요!","右の絵のように背骨中心の回転運動をまねしましょう！"}},
            {"follow_Avatar", new[]{"Swing like the video — the avatar follows you!","영상처럼 스윙하세요 — 오른쪽 아바타가 따라 합니다!","動画のようにスイング — 右のアバターがついてきます！"}},
            {"follow_None", new[]{"Swing like the video!","영상처럼 스윙하세요!","動画のようにスイングしましょう！"}},
            {"step_ok_label", new[]{"Done! ✓","했습니다! ✓","できました！✓"}},
            {"step_fail_label", new[]{"Not yet","못했습니다","できませんでした"}},
            {"step_rec_label", new[]{"Recorded","기록했습니다","記録しました"}},
            {"step_count", new[]{"Swing {0} / {1}","스윙 {0} / {1}","スイング {0} / {1}"}},
            {"step_again_press", new[]{"Press the start button again","시작 버튼을 다시 누르세요","スタートボタンをもう一度押してください"}},
            {"step_guide", new[]{"Finish the driving-range guide first","드라이빙레인지 안내를 먼저 넘겨 주세요","ドライビングレンジの案内を先に進めてください"}},
            {"step_watch_label", new[]{"Video","영상","動画"}},
            {"step_watch", new[]{"Watch the video to the end","영상을 끝까지 보세요","動画を最後まで見てください"}},
            {"step_why_TooEarly", new[]{"You moved too early. Swing after the 'Start' sound","너무 일찍 움직였습니다. 'Start' 소리 뒤에 스윙하세요","動き出しが早すぎました。「Start」の音の後にスイングします"}},
            {"step_why_Lift", new[]{"The club wasn't at address when you pressed","버튼을 누를 때 어드레스 자세가 아니었습니다","ボタンを押したときアドレスの姿勢ではありませんでした"}},
            {"step_why_Address", new[]{"Address wasn't held. Stay still until 'Start'","어드레스가 잡히지 않았습니다. 'Start' 소리까지 멈춰 주세요","アドレスが決まりませんでした。「Start」まで止まってください"}},
            {"step_why_NoSwing", new[]{"No swing was read","스윙이 읽히지 않았습니다","スイングが読めませんでした"}},
            {"step_why_NoResponse", new[]{"The club didn't respond. Check the connection","클럽이 응답하지 않았습니다. 연결을 확인하세요","クラブが応答しませんでした。接続を確認してください"}},
            {"step_why_None", new[]{"Try again","다시 해 보세요","もう一度やってみましょう"}},
            {"full_btn", new[]{"Full text ▶","전문 보기 ▶","全文を見る ▶"}},
            {"full_close", new[]{"Close","닫기","閉じる"}},
            {"full_task", new[]{"What to do","할 일","やること"}},
            {"full_rule", new[]{"Success","성공 조건","成功条件"}},
            {"full_order", new[]{"How to swing here","스윙 순서","スイングの順番"}},
            {"full_order_text", new[]{"① At address, press the club's start button  ② Stay still until the 'Start' sound  ③ Swing like the picture on the right — it follows your club","① 어드레스 자세에서 클럽의 시작 버튼을 누릅니다  ② 'Start' 소리가 날 때까지 멈춥니다  ③ 오른쪽 그림처럼 스윙합니다 — 그림이 클럽을 따라 움직입니다","① アドレスの姿勢でクラブのスタートボタンを押します  ②「Start」の音が鳴るまで止まります  ③ 右の絵のようにスイングします — 絵がクラブに合わせて動きます"}},
            {"maxspeed_line", new[]{"Impact speed vs. top speed","임팩트 속도 = 최고속도의 몇 %","インパクト速度 = 最高速度の何%"}},
            // 규칙 결과 한 줄
            {"short_Path", new[]{"Path","패스","パス"}},
            {"short_Face", new[]{"Face","페이스","フェース"}},
            {"success", new[]{"Success","성공","成功"}},
            {"fail", new[]{"Try again","실패","失敗"}},
            {"count_values", new[]{"Set {0} · {1} / {2} swings","{0}세트 · {1} / {2}회","{0}セット・{1} / {2}回"}},
            {"remain_once", new[]{"Pass with one success","한 번 성공하면 통과","1回成功で合格"}},
            // 합격·세트 끝 창
            {"pass_title", new[]{"Passed","합격","合格"}},
            {"pass_body", new[]{"You reached the goal in {0} swings.\nOne more set helps your body remember.","{0}번 만에 목표를 넘었습니다.\n몸이 기억하도록 한 세트 더 해 보시는 걸 권합니다.","{0}回で目標を超えました。\n体が覚えるように、もう1セットをおすすめします。"}},
            {"one_more_set", new[]{"One more set","한 세트 더","もう1セット"}},
            {"set_end_title", new[]{"Set finished","세트 끝","セット終了"}},
            {"set_end_body", new[]{"{0} successes out of {1}.\nTry one more set.","{1}회 중 {0}회 성공했습니다.\n한 세트 더 해 보세요.","{1}回中{0}回成功しました。\nもう1セットやってみましょう。"}},
            {"set_end_values", new[]{"{0} swings done — mission complete.\nCompare your values with the video.","{0}회를 마쳤습니다 — 미션 완료.\n영상과 값을 비교해 보세요.","{0}回終わりました — ミッション完了。\n動画と値を比べてみましょう。"}},
            {"again", new[]{"Again","다시 하기","もう一度"}},
            {"to_list", new[]{"Lesson list","레슨 목록","レッスン一覧"}},
            // 시험 스윙
            {"test_chip", new[]{"Test swings ▾","시험 스윙 ▾","テストスイング ▾"}},
            {"test_title", new[]{"Coaching test swings","코칭 시험 스윙","コーチング テストスイング"}},
            {"test_note", new[]{"values from the file · nothing is saved (records, points, ranking, level)","파일 값 재생 · 기록·포인트·랭킹·레벨 안 남김","ファイル値で再生・記録／ポイント／ランキング／レベルは残りません"}},
            {"test_ignore_zone", new[]{"Ignore zone (test)","구역 무시(시험)","ゾーン無視（テスト）"}},
            {"test_lift", new[]{"Club lifted + button (avatar)","클럽 든 채 버튼 (아바타 연출)","クラブを上げたままボタン（アバター演出）"}},
            {"test_zone_out", new[]{"outside zones","구역 밖","ゾーン外"}},
            {"test_zone_ignored", new[]{"ignored for the test","시험이라 무시","テストのため無視"}},
            {"test_typed", new[]{"No.","번호","番号"}},
            {"test_owner", new[]{"Owner 09-24","사장님 09-24","オーナー 09-24"}},
            {"test_empty", new[]{"No test set — it plays in the editor only","시험 세트가 없습니다 — 에디터에서만 됩니다","テストセットがありません — エディタでのみ動きます"}},
            {"test_next", new[]{"Next ▶","다음 ▶","次へ ▶"}},
            {"test_list", new[]{"List","목록","一覧"}},
            {"test_file", new[]{"File","파일","ファイル"}},
            {"test_gap", new[]{"Gap","갭","ギャップ"}},
            {"test_tempo", new[]{"Tempo","템포","テンポ"}},
            {"test_expected", new[]{"Expected:","예상:","予想:"}},
            {"test_actual", new[]{"Actual:","실제:","実際:"}},
            {"test_zone", new[]{"zone","구역","ゾーン"}},
            {"test_none", new[]{"no issue (zone/left-right only)","문제 없음(구역·좌우만)","問題なし（ゾーン・左右のみ）"}},
            {"test_basics", new[]{"basics lessons","기본 설명 권유","基本説明をおすすめ"}},
            {"test_v_same", new[]{"✓ Same","✓ 같음","✓ 一致"}},
            {"test_v_diff", new[]{"✗ Different","✗ 다름","✗ 不一致"}},
            {"test_v_zone", new[]{"Zone Nice/Good — no coaching (rule)","구역 Nice/Good — 코칭 없음(규칙)","ゾーン Nice/Good — コーチングなし（ルール）"}},
            {"test_v_timeout", new[]{"Timed out","시간 초과","タイムアウト"}},
            {"test_busy", new[]{"A test swing is running","시험 스윙이 도는 중입니다","テストスイングの実行中です"}},
            {"test_need_dr", new[]{"Only in the driving range","드라이빙레인지에서만 됩니다","ドライビングレンジでのみ使えます"}},
            {"test_in_lesson", new[]{"Not during a lesson","레슨 중에는 안 됩니다","レッスン中は使えません"}},
            {"test_missing", new[]{"Not found:","찾을 수 없음:","見つかりません:"}},
            {"test_prev_shot", new[]{"The previous shot has not finished","앞 샷이 아직 끝나지 않았습니다","前のショットがまだ終わっていません"}},
            {"test_recording", new[]{"The club is recording a swing","클럽 스윙을 녹화하는 중입니다","クラブのスイングを記録中です"}},
            {"test_nofile", new[]{"File missing:","파일 없음:","ファイルがありません:"}},
            {"test_failed", new[]{"Could not start","시작하지 못했습니다","開始できませんでした"}},
            {"test_running", new[]{"playing…","재생 중…","再生中…"}},
            {"test_done", new[]{"Done","끝","完了"}},
            {"test_timeout", new[]{"Timed out — the shot did not finish","시간 초과 — 샷이 끝나지 않았습니다","タイムアウト — ショットが終わりませんでした"}},
            {"test_female", new[]{"Female","여","女性"}},
            {"test_male", new[]{"Male","남","男性"}},
            {"test_right", new[]{"right-handed","오른손","右打ち"}},
            {"test_left", new[]{"left-handed","왼손","左打ち"}},
            {"test_not_driver", new[]{"★switch to the driver","★드라이버로 바꾸세요","★ドライバーに替えてください"}},
            {"test_lv0", new[]{"Beginner","초급","初級"}},
            {"test_lv1", new[]{"Intermediate","중급","中級"}},
            {"test_lv2", new[]{"Pro","프로","プロ"}},
            {"test_lv3", new[]{"Coach","코치","コーチ"}},
            {"dir_Low", new[]{"low","낮음","低い"}},
            {"dir_Open", new[]{"open","열림","オープン"}},
            {"dir_Closed", new[]{"closed","닫힘","クローズ"}},
            {"dir_In2Out", new[]{"in-to-out","인투아웃","インサイドアウト"}},
            {"dir_Out2In", new[]{"out-to-in","아웃투인","アウトサイドイン"}},
            {"dir_Fast", new[]{"fast","빠름","速い"}},
            {"dir_Slow", new[]{"slow","느림","遅い"}},
            {"dir_Left", new[]{"left","왼쪽","左"}},
            {"dir_Right", new[]{"right","오른쪽","右"}},
            // 클럽을 든 채 버튼을 눌렀을 때 대사
            {"lift_oh", new[]{"Oh, oh?","오오?","あれれ？"}},
            {"lift_2", new[]{"Press the button after you take your address position.","어드레스 자세를 잡고 나서 누르세요.","アドレスの構えをとってから押してください。"}},
            {"lift_3", new[]{"The button tells the club your swing is starting.","버튼은 스윙 시작을 알려줍니다.","ボタンはスイングの開始を知らせます。"}},
            {"lift_4", new[]{"Swing after you see 'Start'.","'Start' 표시를 보고 나서 스윙하세요.","「Start」の表示を見てからスイングしてください。"}},
            // 메뉴 안내 대사
            {"menu_guide", new[]{"Go to Training or Play on a course, then press the button.","실력향상이나 코스 라운딩에 가서 버튼을 누르세요.","練習かラウンドに入ってからボタンを押してください。"}},
            {"menu_guide_training", new[]{"Go into a menu and practice your swing.","메뉴에 들어가서 스윙 연습하세요.","メニューに入ってスイングの練習をしてください。"}},
        };
    }
}
