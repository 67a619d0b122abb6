/*
 * Serializable per-course settings: identifying data such as mapCode and terrain size, file names,
 * fixup modes and styling values for a premium course. The computed properties build editor asset
 * paths, disk paths and a Resources path from genRel, resourcesFolder and the file names, so
 * changing genRel moves every derived location together.
 */
using System.IO;
using UnityEngine;

public enum ObFixupMode { None, VoidFloor, StoneWall, HedgeStone }
public enum CollarFixupMode { None, GgoDistanceLine }

[System.Serializable]
public sealed class PremiumCourseDef
{
    public string mapCode;
    public float terrainSizeX;
    public float sizeTol = 10f;
    public string resourcesFolder;
    public string genRel;
    public string greenRingFile;
    public int greenMapCount;
    public string obHolesFile = "ob_holes.txt";
    public string legacyFixupType;

    // --- runtime fixup params ---
    public ObFixupMode obMode;
    public string obPrefabFile;
    public float obFloorDropY;
    public CollarFixupMode collarMode;
    public string collarMeshFile;
    public string collarMatFile;
    public bool filterRingsByCup;
    public float fringeHalf;
    public float fringeLift;
    public float fringePull;
    public bool fringeVisible;

    // --- ApplyPremiumStyle params ---
    public Color fringeColor = new Color(0.79f, 0.848f, 0.733f, 0.7f);
    public bool groundDetail = true;
    public float fairwayTile = 4.34f;
    public float greenTile = 2f;
    public float roughTile = 2.5f;
    public float obTile = 3.5f;
    public Color fairwayTint = Color.white;
    public Color greenTint = Color.white;
    public Color roughTint = new Color(0.88f, 0.92f, 0.8f);
    public Color obTint = new Color(0.88f, 0.92f, 0.8f);
    public float treeDistance = 500f;
    public float treeBillboardDistance = 60f;
    public float treeCrossFade = 20f;
    public int treeMaxFullLOD = 30;
    public float basemapDistance = -1f;
    public float heightmapPixelError = -1f;
    public float detailObjectDistance = -1f;
    public int bushCount = 750;
    public float shadowDistance = -1f;

    /// <summary>
    /// For example, genRel "Gen/CourseA" gives "Assets/Gen/CourseA" here and
    /// "Assets/Gen/CourseA/SplatSrc" below.
    /// </summary>
    public string AssetDir { get { return "Assets/" + genRel; } }
    public string SplatSrcAssetDir { get { return AssetDir + "/SplatSrc"; } }
    /// <summary>
    /// Built from Application.dataPath with Path.Combine, so it is a filesystem path using the
    /// platform separator, unlike the "Assets/" paths above.
    /// </summary>
    public string SplatSrcDiskDir { get { return Path.Combine(Application.dataPath, genRel, "SplatSrc"); } }
    /// <summary>
    /// Has no "Assets/" prefix and no extension, the form Resources.Load accepts.
    /// </summary>
    public string ResourcesPrefab { get { return resourcesFolder + "/MapPrefab"; } }
    public string GreenRingDiskPath { get { return Path.Combine(SplatSrcDiskDir, greenRingFile); } }
    /// <summary>
    /// Unless obHolesFile is changed, this resolves to ob_holes.txt inside the SplatSrc disk
    /// folder.
    /// </summary>
    public string ObHolesDiskPath { get { return Path.Combine(SplatSrcDiskDir, obHolesFile); } }
}
