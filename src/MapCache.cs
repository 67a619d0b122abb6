using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// 맵 파일의 저장 기록부. <c>SgPaths.PersistentDataPath</c> 아래 <c>maps/_manifest.json</c>에 둔다.
///
/// 파일을 저장·확인한 사실(길이 포함)을 기록하고, 기록과 길이가 맞는 파일만
/// "쓸 수 있는 파일"로 친다. 기록이 없는 파일도 쓸 수 있는 파일로 한 번은 인정하고,
/// 그다음 확인 요청에서 서버와 다시 대조한다.
/// </summary>
public static class MapCache
{
    private const string ManifestFileName = "_manifest.json";
    /// <summary>
    /// One lock guards the cached manifest and its file; C# locks are reentrant, so Record can call
    /// Load and Find while holding it.
    /// </summary>
    private static readonly object _lock = new object();

    [Serializable]
    public class Entry
    {
        public string no;            // 맵 번호(소문자) - 파일 이름과 같다
        public long bytes;           // 저장 직후 확인한 길이
        public int updateDate;       // 받을 당시 카탈로그의 업데이트 Date
        public string savedAt;       // 기록 시각
        // 이 이름의 파일을 서버와 대조했을 때 파일 크기가 달랐던 경우의 서버 크기.
        // 이 값이 있으면 다음 실행에서 자동 다운로드 대상으로 친다.
        public long staleServerBytes;
    }

    [Serializable]
    private class Manifest
    {
        public int schema = 1;
        public List<Entry> entries = new List<Entry>();
    }

    public static string Dir
    {
        get { return Path.Combine(SgPaths.PersistentDataPath, "maps"); }
    }

    private static string ManifestPath { get { return Path.Combine(Dir, ManifestFileName); } }

    public static string PathOf(string no)
    {
        if (string.IsNullOrEmpty(no)) return null;
        return Path.Combine(Dir, no.Trim().ToLowerInvariant());
    }

    private static Manifest _m;

    /// <summary>
    /// The manifest is read once and kept in memory; a missing or corrupt file starts an empty
    /// manifest, so every map counts as unrecorded.
    /// </summary>
    private static Manifest Load()
    {
        lock (_lock)
        {
            if (_m != null) return _m;
            try
            {
                if (File.Exists(ManifestPath)) _m = UnityEngine.JsonUtility.FromJson<Manifest>(File.ReadAllText(ManifestPath));
            }
            catch (Exception) { }
            if (_m == null) _m = new Manifest();
            if (_m.entries == null) _m.entries = new List<Entry>();
            return _m;
        }
    }

    /// <summary>
    /// Write failures are swallowed; the in-memory state stays correct for this run but is lost at
    /// the next start.
    /// </summary>
    private static void Save()
    {
        lock (_lock)
        {
            try
            {
                if (!Directory.Exists(Dir)) Directory.CreateDirectory(Dir);
                File.WriteAllText(ManifestPath, UnityEngine.JsonUtility.ToJson(Load()));
            }
            catch (Exception) { }
        }
    }

    private static Entry Find(string no)
    {
        if (string.IsNullOrEmpty(no)) return null;
        string key = no.Trim().ToLowerInvariant();
        Manifest m = Load();
        for (int i = 0; i < m.entries.Count; i++)
            if (m.entries[i] != null && m.entries[i].no == key) return m.entries[i];
        return null;
    }

    /// <summary>파일이 실제로 있는지(기록 유무와 상관없이)</summary>
    public static bool HasFile(string no)
    {
        string p = PathOf(no);
        return p != null && File.Exists(p);
    }

    /// <summary>파일이 기록된 길이와 같은지 - 기록이 없으면 아직 확인하지 않은 것</summary>
    public static bool IsVerified(string no)
    {
        Entry e = Find(no);
        if (e == null || e.bytes <= 0L) return false;
        string p = PathOf(no);
        if (!File.Exists(p)) return false;
        try { return new FileInfo(p).Length == e.bytes; }
        catch { return false; }
    }

    /// <summary>맵을 실행해도 되는 파일인지. 기록이 없으면 그대로 실행하고, 기록이 있으면 길이가 같아야 한다.</summary>
    public static bool IsPlayable(string no)
    {
        string p = PathOf(no);
        if (p == null || !File.Exists(p)) return false;
        Entry e = Find(no);
        if (e == null || e.bytes <= 0L) return true;
        try { return new FileInfo(p).Length == e.bytes; }
        catch { return false; }
    }

    /// <summary>기록된 업데이트 Date(저장 기록이 없으면 0)</summary>
    public static int RecordedUpdateDate(string no)
    {
        Entry e = Find(no);
        return e != null ? e.updateDate : 0;
    }

    /// <summary>카탈로그의 업데이트 Date가 받을 당시 기록한 값과 다를 때만 참. 어느 쪽이든 값이 없으면 거짓.</summary>
    public static bool NeedsRefresh(string no, int catalogUpdateDate)
    {
        if (catalogUpdateDate <= 0) return false;
        Entry e = Find(no);
        if (e == null || e.updateDate <= 0) return false;
        return e.updateDate != catalogUpdateDate;
    }

    /// <summary>지난 서버 대조에서 크기가 달랐던 파일인지</summary>
    public static bool IsStale(string no)
    {
        Entry e = Find(no);
        return e != null && e.staleServerBytes > 0L;
    }

    public static void Record(string no, long bytes, int updateDate)
    {
        if (string.IsNullOrEmpty(no)) return;
        string key = no.Trim().ToLowerInvariant();
        lock (_lock)
        {
            Manifest m = Load();
            Entry e = Find(key);
            if (e == null)
            {
                e = new Entry { no = key };
                m.entries.Add(e);
            }
            e.bytes = bytes;
            e.staleServerBytes = 0L;
            // A 0 date keeps the previous value, so a verify with no catalog card doesn't erase
            // the known update date.
            if (updateDate > 0) e.updateDate = updateDate;
            e.savedAt = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
        }
        Save();
    }

    public static void MarkStale(string no, long localBytes, long serverBytes)
    {
        if (string.IsNullOrEmpty(no) || localBytes <= 0L || serverBytes <= 0L) return;
        string key = no.Trim().ToLowerInvariant();
        lock (_lock)
        {
            Manifest m = Load();
            Entry e = Find(key);
            if (e == null)
            {
                e = new Entry { no = key };
                m.entries.Add(e);
            }
            e.bytes = localBytes;
            e.staleServerBytes = serverBytes;
            e.savedAt = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
        }
        Save();
    }

    /// <summary>파일과 기록을 지운다. 파일을 지우지 못하면 거짓.</summary>
    public static bool Forget(string no, string reason = null)
    {
        if (string.IsNullOrEmpty(no)) return false;
        string key = no.Trim().ToLowerInvariant();
        try
        {
            string p = PathOf(key);
            if (File.Exists(p)) File.Delete(p);
        }
        catch (Exception) { return false; }
        lock (_lock)
        {
            Load().entries.RemoveAll(x => x != null && x.no == key);
        }
        Save();
        return true;
    }

    public static string Summary()
    {
        Manifest m = Load();
        int fileCount = 0;
        try
        {
            if (Directory.Exists(Dir)) fileCount = Directory.GetFiles(Dir).Length;
        }
        catch { }
        // Count includes _manifest.json and any .part files, not only maps.
        return string.Format("maps 파일 {0}개(장부 제외 전) / 장부 {1}건", fileCount, m.entries.Count);
    }
}
