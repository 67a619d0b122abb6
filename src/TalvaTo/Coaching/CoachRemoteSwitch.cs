/*
 * Fetches a remote JSON file and caches two flags from it in PlayerPrefs: one turns the coaching
 * preview off and one turns sync off. Refresh only starts the request, and the completion callback
 * writes the preferences. Off and SyncOff therefore reflect the last completed fetch, not one
 * still in flight.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace TalvaTo.Coaching
{
    /// <summary>
    /// 원격 기능 스위치. 받아 온 값은 PlayerPrefs 에 저장해 두고 다음 확인 때 쓴다.
    /// </summary>
    internal static class CoachRemoteSwitch
    {
        private const string Url = "https://storage.example/coach-config/Video/Lesson/switch.json";
        private const string PrefOff = "CoachRemoteOff";
        private const string PrefSyncOff = "CoachSyncOff";

        /// <summary>
        /// A missing preference reads as 0, so both features stay on until a fetch says otherwise.
        /// </summary>
        public static bool Off { get { return PlayerPrefs.GetInt(PrefOff, 0) == 1; } }
        public static bool SyncOff { get { return PlayerPrefs.GetInt(PrefSyncOff, 0) == 1; } }

        public static void Refresh()
        {
            // Errors while starting the request are swallowed and the stored flags are kept.
            try
            {
                var req = UnityWebRequest.Get(Url);
                // Timeout is in seconds.
                req.timeout = 10;
                req.SendWebRequest().completed += _ =>
                {
                    // The request is disposed in finally whether or not the body could be read.
                    try
                    {
                        // On failure, the stored values are left as they were.
                        if (req.result == UnityWebRequest.Result.Success)
                        {
                            var body = req.downloadHandler.text ?? string.Empty;
                            // "coach": false 가 있으면 끄고, 없으면 다시 켠다. "sync" 도 같다.
                            bool off = System.Text.RegularExpressions.Regex.IsMatch(
                                body, "\"coach\"\\s*:\\s*false");
                            // The body is matched by pattern rather than parsed, and whitespace
                            // around the colon is allowed. Any body without the false pair turns
                            // the feature back on; e.g. {"coach": false} stores 1, while {"coach":
                            // true} or {} stores 0. The value is saved only when it changes.
                            if (off != Off) { PlayerPrefs.SetInt(PrefOff, off ? 1 : 0); PlayerPrefs.Save(); }
                            bool noSync = System.Text.RegularExpressions.Regex.IsMatch(
                                body, "\"sync\"\\s*:\\s*false");
                            if (noSync != SyncOff) { PlayerPrefs.SetInt(PrefSyncOff, noSync ? 1 : 0); PlayerPrefs.Save(); }
                        }
                    }
                    catch (Exception) { }
                    finally { req.Dispose(); }
                };
            }
            catch (Exception) { }
        }
    }
}
