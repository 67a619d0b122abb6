/*
 * Holds two Inspector-set text assets; Lines turns CRLF and CR into LF before splitting, and
 * returns null for a missing or empty asset.
 */
using System;
using UnityEngine;

public class PremiumCourseAssets : MonoBehaviour
{
    public TextAsset obHoles;
    public TextAsset greenRings;

    public static PremiumCourseAssets Find() { return UnityEngine.Object.FindObjectOfType<PremiumCourseAssets>(); }

    public static string[] Lines(TextAsset ta)
    {
        if (ta == null || string.IsNullOrEmpty(ta.text)) return null;
        return ta.text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
    }
}
