using UnityEngine;

// The look of a premium course's ground, from its PremiumCourseDef: terrain layer tiling and tint by
// ground kind (fairway, green, rough, OB — read from the layer's name), tree and detail distances, the
// terrain's error/basemap settings and the shadow distance. Values of -1 keep what the map carries.
public static class PremiumGroundStyle
{
    public static void Apply(GameObject map)
    {
        PremiumCourseDef course = PremiumCourseRegistry.Current;
        if (map == null || course == null) return;
        foreach (Terrain terrain in map.GetComponentsInChildren<Terrain>(true))
        {
            if (terrain == null) continue;
            terrain.treeDistance = course.treeDistance;
            terrain.treeBillboardDistance = course.treeBillboardDistance;
            terrain.treeCrossFadeLength = course.treeCrossFade;
            terrain.treeMaximumFullLODCount = course.treeMaxFullLOD;
            terrain.drawTreesAndFoliage = true;
            if (!course.groundDetail) terrain.detailObjectDensity = 0f;
            if (course.basemapDistance >= 0f) terrain.basemapDistance = course.basemapDistance;
            if (course.heightmapPixelError >= 0f) terrain.heightmapPixelError = course.heightmapPixelError;
            if (course.detailObjectDistance >= 0f) terrain.detailObjectDistance = course.detailObjectDistance;
            TerrainData data = terrain.terrainData;
            if (data == null || data.terrainLayers == null) continue;
            foreach (TerrainLayer layer in data.terrainLayers)
            {
                if (layer == null) continue;
                string n = layer.name != null ? layer.name.ToLowerInvariant() : "";
                if (n.Contains("fairway")) Style(layer, course.fairwayTile, course.fairwayTint);
                else if (n.Contains("green")) Style(layer, course.greenTile, course.greenTint);
                else if (n.Contains("rough")) Style(layer, course.roughTile, course.roughTint);
                else if (n.Contains("ob")) Style(layer, course.obTile, course.obTint);
            }
        }
        if (course.shadowDistance >= 0f) QualitySettings.shadowDistance = course.shadowDistance;
    }

    private static void Style(TerrainLayer layer, float tile, Color tint)
    {
        layer.tileSize = new Vector2(tile, tile);
        layer.diffuseRemapMax = new Vector4(tint.r, tint.g, tint.b, 1f);
    }
}
