/*
 * Load tries the network first and writes the raw reply to the cache only when it parses. If the
 * fetch or the parse fails, it reads the cache instead, and when both fail it gives up with a
 * warning, leaving loaded false. Build reuses existing child cards matched by course number,
 * creates the missing ones, and copies each row's fields into them. It then asks ddbManager and
 * listControl to refresh.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using DynamoDB;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// 코스 목록: on the map list's content object. Fetches the course catalogue from the game server
/// (a copy is kept under persistentDataPath for offline starts), makes one card (fieldInfo) per course
/// under this object, marks bought/downloaded/favourite through ddbManager, and lists the first ten of the
/// chosen country through listControl.
/// </summary>
public class CourseCatalogLoader : MonoBehaviour
{
    [Serializable]
    public class CourseRow
    {
        public string No;
        public string FieldName;
        public string FieldNameEnglish;
        public string Country;
        public string Province;
        public string AddressEnglish;
        public string Logo;
        public string CourseImage;
        public string OverView;
        public int Hole;
        public string URL;
        public bool Finished;
        public int Date;            // 업데이트 날짜 yyMMdd
    }

    [Serializable]
    public class Catalogue
    {
        public List<CourseRow> MapList = new List<CourseRow>();
    }

    [SerializeField] private string catalogUrl = "https://golfserver.example/GetMapList";
    public GameObject cardPrefab;
    /// <summary>
    /// Set true only after Build has run; false while loading or after a failed load.
    /// </summary>
    public bool loaded;
    /// <summary>
    /// True whenever the network reply was unusable, even if no cache existed either.
    /// </summary>
    public bool fromCache;

    private static string CachePath
    {
        get { return Path.Combine(SgPaths.PersistentDataPath, "course_catalog.json"); }
    }

    private void Start()
    {
        StartCoroutine(Load());
    }

    public IEnumerator Load()
    {
        loaded = false;
        string json = null;
        using (UnityWebRequest req = UnityWebRequest.Get(catalogUrl))
        {
            // In seconds; a timeout counts as a failed request and falls back to the cache.
            req.timeout = 15;
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success)
            {
                json = req.downloadHandler.text;
            }
        }
        Catalogue cat = Parse(json);
        fromCache = cat == null;
        if (cat != null)
        {
            // A failed cache write is ignored, and the fresh list is still used.
            try { File.WriteAllText(CachePath, json); } catch (IOException) { }
        }
        else if (File.Exists(CachePath))
        {
            cat = Parse(File.ReadAllText(CachePath));
        }
        if (cat == null)
        {
            Debug.LogWarning("[CourseCatalogLoader] 코스 목록을 받지 못했고 저장된 목록도 없다");
            yield break;
        }
        Build(cat);
        loaded = true;
    }

    private static Catalogue Parse(string json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            Catalogue c = JsonUtility.FromJson<Catalogue>(json);
            // Also null when the JSON has no MapList, so callers only get usable catalogues.
            return c != null && c.MapList != null ? c : null;
        }
        catch (Exception) { return null; }
    }

    private void Build(Catalogue cat)
    {
        // Matching by No ignores case, so a reload updates existing cards rather than duplicating
        // them.
        Dictionary<string, fieldInfo> have = new Dictionary<string, fieldInfo>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < transform.childCount; i++)
        {
            fieldInfo f = transform.GetChild(i).GetComponent<fieldInfo>();
            if (f != null && !string.IsNullOrEmpty(f.No)) have[f.No] = f;
        }
        foreach (CourseRow row in cat.MapList)
        {
            // Rows without a number are skipped; two rows with the same number update the same
            // card, and the later row wins.
            if (row == null || string.IsNullOrEmpty(row.No)) continue;
            fieldInfo card;
            if (!have.TryGetValue(row.No, out card))
            {
                // Without a prefab, a bare object is made and parented without keeping its world
                // position, and a fieldInfo is added to it.
                GameObject go = cardPrefab != null ? Instantiate(cardPrefab, transform) : new GameObject(row.No);
                if (cardPrefab == null) go.transform.SetParent(transform, false);
                card = go.GetComponent<fieldInfo>();
                if (card == null) card = go.AddComponent<fieldInfo>();
                have[row.No] = card;
            }
            card.No = row.No;
            card.fieldName = row.FieldName;
            card.FieldNameEnglish = row.FieldNameEnglish;
            card.country = row.Country;
            card.province = row.Province;
            card.address = row.AddressEnglish;
            card.logoURL = row.Logo;
            card.courseURL = row.CourseImage;
            card.viewURL = row.OverView;
            card.hole = row.Hole;
            card.URL = row.URL;
            card.finished = row.Finished;
            card.updateDate = row.Date;
            card.gameObject.name = row.No;
            // Runs after every field is copied, so the downloaded state reflects the row just
            // applied.
            card.RefreshDownloadedState();
        }

        ddbManager ddb = ddbManager.Instance;
        if (ddb != null)
        {
            // Points ddbManager at this list only if it has none yet, then reapplies bought marks
            // to the cards.
            if (ddb.fieldList == null) ddb.fieldList = transform;
            ddb.ReapplyBoughtIfReady();
        }
        listControl list = GetComponent<listControl>();
        // Refreshes the shown country only when one is already chosen and the list control has its
        // field list.
        if (list != null && list.fieldList != null && !string.IsNullOrEmpty(list.country))
        {
            list.CountryUpdate();
        }
    }
}
