// Stand-in for Unity's QualitySettings.shadowDistance and TerrainLayer.diffuseRemapMin/Max (kept values; nothing draws).
namespace UnityEngine
{
    public static partial class QualitySettings
    {
        public static float shadowDistance { get; set; } = 150f;
    }

    public partial class TerrainLayer
    {
        public Vector4 diffuseRemapMin { get; set; } = new Vector4(0f, 0f, 0f, 0f);
        public Vector4 diffuseRemapMax { get; set; } = new Vector4(1f, 1f, 1f, 1f);
    }
}
