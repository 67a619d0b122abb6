/*
 * Translates Korean capture-verification and detection messages into English or Japanese at call
 * time, based on the current LeanLocalization language. Tr reads the language and picks a column
 * of the table T. It compiles every Korean pattern of T into the shared array _rx once, then runs
 * each pattern's Replace over the string in table order, feeding each result into the next.
 * Numbers caught by capture groups are carried into the translated text through $1, $2 and so on.
 * If reading the language or translating fails, the untouched Korean input is returned.
 */
using System;
using System.Text.RegularExpressions;
using Lean.Localization;

namespace TalvaTo.HighSpeedCapture
{
    /// <summary>
    /// 정속 캡처의 검산·검출 사유 한글 문구를 현재 언어(LeanLocalization)로 바꿔 돌려준다.
    /// 한글 원본을 번역 테이블로 바꾼다. 한국어는 원본 그대로, 호출되는 시점의
    /// 현재 언어로 다시 만들므로 언어를 바꾸면 바로 따라 바뀐다. 번역에 없는 문구는 한글 원본.
    /// </summary>
    public static class CaptureReasonText
    {
        /// <summary>
        /// Compiled patterns, index-aligned with T. This stays null until the first non-Korean call
        /// builds it, and is then reused by every later call for both languages, since only the
        /// replacement column differs.
        /// </summary>
        static System.Text.RegularExpressions.Regex[] _rx;

        /// <summary>
        /// Returns ko with every matching table phrase replaced. Parts that match no pattern stay
        /// Korean, so a mixed message comes back partly translated. Example in English: '30장 중
        /// 12장에서만 몸이 잡혔습니다(40%).' becomes 'Your body was detected in only 12 of 30 frames (40%).',
        /// with groups 1, 2 and 3 placed as $2, $1 and $3.
        /// </summary>
        public static string Tr(string ko)
        {
            // Null and empty strings are returned as they are, before the language is read or any
            // pattern is built.
            if (string.IsNullOrEmpty(ko)) return ko;
            string lang;
            // If reading the current language throws, the Korean text is returned instead of
            // passing the exception to the caller.
            try { lang = LeanLocalization.CurrentLanguage; } catch { return ko; }
            // Korean needs no work, so no regex is compiled or run for it.
            if (lang == "Korean") return ko;
            // Every language other than Japanese falls through to the English column 1, including
            // a null or unrecognised name.
            int col = lang == "Japanese" ? 2 : 1; // 0=한국어(원본), 1=영어, 2=일본어
            // Exceptions from compiling or replacing are caught below and yield the original ko,
            // and any partial translation is discarded.
            try
            {
                // The array is built on the first call that actually translates; later calls go
                // straight to replacement.
                if (_rx == null)
                {
                    // Patterns are compiled into a local array and published to _rx only after all
                    // entries compile. If a constructor throws, _rx stays null, the catch returns
                    // ko, and the next call tries again.
                    var built = new Regex[T.Length];
                    // CultureInvariant keeps matching independent of the thread culture. No
                    // IgnoreCase is given, so the Korean text must match exactly, spaces and
                    // punctuation included.
                    for (int i = 0; i < T.Length; i++)
                        built[i] = new Regex(T[i][0], RegexOptions.CultureInvariant);
                    _rx = built;
                }
                // s starts as the Korean input and is rewritten in place by every table entry in
                // turn.
                var s = ko;
                // Replacements are chained, so each pattern sees the output of all earlier ones,
                // and table order decides which entry handles a phrase that several patterns could
                // match. For example, '검산 재확인 필요 — 손운동 한방향 정상' first gets its prefix rewritten to
                // 'Verification needs review — ', and a later entry then turns the rest into 'Hand
                // motion one-directional — normal'. Entries anchored with ^ and $ fire only when
                // the whole string at that point is exactly that label. A unit entry maps '임팩트 지연각
                // 12.5도' to 'Impact lag angle 12.5°'.
                for (int i = 0; i < T.Length; i++)
                    s = _rx[i].Replace(s, T[i][col]);
                // Text that matched nothing in T comes back still in Korean.
                return s;
            }
            catch { return ko; } // 번역 실패는 원본 반환
        }

        // [ko 패턴, 영어 치환, 일본어 치환] — 구체적인 패턴을 위에, 짧은 것을 아래에 둔다(긴 문구부터 매칭).
        // 단위는 숫자를 잡아 그대로 두고 앞뒤 문구만 번역(°/ms, (본 x/y), %, /, ★는 language-neutral).
        static readonly string[][] T = new string[][]
        {
            new string[]{"카메라에 사람이 제대로 안 잡혔습니다\\(본 (.*?)\\)\\.", "The camera did not capture you properly (body $1).", "カメラに人がきちんと映っていません（骨格 $1）。"},
            new string[]{"분석은 했지만 결과를 믿기 어렵습니다\\. 머리부터 발까지 나오게 맞춰 주세요\\.", "The swing was analyzed, but the result may not be reliable. Adjust the camera so you are visible from head to feet.", "分析はしましたが、結果は信頼しにくいです。頭から足まで映るように合わせてください。"},
            new string[]{"이번 스윙을 분석하고 있습니다\\. 끝나면 자동으로 표시됩니다\\.", "Analyzing this swing. Results will appear automatically when done.", "このスイングを分析中です。終わると自動で表示されます。"},
            new string[]{"이 키프레임 이미지가 아직 없습니다\\. 촬영·분석이 끝나지 않았습니다\\.", "This keyframe image is not ready yet. Recording or analysis is not finished.", "このキーフレーム画像はまだありません。撮影・分析が終わっていません。"},
            new string[]{"이 키프레임은 정상 검출되었습니다\\.", "This keyframe was detected normally.", "このキーフレームは正常に検出されました。"},
            new string[]{"아직 검산 정보가 없습니다\\. 분석이 끝나면 자동으로 갱신됩니다\\.", "No verification data yet. It will update automatically when analysis finishes.", "まだ検証情報がありません。分析が終わると自動で更新されます。"},
            new string[]{"검산 재확인 필요 — ", "Verification needs review — ", "検証の再確認が必要 — "},
            new string[]{"^정상 검출$", "Detected", "正常検出"},
            new string[]{"^검출 안내$", "Detection notice", "検出のお知らせ"},
            new string[]{"^검산 대기$", "Waiting for verification", "検証待ち"},
            new string[]{"클럽이 카메라 화면 밖으로 나갔습니다\\. 이 프레임의 클럽 위치는 추정값입니다\\.", "The club went outside the camera view. The club position in this frame is estimated.", "クラブがカメラの画面外に出ました。このフレームのクラブ位置は推定値です。"},
            new string[]{"이 프레임에서 클럽을 찾지 못했습니다\\. 클럽이 화면 밖이거나 배경과 구분이 안 됩니다\\.", "The club could not be found in this frame. It is out of view or blends into the background.", "このフレームでクラブが見つかりませんでした。クラブが画面外にあるか、背景と区別できません。"},
            new string[]{"클럽 방향이 팔 각도와 맞지 않습니다\\. 검출이 다른 물체를 잡았을 수 있습니다\\.", "The club direction does not match the arm angle. Another object may have been detected.", "クラブの向きが腕の角度と合いません。別の物体を検出した可能性があります。"},
            new string[]{"클럽이 흐릿해 확신이 낮습니다\\. 속도가 빨라 잔상만 남은 구간입니다\\.", "The club is blurred, so confidence is low. It moved too fast and left only a motion trail.", "クラブがぼやけていて確信度が低いです。速度が速く残像だけが残った区間です。"},
            new string[]{"클럽을 직접 못 보고 손·자세로 추정했습니다\\.", "The club was not seen directly; its position was estimated from your hands and posture.", "クラブを直接確認できず、手と姿勢から推定しました。"},
            new string[]{"(\\d+)장 중 (\\d+)장에서만 몸이 잡혔습니다\\((\\d+)%\\)\\.", "Your body was detected in only $2 of $1 frames ($3%).", "$1枚中$2枚でのみ体が検出されました（$3%）。"},
            new string[]{"몸이 잡힌 프레임이 없습니다\\.", "No frames captured your body.", "体が検出されたフレームがありません。"},
            new string[]{"이 구간에서 몸이 잡히지 않았습니다\\.", "Your body was not detected in this phase.", "この区間で体が検出されませんでした。"},
            new string[]{"클럽도 이 구간에서는 보이지 않았습니다\\.", "The club was not visible in this phase either.", "クラブもこの区間では見えませんでした。"},
            new string[]{"몸을 제대로 못 잡아 클럽 위치도 신뢰할 수 없습니다\\.", "Your body was not detected properly, so the club position is not reliable either.", "体を正しく検出できなかったため、クラブ位置も信頼できません。"},
            new string[]{"이 구간은 안 나왔습니다\\.", "This phase was not captured.", "この区間は映っていませんでした。"},
            new string[]{"이 구간의 프레임 이미지가 없습니다\\.", "There is no frame image for this phase.", "この区間のフレーム画像がありません。"},
            new string[]{"이 키프레임 이미지를 만들지 못했습니다\\.", "This keyframe image could not be made.", "このキーフレーム画像を作成できませんでした。"},
            new string[]{"검산 실패: ", "Verification failed: ", "検証失敗："},
            new string[]{"다운→임팩트 (\\S+)ms", "Down→impact $1ms", "ダウン→インパクト $1ms"},
            new string[]{"임팩트 지연각 (\\S+)도", "Impact lag angle $1°", "インパクト遅延角 $1度"},
            new string[]{"임팩트 팔각 (\\S+)도", "Impact arm angle $1°", "インパクト腕角 $1度"},
            new string[]{"손운동 되감김 (\\d+)프레임\\(허용 (\\d+)\\) 량 (\\S+)도/폭 (\\S+)도", "Hand motion reversed $1 frames (allowed $2), amount $3°/span $4°", "手の動きの巻き戻し $1フレーム（許容 $2）量 $3度/幅 $4度"},
            new string[]{"손운동 한방향 정상", "Hand motion one-directional — normal", "手の動き一方向 — 正常"},
            new string[]{"측정 불가\\(포즈/클럽 부족\\)", "Cannot measure (not enough pose/club data)", "測定不可（ポーズ/クラブ不足）"},
            new string[]{" ★간격 과다", " ★gap too long", " ★間隔過大"},
            new string[]{" ★손운동 미해소", " ★hand motion unresolved", " ★手の動き未解消"},
            new string[]{" ★범위 밖", " ★out of range", " ★範囲外"},
            new string[]{"카메라가 사람에게 너무 가깝습니다\\. 온몸이 들어오게 뒤로 물러나 주세요\\.", "The camera is too close. Step back so your whole body is in view.", "カメラが近すぎます。全身が入るように下がってください。"},
            new string[]{"몸이 화면 안에 다 들어오지 않았습니다\\. 머리부터 발까지 나오게 카메라를 맞춰 주세요\\.", "Your whole body is not in the frame. Adjust the camera so you are visible from head to feet.", "体が画面に収まっていません。頭から足まで映るようにカメラを合わせてください。"},
            new string[]{"하체\\(발목\\)가 화면에 잡히지 않아 자세 기준이 흔들립니다\\. 카메라를 조금 뒤로 빼 주세요\\.", "Your lower body (ankles) is not in view, so the posture reference is unstable. Move the camera back a little.", "下半身（足首）が映っていないため姿勢の基準が不安定です。カメラを少し後ろに下げてください。"},
            new string[]{"허리 아래가 화면에 잡히지 않습니다\\. 온몸이 나오게 카메라를 맞춰 주세요\\.", "Below your waist is not in view. Adjust the camera so your whole body is visible.", "腰から下が映っていません。全身が映るようにカメラを合わせてください。"},
            new string[]{"카메라에서 사람을 찾지 못했습니다\\. 온몸이 보이게 카메라를 맞춰 주세요\\.", "No person was found in the camera. Adjust the camera so your whole body is visible.", "カメラで人が見つかりませんでした。全身が見えるようにカメラを合わせてください。"},
            new string[]{"정면 촬영이 아니라 판정할 수 없습니다\\. 카메라를 골퍼 정면에 놓아 주세요\\.", "Cannot judge because this is not a face-on shot. Place the camera directly in front of the golfer.", "正面撮影ではないため判定できません。カメラをゴルファーの正面に置いてください。"},
            new string[]{"이 구간에서 몸이 잡히지 않아 판정할 수 없습니다\\.", "Cannot judge because your body was not detected in this phase.", "この区間で体が検出されず判定できません。"},
            new string[]{"이 구간에서 클럽을 찾지 못했습니다\\.", "The club could not be found in this phase.", "この区間でクラブが見つかりませんでした。"},
            new string[]{"손·발을 잡지 못해 판정할 수 없습니다\\.", "Cannot judge because hands and feet were not detected.", "手・足を検出できず判定できません。"},
            new string[]{"어드레스에서 손이 양발 사이에 있지 않습니다\\(본 검출 오류\\)\\. 다시 촬영해 주세요\\.", "At address your hands are not between your feet (body detection error). Please record again.", "アドレスで手が両足の間にありません（骨格検出エラー）。撮り直してください。"},
            new string[]{"스타트 전에 이미 스윙이 시작돼 클럽 헤드가 양발 밖에 있습니다\\.", "The swing started before recording began; the club head is outside your feet.", "スタート前にスイングが始まり、クラブヘッドが両足の外にあります。"},
            new string[]{"어드레스: 손이 양발 사이, 헤드가 발 사이 — 정상\\.", "Address: hands and club head between your feet — normal.", "アドレス：手とヘッドが両足の間 — 正常。"},
            new string[]{"손·눈을 잡지 못해 판정할 수 없습니다\\.", "Cannot judge because hands and eyes were not detected.", "手・目を検出できず判定できません。"},
            new string[]{"탑: 손이 눈 높이 이상 — 정상\\.", "Top: hands at or above eye level — normal.", "トップ：手が目の高さ以上 — 正常。"},
            new string[]{"탑에서 손이 눈 높이 아래입니다\\. 백스윙을 더 올려 주세요\\.", "At the top your hands are below eye level. Take the backswing higher.", "トップで手が目の高さより下です。バックスイングをもっと上げてください。"},
            new string[]{"피니시: 손이 눈 높이를 지남 — 정상\\.", "Finish: hands past eye level — normal.", "フィニッシュ：手が目の高さを越えた — 正常。"},
            new string[]{"피니시에서 손이 눈 높이 아래에서 멈췄습니다\\.", "At the finish your hands stopped below eye level.", "フィニッシュで手が目の高さより下で止まりました。"},
            new string[]{"팔을 잡지 못해 손선분 각도를 낼 수 없습니다\\.", "Cannot measure the hand-line angle because the arms were not detected.", "腕を検出できず、手の線分の角度を出せません。"},
            new string[]{"다운스윙에서 클럽이 지면과 수평인 순간을 잡지 못했습니다\\(검출된 클럽이 수평이 아님\\)\\.", "Could not capture the moment the club is parallel to the ground in the downswing (the detected club is not horizontal).", "ダウンスイングでクラブが地面と水平になる瞬間を捉えられませんでした（検出したクラブが水平ではありません）。"},
            new string[]{"다운: 클럽 수평 시점의 손선분 (\\S+)° \\(정상 −40~−10\\)", "Down: hand-line angle at club horizontal $1° (normal −40 to −10)", "ダウン：クラブ水平時の手の線分 $1°（正常 −40〜−10）"},
            new string[]{"다운스윙 때 손선분이 (\\S+)° 입니다\\(정상 −40~−10\\)\\. 클럽이 수평일 때 손이 아직 높습니다\\.", "In the downswing the hand-line angle is $1° (normal −40 to −10). Your hands are still high when the club is horizontal.", "ダウンスイングで手の線分が$1°です（正常 −40〜−10）。クラブが水平のとき手がまだ高いです。"},
            new string[]{"어드레스·임팩트의 목 위치를 잡지 못해 판정할 수 없습니다\\.", "Cannot judge because the neck position at address and impact was not detected.", "アドレス・インパクトの首の位置を検出できず判定できません。"},
            new string[]{"임팩트: 목 변이 (\\S+)° \\(정상 3° 이내\\)", "Impact: neck shift $1° (normal within 3°)", "インパクト：首のずれ $1°（正常 3°以内）"},
            new string[]{"임팩트 때 목이 어드레스보다 (\\S+)° 틀어졌습니다\\(정상 3° 이내\\)\\.", "At impact your neck shifted $1° from address (normal within 3°).", "インパクトで首がアドレスより$1°ずれました（正常 3°以内）。"},
            new string[]{"팔로우에서 클럽이 지면과 수평인 순간을 잡지 못했습니다\\(검출된 클럽이 수평이 아님\\)\\.", "Could not capture the moment the club is parallel to the ground in the follow-through (the detected club is not horizontal).", "フォローでクラブが地面と水平になる瞬間を捉えられませんでした（検出したクラブが水平ではありません）。"},
            new string[]{"팔로우: 클럽 수평 시점의 손선분 (\\S+)° \\(정상 60\\.1~90\\)", "Follow: hand-line angle at club horizontal $1° (normal 60.1 to 90)", "フォロー：クラブ水平時の手の線分 $1°（正常 60.1〜90）"},
            new string[]{"팔로우 때 손선분이 (\\S+)° 입니다\\(정상 60\\.1~90\\)\\. 클럽이 수평일 때 손이 낮습니다\\.", "In the follow-through the hand-line angle is $1° (normal 60.1 to 90). Your hands are low when the club is horizontal.", "フォローで手の線分が$1°です（正常 60.1〜90）。クラブが水平のとき手が低いです。"},
            new string[]{"판정 규칙 없음", "No rule for this phase", "判定ルールなし"},
            new string[]{"측정없음", "N/A", "測定なし"},
        };
    }
}
