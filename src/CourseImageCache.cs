using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

// Course pictures (course layout, overview) kept on disk so the course card shows them offline.
// A picture is stored under temporaryCachePath/course_images by a hash of its URL.
public static class CourseImageCache
{
    public static string Dir
    {
        get { return Path.Combine(Application.temporaryCachePath, "course_images"); }
    }

    public static string PathOf(string url)
    {
        using (System.Security.Cryptography.SHA1 sha = System.Security.Cryptography.SHA1.Create())
        {
            byte[] h = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(url));
            return Path.Combine(Dir, System.BitConverter.ToString(h).Replace("-", "").ToLowerInvariant());
        }
    }

    /// <summary>Downloads each URL not yet on disk, one after another. Failures are left for a later call.</summary>
    public static IEnumerator Prefetch(string[] urls)
    {
        if (urls == null) yield break;
        foreach (string url in urls)
        {
            if (string.IsNullOrEmpty(url)) continue;
            string path = PathOf(url);
            if (File.Exists(path)) continue;
            using (UnityWebRequest req = UnityWebRequest.Get(url))
            {
                req.timeout = 20;
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success || req.downloadHandler.data == null || req.downloadHandler.data.Length == 0) continue;
                try
                {
                    Directory.CreateDirectory(Dir);
                    File.WriteAllBytes(path, req.downloadHandler.data);
                }
                catch (IOException) { }
            }
        }
    }
}
