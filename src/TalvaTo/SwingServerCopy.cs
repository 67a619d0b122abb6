/*
 * Normalises a swing JSON string for upload. Numeric string values of the listed keys are
 * rewritten from the device culture to '.' decimals and '-' signs, and the first saveTime stamp is
 * converted from device local time to UTC+9. Make chains both steps, while Num and KstStamp can
 * also be used alone. Each conversion returns its input unchanged when it cannot parse it.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TalvaTo
{
    // 서버에 보낼 JSON에서 lastSwing을 .csv에 쓰는 것과 동일한 정규화:
    //  ① 숫자를 invariant(점/하이픈)로, ② 저장(saveTime)을 한국 시간(KST, UTC+9)으로.
    public static class SwingServerCopy
    {
        /// <summary>
        /// A fixed offset with no daylight saving rule.
        /// </summary>
        static readonly TimeSpan KST = TimeSpan.FromHours(9);

        /// <summary>
        /// The same pattern is used to parse the input stamp and to format the output, so the
        /// converted text keeps the original layout.
        /// </summary>
        const string STAMP = "yyyy-MM-dd-HH-mm-ss";

        // 스윙 수치 필드 — string으로 직렬화되는 숫자들(서버는 이를 float로 파싱).
        static readonly Regex NumberField = new Regex(
            "\"(Speed|FaceAngle|PathAngle|AttackAngle|SpinLoft|SmashFactor|Tempo|AddressClubX|AddressClubY|AddressClubZ|ImpactClubX|ImpactClubZ|TopTime|ImpactTime|TotalTime|TotalDistance|CarryDistance|Time|Angle)\":\"([^\"]*)\"");
        static readonly Regex SaveTimeField = new Regex("\"saveTime\":\"([^\"]*)\"");

        /// <summary>
        /// Fast path: when the culture already writes '.' and '-', numbers need no rewriting.
        /// </summary>
        static bool CultureIsInvariantLike()
        {
            NumberFormatInfo n = CultureInfo.CurrentCulture.NumberFormat;
            return n.NumberDecimalSeparator == "." && n.NegativeSign == "-";
        }

        // 현재 문화권 표기의 숫자 문자열을 invariant(점/하이픈) 표기로 변환(비숫자·빈값은 원본 유지).
        public static string Num(string s)
        {
            if (string.IsNullOrEmpty(s) || CultureIsInvariantLike()) return s;
            NumberFormatInfo n = CultureInfo.CurrentCulture.NumberFormat;
            // TryParse only checks that s is a number in the current culture; the text itself is
            // changed by character replacement, so '-3,25' under a comma culture becomes '-3.25'.
            if (!float.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out float v)) return s;
            string t = s;
            if (n.NegativeSign != "-") t = t.Replace(n.NegativeSign, "-");
            if (n.NumberDecimalSeparator != ".") t = t.Replace(n.NumberDecimalSeparator, ".");
            return t;
        }

        // lastSwingCopy(현재 문화권 WebSwingData) JSON → invariant 숫자 문자열.
        public static string ToInvariant(string json)
        {
            if (string.IsNullOrEmpty(json) || CultureIsInvariantLike()) return json;
            // Keys not in NumberField's list, and values that fail to parse, pass through
            // untouched.
            return NumberField.Replace(json, m =>
                "\"" + m.Groups[1].Value + "\":\"" + Num(m.Groups[2].Value) + "\"");
        }

        // 저장 스탬프(yyyy-MM-dd-HH-mm-ss) + 기기 오프셋 → 한국 시간 스탬프.
        public static string KstStamp(string localStamp, TimeSpan offset)
        {
            if (string.IsNullOrEmpty(localStamp) ||
                !DateTime.TryParseExact(localStamp, STAMP, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out DateTime local))
                return localStamp;
            // The stamp is tied to the given offset and then shifted to +09:00; for example,
            // 14-30-00 at +01:00 becomes 22-30-00, rolling into the next day when needed.
            DateTimeOffset dto = new DateTimeOffset(local, offset).ToOffset(KST);
            return dto.ToString(STAMP, CultureInfo.InvariantCulture);
        }

        public static string KstStamp(string localStamp)
        {
            if (string.IsNullOrEmpty(localStamp) ||
                !DateTime.TryParseExact(localStamp, STAMP, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out DateTime local))
                return localStamp;
            // The offset is looked up for the stamp's own moment, so a local daylight saving
            // period at that time is honoured.
            return KstStamp(localStamp, TimeZoneInfo.Local.GetUtcOffset(local));
        }

        // json(현재 문화권 결과) → 서버 전송용: 숫자 invariant + saveTime KST.
        public static string Make(string json)
        {
            if (string.IsNullOrEmpty(json)) return json;
            try
            {
                string s = ToInvariant(json);
                // Only the first saveTime is converted (count 1), and this happens even when
                // ToInvariant returned the text unchanged.
                return SaveTimeField.Replace(s, m =>
                    "\"saveTime\":\"" + KstStamp(m.Groups[1].Value) + "\"", 1);
            }
            catch (Exception) { return json; }
        }
    }
}
