/*
 * Connects the body-framing check to the saved swing data. Evaluate asks SgCamBodyFraming whether
 * the ready gate passes, stores that verdict back through SetReadyGateResult, and returns it along
 * with coverage and sample count. MarkResult later writes the verdict and coverage into the
 * swing's keypoints/meta.json. Both methods swallow exceptions, so a check that throws counts as a
 * pass and a failed write is silent.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using OpenCVForUnity.UnityUtils.Helper;
using UnityEngine;

namespace TalvaTo.HighSpeedCapture
{
    /// <summary>
    /// 라이브 캡처 중 '몸 전체 프레임 인식' 게이트를 판정해 `SgCamBodyFraming.SetReadyGateResult`로 넘기고,
    /// 게이트 결과를 스윙 폴더의 keypoints/meta.json에 기록한다.
    /// </summary>
    public static class SwingBodyGate
    {
        /// <summary>`SgCamBodyFraming.ReadyGatePass` 결과를 `SetReadyGateResult`에 반영하고 반환한다.
        /// 판정 중 예외가 나면 통과(true)로 둔다.</summary>
        public static bool Evaluate(string tag, out float coverage, out int samples)
        {
            bool pass = true;
            // These defaults are kept if ReadyGatePass never sets the values.
            coverage = -1f;
            samples = 0;
            try
            {
                pass = OpenCVForUnity.UnityUtils.Helper.SgCamBodyFraming.ReadyGatePass(ref coverage, ref samples, 0.9f, 5);
                OpenCVForUnity.UnityUtils.Helper.SgCamBodyFraming.SetReadyGateResult(pass);
            }
            catch (Exception) { pass = true; }
            return pass;
        }

        /// <summary>hispeed 폴더의 상위(스윙) 폴더 keypoints/meta.json에 bodyGateFailed/bodyCoverage를 기록한다.
        /// 파일이 있으면 첫 '{' 뒤에 삽입(이미 기록돼 있으면 그대로), 없으면 분석 결과 없음 상태로 새로 만든다.</summary>
        public static void MarkResult(string hispeedFolder, bool ok, float coverage, string tag)
        {
            try
            {
                // Example: hispeedFolder .../swing01/hispeed gives
                // .../swing01/keypoints/meta.json.
                string swingFolder = Directory.GetParent(hispeedFolder).FullName;
                string keypointsFolder = Path.Combine(swingFolder, "keypoints");
                Directory.CreateDirectory(keypointsFolder);
                string metaPath = Path.Combine(keypointsFolder, "meta.json");
                CultureInfo ci = CultureInfo.InvariantCulture;
                // Invariant culture keeps a dot as the decimal separator in the JSON; coverage
                // 0.87654 is written as 0.877 and -1 as -1.
                string gateFields = "  \"bodyGateFailed\": " + (ok ? "false" : "true") + ",\n  \"bodyCoverage\": " + coverage.ToString("0.###", ci) + ",\n";

                if (File.Exists(metaPath))
                {
                    string json = File.ReadAllText(metaPath);
                    // A file that already has the gate fields is left untouched, so the first
                    // recorded result is kept.
                    if (json.Contains("\"bodyGateFailed\"")) return;
                    int brace = json.IndexOf('{');
                    if (brace < 0) return;
                    // The fields are inserted as plain text right after the first '{', without
                    // parsing the rest of the JSON.
                    File.WriteAllText(metaPath, json.Substring(0, brace + 1) + "\n" + gateFields + json.Substring(brace + 1).TrimStart('\n', '\r'));
                    return;
                }

                var sb = new StringBuilder(512);
                sb.Append("{\n").Append(gateFields);
                sb.Append("  \"swing\": \"").Append(Path.GetFileName(swingFolder)).Append("\",\n");
                sb.Append("  \"generatedAt\": \"").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", ci)).Append("\",\n");
                sb.Append("  \"made\": 0,\n");
                sb.Append("  \"verified\": false,\n");
                sb.Append("  \"verifyDetail\": \"분석 결과가 만들어지지 않았습니다.\",\n");
                sb.Append("  \"points\": []\n}\n");
                File.WriteAllText(metaPath, sb.ToString());
            }
            catch (Exception) { }
        }
    }
}
