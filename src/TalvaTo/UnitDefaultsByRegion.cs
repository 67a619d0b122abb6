using System;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace TalvaTo
{
    /// <summary>
    /// 거리·속도 표시 단위의 초기값을 단말기 나라로 정한다.
    /// PlayerPrefs 의 "Metric"·"Metric2" 가 비어 있을 때만 값을 채운다.
    /// 미국·영국은 야드·mph, 나머지는 미터·m/s.
    /// 이미 저장된 값(이 앱을 쓰던 기존 사용자)은 건드리지 않는다 — 손대는 건 "아직 값이 없을 때"뿐.
    /// 나라는 GetUserDefaultGeoName 으로 읽는다.
    /// </summary>
    internal static class UnitDefaultsByRegion
    {
        static readonly string[] YardMphCountries = { "US", "GB" };
        static string _country;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void ApplyDefaults()
        {
            bool noMetric = string.IsNullOrEmpty(PlayerPrefs.GetString("Metric"));
            bool noMetric2 = string.IsNullOrEmpty(PlayerPrefs.GetString("Metric2"));
            // Either key can be empty on its own; only the empty one is filled, so a saved
            // distance or speed choice is never overwritten.
            if (!noMetric && !noMetric2) return;          // 둘 다 이미 저장돼 있으면 할 일이 없다

            string country = "";
            // Any failure reading the country, including the native call being unavailable, leaves
            // "", which falls through to metres and m/s.
            try { country = (ReadDeviceCountry() ?? "").Trim().ToUpperInvariant(); }
            catch (Exception e) { Debug.LogWarning($"[UnitDefaultsByRegion] 나라를 못 읽었다 — 미터로: {e.Message}"); }

            bool yardMph = UsesYardMph(country);
            if (noMetric) PlayerPrefs.SetString("Metric", yardMph ? "Yard" : "Meter");
            if (noMetric2) PlayerPrefs.SetString("Metric2", yardMph ? "Hour" : "Second");
            Debug.Log($"[UnitDefaultsByRegion] 나라 '{country}' → {(yardMph ? "야드·mph" : "미터·m/s")}"
                + (noMetric ? "" : " (거리는 저장값 유지)") + (noMetric2 ? "" : " (속도는 저장값 유지)"));
        }

        /// <summary>
        /// This is an exact, case-sensitive match against upper-case two-letter codes, so "" or
        /// null gives false.
        /// </summary>
        internal static bool UsesYardMph(string country) => Array.IndexOf(YardMphCountries, country) >= 0;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern int GetUserDefaultGeoName(StringBuilder geoName, int geoNameCount);

        /// <summary>기기의 나라 코드 2글자(대문자). 못 알아내면 ""</summary>
        internal static string DeviceCountry()
        {
            // The result is cached after the first call, "" included, so a failed read is not
            // retried.
            if (_country != null) return _country;
            try { _country = (ReadDeviceCountry() ?? "").Trim().ToUpperInvariant(); }
            catch (Exception) { _country = ""; }
            return _country;
        }

        static string ReadDeviceCountry()
        {
            var sb = new StringBuilder(16);
            // The buffer holds 16 characters, and a return of 0 means failure and yields "".
            return GetUserDefaultGeoName(sb, sb.Capacity) > 0 ? sb.ToString() : "";
        }
    }
}
