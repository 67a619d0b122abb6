/*
 * Finds a map's asset bundle file in the persistent maps folder, or downloads it from the bundle
 * server, and reports the outcome through the fileExists and fileError flags for callers to poll.
 * GetBucketObject works out the map number, blocks locked premium maps, and then either reuses a
 * playable cached file or downloads a new one. A cached file is checked once per session with a
 * background HEAD request, and a size mismatch marks it stale in MapCache, so a later call throws
 * it away and fetches it again. Each finished download or check updates MapCache, stamps a date in
 * PlayerPrefs and refreshes the matching map card.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using HutongGames.PlayMaker;

public class LoadAssetBundlesGoogle : MonoBehaviour
{
    /// <summary>
    /// This is only set in Start, so GetBucketObject needs Start to have run before it can build
    /// local paths.
    /// </summary>
    private string assetBundleDir;
    public bool fileExists = false;
    public bool fileError = false;
    private string fieldOri;

    [SerializeField] private string baseUrl = "https://bundles.example/upload/Map";

    /// <summary>
    /// This set is static, so lowercase map numbers confirmed against the server stay skipped by
    /// every instance for the rest of the process.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> _verifiedThisSession = new System.Collections.Generic.HashSet<string>();

    private void Start()
    {
        assetBundleDir = System.IO.Path.Combine(SgPaths.PersistentDataPath, "maps");
    }

    public void GetBucketObject(string field)
    {
        // Both flags go back to false first, so a caller polling them sees a result only from this
        // request.
        fileExists = false;
        fileError = false;

        if (string.IsNullOrWhiteSpace(field))
        {
            // A blank argument is resolved first from the map name shown in the selection UI, then
            // from the PlayMaker global, and the request fails if both come back empty.
            field = TryResolveCurrentFieldNo();
            if (string.IsNullOrEmpty(field)) field = TryGetGlobalMapCode();
            if (string.IsNullOrEmpty(field))
            {
                fileError = true;
                return;
            }
        }

        // 미구매 맵 차단.
        if (PremiumGate.IsLocked(field))
        {
            PremiumGate.NotifyLockedAttempt(field);
            fileError = true;
            return;
        }

        // DownloadFile reads this field, not its own argument, when it records, stamps and
        // refreshes the map after the transfer.
        fieldOri = field;
        string field_lower = field.ToLower();
        string url = BuildBundleUrl(field);
        string localPath = System.IO.Path.Combine(assetBundleDir, field_lower);

        // When offline, needsRefresh and isStale stay false, so a playable cached file is always
        // used. When online, a changed catalog date or an earlier size mismatch deletes the file,
        // and control falls through to DownloadFile.
        if (MapCache.IsPlayable(field))
        {
            int catalogForRefresh = FindCatalogUpdateDate(field);
            bool online = UnityEngine.Application.internetReachability != NetworkReachability.NotReachable;
            bool needsRefresh = online && MapCache.NeedsRefresh(field, catalogForRefresh);
            bool isStale = online && MapCache.IsStale(field);
            // Forget returns false when the file cannot be deleted. The existing file is then kept
            // and used, and the download is skipped.
            bool forgotten = (needsRefresh || isStale) && MapCache.Forget(field, needsRefresh ? "카탈로그에 새 버전" : "지난 서버 대조에서 크기가 달랐음");
            if (!forgotten)
            {
                RefreshCardDownloadedState(field);
                MarkHaveCurrentVersion(field);
                fileExists = true;

                // 이 세션에서 아직 서버와 대조하지 않은 맵이면, 지금 파일을 그대로 쓰면서
                // 찾아보고 온다.
                if (online && !_verifiedThisSession.Contains(field_lower) && !MapCache.IsStale(field))
                {
                    StartCoroutine(VerifyInBackground(field, url, localPath, catalogForRefresh));
                }
                return;
            }
        }
        else if (Application.internetReachability == NetworkReachability.NotReachable)
        {
            fileError = true;
            return;
        }

        // Reached when online and the file is missing, has a length mismatch, or was just
        // forgotten.
        StartCoroutine(DownloadFile(url, localPath));
    }

    /// <summary>서버 파일 크기를 HEAD로 받아 저장된 파일과 대조한다. 같으면 기록하고, 다르면 다음 실행에서 다시 받도록 표시한다.</summary>
    private IEnumerator VerifyInBackground(string field, string url, string localPath, int catalogUpdateDate)
    {
        string key = field.ToLowerInvariant();
        // A length of -1 stands for unknown. Any check that needs a positive value then skips that
        // side, and nothing is written.
        long localLen = -1L;
        try { localLen = new System.IO.FileInfo(localPath).Length; } catch { }
        long serverLen = -1L;
        using (UnityWebRequest head = UnityWebRequest.Head(url))
        {
            // 확인은 급하지 않다(놓치면 다음 실행에서 다시 한다).
            head.timeout = 5;
            yield return head.SendWebRequest();
            if (head.result == UnityWebRequest.Result.Success)
            {
                long len; if (long.TryParse(head.GetResponseHeader("Content-Length"), out len) && len > 0L) serverLen = len;
            }
        }
        // If either length is unknown, nothing is written and the key is not added, so the next
        // GetBucketObject call tries again.
        if (serverLen > 0L && localLen > 0L && serverLen != localLen)
        {
            // 기록은 바로 무효화가 아니라 '다음 한 번의 시작에서 다시 확인'이다.
            _verifiedThisSession.Remove(key);
            MapCache.MarkStale(field, localLen, serverLen);
        }
        else if (serverLen > 0L && localLen == serverLen)
        {
            // 바이트까지 맞춘 것으로 확인됐다.
            MapCache.Record(field, localLen, catalogUpdateDate);
            _verifiedThisSession.Add(key);
            StampDownloadDate(field, catalogUpdateDate);
        }
    }

    public void MarkHaveCurrentVersion(string no)
    {
        if (string.IsNullOrEmpty(no)) return;
        StampDownloadDate(no, FindCatalogUpdateDate(no));
    }

    /// <summary>맵 받은 날짜(yyMMdd)를 PlayerPrefs에 맵 번호 키로 남긴다. 카탈로그 날짜보다 이르면 카탈로그 날짜를 쓴다.</summary>
    private void StampDownloadDate(string no, int catalogUpdateDate)
    {
        if (string.IsNullOrEmpty(no)) return;
        int mapDate = 0;
        // The date comes from FbManager's fbTime when it parses in the exact format. A parse
        // failure is swallowed and leaves mapDate at 0.
        GameObject fb = GameObject.Find("FbManager");
        if (fb != null)
        {
            FbManager fm = fb.GetComponent<FbManager>();
            if (fm != null && !string.IsNullOrEmpty(fm.fbTime))
                try { System.DateTime fd = System.DateTime.ParseExact(fm.fbTime, "yyyy-MM-ddTHH:mm:ss", null); mapDate = int.Parse(fd.ToString("yyMMdd")); } catch (System.Exception) { }
        }
        if (mapDate <= 0) mapDate = int.Parse(System.DateTime.Now.ToString("yyMMdd"));
        // As yyMMdd integers compare in date order, this keeps the later of the two dates. A
        // catalog date of 0 leaves mapDate unchanged.
        if (catalogUpdateDate > 0 && mapDate < catalogUpdateDate) mapDate = catalogUpdateDate;
        PlayerPrefs.SetInt(no, mapDate);
        PlayerPrefs.Save();
    }

    /// <summary>같은 번호의 맵 카드의 내려받음 상태를 다시 그리고 버튼을 누를 수 있게 한다.</summary>
    private void RefreshCardDownloadedState(string no)
    {
        if (string.IsNullOrEmpty(no)) return;
        // Inactive cards are included. Only the first card whose number matches, ignoring case, is
        // refreshed and made clickable.
        foreach (fieldInfo card in UnityEngine.Object.FindObjectsByType<fieldInfo>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (card == null || string.IsNullOrEmpty(card.No) || !string.Equals(card.No, no, System.StringComparison.OrdinalIgnoreCase)) continue;
            card.RefreshDownloadedState();
            Button button = card.GetComponent<Button>();
            if (button != null) button.interactable = true;
            return;
        }
    }

    private int FindCatalogUpdateDate(string field)
    {
        // FindObjectsOfType skips inactive cards, so 0 is returned when no active card has this
        // number. NeedsRefresh then returns false and StampDownloadDate skips the catalog
        // comparison.
        foreach (fieldInfo card in UnityEngine.Object.FindObjectsOfType<fieldInfo>())
        {
            if (card != null && !string.IsNullOrEmpty(card.No) && string.Equals(card.No, field, System.StringComparison.OrdinalIgnoreCase))
                return card.updateDate;
        }
        return 0;
    }

    public string BuildBundleUrl(string field)
    {
        // For example, a map "AB12" that is not premium resolves to baseUrl + "/Android/ab12".
        string platform = PremiumCourseRegistry.HasPremiumMap(field) ? "StandaloneWindows64" : "Android";
        return baseUrl + "/" + platform + "/" + field.ToLower();
    }

    /// <summary>맵 번들을 .part 파일로 받은 뒤 길이를 확인하고 제자리로 옮긴다.</summary>
    private IEnumerator DownloadFile(string url, string localPath)
    {
        // The bundle is written to a side file first, so a partial transfer never takes the place
        // of a playable file at localPath.
        string partPath = localPath + ".part";
        void DeletePart()
        {
            try { if (System.IO.File.Exists(partPath)) System.IO.File.Delete(partPath); } catch { }
        }

        using (UnityWebRequest request = UnityWebRequest.Get(url))
        {
            if (!System.IO.Directory.Exists(assetBundleDir))
            {
                try { System.IO.Directory.CreateDirectory(assetBundleDir); } catch { }
            }
            DeletePart();

            DownloadHandlerFile handler = new DownloadHandlerFile(partPath);
            // If the request is aborted, the handler removes the side file itself, and DeletePart
            // covers every other failure.
            handler.removeFileOnAbort = true;
            request.downloadHandler = handler;
            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                DeletePart();
                fileError = true;
                yield break;
            }

            long received = System.IO.File.Exists(partPath) ? new System.IO.FileInfo(partPath).Length : 0L;
            long expected = -1L;
            string lengthHeader = request.GetResponseHeader("Content-Length");
            // A failed TryParse sets expected to 0, so a missing or unreadable header skips the
            // length comparison and only an empty file is rejected.
            if (!string.IsNullOrEmpty(lengthHeader)) long.TryParse(lengthHeader, out expected);

            if (received == 0L || (expected > 0L && received != expected))
            {
                DeletePart();
                fileError = true;
                yield break;
            }

            try
            {
                // File.Move fails when the target exists, so the old bundle is deleted before the
                // side file is renamed.
                if (System.IO.File.Exists(localPath)) System.IO.File.Delete(localPath);
                System.IO.File.Move(partPath, localPath);

                int updateDate = 0;
                string courseUrl = null;
                string viewUrl = null;
                // Catalog date and image links come from the first active card that matches
                // fieldOri, ignoring case. With no match, the date is 0, which Record and
                // StampDownloadDate both ignore.
                foreach (fieldInfo card in UnityEngine.Object.FindObjectsOfType<fieldInfo>())
                {
                    if (card != null && !string.IsNullOrEmpty(card.No) && string.Equals(card.No, fieldOri, System.StringComparison.OrdinalIgnoreCase))
                    {
                        updateDate = card.updateDate;
                        courseUrl = card.courseURL;
                        viewUrl = card.viewURL;
                        break;
                    }
                }
                MapCache.Record(fieldOri, received, updateDate);
                if (!string.IsNullOrEmpty(courseUrl) || !string.IsNullOrEmpty(viewUrl))
                    StartCoroutine(CourseImageCache.Prefetch(new string[] { courseUrl, viewUrl }));
                StampDownloadDate(fieldOri, updateDate);
                // Adding the key means a bundle just downloaded and length-checked is not checked
                // again by HEAD during this session.
                if (!string.IsNullOrEmpty(fieldOri)) _verifiedThisSession.Add(fieldOri.ToLowerInvariant());
                RefreshCardDownloadedState(fieldOri);
                fileExists = true;
            }
            catch (System.IO.IOException)
            {
                if (System.IO.File.Exists(localPath)) System.IO.File.Delete(localPath);
                fileError = true;
            }
        }
    }

    private string TryGetGlobalMapCode()
    {
        try
        {
            PlayMakerGlobals globals = PlayMakerGlobals.Instance;
            if (globals == null || globals.Variables == null) return null;
            // Returns the trimmed PlayMaker global "mapCode", or null when it is blank, missing,
            // or any exception is thrown.
            FsmString mapCode = globals.Variables.FindFsmString("mapCode");
            if (mapCode != null && !string.IsNullOrWhiteSpace(mapCode.Value)) return mapCode.Value.Trim();
        }
        catch (System.Exception) { }
        return null;
    }

    /// <summary>맵 선택 화면에 표시된 맵 이름으로 맵 번호를 찾는다. 마지막으로 누른 카드를 먼저 본다.</summary>
    private string TryResolveCurrentFieldNo()
    {
        // Reads the map name from a fixed UI path, and any missing object on the way returns null.
        GameObject detail = GameObject.Find("UIManager/Game/MainMenuUI/MapSelect/Scroll View/DetailMap");
        if (detail == null) return null;
        Transform nameTransform = detail.transform.Find("MapName");
        if (nameTransform == null) return null;
        Text label = nameTransform.GetComponentInChildren<Text>(true);
        if (label == null || string.IsNullOrWhiteSpace(label.text)) return null;
        string shownName = label.text.Trim();

        // The last clicked card wins when its Korean or English name matches the shown name,
        // because two cards can share a display name.
        if (!string.IsNullOrEmpty(fieldInfo.LastClickedNo))
        {
            foreach (fieldInfo card in UnityEngine.Object.FindObjectsOfType<fieldInfo>())
            {
                if (card == null || card.No != fieldInfo.LastClickedNo) continue;
                if ((!string.IsNullOrEmpty(card.fieldName) && card.fieldName.Trim() == shownName)
                    || (!string.IsNullOrEmpty(card.FieldNameEnglish) && card.FieldNameEnglish.Trim() == shownName))
                    return card.No;
            }
        }

        // Without a clicked match, the first active card whose trimmed name matches is taken. The
        // order of FindObjectsOfType decides which card wins when names repeat.
        foreach (fieldInfo card in UnityEngine.Object.FindObjectsOfType<fieldInfo>())
        {
            if (card == null || string.IsNullOrEmpty(card.No)) continue;
            if (!string.IsNullOrEmpty(card.fieldName) && card.fieldName.Trim() == shownName) return card.No;
            if (!string.IsNullOrEmpty(card.FieldNameEnglish) && card.FieldNameEnglish.Trim() == shownName) return card.No;
        }
        return null;
    }
};
